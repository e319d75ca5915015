/*
 * Stands in for the local speech server that SpeechService.cs probes, starts on demand and calls
 * at the tts.kokoroServerUrl setting (http://127.0.0.1:8880/, STUB_SPEECH_PORT): GET / answers so
 * the probe sees it up, and POST /speak takes the text (text/plain, UTF-8) and returns the WAV
 * that Debian's espeak-ng (apt-get install espeak-ng) makes of it. The original server's speech
 * model does not run here. Every spoken text is recorded on channel speech.speak.
 */
using System.Diagnostics;

namespace Stubs.Routes;

public static class Speech
{
    public static readonly int Port = Stub.Env("STUB_SPEECH_PORT", 8880);

    public static void Map(WebApplication app)
    {
        var on = Stub.OnPort(app, Port);
        on.MapGet("/", () => Results.Text("speech stand-in (espeak-ng)"));
        on.MapPost("/speak", async (HttpRequest req) =>
        {
            string text = (await Stub.Body(req)).Trim();
            if (text.Length == 0) return Results.Text("no text to speak", "text/plain", null, 400);
            Store.Record("speech.speak", text);
            string wav = Path.Combine(Path.GetTempPath(), "speech-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                var psi = new ProcessStartInfo("espeak-ng") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
                psi.ArgumentList.Add("-w");
                psi.ArgumentList.Add(wav);
                psi.ArgumentList.Add("--stdin");
                using (var p = Process.Start(psi))
                {
                    await p.StandardInput.WriteAsync(text);
                    p.StandardInput.Close();
                    string err = await p.StandardError.ReadToEndAsync();
                    await p.WaitForExitAsync();
                    if (p.ExitCode != 0 || !File.Exists(wav)) return Results.Text("espeak-ng failed: " + err, "text/plain", null, 500);
                }
                return Results.File(await File.ReadAllBytesAsync(wav), "audio/wav");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                return Results.Text("espeak-ng could not be started: " + e.Message, "text/plain", null, 500);
            }
            finally { File.Delete(wav); }
        });
    }
}
