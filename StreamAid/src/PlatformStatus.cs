/*
 * Builds status records for the Twitch and TikTok links by reading their sources' properties, and
 * never calls anything that starts or stops a session. Every property goes through Read, which
 * turns an exception into a fallback value and keeps only the first failure's type and message as
 * the record's error text. ReadTikTok takes the reader, the sender and a host snapshot, reads the
 * reader, the sender and the active session separately, and packs everything into one
 * TikTokStatus. SessionHandleDiffers compares a running account with a requested handle after the
 * same trim-and-strip-@ normalisation the control rules use.
 */
using System;

/// <summary>
/// Read-only reader. It OBSERVES the sessions and never changes them.
/// Every place that shows the state of a link reads it from here, so there
/// is exactly one place the dot and the chip can read from.
/// </summary>
static class PlatformStatus
{
    /// <summary>Twitch. Ready means the chat connection is up AND accepted —
    /// having the window open is not ready.</summary>
    internal static TwitchStatus ReadTwitch(ITwitchStatusSource chat, string account)
    {
        // Taken once before any read, so the whole record carries a single time even when the
        // reads are slow.
        DateTime now = DateTime.UtcNow;
        string err = "";

        // A null source gives known false and sendBroken false, with no error text.
        bool known      = chat != null;
        bool sendBroken = chat != null && Read(() => chat.SendBroken, false, ref err);

        return new TwitchStatus(account, known, sendBroken, now, err);
    }

