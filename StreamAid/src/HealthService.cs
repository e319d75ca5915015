/*
 * Turns one state snapshot into an ordered list of status rows plus a plain-text log, and also
 * hands out probes that recompute single rows on demand. Build reads the context's fields and
 * makes its few network calls only through the context's own callbacks. It passes the results to
 * the policy helpers, which choose each row's level and text. BuildLocal runs the same path with
 * the network switched off, while BuildProbes wraps the same decisions in delegates that make
 * their calls only when run. The sealed classes at the end are immutable status snapshots whose
 * string fields are never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// The health engine. It turns a snapshot of the app's state (HealthContext) into FeatureStatus rows and
// does nothing else: no HTTP of its own beyond the callbacks the app supplies, no UI, no read of the form.
// Build produces the rows and the report; BuildProbes lists the checks the self-check panel refreshes,
// each owning the network calls its decision needs.
internal static class HealthService
{
    /// <summary>
    /// The order of the Add calls fixes the row order, and the report lists the rows in that same
    /// order. A null context gives an empty list and an empty report instead of throwing.
    /// </summary>
    internal static List<FeatureStatus> Build(HealthContext c, out string report)
    {
        // Every row, one log, and a report; with NoNetwork set no row calls Http, Port, or Live.
        if (c == null) { report = ""; return new List<FeatureStatus>(); }
        List<FeatureStatus> rows = new List<FeatureStatus>();
        StringBuilder log = new StringBuilder();
        HealthMeldInput meld = c.Meld ?? new HealthMeldInput();
        // A NowUtc of DateTime.MinValue means the caller left it unset, so the real clock is used.
        // Any other value pins every age and freshness test below to that instant.
        DateTime now = c.NowUtc == DateTime.MinValue ? DateTime.UtcNow : c.NowUtc;

        rows.Add(TwitchRow(c.TwitchAccount, c.TwitchConnected, c.TwitchSendBroken));
        rows.Add(TikTokRow(c.TikTokLoggedIn, c.TikTokPaused, c.TikTokReaderExists, c.TikTokAlive, c.TikTokRoomLive, c.TikTokCanPost, c.TikTokRetrying, c.TikTokRetrySeconds, c.TikTokHandle, c.TikTokPostReason, c.TikTokStarting));
        bool trafficLive = c.TikTokReaderRunning;
        bool trafficRoom = c.TikTokRoomLive;
        // The chat age only counts while the reader runs. With the reader stopped, Judge gets 0
        // whatever age the context holds.
        double trafficAge = trafficLive ? c.TikTokChatAgeSeconds : 0;
        ChatTrafficState traffic = ChatTraffic.Judge(trafficLive, trafficRoom, trafficAge, c.TikTokWatchdogGaveUp, c.TikTokRestartsUsed, c.TikTokFrozenSeconds);
        rows.Add(new FeatureStatus { Name = "Chat traffic", Level = traffic.Level, Text = traffic.Text });

        bool licensed = c.Licensed;
        // Local AI counts as enabled only when its switch is on and both URL and model name are
        // non-empty. localUsable further needs a normalized fallback mode other than "off".
        bool localEnabled = c.OllamaOn && (c.OllamaUrl ?? "").Length > 0 && (c.OllamaModel ?? "").Length > 0;
        bool localUsable = localEnabled && LocalFallbackPolicy.NormalizeMode(c.LocalFallbackMode) != "off";
        bool ollamaRunning = false, modelInstalled = false;
        string psText = null, tagsText = null;
        // The server is asked only when local AI is enabled and the network is allowed. Otherwise
        // tagsText and psText stay null, which the local AI row below relies on.
        if (!c.NoNetwork && localEnabled)
        {
            tagsText = Http(c, (c.OllamaUrl ?? "").TrimEnd('/') + "/api/tags");
            psText = Http(c, (c.OllamaUrl ?? "").TrimEnd('/') + "/api/ps");
            // The model name is wrapped in quotes so the case-insensitive search matches a whole
            // JSON string value. With model "llama3", the quoted "llama3" matches but the quoted
            // "llama3:latest" does not. Installed comes from the tags text and loaded from the ps
            // text.
            string nameNeedle = "\"" + (c.OllamaModel ?? "") + "\"";
            modelInstalled = !string.IsNullOrEmpty(tagsText) && tagsText.IndexOf(nameNeedle, StringComparison.OrdinalIgnoreCase) >= 0;
            ollamaRunning = !string.IsNullOrEmpty(psText) && psText.IndexOf(nameNeedle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // cloudProbeOk has three states: null when it was not checked (no network or unlicensed), true
        // when the cloud version URL answered with text, and false when it answered empty or
        // failed.
        bool? cloudProbeOk = null;
        if (!c.NoNetwork && licensed) cloudProbeOk = !string.IsNullOrEmpty(Http(c, c.CloudVersionUrl));
        rows.Add(ToFeatureStatus("AI route", HealthPolicy.AiRoute(licensed, ollamaRunning, c.CloudFailed, c.LocalActive,
            c.LocalFallbackMode, c.LocalFailureLimit, c.LastEngine, cloudProbeOk, c.CloudFailedAt, now, modelInstalled, localUsable, !c.NoNetwork)));
        rows.Add(ToFeatureStatus("Licence", HealthPolicy.Licence(licensed, c.SubscriptionStatus, c.SubscriptionExpires, c.SubscriptionChecked, now,
            HealthPolicy.SubscriptionRefresh, localUsable)));
        rows.Add(ToFeatureStatus("Credits", HealthPolicy.Credits(licensed, c.SubscriptionCredits, c.SubscriptionChecked, now,
            HealthPolicy.SubscriptionRefresh, localUsable)));

        bool overlayOn = false;
        // overlayOn becomes true only after a non-empty answer from the overlay URL, and that URL
        // is fetched only when the overlay reports it is running.
        if (!c.NoNetwork && c.OverlayRunning) overlayOn = !string.IsNullOrEmpty(Http(c, c.OverlayUrl));
        bool overlayFailed = c.OverlayStartFailed;
        // A failed start overrides starting, so the two are never both true. The on switch,
        // starting or failed each count as setting up.
        bool overlayStarting = !overlayFailed && c.OverlayStarting;
        bool overlaySettingUp = c.OverlayOn || overlayStarting || overlayFailed;
        // With the network off the page cannot be fetched, so a running overlay that is being set
        // up gets a placeholder working row instead of being judged unreachable.
        if (c.NoNetwork && c.OverlayRunning && overlaySettingUp)
            rows.Add(new FeatureStatus { Name = "Overlay", Level = HealthPolicy.Ok, Text = "Listening; checking the page..." });
        else
            rows.Add(ToFeatureStatus("Overlay", HealthPolicy.Overlay(c.OverlayRunning, c.OverlayPort, overlayOn, overlaySettingUp, overlayStarting)));
        rows.Add(ToFeatureStatus("Update", HealthPolicy.Update(c.UpdateChecked, c.UpdateResult, now, c.UpdateRefresh)));
        // This row appears only when there is attempt text. It is level 2 while the policy calls
        // the cloud failure fresh, otherwise level 1.
        if (!string.IsNullOrEmpty(c.LastCloudAttempts))
        {
            bool cloudFresh = HealthPolicy.CloudFailureIsFresh(c.CloudFailed, c.CloudFailedAt, now, cloudProbeOk);
            rows.Add(new FeatureStatus { Name = "Last cloud attempts", Level = cloudFresh ? HealthPolicy.Warn : HealthPolicy.Ok, Text = c.LastCloudAttempts });
        }
        rows.Add(new FeatureStatus { Name = "Persona", Level = c.PersonaOn ? HealthPolicy.Ok : HealthPolicy.Off,
            Text = c.PersonaOn ? "On. Local answers use it; the backend needs its persona-field update before it applies it there."
                               : "Off. Answers use the neutral voice. Turning it on costs about 45% more tokens." });
        rows.Add(new FeatureStatus { Name = "Viewer memory", Level = HealthPolicy.Ok, Text = c.ViewerMemoryLine ?? "" });

        // The first true condition wins. For example, if HttpGet answers with an empty string,
        // tagsText is not null and modelInstalled is false, so the row reads "Model not installed"
        // rather than "Not running".
        if (c.OllamaOn)
        {
            FeatureStatus lo;
            if (!localUsable) lo = new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Off, Text = "Local AI is off. It will not answer; cloud AI is used only." };
            else if (c.NoNetwork) lo = new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Warn, Text = "Checking the local model..." };
            else if (tagsText == null) lo = new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Bad, Text = "Not running. Start Ollama, or turn local AI off." };
            else if ((c.OllamaModel ?? "").Length > 0 && !modelInstalled) lo = new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Bad, Text = "Model not installed: " + (c.OllamaModel ?? "") + "." };
            else if (ollamaRunning) lo = new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Ok, Text = "Ready. Model is loaded in memory." };
            else lo = new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Warn, Text = "Installed. It loads the first time someone asks a question." };
            rows.Add(lo);
        }
        if (c.GroqOn) rows.Add(ProviderHealth(c, "Groq (backup AI)", "groq"));
        if (c.OrOn) rows.Add(ProviderHealth(c, "OpenRouter (backup AI)", "openrouter"));
        rows.Add(SpotifyRow(c.SpotifyConnected, c.SpotifyOn, c.SpotifyExplicit));

        if (c.ClipsOn)
        {
            if (c.NoNetwork) { rows.Add(new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Warn, Text = "Checking Meld Studio..." }); }
            else
            {
                // Port 13376 is handed to the PortOpen callback. The result is also false when the
                // callback is missing or throws.
                bool meldRunning = Port(c, 13376);
                string fmt = string.IsNullOrEmpty(meld.Format) ? "Meld's own format" : meld.Format;
                bool folderGood = meld.Folder.Length > 0 && meld.FolderExists;
                FeatureStatus ci;
                if (!meldRunning) ci = new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Warn, Text = "Meld Studio is not running. A clip needs Meld open on this PC." };
                else if (!folderGood) ci = new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Warn, Text = "Meld Studio connected, but no clip folder is set (or the folder does not exist). Set one in Meld's settings." };
                else ci = new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Ok, Text = "Meld Studio connected. Clips save to " + meld.Folder + " (" + fmt + "). Chat waits up to 20 seconds for the file." };
                // This note is appended whatever level was chosen above, whenever the settings
                // were read and their clipping switch is off.
                if (meld.Read && !meld.Enabled) ci.Text += " Meld's own clipping switch reads off; Stream Aid still tries, because that file is often stale.";
                rows.Add(ci);
            }
        }
        // The Off rows for clips and local AI are added after this one. So a feature's place in
        // the list depends on whether it is switched on.
        if (c.TtsOn) rows.Add(new FeatureStatus { Name = "Spoken replies", Level = HealthPolicy.Ok, Text = "On, using a Windows voice." });
        else rows.Add(new FeatureStatus { Name = "Spoken replies", Level = HealthPolicy.Off, Text = "Off." });
        if (!c.ClipsOn) rows.Add(new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Off, Text = "Off." });
        if (!c.OllamaOn) rows.Add(new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Off, Text = "Off." });

        // Each row becomes one line of the form "Name: word - text", with the level turned into a
        // word by LevelWord. Level 3 on Twitch, for example, gives "Twitch: problem - ...".
        foreach (FeatureStatus row in rows) log.AppendLine(row.Name + ": " + LevelWord(row.Level) + " - " + row.Text);
        // The full report adds a local-time stamp, using the same MinValue fallback as NowUtc. It
        // also adds Twitch and TikTok summaries, the watchdog line, and a line saying request text
        // is left out.
        if (c.Full)
        {
            log.AppendLine();
            DateTime nowLocal = c.NowLocal == DateTime.MinValue ? DateTime.Now : c.NowLocal;
            log.AppendLine("Checked: " + nowLocal.ToString("yyyy-MM-dd HH:mm:ss") + " (local time)");
            log.AppendLine("Twitch account: " + (string.IsNullOrEmpty(c.TwitchAccount) ? "(none)" : c.TwitchAccount) + " | connected: " + c.TwitchConnected);
            log.AppendLine("TikTok link: " + (c.TikTokReaderRunning ? "running" : "off") + ", @" + c.TikTokHandle + ", replies " + (c.RepliesOn ? "on" : "off"));
            log.AppendLine(c.WatchdogLine ?? "");
            log.AppendLine();
            log.AppendLine("Last requests: not included (they can contain question text).");
        }
        report = log.ToString();
        return rows;
    }

    /// <summary>
    /// The NoNetwork flag is set on the caller's own context object and is never reset. Later Build
    /// calls with that same object therefore also skip the network.
    /// </summary>
    internal static List<FeatureStatus> BuildLocal(HealthContext c, out string report)
    {
        // Same rows, same report, zero network. The caller's HttpGet may be non-null; it is ignored.
        if (c == null) { report = ""; return new List<FeatureStatus>(); }
        c.NoNetwork = true;
        return Build(c, out report);
    }

    /// <summary>
    /// The probes read the context's fields when they run, not when they are built, because the
    /// delegates capture the context itself. licensed, localEnabled and meld are fixed at build
    /// time. Unlike Build's variable of the same name, localEnabled here already includes the
    /// fallback-mode check.
    /// </summary>
    internal static List<HealthProbe> BuildProbes(HealthContext c)
    {
        // The panel's probe list, in app order. Each probe owns every network call its row needs.
        // AI route, Licence and Credits are gated on the licence first.
        List<HealthProbe> list = new List<HealthProbe>();
        if (c == null) return list;
        HealthMeldInput meld = c.Meld ?? new HealthMeldInput();
        bool licensed = c.Licensed;
        bool localEnabled = c.OllamaOn && !string.IsNullOrEmpty(c.OllamaUrl ?? "") && !string.IsNullOrEmpty(c.OllamaModel ?? "") && LocalFallbackPolicy.NormalizeMode(c.LocalFallbackMode) != "off";
        if (licensed)
        {
            // This probe fetches only the cloud version URL. It passes false for local running and
            // installed, and takes the real clock rather than NowUtc.
            list.Add(new HealthProbe { Name = "AI route", Run = delegate()
            {
                bool? cloudProbeOk = !string.IsNullOrEmpty(Http(c, c.CloudVersionUrl));
                return ToFeatureStatus("AI route", HealthPolicy.AiRoute(licensed, false, c.CloudFailed, c.LocalActive,
                    c.LocalFallbackMode, c.LocalFailureLimit, c.LastEngine, cloudProbeOk, c.CloudFailedAt, DateTime.UtcNow, false, localEnabled, false));
            } });
            list.Add(new HealthProbe { Name = "Licence", Run = delegate()
            {
                return ToFeatureStatus("Licence", HealthPolicy.Licence(licensed, c.SubscriptionStatus, c.SubscriptionExpires, c.SubscriptionChecked, DateTime.UtcNow, HealthPolicy.SubscriptionRefresh, true));
            } });
            list.Add(new HealthProbe { Name = "Credits", Run = delegate()
            {
                return ToFeatureStatus("Credits", HealthPolicy.Credits(licensed, c.SubscriptionCredits, c.SubscriptionChecked, DateTime.UtcNow, HealthPolicy.SubscriptionRefresh, true));
            } });
        }
        // Without a licence but with usable local AI, the route is judged from the local server
        // alone. Null is passed for the cloud probe, the failure time and the current time.
        if (!licensed && localEnabled)
        {
            list.Add(new HealthProbe { Name = "AI route", Run = delegate()
            {
                string baseUrl = (c.OllamaUrl ?? "").TrimEnd('/');
                string tags = HealthService.Http(c, baseUrl + "/api/tags");
                string ps = HealthService.Http(c, baseUrl + "/api/ps");
                string needle = "\"" + (c.OllamaModel ?? "") + "\"";
                bool installed = !string.IsNullOrEmpty(tags) && tags.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                bool running = !string.IsNullOrEmpty(ps) && ps.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                return ToFeatureStatus("AI route", HealthPolicy.AiRoute(false, running, false, false, c.LocalFallbackMode, c.LocalFailureLimit, "", null, null, null, installed, true, true));
            } });
        }
        // The overlay probe exists only when the overlay runs. It passes true for setting up and
        // false for starting.
        if (c.OverlayRunning)
        {
            list.Add(new HealthProbe { Name = "Overlay", Run = delegate()
            {
                bool reachable = !string.IsNullOrEmpty(Http(c, c.OverlayUrl));
                return ToFeatureStatus("Overlay", HealthPolicy.Overlay(c.OverlayRunning, c.OverlayPort, reachable, true, false));
            } });
        }
        if (c.OllamaOn && localEnabled)
        {
            // This probe matches differently from Build. A regex collects every "name" value from
            // the tags text and requires an exact, case-sensitive match in that list. The ps text
            // is checked with a case-sensitive Contains on the whole name pair.
            list.Add(new HealthProbe { Name = "Local AI (Ollama)", Run = delegate()
            {
                // Installed comes from the tags list, loaded from the ps list.
                string baseUrl = (c.OllamaUrl ?? "").TrimEnd('/');
                string tags = HealthService.Http(c, baseUrl + "/api/tags");
                // A null tags text means the server gave no answer, so the probe stops before the
                // ps request.
                if (tags == null) return new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Bad, Text = "Not running. Start Ollama, or turn it off." };
                List<string> names = (from Match m in Regex.Matches(tags, "\"name\":\"([^\"]+)\"") select m.Groups[1].Value).ToList();
                if ((c.OllamaModel ?? "").Length > 0 && !names.Contains(c.OllamaModel ?? ""))
                    return new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Bad, Text = "Model not installed: " + (c.OllamaModel ?? "") + "." };
                // A null ps text becomes empty so Contains cannot throw. The model then reads as
                // installed but not loaded.
                string ps = HealthService.Http(c, baseUrl + "/api/ps") ?? "";
                if ((c.OllamaModel ?? "").Length > 0 && ps.Contains("\"name\":\"" + (c.OllamaModel ?? "") + "\""))
                    return new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Ok, Text = "Ready. Model is loaded in memory." };
                return new FeatureStatus { Name = "Local AI (Ollama)", Level = HealthPolicy.Warn, Text = "Installed. It loads the first time someone asks a question." };
            } });
        }
        if (c.ClipsOn)
        {
            // Same decision chain as Build's clips row, but the port is checked again on every
            // run. The clip settings are the ones captured when the probes were built.
            list.Add(new HealthProbe { Name = "Clips (Meld Studio)", Run = delegate()
            {
                bool meldRunning = HealthService.Port(c, 13376);
                string fmt = string.IsNullOrEmpty(meld.Format) ? "Meld's own format" : meld.Format;
                bool folderGood = meld.Folder.Length > 0 && meld.FolderExists;
                FeatureStatus ci;
                if (!meldRunning) ci = new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Warn, Text = "Meld Studio is not running. A clip needs Meld open on this PC." };
                else if (!folderGood) ci = new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Warn, Text = "Meld Studio connected, but no clip folder is set (or the folder does not exist). Set one in Meld's settings." };
                else ci = new FeatureStatus { Name = "Clips (Meld Studio)", Level = HealthPolicy.Ok, Text = "Meld Studio connected. Clips save to " + meld.Folder + " (" + fmt + "). Chat waits up to 20 seconds for the file." };
                if (meld.Read && !meld.Enabled) ci.Text += " Meld's own clipping switch reads off; Stream Aid still tries, because that file is often stale.";
                return ci;
            } });
        }
        list.Add(new HealthProbe { Name = "Twitch", Run = delegate()
        {
            string account = c.TwitchAccount ?? "";
            // Live is asked only when an account name exists, so an empty account always reads as
            // not live.
            bool live = account.Length > 0 && HealthService.Live(c, account);
            return HealthService.TwitchRow(account, c.TwitchConnected, c.TwitchSendBroken, live);
        } });
        list.Add(new HealthProbe { Name = "TikTok link", Run = delegate() { return HealthService.TikTokRow(c.TikTokLoggedIn, c.TikTokPaused, c.TikTokReaderExists, c.TikTokAlive, c.TikTokRoomLive, c.TikTokCanPost, c.TikTokRetrying, c.TikTokRetrySeconds, c.TikTokHandle, c.TikTokPostReason, c.TikTokStarting); } });
        list.Add(new HealthProbe { Name = "Song requests (Spotify)", Run = delegate() { return HealthService.SpotifyRow(c.SpotifyConnected, c.SpotifyOn, c.SpotifyExplicit); } });
        return list;
    }

    /// <summary>
    /// Returns null for a null context, a missing callback, an empty URL, or an exception from the
    /// callback. The default timeout of 600 is passed through to HttpGet unchanged. Callers treat
    /// null, and usually empty, as unreachable.
    /// </summary>
    static string Http(HealthContext c, string url, int timeout = 600)
    {
        try { return c != null && c.HttpGet != null && !string.IsNullOrEmpty(url) ? c.HttpGet(url, timeout) : null; }
        catch { return null; }
    }
    /// <summary>
    /// Port and Live swallow callback exceptions and report false, so a failing check reads the
    /// same as a closed port or an offline channel.
    /// </summary>
    static bool Port(HealthContext c, int port)
    {
        try { return c != null && c.PortOpen != null && c.PortOpen(port); } catch { return false; }
    }
    static bool Live(HealthContext c, string account)
    {
        try { return c != null && c.TwitchLive != null && c.TwitchLive(account); } catch { return false; }
    }

    /// <summary>
    /// The first non-null provider entry whose Tag equals the tag exactly is used. A missing entry
    /// and a missing key give the same level-3 row.
    /// </summary>
    static FeatureStatus ProviderHealth(HealthContext c, string name, string tag)
    {
        HealthProviderInput pi = null;
        if (c.Providers != null) foreach (HealthProviderInput x in c.Providers) if (x != null && x.Tag == tag) { pi = x; break; }
        if (pi == null || !pi.KeyPresent) return new FeatureStatus { Name = name, Level = HealthPolicy.Bad, Text = "No key entered. This optional legacy provider is not configured." };
        DateTime now = c.NowUtc == DateTime.MinValue ? DateTime.UtcNow : c.NowUtc;
        // A success within 30 minutes beats a recent failure. With an answer 5 minutes ago and a
        // failure 1 minute ago, the row reads "Working. Last answer 5 min ago." When both are
        // older than 30 minutes it reads "Key saved. Not used yet."
        if (pi.LastOk != DateTime.MinValue && (now - pi.LastOk).TotalMinutes < 30)
            return new FeatureStatus { Name = name, Level = HealthPolicy.Ok, Text = "Working. Last answer " + AgoShort(now - pi.LastOk) + " ago." };
        if (pi.LastFail != DateTime.MinValue && (now - pi.LastFail).TotalMinutes < 30)
            return new FeatureStatus { Name = name, Level = HealthPolicy.Warn, Text = "Last request failed. It will be retried." };
        return new FeatureStatus { Name = name, Level = HealthPolicy.Warn, Text = "Key saved. Not used yet." };
    }

    internal static FeatureStatus TwitchRow(string account, bool connected, bool sendBroken, bool live = false)
    {
        // The board's twitch line, folded into a FeatureStatus.
        return ToFeatureStatus("Twitch", HealthPolicy.Twitch(account, connected, sendBroken, live));
    }

    internal static FeatureStatus TikTokRow(bool loggedIn, bool paused, bool readerExists, bool alive, bool roomLive, bool canPost, bool retrying, int retrySeconds, string handle, string postReason, bool starting = false)
    {
        // The board's tiktok line, folded into a FeatureStatus.
        return ToFeatureStatus("TikTok link", HealthPolicy.TikTok(loggedIn, paused, readerExists, alive, roomLive, canPost, retrying, retrySeconds, handle, postReason, starting));
    }

    /// <summary>
    /// The explicit setting changes only the text of the connected row, which is level 1 either
    /// way.
    /// </summary>
    internal static FeatureStatus SpotifyRow(bool connected, bool on, bool explicitOn)
    {
        // Spotify is optional: the row is off until song requests are switched on.
        if (!on) return new FeatureStatus { Name = "Song requests (Spotify)", Level = HealthPolicy.Off,
            Text = connected ? "Song requests are off. Spotify is optional until you switch requests on."
                : "Not connected (optional). Connect it on Connections." };
        if (!connected) return new FeatureStatus { Name = "Song requests (Spotify)", Level = HealthPolicy.Warn,
            Text = "Song requests are on, but Spotify is not connected. Connect it on Connections." };
        return new FeatureStatus { Name = "Song requests (Spotify)", Level = HealthPolicy.Ok,
            Text = explicitOn ? "Connected and allowed. Viewers can request songs with " + TriggerCommand.Get() + " play."
                : "Connected and allowed. Explicit songs are blocked. " + TriggerCommand.Get() + " play works." };
    }

    /// <summary>
    /// A null status gives level 0 and empty text, which LevelWord reports as "off".
    /// </summary>
    internal static FeatureStatus ToFeatureStatus(string name, HealthStatus status)
    {
        return new FeatureStatus
        {
            Name = name,
            Level = status != null ? status.Level : HealthPolicy.Off,
            Text = status != null ? status.Text : ""
        };
    }

    /// <summary>
    /// Values are truncated, not rounded: 59.9 minutes gives "59 min" and 90 minutes gives "1 h". A
    /// negative span also gives "under a minute".
    /// </summary>
    static string AgoShort(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return "under a minute";
        if (t.TotalMinutes < 60) return ((int)t.TotalMinutes) + " min";
        return ((int)t.TotalHours) + " h";
    }

    /// <summary>
    /// Level 0 and any unlisted value both read "off".
    /// </summary>
    static string LevelWord(int level)
    {
        switch (level)
        {
            case HealthPolicy.Ok: return "working";
            case HealthPolicy.Warn: return "check";
            case HealthPolicy.Bad: return "problem";
            default: return "off";
        }
    }
}

/// <summary>
/// A null handle is stored as an empty string. Empty is one shared instance that is not running and
/// has no handle.
/// </summary>
internal sealed class TikTokSessionSnapshot
{
    internal readonly bool Running;
    internal readonly string Handle;
    internal TikTokSessionSnapshot(bool running, string handle) { Running = running; Handle = handle ?? ""; }
    internal static readonly TikTokSessionSnapshot Empty = new TikTokSessionSnapshot(false, "");
}

/// <summary>
/// Null account and error become empty strings, so readers never need a null check. The capture
/// time is stored as given.
/// </summary>
internal sealed class TwitchStatus
{
    internal readonly string Account;
    internal readonly bool Connected;
    internal readonly bool SendBroken;
    internal readonly DateTime CapturedUtc;
    internal readonly string Error;
    internal TwitchStatus(string account, bool connected, bool sendBroken, DateTime capturedUtc, string error)
    {
        Account = account ?? ""; Connected = connected; SendBroken = sendBroken; CapturedUtc = capturedUtc; Error = error ?? "";
    }
    /// <summary>No account and no connection, as before any sign-in.</summary>
    internal static readonly TwitchStatus NotSetUp = new TwitchStatus("", false, false, DateTime.MinValue, "");
}

/// <summary>
/// Immutable snapshot in groups: reader fields, sender fields, a second set prefixed Active, and
/// the session pair. Every string field is stored as empty rather than null.
/// </summary>
internal sealed class TikTokStatus
{
    internal readonly DateTime CapturedUtc;
    internal readonly string Error;
    internal readonly bool ReaderExists;
    internal readonly bool Alive;
    internal readonly bool RoomLive;
    internal readonly bool Retrying;
    internal readonly int RetrySeconds;
    internal readonly bool JustStarted;
    internal readonly DateTime LastChatUtc;
    internal readonly bool WatchdogGaveUp;
    internal readonly int RestartsUsed;
    internal readonly double FrozenSeconds;
    internal readonly string ReadingAs;
    internal readonly bool SenderExists;
    internal readonly bool SenderCanSend;
    internal readonly bool SenderRoomLive;
    internal readonly string SenderReplyingAs;
    internal readonly string SenderLastProblem;
    internal readonly string SenderLastNote;
    internal readonly string PostReason;
    internal readonly bool ActiveReaderExists;
    internal readonly bool ActiveAlive;
    internal readonly bool ActiveRoomLive;
    internal readonly bool ActiveRetrying;
    internal readonly int ActiveRetrySeconds;
    internal readonly bool ActiveJustStarted;
    internal readonly DateTime ActiveLastChatUtc;
    internal readonly bool ActiveWatchdogGaveUp;
    internal readonly int ActiveRestartsUsed;
    internal readonly double ActiveFrozenSeconds;
    internal readonly bool ActiveBrowserRunning;
    internal readonly string ActiveReadingAs;
    internal readonly string ActiveReplyingAs;
    internal readonly bool SessionRunning;
    internal readonly string SessionHandle;
    /// <summary>
    /// All 35 values are positional. Many neighbouring parameters share the same bool or int type,
    /// so swapping two of them still compiles; callers must keep this order.
    /// </summary>
    internal TikTokStatus(DateTime capturedUtc, string error, bool readerExists, bool alive, bool roomLive,
        bool retrying, int retrySeconds, bool justStarted, DateTime lastChatUtc, bool watchdogGaveUp,
        int restartsUsed, double frozenSeconds, string readingAs, bool senderExists, bool senderCanSend,
        bool senderRoomLive, string senderReplyingAs, string senderLastProblem, string senderLastNote, string postReason,
        bool activeReaderExists, bool activeAlive, bool activeRoomLive, bool activeRetrying, int activeRetrySeconds,
        bool activeJustStarted, DateTime activeLastChatUtc, bool activeWatchdogGaveUp, int activeRestartsUsed,
        double activeFrozenSeconds, bool activeBrowserRunning, string activeReadingAs, string activeReplyingAs,
        bool sessionRunning, string sessionHandle)
    {
        CapturedUtc = capturedUtc; Error = error ?? "";
        ReaderExists = readerExists; Alive = alive; RoomLive = roomLive; Retrying = retrying; RetrySeconds = retrySeconds;
        JustStarted = justStarted; LastChatUtc = lastChatUtc; WatchdogGaveUp = watchdogGaveUp; RestartsUsed = restartsUsed;
        FrozenSeconds = frozenSeconds; ReadingAs = readingAs ?? "";
        SenderExists = senderExists; SenderCanSend = senderCanSend; SenderRoomLive = senderRoomLive; SenderReplyingAs = senderReplyingAs ?? ""; SenderLastProblem = senderLastProblem ?? ""; SenderLastNote = senderLastNote ?? ""; PostReason = postReason ?? "";
        ActiveReaderExists = activeReaderExists; ActiveAlive = activeAlive; ActiveRoomLive = activeRoomLive; ActiveRetrying = activeRetrying; ActiveRetrySeconds = activeRetrySeconds;
        ActiveJustStarted = activeJustStarted; ActiveLastChatUtc = activeLastChatUtc; ActiveWatchdogGaveUp = activeWatchdogGaveUp; ActiveRestartsUsed = activeRestartsUsed; ActiveFrozenSeconds = activeFrozenSeconds;
        ActiveBrowserRunning = activeBrowserRunning; ActiveReadingAs = activeReadingAs ?? ""; ActiveReplyingAs = activeReplyingAs ?? "";
        SessionRunning = sessionRunning; SessionHandle = sessionHandle ?? "";
    }
}
