/*
 * Builds the event handlers and callbacks that the settings window wires to its controls; most
 * members are factories that capture a control, a value or a timer in a delegate. On tab selection
 * it fits the page, reapplies cues twice, and refreshes only the data that page shows. Background
 * work, such as album art download and model download progress, runs off the UI thread and reaches
 * the form through BeginInvoke. The overlay preview starts WebView2 once, and reports itself ready
 * only when navigation completes. Several delegates swallow exceptions, so a failed send, scroll
 * or status update never reaches the caller.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    private void HandleTabSelected(object s, EventArgs e)
    {
        if (tabs.SelectedTab != null) FitTab(tabs.SelectedTab);
        // Cues are applied once after the current message is processed, and again from a one-shot
        // timer 350 ms later that stops and disposes itself before calling ApplyCues, catching
        // layout that settles late.
        if (IsHandleCreated) BeginInvoke(new Action(() => ApplyCues()));

        System.Windows.Forms.Timer settle = new System.Windows.Forms.Timer { Interval = 350 };
        settle.Tick += (o, d) => { settle.Stop(); settle.Dispose(); ApplyCues(); };
        settle.Start();

        if (tabs.SelectedTab == questionsTab)
        {
            // The questions page and the FAQ answers page each move the FAQ editor onto themselves
            // before refreshing. The search box is cleared first so the refresh lists every
            // question.
            MoveFaqEditorToQuestions();
            if (txtFaqSearch != null) txtFaqSearch.Text = "";
            RefreshQuestions();
        }
        if (tabs.SelectedTab == faqAnswersPage) { MoveFaqEditorToFaqPage(); RefreshQuestions(); }
        if (tabs.SelectedTab == subscriptionTab) RefreshSubscriptionView();
        if (tabs.SelectedTab == aiTab) RefreshAiCredits();
        if (tabs.SelectedTab == platformsTab) RefreshPlatformStatus();
    }

    private void HandleTabChanged(object s, EventArgs e)
    {
        SyncHealthTimer();
        // Health checks run only when the health tab is selected and never in UI test mode;
        // SyncHealthTimer is called on every change.
        if (tabs.SelectedTab == healthTab && !UiTest) RunHealthChecks(false);
    }

    /// <summary>
    /// Exceptions from these async void Shown handlers are not caught here.
    /// </summary>
    private async void PersistSubscriptionOnFormShown(object s, EventArgs e)
    {
        await AutoCheckSubscription();
    }

    private async void ConsumeSetupOnFormShown(object s, EventArgs e)
    {
        await ConsumePendingSetup();
        // Then the hand-offs the setup wizard writes (pending-tiktok, -twitch, -license, -spotify).
        await InitAsyncTail();
    }

    private static Action OpenFolderAt(string path)
    {
        return () => ClipHandover.OpenInExplorer(path);
    }

    /// <summary>
    /// Returns a progress callback for one model download. basePct is where the bar starts and
    /// needCount divides the step's percent, so several downloads share one bar.
    /// </summary>
    private static Action<int, string> ModelDownloadProgress(Form f, Label lblStatus, ProgressBar bar, string model, int basePct, int needCount)
    {
        return delegate(int pct, string status)
        {
            try
            {
                // The callback can be called from a download thread, so the UI update is posted to
                // the form's thread; a failing BeginInvoke is ignored.
                f.BeginInvoke(new Action(delegate
                {
                    lblStatus.Text = "Downloading " + model + (pct >= 0 ? "  -  " + pct + "%" : "") + "   " + status;
                    // A negative pct means no percent is known, so the label shows only status and
                    // the bar is left unchanged. For example, basePct 50, pct 40 and needCount 2
                    // give 50 + 20 = 70, and the result is capped at 100.
                    if (pct >= 0) bar.Value = Math.Min(100, basePct + pct / needCount);
                }));
            }
            catch { }
        };
    }

    /// <summary>
    /// Send failures are swallowed so a chat error never breaks the now-playing flow that calls it.
    /// </summary>
    private static Action<string> TwitchNowPlayingSender(TwitchChat tw)
    {
        return delegate(string text)
        {
            try { tw.SendChat(text); } catch { }
        };
    }

    private static Action<string> TikTokNowPlayingSender(TikTokBuiltIn send)
    {
        return delegate(string text)
        {
            try { send.Deliver(text, "now-playing"); } catch { }
        };
    }

    private Action NowPlayingStatus(string name, string artist)
    {
        return delegate
        {
            SetBarStatus("Now playing: " + name + " by " + artist + ".");
        };
    }

    private void FetchArt(string trackUri, string url)
    {
        // The download runs on a pool thread and all errors are ignored, so missing art simply
        // leaves the overlay unchanged.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                byte[] bytes = DownloadArtBytes(url);
                // A null result or fewer than 512 bytes is treated as no art.
                if (bytes == null || bytes.Length < 512) return;
                OverlayArt.Set(bytes);
                // The track's art URL is published only while the overlay server is running; the
                // bytes are stored either way.
                if (OverlayServer.Running)
                    OverlayState.SetArtFor(trackUri, OverlayServer.BaseUrl() + "/art/current.jpg");
            }
            catch { }
        });
    }

    private static EventHandler TabAutoScrollOff(TabPage p)
    {
        return delegate { p.AutoScroll = false; };
    }

    private static EventHandler VisibleTabAutoScrollOff(TabPage p)
    {
        return delegate { if (p.Visible) p.AutoScroll = false; };
    }

    private EventHandler SettingsSectionResize(BufferedPanel host, Panel section)
    {
        return delegate
        {
            // The width is the host's client width minus the vertical scrollbar and 4 pixels, but
            // never less than SettingsFieldX. The min-size width of 0 keeps horizontal scrolling
            // off, while its height lets the host scroll the whole section.
            int width = Math.Max(SettingsFieldX, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            FitSection(section, width);
            try { host.AutoScrollMinSize = new Size(0, Math.Max(0, section.Height)); } catch { }
        };
    }

    private EventHandler VisibleSettingsSectionFit(TabPage p, BufferedPanel host, Panel section)
    {
        return delegate
        {
            if (!p.Visible) return;
            int width = Math.Max(SettingsFieldX, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            FitSection(section, width);
        };
    }

#if REPEATED_COPIES // A repeat of ResetSettingsScroll (ConfigEditor.NowPlayingAndLayout.cs holds the one that is called).
    private Action ResetSettingsScroll(bool resetVertical)
    {
        return delegate
        {
            // Each scroll reset is in its own try, so one failure does not skip the rest.
            try { settingsHost.AutoScrollPosition = new Point(0, 0); } catch { }
            try { settingsHost.HorizontalScroll.Value = settingsHost.HorizontalScroll.Minimum; } catch { }
            if (resetVertical)
            {
                try { settingsHost.VerticalScroll.Value = settingsHost.VerticalScroll.Minimum; } catch { }
            }
            if (settingsPages != null)
            {
                foreach (Panel page in settingsPages)
                {
                    // Pages are moved back to x = 0 always, and to y = 0 only when the vertical
                    // reset is asked for.
                    page.Left = 0;
                    if (resetVertical) page.Top = 0;
                }
            }
            HideSettingsHorizontalScroll();
        };
    }
#endif

    private EventHandler HelpTopicClick(string topic)
    {
        return delegate { ShowHelpTopic(topic); };
    }

    private EventHandler StreamerNameHelpUpdate(Label streamerNameHelp)
    {
        return delegate
        {
            // The text depends only on whether the normalized streamer name is empty.
            streamerNameHelp.Text = HostContextPolicy.NormalizeName(txtStreamerName.Text).Length == 0
                ? "No streamer name is set. Open Advanced > General > Streamer name to set the host identity; it is separate from the bot name and the AI persona. Stream Aid will not guess it."
                : "Advanced > General > Streamer name: this is the host identity used for questions about you or the streamer. It is separate from the bot name and the AI persona. Stream Aid will not guess if it is blank.";
        };
    }

    private EventHandler PersonaChanged(Label personaNote)
    {
        return delegate
        {
            // Index 7 of the persona list is the custom entry; only then is the free-text box
            // shown and focused.
            bool custom = cmbPersona.SelectedIndex == 7;
            txtPersona.Visible = custom;
            personaNote.Text = custom
                ? "Write the personality you want, in your own words."
                : "Pick a style, or choose Custom and write your own.";
            if (custom) txtPersona.Focus();
        };
    }

    private static EventHandler BrowseFolderClick(TextBox t)
    {
        return delegate
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK) t.Text = dialog.SelectedPath;
            }
        };
    }

    private static PaintEventHandler CardBorderPaint(Control card)
    {
        return delegate(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Theme.Border))
            {
                // Width - 1 and Height - 1 keep the pen's right and bottom edges inside the
                // control.
                e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            }
        };
    }

    private EventHandler UnmuteViewerClick(string name)
    {
        return delegate
        {
            ViewerTtsRuntime.Unmute(name);
            RefreshViewerTtsMutes();
            ScheduleAutoSave();
        };
    }

    private static Action ClipResultApplier(ConfigEditor editor, ClipResult result, bool toastOk, string toastError)
    {
        return delegate { editor.ApplyClipResult(result, toastOk, toastError); };
    }

    private EventHandler OverlayCopyReset(System.Windows.Forms.Timer reset)
    {
        return delegate
        {
            reset.Stop();
            reset.Dispose();
            // The button may not exist, so each label reset is null-checked.
            if (btnOverlayCopy != null) btnOverlayCopy.Text = "Copy URL";
        };
    }

    private Action WidgetLinkMade(string made)
    {
        return delegate
        {
            if (btnWidgetCopy != null)
            {
                btnWidgetCopy.Text = "Copy LIVE Studio link";
                btnWidgetCopy.Enabled = true;
            }
            if (lblWidgetStatus != null) lblWidgetStatus.Text = PublicWidget.Status;
            // An empty link means creation failed, so the widget status goes to the status bar and
            // nothing is copied.
            if (made.Length > 0)
            {
                if (txtWidgetUrl != null) txtWidgetUrl.Text = made;
                CopyWidgetUrlToClipboard(made);
            }
            else SetBarStatus(PublicWidget.Status);
        };
    }

    private EventHandler WidgetCopyReset(System.Windows.Forms.Timer reset)
    {
        return delegate
        {
            reset.Stop();
            reset.Dispose();
            if (btnWidgetCopy != null) btnWidgetCopy.Text = "Copy LIVE Studio link";
        };
    }

    private Action OverlayPreviewNavigated(CoreWebView2NavigationCompletedEventArgs args)
    {
        return delegate
        {
            // Success clears the error and marks the preview ready; failure stores a message.
            // Either way, ApplyOverlayEnabledState updates the controls.
            if (args.IsSuccess)
            {
                overlayPreviewReady = true;
                overlayPreviewError = "";
            }
            else
            {
                overlayPreviewReady = false;
                overlayPreviewError = "the preview page did not load";
            }
            ApplyOverlayEnabledState();
        };
    }

    private async void InitOverlayPreview()
    {
        if (UiTest) return;
        // Setting overlayPreviewStarted before the first await makes any later call return early,
        // including after a failure, so the preview is set up at most once per form.
        if (overlayPreview == null || overlayPreviewStarted || !OverlayServer.Running) return;
        if (!Visible) return;
        overlayPreviewStarted = true;

        try
        {
            // Environment variables in dataDir are expanded; the browser profile lives in
            // overlay/preview-wv2 under it.
            string root = System.Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim());
            string browserDir = Path.Combine(root, "overlay", "preview-wv2");
            Directory.CreateDirectory(browserDir);

            // The preview browser starts muted, and autoplay requires user activation.
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                "--mute-audio --autoplay-policy=document-user-activation-required");

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, browserDir, options);
            await overlayPreview.EnsureCoreWebView2Async(env);
            // 0.5 * 38 / 60 gives a zoom of about 0.317; if setting it fails, the default zoom is
            // kept.
            try { overlayPreview.ZoomFactor = 0.5 * 38.0 / 60.0; } catch { }

            overlayPreview.CoreWebView2.IsMuted = true;
            overlayPreview.CoreWebView2.Settings.AreDevToolsEnabled = false;
            overlayPreview.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The handler subscribed here is expected to post OverlayPreviewNavigated, which sets
            // the ready state.
            overlayPreview.CoreWebView2.NavigationCompleted += OverlayPreviewNavigationCompleted;
            // Don't claim the preview is live until NavigationCompleted.
            overlayPreviewReady = false;
            overlayPreviewError = "";
            NavigateOverlayPreview();
            ApplyOverlayEnabledState();
        }
        catch (Exception ex)
        {
            // Any setup failure hides the preview, the caption and the frame, and shows the
            // exception message in the unavailable label.
            overlayPreviewError = ex.Message;
            overlayPreviewReady = false;
            try { overlayPreview.Visible = false; } catch { }
            if (lblOverlayPreviewUnavailable != null)
            {
                lblOverlayPreviewUnavailable.Text = "Preview unavailable: " + ex.Message;
                // The label height is the wrapped text height at 660 pixels wide plus 2, and at
                // least 20.
                lblOverlayPreviewUnavailable.Height = Math.Max(20,
                    TextRenderer.MeasureText(lblOverlayPreviewUnavailable.Text,
                        lblOverlayPreviewUnavailable.Font,
                        new Size(660, 4000),
                        TextFormatFlags.WordBreak).Height + 2);
                lblOverlayPreviewUnavailable.Visible = true;
            }
            if (lblOverlayPreviewCaption != null) lblOverlayPreviewCaption.Visible = false;
            if (overlayPreviewFrame != null) overlayPreviewFrame.Visible = false;
            // The overlay URL is still shown, because the server can run without the preview.
            if (lblOverlayStatus != null && OverlayServer.Running)
                lblOverlayStatus.Text = "Overlay is running at " + OverlayServer.BaseUrl()
                    + "/overlay (preview unavailable: no WebView2)";
            ApplyOverlayEnabledState();
        }
    }

    private EventHandler LogSectionShown(Panel p)
    {
        return delegate
        {
            // Log and about content load only when the section becomes visible, not on every
            // visibility change.
            if (p.Visible)
            {
                RefreshLogCard();
                LoadRecentLog();
            }
        };
    }

    private EventHandler AboutSectionShown(Panel p)
    {
        return delegate { if (p.Visible) RefreshAboutSection(); };
    }

    private EventHandler LocalFallbackChanged(Action syncFallback)
    {
        return delegate
        {
            // The fallback is synced before the save is scheduled and before controls are updated,
            // so both see the new value.
            syncFallback();
            ScheduleAutoSave();
            UpdateLocalFallbackControls();
        };
    }

    private static EventHandler ToggleDisclosure(DisclosureArrow arrow, FlowLayoutPanel body)
    {
        return delegate
        {
            // The arrow's state follows the body's new visibility, and Invalidate repaints it.
            body.Visible = !body.Visible;
            arrow.Open = body.Visible;
            arrow.Invalidate();
        };
    }

    private EventHandler AiPageShownLayout(TabPage p)
    {
        return delegate { if (p.Visible) LayoutAiPage(); };
    }

    private static EventHandler DisclosureArrowClick(DisclosureArrow arrow)
    {
        return delegate { arrow.FireClick(); };
    }

    private EventHandler StartBoxShown(TextBox self)
    {
        return delegate { if (self.Visible) ShowStart(self); };
    }

    private static Action AiProblemStatus(ConfigEditor f, string text)
    {
        return delegate
        {
            try { f.SetBarStatus("AI problem: " + (text ?? "the answer failed")); } catch { }
        };
    }

    private static Action LicenceRefusedStatus(ConfigEditor f)
    {
        return delegate
        {
            try { f.SetBarStatus("Licence refused - the AI is using the local model"); } catch { }
        };
    }

    private EventHandler SelectPageClick(UiPage page)
    {
        return delegate { tabs.SelectedTab = page.Page; };
    }

    private EventHandler SelectTabIndexClick(int idx)
    {
        return delegate { tabs.SelectedIndex = idx; };
    }

    private EventHandler DashboardHeaderResize(Panel header)
    {
        return delegate
        {
            int width = header.ClientSize.Width;
            // Headers under 700 pixels are narrow: they are 136 tall and put the refreshed label
            // on its own row at y 98, x 17. Wider headers are 112 tall and share row 76 with the
            // ready label.
            bool narrow = width < 700;
            header.Height = narrow ? 136 : 112;
            // Buttons are chained right to left: customize sits 14 pixels from the right edge, and
            // chat and refresh each sit 8 pixels left of their neighbour, falling back to the
            // header edge when a neighbour is missing. Each stays at least 16 from the left.
            if (dashboardCustomizeButton != null)
                dashboardCustomizeButton.Left = Math.Max(16, width - dashboardCustomizeButton.Width - 14);
            if (dashboardChatButton != null)
                dashboardChatButton.Left = Math.Max(16, (dashboardCustomizeButton != null ? dashboardCustomizeButton.Left : width) - dashboardChatButton.Width - 8);
            if (dashboardRefreshButton != null)
                dashboardRefreshButton.Left = Math.Max(16, (dashboardChatButton != null ? dashboardChatButton.Left
                    : dashboardCustomizeButton != null ? dashboardCustomizeButton.Left : width) - dashboardRefreshButton.Width - 8);
            if (lblDashboardReady != null) lblDashboardReady.Top = 76;
            if (lblDashboardRefreshed != null)
            {
                lblDashboardRefreshed.Top = narrow ? 98 : 76;
                // The left position is width - 460 clamped to 17..260; for example, 1000 gives 260
                // and 710 gives 250.
                lblDashboardRefreshed.Left = narrow ? 17 : Math.Max(17, Math.Min(260, width - 460));
            }
        };
    }

    private Action RestoreFromChat(bool restoreCollapsed)
    {
        return delegate
        {
            // The delegate may run after the form closes, so it does nothing once disposed.
            if (IsDisposed) return;
            if (restoreCollapsed && split != null)
            {
                // Showing Panel2 brings back the test panel and hides the footer bar.
                split.Panel2Collapsed = false;
                if (testPanel != null) testPanel.Visible = true;
                if (footerBar != null) footerBar.Visible = false;
            }
            SetDashboardChatCompact(false, false);
        };
    }

    private static PaintEventHandler LeftEdgePaint(Panel panel)
    {
        return delegate(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Theme.Border))
            {
                e.Graphics.DrawLine(pen, 0, 0, 0, panel.Height);
            }
        };
    }

    private static EventHandler CustomFlowResize(Panel scroll, FlowLayoutPanel flow)
    {
        return delegate
        {
            // The flow stays at least 120 wide and leaves room for the vertical scrollbar, and
            // horizontal scrolling is turned off after the fit.
            flow.Width = Math.Max(120, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            FitCustomFlow(flow);
            flow.HorizontalScroll.Enabled = false;
        };
    }

    private EventHandler DashboardWidgetToggle(DashboardWidgetDefinition def, CheckBox cb)
    {
        return delegate
        {
            // dashboardPanelSyncing suppresses the handler while checkboxes are being set from the
            // grid.
            if (dashboardPanelSyncing || dashboardGrid == null) return;
            dashboardGrid.SetWidgetVisible(def.Id, cb.Checked);
            // If the grid still shows the widget as visible after a hide request, the box is
            // re-checked so it matches the grid.
            if (!cb.Checked && dashboardGrid.CurrentLayout.Find(def.Id) != null && dashboardGrid.CurrentLayout.Find(def.Id).Visible)
                cb.Checked = true;
        };
    }
}
