/*
 * Turns Spotify playback facts into the texts and flags the dashboard music panel shows; every
 * method is a pure function of its arguments.
 */
using System;

// Pure decisions for the dashboard Spotify panel: the text, controls, artwork
// and queue state.
internal static class DashboardSpotifyState {
    // Text shown when there is no current track.
    internal static string EmptyLine(bool connected) {
        return connected ? "No active Spotify track or device." : "Spotify is not connected.";
    }

    // What the artwork box should show.
    internal static string ArtworkState(bool hasTrack, bool hasArtwork) {
        if (!hasTrack) return "none";
        return hasArtwork ? "art" : "placeholder";
    }

    internal static bool ShowControls(bool hasTrack) {
        return hasTrack;
    }

    // mm:ss for a non-negative number of seconds.
    internal static string TimeText(double seconds) {
        if (seconds < 0) seconds = 0;
        // Negative input shows 0:00, and minutes are not capped at 59, so 3725 seconds shows
        // 62:05.
        int total = (int)Math.Round(seconds);
        return (total / 60) + ":" + (total % 60).ToString("00");
    }

    internal static string QueueSummary(int count) {
        // Zero or a negative count reads as empty, and only exactly 1 drops the plural.
        if (count <= 0) return "Request queue is empty.";
        return count + " request" + (count == 1 ? "" : "s") + " waiting.";
    }
}
