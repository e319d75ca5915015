/*
 * Finds the bot's JSON settings and reads them into a new CPHInline.Cfg that starts from its
 * defaults. FindConfigPath picks the file. LoadConfig parses it with AiJson and copies each known
 * key over the current value, clamping numeric ranges and resolving file paths against the data
 * directory with ResolvePath. The data directory is read before any path key, because every
 * script-side file defaults to a name inside it. Loading also pushes settings into shared runtime
 * state (the trigger command, the muted viewer list and viewer memory), so a reload changes those
 * as well as the returned object. Any failure is recorded in LoadError instead of being thrown.
 */
using System;
using System.IO;

internal static class BotConfigLoader
{
    // Find bot_config.json: the BOT_CONFIG environment variable first, then beside the running
    // directory, then the client config under local application data. Returning null makes
    // LoadConfig keep its defaults rather than erroring.
    internal static string FindConfigPath()
    {
        // Any exception, such as a security error reading the environment or an invalid path, is
        // swallowed and ends the search with null.
        try
        {
            var fromEnv = Environment.GetEnvironmentVariable("BOT_CONFIG");
            // A BOT_CONFIG value that names a missing file is ignored and the search goes on.
            if (!string.IsNullOrEmpty(fromEnv) && File.Exists(fromEnv)) return fromEnv;

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // These are checked in this order; the third looks one directory above the base
            // directory.
            string[] rel = { "bot_config.json", @"config\bot_config.json", @"..\bot_config.json" };
            foreach (var c in rel)
            {
                // GetFullPath folds the ".." so the returned path is absolute.
                var p = Path.GetFullPath(Path.Combine(baseDir, c));
                if (File.Exists(p)) return p;
            }

            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(appdata))
            {
                // This last candidate has a different file name, client.json, and is returned as
                // the config path like the others.
                var p = Path.Combine(appdata, "StreamerBotAI", "client.json");
                if (File.Exists(p)) return p;
            }
        }
        catch { }
        return null;
    }

    // Environment variables are expanded, and relative paths are resolved against dataDir.
    internal static string ResolvePath(string value, string dataDir)
    {
        // Null and empty values come back unchanged, so an unset key does not turn into dataDir
        // itself.
        if (string.IsNullOrEmpty(value)) return value;
        var v = Environment.ExpandEnvironmentVariables(value);
        // Example: "faq.json" with dataDir C:\bot becomes C:\bot\faq.json. An expanded value that
        // is already rooted is kept as is.
        if (!Path.IsPathRooted(v)) v = Path.Combine(dataDir, v);
        return v;
    }

    internal static CPHInline.Cfg LoadConfig(string path)
    {
        // Every field starts from the Cfg constructor's default. Each read below passes the
        // field's current value as its fallback.
        var c = new CPHInline.Cfg();

        // Script-side files default to locations inside dataDir; they are set again once the
        // config's own dataDir is known.
        c.GeminiSecrets  = Path.Combine(c.DataDir, "gemini_secrets.json");
        c.SpotifySecrets = Path.Combine(c.DataDir, "spotify_secrets.json");
        c.SpotifyRequests = Path.Combine(c.DataDir, "sr_requests.txt");
        c.SpotifyQueueFile = Path.Combine(c.DataDir, "song-queue.json");
        c.TtsFlag    = Path.Combine(c.DataDir, "tts.txt");
        c.VoiceFlag    = Path.Combine(c.DataDir, "voice.txt");
        c.KokoroScript = Path.Combine(c.DataDir, "kokoro_speak.py");
        c.KokoroServerScript = Path.Combine(c.DataDir, "kokoro_server.py");
        c.ClipState  = Path.Combine(c.DataDir, "clip_last.txt");
        c.ModList    = Path.Combine(c.DataDir, "mods.txt");
        c.FaqFile    = Path.Combine(c.DataDir, "faq.json");
        c.SubscriptionFile = Path.Combine(c.DataDir, "subscription.json");
        c.DiagFile   = Path.Combine(c.DataDir, "bot_diag.log");

        if (path == null) return c; // defaults already set

        try
        {
            var n = AiJson.ParseJson(File.ReadAllText(path));
            // A null parse result or a root that is not an object keeps every default, records
            // why, and leaves Source unset.
            if (n == null || n.Obj == null)
            {
                c.LoadError = "config is not a JSON object: " + path;
                return c;
            }
            c.Source = path;

            // DataDir must be read first, because the file paths below are rebuilt from it and
            // become the fallbacks for their own keys. Only environment variables are expanded
            // here; a relative dataDir is not resolved.
            c.DataDir = Environment.ExpandEnvironmentVariables(AiJson.JStr(n, "dataDir", c.DataDir));
            c.GeminiSecrets  = Path.Combine(c.DataDir, "gemini_secrets.json");
            c.SpotifySecrets = Path.Combine(c.DataDir, "spotify_secrets.json");
            c.SpotifyRequests = Path.Combine(c.DataDir, "sr_requests.txt");
            c.SpotifyQueueFile = Path.Combine(c.DataDir, "song-queue.json");
            c.TtsFlag    = Path.Combine(c.DataDir, "tts.txt");
            c.VoiceFlag    = Path.Combine(c.DataDir, "voice.txt");
            c.KokoroScript = Path.Combine(c.DataDir, "kokoro_speak.py");
            c.KokoroServerScript = Path.Combine(c.DataDir, "kokoro_server.py");
            c.ClipState  = Path.Combine(c.DataDir, "clip_last.txt");
            c.ModList    = Path.Combine(c.DataDir, "mods.txt");
            c.FaqFile    = Path.Combine(c.DataDir, "faq.json");
            c.SubscriptionFile = Path.Combine(c.DataDir, "subscription.json");
            c.DiagFile   = Path.Combine(c.DataDir, "bot_diag.log");

            // ignoredUsers replaces the default list rather than adding to it, so a missing key keeps the defaults.
            var ig = AiJson.JStrArray(n, "ignoredUsers", null);
            if (ig != null) c.IgnoredUsers = AiJson.CleanList(ig);

            c.MaxReplyChars     = AiJson.JInt(n, "maxReplyChars", c.MaxReplyChars);
            c.ViewerCooldownSeconds      = AiJson.JInt(n, "viewerCooldownSeconds", c.ViewerCooldownSeconds);
            c.FallbackReply     = AiJson.JStr(n, "fallbackReply", c.FallbackReply);

            // An empty persona falls back to the built-in voice below.
            c.Persona           = AiJson.JStr(n, "persona", c.Persona);
            c.UsePersona = AiJson.JBool(n, "usePersona", c.UsePersona);
            c.BotName = AiJson.JStr(n, "botName", c.BotName);
            c.BotVibe = AiJson.JStr(n, "botVibe", c.BotVibe);
            c.BotCustomVibe = AiJson.JStr(n, "botCustomVibe", c.BotCustomVibe);
            c.BotReplyLength = AiJson.JStr(n, "botReplyLength", c.BotReplyLength);
            c.BotEmoji = AiJson.JStr(n, "botEmoji", c.BotEmoji);
            c.BotAvoidTopics = AiJson.JStr(n, "botAvoidTopics", c.BotAvoidTopics);
            c.BotExtraRules = AiJson.JStr(n, "botExtraRules", c.BotExtraRules);
            c.StreamerName     = AiJson.JStr(n, "streamerName", c.StreamerName);
            // The value is trimmed before the check, so a persona of only spaces also gets the
            // built-in text.
            if (c.Persona.Trim().Length == 0) c.Persona = " Voice: calm, friendly and relaxed, like a streamer talking to chat. Plain everyday words. No hype, no slang or filler such as 'ahh', 'lol', 'bro', 'ngl' or 'you guys'. Don't open with a greeting. Never claim feelings, fun or activities. For small talk like 'how are you', reply briefly and honestly, for example 'Doing fine, thanks. What's up?'. Don't make up personal stories.";

            // Who may use the command is normalised on load, so a broken value is not kept as is.
            c.TwitchWhoCanUse = CPHInline.NormalizeTwitchWho(AiJson.JStr(n, "twitchWhoCanUse", c.TwitchWhoCanUse));
            c.TwitchDeniedModerators = AiJson.JStr(n, "twitchDeniedModerators", c.TwitchDeniedModerators);
            c.TwitchDeniedSubscribers = AiJson.JStr(n, "twitchDeniedSubscribers", c.TwitchDeniedSubscribers);
            c.TwitchDeniedFollowers = AiJson.JStr(n, "twitchDeniedFollowers", c.TwitchDeniedFollowers);
            c.TwitchDeniedVips = AiJson.JStr(n, "twitchDeniedVips", c.TwitchDeniedVips);
            c.TwitchDeniedSuperfans = AiJson.JStr(n, "twitchDeniedSuperfans", c.TwitchDeniedSuperfans);
            c.TwitchFollowersReconnect = AiJson.JStr(n, "twitchFollowersReconnect", c.TwitchFollowersReconnect);

            // TikTok's who-can-use value is normalised the same way by its own helper.
            c.TikTokWhoCanUse = CPHInline.NormalizeTikTokWho(AiJson.JStr(n, "tiktokWhoCanUse", c.TikTokWhoCanUse));
            c.TikTokDeniedFollowers = AiJson.JStr(n, "tiktokDeniedFollowers", c.TikTokDeniedFollowers);
            c.TikTokDeniedFanClub = AiJson.JStr(n, "tiktokDeniedFanClub", c.TikTokDeniedFanClub);
            c.TikTokDeniedSuperfans = AiJson.JStr(n, "tiktokDeniedSuperfans", c.TikTokDeniedSuperfans);
            c.TikTokDeniedModerators = AiJson.JStr(n, "tiktokDeniedModerators", c.TikTokDeniedModerators);
            c.TikTokEventReaderRequired = AiJson.JStr(n, "tiktokEventReaderRequired", c.TikTokEventReaderRequired);

            c.GeminiEnabled   = AiJson.JBool(n, "gemini.enabled", c.GeminiEnabled);
            c.GeminiSecrets   = ResolvePath(AiJson.JStr(n, "gemini.secretsFile", c.GeminiSecrets), c.DataDir);
            c.GeminiTimeoutMs = AiJson.JInt(n, "gemini.timeoutMs", c.GeminiTimeoutMs);
            c.GeminiDailyLimit = AiJson.JInt(n, "gemini.dailyLimit", c.GeminiDailyLimit);
            var gm = AiJson.JStrArray(n, "gemini.models", null);
            // The model list is replaced only when the cleaned list has entries, so an empty or
            // all-blank array keeps the defaults.
            if (gm != null && AiJson.CleanList(gm).Length > 0) c.GeminiModels = AiJson.CleanList(gm);
            c.BudgetMs        = AiJson.JInt(n, "budgetMs", c.BudgetMs);

            c.OllamaEnabled     = AiJson.JBool(n, "ollama.enabled", c.OllamaEnabled);
            c.LocalFallbackMode = LocalFallbackPolicy.NormalizeMode(AiJson.JStr(n, "ollama.fallbackMode", c.LocalFallbackMode));
            c.LocalFailureLimit = AiJson.JInt(n, "ollama.failureLimit", c.LocalFailureLimit);
            // Clamped to 1..10: 0 becomes 1 and 25 becomes 10.
            if (c.LocalFailureLimit < 1) c.LocalFailureLimit = 1;
            if (c.LocalFailureLimit > 10) c.LocalFailureLimit = 10;
            // The older cloudFallback flag, when true, upgrades the fallback mode to "always".
            if (AiJson.JBool(n, "ollama.cloudFallback", false)) c.LocalFallbackMode = "always";
            c.OllamaUrl         = AiJson.JStr(n, "ollama.url", c.OllamaUrl);
            c.OllamaModel       = AiJson.JStr(n, "ollama.model", c.OllamaModel);
            c.OllamaNumGpu      = AiJson.JInt(n, "ollama.numGpu", c.OllamaNumGpu);
            c.OllamaNumCtx      = AiJson.JInt(n, "ollama.numCtx", c.OllamaNumCtx);
            c.OllamaMaxPredict  = AiJson.JInt(n, "ollama.maxPredict", c.OllamaMaxPredict);
            c.OllamaTimeoutMs   = AiJson.JInt(n, "ollama.timeoutMs", c.OllamaTimeoutMs);
            c.OllamaCpuTimeoutMs = AiJson.JInt(n, "ollama.cpuTimeoutMs", c.OllamaCpuTimeoutMs);
            c.OllamaMaxStartMs = AiJson.JInt(n, "ollama.maxStartMs", c.OllamaMaxStartMs);

            c.TtsOn        = AiJson.JBool(n, "tts.enabled", c.TtsOn);
            c.TtsInTest        = AiJson.JBool(n, "tts.speakInTest", c.TtsInTest);
            c.TtsRate          = AiJson.JInt(n, "tts.rate", c.TtsRate);
            c.TtsVolume        = AiJson.JInt(n, "tts.volume", c.TtsVolume);
            c.TtsOutput        = AiJson.JStr(n, "tts.output", c.TtsOutput);
            c.KokoroPython     = ResolvePath(AiJson.JStr(n, "tts.pythonExe", c.KokoroPython), c.DataDir);
            c.KokoroScript     = ResolvePath(AiJson.JStr(n, "tts.kokoroScript", c.KokoroScript), c.DataDir);
            c.KokoroServerScript = ResolvePath(AiJson.JStr(n, "tts.kokoroServerScript", c.KokoroServerScript), c.DataDir);
            c.KokoroServerUrl = AiJson.JStr(n, "tts.kokoroServerUrl", c.KokoroServerUrl);
            c.TtsFlag          = ResolvePath(AiJson.JStr(n, "tts.flagFile", c.TtsFlag), c.DataDir);
            c.VoiceFlag          = ResolvePath(AiJson.JStr(n, "tts.voiceFile", c.VoiceFlag), c.DataDir);

            c.ViewerTtsOn     = AiJson.JBool(n, "viewerTts.enabled", c.ViewerTtsOn);
            c.ViewerTtsPrefix = AiJson.JStr(n, "viewerTts.prefix", c.ViewerTtsPrefix);
            // An empty prefix becomes ".". This is set before the trigger and the music aliases
            // below, both of which receive the prefix.
            if (c.ViewerTtsPrefix.Length == 0) c.ViewerTtsPrefix = ".";
            string tvErr;
            // TriggerCommand is shared state. A rejected value resets it, and AiTrigger is then
            // read back from it, so the config holds the trigger actually in force.
            if (!TriggerCommand.TrySet(AiJson.JStr(n, "triggerCommand", c.AiTrigger), out tvErr, c.ViewerTtsPrefix))
                TriggerCommand.Reset();
            c.AiTrigger             = TriggerCommand.Get();
            c.ViewerTtsMaxChars     = AiJson.JInt(n, "viewerTts.maxChars", c.ViewerTtsMaxChars);
            // Clamped to 20..500 characters; for example, 10 becomes 20.
            if (c.ViewerTtsMaxChars < 20) c.ViewerTtsMaxChars = 20;
            if (c.ViewerTtsMaxChars > 500) c.ViewerTtsMaxChars = 500;
            c.ViewerTtsGlobalSeconds = AiJson.JInt(n, "viewerTts.globalSeconds", c.ViewerTtsGlobalSeconds);
            // Zero is allowed and is the lowest value kept.
            if (c.ViewerTtsGlobalSeconds < 0) c.ViewerTtsGlobalSeconds = 0;
            // The per-viewer cooldown never drops below one second while the feature is enabled.
            c.ViewerTtsViewerSeconds = AiJson.JInt(n, "viewerTts.viewerSeconds", c.ViewerTtsViewerSeconds);
            if (c.ViewerTtsViewerSeconds < 1) c.ViewerTtsViewerSeconds = 1;
            c.ViewerTtsWho        = CPHInline.NormalizeViewerTtsWho(AiJson.JStr(n, "viewerTts.who", c.ViewerTtsWho));
            c.ViewerTtsDenied     = AiJson.JStr(n, "viewerTts.denied", c.ViewerTtsDenied);
            var mutedArr = AiJson.JGet(n, "viewerTtsMuted");
            var mutedEntries = new System.Collections.Generic.List<ViewerTtsMuteEntry>();
            // Each entry needs a non-empty viewer; mutedAt defaults to empty.
            if (mutedArr != null && mutedArr.Arr != null)
            {
                foreach (var m in mutedArr.Arr)
                {
                    if (m == null) continue;
                    var viewer = AiJson.JStr(m, "viewer", "");
                    if (viewer.Length == 0) continue;
                    mutedEntries.Add(new ViewerTtsMuteEntry { Viewer = viewer, MutedAt = AiJson.JStr(m, "mutedAt", "") });
                }
            }
            // This runs even when the key is missing or empty, so the runtime mute list is always
            // replaced by what this file holds and earlier mutes are dropped.
            ViewerTtsRuntime.Replace(mutedEntries);

            // Viewer memory is bounded: an out-of-range depth falls back to three messages, and the
            // follow-up window and cooldown are clamped.
            var vmem = AiJson.JGet(n, "viewerMemory");
            // The viewerMemory and overlay sections are fetched as nodes, and their short keys are
            // looked up inside them.
            c.ViewerMemoryOn = AiJson.JBool(vmem, "enabled", c.ViewerMemoryOn);
            c.ViewerMemoryDepth = AiJson.JInt(vmem, "depth", c.ViewerMemoryDepth);
            if (c.ViewerMemoryDepth < 0 || c.ViewerMemoryDepth > 10) c.ViewerMemoryDepth = 3;
            c.ViewerFollowUpSeconds = AiJson.JInt(vmem, "followUpSeconds", c.ViewerFollowUpSeconds);
            if (c.ViewerFollowUpSeconds < 0) c.ViewerFollowUpSeconds = 0;
            if (c.ViewerFollowUpSeconds > 600) c.ViewerFollowUpSeconds = 600;
            c.ViewerMemoryCooldown = AiJson.JInt(vmem, "cooldownSeconds", c.ViewerMemoryCooldown);
            if (c.ViewerMemoryCooldown < 1) c.ViewerMemoryCooldown = 1;
            if (c.ViewerMemoryCooldown > 120) c.ViewerMemoryCooldown = 120;
            // Pushes the clamped values into the shared ViewerMemory state.
            ViewerMemory.Configure(c.ViewerMemoryOn, c.ViewerMemoryDepth, c.ViewerFollowUpSeconds, c.ViewerMemoryCooldown);

            var ov = AiJson.JGet(n, "overlay");
            c.OverlayPort = AiJson.JInt(ov, "port", c.OverlayPort);
            // Kept between 1024 and 65535; a port of 80 becomes 1024.
            if (c.OverlayPort < 1024) c.OverlayPort = 1024;
            if (c.OverlayPort > 65535) c.OverlayPort = 65535;

            c.SpotifyOn      = AiJson.JBool(n, "spotify.enabled", c.SpotifyOn);
            c.SpotifyAllowExplicit = AiJson.JBool(n, "spotify.allowExplicit", c.SpotifyAllowExplicit);
            c.SpotifySecrets = ResolvePath(AiJson.JStr(n, "spotify.secretsFile", c.SpotifySecrets), c.DataDir);
            c.SpotifyRequests = ResolvePath(AiJson.JStr(n, "spotify.requestsFile", c.SpotifyRequests), c.DataDir);
            c.SpotifyAllowSkip = AiJson.JBool(n, "spotify.allowSkip", c.SpotifyAllowSkip);
            // Parsing and then formatting turns any accepted spelling into SkipPolicy's canonical
            // value.
            c.SpotifySkipWho = SkipPolicy.Value(SkipPolicy.Parse(AiJson.JStr(n, "spotify.skipWho", c.SpotifySkipWho)));
            // Starts off on every load rather than keeping the current value.
            c.StandaloneMusicOn = AiJson.JBool(n, "spotify.standalone.enabled", false);
            // The default alias text has one command per line, as name=comma-separated aliases,
            // and is used when the key is absent.
            var aliasText = AiJson.JStr(n, "spotify.standalone.aliases",
                "play=!play, !song, !sr\r\nqueue=!queue, !queued, !list\r\nskip=!skip, !next\r\ncurrent=!current, !playing\r\nresume=!resume\r\npause=!pause, !stop\r\nvolume=!volume, !vol");
            string musicErr, musicWarning;
            System.Collections.Generic.Dictionary<string, string[]> aliases;
            // Parsed with the trigger already set above and with the viewer TTS prefix.
            if (StandaloneMusicCommands.TryParseConfig(aliasText, TriggerCommand.Get(), c.ViewerTtsPrefix,
                    out aliases, out musicErr, out musicWarning))
            {
                c.StandaloneMusicAliases = aliases;
            }
            else
            {
                c.StandaloneMusicOn = false;
                c.StandaloneMusicAliases = StandaloneMusicCommands.Defaults();
                // On failure the feature is switched off and the default aliases are used.
                // LoadError keeps the first message, so an earlier error is not overwritten by
                // this one.
                if (c.LoadError.Length == 0) c.LoadError = "Standalone music settings were not usable: " + musicWarning;
            }

            c.ClipsOn        = AiJson.JBool(n, "clips.enabled", c.ClipsOn);
            c.ClipCooldown   = AiJson.JInt(n, "clips.cooldownSeconds", c.ClipCooldown);
            c.ClipState      = ResolvePath(AiJson.JStr(n, "clips.stateFile", c.ClipState), c.DataDir);
            c.ModList        = ResolvePath(AiJson.JStr(n, "modsFile", c.ModList), c.DataDir);

            c.FaqOn          = AiJson.JBool(n, "faq.enabled", c.FaqOn);
            c.FaqFile        = ResolvePath(AiJson.JStr(n, "faq.file", c.FaqFile), c.DataDir);
            c.DiagOn         = AiJson.JBool(n, "diagnostics.enabled", c.DiagOn);
            c.DiagFile       = ResolvePath(AiJson.JStr(n, "diagnostics.file", c.DiagFile), c.DataDir);
            c.Verbose        = AiJson.JBool(n, "diagnostics.verbose", c.Verbose);

            c.CooldownRateLimit = AiJson.JInt(n, "circuitBreaker.rateLimitSeconds", c.CooldownRateLimit);
            c.CooldownError     = AiJson.JInt(n, "circuitBreaker.errorSeconds", c.CooldownError);
            c.CooldownBadKey    = AiJson.JInt(n, "circuitBreaker.badKeySeconds", c.CooldownBadKey);
            // CooldownOllama is the starting backoff that OllamaService doubles on each breaker
            // opening. CooldownGpu is how long GPU requests are skipped after a GPU failure.
            c.CooldownOllama    = AiJson.JInt(n, "circuitBreaker.ollamaSeconds", c.CooldownOllama);
            c.CooldownGpu      = AiJson.JInt(n, "circuitBreaker.gpuRetrySeconds", c.CooldownGpu);

            // cloudFallbacks[]: entries without a url or model are skipped rather than stopping the load.
            var provJson = AiJson.JGet(n, "cloudFallbacks");
            if (provJson != null && provJson.Arr != null)
            {
                foreach (var p in provJson.Arr)
                {
                    // Null and non-object entries are skipped.
                    if (p == null || p.Obj == null) continue;
                    var ent = new CPHInline.FallbackProvider();
                    ent.Name = AiJson.JStr(p, "name", "cloud");
                    // A provider is off unless enabled is true. MaxTokens and TimeoutMs keep the
                    // FallbackProvider defaults when missing.
                    ent.Enabled = AiJson.JBool(p, "enabled", false);
                    ent.Url = AiJson.JStr(p, "url", "");
                    ent.Model = AiJson.JStr(p, "model", "");
                    ent.KeyName = AiJson.JStr(p, "keyName", "api_key");
                    ent.MaxTokens = AiJson.JInt(p, "maxTokens", ent.MaxTokens);
                    ent.TimeoutMs = AiJson.JInt(p, "timeoutMs", ent.TimeoutMs);
                    var sf = AiJson.JStr(p, "secretsFile", "");
                    // An empty secretsFile stays empty instead of resolving to dataDir.
                    ent.SecretsFile = sf.Length == 0 ? "" : ResolvePath(sf, c.DataDir);
                    // Providers are kept in file order, and duplicates are not merged.
                    if (ent.Url.Length > 0 && ent.Model.Length > 0) c.Fallbacks.Add(ent);
                }
            }
        }
        catch (Exception ex)
        {
            // Values copied before the exception stay on c, and shared state set earlier in the
            // load keeps its new value. A half-read file can therefore give a partly updated
            // config.
            c.LoadError = ex.Message;
        }
        return c;
    }
}
