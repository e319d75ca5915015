/*
 * Drives the health page of the settings window. A pass first copies the current settings into a
 * HealthInputs snapshot. It then shows the quick local checks at once on the UI thread and runs
 * the network probes one by one on a pool thread. Each probe result is posted back with
 * BeginInvoke, and FinishHealth closes the pass. The flags healthBusy and healthRefreshPending let
 * only one pass run at a time and queue one more when requests arrive during a pass. Row controls
 * are kept in healthRowsByName by feature name and reused between passes. The rest are small
 * helpers for logs, key files, ports and HTTP, plus help topics, guides, the what's-new note and
 * the feedback e-mail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.UI.Notifications;
using System.Web.Script.Serialization;

partial class ConfigEditor
{
    /// <summary>
    /// Rebuilds the row list from lastStatuses. It reuses existing row controls by name, disposes
    /// rows whose feature has gone, orders children worst level first and sizes the container to
    /// the total row height.
    /// </summary>
    void RenderHealthRows(int width)
    {
        if (healthRows == null) return;
        int y = 0;
        var ordered = new List<FeatureStatus>(lastStatuses);
        // Sorting is descending by Level, so level 3 rows come before 2, 1 and 0. List.Sort is not
        // stable, so rows of equal level keep no fixed order between passes.
        ordered.Sort((a, b) => b.Level.CompareTo(a.Level)); // worst first
        // Null and unnamed features both map to the empty-string key, and items with the same name
        // share one row, which shows whichever was applied last.
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (FeatureStatus item in ordered)
            if (item != null) live.Add(item.Name ?? "");

        // Stale names are collected first because removing entries from healthRowsByName while
        // enumerating its Keys would throw.
        var stale = new List<string>();
        foreach (string name in healthRowsByName.Keys)
            if (!live.Contains(name)) stale.Add(name);
        for (int i = 0; i < stale.Count; i++)
        {
            string name = stale[i];
            HealthRow old;
            if (!healthRowsByName.TryGetValue(name, out old)) continue;
            // The row leaves the container before it is disposed, and its dictionary entry is
            // dropped so no later pass or probe update can reuse a disposed control.
            healthRows.Controls.Remove(old.Row);
            old.Row.Dispose();
            healthRowsByName.Remove(name);
        }

        int index = 0;
        foreach (FeatureStatus item in ordered)
        {
            if (item == null) continue;
            string name = item.Name ?? "";
            HealthRow row;
            if (!healthRowsByName.TryGetValue(name, out row))
            {
                row = CreateHealthRow();
                healthRowsByName[name] = row;
                healthRows.Controls.Add(row.Row);
            }
            ApplyHealthRow(row, item, width);
            // SetChildIndex is called only when the position differs, so an unchanged order causes
            // no extra relayout.
            if (healthRows.Controls.GetChildIndex(row.Row) != index)
                healthRows.Controls.SetChildIndex(row.Row, index);
            y += row.Row.Height;
            index++;
        }
        // Example: three rows of 30 px give y = 90 and a height of 92; with no rows the height
        // stays at the 32 px floor.
        healthRows.Height = Math.Max(32, y + 2);
    }

    /// <summary>
    /// Runs when the page opens. In no-network test mode nothing starts, not even the timer. In UI
    /// test mode the timer is synced but no pass runs.
    /// </summary>
    void StartHealth()
    {
        if (NoNetworkTest) return;
        SyncHealthTimer();
        if (UiTest) return;
        // The clock is already running (SyncHealthTimer starts it whenever the Health tab is open), but on a
        // clean open we still run one pass up front so the page is populated before the first tick.
        if (healthPage != null && tabs != null && tabs.SelectedTab == healthPage)
            RunHealthChecks(false);
    }

    /// <summary>
    /// The timer runs only while the Health tab is selected and network tests are allowed, so this
    /// must be called again whenever the tab or that mode changes.
    /// </summary>
    void SyncHealthTimer()
    {
        if (healthTimer == null) return;
        if (NoNetworkTest)
        {
            healthTimer.Stop();
        }
        else if (healthPage != null && tabs != null && tabs.SelectedTab == healthPage)
            healthTimer.Start();
        else
            healthTimer.Stop();
    }

    /// <summary>
    /// Runs one health pass: local rows first, then network probes in the background. The full flag
    /// travels in the inputs and on to FinishHealth for the timing log.
    /// </summary>
    void RunHealthChecks(bool full)
    {
        bool noNetwork = NoNetworkTest;
        // A request during a running pass only sets the pending flag. FinishHealth then runs
        // exactly one more pass, always a non-full one, however many requests arrived.
        if (healthBusy)
        {
            healthRefreshPending = true;
            return;
        }
        healthBusy = true;
        healthRefreshPending = false;

        // The same stopwatch reaches FinishHealth, so both log lines measure from the start of
        // this pass.
        var started = Stopwatch.StartNew();
        // Control values are read here on the UI thread, and the pool thread below only runs the
        // probes built from them.
        var inputs = new HealthInputs
        {
            GeminiOn = chkGeminiOn.Checked,
            GroqOn = chkGroqOn.Checked,
            OrOn = chkOrOn.Checked,
            OllamaOn = chkOllamaOn.Checked,
            LocalFallbackMode = LocalFallbackModeValue(),
            LocalFailureLimit = LocalFailureLimitValue(),
            SpotifyOn = chkSpotifyOn.Checked,
            SpotifyExplicit = chkSpotifyExplicit.Checked,
            ClipsOn = chkClipsOn.Checked,
            TtsOn = chkTtsOn.Checked,
            OverlayOn = chkOverlayOn != null && chkOverlayOn.Checked,
            OllamaUrl = txtOllamaUrl.Text.Trim(),
            OllamaModel = txtOllamaModel.Text.Trim(),
            DataDir = Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim()),
            DiagFile = Environment.ExpandEnvironmentVariables((diagFile ?? "").Trim()),
            Full = full,
        };
        var context = CaptureHealthContext(inputs);

        // Local checks are synchronous and quick; show them first.
        List<FeatureStatus> items;
        string report;
        // Any exception from the local checks becomes a single level-3 row, so the page still
        // shows a result and a report.
        try { items = BuildLocalFeatureStatuses(context, out report); }
        catch
        {
            items = new List<FeatureStatus> {
                new FeatureStatus { Name="Health checks", Level=3, Text="Could not run the local checks." },
            };
            report = "Health checks could not run.";
        }
        // finish is false, so healthBusy stays set until the network probes end.
        ShowHealth(items, report, full, false);
        HealthLog("health first-row ms=" + started.ElapsedMilliseconds);

        // With network tests off, the pass ends after the local rows and clears the busy flag
        // here; FinishHealth is not called.
        if (noNetwork)
        {
            healthBusy = false;
            return;
        }

        List<HealthProbe> probes;
        // If the probes cannot be built, the list is empty and the worker goes straight to the
        // finally block.
        try { probes = BuildHealthProbes(context); }
        catch { probes = new List<HealthProbe>(); }
        // Probes run in sequence on a pool thread, and each result is posted to the UI thread as
        // soon as it exists, so rows update one at a time.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                foreach (var probe in probes)
                {
                    FeatureStatus item = probe.Run();
                    // Without a window handle there is nowhere to post, so the result is dropped
                    // and the loop moves on.
                    if (!IsHandleReady(this)) continue;
                    try
                    {
                        BeginInvoke(new Action<FeatureStatus>(UpdateHealthProbe), item);
                    }
                    catch
                    {
                        // A failing BeginInvoke means the window is going away. Probing stops and
                        // the finally block settles the busy flag.
                        return;
                    }
                }
            }
            finally
            {
                // Every pass ends here. Either FinishHealth is posted and clears healthBusy on the
                // UI thread, or the flag is cleared directly, so later requests are not queued
                // forever.
                if (!IsHandleReady(this))
                {
                    healthBusy = false;
                }
                else
                {
                    try
                    {
                        BeginInvoke(new Action<Stopwatch, bool>(FinishHealth), started, full);
                    }
                    catch
                    {
                        healthBusy = false;
                    }
                }
            }
        });
    }

    // Timing of the local checks versus the network checks, so a slow pass can be traced.
    static void HealthLog(string line)
    {
        // Appends a local-time stamped line to health_timing.log in a Stream Aid folder under
        // roaming AppData, creating the folder first. Any error is swallowed so logging never
        // breaks a pass.
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "health_timing.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n");
        }
        catch { }
    }

    // Re-run the checks because something changed. Several can change in a burst, so requests are coalesced:
    // the health passes run one at a time and a request that arrives mid-pass is queued for one more pass.
    // The edge throttle drops the event flood.
    internal static void RequestHealthRefresh()
    {
        // Current is the open editor; with no window the request is ignored.
        ConfigEditor form = Current;
        if (form == null) return;
        DateTime now = DateTime.UtcNow;
        // The type lock makes the throttle's check-and-set atomic across threads. Requests within
        // 250 ms of the last accepted one are dropped, so of requests at 0, 100 and 300 ms only 0
        // and 300 go through.
        lock (typeof(ConfigEditor))
        {
            if ((now - lastHealthRefreshRequest).TotalMilliseconds < 250) return;
            lastHealthRefreshRequest = now;
        }
        // The refresh is marshalled to the UI thread, and a failure to post (no handle or a
        // closing window) is ignored.
        try { form.BeginInvoke((Action)form.RefreshHealthAfterPoolChange); } catch { }
    }

    /// <summary>
    /// Merges one network result into lastStatuses by exact name, replacing the local entry or
    /// appending a new one. It then updates that feature's row or creates one at the end of the
    /// container.
    /// </summary>
    void UpdateHealthProbe(FeatureStatus item)
    {
        if (item == null) return;
        item = WithHealthAction(item);
        bool replaced = false;
        for (int i = 0; i < lastStatuses.Count; i++)
        {
            if (string.Equals(lastStatuses[i].Name, item.Name, StringComparison.Ordinal))
            {
                // The report's line for this row follows the network result, so Copy report
                // copies what the page shows.
                txtHealthReport.Text = txtHealthReport.Text.Replace(ReportLine(lastStatuses[i]), ReportLine(item));
                lastStatuses[i] = item;
                replaced = true;
                break;
            }
        }
        if (!replaced) lastStatuses.Add(item);
        HealthRow row;
        string key = item.Name ?? "";
        if (!healthRowsByName.TryGetValue(key, out row))
        {
            row = CreateHealthRow();
            healthRowsByName[key] = row;
            healthRows.Controls.Add(row.Row);
        }
        ApplyHealthRow(row, item, healthRows.Width);
    }

    /// <summary>
    /// Counts items at level 2 or above. The worst level picks amber or red, and a feature name is
    /// shown only when exactly one item needs attention.
    /// </summary>
    void UpdateHealthBanner(List<FeatureStatus> items)
    {
        if (healthBanner == null || lblHealthBanner == null) return;
        int worst = 0;
        int problemCount = 0;
        string firstProblem = "";
        foreach (FeatureStatus item in items)
        {
            if (item == null) continue;
            if (item.Level < 2) continue;
            problemCount++;
            // Strict greater-than keeps the first item seen at the worst level. Example: one
            // level-2 item named Twitch gives "1 thing needs attention - Twitch." in warning
            // colours, while levels 2, 3, 3 give "3 things need attention." in error colours.
            if (item.Level > worst)
            {
                worst = item.Level;
                firstProblem = item.Name;
            }
        }
        if (problemCount == 0)
        {
            // One green banner says the whole app is fine; the checklist below says what is behind it.
            healthBanner.BackColor = Theme.OkBg;
            lblHealthBanner.ForeColor = Theme.OkText;
            lblHealthBanner.Text = "Everything is working";
        }
        else
        {
            string message = problemCount == 1
                ? "1 thing needs attention"
                : problemCount + " things need attention";
            healthBanner.BackColor = worst >= 3 ? Theme.ErrBg : Theme.WarnBg;
            lblHealthBanner.ForeColor = worst >= 3 ? Theme.ErrText : Theme.WarnText;
            lblHealthBanner.Text = problemCount == 1 && firstProblem.Length > 0
                ? message + " - " + firstProblem + "."
                : message + ".";
        }
        healthBanner.Invalidate();
    }

    /// <summary>
    /// Closes a pass on the UI thread. The banner, layout and checklist are refreshed from
    /// lastStatuses, which now hold the network results merged in by UpdateHealthProbe.
    /// </summary>
    void FinishHealth(Stopwatch started, bool full)
    {
        HealthLog("health full ms=" + started.ElapsedMilliseconds + " full=" + (full ? "1" : "0"));
        lblHealthUpdated.Text = "Updated " + DateTime.Now.ToString("h:mm:ss tt") + ". Checks every 15 seconds while this tab is open.";
        UpdateHealthBanner(lastStatuses);
        LayoutHealth();
        RefreshChecklist(lastStatuses);
        // This must be cleared before the re-run below; otherwise the queued pass would only set
        // the pending flag again and never run.
        healthBusy = false;
        RefreshRailStatus();
        if (healthRefreshPending)
        {
            healthRefreshPending = false;
            RunHealthChecks(false);
        }
    }

    /// <summary>
    /// Stores the given list itself as lastStatuses, so later probe updates change this same list.
    /// It then refreshes the dashboard, report, banner, alerts, checklist and rail from it.
    /// </summary>
    void ShowHealth(List<FeatureStatus> items, string report, bool full, bool finish = true)
    {
        lastStatuses = items;
        dashboardStatusAt = DateTime.Now;
        try { if (dashboardGrid != null && !dashboardGrid.IsDisposed) dashboardGrid.RefreshData(); } catch { }
        lblHealthUpdated.Text = "Showing local status. Checking the network...";
        if (!string.IsNullOrEmpty(report)) txtHealthReport.Text = report;
        UpdateHealthBanner(items);
        // Feature alerts come from the engine's own snapshot when an engine exists, and from the
        // page items otherwise.
        UpdateFeatureAlerts(Engine != null ? Engine.StatusSnapshot() : items); // the one alert, from the service
        LayoutHealth();
        RefreshChecklist(items);
        RefreshRailStatus();
        // Callers that pass finish false, as RunHealthChecks does, keep the pass marked busy.
        if (finish) healthBusy = false;
    }

    /// <summary>
    /// A null status becomes level 0, shown as off, with empty text.
    /// </summary>
    static FeatureStatus ToFeatureStatus(string name, HealthStatus status)
    {
        return new FeatureStatus
        {
            Name = name,
            Level = status != null ? status.Level : 0,
            Text = status != null ? status.Text : "",
        };
    }

    /// <summary>
    /// Levels map 1 to ok, 2 to warning and 3 to error colours; 0 and any other value use the
    /// disabled colour, as LevelWord does with its words.
    /// </summary>
    static Color LevelColor(int level)
    {
        if (level == 1) return Theme.OkText;
        if (level == 2) return Theme.WarnText;
        if (level == 3) return Theme.ErrText;
        return Theme.Disabled;
    }

    // One report line, as HealthService.Build writes it.
    static string ReportLine(FeatureStatus item)
    {
        return item.Name + ": " + LevelWord(item.Level) + " - " + item.Text;
    }

    static string LevelWord(int level)
    {
        if (level == 1) return "working";
        if (level == 2) return "check";
        if (level == 3) return "problem";
        return "off";
    }

    /// <summary>
    /// Values are truncated, not rounded: 59.9 minutes gives "59 min" and 150 minutes gives "2 h".
    /// </summary>
    static string Ago(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return "under a minute";
        if (t.TotalMinutes < 60) return ((int)t.TotalMinutes) + " min";
        return ((int)t.TotalHours) + " h";
    }

    /// <summary>
    /// Formats the watchdog line from the current TikTok platform status.
    /// </summary>
    string WatchdogLine()
    {
        return WatchdogLine(ReadTikTokPlatformStatus());
    }

    // The watchdog line for the active TikTok reader, or a plain "off" when no reader is running.
    static string WatchdogLine(TikTokStatus tik)
    {
        try
        {
            // No status or no active reader gives a fixed off line.
            if (tik == null || !tik.ActiveReaderExists) return "Watchdog : off, last chat unknown, restarts used 0 of 3";
            double age = (DateTime.UtcNow - tik.ActiveLastChatUtc).TotalSeconds;
            // A last-chat time ahead of the clock is shown as zero age rather than a negative one.
            if (age < 0) age = 0;
            return "Watchdog : " + (tik.ActiveRoomLive ? "live" : "not live") + ", last chat " + ChatTraffic.Age(age) + " ago, restarts used " + tik.ActiveRestartsUsed + " of 3" + (tik.ActiveWatchdogGaveUp ? " (gave up - press Connect TikTok)" : "");
        }
        catch { return "Watchdog : could not read"; }
    }

    // The last lines of a log, newest last.
    static string[] RecentLines(string file, int max)
    {
        try
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new string[0];
            string[] all = File.ReadAllLines(file);
            return all.Skip(Math.Max(0, all.Length - max)).ToArray();
        }
        catch { return new string[0]; }
    }

    // Lines start with a timestamp, followed by " |".
    static DateTime LineTime(string line)
    {
        DateTime t;
        // Only the text before the first " |" is parsed, as UTC. A missing separator, a separator
        // at position 0 or an unparsable stamp gives DateTime.MinValue.
        int end = line.IndexOf(" |", StringComparison.Ordinal);
        if (end <= 0) return DateTime.MinValue;
        return DateTime.TryParse(line.Substring(0, end),
            null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out t) ? t : DateTime.MinValue;
    }

    static DateTime LastTime(string[] lines, Func<string, bool> match)
    {
        // Returns the latest timestamp among matching lines rather than that of the last one in
        // the file, or MinValue when none match or none parse.
        DateTime best = DateTime.MinValue;
        foreach (string l in lines)
            if (match(l)) { DateTime t = LineTime(l); if (t > best) best = t; }
        return best;
    }

    static string LastLine(string[] lines, Func<string, bool> match)
    {
        // Returns the last matching line in file order, or null when none match.
        string best = null;
        foreach (string l in lines) if (match(l)) best = l;
        return best;
    }

    // Whether the JSON file holds a non-empty api_key.
    static bool KeyPresent(string dataDir, string file)
    {
        // A missing file, unreadable JSON, a null key or a whitespace-only key all give false.
        try
        {
            string path = Path.Combine(dataDir ?? "", file);
            if (!File.Exists(path)) return false;
            var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            return o != null && o.ContainsKey("api_key") && o["api_key"] != null && o["api_key"].ToString().Trim().Length > 0;
        }
        catch { return false; }
    }

    static string ReadFileOrEmpty(string path)
    {
        // A missing file and a read error both give an empty string.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch { return ""; }
    }

    /// <summary>
    /// Waits at most 600 ms for a loopback TCP connection. A timeout, a refusal or any socket error
    /// gives false, and the client is disposed either way.
    /// </summary>
    static bool PortOpen(int port)
    {
        try
        {
            using (var c = new System.Net.Sockets.TcpClient())
            {
                IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                bool ok = r.AsyncWaitHandle.WaitOne(600);
                if (!ok) return false;
                c.EndConnect(r);
                return c.Connected;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Uses a 2 second timeout.
    /// </summary>
    static string HttpGetQuick(string url) { return HttpGetQuick(url, 2000); }

    /// <summary>
    /// Both timeouts are floored at 100 ms. Any failure, including an error status that makes
    /// GetResponse throw, returns null, and the body is always decoded as UTF-8.
    /// </summary>
    static string HttpGetQuick(string url, int timeoutMs)
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = Math.Max(100, timeoutMs);
            req.ReadWriteTimeout = Math.Max(100, timeoutMs);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds a help key from a page title. It lowercases, keeps letters and digits and turns each
    /// run of other characters into one hyphen. "Answers &gt; AI" becomes "page.answers-ai", and an
    /// empty or all-symbol title gives "page.unknown".
    /// </summary>
    internal static string HelpTopicKeyForPage(string title)
    {
        string lower = (title ?? "").Trim().ToLowerInvariant();
        var key = new StringBuilder();
        bool separator = false;
        foreach (char ch in lower)
        {
            if (char.IsLetterOrDigit(ch))
            {
                key.Append(ch);
                separator = false;
                continue;
            }
            // The length check stops a leading hyphen, and the separator flag collapses runs; a
            // trailing hyphen is trimmed below.
            if (key.Length > 0 && !separator)
            {
                key.Append('-');
                separator = true;
            }
        }
        string stem = key.ToString().Trim('-');
        return "page." + (stem.Length == 0 ? "unknown" : stem);
    }

    /// <summary>
    /// Titles differing only in case or punctuation share one key, so a later registration
    /// overwrites the earlier title and body.
    /// </summary>
    internal static void RegisterHelpTopic(string title, string body)
    {
        string key = HelpTopicKeyForPage(title);
        // HelpTopicBodies is the lock for both dictionaries, so a title and its body are always
        // written and read as a pair.
        lock (HelpTopicBodies) { HelpTopicTitles[key] = title ?? ""; HelpTopicBodies[key] = body ?? ""; }
    }

    internal static string HelpTopicBody(string key)
    {
        string body;
        lock (HelpTopicBodies) { return HelpTopicBodies.TryGetValue(key ?? "", out body) ? body : ""; }
    }

    /// <summary>
    /// An unknown key shows a dialog titled Help with an empty body. The default trigger in the
    /// text is replaced at display time with the current trigger command.
    /// </summary>
    void ShowHelpTopic(string key)
    {
        string title = "";
        string body = "";
        lock (HelpTopicBodies)
        {
            HelpTopicTitles.TryGetValue(key ?? "", out title);
            HelpTopicBodies.TryGetValue(key ?? "", out body);
        }
        // TryGetValue leaves the out value null when the key is missing.
        if (body == null) body = "";
        LastHelpTopicTitle = string.IsNullOrEmpty(title) ? "Help" : title;
        LastHelpTopicBody = ReplaceIgnoreCase(body, "!ai", TriggerCommand.Get());
        UiDialog.Info(this, LastHelpTopicTitle, LastHelpTopicBody);
    }

    /// <summary>
    /// Guide texts are written with the default !ai trigger and rewritten at the end when the
    /// configured trigger differs.
    /// </summary>
    List<Guide> BuildGuides()
    {
        var list = new List<Guide>();
        list.Add(new Guide("Start here", string.Join("\r\n", new[] {
            "Stream Aid answers chat questions for you.",
            "",
            "The quickest way to check it works: open the Test Chat panel at the bottom (press Show chat if it is hidden), type a question and press Enter. Nothing is posted to your chat - it is just a rehearsal.",
            "",
            "There are four things worth doing once:",
            "  1. Connect Twitch (2 minutes).",
            "  2. Local AI is optional; cloud answers only need a licence.",
            "  3. Connect TikTok, if you stream there too (optional).",
            "  4. Start a free trial if you want cloud answers (optional, 2 minutes).",
            "",
            "Open the Health tab to see what is connected and what still needs attention.",
        })));

        list.Add(new Guide("Connect Twitch", string.Join("\r\n", new[] {
            "Takes about 2 minutes. You need your Twitch login.",
            "",
            "  1. Open Connections and press Connect Twitch.",
            "  2. A short code appears. It is already copied to your clipboard.",
            "  3. Press Open Twitch. It opens in Stream Aid's own window.",
            "  4. Log in to Twitch if it asks.",
            "  5. Paste the code into the box on the Twitch page and approve.",
            "  6. Come back to Stream Aid. Within a few seconds it says: Connected as <your name>.",
            "",
            "If the code expires: press Connect Twitch again for a fresh one. Codes last 5 minutes.",
            "If it does not connect: check you pasted the code exactly, then try again.",
            "",
            "To stop answering in Twitch chat, press Remove account on Connections.",
        })));

        list.Add(new Guide("Local AI (Ollama, optional)", string.Join("\r\n", new[] {
            "The local AI writes the answers on your own PC. It is free and works without internet once set up.",
            "",
            "The Stream Aid installer installs Ollama and downloads the model, so normally there is nothing to do here.",
            "",
            "To check it is running:",
            "  1. Open the Health tab.",
            "  2. Look at the Local AI row. Green means it is loaded and ready.",
            "",
            "If it says the local AI is not running:",
            "  1. Open the Start menu, type Ollama and press Enter. A small icon appears near the clock.",
            "  2. Wait 10 seconds, then reopen Stream Aid.",
            "",
            "The fields on Answers > AI are for changing which model or how much of your graphics card it uses. You do not need to change them.",
        })));

        list.Add(new Guide("Connect TikTok", string.Join("\r\n", new[] {
            "TikTok needs you to log in once. The same TikTok account reads the chat and posts replies.",
            "It uses Microsoft Edge, which comes with Windows.",
            "",
            "  1. Open Connections and open the TikTok section.",
            "  2. Type the TikTok username you stream from, for example yourname.",
            "  3. Press Start reading TikTok, then Log in to TikTok.",
            "  4. Scan the QR code with TikTok on your phone. You only do this once.",
            "  5. Comment something in your TikTok live chat to test it.",
            "",
            "The account joins your live once each time the app starts. You will see that join line in chat.",
            "",
            "To reply in chat, tick \"Let Stream Aid reply in chat\". The account you signed in with posts the replies.",
            "That can be the same account you stream from; Stream Aid will try it. If TikTok accepts the post",
            "but the reply does not appear in the chat, the card says \"TikTok accepted it but it did not appear",
            "in the chat\" instead of pretending it worked.",
            "If you want a separate sender, tick \"Use a different TikTok account for replies\" and log in that",
            "account there. The first account still reads the chat, and the live is still joined once.",
            "",
            "If the login expires, the app says so and asks you to log in again.",
            "TikTok may not show automated replies from the streaming account. The card tells you whether the last one appeared; treat this part as experimental.",
            "",
            "That is all: there is nothing else to install and no port to set.",
        })));

        list.Add(new Guide("Song requests (optional)", string.Join("\r\n", new[] {
            "Song requests let viewers ask for music with !ai play <song>. They need Spotify Premium, and your own free Spotify developer app.",
            "",
            "  1. Go to developer.spotify.com/dashboard in your browser and log in.",
            "  2. Press Create app. Name it anything, for example Stream Aid.",
            "  3. Under Redirect URIs, add exactly: http://127.0.0.1:8888/callback",
            "     It must match exactly. Tick Web API, accept the terms and save.",
            "  4. Open the app's Settings and copy only the Client ID. There is no secret to paste.",
            "  5. Paste the Client ID into the Spotify section on Connections.",
            "  6. Press Save at the bottom left.",
            "",
            "Song requests are switched on by the installer, which also asks you to sign in to Spotify once.",
            "If songs do not play: check Spotify Premium is active, and that Spotify is open on the device you want the music on.",
        })));

        list.Add(new Guide("Licence and free trial", string.Join("\r\n", new[] {
            "The local AI is free forever and needs no licence.",
            "Cloud answers (DeepSeek) come with a licence. Without one the bot still works, using the local AI.",
            "",
            "Free trial:",
            "  1. Open Account > Subscription.",
            "  2. Type your email and press Start free trial. No card needed.",
            "  3. Nothing to copy: the trial is set up automatically. If it says the key could not be saved, copy the key shown and activate it again.",
            "",
            "Bought a licence:",
            "  1. Open Account > Subscription.",
            "  2. Paste the key into Licence key and press Activate.",
            "  3. It should say Active within a few seconds.",
            "",
            "Moving to a new PC: if the old one still works, Deactivate this computer there first. If it is dead or reinstalled, enter the key on the new PC and choose Move my licence to this computer. Self-service moves are available once every 30 days; contact support if you need help sooner.",
            "If the licence server cannot be reached: cloud answers pause, local answers keep working. Try Check now again in a few minutes.",
        })));

        list.Add(new Guide("If something is wrong", string.Join("\r\n", new[] {
            "Start with the Health tab. Each row shows a green dot when that part is working, amber when it needs a look, and red when it is broken.",
            "",
            "Common ones:",
            "",
            "  Twitch red - not signed in, or the sign-in expired. Press Connect Twitch on Connections.",
            "  TikTok red - the TikTok link is not connected. Press Start reading TikTok on Connections and check your username.",
            "  Local AI red - Ollama is not running. Start it from the Start menu.",
            "",
            "Press Run diagnostics, then Copy report, and send that to support if you need help. The report hides what viewers asked.",
        })));

        // A trigger equal to !ai in any letter case needs no replacement.
        string trigger = TriggerCommand.Get();
        if (!trigger.Equals("!ai", StringComparison.OrdinalIgnoreCase))
            foreach (var g in list)
            {
                g.Title = ReplaceIgnoreCase(g.Title, "!ai", trigger);
                g.Body = ReplaceIgnoreCase(g.Body, "!ai", trigger);
            }
        return list;
    }

    void ShowGuides()
    {
        // Guides are built on first use and the same list is reused by every later window.
        if (guides == null) guides = BuildGuides();
        // The window is modeless and owned by the editor through Show(this).
        var win = new Form {
            Text = "Stream Aid - step-by-step guides", Width = 860, Height = 600, MinimumSize = new System.Drawing.Size(700, 480),
            StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Bg, Font = new Font("Segoe UI", 9.5f),
        };
        var list = new ListBox {
            Dock = DockStyle.Left, Width = 220, BorderStyle = BorderStyle.None, BackColor = Theme.Card,
            Font = new Font("Segoe UI", 10f), ItemHeight = 30, IntegralHeight = false,
        };
        foreach (var g in guides) list.Items.Add(g.Title);

        var body = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = Theme.Bg, Font = new Font("Segoe UI", 10f), Padding = new Padding(16, 16, 16, 16), Text = "",
        };

        var heading = new Label {
            Dock = DockStyle.Top, Height = 46, Text = "Step-by-step guides", Font = Theme.Section, ForeColor = Theme.Text,
            Padding = new Padding(16, 12, 0, 0), BackColor = Theme.Bg,
        };

        list.SelectedIndexChanged += delegate {
            int i = list.SelectedIndex;
            // The index can be -1 when the selection is cleared, and such events are ignored.
            if (i < 0 || i >= guides.Count) return;
            heading.Text = guides[i].Title;
            body.Text = guides[i].Body;
        };

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(16, 8, 16, 8), BackColor = Theme.Card };
        var close = Theme.Secondary("Close", 100);
        close.Dock = DockStyle.Left;
        close.Click += delegate { win.Close(); };
        bottom.Controls.Add(close);

        // Docking runs from the last added control to the first. The list takes the full left
        // edge, the heading and bottom bar share the rest, and the body, added first, fills what
        // remains.
        win.Controls.Add(body);
        win.Controls.Add(bottom);
        win.Controls.Add(heading);
        win.Controls.Add(list);
        // Setting the index fires the handler above, so the first guide is shown before the window
        // opens.
        list.SelectedIndex = 0;
        win.Show(this);
    }

    void ShowChecklist()
    {
        // Only switches to the Health page and explains it in the status bar.
        SelectPage("Health");
        SetBarStatus("The Health tab shows what is connected and what still needs attention.");
    }

    void ShowWhatsNew()
    {
        // The version comes from the version label and is blank when that label is missing.
        UiDialog.Info(this, "What is new", "Stream Aid " + (lblVersion != null ? lblVersion.Text : "") + "\n\n- Twitch connects from inside the app, with a code you can copy.\n- TikTok chat works inside Stream Aid: type your username and it reads your live chat.\n- The AI runs on your own PC, with cloud answers when you have a licence.\n- Every tab now explains itself: hover over anything you are unsure about.\n- Health shows what is working and what needs attention.");
    }

    /// <summary>
    /// Builds a mailto link with a fill-in template and the Windows version. EscapeDataString
    /// percent-escapes subject and body so spaces and line breaks survive.
    /// </summary>
    internal static string FeedbackMailto()
    {
        string body = "What happened:\r\n\r\n\r\nWhat I expected:\r\n\r\n\r\n" +
            "Windows version: " + Environment.OSVersion.VersionString;
        return "mailto:feedback@mail.example?subject=" +
            Uri.EscapeDataString(Product.FeedbackSubject) + "&body=" + Uri.EscapeDataString(body);
    }

    void SendFeedback()
    {
        // Process.Start hands the mailto link to the default mail handler; if it throws, a dialog
        // asks the user to e-mail instead.
        try { Process.Start(FeedbackMailto()); SetBarStatus("Opening your email program with a feedback message to feedback@mail.example."); }
        catch { UiDialog.Info(this, "Send feedback", "No email program was found. Email feedback@mail.example with your feedback instead."); }
    }
}
