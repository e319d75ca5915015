// The TikTok reply route in one place, per setting.
internal static class TikTokReplyPolicy
{
    internal static bool StartupAllowSend(bool savedReplies)
    {
        return savedReplies;
    }

    internal static string Status(bool savedReplies, bool canSend)
    {
        // The setting is checked first, so with it off the login hint never shows, even when
        // sending is also impossible.
        if (!savedReplies) return "Replies are off because the reply setting is off.";
        if (!canSend) return "Replies are off. Check the TikTok login on the Platforms tab.";
        return "Replies are on.";
    }
}
