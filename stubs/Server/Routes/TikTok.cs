/*
 * Stands in for TikTok's live page, https://www.tiktok.com/@{handle}/live, for both of its readers:
 *  - the app's live check (TikTokBuiltIn.CheckLive: Check now, the Platforms card's poll, the
 *    start-up auto-connect) reads the room id and the room's status (2 = on air) in SIGI_STATE;
 *  - the built-in browser (TikTokBuiltIn's ReadScript, FocusBoxScript, TapScript) reads the live
 *    room: [data-e2e=chat-room] with [data-e2e=chat-message] items (owner name, moderator badge)
 *    and, when signed in (TikTokLogin.cs), the comment box. Chat comes over the room's WebSocket
 *    (wss://www.tiktok.com/webcast/im/push); Enter in the box posts the comment
 *    (POST /webcast/room/chat/), which answers {"status_code":0} and shows it in the room.
 * A handle is live while PUT /state/tiktok.live.{handle} on the control port holds "true" (any case
 * of the handle); otherwise its page shows no room, and an open room is told that the live ended.
 * PUT /state/tiktok.status makes the pages fail with that status. Control port:
 *   POST /inject/tiktok.chat  one line in every open live room (held until one is open): plain text
 *                             (from viewer "viewer1") or JSON {"user":"Mod","text":"!ai hi","mod":true}
 *   GET  /sent/tiktok.chat    the comments the app posted
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace Stubs.Routes;

public static class TikTok
{
    /// <summary>One open live-room page: its handle and the frames waiting to go out to it.</summary>
    sealed class Viewer
    {
        public string Handle;
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
    }

    static readonly ConcurrentDictionary<Viewer, bool> Viewers = new ConcurrentDictionary<Viewer, bool>();
    static CancellationTokenSource pump = new CancellationTokenSource();

    public static void Map(WebApplication app)
    {
        Store.Resetting += () =>
        {
            pump.Cancel();
            pump = new CancellationTokenSource();
            _ = Pump(pump.Token);
        };
        _ = Pump(pump.Token);
        var g = Stub.OnHost(app, "www.tiktok.com");
        g.MapGet("/@{handle}/live", (string handle, HttpContext ctx) => LivePage(handle, ctx));
        g.Map("/webcast/im/push", Push);
        g.MapPost("/webcast/room/chat/", Post);
    }

    static string Norm(string handle) { return (handle ?? "").Trim().TrimStart('@').ToLowerInvariant(); }
    static bool IsLive(string h) { return string.Equals(Store.Get("tiktok.live." + h), "true", StringComparison.OrdinalIgnoreCase); }
    // A live room gets an id made from the handle, so the same handle keeps the same room.
    static string RoomId(string h) { return (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(h)), 0) % 9000000000000000000UL + 1000000000000000000UL).ToString(); }

    static IResult LivePage(string handle, HttpContext ctx)
    {
        int forced = Stub.ForcedStatus("tiktok");
        if (forced != 0) return Results.Text("stand-in set to fail with " + forced, "text/plain", null, forced);
        string h = Norm(handle), shown = WebUtility.HtmlEncode(h);
        bool live = IsLive(h);
        string roomId = live ? RoomId(h) : "";
        var state = new { LiveRoom = new { liveRoomUserInfo = new { user = new { uniqueId = h, roomId, status = live ? 2 : 4 } } } };
        string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>@" + shown + (live ? " is LIVE" : "") + " | TikTok</title></head><body>"
            + "<script id=\"SIGI_STATE\" type=\"application/json\">" + Stub.ToJson(state).Replace("<", "\\u003c") + "</script>"
            + TikTokLogin.AppState(ctx);
        if (!live) return Results.Content(html + "<p>@" + shown + " is not LIVE right now.</p></body></html>", "text/html; charset=utf-8");
        html += "<div data-e2e=\"live-room\" id=\"room\"><h1>@" + shown + " LIVE</h1><div data-e2e=\"chat-room\" id=\"chat\"></div>"
            + (TikTokLogin.Account(ctx.Request) == null ? "<p>Log in to comment.</p>"
                : "<div data-e2e=\"comment-input\"><div contenteditable=\"true\" id=\"box\" style=\"border:1px solid #888\"></div></div>")
            + "</div><p id=\"ended\" hidden>This LIVE has ended.</p><script>\n"
            + "var query = '?room_id=" + roomId + "&unique_id=' + encodeURIComponent(" + Stub.ToJson(h).Replace("<", "\\u003c") + ");\n"
            + Script + "</script></body></html>";
        return Results.Content(html, "text/html; charset=utf-8");
    }

    // The live room's own script: chat lines from the room's socket become chat-message items;
    // Enter in the comment box posts the comment.
    const string Script = @"var chat = document.getElementById('chat'), box = document.getElementById('box');
var socket = new WebSocket('wss://' + location.host + '/webcast/im/push' + query);
socket.onmessage = function (e) {
  var m = JSON.parse(e.data);
  if (m.type === 'ended') { document.getElementById('room').remove(); document.getElementById('ended').hidden = false; return; }
  var item = document.createElement('div'), owner = document.createElement('span');
  item.setAttribute('data-e2e', 'chat-message');
  owner.setAttribute('data-e2e', 'message-owner-name');
  owner.title = m.user;
  owner.textContent = m.user;
  item.appendChild(owner);
  if (m.mod) { var badge = document.createElement('span'); badge.setAttribute('data-e2e', 'moderator-badge'); badge.title = 'Moderator'; item.appendChild(badge); }
  item.appendChild(document.createTextNode(': ' + m.text));
  chat.appendChild(item);
};
if (box) box.addEventListener('keydown', function (e) {
  if (e.key !== 'Enter') return;
  e.preventDefault();
  var text = box.textContent.trim();
  if (!text) return;
  fetch('/webcast/room/chat/' + query, { method: 'POST', body: new URLSearchParams({ content: text }) })
    .then(function (r) { return r.json(); }).then(function (j) { if (j.status_code === 0) box.textContent = ''; });
});
";

    static string Frame(string user, string text, bool mod) { return Stub.ToJson(new { type = "chat", user, text, mod }); }

    /// <summary>Queues a frame for the open rooms of one handle (all rooms when null); false when none is open.</summary>
    static bool Deliver(string frame, string handle)
    {
        bool any = false;
        foreach (var v in Viewers.Keys.Where(v => handle == null || v.Handle == handle)) { v.Out.Writer.TryWrite(frame); any = true; }
        return any;
    }

    /// <summary>Hands each injected chat line to the open rooms, holding it until one is open.</summary>
    static async Task Pump(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string line = await Store.TakeAsync("tiktok.chat", ct);
            var json = Stub.Parse(line);
            bool structured = json is System.Text.Json.Nodes.JsonObject && Stub.Str(json, "text").Length > 0;
            string user = structured && Stub.Str(json, "user").Length > 0 ? Stub.Str(json, "user") : "viewer1";
            string frame = Frame(user, structured ? Stub.Str(json, "text") : line.Trim(), structured && Stub.Str(json, "mod") == "true");
            while (!Deliver(frame, null)) await Task.Delay(200, ct);
        }
    }

    /// <summary>The room's socket: pushes chat frames, and "ended" once the handle is no longer live.</summary>
    static async Task Push(HttpContext ctx)
    {
        string h = Norm(ctx.Request.Query["unique_id"]);
        if (!ctx.WebSockets.IsWebSocketRequest || !IsLive(h) || ctx.Request.Query["room_id"] != RoomId(h)) { ctx.Response.StatusCode = 404; return; }
        using (WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync())
        {
            var v = new Viewer { Handle = h };
            Viewers[v] = true;
            try
            {
                // Reads only to notice the close; the page never sends on this socket.
                var closed = ws.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), ctx.RequestAborted);
                var next = v.Out.Reader.ReadAsync(ctx.RequestAborted).AsTask();
                while (ws.State == WebSocketState.Open)
                {
                    var done = await Task.WhenAny(next, closed, Task.Delay(1000));
                    if (done == closed) break;
                    if (!IsLive(h))
                    {
                        await Send(ws, Stub.ToJson(new { type = "ended" }));
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "the live ended", CancellationToken.None);
                        break;
                    }
                    if (done != next) continue;
                    await Send(ws, next.Result);
                    next = v.Out.Reader.ReadAsync(ctx.RequestAborted).AsTask();
                }
            }
            catch (Exception) { /* the page went away */ }
            finally { Viewers.TryRemove(v, out _); }
        }
    }

    static Task Send(WebSocket ws, string text)
    {
        return ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>A comment from the box: needs a sign-in and a live room; it is recorded and shown in the room.</summary>
    static async Task<IResult> Post(HttpRequest req)
    {
        int forced = Stub.ForcedStatus("tiktok");
        if (forced != 0) return Results.Text("stand-in set to fail with " + forced, "text/plain", null, forced);
        string h = Norm(req.Query["unique_id"]), account = TikTokLogin.Account(req);
        string text = req.HasFormContentType ? (await req.ReadFormAsync())["content"].ToString().Trim() : "";
        if (account == null) return Stub.Json(new { status_code = 20003, status_msg = "Please log in first" });
        if (!IsLive(h) || req.Query["room_id"] != RoomId(h)) return Stub.Json(new { status_code = 30003, status_msg = "This LIVE has ended" });
        if (text.Length == 0 || text.Length > 150) return Stub.Json(new { status_code = 4001, status_msg = "A comment is 1 to 150 characters" });
        Store.Record("tiktok.chat", text);
        Deliver(Frame(account, text, false), h);
        return Stub.Json(new { status_code = 0, data = new { content = text } });
    }
}
