/*
 * Stands in for TikTok's live page, GET https://www.tiktok.com/@{handle}/live, which the app's
 * live check (TikTokBuiltIn.CheckLive: Check now, the Platforms card's poll, the start-up
 * auto-connect) reads for the room id and the room's status (2 = on air). A handle is live while
 * PUT /state/tiktok.live.{handle} on the control port holds "true" (any case of the handle);
 * otherwise its page shows no room. PUT /state/tiktok.status makes the page fail with that status.
 * Only the live check is stood in: the built-in browser that signs in and reads chat needs the
 * WebView2 runtime, which does not exist here.
 */
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Routes;

public static class TikTok
{
    public static void Map(WebApplication app)
    {
        var g = Stub.OnHost(app, "www.tiktok.com");
        g.MapGet("/@{handle}/live", (string handle) => LivePage(handle));
    }

    static IResult LivePage(string handle)
    {
        int forced = Stub.ForcedStatus("tiktok");
        if (forced != 0) return Results.Text("stand-in set to fail with " + forced, "text/plain", null, forced);
        string h = (handle ?? "").Trim().ToLowerInvariant();
        bool live = string.Equals(Store.Get("tiktok.live." + h), "true", StringComparison.OrdinalIgnoreCase);
        // A live room gets an id made from the handle, so the same handle keeps the same room.
        string roomId = live ? (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(h)), 0) % 9000000000000000000UL + 1000000000000000000UL).ToString() : "";
        var state = new { LiveRoom = new { liveRoomUserInfo = new { user = new { uniqueId = h, roomId, status = live ? 2 : 4 } } } };
        string html = "<!DOCTYPE html><html><head><title>@" + h + (live ? " is LIVE" : "") + " | TikTok</title></head><body>"
            + "<script id=\"SIGI_STATE\" type=\"application/json\">" + Stub.ToJson(state) + "</script></body></html>";
        return Results.Text(html, "text/html; charset=utf-8");
    }
}
