/*
 * Runs questions through ConfigEditor.AskBot and AskBotTikTok and checks the reply text. It also
 * reads what the engine recorded in CPHInline's static fields and in Capture.All. Each test writes
 * a settings file into a fresh temp directory through Config, which points the static
 * BotConfigPath at it. Dispose restores BotConfigPath, clears the BOT_CONFIG environment variable
 * and resets the Pokémon lookup, so no test's settings or cached lookups leak into the next.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Streamer.bot.Plugin.Interface;
using Xunit;

// Asks the engine through the window's own AskBot and AskBotTikTok, with the settings file the
// window names in BotConfigPath.
public class EngineTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
    readonly string configPath = ConfigEditor.BotConfigPath;

    public EngineTests() { Directory.CreateDirectory(dir); }
    public void Dispose()
    {
        ConfigEditor.BotConfigPath = configPath;
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        PokemonLookup.ResetForTests();
        try { Directory.Delete(dir, true); } catch { }
    }

    // Settings with speech off and no AI provider; extra is spliced into the JSON object.
    void Config(string extra = "")
    {
        // Backslashes in the directory are doubled so a Windows path stays a valid JSON string.
        // extra is added after a comma only when it is non-empty, so Config("\"a\":1") ends with
        // ...,"gemini":{"enabled":false},"a":1}.
        string path = Path.Combine(dir, "bot_config.json");
        File.WriteAllText(path, "{\"dataDir\":\"" + dir.Replace("\\", "\\\\") + "\",\"tts\":{\"enabled\":false},\"gemini\":{\"enabled\":false}" + (extra.Length > 0 ? "," + extra : "") + "}");
        ConfigEditor.BotConfigPath = path;
    }

    static string Ask(string question, string user) { return ConfigEditor.AskBot(question, user).Reply; }

    /// <summary>
    /// The viewer's Name is passed as the user, together with the viewer object itself.
    /// </summary>
    static string AskTwitch(string question, ConfigEditor.TwitchViewer viewer) { return ConfigEditor.AskBot(question, viewer.Name, true, false, viewer).Reply; }

    [StubsFact]
    public void FaqEntryAndPokedexGetTheirComputedAnswers()
    {
        // The FAQ here is a top-level JSON array; a later test uses an object with pairs, and both
        // forms are read. The question asked drops the capital and the question mark yet still
        // matches.
        File.WriteAllText(Path.Combine(dir, "faq.json"), "[{\"q\": \"What game is this?\", \"a\": \"It is chess, round two.\"}]");
        Config();
        Assert.Equal("It is chess, round two.", Ask("what game is this", "faq-viewer"));
        Assert.Equal("faq", CPHInline.LastAnswerEngine);
        // PokéAPI's stand-in: a number it knows, and its 404 for one it does not.
        Assert.Equal("Number 25 in the National Pokédex is Pikachu.", Ask("which pokemon is #25", "poke-viewer"));
        Assert.Equal("That one is not in the National Pokédex.", Ask("which pokemon is #9999", "poke-viewer"));
    }

    [Fact]
    public void ClipMusicAndOtherWordsRouteToTheirCommandsOrTheFallback()
    {
        Config("\"clips\":{\"enabled\":true},\"spotify\":{\"enabled\":true,\"standalone\":{\"enabled\":true}},\"fallbackReply\":\"Back in a moment.\"");
        // A plain viewer asking for a clip is refused.
        Assert.Equal("Only moderators can save a clip.", Ask("clip", "clip-viewer"));
        // A standalone alias becomes the play command; with no Spotify sign-in it says so.
        Assert.Equal("Spotify is not set up on the PC.", Ask("!sr never gonna give you up", "music-viewer"));
        // Anything else goes to the AI, and with no provider the fallback reply answers.
        Assert.Equal("Back in a moment.", Ask("next question please", "music-viewer"));
        // Each captured row holds a kind in r[0] and text in r[1]. An AI failure is logged as a
        // warning even though the fallback reply is sent.
        Assert.Contains(Capture.All(), r => r[0] == "warn" && r[1].StartsWith("AI failure"));
    }

    [Fact]
    public void IgnoredViewerAndBlockedWordGetNoReply()
    {
        Config("\"ignoredUsers\":[\"Nightbot\"]");
        // "@nightbot" matches the ignored "Nightbot" despite the @ and the case difference, and
        // nothing at all is captured.
        Ask("what game is this", "@nightbot");
        Assert.Empty(Capture.All());
        // A blocked word gives an empty reply rather than a refusal message.
        Assert.Equal("", Ask("what the fuck is this", "rude-viewer"));
    }

    [Fact]
    public void RefusedPermissionsUseTheConfiguredWording()
    {
        Config("\"twitchWhoCanUse\":\"subs\",\"tiktokWhoCanUse\":\"followers\"");
        // Being a VIP does not pass a subscribers-only rule, and the refusal is actually sent, as
        // the captured "send" row shows.
        Assert.Equal("Only subscribers can use the bot here.", AskTwitch("hello", new ConfigEditor.TwitchViewer { Name = "twitch-viewer", Vip = true }));
        Assert.Contains(Capture.All(), r => r[0] == "send");

        var tiktok = new ConfigEditor.TikTokViewer { Handle = "tiktok-viewer", EventReaderActive = true, IsFollower = false };
        Assert.Equal("Followers-only is on here.", ConfigEditor.AskBotTikTok("hello", "tiktok-viewer", tiktok).Reply);
        Assert.Equal("", ConfigEditor.AskBotTikTok("hello again", "tiktok-viewer", tiktok).Reply);   // one refusal per window
        // A viewer whose EventReaderActive is left false gets the sign-in message instead of the
        // followers check.
        Assert.Equal("Stream Aid is not signed in. Log in to TikTok to read chat.",
            ConfigEditor.AskBotTikTok("hello", "tiktok-reader-off", new ConfigEditor.TikTokViewer()).Reply);
    }

    [Fact]
    public void RepeatAskWithinTheCooldownIsDropped()
    {
        File.WriteAllText(Path.Combine(dir, "faq.json"), "{\"pairs\":[{\"q\":\"rules\",\"a\":\"Be kind.\"}]}");
        Config();
        var viewer = new ConfigEditor.TwitchViewer { Name = "cooldown-viewer" };
        // The second identical ask from the same viewer returns "".
        Assert.Equal("Be kind.", AskTwitch("rules", viewer));
        Assert.Equal("", AskTwitch("rules", viewer));
    }

    // The cloud and local AI stand-ins (api.groq.com and Ollama on 11434) answer by quoting the question.
    [StubsFact]
    public void DeadProviderFallsThroughToTheNextAndThenToTheLocalModel()
    {
        // Resets the stub's state and installs the model on the local server, so only the cloud
        // chain decides which engine answers.
        Stub.Call("POST", "/reset");
        new WebClient().UploadString("http://127.0.0.1:11434/api/pull", "{\"name\":\"gemma4:12b\",\"stream\":false}");
        File.WriteAllText(Path.Combine(dir, "key.json"), "{\"api_key\":\"test-key\"}");
        // {{ and }} escape literal braces in string.Format. The first provider points at a port
        // from Stub.FreePort, so the test expects its attempt to be recorded as first:network.
        string provider = "{{\"name\":\"{0}\",\"enabled\":true,\"url\":\"{1}\",\"model\":\"m\",\"secretsFile\":\"key.json\",\"timeoutMs\":5000}}";
        Config("\"cloudFallbacks\":[" + string.Format(provider, "first", "http://127.0.0.1:" + Stub.FreePort() + "/v1/chat/completions") + ","
            + string.Format(provider, "second", "https://api.groq.com/openai/v1/chat/completions") + "],"
            + "\"ollama\":{\"enabled\":true,\"url\":\"http://127.0.0.1:11434\",\"numGpu\":0,\"fallbackMode\":\"always\"}");
        try
        {
            // The reply quotes the question. It comes from the second provider, while the first is
            // marked dead.
            Assert.Contains("tell me a joke about cats", Ask("tell me a joke about cats", "ai-viewer"));
            Assert.Equal("second", CPHInline.LastAnswerEngine);
            Assert.True(ModelProviders.IsDead("cloud:first"));
            Assert.Contains("first:network", CPHInline.LastCloudAttempts);
            // Exactly one request reached the second provider.
            Assert.Single(JsonRows(Stub.Call("GET", "/sent/groq")));

            // With the second provider failing too, the local model answers.
            Stub.Call("PUT", "/state/groq.status", "429");
            Assert.Contains("tell me a joke about dogs", Ask("tell me a joke about dogs", "ai-viewer"));
            Assert.Equal("ollama:cpu", CPHInline.LastAnswerEngine);
            Assert.True(CPHInline.LastCloudFailed);
            Assert.True(CPHInline.LastFailureLocalAnswered);
            Assert.Equal(429, CPHInline.LastFailureStatus);
        }
        finally { Stub.Call("DELETE", "/state/groq.status"); }
    }

    // A provider reply with an unquoted key reads as no answer instead of hanging the reader.
    [Fact]
    public async System.Threading.Tasks.Task MalformedReplyReadsAsMissing()
    {
        // The parser runs on its own task, so a hang shows up as the 5 s delay winning WhenAny
        // instead of stalling the test. Assert.Same confirms the read finished first.
        var read = System.Threading.Tasks.Task.Run(() => AiJson.JsonStr("{\"choices\":[{message:{content:\"hi\"}}]}", "choices.0.message.content"));
        Assert.Same(read, await System.Threading.Tasks.Task.WhenAny(read, System.Threading.Tasks.Task.Delay(5000)));
        Assert.Equal("", await read);
    }

    /// <summary>
    /// JavaScriptSerializer turns a JSON array into object[]. The cast throws if the stub returns
    /// anything else.
    /// </summary>
    static object[] JsonRows(string json) { return (object[])new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json); }
}
