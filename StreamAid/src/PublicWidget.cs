/*
 * Maintains a public song-and-queue link. The link and its token are registered through
 * SubscriptionClient, stored protected in public_widget.json under the data folder, and cached in
 * memory per folder. Ensure creates the link when none is cached, PushAsync sends throttled
 * snapshots from the thread pool, and Reset deletes the stored file. All cached fields and the
 * user-facing status text are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class PublicWidget
{
    private static readonly object gate = new object();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static string loadedFolder = "";
    private static string url = "";
    private static string token = "";
    private static string status = "";
    /// <summary>
    /// Time of the last accepted push. Pushes arriving within five seconds of it are dropped, not
    /// delayed.
    /// </summary>
    private static DateTime lastPushUtc = DateTime.MinValue;

    internal static string Status
    {
        get { lock (gate) return status; }
    }

    private static string DataFolder(string dataDir)
    {
        // Environment variables are expanded, so a setting like %APPDATA%\folder resolves to a
        // real path.
        return Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim());
    }

    private static string FilePath(string dataDir)
    {
        string d = DataFolder(dataDir);
        return d.Length == 0 ? "" : Path.Combine(d, "public_widget.json");
    }

    /// <summary>
    /// Loads at most once per folder. A repeat call with the same expanded folder, compared
    /// case-insensitively, returns at once even if the file has changed. Switching folders clears
    /// url, token and status before reading. Any read or unprotect failure leaves both values
    /// empty, which callers treat as no link.
    /// </summary>
    internal static void Load(string dataDir)
    {
        string d = DataFolder(dataDir);
        if (d.Length == 0) return;
        lock (gate)
        {
            if (string.Equals(loadedFolder, d, StringComparison.OrdinalIgnoreCase)) return;
            loadedFolder = d;
            url = "";
            token = "";
            status = "";
            try
            {
                string p = FilePath(d);
                if (!File.Exists(p)) return;
                Dictionary<string, object> saved = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8));
                string urlProtected = Str(saved, "urlProtected");
                string tokenProtected = Str(saved, "tokenProtected");
                if (urlProtected.Length > 0) url = SubscriptionClient.Unprotect(urlProtected);
                if (tokenProtected.Length > 0) token = SubscriptionClient.Unprotect(tokenProtected);
            }
            catch { url = ""; token = ""; }
        }
    }

    /// <summary>
    /// The file is written before the cache is updated. A write error propagates to the caller and
    /// leaves the cached link unchanged.
    /// </summary>
    private static void Save(string dataDir, string newUrl, string newToken)
    {
        string d = DataFolder(dataDir);
        if (d.Length == 0) return;
        Directory.CreateDirectory(d);
        Dictionary<string, object> o = new Dictionary<string, object>();
        o["urlProtected"] = SubscriptionClient.Protect(newUrl ?? "");
        o["tokenProtected"] = SubscriptionClient.Protect(newToken ?? "");
        File.WriteAllText(FilePath(d), Json.Serialize(o), new UTF8Encoding(false));
        lock (gate)
        {
            loadedFolder = d;
            url = newUrl ?? "";
            token = newToken ?? "";
        }
    }

    internal static string Url(string dataDir)
    {
        Load(dataDir);
        lock (gate) return url;
    }

    /// <summary>
    /// loadedFolder is left as is, so a later Load for the same folder keeps the cleared values
    /// rather than rereading the file.
    /// </summary>
    internal static void Reset(string dataDir)
    {
        string p = FilePath(dataDir);
        try { if (p.Length > 0 && File.Exists(p)) File.Delete(p); } catch { }
        lock (gate)
        {
            url = "";
            token = "";
            status = "Link removed. Press Copy LIVE Studio link to create a new one.";
        }
    }

    /// <summary>
    /// Returns the cached link if there is one. Otherwise it needs a licence state with a token,
    /// registers a new link, and requires both url and token in the reply. On failure it returns ""
    /// and sets status to say why.
    /// </summary>
    internal static string Ensure(SubscriptionClient.State st, string dataDir)
    {
        string existing = Url(dataDir);
        if (existing.Length > 0) return existing;
        if (st == null || !SubscriptionClient.HasToken(st))
        {
            lock (gate) status = "Activate Stream Aid first. The LIVE Studio link uses the same licence session.";
            return "";
        }
        SubscriptionClient.Reply reg = SubscriptionClient.WidgetRegister(st);
        if (!reg.Ok)
        {
            lock (gate) status = reg.Message.Length > 0 ? reg.Message : "The LIVE Studio link could not be created. Try again.";
            return "";
        }
        string newUrl = SubscriptionClient.BodyString(reg.Body, "url");
        string newToken = SubscriptionClient.BodyString(reg.Body, "token");
        if (string.IsNullOrEmpty(newUrl) || string.IsNullOrEmpty(newToken))
        {
            lock (gate) status = "The licence server did not return a link. Try again.";
            return "";
        }
        Save(dataDir, newUrl, newToken);
        lock (gate) status = "Public link ready. Anyone with it can view the current song and queue.";
        return newUrl;
    }

    /// <summary>Fire-and-forget push of the current snapshot to the public link.</summary>
    internal static void PushAsync(OverlaySnapshot snapshot, string dataDir)
    {
        if (snapshot == null) return;
        // Url and Token are checked on the caller's thread, so no work is queued while no link
        // exists.
        if (string.IsNullOrEmpty(Url(dataDir)) || string.IsNullOrEmpty(Token(dataDir))) return;
        ThreadPool.QueueUserWorkItem(delegate { Push(snapshot, dataDir); });
    }

    private static string Token(string dataDir)
    {
        Load(dataDir);
        lock (gate) return token;
    }

    private static void Push(OverlaySnapshot snapshot, string dataDir)
    {
        string t = Token(dataDir);
        if (t.Length == 0) return;
        lock (gate)
        {
            // The check and update happen under the lock, so two concurrent pushes cannot both
            // pass. For example, pushes at 0 s, 3 s and 6 s: the second is dropped and the third
            // is sent. The slot is taken before sending, so a failed send still counts.
            if (DateTime.UtcNow - lastPushUtc < TimeSpan.FromSeconds(5)) return;
            lastPushUtc = DateTime.UtcNow;
        }
        try
        {
            SubscriptionClient.State st = SubscriptionClient.Load(DataFolder(dataDir));
            if (!SubscriptionClient.HasToken(st)) return;
            Dictionary<string, object> current = new Dictionary<string, object>();
            // Reported as playing only when a non-empty title exists.
            current["playing"] = snapshot.Playing && !string.IsNullOrEmpty(snapshot.Title);
            current["title"] = snapshot.Title ?? "";
            current["artist"] = snapshot.Artist ?? "";
            current["elapsed"] = snapshot.ElapsedNow();
            current["duration"] = snapshot.Duration;
            List<object> queue = new List<object>();
            if (snapshot.Queue != null)
            {
                // Only the first 20 entries are examined, and null or untitled entries are
                // skipped, so fewer than 20 may be sent.
                for (int i = 0; i < snapshot.Queue.Count && i < 20; i++)
                {
                    OverlayQueueItem q = snapshot.Queue[i];
                    if (q == null || string.IsNullOrEmpty(q.Title)) continue;
                    queue.Add(new Dictionary<string, object>
                    {
                        { "title", q.Title },
                        { "artist", q.Artist ?? "" }
                    });
                }
            }
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["current"] = current;
            body["queue"] = queue;
            SubscriptionClient.Reply r = SubscriptionClient.WidgetState(st, t, body);
            if (r.Ok)
            {
                lock (gate) status = "Public link is live. It updates while Stream Aid is open.";
            }
            else if (r.HttpStatus == 404 || r.Error == "not_found")
            {
                lock (gate) status = "This link was replaced or revoked. Press Replace link to create a new one.";
            }
            else
            {
                lock (gate) status = r.Message.Length > 0 ? r.Message : "The public link is temporarily unreachable.";
            }
        }
        catch
        {
            // Load, serialization and network failures all end here with a generic status.
            lock (gate) status = "The public link is temporarily unreachable.";
        }
    }

    /// <summary>
    /// Null-safe lookup that returns "" for a missing dictionary, key or value, and converts other
    /// values with Convert.ToString.
    /// </summary>
    private static string Str(Dictionary<string, object> d, string key)
    {
        object v;
        return (d != null && d.TryGetValue(key, out v) && v != null) ? Convert.ToString(v) : "";
    }
}
