/*
 * The licence's cloud AI route and the viewer cooldown setting, through the window's AskBot and
 * the stand-ins of stubs/ (the licence server at its default address, the local AI on 11434, the
 * control port's record of the licence calls).
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

/// <summary>
/// Each test gets its own temp data folder. BOT_CONFIG points the code under test at a settings
/// file written there, and Dispose clears the variable and deletes the folder.
/// </summary>
public class LicenceRouteTests : IDisposable
{
    const string Model = "licence-route:1b";
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so separate instances and runs get
    /// separate folders.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "licence-route-" + Guid.NewGuid().ToString("N"));

    public LicenceRouteTests() { Directory.CreateDirectory(dir); }
    public void Dispose()
    {
        // Environment variables are process-wide, so without this a later test would still read
        // this test's settings file after the folder is deleted.
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        // Failures are ignored, for example a file still held open, so cleanup never fails a test
        // that passed.
        try { Directory.Delete(dir, true); } catch { }
    }

    // Settings with speech and Gemini off; local AI on the stand-in answers for any cloud failure.
    void Config(string extra)
    {
        string path = Path.Combine(dir, "bot_config.json");
        // Backslashes are doubled so a Windows path stays a valid JSON string: C:\Temp becomes
        // C:\\Temp. The extra text is spliced in after the last member, so it must hold complete
        // "key":value members with no leading comma.
        File.WriteAllText(path, "{\"dataDir\":\"" + dir.Replace("\\", "\\\\") + "\",\"tts\":{\"enabled\":false},\"gemini\":{\"enabled\":false}," + extra + "}");
        Environment.SetEnvironmentVariable("BOT_CONFIG", path);
    }

    void LocalAiConfig()
    {
        // The model must be pulled into the local AI before the settings name it. The progress
        // callback is ignored.
        Assert.True(new AiSetup().Pull(Model, (pct, status) => { }));
        // A custom vibe text is set although the vibe is "hype", so a test can show that text
        // stays out of the request.
        Config("\"botVibe\":\"hype\",\"botCustomVibe\":\"pirate\",\"ollama\":{\"enabled\":true,\"url\":\"http://127.0.0.1:11434\",\"model\":\"" + Model + "\",\"numGpu\":0,\"fallbackMode\":\"always\"}");
        // Removes any "cloud:backend" entry under the same lock its other users take, so an
        // earlier failure in this process does not stop the backend from being asked.
        lock (ModelProviders.BreakerLock) ModelProviders.DeadUntil.Remove("cloud:backend");
    }

    static string[] AnswerCalls()
    {
        using (var wc = new WebClient())
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string[]>(wc.DownloadString("http://127.0.0.1:18080/sent/licence.ai.answer"));
    }

    [StubsFact]
    public void RefusedLicenceRouteReportsLicenceAndLocalAiAnswers()
    {
        LocalAiConfig();
        // A subscription state file with a key, a device and the default backend gives AskBot a
        // licence to send. The stub refuses it with 403.
        File.WriteAllText(Path.Combine(dir, SubscriptionClient.StateFileName),
            SubscriptionClient.ToJson(new SubscriptionClient.State { Key = "AID-ABCDEFGHJKLMNPQRSTUV", DeviceId = "dev-1", BackendUrl = SubscriptionClient.DefaultBackend }));
        // The stub's record grows across tests, so the test compares counts before and after
        // instead of checking an absolute number.
        int before = AnswerCalls().Length;

        ConfigEditor.BotAnswer ans = ConfigEditor.AskBot("what is a gecko?", "route-viewer", false, false);

        string[] calls = AnswerCalls();
        Assert.Equal(before + 1, calls.Length);
        Assert.Contains("\"question\":\"what is a gecko?\"", calls.Last());
        Assert.Contains("\"key\":\"AID-ABCDEFGHJKLMNPQRSTUV\"", calls.Last());
        Assert.Contains("\"vibe\":\"hype\"", calls.Last());
        Assert.DoesNotContain("pirate", calls.Last());     // custom text only with Custom
        // The refusal is recorded as a "licence" error and a 403 attempt, and it raises an engine
        // event. The reply still comes from the local AI, which echoes the question.
        Assert.Equal("licence", CPHInline.LastBackendError);
        Assert.Contains("backend:403", CPHInline.LastCloudAttempts);
        Assert.Contains(ConfigEditor.EngineEvents.Recent(5), e => e.Text == "Licence refused");
        Assert.Contains("what is a gecko?", ans.Reply);
        Assert.StartsWith("ollama", CPHInline.LastAnswerEngine);
    }

    [StubsFact]
    public void WithoutALicenceTheBackendIsNotAsked()
    {
        LocalAiConfig();
        int before = AnswerCalls().Length;
        ConfigEditor.BotAnswer ans = ConfigEditor.AskBot("what is a gecko?", "route-viewer", false, false);
        // The fresh folder holds no subscription file, so no licence call is made and the recorded
        // count stays the same.
        Assert.Equal(before, AnswerCalls().Length);
        Assert.Equal("", CPHInline.LastBackendError);
        Assert.StartsWith("ollama", CPHInline.LastAnswerEngine);
        Assert.Contains("what is a gecko?", ans.Reply);
    }

    /// <summary>
    /// A plain Fact, not StubsFact: the answer comes from faq.json in the data folder.
    /// </summary>
    [Fact]
    public void ViewerCooldownSecondsOfZeroLetsAViewerAskTwiceInARow()
    {
        File.WriteAllText(Path.Combine(dir, "faq.json"), "[{\"q\":\"rules\",\"a\":\"Be kind.\"}]");
        // With a cooldown of zero, a second identical ask straight after the first is answered
        // again.
        Config("\"viewerCooldownSeconds\":0");
        var viewer = new ConfigEditor.TwitchViewer { Name = "twice-viewer", Id = "4242" };
        Assert.Equal("Be kind.", ConfigEditor.AskBot("rules", "twice-viewer", true, false, viewer).Reply);
        Assert.Equal("Be kind.", ConfigEditor.AskBot("rules", "twice-viewer", true, false, viewer).Reply);
    }
}
