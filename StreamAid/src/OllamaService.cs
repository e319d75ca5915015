/*
 * Sends one prompt at a time to Ollama's local generate endpoint and tracks its health across
 * calls. TryOllama takes a shared lock and hands off to TryOllamaCore. TryOllamaCore checks the
 * enable flag, the provider breaker held by ModelProviders, the minimum timeout and a GPU cooldown
 * before it posts a non-streaming request. A non-empty reply clears the failure counters. A GPU
 * failure only blocks GPU attempts for CooldownGpu seconds, while a CPU failure counts toward a
 * breaker whose backoff doubles. Per-message counters and the last problem text are thread-static,
 * so each calling thread has its own, while the fail counts and the GPU block are shared.
 */
using System;
using System.Threading;

internal static class OllamaService
{
    /// <summary>
    /// Read afresh on every access through C, so a reloaded Cfg takes effect on the next call. It
    /// must be assigned before any request, or C throws a NullReferenceException.
    /// </summary>
    internal static Func<CPHInline.Cfg> Config;
    private static CPHInline.Cfg C { get { return Config(); } }

    /// <summary>
    /// ManualAsk and ColdModel keep no state here; they read and write the static fields on
    /// CPHInline.
    /// </summary>
    internal static bool ManualAsk
    {
        get { return CPHInline._manualAsk; }
        set { CPHInline._manualAsk = value; }
    }
    internal static bool ColdModel
    {
        get { return CPHInline._coldModel; }
        set { CPHInline._coldModel = value; }
    }

    internal static int _ollamaFails;                       // raw fail count
    internal static int _breakerOpens;                      // escalates backoff while still Down
    [ThreadStatic] internal static int _msgFails;           // misses summed for this whole message, shown in the log
    // Miss count when this message's first local model started. 0 means that chatter was healthy.
    [ThreadStatic] internal static int _failsAtStart;
    /// <summary>
    /// Thread-static, so MsgFails and FailsAtStart must be set and read on the thread that runs the
    /// request.
    /// </summary>
    internal static int MsgFails
    {
        get { return _msgFails; }
        set { _msgFails = value; }
    }
    internal static int FailsAtStart
    {
        get { return _failsAtStart; }
        set { _failsAtStart = value; }
    }
    internal static int OllamaFails { get { return _ollamaFails; } }

    internal static DateTime _gpuBlockedUntil = DateTime.MinValue; // GPU attempts are skipped until this time after a GPU failure

    internal static readonly object OllamaGate = new object();   // one caller at a time
    /// <summary>
    /// Thread-static, so each thread starts with null. TryOllamaCore sets it to "paused", "timeout"
    /// or "".
    /// </summary>
    [ThreadStatic] internal static string _lastLocalProblem;

    internal static string LastLocalProblem
    {
        get { return _lastLocalProblem; }
        set { _lastLocalProblem = value; }
    }

    // `timeoutMs` bounds both the wait for the gate and the HTTP request itself.
    internal static string TryOllama(CPHInline bot, string prompt, int numGpu, int timeoutMs, string model)
    {
        // Ollama reads the keep_alive of "30m" as how long the model stays loaded after the
        // request.
        return TryOllama(bot, prompt, numGpu, timeoutMs, model, "30m");
    }

    internal static string TryOllama(CPHInline bot, string prompt, int numGpu, int timeoutMs, string model, string keepAlive)
    {
        // A TryEnter timeout treats the local model as not free and returns no reply.
        if (!Monitor.TryEnter(OllamaGate, Math.Max(1, timeoutMs)))
        {
            BotDiagnostics.Diag(C, "ollama busy, request skipped");
            return null;
        }
        try { return TryOllamaCore(bot, prompt, numGpu, timeoutMs, model, keepAlive); }
        finally { Monitor.Exit(OllamaGate); }
    }

