/*
 * Run-time state of viewer read-aloud: the muted viewers (saved with the config, shown on the
 * Voices page) and the repeat counter that mutes a viewer who sends the same line five times.
 * ViewerTtsPolicy cleans a viewer's text before it is queued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

internal sealed class ViewerTtsMuteEntry
{
    internal string Viewer = "";
    /// <summary>Round-trip ("o") UTC time, or whatever the config held.</summary>
    internal string MutedAt = "";
}

internal static class ViewerTtsRuntime
{
    internal const int RepeatsBeforeMute = 5;
    private static readonly object gate = new object();
    private static readonly List<ViewerTtsMuteEntry> muted = new List<ViewerTtsMuteEntry>();
    private static readonly Dictionary<string, string> lastText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> repeats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised after the mute list changes.</summary>
    internal static event Action Changed;

    internal static List<ViewerTtsMuteEntry> Snapshot()
    {
        lock (gate)
        {
            var copy = new List<ViewerTtsMuteEntry>();
            foreach (var m in muted) copy.Add(new ViewerTtsMuteEntry { Viewer = m.Viewer, MutedAt = m.MutedAt });
            return copy;
        }
    }

    internal static void Replace(List<ViewerTtsMuteEntry> entries)
    {
        lock (gate)
        {
            muted.Clear();
            if (entries != null)
                foreach (var e in entries)
                    if (e != null && !string.IsNullOrEmpty(e.Viewer) && Find(e.Viewer) < 0) muted.Add(new ViewerTtsMuteEntry { Viewer = e.Viewer, MutedAt = e.MutedAt ?? "" });
        }
        Raise();
    }

    internal static bool IsMuted(string viewer) { lock (gate) return Find(viewer) >= 0; }

    internal static void Unmute(string viewer)
    {
        lock (gate)
        {
            int i = Find(viewer);
            if (i < 0) return;
            muted.RemoveAt(i);
            repeats.Remove(viewer ?? "");
            lastText.Remove(viewer ?? "");
        }
        Raise();
    }

    internal static void ClearAll()
    {
        lock (gate) { muted.Clear(); repeats.Clear(); lastText.Clear(); }
        Raise();
    }

    /// <summary>
    /// Counts a line the viewer asked to hear; the fifth identical line in a row mutes the viewer
    /// and returns true.
    /// </summary>
    internal static bool CountAndShouldMute(string viewer, string text)
    {
        string v = viewer ?? "", t = Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"\s+", " ");
        lock (gate)
        {
            string prev;
            int n = lastText.TryGetValue(v, out prev) && prev == t ? (repeats.ContainsKey(v) ? repeats[v] : 1) + 1 : 1;
            lastText[v] = t;
            repeats[v] = n;
            if (n < RepeatsBeforeMute) return false;
            if (Find(v) < 0) muted.Add(new ViewerTtsMuteEntry { Viewer = v, MutedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });
        }
        Raise();
        return true;
    }

    private static int Find(string viewer)
    {
        for (int i = 0; i < muted.Count; i++)
            if (string.Equals(muted[i].Viewer, (viewer ?? "").Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase)
                || string.Equals(muted[i].Viewer, viewer, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static void Raise()
    {
        Action h = Changed;
        if (h != null) { try { h(); } catch { } }
    }
}

internal static class ViewerTtsPolicy
{
    /// <summary>
    /// Text fit to read aloud: control characters, links and emote-like runs go, whitespace
    /// collapses. Returns "" with the reason when nothing speakable is left or the text is sexual.
    /// </summary>
    internal static string Clean(string input, out string reason)
    {
        reason = "";
        string t = AiJson.Sanitize(input ?? "");
        if (Regex.IsMatch(t, @"(https?://|www\.)\S+", RegexOptions.IgnoreCase)) { reason = "link"; return ""; }
        t = Regex.Replace(t, @"(.)\1{4,}", "$1$1$1");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        if (!Regex.IsMatch(t, @"[\p{L}\p{Nd}]")) { reason = "nothing to read"; return ""; }
        if (ChatFilters.IsSexual(t)) { reason = "sexual content"; return ""; }
        return t;
    }
}
