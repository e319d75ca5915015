/*
 * Maps a service name and the status sentence already shown for it to a fixed short badge label.
 * Spotify is decided from flags alone. Every other service is matched by the leading words of the
 * trimmed text, and anything unmatched becomes "Unknown".
 */
using System;
using System.Windows.Forms;

// Pure decisions for the dashboard connection status cards.  This type only
// turns an already-shown status text into a stable compact label.
internal static class DashboardStatusState {
    // A short badge label for a card, derived from the status text shown
    // for that service.
    internal static string Compact(string name, string text, bool spotifyConnected, bool hasTrack, bool playing) {
        // Trimmed so leading or trailing spaces don't stop a prefix match.
        string clean = (text ?? "").Trim();
        // For Spotify the text is ignored; the three flags decide the label.
        if (name == "Spotify") {
            if (!spotifyConnected) return "Not connected";
            if (!hasTrack) return "No active track";
            return playing ? "Playing" : "Paused";
        }

        // Blank or whitespace-only text for any other service means no check has run yet.
        if (clean.Length == 0) return "Not checked";

        // Prefixes are matched ordinally and case-sensitively, and the first match wins, so the
        // order of tests decides overlapping cases.
        if (name == "Twitch") {
            if (Starts(clean, "Connected as ")) return "Connected";
            // Being signed in without a chat connection still shows as not connected.
            if (Starts(clean, "Signed in as ")) return "Not connected";
            if (Starts(clean, "Connected, but replies cannot post")) return "Cannot post";
            if (Starts(clean, "Not connected")) return "Not connected";
            return "Unknown";
        }

        if (name == "TikTok") {
            if (Starts(clean, "Reading @")) return "Live";
            if (Starts(clean, "Live, but")) return "Live, read only";
            if (Starts(clean, "Paused.")) return "Paused";
            if (Starts(clean, "Not streaming - TikTok is idle")) return "Idle";
            return "Unknown";
        }

        if (name == "AI") {
            if (Starts(clean, "No AI set up yet")) return "Not set up";
            if (Starts(clean, "Local AI - model loaded")) return "Local ready";
            if (Starts(clean, "Local AI is enabled, but the model is not installed")) return "Local model missing";
            if (Starts(clean, "Local AI is starting")) return "Local starting";
            if (Starts(clean, "Cloud is back")) return "Cloud ready";
            if (Starts(clean, "Wikipedia answered")) return "Wiki fallback";
            // Cloud AI is unreachable and local AI took over.
            if (Starts(clean, "Cloud AI is unavailable. Local AI is answering")) return "Cloud down / local active";
            // Cloud AI is unreachable but local AI is loaded and waiting.
            if (Starts(clean, "Cloud AI is unavailable. Local AI is ready")) return "Cloud down / local ready";
            // Cloud AI is unreachable but local AI is enabled and its model failed to load.
            if (Starts(clean, "Cloud AI is unavailable and local AI is enabled, but its model")) return "Cloud down / local missing";
            // Cloud AI is unreachable but local AI was just asked to start.
            if (Starts(clean, "Cloud AI is unavailable. Local AI is starting")) return "Cloud down / local starting";
            // Cloud AI is unreachable and local AI is switched off, so there is no way to answer.
            if (Starts(clean, "Cloud AI is unavailable and local AI is off")) return "Cloud down / local off";
            if (Starts(clean, "Cloud AI (backend) - local fallback is off")) return "Cloud only";
            if (Starts(clean, "Cloud AI (backend) - local fallback is on") ||
                Starts(clean, "Cloud AI (backend) - local fallback after")) return "Cloud + fallback";
            return "Unknown";
        }

        if (name == "Overlay") {
            // Both listening cases need the same prefix; text that mentions "did not answer" wins
            // even when it also contains "/overlay answered".
            if (Starts(clean, "Overlay is listening") &&
                clean.IndexOf("did not answer", StringComparison.Ordinal) >= 0) return "Listening / no answer";
            if (Starts(clean, "Overlay is listening") &&
                clean.IndexOf("/overlay answered", StringComparison.Ordinal) >= 0) return "Running";
            if (Starts(clean, "Listening; checking")) return "Listening";
            if (Starts(clean, "Overlay is off.")) return "Off";
            if (Starts(clean, "Overlay is starting")) return "Starting";
            if (Starts(clean, "Overlay is not listening.")) return "Not running";
            if (Starts(clean, "Overlay is not running.")) return "Not running";
            return "Unknown";
        }

        // Any service name not handled above.
        return "Unknown";
    }

    private static bool Starts(string text, string prefix) {
        return text.StartsWith(prefix, StringComparison.Ordinal);
    }
}
