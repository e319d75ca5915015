/*
 * Holds the TikTok reader and sender sessions and serialises their starts and stops behind one
 * lock. A start claims a flag under the lock, detaches the old sessions and stops them outside it,
 * then builds the new one through the factory. It selects the new session only if no stop or
 * shutdown arrived meanwhile, and the session's own Start runs later on the scheduler after a
 * second currency check. Stops detach under the lock and call Stop outside it, so a slow Stop
 * never holds the gate. Running and RunningHandle describe the reader only; the sender never
 * changes them.
 */
using System;
using System.Threading;

/// <summary>
/// Owns the TikTok reader and sender as an ordered pair.
///
/// It owns no form and no label. Starting and stopping only.
/// </summary>
internal sealed class TikTokSessionHost
{
    /// <summary>Reader factory. Null means no reader.</summary>
    private readonly TikTokReaderFactory readerFactory;
    /// <summary>
    /// Required; the constructor throws when it is null.
    /// </summary>
    private readonly TikTokSessionFactory senderFactory;
    /// <summary>
    /// Runs the queued Start calls, and is DefaultScheduler when the caller passes none.
    /// </summary>
    private readonly Action<Action> scheduler;

    private ITikTokSession reader;
    private ITikTokSession sender;
    private bool running;
    private bool disposed;
    /// <summary>
    /// A start in flight claims one of these flags, so a second concurrent start of the same kind
    /// returns without doing anything.
    /// </summary>
    private bool startingReader;
    /// <summary>
    /// Set by a stop or shutdown during a start. The start then discards the session it built
    /// instead of selecting it.
    /// </summary>
    private bool cancelReaderStart;
    private bool startingSender;
    private bool cancelSenderStart;
    private readonly object gate = new object();
    /// <summary>
    /// Normalised account of the selected reader; it is empty whenever running is false.
    /// </summary>
    private string runningHandle = "";

    /// <param name="readerFactory">Builds the reader. May be null.</param>
    /// <param name="senderFactory">Builds the sender. Never null.</param>
    /// <param name="startScheduler">Null in production: real sessions schedule Start
    /// onto the thread pool so a session that blocks cannot freeze the caller.
    /// Tests pass an inline scheduler so the queued start is observable.</param>
    internal TikTokSessionHost(TikTokReaderFactory readerFactory,
                               TikTokSessionFactory senderFactory,
                               Action<Action> startScheduler = null)
    {
        if (senderFactory == null) throw new ArgumentNullException("senderFactory");
        this.readerFactory = readerFactory;
        this.senderFactory = senderFactory;
        scheduler = startScheduler ?? DefaultScheduler;
    }

    /// <summary>
    /// Two-argument form: senderFactory and an optional scheduler, no reader
    /// factory.
    /// </summary>
    internal TikTokSessionHost(TikTokSessionFactory senderFactory,
                               Action<Action> startScheduler = null)
        : this((TikTokReaderFactory)null, senderFactory, startScheduler) { }

    /// <summary>The reader, if any.</summary>
    internal ITikTokSession Reader { get { return Volatile.Read(ref reader); } }
    internal ITikTokSession Sender { get { return Volatile.Read(ref sender); } }

    /// <summary>The session that can deliver a reply — Sender, else Reader.</summary>
    internal ITikTokSession EffectiveSend { get { return TikTokSessionFallback.Send(Sender, Reader); } }

    /// <summary>A session currently running for the UI — Reader, else Sender.</summary>
    internal ITikTokSession EffectiveActive { get { return TikTokSessionFallback.Active(Reader, Sender); } }
    /// <summary>
    /// Each property takes the lock on its own, so reading Running and then RunningHandle can see
    /// two different moments. Snapshot reads both together.
    /// </summary>
    internal bool Running { get { return Snapshot().Running; } }
    internal string RunningHandle { get { return Snapshot().Handle; } }
    internal bool Disposed { get { return Volatile.Read(ref disposed); } }

    /// <summary>
    /// True only while this session is still the live reader: the host is not
    /// shut down, it is still the current reader and it has not been stopped.
    /// Null is never current.
    /// </summary>
    internal bool IsCurrentReader(ITikTokSession session)
    {
        // The session's own IsCurrent flag must agree with the host's reference. A session that
        // ended or was stopped is therefore not current, even before it is replaced.
        return session != null && !Volatile.Read(ref disposed)
            && ReferenceEquals(Volatile.Read(ref reader), session)
            && session.IsCurrent;
    }

