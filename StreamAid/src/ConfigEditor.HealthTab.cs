/*
 * Builds and drives the settings window's health tab, along with the paths for reporting a
 * problem. Status is gathered once into a HealthContext snapshot from the platform sessions, the
 * subscription file, the overlay server, the update check, the diagnostics log and the provider
 * key files. That snapshot goes to HealthService, which returns FeatureStatus rows, and local rows
 * get quick-fix actions attached before display. LayoutHealth sizes the manually laid-out panels
 * to the scroll area's width and renders the rows, and ApplyHealthRow fills one reusable row
 * control per status. A problem report is either posted to the support backend or, when a
 * screenshot is attached, opened as an email with the screenshot on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    #region Bounded log reading
    // Load the newest lines of a log. Only the last 128 KB of the file are read, and of those
    // only the last maxLines lines are kept; blank lines are dropped.
    private static List<string> ReadLogTail(string path, int maxLines)
    {
        // Lines are added only at the very end, so any failure before that (a missing or locked
        // file, say) falls into the empty catch and returns an empty list instead of throwing.
        List<string> lines = new List<string>();
        try
        {
            // FileShare.ReadWrite lets the log be opened while another writer still has it open
            // for appending.
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                // A 200,000-byte file starts at byte 68,928 and reads 131,072 bytes, while a
                // 5,000-byte file starts at 0 and is read whole.
                long start = Math.Max(0L, stream.Length - 131072L);
                stream.Seek(start, System.IO.SeekOrigin.Begin);
                byte[] buffer = new byte[stream.Length - start];
                int filled = 0;
                // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
                // full. A zero return means the file ended early, for example after being
                // truncated meanwhile, and only the filled bytes are decoded.
                while (filled < buffer.Length)
                {
                    int read = stream.Read(buffer, filled, buffer.Length - filled);
                    if (read <= 0) break;
                    filled += read;
                }
                string text = new System.Text.UTF8Encoding(false).GetString(buffer, 0, filled);
                // CRLF is folded to LF first so a single split handles both line endings. A
                // trailing newline leaves one empty last element.
                string[] all = text.Replace("\r\n", "\n").Split('\n');
                // maxLines counts raw split elements, blank ones included, before blanks are
                // dropped. Ten lines ending in a newline split into 11 elements, and maxLines 5
                // keeps elements 6 to 10, so only 4 non-empty lines come back. A maxLines of zero
                // or less returns nothing.
                int first = Math.Max(0, all.Length - maxLines);
                for (int k = first; k < all.Length; k++)
                    if (all[k].Length > 0) lines.Add(all[k]);
            }
        }
        catch { }
        return lines;
    }
    #endregion

    #region Problem reports
    internal void OpenProblemReport(CloudFailureInfo info, bool chooseScreenshot)
    {
        // The Report a problem buttons pass null. In that case the report falls back to the last
        // recorded cloud failure, or to a fresh health-problem record when none exists.
        if (info == null) info = lastCloudFailure ?? NewHealthProblem();
        int captured;
        string tail = BuildLogTail(out captured);
        // The window is modal and disposed when this block ends, so its report text and Screenshot
        // are read inside the using.
        using (ProblemReportWindow win = new ProblemReportWindow(FailureSummary(info), tail, captured))
        {
            // This is requested before ShowDialog so that the screenshot picker opens once the
            // window appears.
            if (chooseScreenshot) win.ChooseScreenshotAfterShown();
            if (win.ShowDialog(this) != DialogResult.OK) return;
            string text = win.BuildReportText();
            // Any screenshot sends the report down the email path, because the upload below
            // carries text only.
            if (win.Screenshot != null)
            {
                OpenEmailReport(info, text, win.Screenshot);
                SetBarStatus("Email path: the report summary and screenshot were prepared for sending.");
                return;
            }

            // A null result and any outcome other than Accepted both tell the user the report was
            // not sent.
            SupportReportResult result = PostSupportReport(text);
            if (result != null && result.Outcome == SupportReportOutcome.Accepted)
            {
                // The code appears both in the status bar and in a dialog so the user can quote it
                // to support.
                SetBarStatus("Report sent. Quote " + result.Code + " if you contact support.");
                UiDialog.Info(this, "Report sent",
                    "Report sent - thank you.\r\n\r\nYour code is " + result.Code + ".");
            }
            else
            {
                UiDialog.Info(this, "Report not sent",
                    "The report was not accepted just now. You can press Report a problem again, or use the feedback email.");
            }
        }
    }

    /// <summary>
    /// Shows a non-modal notice whose two buttons reopen the full report flow for the same failure,
    /// one of them with the screenshot picker. The window is not disposed here, and any error while
    /// creating or showing it is swallowed so a failing notice cannot interrupt the caller.
    /// </summary>
    private void ShowFailureNotice(CloudFailureInfo info)
    {
        try
        {
            FailureNoticeWindow win = new FailureNoticeWindow(info);
            win.SendReport += delegate { OpenProblemReport(info, false); };
            win.AttachScreenshot += delegate { OpenProblemReport(info, true); };
            win.Show(this);
        }
        catch { }
    }

    /// <summary>
    /// Mailto links cannot carry attachments, so the screenshot goes onto the clipboard for the
    /// user to paste. Any exception in these steps, including the clipboard call, lands in the
    /// catch and shows the no-email-program message.
    /// </summary>
    private void OpenEmailReport(CloudFailureInfo info, string text, System.Drawing.Image image)
    {
        try
        {
            if (image != null) Clipboard.SetImage(image);
            string body = text ?? "";
            // Caps the body to keep the mailto URI short. A 4,000-character report keeps its first
            // 1,500 characters followed by the truncation note.
            if (body.Length > 1500) body = body.Substring(0, 1500) + "\r\n[log tail truncated in email; the full panel text is on this PC]";
            // Subject and body are percent-escaped separately so that newlines and ampersands in
            // the report survive inside the query.
            string uri = "mailto:reports@support.example?subject=" + Uri.EscapeDataString("Stream Aid problem report 1.0.1.98") + "&body=" + Uri.EscapeDataString(body);
            // Starting a mailto URI hands it to the default mail handler. If none is registered
            // this throws and the catch takes over.
            System.Diagnostics.Process.Start(uri);
            UiDialog.Info(this, "Email path", "This backend does not accept screenshot uploads, so your email program is opening with the report summary and log tail.\r\n\r\nThe screenshot is on the clipboard - paste it into the email before sending.");
        }
        catch
        {
            UiDialog.Info(this, "Email path", "No email program was found. The report is copied nowhere automatically. Email reports@support.example instead.");
        }
    }
    #endregion

    #region Public status accessors
    internal TwitchStatus ReadTwitchPlatformStatus()
    {
        // Any error carried by the status is logged through the shared one-minute throttle below.
        TwitchStatus status = PlatformStatus.ReadTwitch(twitch, TwitchAccount());
        ReportPlatformStatusError("Twitch", status.Error);
        return status;
    }

    internal TikTokStatus ReadTikTokPlatformStatus()
    {
        // Reads the session host from the Current form instance rather than from this one. When
        // there is no form or no host, a status is built from an empty snapshot instead.
        ConfigEditor form = Current;
        TikTokStatus status = form != null && form.TikTokSessionHost != null
            ? form.TikTokSessionHost.Status()
            : PlatformStatus.ReadTikTok(null, null, TikTokSessionSnapshot.Empty);
        ReportPlatformStatusError("TikTok", status.Error);
        return status;
    }

    /// <summary>
    /// Throttles status-source errors to one log line per minute, and the timestamp field is shared
    /// by both platforms. A Twitch error at 0 s is logged, a TikTok error at 30 s is dropped, and
    /// one at 61 s is logged. Empty errors leave the timestamp alone, and a failing logger is
    /// ignored.
    /// </summary>
    private void ReportPlatformStatusError(string source, string error)
    {
        if (String.IsNullOrEmpty(error)) return;
        DateTime now = DateTime.UtcNow;
        if ((now - lastPlatformStatusDiagUtc).TotalSeconds < 60) return;
        lastPlatformStatusDiagUtc = now;
        try { CPHInline.LogPlatformStatusFailure(source + " status source failed: " + error); }
        catch { }
    }

    internal FeatureStatus PlatformTwitchStatus()
    {
        TwitchStatus twitchStatus = ReadTwitchPlatformStatus();
        // The fourth argument is always false, matching TwitchLiveNow in the context capture.
        return HealthService.TwitchRow(
            twitchStatus.Account,
            twitchStatus.Connected,
            twitchStatus.SendBroken,
            false);
    }

    internal FeatureStatus PlatformTikTokStatus()
    {
        string handle = LoadTikTokHandle();
        bool paused = TikTokBuiltIn.LoadTikTokPaused();
        bool loggedIn = LoadTikTokLoggedIn();
        TikTokStatus tikTokStatus = ReadTikTokPlatformStatus();
        // Without a sender there is no post reason to show, so a fixed explanation stands in.
        string reason = tikTokStatus.SenderExists
            ? tikTokStatus.PostReason
            : "replies are not set up.";
        return HealthService.TikTokRow(
            loggedIn,
            paused,
            tikTokStatus.ReaderExists,
            tikTokStatus.Alive,
            tikTokStatus.RoomLive,
            RepliesOn,
            tikTokStatus.Retrying,
            tikTokStatus.RetrySeconds,
            handle,
            reason,
            tikTokStatus.JustStarted);
    }

    /// <summary>
    /// The optional arguments let a caller supply values before the checkboxes reflect them. When
    /// they are omitted the checkbox states are read, and a checkbox not yet created counts as
    /// unchecked.
    /// </summary>
    internal FeatureStatus PlatformSpotifyStatus(bool? requestsOn = null, bool? explicitAllowed = null)
    {
        bool connected = SpotifyAuth.IsConnected(QuestionsDataFolder());
        bool on = requestsOn ?? (chkSpotifyOn != null && chkSpotifyOn.Checked);
        bool explicitNo = explicitAllowed ?? (chkSpotifyExplicit != null && chkSpotifyExplicit.Checked);
        return HealthService.SpotifyRow(connected, on, explicitNo);
    }
    #endregion

    #region Health snapshot and service adapter
    /// <summary>
    /// Snapshots every input HealthService needs in one place, so a single health pass works from
    /// consistent values. A null HealthInputs becomes defaults, and null strings become empty, with
    /// the local fallback mode becoming "off", so the service never sees null.
    /// </summary>
    private HealthContext CaptureHealthContext(HealthInputs s)
    {
        if (s == null) s = new HealthInputs();
        HealthContext ctx = new HealthContext {
            GeminiOn = s.GeminiOn, GroqOn = s.GroqOn, OrOn = s.OrOn, OllamaOn = s.OllamaOn,
            SpotifyOn = s.SpotifyOn, SpotifyExplicit = s.SpotifyExplicit, ClipsOn = s.ClipsOn,
            TtsOn = s.TtsOn, Full = s.Full, OverlayOn = s.OverlayOn, NoNetwork = s.NoNetwork,
            OllamaUrl = s.OllamaUrl ?? "", OllamaModel = s.OllamaModel ?? "", DataDir = s.DataDir ?? "",
            DiagFile = s.DiagFile ?? "", LocalFallbackMode = s.LocalFallbackMode ?? "off",
            LocalFailureLimit = s.LocalFailureLimit, NowUtc = DateTime.UtcNow, NowLocal = DateTime.Now
        };

        TwitchStatus twitchStatus = ReadTwitchPlatformStatus();
        ctx.TwitchAccount = twitchStatus.Account;
        ctx.TwitchConnected = twitchStatus.Connected;
        ctx.TwitchSendBroken = twitchStatus.SendBroken;
        ctx.TwitchLiveNow = false;
        TikTokStatus tikTokStatus = ReadTikTokPlatformStatus();
        ctx.TikTokHandle = LoadTikTokHandle();
        ctx.TikTokLoggedIn = LoadTikTokLoggedIn();
        ctx.TikTokPaused = TikTokBuiltIn.LoadTikTokPaused();
        ctx.TikTokReaderExists = tikTokStatus.ReaderExists;
        ctx.TikTokAlive = tikTokStatus.Alive;
        ctx.TikTokRoomLive = tikTokStatus.RoomLive;
        ctx.TikTokCanPost = RepliesOn;
        ctx.TikTokRetrying = tikTokStatus.Retrying;
        ctx.TikTokRetrySeconds = tikTokStatus.RetrySeconds;
        ctx.TikTokStarting = tikTokStatus.JustStarted;
        ctx.TikTokPostReason = tikTokStatus.SenderExists
            ? tikTokStatus.PostReason
            : "replies are not set up.";
        ctx.TikTokReaderRunning = tikTokStatus.ReaderExists;
        // Chat age only has meaning while a reader runs. A last chat 90 seconds ago gives 90, and
        // with no reader the value is 0.
        ctx.TikTokChatAgeSeconds = tikTokStatus.ReaderExists
            ? (DateTime.UtcNow - tikTokStatus.LastChatUtc).TotalSeconds : 0;
        ctx.TikTokWatchdogGaveUp = tikTokStatus.WatchdogGaveUp;
        ctx.TikTokRestartsUsed = tikTokStatus.RestartsUsed;
        ctx.TikTokFrozenSeconds = tikTokStatus.FrozenSeconds;
        SubscriptionClient.State subscription = null;
        // A missing or unreadable subscription file leaves subscription null. That reads as
        // unlicensed, with empty fields and zero credits.
        try { subscription = SubscriptionClient.Load(QuestionsDataFolder()); } catch { }
        ctx.Licensed = subscription != null && SubscriptionClient.HasToken(subscription);
        ctx.SubscriptionStatus = subscription == null ? "" : (subscription.Status ?? "");
        ctx.SubscriptionExpires = subscription == null ? "" : (subscription.ExpiresAt ?? "");
        ctx.SubscriptionChecked = subscription == null ? "" : (subscription.CheckedAt ?? "");
        ctx.SubscriptionCredits = subscription != null ? subscription.CreditsRemaining : 0;

        ctx.LocalActive = LocalFallbackPolicy.LocalActive;
        ctx.CloudFailed = CPHInline.LastCloudFailed;
        ctx.LastEngine = CPHInline.LastAnswerEngine ?? "";
        // DateTime.MinValue marks "never failed" and becomes null. The update check time below is
        // handled the same way.
        ctx.CloudFailedAt = CPHInline.LastCloudFailureUtc == DateTime.MinValue ? (DateTime?)null : CPHInline.LastCloudFailureUtc;
        ctx.LastCloudAttempts = CPHInline.LastCloudAttempts ?? "";
        ctx.OverlayRunning = OverlayServer.Running;
        ctx.OverlayStartFailed = OverlayServer.StartFailed;
        // Starting is reported false once the start has failed, so the two flags never show
        // together.
        ctx.OverlayStarting = !ctx.OverlayStartFailed && OverlayServer.Starting;
        ctx.OverlayPort = OverlayServer.Port;
        // Built from the loopback address and the server's current port.
        ctx.OverlayUrl = "http://127.0.0.1:" + OverlayServer.Port + "/overlay";
        DateTime updateCheckedUtc; string updateResult;
        ReadUpdateCheck(out updateCheckedUtc, out updateResult);
        ctx.UpdateChecked = updateCheckedUtc == DateTime.MinValue ? (DateTime?)null : updateCheckedUtc;
        ctx.UpdateResult = updateResult ?? "";
        ctx.UpdateRefresh = QuietCheckEvery;
        ctx.PersonaOn = LoadUsePersonaFromFile();
        ctx.ViewerMemoryLine = CPHInline.ViewerMemoryHealthLine();
        ctx.WatchdogLine = WatchdogLine(tikTokStatus);
        ctx.RepliesOn = RepliesOn;
        ctx.DiagLines = RecentLines(ctx.DiagFile, 600);
        // The version check answering means the cloud is back, unless the licence's backend has
        // just refused the licence: then there is no cloud to check.
        ctx.CloudVersionUrl = CPHInline.LastBackendError == "licence" ? "" : "https://api.service.example/v1/version";
        // Network checks are passed as delegates, so HealthService decides when to run them while
        // the form supplies the HTTP, port and live-channel implementations.
        ctx.HttpGet = (url, timeout) => HttpGetQuick(url, timeout);
        ctx.PortOpen = port => PortOpen(port);
        ctx.TwitchLive = login => TwitchChat.ChannelIsLive(login);

        List<HealthProviderInput> providers = new List<HealthProviderInput>();
        // Only these two providers get provider inputs, and only when switched on. The other AI
        // flags travel in the context alone.
        if (s.GroqOn) providers.Add(GrabProvider("Groq", "groq", ctx.DataDir, ctx.DiagLines, ctx.NowUtc));
        if (s.OrOn) providers.Add(GrabProvider("OpenRouter", "openrouter", ctx.DataDir, ctx.DiagLines, ctx.NowUtc));
        ctx.Providers = providers.ToArray();
        MeldClipInfo meld = MeldClipSettings.Read();
        // Folder existence is checked on disk at capture time. An empty folder setting counts as
        // missing without touching the file system.
        ctx.Meld = new HealthMeldInput {
            Folder = meld.Folder ?? "", FolderExists = !String.IsNullOrEmpty(meld.Folder) && System.IO.Directory.Exists(meld.Folder),
            Format = meld.Format ?? "", Read = meld.Read, Enabled = meld.Enabled
        };
        ctx.SpotifyConnected = SpotifyAuth.IsConnected(QuestionsDataFolder());
        return ctx;
    }

    /// <summary>
    /// Builds one provider's input from its key file and the diagnostic lines. The key file name is
    /// the tag plus "_secrets.json", and a failing presence check counts as no key. Times come from
    /// LastTime with case-insensitive matches: for a tag "demo", a line containing "DEMO OK" counts
    /// as success, while "demo FAIL" or "demo reply failed" counts as failure.
    /// </summary>
    private HealthProviderInput GrabProvider(string name, string tag, string dataDir, string[] diag, DateTime now)
    {
        bool present = false;
        string file = tag + "_secrets.json";
        try { present = KeyPresent(dataDir ?? "", file); } catch { }
        DateTime success = LastTime(diag, line => line.IndexOf(tag + " OK", StringComparison.OrdinalIgnoreCase) >= 0);
        DateTime fail = LastTime(diag, line => line.IndexOf(tag + " FAIL", StringComparison.OrdinalIgnoreCase) >= 0
            || (line.IndexOf(tag + " reply failed", StringComparison.OrdinalIgnoreCase) >= 0));
        return new HealthProviderInput { Name = name, FileName = file, Tag = tag, KeyPresent = present, LastOk = success, LastFail = fail };
    }

    private List<FeatureStatus> BuildFeatureStatuses(HealthInputs s, out string report)
    {
        // Captures a fresh snapshot on every call. The HealthContext overload lets a caller reuse
        // one snapshot across rows and probes.
        return BuildFeatureStatuses(CaptureHealthContext(s), out report);
    }

    private List<FeatureStatus> BuildFeatureStatuses(HealthContext c, out string report)
    {
        return HealthService.Build(c, out report);
    }

    private List<FeatureStatus> BuildLocalFeatureStatuses(HealthInputs s, out string report)
    {
        // Marks the caller's own inputs as no-network before capture, so the change persists in s.
        // Unlike in CaptureHealthContext, s must not be null here.
        s.NoNetwork = true;
        return BuildLocalFeatureStatuses(CaptureHealthContext(s), out report);
    }

    private List<FeatureStatus> BuildLocalFeatureStatuses(HealthContext c, out string report)
    {
        List<FeatureStatus> rows = HealthService.BuildLocal(c, out report);
        // Only this local path attaches quick-fix actions. Rows appended from HealthStatusRegistry
        // after this loop get none.
        foreach (FeatureStatus row in rows) WithHealthAction(row);
        rows.AddRange(HealthStatusRegistry.Collect());
        return rows;
    }

    private List<HealthProbe> BuildHealthProbes(HealthInputs s)
    {
        return BuildHealthProbes(CaptureHealthContext(s));
    }

    private List<HealthProbe> BuildHealthProbes(HealthContext c)
    {
        return HealthService.BuildProbes(c);
    }

    /// <summary>
    /// Attaches a quick-fix label and action to a row by its name and level, changing and returning
    /// the same object; null passes through. Levels follow the glyphs in ApplyHealthRow: 1 is OK, 2
    /// needs a look, 3 is broken. The Twitch row gets an action only at level 2 and the TikTok link
    /// row at any level but 1, including off. The remaining rows get one at 2 or 3.
    /// </summary>
    private FeatureStatus WithHealthAction(FeatureStatus it)
    {
        if (it == null) return null;
        string name = it.Name ?? "";
        if (name == "Twitch" && it.Level == 2)
        {
            // The label depends on the row text: text containing "Not signed in" offers Connect,
            // and anything else offers Reconnect. The song request row does the same with "Not
            // connected".
            bool notSigned = (it.Text ?? "").IndexOf("Not signed in", StringComparison.OrdinalIgnoreCase) >= 0;
            it.ActionLabel = notSigned ? "Connect Twitch" : "Reconnect Twitch";
            it.Action = () => BeginTwitchConnect();
        }
        else if (name == "TikTok link" && it.Level != 1)
        {
            it.ActionLabel = "Check now";
            it.Action = () => RunTikTokLiveCheck(true);
        }
        else if (name == "Clips (Meld Studio)" && (it.Level == 2 || it.Level == 3))
        {
            it.ActionLabel = "Open Meld";
            it.Action = () => OpenMeldStudio();
        }
        else if (name == "Update" && (it.Level == 2 || it.Level == 3))
        {
            it.ActionLabel = "Check now";
            it.Action = () => CheckForUpdates();
        }
        else if (name == "Song requests (Spotify)" && (it.Level == 2 || it.Level == 3))
        {
            bool notConnected = (it.Text ?? "").IndexOf("Not connected", StringComparison.OrdinalIgnoreCase) >= 0;
            it.ActionLabel = notConnected ? "Connect Spotify" : "Reconnect Spotify";
            it.Action = () => BeginSpotifyConnect();
        }
        else if (name == "Overlay" && (it.Level == 2 || it.Level == 3))
        {
            it.ActionLabel = "Check now";
            it.Action = delegate { RunHealthChecks(true); };
        }
        return it;
    }
    #endregion

    #region Health tab UI
    private TabPage BuildHealthTab()
    {
        // Sizes set here are only starting values. healthFlow and the panels inside it don't
        // auto-size, and LayoutHealth resets their widths and heights whenever the scroll area's
        // width changes.
        TabPage p = new TabPage("Health");
        healthPage = p;
        p.Enter += delegate {
            // If a switch to the Results page was requested, entering this page forwards to it.
            if(resultsTabRequested)
                SwitchSettingsTo("Results");
        };
        p.VisibleChanged += OnHealthPageVisible;
        healthScroll = new BufferedPanel();
        healthScroll.Dock = DockStyle.Fill;
        healthScroll.AutoScroll = true;
        healthScroll.BackColor = Theme.Bg;
        healthFlow = new BufferedFlowPanel();
        healthFlow.FlowDirection = FlowDirection.TopDown;
        healthFlow.WrapContents = false;
        healthFlow.AutoSize = false;
        healthFlow.Width = 900;
        healthFlow.Height = SettingsFieldX;
        healthFlow.Left = 16;
        healthFlow.Top = 12;
        healthFlow.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        healthFlow.BackColor = Theme.Bg;
        healthScroll.Controls.Add(healthFlow);
        p.Controls.Add(healthScroll);

        healthHeader = new BufferedFlowPanel();
        // Right-to-left flow puts the Help button at the header's right edge.
        healthHeader.FlowDirection = FlowDirection.RightToLeft;
        healthHeader.WrapContents = false;
        healthHeader.AutoSize = false;
        healthHeader.Width = 900;
        healthHeader.Height = 32;
        healthHeader.Margin = new Padding(0, 0, 0, 8);
        healthHeader.BackColor = Theme.Bg;
        healthHelp = Theme.Secondary("Help", 64);
        healthHelp.Height = 30;
        healthHelp.Tag = HelpTopicKeyForPage("Health");
        RegisterHelpTopic("Health", "Health shows one row for each part of Stream Aid that is switched on.\r\n\r\nGreen means it is working. Amber means it needs a look. Red means it is broken. Grey means the feature is switched off.\r\n\r\nRun diagnostics checks again. Copy report copies the redacted report for support. Report a problem opens the report window, where you can review and send it.");
        healthHelp.Click += delegate { ShowHelpTopic(Convert.ToString(healthHelp.Tag)); };
        healthHeader.Controls.Add(healthHelp);
        healthFlow.Controls.Add(healthHeader);

        lblHealthIntro = TabIntro(healthFlow, "See what is working and what needs attention.");
        healthBanner = new Panel();
        healthBanner.Width = 900;
        healthBanner.Height = 52;
        healthBanner.BackColor = Theme.OkBg;
        healthBanner.Margin = new Padding(0, 0, 0, 10);
        healthBanner.Paint += delegate(object s, PaintEventArgs e) {
            using (Pen pen = new Pen(Theme.Border))
            {
                // Drawing one pixel inside the bounds keeps the right and bottom edges of the
                // border visible.
                e.Graphics.DrawRectangle(pen, 0, 0, healthBanner.Width - 1, healthBanner.Height - 1);
            }
        };
        lblHealthBanner = new Label();
        lblHealthBanner.Text = "Checking...";
        lblHealthBanner.Left = 16;
        lblHealthBanner.Top = 14;
        lblHealthBanner.Width = 860;
        lblHealthBanner.Height = 24;
        lblHealthBanner.Font = Theme.BodyBold;
        lblHealthBanner.ForeColor = Theme.Text;
        lblHealthBanner.AutoSize = false;
        healthBanner.Controls.Add(lblHealthBanner);
        healthFlow.Controls.Add(healthBanner);

        lblHealthUpdated = new Label();
        lblHealthUpdated.Text = "Checking...";
        lblHealthUpdated.AutoSize = false;
        lblHealthUpdated.Height = 22;
        lblHealthUpdated.ForeColor = Theme.Muted;
        lblHealthUpdated.Font = Theme.HelperMain;
        lblHealthUpdated.Margin = new Padding(0, 0, 0, 8);
        healthFlow.Controls.Add(lblHealthUpdated);

        healthRows = new BufferedFlowPanel();
        healthRows.FlowDirection = FlowDirection.TopDown;
        healthRows.WrapContents = false;
        healthRows.AutoSize = false;
        healthRows.Width = 900;
        healthRows.Height = SettingsFieldX;
        healthRows.Margin = new Padding(0, 0, 0, 10);
        healthRows.BackColor = Theme.Bg;
        healthFlow.Controls.Add(healthRows);

        FlowLayoutPanel actions = new FlowLayoutPanel();
        actions.FlowDirection = FlowDirection.LeftToRight;
        actions.WrapContents = false;
        actions.AutoSize = true;
        actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        actions.Margin = new Padding(0, 0, 0, 12);

        btnRunDiag = Theme.Secondary("Run diagnostics", 160);
        btnRunDiag.Margin = new Padding(0, 0, 8, 0);
        btnRunDiag.Click += delegate { RunHealthChecks(true); };
        actions.Controls.Add(btnRunDiag);

        btnCopyReport = Theme.Secondary("Copy report", 130);
        btnCopyReport.Click += delegate {
            // Copies only when there is report text. The button label changes to "Copied" and is
            // not reset here.
            if (txtHealthReport.Text.Length > 0)
            {
                Clipboard.SetText(txtHealthReport.Text);
                SetBarStatus("Report copied.");
                btnCopyReport.Text = "Copied";
            }
        };
        actions.Controls.Add(btnCopyReport);

        btnSendReport = Theme.Primary("Report a problem", 150);
        btnSendReport.Click += delegate { OpenProblemReport(null, false); };
        actions.Controls.Add(btnSendReport);

        btnSendDiagnosticNow = Theme.Secondary("Send diagnostic now", 160);
        btnSendDiagnosticNow.Margin = new Padding(8, 0, 0, 0);
        btnSendDiagnosticNow.Click += delegate { OpenProblemReport(null, false); };
        actions.Controls.Add(btnSendDiagnosticNow);

        healthFlow.Controls.Add(actions);

        chkIncludeQuestionInFailureReports = new CheckBox();
        chkIncludeQuestionInFailureReports.Text = "Include the last question text in failure reports (off by default; this sends what a viewer typed to our server).";
        chkIncludeQuestionInFailureReports.AutoSize = false;
        chkIncludeQuestionInFailureReports.Width = 900;
        chkIncludeQuestionInFailureReports.Height = 38;
        chkIncludeQuestionInFailureReports.Font = Theme.HelperMain;
        chkIncludeQuestionInFailureReports.ForeColor = Theme.Muted;
        chkIncludeQuestionInFailureReports.Margin = new Padding(0, 0, 0, 10);
        chkIncludeQuestionInFailureReports.Checked = IncludeQuestionInFailureReports;
        // The new choice is stored and then saved through the scheduled auto-save rather than
        // immediately.
        chkIncludeQuestionInFailureReports.CheckedChanged += delegate { IncludeQuestionInFailureReports = chkIncludeQuestionInFailureReports.Checked; ScheduleAutoSave(); };
        healthFlow.Controls.Add(chkIncludeQuestionInFailureReports);

        txtHealthReport = new TextBox();
        txtHealthReport.Multiline = true;
        txtHealthReport.ScrollBars = ScrollBars.Vertical;
        txtHealthReport.ReadOnly = true;
        txtHealthReport.Font = new System.Drawing.Font("Consolas", 9F);
        txtHealthReport.Height = 170;
        txtHealthReport.BackColor = Theme.Card;
        txtHealthReport.ForeColor = Theme.Text;
        txtHealthReport.BorderStyle = BorderStyle.FixedSingle;
        txtHealthReport.Margin = new Padding(0, 0, 0, 8);
        healthFlow.Controls.Add(txtHealthReport);

        // Width changes re-run the layout through OnHealthScrollSizeChanged.
        healthScroll.SizeChanged += delegate { OnHealthScrollSizeChanged(); };

        // Once started, this refreshes the checks every 15 seconds without forcing them. It is not
        // started here, and it is stopped when the form closes so no tick runs against a closing
        // window.
        healthTimer = new System.Windows.Forms.Timer();
        healthTimer.Interval = 15000;
        healthTimer.Tick += delegate { RunHealthChecks(false); };
        FormClosing += delegate { if (healthTimer != null) healthTimer.Stop(); };

        return p;
    }

    #endregion

    private void OnHealthScrollSizeChanged()
    {
        if (healthScroll == null || healthScroll.IsDisposed) return;
        int cw = healthScroll.ClientSize.Width;
        // Height-only resizes return here, because only the width drives wrapping and row heights.
        if (cw == healthScrollWidth) return;
        healthScrollWidth = cw;
        LayoutHealth();
    }

    #region Health rows
    private void LayoutHealth()
    {
        if (healthScroll == null || healthFlow == null || healthRows == null || txtHealthReport == null) return;
        // Setting sizes below can raise SizeChanged again, so this flag blocks re-entry until the
        // finally block clears it.
        if (healthLayoutBusy) return;
        // Usable width removes 16 pixels of margin on each side, the vertical scrollbar and 4
        // pixels of slack. A 1,000-pixel client with a 17-pixel scrollbar gives 947.
        int w = healthScroll.ClientSize.Width - 32 - SystemInformation.VerticalScrollBarWidth - 4;
        // Too narrow to lay out, for example while minimized, so the old layout stays.
        if (w < SettingsFieldX) return;
        healthLayoutBusy = true;
        // Recorded so the size handler and the deferred pass below can tell whether the width has
        // moved.
        healthScrollWidth = healthScroll.ClientSize.Width;
        healthScroll.SuspendLayout();
        healthFlow.SuspendLayout();
        healthRows.SuspendLayout();
        try
        {
            healthFlow.Left = 16;
            healthFlow.Top = 12;
            healthFlow.Width = w;
            if (healthHeader != null) healthHeader.Width = w;
            if (lblHealthIntro != null) lblHealthIntro.Width = w;
            lblHealthUpdated.Width = w;
            txtHealthReport.Width = w;
            healthRows.Width = w;
            if (healthBanner != null) healthBanner.Width = w;
            if (lblHealthBanner != null) lblHealthBanner.Width = Math.Max(100, w - 32);
            if (chkIncludeQuestionInFailureReports != null) chkIncludeQuestionInFailureReports.Width = w;
            RenderHealthRows(w);
            try
            {
                // Height follows the contents' preferred size at this width and never drops below
                // 120.
                healthFlow.Height = Math.Max(120, healthFlow.GetPreferredSize(new Size(w, 0)).Height);
            }
            catch { }
            // The scroll range covers the flow's top offset, its height and 12 pixels of bottom
            // padding.
            try { healthScroll.AutoScrollMinSize = new Size(0, healthFlow.Top + healthFlow.Height + 12); } catch { }
            try { healthScroll.HorizontalScroll.Enabled = false; healthScroll.HorizontalScroll.Visible = false; } catch { }
            // Reassigning the current vertical value keeps the scroll position from jumping after
            // the range changes.
            try { healthScroll.AutoScrollPosition = new Point(0, healthScroll.VerticalScroll.Value); } catch { }
        }
        finally
        {
            // Layout resumes innermost first, and inside finally so the busy flag always clears
            // even if rendering throws.
            healthRows.ResumeLayout(true);
            healthFlow.ResumeLayout(true);
            healthScroll.ResumeLayout(true);
            healthLayoutBusy = false;
        }

        try
        {
            if (healthScroll.IsHandleCreated)
            {
                // A second pass, run after pending messages are processed, re-measures once the
                // children have settled. It is skipped if the control is gone or the width has
                // changed meanwhile, since another layout will follow.
                healthScroll.BeginInvoke((Action)(() =>
                {
                    if (healthScroll == null || healthScroll.IsDisposed) return;
                    if (healthScroll.ClientSize.Width != healthScrollWidth) return;
                    try
                    {
                        healthFlow.Height = Math.Max(120, healthFlow.GetPreferredSize(new Size(healthFlow.Width, 0)).Height);
                        healthScroll.AutoScrollMinSize = new Size(0, healthFlow.Top + healthFlow.Height + 12);
                        healthScroll.HorizontalScroll.Enabled = false;
                        healthScroll.HorizontalScroll.Visible = false;
                        healthScroll.AutoScrollPosition = new Point(0, healthScroll.VerticalScroll.Value);
                    }
                    catch { }
                }));
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates one reusable row with a status glyph, a fixed-width name and a wrapping text label.
    /// ApplyHealthRow adds the action button later, and only when a row needs it.
    /// </summary>
    private HealthRow CreateHealthRow()
    {
        BufferedFlowPanel row = new BufferedFlowPanel();
        row.FlowDirection = FlowDirection.LeftToRight;
        row.WrapContents = false;
        row.AutoSize = false;
        row.Margin = new Padding(0, 0, 0, 0);
        row.Padding = new Padding(0, 4, 0, 4);
        row.BackColor = Theme.Bg;
        row.Paint += delegate(object s, PaintEventArgs e) {
            // The bottom line separates this row from the next one.
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, 0, row.Height - 1, Math.Max(0, row.Width - 1), row.Height - 1);
        };
        Label light = new Label();
        light.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
        light.AutoSize = false;
        light.Width = 20;
        light.Height = 22;
        light.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        light.Margin = new Padding(0, 3, 8, 0);
        Label name = new Label();
        name.Font = Theme.BodyBold;
        name.ForeColor = Theme.Text;
        name.AutoSize = false;
        name.Width = SettingsFieldX;
        name.Height = 22;
        name.AutoEllipsis = true;
        name.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        name.Margin = new Padding(0, 3, 10, 0);
        Label text = new Label();
        text.Font = Theme.Body;
        text.ForeColor = Theme.Text;
        text.AutoSize = false;
        text.Height = 22;
        text.Margin = new Padding(0, 3, 0, 0);
        row.Controls.Add(light);
        row.Controls.Add(name);
        row.Controls.Add(text);
        return new HealthRow { Row = row, Light = light, Name = name, Text = text };
    }
    #endregion

    private void ApplyHealthRow(HealthRow row, FeatureStatus it, int width)
    {
        // A green row never shows a button, even if its status carries an action. Broken or
        // actionable rows get at least 56 pixels so the 30-pixel button fits.
        bool hasAction = it.Action != null && it.Level != 1;
        int minHeight = it.Level == 3 || hasAction ? Theme.ProblemRowHeight : Theme.OkRowHeight;

        string glyph = it.Level == 3 ? "✕" : it.Level == 2 ? "▲" : it.Level == 1 ? "✓" : "–";
        row.Row.Width = width;
        row.Light.Text = glyph;
        row.Light.ForeColor = LevelColor(it.Level);

        row.Name.Text = it.Name ?? "";
        row.Name.Width = SettingsFieldX;
        int actionWidth = hasAction ? 156 : 0;
        // The text column gets what remains after the glyph (20 + 8), the name column plus 10, the
        // action column (148 button + 8 margin) and 18 pixels of slack, with a floor of 120. With
        // width 900, a 200-pixel name column and an action: 900 − 28 − 210 − 156 − 18 = 488.
        int textWidth = Math.Max(120, width - 20 - 8 - SettingsFieldX - 10 - actionWidth - 18);
        // Measured word-wrapped at that width to set the label height. The row then adds 8 pixels
        // for its padding.
        Size desired = TextRenderer.MeasureText(it.Text ?? "", Theme.Body, new Size(textWidth, 2000), TextFormatFlags.WordBreak);
        row.Text.Text = it.Text ?? "";
        row.Text.Width = textWidth;
        row.Text.Height = Math.Max(22, desired.Height + 2);
        row.Row.Height = Math.Max(minHeight, row.Text.Height + 8);

        if (hasAction)
        {
            if (row.Action == null)
            {
                row.Action = Theme.Secondary("Check now", 148);
                row.Action.Height = 30;
                row.Action.Margin = new Padding(8, 3, 0, 0);
                // The single click handler reads the current status from Tag, so a reused button
                // always runs the latest row's action rather than the one present when it was
                // created.
                row.Action.Click += delegate { if (row.Action.Tag is FeatureStatus feature && feature.Action != null) feature.Action(); };
                row.Row.Controls.Add(row.Action);
            }
            row.Action.Text = !String.IsNullOrEmpty(it.ActionLabel) ? it.ActionLabel : "Check now";
            row.Action.Tag = it;
        }
        else if (row.Action != null)
        {
            // A row that no longer needs a button removes and disposes it, so a later button is
            // created fresh.
            row.Row.Controls.Remove(row.Action);
            row.Action.Dispose();
            row.Action = null;
        }
        // Repaints so the separator line follows the new height.
        row.Row.Invalidate();
    }

}
