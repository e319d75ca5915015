using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Streamer.bot.Plugin.Interface;
using Xunit;

// The clip job as the window's clip button asks it (AskBot "clip" as the broadcaster), through the
// Meld stand-in on 127.0.0.1:13376, with the toast hook Main installs.
public class ClipCommandTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "clip-cmd-" + Guid.NewGuid().ToString("N"));
    readonly string prefs = MeldClipSettings.DefaultPath();
    readonly string oldPrefs;
    readonly string configPath = ConfigEditor.BotConfigPath;

    public ClipCommandTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "Clips"));
        oldPrefs = File.Exists(prefs) ? File.ReadAllText(prefs) : null;
    }

    public void Dispose()
    {
        if (oldPrefs != null) File.WriteAllText(prefs, oldPrefs); else File.Delete(prefs);
        CPHInline.ClipResultHook = null;
        ConfigEditor.BotConfigPath = configPath;
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        try { Directory.Delete(dir, true); } catch { }
    }

    [StubsFact]
    public void ClipIsSavedAndShownThenTheCooldownSaysHowLongIsLeft()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(prefs));
        File.WriteAllText(prefs, "{\"user\":{\"output\":{\"clippingEnabled\":true,\"outputDescriptions\":{\"outputs\":[{\"outputType\":\"Clipper\",\"uri\":\""
            + new Uri(Path.Combine(dir, "Clips")).AbsoluteUri + "\",\"videoFormat\":\"MPEG-4 (*.mp4)\"}]}}}}");
        // An unreadable state file counts as no earlier clip.
        File.WriteAllText(Path.Combine(dir, "clip_last.txt"), "not a time");
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        File.WriteAllText(ConfigEditor.BotConfigPath, "{\"dataDir\":\"" + dir + "\",\"tts\":{\"enabled\":false},\"gemini\":{\"enabled\":false},\"clips\":{\"enabled\":true,\"cooldownSeconds\":60}}");
        CPHInline.ClipResultHook = (Action<ClipResult>)Delegate.CreateDelegate(typeof(Action<ClipResult>),
            typeof(ConfigEditor).GetMethod("ClipResultArrived", BindingFlags.NonPublic | BindingFlags.Static));

        ConfigEditor.AskBot("clip", "Engine", true, true);
        // The recording replies from the thread pool (at most ClipService.WaitSeconds later).
        string reply = "";
        for (int i = 0; i < 250 && !reply.StartsWith("Clip saved", StringComparison.Ordinal); i++)
        {
            Thread.Sleep(100);
            reply = BotReplyCapture.ReplyFrom(Capture.All());
        }
        Assert.StartsWith("Clip saved: ", reply);
        string clip = Directory.GetFiles(Path.Combine(dir, "Clips")).Single();
        Assert.Contains(Path.GetFileName(clip), reply);

        // The toast (a line in toasts.log, written by the result hook after the reply) carries the
        // clip back to a --show-clip launch.
        string toasts = Path.Combine(Path.GetTempPath(), "toasts.log"), line = "";
        for (int i = 0; i < 50 && !line.Contains(Path.GetFileName(clip)); i++)
        {
            Thread.Sleep(100);
            try { line = File.ReadAllLines(toasts).LastOrDefault() ?? ""; } catch (IOException) { }
        }
        var xml = new System.Xml.XmlDocument();
        xml.LoadXml(line.Substring(line.IndexOf('<')));
        string launch = xml.DocumentElement.GetAttribute("launch");
        int space = launch.IndexOf(' ');
        Assert.Equal(clip, ClipHandover.ArgPath(new[] { "--x", launch.Substring(0, space), launch.Substring(space + 1) }));

        Assert.Matches(new System.Text.RegularExpressions.Regex(@"^Clip is on cooldown, try again in (5\d|60)s\.$"), ConfigEditor.AskBot("clip", "Engine", true, true).Reply);
    }
}
