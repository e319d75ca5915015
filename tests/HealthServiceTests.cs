using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// The Health page's decisions: a context as CaptureHealthContext builds it goes through
// HealthService (the local pass and the network probes), which must give one row per feature
// with the level the checks found. Outside calls go through the context's own callbacks.
public class HealthServiceTests
{
    const string Tags = "{\"models\":[{\"name\":\"llama3\"}]}";
    const string Ps = "{\"models\":[{\"name\":\"llama3\"}]}";

    static HealthContext LocalAi(Func<string, int, string> http)
    {
        return new HealthContext {
            OllamaOn = true, OllamaUrl = "http://127.0.0.1:11434/", OllamaModel = "llama3", LocalFallbackMode = "always",
            TtsOn = true, NowUtc = new DateTime(2026, 12, 15, 20, 0, 0, DateTimeKind.Utc), HttpGet = http,
        };
    }

    static FeatureStatus Row(List<FeatureStatus> rows, string name) { return rows.Single(r => r.Name == name); }

    static FeatureStatus Probe(HealthContext c, string name) { return HealthService.BuildProbes(c).Single(p => p.Name == name).Run(); }

    [Fact]
    public void PassGivesOneRowPerFeatureWithItsLevelAndReportLine()
    {
        var asked = new List<string>();
        string report;
        var rows = HealthService.Build(LocalAi((url, ms) => { asked.Add(url); return url.EndsWith("/api/tags") ? Tags : Ps; }), out report);

        Assert.Equal(rows.Count, rows.Select(r => r.Name).Distinct().Count());
        Assert.Contains("http://127.0.0.1:11434/api/tags", asked);
        Assert.Equal(1, Row(rows, "Local AI (Ollama)").Level);
        Assert.Equal("Local AI - model loaded.", Row(rows, "AI route").Text);
        Assert.Equal(1, Row(rows, "Spoken replies").Level);
        Assert.Equal(0, Row(rows, "Clips (Meld Studio)").Level);
        Assert.Equal(0, Row(rows, "Twitch").Level);
        Assert.Equal(0, Row(rows, "Song requests (Spotify)").Level);
        Assert.Contains("Local AI (Ollama): working - Ready. Model is loaded in memory.", report);
    }

    [Fact]
    public void OllamaDownTurnsLocalAiAndRouteRed()
    {
        string report;
        var rows = HealthService.Build(LocalAi((url, ms) => null), out report);
        Assert.Equal(3, Row(rows, "Local AI (Ollama)").Level);
        Assert.Equal(3, Row(rows, "AI route").Level);
        Assert.Contains("Local AI (Ollama): problem - Not running.", report);

        // Run diagnostics: the probe asks again and goes red, then green once the server answers.
        string answer = null;
        var c = LocalAi((url, ms) => answer);
        Assert.Equal(3, Probe(c, "Local AI (Ollama)").Level);
        answer = Tags;
        Assert.Equal(1, Probe(c, "Local AI (Ollama)").Level);
    }

    [Fact]
    public void MissingModelIsRedAndLoadedLaterIsAmber()
    {
        string report;
        var rows = HealthService.Build(LocalAi((url, ms) => url.EndsWith("/api/tags") ? "{\"models\":[{\"name\":\"llama3:latest\"}]}" : ""), out report);
        Assert.Equal("Model not installed: llama3.", Row(rows, "Local AI (Ollama)").Text);
        Assert.Equal(3, Row(rows, "AI route").Level);

        rows = HealthService.Build(LocalAi((url, ms) => url.EndsWith("/api/tags") ? Tags : "{\"models\":[]}"), out report);
        Assert.Equal(2, Row(rows, "Local AI (Ollama)").Level);
    }