    /// <summary>
    /// The same question for the sender.
    /// </summary>
    internal bool IsCurrentSender(ITikTokSession session)
    {
        return session != null && !Volatile.Read(ref disposed)
            && ReferenceEquals(Volatile.Read(ref sender), session)
            && session.IsCurrent;
    }

    /// <summary>Runs the callback only while the session is the current reader.</summary>
    internal void IfCurrentReader(ITikTokSession session, Action callback)
    {
        if (callback == null) return;
        if (IsCurrentReader(session)) callback();
    }

    /// <summary>Runs the callback only while the session is the current sender.</summary>
    internal void IfCurrentSender(ITikTokSession session, Action callback)
    {
        if (callback == null) return;
        if (IsCurrentSender(session)) callback();
    }

    /// <summary>Whether a session is running and for which handle, read under the gate.</summary>
    internal TikTokSessionSnapshot Snapshot()
    {
        lock (gate) { return new TikTokSessionSnapshot(running, runningHandle); }
    }

    internal TikTokStatus Status()
    {
        ITikTokSession r, s;
        TikTokSessionSnapshot snap;
        // The references and the snapshot are taken together under the lock. Their properties are
        // then read outside it, so a slow session property cannot block the gate.
        lock (gate) { r = reader; s = sender; snap = new TikTokSessionSnapshot(running, runningHandle); }
        return PlatformStatus.ReadTikTok(r, s, snap);
    }

    /// <summary>
    /// Serializes: a start tears down whatever is running first, which is
    /// what makes reconnect possible at all. Only one reader start may be in
    /// flight; a stop in between cancels it.
    /// </summary>
    internal void StartReader(string handle, bool showLogin, bool sendReplies, bool separateReply)
    {
        ITikTokSession oldSender, oldReader;
        lock (gate)
        {
            // A second StartReader while one is in flight is ignored, not queued.
            if (disposed || startingReader) return;
            startingReader = true;
            cancelReaderStart = false;
            // A reader start replaces the sender too, so a sender start in
            // flight is cancelled.
            if (startingSender) { cancelSenderStart = true; }
            oldSender = sender; oldReader = reader;
            sender = null;
            reader = null;
            // Cleared before the old sessions are stopped, so a status read during the restart
            // reports nothing running.
            running = false; runningHandle = "";
        }

        // Stop both first, so a follow-up start never sees old sessions.
        StopOnce(oldSender);
        StopOnce(oldReader);

        ITikTokSession created;
        try
        {
            // Without a reader factory, created is null, and the method ends below with both old
            // sessions already stopped.
            created = readerFactory == null ? null : readerFactory(handle, showLogin, sendReplies, separateReply);
        }
        catch
        {
            // Factory threw: clear the claim so a retry can start.
            lock (gate) { startingReader = false; cancelReaderStart = false; }
            return;
        }
        if (created == null)
        {
            // No reader: clear the claim too, or every later start would bail.
            lock (gate) { startingReader = false; cancelReaderStart = false; }
            return;
        }

        // Select immediately; Start runs on the scheduler, never here.
        created.Ended += () => OnReaderEnded(created);
        string handleNorm = Normalize(handle);
        bool selectedReader = false;
        lock (gate)
        {
            if (!disposed && !cancelReaderStart)
            {
                reader = created;
                // A blank or "@"-only handle still selects the reader but leaves running false.
                running = handleNorm.Length > 0;
                runningHandle = running ? handleNorm : "";
                selectedReader = true;
            }
            startingReader = false;
            cancelReaderStart = false;
        }
        // A stop or shutdown arrived while the factory ran, so the new session is stopped instead
        // of kept.
        if (!selectedReader) { StopOnce(created); return; }
        if (IsCurrentReader(created)) QueueStartReader(created);
        // Without a separate reply browser, any sender is stopped, and EffectiveSend then falls
        // back to the reader.
        if (separateReply && sendReplies)
            StartSender(handle, false, true);
        else
            StopSender();
    }

