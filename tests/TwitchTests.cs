using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Live Twitch chat through TwitchChat against the Twitch stand-in: the saved sign-in renewed by
// the code's own token refresh, the EventSub socket and subscription, and replies posted to
// /helix/chat/messages, with questions answered by the window's AskBot as AskBotLive passes them.
public class TwitchTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "twitch-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The sign-in file lives in the user's roaming application data, not in the temp folder, so
    /// its earlier content is kept in oldSaved for Dispose to put back or, when there was none, to
    /// delete.
    /// </summary>
    readonly string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid", "twitch.json");
    readonly string oldSaved, configPath = ConfigEditor.BotConfigPath;
    readonly List<string> log = new List<string>();

    public TwitchTests()
    {
        Directory.CreateDirectory(dir);
        oldSaved = File.Exists(saved) ? File.ReadAllText(saved) : null;
    }

    public void Dispose()
    {
        if (oldSaved != null) File.WriteAllText(saved, oldSaved); else File.Delete(saved);
        ConfigEditor.BotConfigPath = configPath;
        Environment.SetEnvironmentVariable("BOT_CONFIG", null);
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// Encrypts with DPAPI for the current user and Base64-encodes the result, the form in which
    /// both tokens are written to the saved sign-in.
    /// </summary>
    static string Protect(string s) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser)); }

    static Dictionary<string, object> Post(string url, NameValueCollection form)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(new WebClient().UploadValues(url, form)));
    }

    /// <summary>
    /// Polls up to 150 times at 100 ms, about 15 seconds, and returns the condition's final value,
    /// so the assertion fails only once the wait has run out.
    /// </summary>
    bool WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(100);
        return done();
    }

    [StubsFact]
    public void TriggerLineIsAnsweredInChatOtherLinesAndOwnEchoesAreNot()
    {
        Stub.Call("POST", "/reset");
        // A device sign-in run by hand; the saved access token is past its time, so Start renews it.
        const string client = "YOUR_TWITCH_CLIENT_ID";
        // The device code from the first reply is exchanged at the token endpoint, and only the
        // refresh token from that exchange is saved, protected the same way as the access token.
        var device = Post("https://id.twitch.tv/oauth2/device", new NameValueCollection { { "client_id", client }, { "scopes", "user:read:chat user:write:chat" } });
        var token = Post("https://id.twitch.tv/oauth2/token", new NameValueCollection { { "client_id", client },
            { "device_code", (string)device["device_code"] }, { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" } });
        Directory.CreateDirectory(Path.GetDirectoryName(saved));
        File.WriteAllText(saved, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "accessToken", Protect("expired") },
            { "refreshToken", Protect((string)token["refresh_token"]) }, { "expiresAt", DateTime.UtcNow.AddHours(-1).ToString("o") } }));

        File.WriteAllText(Path.Combine(dir, "faq.json"), "{\"pairs\":[{\"q\":\"rules\",\"a\":\"Be kind.\"}]}");
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        // With speech and Gemini off, the answer has to come from the single FAQ pair, so asking
        // about rules must give Be kind.
        File.WriteAllText(ConfigEditor.BotConfigPath, "{\"dataDir\":\"" + dir + "\",\"tts\":{\"enabled\":false},\"gemini\":{\"enabled\":false}}");
        var asked = new List<string>();
        // The question callback records question, name and moderator flag, then calls AskBot with
        // broadcaster-or-moderator as its privilege argument.
        var chat = new TwitchChat((q, v) =>
        {
            lock (asked) asked.Add(q + "|" + v.Name + "|" + v.Moderator);
            return ConfigEditor.AskBot(q, v.Name, true, v.Broadcaster || v.Moderator, v);
        }, line => { lock (log) log.Add(line); });
        // Start returns null when it succeeds.
        Assert.Null(chat.Start());
        try
        {
            // A moderator's trigger line and a plain line go in; the sent list must hold exactly
            // the one reply and asked exactly one question, showing the plain line was never
            // passed on.
            Stub.Call("POST", "/inject/twitch.chat", "{\"user\":\"Mod\",\"id\":\"77\",\"text\":\"!ai rules\",\"badges\":[\"moderator\"]}");
            Stub.Call("POST", "/inject/twitch.chat", "hello there");
            Assert.True(WaitFor(() => Stub.Call("GET", "/sent/twitch.chat") == "[\"Be kind.\"]"), Stub.Call("GET", "/sent/twitch.chat"));
            // The stand-in hands the posted reply back on the socket, as Twitch does, after "hello there".
            Assert.True(WaitFor(() => { lock (log) return log.Any(l => l.StartsWith("ignored our own sent message", StringComparison.Ordinal)); }));
            Assert.Equal(new[] { "rules|Mod|True" }, asked);
        }
        finally { chat.Stop(); }
    }
}
