/*
 * Builds the bot's JSON settings file from the editor's controls and writes it together with the
 * moderator list. Along the way it applies some settings (viewer memory, overlay, failure-report
 * option) to the running bot. SaveConfig does this work; SaveConfigAs only picks a new path first,
 * and status text from both goes through SetBarStatus, which gives way to an active update notice
 * unless the text looks like a problem. The rest drives navigation: the rail lists page groups,
 * ShowGroup builds a group's pages on demand through EnsurePage, and the rail, the tab control,
 * the page picker and the Features header strip keep each other in step through the shared
 * railSyncing flag. Rail status dots and the taskbar overlay read the same status levels through
 * RailStatusLevel.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

partial class ConfigEditor : Form
{
    /// <summary>
    /// With silent set, every prompt and message box is suppressed: a missing path or a blocked
    /// save just returns, and an exception becomes status-bar text instead of a dialog. Without it,
    /// an unset path opens a save dialog, and cancelling that dialog leaves cfgPath empty and
    /// writes nothing.
    /// </summary>
    void SaveConfig(bool silent = false)
    {
        if (cfgPath.Length == 0)
        {
            if (silent) return;
            using (var dlg = new SaveFileDialog { Filter = "bot_config.json|bot_config.json", FileName = "bot_config.json" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                cfgPath = dlg.FileName;
            }
        }
        // Alias rows already flagged invalid block the whole save while standalone music is on, so
        // nothing is written, not even the unrelated sections.
        if (chkStandaloneMusic != null && chkStandaloneMusic.Checked && standaloneRowsInvalid)
        {
            if (!silent) SetBarStatus("Fix the highlighted alias rows before saving.");
            return;
        }
        try
        {
            SyncBotConfigPath(cfgPath);
            // Denial wordings this UI does not edit are carried over from the
            // existing file.
            Dictionary<string, object> existing = null;
            // If the file is missing or unreadable, existing stays null and each GetStr or
            // TiktokWording call below is given null together with its built-in default wording.
            try { existing = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath)); }
            catch { }

            Dictionary<string, object> c = new Dictionary<string, object>();
            c["dataDir"] = txtDataDir.Text.Trim();
            // Comma-separated names are split with empty pieces dropped, then each is trimmed, so
            // "a, b,,c" saves as ["a","b","c"].
            string[] ign = txtIgnored.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < ign.Length; k++) ign[k] = ign[k].Trim();
            c["ignoredUsers"] = ign;
            c["maxReplyChars"] = Num(txtMaxChars.Text, 240);
            // The engine's per-viewer gap has no control here, so the file's value is kept.
            if (existing != null && existing.ContainsKey("viewerCooldownSeconds")) c["viewerCooldownSeconds"] = existing["viewerCooldownSeconds"];
            c["fallbackReply"] = txtFallback.Text;
            string trigCommand;
            string trigErr;
            string trigProposed = txtTriggerCommand != null ? txtTriggerCommand.Text : "";
            // The saved triggerCommand always comes from TriggerCommand.Get(). When the proposed
            // text fails validation, its error is discarded and the previously active command is
            // written instead.
            if (TriggerCommand.TryValidate(trigProposed, out trigCommand, out trigErr, ViewerTtsPrefix()))
            {
                // Validate first, only set on success. Current command stays active on error.
                TriggerCommand.TrySet(trigCommand, out trigErr, ViewerTtsPrefix());
            }
            c["triggerCommand"] = TriggerCommand.Get();
            c["persona"] = PersonaValue();
            c["usePersona"] = chkUsePersona.Checked;
            BotProfile botProfile = BotProfileFromUi();
            c["botName"] = botProfile.Name;
            c["botVibe"] = botProfile.Vibe;
            c["botCustomVibe"] = botProfile.CustomVibe;
            c["botReplyLength"] = botProfile.ReplyLength;
            c["botEmoji"] = botProfile.Emoji;
            c["botAvoidTopics"] = botProfile.AvoidTopics;
            c["botExtraRules"] = botProfile.ExtraRules;
            c["streamerName"] = txtStreamerName != null ? txtStreamerName.Text.Trim() : "";
            c["twitchWhoCanUse"] = TwitchModeValue();
            c["twitchDeniedModerators"] = GetStr(existing, "twitchDeniedModerators", "Only moderators can use the bot here.");
            c["twitchDeniedSubscribers"] = GetStr(existing, "twitchDeniedSubscribers", "Only subscribers can use the bot here.");
            c["twitchDeniedFollowers"] = GetStr(existing, "twitchDeniedFollowers", "Only followers can use the bot here. Follow and try again.");
            c["twitchDeniedVips"] = GetStr(existing, "twitchDeniedVips", "Only VIPs can use the bot here.");
            c["twitchDeniedSuperfans"] = GetStr(existing, "twitchDeniedSuperfans", "Superfans only (Twitch subscribers).");
            c["twitchFollowersReconnect"] = GetStr(existing, "twitchFollowersReconnect", "Followers-only needs the streamer to reconnect Twitch.");
            c["tiktokWhoCanUse"] = TikTokModeValue();
            c["tiktokDeniedFollowers"] = TiktokWording(txtTikDeniedFollowers, existing, "tiktokDeniedFollowers", "Followers-only is on here.");
            c["tiktokDeniedFanClub"] = TiktokWording(txtTikDeniedFanClub, existing, "tiktokDeniedFanClub", "Fan-club members only here.");
            c["tiktokDeniedSuperfans"] = GetStr(existing, "tiktokDeniedSuperfans", "Superfans only (fan club level 10+).");
            c["tiktokDeniedModerators"] = TiktokWording(txtTikDeniedModerators, existing, "tiktokDeniedModerators", "Moderators only here.");
            c["tiktokEventReaderRequired"] = TiktokWording(txtTikEventReaderRequired, existing, "tiktokEventReaderRequired", "Stream Aid is not signed in. Log in to TikTok to read chat.");
            // Selected index 1 saves "username"; index 0, no selection or a missing combo all save
            // "handle". The same combo decides further down whether moderator names get "@"
            // prefixes.
            c["modFormat"] = cmbModFormat != null && cmbModFormat.SelectedIndex == 1 ? "username" : "handle";
            c["budgetMs"] = 25000;
            // Config format version.
            c["configSchema"] = ConfigSchema;

            Dictionary<string, object> gem = new Dictionary<string, object>();
            gem["enabled"] = chkGeminiOn.Checked;
            gem["secretsFile"] = "gemini_secrets.json";
            gem["timeoutMs"] = Num(txtGeminiTimeout.Text, 8000);
            // One model per line with blank lines dropped, so "a\r\n\r\nb" saves as ["a","b"].
            gem["models"] = txtGeminiModels.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            c["gemini"] = gem;

            Dictionary<string, object> groq = new Dictionary<string, object>();
            groq["name"] = "groq";
            groq["enabled"] = chkGroqOn.Checked;
            groq["url"] = "https://api.groq.com/openai/v1/chat/completions";
            groq["model"] = txtGroqModel.Text;
            groq["secretsFile"] = txtGroqKeyFile.Text;
            groq["keyName"] = "api_key";
            groq["maxTokens"] = 120;
            groq["timeoutMs"] = Num(txtGroqTimeout.Text, 12000);

            Dictionary<string, object> orr = new Dictionary<string, object>();
            orr["name"] = "openrouter";
            orr["enabled"] = chkOrOn.Checked;
            orr["url"] = "https://api.openrouter.ai/api/v1/chat/completions";
            orr["model"] = txtOrModel.Text;
            orr["secretsFile"] = txtOrKeyFile.Text;
            orr["keyName"] = "api_key";
            orr["maxTokens"] = 120;
            orr["timeoutMs"] = Num(txtOrTimeout.Text, 15000);

            // The two cloud providers are written as an array in this fixed order, groq first,
            // then openrouter.
            c["cloudFallbacks"] = new object[] { groq, orr };

            Dictionary<string, object> oll = new Dictionary<string, object>();
            oll["enabled"] = chkOllamaOn.Checked;
            oll["fallbackMode"] = LocalFallbackModeValue();
            oll["failureLimit"] = LocalFailureLimitValue();
            // Legacy flag, derived from the explicit fallback mode.
            oll["cloudFallback"] = (LocalFallbackModeValue() == "always");
            oll["url"] = txtOllamaUrl.Text;
            oll["model"] = txtOllamaModel.Text;
            oll["numGpu"] = Num(txtOllamaGpu.Text, 28);
            oll["numCtx"] = Num(txtOllamaCtx.Text, 2048);
            oll["maxPredict"] = Num(txtOllamaPredict.Text, 80);
            oll["timeoutMs"] = Num(txtOllamaTimeout.Text, 20000);
            oll["cpuTimeoutMs"] = Num(txtOllamaCpuTimeout.Text, 30000);
            oll["maxStartMs"] = Num(txtOllamaMaxStart.Text, 30000);
            // Index 0 of the style-model list is saved as an empty string; any later index saves
            // that item's text.
            oll["styleModel"] = cmbStyleModel != null && cmbStyleModel.SelectedIndex > 0 ? Convert.ToString(cmbStyleModel.SelectedItem) : "";
            c["ollama"] = oll;

            Dictionary<string, object> tts = new Dictionary<string, object>();
            tts["enabled"] = chkTtsOn.Checked;
            tts["speakInTest"] = chkTtsTest != null && chkTtsTest.Checked;
            // Missing track bars fall back to rate 0 and volume 100.
            tts["rate"] = tbTtsRate != null ? tbTtsRate.Value : 0;
            tts["volume"] = tbTtsVolume != null ? tbTtsVolume.Value : 100;
            tts["output"] = SelectedOutput();
            tts["flagFile"] = "tts.txt";
            tts["voiceFile"] = "voice.txt";
            tts["pythonExe"] = "";
            tts["kokoroScript"] = "";
            tts["kokoroServerScript"] = "";
            tts["kokoroServerUrl"] = "";
            c["tts"] = tts;

            // viewerTts (optional viewer text-to-speech).
            Dictionary<string, object> vt = new Dictionary<string, object>();
            vt["enabled"] = chkViewerTtsOn != null && chkViewerTtsOn.Checked;
            // A blank or whitespace-only prefix is saved as "."; otherwise the trimmed text is
            // stored.
            vt["prefix"] = txtViewerTtsPrefix != null && txtViewerTtsPrefix.Text.Trim().Length > 0 ? txtViewerTtsPrefix.Text.Trim() : ".";
            vt["maxChars"] = numViewerTtsMax != null ? (int)numViewerTtsMax.Value : 200;
            vt["globalSeconds"] = numViewerTtsGlobal != null ? (int)numViewerTtsGlobal.Value : 3;
            vt["viewerSeconds"] = numViewerTtsCooldown != null ? (int)numViewerTtsCooldown.Value : 15;
            vt["who"] = ViewerTtsWhoValue();
            vt["denied"] = "Superfans only (fan club level 10+, or Twitch subscribers).";
            c["viewerTts"] = vt;
            // Muted viewers are saved with the config.
            List<Dictionary<string, object>> mutedList = new List<Dictionary<string, object>>();
            // The muted list comes from ViewerTtsRuntime's current snapshot rather than from a
            // control, so it records the mutes in force at save time, each with its viewer and
            // mutedAt value.
            foreach (ViewerTtsMuteEntry me in ViewerTtsRuntime.Snapshot())
            {
                mutedList.Add(new Dictionary<string, object>() { { "viewer", me.Viewer }, { "mutedAt", me.MutedAt } });
            }
            c["viewerTtsMuted"] = mutedList;
            // Viewer memory (recall of recent requests), on by default with depth 3.
            Dictionary<string, object> vm = new Dictionary<string, object>();
            // A missing memory checkbox counts as enabled. With the other controls absent too,
            // memory is saved on with depth 3, no follow-up window and a 5-second cooldown.
            bool vmOn = chkMemoryOn == null || chkMemoryOn.Checked;
            int vmDepth = numMemoryDepth != null ? (int)numMemoryDepth.Value : 3;
            int vmFu = numFollowUpSeconds != null ? (int)numFollowUpSeconds.Value : 0;
            int vmCd = numMemoryCooldown != null ? (int)numMemoryCooldown.Value : 5;
            vm["enabled"] = vmOn;
            vm["depth"] = vmDepth;
            vm["followUpSeconds"] = vmFu;
            vm["cooldownSeconds"] = vmCd;
            c["viewerMemory"] = vm;
            // The running bot is reconfigured here, before the file is written, so these memory
            // settings stay applied even if the write later fails. Turning memory off also clears
            // what it has remembered.
            CPHInline.ConfigureViewerMemory(vmOn, vmDepth, vmFu, vmCd);
            if (!vmOn) CPHInline.ResetViewerMemory();
            UpdateMemoryStatus();

            Dictionary<string, object> sp = new Dictionary<string, object>();
            sp["enabled"] = chkSpotifyOn.Checked;
            sp["allowExplicit"] = chkSpotifyExplicit.Checked;
            sp["secretsFile"] = txtSpotifySecrets.Text;
            sp["requestsFile"] = txtSpotifyRequests.Text;
            // "Let viewers skip" is allowSkip in config; skipWho is who may skip.
            sp["allowSkip"] = chkSpotifySkipOn == null || chkSpotifySkipOn.Checked;
            sp["skipWho"] = SkipPolicy.Value(SkipPolicy.FromIndex(cmbSpotifySkip != null ? cmbSpotifySkip.SelectedIndex : 1));
            bool saveStandaloneMusic = chkStandaloneMusic != null && chkStandaloneMusic.Checked;
            // Starts from the default alias table so the variable holds a value even when parsing
            // is skipped.
            Dictionary<string, string[]> saveStandaloneAliases = StandaloneMusicCommands.Defaults();
            string standaloneConfigError = "";
            string standaloneRowErrorAt = "";
            // Parse the aliases only while standalone music is on.
            bool saveStandaloneValid = false;
            if (saveStandaloneMusic)
            {
                // The aliases are checked against the current trigger command and viewer speech
                // prefix. A valid parse is kept in standaloneAliasesLastValid, which the
                // formatting below reads. On failure only the error text is shown, and
                // standaloneRowErrorAt is not used here.
                saveStandaloneValid = txtStandaloneAliases != null
                    && StandaloneMusicCommands.TryParseConfig(
                        txtStandaloneAliases.Text,
                        TriggerCommand.Get(),
                        CurrentStandaloneTtsPrefix(),
                        out saveStandaloneAliases,
                        out standaloneRowErrorAt,
                        out standaloneConfigError);
                if (saveStandaloneValid)
                    standaloneAliasesLastValid = saveStandaloneAliases;
                else if (!String.IsNullOrEmpty(standaloneConfigError) && !silent)
                    SetBarStatus("Standalone music: " + standaloneConfigError);
            }

            Dictionary<string, object> ssa = new Dictionary<string, object>();
            // Standalone music is saved as enabled only when it is on and its aliases parsed; in
            // that case the aliases are rewritten through FormatConfig. Otherwise the raw text
            // from the box is kept so unsaved edits survive, and the built-in alias text is used
            // only when the box does not exist.
            ssa["enabled"] = saveStandaloneMusic && saveStandaloneValid;
            ssa["aliases"] = saveStandaloneMusic && saveStandaloneValid
                ? StandaloneMusicCommands.FormatConfig(standaloneAliasesLastValid)
                : (txtStandaloneAliases != null ? txtStandaloneAliases.Text : "play=!play, !song, !sr\r\nqueue=!queue, !queued, !list\r\nskip=!skip, !next\r\ncurrent=!current, !playing\r\nresume=!resume\r\npause=!pause, !stop\r\nvolume=!volume, !vol");
            sp["standalone"] = ssa;
            c["spotify"] = sp;

            Dictionary<string, object> clips = new Dictionary<string, object>();
            clips["enabled"] = chkClipsOn.Checked;
            clips["cooldownSeconds"] = Num(txtClipCooldown.Text, 60);
            clips["stateFile"] = txtClipState.Text;
            c["clips"] = clips;

            // Apply the overlay settings and remember them in the config.
            if (cmbOverlayDesign != null && cmbOverlayDesign.SelectedIndex >= 0) OverlayServer.Design = cmbOverlayDesign.SelectedIndex + 1;
            if (numOverlayScale != null) OverlayServer.SetScale((double)numOverlayScale.Value);
            if (chkOverlayRequester != null) OverlayServer.ShowRequester = chkOverlayRequester.Checked;
            Dictionary<string, object> ov = new Dictionary<string, object>();
            ov["design"] = OverlayServer.Design;
            // Scale is saved rounded to two decimals, so 1.256 is written as 1.26.
            ov["scale"] = Math.Round(OverlayServer.Scale, 2);
            ov["showRequester"] = OverlayServer.ShowRequester;
            ov["previewBackground"] = OverlayPreviewBackground;
            ov["port"] = OverlayPortValue();
            c["overlay"] = ov;

            Dictionary<string, object> faq = new Dictionary<string, object>();
            faq["enabled"] = chkFaqOn.Checked;
            faq["file"] = txtFaqFile.Text;
            c["faq"] = faq;

            Dictionary<string, object> diag = new Dictionary<string, object>();
            diag["enabled"] = chkDiagOn.Checked;
            diag["file"] = txtDiagFile.Text;
            diag["verbose"] = chkVerbose.Checked;
            // The IncludeQuestionInFailureReports flag is updated at once, so it takes effect even
            // if the write below fails.
            IncludeQuestionInFailureReports = chkIncludeQuestionInFailureReports != null && chkIncludeQuestionInFailureReports.Checked;
            diag["includeQuestionInFailureReports"] = IncludeQuestionInFailureReports;
            c["diagnostics"] = diag;

            Dictionary<string, object> cb = new Dictionary<string, object>();
            cb["rateLimitSeconds"] = Num(txtCbRateLimit.Text, 300);
            cb["errorSeconds"] = Num(txtCbError.Text, 20);
            cb["badKeySeconds"] = Num(txtCbBadKey.Text, 900);
            cb["ollamaSeconds"] = Num(txtCbOllama.Text, 600);
            cb["gpuRetrySeconds"] = Num(txtCbGpu.Text, 300);
            c["circuitBreaker"] = cb;

            c["modsFile"] = "mods.txt";

            string json = js.Serialize(c);
            // UTF8Encoding(false) writes the JSON without a byte-order mark. The whole file is
            // replaced, and only the keys built above survive, including the carried-over
            // wordings.
            File.WriteAllText(cfgPath, json, new UTF8Encoding(false));

            // In the first mod format the names get an "@" prefix before writing.
            string modsText = txtMods.Text;
            if (cmbModFormat != null && cmbModFormat.SelectedIndex == 0)
                modsText = WithAtPrefixes(modsText);
            // The moderator list goes to the folder in the text box as typed, without the Trim
            // applied to dataDir in the JSON. dataDir and diagFile are refreshed only after both
            // writes succeed.
            WriteModsFile(txtDataDir.Text, modsText);
            dataDir = txtDataDir.Text;
            diagFile = ResolvePath(txtDiagFile.Text, dataDir);
            SetBarStatus("Saved at " + DateTime.Now.ToString("h:mm:ss tt"));
        }
        catch (Exception ex)
        {
            // Because this text starts with "Could not", IsProblemStatus lets it through even
            // while an update notice holds the bar.
            if (silent) { SetBarStatus("Could not save yet: " + ex.Message); return; }
            MessageBox.Show("Could not save: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// cfgPath is switched to the chosen file before saving, so it stays pointed there even if the
    /// save fails or returns early.
    /// </summary>
    void SaveConfigAs()
    {
        using (var dlg = new SaveFileDialog { Filter = "bot_config.json|bot_config.json" })
        {
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                cfgPath = dlg.FileName;
                SaveConfig(false);
            }
        }
    }
    // Feature alerts are no longer shown here; the label is cleared and hidden.
    void UpdateFeatureAlerts(List<FeatureStatus> statuses)
    {
        // The statuses argument is never read; the label is only cleared and hidden.
        if (lblFeatureAlerts == null) return;
        lblFeatureAlerts.Text = "";
        lblFeatureAlerts.Visible = false;
    }

    /// <summary>
    /// While an update notice holds the bar, non-problem text such as "Saved at ..." is dropped,
    /// and a problem message clears the notice before replacing it. A missing label makes every
    /// call do nothing.
    /// </summary>
    void SetBarStatus(string s)
    {
        if (lblBarStatus == null) return;
        if (updateNoticeActive)
        {
            if (!IsProblemStatus(s)) return;
            ClearUpdateNotice();
        }
        lblBarStatus.Text = s;
    }

    // Log the problem to the event log and nudge the open editor.
    internal static void ReportAiProblem(string text)
    {
        // A null text is replaced by a default message before the event is emitted.
        EngineEvents.Emit(new EngineEvent { Kind = "error", Text = text ?? "the answer failed", Level = 2 });
        var f = ConfigEditor.Current; if (f == null) return;
        // The empty delegate only queues a call on the editor's UI thread. BeginInvoke throws when
        // the form has no window handle; that is ignored, as is a missing editor.
        try { f.BeginInvoke((Action)(() => { })); } catch { }
    }

    internal static void ReportLicenceProblem()
    {
        // Same pattern as ReportAiProblem, with a fixed message.
        EngineEvents.Emit(new EngineEvent { Kind = "error", Text = "Licence refused", Level = 2 });
        var f = ConfigEditor.Current; if (f == null) return;
        try { f.BeginInvoke((Action)(() => { })); } catch { }
    }

    // Only genuine warnings or failures repaint the status bar while an update
    // notice owns it; neutral progress text is dropped then.
    static bool IsProblemStatus(string s)
    {
        // Null or empty text is never a problem. Matching is by prefix and ignores case, so "could
        // not save: ..." counts while "Saved at ..." does not.
        if (String.IsNullOrEmpty(s)) return false;
        return s.StartsWith("Could not", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("Update failed", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("Twitch:", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("TikTok bridge:", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("Local AI is not running", StringComparison.OrdinalIgnoreCase);
    }

    // The nav rail: clicking a group selects its first page; a page picker
    // appears when a group holds more than one built page.
    void BuildNavigationRail()
    {
        // Rows are owner-drawn at a fixed 40 pixels, so DrawRailItem paints every row; the rail is
        // as wide as SettingsFieldX.
        navRail = new ListBox { Dock = DockStyle.Left, Width = SettingsFieldX, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.Tab, ItemHeight = 40, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed };
        navRail.Items.Clear();
        // One item per group name, in the order PageRegistry.Groups returns; the item text is the
        // group key used by ShowGroup and RailStatusLevel.
        foreach (string g in PageRegistry.Groups()) navRail.Items.Add(g);
        navRail.DrawItem += (s, e) => { DrawRailItem(e); };
        navRail.SelectedIndexChanged += delegate
        {
            // railSyncing is set whenever code moves the rail or the tabs itself, so this handler
            // ignores those moves instead of running ShowGroup again.
            if (railSyncing || navRail.SelectedIndex < 0) return;
            ShowGroup(Convert.ToString(navRail.Items[navRail.SelectedIndex]));
        };
        // Selecting a tab directly still lights its rail item and refreshes
        // the picker.
        tabs.SelectedIndexChanged += delegate
        {
            if (railSyncing || navRail == null) return;
            // An empty group name leaves the rail selection as it is.
            string g = PageRegistry.GroupFor(tabs.SelectedTab);
            int idx = g.Length > 0 ? navRail.Items.IndexOf(g) : -1;
            // The flag guards this assignment so the rail handler does not call ShowGroup and jump
            // to that group's first page.
            if (idx >= 0 && navRail.SelectedIndex != idx) { railSyncing = true; try { navRail.SelectedIndex = idx; } finally { railSyncing = false; } }
            RefreshPagePicker();
        };
        pagePicker = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Visible = false, BackColor = Theme.Card, Padding = new Padding(8, 3, 8, 3), WrapContents = false };
        // The rail is added after the picker, so WinForms docks it first: it takes the full left
        // edge and the picker's top strip sits to its right.
        split.Panel1.Controls.Add(pagePicker);
        split.Panel1.Controls.Add(navRail);
        // Setting index 0 raises the rail's SelectedIndexChanged, which already shows group 0. The
        // explicit ShowGroup then finds Dashboard's pages built and selects its first one.
        navRail.SelectedIndex = 0; // Dashboard
        ShowGroup("Dashboard");
    }

    // Create a page's TabPage on demand; no page is built until its group is
    // opened.
    void EnsurePage(UiPage page)
    {
        // A page is built at most once, since a non-null Page returns early. With no Factory, or a
        // Factory returning null, Page stays null and the next call tries again.
        if (page == null || page.Page != null) return;
        page.Page = page.Factory != null ? page.Factory() : null;
        // Built pages are appended, so tab order follows the order groups are opened, not registry
        // order.
        if (page.Page != null) tabs.TabPages.Add(page.Page);
    }

    // Show a group: build its pages and select the first one with redraw
    // suspended.
    void ShowGroup(string group)
    {
        var pages = PageRegistry.PagesFor(group);
        int firstIdx = -1;
        // firstIdx is the tab index of the group's first page that could be built. It stays -1
        // when none could, and the selection is then left unchanged.
        foreach (var up in pages) { EnsurePage(up); if (up.Page == null) continue; if (firstIdx < 0) firstIdx = tabs.TabPages.IndexOf(up.Page); }
        // WM_SETREDRAW is sent only when the handle exists, because reading Handle earlier would
        // create it. Redraw is turned back on in finally and the control invalidated, so an
        // exception cannot leave the tabs frozen.
        bool h = tabs.IsHandleCreated;
        if (h) SendMessage(tabs.Handle, 11 /* WM_SETREDRAW */, IntPtr.Zero, IntPtr.Zero);
        try
        {
            // The tab handler is muted during this selection, so RefreshPagePicker has to be
            // called directly.
            if (firstIdx >= 0) { railSyncing = true; try { tabs.SelectedIndex = firstIdx; } finally { railSyncing = false; } }
            RefreshPagePicker();
        }
        finally
        {
            if (h) { SendMessage(tabs.Handle, 11 /* WM_SETREDRAW */, (IntPtr)1, IntPtr.Zero); tabs.Invalidate(); }
        }
    }

    // The page picker: only for groups with more than one built page. It is
    // rebuilt only when the group or its page count changes; otherwise only
    // the highlight is updated.
    void RefreshPagePicker()
    {
        if (pagePicker == null) return;
        // The picker follows the selected tab's group, not the rail's selection.
        string g = PageRegistry.GroupFor(tabs.SelectedTab);
        var pages = PageRegistry.PagesFor(g);
        int built = 0;
        foreach (var up in pages) if (up.Page != null) built++;
        // Zero or one built page in the group hides the picker and skips all button work.
        if (built <= 1) { pagePicker.Visible = false; return; }
        // Fast path for the same group with one button per built page: only colours change, with
        // the button whose Tag is the selected page in Accent and the rest Muted. If another page
        // gets built, the count no longer matches and the buttons are rebuilt.
        if (pagePickerGroup == g && pagePicker.Controls.Count == built)
        {
            pagePicker.Visible = true;
            foreach (Control c in pagePicker.Controls)
            {
                var b = c as Button; if (b != null) b.ForeColor = ReferenceEquals(b.Tag, tabs.SelectedTab) ? Theme.Accent : Theme.Muted;
            }
            pagePicker.PerformLayout();
            return;
        }
        pagePicker.SuspendLayout();
        try
        {
            pagePicker.Controls.Clear();
            pagePicker.Visible = true;
            foreach (var up in pages)
            {
                if (up.Page == null) continue;
                // Each button keeps its page in Tag for the fast-path highlight. Clicking it
                // selects that page, which fires the tab handler and refreshes the picker again.
                var b = Theme.Secondary(up.Title, 128);
                b.Height = 28; b.Margin = new Padding(0, 0, 6, 0);
                b.Tag = up.Page;
                if (up.Page == tabs.SelectedTab) b.ForeColor = Theme.Accent;
                b.Click += delegate { tabs.SelectedTab = up.Page; };
                pagePicker.Controls.Add(b);
            }
            pagePickerGroup = g;
        }
        finally { pagePicker.ResumeLayout(); }
    }

    // Rail item paint: accent stripe + tinted row when selected, a status dot
    // in the corner when this group's worst status is not green.
    void DrawRailItem(DrawItemEventArgs e)
    {
        // Negative indexes arrive when the list is empty; nothing is drawn then.
        if (e.Index < 0 || navRail == null) return;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        Color bg = sel ? Theme.AccentSoft : Theme.Card;
        using (var bb = new SolidBrush(bg)) { e.Graphics.FillRectangle(bb, e.Bounds); }
        // A 3-pixel accent stripe marks the left edge of the selected row.
        if (sel) { using (var ab = new SolidBrush(Theme.Accent)) { e.Graphics.FillRectangle(ab, e.Bounds.Left, e.Bounds.Top, 3, e.Bounds.Height); } }
        int lv = RailStatusLevel(Convert.ToString(navRail.Items[e.Index]));
        // Text runs from 18 pixels in to 28 pixels short of the right edge when a dot is drawn, 14
        // otherwise. On a 200-pixel row with a dot that leaves 154 pixels before the ellipsis.
        int textRight = e.Bounds.Right - (lv > 0 ? 28 : 14);
        TextRenderer.DrawText(e.Graphics, Convert.ToString(navRail.Items[e.Index]), sel ? Theme.TabSelected : Theme.Tab,
            new Rectangle(e.Bounds.Left + 18, e.Bounds.Top, textRight - e.Bounds.Left - 18, e.Bounds.Height),
            sel ? Theme.Accent : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if (lv > 0)
        {
            // Level 3 or more uses the error colour, 2 the warning colour and 1 the OK colour; 0
            // draws no dot. The 7-pixel dot sits 16 pixels down, near the middle of a 40-pixel
            // row.
            Color dot = lv >= 3 ? Theme.ErrText : lv == 2 ? Theme.WarnText : Theme.OkText;
            using (var db = new SolidBrush(dot)) { e.Graphics.FillEllipse(db, e.Bounds.Right - 18, e.Bounds.Top + 16, 7, 7); }
        }
    }

    /// <summary>
    /// Returns the highest Level among the counted statuses, or 0 when there are none. Statuses
    /// come from Engine's live snapshot, or from lastStatuses when Engine is null.
    /// </summary>
    int RailStatusLevel(string group)
    {
        // Only the Health and Connections groups carry a status dot.
        bool isHealth = String.Equals(group, "Health", StringComparison.Ordinal);
        bool isConn = String.Equals(group, "Connections", StringComparison.Ordinal);
        if (!isHealth && !isConn) return 0;
        var sts = Engine != null ? Engine.StatusSnapshot() : lastStatuses;
        if (sts == null) return 0;
        int worst = 0;
        foreach (var f in sts)
        {
            // Null entries are skipped, and the Name match is exact and case-sensitive.
            if (f == null) continue;
            // Connections only counts the Twitch and TikTok link statuses.
            if (isConn && !String.Equals(f.Name, "Twitch", StringComparison.Ordinal)
                && !String.Equals(f.Name, "TikTok link", StringComparison.Ordinal)) continue;
            worst = Math.Max(worst, f.Level);
        }
        return worst;
    }

    // Select a tab page by its title.
    internal void SelectPage(string title)
    {
        // Only built tabs are in TabPages, so a page whose group was never opened is not found and
        // nothing happens. The first exact, case-sensitive title match wins.
        if (tabs == null || String.IsNullOrEmpty(title)) return;
        foreach (TabPage p in tabs.TabPages) if (String.Equals(p.Text, title, StringComparison.Ordinal)) { tabs.SelectedTab = p; return; }
    }

    // Keep the rail dot fresh whenever the status model is refreshed.
    void RefreshRailStatus()
    {
        // Invalidate repaints the rail so DrawRailItem reads fresh levels.
        if (navRail != null && !navRail.IsDisposed) navRail.Invalidate();
        // The taskbar overlay shows the Health level.
        try { TaskbarState.Apply(this, RailStatusLevel("Health")); }
        catch { }
    }

    // Header strip: shown only in the Features group.
    void BuildTabHeader()
    {
        // Labels are created only for tabs that exist when this runs, and label i stands for tab
        // i.
        tabHeader = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Card };
        tabHeader.Paint += TabHeader_Paint;
        tabButtons = new Label[tabs.TabPages.Count];
        for (int i = 0; i < tabs.TabPages.Count; i++)
        {
            // idx copies i because the for-loop variable is shared by every closure; without the
            // copy every label would select index Count.
            int idx = i;
            var lb = new Label { Text = tabs.TabPages[i].Text, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, BackColor = Theme.Card, ForeColor = Theme.Muted, Font = Theme.Tab, Cursor = System.Windows.Forms.Cursors.Hand, AutoSize = false };
            lb.Click += delegate { tabs.SelectedIndex = idx; };
            tabButtons[i] = lb;
            tabHeader.Controls.Add(lb);
        }
        split.Panel1.Controls.Add(tabHeader);
        tabs.SelectedIndexChanged += delegate { RefreshTabHeader(); };
        tabHeader.Resize += delegate { LayoutTabHeader(); };
        // Initial layout and highlight, since neither event has fired yet.
        LayoutTabHeader();
        RefreshTabHeader();
    }

    void LayoutTabHeader()
    {
        if (tabHeader == null || tabButtons == null) return;
        int n = tabButtons.Length;
        if (n == 0) return;
        // Labels share the width equally and the last takes the remainder: 301 pixels across 3
        // labels gives 100, 100 and 101. Heights stop one pixel short so the bottom border drawn
        // in TabHeader_Paint stays visible.
        int width = tabHeader.ClientSize.Width / n;
        for (int i = 0; i < n; i++)
        {
            int left = i * width;
            int w = i == n - 1 ? Math.Max(1, tabHeader.ClientSize.Width - left) : width;
            tabButtons[i].SetBounds(left, 0, w, tabHeader.Height - 1);
        }
    }

    void RefreshTabHeader()
    {
        if (tabButtons == null || tabs == null) return;
        // Both lengths bound the loop, because tabs built after the header have no label.
        for (int i = 0; i < tabButtons.Length && i < tabs.TabPages.Count; i++)
        {
            bool sel = (i == tabs.SelectedIndex);
            tabButtons[i].ForeColor = sel ? Theme.Accent : Theme.Muted;
            tabButtons[i].Font = sel ? Theme.TabSelected : Theme.Tab;
        }
        if (tabHeader != null)
        {
            // The strip shows only while the selected tab belongs to the Features group. It is
            // repainted so the underline follows the selection.
            tabHeader.Visible = tabs.SelectedTab != null && PageRegistry.GroupFor(tabs.SelectedTab) == "Features";
            tabHeader.Invalidate();
        }
    }

    void TabHeader_Paint(object sender, PaintEventArgs e)
    {
        // A one-pixel border along the bottom edge is drawn first, whatever is selected.
        int lineY = tabHeader.Height - 1;
        using (var pen = new System.Drawing.Pen(Theme.Border))
        {
            e.Graphics.DrawLine(pen, 0, lineY, tabHeader.Width, lineY);
        }
        if (tabButtons == null || tabs == null) return;
        int idx = tabs.SelectedIndex;
        // No underline is drawn when nothing is selected or the selected tab has no label.
        if (idx < 0 || idx >= tabButtons.Length) return;
        Rectangle r = tabButtons[idx].Bounds;
        using (var accent = new System.Drawing.Pen(Theme.Accent, 3))
        {
            // The 3-pixel accent line runs along the selected label's bottom, just above the
            // border line.
            e.Graphics.DrawLine(accent, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
        }
    }

    // Walk the control tree and give bold labels of 10pt or more the section
    // font.
    void RestyleLabels(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            Label lb = c as Label;
            if (lb != null)
            {
                // Accent and Muted labels get their theme colours reassigned.
                if (lb.ForeColor == Theme.Accent) lb.ForeColor = Theme.Accent;
                else if (lb.ForeColor == Theme.Muted) lb.ForeColor = Theme.Muted;
                // Only bold labels of 10pt or more are section headers.
                if (lb.Font.Bold && lb.Font.Size >= 10f) lb.Font = Theme.Section;
            }
            // Recurses into every container so labels inside nested panels and tab pages are
            // reached too.
            if (c.HasChildren) RestyleLabels(c);
        }
    }
}
