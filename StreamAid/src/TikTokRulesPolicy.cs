/*
 * Applies the operator's viewer-eligibility mode and limits refusal replies per viewer. Normalize
 * folds spelling variants into one mode name. Decision then returns "allow" or a word naming the
 * check that failed, and "reader" means that membership cannot be checked. RefusalDue keeps one
 * shared, lock-guarded table of when each viewer was last refused, and ClearRefusals empties it.
 */
using System;
using System.Collections.Generic;

// Every viewer is eligible by default. Followers, Fan Club, Superfans and
// Moderators are narrower opt-in modes selected by the operator.
internal static class TikTokRulesPolicy
{
    internal const int RefusalSeconds = 180;
    private static readonly object gate = new object();
    /// <summary>
    /// Keys are trimmed viewer names compared ignoring case; values are the time of the last
    /// refusal that was allowed through.
    /// </summary>
    private static readonly Dictionary<string, DateTime> last = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    internal static string Normalize(string mode)
    {
        string value = (mode ?? "").Trim().ToLowerInvariant();
        if (value == "followers" || value == "follower" || value == "follow") return "followers";
        if (value == "fanclub" || value == "fan club" || value == "fans") return "fanclub";
        if (value == "superfans" || value == "superfan" || value == "fanclub10") return "superfans";
        if (value == "moderators" || value == "moderator" || value == "mods" || value == "mod") return "moderators";
        return "everyone"; // Including blank and invalid values.
    }

    // Moderators and admins always pass a narrower mode. Without an active
    // event reader nothing beyond "everyone" can be verified.
    internal static string Decision(string mode, bool eventReaderActive, bool follower,
        int followStatus, bool moderator, bool adminBadge, bool fansBadge, int fansLevel = 0)
    {
        string selected = Normalize(mode);
        // "everyone" is checked before the reader, so it never depends on the event reader being
        // active.
        if (selected == "everyone") return "allow";
        if (!eventReaderActive) return "reader";
        if (moderator || adminBadge) return "allow";
        // A true follower flag or a followStatus of exactly 1 is enough.
        if (selected == "followers") return follower || followStatus == 1 ? "allow" : "followers";
        if (selected == "fanclub") return fansBadge ? "allow" : "fanclub";
        // Example: a fansLevel of 9 returns "superfans" and 10 returns "allow".
        if (selected == "superfans") return fansLevel >= 10 ? "allow" : "superfans";
        // Reached only by viewers without a moderator or admin badge, since those already returned
        // "allow".
        if (selected == "moderators") return "moderators";
        return "allow";
    }

    // A refusal is sent to the same viewer at most once per window.
    internal static bool RefusalDue(string viewer, DateTime now)
    {
        string key = (viewer ?? "").Trim();
        // Blank names all share the "viewer" key, so anonymous viewers share one refusal window.
        if (key.Length == 0) key = "viewer";
        lock (gate)
        {
            // Pruning runs only once the table holds over 500 names, and it removes entries idle
            // for more than 30 minutes.
            if (last.Count > 500)
            {
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, DateTime> item in last)
                    if ((now - item.Value).TotalMinutes > 30) stale.Add(item.Key);
                foreach (string item in stale) last.Remove(item);
            }
            DateTime previous;
            // The time is recorded only when a refusal is allowed, so the window counts from the
            // last refusal sent. Example: refused at 0 s, asking again at 100 s returns false, and
            // at 180 s returns true.
            if (last.TryGetValue(key, out previous) && (now - previous).TotalSeconds < RefusalSeconds)
                return false;
            last[key] = now;
            return true;
        }
    }

    internal static void ClearRefusals()
    {
        lock (gate) last.Clear();
    }
}
