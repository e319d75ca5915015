/*
 * Stands in for Twitch (id.twitch.tv, api.twitch.tv, eventsub.wss.twitch.tv, www.twitch.tv) for the
 * calls TwitchChat.cs makes: the device-code sign-in and token refresh (/oauth2/device, /oauth2/token),
 * the activation page its sign-in window opens (www.twitch.tv/activate?device-code=...: shows the
 * code and whether it waits for approval; the approval itself is decided as below),
 * /oauth2/validate, Helix users, streams, channels/followers, chat/messages and
 * eventsub/subscriptions, and the EventSub WebSocket (/ws). One channel and its owner, whose
 * login is twitch.login on the control port (default "streamer"). Control port:
 *   PUT  /state/twitch.approval  "control": a device code waits for POST /inject/twitch.approve
 *                                 with its user code (or "deny:<code>"); unset approves at once
 *   POST /inject/twitch.chat     one chat line, plain text (from viewer "viewer1") or JSON
 *                                 {"user":"name","id":"42","text":"...","badges":["moderator"]}
 *   GET  /sent/twitch.chat       what the app posted to chat; the line is also echoed to the socket
 *   PUT  /state/twitch.live      "true" while the channel is live
 *   PUT  /state/twitch.followers comma-separated viewer ids that follow the channel
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace Stubs.Routes;

/// <summary>
/// Serves the Twitch endpoints from in-memory dictionaries. A device code, once approved, turns
/// into a grant that is stored under both its access and its refresh token, and the validate and
/// Helix calls look the grant up by access token. A background pump takes injected chat lines from
/// the control store and hands them, as chat notifications, to the queue of each WebSocket session
/// that has subscribed. Each socket loop then sends its queued frames and sends keepalives in the
/// gaps between them. A store reset clears devices and grants and restarts the pump, but open
/// sockets and their sessions stay.
/// </summary>
public static class Twitch
{
    sealed class Grant
    {
        public string ClientId, Scopes, Access, Refresh;
        public DateTime Expires;
    }

    sealed class Device
    {
        public string ClientId, Scopes, UserCode;
        public DateTime Expires;
        public bool Approved, Denied;
    }

    sealed class Session
    {
        public string Id;
        public volatile bool Subscribed;
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
    }

    const int TokenSeconds = 14400, KeepaliveSeconds = 10;
    static readonly ConcurrentDictionary<string, Device> Devices = new ConcurrentDictionary<string, Device>();
    static readonly ConcurrentDictionary<string, Grant> ByAccess = new ConcurrentDictionary<string, Grant>();
    static readonly ConcurrentDictionary<string, Grant> ByRefresh = new ConcurrentDictionary<string, Grant>();
    static readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();
    static CancellationTokenSource pump = new CancellationTokenSource();

    static string Login() { return (Store.Get("twitch.login") ?? "streamer").ToLowerInvariant(); }
    /// <summary>A numeric id that stays the same for a name across runs: "1..." the owner, "2..." viewers.</summary>
    static string IdFor(string prefix, string name) { return prefix + (name.ToLowerInvariant().Aggregate(7, (h, c) => (h * 31 + c) % 100000)).ToString("00000"); }
    static string UserId() { return IdFor("1", Login()); }
    static string DisplayName() { string l = Login(); return char.ToUpperInvariant(l[0]) + l.Substring(1); }
    static string Random(int bytes) { return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant(); }
    static IResult Fail(int status, string message) { return Stub.Json(new { status, message }, status); }

    static async Task<Dictionary<string, string>> Form(HttpRequest req)
    {
        var form = await req.ReadFormAsync();
        return form.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
    }

    static string Get(Dictionary<string, string> form, string key) { string v; return form.TryGetValue(key, out v) ? v : ""; }

    static Grant Issue(string clientId, string scopes)
    {
        var g = new Grant { ClientId = clientId, Scopes = scopes, Access = Random(15), Refresh = Random(25), Expires = DateTime.UtcNow.AddSeconds(TokenSeconds) };
        ByAccess[g.Access] = g;
        ByRefresh[g.Refresh] = g;
        return g;
    }

    static IResult TokenReply(Grant g)
    {
        return Stub.Json(new { access_token = g.Access, refresh_token = g.Refresh, expires_in = TokenSeconds,
            scope = g.Scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries), token_type = "bearer" });
    }

    /// <summary>The live grant behind "prefix token" in the Authorization header, or null.</summary>
    static Grant Authorized(HttpRequest req, string prefix)
    {
        string auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase)) return null;
        Grant g;
        return ByAccess.TryGetValue(auth.Substring(prefix.Length + 1).Trim(), out g) && g.Expires > DateTime.UtcNow ? g : null;
    }

    /// <summary>Helix needs a live bearer token and the Client-Id it was issued to.</summary>
    static Grant Helix(HttpRequest req)
    {
        Grant g = Authorized(req, "Bearer");
        return g != null && req.Headers["Client-Id"].ToString() == g.ClientId ? g : null;
    }

    static bool Has(Grant g, string scope) { return (" " + g.Scopes + " ").Contains(" " + scope + " "); }

    static object Frame(string type, object payload, string subscriptionType = null)
    {
        return new
        {
            metadata = new { message_id = Guid.NewGuid().ToString(), message_type = type, message_timestamp = DateTime.UtcNow.ToString("o"),
                             subscription_type = subscriptionType, subscription_version = subscriptionType == null ? null : "1" },
            payload
        };
    }

    /// <summary>A channel.chat.message notification for one line in the owner's channel.</summary>
    static string ChatFrame(string chatterId, string chatter, string text, IEnumerable<string> badges)
    {
        return Stub.ToJson(Frame("notification", new
        {
            subscription = new { type = "channel.chat.message", version = "1", status = "enabled" },
            @event = new
            {
                broadcaster_user_id = UserId(), broadcaster_user_login = Login(), broadcaster_user_name = DisplayName(),
                chatter_user_id = chatterId, chatter_user_login = chatter.ToLowerInvariant(), chatter_user_name = chatter,
                message_id = Guid.NewGuid().ToString(), message_type = "text",
                message = new { text, fragments = new[] { new { type = "text", text } } },
                badges = badges.Select(b => new { set_id = b, id = "1", info = "" }).ToArray()
            }
        }, "channel.chat.message"));
    }

    /// <summary>Hands each injected chat line to the subscribed sockets, holding it until one exists.</summary>
    static async Task Pump(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string line = await Store.TakeAsync("twitch.chat", ct);
            var json = Stub.Parse(line);
            bool structured = json is System.Text.Json.Nodes.JsonObject && Stub.Str(json, "text").Length > 0;
            string user = structured && Stub.Str(json, "user").Length > 0 ? Stub.Str(json, "user") : "viewer1";
            string id = structured && Stub.Str(json, "id").Length > 0 ? Stub.Str(json, "id") : IdFor("2", user);
            var badges = structured && json["badges"] is System.Text.Json.Nodes.JsonArray a ? a.Select(b => b?.ToString() ?? "").ToList() : new List<string>();
            string frame = ChatFrame(id, user, structured ? Stub.Str(json, "text") : line.Trim(), badges);
            while (!Deliver(frame)) await Task.Delay(200, ct);
        }
    }

    static bool Deliver(string frame)
    {
        bool any = false;
        foreach (var s in Sessions.Values.Where(s => s.Subscribed)) { s.Out.Writer.TryWrite(frame); any = true; }
        return any;
    }

    static async Task Socket(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using (WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync())
        {
            var s = new Session { Id = Random(16) };
            Sessions[s.Id] = s;
            try
            {
                await Send(ws, Stub.ToJson(Frame("session_welcome", new { session = new { id = s.Id, status = "connected",
                    connected_at = DateTime.UtcNow.ToString("o"), keepalive_timeout_seconds = KeepaliveSeconds, reconnect_url = (string)null } })));
                // Reads only to notice the close; the app never sends on this socket.
                var closed = ws.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), ctx.RequestAborted);
                var next = s.Out.Reader.ReadAsync(ctx.RequestAborted).AsTask();
                while (ws.State == WebSocketState.Open)
                {
                    // A keepalive goes out when nothing else did within the announced window.
                    var done = await Task.WhenAny(next, closed, Task.Delay(KeepaliveSeconds * 1000 - 1000));
                    if (done == closed) break;
                    if (done != next) { await Send(ws, Stub.ToJson(Frame("session_keepalive", new { }))); continue; }
                    await Send(ws, next.Result);
                    next = s.Out.Reader.ReadAsync(ctx.RequestAborted).AsTask();
                }
            }
            catch (Exception) { /* the app went away */ }
            finally { Sessions.TryRemove(s.Id, out _); }
        }
    }

    static Task Send(WebSocket ws, string text)
    {
        return ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    static IResult ActivatePage(string userCode)
    {
        Device d = Devices.Values.FirstOrDefault(x => x.UserCode.Equals(userCode, StringComparison.OrdinalIgnoreCase) && x.Expires > DateTime.UtcNow);
        string state = d == null ? "This code is not valid or has expired."
            : d.Denied ? "This device was refused."
            : d.Approved ? "This device is connected to " + DisplayName() + ". You can close this window."
            : Store.Get("twitch.approval") == "control" ? "Waiting for approval: POST /inject/twitch.approve with this code on the control port."
            : "Approved for " + DisplayName() + " on the app's next check.";
        string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Activate Your Device | Twitch</title></head><body>"
            + "<h1>Activate your device</h1><p>Enter the code shown on your device.</p>"
            + "<input id=\"code\" value=\"" + System.Net.WebUtility.HtmlEncode(userCode) + "\" readonly><p id=\"state\">"
            + System.Net.WebUtility.HtmlEncode(state) + "</p></body></html>";
        return Results.Content(html, "text/html; charset=utf-8");
    }

    public static void Map(WebApplication app)
    {
        Store.Resetting += () =>
        {
            Devices.Clear(); ByAccess.Clear(); ByRefresh.Clear();
            pump.Cancel();
            pump = new CancellationTokenSource();
            _ = Pump(pump.Token);
        };
        _ = Pump(pump.Token);

        var id = Stub.OnHost(app, "id.twitch.tv");
        id.MapPost("/oauth2/device", async (HttpRequest req) =>
        {
            var form = await Form(req);
            if (Get(form, "client_id").Length == 0) return Fail(400, "missing client_id");
            var d = new Device { ClientId = Get(form, "client_id"), Scopes = Get(form, "scopes"), Expires = DateTime.UtcNow.AddMinutes(30),
                UserCode = Random(4).ToUpperInvariant() };
            string code = Random(20);
            Devices[code] = d;
            return Stub.Json(new { device_code = code, expires_in = 1800, interval = 1, user_code = d.UserCode,
                verification_uri = "https://www.twitch.tv/activate" });
        });
        id.MapPost("/oauth2/token", async (HttpRequest req) =>
        {
            var form = await Form(req);
            string grant = Get(form, "grant_type");
            if (grant == "refresh_token")
            {
                Grant old;
                if (!ByRefresh.TryRemove(Get(form, "refresh_token"), out old) || old.ClientId != Get(form, "client_id"))
                    return Fail(400, "Invalid refresh token");
                ByAccess.TryRemove(old.Access, out _);
                return TokenReply(Issue(old.ClientId, old.Scopes));
            }
            if (grant != "urn:ietf:params:oauth:grant-type:device_code") return Fail(400, "unsupported grant type");
            Device d;
            if (!Devices.TryGetValue(Get(form, "device_code"), out d) || d.ClientId != Get(form, "client_id")) return Fail(400, "invalid device code");
            if (d.Expires < DateTime.UtcNow) { Devices.TryRemove(Get(form, "device_code"), out _); return Fail(400, "expired_token"); }
            if (Store.Get("twitch.approval") != "control") d.Approved = true;
            string approval;
            while (Store.TryTake("twitch.approve", out approval))
                foreach (var other in Devices.Values)
                {
                    if (approval.Trim().Equals(other.UserCode, StringComparison.OrdinalIgnoreCase)) other.Approved = true;
                    if (approval.Trim().Equals("deny:" + other.UserCode, StringComparison.OrdinalIgnoreCase)) other.Denied = true;
                }
            if (d.Denied) { Devices.TryRemove(Get(form, "device_code"), out _); return Fail(400, "authorization_denied"); }
            if (!d.Approved) return Fail(400, "authorization_pending");
            Devices.TryRemove(Get(form, "device_code"), out _);
            return TokenReply(Issue(d.ClientId, d.Scopes));
        });
        id.MapGet("/oauth2/validate", (HttpRequest req) =>
        {
            Grant g = Authorized(req, "OAuth");
            if (g == null) return Fail(401, "invalid access token");
            return Stub.Json(new { client_id = g.ClientId, login = Login(), scopes = g.Scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                user_id = UserId(), expires_in = (int)(g.Expires - DateTime.UtcNow).TotalSeconds });
        });

        var api = Stub.OnHost(app, "api.twitch.tv");
        // Query parameters such as id or login are not read, so every call returns the owner,
        // unlike Twitch, which returns the users asked for.
        api.MapGet("/helix/users", (HttpRequest req) =>
        {
            if (Helix(req) == null) return Fail(401, "Invalid OAuth token");
            return Stub.Json(new { data = new[] { new { id = UserId(), login = Login(), display_name = DisplayName(), type = "",
                broadcaster_type = "", description = "", profile_image_url = "", created_at = "2020-01-01T00:00:00Z" } } });
        });
        api.MapGet("/helix/streams", (HttpRequest req) =>
        {
            if (Helix(req) == null) return Fail(401, "Invalid OAuth token");
            // Only user_login is read, and it must name the owner. A user_id query or no filter
            // gives an empty list, where Twitch would list the matching or top live streams.
            bool live = Store.Get("twitch.live") == "true" && req.Query["user_login"].ToString().ToLowerInvariant() == Login();
            return Stub.Json(new { data = live ? new object[] { new { user_id = UserId(), user_login = Login(), user_name = DisplayName(),
                type = "live", title = "", viewer_count = 1, started_at = DateTime.UtcNow.ToString("o") } } : new object[0] });
        });
        api.MapGet("/helix/channels/followers", (HttpRequest req) =>
        {
            Grant g = Helix(req);
            if (g == null || !Has(g, "moderator:read:followers")) return Fail(401, "Missing scope: moderator:read:followers");
            if (req.Query["broadcaster_id"] != UserId()) return Fail(403, "The user is not a moderator of this channel");
            string viewer = req.Query["user_id"];
            // Without a user_id query no viewer matches, so total is 0 and data is empty, whereas
            // Twitch then lists the channel's followers and gives their full count.
            bool follows = (Store.Get("twitch.followers") ?? "").Split(',').Select(v => v.Trim()).Contains(viewer);
            return Stub.Json(new { total = follows ? 1 : 0, data = follows ? new object[] { new { user_id = viewer, user_login = "", user_name = "",
                followed_at = "2024-01-01T00:00:00Z" } } : new object[0], pagination = new { } });
        });
        api.MapPost("/helix/chat/messages", async (HttpRequest req) =>
        {
            Grant g = Helix(req);
            if (g == null) return Fail(401, "Invalid OAuth token");
            if (!Has(g, "user:write:chat")) return Fail(401, "Missing scope: user:write:chat");
            var body = Stub.Parse(await Stub.Body(req));
            string text = Stub.Str(body, "message");
            if (Stub.Str(body, "sender_id") != UserId() || Stub.Str(body, "broadcaster_id") != UserId()) return Fail(403, "The sender may not post in this channel");
            if (text.Length == 0 || text.Length > 500) return Fail(400, "The message must be 1 to 500 characters");
            Store.Record("twitch.chat", text);
            // Twitch delivers the account's own line to its chat subscription like any other.
            Deliver(ChatFrame(UserId(), DisplayName(), text, new[] { "broadcaster" }));
            return Stub.Json(new { data = new[] { new { message_id = Guid.NewGuid().ToString(), is_sent = true } } });
        });
        api.MapPost("/helix/eventsub/subscriptions", async (HttpRequest req) =>
        {
            Grant g = Helix(req);
            if (g == null) return Fail(401, "Invalid OAuth token");
            var body = Stub.Parse(await Stub.Body(req));
            string type = Stub.Str(body, "type"), sessionId = Stub.Str(body?["transport"], "session_id");
            if (type != "channel.chat.message") return Fail(400, "unsupported subscription type");
            if (!Has(g, "user:read:chat")) return Fail(403, "Missing scope: user:read:chat");
            // Only user_id in the condition is checked. broadcaster_user_id is not read, and
            // notifications always come from the owner's channel, whereas Twitch subscribes to the
            // channel that field names.
            if (Stub.Str(body?["condition"], "user_id") != UserId()) return Fail(403, "user_id must be the token's user");
            Session s;
            if (Stub.Str(body?["transport"], "method") != "websocket" || !Sessions.TryGetValue(sessionId, out s)) return Fail(400, "session does not exist or has disconnected");
            if (s.Subscribed) return Fail(409, "subscription already exists");
            s.Subscribed = true;
            return Stub.Json(new { data = new[] { new { id = Guid.NewGuid().ToString(), status = "enabled", type, version = "1",
                condition = body["condition"], created_at = DateTime.UtcNow.ToString("o"), transport = body["transport"], cost = 0 } },
                total = 1, max_total_cost = 10, total_cost = 0 }, 202);
        });

        Stub.OnHost(app, "eventsub.wss.twitch.tv").Map("/ws", Socket);
        Stub.OnHost(app, "www.twitch.tv").MapGet("/activate", (HttpRequest req) => ActivatePage(req.Query["device-code"].ToString().Trim()));
    }
}
