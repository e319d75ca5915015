/*
 * Drives TikTokBuiltIn directly with chat lines and room addresses at chosen timestamps, and reads
 * the status texts it reports to see each decision; a second class checks how ConfigEditor stores
 * the TikTok handle. Statics the session reads, the viewer cooldown minimum and the browser folder
 * variable, are changed inside try blocks and reset in finally because they outlive the test. The
 * settings class saves and restores ConfigEditor.UiTest and BotConfigPath around each test so the
 * handle is written to a private temporary config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

// The TikTok session's own decisions (no browser needed) and the TikTok handle the window keeps.
public class TikTokSessionTests
{
    /// <summary>
    /// Builds a session for a fixed handle whose status callback appends to the given list under a
    /// lock; the chat and other callbacks do nothing.
    /// </summary>
    static TikTokBuiltIn Reader(List<string> statuses)
    {
        return new TikTokBuiltIn("alice", false, false,
            delegate(string text, Color colour) { lock (statuses) statuses.Add(text); },
            delegate(string sender, string text, ConfigEditor.TikTokViewer viewer) { },
            false, true, false, delegate(string text, Color colour) { });
    }

    [Fact]
    public void RepeatedLinesAreDroppedInsideTheWindowAndOwnRepliesIgnored()
    {
        // A zero cooldown leaves only the repeat window under test; the finally block restores the
        // default minimum for later tests.
        ViewerCooldown.SetMinSeconds(0);
        try
        {
            TikTokBuiltIn r = Reader(new List<string>());
            DateTime t = DateTime.UtcNow;
            string ask = TriggerCommand.Get() + " what game is this";
            // Trace from t: the first line is taken; at t+2 the same text from the same viewer,
            // written with an @ and in upper case, is dropped as a repeat; another viewer's
            // identical line is taken; at t+6 the first viewer is taken again, so outside lag the
            // window has passed by six seconds.
            Assert.True(r.OnChatLine("bob", ask, false, t, false));
            Assert.False(r.OnChatLine("@Bob", ask.ToUpperInvariant(), false, t.AddSeconds(2), false));
            Assert.True(r.OnChatLine("carol", ask, false, t.AddSeconds(2), false));
            Assert.True(r.OnChatLine("bob", ask, false, t.AddSeconds(6), false));
            // While lagging the window is thirty seconds.
            Assert.False(r.OnChatLine("bob", ask, false, t.AddSeconds(20), true));
            // The text still counts as seen even though its last copy was dropped.
            Assert.True(r.SawLine(ask));

            string echo = TriggerCommand.Get() + " is this chess";
            // Text remembered as one of our own sent replies is dropped even from the channel's
            // own handle, and a line without the trigger command is not taken.
            SentReplyGuard.RememberText("tiktok", echo);
            Assert.False(r.OnChatLine("alice", echo, false, t.AddSeconds(30), false));
            Assert.False(r.OnChatLine("dave", "just chatting", false, t.AddSeconds(30), false));
        }
        finally { ViewerCooldown.SetMinSeconds(ViewerCooldown.DefaultMinSecondsBetween); }
    }

    [Fact]
    public void RoomEndRetriesOnTheScheduleAndAnotherRoomEndsTheSession()
    {
        var statuses = new List<string>();
        TikTokBuiltIn r = Reader(statuses);
        bool ended = false;
        r.Ended += delegate { ended = true; };
        DateTime t = DateTime.UtcNow;

        // The query string does not matter: live in the same room keeps the session, not live
        // gives Retry with a growing delay (5 then 15 seconds in the status), and a live room for
        // another handle gives Leave, reports the other-room text and raises Ended.
        Assert.Equal(TikTokBuiltIn.RoomStep.Keep, r.OnRoom("https://www.tiktok.com/@alice/live?lang=en", true, t));
        Assert.True(r.RoomLive);
        Assert.Equal(TikTokBuiltIn.RoomStep.Retry, r.OnRoom("https://www.tiktok.com/@alice/live", false, t));
        Assert.False(r.RoomLive);
        Assert.Contains("next check in 5 seconds", statuses[statuses.Count - 1]);
        Assert.Equal(TikTokBuiltIn.RoomStep.Retry, r.OnRoom("https://www.tiktok.com/@alice/live", false, t));
        Assert.Contains("next check in 15 seconds", statuses[statuses.Count - 1]);

        Assert.Equal(TikTokBuiltIn.RoomStep.Leave, r.OnRoom("https://www.tiktok.com/@alicex/live", true, t));
        Assert.Equal(TikTokRoomPolicy.OtherRoomText(), statuses[statuses.Count - 1]);
        Assert.True(ended);
    }

    [Fact]
    public void NeverLiveRoomSaysRoomUnavailable()
    {
        var statuses = new List<string>();
        TikTokBuiltIn r = Reader(statuses);
        // A room never seen live fails its first check with Retry, reports the room-unavailable
        // text and records RoomUnavailable as the fallback.
        Assert.Equal(TikTokBuiltIn.RoomStep.Retry, r.OnRoom("https://www.tiktok.com/@alice/live", false, DateTime.UtcNow));
        Assert.Equal(TikTokReaderPolicy.FailureText(TikTokReadFallback.RoomUnavailable), statuses[statuses.Count - 1]);
        Assert.Equal(TikTokReadFallback.RoomUnavailable, r.Fallback);
    }

    [Fact]
    public void BrowserThatCannotStartEndsTheSessionWithItsOwnFailure()
    {
        var statuses = new List<string>();
        TikTokBuiltIn r = Reader(statuses);
        var ended = new System.Threading.ManualResetEventSlim(false);
        r.Ended += delegate { ended.Set(); };
        // No browser in that folder (off Windows the WebView2 stand-in runs Chromium from it).
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), "no-browser-here"));
        // Start ends on its own: the test waits up to a minute for Ended, and the variable is
        // cleared in finally so no later test sees the empty folder.
        try { r.Start(); Assert.True(ended.Wait(60000)); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        // After the launch failure the session is neither alive nor able to send, and
        // PostBlockReason gives the same failure text the last status began with.
        Assert.Equal(TikTokReadFallback.LaunchFailed, r.Fallback);
        Assert.StartsWith(TikTokReaderPolicy.FailureText(TikTokReadFallback.LaunchFailed), statuses[statuses.Count - 1]);
        Assert.False(r.Alive);
        Assert.False(r.CanSend);
        Assert.Equal(TikTokReaderPolicy.FailureText(TikTokReadFallback.LaunchFailed), r.PostBlockReason());
        r.Stop();
    }
}

public class TikTokSettingsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "tiktok-settings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initialisers capture both statics before the constructor changes them, so Dispose can
    /// restore what was there before.
    /// </summary>
    readonly bool uiTest = ConfigEditor.UiTest;
    readonly string configPath = ConfigEditor.BotConfigPath;

    public TikTokSettingsTests()
    {
        Directory.CreateDirectory(dir);
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
    }

    public void Dispose()
    {
        ConfigEditor.UiTest = uiTest;
        ConfigEditor.BotConfigPath = configPath;
        try { Directory.Delete(dir, true); } catch { }
    }

    [Fact]
    public void HandleIsSavedWithoutItsAtAndClearedWhenEmpty()
    {
        // Surrounding spaces and every leading @ are stripped; a value of only an @ and spaces
        // still saves, and loading then gives an empty handle.
        Assert.True(ConfigEditor.SaveTikTokHandle("  @@Alice_Live "));
        Assert.Equal("Alice_Live", ConfigEditor.LoadTikTokHandle());
        Assert.True(ConfigEditor.SaveTikTokHandle(" @ "));
        Assert.Equal("", ConfigEditor.LoadTikTokHandle());
    }
}
