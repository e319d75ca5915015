/*
 * Drives several panels of the settings form: the viewer mute list, the viewer text-to-speech pace
 * and summary, the audience, output and voice dropdowns, the recent-activity box, the clip and
 * viewer-memory sections, and the local fallback controls. Most methods read live control values,
 * accept controls that are still null, and fall back to fixed defaults, so they can run before or
 * after a section is built. Control handlers feed ScheduleAutoSave and the status refreshers. Clip
 * outcomes arrive through a static callback that passes them to the open editor on its UI thread.
 * lastClipResult, lastViewerTtsGap and viewerTtsGapSyncing carry values between these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

partial class ConfigEditor : Form
{
    // Rebuilds the per-viewer mute rows (called on build, (re)show and every change).
    void RefreshViewerTtsMutes()
    {
        // The panel can be gone when a refresh arrives after the window closed or before the
        // section was built, so a disposed or missing panel simply returns.
        if (viewerTtsMuteFlow == null || viewerTtsMuteFlow.IsDisposed) return;
        try
        {
            // Layout is suspended while every row is removed and re-added, so the panel reflows
            // once at the end instead of once per control.
            viewerTtsMuteFlow.SuspendLayout();
            viewerTtsMuteFlow.Controls.Clear();
            // The list shown is whatever ViewerTtsRuntime.Snapshot returns at this moment; each
            // refresh rebuilds from it, so the rows always match the runtime's current mutes.
            List<ViewerTtsMuteEntry> muted = ViewerTtsRuntime.Snapshot();
            // With no mutes, a placeholder label is shown and the loop below adds nothing, but the
            // Unmute all button is still added (disabled) so the layout stays the same.
            if (muted.Count == 0)
            {
                viewerTtsMuteFlow.Controls.Add(new Label()
                {
                    Text = "No muted viewers.",
                    AutoSize = true,
                    Font = Theme.HelperMain,
                    ForeColor = Theme.Muted,
                    Margin = new Padding(0, 4, 0, 4)
                });
            }
            foreach (ViewerTtsMuteEntry m in muted)
            {
                FlowLayoutPanel row = new FlowLayoutPanel()
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    Margin = new Padding(0, 2, 0, 2)
                };
                // MutedAt may be null; an empty or unparseable string is shown as it stands rather
                // than failing the row.
                string when = m.MutedAt ?? "";
                DateTime parsed;
                // RoundtripKind keeps a stored UTC or offset marker, so ToLocalTime converts to
                // this PC's time; the "g" format gives short date plus short time.
                if (DateTime.TryParse(when, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
                    when = parsed.ToLocalTime().ToString("g");
                row.Controls.Add(new Label()
                {
                    Text = m.Viewer + "  —  muted " + when,
                    AutoSize = true,
                    Font = Theme.Body,
                    ForeColor = Theme.Text,
                    Margin = new Padding(0, 5, 12, 0)
                });
                // The viewer name is copied into a local so the Remove handler on this row unmutes
                // this row's viewer.
                string viewer = m.Viewer;
                Button un = Theme.Secondary("Remove", 90);
                un.Click += delegate
                {
                    // Unmuting then rebuilding the whole list removes the row the button sat on;
                    // the handler does nothing else afterwards.
                    ViewerTtsRuntime.Unmute(viewer);
                    RefreshViewerTtsMutes();
                };
                row.Controls.Add(un);
                viewerTtsMuteFlow.Controls.Add(row);
            }
            Button all = Theme.Secondary("Unmute all", 120);
            // Disabled when there is nothing to clear, so the button cannot fire against an empty
            // list.
            all.Enabled = muted.Count > 0;
            all.Click += delegate
            {
                ViewerTtsRuntime.ClearAll();
                RefreshViewerTtsMutes();
                // Clearing all mutes also queues an auto-save after the list is rebuilt.
                ScheduleAutoSave();
            };
            viewerTtsMuteFlow.Controls.Add(all);
            viewerTtsMuteFlow.ResumeLayout();
        }
        catch
        {
            // If building fails partway, layout is still resumed so the panel is not left
            // suspended; a second failure here is swallowed as well.
            try { viewerTtsMuteFlow.ResumeLayout(); } catch { }
        }
    }

    // Keeps the pace box and its "Off" label in step with the checkbox;
    // viewerTtsGapSyncing marks the change as programmatic.
    void ApplyViewerTtsGapState()
    {
        if (numViewerTtsGlobal == null || chkViewerTtsGlobal == null) return;
        viewerTtsGapSyncing = true;
        try
        {
            if (chkViewerTtsGlobal.Checked)
            {
                // Re-enabling restores the last non-zero pace, or 5 seconds if none was kept, and
                // clamps it to 1 to 60. For example, a kept 75 becomes 60, and a kept 0 becomes 5.
                int restored = lastViewerTtsGap > 0 ? lastViewerTtsGap : 5;
                if (restored < 1) restored = 1;
                if (restored > 60) restored = 60;
                numViewerTtsGlobal.Value = restored;
                numViewerTtsGlobal.Enabled = true;
                numViewerTtsGlobal.Visible = true;
                if (lblViewerTtsGapOff != null) lblViewerTtsGapOff.Visible = false;
            }
            else
            {
                // The current pace is remembered before zeroing, so turning the checkbox off and
                // on again brings back the same value; a box already at 0 leaves the old memory
                // untouched.
                if (numViewerTtsGlobal.Value > 0) lastViewerTtsGap = (int)numViewerTtsGlobal.Value;
                numViewerTtsGlobal.Value = 0;
                numViewerTtsGlobal.Enabled = false;
                numViewerTtsGlobal.Visible = false;
                if (lblViewerTtsGapOff != null)
                {
                    lblViewerTtsGapOff.Text = "Off";
                    lblViewerTtsGapOff.Visible = true;
                }
            }
        }
        finally
        {
            // The flag is cleared in finally, so a throw while setting Value cannot leave later
            // user edits treated as programmatic.
            viewerTtsGapSyncing = false;
        }
    }

    /// <summary>
    /// Builds the summary and status text from the current control values. Every control may be
    /// null, and each missing one falls back to a fixed default so the text can still be produced.
    /// </summary>
    void UpdateViewerTtsStatus()
    {
        // Custom template is only visible when "Custom" is selected in the dropdown.
        if (txtViewerTtsCustom != null && cmbViewerTtsCommand != null && cmbViewerTtsCommand.SelectedIndex != 4)
            txtViewerTtsCustom.Visible = false;

        bool on = chkViewerTtsOn != null && chkViewerTtsOn.Checked;
        bool narrationOn = chkTtsOn != null && chkTtsOn.Checked;
        int max = numViewerTtsMax != null ? (int)numViewerTtsMax.Value : 200;
        int cooldown = numViewerTtsCooldown != null ? (int)numViewerTtsCooldown.Value : 15;
        bool perViewer = chkViewerTtsGlobal != null && chkViewerTtsGlobal.Checked;
        // Pace reads as 0 whenever the per-viewer checkbox is off, matching the zeroed box that
        // ApplyViewerTtsGapState leaves.
        int pace = perViewer && numViewerTtsGlobal != null ? (int)numViewerTtsGlobal.Value : 0;
        string word = txtViewerTtsPrefix != null
            ? ((txtViewerTtsPrefix.Text ?? "").Trim())
            : ".";
        // A blank trigger word is shown as ".", so a cleared prefix box reads, for example,
        // "Everyone can speak with '.' in chat."
        if (word.Length == 0) word = ".";
        string bizVoice = ShortVoiceName(SelectedVoice());
        string viewerVoice = ShortVoiceName(SelectedViewerVoice());
        // Index 0 of the output dropdown is the default-device entry, so only a later pick shows
        // its own name.
        string output = cmbTtsOutput != null && cmbTtsOutput.SelectedIndex > 0
            ? Convert.ToString(cmbTtsOutput.SelectedItem)
            : "Windows default";
        string rate = tbTtsRate != null ? RateWord(tbTtsRate.Value) : "Normal";
        string volume = tbTtsVolume != null ? tbTtsVolume.Value + "%" : "100%";
        string whoText = cmbViewerTtsWho != null && cmbViewerTtsWho.SelectedIndex >= 0
            ? Convert.ToString(cmbViewerTtsWho.SelectedItem)
            : "Everyone";

        // Example with on, Everyone, prefix "!say", voice shown as X, max 200, pace on at 5 and
        // cooldown 15: the first line is "Viewer TTS is on. Everyone can speak with '!say' in
        // chat." and the second is "Voice X; max 200 chars; pace one every 5s; cooldown 15s."
        if (lblViewerTtsSummary != null)
            lblViewerTtsSummary.Text =
                (on
                    ? "Viewer TTS is on. " + whoText + " can speak with '" + word + "' in chat."
                    : "Viewer TTS is off. Turn it on to let viewers speak.")
                + "\r\n"
                + "Voice " + viewerVoice + "; max " + max + " chars; pace "
                + (perViewer ? "one every " + pace + "s" : "off")
                + "; cooldown " + cooldown + "s.";

        if (lblViewerTtsStatus != null && !lblViewerTtsStatus.IsDisposed)
        {
            lblViewerTtsStatus.Text = on ? "Viewer TTS is on." : "Viewer TTS is off.";
            lblViewerTtsStatus.ForeColor = on ? Theme.Text : Theme.Muted;
        }

        // Controls are auto laid out; refit the section after any wrap-length change.
        try
        {
            // New label text can change its wrapped height, so refitting is posted with
            // BeginInvoke to run after this handler returns; it is skipped before the window
            // handle exists, and any failure is ignored.
            if (this.IsHandleCreated && settingsHost != null)
                this.BeginInvoke(new Action(FitSettingsSection));
        }
        catch { }
    }

    /// <summary>
    /// Returns an empty string for index 0 or a missing dropdown, so the saved value is empty
    /// whenever the default entry is chosen.
    /// </summary>
    string SelectedOutput()
    {
        if (cmbTtsOutput == null || cmbTtsOutput.SelectedIndex <= 0) return "";
        return Convert.ToString(cmbTtsOutput.SelectedItem) ?? "";
    }

    /// <summary>
    /// Maps a saved audience word to a dropdown index, ignoring case and surrounding spaces. For
    /// example, " Mods " gives 4, "fan club" gives 2, and anything unknown or null gives 0
    /// (everyone).
    /// </summary>
    static int ViewerTtsWhoIndex(string mode)
    {
        string m = (mode ?? "").Trim().ToLowerInvariant();
        if (m == "followers") return 1; if (m == "fanclub" || m == "fan club" || m == "fans") return 2;
        if (m == "superfans" || m == "superfan") return 3; if (m == "moderators" || m == "mods") return 4; return 0;
    }
    /// <summary>
    /// Inverse of ViewerTtsWhoIndex: indexes 1 to 4 map to one canonical word each, so a saved
    /// "fans" is rewritten as "fanclub" on the next save.
    /// </summary>
    string ViewerTtsWhoValue()
    {
        if (cmbViewerTtsWho == null) return "everyone";
        switch (cmbViewerTtsWho.SelectedIndex) { case 1: return "followers"; case 2: return "fanclub"; case 3: return "superfans"; case 4: return "moderators"; default: return "everyone"; }
    }
    /// <summary>
    /// Entry 0 is never compared, so a saved empty string or a blank after trimming selects the
    /// default entry.
    /// </summary>
    void SelectTtsOutput(string saved)
    {
        if (cmbTtsOutput == null) return;
        saved = (saved ?? "").Trim();
        int found = 0;
        if (saved.Length > 0)
        {
            for (int i = 1; i < cmbTtsOutput.Items.Count; i++)
                if (String.Equals(Convert.ToString(cmbTtsOutput.Items[i]), saved, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
            // A saved device name that is not listed is appended and selected. The setting
            // survives even when that device is absent now; for example, with three items and no
            // match it becomes item 3.
            if (found == 0) { cmbTtsOutput.Items.Add(saved); found = cmbTtsOutput.Items.Count - 1; }
        }
        cmbTtsOutput.SelectedIndex = found;
    }

    /// <summary>
    /// Index 0 means random, and an entry the registry cannot map back to an id also becomes
    /// "random".
    /// </summary>
    string SelectedVoice()
    {
        if (cmbVoice == null || cmbVoice.SelectedIndex <= 0) return "random";
        return VoiceRegistry.IdForDisplay(Convert.ToString(cmbVoice.SelectedItem)) ?? "random";
    }

    /// <summary>
    /// The text typed in the data-folder box wins over dataDir, so voice files are read and written
    /// in the folder the user has just entered, even before it is saved.
    /// </summary>
    string DataFolderNow()
    {
        return txtDataDir != null && txtDataDir.Text.Trim().Length > 0 ? txtDataDir.Text.Trim() : dataDir;
    }

    /// <summary>
    /// The viewer voice falls back to the narration voice when Random is chosen or the entry has no
    /// id.
    /// </summary>
    string SelectedViewerVoice()
    {
        if (cmbViewerVoice == null || cmbViewerVoice.SelectedIndex <= 0) return SelectedVoice();
        return VoiceRegistry.IdForDisplay(Convert.ToString(cmbViewerVoice.SelectedItem)) ?? SelectedVoice();
    }

    void SaveVoiceChoice()
    {
        if (cmbVoice == null) return;
        WriteVoiceFile(DataFolderNow(), SelectedVoice());
    }

    /// <summary>
    /// Unlike SaveVoiceChoice, this writes the dropdown's display text, or an empty string for
    /// Random. SelectViewerVoiceFromFile therefore matches both display text and raw ids.
    /// </summary>
    void SaveViewerVoiceChoice()
    {
        if (cmbViewerVoice == null) return;
        string scalar = cmbViewerVoice.SelectedIndex <= 0 ? "" : Convert.ToString(cmbViewerVoice.SelectedItem);
        WriteViewerVoiceFile(DataFolderNow(), scalar ?? "");
    }

    // Pick the dropdown entry that matches the saved scalar. Unknown ids keep Random.
    void SelectViewerVoiceFromFile()
    {
        if (cmbViewerVoice == null) return;
        string savedId = ReadViewerVoiceFile(DataFolderNow());
        int found = 0;
        if (!string.IsNullOrEmpty(savedId))
        {
            // The saved value is tried both as an id, through its display name, and as literal
            // item text. Either form written to the file finds its entry.
            string disp = VoiceRegistry.DisplayForId(savedId);
            for (int i = 1; i < cmbViewerVoice.Items.Count; i++)
            {
                string item = Convert.ToString(cmbViewerVoice.Items[i]);
                if (String.Equals(item, disp, StringComparison.OrdinalIgnoreCase)
                    || String.Equals(item, savedId, StringComparison.OrdinalIgnoreCase))
                { found = i; break; }
            }
        }
        cmbViewerVoice.SelectedIndex = found;
    }

    void SelectVoiceFromFile()
    {
        if (cmbVoice == null) return;
        // The voice file is read from the folder currently typed in the data-folder box, the same
        // one SaveVoiceChoice writes to.
        string id = ReadVoiceFile(DataFolderNow());
        int found = 0;
        // An old voice scalar of "kokoro" falls back to Random here.
        if (id.Length > 0 && !id.Equals("random", StringComparison.OrdinalIgnoreCase))
        {
            if (id.Equals("kokoro", StringComparison.OrdinalIgnoreCase))
            {
                id = "";
            }
            else
            {
                // Besides an exact display or id match, the ids "david" and "zira" match any item
                // whose text contains that name, so a longer display label still finds its entry.
                string disp = VoiceRegistry.DisplayForId(id);
                for (int i = 1; i < cmbVoice.Items.Count; i++)
                {
                    string item = Convert.ToString(cmbVoice.Items[i]) ?? "";
                    if (String.Equals(item, disp, StringComparison.OrdinalIgnoreCase)
                        || String.Equals(item, id, StringComparison.OrdinalIgnoreCase)
                        || (id.Equals("david", StringComparison.OrdinalIgnoreCase) && item.IndexOf("David", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (id.Equals("zira",  StringComparison.OrdinalIgnoreCase) && item.IndexOf("Zira",  StringComparison.OrdinalIgnoreCase) >= 0))
                    { found = i; break; }
                }
            }
        }
        // found stays 0 (Random) for an empty, random, legacy or unmatched id.
        cmbVoice.SelectedIndex = found;
    }

    // Reads the engine's recent log and shows the last 20 lines, newest at the bottom.
    void LoadRecentLog()
    {
        if (txtRecentLog == null) return;
        try
        {
            // Prefer the in-memory narrated ring, so the panel never touches disk
            // just to show spoken lines.
            List<EngineEvent> recent = EngineEvents.Recent(20);
            // When the event ring is empty, the method falls through to the diagnostic file below.
            if (recent.Count > 0)
            {
                List<string> rows = new List<string>();
                // Each row reads "time  kind  platform  viewer: text", and empty platform or
                // viewer parts are left out along with their spacing.
                foreach (EngineEvent ev in recent)
                    rows.Add(ev.AtUtc.ToLocalTime().ToString("H:mm:ss")
                        + "  " + ev.Kind
                        + (ev.Platform.Length > 0 ? "  " + ev.Platform : "")
                        + (ev.Viewer.Length > 0 ? "  " + ev.Viewer : "")
                        + ": " + ev.Text);
                txtRecentLog.Text = String.Join("\r\n", rows.ToArray());
                // Moving the caret to the end and scrolling keeps the newest line in view.
                txtRecentLog.SelectionStart = txtRecentLog.Text.Length;
                txtRecentLog.ScrollToCaret();
                return;
            }

            // The path comes from the diagnostic-file box with environment variables expanded, and
            // defaults to bot_diag.log. A relative path is placed under dataDir and expanded again
            // after combining.
            string file = Environment.ExpandEnvironmentVariables(((txtDiagFile != null ? txtDiagFile.Text : "")).Trim());
            if (file.Length == 0) file = "bot_diag.log";
            if (!Path.IsPathRooted(file)) file = Path.Combine(dataDir ?? "", file);
            file = Environment.ExpandEnvironmentVariables(file);
            if (!File.Exists(file))
            {
                txtRecentLog.Text = "No log yet. Ask the bot something and it will appear here.";
                return;
            }
            string[] all = File.ReadAllLines(file);
            int take = Math.Min(20, all.Length);
            List<string> lines = new List<string>();
            for (int i = all.Length - take; i < all.Length; i++) lines.Add(all[i]);
            txtRecentLog.Text = String.Join("\r\n", lines.ToArray());
            txtRecentLog.SelectionStart = txtRecentLog.Text.Length;
            txtRecentLog.ScrollToCaret();
        }
        catch (Exception ex) { txtRecentLog.Text = "Could not read the log: " + ex.Message; }
    }

    void OpenLogFolder()
    {
        try
        {
            // Resolves the log path the same way LoadRecentLog does, then takes its folder.
            string file = Environment.ExpandEnvironmentVariables(((txtDiagFile != null ? txtDiagFile.Text : "")).Trim());
            if (file.Length == 0) file = "bot_diag.log";
            if (!Path.IsPathRooted(file)) file = Path.Combine(dataDir ?? "", file);
            string folder = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(file));
            // The folder is created when missing, so Explorer opens a real location even before
            // the first log line is written.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the folder: " + ex.Message, "Logs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // The Clips section: turning clipping on, what it needs, the saved cooldown
    // and state-file path, plus Meld's own clip folder.
    Panel BuildClipsSection()
    {
        int top;
        // StartSection returns the section panel and hands back through top the y position where
        // cards can start.
        Panel p = StartSection("Clips", "Lets a moderator save a clip with !ai clip. Meld Studio must be running.",
            "A clip saves the last few seconds of your stream through Meld Studio, which must be open on this PC.\r\n\r\nStream Aid reads Meld's own clipping folder and file format, sends the clip command, then waits up to 20 seconds for the file. The chat reply says what really happened: saved, requested but no file appeared, or Meld's folder could not be found. Meld's own 'Enable Clipping' switch is only advice - Stream Aid never refuses a clip because of it.\r\n\r\nOnly moderators can use it. The cooldown stops one person spamming the command. The state file only remembers when the last clip was taken - leave it alone.", out top);

        // The card sizes to its children, so the cooldown row and the Meld button
        // wrap inside it and never run under the card beneath.
        FlowLayoutPanel clipsBody = AddStackCard(p, top, "Auto-clip",
            "Lets a moderator save the last few seconds of your stream with !ai clip. Meld Studio does the actual saving.");
        // Ticking the box only queues an auto-save; this section adds no other handler to it.
        chkClipsOn = new CheckBox() { Text = "Allow clips", AutoSize = true, Font = Theme.Body, Margin = new Padding(0, 2, 0, 4) };
        chkClipsOn.CheckedChanged += delegate { ScheduleAutoSave(); };
        clipsBody.Controls.Add(chkClipsOn);
        AddCardLine(clipsBody, "Meld Studio must be open on this PC for a clip to save.", Theme.HelperMain, Theme.WarnText);
        AddCardLine(clipsBody, "Trigger: !ai clip     Length: set in Meld Studio", Theme.HelperMain, Theme.Muted);
        txtClipCooldown = new TextBox() { Width = 90, Font = Theme.BodyMain };
        AddCardRow(clipsBody,
            new Label() { Text = "Cooldown (seconds)", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(0, 6, 8, 0) },
            txtClipCooldown);
        txtClipState = new TextBox() { Width = 430, Font = Theme.BodyMain };
        AddCardRow(clipsBody,
            new Label() { Text = "State file", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(0, 6, 8, 0) }, txtClipState);
        // Shows the last real outcome so an admin can see why a clip did or did not
        // save: nothing taken yet, saved, requested but no file, or folder unknown.
        lblClipStatus = new Label() { Text = lastClipResult.Length > 0 ? lastClipResult : "No clip has been taken in this session.",
            AutoSize = true, MaximumSize = new Size(660, 0), Font = Theme.Body, ForeColor = Theme.Muted, Margin = new Padding(0, 6, 0, 4) };
        clipsBody.Controls.Add(lblClipStatus);
        Button openMeld = Theme.Secondary("Open Meld", 110);
        openMeld.Height = 30;
        openMeld.Click += delegate { OpenMeldStudio(); };
        clipsBody.Controls.Add(openMeld);
        // PerformLayout forces the card to size now, so its Bottom is valid for placing the next
        // card.
        clipsBody.PerformLayout();

        // The storage card starts 14 pixels below the auto-clip card.
        top = clipsBody.Bottom + 14;
        FlowLayoutPanel clipFolderCard = AddStackCard(p, top,
            "Storage", "Meld's own clip folder. Stream Aid reads the folder from Meld's settings and never moves or deletes clips.");
        // Clip settings are read once while the section is built, and this fixes the folder text
        // and the button's enabled state until the section is rebuilt.
        MeldClipInfo mc = MeldClipSettings.Read();
        bool folderOk = mc.Folder.Length > 0 && Directory.Exists(mc.Folder);
        string folderText = folderOk
            ? "Folder: " + mc.Folder
            : "No clip folder is set (or it does not exist). Set one in Meld Studio.";
        AddCardLine(clipFolderCard, folderText, Theme.Body, folderOk ? Theme.Text : Theme.WarnText);
        Button openFolder = Theme.Secondary("Open clip folder", 160);
        openFolder.Height = 32;
        openFolder.Enabled = folderOk;
        openFolder.Click += delegate
        {
            // The click reads the settings again, because the folder may have been changed or
            // removed since the section was built.
            MeldClipInfo m = MeldClipSettings.Read();
            if (m.Folder.Length == 0 || !Directory.Exists(m.Folder))
                SetBarStatus("Meld has no clip folder set (or it does not exist). Set one in Meld's settings.");
            else
            {
                try { Process.Start("explorer.exe", "\"" + m.Folder + "\""); }
                catch (Exception ex) { SetBarStatus("Could not open the clip folder: " + ex.Message); }
            }
        };
        clipFolderCard.Controls.Add(openFolder);
        // The extra explanation line appears only when the folder check failed, right below the
        // disabled button.
        if (!folderOk)
            AddCardLine(clipFolderCard, "The folder button is grey because Meld has not reported an existing clip folder.", Theme.HelperMain, Theme.Muted);
        clipFolderCard.PerformLayout();

        return p;
    }

    // The Viewer memory section: pairs kept, follow-up window, per-viewer pace,
    // switch, forget button, and a plain-English status line. In memory only.
    Panel BuildViewerMemorySection()
    {
        int top;
        Panel p = StartSection("Viewer memory", "Remembers the last few questions each viewer asked, so short follow-ups still make sense.",
            "Viewer memory keeps a very short conversation for each viewer, in this PC's memory only. It is never written to disk and is dropped when the stream ends, when this setting is off, or after the follow-up window expires.\r\n\r\nIt uses only that viewer's own questions and answers. A zero in any field means that part is off.", out top);

        // Rows here use fixed Left and Top positions relative to SettingsFieldX; top grows by a
        // set step per row.
        chkMemoryOn = new CheckBox() { Text = "Remember what each viewer asked", Left = SettingsFieldX - 180, Top = top, AutoSize = true, Font = Theme.Body };
        // Checked is set before the handler is attached, so building the section neither clears
        // memory nor queues an auto-save.
        chkMemoryOn.Checked = true;
        chkMemoryOn.CheckedChanged += delegate
        {
            // Switching off clears all remembered viewers at once instead of waiting for the
            // window to expire.
            if (!chkMemoryOn.Checked) CPHInline.ResetViewerMemory();
            UpdateMemoryStatus();
            ScheduleAutoSave();
        };
        p.Controls.Add(chkMemoryOn);
        top += 46;

        p.Controls.Add(new Label() { Text = "Pairs kept", Left = SettingsFieldX - 180, Top = top + 4, Width = 180, Font = Theme.Body, ForeColor = Theme.Text });
        // Pairs kept ranges from 0 to 10 with a default of 3; each numeric box refreshes the
        // status line and queues an auto-save on change.
        numMemoryDepth = new NumericUpDown() { Left = SettingsFieldX + 20, Top = top, Width = 80, Minimum = 0, Maximum = 10, Value = 3, Font = Theme.Body };
        numMemoryDepth.ValueChanged += delegate { UpdateMemoryStatus(); ScheduleAutoSave(); };
        p.Controls.Add(numMemoryDepth);
        p.Controls.Add(new Label() { Text = "0 = off", Left = SettingsFieldX + 112, Top = top + 4, Width = 70, Font = Theme.HelperMain, ForeColor = Theme.Muted });
        top += 42;

        p.Controls.Add(new Label() { Text = "Follow-up window (seconds)", Left = SettingsFieldX - 180, Top = top + 4, Width = 230, Font = Theme.Body, ForeColor = Theme.Text });
        // The follow-up window ranges from 0 to 600 seconds and starts at 0, which is shown as
        // off.
        numFollowUpSeconds = new NumericUpDown() { Left = SettingsFieldX + 60, Top = top, Width = 80, Minimum = 0, Maximum = 600, Value = 0, Font = Theme.Body };
        numFollowUpSeconds.ValueChanged += delegate { UpdateMemoryStatus(); ScheduleAutoSave(); };
        p.Controls.Add(numFollowUpSeconds);
        p.Controls.Add(new Label() { Text = "0 = off", Left = SettingsFieldX + 152, Top = top + 4, Width = 70, Font = Theme.HelperMain, ForeColor = Theme.Muted });
        top += 42;

        p.Controls.Add(new Label() { Text = "Per-viewer cooldown (seconds)", Left = SettingsFieldX - 180, Top = top + 4, Width = 260, Font = Theme.Body, ForeColor = Theme.Text });
        // The per-viewer cooldown ranges from 0 to 120 seconds with a default of 5.
        numMemoryCooldown = new NumericUpDown() { Left = SettingsFieldX + 90, Top = top, Width = 80, Minimum = 0, Maximum = 120, Value = 5, Font = Theme.Body };
        numMemoryCooldown.ValueChanged += delegate { UpdateMemoryStatus(); ScheduleAutoSave(); };
        p.Controls.Add(numMemoryCooldown);
        p.Controls.Add(new Label() { Text = "0 = off", Left = SettingsFieldX + 182, Top = top + 4, Width = 70, Font = Theme.HelperMain, ForeColor = Theme.Muted });
        top += 52;

        btnForgetMemory = Theme.Danger("Forget everyone", 160);
        btnForgetMemory.Left = SettingsFieldX - 180;
        btnForgetMemory.Top = top;
        btnForgetMemory.Height = 32;
        btnForgetMemory.Click += delegate
        {
            // Clearing is destructive for the session, so it needs confirmation, and Cancel
            // returns before anything changes.
            if (!UiDialog.Confirm(this, "Forget everyone",
                "Clear every viewer's remembered questions and close all follow-up windows?\r\n\r\nNothing is deleted from chat or from the stream; this only clears the in-memory history for this session.",
                "Forget everyone", "Cancel")) return;
            CPHInline.ResetViewerMemory();
            UpdateMemoryStatus();
            SetBarStatus("Viewer memory cleared. Follow-up windows are closed.");
        };
        p.Controls.Add(btnForgetMemory);
        top += 46;

        lblMemoryStatus = new Label() { Text = "", Left = SettingsFieldX - 180, Top = top, Width = 760, Height = 44, AutoSize = false, Tag = "wide",
            Font = Theme.HelperMain, ForeColor = Theme.Muted };
        p.Controls.Add(lblMemoryStatus);

        // The status line is filled once here, because no ValueChanged fires for the initial
        // values.
        UpdateMemoryStatus();
        return p;
    }

    void UpdateMemoryStatus()
    {
        if (lblMemoryStatus == null || lblMemoryStatus.IsDisposed) return;

        // A missing checkbox counts as on, matching its built default of checked.
        bool on = chkMemoryOn == null || chkMemoryOn.Checked;
        int depth = numMemoryDepth != null ? (int)numMemoryDepth.Value : 3;
        int window = numFollowUpSeconds != null ? (int)numFollowUpSeconds.Value : 0;
        int cool = numMemoryCooldown != null ? (int)numMemoryCooldown.Value : 5;

        // All three numbers and the forget button are disabled while memory is off, so they cannot
        // be edited while they have no effect.
        if (numMemoryDepth != null) numMemoryDepth.Enabled = on;
        if (numFollowUpSeconds != null) numFollowUpSeconds.Enabled = on;
        if (numMemoryCooldown != null) numMemoryCooldown.Enabled = on;
        if (btnForgetMemory != null) btnForgetMemory.Enabled = on;

        // Example with on, depth 3, window 0 and cooldown 5: "On: the last 3 question/answer pairs
        // per viewer, follow-up window off, 5-second per-viewer cooldown." The all-zero case is
        // reported as off even though the switch is on.
        if (!on)
            lblMemoryStatus.Text = "Off. Questions are still answered; no history is kept and follow-ups need the normal trigger.";
        else if (depth == 0 && window == 0 && cool == 0)
            lblMemoryStatus.Text = "Off: all three values are zero. Nothing is remembered.";
        else
            lblMemoryStatus.Text = "On: the last " + depth + " question/answer pairs per viewer, "
                + (window == 0 ? "follow-up window off" : window + "-second follow-up window")
                + ", " + (cool == 0 ? "cooldown off" : cool + "-second per-viewer cooldown")
                + ". In memory only; cleared every stream or when switched off.";
    }

    // The fallback rows are disabled (not hidden) while the AI backend is off,
    // so the layout never jumps.
    void UpdateLocalFallbackControls()
    {
        // The method does nothing until the failure-limit box exists.
        if (txtLocalFailureLimit == null) return;
        bool aiOn = chkOllamaOn != null && chkOllamaOn.Checked;
        if (aiFallbackRow != null) aiFallbackRow.Enabled = aiOn;
        if (aiFailureNRow != null) aiFailureNRow.Enabled = aiOn;
        if (lblAiFallbackInactive != null) lblAiFallbackInactive.Visible = !aiOn;
        // The failure-limit box is editable only when the AI switch is on and the after-failures
        // mode (index 1) is chosen.
        txtLocalFailureLimit.Enabled = aiOn && cmbLocalFallback != null && cmbLocalFallback.SelectedIndex == 1;
    }

    /// <summary>
    /// Maps the fallback dropdown to its saved word: index 1 is afterFailures, 2 is always, and
    /// anything else, including a missing dropdown, is off.
    /// </summary>
    string LocalFallbackModeValue()
    {
        if (cmbLocalFallback == null) return "off";
        if (cmbLocalFallback.SelectedIndex == 1) return "afterFailures";
        if (cmbLocalFallback.SelectedIndex == 2) return "always";
        return "off";
    }

    int LocalFailureLimitValue()
    {
        // Whatever Num returns for the box text, with 3 passed as its second argument, the result
        // is clamped to 1 to 10. For example, 25 becomes 10 and 0 becomes 1.
        return Math.Max(1, Math.Min(10, Num(txtLocalFailureLimit != null ? txtLocalFailureLimit.Text : "", 3)));
    }

    // Called when a clip request finishes. Shows the Windows notification for a
    // saved clip, then hands the outcome to the open editor on its UI thread.
    static void ClipResultArrived(ClipResult result)
    {
        // toastOk starts true, so outcomes other than Saved never produce a notification-failure
        // message later.
        bool toastOk = true;
        string toastError = "";
        if (result != null && result.Outcome == ClipOutcome.Saved)
        {
            try
            {
                // The notification is shown only for a saved clip. A false return or an exception
                // is recorded as a failure with its message instead of being thrown.
                toastOk = ClipToast.Show("Clip saved", result.FileName + " - click to show it in Explorer", result.Path, false, out toastError);
            }
            catch (Exception ex)
            {
                toastOk = false;
                toastError = ex.Message;
            }
        }
        // Current is read once into a local; with no editor open the outcome is dropped after the
        // notification.
        ConfigEditor editor = Current;
        if (editor == null) return;
        try
        {
            // BeginInvoke runs ApplyClipResult on the editor's UI thread; a failure to post, such
            // as a closing window, is ignored.
            editor.BeginInvoke(new Action(() => editor.ApplyClipResult(result, toastOk, toastError)));
        }
        catch { }
    }

    void ApplyClipResult(ClipResult result, bool toastOk, string toastError)
    {
        // A null result becomes a generic failure line; otherwise the result supplies the same
        // line used as the chat reply.
        string line = result == null ? "The clip request failed." : result.ChatLine();
        // Stored so a rebuilt Clips section shows this outcome.
        lastClipResult = line;
        if (lblClipStatus != null)
        {
            lblClipStatus.Text = line;
            lblClipStatus.ForeColor = result != null && result.Outcome == ClipOutcome.Saved ? Theme.OkText : Theme.WarnText;
        }
        // A saved clip whose notification failed puts that error in the status bar; every other
        // case shows the outcome line itself.
        if (result != null && result.Outcome == ClipOutcome.Saved && !toastOk)
            SetBarStatus("Clip saved, but Windows would not show the notification: " + toastError);
        else
            SetBarStatus(line);
    }
}
