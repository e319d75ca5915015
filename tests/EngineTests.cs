using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Streamer.bot.Plugin.Interface;
using Xunit;

// Drives the engine the way ConfigEditor.AskBot does: BOT_CONFIG names the settings, args carry
// the question and the viewer, Execute runs, and the reply is read back from the capture.
public class EngineTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

    public EngineTests() { Directory.CreateDirectory(dir); }
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        PokemonLookup.ResetForTests();
        try { Directory.Delete(dir, true); } catch { }
    }

    // Settings with speech off and no AI provider; extra is spliced into the JSON object.
    void Config(string extra = "")
    {
        string path = Path.Combine(dir, "bot_config.json");
        File.WriteAllText(path, "{\"dataDir\":" + Json(dir) + ",\"tts\":{\"enabled\":false},\"gemini\":{\"enabled\":false}" + (extra.Length > 0 ? "," + extra : "") + "}");
        Environment.SetEnvironmentVariable("BOT_CONFIG", path);
    }

    static string Json(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

    // Test chat unless source is given ("Twitch" or "TikTok", as live chat sends it).
    static CPHInline Run(string question, string user, string source = null, Dictionary<string, object> more = null)
    {
        Capture.Clear();
        var cph = new CPHInline();
        cph.args["commandParams"] = question;
        cph.args["message"] = TriggerCommand.Get() + " " + question;
        cph.args["user"] = user;
        cph.args["nickname"] = user;
        cph.args["isBroadcaster"] = false;
        cph.args["isModerator"] = false;
        if (source == null) cph.args["testChat"] = true; else cph.args["source"] = source;
        if (more != null) foreach (var kv in more) cph.args[kv.Key] = kv.Value;
        cph.Execute();
        return cph;
    }

    static string Reply() { return BotReplyCapture.ReplyFrom(Capture.All()); }

    [Fact]
    public void FaqEntryAndPokedexGetTheirComputedAnswers()
    {
        File.WriteAllText(Path.Combine(dir, "faq.json"), "[{\"q\": \"What game is this?\", \"a\": \"It is chess, round two.\"}]");
        Config();
        Run("what game is this", "faq-viewer");
        Assert.Equal("It is chess, round two.", Reply());
        Assert.Equal("faq", CPHInline.LastAnswerEngine);

        PokemonLookup.Fetch = url => url.EndsWith("/25/")
            ? new PokemonLookup.Response { Status = 200, Body = "{\"id\":25,\"name\":\"pikachu\"}" }
            : new PokemonLookup.Response { Status = 404 };
        Run("which pokemon is #25", "poke-viewer");
        Assert.Equal("Number 25 in the National Pokédex is Pikachu.", Reply());
        Run("which pokemon is #9999", "poke-viewer");
        Assert.Equal("That one is not in the National Pokédex.", Reply());
    }

    [Fact]
    public void ClipAndMusicWordsRouteToTheirCommands()
    {
        File.WriteAllText(Path.Combine(dir, "clip_last.txt"), DateTime.UtcNow.ToString("o"));
        Config("\"clips\":{\"enabled\":true,\"cooldownSeconds\":60},\"spotify\":{\"enabled\":true,\"standalone\":{\"enabled\":true}}");
        Run("clip", "clip-viewer");
        Assert.StartsWith("Clip is on cooldown, try again in ", Reply());
        // A standalone alias becomes the play command; with no Spotify sign-in it says so.
        Run("!sr never gonna give you up", "music-viewer");
        Assert.Equal("Spotify is not set up on the PC.", Reply());
        Run("next question please", "music-viewer");
        Assert.NotEqual("Spotify is not set up on the PC.", Reply());
    }

    [Fact]
    public void IgnoredViewerAndBlockedWordGetNoReply()
    {
        Config("\"ignoredUsers\":[\"Nightbot\"]");
        Run("what game is this", "@nightbot");
        Assert.Empty(Capture.All());
        Run("what the fuck is this", "rude-viewer");
        Assert.Equal("", Reply());
    }

    [Fact]
    public void RefusedPermissionsUseTheConfiguredWording()
    {
        Config("\"twitchWhoCanUse\":\"subs\",\"tiktokWhoCanUse\":\"followers\"");
        Run("hello", "twitch-viewer", "Twitch", new Dictionary<string, object> { { "isSubscriber", false }, { "isVip", true } });
        Assert.Equal("Only subscribers can use the bot here.", Reply());
        Assert.Contains(Capture.All(), r => r[0] == "send");

        var tiktok = new Dictionary<string, object> { { "tiktokEventReaderActive", true }, { "tiktokIsFollower", false } };
        Run("hello", "tiktok-viewer", "TikTok", tiktok);
        Assert.Equal("Followers-only is on here.", Reply());
        Run("hello again", "tiktok-viewer", "TikTok", tiktok);   // one refusal per window
        Assert.Equal("", Reply());
        Run("hello", "tiktok-reader-off", "TikTok");
        Assert.Equal("Stream Aid is not signed in. Log in to TikTok to read chat.", Reply());
    }

    [Fact]
    public void RepeatAskWithinTheCooldownIsDropped()
    {
        File.WriteAllText(Path.Combine(dir, "faq.json"), "{\"pairs\":[{\"q\":\"rules\",\"a\":\"Be kind.\"}]}");
        Config();
        Run("rules", "cooldown-viewer", "Twitch");
        Assert.Equal("Be kind.", Reply());
        Run("rules", "cooldown-viewer", "Twitch");
        Assert.Equal("", Reply());
    }

    [Fact]
    public void DeadProviderFallsThroughToTheNextAndThenToTheLocalModel()
    {
        using (var ai = new AiStandIn())
        {
            File.WriteAllText(Path.Combine(dir, "key.json"), "{\"api_key\":\"test-key\"}");
            string provider = "{{\"name\":\"{0}\",\"enabled\":true,\"url\":\"{1}\",\"model\":\"m\",\"secretsFile\":\"key.json\",\"timeoutMs\":3000}}";
            Config("\"cloudFallbacks\":[" + string.Format(provider, "first", "http://127.0.0.1:" + ClosedPort() + "/v1/chat/completions") + ","
                + string.Format(provider, "second", ai.Url + "v1/chat/completions") + "],"
                + "\"ollama\":{\"enabled\":true,\"url\":\"" + ai.Url.TrimEnd('/') + "\",\"numGpu\":0,\"fallbackMode\":\"always\"}");
            Run("tell me a joke about cats", "ai-viewer");
            Assert.Equal("You asked: tell me a joke about cats.", Reply());
            Assert.Equal("second", CPHInline.LastAnswerEngine);
            Assert.True(ModelProviders.IsDead("cloud:first"));
            Assert.Contains("first:network", CPHInline.LastCloudAttempts);

            // With the second provider failing too, the local model answers.
            ai.CloudStatus = 429;
            Run("tell me a joke about dogs", "ai-viewer");
            Assert.Equal("You asked: tell me a joke about dogs.", Reply());
            Assert.Equal("ollama:cpu", CPHInline.LastAnswerEngine);
            Assert.True(CPHInline.LastCloudFailed);
            Assert.True(CPHInline.LastFailureLocalAnswered);
            Assert.Equal(429, CPHInline.LastFailureStatus);
        }
    }

    [Fact]
    public void NoProviderGivesTheFallbackReply()
    {
        Config("\"fallbackReply\":\"Back in a moment.\"");
        Run("tell me something nice", "fallback-viewer");
        Assert.Equal("Back in a moment.", Reply());
        Assert.Contains(Capture.All(), r => r[0] == "warn" && r[1].StartsWith("AI failure"));
    }

    static int ClosedPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // A loopback AI endpoint for the test: OpenAI-style chat completions and Ollama's generate,
    // both answering by quoting the viewer's question out of the prompt.
    sealed class AiStandIn : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        internal readonly string Url;
        internal volatile int CloudStatus = 200;

        internal AiStandIn()
        {
            int port = ClosedPort();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                int start = body.LastIndexOf("<<<", StringComparison.Ordinal) + 3, end = body.IndexOf(">>>", start, StringComparison.Ordinal);
                string text = "You asked: " + body.Substring(start, end - start) + ".";
                bool local = c.Request.Url.AbsolutePath == "/api/generate";
                c.Response.StatusCode = local ? 200 : CloudStatus;
                string json = local ? "{\"response\":\"" + text + "\"}" : "{\"choices\":[{\"message\":{\"content\":\"" + text + "\"}}]}";
                byte[] b = Encoding.UTF8.GetBytes(json);
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
