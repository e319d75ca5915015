/*
 * Stands in for the local AI server, Ollama, on 127.0.0.1:11434 (STUB_OLLAMA_PORT), for the calls
 * OllamaService.cs, AiSetup.cs, ConfigEditor.Actions.cs and HealthService.cs make: /api/tags (installed
 * models), /api/ps (models loaded in memory), /api/pull (streams progress lines, then the model is
 * installed) and /api/generate (reply built from the prompt by Reply; no model runs here).
 * Nothing is installed at start: the list is what /api/pull pulled. Every generate body is
 * recorded on channel ollama.generate; PUT /state/ollama.status on the control port forces an
 * error status.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Routes;

public static class Ollama
{
    public static readonly int Port = Stub.Env("STUB_OLLAMA_PORT", 11434);

    sealed class Model
    {
        public string Name, Digest;
        public long Size;
        public DateTime Modified;
        public DateTime LoadedUntil;
        public bool OnGpu;
    }

    static readonly ConcurrentDictionary<string, Model> Installed = new ConcurrentDictionary<string, Model>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ollama's own naming: a name without a tag means name:latest.</summary>
    static string FullName(string name) { return name.Contains(':') ? name : name + ":latest"; }

    static bool ValidName(string name) { return Regex.IsMatch(name, @"^[A-Za-z0-9][A-Za-z0-9._\-/]*(:[A-Za-z0-9._\-]+)?$"); }

    /// <summary>
    /// The digest is the SHA-256 of the model's full name, so every pull of a name gives the same
    /// digest, where real Ollama's digest comes from the model's stored content.
    /// </summary>
    static string Digest(string name)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();
    }

    /// <summary>Size as a 4-bit quantised model of the tag's parameter count ("3b" is about 1.9 GB).</summary>
    static long SizeOf(string name)
    {
        var m = Regex.Match(name, @":(?:.*?)(\d+(?:\.\d+)?)b", RegexOptions.IgnoreCase);
        double billions = m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1.0;
        return (long)(billions * 0.62e9);
    }

    /// <summary>keep_alive as Ollama reads it: "30m", "10s", "1h", a number of seconds; negative
    /// keeps the model loaded, 0 unloads it; absent is five minutes.</summary>
    static DateTime Until(string keepAlive)
    {
        // Only one number with one unit is read here; a compound duration such as "1h30m", which
        // real Ollama accepts, fails the match and falls back to five minutes.
        var m = Regex.Match(keepAlive ?? "", @"^(-?\d+(?:\.\d+)?)(ms|s|m|h)?$");
        if (!m.Success) return DateTime.UtcNow.AddMinutes(5);
        double n = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (n < 0) return DateTime.MaxValue;
        switch (m.Groups[2].Value)
        {
            case "ms": return DateTime.UtcNow.AddMilliseconds(n);
            case "m": return DateTime.UtcNow.AddMinutes(n);
            case "h": return DateTime.UtcNow.AddHours(n);
            default: return DateTime.UtcNow.AddSeconds(n);
        }
    }

    static object Error(string message) { return new { error = message }; }

    public static void Map(WebApplication app)
    {
        Store.Resetting += () => Installed.Clear();
        var g = Stub.OnPort(app, Port);

        // A forced status stands for a stopped server: every call fails, the listings too.
        g.MapGet("/api/tags", () => Stub.ForcedStatus("ollama") != 0 ? Stub.Json(Error("stand-in set to fail"), Stub.ForcedStatus("ollama")) : Stub.Json(new
        {
            models = Installed.Values.OrderBy(m => m.Name).Select(m => new
            {
                name = m.Name, model = m.Name, modified_at = m.Modified.ToString("o"), size = m.Size, digest = m.Digest,
                details = new { format = "gguf", family = m.Name.Split(':')[0], quantization_level = "Q4_K_M" },
            }),
        }));

        g.MapGet("/api/ps", () => Stub.ForcedStatus("ollama") != 0 ? Stub.Json(Error("stand-in set to fail"), Stub.ForcedStatus("ollama")) : Stub.Json(new
        {
            models = Installed.Values.Where(m => m.LoadedUntil > DateTime.UtcNow).OrderBy(m => m.Name).Select(m => new
            {
                name = m.Name, model = m.Name, size = m.Size, digest = m.Digest,
                expires_at = (m.LoadedUntil == DateTime.MaxValue ? DateTime.UtcNow.AddYears(100) : m.LoadedUntil).ToString("o"),
                size_vram = m.OnGpu ? m.Size : 0,
            }),
        }));

        g.MapPost("/api/pull", async (HttpContext ctx) =>
        {
            var req = Stub.Parse(await Stub.Body(ctx.Request));
            string name = Stub.Str(req, "model");
            if (name.Length == 0) name = Stub.Str(req, "name");
            int forced = Stub.ForcedStatus("ollama");
            if (forced != 0) { await Stub.Json(Error("stand-in set to fail with " + forced), forced).ExecuteAsync(ctx); return; }
            if (req == null || !ValidName(name)) { await Stub.Json(Error("invalid model name"), 400).ExecuteAsync(ctx); return; }
            name = FullName(name);
            var model = new Model { Name = name, Digest = Digest(name), Size = SizeOf(name), Modified = DateTime.UtcNow };
            bool stream = Stub.Str(req, "stream") != "false";
            ctx.Response.ContentType = stream ? "application/x-ndjson" : "application/json";
            async Task Line(object o)
            {
                if (!stream) return;
                await ctx.Response.WriteAsync(Stub.ToJson(o) + "\n");
                await ctx.Response.Body.FlushAsync();
            }
            await Line(new { status = "pulling manifest" });
            string layer = "sha256:" + model.Digest;
            for (int step = 0; step <= 4; step++)
            {
                await Line(new { status = "pulling " + model.Digest.Substring(0, 12), digest = layer, total = model.Size, completed = model.Size * step / 4 });
                if (stream) await Task.Delay(20);
            }
            await Line(new { status = "verifying sha256 digest" });
            await Line(new { status = "writing manifest" });
            Installed[name] = model;
            if (stream) await Line(new { status = "success" });
            else await ctx.Response.WriteAsync(Stub.ToJson(new { status = "success" }));
        });

        g.MapPost("/api/generate", async (HttpContext ctx) =>
        {
            string body = await Stub.Body(ctx.Request);
            Store.Record("ollama.generate", body);
            var req = Stub.Parse(body);
            int forced = Stub.ForcedStatus("ollama");
            if (forced != 0) { await Stub.Json(Error("stand-in set to fail with " + forced), forced).ExecuteAsync(ctx); return; }
            if (req == null) { await Stub.Json(Error("invalid JSON"), 400).ExecuteAsync(ctx); return; }
            string name = Stub.Str(req, "model");
            Model model;
            if (name.Length == 0 || !Installed.TryGetValue(FullName(name), out model))
            {
                await Stub.Json(Error("model \"" + name + "\" not found, try pulling it first"), 404).ExecuteAsync(ctx);
                return;
            }
            string prompt = Stub.Str(req, "prompt");
            string keep = req["keep_alive"] == null ? null : Stub.Str(req, "keep_alive");
            model.LoadedUntil = Until(keep);
            // The model counts as wholly on the GPU unless num_gpu is 0, so /api/ps shows
            // size_vram as all or nothing, not the partial offload real Ollama can report.
            model.OnGpu = Stub.Int(req["options"], "num_gpu", -1) != 0;
            string created = DateTime.UtcNow.ToString("o");
            // An empty prompt only loads the model, as Ollama does.
            if (prompt.Length == 0)
            {
                await Stub.Json(new { model = model.Name, created_at = created, response = "", done = true, done_reason = model.LoadedUntil <= DateTime.UtcNow ? "unload" : "load" }).ExecuteAsync(ctx);
                return;
            }
            bool cut;
            string text = Reply.For(prompt, Stub.Int(req["options"], "num_predict", 0), out cut);
            // Both counts are word counts (eval_count split on single spaces, prompt_eval_count on
            // any whitespace), where real Ollama counts tokens.
            int evalCount = text.Split(' ').Length, promptCount = prompt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            var done = new { model = model.Name, created_at = created, response = "", done = true, done_reason = cut ? "length" : "stop", prompt_eval_count = promptCount, eval_count = evalCount };
            if (Stub.Str(req, "stream") == "false")
            {
                await Stub.Json(new { model = model.Name, created_at = created, response = text, done = true, done_reason = done.done_reason, prompt_eval_count = promptCount, eval_count = evalCount }).ExecuteAsync(ctx);
                return;
            }
            ctx.Response.ContentType = "application/x-ndjson";
            var words = text.Split(' ');
            for (int i = 0; i < words.Length; i++)
                await ctx.Response.WriteAsync(Stub.ToJson(new { model = model.Name, created_at = created, response = (i > 0 ? " " : "") + words[i], done = false }) + "\n");
            await ctx.Response.WriteAsync(Stub.ToJson(done) + "\n");
        });
    }
}
