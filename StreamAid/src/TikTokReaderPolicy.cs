/*
 * Holds the fixed numbers and yes/no rules the TikTok reader uses. They cover how long to wait
 * before each room retry or socket reconnect, when a dropped chat should be restarted, which
 * logins allow reading and sending, and the exact messages the operator sees for each failure and
 * state. Every method is a pure function of its arguments, and out-of-range attempt numbers are
 * clamped rather than rejected.
 */
using System;

// The rules for reading TikTok live chat: reconnects, retries and what the operator is told.
internal static class TikTokReaderPolicy
{
    // A dropped socket retries this many times, waiting 1s, 2s, then 4s, and then
    // reports that reading has stopped. Nothing reconnects forever.
    internal const int MaxReconnectAttempts = 3;
    internal static readonly int[] ReconnectBackoffMs = new int[] { 1000, 2000, 4000 };
    /// <summary>
    /// Room retry waits in seconds, indexed from attempt 0; the last entry repeats for every later
    /// attempt.
    /// </summary>
    internal static readonly int[] RoomRetrySeconds = new int[] { 5, 15, 60, 300 };

    internal const int ChatSilenceSeconds = 180;

    internal const int ChatActivitySeconds = 30;

    internal const int ChatRejoinGapSeconds = 300;

    internal static int RoomRetryWaitSeconds(int attempt)
    {
        // Example: attempt 2 waits 60 seconds, attempt 9 waits 300, and a negative attempt waits
        // 5.
        if (attempt < 0) attempt = 0;
        if (attempt >= RoomRetrySeconds.Length) attempt = RoomRetrySeconds.Length - 1;
        return RoomRetrySeconds[attempt];
    }

    internal static bool IsAuthorizationFailure(TikTokReadFallback reason)
    {
        return reason == TikTokReadFallback.LoginRequired || reason == TikTokReadFallback.LoginExpired;
    }

    internal static bool ShouldRestartChat(bool roomLive, bool tapStarted,
        bool socketConnected, string socketState, DateTime lastRejoin, DateTime now) {
        if (!roomLive) return false;
        // The state is trimmed and lowercased, so " Failed " still matches below. The checks run
        // in order: not on air, already connected or still connecting, never started, or a rejoin
        // less than 300 seconds ago all say no. Only a known terminal state says yes, and any
        // unrecognized state says no.
        string s = (socketState ?? "").Trim().ToLowerInvariant();
        if (socketConnected || s == "socket") return false;
        if (s == "connecting" || s == "reconnecting") return false;
        if (!tapStarted && s.Length == 0) return false;
        if ((now - lastRejoin).TotalSeconds < ChatRejoinGapSeconds) return false;
        return s == "failed" || s == "stopped" || s == "closed" || s == "dropped";
    }

    internal static bool CanRead(bool loggedIn) { return loggedIn; }
    internal static bool CanSend(bool savedReplies, bool loggedIn)
    {
        if (!savedReplies) return false;
        return loggedIn;
    }
    internal static bool ShouldStartTap(bool loggedIn) { return loggedIn; }
    internal static bool ShouldJoin(bool tapStarted) { return !tapStarted; }

    // Separate means the reply session, never the primary one.
    internal static bool ReplyAccountReady(bool separate, bool primaryLoggedIn, bool replyLoggedIn) {
        // Example: with a separate reply account, a signed-in primary session alone gives false.
        return separate ? replyLoggedIn : primaryLoggedIn;
    }

    // A dropped socket retries this many times, waiting 1s, 2s, then 4s, and then
    // reports that reading has stopped. Nothing reconnects forever.
    internal static bool MayReconnect(int attemptsUsed) {
        // Attempts 0, 1 and 2 may retry; 3 or more, or a negative count, may not.
        return attemptsUsed >= 0 && attemptsUsed < MaxReconnectAttempts;
    }

    /// <summary>
    /// Attempt is one-based here: 1 gives 1000 ms, 3 gives 4000, anything above 3 stays at 4000,
    /// and 0 or below is treated as 1.
    /// </summary>
    internal static int BackoffMs(int attempt) {
        if (attempt < 1) attempt = 1;
        int i = attempt - 1;
        if (i >= ReconnectBackoffMs.Length) i = ReconnectBackoffMs.Length - 1;
        return ReconnectBackoffMs[i];
    }

    // Words for each first-class reason the operator can be asked to do something about.
    internal const string LoginRequiredText =
        "A TikTok account is needed to read chat and post replies. Press Log in to TikTok.";
    internal const string LoginExpiredText =
        "TikTok needs you to log in again before it can read chat. Automatic retries have stopped; press Log in to TikTok.";
    internal const string ReplyAccountMissingText =
        "The reply account is not logged in. Replies are off until you log in with it.";

    internal static string FailureText(TikTokReadFallback reason) {
        if (reason == TikTokReadFallback.LoginRequired) return LoginRequiredText;
        if (reason == TikTokReadFallback.LoginExpired) return LoginExpiredText;
        if (reason == TikTokReadFallback.SocketRefused) {
            return "TikTok could not start the live chat connection. Press Connect TikTok to try again, or log in to TikTok if the session has ended.";
        }
        if (reason == TikTokReadFallback.DecodeFailure) {
            return "TikTok sent live chat data Stream Aid could not read. Press Connect TikTok to try again.";
        }
        if (reason == TikTokReadFallback.SocketDropped) {
            // The 3 in this text matches MaxReconnectAttempts.
            return "TikTok live chat lost its connection after 3 retries. Press Connect TikTok to start it again.";
        }
        if (reason == TikTokReadFallback.RoomUnavailable) {
            return "Stream Aid could not enter the live room yet. It will retry automatically; if you are not live, this is normal. Press Check now to retry immediately.";
        }
        if (reason == TikTokReadFallback.LaunchFailed) {
            return "TikTok could not start. Press Log in to TikTok and try again.";
        }
        // Any reason not handled above falls back to the login-required message.
        return TikTokReaderPolicy.LoginRequiredText;
    }

    internal static string ReadingText(string who, bool repliesOn) {
        return ReadingText(who, repliesOn, "");
    }

    internal static string ReadingText(string who, bool repliesOn, string readOnlyReason)
    {
        if (repliesOn) return "Reading @" + who + "'s chat with your TikTok account. Replies are on.";
        // repliesOn wins over any reason. readOnlyReason is inserted as given between two
        // sentences, so it should carry its own closing punctuation.
        if (!string.IsNullOrEmpty(readOnlyReason))
            return "Reading @" + who + "'s chat with your TikTok account. Read-only: " + readOnlyReason + " Replies cannot be posted.";
        return "Reading @" + who + "'s chat with your TikTok account. Replies are off.";
    }

    internal static string ReconnectText(int attempt) {
        // Example: attempt 2 reads "Reconnecting in 2 second(s), attempt 2 of 3."
        return "TikTok live chat connection dropped. Reconnecting in " + (BackoffMs(attempt) / 1000)
            + " second(s), attempt " + attempt + " of " + MaxReconnectAttempts + ".";
    }
}
