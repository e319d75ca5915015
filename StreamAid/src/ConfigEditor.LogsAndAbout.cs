/*
 * Builds three settings pages of the editor form: logs, problem reporting and about. Each Build
 * method gets a page panel from StartSection, stacks cards down it by moving y to the previous
 * card's Bottom plus 14 pixels, and wires buttons to handlers. On the log page every path goes
 * through LogFilePath, so the size labels, the clear-selection detail and the truncation itself
 * all resolve to the same file. RefreshLogCard re-reads sizes when the page's visibility changes,
 * when the selection changes and after a clear. The about page reads the file version of the
 * running assembly and reloads the saved licence description each time its visibility changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.Cryptography;
using System.Management;

partial class ConfigEditor : Form {

    // ---------------- Logs and diagnostics ----------------
    Panel BuildDiagnosticsSection() {
        // StartSection returns the page panel and, through out y, the vertical position for the
        // first card; every later card is placed at the previous card's Bottom + 14.
        int y; var p = StartSection("Logs",
            "Records what the bot was asked and how it answered. Useful when something goes wrong.",
            "Stream Aid writes three separate files: the Twitch chat log, the diagnostics log and the TikTok browser log.\r\n\r\nThe diagnostics log records each question, which AI answered and how long it took. Verbose adds detail - turn it on only while troubleshooting, because the file grows quickly.\r\n\r\nClearing a log truncates only the file you choose after showing its path and size. It never deletes another file, a saved answer or a licence.", out y);
        var logs = AddStackCard(p, y, "What Stream Aid writes", "One line for each file. Sizes are read from disk when this page opens.");
        lblLogChatLine = AddCardLine(logs, "Chat log: checking...", Theme.HelperMain, Theme.Text);
        // AutoSize with a MaximumSize of 660 wide and 0 high makes the label wrap long paths at
        // 660 pixels and grow downward with no height limit.
        lblLogChatLine.AutoSize = true; lblLogChatLine.MaximumSize = new Size(660, 0);
        lblLogDiagLine = AddCardLine(logs, "Diag log: checking...", Theme.HelperMain, Theme.Text);
        lblLogDiagLine.AutoSize = true; lblLogDiagLine.MaximumSize = new Size(660, 0);
        lblLogTikTokLine = AddCardLine(logs, "TikTok log: checking...", Theme.HelperMain, Theme.Text);
        lblLogTikTokLine.AutoSize = true; lblLogTikTokLine.MaximumSize = new Size(660, 0);
        AddCardLine(logs, "Chat text is never written into the diagnostics log. The TikTok log can contain older chat text, so support reports exclude it; reports include a redacted tail of the other two.", Theme.HelperMain, Theme.Muted);
        y = logs.Bottom + 14;
        var settingsCard = AddStackCard(p, y, "Diagnostic settings", "Choose what Stream Aid logs and where the log file is stored.");
        chkDiagOn = new CheckBox() { Text = "Write a log", AutoSize = true, Font = Theme.Body, Margin = new Padding(0,2,0,4) };
        chkDiagOn.CheckedChanged += delegate { ScheduleAutoSave(); };
        settingsCard.Controls.Add(chkDiagOn);
        chkVerbose = new CheckBox() { Text = "Verbose (detailed log)", AutoSize = true, Font = Theme.Body, Margin = new Padding(0,2,0,6) };
        settingsCard.Controls.Add(chkVerbose);
        AddCardField(settingsCard, "Log file", ref txtDiagFile, false, 500);
        y = settingsCard.Bottom + 14;
        var folder = AddStackCard(p, y, "Open folder", "Opens the folder that holds the three log files.");
        var openFolderBtn = Theme.Secondary("Open log folder", 160);
        openFolderBtn.Click += delegate { OpenLogFolder(); };
        folder.Controls.Add(openFolderBtn);
        y = folder.Bottom + 14;
        var recent = AddStackCard(p, y, "Recent entries", "The last few entries in this session; this does not read the whole file.");
        txtRecentLog = new TextBox() { Width = 660, Height = 170, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = false, Font = new Font("Consolas", 8.5f),
            BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0,2,0,4) };
        recent.Controls.Add(txtRecentLog);
        var refreshBtn = Theme.Secondary("Refresh", 100);
        // Refresh re-reads both the recent entries and the file sizes, since either may have
        // changed since the page was built.
        refreshBtn.Click += delegate { LoadRecentLog(); RefreshLogCard(); };
        recent.Controls.Add(refreshBtn);
        y = recent.Bottom + 14;
        var supportCard = AddStackCard(p, y, "Copy support report", "Copies the same redacted report used by Health and About. No chat text or licence token is included.");
        var copySupportBtn = Theme.Secondary("Copy support report", 180);
        copySupportBtn.Click += delegate {
            // Clipboard.SetText throws when the text is null or empty, or when another program
            // holds the clipboard; either way the message goes to the status bar instead of
            // escaping the click handler.
            try { Clipboard.SetText(BuildProblemReportText()); SetBarStatus("Support report copied."); }
            catch (Exception ex) { SetBarStatus("Could not copy the support report: " + ex.Message); }
        };
        supportCard.Controls.Add(copySupportBtn);
        y = supportCard.Bottom + 14;
        var clearCard = AddStackCard(p, y, "Clear log", "Choose one file, check its path and size, then confirm. Only that file is truncated.");
        cmbLogClear = new ComboBox() { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body, Margin = new Padding(0,2,0,4) };
        // The order of these items must match the indices tested in SelectedClearLogPath: 0 is the
        // chat log, 1 the diagnostics log, 2 the TikTok log.
        cmbLogClear.Items.AddRange(new object[] { "Chat log (twitch.log)", "Diag log (bot_diag.log)", "TikTok log (tiktok-builtin.log)" });
        // The index is set before the SelectedIndexChanged handler is attached, so no refresh runs
        // here before the detail label exists; the explicit RefreshLogCard below fills every label
        // once they are all created.
        cmbLogClear.SelectedIndex = 1;
        cmbLogClear.SelectedIndexChanged += delegate { RefreshLogCard(); };
        clearCard.Controls.Add(cmbLogClear);
        lblLogClearDetail = AddCardLine(clearCard, "Checking...", Theme.Body, Theme.Text);
        lblLogClearDetail.AutoSize = true; lblLogClearDetail.MaximumSize = new Size(660, 0);
        var clearBtn = Theme.Danger("Clear selected log", 160);
        clearBtn.Click += delegate { ClearSelectedLog(); };
        clearCard.Controls.Add(clearBtn);
        lblLogStatus = AddCardLine(clearCard, "", Theme.HelperMain, Theme.Muted);
        lblLogStatus.AutoSize = true; lblLogStatus.MaximumSize = new Size(660, 0);
        // Sizes are re-read each time the page is shown or hidden, so a log that grew while
        // another page was open shows its current size.
        p.VisibleChanged += delegate { RefreshLogCard(); };
        RefreshLogCard();
        LoadRecentLog();
        return p;
    }
    // One place for "which log file is this?" so the label and the clear
    // action cannot disagree. The Twitch log has a fixed private file name;
    // the diagnostics log uses whatever name the box holds. Either way an
    // empty or relative name resolves into the private folder, and a rooted
    // name is taken as given.
    string LogFilePath(string name) {
        // Expansion runs before the rooted check, so a variable that expands to an absolute path
        // counts as rooted. Example: "%TEMP%\bot.log" expands to an absolute path and is kept;
        // "diag.txt" becomes diag.txt inside QuestionsDataFolder(); a null or blank name becomes
        // bot_diag.log in that folder.
        string f = (name ?? "").Trim();
        if (f.Length == 0) f = "bot_diag.log";
        f = Environment.ExpandEnvironmentVariables(f);
        if (!Path.IsPathRooted(f)) f = Path.Combine(QuestionsDataFolder(), f);
        return f;
    }

    // Which file Clear log would touch right now. The Twitch and TikTok logs
    // have fixed file names; the diagnostics log uses whatever name the box
    // holds, so the choice takes effect at once rather than on the next save.
    string SelectedClearLogPath() {
        // With no combo box, or with no item selected (SelectedIndex -1), the choice falls through
        // to the diagnostics log.
        int choice = cmbLogClear == null ? 1 : cmbLogClear.SelectedIndex;
        if (choice == 0) return LogFilePath("twitch.log");
        if (choice == 2) return LogFilePath("tiktok-builtin.log");
        // The box text is read as typed, unsaved edits included, which matches the diag line that
        // RefreshLogCard shows.
        return LogFilePath(txtDiagFile != null ? txtDiagFile.Text : "bot_diag.log");
    }

    /// <summary>
    /// Thresholds are binary: 1023 gives "1023 bytes", 1536 gives "1.5 KB", 3,145,728 gives "3.0
    /// MB". The "0.0" format follows the current culture, so the decimal separator may be a comma.
    /// Any exception, such as the file vanishing between the existence check and reading its
    /// length, yields "size unavailable".
    /// </summary>
    static string FormatLogSize(string path) {
        try {
            if (!File.Exists(path)) return "not created yet";
            long len = new FileInfo(path).Length;
            if (len < 1024) return len + " bytes";
            if (len < 1024 * 1024) return (len / 1024.0).ToString("0.0") + " KB";
            return (len / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        } catch { return "size unavailable"; }
    }

    /// <summary>
    /// The null checks mean a call made before the labels exist changes nothing instead of
    /// throwing.
    /// </summary>
    void RefreshLogCard() {
        string twitch = LogFilePath("twitch.log");
        string diag = LogFilePath(txtDiagFile != null ? txtDiagFile.Text : "bot_diag.log");
        string tiktok = LogFilePath("tiktok-builtin.log");
        if (lblLogChatLine != null)
            lblLogChatLine.Text = "Chat log (twitch.log): " + twitch + "  [" + FormatLogSize(twitch) + "]";
        if (lblLogDiagLine != null)
            lblLogDiagLine.Text = "Diag log (" + Path.GetFileName(diag) + "): " + diag + "  [" + FormatLogSize(diag) + "]";
        if (lblLogTikTokLine != null)
            lblLogTikTokLine.Text = "TikTok log (tiktok-builtin.log): " + tiktok + "  [" + FormatLogSize(tiktok) + "]";
        // The detail line uses the same path the clear action will use, so the file the user
        // confirms is the file that gets truncated.
        var selected = SelectedClearLogPath();
        if (lblLogClearDetail != null)
            lblLogClearDetail.Text = "Selected: " + selected + "\r\nSize: " + FormatLogSize(selected) + ". Only this file will be cleared.";
    }

    void ClearSelectedLog() {
        // Path and size are read before the dialog so the confirmation shows the exact file and
        // its size at that moment.
        var path = SelectedClearLogPath();
        string size = FormatLogSize(path);
        // Never a bare yes/no box: the buttons say what they do, and Cancel
        // is safe.
        if (!UiDialog.Confirm(this, "Clear selected log",
            "Clear this log file?\r\n\r\nPath: " + path + "\r\nSize: " + size + "\r\n\r\nOnly this file is truncated. Nothing else is deleted.",
            "Clear log", "Cancel")) return;
        try {
            // FileMode.Truncate throws on a missing file, so the existence check skips the open
            // for a log not created yet; the status line still reports it as cleared. Opening with
            // Truncate cuts the length to zero, and the empty using block closes the handle at
            // once. FileShare.ReadWrite lets the open succeed alongside other handles that read or
            // write the log, as long as those handles share access too.
            if (File.Exists(path))
                using (var fs = new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite)) { }
            if (lblLogStatus != null) lblLogStatus.Text = "Cleared " + path + " at " + DateTime.Now.ToString("H:mm:ss") + ".";
            // Sizes and recent entries are re-read so the page reflects the emptied file.
            RefreshLogCard(); LoadRecentLog();
            SetBarStatus("Selected log cleared. Nothing else was deleted.");
        } catch (Exception ex) { if (lblLogStatus != null) lblLogStatus.Text = "Could not clear this log: " + ex.Message; }
    }

    // ---------------- Reporting a problem ----------------
    Panel BuildReportProblemSection() {
        int y; var p = StartSection("Report a problem",
            "Send support the details we need to see what went wrong.",
            "A report contains the app version, Windows version, licence plan and status (never the key or device token), the health checks, recent activity and a redacted tail of the logs.\r\n\r\nIt excludes your licence key, device token, password, email address, computer name and viewer chat text. The TikTok log is excluded because older versions could contain chat text.\r\n\r\nCopy report puts exactly that text on the clipboard. Open support email opens your email program with the support address; nothing is sent until you send the email yourself.", out y);
        var what = AddStackCard(p, y, "What happens", "A redacted report is prepared from the same paths Health and About use. Nothing leaves this PC automatically.");
        AddCardLine(what, "Included: app version, Windows version, licence plan and status, health checks, recent activity, and a redacted tail of the chat and diagnostics logs.", Theme.Body, Theme.Text);
        AddCardLine(what, "Excluded: licence key, device token, password, email address, computer name and viewer chat text. The TikTok log is excluded because older files may contain chat text.", Theme.Body, Theme.Text);
        y = what.Bottom + 14;
        // This button and the one on the log page both call BuildProblemReportText, so the two
        // copy the same text.
        var copy = AddStackCard(p, y, "Copy report", "Copies the redacted report to the clipboard. It combines the support report with the end of the diagnostic log, and both parts are redacted first.");
        var copyBtn = Theme.Secondary("Copy report", 150);
        copyBtn.Click += delegate {
            try { Clipboard.SetText(BuildProblemReportText()); SetBarStatus("Redacted problem report copied."); }
            catch (Exception ex) { SetBarStatus("Could not copy the report: " + ex.Message); }
        };
        copy.Controls.Add(copyBtn);
        y = copy.Bottom + 14;
        var mail = AddStackCard(p, y, "Open support email", "Opens your email program with the support address. Nothing is sent until you press Send there.");
        var mailBtn = Theme.Secondary("Open support email", 180);
        // SendFeedback is also what the Email support button on the about page calls.
        mailBtn.Click += delegate { SendFeedback(); };
        mail.Controls.Add(mailBtn);
        AddCardLine(mail, "Support: helpdesk@support.example", Theme.HelperMain, Theme.Text);
        return p;
    }
    // ---------------- About ----------------
    Panel BuildAboutSection() {
        // The same StartSection and card-stacking pattern as the other pages, with y advanced by
        // each card's Bottom + 14.
        int y; var p = StartSection("About", "Which version you have, and what to do when a newer one is ready.", "This shows the version and build of this copy.\r\n\r\nNewer versions come from the Stream Aid installer, which keeps your settings, licence and Twitch sign-in.", out y);
        var card = AddStackCard(p, y, "Version and build", "The version and build of this copy.");
        card.Controls.Add(new PictureBox() {
            Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom,
            Image = Theme.BrandImage(128), AccessibleName = "Stream Aid",
            Margin = new Padding(0,2,0,6)
        });
        string ver = "unknown";
        try {
            // GetVersionInfo reads the version resource of the assembly's file. If Location is
            // empty or the read fails, the catch keeps "unknown", and a blank FileVersion also
            // leaves "unknown".
            var fvi = FileVersionInfo.GetVersionInfo(typeof(ConfigEditor).Assembly.Location);
            if (!string.IsNullOrWhiteSpace(fvi.FileVersion)) ver = fvi.FileVersion.Trim();
        } catch { }

        lblVersion = AddCardLine(card, "Version: " + ver, Theme.BodyBold, Theme.Text);
        // The font from AddCardLine is replaced with 13 pt bold, and the height is fixed at 30
        // pixels so the larger text fits.
        lblVersion.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        lblVersion.Height = 30;
        // A build number of zero or below is shown as unknown rather than as a number.
        lblBuild = AddCardLine(card, "Build: " + ((BuildInfo.Number > 0) ? BuildInfo.Number.ToString() : "unknown"), Theme.HelperMain, Theme.Muted);

        y = card.Bottom + 14;
        var lic = AddStackCard(p, y, "Licence", "Your plan and licence status on this PC.");
        lblAboutLicence = AddCardLine(lic, "Checking the saved licence...", Theme.Body, Theme.Text);
        // Fills the licence label as soon as it exists; the VisibleChanged handler below repeats
        // this whenever the page is shown or hidden.
        RefreshAboutSection();
        y = lic.Bottom + 14;
        var links = AddStackCard(p, y, "Links", "Open the built-in help, the step-by-step guides, or email support.");
        // Buttons run left to right and wrap onto a new row when the card is too narrow; the right
        // and bottom margins of 8 on each button space them in both directions.
        var row = new FlowLayoutPanel() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = true, Margin = new Padding(0,2,0,4) };
        var helpBtn = Theme.Secondary("How to use", 130);
        helpBtn.Margin = new Padding(0,0,8,8);
        helpBtn.Click += delegate { ShowHelp(); };
        row.Controls.Add(helpBtn);
        var guidesBtn = Theme.Secondary("Step-by-step guides", 170);
        guidesBtn.Margin = new Padding(0,0,8,8);
        guidesBtn.Click += delegate { ShowGuides(); };
        row.Controls.Add(guidesBtn);
        var mailBtn = Theme.Secondary("Email support", 130);
        mailBtn.Margin = new Padding(0,0,8,8);
        mailBtn.Click += delegate { SendFeedback(); };
        row.Controls.Add(mailBtn);
        links.Controls.Add(row);
        AddCardLine(links, "Support: helpdesk@support.example", Theme.HelperMain, Theme.Text);
        y = links.Bottom + 14;
        var diag = AddStackCard(p, y, "Diagnostics", "Open the log folder or copy the same support report used by Health. The report excludes viewer chat text.");
        var diagRow = new FlowLayoutPanel() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = true, Margin = new Padding(0,2,0,4) };
        var diagBtn = Theme.Secondary("Open log folder", 150);
        diagBtn.Margin = new Padding(0,0,8,8);
        diagBtn.Click += delegate { OpenLogFolder(); };
        diagRow.Controls.Add(diagBtn);
        var copyBtn = Theme.Secondary("Copy support report", 170);
        copyBtn.Margin = new Padding(0,0,8,8);
        copyBtn.Click += delegate {
            // This copy button calls BuildSupportReport, while the log and report pages call
            // BuildProblemReportText.
            try { Clipboard.SetText(BuildSupportReport()); SetBarStatus("Support report copied."); }
            catch (Exception ex) { SetBarStatus("Could not copy the support report: " + ex.Message); }
        };
        diagRow.Controls.Add(copyBtn);
        diag.Controls.Add(diagRow);
        // The reset button is added to the card itself, not to diagRow, so it does not join the
        // row of buttons above.
        var resetBtn = Theme.Secondary("Reset settings to defaults", 210);
        resetBtn.Margin = new Padding(0,0,8,8);
        resetBtn.Click += delegate { ResetToDefaults(); };
        diag.Controls.Add(resetBtn);
        AddCardLine(diag, "Reset keeps your licence, Twitch sign-in and saved questions.", Theme.HelperMain, Theme.Muted);
        p.VisibleChanged += delegate { RefreshAboutSection(); };
        return p;
    }

    void RefreshAboutSection() {
        // Returns at once when the label was never built or is already disposed, so a visibility
        // change during teardown touches no dead control.
        if (lblAboutLicence == null || lblAboutLicence.IsDisposed) return;
        try {
            // Any failure to load or describe the saved licence shows one fixed message instead of
            // throwing out of the event handler; the current local time, with its offset, is
            // passed to Describe along with the loaded state.
            var st = SubscriptionClient.Load(QuestionsDataFolder());
            lblAboutLicence.Text = SubscriptionDisplay.Describe(st, System.DateTimeOffset.Now);
        } catch {
            lblAboutLicence.Text = "The saved licence could not be read.";
        }
    }
}
