/*
 * Shared parts of the stand-in server: settings from the environment, the route helpers every
 * route file uses, and Store, the in-memory place where the control port's injections, the
 * recordings of what the app sent, and named state live.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Stubs;

public static class Stub
{
    public static readonly int HttpsPort = Env("STUB_HTTPS_PORT", 443);
    /// <summary>The stubs/ folder (STUB_DIR; start.sh sets it).</summary>
    public static readonly string Dir = Environment.GetEnvironmentVariable("STUB_DIR")
        ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
    /// <summary>Generated files: certificate, PID, log (STUB_RUN_DIR, default stubs/run).</summary>
    public static readonly string RunDir = Environment.GetEnvironmentVariable("STUB_RUN_DIR") ?? Path.Combine(Dir, "run");

    public static int Env(string name, int fallback)
    {
        int v;
        return int.TryParse(Environment.GetEnvironmentVariable(name), out v) ? v : fallback;
    }

    /// <summary>A file under stubs/data/.</summary>
    public static string DataFile(string name) { return Path.Combine(Dir, "data", name); }

    /// <summary>Routes that answer only for these host names (on the HTTPS port).</summary>
    public static RouteGroupBuilder OnHost(WebApplication app, params string[] hosts)
    {
        return app.MapGroup("").RequireHost(hosts.Select(h => h + ":" + HttpsPort).ToArray());
    }

    /// <summary>Routes that answer only on this plain-HTTP loopback port (declare it as the route
    /// class's static Port so the server listens there).</summary>
    public static RouteGroupBuilder OnPort(WebApplication app, int port)
    {
        return app.MapGroup("").RequireHost("*:" + port);
    }

    static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Compact JSON ("name":"x", no spaces), as the real services send it.</summary>
    public static string ToJson(object value) { return JsonSerializer.Serialize(value, JsonOptions); }

    public static IResult Json(object value, int status = 200)
    {
        return Results.Text(ToJson(value), "application/json; charset=utf-8", null, status);
    }

    public static async Task<string> Body(HttpRequest req)
    {
        using (var r = new StreamReader(req.Body)) return await r.ReadToEndAsync();
    }

    /// <summary>The body as JSON, or null when it is not JSON.</summary>
    public static JsonNode Parse(string body)
    {
        try { return JsonNode.Parse(body); } catch (JsonException) { return null; }
    }

    /// <summary>A string or number at node[key], "" when absent.</summary>
    public static string Str(JsonNode node, string key)
    {
        var v = node?[key] as JsonValue;
        if (v == null) return "";
        return v.TryGetValue(out string s) ? s : v.ToJsonString();
    }

    public static int Int(JsonNode node, string key, int fallback)
    {
        int v;
        return int.TryParse(Str(node, key), out v) ? v : fallback;
    }

    /// <summary>The status a test set for a service with PUT /state/{name}.status on the control
    /// port (for example groq.status = 429), or 0 when none is set.</summary>
    public static int ForcedStatus(string service)
    {
        int v;
        return int.TryParse(Store.Get(service + ".status"), out v) && v != 200 ? v : 0;
    }
}

/// <summary>
/// In-memory store shared by the route files. Inject/Take: input a test or a person hands in on
/// the control port (a chat line, a track), taken by the route that serves it. Record/Sent: what
/// the app sent, kept for reading back. Get/Set: named state (live or not, a forced status).
/// Channel and key names are "area.what", e.g. twitch.chat, ollama.generate.
/// </summary>
public static class Store
{
    static readonly ConcurrentDictionary<string, Channel<string>> Inputs = new ConcurrentDictionary<string, Channel<string>>();
    static readonly ConcurrentDictionary<string, ConcurrentQueue<string>> Records = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
    static readonly ConcurrentDictionary<string, string> State = new ConcurrentDictionary<string, string>();

    /// <summary>Raised by Reset so a route file can clear what it keeps itself.</summary>
    public static event Action Resetting;

    static Channel<string> Input(string channel) { return Inputs.GetOrAdd(channel, _ => Channel.CreateUnbounded<string>()); }

    public static void Inject(string channel, string item) { Input(channel).Writer.TryWrite(item); }
    public static bool TryTake(string channel, out string item) { return Input(channel).Reader.TryRead(out item); }
    /// <summary>Waits for the next injected item (for a WebSocket that pushes it).</summary>
    public static ValueTask<string> TakeAsync(string channel, CancellationToken ct) { return Input(channel).Reader.ReadAsync(ct); }

    public static void Record(string channel, string item) { Records.GetOrAdd(channel, _ => new ConcurrentQueue<string>()).Enqueue(item); }
    public static string[] Sent(string channel)
    {
        ConcurrentQueue<string> q;
        return Records.TryGetValue(channel, out q) ? q.ToArray() : new string[0];
    }

    public static string Get(string key)
    {
        string v;
        return State.TryGetValue(key, out v) ? v : null;
    }
    public static void Set(string key, string value)
    {
        string old;
        if (value == null) State.TryRemove(key, out old); else State[key] = value;
    }

    public static void Reset()
    {
        Inputs.Clear();
        Records.Clear();
        State.Clear();
        Resetting?.Invoke();
    }
}
