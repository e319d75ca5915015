/*
 * Drives the dashboard page of the settings window. It sizes the scrollable widget grid and builds
 * the right-hand customize panel, whose checkboxes and preset box edit the grid's current layout;
 * that layout is then saved, cancelled or reset. BuildDashboardData gathers engine status,
 * overlay, song-queue and checkbox state into one DashboardData, and the dashboard's music and
 * toggle actions call back into this form, doing slow work on the thread pool and returning to the
 * UI thread through BeginInvoke. Cloud answer failures become a CloudFailureInfo read from static
 * fields on CPHInline and are posted as JSON at most once per ten minutes, except licence
 * refusals, with a file recording the last successful send. A shared dashboardPanelSyncing flag
 * stops checkbox events from writing back into the grid while the panel is being filled from it.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Drawing;using System.IO;using System.Reflection;using System.Runtime.InteropServices;using System.Text;using System.Web;using System.Web.Script.Serialization;using System.Windows.Forms;using System.Diagnostics;using System.IO.Compression;using System.Threading;using System.Xml;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class ConfigEditor : Form {
    /// <summary>
    /// Fits the grid to the scroll host's width and gives it at least MinimumGridHeight, reserving
    /// room for the vertical scrollbar when the content is taller than the viewport. For example,
    /// with a 600x400 host and a minimum height of 700, contentHeight is 700, which exceeds 400, so
    /// the width becomes 600 minus the scrollbar width. The width never drops below 240. The
    /// dashboardLayoutBusy flag makes calls that arrive while these size changes are being applied
    /// return at once.
    /// </summary>
    internal void LayoutDashboardGrid()
    {
        if (dashboardGrid == null || dashboardScrollHost == null) return;
        if (dashboardLayoutBusy) return;
        int contentHeight = Math.Max(dashboardScrollHost.ClientSize.Height, dashboardGrid.MinimumGridHeight);
        int gridWidth = dashboardScrollHost.ClientSize.Width;
        if (contentHeight > dashboardScrollHost.ClientSize.Height) gridWidth -= SystemInformation.VerticalScrollBarWidth;
        if (gridWidth < 240) gridWidth = 240;
        dashboardLayoutBusy = true;
        try {
            if (dashboardGrid.Width != gridWidth) dashboardGrid.Width = gridWidth;
            if (dashboardGrid.Height != contentHeight) dashboardGrid.Height = contentHeight;
            // A zero width in AutoScrollMinSize means the host only ever scrolls vertically; the
            // height matches the grid so the whole grid can be scrolled into view.
            dashboardScrollHost.AutoScrollMinSize = new System.Drawing.Size(0, contentHeight);
        } finally { dashboardLayoutBusy = false; }
    }
    internal void DashboardNavigate(string page) { SelectPage(page); }
    /// <summary>
    /// Builds the customize panel, which starts hidden and is shown by ToggleDashboardCustomize.
    /// Each checkbox carries its widget id or setting key in Tag, and its handler reads that Tag
    /// rather than the loop variable.
    /// </summary>
    Panel BuildDashboardCustomPanel()
    {
        Panel p = new Panel { Dock = DockStyle.Right, Width = 224, Visible = false, BackColor = Theme.Card, Padding = new Padding(10) };
        // Draws a one-pixel border line down the left edge to separate the panel from the grid.
        p.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, 0, 0, p.Height); };
        Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Card, Padding = new Padding(0) };
        // Layout uses fixed metrics, not docked Width+Fill FlowLayout (that free-falls in WinForms 4).
        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = false, BackColor = Theme.Card, Padding = new Padding(0), Height = 20, Width = 180 };
        scroll.Controls.Add(flow); scroll.Resize += delegate { FitCustomFlow(flow); };
        flow.Controls.Add(new Label { Text = "Widgets", AutoSize = true, Font = Theme.Section, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 6) });
        foreach (DashboardWidgetDefinition def in DashboardLayout.Definitions)
        {
            DashboardWidgetDefinition d = def;
            CheckBox cb = new CheckBox { Text = d.Title, AutoSize = false, Width = 160, Height = 22, AutoEllipsis = true, Font = Theme.Body, ForeColor = Theme.Text, Tag = d.Id, Margin = new Padding(0, 1, 0, 1) };
            // Events raised while SyncDashboardPanel is setting Checked are ignored, so filling
            // the panel never writes back into the layout.
            cb.CheckedChanged += delegate { if (!dashboardPanelSyncing && dashboardGrid != null) dashboardGrid.SetWidgetVisible((string)cb.Tag, cb.Checked); };
            dashboardWidgetChecks.Add(cb); flow.Controls.Add(cb);
        }
        flow.Controls.Add(new Label { Text = "Important settings", AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.Text, Margin = new Padding(0, 10, 0, 2) });
        flow.Controls.Add(new Label { Text = "Choose the rows shown in the settings card. Local AI stays off unless enabled under Answers > AI.", AutoSize = false, Width = 190, Height = 42, Font = Theme.Helper, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 2) });
        foreach (string sk in DashboardLayout.SettingKeys)
        {
            string key = sk;
            CheckBox cb = new CheckBox { Text = DashboardLayout.SettingLabel(key), AutoSize = false, Width = 160, Height = 22, AutoEllipsis = true, Font = Theme.Body, ForeColor = Theme.Text, Tag = key, Margin = new Padding(0, 1, 0, 1) };
            cb.CheckedChanged += delegate { if (!dashboardPanelSyncing && dashboardGrid != null) dashboardGrid.SetSettingVisible((string)cb.Tag, cb.Checked); };
            dashboardSettingChecks.Add(cb); flow.Controls.Add(cb);
        }
        flow.Controls.Add(new Label { Text = "Preset", AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.Text, Margin = new Padding(0, 10, 0, 2) });
        dashboardPreset = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body, Margin = new Padding(0, 0, 0, 8) };
        dashboardPreset.Items.AddRange(new object[] { "Default", "Minimal", "Live-focused", "Setup-focused" }); dashboardPreset.SelectedIndex = 0;
        // After a preset is applied, the panel is resynced so the checkboxes show the visibility
        // the preset chose.
        dashboardPreset.SelectedIndexChanged += delegate { if (dashboardPanelSyncing || dashboardGrid == null) return; dashboardGrid.ApplyPreset(Convert.ToString(dashboardPreset.SelectedItem)); SyncDashboardPanel(); };
        flow.Controls.Add(dashboardPreset);
        // Save passes true so a successful save also closes the customize panel.
        Button save = Theme.Primary("Save layout", 160); save.Height = 30; save.Margin = new Padding(0, 2, 0, 4); save.Click += delegate { SaveDashboardLayout(true); }; flow.Controls.Add(save);
        Button cancel = Theme.Secondary("Cancel", 160); cancel.Height = 30; cancel.Margin = new Padding(0, 0, 0, 4); cancel.Click += delegate { CancelDashboardLayout(); }; flow.Controls.Add(cancel);
        Button reset = Theme.Secondary("Reset to default", 160); reset.Height = 30; reset.Margin = new Padding(0, 0, 0, 4); reset.Click += delegate { ResetDashboardLayout(); }; flow.Controls.Add(reset);
        flow.Controls.Add(new Label { Text = "Presets change layout only. They never change stream settings or live data.", AutoSize = false, Width = 190, Height = 48, Font = Theme.Helper, ForeColor = Theme.Muted, Margin = new Padding(0, 4, 0, 0) });
        p.Controls.Add(scroll);
        // Exact height (fields are not docked to Width).
        FitCustomFlow(flow);
        return p;
    }
    /// <summary>
    /// The chat counts as visible when the split's second panel is not collapsed. The button text
    /// and its accessible name and description all follow that one test.
    /// </summary>
    void UpdateDashboardChatButton()
    {
        if (dashboardChatButton == null) return;
        bool visible = split != null && !split.Panel2Collapsed;
        dashboardChatButton.Text = visible ? "Hide chat" : "Show chat";
        dashboardChatButton.AccessibleName = visible ? "Hide Test Chat" : "Show Test Chat";
        dashboardChatButton.AccessibleDescription = visible ? "Hides the private Test Chat panel on every page. Nothing is sent." : "Shows the private Test Chat panel on every page. Nothing is sent.";
        UpdateTestChatButton();
    }
    /// <summary>
    /// Either hides the test panel when the split's chat pane is collapsed, or shows it and sizes
    /// the pane. Relayout is optional so callers can batch several changes before one layout pass.
    /// </summary>
    void SetDashboardChatCompact(bool compact, bool relayout = true)
    {
        if (split == null) return;
        ApplyTestChatCompact(compact);
        if (split.Panel2Collapsed)
        {
            // One panel, one close. Keeping a second closed chat here just gives the
            // keyboard another false stop and teaches the wrong command.
            if (testPanel != null) testPanel.Visible = false;
            if (relayout && dashboardScrollHost != null) { dashboardScrollHost.PerformLayout(); LayoutDashboardGrid(); }
            UpdateDashboardChatButton();
            return;
        }
        if (testPanel != null) testPanel.Visible = true;
        // Compact mode uses a fixed 170 px. Otherwise chatHeight is clamped to 180..360; for
        // example, a chatHeight of 500 gives 360, and on a 900 px split the distance becomes 540.
        int target = compact ? Theme.DashboardChatHeight : Math.Max(180, Math.Min(360, chatHeight));
        // The minimum size is set before the distance, so the new distance is checked against the
        // matching limit.
        split.Panel2MinSize = compact ? 140 : Theme.DrawerHeight;
        // SplitterDistance throws when the value falls outside the range the panel minimums allow,
        // for example on a very short window. The distance is also kept at least SettingsFieldX.
        try { split.SplitterDistance = Math.Max(SettingsFieldX, split.Height - target); }
        catch { /* Final layout below restores the visible chat and clamps its position. */ }
        if (relayout)
        {
            if (dashboardScrollHost != null) { dashboardScrollHost.PerformLayout(); LayoutDashboardGrid(); }
            if (dashboardGrid != null) dashboardGrid.PerformLayout();
        }
        UpdateDashboardChatButton();
    }
    /// <summary>
    /// Does nothing to a collapsed chat. A visible chat is switched to compact size rather than
    /// hidden. The button labels are refreshed in both cases.
    /// </summary>
    void AutoCollapseDashboardChat()
    {
        if (split == null) return;
        if (!split.Panel2Collapsed) SetDashboardChatCompact(true, true);
        UpdateDashboardChatButton(); UpdateTestChatButton();
    }
    /// <summary>
    /// Sums each child's height plus its top and bottom margins, plus 4, with a floor of 20. For
    /// example, three 22 px checkboxes with 1 px margins give 4 + 3*24 = 76.
    /// </summary>
    static void FitCustomFlow(FlowLayoutPanel flow)
    {
        if (flow == null) return;
        int total = 4;
        foreach (Control c in flow.Controls) total += c.Height + c.Margin.Top + c.Margin.Bottom;
        flow.Height = Math.Max(20, total);
    }
    /// <summary>
    /// Flips the panel's visibility and puts the grid into or out of customize mode. It then forces
    /// layout and an immediate repaint, so the grid narrows or widens while the panel appears or
    /// disappears. The panel is resynced only when it opens.
    /// </summary>
    void ToggleDashboardCustomize()
    {
        if (dashboardGrid == null || dashboardCustomPanel == null) return;
        bool show = !dashboardCustomPanel.Visible;
        dashboardCustomPanel.Visible = show;
        dashboardGrid.SetCustomizeMode(show);
        if (dashboardCustomizeButton != null) dashboardCustomizeButton.Text = show ? "Done" : "Customize";
        if (dashboardTab != null) dashboardTab.PerformLayout();
        LayoutDashboardGrid(); dashboardScrollHost.PerformLayout(); dashboardGrid.PerformLayout();
        dashboardScrollHost.Invalidate(true); dashboardGrid.Invalidate(true);
        dashboardScrollHost.Update(); dashboardGrid.Refresh();
        if (show) SyncDashboardPanel();
    }
    /// <summary>
    /// Fills the checkboxes from CurrentLayout. A widget box is checked only when its id is found
    /// and marked Visible. The flag is cleared in finally so an exception cannot leave the panel
    /// permanently ignoring clicks.
    /// </summary>
    void SyncDashboardPanel()
    {
        if (dashboardGrid == null || dashboardGrid.CurrentLayout == null) return;
        dashboardPanelSyncing = true;
        try
        {
            foreach (CheckBox cb in dashboardWidgetChecks) { string id = Convert.ToString(cb.Tag); DashboardWidgetState st = dashboardGrid.CurrentLayout.Find(id); cb.Checked = st != null && st.Visible; }
            foreach (CheckBox cb in dashboardSettingChecks) cb.Checked = dashboardGrid.CurrentLayout.IsSettingVisible(Convert.ToString(cb.Tag));
            if (dashboardPreset != null)
            {
                string active = "Default"; if (dashboardPreset.SelectedIndex >= 0) active = Convert.ToString(dashboardPreset.SelectedItem);
                if (active.Length == 0) dashboardPreset.SelectedIndex = 0;
            }
        }
        finally { dashboardPanelSyncing = false; }
    }
    /// <summary>
    /// Writes the layout under DashboardDataDirectory. MarkSaved runs only on success, and on
    /// failure the panel stays open so the edits are not lost from view.
    /// </summary>
    void SaveDashboardLayout(bool close)
    {
        if (dashboardGrid == null) return;
        if (dashboardGrid.CurrentLayout.Save(DashboardDataDirectory())) {
            dashboardGrid.MarkSaved(); SetBarStatus("Dashboard layout saved.");
            if (close && dashboardCustomPanel != null && dashboardCustomPanel.Visible) ToggleDashboardCustomize();
        } else SetBarStatus("Could not save the dashboard layout.");
    }
    /// <summary>
    /// Restores the last saved layout, resyncs the checkboxes, then closes the panel if it is open.
    /// </summary>
    void CancelDashboardLayout()
    {
        if (dashboardGrid == null) return;
        dashboardGrid.RestoreSaved(); SyncDashboardPanel();
        if (dashboardCustomPanel != null && dashboardCustomPanel.Visible) ToggleDashboardCustomize();
        SetBarStatus("Dashboard layout changes cancelled.");
    }
    /// <summary>
    /// MarkSaved runs before the write is attempted, so the default becomes the baseline for Cancel
    /// even when the file cannot be saved. The status line reports which of those two outcomes
    /// happened.
    /// </summary>
    void ResetDashboardLayout()
    {
        if (dashboardGrid == null) return;
        dashboardGrid.ResetDefault(); dashboardGrid.MarkSaved();
        if (dashboardGrid.CurrentLayout.Save(DashboardDataDirectory())) SetBarStatus("Dashboard layout reset to the approved default."); else SetBarStatus("Dashboard layout reset for this session; it could not be saved.");
        SyncDashboardPanel();
    }
    /// <summary>
    /// Gathers the snapshot the dashboard widgets draw. Any exception is swallowed and the partly
    /// filled object is still returned, so fields set before the failure keep their values.
    /// </summary>
    internal DashboardData BuildDashboardData()
    {
        DashboardData d = new DashboardData();
        try {
            List<FeatureStatus> statuses = Engine != null ? Engine.StatusSnapshot() : null;
            // An empty or missing engine snapshot falls back to a copy of lastStatuses, so the
            // widgets are not left blank between checks.
            if (statuses == null || statuses.Count == 0) statuses = new List<FeatureStatus>(lastStatuses ?? new List<FeatureStatus>());
            d.Status = statuses; d.Activity = ConfigEditor.EngineEvents.Recent(8); d.Overlay = OverlayState.Get() ?? new OverlaySnapshot(); d.ArtKey = d.Overlay.Uri ?? ""; d.ArtBytes = OverlayArt.Bytes();
            d.SpotifyConnected = SpotifyAuth.IsConnected(DashboardDataDirectory()); d.SongRequestsOn = chkSpotifyOn != null && chkSpotifyOn.Checked; d.ClipsOn = chkClipsOn != null && chkClipsOn.Checked;
            d.ViewerMemoryOn = chkMemoryOn != null && chkMemoryOn.Checked; d.ViewerTtsOn = chkViewerTtsOn != null && chkViewerTtsOn.Checked; d.OverlayOn = OverlayServer.Running;
            d.TwitchLine = DashboardStatusText("Twitch"); d.TikTokLine = DashboardStatusText("TikTok"); d.SpotifyLine = d.SpotifyConnected ? (d.SongRequestsOn ? "connected - requests on" : "connected - requests off") : "not connected"; d.OverlayLine = d.OverlayOn ? "running" : "off";
            // When no AI status has text yet, the Cloud status is tried instead. This relies on
            // DashboardStatusText returning exactly "Not checked yet." in that case.
            d.AiLine = DashboardStatusText("AI"); if (d.AiLine == "Not checked yet.") d.AiLine = DashboardStatusText("Cloud"); d.LastClip = lastClipResult ?? "";
            // The memory depth is formatted with the invariant culture. "3" is shown when the
            // depth control has not been created.
            d.MemoryLine = d.ViewerMemoryOn ? "On - depth " + (numMemoryDepth != null ? numMemoryDepth.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "3") : "Off - direct questions stay fresh";
            // A subscription load failure is caught here on its own, so it only affects the
            // credits line and not the rest of the data.
            try { SubscriptionClient.State sub = SubscriptionClient.Load(QuestionsDataFolder()); d.CreditsLine = sub != null ? "Credits: " + sub.CreditsRemaining + " remaining" : "Subscription not loaded."; } catch { d.CreditsLine = "Subscription not loaded."; }
            d.SpokenLine = "Answers spoken: " + (chkTtsOn != null && chkTtsOn.Checked ? "On" : "Off") + "  |  Viewer TTS: " + (d.ViewerTtsOn ? "On" : "Off");
            d.LocalAiLine = "Local AI: " + (chkOllamaOn != null && chkOllamaOn.Checked ? "On" : "Off") + "  |  " + d.AiLine; d.UpdateLine = "Use Help > Check for updates.";
            // The header labels are refreshed on every data build, so readiness tracks the same
            // snapshot the widgets draw.
            UpdateDashboardHeader(d);
            List<SpotifyCommands.QueueRequest> queue = SpotifyCommands.LoadQueueMirror(); d.QueueCount = queue != null ? queue.Count : 0;
            // Only the first queued request is summarised, as "Name by Artist", together with its
            // requester; missing fields become empty text.
            if (queue != null && queue.Count > 0) { d.QueueFirst = (queue[0].Name ?? "") + " by " + (queue[0].Artist ?? ""); d.QueueRequester = queue[0].User ?? ""; }
        } catch { /* Empty data simply shows the widget waiting state. */ }
        return d;
    }
    /// <summary>
    /// Uses the highest status Level and the number of statuses at level 2 or above. For example,
    /// levels 1, 2, 2 give a maximum of 2 and a count of 2, shown as "Readiness: 2 checks" in
    /// warning colour; any level 3 shows "action needed" instead. Null entries are skipped.
    /// </summary>
    void UpdateDashboardHeader(DashboardData d)
    {
        if (lblDashboardReady == null || lblDashboardRefreshed == null) return;
        int level = 0, count = 0;
        if (d != null && d.Status != null) foreach (FeatureStatus s in d.Status) { if (s == null) continue; if (s.Level >= 2) count++; if (s.Level > level) level = s.Level; }
        if (d == null || d.Status == null || d.Status.Count == 0) { lblDashboardReady.Text = "Readiness: waiting for status"; lblDashboardReady.ForeColor = Theme.Muted; }
        else if (level >= 3) { lblDashboardReady.Text = "Readiness: action needed"; lblDashboardReady.ForeColor = Theme.ErrText; }
        else if (level >= 2) { lblDashboardReady.Text = "Readiness: " + count + " check" + (count == 1 ? "" : "s"); lblDashboardReady.ForeColor = Theme.WarnText; }
        else { lblDashboardReady.Text = "Readiness: ready"; lblDashboardReady.ForeColor = Theme.OkText; }
        // DateTime.MinValue in dashboardStatusAt means no status refresh has happened yet.
        lblDashboardRefreshed.Text = "Status refreshed: " + (dashboardStatusAt == DateTime.MinValue ? "not yet" : dashboardStatusAt.ToString("HH:mm:ss"));
    }
    /// <summary>
    /// Prefers a fresh engine snapshot and falls back to lastStatuses if that throws. It returns
    /// the text of the first status whose Name contains the given word, ignoring case, so list
    /// order decides between several matches. A matching status with empty text gives the same
    /// reply as no match at all.
    /// </summary>
    string DashboardStatusText(string name)
    {
        List<FeatureStatus> current = lastStatuses;
        if (Engine != null) { try { current = Engine.StatusSnapshot(); } catch { current = lastStatuses; } }
        if (current != null) foreach (FeatureStatus s in current) { if (s == null) continue; if ((s.Name ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return string.IsNullOrEmpty(s.Text) ? "Not checked yet." : s.Text; }
        return "Not checked yet.";
    }
    /// <summary>
    /// Index 0..4 maps to song requests, clips, viewer memory, viewer TTS and overlay; any other
    /// index does nothing. A toggle schedules an autosave and then refreshes the grid's data.
    /// </summary>
    internal void DashboardToggleSetting(int index)
    {
        CheckBox cb = null;
        if (index == 0) cb = chkSpotifyOn; else if (index == 1) cb = chkClipsOn; else if (index == 2) cb = chkMemoryOn; else if (index == 3) cb = chkViewerTtsOn; else if (index == 4) cb = chkOverlayOn;
        if (cb == null) return; cb.Checked = !cb.Checked; ScheduleAutoSave(); if (dashboardGrid != null) dashboardGrid.RefreshData();
    }
    /// <summary>
    /// Works like the index overload but selects the checkbox by layout key. Unknown keys are
    /// ignored.
    /// </summary>
    internal void DashboardToggleSetting(string key)
    {
        CheckBox cb = null;
        if (key == "song-requests") cb = chkSpotifyOn; else if (key == "clips") cb = chkClipsOn; else if (key == "viewer-memory") cb = chkMemoryOn; else if (key == "viewer-tts") cb = chkViewerTtsOn; else if (key == "overlay") cb = chkOverlayOn;
        if (cb != null) { cb.Checked = !cb.Checked; ScheduleAutoSave(); if (dashboardGrid != null) dashboardGrid.RefreshData(); }
    }
    /// <summary>
    /// The playing state is read on the UI thread before queueing, which picks pause when music is
    /// playing and resume otherwise. The music call runs on the thread pool, and its result text is
    /// posted back to the status bar, after which the grid refreshes.
    /// </summary>
    internal void DashboardPlayPause()
    {
        bool playing = false; try { OverlaySnapshot o = OverlayState.Get(); playing = o != null && o.Playing; } catch { }
        ThreadPool.QueueUserWorkItem(delegate { try { var bot = new CPHInline(); string msg = playing ? SpotifyCommands.SpotifyPause("Engine", "dashboard|owner", true, true) : SpotifyCommands.SpotifyResume("Engine", "dashboard|owner", true, true); this.BeginInvoke((Action)delegate { SetBarStatus(msg); if (dashboardGrid != null) dashboardGrid.RefreshData(); }); } catch (Exception ex) { try { this.BeginInvoke((Action)delegate { SetBarStatus("Music control failed: " + ex.Message); }); } catch { } } });
    }
    internal void DashboardSkip()
    {
        // The BeginInvoke in the catch is itself wrapped, so an error while reporting back to the
        // form cannot escape the worker thread.
        ThreadPool.QueueUserWorkItem(delegate { try { var bot = new CPHInline(); string msg = SpotifyCommands.SpotifySkip("Engine", "dashboard|owner", true, true); this.BeginInvoke((Action)delegate { SetBarStatus(msg); if (dashboardGrid != null) dashboardGrid.RefreshData(); }); } catch (Exception ex) { try { this.BeginInvoke((Action)delegate { SetBarStatus("Skip failed: " + ex.Message); }); } catch { } } });
    }
    void InitEngine()
    {
        Engine = new ConfigEditorEngine(this);
    }
    void BeginClipFromEngine()
    {
        // The Begin...FromEngine methods turn any exception into an "error" engine event instead
        // of letting it reach the engine.
        try { AskBot("clip", "Engine", true, true); }
        catch (Exception ex) { EngineEvents.Emit(new EngineEvent { Kind = "error", Text = ex.Message }); }
    }
    void BeginSkipFromEngine()
    {
        // The skip's reply text is emitted as an "answer" event from the viewer "Engine", with
        // null turned into an empty string.
        try { var bot = new CPHInline(); string res = SpotifyCommands.SpotifySkip("Engine", "dashboard|owner", true, true); EngineEvents.Emit(new EngineEvent { Kind = "answer", Platform = "Engine", Viewer = "Engine", Text = res ?? "", Level = 0 }); }
        catch (Exception ex) { EngineEvents.Emit(new EngineEvent { Kind = "error", Text = ex.Message }); }
    }
    void BeginVolumeFromEngine(int delta)
    {
        // The delta is formatted with the invariant culture, so -10 becomes the command "volume
        // -10".
        try { AskBot("volume " + delta.ToString(System.Globalization.CultureInfo.InvariantCulture), "Engine", true, true); }
        catch (Exception ex) { EngineEvents.Emit(new EngineEvent { Kind = "error", Text = ex.Message }); }
    }
    void BeginTestChatFromEngine(string question, string viewer, bool privileged)
    {
        // Test chat passes false where the other engine commands pass true, and the caller's
        // privileged flag is forwarded. A null viewer becomes "TestChat".
        try { AskBot(question, viewer ?? "TestChat", false, privileged); }
        catch (Exception ex) { EngineEvents.Emit(new EngineEvent { Kind = "error", Text = ex.Message }); }
    }
    /// <summary>
    /// Builds a report from the last-failure fields CPHInline keeps in static state, so it
    /// describes whichever failure was recorded last. The question text is copied only when
    /// IncludeQuestionInFailureReports is on.
    /// </summary>
    static CloudFailureInfo FailureFromBot()
    {
        CloudFailureInfo f = new CloudFailureInfo();
        f.Timestamp = DateTime.UtcNow.ToString("o");
        f.Version = Product.Version;
        f.Windows = Environment.OSVersion.VersionString;
        // When Current is null the subscription is loaded with an empty folder path. Any load
        // failure just leaves DeviceId at its default.
        try { SubscriptionClient.State st = SubscriptionClient.Load(Current != null ? Current.QuestionsDataFolder() : ""); f.DeviceId = st.DeviceId ?? ""; } catch { }
        f.Platform = CPHInline.LastFailurePlatform ?? "";
        f.Surface = CPHInline.LastFailureSurface ?? "";
        f.Kind = CPHInline.LastFailureKind ?? "";
        f.MessageLength = CPHInline.LastFailureMessageLength;
        f.Provider = CPHInline.LastFailureProvider ?? "";
        f.Status = CPHInline.LastFailureStatus;
        f.ErrorClass = CPHInline.LastFailureClass ?? "";
        f.ElapsedMs = CPHInline.LastFailureMs;
        f.RetryCount = CPHInline.LastFailureRetries;
        f.LocalFallback = CPHInline.LastFailureLocalAnswered;
        f.ShortLine = CPHInline.LastFailureShortLine;
        f.Engine = CPHInline.LastAnswerEngine;
        if (IncludeQuestionInFailureReports) f.QuestionText = CPHInline.LastQuestionText ?? "";
        return f;
    }
    /// <summary>
    /// Builds a manual diagnostic report with fixed Health labels and no error details, for reports
    /// the user starts without a failed answer.
    /// </summary>
    CloudFailureInfo NewHealthProblem()
    {
        CloudFailureInfo f = new CloudFailureInfo();
        f.Timestamp = DateTime.UtcNow.ToString("o");
        f.Version = Product.Version;
        f.Windows = Environment.OSVersion.VersionString;
        try { f.DeviceId = SubscriptionClient.Load(QuestionsDataFolder()).DeviceId ?? ""; } catch { }
        f.Platform = "Health"; f.Surface = "manual report"; f.Kind = "diagnostic"; f.Provider = "n/a"; f.ErrorClass = "none";
        return f;
    }
    /// <summary>
    /// Formats a report as aligned text lines. Empty fields get readable defaults, the HTTP status
    /// appears only when above zero, and the Question line states whether question text is
    /// included, never the text itself.
    /// </summary>
    static string FailureSummary(CloudFailureInfo f)
    {
        if (f == null) return "";
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Timestamp : " + f.Timestamp);
        sb.AppendLine("Version   : " + f.Version);
        sb.AppendLine("Windows   : " + f.Windows);
        sb.AppendLine("Device id : " + (f.DeviceId.Length > 0 ? f.DeviceId : "(unknown)") + "  (no token)");
        sb.AppendLine("Platform  : " + (f.Platform.Length > 0 ? f.Platform : "(unknown)") + " / " + (f.Surface.Length > 0 ? f.Surface : "chat"));
        sb.AppendLine("Kind      : " + (f.Kind.Length > 0 ? f.Kind : "ordinary question") + " / " + f.MessageLength + " characters");
        sb.AppendLine("Provider  : " + (f.Provider.Length > 0 ? f.Provider : "n/a"));
        sb.AppendLine("Error     : " + (f.ErrorClass.Length > 0 ? f.ErrorClass : "none") + (f.Status > 0 ? " (HTTP " + f.Status + ")" : ""));
        sb.AppendLine("Elapsed   : " + f.ElapsedMs + " ms, retries: " + f.RetryCount);
        sb.AppendLine("Fallback  : local answered=" + (f.LocalFallback ? "yes" : "no") + ", short line sent=" + (f.ShortLine ? "yes" : "no"));
        sb.AppendLine("Engine    : " + (f.Engine.Length > 0 ? f.Engine : "unknown"));
        sb.AppendLine("Question  : " + (IncludeQuestionInFailureReports ? "included by opt-in (sends what a viewer typed)" : "not included"));
        return sb.ToString();
    }
    internal static void ReportCloudFailure()
    {
        ConfigEditor f = Current;
        // The error event is emitted even when no window exists; only the report and the status
        // label need Current.
        EngineEvents.Emit(new EngineEvent { Kind = "error", Text = "Cloud answer failed", Level = 2 });
        if (f == null) return;
        // The report is kept in lastCloudFailure before sending, and the send runs on the thread
        // pool so the network call never blocks the caller.
        CloudFailureInfo info = FailureFromBot();
        lastCloudFailure = info;
        ThreadPool.QueueUserWorkItem(delegate { SendAnonymousFailure(info); });
        try { f.BeginInvoke((Action)delegate { f.ShowFailureNotice(info); f.lblStatus.Text = "Issue found - report sent (no personal data)."; f.lblStatus.ForeColor = Theme.ErrText; }); }
        catch { }
    }
    /// <summary>
    /// A licence refusal is either HTTP 403 or an error class of "licence", compared without regard
    /// to case.
    /// </summary>
    static bool IsLicenceRefusal(CloudFailureInfo f) { return f != null && (f.Status == 403 || string.Equals(f.ErrorClass, "licence", StringComparison.OrdinalIgnoreCase)); }
    static string ThrottlePath(ConfigEditor f)
    { try { return Path.Combine(f.QuestionsDataFolder(), "failure-report-last.txt"); } catch { return ""; } }
    /// <summary>
    /// Allows a send when there is no throttle file, when its contents do not parse, or when
    /// reading fails; otherwise a send needs ten minutes since the last success. For example, a
    /// last send at 12:00:00Z blocks a send at 12:09:59 and allows one at 12:10:00.
    /// </summary>
    static bool AnonymousAllowed(ConfigEditor f, CloudFailureInfo info)
    {
        if (IsLicenceRefusal(info)) return true; // Licence outages bypass the 10-minute throttle.
        try {
            string path = ThrottlePath(f);
            if (path.Length == 0 || !File.Exists(path)) return true;
            DateTime last;
            // RoundtripKind keeps the UTC kind of the "o" timestamp that SendAnonymousFailure
            // writes, so subtracting it from UtcNow compares like with like.
            if (!DateTime.TryParse(File.ReadAllText(path).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out last)) return true;
            return DateTime.UtcNow - last >= TimeSpan.FromMinutes(10);
        }
        catch { return true; }
    }
    static void SendAnonymousFailure(CloudFailureInfo info)
    {
        ConfigEditor f = Current;
        if (f == null || info == null) return;
        if (!AnonymousAllowed(f, info)) return;
        try {
            Dictionary<string, object> b = new Dictionary<string, object>();
            // An empty device id is replaced by a fixed string, so the JSON body always carries a
            // deviceId value.
            b["deviceId"] = info.DeviceId.Length > 0 ? info.DeviceId : "unknown-device-000000";
            b["timestamp"] = info.Timestamp;
            b["version"] = info.Version;
            b["windows"] = info.Windows;
            b["platform"] = info.Platform;
            b["surface"] = info.Surface;
            b["kind"] = info.Kind;
            b["messageLength"] = info.MessageLength;
            b["provider"] = info.Provider;
            b["status"] = info.Status;
            b["errorClass"] = info.ErrorClass;
            b["elapsedMs"] = info.ElapsedMs;
            b["retryCount"] = info.RetryCount;
            b["localFallback"] = info.LocalFallback;
            b["shortLine"] = info.ShortLine;
            // The question text is sent only if the opt-in is still on at send time and the
            // captured text is not empty.
            if (IncludeQuestionInFailureReports && !string.IsNullOrEmpty(info.QuestionText)) b["questionText"] = info.QuestionText;
            string json = new JavaScriptSerializer().Serialize(b);
            byte[] payload = Encoding.UTF8.GetBytes(json);
            string url = "https://api.assistant.example";
            // Any trailing slash on the base URL is trimmed before the path is appended, so the
            // request never contains a double slash.
            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + "/v1/diagnostic");
            // Five-second connect and read timeouts keep the worker thread from hanging. Redirects
            // are refused, and ContentLength is set before the body is written.
            wr.Method = "POST"; wr.ContentType = "application/json"; wr.UserAgent = "MelmeRio/1.0.1.98"; wr.Timeout = 5000; wr.ReadWriteTimeout = 5000; wr.AllowAutoRedirect = false; wr.ContentLength = payload.Length;
            using (Stream rs = wr.GetRequestStream()) rs.Write(payload, 0, payload.Length);
            // The throttle timestamp is written only after a response is read in full. GetResponse
            // throws on error statuses, so a failed send is swallowed without starting the
            // ten-minute wait.
            using (HttpWebResponse resp = (HttpWebResponse)wr.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { reader.ReadToEnd(); string path = ThrottlePath(f); if (path.Length > 0) File.WriteAllText(path, DateTime.UtcNow.ToString("o"), new System.Text.UTF8Encoding(false)); }
        } catch { }
    }
    internal string BuildLogTail(out int lineCount)
    {
        // This overload includes the TikTok log.
        return BuildLogTail(out lineCount, true);
    }

    // false keeps the raw log tail TikTok-free.
    internal string BuildLogTail(out int lineCount, bool includeTikTok)
    {
        // Takes the last 120 lines of each listed log that exists, in listed order, each under a
        // "--- name ---" header row. Every line goes through LogRedaction and then the handle
        // scrubber. A failed handle lookup does not stop the gathering.
        lineCount = 0;
        List<string> rows = new List<string>();
        string folder = QuestionsDataFolder();
        string tikHandle = "";
        try { tikHandle = LoadTikTokHandle(); } catch { }
        string[] names = includeTikTok
            ? new string[] { "bot_diag.log", "tiktok-builtin.log", "twitch.log" }
            : new string[] { "bot_diag.log", "twitch.log" };
        foreach (string name in names)
        {
            string path = Path.Combine(folder, name);
            if (!File.Exists(path)) continue;
            List<string> lines = ReadLogTail(path, 120);
            if (lines.Count == 0) continue;
            rows.Add("--- " + name + " ---");
            foreach (string line in lines) rows.Add(ScrubHandles(LogRedaction.ScrubLine(line), tikHandle));
        }
        // Only the last 200 rows overall are kept, headers included. For example, three files of
        // 120 lines give 363 rows, so keep is 163, lineCount is 200, and the earliest rows,
        // including the first header, are dropped.
        int keep = Math.Max(0, rows.Count - 200);
        lineCount = rows.Count - keep;
        return String.Join("\r\n", rows.GetRange(keep, lineCount).ToArray());
    }
}
