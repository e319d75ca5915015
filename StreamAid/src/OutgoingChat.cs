/*
 * The last checks on text that leaves the app. OutgoingChat clamps a line to the platform's
 * length and refuses empty, over-long, blocked, sexual or secret-bearing text (and links, for
 * speech). SentReplyGuard remembers what the app itself posted for ninety seconds, so the echo of
 * its own reply is not taken for a viewer's message. SafeText clips without splitting a
 * surrogate pair.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class OutgoingChat
{
    internal const int TwitchLimit = 500;
    internal const int TikTokLimit = 150;

    internal static int PlatformLimit(bool twitch) { return twitch ? TwitchLimit : TikTokLimit; }

    /// <summary>Cuts at the last space that fits and ends with "...", or returns the text as it is.</summary>
    internal static string ClampForPlatform(string text, bool twitch)
    {
        return CPHInline.ClipChat(text ?? "", PlatformLimit(twitch));
    }

    internal static bool Accept(string text, bool speech, out string reason)
    {
        return Accept(text, speech, TwitchLimit, out reason);
    }

    internal static bool Accept(string text, bool speech, int limit, out string reason)
    {
        reason = "";
        string t = (text ?? "").Trim();
        if (t.Length == 0) { reason = "empty"; return false; }
        if (!speech && t.Length > limit) { reason = "longer than " + limit + " characters"; return false; }
        if (ChatFilters.IsBlocked(t)) { reason = "blocked word"; return false; }
        if (ChatFilters.IsSexual(t)) { reason = "sexual content"; return false; }
        if (CPHInline.RedactSecrets(t) != t) { reason = "looks like a secret"; return false; }
        if (speech && Regex.IsMatch(t, @"(https?://|www\.)\S+", RegexOptions.IgnoreCase)) { reason = "link"; return false; }
        return true;
    }
}

internal static class SentReplyGuard
{
    internal const int FreshSeconds = 90;
    private static readonly object gate = new object();
    private static readonly List<string[]> sent = new List<string[]>(); // {platform, "id"|"text", value}
    private static readonly List<DateTime> at = new List<DateTime>();

    internal static void RememberId(string platform, string id) { Remember(platform, "id", (id ?? "").Trim()); }
    internal static void RememberText(string platform, string text) { Remember(platform, "text", Key(text)); }

    /// <summary>True when the id, or else the text, is one this app sent on that platform in the last ninety seconds.</summary>
    internal static bool IsOwn(string platform, string id, string text)
    {
        string i = (id ?? "").Trim(), t = Key(text);
        lock (gate)
        {
            Prune(DateTime.UtcNow);
            for (int k = 0; k < sent.Count; k++)
            {
                if (!string.Equals(sent[k][0], platform, StringComparison.OrdinalIgnoreCase)) continue;
                if (i.Length > 0 && sent[k][1] == "id" && sent[k][2] == i) return true;
                if (t.Length > 0 && sent[k][1] == "text" && sent[k][2] == t) return true;
            }
        }
        return false;
    }

    private static void Remember(string platform, string kind, string value)
    {
        if (value.Length == 0) return;
        lock (gate) { Prune(DateTime.UtcNow); sent.Add(new[] { platform ?? "", kind, value }); at.Add(DateTime.UtcNow); }
    }

    private static void Prune(DateTime now)
    {
        while (at.Count > 0 && ((now - at[0]).TotalSeconds > FreshSeconds || at.Count > 200)) { at.RemoveAt(0); sent.RemoveAt(0); }
    }

    private static string Key(string text) { return Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"\s+", " "); }
}

internal static class SafeText
{
    internal static string Clip(string s, int max) { return AiJson.TruncateSafe(s, Math.Max(0, max)); }
}
