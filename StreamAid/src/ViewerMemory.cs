/*
 * Short per-viewer memory of the bot's recent exchanges. The engine records each answered question,
 * hands the last few back as context for the next prompt, and lets a viewer follow up without the
 * trigger for a while after an answer (FollowUpSeconds, 0 = off), at most once per cooldown.
 */
using System;
using System.Collections.Generic;

internal static class ViewerMemory
{
    private sealed class Turn { internal string Q; internal string A; internal DateTime At; }
    private sealed class Viewer { internal readonly List<Turn> Turns = new List<Turn>(); internal DateTime LastFollowUp = DateTime.MinValue; }

    private static readonly object gate = new object();
    private static readonly Dictionary<string, Viewer> viewers = new Dictionary<string, Viewer>(StringComparer.OrdinalIgnoreCase);
    private static bool enabled = true;
    private static int depth = 3, followUpSeconds, cooldownSeconds = 5;
    private const int MaxViewers = 500;

    internal static void Configure(bool on, int memoryDepth, int followUp, int cooldown)
    {
        lock (gate)
        {
            enabled = on;
            depth = Math.Max(0, Math.Min(10, memoryDepth));
            followUpSeconds = Math.Max(0, Math.Min(600, followUp));
            cooldownSeconds = Math.Max(0, Math.Min(120, cooldown));
        }
    }

    internal static void Reset() { lock (gate) viewers.Clear(); }

    private static string Key(string platform, string viewer) { return (platform ?? "").ToLowerInvariant() + "|" + (viewer ?? "").Trim().TrimStart('@').ToLowerInvariant(); }

    internal static void Remember(string platform, string viewer, string question, string answer)
    {
        if (string.IsNullOrEmpty(viewer)) return;
        lock (gate)
        {
            if (!enabled || depth == 0) return;
            Viewer v;
            if (!viewers.TryGetValue(Key(platform, viewer), out v))
            {
                if (viewers.Count >= MaxViewers) viewers.Clear();
                v = new Viewer(); viewers[Key(platform, viewer)] = v;
            }
            v.Turns.Add(new Turn { Q = question ?? "", A = answer ?? "", At = DateTime.UtcNow });
            while (v.Turns.Count > depth) v.Turns.RemoveAt(0);
        }
    }

    /// <summary>The viewer's recent exchanges as prompt lines, oldest first; "" when none.</summary>
    internal static string Context(string platform, string viewer)
    {
        lock (gate)
        {
            Viewer v;
            if (!enabled || !viewers.TryGetValue(Key(platform, viewer), out v) || v.Turns.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var t in v.Turns) sb.Append(" Earlier the viewer asked: <<<" + t.Q + ">>> and you answered: <<<" + t.A + ">>>.");
            return sb.ToString();
        }
    }

    /// <summary>True (and starts the cooldown) when a message without the trigger counts as a follow-up.</summary>
    internal static bool CanFollowUp(string platform, string viewer)
    {
        lock (gate)
        {
            Viewer v;
            if (!enabled || followUpSeconds == 0 || !viewers.TryGetValue(Key(platform, viewer), out v) || v.Turns.Count == 0) return false;
            DateTime now = DateTime.UtcNow;
            if ((now - v.Turns[v.Turns.Count - 1].At).TotalSeconds > followUpSeconds) return false;
            if ((now - v.LastFollowUp).TotalSeconds < cooldownSeconds) return false;
            v.LastFollowUp = now;
            return true;
        }
    }

    internal static string HealthLine()
    {
        lock (gate)
        {
            if (!enabled) return "Viewer memory is off.";
            return "Viewer memory is on: last " + depth + " exchanges per viewer, " + viewers.Count + " viewers remembered, follow-ups "
                + (followUpSeconds > 0 ? "for " + followUpSeconds + " s" : "off") + ".";
        }
    }
}
