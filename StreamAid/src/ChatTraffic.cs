/*
 * Judge maps the TikTok reader's state to a level and a sentence, testing in a fixed order. Link
 * off or room not live gives 0, a watchdog give-up gives 3, and a frozen heartbeat of 60 s or more
 * gives 3. A last chat line within 90 s gives 1, and anything older gives 2.
 */
using System;

// How the Health tab judges TikTok chat traffic. Pure text and state, no process state.
internal static class ChatTraffic {
    internal const int GreenWithinSeconds = 90;
    internal const int RedAfterSeconds = 180;
    internal const int FrozenAfterSeconds = 60;
    internal const string UnknownText = "Stream not live - nothing to judge";
    internal const string GaveUpText = "TikTok chat stopped and could not be recovered. Press Connect TikTok on the Platforms tab.";

    internal static ChatTrafficState Judge(bool linkOn, bool roomLive, double ageSeconds, bool gaveUp, int restartsUsed) {
        // The five-argument form passes no frozen time, so it can never report a frozen page.
        return Judge(linkOn, roomLive, ageSeconds, gaveUp, restartsUsed, 0.0);
    }

    internal static ChatTrafficState Judge(bool linkOn, bool roomLive, double ageSeconds, bool gaveUp, int restartsUsed, double frozenSeconds) {
        ChatTrafficState state = new ChatTrafficState();
        if (!linkOn || !roomLive) { state.Level = 0; state.Text = UnknownText; return state; }
        if (ageSeconds < 0) ageSeconds = 0;
        if (gaveUp) { state.Level = 3; state.Text = GaveUpText; return state; }
        // A reader that stops posting its own heartbeat is frozen even if it has not had
        // time to record a chat line yet, which the chat age alone cannot show.
        if (frozenSeconds >= FrozenAfterSeconds) {
            state.Level = 3;
            // The restart count shown is capped at 3: a restartsUsed of 5 reads "browser restart 3
            // of 3", and 0 leaves the bracket out.
            state.Text = "The TikTok page has stopped responding for " + Age(frozenSeconds) + ". Trying to get chat back" + (restartsUsed > 0 ? " (browser restart " + (restartsUsed > 3 ? 3 : restartsUsed) + " of 3)" : "") + ".";
            return state;
        }
        if (ageSeconds <= GreenWithinSeconds) {
            state.Level = 1;
            state.Text = "Last chat line " + Age(ageSeconds) + " ago.";
            return state;
        }
        state.Level = 2;
        state.Text = "Last chat line " + Age(ageSeconds) + " ago. Quiet chat is normal on a small stream; the page itself is fine.";
        return state;
    }

    // Whole seconds under two minutes, then minutes and seconds.
    internal static string Age(double seconds) {
        // The value is rounded to the nearest second first: 119.6 becomes 120 and prints "2 min 0
        // s", while 185 prints "3 min 5 s".
        int whole = (int)Math.Round(seconds);
        if (whole < 0) whole = 0;
        if (whole < 120) return whole + " s";
        return (whole / 60) + " min " + (whole % 60) + " s";
    }
}
