/*
 * Decides whether the page being read is still this channel's live room, and words the messages
 * shown when that live ends or the page moves elsewhere.
 */
using System;

internal static class TikTokRoomPolicy
{
    // Whether the live page still being read is the one this channel is meant to follow.
    internal static bool IsOurRoom(string href, string handle)
    {
        // Spaces and the leading @ are stripped, so "@alice" and "alice" build the same path. A
        // blank handle or address never matches.
        string h = (handle ?? "").Trim().TrimStart('@');
        if (h.Length == 0 || string.IsNullOrEmpty(href)) return false;
        string path = "/@" + h + "/live";
        int at = href.IndexOf(path, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return false;
        int after = at + path.Length;
        // The match must end the path: "/@alice/live?x" passes, while "/@alice/lively" fails
        // because the next character is a letter.
        return after == href.Length || href[after] == '?' || href[after] == '#' || href[after] == '/';
    }

    // One rule, so a caller cannot apply half of it. The address and the element
    // both have to say it.
    internal static bool MayKeep(string href, string handle, bool liveElement)
    {
        return liveElement && IsOurRoom(href, handle);
    }

    internal static string EndedText(string handle)
    {
        return "@" + (handle ?? "").Trim().TrimStart('@') + "'s live has ended. Nothing is playing while the link waits for the next one.";
    }

    internal static string EndedWaitingText(string handle, int seconds)
    {
        // A negative wait is shown as 0 seconds.
        return "@" + (handle ?? "").Trim().TrimStart('@') + "'s live has ended. Nothing is playing. Waiting for the next live; next check in "
            + Math.Max(0, seconds) + " seconds.";
    }

    internal static string OtherRoomText()
    {
        return "TikTok moved to another live, so the link was stopped. Nothing is playing.";
    }
}
