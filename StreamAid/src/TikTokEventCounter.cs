/*
 * Keeps a running total for each kind of recorded event, plus the last event's summary, under one
 * lock, then notifies Arrived subscribers outside that lock.
 */
using System;

// Counts each decoded TikTok live event by kind.
internal static class TikTokEventCounter
{
    private static readonly object gate = new object();
    private static long chat;
    private static long like;
    private static long gift;
    private static long member;
    private static long social;
    private static long room;
    private static long other;
    private static string last = "";

    // Raised for every recorded event, after it has been counted.
    internal static event Action<TikTokLiveEvent> Arrived;

    internal static void Record(TikTokLiveEvent e)
    {
        if (e == null) return;
        lock (gate)
        {
            // Any kind not listed, including unknown ones, is counted as other. The Summary text
            // does not report that count.
            if (e.Kind == "chat") chat++;
            else if (e.Kind == "like") like++;
            else if (e.Kind == "gift") gift++;
            else if (e.Kind == "member") member++;
            else if (e.Kind == "social") social++;
            else if (e.Kind == "room") room++;
            else other++;
            last = e.Summary();
        }
        // Copied to a local so an unsubscribe between the check and the call cannot null it.
        // Handler exceptions are swallowed, so Record never throws because of them.
        Action<TikTokLiveEvent> up = Arrived;
        if (up != null) { try { up(e); } catch { } }
    }

    internal static string LastLine { get { lock (gate) { return last; } } }

    internal static string Summary
    {
        get
        {
            lock (gate)
            {
                return "chat " + chat + ", likes " + like + ", gifts " + gift + ", joins " + member
                    + ", follows/shares " + social + ", room " + room;
            }
        }
    }

    internal static void Reset()
    {
        // Subscribers to Arrived are kept.
        lock (gate) { chat = like = gift = member = social = room = other = 0; last = ""; }
    }
}
