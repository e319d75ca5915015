/*
 * Handles chat song requests and playback control through the Spotify Web API, replying only with
 * fixed or policy-built lines while error details go to the local diagnostic log. Each command
 * first trades the stored refresh token for an access token, then finds a playback device through
 * a short shared cache before it calls the player endpoints. A request is searched, filtered for
 * explicit tracks, checked against the live Spotify queue and queued. It is then written to an
 * append-only tab-separated request log and to a JSON queue mirror file that holds requester
 * credit and the last announced track. Skip, requester lookups and the dashboard snapshot read
 * those two files back, and SpotifyLastError carries the latest failure detail from one call to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

/* SPOTIFY_COMMANDS */
/* SPOTIFY_STATE_CORE */
#region ====== -spotify / sr: Control Spotify from Twitch ======
// queue route: POST /me/player/queue?uri=..&device_id=.. (Spotify add-to-queue form).
internal static class SpotifyCommands
{
    /// <summary>
    /// Holds the detail of the most recent failed Spotify call. TryQueue clears it on success, so
    /// callers such as SpotifyPlay can test it straight after a call to tell a no-active-device
    /// failure from any other failure.
    /// </summary>
    internal static string SpotifyLastError = "";
    /// <summary>
    /// A device remembered by ResolveSpotifyDevice is reused for at most this many seconds, and
    /// only while the player still reports the same track.
    /// </summary>
    private const int SpotifyDeviceCacheSeconds = 4;
    /// <summary>
    /// Guards the three cache fields below, so the device, the track and the timestamp are always
    /// written and read together.
    /// </summary>
    internal static readonly object SpotifyDeviceCacheLock = new object();
    internal static string spotifyCachedDevice = "";
    internal static string spotifyCachedTrack = "";
    internal static DateTime spotifyCachedAt = DateTime.MinValue;
    /// <summary>
    /// Read once, when the type is first used, so changing the environment variable later has no
    /// effect until the process restarts.
    /// </summary>
    internal static readonly bool SkipDryRun = Environment.GetEnvironmentVariable("STREAMAID_SKIP_DRY_RUN") == "1";
    /// <summary>
    /// Must be assigned before any member that reads C runs, because C calls this delegate on every
    /// access and a null delegate would throw.
    /// </summary>
    internal static System.Func<CPHInline.Cfg> Config;
    private static CPHInline.Cfg C { get { return Config(); } }

    /// <summary>Local diagnostic only — never sent to Twitch.</summary>
    static void Diag(string msg) { BotDiagnostics.Diag(C, msg); }

    // JSON helpers shared with AiJson.
    static string Escape(string s) { return AiJson.Escape(s); }
    /// <summary>
    /// Escape is used wherever text is placed inside hand-built JSON, such as the device transfer
    /// body and the queue mirror file.
    /// </summary>
    static string Sanitize(string s) { return AiJson.Sanitize(s); }

    // ---------- Spotify control commands ----------
    // Results are plain reply strings. Failures are logged locally and chat
    // only ever gets a fixed line, so Spotify error details are never echoed.
    static AiJson.JNode ParseJson(string s) { return AiJson.ParseJson(s); }
    /// <summary>
    /// These pass-throughs let the rest of the class read parsed JSON by dotted path, with a
    /// default value when the path is missing.
    /// </summary>
    static AiJson.JNode JGet(AiJson.JNode root, string path) { return AiJson.JGet(root, path); }
    static string JStr(AiJson.JNode root, string path, string def) { return AiJson.JStr(root, path, def); }
    static bool JBool(AiJson.JNode root, string path, bool def) { return AiJson.JBool(root, path, def); }
    static int JInt(AiJson.JNode root, string path, int def) { return AiJson.JInt(root, path, def); }
    static string[] JStrArray(AiJson.JNode root, string path, string[] def) { return AiJson.JStrArray(root, path, def); }

    /// <summary>
    /// Turns a mood or genre request into one concrete song before the Spotify search.
    /// </summary>
    internal static string ResolveSongQuery(string query) /* SONG_INTENT */
    {
        // The lowercased copy is only used for matching. The caller's original text is what gets
        // returned when nothing better is found.
        string q = query.ToLowerInvariant();
        bool vibe = System.Text.RegularExpressions.Regex.IsMatch(
            q, @"\b(something|anything|some|a song|music|songs|vibe|mood|happy|sad|chill|relax|hype|energetic|angry|romantic|love|party|workout|study|sleep|rainy|sunny|summer|winter|christmas|rock|pop|rap|jazz|lofi|lo-fi|metal|country|classical|edm|dance|slow|fast|upbeat)\b");
        // Queries with none of the listed words go straight to the search unchanged, so only
        // phrases like "play something chill" cost a backend call.
        if (!vibe) return query;

        try
        {
            string prompt = "Pick one famous song that fits this request: \"" + query
                + "\". Answer with only Artist - Title, no quotes and no extra words.";
            // The backend gets a deadline six seconds ahead. An empty answer falls back to the raw
            // query, so a slow or silent backend still leads to a normal search.
            string answer = CPHInline.BackendAnswer(prompt, DateTime.UtcNow.AddSeconds(6));
            if (string.IsNullOrEmpty(answer)) return query;

            // Line breaks become spaces and surrounding double quotes are stripped, so a quoted
            // answer on several lines ends up as a single line of search text.
            answer = answer.Replace("\r", " ").Replace("\n", " ").Trim().Trim(new[] { '"' });
            int cut = answer.IndexOf(". ");
            // Drops any sentence added after the song. For example, "Artist - Title. Enjoy!" has
            // ". " at index 14, which is more than 3, so it becomes "Artist - Title".
            if (cut > 3) answer = answer.Substring(0, cut);
            // Answers shorter than 3 or longer than 80 characters are not treated as a song name,
            // and the original query is searched instead.
            if (answer.Length < 3 || answer.Length > 80) return query;
            // An answer that reads like a refusal (sorry, cannot, unable and similar) is thrown
            // away, so such text never becomes the search string.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                answer.ToLowerInvariant(), @"\b(i |sorry|cannot|can't|not sure|unable)\b"))
                return query;

            return answer;
        }
        catch { return query; }
    }

    /// <summary>
    /// This one line is the chat reply for every device failure, whatever the underlying Spotify
    /// error was.
    /// </summary>
    internal static string SpotifyNoDeviceLine()
    {
        return "Spotify has no active device. Open Spotify, press play, then try again.";
    }

