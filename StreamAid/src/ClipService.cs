/*
 * Saves a clip through Meld and reports where it landed. MeldClipSettings reads Meld's prefs JSON
 * for the clipping switch and for the folder and format of the Clipper output. RecordClip records
 * what is already in that folder, sends the record command over Meld's local WebSocket, then polls
 * the folder for a new video file. ClipResult turns the outcome into a chat line. The disk decides
 * the result: an unacknowledged command still leads to a file search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// What Meld's own settings say about clipping. Meld writes its GUI state to
// a JSON file on disk, and a clipper output carries the folder its clips are kept
// in and the video file type it has been asked to use. Reading that file needs no
// network at all.
internal sealed class MeldClipInfo {
    /// <summary>True when we could open the file produced by Meld and
    /// read its clipping switch. False means "don't know" - not "off".</summary>
    public bool Read;
    /// <summary>
    /// Meaningful only when Read is true.
    /// </summary>
    public bool Enabled;
    /// <summary>The Windows folder clips are written to - the Clipper folder Meld already owns.</summary>
    public string Folder = "";
    /// <summary>The video file type (extension) configured for clips.</summary>
    public string Format = "";
    /// <summary>
    /// Set when Read is false, and also when Read is true but no Clipper folder was found.
    /// </summary>
    public string Error = "";
}

internal static class MeldClipSettings {
    /// <summary>Where Meld keeps its GUI state. Derived from the logged-in user's
    /// profile, so this is correct for whoever is signed in.</summary>
    public static string DefaultPath() {
        // Environment.SpecialFolder.Personal is the signed-in user's Documents folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "MeldStudio", "prefs.json");
    }

    public static MeldClipInfo Read() {
        return ReadFrom(DefaultPath());
    }

    /// <summary>
    /// Every failure returns an info with Error set instead of throwing. Read becomes true once
    /// root.user.output exists, even when no Clipper output follows. The outputs list is read from
    /// output.outputDescriptions.outputs.
    /// </summary>
    public static MeldClipInfo ReadFrom(string path) {
        var info = new MeldClipInfo();
        string text;
        try {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                info.Error = "Meld settings not found";
                return info;
            }
            text = File.ReadAllText(path);
        } catch (Exception) {
            // The file is transient - Meld rewrites it while it runs. "Don't know"
            // is the honest answer.
            info.Error = "Meld settings could not be read";
            return info;
        }
        Dictionary<string, object> root;
        try {
            root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        } catch (Exception) {
            info.Error = "Meld settings could not be read";
            return info;
        }
        if (root == null) { info.Error = "Meld settings could not be read"; return info; }
        // Walks root["user"]["output"]; a missing key or a value that is not an object gives null.
        var user = AsDict(Get(root, "user"), "output");
        if (user == null) { info.Error = "Meld settings have no clipping section"; return info; }
        info.Enabled = AsBool(Get(user, "clippingEnabled"));
        info.Read = true;
        var descs = AsDict(user, "outputDescriptions");
        // The array is read through IEnumerable, so its concrete collection type does not matter;
        // entries that are not objects are skipped.
        var outputs = descs == null ? null : Get(descs, "outputs") as IEnumerable;
        if (outputs != null) {
            // The first output whose outputType is "Clipper", in any case, wins, and later ones
            // are ignored.
            foreach (var o in outputs) {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var type = Convert.ToString(Get(d, "outputType"));
                if (!string.Equals(type, "Clipper", StringComparison.OrdinalIgnoreCase)) continue;
                info.Folder = ToWindowsPath(Convert.ToString(Get(d, "uri")));
                info.Format = Convert.ToString(Get(d, "videoFormat"));
                break;
            }
        }
        if (info.Folder.Length == 0) info.Error = "Meld has no clip folder set";
        return info;
    }

    /// <summary>The file extension (with dot) Meld produces for a configured format,
    /// or "" when it is not a recognised video type. Meld's own format names are
    /// readable ("Matroska (*.mkv)" → ".mkv") and that is all this has to understand.</summary>
    public static string ExtensionFor(string format) {
        // Substring checks run in this order, so "MPEG-4 (*.mp4)" gives ".mp4". An unrecognised
        // format gives "", and NewestVideo then accepts any known video extension.
        var f = (format ?? "").Trim().ToLowerInvariant();
        if (f.Length == 0) return "";
        if (f.Contains("matroska") || f == "mkv") return ".mkv";
        if (f.Contains("mp4") || f.Contains("mpeg-4") || f.Contains("mpeg4")) return ".mp4";
        if (f.Contains("webm")) return ".webm";
        if (f.Contains("avi")) return ".avi";
        if (f.Contains("mov") || f.Contains("quicktime")) return ".mov";
        return "";
    }

    private static object Get(Dictionary<string, object> d, string key) {
        if (d == null) return null;
        object v;
        return d.TryGetValue(key, out v) ? v : null;
    }

    private static Dictionary<string, object> AsDict(object value, string key) {
        var d = value as Dictionary<string, object>;
        return d == null ? null : Get(d, key) as Dictionary<string, object>;
    }

    /// <summary>
    /// Accepts a real bool or a string such as "true" or "True"; null, numbers and other text give
    /// false.
    /// </summary>
    private static bool AsBool(object v) {
        if (v is bool) return (bool)v;
        bool b;
        return v != null && bool.TryParse(Convert.ToString(v), out b) && b;
    }

    /// <summary>Meld's uri is a file:// uri. Convert it to the Windows path we poll and show.</summary>
    private static string ToWindowsPath(string uri) {
        if (string.IsNullOrWhiteSpace(uri)) return "";
        var u = uri.Trim();
        try {
            if (u.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) {
                return new Uri(u).LocalPath;
            }
        } catch (Exception) { }
        return u;
    }
}

internal sealed class ClipResult {
    public ClipOutcome Outcome;

    /// <summary>
    /// The default branch covers RequestedNoFile. FileName is filled only when the outcome is
    /// Saved.
    /// </summary>
    public string ChatLine() {
        switch (Outcome) {
            case ClipOutcome.Saved:
                return "Clip saved: " + FileName;
            case ClipOutcome.NoFolder:
                return "No Meld clip folder is set - set one in Meld and try again.";
            case ClipOutcome.MeldOffline:
                return "Meld isn't answering - open it and try again.";
            default:
                return "No clip file appeared - check clipping is on in Meld, then try again.";
        }
    }

    public string Path = "";
    public string FileName = "";
    public string Folder = "";
    public string Format = "";
}

internal static class ClipService {
    /// <summary>How long we wait for the file. Twenty seconds: Meld writes a clip
    /// when encoding is DONE, which is seconds for a clip from before the press.</summary>
    internal const int WaitSeconds = 20;
    /// <summary>
    /// With WaitSeconds at 20, this allows about 40 checks of the folder.
    /// </summary>
    private const int PollMs = 500;

    /// <summary>Asks Meld to record the clip and waits for the saved file.
    /// Blocking - run it off the UI thread.</summary>
    internal static ClipResult RecordClip() {
        var info = MeldClipSettings.Read();
        var r = new ClipResult();
        r.Folder = info.Folder ?? "";
        r.Format = info.Format ?? "";

        // No folder - nothing to poll, and no clip can ever land. Say that rather
        // than waiting twenty seconds for a file that cannot appear.
        bool folderOk = !string.IsNullOrEmpty(r.Folder) && Directory.Exists(r.Folder);

        // What is already in the folder, so a file from before the press can never
        // pass for this one. Taken BEFORE the command goes out.
        var before = folderOk ? Snapshot(r.Folder) : null;
        // Taken after the folder is recorded and before the command is sent. NewestVideo allows
        // two seconds before this time.
        var since = DateTime.UtcNow;

        // Meld owns clips. We drive its own record action and only look on disk.
        var answered = SendRecordClip();

        string path = "";
        // With no usable folder nothing is polled, so NoFolder comes back at once.
        if (folderOk) path = WaitForNewFile(r.Folder, r.Format, since, before, WaitSeconds * 1000);

        // Precedence is a saved file first, then a missing folder, then an unanswered command,
        // then an answered command with no file. A file that appears after Meld failed to
        // acknowledge still counts as Saved.
        if (!string.IsNullOrEmpty(path)) {
            r.Outcome = ClipOutcome.Saved;
            r.Path = path;
            try { r.FileName = System.IO.Path.GetFileName(path); } catch { r.FileName = path; }
        } else if (!folderOk) {
            r.Outcome = ClipOutcome.NoFolder;
        } else if (!answered) {
            r.Outcome = ClipOutcome.MeldOffline;
        } else {
            r.Outcome = ClipOutcome.RequestedNoFile;
        }
        return r;
    }

    /// <summary>Sends `meld.recordClip` over Meld's local WebSocket.
    /// True only when Meld answers that call with our id.
    /// A false here is not proof Meld never started clipping, only that it did not
    /// acknowledge - so the caller still looks for a file before reporting failure.</summary>
    internal static bool SendRecordClip() {
        // The whole exchange shares a 6-second token. A refused connection, a timeout or any other
        // exception returns false.
        try {
            var answered = false;
            using (var ws = new ClientWebSocket()) {
                using (var cts = new CancellationTokenSource(6000)) {
                    ws.ConnectAsync(new Uri("ws://127.0.0.1:13376"), cts.Token).GetAwaiter().GetResult();
                    // Register this client first.
                    Send(ws, "{\"type\":3,\"id\":0}", cts.Token);
                    // The reply to the registration is read and discarded before the next messages
                    // go out.
                    ReceiveAll(ws, cts.Token);
                    Send(ws, "{\"type\":4,\"data\":null}", cts.Token);
                    // The command call carries id 1, which is the id the reply loop looks for.
                    Send(ws, "{\"type\":6,\"id\":1,\"object\":\"meld\",\"method\":\"sendCommand\","
                        + "\"args\":[\"meld.recordClip\"]}", cts.Token);
                    // sendCommand acknowledges with the same id, or reports its own
                    // error for that id.
                    var deadline = DateTime.UtcNow.AddSeconds(4);
                    // The deadline is checked only between messages, and each pass blocks in
                    // ReceiveAll. If Meld stays silent, the 6-second token cancels the receive,
                    // which throws and returns false.
                    while (DateTime.UtcNow < deadline) {
                        var text = Encoding.UTF8.GetString(ReceiveAll(ws, cts.Token));
                        // Any reply whose text contains "id":1 counts; this is a substring test on
                        // the raw text, not a JSON parse.
                        if (text.Contains("\"id\":1")) { answered = true; break; }
                    }
                }
            }
            return answered;
        } catch {
            return false;
        }
    }

    /// <summary>The files already in the folder, with when each was written.
    /// Directory holds only direct children - subfolders are not files.</summary>
    private static Dictionary<string, DateTime> Snapshot(string folder) {
        // Paths compare ignoring case. A file or folder that cannot be read leaves the map partial
        // or empty, which only means fewer files are excluded later.
        var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try {
            foreach (var p in Directory.GetFiles(folder)) {
                try { map[p] = File.GetLastWriteTimeUtc(p); } catch { }
            }
        } catch { }
        return map;
    }

    /// <summary>Polls the folder until a clip appears, or the wait runs out.</summary>
    internal static string WaitForNewFile(string folder, string format, DateTime sinceUtc,
        Dictionary<string, DateTime> before, int waitMs) {
        // The folder is checked once before the first sleep, so a file already present returns at
        // once; a timeout returns "". The real wait can exceed waitMs by one poll plus a scan.
        var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
        while (true) {
            var hit = NewestVideo(folder, format, sinceUtc, before);
            if (hit.Length > 0) return hit;
            if (DateTime.UtcNow >= deadline) return "";
            Thread.Sleep(PollMs);
        }
    }

    /// <summary>The newest video in the folder written at or after sinceUtc that
    /// was NOT already there in before. Prefers a file whose name says both Meld and clip.</summary>
    internal static string NewestVideo(string folder, string format, DateTime sinceUtc,
        Dictionary<string, DateTime> before) {
        // A known format limits the search to its own extension; otherwise any extension
        // IsVideoExtension accepts is allowed.
        var formatExt = MeldClipSettings.ExtensionFor(format);
        string best = "", bestName = "";
        DateTime bestTime = DateTime.MinValue, bestNameTime = DateTime.MinValue;

        // Forgives two seconds of clock drift between us and the writing machine.
        var floor = sinceUtc.AddSeconds(-2);
        try {
            foreach (var path in Directory.GetFiles(folder)) {
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (formatExt.Length > 0 ? ext != formatExt : !IsVideoExtension(ext)) continue;

                DateTime t; long len;
                try { t = File.GetLastWriteTimeUtc(path); len = new FileInfo(path).Length; }
                catch { continue; }
                // A zero-length file is skipped, so a file not yet written to is found on a later
                // poll.
                if (len <= 0 || t < floor) continue;

                // Already here before we asked: that is not this clip.
                DateTime was;
                // A file that was already present counts only if its write time has moved past the
                // recorded one.
                if (before != null && before.TryGetValue(path, out was) && t <= was) continue;

                var name = System.IO.Path.GetFileName(path);
                var meldy = name.IndexOf("meld", StringComparison.OrdinalIgnoreCase) >= 0
                    && name.IndexOf("clip", StringComparison.OrdinalIgnoreCase) >= 0;
                // Two bests are kept. A name containing both "meld" and "clip" wins over a newer
                // video without them.
                if (meldy) {
                    if (t > bestNameTime) { bestNameTime = t; bestName = path; }
                } else if (t > bestTime) { bestTime = t; best = path; }
            }
        } catch { }
        return bestName.Length > 0 ? bestName : best;
    }

    /// <summary>
    /// ".flv" is accepted here only when the format is unknown, because ExtensionFor never returns
    /// it.
    /// </summary>
    internal static bool IsVideoExtension(string ext) {
        switch ((ext ?? "").ToLowerInvariant()) {
            case ".mkv":
            case ".mp4":
            case ".webm":
            case ".avi":
            case ".mov":
            case ".flv":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Blocks until the send finishes, and sends the whole message as one final text frame.
    /// </summary>
    private static void Send(ClientWebSocket ws, string json, CancellationToken ct) {
        var bytes = Encoding.UTF8.GetBytes(json);
        ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct)
          .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads 64 KB chunks and joins them until the frame marked EndOfMessage, so a message of any
    /// size comes back as one array.
    /// </summary>
    private static byte[] ReceiveAll(ClientWebSocket ws, CancellationToken ct) {
        using (var ms = new MemoryStream()) {
            var buf = new byte[65536];
            WebSocketReceiveResult res;
            do {
                var seg = new ArraySegment<byte>(buf);
                res = ws.ReceiveAsync(seg, ct).GetAwaiter().GetResult();
                ms.Write(buf, 0, res.Count);
            } while (!res.EndOfMessage);
            return ms.ToArray();
        }
    }
}
