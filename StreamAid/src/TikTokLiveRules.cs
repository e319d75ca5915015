/*
 * Splits one live check into two pure steps. Before decides, from the requested handle, pause,
 * login and the current status, whether the check may run and whether a different account must be
 * stopped first. After turns the observed LiveState into a start, a stop, the next not-live streak
 * and a notice. Both return plain plan objects and change nothing themselves, so the caller
 * applies each plan and carries NextNotLive into the next After call. ResultBelongsToSameSession
 * lets the caller drop a result whose session object was replaced while the check ran.
 */
using System;

/// <summary>
/// What one live observation decides to do, as data.
/// This is the whole decision. The test constructs it directly.
/// </summary>
internal sealed class TikTokLivePrePlan
{
    /// <summary>Nothing to check (no handle).</summary>
    internal bool RejectEmpty;
    /// <summary>Manual check while paused: pause means do nothing.</summary>
    internal bool RejectPaused;
    /// <summary>Manual check while TikTok is logged out: a check that cannot
    /// act is refused, so it is not latched as the last observation.</summary>
    internal bool RejectLogin;
    /// <summary>A different account is running: stop it first.</summary>
    internal bool StopForSwitch;
    /// <summary>Running with a capped reader retry already scheduled. Do
    /// not start a second reader and do not cancel its timer.</summary>
    internal bool ManualRetry;
    /// <summary>Notice and tone for the pre-start answer. Empty = none.</summary>
    internal string Notice = "";
    internal TikTokNoticeTone NoticeTone;
    /// <summary>Account that was stopped, for the notice.</summary>
    internal string OldHandle = "";
}

/// <summary>What one completed live check means for the running sessions.</summary>
internal sealed class TikTokLivePostPlan
{
    /// <summary>Updated not-live streak for the next check.</summary>
    internal int NextNotLive;
    /// <summary>Start the reader now.</summary>
    internal bool Start;
    /// <summary>Stop the reader.</summary>
    internal bool Stop;
    /// <summary>Notice and tone. Empty = none.</summary>
    internal string Notice = "";
    internal TikTokNoticeTone NoticeTone;
    /// <summary>Write the notice to the status bar too, where the tab has
    /// one.</summary>
    internal bool NoticeToBar;
    /// <summary>Show the notice even though a plain timer-driven check stays
    /// silent.</summary>
    internal bool NoticeAlways;
}

internal static class TikTokLiveRules
{
    /// <summary>Whether an observation belongs to the session that was
    /// current when it started. Identity on the returned state object is
    /// what is compared.</summary>
    internal static bool ResultBelongsToSameSession(object sessionBefore, object sessionAfter)
    {
        // Compares references only: two distinct objects with equal contents count as different
        // sessions, and two nulls count as the same.
        return object.ReferenceEquals(sessionBefore, sessionAfter);
    }

    /// <summary>True when the link is running or a capped reader retry is
    /// still pending.</summary>
    internal static bool IsRunning(TikTokStatus status)
    {
        // A pending retry or a browser still open counts as running, so a check does not start a
        // second reader beside it.
        if (status == null || !status.ActiveReaderExists) return false;
        return status.ActiveAlive || status.ActiveJustStarted
            || status.ActiveBrowserRunning || status.ActiveRetrying;
    }