    [Fact]
    public void LocalPassMakesNoCallsAndSaysItIsChecking()
    {
        int calls = 0;
        var c = LocalAi((url, ms) => { calls++; return Tags; });
        c.OverlayRunning = true; c.OverlayOn = true; c.ClipsOn = true;
        c.PortOpen = port => { calls++; return true; };
        string report;
        var rows = HealthService.BuildLocal(c, out report);
        Assert.Equal(0, calls);
        Assert.Equal("Checking the local model...", Row(rows, "Local AI (Ollama)").Text);
        Assert.Equal("Listening; checking the page...", Row(rows, "Overlay").Text);
        Assert.Equal(2, Row(rows, "Clips (Meld Studio)").Level);
    }

    [Fact]
    public void CloudRouteFollowsTheVersionProbe()
    {
        var c = new HealthContext { Licensed = true, SubscriptionStatus = "active", CloudVersionUrl = "https://api.service.example/v1/version",
            SubscriptionChecked = DateTime.UtcNow.ToString("o"), SubscriptionCredits = 40 };
        c.HttpGet = (url, ms) => null;
        var down = Probe(c, "AI route");
        Assert.Equal(3, down.Level);
        Assert.StartsWith("Cloud AI is unavailable and local AI is off.", down.Text);
        c.HttpGet = (url, ms) => "{\"version\":\"1\"}";
        Assert.Equal(1, Probe(c, "AI route").Level);
        Assert.Equal(1, Probe(c, "Licence").Level);
        Assert.Equal(1, Probe(c, "Credits").Level);
    }

    [Fact]
    public void RefusedOrUsedUpLicenceIsFlagged()
    {
        var now = new DateTime(2026, 12, 15, 20, 0, 0, DateTimeKind.Utc);
        string report;
        var rows = HealthService.Build(new HealthContext { Licensed = true, SubscriptionStatus = "revoked", SubscriptionCredits = 0,
            SubscriptionChecked = now.AddHours(-1).ToString("o"), NowUtc = now, NoNetwork = true }, out report);
        Assert.Equal(2, Row(rows, "Licence").Level);
        Assert.StartsWith("Last reported: revoked.", Row(rows, "Licence").Text);
        Assert.Equal(3, Row(rows, "Credits").Level);

        rows = HealthService.Build(new HealthContext { NowUtc = now, NoNetwork = true }, out report);
        Assert.StartsWith("Not activated. Local AI is off", Row(rows, "Licence").Text);
        Assert.Equal(2, Row(rows, "AI route").Level);

        rows = HealthService.Build(new HealthContext { Licensed = true, SubscriptionStatus = "active", SubscriptionCredits = 5,
            SubscriptionChecked = now.AddDays(-3).ToString("o"), NowUtc = now, NoNetwork = true }, out report);
        Assert.StartsWith("Licence active, but the last status check is stale.", Row(rows, "Licence").Text);
    }

    [Fact]
    public void OverlayClipsAndTwitchRowsReadTheirProbes()
    {
        var c = new HealthContext { OverlayRunning = true, OverlayOn = true, OverlayPort = 8765, OverlayUrl = "http://127.0.0.1:8765/overlay",
            ClipsOn = true, Meld = new HealthMeldInput { Folder = "/tmp", FolderExists = true }, TwitchAccount = "streamer", TwitchConnected = true };
        c.HttpGet = (url, ms) => "";
        c.PortOpen = port => port == 13376;
        Assert.Equal(2, Probe(c, "Overlay").Level);
        c.HttpGet = (url, ms) => "<html></html>";
        Assert.Equal(1, Probe(c, "Overlay").Level);
        Assert.Equal(1, Probe(c, "Clips (Meld Studio)").Level);
        c.PortOpen = port => false;
        Assert.Equal(2, Probe(c, "Clips (Meld Studio)").Level);
        Assert.Equal("Connected as streamer.", Probe(c, "Twitch").Text);
        c.TwitchSendBroken = true;
        Assert.Equal(3, Probe(c, "Twitch").Level);

        string report;
        var rows = HealthService.Build(new HealthContext { OverlayOn = true, NoNetwork = true }, out report);
        Assert.Equal("Overlay is not listening.", Row(rows, "Overlay").Text);
    }
}