    // -spotify / sr / song: Search the requested track and add it to Spotify's play queue.
    internal static string SpotifyPlay(string query, string user, bool fromTwitch)
    {
        // Without a requester key, the request is still credited by display name but has no stable
        // key for later skip checks.
        return SpotifyPlay(query, user, "", fromTwitch);
    }
    internal static string SpotifyPlay(string query, string user, string requesterKey, bool fromTwitch)
    {
        // Both the display name and the key are cleaned before any network call. A key that
        // SkipPolicy.IsStableKey rejects is stored as empty rather than kept.
        user = SpotifyMessagePolicy.Requester(user);
        requesterKey = SkipPolicy.IsStableKey(requesterKey) ? (requesterKey ?? "").Trim() : "";
        try
        {
            // A null result means no stored credentials, and that is reported before any network
            // request is made.
            SpotifySecret creds = SpotifySecretsStore.Load(C.SpotifySecrets);
            if (creds == null) return "Spotify is not set up on the PC.";
            string clientId = creds.ClientId;
            string refreshToken = creds.RefreshToken;

            // refresh_token grant yields a fresh access token - no browser needed.
            string tokenBody = "grant_type=refresh_token" + "&refresh_token=" + Uri.EscapeDataString(refreshToken)
                       + "&client_id=" + Uri.EscapeDataString(clientId);
            string token;
            using (WebClient tc = new WebClient())
            {
                tc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Gets a short-lived access token from the refresh token. A reply without
                // access_token gives null and the "not ready" line below.
                token = ExtractJsonString(tc.UploadString("https://accounts.spotify.com/api/token", "POST", tokenBody), "access_token");
            }
            if (token == null) return "Spotify is not ready just now. Try again.";
            // Finding a device comes before the search, so a request with no player open fails
            // fast with the no-device line.
            string device = ResolveSpotifyDevice(token);
            if (device.Length == 0) return SpotifyNoDeviceLine();

            // Search first. Need the URI + name BEFORE queueing.
            string raw;
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                // CompactJson removes spaces around colons, so the string searches in ParseTracks
                // match whatever formatting Spotify sends. ResolveSongQuery may replace a mood
                // request with a concrete "Artist - Title" first.
                raw = CompactJson(wc.DownloadString("https://api.spotify.com/v1/search?type=track&limit=5&q="
                    + Uri.EscapeDataString(ResolveSongQuery(query))));
            }
            // Only read the TRACK list (not album/artist entries).
            // Collect up to 5 results and drop explicit ones unless they are allowed.
            var tracks = ParseTracks(raw, raw.IndexOf("\"tracks\"", StringComparison.Ordinal));
            if (tracks.Count == 0) return "I couldn't find that song on Spotify. Try the artist and the title.";
            // Unless explicit tracks are allowed, results flagged "1" in the fourth slot are
            // removed and the first remaining result is used. For example, with results [E, C, E],
            // C is queued.
            if (!C.SpotifyAllowExplicit) {
                var safe = new System.Collections.Generic.List<string[]>();
                foreach (var t in tracks) if (t.Length < 4 || t[3] != "1") safe.Add(t);
                tracks = safe;
            }
            if (tracks.Count == 0)
                return "That song is explicit, so it is not available in this stream.";
            string bestUri = tracks[0][0];
            string add = tracks[0][1] + " by " + tracks[0][2];

            // Reads Spotify's live queue before adding, so the mirror can be pruned and the
            // duplicate checks can run against current state. nowUri receives the currently
            // playing track.
            var pending = SpotifyQueueTracks(token, out string nowUri);
            // Null means the queue could not be read. That is treated as a device problem, and the
            // requester mirror is not touched.
            if (pending == null)
            {
                CPHInline.SpotifyDeviceStatus = "Spotify has no active device. Open Spotify, press play, then try again.";
                Diag("spotify queue read unavailable: " + (SpotifyLastError ?? "no detail"));
                return SpotifyNoDeviceLine();
            }
            if (!C.SpotifyAllowExplicit && tracks[0].Length > 3 && tracks[0][3] == "1")
                return "That song is explicit, so it is not available in this stream.";
            // lastPlayedId is read before the mirror is rewritten, so saving the new request keeps
            // the link to the track last announced as playing.
            lock (QueueMirrorLock)
            {
            string last = QueueLastPlayedId();
            var requesters = LoadQueueMirror();
            PruneQueueMirror(requesters, pending, nowUri);
            // The cap counts requests still pending after pruning, not Spotify's whole queue. With
            // 20 pending requests a 21st is refused and nothing is queued.
            if (requesters.Count >= 20) // Twitch-facing 20-entry queue contract
                return "The Stream Aid request queue is full (20 requests). Try again later.";
            // Only the newest pending request is compared, so asking twice in a row for the same
            // track is refused, while the same track further back in the mirror is not.
            if (requesters.Count > 0 && string.Equals(
                requesters[requesters.Count - 1].Uri, bestUri,
                StringComparison.OrdinalIgnoreCase))
                return "That one is already coming up.";
            // Checked only when the live queue is empty, so a request for the playing track is
            // refused when nothing else is waiting.
            if (pending.Count == 0 && string.Equals(nowUri, bestUri, StringComparison.OrdinalIgnoreCase))
                return "That song is already playing.";
            int pos = requesters.Count + 1;

            // If the first POST fails with a no-active-device error, the device is found again and
            // the POST is tried once more. Any other error ends the request.
            bool ok = TryQueue(bestUri, device, token);
            // A narrow race: the selected device can stop between probe + POST.
            // Re-resolve once for THIS POST.
            if (!ok && SpotifyDevicePolicy.IsNoActiveDevice(SpotifyLastError))
            {
                device = ResolveSpotifyDevice(token);
                if (device.Length > 0) ok = TryQueue(bestUri, device, token);
            }
            if (!ok)
            {
                if (SpotifyDevicePolicy.IsNoActiveDevice(SpotifyLastError))
                    CPHInline.SpotifyDeviceStatus = "Spotify has no active device. Open Spotify, press play, then try again.";
                Diag("spotify queue unavailable: " + (SpotifyLastError ?? "no detail"));
                return SpotifyNoDeviceLine();
            }
            // Clearing the status tells the status display that the device problem reported by
            // earlier calls is over.
            CPHInline.SpotifyDeviceStatus = "";
            // The track is written to the append-only log and to the pending-request record before
            // the mirror, so skip provenance exists even if the mirror save fails.
            RecordRequest(bestUri, user, requesterKey, tracks[0][1], tracks[0][2]);
            SkipProvenance.RecordPendingRequest(bestUri, requesterKey);

            // A second queue read after the add drops mirror rows that played out meanwhile. If
            // this read fails, the rows pruned earlier are kept as they were.
            var liveAfter = SpotifyQueueTracks(token, out string nowAfter);
            if (liveAfter != null) PruneQueueMirror(requesters, liveAfter, nowAfter);
            // Any older row for the same track is removed before the new row is appended, so the
            // mirror holds at most one row per track and the newest request gets the credit.
            requesters.RemoveAll(x => string.Equals(x.Uri, bestUri, StringComparison.OrdinalIgnoreCase));
            requesters.Add(new QueueRequest { Uri = bestUri, Name = tracks[0][1], Artist = tracks[0][2], User = user, RequesterKey = requesterKey });
            SaveQueueMirror(requesters, last);
            // The reported position is the new row's place in the mirror. For example, with 3
            // pending rows left after pruning, the reply says position 4.
            pos = requesters.Count;

            return SpotifyMessagePolicy.AddedToQueue(pos, user, add, fromTwitch, C.MaxReplyChars);
            }
        }
        catch (Exception ex) { Diag("spotify play failed: " + ex.Message); return "Spotify could not do that just now. Try again."; }
    }

    /// <summary>
    /// Uses the same refresh-token grant as SpotifyPlay. It returns null when there are no
    /// credentials or no token in the reply, while network errors reach the caller as exceptions.
    /// </summary>
    internal static string SpotifyToken()
    {
        SpotifySecret creds = SpotifySecretsStore.Load(C.SpotifySecrets);
        if (creds == null) return null;
        string clientId = creds.ClientId;
        string refreshToken = creds.RefreshToken;
        string body = "grant_type=refresh_token" + "&refresh_token=" + Uri.EscapeDataString(refreshToken)
                   + "&client_id=" + Uri.EscapeDataString(clientId);
        using (WebClient tc = new WebClient())
        {
            tc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return ExtractJsonString(tc.UploadString("https://accounts.spotify.com/api/token", "POST", body), "access_token");
        }
    }

    /// <summary>
    /// Every GET result is compacted, so all later string searches can rely on "key": with no
    /// spaces.
    /// </summary>
    internal static string SpotifyGet(string url, string token)
    {
        using (WebClient wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            return CompactJson(wc.DownloadString(url));
        }
    }

    /// <summary>
    /// Holds the parts of the player state that ResolveSpotifyDevice needs. Empty strings mean the
    /// field was not present in the reply.
    /// </summary>
    internal sealed class SpotifyPlayerState
    {
        internal string DeviceId = "";
        internal bool DeviceActive;
        internal string TrackUri = "";
    }

    /// <summary>
    /// One row of the queue mirror file. Uri identifies the row, and rows without one are dropped
    /// when the file is loaded.
    /// </summary>
    internal sealed class QueueRequest
    {
        public string Uri = "";
        public string Name = "";
        public string Artist = "";
        public string User = "";
        public string RequesterKey = "";
    }

    /// <summary>
    /// Returns an empty state when the reply body is empty, which the Spotify API does when no
    /// player session exists, and returns null only when the call itself fails.
    /// </summary>
    internal static SpotifyPlayerState ReadSpotifyPlayer(string token)
    {
        try
        {
            string json = SpotifyGet("https://api.spotify.com/v1/me/player", token);
            var st = new SpotifyPlayerState();
            if (string.IsNullOrEmpty(json)) return st;
            var root = ParseJson(json);
            var device = JGet(root, "device");
            var item = JGet(root, "item");
            st.DeviceId = JStr(device, "id", "");
            st.DeviceActive = JBool(device, "is_active", false);
            st.TrackUri = JStr(item, "uri", "");
            return st;
        }
        catch (Exception ex)
        {
            SpotifyLastError = SpotifyErrorDetail(ex);
            return null; // transport unknown, not no-device
        }
    }

    // GET /me/player/devices — read the raw device list (active may not be reported).
    internal static List<SpotifyDeviceInfo> ReadSpotifyDevices(string token)
    {
        try
        {
            string json = SpotifyGet("https://api.spotify.com/v1/me/player/devices", token);
            var root = ParseJson(json);
            var arr = JGet(root, "devices");
            var list = new List<SpotifyDeviceInfo>();
            if (arr == null || arr.Arr == null) return list;
            foreach (var d in arr.Arr)
            {
                var di = new SpotifyDeviceInfo();
                di.Id = JStr(d, "id", "");
                di.Name = JStr(d, "name", "");
                di.IsActive = JBool(d, "is_active", false);
                di.IsRestricted = JBool(d, "is_restricted", false);
                if (di.Id.Length > 0) list.Add(di);
            }
            return list;
        }
        catch (Exception ex)
        {
            SpotifyLastError = SpotifyErrorDetail(ex);
            return null;
        }
    }

    // Recover: transfer playback to one known device id (play:false).
    internal static bool SpotifyTransferToDevice(string token, string deviceId)
    {
        try
        {
            using (var c = new WebClient())
            {
                c.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                c.Headers[HttpRequestHeader.ContentType] = "application/json";
                c.UploadString("https://api.spotify.com/v1/me/player", "PUT",
                    "{\"device_ids\":[\"" + Escape(deviceId) + "\"],\"play\":false}");
            }
            return true;
        }
        catch (Exception ex)
        {
            SpotifyLastError = SpotifyErrorDetail(ex);
            return false;
        }
    }