    internal static TikTokLivePrePlan Before(bool manual, string requestedHandle,
                                             bool paused, bool loggedIn,
                                             TikTokStatus status)
    {
        var plan = new TikTokLivePrePlan();
        // Example: " @alice " becomes "alice", while a lone "@" becomes empty and is rejected
        // below.
        string handle = (requestedHandle ?? "").Trim().TrimStart('@');

        if (handle.Length == 0)
        {
            plan.RejectEmpty = true;
            // A timer-driven check with no handle is rejected silently, with no notice.
            if (manual)
            {
                plan.Notice = "Type your TikTok username, then press Check now again.";
                plan.NoticeTone = TikTokNoticeTone.Warn;
            }
            return plan;
        }

        // Pause and login refuse only manual checks. A timer-driven check falls through, and After
        // keeps a paused or logged-out link from starting.
        if (manual && paused)
        {
            plan.RejectPaused = true;
            plan.Notice = "TikTok is paused. Untick Pause TikTok to allow the live check to start it.";
            plan.NoticeTone = TikTokNoticeTone.Warn;
            return plan;
        }

        // A manual check while logged out is refused here, so nothing is
        // latched as an observation.
        if (manual && !loggedIn)
        {
            plan.RejectLogin = true;
            plan.Notice = "TikTok is not logged in. Log in to TikTok to read chat and post replies.";
            plan.NoticeTone = TikTokNoticeTone.Muted;
            return plan;
        }

        // A changed handle must stop the old account's sessions before the
        // new one is checked. Identity normalised the same way as
        // TikTokSessionHost (trim, strip a leading @).
        if (IsRunning(status) && PlatformStatus.SessionHandleDiffers(status, handle))
        {
            plan.StopForSwitch = true;
            plan.OldHandle = status != null ? status.SessionHandle : "";
            plan.Notice = "Switched from @" + plan.OldHandle + " to @" + handle
                        + ". The old reader was stopped; checking the new handle now.";
            plan.NoticeTone = TikTokNoticeTone.Muted;
            return plan;
        }

        // The only case that sets a notice without rejecting. The check goes on, and the caller
        // keeps the pending retry instead of starting a new reader.
        if (manual && status != null && status.ActiveReaderExists && status.ActiveRetrying)
        {
            plan.ManualRetry = true;
            plan.Notice = "Retrying @" + handle + "'s live room now.";
            plan.NoticeTone = TikTokNoticeTone.Ok;
        }

        return plan;
    }

    internal static TikTokLivePostPlan After(LiveState observed, bool manual,
                                             bool running, bool loggedIn, bool paused,
                                             int consecutiveNotLive, bool sameHandle,
                                             string handle, string runningHandle)
    {
        var plan = new TikTokLivePostPlan();

        // Computed first so that ShouldStop sees the streak including this check. Example: a
        // streak of 1 plus a NotLive gives 2, which stops a running, unpaused link.
        plan.NextNotLive = LivePolicy.NextNotLiveCount(observed, consecutiveNotLive);

        string h = (handle ?? "").Trim().TrimStart('@');

        if (LivePolicy.ShouldStart(observed, running, paused))
        {
            // Live with nothing running, but logged out: nothing starts, and the notice shows even
            // for a timer-driven check.
            if (!loggedIn)
            {
                plan.Notice = "TikTok is not logged in. Log in to TikTok to read chat and post replies.";
                plan.NoticeTone = TikTokNoticeTone.Muted;
                plan.NoticeToBar = true;
                plan.NoticeAlways = true;
                return plan;
            }

            plan.Start = true;
            // A timer-driven start happens silently; only a manual press gets the live notice.
            if (manual)
            {
                plan.Notice = "@" + h + " is live. Starting the TikTok link now.";
                plan.NoticeTone = TikTokNoticeTone.Ok;
                plan.NoticeToBar = true;
            }
            return plan;
        }

        if (LivePolicy.ShouldStop(observed, plan.NextNotLive, running, paused))
        {
            // A stop is always reported, but not to the status bar.
            plan.Stop = true;
            plan.Notice = "@" + h + " is not live, so the browsers were closed. They start again by themselves when you go live.";
            plan.NoticeTone = TikTokNoticeTone.Muted;
            plan.NoticeToBar = false;
            plan.NoticeAlways = true;
            return plan;
        }

        // Reached only when nothing starts or stops; a timer-driven check ends here with no
        // notice.
        if (manual)
        {
            // Live falls to the last branch, which reports only a running link on the same handle.
            // Live while paused and not running, or running on another handle, leaves Notice
            // empty.
            if (observed == LiveState.NotLive)
            {
                plan.Notice = "@" + h + " is not live yet. The link will start by itself when you go live, or press Check now again.";
                plan.NoticeTone = TikTokNoticeTone.Muted;
                plan.NoticeToBar = true;
            }
            else if (observed == LiveState.Unknown)
            {
                plan.Notice = "Could not confirm whether @" + h + " is live. Press Check now again in a moment.";
                plan.NoticeTone = TikTokNoticeTone.Muted;
                plan.NoticeToBar = true;
            }
            else if (running && sameHandle)
            {
                // The link was already reading, so the press changed nothing.
                plan.Notice = "TikTok is already reading @" + (runningHandle ?? "") + "'s chat.";
                plan.NoticeTone = TikTokNoticeTone.Ok;
                plan.NoticeToBar = true;
            }
        }

        return plan;
    }
}
