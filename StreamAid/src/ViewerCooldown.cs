/*
 * Rate-limits asks per viewer name. Allow normalizes the name and prunes the shared table when it
 * is full. It then rejects an ask that comes too soon after the viewer's last accepted one, or
 * that would go over the count allowed in the sliding window. Only accepted asks are recorded, so
 * a rejected retry never pushes the next allowed time further out. All table access runs under one
 * lock.
 */
using System;
using System.Collections.Generic;

// Stops one viewer's repeated asks from stacking.
internal static class ViewerCooldown
{
    internal const int DefaultMinSecondsBetween = 5;
    internal const int WindowMinutes = 5;
    internal const int MaxPerWindow = 10;

    // Only to stop a channel with a very large audience holding a record for every
    // name that has ever asked in it.
    private const int MaxEntries = 300;
    private const int MaxTimesPerViewer = 40;
    private static int minSeconds = DefaultMinSecondsBetween;

    private static readonly Dictionary<string, List<DateTime>> seen =
        new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate = new object();

    internal static void SetMinSeconds(int seconds)
    {
        // Clamped to 0..120. Zero turns the gap check off and leaves only the window limit.
        if (seconds < 0) seconds = 0;
        if (seconds > 120) seconds = 120;
        minSeconds = seconds;
    }

    internal static int MinSeconds { get { return minSeconds; } }

    // Returns false when this ask should be dropped. gapSeconds, when given, replaces the shared
    // gap for this ask (the engine's viewerCooldownSeconds), clamped the same way.
    internal static bool Allow(string viewer, DateTime now, out string reason, int gapSeconds = -1)
    {
        int gap = gapSeconds < 0 ? minSeconds : Math.Min(gapSeconds, 120);
        reason = "";
        // " @Alice" and "alice" become the same key; the dictionary is also case-insensitive.
        string name = (viewer ?? "").Trim().TrimStart('@').ToLowerInvariant();
        if (name.Length == 0) return true;     // no identity, nothing to tell them apart by

        lock (gate)
        {
            Prune(now);
            List<DateTime> times;
            if (!seen.TryGetValue(name, out times)) { times = new List<DateTime>(); seen[name] = times; }

            if (gap > 0 && times.Count > 0 && (now - times[times.Count - 1]).TotalSeconds < gap)
            {
                reason = "asked again within " + gap + " seconds";
                return false;
            }

            int inWindow = 0;
            // With the defaults, an eleventh accepted ask within five minutes is refused, where
            // the five-second gap alone would allow up to 60.
            foreach (DateTime t in times) if ((now - t).TotalMinutes < WindowMinutes) inWindow++;
            if (inWindow >= MaxPerWindow)
            {
                reason = "more than " + MaxPerWindow + " in " + WindowMinutes + " minutes";
                return false;
            }

            times.Add(now);
            // Keeps the newest 40 stamps. At most MaxPerWindow of them are ever needed for the
            // window count, so trimming never changes a decision.
            if (times.Count > MaxTimesPerViewer) times.RemoveRange(0, times.Count - MaxTimesPerViewer);
            return true;
        }
    }

    // Drops every viewer whose whole record has fallen outside the window, and once
    // that is still not enough drops the ones that have gone quiet longest.
    private static void Prune(DateTime now)
    {
        if (seen.Count < MaxEntries) return;

        List<string> stale = new List<string>();
        foreach (KeyValuePair<string, List<DateTime>> kv in seen)
        {
            bool anyRecent = false;
            foreach (DateTime t in kv.Value) if ((now - t).TotalMinutes < WindowMinutes) { anyRecent = true; break; }
            if (!anyRecent) stale.Add(kv.Key);
        }
        foreach (string name in stale) seen.Remove(name);

        if (seen.Count < MaxEntries) return;

        List<KeyValuePair<string, DateTime>> quietest = new List<KeyValuePair<string, DateTime>>();
        foreach (KeyValuePair<string, List<DateTime>> kv in seen) quietest.Add(new KeyValuePair<string, DateTime>(kv.Key, LastAsk(kv.Value)));
        quietest.Sort(delegate(KeyValuePair<string, DateTime> a, KeyValuePair<string, DateTime> b) { return a.Value.CompareTo(b.Value); });

        // Cuts the table to half the cap. With 300 active viewers left, the 150 with the oldest
        // last ask are removed, so this sort runs rarely rather than on every new name.
        int drop = seen.Count - (MaxEntries / 2);
        for (int i = 0; i < drop && i < quietest.Count; i++) seen.Remove(quietest[i].Key);
    }

    private static DateTime LastAsk(List<DateTime> times)
    {
        return times.Count > 0 ? times[times.Count - 1] : DateTime.MinValue;
    }

    internal static int TrackedViewers { get { lock (gate) { return seen.Count; } } }
}
