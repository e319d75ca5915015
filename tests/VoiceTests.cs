using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Streamer.bot.Plugin.Interface;
using Xunit;

// The offline voice store's own checks before a voice may be launched.
public class PiperStoreTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "voice-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    [Fact]
    public void CachedModelThatFailsItsChecksumIsRefusedAndDropped()
    {
        PiperVoiceInfo v = PiperVoiceCatalog.Find("Piper - US English - Lessac (medium)");
        string model = PiperVoiceStore.ModelPath(dir, v);
        Directory.CreateDirectory(Path.GetDirectoryName(PiperVoiceStore.RuntimeExe(dir)));
        File.WriteAllText(PiperVoiceStore.RuntimeExe(dir), "runtime");
        Directory.CreateDirectory(Path.GetDirectoryName(model));
        File.WriteAllText(model, "not the published model");
        File.WriteAllText(model + ".json", "{}");

        string sha, failure; long cached;
        Assert.False(PiperVoiceStore.EnsureVoice(dir, v, null, () => false, true, out sha, out failure, out cached));
        Assert.Equal("Voice model checksum did not match.", failure);
        // Dropped, so the next download fetches it again instead of trusting it.
        Assert.False(File.Exists(model));
    }
}

// Viewer read-aloud as live chat drives the engine: "!tts" lines are queued and the speech worker
// speaks them through the local speech server that tts.kokoroServerUrl names (viewer voice
// "kokoro"). The worker and its queue are process-wide.
public class ViewerTtsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "viewer-tts-" + Guid.NewGuid().ToString("N"));
    readonly SpeechServer speech = new SpeechServer();

    public ViewerTtsTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "viewer-voice.txt"), "kokoro");
        Config(speech.Url);
    }

    public void Dispose()
    {
        CPHInline.ClearViewerTtsQueue();
        speech.Dispose();
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        try { Directory.Delete(dir, true); } catch { }
    }

    void Config(string speechUrl)
    {
        string path = Path.Combine(dir, "bot_config.json");
        File.WriteAllText(path, "{\"dataDir\":\"" + dir.Replace("\\", "\\\\") + "\",\"gemini\":{\"enabled\":false},"
            + "\"tts\":{\"enabled\":true,\"kokoroServerUrl\":\"" + speechUrl + "\"},\"viewerTts\":{\"enabled\":true,\"viewerSeconds\":1}}");
        Environment.SetEnvironmentVariable("BOT_CONFIG", path);
    }

    static CPHInline Say(string line, string viewer)
    {
        var cph = new CPHInline();
        cph.args["commandParams"] = line;
        cph.args["message"] = line;
        cph.args["user"] = viewer;
        cph.args["source"] = "Twitch";
        cph.Execute();
        return cph;
    }

    [Fact]
    public void ViewerLineIsQueuedAndSpoken()
    {
        Capture.Clear();
        Assert.True(Say("!tts hello there", "tts-viewer").ViewerTtsHandled);
        Assert.Equal("hello there", speech.Next());
        Assert.Equal("", BotReplyCapture.ReplyFrom(Capture.All()));
        // "!ttsfoo" is not the command; it goes on to the bot.
        Assert.False(Say("!ttsfoo", "tts-viewer").ViewerTtsHandled);
    }

    [Fact]
    public void FifthRepeatMutesTheViewerAndIsNotSpoken()
    {
        for (int i = 0; i < 5; i++)
        {
            if (i > 0) Thread.Sleep(1100);   // past the one-second viewer cooldown
            Say("!tts same line", "repeat-viewer");
        }
        Assert.True(ViewerTtsRuntime.IsMuted("repeat-viewer"));
        for (int i = 0; i < 4; i++) Assert.Equal("same line", speech.Next());
        Assert.Null(speech.Next(1500));
    }

    [Fact]
    public void ClearEmptiesTheQueueBehindTheLineBeingSpoken()
    {
        speech.Hold.Reset();
        Say("!tts first", "clear-a");
        Assert.Equal("first", speech.Next());
        Say("!tts second", "clear-b");
        Say("!tts third", "clear-c");
        Assert.Equal(2, ViewerTtsWorker.Waiting);
        CPHInline.ClearViewerTtsQueue();
        Assert.Equal(0, ViewerTtsWorker.Waiting);
        speech.Hold.Set();
        Assert.Null(speech.Next(1500));
    }

    [Fact]
    public void WithNoSpeechServerTheFailureIsLogged()
    {
        Config("http://127.0.0.1:" + SpeechServer.FreePort() + "/");
        Capture.Clear();
        Say("!tts anyone there", "no-server-viewer");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && !Capture.All().Exists(r => r[0] == "warn" && r[1].StartsWith("Kokoro TTS failed: ")))
            Thread.Sleep(50);
        Assert.Contains(Capture.All(), r => r[0] == "warn" && r[1].StartsWith("Kokoro TTS failed: "));
    }

    // A loopback speech server for the test: GET / answers the probe, POST /speak records the
    // text and, once Hold is set, answers with a short silent WAV.
    sealed class SpeechServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly BlockingCollection<string> spoken = new BlockingCollection<string>();
        internal readonly ManualResetEventSlim Hold = new ManualResetEventSlim(true);
        internal readonly string Url;

        internal SpeechServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal string Next(int ms = 10000)
        {
            string text;
            return spoken.TryTake(out text, ms) ? text : null;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                byte[] body = new byte[0];
                if (c.Request.HttpMethod == "POST")
                {
                    spoken.Add(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    Hold.Wait(10000);
                    body = SilentWav();
                    c.Response.ContentType = "audio/wav";
                }
                try { c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); } catch { }
            }
        }

        static byte[] SilentWav()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int data = 2205 * 2;   // 0.1 s of 16-bit mono at 22050 Hz
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(22050 * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
            return ms.ToArray();
        }

        public void Dispose() { Hold.Set(); try { listener.Stop(); } catch { } }
    }
}
