/*
 * Builds labelled text inputs for the settings form, moves text boxes back to their start when
 * they are shown, and loads or restores the default settings. AddField lays controls out from top
 * to bottom by advancing a y cursor that each caller shares. ResetCarets and AttachCaretReset walk
 * the whole control tree recursively, and AttachCaretReset records each box in caretHooked so it
 * is hooked only once. UseShippedConfig copies the packaged config into the user's AppData folder
 * only when no copy exists there, then points cfgPath at it and reloads. ApplyShippedDefaults
 * overwrites the form fields with built-in values and then refreshes the status displays that
 * depend on them.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal partial class ConfigEditor
{
    /// <summary>
    /// Adds a label and a 600-wide text box at row y, returns the box through txt, and moves y down
    /// by 54 so the next call lands below it. With browse set, the box is tagged "browse" and gets
    /// a "..." button whose click fills the box with the chosen path; cancelling the dialog leaves
    /// the text unchanged. Example: y=100 puts the label at top 104, the box at 100 and the button
    /// at 99, and leaves y at 154.
    /// </summary>
    private void AddField(Control p, string label, ref TextBox txt, ref int y, bool browse)
    {
        // A null label becomes empty text, and trailing colons are removed.
        p.Controls.Add(new Label { Text = (label ?? "").TrimEnd(':'), Left = 12, Top = y + 4, Width = 176, Font = Theme.Body, ForeColor = Theme.Text });
        var field = new TextBox { Left = SettingsFieldX, Top = y, Width = 600, Font = Theme.BodyMain, Tag = browse ? "browse" : null };
        txt = field;
        p.Controls.Add(field);
        if (browse)
        {
            var b = Theme.Secondary("...", 34);
            b.Left = field.Right + 8;
            b.Top = y - 1;
            b.Height = 30;
            b.Tag = field;
            b.Click += (s, e) => {
                using (var dlg = new OpenFileDialog())
                {
                    if (dlg.ShowDialog() == DialogResult.OK) field.Text = dlg.FileName;
                }
            };
            p.Controls.Add(b);
        }
        y += 54;
    }

    /// <summary>
    /// Recurses into containers so that boxes on nested panels and tabs are included. Reading
    /// Handle creates the window if it does not exist yet. A failure is swallowed for that box
    /// only, so the walk goes on.
    /// </summary>
    private void ResetCarets(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            TextBox tb = c as TextBox;
            if (tb != null) { try { IntPtr h = tb.Handle; if (h != IntPtr.Zero) { SendMessage(h, 0xB1, IntPtr.Zero, IntPtr.Zero); SendMessage(h, 0xB7, IntPtr.Zero, IntPtr.Zero); } } catch {} }
            if (c.HasChildren) ResetCarets(c);
        }
    }

    /// <summary>
    /// caretHooked prevents a second VisibleChanged handler from being added when the same tree is
    /// walked again. Each handler calls ShowStart only when its box becomes visible.
    /// </summary>
    private void AttachCaretReset(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            TextBox tb = c as TextBox;
            if (tb != null && !caretHooked.Contains(tb)) { caretHooked.Add(tb); tb.VisibleChanged += (ss, ee) => { if (tb.Visible) ShowStart(tb); }; }
            if (c.HasChildren) AttachCaretReset(c);
        }
    }

    private void ShowStart(TextBox tb)
    {
        try { IntPtr h = tb.Handle; if (h == IntPtr.Zero) return; SendMessage(h, 0xB1, IntPtr.Zero, IntPtr.Zero); SendMessage(h, 0xB7, IntPtr.Zero, IntPtr.Zero); } catch {}
    }

    /// <summary>
    /// Looks for the packaged file in the install folder beside the app, then one level up, and
    /// returns quietly if neither exists. An existing user file is never overwritten, so saved
    /// settings win, but cfgPath is pointed at the user copy in both cases. Any IO error is
    /// swallowed; if it happens before cfgPath is assigned, the current path stays.
    /// </summary>
    private void UseShippedConfig()
    {
        try
        {
            string cand = Path.Combine(AppDir(), "install", "customer_config.json");
            if (!File.Exists(cand)) cand = Path.Combine(AppDir(), "..", "install", "customer_config.json");
            if (!File.Exists(cand)) return;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, "bot_config.json");
            if (!File.Exists(dest)) File.Copy(cand, dest);
            cfgPath = dest;
            LoadConfig();
        }
        catch {}
    }

    private void UnusedRefill()
    {
        if (txtDataDir != null && txtDataDir.Text.Length == 0) txtDataDir.Text = "%APPDATA%\\Stream Aid";
        if (txtMaxChars != null && txtMaxChars.Text.Length == 0) txtMaxChars.Text = "240";
        if (txtFallback != null && txtFallback.Text.Length == 0) txtFallback.Text = "My brain is buffering, try again in a second.";
        ResetCarets(this);
    }

    /// <summary>
    /// Controls that are null-checked may not have been built; the others are assumed to exist.
    /// UpdateLocalFallbackControls and UpdateMemoryStatus run after their related values are set,
    /// so their displays show the new values. ResetCarets runs last so every rewritten box shows
    /// its start.
    /// </summary>
    private void ApplyShippedDefaults()
    {
        txtIgnored.Text = ""; txtMaxChars.Text = "240";
        txtFallback.Text = "My brain is buffering, try again in a second.";
        if (txtTriggerCommand != null) txtTriggerCommand.Text = "!ai";
        txtPersona.Text = ""; txtMods.Text = "";
        txtDataDir.Text = "%APPDATA%\\Stream Aid";
        chkTtsOn.Checked = true; chkTtsTest.Checked = false;
        cmbVoice.SelectedIndex = 0;
        chkSpotifyOn.Checked = false; chkSpotifyExplicit.Checked = false;
        if (chkSpotifySkipOn != null) chkSpotifySkipOn.Checked = true;
        // The skip list is set to the requester-and-moderators rule and is enabled, because skip
        // has just been turned on.
        if (cmbSpotifySkip != null) { cmbSpotifySkip.SelectedIndex = SkipPolicy.Index(SkipRule.RequesterAndModerators); cmbSpotifySkip.Enabled = true; }
        txtSpotifySecrets.Text = "spotify_secrets.json"; txtSpotifyRequests.Text = "sr_requests.txt";
        chkClipsOn.Checked = false; txtClipCooldown.Text = "60";
        txtClipState.Text = "clip_last.txt";
        if (cmbLocalFallback != null) cmbLocalFallback.SelectedIndex = 0;
        if (txtLocalFailureLimit != null) txtLocalFailureLimit.Text = "3";
        UpdateLocalFallbackControls();
        if (chkMemoryOn != null) chkMemoryOn.Checked = true;
        if (numMemoryDepth != null) numMemoryDepth.Value = 3;
        if (numFollowUpSeconds != null) numFollowUpSeconds.Value = 0;
        if (numMemoryCooldown != null) numMemoryCooldown.Value = 5;
        UpdateMemoryStatus();
        chkFaqOn.Checked = true; txtFaqFile.Text = "faq.json";
        // Resets the IncludeQuestionInFailureReports field together with its checkbox, so the two
        // agree.
        chkDiagOn.Checked = false; chkVerbose.Checked = false; IncludeQuestionInFailureReports = false; if (chkIncludeQuestionInFailureReports != null) chkIncludeQuestionInFailureReports.Checked = false; txtDiagFile.Text = "bot_diag.log";
        chkOllamaOn.Checked = false;
        txtOllamaUrl.Text = "http://127.0.0.1:11434";
        txtOllamaModel.Text = "gemma4:12b";
        txtOllamaGpu.Text = "28";
        txtOllamaCtx.Text = "2048";
        txtOllamaPredict.Text = "80";
        txtOllamaTimeout.Text = "20000";
        txtOllamaCpuTimeout.Text = "30000";
        txtOllamaMaxStart.Text = "30000";
        txtCbRateLimit.Text = "300";
        txtCbError.Text = "20";
        txtCbBadKey.Text = "900";
        txtCbOllama.Text = "600";
        txtCbGpu.Text = "300";
        ResetCarets(this);
    }
}
