/*
 * The now-playing state the overlay pages read. The window publishes one OverlaySnapshot per
 * playback check (Set), attaches the cover address once its download finishes (SetArtFor) and
 * empties it when nothing plays (Clear). OverlayServer turns it into the JSON feed at
 * /overlay/state; preview and sample pages get DemoJson while no real title is set. Times are in
 * seconds; the elapsed time is extrapolated from the moment the snapshot was captured.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>One queued song request.</summary>
internal sealed class OverlayQueueItem
{
    internal string Title = "";
    internal string Artist = "";
    internal string Requester = "";
}

/// <summary>One playback moment. Strings start empty, so readers never see null.</summary>
internal sealed class OverlaySnapshot
{
    internal string Uri = "";
    internal bool Playing;
    internal string Title = "";
    internal string Artist = "";
    internal string Requester = "";
    internal string Platform = "";
    /// <summary>Progress in seconds at CapturedUtc.</summary>
    internal double ElapsedBase;
    internal double Duration;
    internal string ArtUrl = "";
    internal DateTime CapturedUtc = DateTime.UtcNow;
    internal List<OverlayQueueItem> Queue = new List<OverlayQueueItem>();

    /// <summary>
    /// Progress now: while playing, the time since capture is added. The result stays within 0 and
    /// the duration (when one is known).
    /// </summary>
    internal double ElapsedNow()
    {
        double e = ElapsedBase;
        if (Playing) e += (DateTime.UtcNow - CapturedUtc).TotalSeconds;
        if (Duration > 0 && e > Duration) e = Duration;
        return e < 0 ? 0 : e;
    }

    internal OverlaySnapshot Copy()
    {
        OverlaySnapshot c = (OverlaySnapshot)MemberwiseClone();
        c.Queue = new List<OverlayQueueItem>();
        if (Queue != null)
            foreach (OverlayQueueItem q in Queue)
                if (q != null) c.Queue.Add(new OverlayQueueItem { Title = q.Title ?? "", Artist = q.Artist ?? "", Requester = q.Requester ?? "" });
        return c;
    }
}

internal static class OverlayState
{
    private static readonly object gate = new object();
    private static OverlaySnapshot current = new OverlaySnapshot();

    /// <summary>A copy of the current state; never null.</summary>
    internal static OverlaySnapshot Get()
    {
        lock (gate) return current.Copy();
    }

    /// <summary>Replaces the whole state with a copy of the snapshot; null clears it.</summary>
    internal static void Set(OverlaySnapshot snapshot)
    {
        OverlaySnapshot next = snapshot == null ? new OverlaySnapshot() : snapshot.Copy();
        lock (gate) current = next;
    }

    internal static void Clear()
    {
        Set(null);
    }

    /// <summary>
    /// Attaches a cover address to the current track only. A download that finishes after the
    /// track changed names the old URI and changes nothing.
    /// </summary>
    internal static void SetArtFor(string uri, string artUrl)
    {
        lock (gate)
        {
            if (!string.Equals(current.Uri ?? "", uri ?? "", StringComparison.OrdinalIgnoreCase)) return;
            OverlaySnapshot next = current.Copy();
            next.ArtUrl = artUrl ?? "";
            current = next;
        }
    }

    /// <summary>The live feed. Requesters are left out when showRequester is off.</summary>
    internal static string Json(bool showRequester)
    {
        return ToJson(Get(), showRequester);
    }

    /// <summary>
    /// A sample track for previews while nothing plays. It shows the cached cover from baseUrl
    /// when one is held.
    /// </summary>
    internal static string DemoJson(bool showRequester, string baseUrl)
    {
        OverlaySnapshot demo = new OverlaySnapshot
        {
            Uri = "sample", Playing = true, Title = "Sample Song", Artist = "Sample Artist",
            Requester = "viewer123", ElapsedBase = 72, Duration = 215,
            ArtUrl = OverlayArt.HasArt ? (baseUrl ?? "") + "/art/current.jpg" : ""
        };
        demo.Queue.Add(new OverlayQueueItem { Title = "Next Song", Artist = "Another Artist", Requester = "viewer456" });
        return ToJson(demo, showRequester);
    }

    private static string ToJson(OverlaySnapshot s, bool showRequester)
    {
        Dictionary<string, object> o = new Dictionary<string, object>();
        // A snapshot without a title never reads as playing, so the pages stay hidden.
        bool hasTitle = !string.IsNullOrEmpty(s.Title);
        o["playing"] = s.Playing && hasTitle;
        o["title"] = s.Title ?? "";
        o["artist"] = s.Artist ?? "";
        o["requester"] = showRequester ? (s.Requester ?? "") : "";
        o["platform"] = s.Platform ?? "";
        o["elapsed"] = Math.Round(s.ElapsedNow(), 2);
        o["duration"] = Math.Round(s.Duration, 2);
        o["art"] = hasTitle ? (s.ArtUrl ?? "") : "";
        List<object> queue = new List<object>();
        foreach (OverlayQueueItem q in s.Queue)
            queue.Add(new Dictionary<string, object> { { "title", q.Title }, { "artist", q.Artist }, { "requester", showRequester ? q.Requester : "" } });
        o["queue"] = queue;
        return new JavaScriptSerializer().Serialize(o);
    }
}
