/*
 * Decides whether a repeated chat event should be dropped. Key joins platform, viewer and text
 * into one key that ignores case and surrounding spaces, and IsDuplicate checks whether the time
 * since that key was last seen falls inside the current window.
 */
using System;

// A short de-dupe window in ordinary operation, so two people saying the same
// short word are not suppressed; a longer window while lagging.
internal static class TikTokDuplicatePolicy
{
    internal const int NormalSeconds = 3;
    internal const int LagSeconds = 30;

    internal static int WindowSeconds(bool lagging)
    {
        return lagging ? LagSeconds : NormalSeconds;
    }

    internal static string Key(string platform, string viewer, string text)
    {
        return (platform ?? "").Trim().ToLowerInvariant()
            + "|" + (viewer ?? "").Trim().ToLowerInvariant()
            + "|" + (text ?? "").Trim().ToLowerInvariant();
    }

    internal static bool IsDuplicate(DateTime lastSeenUtc, DateTime nowUtc, bool lagging)
    {
        double age = (nowUtc - lastSeenUtc).TotalSeconds;
        // A negative age, from a last-seen time later than now, is never a duplicate. Normally an
        // age of 2 s is a duplicate and 4 s is not; while lagging, 29 s still is.
        return age >= 0 && age < WindowSeconds(lagging);
    }
}
