/*
 * Loads the saved JSON settings file into the window's controls and saves edits back after a short
 * pause. HookAutoSave walks the control tree and gives every editable control a change handler,
 * and each change restarts one shared timer, so a burst of edits ends in a single SaveConfig(true)
 * call. LoadConfig reads the file section by section. It updates loadSection and loadStep before
 * each section, so DescribeLoadError can say where a failure happened. The mode helpers turn
 * stored access-mode words into combo indexes and back. Flags such as suppressTwitchModeSave,
 * viewerTtsGapSyncing and overlayLoading are raised around changes made in code and lowered
 * afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.Reflection;
using System.Collections.Generic;
using System.Management;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security;
using System.Linq;

internal partial class ConfigEditor : Form
{
    // ---------- auto save ----------
    /// <summary>
    /// Every part of the window is saved as it changes.
    /// </summary>
    private void HookAutoSave(Control parent, Control skip)
    {
        // Recurses into containers so controls nested in panels are hooked too. The skip check
        // runs before the recursion, so the skip control and everything inside it get no handlers.
        foreach (Control c in parent.Controls)
        {
            if (ReferenceEquals(c, skip)) continue;
            TextBox tb = c as TextBox;
            // A control that matches none of these casts gets no handler of its own but is still
            // searched for children. Handlers are only ever added, so each call on the same parent
            // adds another set.
            if (tb != null) tb.TextChanged += delegate { ScheduleAutoSave(); };
            CheckBox ck = c as CheckBox;
            if (ck != null) ck.CheckedChanged += delegate { ScheduleAutoSave(); };
            ComboBox cb = c as ComboBox;
            if (cb != null) cb.SelectedIndexChanged += delegate { ScheduleAutoSave(); };
            FlatSlider sl = c as FlatSlider;
            if (sl != null) sl.ValueChanged += delegate { ScheduleAutoSave(); };
            NumericUpDown nu = c as NumericUpDown;
            if (nu != null) nu.ValueChanged += delegate { ScheduleAutoSave(); };
            if (c.HasChildren) HookAutoSave(c, skip);
        }
    }
    private void ScheduleAutoSave()
    {
        // With no config path there is nowhere to save, so edits schedule nothing.
        if (cfgPath.Length == 0) return;
        // The timer is created once and reused. Its Tick stops it before saving, so each countdown
        // produces exactly one save.
        if (autoSaveTimer == null)
        {
            autoSaveTimer = new Timer { Interval = 900 };
            autoSaveTimer.Tick += delegate { autoSaveTimer.Stop(); SaveConfig(true); };
        }
        // Stop then Start restarts the 900 ms countdown. For example, edits at 0, 500 and 1200 ms
        // give one save at about 2100 ms.
        autoSaveTimer.Stop();
        autoSaveTimer.Start();
    }

    // ---------- dashboard ----------
    private static int TwitchModeIndex(string mode)
    {
        // Trimmed and lower-cased, so " Mods " gives 1. Null, empty or unknown words give 0, which
        // is "everyone". The index order must match the cases in TwitchModeValue.
        string m = (mode ?? "").Trim().ToLowerInvariant();
        if (m == "moderators" || m == "mods") return 1;
        if (m == "subscribers" || m == "subs") return 2;
        if (m == "followers") return 3;
        if (m == "vips" || m == "vip") return 4;
        if (m == "superfans" || m == "superfan") return 5;
        return 0;
    }
    private string TwitchModeValue()
    {
        // Always writes the long form, so a file holding "mods" is saved back as "moderators". A
        // missing combo or an index of -1 gives "everyone".
        if (cmbTwitchWho == null) return "everyone";
        switch (cmbTwitchWho.SelectedIndex)
        {
            case 1: return "moderators";
            case 2: return "subscribers";
            case 3: return "followers";
            case 4: return "vips";
            case 5: return "superfans";
            default: return "everyone";
        }
    }
    private static int TikTokModeIndex(string mode)
    {
        // The order differs from Twitch (followers 1, fan club 2, moderators 3, superfans 4). It
        // must match the cases in TikTokModeValue.
        string m = (mode ?? "").Trim().ToLowerInvariant();
        if (m == "followers" || m == "follower" || m == "follow") return 1;
        if (m == "fanclub" || m == "fan club" || m == "fans") return 2;
        if (m == "moderators" || m == "moderator" || m == "mods" || m == "mod") return 3;
        if (m == "superfans" || m == "superfan") return 4;
        return 0;
    }
    private string TikTokModeValue()
    {
        if (cmbTikWho == null) return "everyone";
        switch (cmbTikWho.SelectedIndex)
        {
            case 1: return "followers";
            case 2: return "fanclub";
            case 3: return "moderators";
            case 4: return "superfans";
            default: return "everyone";
        }
    }
    private string TiktokWording(TextBox box, Dictionary<string, object> prior, string key, string fallback)
    {
        // Text typed in the box wins when it has non-blank content and is returned trimmed. A
        // blank or missing box falls back to the value under key in prior, or to fallback.
        if (box != null && box.Text != null && box.Text.Trim().Length > 0)
            return box.Text.Trim();
        return GetStr(prior, key, fallback);
    }
    // ---------- data ----------
    private void LoadConfig()
    {
        // Cleared first so a successful load leaves no stale error text.
        LastLoadError = "";
        loadSection = "file";
        loadStep = "check the file exists";
        // A missing file only warns and returns before any control changes, and LastLoadError
        // stays empty.
        if (!File.Exists(cfgPath)) { MessageBox.Show("Config file not found: " + cfgPath, "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Point the bot at this file too, in case detection found a different one
        SyncBotConfigPath(cfgPath);
        // These run before the file is read below and outside the try. Any change they make to the
        // file is seen by the read, and an exception from them is not turned into LastLoadError.
        MigrateAiTimeouts();
        MigrateTikTokWording();
        try
        {
            // Malformed JSON throws here. It is reported with section "file", because loadSection
            // has not moved on yet.
            var root = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath));
            loadSection = "general"; loadStep = "data folder and reply text";
            LoadText(txtDataDir, GetStr(root, "dataDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid")));
            LoadText(txtIgnored, string.Join(", ", GetStrs(root, "ignoredUsers")));
            LoadText(txtMaxChars, GetStr(root, "maxReplyChars", "240"));
            LoadText(txtFallback, GetStr(root, "fallbackReply", "My brain is buffering, try again in a second."));

            // The previous trigger is kept so RefreshTriggerText can swap old wording for new. If
            // the configured trigger is rejected next to the viewer voice prefix, the default is
            // restored, and the box shows the trigger actually in use rather than the stored one.
            string priorTrigger = TriggerCommand.Get();
            string safetyMessage;
            string configuredTrigger = GetStr(root, "triggerCommand", "!ai");
            string configuredViewerPrefix = GetStr(GetObj(root, "viewerTts"),
                "prefix", ".");
            if (!TriggerCommand.TrySet(configuredTrigger, out safetyMessage,
                configuredViewerPrefix))
                TriggerCommand.Reset();
            LoadText(txtTriggerCommand, TriggerCommand.Get());
            SyncTriggerEditorFields(null, TriggerCommand.Get());
            RefreshTriggerText(priorTrigger, TriggerCommand.Get());
            // Rebuild the guides so they state the configured trigger.
            guides = null; ApplyHelp();

            string pname = GetStr(root, "persona", "");
            SelectPersona(pname);
            LoadCheck(chkUsePersona, GetBool(root, "usePersona", false));
            LoadBotProfile(new BotProfile {
                Name = GetStr(root, "botName", "Stream Aid"),
                Vibe = GetStr(root, "botVibe", "default"),
                CustomVibe = GetStr(root, "botCustomVibe", ""),
                ReplyLength = GetStr(root, "botReplyLength", "normal"),
                Emoji = GetStr(root, "botEmoji", "off"),
                AvoidTopics = GetStr(root, "botAvoidTopics", ""),
                ExtraRules = GetStr(root, "botExtraRules", "") });

            // Falls back to TwitchDisplayName only when the key is absent.
            txtStreamerName.Text = GetStr(root, "streamerName", TwitchDisplayName());

            // Default to the "@handle" format.
            int fmt = GetStr(root, "modFormat", "handle") == "username" ? 1 : 0;
            // Any stored value other than "username" selects index 0.
            LoadIndex(cmbModFormat, fmt);
            if (txtMods != null && (cmbModFormat == null ||
                cmbModFormat.SelectedIndex == 0))
                txtMods.Text = WithAtPrefixes(txtMods.Text);
            LoadText(txtMods, ReadModsFile(GetStr(root, "dataDir", "")));

            if (cmbTwitchWho != null)
            {
                // The flag is raised only for this assignment, so code that checks
                // suppressTwitchModeSave can tell this change from a user's choice.
                suppressTwitchModeSave = true;
                cmbTwitchWho.SelectedIndex = TwitchModeIndex(
                    GetStr(root, "twitchWhoCanUse", "everyone"));
                suppressTwitchModeSave = false;
            }

            if (cmbTikWho != null)
            {
                suppressTikModeSave = true;
                cmbTikWho.SelectedIndex = TikTokModeIndex(
                    GetStr(root, "tiktokWhoCanUse", "everyone"));
                suppressTikModeSave = false;
            }
            // Each denied-access message is filled only when its box exists. The quoted text is
            // used when the key is absent.
            if (txtTikDeniedFollowers != null)
                txtTikDeniedFollowers.Text = GetStr(root, "tiktokDeniedFollowers",
                    "Followers-only is on here.");
            if (txtTikDeniedFanClub != null)
                txtTikDeniedFanClub.Text = GetStr(root, "tiktokDeniedFanClub",
                    "Fan-club members only here.");
            if (txtTikDeniedModerators != null)
                txtTikDeniedModerators.Text = GetStr(root, "tiktokDeniedModerators",
                    "Moderators only here.");
            if (txtTikEventReaderRequired != null)
                txtTikEventReaderRequired.Text = GetStr(root, "tiktokEventReaderRequired",
                    "Stream Aid is not signed in. Log in to TikTok to read chat.");

            loadSection = "gemini"; loadStep = "provider settings";
            var g = GetObj(root, "gemini");
            LoadCheck(chkGeminiOn, GetBool(g, "enabled", true));
            LoadText(txtGeminiModels, string.Join("\r\n", GetStrs(g, "models")));
            LoadText(txtGeminiTimeout, GetStr(g, "timeoutMs", "8000"));

            // cloud fallbacks: 2 entries, groq then openrouter
            var fbs = GetArr(root, "cloudFallbacks");
            // Position decides which provider an entry fills. With a single entry only the first
            // set of controls is loaded, and the second keeps its current values.
            if (fbs.Count > 0)
            {
                Dictionary<string, object> f0 = fbs[0] as Dictionary<string, object>;
                LoadCheck(chkGroqOn, GetBool(f0, "enabled", false));
                LoadText(txtGroqModel, GetStr(f0, "model", ""));
                LoadText(txtGroqTimeout, GetStr(f0, "timeoutMs", "12000"));
                LoadText(txtGroqKeyFile, GetStr(f0, "secretsFile", ""));
            }
            if (fbs.Count > 1)
            {
                Dictionary<string, object> f1 = fbs[1] as Dictionary<string, object>;
                LoadCheck(chkOrOn, GetBool(f1, "enabled", false));
                LoadText(txtOrModel, GetStr(f1, "model", ""));
                LoadText(txtOrTimeout, GetStr(f1, "timeoutMs", "15000"));
                LoadText(txtOrKeyFile, GetStr(f1, "secretsFile", ""));
            }

            var ol = GetObj(root, "ollama");
            LoadCheck(chkOllamaOn, GetBool(ol, "enabled", false));
            // A true cloudFallback flag overrides fallbackMode and forces "always". The combo maps
            // "always" to 2, "afterFailures" to 1 and anything else to 0. For example,
            // "afterFailures" with no flag selects 1.
            string localMode = LocalFallbackPolicy.NormalizeMode(
                GetStr(ol, "fallbackMode", "off"));
            if (GetBool(ol, "cloudFallback", false)) localMode = "always";
            LoadIndex(cmbLocalFallback, localMode == "always" ? 2 :
                localMode == "afterFailures" ? 1 : 0);
            LoadText(txtLocalFailureLimit, GetStr(ol, "failureLimit", "3"));
            // Runs after the mode and failure limit are both loaded, so the dependent controls
            // reflect the new values.
            UpdateLocalFallbackControls();
            LoadText(txtOllamaUrl, GetStr(ol, "url", "http://127.0.0.1:11434"));
            LoadText(txtOllamaModel, GetStr(ol, "model", "gemma4:12b"));
            LoadText(txtOllamaGpu, GetStr(ol, "numGpu", "28"));
            LoadText(txtOllamaCtx, GetStr(ol, "numCtx", "2048"));
            LoadText(txtOllamaPredict, GetStr(ol, "maxPredict", "80"));
            LoadText(txtOllamaTimeout, GetStr(ol, "timeoutMs", "20000"));
            LoadText(txtOllamaCpuTimeout, GetStr(ol, "cpuTimeoutMs", "30000"));
            LoadText(txtOllamaMaxStart, GetStr(ol, "maxStartMs", "30000"));
            SelectStyleModel(GetStr(ol, "styleModel", ""));

            loadSection = "tts"; loadStep = "voice settings";
            var t = GetObj(root, "tts");
            LoadCheck(chkTtsOn, GetBool(t, "enabled", true));
            if (chkTtsTest != null)
                chkTtsTest.Checked = GetBool(t, "speakInTest", false);
            if (tbTtsRate != null)
            {
                // Clamped to -5..5, so a stored 9 shows as 5 and a missing rate as 0. The label
                // takes its wording from RateWord.
                tbTtsRate.Value = Math.Max(-5, Math.Min(5,
                    ToInt(t.ContainsKey("rate") ? t["rate"] : null, 0)));
                if (lblTtsRate != null)
                    lblTtsRate.Text = RateWord(tbTtsRate.Value);
            }
            if (tbTtsVolume != null)
            {
                // Clamped to 0..100 with a default of 100. A stored 75 shows the label "75%".
                tbTtsVolume.Value = Math.Max(0, Math.Min(100,
                    ToInt(t.ContainsKey("volume") ? t["volume"] : null, 100)));
                if (lblTtsVolume != null)
                    lblTtsVolume.Text = tbTtsVolume.Value + "%";
            }
            SelectTtsOutput(GetStr(t, "output", ""));
            SelectVoiceFromFile();
            SelectViewerVoiceFromFile();

            loadSection = "viewerTts"; loadStep = "viewer voice settings";
            var vt = GetObj(root, "viewerTts");
            if (chkViewerTtsOn != null)
                chkViewerTtsOn.Checked = GetBool(vt, "enabled", false);
            if (txtViewerTtsPrefix != null)
                txtViewerTtsPrefix.Text = GetStr(vt, "prefix", ".");
            // Clamped to 20..500 with a default of 200, so a stored 5 becomes 20.
            if (numViewerTtsMax != null)
                numViewerTtsMax.Value = Math.Max(20, Math.Min(500,
                    ToInt(vt.ContainsKey("maxChars") ? vt["maxChars"] : null,
                    200)));
            if (numViewerTtsGlobal != null && chkViewerTtsGlobal != null)
            {
                // Clamped to 0..60, so a stored 90 becomes 60.
                int globalGap = Math.Max(0, Math.Min(60,
                    ToInt(vt.ContainsKey("globalSeconds") ?
                    vt["globalSeconds"] : null, 0)));
                if (globalGap == 3)
                {
                    // Normalize the original default before enabling the
                    // existing checkbox -> NumericUpDown sync logic.
                    try
                    {
                        // Writes the whole deserialized root back with the gap set to 0. A write
                        // failure is ignored, and the window continues with 0 either way.
                        vt["globalSeconds"] = 0;
                        File.WriteAllText(cfgPath, js.Serialize(root));
                    }
                    catch { }
                    globalGap = 0;
                }
                // Raised inside try/finally, so the flag is lowered even if setting a value
                // throws. ApplyViewerTtsGapState then runs with the flag down.
                viewerTtsGapSyncing = true;
                try
                {
                    if (globalGap > 0)
                    {
                        // A positive gap is remembered in lastViewerTtsGap and turns the checkbox
                        // on. Zero clears both controls.
                        lastViewerTtsGap = globalGap;
                        chkViewerTtsGlobal.Checked = true;
                        numViewerTtsGlobal.Value = globalGap;
                    }
                    else
                    {
                        chkViewerTtsGlobal.Checked = false;
                        numViewerTtsGlobal.Value = 0;
                    }
                }
                finally { viewerTtsGapSyncing = false; }
                ApplyViewerTtsGapState();
            }
            // Clamped to 1..600 with a default of 15, so a stored 0 becomes 1.
            if (numViewerTtsCooldown != null)
                numViewerTtsCooldown.Value = Math.Max(1, Math.Min(600,
                    ToInt(vt.ContainsKey("viewerSeconds") ?
                    vt["viewerSeconds"] : null, 15)));
            if (cmbViewerTtsWho != null)
                cmbViewerTtsWho.SelectedIndex = ViewerTtsWhoIndex(
                    GetStr(vt, "who", "everyone"));
            SyncViewerTtsCommandFromPrefix();
            UpdateViewerTtsStatus();
            var muted = new List<ViewerTtsMuteEntry>();
            // Only object entries with a non-empty viewer name are kept, and a missing mutedAt
            // becomes empty. Replace swaps the whole runtime list for this one.
            foreach (object item in GetArr(root, "viewerTtsMuted"))
            {
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d == null) continue;
                string name = GetStr(d, "viewer", "");
                if (name.Length == 0) continue;
                muted.Add(new ViewerTtsMuteEntry {
                    Viewer = name, MutedAt = GetStr(d, "mutedAt", "") });
            }
            ViewerTtsRuntime.Replace(muted);
            RefreshViewerTtsMutes();

            loadSection = "viewerMemory"; loadStep = "viewer memory settings";
            var vm = GetObj(root, "viewerMemory");
            bool vmEnabled = GetBool(vm, "enabled", true);
            // Depth is clamped to 0..10 (default 3), follow-up to 0..600 (default 0) and cooldown
            // to 0..120 (default 5). The same clamped values feed both the controls and CPHInline,
            // so the two agree.
            int vmDepth = Math.Max(0, Math.Min(10,
                ToInt(vm.ContainsKey("depth") ? vm["depth"] : null, 3)));
            int vmFollowUp = Math.Max(0, Math.Min(600,
                ToInt(vm.ContainsKey("followUpSeconds") ?
                vm["followUpSeconds"] : null, 0)));
            int vmCooldown = Math.Max(0, Math.Min(120,
                ToInt(vm.ContainsKey("cooldownSeconds") ?
                vm["cooldownSeconds"] : null, 5)));
            LoadCheck(chkMemoryOn, vmEnabled);
            if (numMemoryDepth != null) numMemoryDepth.Value = vmDepth;
            if (numFollowUpSeconds != null) numFollowUpSeconds.Value = vmFollowUp;
            if (numMemoryCooldown != null) numMemoryCooldown.Value = vmCooldown;
            CPHInline.ConfigureViewerMemory(vmEnabled, vmDepth,
                vmFollowUp, vmCooldown);
            // Turning memory off here also clears what has already been remembered.
            if (!vmEnabled) CPHInline.ResetViewerMemory();
            UpdateMemoryStatus();

            loadSection = "spotify"; loadStep = "song request settings";
            var sp = GetObj(root, "spotify");
            LoadCheck(chkSpotifyOn, GetBool(sp, "enabled", false));
            LoadCheck(chkSpotifyExplicit, GetBool(sp, "allowExplicit", false));
            LoadText(txtSpotifySecrets, GetStr(sp, "secretsFile",
                "spotify_secrets.json"));
            LoadText(txtSpotifyRequests, GetStr(sp, "requestsFile",
                "sr_requests.txt"));
            if (chkSpotifySkipOn != null)
                chkSpotifySkipOn.Checked = GetBool(sp, "allowSkip", true);
            if (cmbSpotifySkip != null)
            {
                // Parsed through SkipPolicy with "requester_mods" as the default. The combo is
                // enabled only when skipping is allowed, or when that checkbox does not exist.
                cmbSpotifySkip.SelectedIndex = SkipPolicy.Index(
                    SkipPolicy.Parse(GetStr(sp, "skipWho", "requester_mods")));
                cmbSpotifySkip.Enabled = chkSpotifySkipOn == null ||
                    chkSpotifySkipOn.Checked;
            }
            var sa = GetObj(sp, "standalone");
            LoadCheck(chkStandaloneMusic, GetBool(sa, "enabled", false));
            // The previous flag value is restored rather than set to false, so a caller that was
            // already syncing keeps its state. The rows are then built once from the loaded text.
            bool oldSyncingRows = syncingStandaloneRows;
            syncingStandaloneRows = true;
            try
            {
                // The default holds one line per action, each an action name followed by
                // comma-separated chat commands.
                LoadText(txtStandaloneAliases, GetStr(sa, "aliases", StandaloneMusicCommands.DefaultsText));
            }
            finally { syncingStandaloneRows = oldSyncingRows; }
            PopulateStandaloneAliasRows(txtStandaloneAliases.Text);
            UpdateStandaloneMusicUi();

            loadSection = "clips"; loadStep = "clip settings";
            var cl = GetObj(root, "clips");
            LoadCheck(chkClipsOn, GetBool(cl, "enabled", false));
            LoadText(txtClipCooldown, GetStr(cl, "cooldownSeconds", "60"));
            LoadText(txtClipState, GetStr(cl, "stateFile", "clip_last.txt"));

            loadSection = "overlay"; loadStep = "overlay settings";
            var ov = GetObj(root, "overlay");
            // Designs outside 1..3 fall back to 1, and the combo index is design minus one. The
            // static OverlayServer values are set before the controls are filled from them.
            int ovDesign = ToInt(ov.ContainsKey("design") ? ov["design"] : null, 1);
            if (ovDesign < 1 || ovDesign > 3) ovDesign = 1;
            OverlayServer.Design = ovDesign;
            OverlayServer.SetScale(ToDouble(ov.ContainsKey("scale") ? ov["scale"] : null, 2.0));
            OverlayServer.ShowRequester = GetBool(ov, "showRequester", true);
            int ovPort = ToInt(ov.ContainsKey("port") ? ov["port"] : null, 8095);
            // An invalid stored port is replaced by 8095.
            if (!OverlayServer.ValidPort(ovPort)) ovPort = 8095;
            // The stored word goes through OverlayBackgroundIndex and back, so the value kept is
            // one the background combo can show.
            OverlayPreviewBackground = OverlayBackgroundValue(
                OverlayBackgroundIndex(GetStr(ov, "previewBackground", "white")));
            // Raised in try/finally around the control updates and lowered even if one of them
            // throws.
            overlayLoading = true;
            try
            {
                if (cmbOverlayDesign != null) cmbOverlayDesign.SelectedIndex = ovDesign - 1;
                if (numOverlayScale != null)
                {
                    // NumericUpDown.Value throws outside Minimum..Maximum, so the scale is clamped
                    // to the control's bounds first.
                    decimal sc = (decimal)OverlayServer.Scale;
                    if (sc < numOverlayScale.Minimum) sc = numOverlayScale.Minimum;
                    if (sc > numOverlayScale.Maximum) sc = numOverlayScale.Maximum;
                    numOverlayScale.Value = sc;
                }
                if (chkOverlayRequester != null) chkOverlayRequester.Checked = OverlayServer.ShowRequester;
                if (numOverlayPort != null) numOverlayPort.Value = ovPort;
                if (lblOverlayDesign != null) lblOverlayDesign.Text = "Chosen: " + OverlayDesignName(ovDesign);
                if (cmbOverlayBackground != null)
                    cmbOverlayBackground.SelectedIndex = OverlayBackgroundIndex(
                        OverlayPreviewBackground);
            }
            finally { overlayLoading = false; }
            ApplyPreviewBackgroundLook();
            UpdateOverlayAddress();

            loadSection = "faq"; loadStep = "own answers";
            var faq = GetObj(root, "faq");
            LoadCheck(chkFaqOn, GetBool(faq, "enabled", true));
            LoadText(txtFaqFile, GetStr(faq, "file", "faq.json"));

            loadSection = "diagnostics"; loadStep = "log settings";
            var dg = GetObj(root, "diagnostics");
            LoadCheck(chkDiagOn, GetBool(dg, "enabled", true));
            LoadCheck(chkVerbose, GetBool(dg, "verbose", false));
            LoadText(txtDiagFile, GetStr(dg, "file", "bot_diag.log"));
            // The field is set even when the checkbox does not exist.
            IncludeQuestionInFailureReports = GetBool(dg,
                "includeQuestionInFailureReports", false);
            if (chkIncludeQuestionInFailureReports != null)
                chkIncludeQuestionInFailureReports.Checked =
                    IncludeQuestionInFailureReports;

            loadSection = "circuitBreaker"; loadStep = "AI pause settings";
            var cb = GetObj(root, "circuitBreaker");
            LoadText(txtCbRateLimit, GetStr(cb, "rateLimitSeconds", "300"));
            LoadText(txtCbError, GetStr(cb, "errorSeconds", "20"));
            LoadText(txtCbBadKey, GetStr(cb, "badKeySeconds", "900"));
            LoadText(txtCbOllama, GetStr(cb, "ollamaSeconds", "600"));
            LoadText(txtCbGpu, GetStr(cb, "gpuRetrySeconds", "300"));

            // The data folder comes from the box just loaded, or keeps its current value when
            // there is no box. The diagnostics path is then resolved against it, so both keys must
            // be loaded before this line.
            dataDir = txtDataDir == null ? (dataDir ?? "") : txtDataDir.Text;
            diagFile = ResolvePath(txtDiagFile != null ? txtDiagFile.Text : "", dataDir);
            if (dashboardGrid != null) dashboardGrid.ReloadLayout();
            RefreshAiCredits();
            RefreshSubscriptionView();
            loadSection = "finish"; loadStep = "moderator list and status";
            RefreshAutoMods();
            SetBarStatus("Loaded " + cfgPath);
        }
        catch (Exception ex)
        {
            // Controls filled before the failure keep their new values, and later sections keep
            // their old ones.
            LastLoadError = DescribeLoadError(ex);
            // Under UiTest the error goes to the console and no dialog is shown.
            if (UiTest) { Console.WriteLine("LoadConfig error: " + ex + " | " + LastLoadError); return; }
            MessageBox.Show("Could not read config: " + LastLoadError +
                "\r\n\r\nFile:\r\n" + cfgPath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Turn a bare exception message into something that names a cause, so a
    /// failure to open a real config says which part it could not read and
    /// what went wrong.
    /// </summary>
    private string DescribeLoadError(Exception ex)
    {
        // Builds the type name and message, then the section and step, then the method that threw.
        // For example: "InvalidCastException: ... While reading: gemini (provider settings) In:
        // Type.Method".
        StringBuilder sb = new StringBuilder();
        sb.Append(ex == null ? "unknown error" : ex.GetType().Name);
        if (ex != null && ex.Message.Length > 0) sb.Append(": ").Append(ex.Message);
        sb.Append("\r\n\r\nWhile reading: ").Append(string.IsNullOrEmpty(loadSection) ? "settings" : loadSection);
        if (!string.IsNullOrEmpty(loadStep)) sb.Append(" (").Append(loadStep).Append(")");
        // Any failure while reading TargetSite is ignored, so a description is always returned.
        try { if (ex != null && ex.TargetSite != null) sb.Append("\r\nIn: ").Append(ex.TargetSite.DeclaringType == null ? "" : ex.TargetSite.DeclaringType.Name + ".").Append(ex.TargetSite.Name); }
        catch { }
        return sb.ToString();
    }
}