/* SPOTIFY_RESOLVER */
    // One resolver: player state first, short cache, then raw /devices.
    internal static string ResolveSpotifyDevice(string token)
    {
        // A failed player read gives a null state, which is treated as "no track", so the cache
        // can still answer below while the track stays blank.
        var st = ReadSpotifyPlayer(token);
        string track = st == null ? "" : st.TrackUri;
        // An active device reported by the player is used at once and refreshes the cache, with no
        // need to list devices.
        if (st != null && st.DeviceActive && !string.IsNullOrEmpty(st.DeviceId))
        {
            lock (SpotifyDeviceCacheLock)
            {
                spotifyCachedDevice = st.DeviceId;
                spotifyCachedTrack = track;
                spotifyCachedAt = DateTime.UtcNow;
            }
            CPHInline.SpotifyDeviceStatus = "";
            return st.DeviceId;
        }
        lock (SpotifyDeviceCacheLock)
        {
            // Reuses the cached device only while the track has not changed and at most four
            // seconds have passed. A new track forces a fresh device list.
            if (spotifyCachedDevice.Length > 0
                && string.Equals(spotifyCachedTrack, track, StringComparison.OrdinalIgnoreCase)
                && (DateTime.UtcNow - spotifyCachedAt).TotalSeconds <= SpotifyDeviceCacheSeconds)
                return spotifyCachedDevice;
        }
        var devices = ReadSpotifyDevices(token);
        bool needsTransfer;
        // SpotifyDevicePolicy picks the device and says whether playback must be moved to it
        // first. An id it calls "no device" sets the shared status line and returns empty.
        string id = SpotifyDevicePolicy.Choose(devices, out needsTransfer);
        if (SpotifyDevicePolicy.IsNoDevice(id))
        {
            CPHInline.SpotifyDeviceStatus = "Spotify has no active device. Open Spotify, press play, then try again.";
            return "";
        }
        // When a transfer is needed and fails, empty is returned, so callers reply with the
        // no-device line instead of sending commands to an inactive device.
        if (needsTransfer && !SpotifyTransferToDevice(token, id))
        {
            CPHInline.SpotifyDeviceStatus = "Spotify has no active device. Open Spotify, press play, then try again.";
            return "";
        }
        lock (SpotifyDeviceCacheLock)
        {
            spotifyCachedDevice = id;
            spotifyCachedTrack = track;
            spotifyCachedAt = DateTime.UtcNow;
        }
        CPHInline.SpotifyDeviceStatus = "";
        return id;
    }

    /// <summary>
    /// Clears the cache so the next ResolveSpotifyDevice call has to ask Spotify again, and clears
    /// the shared status line.
    /// </summary>
    internal static void ForgetSpotifyDevice()
    {
        lock (SpotifyDeviceCacheLock)
        {
            spotifyCachedDevice = "";
            spotifyCachedTrack = "";
            spotifyCachedAt = DateTime.MinValue;
        }
        CPHInline.SpotifyDeviceStatus = "";
    }

    // Playback state for the PC status widget.
    // SpotifyPlaybackNow returns null when transport/auth is unavailable so callers
    // can retain their last known state within the widget freshness window.
    internal sealed class SpotifyPlaybackSnapshot
    {
        public bool Playing;
        public string Uri = "";
        public string Title = "";
        public string Artist = "";
        public string ArtUrl = "";
        public int ProgressMs;
        public int DurationMs;
        public long SnapshotTimestampMs;
        /// <summary>
        /// True when either a title or a uri was read. A snapshot with neither means a player
        /// session with no current item.
        /// </summary>
        public bool HasTrack { get { return Title.Length > 0 || Uri.Length > 0; } }
    }

    /// <summary>
    /// Reads the error response body when there is one, cut to 300 characters on a single line.
    /// Otherwise it falls back to the exception message. The result is only logged, never sent to
    /// chat.
    /// </summary>
    internal static string SpotifyErrorDetail(Exception ex)
    {
        // Keep PC-side detail local; Twitch text is chosen from known causes.
        try
        {
            var web = ex as WebException;
            if (web != null && web.Response != null)
            {
                using (var sr = new System.IO.StreamReader(web.Response.GetResponseStream()))
                {
                    string body = (sr.ReadToEnd() ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                    if (body.Length > 300) body = body.Substring(0, 300);
                    if (body.Length > 0) return "Spotify said: " + body;
                }
            }
        }
        catch { }
        return "Spotify said: " + (ex == null ? "unknown error" : ex.Message);
    }

    /// <summary>
    /// ParseTracks from the currently_playing marker also reaches the queue items that follow, so
    /// only its first entry is taken as the current track.
    /// </summary>
    internal static List<string[]> SpotifyQueueTracks(string token, out string currentUri)
    {
        currentUri = "";
        try
        {
            string json = SpotifyGet("https://api.spotify.com/v1/me/player/queue", token);
            var cur = ParseTracks(json, json.IndexOf("\"currently_playing\"", StringComparison.Ordinal));
            if (cur.Count > 0) currentUri = cur[0][0];
            int qs = json.IndexOf("\"queue\"", StringComparison.Ordinal);
            // When the queue marker is missing, ParseTracks gets -1 and returns an empty list, not
            // null.
            return ParseTracks(json, qs);
        }
        catch (Exception ex)
        {
            SpotifyLastError = SpotifyErrorDetail(ex);
            return null; // transport unknown, not an empty queue
        }
    }

    /// <summary>
    /// Rows keep their array order from the file, and the stored position field is not read. A
    /// missing file, a missing order array or a parse failure all give an empty list.
    /// </summary>
    internal static List<QueueRequest> LoadQueueMirror()
    {
        var q = new List<QueueRequest>();
        try
        {
            if (string.IsNullOrEmpty(C.SpotifyQueueFile) || !File.Exists(C.SpotifyQueueFile)) return q;
            var root = ParseJson(File.ReadAllText(C.SpotifyQueueFile));
            var order = JGet(root, "order");
            if (order == null || order.Arr == null) return q;
            foreach (var it in order.Arr)
            {
                var qr = new QueueRequest();
                qr.Uri = JStr(it, "uri", "");
                qr.Name = JStr(it, "name", "");
                qr.Artist = JStr(it, "artist", "");
                qr.User = JStr(it, "user", "");
                qr.RequesterKey = JStr(it, "requesterKey", "");
                if (qr.Uri.Length > 0) q.Add(qr);
            }
        }
        catch { }
        return q;
    }

    /// <summary>
    /// Returns an empty string when the file is missing or cannot be read, so callers never get
    /// null.
    /// </summary>
    internal static string QueueLastPlayedId()
    {
        try
        {
            if (string.IsNullOrEmpty(C.SpotifyQueueFile) || !File.Exists(C.SpotifyQueueFile)) return "";
            var root = ParseJson(File.ReadAllText(C.SpotifyQueueFile));
            return JStr(root, "lastPlayedId", "");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Works in place on the caller's list. A row is dropped when it has no uri, when its track is
    /// now playing, or when a non-empty live queue no longer holds its track.
    /// </summary>
    internal static void PruneQueueMirror(List<QueueRequest> pending, List<string[]> liveQueue,
                                          string currentUri)
    {
        if (pending == null) return;
        // A null live queue means the read failed. Every row is kept, because dropping them would
        // lose requester credit for tracks still queued.
        if (liveQueue == null) return; // transport unknown: retain requester
        var liveUris = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lt in liveQueue) if (lt != null && lt.Length > 0) liveUris.Add(lt[0]);
        // An empty live queue is not trusted as proof that rows were played, so then only the
        // currently playing row is dropped. For example, with mirror [A, B], live [B, C] and
        // current A, A is dropped and B stays.
        bool readOk = liveQueue.Count > 0;
        var keep = new List<QueueRequest>(pending.Count);
        foreach (var p in pending)
        {
            bool isCurrent = p != null && p.Uri.Length > 0
                && string.Equals(p.Uri, currentUri, StringComparison.OrdinalIgnoreCase);
            bool consumed = p == null || p.Uri.Length == 0 || isCurrent
                || (readOk && !liveUris.Contains(p.Uri));
            if (consumed)
            {
                if (p != null && p.Uri.Length > 0)
                    SkipProvenance.NoteQueueRemoval(p.Uri, p.RequesterKey, currentUri);
                continue;
            }
            keep.Add(p);
        }
        pending.Clear();
        pending.AddRange(keep);
    }

    internal static readonly object QueueMirrorLock = new object();

    /// <summary>
    /// The lock keeps two saves from writing the file at the same time. Positions are written
    /// counting from 1 in list order, and the file is saved as UTF-8 without a byte-order mark.
    /// </summary>
    internal static void SaveQueueMirror(List<QueueRequest> queue, string lastPlayedId)
    {
        lock (QueueMirrorLock)
        {
        try
        {
            if (string.IsNullOrEmpty(C.SpotifyQueueFile)) return;
            var b = new System.Text.StringBuilder("{\"order\":[");
            for (int i = 0; i < queue.Count; i++)
            {
                if (i > 0) b.Append(',');
                b.Append("{\"position\":").Append(i + 1)
                 .Append(",\"uri\":\"").Append(Escape(queue[i].Uri)).Append('"')
                 .Append(",\"name\":\"").Append(Escape(queue[i].Name)).Append('"')
                 .Append(",\"artist\":\"").Append(Escape(queue[i].Artist)).Append('"')
                 .Append(",\"user\":\"").Append(Escape(queue[i].User)).Append('"')
                 .Append(",\"requesterKey\":\"").Append(Escape(queue[i].RequesterKey)).Append('"')
                 .Append('}');
            }
            // lastPlayedId records the queue item last announced as playing.
            b.Append("],\"lastPlayedId\":\"").Append(Escape(lastPlayedId ?? "")).Append("\"}");
            File.WriteAllText(C.SpotifyQueueFile, b.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }
    }

    // Who requested this exact track still queued.
    internal static string SpotifyRequesterFor(string uri)
    {
        try
        {
            string u = (uri ?? "").Trim();
            if (u.Length == 0) return "";
            foreach (var q in LoadQueueMirror())
            {
                if (string.Equals(q.Uri, u, StringComparison.OrdinalIgnoreCase))
                    return q.User ?? "";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Returns the key of the first matching row only when SkipPolicy.IsStableKey accepts it. The
    /// scan stops at the first match even if that key is empty.
    /// </summary>
    internal static string SpotifyRequesterKeyFor(string uri)
    {
        try
        {
            string u = (uri ?? "").Trim();
            if (u.Length == 0) return "";
            foreach (var q in LoadQueueMirror())
            {
                if (!string.Equals(q.Uri, u, StringComparison.OrdinalIgnoreCase))
                    continue;
                return SkipPolicy.IsStableKey(q.RequesterKey) ? q.RequesterKey.Trim() : "";
            }
        }
        catch { }
        return "";
    }

    /// Looks up the queue mirror first, then the pending-request record.
    /// Do not allow an empty key to erase a key already found.
    internal static bool PendingRequestFor(string uri, out string requesterKey)
    {
        requesterKey = "";
        try
        {
            string u = (uri ?? "").Trim();
            if (u.Length == 0) return false;
            string pending;
            bool hasPending = SkipProvenance.TryGetPendingRequest(u, out pending);
            if (!hasPending && SkipProvenance.IsConsumedRequest(u)) return false;
            bool found = false;
            // Every matching mirror row is scanned, and a later stable key replaces an earlier
            // one. A non-stable key leaves the previous value in place.
            foreach (var q in LoadQueueMirror())
            {
                if (!string.Equals(q.Uri, u, StringComparison.OrdinalIgnoreCase))
                    continue;
                found = true;
                if (SkipPolicy.IsStableKey(q.RequesterKey))
                    requesterKey = q.RequesterKey.Trim();
            }
            // The pending record has the final word on the key when its key is stable. For
            // example, mirror key K1 and pending key K2 give K2, while mirror key K1 and an empty
            // pending key give K1.
            if (hasPending)
            {
                found = true;
                if (SkipPolicy.IsStableKey(pending))
                    requesterKey = pending.Trim();
            }
            return found;
        }
        catch { return false; }
    }

 /* STREAM_AID_FROZEN_PROVENANCE_CORE */
    internal static bool RequestHistoryPresent(string uri)
    {
        try
        {
            string u = (uri ?? "").Trim();
            if (u.Length == 0 || string.IsNullOrEmpty(C.SpotifyRequests)
                || !File.Exists(C.SpotifyRequests)) return false;
            return LoadRequesters().ContainsKey(u);
        }
        catch { return true; } // transport/read failure, not declarative absence
    }

    // The queue item last announced as playing.
    internal static string SpotifyLastPlayedId()
    {
        return QueueLastPlayedId();
    }

    // Stamp the link without the Twitch-facing add path's append semantics.
    internal static void SpotifyMarkAnnounced(string uri)
    {
        try
        {
            lock (QueueMirrorLock)
            {
            var q = LoadQueueMirror();
            SaveQueueMirror(q, uri ?? "");
            }
        }
        catch { }
    }

    // Mirror hygiene: drop requester rows for tracks that have left Spotify's
    // queue, keeping the last-played link as it is.
    internal static void SpotifyPruneMirror(string currentUri)
    {
        try
        {
            string token = SpotifyToken();
            if (token == null) return;
            string json = SpotifyGet("https://api.spotify.com/v1/me/player/queue", token);
            var live = ParseTracks(json, json.IndexOf("\"queue\"", StringComparison.Ordinal));
            lock (QueueMirrorLock)
            {
            var q = LoadQueueMirror();
            string last = QueueLastPlayedId();
            PruneQueueMirror(q, live, currentUri);
            SaveQueueMirror(q, last);
            }
        }
        catch { /* stale rows are pruned on the next command instead */ }
    }

    // Current playback for the PC dashboard card; auth/read failures return
    // null so the dashboard keeps its last state briefly.
    internal static SpotifyPlaybackSnapshot SpotifyPlaybackNow()
    {
        try
        {
            if (!File.Exists(C.SpotifySecrets)) return null;
            string token = SpotifyToken();
            if (token == null) return null;
            string json = SpotifyGet("https://api.spotify.com/v1/me/player", token);
            if (string.IsNullOrEmpty(json)) return null;
            var root = ParseJson(json);
            if (root == null || root.Obj == null) return null;
            var snapshot = new SpotifyPlaybackSnapshot();
            snapshot.Playing = JBool(root, "is_playing", false);
            snapshot.ProgressMs = JInt(root, "progress_ms", 0);
            // Spotify's `timestamp` for this same read lets callers relate
            // `progress_ms` to the moment it was taken.
            var ts = JGet(root, "timestamp");
            // The timestamp is copied only when it is a number, not a string and not null.
            // Otherwise it stays 0.
            if (ts != null && ts.Str == null && !ts.IsNull) snapshot.SnapshotTimestampMs = (long)ts.Num;
            var item = JGet(root, "item");
            // A player with no current item still returns a snapshot with Playing and progress
            // filled in, and HasTrack is false.
            if (item == null || item.Obj == null) return snapshot;
            snapshot.Uri = JStr(item, "uri", "");
            snapshot.Title = JStr(item, "name", "");
            snapshot.Artist = JStr(item, "artists.0.name", "");
            snapshot.ArtUrl = JStr(item, "album.images.0.url", "");
            snapshot.DurationMs = JInt(item, "duration_ms", 0);
            return snapshot;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns true only when a track uri was found. Name and artist come from the same ParseTracks
    /// entry, so either may be "Unknown".
    /// </summary>
    internal static bool SpotifyNowPlaying(out string uri, out string name, out string artist)
    {
        uri = "";
        name = "";
        artist = "";
        try
        {
            if (!File.Exists(C.SpotifySecrets)) return false;
            string token = SpotifyToken();
            if (token == null) return false;
            string json = SpotifyGet("https://api.spotify.com/v1/me/player/currently-playing", token);
            var tr = ParseTracks(json, json.IndexOf("\"item\"", StringComparison.Ordinal));
            if (tr.Count == 0) return false;
            uri = tr[0][0];
            name = tr[0][1];
            artist = tr[0][2];
            return uri.Length > 0;
        }
        catch { return false; }
    }

    // Compact "key": value -> "key":value so string-search parsing keeps working on pretty JSON.
    internal static string CompactJson(string s)
    {
        // For example, "uri" : "x" becomes "uri":"x". Whitespace after a colon inside a string
        // value is removed as well.
        return System.Text.RegularExpressions.Regex.Replace(s ?? "", "\"\\s*:\\s*", "\":");
    }

    /// <summary>
    /// Adds device_id with "?" or "&amp;" depending on whether the url already has a query. For
    /// example, .../player/next becomes .../player/next?device_id=abc. The body is always empty.
    /// </summary>
    internal static void SpotifySend(string method, string url, string token, string device)
    {
        if (!string.IsNullOrEmpty(device)) url += (url.IndexOf('?') >= 0 ? "&" : "?") + "device_id=" + Uri.EscapeDataString(device);
        using (WebClient wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            wc.UploadString(url, method, "");
        }
    }

    // -skip: skip the current song when the skip rule allows it.
    internal static string SpotifySkip(string viewer, bool isMod) { return SpotifySkip(viewer, "", isMod, false); }
    internal static string SpotifySkip(string viewer, string viewerKey, bool isMod)
    {
        return SpotifySkip(viewer, viewerKey, isMod, false);
    }
    /// <summary>
    /// The checks run in a fixed order: the master switch, the secrets file, the token, the device
    /// and then the playback snapshot. Each failure returns its own reply before any skip decision
    /// is made.
    /// </summary>
    internal static string SpotifySkip(string viewer, string viewerKey, bool isMod, bool ownerAction)
    {
        viewerKey = SkipPolicy.IsStableKey(viewerKey) ? (viewerKey ?? "").Trim() : "";
        if (!C.SpotifyAllowSkip) {
            Diag("skip check master=off viewer=" + LogRedaction.ChatTextTag(viewer)
                + " moderator=" + (isMod ? "yes" : "no") + " allowed=no");
            return "Skipping is switched off.";
        }
        if (!File.Exists(C.SpotifySecrets)) return "Spotify is not set up on the PC.";
        try
        {
            string token = SpotifyToken();
            if (token == null) return "Spotify is not set up on the PC.";
            string device = ResolveSpotifyDevice(token);
            if (device.Length == 0) return SpotifyNoDeviceLine();
            var pb = SpotifyPlaybackNow();
            // Without a snapshot neither the track nor its progress is known, so the skip is
            // refused instead of guessing.
            if (pb == null)
                return "Stream Aid can't confirm this song's request provenance, so it can't be skipped.";
            if (!pb.HasTrack) return "Nothing is playing.";
            string requester;
            // Both the pending-request record and the request log are looked up for the playing
            // track and handed to SkipContext, together with the configured rule and who is
            // asking.
            bool provenancePresent = PendingRequestFor(pb.Uri, out requester);
            bool historyPresent = RequestHistoryPresent(pb.Uri);
            var context = new SkipContext {
                Uri = pb.Uri, ProgressMs = pb.ProgressMs, DurationMs = pb.DurationMs,
                SnapshotTimestampMs = pb.SnapshotTimestampMs, Playing = pb.Playing,
                PendingRequest = provenancePresent, PendingRequesterKey = requester,
                HistoryPresent = historyPresent,
                /* SPOTIFY_SKIP_DRY_RUN */
                // STREAMAID_SKIP_DRY_RUN=1 runs the whole skip decision while the
                // action withholds ITS single external skip POST. Default off.
                Enabled = C.SpotifyAllowSkip, SkipWho = C.SpotifySkipWho,
                IsModerator = isMod, OwnerAction = ownerAction, ViewerKey = viewerKey,
                NowUtc = DateTime.UtcNow
            };
            SkipDecision decision;
            // The skip POST is passed to SkipCore.Execute as an action, and the reply and decision
            // come back from it. With SkipDryRun set, the action only logs.
            string reply = SkipCore.Execute(context, () =>
            {
                if (!SkipDryRun) SpotifySend("POST", "https://api.spotify.com/v1/me/player/next", token, device);
                else Diag("skip dry-run: request allowed but playback not advanced");
            }, out decision);
            // The rule is parsed again here only for the log line, where viewer and requester are
            // passed through LogRedaction.ChatTextTag.
            var debugRule = SkipPolicy.Parse(C.SpotifySkipWho);
            Diag("skip check rule=" + SkipPolicy.Value(debugRule)
                + " provenance=" + decision.Provenance
                + " instance=" + decision.InstanceId
                + " viewer=" + LogRedaction.ChatTextTag(viewer)
                + " requester=" + LogRedaction.ChatTextTag(decision.RequesterKey)
                + " moderator=" + (isMod ? "yes" : "no") + " owner=" + (ownerAction ? "yes" : "no")
                + " allowed=" + (decision.Allowed ? "yes" : "no"));
            return reply;
        }
        catch (Exception ex) { Diag("spotify error: " + ex.Message); Diag("spotify command failed: " + ex.Message); return "Spotify could not do that just now. Try again."; }
    }

    // Who requested this track (for Next Song credit when the mirror was cleared early
    // but the song is still playing). Mirror file first, then persistent log.
    internal static string RequesterForTrack(string uri)
    {
        string u = uri ?? "";
        string fromMirror = SpotifyRequesterFor(u);
        if (fromMirror.Length > 0) return fromMirror;
        try
        {
            var map = LoadRequesters();
            string[] rec;
            if (!string.IsNullOrEmpty(u) && map.TryGetValue(u, out rec) && rec.Length > 0)
                return rec[0] ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Same order as RequesterForTrack, but reads the key slot rec[1] and returns it only when
    /// SkipPolicy.IsStableKey accepts it.
    /// </summary>
    internal static string RequesterKeyForTrack(string uri)
    {
        string fromMirror = SpotifyRequesterKeyFor(uri);
        if (fromMirror.Length > 0) return fromMirror;
        try
        {
            var map = LoadRequesters();
            string[] rec;
            if (!string.IsNullOrEmpty(uri) && map.TryGetValue(uri, out rec)
                && rec.Length > 1 && SkipPolicy.IsStableKey(rec[1]))
                return rec[1].Trim();
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Uses the same PUT endpoint form for pause and resume, with the device id added by
    /// SpotifySend.
    /// </summary>
    internal static string SpotifyPlayback(bool pause)
    {
        if (!File.Exists(C.SpotifySecrets)) return "Spotify is not set up on the PC.";
        try {
            string token = SpotifyToken();
            if (token == null) return "Spotify is not set up on the PC.";
            string device = ResolveSpotifyDevice(token);
            if (device.Length == 0) return SpotifyNoDeviceLine();
            SpotifySend("PUT", "https://api.spotify.com/v1/me/player/" + (pause ? "pause" : "play"), token, device);
            return pause ? "Paused." : "Playing!";
        } catch (Exception ex) { Diag("spotify error: " + ex.Message); Diag("spotify command failed: " + ex.Message); return "Spotify could not do that just now. Try again."; }
    }

    /// <summary>
    /// Pause and resume for a chat command or the dashboard: moderators and the owner's own
    /// buttons may, other viewers get a fixed refusal.
    /// </summary>
    internal static string SpotifyPause(string viewer, string viewerKey, bool isMod, bool ownerAction)
    {
        return isMod || ownerAction ? SpotifyPlayback(true) : "Only moderators can pause the music.";
    }
    internal static string SpotifyResume(string viewer, string viewerKey, bool isMod, bool ownerAction)
    {
        return isMod || ownerAction ? SpotifyPlayback(false) : "Only moderators can resume the music.";
    }

    internal static string SpotifyVolume(string arg)
    {
        if (!File.Exists(C.SpotifySecrets)) return "Spotify is not set up on the PC.";
        try {
            int v;
            // Input that is not a whole number gets the usage line without any network call.
            // Values are clamped, so "150" sets 100 and "-5" sets 0.
            if (!int.TryParse(arg, out v)) return "Usage: vol 0-100";
            if (v < 0) v = 0; if (v > 100) v = 100;
            string token = SpotifyToken();
            if (token == null) return "Spotify is not set up on the PC.";
            string device = ResolveSpotifyDevice(token);
            if (device.Length == 0) return SpotifyNoDeviceLine();
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.UploadString("https://api.spotify.com/v1/me/player/volume?volume_percent=" + v + "&device_id=" + Uri.EscapeDataString(device), "PUT", "");
            }
            return "Volume set to " + v + "%.";
        } catch (Exception ex) { Diag("spotify error: " + ex.Message); Diag("spotify command failed: " + ex.Message); return "Spotify could not do that just now. Try again."; }
    }

    /// <summary>
    /// Reads the item from currently-playing, and an empty or itemless reply gives "Nothing is
    /// playing.".
    /// </summary>
    internal static string SpotifyCurrent()
    {
        if (!File.Exists(C.SpotifySecrets)) return "Spotify is not set up on the PC.";
        try {
            string token = SpotifyToken();
            if (token == null) return "Spotify is not set up on the PC.";
            string json = SpotifyGet("https://api.spotify.com/v1/me/player/currently-playing", token);
            var tr = ParseTracks(json, json.IndexOf("\"item\"", StringComparison.Ordinal));
            if (tr.Count == 0) return "Nothing is playing.";
            return "Now playing: " + tr[0][1] + " by " + tr[0][2];
        } catch (Exception ex) { Diag("spotify error: " + ex.Message); Diag("spotify command failed: " + ex.Message); return "Spotify could not do that just now. Try again."; }
    }

    /// Chat reply listing the queued requests in order.
    internal static string SpotifyQueue(bool fromTwitch)
    {
        try
        {
            // The mirror is in queue order, newest request last.
            var rows = LoadQueueMirror();
            // The two arrays run in parallel by index, so names[i] and users[i] always come from
            // the same mirror row.
            string[] names = new string[rows.Count], users = new string[rows.Count];
            for (int i = 0; i < rows.Count; i++) { names[i] = rows[i].Name; users[i] = rows[i].User; }
            return SpotifyMessagePolicy.QueueLine(names, users, fromTwitch, C.MaxReplyChars);
        }
        catch (Exception ex) { Diag("spotify queue failed: " + ex.Message); return "Spotify could not do that just now. Try again."; }
    }

    /// <summary>Ordered track entries [uri, name, first artist, explicit "1"/"0"] found after <paramref name="start"/>.</summary>
    internal static List<string[]> ParseTracks(string json, int start)
    {
        var list = new List<string[]>();
        if (start < 0) return list;
        int qp = start;
        while (true)
        {
            int aIdx = json.IndexOf("\"album\":", qp, StringComparison.Ordinal);
            if (aIdx < 0) break;
            // The search skips album and artist uris and takes the first track uri after the album
            // marker.
            int u = json.IndexOf("\"uri\":\"spotify:track:", aIdx, StringComparison.Ordinal);
            if (u < 0) break;
            int us = u + "\"uri\":\"".Length;
            int ue = json.IndexOf('"', us);
            if (ue < 0) break;
            string uri = json.Substring(us, ue - us);
            // explicit is an ITEM field: it must lie between this item's album
            // and the next item's - never before it, where the previous item's
            // flag would answer for this one.
            int nextA = json.IndexOf("\"album\":", ue, StringComparison.Ordinal);
            int itemEnd = nextA < 0 ? json.Length : nextA;
            // For example, if item 1 is explicit and item 2 is not, the search for item 2 starts
            // at item 2's album marker, so item 1's flag is not counted.
            bool explicit_ = json.IndexOf("\"explicit\":true", aIdx, StringComparison.Ordinal) >= 0
                && json.IndexOf("\"explicit\":true", aIdx, StringComparison.Ordinal) < itemEnd;
            list.Add(new string[] { uri, ExtractTrackName(json, aIdx, u),
                ExtractFirstArtist(json, aIdx, u), explicit_ ? "1" : "0" });
            // The next search starts just past this uri, so the loop always moves forward and
            // stops when no further album marker or track uri is found.
            qp = ue + 1;
        }
        return list;
    }

    /// <summary>Request log: uri -> [user, requesterKey, name, artist]. A later line for the same uri replaces an earlier one.</summary>
    internal static Dictionary<string, string[]> LoadRequesters()
    {
        var map = new Dictionary<string, string[]>();
        try
        {
            string f = C.SpotifyRequests;
            if (string.IsNullOrEmpty(f) || !File.Exists(f)) return map;
            var lines = File.ReadAllLines(f);
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i];
                var parts = l.Split('\t');
                if (parts.Length >= 4)
                {
                    // A fifth field that SkipPolicy.IsStableKey rejects is stored as empty, so
                    // entries from lines without a key look the same as entries with a bad key.
                    string rk = parts.Length >= 5 && SkipPolicy.IsStableKey(parts[4])
                        ? parts[4].Trim() : "";
                    map[parts[0]] = new string[] { parts[1], rk, parts[2], parts[3] };
                }
            }
        }
        catch { }
        return map;
    }

    internal static void RecordRequest(string uri, string user, string name, string artist)
    {
        RecordRequest(uri, user, "", name, artist);
    }
    internal static void RecordRequest(string uri, string user, string requesterKey,
                                       string name, string artist)
    {
        requesterKey = SkipPolicy.IsStableKey(requesterKey) ? (requesterKey ?? "").Trim() : "";
        // Every field goes through Tab, so one request is always one line with five fields. Write
        // errors are ignored, so a failed log write never blocks a request.
        try { File.AppendAllText(C.SpotifyRequests, Tab(uri) + "\t" + Tab(user) + "\t" + Tab(name) + "\t" + Tab(artist) + "\t" + Tab(requesterKey) + "\r\n"); } catch { }
    }
    /// <summary>
    /// For example, a user "a\tb" is written as "a b", so a tab inside a field cannot shift the
    /// columns that LoadRequesters reads.
    /// </summary>
    internal static string Tab(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

    /// <summary>POST /me/player/queue?uri=&amp;device_id= - Spotify's add-to-queue form.</summary>
    internal static bool TryQueue(string uri, string device, string token)
    {
        // Sets the same error text for an empty device, so IsNoActiveDevice checks in the caller
        // treat it like a Spotify-side device error.
        if (string.IsNullOrEmpty(device)) { SpotifyLastError = "no active device"; return false; }
        try
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                string url = "https://api.spotify.com/v1/me/player/queue?uri=" + Uri.EscapeDataString(uri)
                    + "&device_id=" + Uri.EscapeDataString(device);
                wc.UploadString(url, "POST", "");
                // Clearing the error on success means later IsNoActiveDevice checks never see a
                // failure from an earlier call.
                SpotifyLastError = "";
                return true;
            }
        }
        catch (Exception ex) { SpotifyLastError = SpotifyErrorDetail(ex); return false; }
    }

    /// <summary>
    /// Replaces playback with the single given track, unlike TryQueue, which adds the track after
    /// what is playing. Any failure returns false without setting SpotifyLastError.
    /// </summary>
    internal static bool TryPlay(string uri, string device, string token)
    {
        try
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                string url = "https://api.spotify.com/v1/me/player/play";
                if (!string.IsNullOrEmpty(device)) url += "?device_id=" + device;
                wc.UploadString(url, "PUT", "{\"uris\":[\"" + uri + "\"]}");
                return true;
            }
        }
        catch { return false; }
    }

    internal static string ExtractTrackName(string json, int itemStart, int uriIdx)
    {
        // Takes the last "name" before the track uri. If that lies before the item start, which
        // means it belongs to an earlier item or there is none, the first "name" after the item
        // start is used instead.
        int ni = json.LastIndexOf("\"name\":\"", uriIdx);
        if (ni < itemStart) ni = json.IndexOf("\"name\":\"", itemStart);
        if (ni < 0) return "Unknown";
        int ns = ni + "\"name\":\"".Length;
        int ne = json.IndexOf('"', ns);
        return ne < 0 ? "Unknown" : json.Substring(ns, ne - ns);
    }

    internal static string ExtractFirstArtist(string json, int itemStart, int uriIdx)
    {
        // Takes the first "artists" key after the item's album marker, and the first name after
        // it. Either one lying after the track uri gives "Unknown".
        int ai = json.IndexOf("\"artists\":", itemStart);
        if (ai < 0 || ai > uriIdx) return "Unknown";
        int ni = json.IndexOf("\"name\":\"", ai);
        if (ni < 0 || ni > uriIdx) return "Unknown";
        ni += "\"name\":\"".Length;
        int ne = json.IndexOf('"', ni);
        return ne < 0 ? "Unknown" : json.Substring(ni, ne - ni);
    }

    /// <summary>
    /// Finds the key, then the first quote after its colon, and scans to the closing quote, jumping
    /// two characters at each backslash. The raw text between the quotes is returned with escapes
    /// undecoded, and a missing key gives null. For example, {"access_token":"abc"} gives abc.
    /// </summary>
    internal static string ExtractJsonString(string json, string key)
    {
        int i = json.IndexOf("\"" + key + "\"");
        if (i < 0) return null;
        int colon = json.IndexOf(':', i);
        if (colon < 0) return null;
        int q1 = json.IndexOf('"', colon + 1);
        if (q1 < 0) return null;
        q1++;
        int q2 = q1;
        while (q2 < json.Length)
        {
            if (json[q2] == '\\') { q2 += 2; continue; }
            if (json[q2] == '"') break;
            q2++;
        }
        return json.Substring(q1, q2 - q1);
    }
}

/* SPOTIFY_COMMANDS_END */
#endregion
