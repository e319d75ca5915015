using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Web.Script.Serialization;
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

// Viewer read-aloud as live Twitch chat asks it (the window's AskBot with a Twitch viewer): "!tts"
// lines are queued and the speech worker speaks them through the speech stand-in (Speech.cs,
// espeak-ng on 127.0.0.1:8880) that tts.kokoroServerUrl names (viewer voice "kokoro"). The worker
// and its queue are process-wide.
public class ViewerTtsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "viewer-tts-" + Guid.NewGuid().ToString("N"));
    readonly string configPath = ConfigEditor.BotConfigPath;

    public ViewerTtsTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "viewer-voice.txt"), "kokoro");
        Config("http://127.0.0.1:8880/");
    }

    public void Dispose()
    {
        CPHInline.ClearViewerTtsQueue();
        ConfigEditor.BotConfigPath = configPath;
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        try { Directory.Delete(dir, true); } catch { }
    }

    void Config(string speechUrl)
    {
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        File.WriteAllText(ConfigEditor.BotConfigPath, "{\"dataDir\":\"" + dir.Replace("\\", "\\\\") + "\",\"gemini\":{\"enabled\":false},"
            + "\"tts\":{\"enabled\":true,\"kokoroServerUrl\":\"" + speechUrl + "\"},\"viewerTts\":{\"enabled\":true,\"viewerSeconds\":1}}");
    }

    static ConfigEditor.BotAnswer Say(string line, string viewer)
    {
        return ConfigEditor.AskBot(line, viewer, true, false, new ConfigEditor.TwitchViewer { Name = viewer });
    }

    // What the speech stand-in was asked to speak, once it holds count lines or the wait ends.
    static string[] Spoken(int count, int ms = 10000)
    {
        string[] all = new string[0];
        for (var until = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < until && all.Length < count; Thread.Sleep(100))
            all = Array.ConvertAll((object[])new JavaScriptSerializer().DeserializeObject(Stub.Call("GET", "/sent/speech.speak")), o => (string)o);
        return all;
    }

    [StubsFact]
    public void ViewerLineIsQueuedAndSpoken()
    {
        Stub.Call("POST", "/reset");
        ConfigEditor.BotAnswer a = Say("!tts hello there", "tts-viewer");
        Assert.True(a.Silent);
        Assert.Equal("", a.Reply);
        Assert.Equal(new[] { "hello there" }, Spoken(1));
        // "!ttsfoo" is not the command; it goes on to the bot.
        Assert.False(Say("!ttsfoo", "tts-viewer").Silent);
    }

    [StubsFact]
    public void FifthRepeatMutesTheViewerAndIsNotSpoken()
    {
        Stub.Call("POST", "/reset");
        for (int i = 0; i < 5; i++)
        {
            if (i > 0) Thread.Sleep(1100);   // past the one-second viewer cooldown
            Say("!tts same line", "repeat-viewer");
        }
        Assert.True(ViewerTtsRuntime.IsMuted("repeat-viewer"));
        Assert.Equal(4, Spoken(4).Length);
        Assert.Equal(new[] { "same line", "same line", "same line", "same line" }, Spoken(5, 1500));
    }

    [StubsFact]
    public void ClearEmptiesTheQueueBehindTheLineBeingSpoken()
    {
        Stub.Call("POST", "/reset");
        // A long first line keeps the worker busy speaking it while two more are queued.
        Say("!tts first " + string.Join(" ", new string[30].Select(_ => "words")), "clear-a");
        for (int i = 0; i < 100 && ViewerTtsWorker.Waiting > 0; i++) Thread.Sleep(10);
        Say("!tts second", "clear-b");
        Say("!tts third", "clear-c");
        Assert.Equal(2, ViewerTtsWorker.Waiting);
        CPHInline.ClearViewerTtsQueue();
        Assert.Equal(0, ViewerTtsWorker.Waiting);
        Assert.Single(Spoken(2, 3000));
    }

    [Fact]
    public void WithNoSpeechServerTheFailureIsLogged()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Config("http://127.0.0.1:" + port + "/");
        Say("!tts anyone there", "no-server-viewer");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && !Capture.All().Exists(r => r[0] == "warn" && r[1].StartsWith("Kokoro TTS failed: ")))
            Thread.Sleep(50);
        Assert.Contains(Capture.All(), r => r[0] == "warn" && r[1].StartsWith("Kokoro TTS failed: "));
    }
}
