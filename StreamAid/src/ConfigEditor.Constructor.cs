/*
 * Builds and wires the main settings window. The constructor first seeds every field and forces
 * the light theme. It then builds the menu, the tab pages with their hidden headers, the page
 * registry, the split with the test chat drawer and the footer, and finally loads the config. Most
 * start-up work is deferred to Shown handlers, which run in the order they are subscribed: window
 * size restore, health, now playing, overlay, token refreshes, TikTok auto-connect and update
 * checks. FormClosing handlers also run in order, so the unsaved licence prompt comes before the
 * config save and the live-chat prompt, and a cancel in one makes the later ones stand down.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class ConfigEditor : Form
{
    public ConfigEditor()
    {
        // String fields start as empty strings rather than null; strings in this constructor are
        // tested with Length == 0, which would throw on null.
        cfgPath = "";
        dataDir = "";
        diagFile = "";
        js = new JavaScriptSerializer();
        baseWidths = new Dictionary<Control, int>();
        triggerTextTemplates = new Dictionary<Control, string>();
        pagePickerGroup = "";
        // The test chat drawer height starts at 220 px; the Shown handler sets it to 220 again and
        // uses it to place the splitter.
        chatWidth = 220;
        chatHeight = Theme.DrawerHeight;
        chatOpenWidth = 0;
        chatClosedWidth = 0;
        lastViewerTtsGap = 5;
        piperDownloading = "";
        // The last valid aliases begin as StandaloneMusicCommands.Defaults(), so the field holds a
        // full set before any config is read.
        standaloneAliasesLastValid = StandaloneMusicCommands.Defaults();
        // Alias text boxes and their error labels are keyed by command name ignoring case, so
        // "Play" and "play" share one entry.
        standaloneAliasBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        standaloneAliasErrors = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        lastClipResult = "";
        overlayPreviewError = "";
        loadSection = "";
        loadStep = "";
        overlayStateUri = "";
        overlayStateRequester = "";
        overlayArtUrl = "";
        generalLayoutWidth = -1;
        caretHooked = new HashSet<TextBox>();
        fittedTabWidths = new Dictionary<TabPage, int>();
        // DateTime.MinValue marks these timestamps as not yet set.
        dashboardStatusAt = DateTime.MinValue;
        dashboardWidgetChecks = new List<CheckBox>();
        dashboardSettingChecks = new List<CheckBox>();
        lastPlatformStatusDiagUtc = DateTime.MinValue;
        // Health rows use ordinal, case-sensitive name lookup, unlike the alias maps above.
        healthRowsByName = new Dictionary<string, HealthRow>(StringComparer.Ordinal);
        healthScrollWidth = -1;
        lastStatuses = new List<FeatureStatus>();
        lastWarmAttempt = DateTime.MinValue;
        pendingSpotifyFile = "";
        pendingSpotifyClientId = "";
        pendingTwitchFile = "";
        pendingTwitchMarker = "";
        platformsLayoutDirty = true;
        platformsLayoutWidth = -1;
        lastTwitchCode = "";
        faqSearchText = "";
        questionsLayoutWidth = -1;
        questionsLayoutHeight = -1;
        setupWrapped = new List<Label>();
        setupFull = new List<Control>();
        setupRows = new List<Panel>();
        savedEmail = "";
        quietUpdateVersion = "";
        quietUpdateBaseUrl = "";

        Text = "Stream Aid";
        // Current is set before the engine and any page is built.
        ConfigEditor.Current = this;
        // The session host gets the TikTok reader and sender factories; its third argument is
        // passed as null.
        tiktokSessionHost = new TikTokSessionHost(CreateTikTokReader, CreateTikTokSender, (Action<Action>)null);
        InitEngine();
        try
        {
            // A stored "dark" choice is rewritten to "light" in app settings, and the mode is set
            // to light whether or not the read succeeds, so the window always opens light.
            Dictionary<string, object> appSettings = ReadAppSettings();
            bool wasDark = appSettings.ContainsKey("theme") && string.Equals(Convert.ToString(appSettings["theme"]), "dark", StringComparison.OrdinalIgnoreCase);
            Theme.SetMode(false);
            if (wasDark)
            {
                appSettings["theme"] = "light";
                WriteAppSettings(appSettings);
            }
        }
        catch
        {
            Theme.SetMode(false);
        }
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        try
        {
            // The welcome is shown when no app settings file exists yet or STREAMAID_FIRST_RUN is
            // "1"; any failure while checking turns it off.
            showFirstRunWelcome = !File.Exists(AppSettingsPath()) || Environment.GetEnvironmentVariable("STREAMAID_FIRST_RUN") == "1";
        }
        catch
        {
            showFirstRunWelcome = false;
        }
        Icon = Theme.AppIcon();
        BackColor = Theme.Bg;
        // Recovery check failures are swallowed so they cannot stop the window from opening.
        try { CheckPendingRecovery(); } catch { }
        Width = 1200;
        Height = 700;
        // The constructor minimum is 980x620; Shown lowers it to 900x560, the same floor used to
        // accept a saved size.
        MinimumSize = new Size(980, 620);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);

        // menu bar
        var menu = new MenuStrip();
        var fileMenu = new ToolStripMenuItem("File");
        fileMenu.DropDownItems.Add("Open config...", null, (s, e) => OpenConfig());
        // The menu Save passes false, while the save during closing passes true.
        fileMenu.DropDownItems.Add("Save", null, (s, e) => SaveConfig(false));
        fileMenu.DropDownItems.Add("Save As...", null, (s, e) => SaveConfigAs());
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        fileMenu.DropDownItems.Add("Exit", null, (s, e) => Close());
        menu.Items.Add(fileMenu);
        var helpMenu = new ToolStripMenuItem("Help");
        helpMenu.DropDownItems.Add("Health check", null, (s, e) => ShowChecklist());
        helpMenu.DropDownItems.Add("How to use", null, (s, e) => ShowHelp());
        helpMenu.DropDownItems.Add("Step-by-step guides", null, (s, e) => ShowGuides());
        helpMenu.DropDownItems.Add("AI setup / repair...", null, (s, e) => ShowAiSetupWindow());
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add("What is new in this version", null, (s, e) => ShowWhatsNew());
        helpMenu.DropDownItems.Add("Check for updates", null, (s, e) => CheckForUpdates());
        helpMenu.DropDownItems.Add("Send feedback", null, (s, e) => SendFeedback());
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add("Create desktop shortcut", null, (s, e) => CreateDesktopShortcut());
        helpMenu.DropDownItems.Add("Uninstall Stream Aid...", null, (s, e) => UninstallStreamAid());
        menu.Items.Add(helpMenu);
        MainMenuStrip = menu;

        // layout: tabs on top, test chat panel at the bottom
        tabs = new TabControl { Dock = DockStyle.Fill, Appearance = TabAppearance.FlatButtons, ItemSize = new Size(0, 1), SizeMode = TabSizeMode.Fixed, Font = Theme.Tab, BackColor = Theme.Card };
        // Pages are added in a fixed order: settings pages, AI, Questions, Subscription,
        // Platforms, Dashboard, Health. The registry below indexes into this order.
        List<TabPage> settingsPages = BuildSettingsPages();
        foreach (var pg in settingsPages) tabs.TabPages.Add(pg);
        aiTab = BuildAiTab();
        tabs.TabPages.Add(aiTab);
        tabs.TabPages.Add(BuildQuestionsTab());
        tabs.TabPages.Add(BuildSubscriptionTab());
        platformsTab = BuildPlatformsTab();
        tabs.TabPages.Add(platformsTab);
        var dash = BuildDashboardTab();
        tabs.TabPages.Add(dash);
        // This handler is subscribed before the NavigateToPage one, so on each tab change the
        // settings section is fitted before navigation runs.
        tabs.SelectedIndexChanged += (s, e) => FitSettingsSection();
        healthTab = BuildHealthTab();
        healthTab.Text = "Health";
        tabs.TabPages.Add(healthTab);
        PageRegistry.Clear();
        // Page registry — section/title for each page.
        PageRegistry.Register("Dashboard", "Dashboard", 5, dash);
        PageRegistry.Register("Health", "Health", 10, healthTab);
        PageRegistry.Register("Connections", "Platforms", 20, platformsTab);
        // TabPages[10] and [11] are Questions and Subscription only while BuildSettingsPages
        // returns exactly nine pages (indices 0 to 8 are used here, then AI sits at 9). A
        // different count shifts these entries onto other pages.
        PageRegistry.Register("Answers", "Questions", 30, tabs.TabPages[10]);
        PageRegistry.Register("Answers", "Viewer memory", 31, settingsPages[3]);
        PageRegistry.Register("Answers", "FAQ answers", 32, settingsPages[5]);
        PageRegistry.Register("Answers", "AI", 33, aiTab);
        PageRegistry.Register("Features", "Voice", 41, settingsPages[1]);
        PageRegistry.Register("Features", "Clips", 42, settingsPages[2]);
        PageRegistry.Register("Features", "Overlay", 43, settingsPages[4]);
        PageRegistry.Register("Account", "Subscription", 50, tabs.TabPages[11]);
        PageRegistry.Register("Account", "About", 51, settingsPages[8]);
        PageRegistry.Register("Advanced", "General", 60, settingsPages[0]);
        PageRegistry.Register("Advanced", "Logs", 61, settingsPages[6]);
        PageRegistry.Register("Advanced", "Report a problem", 62, settingsPages[7]);
        tabs.SelectedIndexChanged += (s, e) => NavigateToPage(tabs.SelectedTab);
        // The dashboard is not the first page, so selecting it here fires both
        // SelectedIndexChanged handlers, and this happens after the registry is filled.
        tabs.SelectedTab = dash;
        // The dashboard and the page titled Settings do not auto-scroll; every other page does,
        // and all pages take the theme background.
        foreach (TabPage pg in tabs.TabPages) { pg.AutoScroll = pg != dash && pg.Text != "Settings"; pg.BackColor = Theme.Bg; }
        // Base widths are captured for every page before any fitting runs.
        foreach (TabPage pg in tabs.TabPages) CaptureBaseWidths(pg);
        foreach (TabPage pg in tabs.TabPages)
        {
            var p = pg;
            // A page resize requests a layout instead of fitting at once: the Settings page goes
            // through RequestSettingsLayout and the others through RequestFitTab. FitTab below
            // does an immediate first fit.
            p.ClientSizeChanged += (s, e) =>
            {
                TabPage changed = (TabPage)s;
                if (changed.Text == "Settings") RequestSettingsLayout();
                else RequestFitTab(changed);
            };
            FitTab(p);
        }

        // FixedPanel.Panel2 keeps the chat drawer height when the window resizes, so only the tab
        // area grows or shrinks. The drawer starts collapsed, and Shown decides whether to open
        // it.
        split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, IsSplitterFixed = false, FixedPanel = FixedPanel.Panel2 };
        split.Panel1.Controls.Add(tabs);
        BuildNavigationRail();
        testPanel = BuildTestChatPanel();
        split.Panel2.Controls.Add(testPanel);
        split.Panel2Collapsed = true;
        Controls.Add(split);
        Shown += (s, e) =>
        {
            // Under UiTest the saved window size and position are not restored; only the chat
            // preference and the buttons are applied.
            if (UiTest)
            {
                MinimumSize = new Size(900, 560);
                bool showChat = ReadTestChatPreference();
                split.Panel2Collapsed = !showChat;
                if (testPanel != null) testPanel.Visible = showChat;
                if (footerBar != null) footerBar.Visible = split.Panel2Collapsed;
                UpdateDashboardChatButton();
                UpdateTestChatButton();
                BeginInvoke(new Action(FitSettingsSection));
            }
            else
            {
                Dictionary<string, object> appSettings = ReadAppSettings();
                // A missing windowWidth or windowHeight becomes 0, which fails the size check
                // below and keeps the current size.
                int savedWindowWidth = ToInt(appSettings.ContainsKey("windowWidth") ? appSettings["windowWidth"] : null, 0);
                int savedWindowHeight = ToInt(appSettings.ContainsKey("windowHeight") ? appSettings["windowHeight"] : null, 0);
                bool showChat = ReadTestChatPreference();
                MinimumSize = new Size(900, 560);
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // A saved size is used only when both sides meet the 900x560 minimum, and it is
                // clipped to the primary work area. For example, 2000x1200 saved on a 1920x1040
                // work area gives 1920x1040.
                if (savedWindowWidth >= 900 && savedWindowHeight >= 560)
                {
                    Width = Math.Min(savedWindowWidth, wa.Width);
                    Height = Math.Min(savedWindowHeight, wa.Height);
                }
                else
                {
                    Width = Math.Min(Width, wa.Width);
                    Height = Math.Min(Height, wa.Height);
                }
                // The window is centred on the primary work area, and Max(0, ...) keeps it from
                // starting left of or above that area. For a 1920-wide area and a 1200-wide
                // window, Left is wa.Left + 360.
                Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
                Top = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
                chatHeight = Theme.DrawerHeight;
                split.Panel2Collapsed = !showChat;
                if (testPanel != null) testPanel.Visible = showChat;
                split.Panel2MinSize = Theme.DrawerHeight;
                // The footer is visible only while the chat drawer is collapsed, and this is
                // re-applied at each point here where the drawer state can change.
                if (footerBar != null) footerBar.Visible = split.Panel2Collapsed;
                if (showChat)
                {
                    // Keep the drawer anchored to the bottom.
                    split.SplitterDistance = Math.Max(SettingsFieldX, split.Height - chatHeight);
                }
                if (showChat && tabs.SelectedTab == dashboardTab) SetDashboardChatCompact(true, true);
                UpdateDashboardChatButton();
                UpdateTestChatButton();
                UpdateMinimumWindow();
                // This is queued to run after the current Shown processing finishes, so the
                // splitter is placed again then. The compact dashboard drawer uses 170 px instead
                // of chatHeight, and any error here is swallowed.
                BeginInvoke(new Action(() => {
                    try
                    {
                        if (footerBar != null) footerBar.Visible = split.Panel2Collapsed;
                        if (!split.Panel2Collapsed)
                        {
                            split.SplitterDistance = Math.Max(SettingsFieldX, split.Height - (dashboardChatCompact ? Theme.DashboardChatHeight : chatHeight));
                            FitDrawerHeight();
                        }
                    }
                    catch { }
                }));
                BeginInvoke(new Action(FitSettingsSection));
            }
        };
        Shown += (s, e) => StartHealth();
        Shown += (s, e) => StartNowPlayingWatch();
        Shown += (s, e) => StartOverlayServer();
        Shown += (s, e) =>
        {
            // OpenClipOnStart is cleared before the editor load is queued, so the clip opens only
            // once.
            if (OpenClipOnStart.Length == 0) return;
            string path = OpenClipOnStart;
            OpenClipOnStart = "";
            BeginInvoke(new Action(() => StartClipEditorLoad(path)));
        };
        // The same policy check gates both the Ollama warm-up and the start of liveTimer;
        // liveTimer is also skipped under UiTest.
        Shown += (s, e) => { if (LocalFallbackPolicy.ShouldWarmAtStartup(LocalFallbackModeValue(), chkOllamaOn != null && chkOllamaOn.Checked)) WarmUpOllama(); };
        Shown += (s, e) => { if (!UiTest && LocalFallbackPolicy.ShouldWarmAtStartup(LocalFallbackModeValue(), chkOllamaOn != null && chkOllamaOn.Checked)) liveTimer.Start(); };
        Shown += (s, e) => StartTwitchChat();
        Shown += async (s, e) =>
        {
            // Nothing happens without a refresh token. The access token is refreshed when it is
            // empty or within five minutes of expiry; for example, an expiry at 12:04 UTC with the
            // time now 12:00 triggers a refresh. Validation then runs only when both a token and a
            // client id exist, and its failures are swallowed.
            if (twitchRefreshToken.Length == 0) return;
            if (twitchAccessToken.Length == 0 || DateTime.UtcNow.AddMinutes(5) >= twitchAccessTokenExpiryUtc)
                await RefreshTwitchTokenAsync();
            if (twitchAccessToken.Length > 0 && twitchClientId.Length > 0)
            {
                try { await TwitchApi.ValidateAsync(twitchAccessToken, twitchClientId); RefreshWriteFlags(); } catch { }
            }
        };
        Shown += async (s, e) =>
        {
            // Spotify follows the same refresh rule as Twitch, with no validation step.
            if (spotifyRefreshToken.Length == 0) return;
            if (spotifyAccessToken.Length == 0 || DateTime.UtcNow.AddMinutes(5) >= spotifyAccessTokenExpiryUtc)
                await RefreshSpotifyTokenAsync();
        };

        Resize += (s, e) => { if (tabs != null && tabs.SelectedTab != null) RequestFitTab(tabs.SelectedTab); };
        Resize += (s, e) => TaskbarState.Apply(this, RailStatusLevel("Health"));
        // During a drag, settingsResizing is set and the settings layout timer is stopped; a
        // single refit of the current tab is requested at ResizeEnd.
        ResizeBegin += (s, e) => { settingsResizing = true; BeginQuestionsResize(); if (settingsLayoutTimer != null) settingsLayoutTimer.Stop(); };
        ResizeEnd += (s, e) => { settingsResizing = false; EndQuestionsResize(); if (tabs == null || tabs.SelectedTab == null) return; RequestFitTab(tabs.SelectedTab); };
        FormClosing += (s, e) =>
        {
            // An already cancelled close is left alone. If SaveSubForm(null) returns true, the
            // close goes ahead without this prompt. Shutdown, Task Manager, Application.Exit calls
            // and SuppressCloseWarning also skip it; otherwise the user must confirm or cancel.
            if (e.Cancel) return;
            if (SaveSubForm(null)) return;
            bool deliberateExit = SuppressCloseWarning || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.ApplicationExitCall;
            if (deliberateExit) return;
            ShowFormSaveWarning();
            if (!UiDialog.Confirm(this, "Stream Aid", "Your licence key or email could not be saved. The unsaved details are still shown here; try again before closing the app.\r\n\r\nClose Stream Aid anyway?", "OK", "Cancel")) e.Cancel = true;
        };
        // The window state is saved on every closing attempt, whatever the earlier handlers
        // decided.
        FormClosing += (s, e) => SaveWindowState();
        // The config save is skipped when an earlier handler cancelled the close, and its errors
        // are swallowed.
        FormClosing += (s, e) => { try { if (!e.Cancel) SaveConfig(true); } catch { } };
        FormClosing += (s, e) => {
            try {
                // This prompt asks only when the close is still going ahead, was not started by
                // the system or the app, and ChatLinkIsLive reports that chat is linked; answering
                // "No" cancels the close.
                if (e.Cancel || SuppressCloseWarning) return;
                if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.ApplicationExitCall) return;
                if (!ChatLinkIsLive()) return;
                if (!UiDialog.Confirm(this, "Stream Aid is answering chat", "Stream Aid is answering your chat right now.\n\nIf you close it, replies stop until you open it again.\n\nClose it anyway?", "Yes", "No")) e.Cancel = true;
            } catch { }
        };
        // Each FormClosed handler runs separately; in the third one every stop has its own try, so
        // one failure does not skip the others.
        FormClosed += (s, e) => CrashGuard.MarkCleanExit();
        FormClosed += (s, e) => StopTwitchChat();
        FormClosed += (s, e) => { try { OverlayServer.Stop(); } catch { } try { ClipHandover.Stop(); } catch { } try { if (overlayPreview != null) overlayPreview.Dispose(); } catch { } };

        // Footer: reload, status and chat toggle.
        footerBar = new Panel { Dock = DockStyle.Bottom, Height = Theme.FooterHeight, BackColor = Theme.Card };
        footerBar.Paint += (s, e) => { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, footerBar.Width, 0); };
        // The footer grid has a stretching text column and two 110 px button columns. Row 0 (32
        // px) holds the status, Reload and the chat toggle, and row 1 (16 px) holds the feature
        // alert line, which starts hidden.
        var footFlow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = Theme.Card, Margin = new Padding(0), Padding = new Padding(12, 0, 12, 0) };
        footFlow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footFlow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        footFlow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        footFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        footFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
        btnReloadCfg = Theme.Secondary("Reload", 110);
        btnReloadCfg.Anchor = AnchorStyles.Left;
        btnReloadCfg.Height = 30;
        btnReloadCfg.Margin = new Padding(0);
        btnReloadCfg.Click += (s, e) => LoadConfig();
        footFlow.Controls.Add(btnReloadCfg, 1, 0);
        lblBarStatus = new Label { Font = Theme.HelperMain, ForeColor = Theme.Muted, Text = "Changes save themselves as you edit. No restart needed.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
        // Clicking the status text calls UpdateNoticeClicked.
        lblBarStatus.Click += (s, e) => UpdateNoticeClicked();
        footFlow.Controls.Add(lblBarStatus, 0, 0);
        lblFeatureAlerts = new Label { Font = Theme.HelperMain, ForeColor = Theme.WarnText, Text = "", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0), Visible = false };
        footFlow.Controls.Add(lblFeatureAlerts, 0, 1);
        btnChatToggle = Theme.Secondary("Show chat", 110);
        btnChatToggle.Anchor = AnchorStyles.Right;
        btnChatToggle.Height = 30;
        btnChatToggle.Margin = new Padding(0);
        btnChatToggle.AccessibleName = "Show Test Chat";
        btnChatToggle.AccessibleDescription = "Shows or hides the private Test Chat panel. Nothing is sent.";
        btnChatToggle.Click += (s, e) => { ToggleTestChat(); };
        footFlow.Controls.Add(btnChatToggle, 2, 0);
        footerBar.Controls.Add(footFlow);
        Controls.Add(footerBar);
        BuildLiveHeader();
        Controls.Add(menu);
        ApplyHelp();
        CaptureTriggerTextTemplates(this);

        // If cfgPath is still empty after AutoDetect, the shipped config is used instead of
        // LoadConfig. SyncBotConfigPath then receives whatever path resulted.
        AutoDetect();
        if (cfgPath.Length > 0) LoadConfig();
        else UseShippedConfig();
        SyncBotConfigPath(cfgPath);
        Shown += (s, e) => ApplyCues();
        Shown += (s, e) => { if (showFirstRunWelcome && !UiTest) BeginInvoke(new Action(ShowFirstRunWelcome)); };
        Shown += (s, e) => RepairDesktopShortcutIfBroken();
        Shown += (s, e) => { if (OpenAiSetupOnStart) ShowAiSetupWindow(); };
        Shown += (s, e) => { if (CheckUpdatesOnStart) CheckForUpdates(); };
        Shown += (s, e) => StartQuietUpdateCheck();
        Shown += (s, e) => StartUpdateConfirmation();
        Shown += PersistSubscriptionOnFormShown;
        Shown += ConsumeSetupOnFormShown;
        // ConfirmInChat asks the active TikTok reader whether it saw the line; it answers false
        // when no reader is active or when the check throws.
        TikTokBuiltIn.ConfirmInChat = (line) =>
        {
            try { return TikTokBuiltIn.ActiveReader != null && TikTokBuiltIn.ActiveReader.SawLine(line); }
            catch { return false; }
        };
        Shown += (s, e) =>
        {
            // Auto-connect at start runs only when OpenTikTokLoginOnStart is empty, a handle is
            // saved, the profile folder exists and a login is recorded. A pause setting wins over
            // being live. When the streamer is live, stale browsers are cleared before starting
            // with the saved reply setting; otherwise only a status is shown. Errors are
            // swallowed.
            try
            {
                string handle = LoadTikTokHandle();
                string profileDir = TikTokBuiltIn.ProfileDir;
                if (OpenTikTokLoginOnStart.Length == 0 && handle.Length > 0
                    && System.IO.Directory.Exists(profileDir) && LoadTikTokLoggedIn())
                {
                    if (TikTokBuiltIn.LoadTikTokPaused())
                        SetTikStatus("TikTok is paused. Press Start reading TikTok to start now, or untick Pause TikTok to allow auto-connect when live.", Theme.Muted);
                    else if (TikTokBuiltIn.CheckLive(handle) == LiveState.Live)
                    {
                        TikTokBuiltIn.ClearStaleBrowsers();
                        StartBuiltInTikTok(handle, LoadTikTokSendReplies(), false);
                    }
                    else
                        SetTikStatus("@" + handle + " is not live (or the live check did not answer), so no browsers are running. They start by themselves when you go live.", Theme.Muted);
                }
            }
            catch { }
        };
        // Every 30,000 ms (30 s) a live check runs with false. The timer starts here in the
        // constructor, before the window is shown.
        var tikTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        tikTimer.Tick += (s, e) => RunTikTokLiveCheck(false);
        tikTimer.Start();
        Shown += (s, e) =>
        {
            try
            {
                // When a login handle was given at start, it is saved, replies are turned on and
                // TikTok starts with its last argument set to true. The auto-connect handler above
                // stands aside whenever this handle is set.
                if (OpenTikTokLoginOnStart.Length == 0) return;
                SaveTikTokHandle(OpenTikTokLoginOnStart);
                // The box was filled before this save; it shows the handle now read.
                if (txtTikHandle != null) txtTikHandle.Text = LoadTikTokHandle();
                SaveTikTokSendReplies(true);
                StartBuiltInTikTok(OpenTikTokLoginOnStart, true, true);
            }
            catch { }
        };
        // TikTok is stopped before the session host shuts down, and each step's errors are caught
        // separately.
        FormClosed += (s, e) =>
        {
            try { StopBuiltInTikTok(); } catch { }
            try { tiktokSessionHost.Shutdown(); } catch { }
        };
        // Auto-save is hooked last, after the config has been loaded into the controls.
        HookAutoSave(tabs, subscriptionTab);
    }
}
