/*
 * The window's own parts that the other ConfigEditor files call: page navigation (the tab change
 * handler, the rail sync for settings pages, switching to a page by title), the scroll
 * normaliser used after a settings scroll reset, the status bar's problem form, the AI console
 * (the Test Chat transcript) with its warm-up request to Ollama, the Test Chat drawer, the bot
 * config path and the built-in persona prompts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// The config file the bot reads. It starts from the process's BOT_CONFIG, so a path handed in
    /// by the caller wins in AutoDetect; SyncBotConfigPath keeps it in step with the editor.
    /// </summary>
    internal static string BotConfigPath = Environment.GetEnvironmentVariable("BOT_CONFIG") ?? "";

    /// <summary>
    /// The built-in persona texts, by the Persona list's index. Index 0 (Default) is empty, so the
    /// bot keeps its own neutral voice; index 7 (Custom) is not here, its text comes from the box.
    /// </summary>
    internal static readonly string[] PersonaPrompts = new string[]
    {
        "",
        " Voice: funny and playful. Light jokes and wordplay are welcome, but the answer comes first and stays correct.",
        " Voice: calm and relaxing. Slow, gentle, soothing wording; no exclamation marks.",
        " Voice: hype and high energy. Upbeat and enthusiastic, short punchy sentences, still accurate.",
        " Voice: gently sarcastic. Dry, teasing wit that is never mean to the viewer; the facts stay right.",
        " Voice: wholesome. Warm, kind and encouraging; celebrate the viewer's question.",
        " Voice: a friendly pirate. Sprinkle in pirate talk (arr, matey, ye) while keeping the answer clear.",
    };

    // Why the last LoadConfig failed, in words; empty after a clean load.
    internal string LastLoadError { get; private set; } = "";

    // The AI, Platforms and Health pages, kept so the tab handlers can tell them apart.
    private TabPage aiTab, platformsTab, healthTab;

    // Set when the Health page should forward to the Results page on entry.
    private bool resultsTabRequested;

    // The window's status line is the footer's bar label.
    private Label lblStatus { get { return lblBarStatus; } }

    // The AI console is the Test Chat transcript, where the bot's own notes are written too.
    private RichTextBox AiConsole { get { return txtTestOut; } }

    // ---------- navigation ----------

    /// <summary>
    /// Runs on every tab change: fits the page and refreshes what it shows, then keeps the Health
    /// timer in step with whether the Health page is the one open.
    /// </summary>
    private void NavigateToPage(TabPage page)
    {
        if (page == null || tabs == null) return;
        HandleTabSelected(tabs, EventArgs.Empty);
        HandleTabChanged(tabs, EventArgs.Empty);
    }

    /// <summary>
    /// Lights the rail item of the page's group and the settings list entry of the same title,
    /// without running their own selection handlers.
    /// </summary>
    private void SelectNavFor(TabPage page)
    {
        if (page == null) return;
        string group = PageRegistry.GroupFor(page);
        if (navRail != null && group.Length > 0)
        {
            int idx = navRail.Items.IndexOf(group);
            if (idx >= 0 && navRail.SelectedIndex != idx)
            {
                railSyncing = true;
                try { navRail.SelectedIndex = idx; } finally { railSyncing = false; }
            }
        }
        if (settingsNav != null)
        {
            int idx = settingsNav.Items.IndexOf(page.Text);
            if (idx >= 0 && settingsNav.SelectedIndex != idx)
            {
                settingsSwitching = true;
                try { settingsNav.SelectedIndex = idx; } finally { settingsSwitching = false; }
            }
        }
    }

    /// <summary>
    /// Opens the registered page with this title, building it first when its group was never
    /// opened. An unknown title changes nothing.
    /// </summary>
    private void SwitchSettingsTo(string title)
    {
        if (tabs == null || string.IsNullOrEmpty(title)) return;
        foreach (UiPage up in PageRegistry.All())
        {
            if (!string.Equals(up.Title, title, StringComparison.Ordinal)) continue;
            EnsurePage(up);
            if (up.Page == null) return;
            settingsSwitching = true;
            try { tabs.SelectedTab = up.Page; } finally { settingsSwitching = false; }
            SelectNavFor(up.Page);
            return;
        }
    }

    /// <summary>
    /// Makes the host's shown offset match its vertical bar, with horizontal scrolling at 0. The
    /// offset is set with layout suspended and only when it differs, so nothing moves that was
    /// already in place.
    /// </summary>
    private static void NormalizeScrollWithoutTouchingWindowMotion(Panel host)
    {
        if (host == null || host.IsDisposed || !host.AutoScroll) return;
        int y = host.VerticalScroll.Visible ? host.VerticalScroll.Value : 0;
        Point shown = new Point(-host.AutoScrollPosition.X, -host.AutoScrollPosition.Y);
        if (shown.X == 0 && shown.Y == y) return;
        host.SuspendLayout();
        try { host.AutoScrollPosition = new Point(0, y); }
        catch { }
        finally { host.ResumeLayout(false); }
    }

    // ---------- status bar ----------

    /// <summary>
    /// With problem set the text is shown even while an update notice holds the bar (the notice is
    /// cleared); without it this is the one-argument form.
    /// </summary>
    void SetBarStatus(string s, bool problem)
    {
        if (!problem) { SetBarStatus(s); return; }
        if (lblBarStatus == null) return;
        if (updateNoticeActive) ClearUpdateNotice();
        lblBarStatus.Text = s;
    }

    // Saves the editor's settings to the config file without any prompt.
    private void SaveSettings()
    {
        SaveConfig(true);
    }

    /// <summary>
    /// Takes the streamer's TikTok handle out of a log line, with or without its @, in any case.
    /// </summary>
    private static string ScrubHandles(string line, string handle)
    {
        if (string.IsNullOrEmpty(line)) return line ?? "";
        string h = (handle ?? "").Trim().TrimStart('@');
        if (h.Length == 0) return line;
        return Regex.Replace(line, @"@?(?<![\w.])" + Regex.Escape(h) + @"(?![\w.])", LogRedaction.Redacted, RegexOptions.IgnoreCase);
    }

    // ---------- AI console and warm-up ----------

    /// <summary>
    /// The colour the AI console writes the bot's notes in: the state of the AI row in the status
    /// model (error, warning, otherwise the normal text colour).
    /// </summary>
    private Color CurrentAiStatusColour()
    {
        List<FeatureStatus> current = lastStatuses;
        try { if (Engine != null) current = Engine.StatusSnapshot(); } catch { }
        int level = 0;
        if (current != null)
            foreach (FeatureStatus s in current)
                if (s != null && (s.Name ?? "").IndexOf("AI", StringComparison.Ordinal) >= 0) level = Math.Max(level, s.Level);
        return level >= 3 ? Theme.ErrText : level == 2 ? Theme.WarnText : Theme.Text;
    }

    /// <summary>
    /// Asks Ollama to load each model (an empty generate request with a 30-minute keep-alive),
    /// passing the GPU layers and context size when they are numbers. True when every model
    /// answered; the caller polls /api/ps to see what is resident.
    /// </summary>
    private static bool TryOllamaChat(string url, string[] models, string gpu, string ctx)
    {
        url = (url ?? "").Trim().TrimEnd('/');
        if (url.Length == 0 || models == null || models.Length == 0) return false;
        int n;
        string options = "";
        if (int.TryParse((gpu ?? "").Trim(), out n)) options += "\"num_gpu\":" + n;
        if (int.TryParse((ctx ?? "").Trim(), out n)) options += (options.Length > 0 ? "," : "") + "\"num_ctx\":" + n;
        bool all = true;
        foreach (string model in models)
        {
            if (string.IsNullOrEmpty(model)) continue;
            try
            {
                string body = "{\"model\":\"" + AiJson.Escape(model) + "\",\"prompt\":\"\",\"stream\":false,\"keep_alive\":\"30m\""
                    + (options.Length > 0 ? ",\"options\":{" + options + "}" : "") + "}";
                // Loading a model from disk can take a minute or two.
                int status;
                ModelProviders.HttpPost(url + "/api/generate", body, "application/json", null, 120000, out status);
            }
            catch { all = false; }
        }
        return all;
    }

    // Every listed model is resident (an empty list is not).
    internal static bool ModelIsLoaded(string url, List<string> models)
    {
        if (models == null || models.Count == 0) return false;
        foreach (string m in models) if (!ModelIsLoaded(url, m)) return false;
        return true;
    }

    // ---------- Test Chat drawer ----------

    // The closure behind the drawer's handlers: the drawer panel and the window.
    private sealed partial class TestChatDrawer
    {
        public Panel panel;
        public ConfigEditor owner;
    }

    /// <summary>
    /// Builds the Test Chat drawer: a title row, the transcript (which is also the AI console), the
    /// question box with Ask, and a status line. A question goes to the bot off the UI thread and
    /// nothing is posted to any chat.
    /// </summary>
    private Panel BuildTestChatPanel()
    {
        TestChatDrawer c = new TestChatDrawer();
        c.owner = this;
        c.panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = new Padding(16, 8, 16, 8) };
        c.panel.Paint += c.PaintLeftBorder;
        testChatPanel = c.panel;
        testBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        testChatGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = Theme.Card, Margin = new Padding(0), Padding = new Padding(0) };
        testChatGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        testChatGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        testChatGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        testChatGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        testChatGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        testChatGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));

        // Title row: the title on the left, the reminder that nothing is posted beside it.
        Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Margin = new Padding(0) };
        testChatTitle = new Label { Text = "Test Chat", Font = Theme.Section, ForeColor = Theme.Text, AutoSize = true, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
        lblTestInfo = new Label { Text = "Private rehearsal: nothing is posted to your chat.", Font = Theme.HelperMain, ForeColor = Theme.Muted, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), AutoEllipsis = true };
        header.Controls.Add(lblTestInfo);
        header.Controls.Add(testChatTitle);
        testChatGrid.Controls.Add(header, 0, 0);
        testChatGrid.SetColumnSpan(header, 2);

        transcriptCard = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Transcript, Padding = new Padding(8, 4, 4, 4), Margin = new Padding(0, 0, 0, 6) };
        testChatRule = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        txtTestOut = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Transcript, ForeColor = Theme.Text, Font = Theme.Body, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false };
        transcriptCard.Controls.Add(txtTestOut);
        transcriptCard.Controls.Add(testChatRule);
        testChatGrid.Controls.Add(transcriptCard, 0, 1);
        testChatGrid.SetColumnSpan(transcriptCard, 2);

        txtTestQ = new TextBox { Dock = DockStyle.Fill, Font = Theme.BodyMain, Margin = new Padding(0, 4, 8, 4), AccessibleName = "Test question" };
        btnTestSend = Theme.Primary("Ask", 110);
        btnTestSend.Dock = DockStyle.Fill;
        btnTestSend.Margin = new Padding(0, 2, 0, 2);
        btnTestSend.AccessibleName = "Ask the bot";
        btnTestSend.Click += (s, e) => SendTestQuestion();
        txtTestQ.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true; e.SuppressKeyPress = true;
            SendTestQuestion();
        };
        testChatGrid.Controls.Add(txtTestQ, 0, 2);
        testChatGrid.Controls.Add(btnTestSend, 1, 2);

        lblTestStatus = new Label { Text = "Type a question and press Enter.", Font = Theme.HelperMain, ForeColor = Theme.Muted, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0), AutoEllipsis = true };
        testChatGrid.Controls.Add(lblTestStatus, 0, 3);
        testChatGrid.SetColumnSpan(lblTestStatus, 2);

        c.panel.Controls.Add(testChatGrid);
        // A window resize keeps the drawer at its height; a dragged splitter is left where it is.
        if (split != null) split.SizeChanged += c.KeepChatHeight;
        return c.panel;
    }

    // Sends the typed question to the bot on a pool thread; TestChatJob brings the reply back.
    private void SendTestQuestion()
    {
        if (txtTestQ == null || btnTestSend == null || !btnTestSend.Enabled) return;
        string q = txtTestQ.Text.Trim();
        if (q.Length == 0) return;
        TestOut("You: " + q);
        txtTestQ.Text = "";
        btnTestSend.Enabled = false;
        lblTestStatus.Text = "Asking the bot...";
        TestChatJob job = new TestChatJob { question = q, owner = this, followUp = false };
        ThreadPool.QueueUserWorkItem(job.Run);
    }

    /// <summary>
    /// Adds one line to the transcript and scrolls to it; a leading "You:" or "Bot:" is written in
    /// bold.
    /// </summary>
    private void TestOut(string line)
    {
        if (txtTestOut == null || txtTestOut.IsDisposed) return;
        line = line ?? "";
        int colon = line.StartsWith("You:", StringComparison.Ordinal) || line.StartsWith("Bot:", StringComparison.Ordinal) ? 4 : 0;
        txtTestOut.SelectionStart = txtTestOut.TextLength;
        txtTestOut.SelectionLength = 0;
        if (colon > 0)
        {
            txtTestOut.SelectionFont = testBold ?? Theme.BodyBold;
            txtTestOut.AppendText(line.Substring(0, colon));
            line = line.Substring(colon);
        }
        txtTestOut.SelectionFont = Theme.Body;
        txtTestOut.AppendText(line + Environment.NewLine);
        txtTestOut.ScrollToCaret();
    }

    /// <summary>
    /// Switches the drawer between its full form and the compact one the dashboard uses (170 px):
    /// compact hides the title row and the status line so the transcript keeps its room.
    /// </summary>
    private void ApplyTestChatCompact(bool compact)
    {
        dashboardChatCompact = compact;
        if (testChatGrid == null) return;
        testChatGrid.SuspendLayout();
        try
        {
            testChatGrid.RowStyles[0].Height = compact ? 0 : 28;
            testChatGrid.RowStyles[3].Height = compact ? 0 : 22;
            if (testChatTitle != null && testChatTitle.Parent != null) testChatTitle.Parent.Visible = !compact;
            if (lblTestStatus != null) lblTestStatus.Visible = !compact;
            if (testChatPanel != null) testChatPanel.Padding = compact ? new Padding(12, 4, 12, 4) : new Padding(16, 8, 16, 8);
        }
        finally { testChatGrid.ResumeLayout(true); }
    }

    /// <summary>
    /// The AI setup window's handlers. They drive AiSetup the way the setup wizard does: start or
    /// install Ollama, pull the missing models one after another, and show the state after each
    /// step. Long jobs run on the pool and report back through the window's BeginInvoke; busy keeps
    /// a second job from starting and pulling marks a model download.
    /// </summary>
    private sealed partial class AiSetupPage
    {
        // Takes the address the editor uses for Ollama, then shows the current state.
        internal void FormShown(object sender, EventArgs e)
        {
            try
            {
                string url = owner != null && owner.txtOllamaUrl != null ? owner.txtOllamaUrl.Text.Trim().TrimEnd('/') : "";
                if (url.Length > 0) ai.OllamaUrl = url;
            }
            catch { }
            RefreshState();
        }

        // A running download goes on after the window closes only if the user says so.
        internal void FormClosingHandler(object sender, FormClosingEventArgs e)
        {
            if (!busy) return;
            string what = pulling ? "The AI models are still downloading." : "Ollama is still being set up.";
            if (!UiDialog.Confirm(form, "AI setup", what + "\r\n\r\nIt carries on in the background. Close this window anyway?", "Close", "Keep open"))
                e.Cancel = true;
        }

        internal void CheckClicked(object sender, EventArgs e)
        {
            RefreshState();
        }

        internal void StartOllamaClicked(object sender, EventArgs e)
        {
            if (busy) return;
            SetBusy(true);
            lblStatus.Text = "Starting Ollama...";
            string err;
            bool ok = ai.StartOllama(out err);
            SetBusy(false);
            lblStatus.Text = ok ? (string.IsNullOrEmpty(err) ? "Ollama is running." : err) : "Ollama did not start. " + err;
            RefreshState();
        }

        internal void InstallOllamaClicked(object sender, EventArgs e)
        {
            if (busy) return;
            if (!UiDialog.Confirm(form, "Install Ollama",
                "This downloads the official Ollama setup program from ollama.com. It is about " + AiSetup.SizeText(AiSetup.OllamaInstallerTypicalBytes) + ", so it can take a while.\r\n\r\nThe setup program then runs by itself. Windows may ask for permission - choose Yes.\r\n\r\nInstall Ollama now?",
                "Install", "Cancel"))
            {
                lblStatus.Text = "Ollama was not installed. You can try again at any time.";
                return;
            }
            SetBusy(true);
            bar.Style = ProgressBarStyle.Blocks;
            bar.Value = 0;
            bar.Visible = true;
            lblStatus.Text = "Downloading Ollama... 0%";
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = ai.InstallOllama(delegate(int pct, string status)
                {
                    Post(delegate
                    {
                        lblStatus.Text = pct >= 0 ? "Downloading Ollama... " + pct + "%" : "Downloading Ollama...";
                        if (pct >= 0) bar.Value = Math.Min(100, pct);
                    });
                }, out err);
                bool broken = ai.LastDownloadFailed;
                Post(delegate
                {
                    SetBusy(false);
                    bar.Visible = false;
                    if (ok) lblStatus.Text = "Ollama is installed. Next: press Download the AI.";
                    else if (broken) lblStatus.Text = "The download did not work. " + err;
                    else lblStatus.Text = "The Ollama setup did not finish. " + err;
                    RefreshState();
                    if (!ok && btnInstallOllama.Visible) btnInstallOllama.Text = "Retry";
                });
            });
        }

        internal void DownloadClicked(object sender, EventArgs e)
        {
            if (busy) return;
            AiSetup.State s = ai.Inspect();
            if (!s.OllamaRunning) { lblStatus.Text = "Ollama must be running before the models can be downloaded."; RefreshState(); return; }
            if (s.ModelsReady) { lblStatus.Text = "The AI models are already installed."; RefreshState(); return; }
            long required = s.MissingBytes + 300L * 1024 * 1024;
            if (s.FreeBytes >= 0 && s.FreeBytes < required)
            {
                lblStatus.Text = "Not enough free disk space: " + AiSetup.SizeText(required) + " is needed, " + AiSetup.SizeText(s.FreeBytes) + " is free.";
                return;
            }
            List<string> need = new List<string>();
            if (!s.MainInstalled) need.Add(ai.MainModel);
            if (!s.StyleInstalled) need.Add(ai.StyleModel);
            SetBusy(true);
            pulling = true;
            bar.Style = ProgressBarStyle.Blocks;
            bar.Value = 0;
            bar.Visible = true;
            lblStatus.Text = "Downloading the AI...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool allOk = true;
                string failed = "";
                for (int i = 0; i < need.Count; i++)
                {
                    // Each model takes an equal share of the bar.
                    Action<int, string> report = ModelDownloadProgress(form, lblStatus, bar, need[i], i * 100 / need.Count, need.Count);
                    if (!ai.Pull(need[i], report)) { allOk = false; failed = need[i]; break; }
                }
                Post(delegate
                {
                    pulling = false;
                    SetBusy(false);
                    bar.Visible = false;
                    lblStatus.Text = allOk ? "The AI models are installed." : "The download of " + failed + " did not finish. Press Download the AI to try again.";
                    RefreshState();
                });
            });
        }

        /// <summary>
        /// Shows whether Ollama is installed and running and whether the models are there, which
        /// buttons apply, and what is left to download against the free space. Skipped while a
        /// job runs so its progress text stays.
        /// </summary>
        internal void RefreshState()
        {
            if (busy || form == null || form.IsDisposed) return;
            AiSetup.State s = ai.Inspect();
            if (s.OllamaRunning) { lblOllama.Text = "Installed and running"; lblOllama.ForeColor = Theme.OkText; }
            else if (s.OllamaExe.Length > 0) { lblOllama.Text = "Installed, not running"; lblOllama.ForeColor = Theme.WarnText; }
            else { lblOllama.Text = "Not installed"; lblOllama.ForeColor = Theme.ErrText; }
            btnStartOllama.Visible = !s.OllamaRunning && s.OllamaExe.Length > 0;
            btnInstallOllama.Visible = !s.OllamaRunning && s.OllamaExe.Length == 0;

            if (s.ModelsReady) { lblModels.Text = "Ready"; lblModels.ForeColor = Theme.OkText; }
            else if (!s.OllamaRunning) { lblModels.Text = "Waiting for Ollama"; lblModels.ForeColor = Theme.WarnText; }
            else { lblModels.Text = "Not downloaded"; lblModels.ForeColor = Theme.WarnText; }
            btnDownload.Visible = s.OllamaRunning && !s.ModelsReady;

            long ollamaNeed = (s.OllamaRunning || s.OllamaExe.Length > 0) ? 0L : AiSetup.OllamaInstallerTypicalBytes;
            long need = ollamaNeed + (s.ModelsReady ? 0L : s.MissingBytes);
            if (need > 0 && s.FreeBytes >= 0)
            {
                long required = need + 300L * 1024 * 1024;
                lblSpace.Text = s.FreeBytes < required
                    ? "Only " + AiSetup.SizeText(s.FreeBytes) + " free - " + AiSetup.SizeText(required) + " is needed."
                    : "To download: " + AiSetup.SizeText(need) + ". Free space: " + AiSetup.SizeText(s.FreeBytes) + ".";
                lblSpace.ForeColor = s.FreeBytes < required ? Theme.WarnText : Theme.Muted;
            }
            else
            {
                lblSpace.Text = need > 0 ? "To download: " + AiSetup.SizeText(need) + "." : "";
                lblSpace.ForeColor = Theme.Muted;
            }
            lblDetail.Text = s.Ready
                ? "Everything the local AI needs is on this PC (" + ai.MainModel + ", " + ai.StyleModel + ")."
                : !s.OllamaRunning && s.OllamaExe.Length > 0
                    ? "Ollama is installed but not running. Press Start Ollama."
                    : !s.OllamaRunning ? "Ollama has to be installed and running before the models can follow."
                    : "Press Download the AI to fetch " + ai.MainModel + " and " + ai.StyleModel + ".";
        }

        private void SetBusy(bool on)
        {
            busy = on;
            btnInstallOllama.Enabled = !on;
            btnStartOllama.Enabled = !on;
            btnDownload.Enabled = !on;
            btnCheck.Enabled = !on;
        }

        // Runs on the window's thread; dropped once the window is gone.
        private void Post(Action a)
        {
            try { if (form != null && !form.IsDisposed) form.BeginInvoke(a); } catch { }
        }
    }
}
