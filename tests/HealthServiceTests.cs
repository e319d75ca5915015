/*
 * Tests the Health page rows. A ConfigEditor is built against a temp settings file that holds only
 * dataDir, with UiTest on. Its private CaptureHealthContext is called through reflection, with
 * DataDir forced to the temp directory, to build a HealthContext. That context goes to
 * HealthService.Build, BuildLocal or a single probe from BuildProbes. Levels seen: 1 is working
 * and 3 is a problem in the report text, 2 is amber, and 0 is the Spotify row that these inputs
 * never enable. The xUnit collection keeps these tests from running in parallel with others that
 * use the overlay server, which Dispose stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The Health page: the window's own CaptureHealthContext(HealthInputs) joins the page's settings
// with the app's state, and HealthService (the local pass and the network probes) turns it into
// one row per feature. The probes reach the stand-ins: Ollama on 11434, the service host's
// /v1/version and the app's own overlay server.
[Collection("Overlay server")]
public class HealthServiceTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "health-" + Guid.NewGuid().ToString("N"));
    readonly bool uiTest = ConfigEditor.UiTest;
    readonly string configPath = ConfigEditor.BotConfigPath;
    readonly ConfigEditor editor;

    public HealthServiceTests()
    {
        Directory.CreateDirectory(dir);
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        File.WriteAllText(ConfigEditor.BotConfigPath, "{\"dataDir\":\"" + dir + "\"}");
        editor = new ConfigEditor();
    }

    public void Dispose()
    {
        editor.Dispose();
        OverlayServer.Stop();
        ConfigEditor.UiTest = uiTest;
        ConfigEditor.BotConfigPath = configPath;
        try { Directory.Delete(dir, true); } catch { }
    }

    HealthContext Capture(HealthInputs s)
    {
        s.DataDir = dir;
        // If the private method is renamed, GetMethod returns null and the Invoke call throws.
        return (HealthContext)typeof(ConfigEditor).GetMethod("CaptureHealthContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { s });
    }

    HealthContext LocalAi(string model)
    {
        return Capture(new HealthInputs { OllamaOn = true, OllamaUrl = "http://127.0.0.1:11434", OllamaModel = model, LocalFallbackMode = "always", TtsOn = true });
    }

    /// <summary>
    /// Single throws when no row, or more than one row, has the name.
    /// </summary>
    static FeatureStatus Row(List<FeatureStatus> rows, string name) { return rows.Single(r => r.Name == name); }

    static List<FeatureStatus> Build(HealthContext c) { string report; return HealthService.Build(c, out report); }

    /// <summary>
    /// Runs one probe, with its network call, rather than a whole Build.
    /// </summary>
    static FeatureStatus Probe(HealthContext c, string name) { return HealthService.BuildProbes(c).Single(p => p.Name == name).Run(); }

    [StubsFact]
    public void LocalAiRowsFollowTheOllamaStandIn()
    {
        Stub.Call("POST", "/reset");
        string model = "health-test:1b", report;
        // Before the model is pulled, the Local AI row names the model as missing and the AI route
        // is level 3.
        Assert.Equal("Model not installed: health-test:1b.", Row(Build(LocalAi(model)), "Local AI (Ollama)").Text);
        Assert.Equal(3, Row(Build(LocalAi(model)), "AI route").Level);
        var ollama = new WebClient();
        ollama.UploadString("http://127.0.0.1:11434/api/pull", "{\"name\":\"" + model + "\",\"stream\":false}");
        // Installed, but not loaded in memory yet.
        Assert.Equal(2, Row(Build(LocalAi(model)), "Local AI (Ollama)").Level);
        // A generate call with an empty prompt loads the installed model into memory, which moves
        // Local AI from level 2 to 1.
        ollama.UploadString("http://127.0.0.1:11434/api/generate", "{\"model\":\"" + model + "\",\"prompt\":\"\"}");

        var rows = HealthService.Build(LocalAi(model), out report);
        // No two rows share a name.
        Assert.Equal(rows.Count, rows.Select(r => r.Name).Distinct().Count());
        Assert.Equal(1, Row(rows, "Local AI (Ollama)").Level);
        Assert.Equal("Local AI - model loaded.", Row(rows, "AI route").Text);
        Assert.Equal(1, Row(rows, "Spoken replies").Level);
        Assert.Equal(0, Row(rows, "Song requests (Spotify)").Level);
        Assert.Contains("Local AI (Ollama): working - Ready. Model is loaded in memory.", report);

        // A stopped server turns Local AI and the route red; Run diagnostics goes green once it answers.
        Stub.Call("PUT", "/state/ollama.status", "503");
        try
        {
            rows = HealthService.Build(LocalAi(model), out report);
            Assert.Equal(3, Row(rows, "Local AI (Ollama)").Level);
            Assert.Equal(3, Row(rows, "AI route").Level);
            Assert.Contains("Local AI (Ollama): problem - Not running.", report);
            Assert.Equal(3, Probe(LocalAi(model), "Local AI (Ollama)").Level);
        }
        finally { Stub.Call("DELETE", "/state/ollama.status"); }
        Assert.Equal(1, Probe(LocalAi(model), "Local AI (Ollama)").Level);
    }

    [Fact]
    public void LocalPassSaysItIsCheckingAndNamesWhatIsOff()
    {
        // Starts the overlay server on a free port. NoNetwork keeps BuildLocal to its local pass,
        // so rows show their checking text.
        Assert.True(OverlayServer.Start(Stub.FreePort()));
        var c = Capture(new HealthInputs { OllamaOn = true, OllamaUrl = "http://127.0.0.1:11434", OllamaModel = "m", LocalFallbackMode = "always", OverlayOn = true, ClipsOn = true, NoNetwork = true });
        string report;
        var rows = HealthService.BuildLocal(c, out report);
        Assert.Equal("Checking the local model...", Row(rows, "Local AI (Ollama)").Text);
        Assert.Equal("Listening; checking the page...", Row(rows, "Overlay").Text);
        Assert.Equal(2, Row(rows, "Clips (Meld Studio)").Level);

        // Once the server is stopped, the Overlay row reports that nothing is listening.
        OverlayServer.Stop();
        rows = Build(Capture(new HealthInputs { OverlayOn = true, NoNetwork = true }));
        Assert.Equal("Overlay is not listening.", Row(rows, "Overlay").Text);
        // No licence can be had here: the page says so and the route is amber.
        Assert.StartsWith("Not activated. Local AI is off", Row(rows, "Licence").Text);
        Assert.Equal(2, Row(rows, "AI route").Level);
    }

    // The licence server always refuses, so a licensed state is set on the captured context.
    [StubsFact]
    public void CloudRouteFollowsTheVersionProbe()
    {
        var c = Capture(new HealthInputs());
        // SubscriptionChecked uses the "o" round-trip format. The 503 on the version endpoint
        // makes the cloud route unavailable, and clearing it gives level 1.
        c.Licensed = true; c.SubscriptionStatus = "active"; c.SubscriptionChecked = DateTime.UtcNow.ToString("o"); c.SubscriptionCredits = 40;
        Stub.Call("PUT", "/state/service.status", "503");
        try { Assert.StartsWith("Cloud AI is unavailable and local AI is off.", Probe(c, "AI route").Text); }
        finally { Stub.Call("DELETE", "/state/service.status"); }
        Assert.Equal(1, Probe(c, "AI route").Level);
        Assert.Equal(1, Probe(c, "Licence").Level);
        Assert.Equal(1, Probe(c, "Credits").Level);

        // NoNetwork skips the probes, so these rows come from the stored state alone. Zero credits
        // make the Credits row level 3.
        c.SubscriptionStatus = "revoked"; c.SubscriptionCredits = 0; c.NoNetwork = true;
        var rows = Build(c);
        Assert.StartsWith("Last reported: revoked.", Row(rows, "Licence").Text);
        Assert.Equal(3, Row(rows, "Credits").Level);
        // A check timestamp three days old makes an active licence read as stale.
        c.SubscriptionStatus = "active"; c.SubscriptionCredits = 5; c.SubscriptionChecked = DateTime.UtcNow.AddDays(-3).ToString("o");
        Assert.StartsWith("Licence active, but the last status check is stale.", Row(Build(c), "Licence").Text);
    }

    [Fact]
    public void OverlayProbeReadsTheOverlayPage()
    {
        Assert.True(OverlayServer.Start(Stub.FreePort()));
        Assert.Equal(1, Probe(Capture(new HealthInputs { OverlayOn = true }), "Overlay").Level);
    }

    // The problem report sent to support carries the redacted tail of the app's logs.
    [Fact]
    public void ProblemReportKeepsTheTokenOutOfTheLogTail()
    {
        // Writes a log in dataDir containing a bearer token. The report must carry the redacted
        // form and not the token itself.
        File.WriteAllText(Path.Combine(dir, "twitch.log"), "helix call failed, authorization: Bearer abcd1234efgh5678\r\n");
        string report = editor.BuildProblemReportText();
        Assert.Contains("authorization=[redacted]", report);
        Assert.DoesNotContain("abcd1234efgh5678", report);
    }
}
