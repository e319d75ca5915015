/*
 * Control port of the stand-in server (no outside service; STUB_CONTROL_PORT, default
 * 127.0.0.1:18080). Tests and people hand input to the stand-ins here and read back what the app
 * sent them:
 *   GET    /health             "ok" once the server runs (start.sh waits for it)
 *   POST   /inject/{channel}   queue the body as one input, e.g. a chat line on twitch.chat
 *   GET    /sent/{channel}     JSON array of what the app sent on that channel, oldest first
 *   PUT    /state/{key}        set a named value from the body, e.g. groq.status = 429
 *   GET    /state/{key}        read it (404 when unset); DELETE /state/{key} clears it
 *   POST   /reset              clear every input, recording and value
 */
namespace Stubs.Routes;

public static class Control
{
    public static readonly int Port = Stub.Env("STUB_CONTROL_PORT", 18080);

    public static void Map(WebApplication app)
    {
        var g = Stub.OnPort(app, Port);
        g.MapGet("/health", () => "ok");
        g.MapPost("/inject/{channel}", async (string channel, HttpRequest req) =>
        {
            Store.Inject(channel, await Stub.Body(req));
            return Results.NoContent();
        });
        g.MapGet("/sent/{channel}", (string channel) => Stub.Json(Store.Sent(channel)));
        g.MapPut("/state/{key}", async (string key, HttpRequest req) =>
        {
            Store.Set(key, (await Stub.Body(req)).Trim());
            return Results.NoContent();
        });
        g.MapGet("/state/{key}", (string key) => Store.Get(key) is string v ? Results.Text(v) : Results.NotFound());
        g.MapDelete("/state/{key}", (string key) => { Store.Set(key, null); return Results.NoContent(); });
        g.MapPost("/reset", () => { Store.Reset(); return Results.NoContent(); });
    }
}
