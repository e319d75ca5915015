/*
 * Stands in for the product's licence server (https://api.streamaid.example, Product.DefaultApiBase:
 * the app's default licence address, and setup's) and its checkout site (https://streamaid.example, the
 * same address without "api.", where SubscriptionClient prepares and polls a checkout). Licences
 * and billing are not rebuilt here: the licence server always refuses and checkout never takes a
 * payment, and nothing (setting, control port, body) changes that.
 *   licence server, JSON POSTs: /v1/licence/activate, /status, /deactivate, /move, /v1/trial,
 *     /v1/widget/register, /v1/widget/state, /v1/ai/answer (the licence's cloud AI) -> 403 {"ok":false,"error":"licence_refused",...}
 *     (a body that is not a JSON object -> 400 bad_request); PUT /state/licence.error on the
 *     control port names another refusal code (for example device_limit), still a 403 refusal
 *   checkout site: POST /v1/checkout/join -> a checkout session (joinUrl on this site, session and
 *     polling tokens, 30 minutes); POST /v1/checkout/poll -> "unpaid" for a session it issued and
 *     the matching polling token, 404 not_found otherwise; GET /checkout/{id} -> a plain page
 *     saying payment is not available here.
 * Every call's body is recorded on the control port: GET /sent/licence.<call>, for example
 * licence.activate, licence.widget.register, licence.ai.answer, licence.checkout.poll.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Stubs.Routes;

public static class Licence
{
    const string Backend = "api.streamaid.example", Site = "streamaid.example";
    sealed class Checkout { public string PollingToken, Plan; public DateTimeOffset ExpiresAt; }
    static readonly ConcurrentDictionary<string, Checkout> Checkouts = new ConcurrentDictionary<string, Checkout>();

    public static void Map(WebApplication app)
    {
        Store.Resetting += () => Checkouts.Clear();
        var api = Stub.OnHost(app, Backend);
        foreach (var (path, call, what) in new[]
        {
            ("/v1/licence/activate", "activate", "activate this licence"), ("/v1/licence/status", "status", "confirm this licence"),
            ("/v1/licence/deactivate", "deactivate", "release this licence"), ("/v1/licence/move", "move", "move this licence"),
            ("/v1/trial", "trial", "start a trial"), ("/v1/widget/register", "widget.register", "register a public song link"),
            ("/v1/widget/state", "widget.state", "publish the song link"), ("/v1/ai/answer", "ai.answer", "answer with the licence's cloud AI"),
        })
            api.MapPost(path, async (HttpRequest req) =>
            {
                var body = await Read(req, call);
                if (body == null) return Stub.Json(new { ok = false, error = "bad_request", message = "The request body must be a JSON object." }, 400);
                return Stub.Json(new { ok = false, error = Store.Get("licence.error") ?? "licence_refused", message = "The licence server refused to " + what + ": it grants no licence, trial, widget or cloud answer." }, 403);
            });

        var site = Stub.OnHost(app, Site);
        site.MapPost("/v1/checkout/join", async (HttpRequest req) =>
        {
            var body = await Read(req, "checkout.join");
            if (body == null) return Stub.Json(new { ok = false, error = "bad_request", message = "The request body must be a JSON object." }, 400);
            string plan = Stub.Str(body, "plan");
            if (plan.Length == 0) return Stub.Json(new { ok = false, error = "bad_request", message = "No plan was chosen." }, 400);
            string session = Token(), polling = Token();
            var checkout = new Checkout { PollingToken = polling, Plan = plan, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30) };
            Checkouts[session] = checkout;
            return Stub.Json(new
            {
                ok = true, joinUrl = "https://" + req.Host + "/checkout/" + session, sessionToken = session, pollingToken = polling,
                expiresAt = checkout.ExpiresAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), pollIntervalSeconds = 2
            });
        });
        site.MapPost("/v1/checkout/poll", async (HttpRequest req) =>
        {
            var body = await Read(req, "checkout.poll");
            if (body == null) return Stub.Json(new { ok = false, error = "bad_request", message = "The request body must be a JSON object." }, 400);
            Checkout c;
            if (!Checkouts.TryGetValue(Stub.Str(body, "sessionToken"), out c) || c.PollingToken != Stub.Str(body, "pollingToken"))
                return Stub.Json(new { ok = false, error = "not_found", message = "No checkout with that session." }, 404);
            return Stub.Json(new { ok = true, result = "unpaid", message = "Payment was not completed." });
        });
        site.MapGet("/checkout/{id}", (string id) =>
        {
            Checkout c;
            string about = Checkouts.TryGetValue(id, out c) ? "Checkout for the " + WebUtility.HtmlEncode(c.Plan) + " plan." : "This checkout is unknown or has expired.";
            return Results.Content("<!doctype html><title>Checkout</title><h1>Payment is not available here</h1><p>" + about
                + " This is a local stand-in: no payment can be made, and the app will be told the payment was not completed.</p>", "text/html; charset=utf-8");
        });
    }

    /// <summary>Records the body on licence.&lt;call&gt; and returns it as a JSON object, or null.</summary>
    static async Task<JsonObject> Read(HttpRequest req, string call)
    {
        string text = await Stub.Body(req);
        Store.Record("licence." + call, text);
        return Stub.Parse(text) as JsonObject;
    }

    static string Token() { return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); }
}
