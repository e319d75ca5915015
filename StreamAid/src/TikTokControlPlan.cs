/*
 * Turns a pause toggle or a handle change into a plan that says whether every TikTok session must
 * stop. It also hands out a generation number per session kind, which tells a current session from
 * a retired one. The rules read only a TikTokStatus and the requested handle. The guard keeps its
 * counters in static fields shared by all callers.
 */
using System;

/// <summary>
/// One decision for the TikTok tab's controls: whether every session
/// has to stop.
/// </summary>
internal sealed class TikTokControlPlan
{
    /// <summary>Stop every session (reader, sender, both browsers).</summary>
    internal bool StopAll;
    /// <summary>
    /// Mirrors StopAll, so a plan changes something only when it stops sessions.
    /// </summary>
    internal bool Changed { get { return StopAll; } }
    /// <summary>Account that was stopped, for the notice. Empty for pause
    /// and when the handle did not really change.</summary>
    internal string OldHandle = "";
}

internal static class TikTokControlRules
{
    /// <summary>
    /// Pausing stops every session.
    /// </summary>
    internal static TikTokControlPlan Pause(bool paused)
    {
        // Unpausing yields an empty plan, and OldHandle stays empty in both cases.
        return new TikTokControlPlan { StopAll = paused };
    }

    /// <summary>
    /// Switching handle stops the running account's sessions.
    /// </summary>
    internal static TikTokControlPlan SwitchHandle(string requested, TikTokStatus status)
    {
        var plan = new TikTokControlPlan();
        if (status == null || !status.SessionRunning || status.SessionHandle.Length == 0)
            return plan;

        // Same normalisation as PlatformStatus.SessionHandleDiffers: "@Bob " becomes "Bob", and
        // blank input leaves the running account alone.
        string want = (requested ?? "").Trim().TrimStart('@');
        if (want.Length == 0) return plan;

        // Example: with "bob" running, a requested "@BOB" matches ignoring case, so nothing stops.
        if (string.Equals(status.SessionHandle, want, StringComparison.OrdinalIgnoreCase))
            return plan;

        plan.StopAll   = true;
        plan.OldHandle = status.SessionHandle;
        return plan;
    }
}

/// <summary>
/// Tells a current TikTok session from a stale one by a generation number.
/// Reader and sender each count their own sessions.
/// </summary>
internal static class TikTokGenerationGuard
{
    // Monotonic per kind. Nothing here counts down.
    private static int readerSequence;
    private static int senderSequence;

    // 0 means no session of this kind is current. A retired session's number
    // never matches this again, because the sequence does not go backwards.
    private static int readerCurrent;
    private static int senderCurrent;

    internal static int NewSession(bool senderOnly)
    {
        // Interlocked increment gives each caller a distinct number even when starts race. The
        // first number issued is 1, so 0 stays free to mean none.
        int id = senderOnly
            ? System.Threading.Interlocked.Increment(ref senderSequence)
            : System.Threading.Interlocked.Increment(ref readerSequence);

        if (senderOnly)
            System.Threading.Volatile.Write(ref senderCurrent, id);
        else
            System.Threading.Volatile.Write(ref readerCurrent, id);

        return id;
    }

    internal static bool IsCurrent(int sessionId, bool senderOnly)
    {
        int current = senderOnly
            ? System.Threading.Volatile.Read(ref senderCurrent)
            : System.Threading.Volatile.Read(ref readerCurrent);
        // Zero is never current, even when nothing of this kind is running and the stored current
        // value is 0.
        return sessionId != 0 && current == sessionId;
    }

    internal static void Retire(int sessionId, bool senderOnly)
    {
        if (sessionId == 0) return;
        // Clears only when the retiring id is still the current one. Retiring an older session
        // after a newer one started therefore leaves the newer one current.
        if (senderOnly)
        {
            int current = System.Threading.Volatile.Read(ref senderCurrent);
            if (current == sessionId) System.Threading.Volatile.Write(ref senderCurrent, 0);
        }
        else
        {
            int current = System.Threading.Volatile.Read(ref readerCurrent);
            if (current == sessionId) System.Threading.Volatile.Write(ref readerCurrent, 0);
        }
    }
}