    /// <summary>TikTok. Reader and sender are separate sessions and are
    /// reported separately. Without a sender the reader stands in for it.</summary>
    // Each value is read on its own. The first failed read is kept as the
    // error, so a failure is surfaced rather than guessed at.
    internal static TikTokStatus ReadTikTok(ITikTokStatusSource reader, ITikTokStatusSource sender,
        TikTokSessionSnapshot session)
    {
        DateTime now = DateTime.UtcNow;
        string firstError = "";

        bool hasReader = reader != null;
        // With no separate sender, the reader is read a second time as the sender, so CanSend,
        // ReplyingAs and the block reason all come from it.
        if (sender == null) sender = reader;
        bool hasSender = sender != null;

        // Because sender was already replaced by reader when null, active is the reader whenever
        // one exists and the sender only when there is no reader. When both are null, hasActive is
        // false and every active field keeps its default.
        ITikTokStatusSource active = reader ?? sender;
        bool hasActive = active != null;

        bool readerAlive       = false;
        bool readerRoom        = false;
        bool readerRetrying    = false;
        bool readerJustStarted = false;
        bool readerFrozen      = false;
        bool senderCanSend     = false;
        bool senderRoom        = false;
        string senderLabel     = "";
        string senderProblem   = "";
        string senderNote      = "";
        int  readerRestarts    = 0;
        int  readerSeconds     = 0;
        double readerFrozenSecs = 0;
        DateTime readerLastChat = DateTime.MinValue;
        string readerLabel      = "";

        // Each failed read returns its fallback (false, 0, MinValue or empty). Only the first
        // failure in the whole method sets firstError, so a throwing reader can hide a later
        // sender error.
        if (hasReader)
        {
            readerAlive       = Read(() => reader.Alive, false, ref firstError);
            readerRoom        = Read(() => reader.RoomLive, false, ref firstError);
            readerRetrying    = Read(() => reader.RetryingRoom, false, ref firstError);
            readerSeconds     = Read(() => reader.RetrySecondsRemaining, 0, ref firstError);
            readerJustStarted = Read(() => reader.JustStarted, false, ref firstError);
            readerLastChat    = Read(() => reader.LastChatUtc, DateTime.MinValue, ref firstError);
            readerFrozen      = Read(() => reader.WatchdogGaveUp, false, ref firstError);
            readerRestarts    = Read(() => reader.RestartsUsed, 0, ref firstError);
            readerFrozenSecs  = Read(() => reader.FrozenSeconds, 0.0, ref firstError);
            readerLabel       = Read(() => reader.ReadingAs, "", ref firstError);
        }

        string blockedReason = "";
        if (hasSender)
        {
            senderCanSend = Read(() => sender.CanSend, false, ref firstError);
            senderRoom    = Read(() => sender.RoomLive, false, ref firstError);
            senderLabel   = Read(() => sender.ReplyingAs, "", ref firstError);
            senderProblem = Read(() => sender.LastSendProblem, "", ref firstError);
            senderNote    = Read(() => sender.LastSendNote, "", ref firstError);
            blockedReason = Read(() => sender.PostBlockReason(), "", ref firstError);
        }

        bool   activeAlive       = false;
        bool   activeRoom        = false;
        bool   activeRetrying    = false;
        bool   activeJustStarted = false;
        bool   activeFrozen      = false;
        bool   activeBrowser     = false;
        int    activeSeconds     = 0;
        int    activeRestarts    = 0;
        double activeFrozenSecs  = 0;
        DateTime activeLastChat  = DateTime.MinValue;
        string activeLabel       = "";
        string activeReplyLabel  = "";
        // When active is the reader, these properties are read a second time, so a value can
        // differ from the reader block if the session changes between the two reads.
        if (hasActive)
        {
            activeAlive       = Read(() => active.Alive, false, ref firstError);
            activeRoom        = Read(() => active.RoomLive, false, ref firstError);
            activeRetrying    = Read(() => active.RetryingRoom, false, ref firstError);
            activeSeconds     = Read(() => active.RetrySecondsRemaining, 0, ref firstError);
            activeJustStarted = Read(() => active.JustStarted, false, ref firstError);
            activeLastChat    = Read(() => active.LastChatUtc, DateTime.MinValue, ref firstError);
            activeFrozen      = Read(() => active.WatchdogGaveUp, false, ref firstError);
            activeRestarts    = Read(() => active.RestartsUsed, 0, ref firstError);
            activeFrozenSecs  = Read(() => active.FrozenSeconds, 0.0, ref firstError);
            activeBrowser     = Read(() => active.BrowserRunning, false, ref firstError);
            activeLabel       = Read(() => active.ReadingAs, "", ref firstError);
            activeReplyLabel  = Read(() => active.ReplyingAs, "", ref firstError);
        }

        // A null snapshot reports not running with an empty handle. A null Handle becomes empty,
        // so later Length checks never meet null.
        bool sessionRunning  = session != null && session.Running;
        string sessionHandle = session == null ? "" : session.Handle ?? "";

        return new TikTokStatus(
            now, firstError,
            hasReader,
            readerAlive, readerRoom, readerRetrying, readerSeconds,
            readerJustStarted, readerLastChat, readerFrozen,
            readerRestarts, readerFrozenSecs, readerLabel,
            hasSender,
            senderCanSend, senderRoom, senderLabel,
            senderProblem, senderNote, blockedReason,
            hasActive,
            activeAlive, activeRoom, activeRetrying, activeSeconds,
            activeJustStarted, activeLastChat, activeFrozen,
            activeRestarts, activeFrozenSecs, activeBrowser,
            activeLabel, activeReplyLabel,
            sessionRunning, sessionHandle);
    }

    /// <summary>True when a session is running and the requested handle
    /// is a different account.</summary>
    internal static bool SessionHandleDiffers(TikTokStatus status, string requested)
    {
        // No running session, or a running one with no handle, never counts as a switch.
        if (status == null || !status.SessionRunning
            || status.SessionHandle.Length == 0) return false;
        // Example: with "alice" running, a requested " @Alice " normalises to "Alice", which
        // matches ignoring case, so the result is false. "@bob" gives true, and a blank or a lone
        // "@" gives false.
        string want = (requested ?? "").Trim().TrimStart('@');
        return want.Length > 0
            && !string.Equals(status.SessionHandle, want,
                              StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the getter and returns the fallback on any exception. The error text is written only
    /// while it is still empty, so the first failure among many reads is the one reported.
    /// </summary>
    private static T Read<T>(Func<T> get, T fallback, ref string error)
    {
        try { return get(); }
        catch (Exception ex)
        {
            if (string.IsNullOrEmpty(error))
                error = ex.GetType().Name + ": " + (ex.Message ?? "");
            return fallback;
        }
    }
}
