/*
 * Keeps the chat trigger command and the optional standalone music aliases consistent across the
 * form. ValidateTriggerCommandUi checks a typed trigger against the TTS prefix and the last valid
 * aliases, applies it through TriggerCommand, rewrites "!ai" wording in control texts and
 * schedules an autosave. Alias edits flow from the per-action row boxes into the combined
 * txtStandaloneAliases text, which is parsed and validated; only a fully valid set is stored in
 * standaloneAliasesLastValid. The triggerEditorSyncing and syncingStandaloneRows flags mark text
 * changes made by code, so that change handlers can ignore them. Static helpers read settings
 * straight from the bot config file, and AutoDetect chooses which config file to edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

internal partial class ConfigEditor
{
    private void ValidateTriggerCommandUi()
    {
        ValidateTriggerCommandUi(txtTriggerCommand);
    }

    /// <summary>
    /// source is the box being typed in, either the main trigger box or the Spotify trigger box;
    /// null falls back to the main box. The early return while syncing keeps writes made by
    /// SyncTriggerEditorFields from re-entering here. Each rejection shows its error in both status
    /// labels and resets the other box to the current trigger. Example: typing "!play" while it is
    /// a play alias shows the alias error and keeps the old trigger.
    /// </summary>
    private void ValidateTriggerCommandUi(TextBox source)
    {
        if (txtTriggerCommand == null || lblTriggerCommand == null || lblTriggerCommand.IsDisposed) return;
        if (triggerEditorSyncing) return;
        string raw = source != null ? source.Text : txtTriggerCommand.Text;
        string normalized;
        string error;
        string ttsPrefix = ViewerTtsPrefix();
        if (!TriggerCommand.TryValidate(raw, out normalized, out error, ttsPrefix))
        {
            SetTriggerStatus(error, true);
            SyncTriggerEditorFields(source, TriggerCommand.Get());
            return;
        }

        string oldTrigger = TriggerCommand.Get();
        // The comparison ignores case, so changing "!ai" to "!AI" skips TrySet, the text refresh
        // and the autosave.
        if (!oldTrigger.Equals(normalized, StringComparison.OrdinalIgnoreCase))
        {
            if (StandaloneMusicCommands.ContainsAlias(standaloneAliasesLastValid, normalized))
            {
                SetTriggerStatus("That trigger is already used by a standalone music alias. Pick another one.", true);
                SyncTriggerEditorFields(source, TriggerCommand.Get());
                return;
            }
            if (!TriggerCommand.TrySet(normalized, out error, ttsPrefix))
            {
                SetTriggerStatus(error, true);
                SyncTriggerEditorFields(source, TriggerCommand.Get());
                return;
            }
            RefreshTriggerText(oldTrigger, TriggerCommand.Get());
            // guides is cleared so the help is rebuilt with the new trigger. The autosave runs
            // only when a config path is known.
            guides = null; ApplyHelp();
            if (cfgPath.Length > 0) ScheduleAutoSave();
        }
        SyncTriggerEditorFields(source, TriggerCommand.Get());
        SetTriggerStatus("Viewers type: " + TriggerCommand.Get() + " how are you", false);
        UpdateStandaloneMusicUi();
    }

    private void SetTriggerStatus(string text, bool bad)
    {
        if (lblTriggerCommand != null && !lblTriggerCommand.IsDisposed)
        {
            lblTriggerCommand.Text = text;
            lblTriggerCommand.ForeColor = bad ? Theme.Bad : Theme.Muted;
        }
        if (lblSpotifyTrigger != null && !lblSpotifyTrigger.IsDisposed)
        {
            lblSpotifyTrigger.Text = text;
            lblSpotifyTrigger.ForeColor = bad ? Theme.Bad : Theme.Muted;
        }
    }

    /// <summary>
    /// Writes value into both trigger boxes, but skips the source box while it has focus, so the
    /// user's typing and caret are not disturbed. Unchanged text is also skipped. An empty value
    /// does nothing. The flag is cleared in finally, even if a setter throws.
    /// </summary>
    private void SyncTriggerEditorFields(TextBox source, string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        triggerEditorSyncing = true;
        try
        {
            if (txtTriggerCommand != null && (source != txtTriggerCommand || !txtTriggerCommand.Focused) && !string.Equals(txtTriggerCommand.Text, value, StringComparison.Ordinal))
                txtTriggerCommand.Text = value;
            if (txtSpotifyTrigger != null && (source != txtSpotifyTrigger || !txtSpotifyTrigger.Focused) && !string.Equals(txtSpotifyTrigger.Text, value, StringComparison.Ordinal))
                txtSpotifyTrigger.Text = value;
        }
        finally { triggerEditorSyncing = false; }
    }

    /// <summary>
    /// The checkbox enables the alias editors. When it is off, the saved names stay as they are and
    /// nothing is validated. When it is on, the rows are copied into the combined text, which is
    /// parsed and then checked row by row against the current trigger and the TTS prefix.
    /// standaloneAliasesLastValid changes only when both steps pass, and standaloneRowsInvalid
    /// records the outcome.
    /// </summary>
    private void UpdateStandaloneMusicUi()
    {
        if (chkStandaloneMusic == null || txtStandaloneAliases == null || lblStandaloneStatus == null) return;
        bool on = chkStandaloneMusic.Checked;
        txtStandaloneAliases.Enabled = on;
        foreach (var box in standaloneAliasBoxes.Values) box.Enabled = on;
        if (btnResetStandalone != null) btnResetStandalone.Enabled = on;
        ClearStandaloneAliasErrors();
        if (!on)
        {
            standaloneRowsInvalid = false;
            lblStandaloneStatus.ForeColor = Theme.Muted;
            lblStandaloneStatus.Text = "Off. Existing AI-prefixed music commands still work; the saved names are unchanged.";
            UpdateStandaloneExamples();
            return;
        }

        SyncStandaloneTextFromRows();
        Dictionary<string, string[]> parsed;
        string parseError;
        if (!StandaloneMusicCommands.TryParseEditorConfig(txtStandaloneAliases.Text, out parsed, out parseError))
        {
            standaloneRowsInvalid = true;
            lblStandaloneStatus.Text = "Fix the highlighted alias rows before saving: " + parseError;
            lblStandaloneStatus.ForeColor = Theme.Bad;
            UpdateStandaloneExamples();
            return;
        }

        string formatted, overall;
        var perRow = StandaloneMusicCommands.ValidateRows(parsed, TriggerCommand.Get(), CurrentStandaloneTtsPrefix(), out formatted, out overall);
        ShowStandaloneAliasErrors(perRow);
        if (perRow.Count > 0 || overall.Length > 0)
        {
            standaloneRowsInvalid = true;
            // Row errors take priority over the overall message; the first row error is taken in
            // Actions order.
            lblStandaloneStatus.Text = perRow.Count > 0 ? ("Fix the highlighted alias rows before saving: " + FirstStandaloneAliasError(perRow) + " Invalid edits are not saved.") : overall;
            lblStandaloneStatus.ForeColor = Theme.Bad;
            UpdateStandaloneExamples();
            return;
        }

        standaloneRowsInvalid = false;
        standaloneAliasesLastValid = parsed;
        // The formatted text is written back only when the user is not in the box. The syncing
        // flag is restored to its previous value rather than cleared, so an outer caller that set
        // it keeps it set.
        if (!txtStandaloneAliases.Focused && !string.Equals(txtStandaloneAliases.Text, formatted, StringComparison.Ordinal))
        {
            bool oldSyncing = syncingStandaloneRows;
            syncingStandaloneRows = true;
            try { txtStandaloneAliases.Text = formatted; }
            finally { syncingStandaloneRows = oldSyncing; }
        }
        lblStandaloneStatus.ForeColor = Theme.Muted;
        lblStandaloneStatus.Text = "On. Standalone aliases are valid.";
        UpdateStandaloneExamples();
    }

    /// <summary>
    /// Prefers the prefix typed in the form, even if it is unsaved, over the one in the file; blank
    /// or whitespace text falls back to ViewerTtsPrefix.
    /// </summary>
    private string CurrentStandaloneTtsPrefix()
    {
        string p = txtViewerTtsPrefix != null ? (txtViewerTtsPrefix.Text ?? "").Trim() : "";
        return p.Length > 0 ? p : ViewerTtsPrefix();
    }

    /// <summary>
    /// Builds one "action=aliases" line per action, in StandaloneMusicCommands.Actions order; an
    /// action without a box gets an empty right side. Example: a play box holding " !play, !sr "
    /// gives "play=!play, !sr".
    /// </summary>
    private void SyncStandaloneTextFromRows()
    {
        if (txtStandaloneAliases == null || standaloneAliasBoxes.Count == 0) return;
        bool oldSyncing = syncingStandaloneRows;
        syncingStandaloneRows = true;
        try
        {
            var lines = new List<string>();
            foreach (string action in StandaloneMusicCommands.Actions)
            {
                TextBox box;
                lines.Add(action + "=" + (standaloneAliasBoxes.TryGetValue(action, out box) ? box.Text.Trim() : ""));
            }
            txtStandaloneAliases.Text = string.Join("\r\n", lines.ToArray());
        }
        finally { syncingStandaloneRows = oldSyncing; }
    }

    /// <summary>
    /// When the text cannot be parsed, the rows are filled from Defaults() and the read error is
    /// reported. Actions missing from the parse get an empty box. The method ends by rebuilding the
    /// combined text so that both views agree.
    /// </summary>
    private void PopulateStandaloneAliasRows(string text)
    {
        if (standaloneAliasBoxes.Count == 0) return;
        Dictionary<string, string[]> parsed;
        string error;
        if (!StandaloneMusicCommands.TryParseEditorConfig(text, out parsed, out error))
        {
            parsed = StandaloneMusicCommands.Defaults();
            if (lblStandaloneStatus != null) { lblStandaloneStatus.Text = "Could not read the saved aliases: " + error; lblStandaloneStatus.ForeColor = Theme.Bad; }
        }
        syncingStandaloneRows = true;
        try
        {
            foreach (string action in StandaloneMusicCommands.Actions)
            {
                TextBox box;
                if (!standaloneAliasBoxes.TryGetValue(action, out box)) continue;
                string[] values;
                if (!parsed.TryGetValue(action, out values) || values == null) values = new string[0];
                box.Text = StandaloneMusicCommands.FormatAliases(values);
            }
        }
        finally { syncingStandaloneRows = false; }
        SyncStandaloneTextFromRows();
    }

    /// <summary>
    /// The default alias text goes through the same parsing as saved text, then is revalidated so
    /// that the status and the last valid set are updated.
    /// </summary>
    private void ResetStandaloneAliasRows()
    {
        PopulateStandaloneAliasRows(StandaloneMusicCommands.DefaultsText);
        UpdateStandaloneMusicUi();
    }

    /// <summary>
    /// Returns an empty string when errors is null or has no non-empty message.
    /// </summary>
    private static string FirstStandaloneAliasError(Dictionary<string, string> errors)
    {
        if (errors == null) return "";
        foreach (string action in StandaloneMusicCommands.Actions)
        {
            string error;
            if (errors.TryGetValue(action, out error) && !string.IsNullOrEmpty(error)) return error;
        }
        return "";
    }

    private void ClearStandaloneAliasErrors()
    {
        foreach (var label in standaloneAliasErrors.Values)
        {
            label.Text = "";
            label.Visible = false;
        }
    }

    private void ShowStandaloneAliasErrors(Dictionary<string, string> errors)
    {
        foreach (string action in StandaloneMusicCommands.Actions)
        {
            Label label;
            if (!standaloneAliasErrors.TryGetValue(action, out label)) continue;
            string message;
            // A row with no error gets empty text and a hidden label.
            label.Text = errors != null && errors.TryGetValue(action, out message) ? message : "";
            label.Visible = label.Text.Length > 0;
        }
    }

    /// <summary>
    /// Uses the live text if it parses, and otherwise the last valid set. The example uses the
    /// first play alias; "play=!play, !song" gives "!play &lt;song&gt;".
    /// </summary>
    private void UpdateStandaloneExamples()
    {
        if (lblStandaloneExamples == null) return;
        Dictionary<string, string[]> parsed;
        string error;
        if (!StandaloneMusicCommands.TryParseEditorConfig(txtStandaloneAliases != null ? txtStandaloneAliases.Text : "", out parsed, out error)) parsed = standaloneAliasesLastValid;
        string playAlias = "";
        string[] plays;
        if (parsed != null && parsed.TryGetValue("play", out plays) && plays != null && plays.Length > 0) playAlias = plays[0];
        string trigger = TriggerCommand.Get();
        string text = "Shared AI trigger: " + trigger + " (for example " + trigger + " play <song>). ";
        text += playAlias.Length > 0 ? ("Optional standalone command: " + playAlias + " <song>, without the trigger.") : "Add a name in Play a song to use an optional standalone command.";
        lblStandaloneExamples.Text = text;
    }

    /// <summary>
    /// Reads the file on every call. It returns "." when the path is empty, the file is missing,
    /// viewerTts or prefix is absent, the value is empty, or reading or parsing fails.
    /// </summary>
    internal static string ViewerTtsPrefix()
    {
        try
        {
            if (string.IsNullOrEmpty(BotConfigPath) || !File.Exists(BotConfigPath)) return ".";
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            var d = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(BotConfigPath));
            var tts = d != null && d.ContainsKey("viewerTts") ? d["viewerTts"] as Dictionary<string, object> : null;
            string prefix = tts != null && tts.ContainsKey("prefix") ? Convert.ToString(tts["prefix"]) : ".";
            return string.IsNullOrEmpty(prefix) ? "." : prefix;
        }
        catch { return "."; }
    }

    /// <summary>
    /// A missing file, a missing key or a null value gives false. A value that Convert.ToBoolean
    /// rejects throws, and that is caught as false.
    /// </summary>
    internal static bool LoadUsePersonaFromFile()
    {
        try
        {
            string path = BotConfigPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            var d = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if (d == null || !d.ContainsKey("usePersona") || d["usePersona"] == null) return false;
            return Convert.ToBoolean(d["usePersona"]);
        }
        catch { return false; }
    }

    /// <summary>
    /// A null path is stored as empty. BOT_CONFIG is set for this process only when the path is not
    /// empty, so an empty path leaves the earlier variable value in place.
    /// </summary>
    internal static void SyncBotConfigPath(string path)
    {
        try
        {
            BotConfigPath = path ?? "";
            if (BotConfigPath.Length > 0) Environment.SetEnvironmentVariable("BOT_CONFIG", BotConfigPath);
        }
        catch {}
    }

    private static string StandaloneEditorLabel(string action)
    {
        return StandaloneMusicCommands.EditorLabelFor(action);
    }

    private void OpenConfig()
    {
        using (var dlg = new OpenFileDialog { Filter = "bot_config.json|bot_config.json|JSON|*.json" })
        {
            if (dlg.ShowDialog() == DialogResult.OK) { cfgPath = dlg.FileName; LoadConfig(); }
        }
    }

    /// <summary>
    /// Each captured template is first rebuilt from its original "!ai" wording, so its text stays
    /// correct after several trigger changes. A sweep of the whole tree then updates texts that
    /// were never captured.
    /// </summary>
    private void RefreshTriggerText(string oldTrigger, string newTrigger)
    {
        if (string.IsNullOrEmpty(newTrigger)) return;
        foreach (var pair in triggerTextTemplates)
        {
            Control c = pair.Key;
            if (c == null || c.IsDisposed) continue;
            string next = ReplaceIgnoreCase(pair.Value, "!ai", newTrigger);
            if (!string.Equals(c.Text, next, StringComparison.Ordinal)) c.Text = next;
        }
        RefreshTriggerTextIn(this, oldTrigger, newTrigger);
        UpdateStandaloneExamples();
    }

    private void RefreshTriggerTextIn(Control parent, string oldTrigger, string newTrigger)
    {
        foreach (Control c in parent.Controls)
        {
            // Controls with a template were already rewritten from it above; replacing the old
            // trigger in them again would double a trigger that extends the old one (!geck -> !geckoo).
            if ((c is Label || c is Button || c is CheckBox || c is RadioButton || c is GroupBox) && !triggerTextTemplates.ContainsKey(c))
            {
                string text = c.Text ?? "";
                // With no old trigger, "!ai" is replaced; otherwise the old trigger is.
                string next = string.IsNullOrEmpty(oldTrigger) ? ReplaceIgnoreCase(text, "!ai", newTrigger) : ReplaceIgnoreCase(text, oldTrigger, newTrigger);
                // If nothing matched and the old trigger was not "!ai", the default "!ai" wording
                // is replaced instead, which catches controls that still show it.
                if (string.Equals(next, text, StringComparison.Ordinal) && !string.Equals(oldTrigger, "!ai", StringComparison.OrdinalIgnoreCase)) next = ReplaceIgnoreCase(text, "!ai", newTrigger);
                if (!string.Equals(c.Text, next, StringComparison.Ordinal)) c.Text = next;
            }
            if (c.HasChildren) RefreshTriggerTextIn(c, oldTrigger, newTrigger);
        }
    }

    /// <summary>
    /// Records, once per control, the original text of each control that mentions "!ai" in any
    /// case. The first capture wins, so later calls never store text that has already been
    /// rewritten.
    /// </summary>
    private void CaptureTriggerTextTemplates(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is Label || c is Button || c is CheckBox || c is RadioButton || c is GroupBox)
            {
                string text = c.Text ?? "";
                if (text.IndexOf("!ai", StringComparison.OrdinalIgnoreCase) >= 0 && !triggerTextTemplates.ContainsKey(c)) triggerTextTemplates[c] = text;
            }
            if (c.HasChildren) CaptureTriggerTextTemplates(c);
        }
    }

    /// <summary>
    /// Replaces every match regardless of case. The search resumes after the inserted text, so a
    /// newText that contains oldText is not matched again. Example: ("Type !AI or !ai", "!ai",
    /// "!ask") gives "Type !ask or !ask".
    /// </summary>
    private static string ReplaceIgnoreCase(string text, string oldText, string newText)
    {
        int i = text.IndexOf(oldText, StringComparison.OrdinalIgnoreCase);
        while (i >= 0)
        {
            text = text.Substring(0, i) + newText + text.Substring(i + oldText.Length);
            i = text.IndexOf(oldText, i + newText.Length, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// Puts the label above a 70-high multi-line box and moves y down by 100.
    /// </summary>
    private void AddMulti(Control p, string label, ref TextBox txt, ref int y)
    {
        p.Controls.Add(new Label { Text = label, Left = 12, Top = y, Width = 640, Height = 20 });
        txt = new TextBox { Left = 12, Top = y + 22, Width = 640, Height = 70, Multiline = true, ScrollBars = ScrollBars.Vertical };
        p.Controls.Add(txt); y += 100;
    }

    /// <summary>
    /// Places the label at x and a 160-wide box 164 pixels to its right; unlike AddField it does
    /// not advance a y cursor.
    /// </summary>
    private void AddFieldIn(Control parent, string label, ref TextBox txt, int x, int y)
    {
        parent.Controls.Add(new Label { Text = label, Left = x, Top = y + 3, AutoSize = true });
        txt = new TextBox { Left = x + 164, Top = y, Width = 160 }; parent.Controls.Add(txt);
    }

    /// <summary>
    /// A null box is ignored. Reading Handle creates the window if needed before the text is sent
    /// to it.
    /// </summary>
    private void Cue(TextBox tb, string text)
    {
        if (tb == null) return;
        IntPtr h = tb.Handle;
        if (h != IntPtr.Zero) SendMessage(h, 0x1501, (IntPtr)1, text);
    }

    private void ApplyCues()
    {
        Cue(txtIgnored, "for example: nightbot, streamelements");
        Cue(txtPersona, "for example: a friendly pirate who loves cats");
        Cue(txtStreamerName, "the name used when an answer refers to you");
        Cue(txtMods, "one name per line");
        Cue(txtFallback, "what to say when every AI fails");
        Cue(txtTriggerCommand, "the command viewers type before a question");
        Cue(txtSetupSpotify, "optional: your Spotify app Client ID");
        Cue(txtNewQ, "for example: what is your schedule?"); Cue(txtNewA, "the answer, under 240 characters");
        Cue(txtSubKey, "paste the key you were sent"); Cue(txtSubEmail, "you@example.com");
        Cue(txtTestQ, "type a question to try it");
    }

    /// <summary>
    /// Checks the process config path first, then the AppData copy, then the app folder, and the
    /// first existing file wins; dataDir becomes that file's folder. If none exists, cfgPath and
    /// dataDir are left untouched.
    /// </summary>
    private void AutoDetect()
    {
        if (BotConfigPath.Length > 0 && File.Exists(BotConfigPath)) { cfgPath = BotConfigPath; dataDir = Path.GetDirectoryName(BotConfigPath); return; }
        string appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid", "bot_config.json");
        if (File.Exists(appdata)) { cfgPath = appdata; dataDir = Path.GetDirectoryName(appdata); return; }
        string fromApp = Path.Combine(AppDir(), "bot_config.json");
        if (File.Exists(fromApp)) { cfgPath = fromApp; dataDir = AppDir(); return; }
    }

    /// <summary>
    /// Removes a trailing " (...)" from the account text; for example "Streamer (streamer_tv)"
    /// gives "Streamer". paren &gt; 0 keeps a string that begins with " (" whole.
    /// </summary>
    private static string TwitchDisplayName()
    {
        string account = TwitchAccount().Trim();
        int paren = account.LastIndexOf(" (", StringComparison.Ordinal);
        if (paren > 0 && account.EndsWith(")", StringComparison.Ordinal)) return account.Substring(0, paren).Trim();
        return account;
    }
}
