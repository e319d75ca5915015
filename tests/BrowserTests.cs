/*
 * The jobs that run in the built-in browser (WebView2; off Windows the stand-in on Debian's
 * Chromium, stubs/WebView2), against the stand-in pages of stubs/Server: TikTok's sign-in and live
 * room, Twitch's device activation. They need `bash stubs/start.sh` (see StubsFact).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the TikTok reader and the Twitch sign-in end to end against the local stub server. Each
/// test saves the shared state it changes (static config, profile folder, sign-in file) and
/// restores it in finally.
/// </summary>
public class BrowserTests
{
    /// <summary>
    /// GET downloads the response. Any other method uploads body with that verb. Clearing Proxy
    /// keeps loopback requests off any system proxy.
    /// </summary>
    static string Control(string method, string path, string body = "")
    {
        using (var wc = new WebClient())
        {
            wc.Proxy = null;
            return method == "GET" ? wc.DownloadString("http://127.0.0.1:18080" + path) : wc.UploadString("http://127.0.0.1:18080" + path, method, body);
        }
    }

    /// <summary>
    /// Polls check every 250 ms and returns false once the deadline has passed. check runs at least
    /// once, even for 0 seconds, and the wait can overrun by up to one sleep.
    /// </summary>
    static bool WaitFor(Func<bool> check, int seconds)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!check())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(250);
        }
        return true;
    }

    [StubsFact]
    public void TikTokReaderSignsInReadsAnInjectedQuestionAndPostsTheReply()
    {
        // A random handle gives each run its own live-state key on the server.
        string handle = "reader" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string dir = Path.Combine(Path.GetTempPath(), "browser-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Saves the static settings and whether a profile existed, so finally can put back exactly
        // what was there.
        bool uiTest = ConfigEditor.UiTest;
        string configPath = ConfigEditor.BotConfigPath;
        bool hadProfile = Directory.Exists(TikTokBuiltIn.ProfileDir);
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        var statuses = new List<string>();
        var asked = new List<string>();
        TikTokBuiltIn reader = null;
        try
        {
            // Marks this handle's room live and injects a sign-in as "streamer", which ReplyingAs
            // must later report.
            Control("PUT", "/state/tiktok.live." + handle, "true");
            Control("POST", "/inject/tiktok.login", "streamer");
            // The question callback replies through reader. It captures the variable, which is
            // assigned before Start, so it is set by the time a question arrives.
            reader = new TikTokBuiltIn(handle, false, true,
                delegate(string text, Color colour) { lock (statuses) statuses.Add(text); },
                delegate(string who, string question, ConfigEditor.TikTokViewer viewer)
                {
                    lock (asked) asked.Add(who + "|" + question);
                    reader.Deliver("Geckos are lizards, " + who + ".", "reply");
                },
                false, true, true, delegate(string text, Color colour) { lock (statuses) statuses.Add(text); });
            reader.Start();
            // The wait also ends if the reader stops, so a failed sign-in fails fast with the
            // collected statuses.
            Assert.True(WaitFor(() => reader.RoomLive || !reader.Running, 60), "not in the room: " + string.Join(" / ", statuses));
            Assert.True(reader.CanSend, string.Join(" / ", statuses));
            Assert.Equal("streamer", reader.ReplyingAs);

            // The chat text starts with TriggerCommand.Get(). The expected question has it
            // stripped off.
            Control("POST", "/inject/tiktok.chat", "{\"user\":\"Gus\",\"text\":\"" + TriggerCommand.Get() + " what is a gecko?\"}");
            Assert.True(WaitFor(() => { lock (asked) return asked.Count > 0; }, 30), string.Join(" / ", statuses));
            Assert.Equal("Gus|what is a gecko?", asked[0]);
            Assert.True(WaitFor(() => Control("GET", "/sent/tiktok.chat").Contains("Geckos are lizards, Gus."), 30),
                reader.LastSendProblem + " / " + string.Join(" / ", statuses));
            Assert.True(WaitFor(() => reader.LastSendNote.Length > 0, 15), reader.LastSendProblem);
        }
        finally
        {
            // Stops the reader before the live state is deleted. The profile is cleared only if
            // none existed before, so an earlier sign-in survives.
            if (reader != null) reader.Stop();
            try { Control("DELETE", "/state/tiktok.live." + handle); } catch { }
            ConfigEditor.UiTest = uiTest;
            ConfigEditor.BotConfigPath = configPath;
            if (!hadProfile) TikTokBuiltIn.ClearProfile(TikTokBuiltIn.ProfileDir);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    [StubsFact]
    public void TwitchSignInOpensTheActivationPageAndEndsConnected()
    {
        // Saves the real sign-in file and restores it in finally, or deletes it if there was none.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid", "twitch.json");
        string saved = File.Exists(file) ? File.ReadAllText(file) : null;
        var said = new List<string>();
        var done = new ManualResetEventSlim(false);
        TwitchChat chat = null;
        try
        {
            // SignIn reports its progress through the line callback and calls done.Set when it
            // finishes. Its first line carries the code and its last the signed-in name.
            TwitchChat.SignIn(line => { lock (said) said.Add(line); }, done.Set);
            Assert.True(done.Wait(60000), string.Join(" / ", said));
            Assert.StartsWith("CODE:", said[0]);
            Assert.Equal("SIGNED:Streamer (streamer)", said[said.Count - 1]);

            var log = new List<string>();
            // The answer callback stays silent because only the connection is checked. Start must
            // return null.
            chat = new TwitchChat((q, v) => new ConfigEditor.BotAnswer { Silent = true }, line => { lock (log) log.Add(line); });
            Assert.Null(chat.Start());
            Assert.True(WaitFor(() => { lock (log) return log.Contains("connected to Twitch chat"); }, 30), string.Join(" / ", log));
        }
        finally
        {
            if (chat != null) chat.Stop();
            // Cancels sign-in even after a success, so no sign-in is left running for later tests.
            TwitchChat.CancelSignIn();
            if (saved != null) File.WriteAllText(file, saved);
            else File.Delete(file);
        }
    }
}
