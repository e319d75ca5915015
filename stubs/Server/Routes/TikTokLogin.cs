/*
 * Stands in for TikTok's sign-in page, https://www.tiktok.com/login, which the app's built-in
 * browser opens (TikTokBuiltIn.SignIn: "Log in to TikTok", --tiktok-login) and then watches for the
 * `sessionid` cookie (Network.getCookies). Signed out, the page has a form (POST /login with a
 * username) and waits for a sign-in handed in on the control port, as a phone approving TikTok's QR
 * login would: POST /inject/tiktok.login with the account name signs the waiting page in (the page
 * asks POST /login/check every second). Signing in sets the cookie; every TikTok page carries the
 * signed-in account in its app state (__UNIVERSAL_DATA_FOR_REHYDRATION__, read by the app's
 * AccountScript). Sessions live in memory: POST /reset signs every browser out, and a page that
 * gets a cookie it does not know deletes it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Stubs.Routes;

public static class TikTokLogin
{
    const string Cookie = "sessionid";
    static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();

    /// <summary>The signed-in account of this request's cookie, or null.</summary>
    public static string Account(HttpRequest req)
    {
        string id = req.Cookies[Cookie], name;
        return id != null && Sessions.TryGetValue(id, out name) ? name : null;
    }

    /// <summary>The app-state script every page carries; a cookie we do not know is deleted.</summary>
    public static string AppState(HttpContext ctx)
    {
        string name = Account(ctx.Request);
        if (name == null && ctx.Request.Cookies.ContainsKey(Cookie)) ctx.Response.Cookies.Delete(Cookie, Options(0));
        var state = new Dictionary<string, object> { ["__DEFAULT_SCOPE__"] = new Dictionary<string, object> {
            ["webapp.app-context"] = new { user = name == null ? null : new { uniqueId = name } } } };
        return "<script id=\"__UNIVERSAL_DATA_FOR_REHYDRATION__\" type=\"application/json\">" + Stub.ToJson(state) + "</script>"
            + "<p>" + (name == null ? "Not signed in. <a href=\"/login\">Log in</a>" : "Signed in as @" + name) + "</p>";
    }

    static CookieOptions Options(int days)
    {
        return new CookieOptions { Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Lax, MaxAge = TimeSpan.FromDays(days) };
    }

    static string SignIn(HttpContext ctx, string typed)
    {
        string name = (typed ?? "").Trim().TrimStart('@');
        if (!Regex.IsMatch(name, "^[A-Za-z0-9_.]{2,24}$")) return null;
        string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Sessions[id] = name;
        ctx.Response.Cookies.Append(Cookie, id, Options(365));
        return name;
    }

    static IResult Page(HttpContext ctx, string problem)
    {
        string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Log in | TikTok</title></head><body>"
            + AppState(ctx);
        if (Account(ctx.Request) == null)
            html += "<h1>Log in to TikTok</h1>" + (problem == null ? "" : "<p>" + WebUtility.HtmlEncode(problem) + "</p>")
                + "<form method=\"post\" action=\"/login\"><label>Username <input name=\"username\"></label> <button>Log in</button></form>"
                + "<p>Or from the control port: <code>curl --data &lt;account&gt; http://127.0.0.1:" + Control.Port + "/inject/tiktok.login</code></p>"
                + "<script>setInterval(function () { fetch('/login/check', { method: 'POST' }).then(function (r) { return r.json(); })"
                + ".then(function (j) { if (j.status === 'signed_in') location.reload(); }); }, 1000);</script>";
        return Results.Content(html + "</body></html>", "text/html; charset=utf-8", null, problem == null ? 200 : 400);
    }

    public static void Map(WebApplication app)
    {
        Store.Resetting += () => Sessions.Clear();
        var g = Stub.OnHost(app, "www.tiktok.com");
        g.MapGet("/login", (HttpContext ctx) => Page(ctx, null));
        g.MapPost("/login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (SignIn(ctx, form["username"]) == null) return Page(ctx, "A username is 2 to 24 letters, digits, _ or .");
            return Results.Redirect("/login");
        });
        g.MapPost("/login/check", (HttpContext ctx) =>
        {
            string name;
            if (Account(ctx.Request) != null || !Store.TryTake("tiktok.login", out name)) return Stub.Json(new { status = "waiting" });
            return SignIn(ctx, name) == null ? Stub.Json(new { status = "refused" }) : Stub.Json(new { status = "signed_in" });
        });
    }
}
