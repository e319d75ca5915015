/*
 * Stands in for the cloud AI hosts the engine calls: the OpenAI-style chat completions of Groq
 * (https://api.groq.com/openai/v1/chat/completions) and OpenRouter
 * (https://api.openrouter.ai/api/v1/chat/completions), the addresses of ConfigEditor.SaveAndNavigation.cs, and
 * Gemini's generateContent (generativelanguage.googleapis.com). No model runs here: the reply is
 * built by Reply from the last user message. A request without a key is refused as the services
 * do. Bodies are recorded on channels groq, openrouter, gemini; PUT /state/<channel>.status on the
 * control port (e.g. groq.status = 429) makes that service fail with that status.
 */
using System.Text.Json.Nodes;

namespace Stubs.Routes;

public static class CloudAi
{
    public static void Map(WebApplication app)
    {
        Stub.OnHost(app, "api.groq.com").MapPost("/openai/v1/chat/completions", ctx => ChatCompletion(ctx, "groq"));
        Stub.OnHost(app, "api.openrouter.ai").MapPost("/api/v1/chat/completions", ctx => ChatCompletion(ctx, "openrouter"));
        Stub.OnHost(app, "generativelanguage.googleapis.com").MapPost("/{version}/models/{model}:generateContent", GenerateContent);
    }

    static object OpenAiError(string message, string type) { return new { error = new { message, type } }; }

    static async Task ChatCompletion(HttpContext ctx, string service)
    {
        string body = await Stub.Body(ctx.Request);
        Store.Record(service, body);
        int forced = Stub.ForcedStatus(service);
        if (forced != 0)
        {
            if (forced == 429) ctx.Response.Headers["Retry-After"] = "20";
            await Stub.Json(OpenAiError("stand-in set to fail with " + forced, forced == 429 ? "rate_limit_exceeded" : "server_error"), forced).ExecuteAsync(ctx);
            return;
        }
        string auth = ctx.Request.Headers.Authorization.ToString();
        // Any non-empty bearer value passes here, while the real services reject keys they did not
        // issue.
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Substring(7).Trim().Length == 0)
        {
            await Stub.Json(OpenAiError("Invalid API Key", "invalid_request_error"), 401).ExecuteAsync(ctx);
            return;
        }
        var req = Stub.Parse(body);
        var messages = req?["messages"] as JsonArray;
        string model = Stub.Str(req, "model");
        if (messages == null || messages.Count == 0 || model.Length == 0)
        {
            await Stub.Json(OpenAiError("'model' and 'messages' are required", "invalid_request_error"), 400).ExecuteAsync(ctx);
            return;
        }
        var user = messages.LastOrDefault(m => Stub.Str(m, "role") == "user") ?? messages[messages.Count - 1];
        string prompt = Stub.Str(user, "content");
        // The limit is applied to words of the built reply, where the real services count model
        // tokens.
        int max = Stub.Int(req, "max_tokens", Stub.Int(req, "max_completion_tokens", 0));
        bool cut;
        string text = Reply.For(prompt, max, out cut);
        // These usage numbers are whitespace-split word counts, not the counts of the services'
        // tokenizers.
        int promptTokens = messages.Sum(m => Stub.Str(m, "content").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length);
        int replyTokens = text.Split(' ').Length;
        await Stub.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N").Substring(0, 24),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = cut ? "length" : "stop" } },
            usage = new { prompt_tokens = promptTokens, completion_tokens = replyTokens, total_tokens = promptTokens + replyTokens },
        }).ExecuteAsync(ctx);
    }

    static object GeminiError(int code, string message, string status) { return new { error = new { code, message, status } }; }

    static async Task GenerateContent(HttpContext ctx)
    {
        string body = await Stub.Body(ctx.Request);
        Store.Record("gemini", body);
        int forced = Stub.ForcedStatus("gemini");
        if (forced != 0)
        {
            await Stub.Json(GeminiError(forced, "stand-in set to fail with " + forced, forced == 429 ? "RESOURCE_EXHAUSTED" : "INTERNAL"), forced).ExecuteAsync(ctx);
            return;
        }
        string key = ctx.Request.Query["key"].ToString();
        if (key.Length == 0) key = ctx.Request.Headers["x-goog-api-key"].ToString();
        // Any non-empty key is accepted here, unlike Gemini, which checks that the key is valid.
        if (key.Length == 0)
        {
            await Stub.Json(GeminiError(403, "Method doesn't allow unregistered callers. Please use an API key.", "PERMISSION_DENIED"), 403).ExecuteAsync(ctx);
            return;
        }
        var req = Stub.Parse(body);
        var contents = req?["contents"] as JsonArray;
        if (contents == null || contents.Count == 0)
        {
            await Stub.Json(GeminiError(400, "contents is not specified", "INVALID_ARGUMENT"), 400).ExecuteAsync(ctx);
            return;
        }
        var user = contents.LastOrDefault(c => Stub.Str(c, "role") != "model") ?? contents[contents.Count - 1];
        string prompt = string.Join("\n", ((user?["parts"] as JsonArray) ?? new JsonArray()).Select(p => Stub.Str(p, "text")));
        bool cut;
        string text = Reply.For(prompt, Stub.Int(req["generationConfig"], "maxOutputTokens", 0), out cut);
        string model = ctx.Request.RouteValues["model"]?.ToString() ?? "";
        await Stub.Json(new
        {
            candidates = new[] { new { content = new { parts = new[] { new { text } }, role = "model" }, finishReason = cut ? "MAX_TOKENS" : "STOP", index = 0 } },
            usageMetadata = new { promptTokenCount = prompt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length, candidatesTokenCount = text.Split(' ').Length },
            modelVersion = model,
        }).ExecuteAsync(ctx);
    }
}
