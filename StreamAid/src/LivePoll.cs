/*
 * Holds the pure decisions of the live poll: when to start or stop the reader, how the not-live
 * streak advances, when the frozen-reader watchdog may act, the chip text, and how a connect press
 * treats a pause. QuietReloadGate holds the only state, a latch the caller sets with MarkFired
 * after acting and clears with ChatArrived.
 */
using System;

/// <summary>
/// Pure rules for the live-state poll: no label, no timer — so every line
/// of it is testable with plain asserts.
/// </summary>
internal static class LivePolicy
{
    /// <summary>How many consecutive NOT-live answers before we stop.
    /// One wobbly page load must not kick a viewer off chat.</summary>
    internal const int NotLiveChecksToClose = 2;

    /// <summary>Live and nothing running and the viewer did not pause → should start it.</summary>
    internal static bool ShouldStart(LiveState observed, bool linkRunning, bool paused)
    {
        // A running link or a pause blocks the start, and Unknown or NotLive never starts
        // anything.
        return observed == LiveState.Live && !linkRunning && !paused;
    }

    /// <summary>Not live for enough consecutive checks, and running, and not paused → should stop.
    /// Unknown never closes anything: a network blip must not drop a live
    /// viewer.</summary>
    internal static bool ShouldStop(LiveState observed, int consecutiveNotLive,
                                    bool linkRunning, bool paused)
    {
        if (!linkRunning) return false;
        if (paused) return false;
        // The count passed in must already include this check; TikTokLiveRules.After passes the
        // value from NextNotLiveCount. Example: two NotLive checks in a row give 1, then 2, and
        // the second one stops the link.
        return observed == LiveState.NotLive
            && consecutiveNotLive >= NotLiveChecksToClose;
    }

    /// <summary>Advance the 'consecutive not-live' counter.
    /// live → 0, not live → +1, unknown → 0.</summary>
    internal static int NextNotLiveCount(LiveState observed, int current)
    {
        if (observed == LiveState.Live) return 0;
        if (observed == LiveState.NotLive) return current + 1;
        // Unknown resets the streak, so NotLive, Unknown, NotLive reaches only 1 and keeps the
        // link open.
        return 0;
    }

    /// <summary>Showing the login or being paused never reloads.</summary>
    internal static bool WatchdogMayReload(bool showLogin, bool paused)
    {
        return !showLogin && !paused;
    }

    /// <summary>Whether the watchdog may act on a frozen reader this tick:
    /// it may reload, has not given up, the reader is frozen and the gap
    /// since the last attempt has elapsed.</summary>
    internal static bool WatchdogMayAdvance(bool showLogin, bool paused, bool gaveUp,
                                            bool frozen, bool gapElapsed)
    {
        if (!WatchdogMayReload(showLogin, paused)) return false;
        if (gaveUp) return false;
        // Checked in order: a login screen or a pause blocks it, then a watchdog that gave up
        // blocks it, and only then are both the frozen state and the elapsed gap required.
        return frozen && gapElapsed;
    }

    /// <summary>Text of the live-state chip.</summary>
    internal static string ChipText(LiveState state, string handle)
    {
        // The handle is used as given, so a null handle gives "live as @".
        if (state == LiveState.Live) return "live as @" + handle;
        if (state == LiveState.NotLive) return "not live";
        return "live status unknown";
    }

    /// <summary>An explicit connect clears the pause and starts; anything
    /// else starts only when not paused.</summary>
    internal static StartDecision DecideStart(bool paused, bool explicitConnect)
    {
        var decision = default(StartDecision);
        if (explicitConnect)
        {
            // ClearPause is true only when a pause was actually set, so a connect while not paused
            // clears nothing.
            decision.ClearPause = paused;
            decision.Start = true;
        }
        else
        {
            decision.ClearPause = false;
            decision.Start = !paused;
        }
        return decision;
    }

    internal struct StartDecision
    {
        internal bool ClearPause;
        internal bool Start;
    }
}

/// <summary>
/// Latches a quiet reload so it only fires once per idle stretch. The
/// caller's callback runs at most once, not on every check.
/// </summary>
internal sealed class QuietReloadGate
{
    private bool fired;

    internal bool Fired { get { return fired; } }

    /// <summary>True on the check that should reload the reader: live, idle
    /// for the grace period, reload policy on, and not already done. Returns
    /// false after it fired until chat arrives again.</summary>
    internal bool ShouldFire(bool mayReload, bool roomLive, DateTime now,
                             DateTime lastChat)
    {
        // ShouldFire never sets the latch itself. The caller must call MarkFired after reloading,
        // or the same idle stretch fires again on the next check.
        if (fired) return false;
        if (!mayReload) return false;
        if (!roomLive) return false;
        // A lastChat of DateTime.MinValue gives a huge gap, so a live room with no chat seen yet
        // fires on the first check.
        return (now - lastChat).TotalMinutes >= 10;
    }

    internal void MarkFired() { fired = true; }

    /// <summary>Chat arriving re-arms it for the next idle stretch.</summary>
    internal void ChatArrived() { fired = false; }
}