    /// <summary>
    /// Callers that already hold OllamaGate can call this directly. It returns the reply text, or
    /// null when Ollama is disabled, the breaker is open, there is too little time, GPU is cooling
    /// down, the reply is empty or any exception occurs.
    /// </summary>
    internal static string TryOllamaCore(CPHInline bot, string prompt, int numGpu, int timeoutMs, string model, string keepAlive)
    {
        var cfg = C;
        if (!cfg.OllamaEnabled) return null;
        if (ModelProviders.IsDead("ollama"))
        {
            if (!CPHInline._manualAsk)
            {
                // Say why the reply is the canned one.
                _lastLocalProblem = "paused";
                BotDiagnostics.Diag(C, "ollama skipped: breaker open (the last attempts timed out)");
                return null;
            }
            // A manual ask removes the breaker entry under BreakerLock and goes on to a real
            // request. _breakerOpens is left as it is, so a later failure still escalates.
            lock (ModelProviders.BreakerLock) { ModelProviders.DeadUntil.Remove("ollama"); }
            BotDiagnostics.Diag(C, "ollama manual ask: breaker bypassed");
        }
        if (timeoutMs < 800) return null; // no time to reach the model at all
        // During the GPU cooldown only GPU requests are refused; a numGpu of 0 still runs on the
        // CPU.
        if (numGpu > 0 && DateTime.UtcNow < _gpuBlockedUntil) return null;
        try
        {
            // Only the model and the prompt go through AiJson.Escape; keepAlive and the numbers
            // are inserted as given. With stream false, Ollama returns one JSON object whose
            // "response" field holds the whole text. The fixed temperature and seed keep replies
            // repeatable for the same prompt.
            var body = "{\"model\":\"" + AiJson.Escape(string.IsNullOrEmpty(model) ? cfg.OllamaModel : model)
                + "\",\"prompt\":\"" + AiJson.Escape(prompt)
                + "\",\"stream\":false,\"think\":false,\"keep_alive\":\"" + keepAlive
                + "\",\"options\":{\"num_predict\":" + cfg.OllamaMaxPredict
                + ",\"num_ctx\":" + cfg.OllamaNumCtx
                + ",\"num_gpu\":" + numGpu + ",\"temperature\":0.2,\"seed\":42}}";
            int status;
            var resp = ModelProviders.HttpPost(cfg.OllamaUrl + "/api/generate", body, "application/json", null, timeoutMs,
                out status);
            // An empty "response" returns null without counting a failure, so only exceptions move
            // the breaker.
            var text = AiJson.JsonStr(resp, "response");
            if (text.Length > 0)
            {
                _ollamaFails = 0;
                _breakerOpens = 0;
                _lastLocalProblem = "";                    // any miss recorded above belonged to an earlier attempt
                // The provider is tagged "ollama:cpu" when no layers were placed on the GPU.
                CPHInline._lastProvider = "ollama" + (numGpu == 0 ? ":cpu" : "");
                return text;
            }
            return null;
        }
        catch (Exception ex)
        {
            bot.CPH.LogWarn("Ollama(num_gpu=" + numGpu + ") failed: " + ex.Message);
            BotDiagnostics.Diag(C, "ollama num_gpu=" + numGpu + " failed: " + BotDiagnostics.OneLine(ex.Message));

            // A GPU failure only sets the GPU cooldown and leaves the breaker counters alone.
            if (numGpu > 0) _gpuBlockedUntil = DateTime.UtcNow.AddSeconds(cfg.CooldownGpu);
            else
            {
                // Every failure is counted; only a successful reply clears the count.
                _ollamaFails++;
                _msgFails++;
                _lastLocalProblem = "timeout";
                // A chatter that was healthy when this message started gets another try on the next message
                // before the breaker opens.
                if (_failsAtStart == 0)
                {
                    BotDiagnostics.Diag(C, "ollama failed (1 of 2): will try again on the next message");
                    return null;
                }
                // Backoff doubles with each breaker opening while still Down, capped at 30 minutes.
                int backoff = cfg.CooldownOllama, lvl = 0;
                // Example with CooldownOllama 60: after 0, 1 and 2 earlier openings the wait is
                // 60, 120 and 240 seconds. After 5 openings it reaches 1920 and is cut to 1800.
                // The loop stops once 1800 is reached, so the doubling cannot overflow.
                for (; lvl < _breakerOpens && backoff < 1800; lvl++) backoff *= 2;
                if (backoff > 1800) backoff = 1800;
                _breakerOpens++;
                ModelProviders.MarkDead("ollama", backoff);
                BotDiagnostics.Diag(C, "ollama backoff " + backoff + "s (fail #" + _ollamaFails + ")");
            }
            return null;
        }
    }
}
