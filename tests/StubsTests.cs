/*
 * Jobs of the app that reach a server outside the program, run through the app's own network
 * code against the stand-ins of stubs/ (an HTTPS host name mapped to 127.0.0.1, and the local AI
 * port 11434). They need `bash stubs/start.sh`; without it they are skipped, except under .ci/run,
 * which starts the stand-ins and sets STUBS_REQUIRED=1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class StubsTests
{
    [StubsFact]
    public void LocalAiSetupPullsAModelWithProgressAndThenFindsItInstalled()
    {
        var ai = new AiSetup { MainModel = "stubs-test-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ":3b" };
        AiSetup.State before = ai.Inspect();
        Assert.True(before.OllamaRunning);
        Assert.False(before.MainInstalled);

        var percents = new List<int>();
        Assert.True(ai.Pull(ai.MainModel, (pct, status) => percents.Add(pct)));
        Assert.Contains(50, percents);
        Assert.Contains(100, percents);

        AiSetup.State after = ai.Inspect();
        Assert.True(after.MainInstalled);
        Assert.True(after.MissingBytes < before.MissingBytes);
    }

    [StubsFact]
    public void NflRecordAndScoreQuestionsAreAnsweredFromEspn()
    {
        var now = new DateTime(2025, 11, 17, 12, 0, 0);
        string source;
        Assert.Equal("The Kansas City Chiefs are 5-5-1 in the 2025 NFL season. Source: ESPN. Date: 2025-11-17.",
            SportsLookup.TryAnswer("What's the Kansas City Chiefs record?", now, SportsLookup.HttpGet, out source));
        Assert.Equal("ESPN", source);
        Assert.Equal("Final: Kansas City Chiefs 14, San Francisco 49ers 27. Source: ESPN. Date: 2025-11-16.",
            SportsLookup.TryAnswer("nfl: Chiefs score yesterday?", now, SportsLookup.HttpGet, out source));
        // "win" asks for the game, not the season record; "was" is a word here, not Washington (WAS).
        Assert.StartsWith("Final: Kansas City Chiefs 14,", SportsLookup.TryAnswer("nfl: did the Chiefs win yesterday?", now, SportsLookup.HttpGet, out source));
        Assert.StartsWith("Final: Kansas City Chiefs 14,", SportsLookup.TryAnswer("nfl: what was the Chiefs score yesterday?", now, SportsLookup.HttpGet, out source));
    }
}

/// <summary>The stand-ins' control port: what a test hands them and reads back from them.</summary>
static class Stub
{
    internal static string Call(string method, string path, string body = "")
    {
        using (var wc = new WebClient())
            return method == "GET" ? wc.DownloadString("http://127.0.0.1:18080" + path) : wc.UploadString("http://127.0.0.1:18080" + path, method, body);
    }

    /// <summary>A loopback port that was free a moment ago (nothing listens on it now).</summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

/// <summary>A fact that is skipped, with the reason, when the stand-ins are not running.</summary>
sealed class StubsFactAttribute : FactAttribute
{
    public StubsFactAttribute()
    {
        if (Environment.GetEnvironmentVariable("STUBS_REQUIRED") == "1") return;
        try
        {
            using (var c = new TcpClient())
                if (c.ConnectAsync("127.0.0.1", 11434).Wait(1000) && c.Connected) return;
        }
        catch { }
        Skip = "The stand-ins for the outside servers are not running: start them with bash stubs/start.sh";
    }
}
