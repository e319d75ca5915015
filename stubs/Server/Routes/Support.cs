/*
 * Stands in for the product's support host (https://api.assistant.example): the anonymous
 * diagnostic of ConfigEditor.DashboardPage.cs (POST /v1/diagnostic) and the problem report of the Report a
 * problem window (POST /v1/report, JSON with the report text in "report"). It accepts a JSON body
 * (a report needs non-empty text) and answers with a reference code made from the body and its
 * sequence number. Bodies are recorded on channels support.diagnostic and support.report; PUT
 * /state/support.status on the control port makes the upload fail with that status.
 */
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Routes;

public static class Support
{
    static int count;

    public static void Map(WebApplication app)
    {
        var g = Stub.OnHost(app, "api.assistant.example");
        g.MapPost("/v1/diagnostic", ctx => Accept(ctx, "support.diagnostic", "D", null));
        g.MapPost("/v1/report", ctx => Accept(ctx, "support.report", "R", "report"));
    }

    static async Task Accept(HttpContext ctx, string channel, string prefix, string textField)
    {
        string body = await Stub.Body(ctx.Request);
        int forced = Stub.ForcedStatus("support");
        if (forced != 0) { await Stub.Json(new { ok = false, error = "stand-in set to fail with " + forced }, forced).ExecuteAsync(ctx); return; }
        var json = Stub.Parse(body);
        if (json == null) { await Stub.Json(new { ok = false, error = "the body is not JSON" }, 400).ExecuteAsync(ctx); return; }
        if (textField != null && Stub.Str(json, textField).Trim().Length == 0) { await Stub.Json(new { ok = false, error = "empty report" }, 400).ExecuteAsync(ctx); return; }
        Store.Record(channel, body);
        int n = Interlocked.Increment(ref count);
        string code = prefix + "-" + n.ToString("D4") + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).Substring(0, 6);
        await Stub.Json(new { ok = true, code }).ExecuteAsync(ctx);
    }
}