    /// <summary>Separate-reply-browser path.</summary>
    internal void StartSender(string handle, bool showLogin, bool allowSend)
    {
        ITikTokSession oldSender;
        lock (gate)
        {
            // Unlike StartReader, a sender start leaves running and runningHandle untouched.
            if (disposed || startingSender) return;
            startingSender = true;
            cancelSenderStart = false;
            oldSender = sender;
            sender = null;
        }
        if (oldSender != null) StopOnce(oldSender);

        ITikTokSession created;
        try { created = senderFactory(handle, showLogin, allowSend); }
        catch { lock (gate) { startingSender = false; cancelSenderStart = false; } return; }

        // Sender select-immediately; drain on scheduler.
        bool selected = false;
        if (created != null)
        {
            lock (gate)
            {
                if (!disposed && !cancelSenderStart) { sender = created; selected = true; }
                startingSender = false;
                cancelSenderStart = false;
            }
        }
        else lock (gate) { startingSender = false; cancelSenderStart = false; }
        // When the factory returned null, StopOnce ignores it. Nothing stays selected, and the
        // claim is already cleared.
        if (!selected) StopOnce(created);
        else if (IsCurrentSender(created)) QueueStartSender(created);
    }

    internal void StopReader()
    {
        ITikTokSession s;
        lock (gate)
        {
            s = reader; reader = null;
            running = false; runningHandle = "";
            // Marks a start in flight as cancelled, so it discards its session instead of
            // selecting it after this stop.
            if (startingReader) cancelReaderStart = true;
        }
        if (s != null) StopOnce(s);
    }

    internal void StopSender()
    {
        ITikTokSession s;
        lock (gate)
        {
            s = sender; sender = null;
            if (startingSender) cancelSenderStart = true;
        }
        if (s != null) StopOnce(s);
    }

    internal void StopAll()
    {
        // Take both sessions under the gate, cancel any start in flight,
        // then stop them outside it.
        ITikTokSession s, p;
        lock (gate)
        {
            s = sender; p = reader;
            sender = null; reader = null;
            running = false; runningHandle = "";
            if (startingReader) cancelReaderStart = true;
            if (startingSender) cancelSenderStart = true;
        }
        if (s != null) StopOnce(s);
        if (p != null) StopOnce(p);
    }

    /// <summary>App-close path. After this no start does anything, so a
    /// queued start cannot build a fresh browser behind a shutdown.</summary>
    internal void Shutdown()
    {
        ITikTokSession s, p;
        lock (gate)
        {
            // A second call returns at once. Only this path sets disposed, so starts still work
            // after StopAll but never after Shutdown.
            if (disposed) return;
            disposed = true;
            s = sender; p = reader;
            sender = null; reader = null;
            running = false; runningHandle = "";
            if (startingReader) cancelReaderStart = true;
            if (startingSender) cancelSenderStart = true;
        }
        if (s != null) StopOnce(s);
        if (p != null) StopOnce(p);
    }

    private void OnReaderEnded(ITikTokSession session)
    {
        lock (gate)
        {
            // Only the current reader's end clears running. An old or discarded session that ends
            // later changes nothing.
            if (!disposed && ReferenceEquals(reader, session) && session.IsCurrent)
            {
                running = false;
                runningHandle = "";
            }
        }
    }

    private void QueueStartReader(ITikTokSession session)
    {
        scheduler(() =>
        {
            // Checked again when the work runs, because a stop or restart between queuing and
            // running would otherwise start a retired session. Exceptions from Start are dropped.
            if (!IsCurrentReader(session)) return;
            try { session.Start(); } catch { }
        });
    }

    private void QueueStartSender(ITikTokSession session)
    {
        scheduler(() =>
        {
            if (!IsCurrentSender(session)) return;
            try { session.Start(); } catch { }
        });
    }

    private static void StopOnce(ITikTokSession session)
    {
        if (session == null) return;
        // Exceptions from Stop are dropped, so one failing session does not keep the other from
        // being stopped.
        try { session.Stop(); } catch { }
    }

    private static string Normalize(string handle)
    {
        return (handle ?? "").Trim().TrimStart('@');
    }

    private static void DefaultScheduler(Action work)
    {
        if (work == null) return;
        // Exceptions are caught on the pool thread, where an unhandled one would end the process.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
        {
            try { work(); } catch { }
        });
    }
}

/// <summary>
/// Fallback when one of the two sessions is missing.
/// </summary>
internal static class TikTokSessionFallback
{
    /// <summary>The sender, else the reader.</summary>
    internal static ITikTokSession Send(ITikTokSession sender, ITikTokSession reader)
    {
        return sender ?? reader;
    }

    /// <summary>A session is running when either side is. Reader first: it is
    /// the session the snapshot reports.</summary>
    internal static ITikTokSession Active(ITikTokSession reader, ITikTokSession sender)
    {
        // Reader first, matching PlatformStatus.ReadTikTok, which also prefers the reader as the
        // active session.
        return reader ?? sender;
    }
}
