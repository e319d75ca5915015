/*
 * Stands in for Spotify: the accounts service (accounts.spotify.com: the sign-in page /authorize
 * and /api/token, authorization code with PKCE and refresh token) and the Web API calls that
 * SpotifyAuth.cs and SpotifyCommands.cs make (api.spotify.com: /v1/me, search, the player, its
 * queue and devices, play/pause/next/volume). One in-memory player on one device ("Stream PC")
 * plays the tracks of stubs/data/spotify-tracks.txt in order, from the first, as if the streamer
 * had pressed play on a playlist; progress runs with the clock, and a finished or skipped track
 * gives way to the first queued one, else to the next in the list.
 * The sign-in's browser step (no browser runs here): POST /spotify/agree on the control port is a
 * person opening the sign-in address (the body; the app shows it when no browser opens; without
 * one, the page a browser last opened at /authorize) and pressing Agree, or refusing when the body
 * starts with "deny". The stand-in then follows the app's redirect (redirect_uri?code=..&state=..)
 * as the browser would, and answers with what the app said.
 * Album covers (i.scdn.co/image/<album id>) are small images drawn from the id.
 * Also on the control port: POST /spotify/next (the streamer presses next in Spotify) and
 * GET /spotify/player (the player as JSON). The app's player commands are recorded on channel
 * spotify.player. Refresh tokens are kept in stubs/run/spotify-refresh.txt across restarts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Routes;

public static class Spotify
{
    sealed class Track
    {
        public string Id, Title, Artist, Album;
        public int Ms;
        public bool Explicit;
        public string Uri { get { return "spotify:track:" + Id; } }
    }

    sealed class Pending { public string ClientId, RedirectUri, State, Challenge, Scope; }

    const string DeviceId = "0d1e2v3i4c5e6s7t8a9n0d1i2n3p4c5";
    static readonly object Gate = new object();
    static List<Track> tracks;
    static readonly List<Track> Queue = new List<Track>();
    static int listIndex;
    static Track current;
    static bool playing;
    static DateTime startedUtc;     // while playing: when progress was 0
    static int pausedMs;            // while paused: the progress
    static int volume = 60;
    static readonly List<Pending> Pages = new List<Pending>();
    static readonly Dictionary<string, Pending> Codes = new Dictionary<string, Pending>();
    static readonly Dictionary<string, DateTime> AccessTokens = new Dictionary<string, DateTime>();
    static readonly Dictionary<string, string> RefreshTokens = new Dictionary<string, string>();
    static readonly HttpClient Browser = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    static string RefreshFile { get { return Path.Combine(Stub.RunDir, "spotify-refresh.txt"); } }

    public static void Map(WebApplication app)
    {
        int n = 0;
        // Track ids are the 1-based position in the list padded to 22 digits (the third track is
        // 0000000000000000000003), not real Spotify's base-62 ids.
        tracks = File.ReadAllLines(Stub.DataFile("spotify-tracks.txt")).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split('\t')).Select(f => new Track { Id = (++n).ToString("D22"), Title = f[0], Artist = f[1], Album = f[2],
                Ms = int.Parse(f[3]) * 1000, Explicit = f[4].Trim() == "1" }).ToList();
        if (File.Exists(RefreshFile))
            foreach (var f in File.ReadAllLines(RefreshFile).Select(l => l.Split('\t')).Where(f => f.Length == 2)) RefreshTokens[f[0]] = f[1];
        StartOver();
        Store.Resetting += StartOver;

        var accounts = Stub.OnHost(app, "accounts.spotify.com");
        accounts.MapGet("/authorize", (HttpRequest req) => Authorize(req.Query));
        accounts.MapPost("/api/token", async (HttpRequest req) => TokenFor(await req.ReadFormAsync()));

        var api = Stub.OnHost(app, "api.spotify.com");
        api.MapGet("/v1/me", (HttpRequest req) => Authed(req, () =>
            Stub.Json(new { display_name = "Stand-in Listener", id = "standinlistener", product = "premium", type = "user", uri = "spotify:user:standinlistener" })));
        api.MapGet("/v1/search", (HttpRequest req) => Authed(req, () => Search(req.Query["q"], req.Query["type"], req.Query["limit"])));
        api.MapGet("/v1/me/player", (HttpRequest req) => Authed(req, () => PlayerJson(true)));
        api.MapGet("/v1/me/player/currently-playing", (HttpRequest req) => Authed(req, () => PlayerJson(false)));
        api.MapGet("/v1/me/player/devices", (HttpRequest req) => Authed(req, () => Stub.Json(new { devices = new[] { Device() } })));
        api.MapGet("/v1/me/player/queue", (HttpRequest req) => Authed(req, () =>
        {
            lock (Gate) { Advance(); return Stub.Json(new { currently_playing = current == null ? null : TrackJson(current), queue = Queue.Select(TrackJson).ToArray() }); }
        }));
        api.MapPut("/v1/me/player", async (HttpRequest req) => { string body = await Stub.Body(req); return Authed(req, () => Transfer(body)); });
        api.MapPost("/v1/me/player/queue", (HttpRequest req) => Authed(req, () => Enqueue(req.Query["uri"], req.Query["device_id"])));
        api.MapPut("/v1/me/player/play", async (HttpRequest req) => { string body = await Stub.Body(req); return Authed(req, () => Play(body, req.Query["device_id"])); });
        api.MapPut("/v1/me/player/pause", (HttpRequest req) => Authed(req, () => Pause(req.Query["device_id"])));
        api.MapPost("/v1/me/player/next", (HttpRequest req) => Authed(req, () => Command(req.Query["device_id"], "next", () => Next())));
        api.MapPut("/v1/me/player/volume", (HttpRequest req) => Authed(req, () =>
        {
            int v;
            if (!int.TryParse(req.Query["volume_percent"], out v) || v < 0 || v > 100) return Error(400, "Invalid volume_percent");
            return Command(req.Query["device_id"], "volume " + v, () => volume = v);
        }));

        // Album covers, as the Web API names them (album.images[].url).
        Stub.OnHost(app, "i.scdn.co").MapGet("/image/{id}", (string id) => Cover(id));

        var control = Stub.OnPort(app, Control.Port);
        control.MapPost("/spotify/agree", async (HttpRequest req) =>
        {
            string body = (await Stub.Body(req)).Trim();
            bool deny = body.StartsWith("deny");
            if (deny) body = body.Substring(4).Trim();
            if (body.Length > 0)
            {
                Uri page;
                if (!Uri.TryCreate(body, UriKind.Absolute, out page) || page.Host != "accounts.spotify.com" || page.AbsolutePath != "/authorize")
                    return Results.Text("Not a Spotify sign-in address: " + body, "text/plain", null, 400);
                var opened = Authorize(Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(page.Query));
                if (opened is IStatusCodeHttpResult r && r.StatusCode >= 400) return opened;
            }
            return await Agree(deny);
        });
        control.MapPost("/spotify/next", () => { lock (Gate) Next(); return PlayerJson(true); });
        control.MapGet("/spotify/player", () => PlayerJson(true));
    }

    static void StartOver()
    {
        lock (Gate)
        {
            Queue.Clear();
            listIndex = 0;
            current = tracks[0];
            playing = true;
            startedUtc = DateTime.UtcNow;
            pausedMs = 0;
            volume = 60;
            Pages.Clear();
            Codes.Clear();
            // Access tokens die with a reset, so the app's next Web API call gets 401 while its
            // refresh token, kept on file, still works; nothing like this happens to real Spotify
            // tokens.
            AccessTokens.Clear();
        }
    }

    // ---------- accounts ----------

    static IResult Authorize(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> query)
    {
        var q = query.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
        Func<string, string> get = k => q.TryGetValue(k, out var v) ? v : null;
        var p = new Pending { ClientId = get("client_id"), RedirectUri = get("redirect_uri"), State = get("state"),
            Challenge = get("code_challenge"), Scope = get("scope") };
        string problem = string.IsNullOrEmpty(p.ClientId) ? "client_id is missing"
            : get("response_type") != "code" ? "response_type must be code"
            : !Uri.IsWellFormedUriString(p.RedirectUri ?? "", UriKind.Absolute) ? "redirect_uri is missing or invalid"
            : !string.IsNullOrEmpty(p.Challenge) && get("code_challenge_method") != "S256" ? "code_challenge_method must be S256" : "";
        if (problem.Length > 0) return Results.Text("<!doctype html><p>INVALID_CLIENT: " + problem + "</p>", "text/html", null, 400);
        lock (Gate) Pages.Add(p);
        return Results.Text("<!doctype html><title>Spotify stand-in</title><p>An app (client id " + System.Net.WebUtility.HtmlEncode(p.ClientId)
            + ") asks to use your Spotify account: " + System.Net.WebUtility.HtmlEncode(p.Scope ?? "") + ".</p>"
            + "<p>Agree or refuse on the stand-in's control port: POST /spotify/agree (body \"deny\" refuses).</p>", "text/html");
    }

    static async Task<IResult> Agree(bool deny)
    {
        Pending p;
        string code = Token();
        lock (Gate)
        {
            if (Pages.Count == 0) return Results.Text("No Spotify sign-in page is open.", "text/plain", null, 404);
            p = Pages[Pages.Count - 1];
            Pages.Clear();
            if (!deny) Codes[code] = p;
        }
        string url = p.RedirectUri + (p.RedirectUri.Contains('?') ? "&" : "?") + (deny ? "error=access_denied" : "code=" + code)
            + (p.State == null ? "" : "&state=" + Uri.EscapeDataString(p.State));
        try
        {
            using (var r = await Browser.GetAsync(url))
                return Results.Text("The app's redirect answered " + (int)r.StatusCode + ": " + await r.Content.ReadAsStringAsync(), "text/plain");
        }
        catch (Exception e) { return Results.Text("The app's redirect " + p.RedirectUri + " did not answer: " + e.Message, "text/plain", null, 502); }
    }

    static IResult TokenFor(IFormCollection f)
    {
        string grant = f["grant_type"], clientId = f["client_id"];
        if (grant == "authorization_code")
        {
            Pending p;
            lock (Gate) { if (Codes.TryGetValue(f["code"].ToString(), out p)) Codes.Remove(f["code"].ToString()); }
            if (p == null) return TokenError("invalid_grant", "Invalid authorization code");
            if (p.RedirectUri != f["redirect_uri"]) return TokenError("invalid_grant", "Invalid redirect URI");
            if (p.ClientId != clientId) return TokenError("invalid_client", "Invalid client");
            if (!string.IsNullOrEmpty(p.Challenge) && Challenge(f["code_verifier"]) != p.Challenge)
                return TokenError("invalid_grant", "code_verifier was incorrect");
            string refresh = Token();
            lock (Gate)
            {
                RefreshTokens[refresh] = clientId;
                File.AppendAllText(RefreshFile, refresh + "\t" + clientId + "\n");
            }
            return Stub.Json(new { access_token = NewAccess(), token_type = "Bearer", expires_in = 3600, refresh_token = refresh, scope = p.Scope ?? "" });
        }
        if (grant == "refresh_token")
        {
            string owner;
            lock (Gate) RefreshTokens.TryGetValue(f["refresh_token"].ToString(), out owner);
            if (owner == null) return TokenError("invalid_grant", "Invalid refresh token");
            if (owner != clientId) return TokenError("invalid_client", "Invalid client");
            return Stub.Json(new { access_token = NewAccess(), token_type = "Bearer", expires_in = 3600, scope = "" });
        }
        return TokenError("unsupported_grant_type", "grant_type parameter is missing or not supported");
    }

    static string Challenge(string verifier)
    {
        return Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static string Token() { return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(); }

    static string NewAccess()
    {
        string t = Token();
        lock (Gate) AccessTokens[t] = DateTime.UtcNow.AddHours(1);
        return t;
    }

    static IResult TokenError(string error, string description) { return Stub.Json(new { error, error_description = description }, 400); }

    // ---------- Web API ----------

    static IResult Error(int status, string message, string reason = null)
    {
        return reason == null ? Stub.Json(new { error = new { status, message } }, status) : Stub.Json(new { error = new { status, message, reason } }, status);
    }

    static IResult Authed(HttpRequest req, Func<IResult> answer)
    {
        string auth = req.Headers.Authorization.ToString();
        DateTime until;
        bool ok;
        lock (Gate) ok = auth.StartsWith("Bearer ") && AccessTokens.TryGetValue(auth.Substring(7), out until) && until > DateTime.UtcNow;
        if (!ok) return Error(401, auth.Length == 0 ? "No token provided" : "Invalid access token");
        lock (Gate) { Advance(); return answer(); }
    }

    static IResult Search(string q, string type, string limitText)
    {
        if (string.IsNullOrWhiteSpace(q)) return Error(400, "No search query");
        // Only type=track is served; real Spotify also searches albums, artists, playlists and
        // more, several types at once.
        if (type != "track") return Error(400, "Unsupported type");
        int limit;
        // Any parsed limit is used as given, 20 only when absent or unparseable, though the real
        // API allows at most 50; offset is ignored and always answered as 0.
        if (!int.TryParse(limitText, out limit)) limit = 20;
        // Plain substring matching: every query word except "by" must occur in title, artist and
        // album joined, so a field filter such as artist: is read as the ordinary word "artist".
        var words = Regex.Matches(q.ToLowerInvariant(), @"[\p{L}\p{N}']+").Select(m => m.Value).Where(w => w != "by").ToList();
        var found = tracks.Where(t => words.Count > 0 && words.All(w => (t.Title + " " + t.Artist + " " + t.Album).ToLowerInvariant().Contains(w))).ToList();
        return Stub.Json(new { tracks = new { items = found.Take(limit).Select(TrackJson).ToArray(), limit, offset = 0, total = found.Count } });
    }

    static object TrackJson(Track t)
    {
        // Key order as Spotify sends it: album, artists, ..., name, uri (the app's text search
        // relies on the album coming first and the track's own name just before its uri).
        return new
        {
            album = new { album_type = "album", images = new[] { new { height = 64, url = "https://i.scdn.co/image/" + AlbumId(t.Album), width = 64 } },
                name = t.Album, uri = "spotify:album:" + AlbumId(t.Album) },
            artists = new[] { new { name = t.Artist, type = "artist", uri = "spotify:artist:" + AlbumId(t.Artist) } },
            duration_ms = t.Ms,
            @explicit = t.Explicit,
            id = t.Id,
            name = t.Title,
            type = "track",
            uri = t.Uri
        };
    }

    /// <summary>
    /// A 64x64 cover for an album id of this list (404 for any other): a 24-bit BMP whose two
    /// colours come from the id, a diagonal split between them.
    /// </summary>
    static IResult Cover(string id)
    {
        if (!tracks.Any(t => AlbumId(t.Album) == id)) return Results.NotFound();
        // The two colours are the id's first six bytes, each pixel stored blue, green, red as BMP
        // does; one triangle takes the first, the rest the second. Real covers are JPEG.
        byte[] c = Convert.FromHexString(id.Substring(0, 12));
        const int side = 64, size = 54 + side * side * 3;
        var bmp = new byte[size];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BitConverter.GetBytes(size).CopyTo(bmp, 2);
        BitConverter.GetBytes(54).CopyTo(bmp, 10);
        BitConverter.GetBytes(40).CopyTo(bmp, 14);
        BitConverter.GetBytes(side).CopyTo(bmp, 18);
        BitConverter.GetBytes(side).CopyTo(bmp, 22);
        BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
        BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
                Array.Copy(c, x + y < side ? 0 : 3, bmp, 54 + (y * side + x) * 3, 3);
        return Results.Bytes(bmp, "image/bmp");
    }

    static string AlbumId(string name) { return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).Substring(0, 22).ToLowerInvariant(); }

    static object Device()
    {
        // The one device is always active, so the player never answers 404 for lack of an active
        // device as real Spotify can.
        return new { id = DeviceId, is_active = true, is_private_session = false, is_restricted = false, name = "Stream PC", type = "Computer", volume_percent = volume };
    }

    static int Progress() { return playing ? (int)(DateTime.UtcNow - startedUtc).TotalMilliseconds : pausedMs; }

    /// <summary>Moves on past every track whose time ran out while it played.</summary>
    static void Advance()
    {
        while (playing && current != null && Progress() >= current.Ms)
        {
            DateTime end = startedUtc.AddMilliseconds(current.Ms);
            Next();
            startedUtc = end;
        }
    }

    static void Next()
    {
        // Queued tracks don't move listIndex, so the list resumes after its last track played;
        // past the end it wraps to the first although repeat_state reads off.
        if (Queue.Count > 0) { current = Queue[0]; Queue.RemoveAt(0); }
        else { listIndex = (listIndex + 1) % tracks.Count; current = tracks[listIndex]; }
        startedUtc = DateTime.UtcNow;
        pausedMs = 0;
    }

    static IResult PlayerJson(bool full)
    {
        lock (Gate)
        {
            Advance();
            if (current == null) return Results.NoContent();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!full) return Stub.Json(new { timestamp = now, progress_ms = Progress(), is_playing = playing, item = TrackJson(current), currently_playing_type = "track" });
            return Stub.Json(new { device = Device(), shuffle_state = false, repeat_state = "off", timestamp = now, progress_ms = Progress(),
                is_playing = playing, item = TrackJson(current), currently_playing_type = "track" });
        }
    }

    static IResult Command(string deviceId, string what, Action act)
    {
        if (!string.IsNullOrEmpty(deviceId) && deviceId != DeviceId) return Error(404, "Device not found");
        act();
        Store.Record("spotify.player", what);
        return Results.NoContent();
    }

    static IResult Enqueue(string uri, string deviceId)
    {
        // Only tracks of the list can be queued; any other track or an episode uri is a 400 here.
        var t = tracks.FirstOrDefault(x => x.Uri == uri);
        if (t == null) return Error(400, "Invalid track uri: " + uri);
        return Command(deviceId, "queue " + uri, () => Queue.Add(t));
    }

    static IResult Transfer(string body)
    {
        var ids = Stub.Parse(body)?["device_ids"]?.AsArray();
        if (ids == null || ids.Count != 1) return Error(400, "Exactly one device_id is required");
        // Transfer only checks the device id and records the command; the body's play flag is
        // ignored.
        return Command(ids[0]?.ToString(), "transfer", () => { });
    }

    static IResult Play(string body, string deviceId)
    {
        // Only the first of uris is read; context_uri, offset and position_ms are ignored.
        var uris = Stub.Parse(body)?["uris"]?.AsArray();
        Track t = null;
        if (uris != null && uris.Count > 0 && (t = tracks.FirstOrDefault(x => x.Uri == uris[0]?.ToString())) == null)
            return Error(400, "Invalid track uri");
        return Command(deviceId, t == null ? "play" : "play " + t.Uri, () =>
        {
            if (t != null) { current = t; pausedMs = 0; }
            if (!playing || t != null) startedUtc = DateTime.UtcNow.AddMilliseconds(-pausedMs);
            playing = true;
        });
    }

    static IResult Pause(string deviceId)
    {
        return Command(deviceId, "pause", () =>
        {
            if (playing) pausedMs = Progress();
            playing = false;
        });
    }
}
