/*
 * Runs the settings window's background work and layout: a five-second UI timer polls Spotify
 * playback on a pool thread, publishes track, queue and cover art to the overlay, and announces
 * each new track once to whichever chat rooms are live. A separate routine checks whether a TikTok
 * handle is live and uses TikTokLiveRules to start, stop or retry the session. The rest builds the
 * settings pages, sizes their controls to the host width and keeps the scroll position sane. It
 * also converts persona and bot-profile choices between UI controls and stored values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// Used for messages the user asked for directly, so they show on the TikTok line and in the
    /// status bar.
    /// </summary>
    private void SetManualTikStatus(string text, Color colour)
    {
        SetTikStatus(text, colour);
        SetBarStatus(text);
    }

    /// <summary>
    /// Does nothing under UiTest and when a timer already exists, so repeated calls never stack
    /// timers. The Windows Forms timer ticks on the UI thread, and CheckNowPlaying moves the slow
    /// work onto a pool thread.
    /// </summary>
    private void StartNowPlayingWatch()
    {
        if (UiTest) return;
        if (nowPlayingTimer != null) return;
        nowPlayingTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        nowPlayingTimer.Tick += (sender, e) => { CheckNowPlaying(); };
        nowPlayingTimer.Start();
    }

    // Dual-platform announce. Each argument names one dispatch target; a
    // missing target is simply skipped.
    internal static void AnnounceNowPlaying(string line, Action<string> twitchSend, Action<string> tiktokSend)
    {
        // A null action skips that platform; when both are given, Twitch is sent first.
        if (twitchSend != null) twitchSend(line);
        if (tiktokSend != null) tiktokSend(line);
    }

    // Builds the chat line under a 240-character ceiling:
    //   "Now playing: <track> by <artist> - requested by @<user>"
    // The track is shortened first; if the line is still too long the
    // artist is shortened as well.
    private static string NowPlayingLine(string name, string artist, string user)
    {
        // The requester passes through SpotifyMessagePolicy.Requester first; an empty result drops
        // the whole " - requested by @" tail. Example: artist "Adele" and user "sam" give an
        // artist part of 9 characters and a tail of 20, so room = 240 - 13 - 9 - 20 = 198; a
        // 250-character title is then clipped with a limit of 195.
        user = SpotifyMessagePolicy.Requester(user);
        string tail = string.IsNullOrEmpty(user) ? "" : (" - requested by @" + user);
        const string head = "Now playing: ";
        string artistPart = " by " + (artist ?? "").Trim();
        int room = 240 - head.Length - artistPart.Length - tail.Length;
        string track = (name ?? "Unknown track").Trim();
        if (track.Length > room)
            track = room > 4 ? TruncateSafeText(track, Math.Max(4, room - 3)) : "Track";
        string line = head + track + artistPart + tail;
        if (line.Length > 240)
        {
            string t = (artist ?? "").Trim();
            int over = line.Length - 240;
            // The artist is clipped by exactly the overflow, and only when it is more than two
            // characters longer than that overflow.
            if (t.Length > over + 2) t = TruncateSafeText(t, t.Length - over);
            line = head + track + " by " + t + tail;
        }
        return line;
    }

    private static string TruncateSafeText(string s, int max)
    {
        return SafeText.Clip(s, max);
    }

    private void CheckNowPlaying()
    {
        // The busy flag stops a slow check from overlapping the next tick; the finally block
        // clears it on every path, including the early returns inside the try.
        if (nowPlayingBusy) return;
        nowPlayingBusy = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                var snapshot = CPHInline.SpotifyPlaybackNow();
                if (snapshot == null)
                {
                    // A missing snapshot clears only the overlay; SkipProvenance is cleared only
                    // when Spotify reports that no track is loaded.
                    OverlayState.Clear();
                    return;
                }
                if (!snapshot.HasTrack)
                {
                    SkipProvenance.Clear();
                    OverlayState.Clear();
                    return;
                }
                string track = snapshot.Uri;
                string name = snapshot.Title;
                string artist = snapshot.Artist;
                string requester;
                bool pending = SpotifyCommands.PendingRequestFor(track, out requester);
                SkipProvenance.Observe(track, snapshot.ProgressMs, snapshot.DurationMs, snapshot.Playing, pending, requester,
                    SpotifyCommands.RequestHistoryPresent(track), DateTime.UtcNow, snapshot.SnapshotTimestampMs);
                // The requester is looked up again only when the track changes, so the overlay
                // keeps the same requester for the whole song.
                if (!string.Equals(track, overlayStateUri, StringComparison.OrdinalIgnoreCase))
                {
                    overlayStateUri = track;
                    overlayStateRequester = CPHInline.SpotifyRequesterFor(track);
                }
                // The overlay is refreshed on every tick, even for a track that was already
                // announced; only the chat announcement is deduplicated, against the
                // last-announced id.
                PublishOverlayState(snapshot, overlayStateRequester);
                string last = CPHInline.SpotifyLastPlayedId();
                if (string.Equals(track, last, StringComparison.OrdinalIgnoreCase)) return;
                string user = CPHInline.SpotifyRequesterFor(track);
                // When there is no requester now, the one cached when the track started is used.
                if (user.Length == 0) user = overlayStateRequester;
                string announcement = NowPlayingLine(name, artist, user);
                // A song is announced only on platforms whose room is live at
                // dispatch; an offline platform simply skips this song.
                TwitchStatus twitchStatus = ReadTwitchPlatformStatus();
                TikTokStatus tiktokStatus = ReadTikTokPlatformStatus();
                var send = SendingSession;
                bool twitchLive = twitchStatus.Connected && twitchStatus.Account.Length > 0
                    && TwitchChat.ChannelIsLive(twitchStatus.Account);
                bool tiktokLive = tiktokStatus.SenderExists && tiktokStatus.SenderRoomLive;
                // The track is marked announced either way, so each track is sent at most once.
                if (!twitchLive && !tiktokLive)
                {
                    // Nobody is live to hear it: retire the track without
                    // sending, so a streamer who goes live mid-song never gets
                    // a stale announcement. Requests that have played leave the mirror as below.
                    CPHInline.SpotifyMarkAnnounced(track);
                    CPHInline.SpotifyPruneMirror(track);
                    return;
                }

                Action<string> twitchSend = twitchLive
                    ? new Action<string>(TwitchChat.SendMessage) : null;
                Action<string> tiktokSend = tiktokLive
                    ? TikTokNowPlayingSender(send)
                    : null;
                AnnounceNowPlaying(announcement, twitchSend, tiktokSend);
                // The event names TikTok whenever its room is live, including when Twitch got the
                // line too.
                EngineEvents.Emit(new EngineEvent { Kind = "song", Platform = tiktokLive ? "TikTok" : "Twitch", Viewer = user, Text = announcement, Level = TelemetryLevel.Standard });
                CPHInline.LogAnnouncement(twitchSend != null, tiktokSend != null);
                CPHInline.SpotifyMarkAnnounced(track);
                CPHInline.SpotifyPruneMirror(track);
                try
                {
                    // A failure to post the refresh is ignored; the announcement has already been
                    // sent and recorded.
                    Action refresh = RefreshPlatformStatus;
                    // Hop to the UI thread; RefreshPlatformStatus walks the
                    // control tree and must not be touched from this pool thread.
                    BeginInvoke(refresh);
                }
                catch { }
            }
            catch { /* just retry next tick */ }
            finally { nowPlayingBusy = false; }
        });
    }

    /// <summary>
    /// Copies the playback snapshot into an OverlaySnapshot with times in seconds, for example
    /// 83500 ms of progress becomes ElapsedBase 83.5. Platform and ArtUrl start empty; cover art is
    /// attached later through OverlayState.SetArtFor.
    /// </summary>
    private void PublishOverlayState(SpotifyCommands.SpotifyPlaybackSnapshot s, string requester)
    {
        var snap = new OverlaySnapshot();
        snap.Uri = s.Uri ?? "";
        snap.Playing = s.Playing;
        snap.Title = s.Title ?? "";
        snap.Artist = s.Artist ?? "";
        snap.Requester = requester ?? "";
        snap.Platform = "";
        snap.ElapsedBase = s.ProgressMs / 1000.0;
        snap.Duration = s.DurationMs / 1000.0;
        snap.ArtUrl = "";
        snap.CapturedUtc = DateTime.UtcNow;
        try
        {
            // The queue holds at most the first 20 non-null mirror entries; if the mirror cannot
            // be read, the snapshot is still published with an empty queue.
            var q = SpotifyCommands.LoadQueueMirror();
            if (q != null)
                for (int i = 0; i < q.Count && i < 20; i++)
                {
                    var item = q[i];
                    if (item == null) continue;
                    snap.Queue.Add(new OverlayQueueItem { Title = item.Name ?? "", Artist = item.Artist ?? "", Requester = item.User ?? "" });
                }
        }
        catch { }
        OverlayState.Set(snap);
        // The state is set locally before the widget push, so the overlay server has the new track
        // even if the push is slow.
        PublicWidget.PushAsync(snap, dataDir);
        if (string.IsNullOrEmpty(s.ArtUrl)) return;
        if (string.Equals(s.ArtUrl, overlayArtUrl, StringComparison.OrdinalIgnoreCase))
        {
            // Same cover as last refresh: point the overlay at the cached art.
            if (OverlayArt.HasArt && OverlayServer.Running)
                OverlayState.SetArtFor(s.Uri, OverlayServer.BaseUrl() + "/art/current.jpg");
            return;
        }
        // The URL is stored before the download starts, so the next ticks treat it as the same
        // cover and do not download again; the failure paths reset it to "" so a later tick tries
        // again.
        overlayArtUrl = s.ArtUrl;
        // Uri and ArtUrl are copied into locals so the pool thread uses the values of this call,
        // not the fields as later ticks change them.
        string trackUri = s.Uri ?? "";
        string url = s.ArtUrl;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // Every failure path must clear the cached art, so a failed
                // download never falls back to the previous track's cover.
                if (!OverlayServer.Running || url.Length == 0) { OverlayArt.Clear(); return; }
                byte[] imageBytes = DownloadArtBytes(url);
                // Decode + resize off-thread so the request path stays fast.
                if (!OverlayArt.SetFromBytes(imageBytes))
                {
                    OverlayArt.Clear();
                    overlayArtUrl = "";
                    return;
                }
                // The art is tied to the URI captured when this download began.
                OverlayState.SetArtFor(trackUri, OverlayServer.BaseUrl() + "/art/current.jpg");
            }
            catch { OverlayArt.Clear(); overlayArtUrl = ""; }
        });
    }

    /// <summary>
    /// Reads the whole response body into memory, with six-second connect and read timeouts. Errors
    /// are not caught here; the caller's catch clears the cached art.
    /// </summary>
    private static byte[] DownloadArtBytes(string url)
    {
        var http = (HttpWebRequest)WebRequest.Create(url);
        http.Timeout = 6000;
        http.ReadWriteTimeout = 6000;
        http.UserAgent = "Stream Aid overlay";
        using (var resp = (HttpWebResponse)http.GetResponse())
        using (var buf = new MemoryStream())
        {
            using (var rs = resp.GetResponseStream()) rs.CopyTo(buf);
            return buf.ToArray();
        }
    }

    /// <summary>
    /// Sets the status bar for four cases: Twitch and TikTok both active, only Twitch, only TikTok,
    /// or neither. If the Twitch account cannot be read, it counts as not signed in. TikTok counts
    /// as running only when an active reader exists; an unreadable handle shows as an empty name.
    /// </summary>
    private void CheckChatLogin()
    {
        string twitchAccount = "";
        try { twitchAccount = TwitchAccount(); }
        catch { }
        bool tikRunning = ReadTikTokPlatformStatus().ActiveReaderExists;
        string tikHandle = ""; try { tikHandle = LoadTikTokHandle(); } catch { /* settings unreadable */ }
        if (twitchAccount.Length > 0 && tikRunning)
            SetBarStatus("Signed in: Twitch as " + twitchAccount + ", and reading @"
                + tikHandle + " on TikTok.");
        else if (twitchAccount.Length > 0)
            SetBarStatus("Twitch is signed in as " + twitchAccount + ". TikTok is not running "
                + "- press Start reading TikTok on the Platforms tab to add it.");
        else if (tikRunning)
            SetBarStatus("Reading @" + tikHandle + " on TikTok. Twitch is not signed in "
                + "- press Connect Twitch on the Platforms tab to add it.");
        else
        {
            // First run: nothing is connected yet. Say so plainly instead of
            // leaving the bar empty.
            SelectPage("Platforms");
            // Only in the case where nothing is connected does the window switch to the Platforms
            // page.
            SetBarStatus("Not signed in anywhere yet. Sign in on the Platforms tab "
                + "- Twitch, TikTok, or both.");
        }
    }

    private void OpenMeldStudio()
    {
        // Any failure to start the process is reported through the status bar instead of being
        // thrown.
        try { Process.Start("meld"); }
        catch { SetBarStatus("Open Meld Studio from Windows."); }
    }

    /// <summary>
    /// Decides in stages whether to start, stop or retry the TikTok session for a handle. The first
    /// pass uses fixed values (not paused, logged in, no status) so an empty handle is rejected
    /// before settings are read; the second adds the saved paused and login settings; the third
    /// adds the live controller status. A manual run takes the handle typed in the box and saves
    /// it. Notices from the early rejections are shown only for manual runs. All exceptions are
    /// swallowed.
    /// </summary>
    private void RunTikTokLiveCheck(bool manual)
    {
        try
        {
            // No host, or a disposed one, means there is nothing to control.
            if (tiktokSessionHost == null || tiktokSessionHost.Disposed) return;
            string handle = LoadTikTokHandle().TrimStart('@');
            if (manual && txtTikHandle != null)
            {
                string typed = (txtTikHandle.Text ?? "").Trim().TrimStart('@');
                // A manual run saves a non-empty typed handle before any check, so it is kept even
                // when the check rejects it.
                if (typed.Length > 0) { handle = typed; SaveTikTokHandle(handle); }
            }

            TikTokLivePrePlan before = TikTokLiveRules.Before(manual, handle, false, true, null);
            if (before.RejectEmpty)
            {
                if (manual) SetManualTikStatus(before.Notice, TikTokNoticeColor(before.NoticeTone));
                return;
            }
            bool pausedSetting = TikTokBuiltIn.LoadTikTokPaused();
            bool authSetting = LoadTikTokLoggedIn();
            before = TikTokLiveRules.Before(manual, handle, pausedSetting, authSetting, null);
            if (before.RejectPaused || before.RejectLogin)
            {
                if (manual) SetManualTikStatus(before.Notice, TikTokNoticeColor(before.NoticeTone));
                return;
            }
            ITikTokSessionController controller = TikTokSessionController();
            TikTokStatus status = controller.Status();
            before = TikTokLiveRules.Before(manual, handle, pausedSetting, authSetting, status);
            if (before.RejectEmpty || before.RejectPaused || before.RejectLogin)
            {
                if (manual) SetManualTikStatus(before.Notice, TikTokNoticeColor(before.NoticeTone));
                return;
            }
            if (before.StopForSwitch)
            {
                // Switching users mid-stream must end the old user's session now.
                controller.StopAll();
                // After stopping for a user switch the check goes on, so the new handle can be
                // started below.
                if (manual) SetManualTikStatus(before.Notice, TikTokNoticeColor(before.NoticeTone));
            }
            if (before.ManualRetry)
            {
                ITikTokSession retrying = controller.Reader ?? controller.Sender;
                // A retry request goes to the existing reader, or to the sender if there is no
                // reader, and skips the live lookup completely.
                if (retrying != null) { retrying.RequestManualRetry(); SetManualTikStatus(before.Notice, TikTokNoticeColor(before.NoticeTone)); RefreshPlatformStatus(); return; }
            }

            // A session that was just stopped for a switch counts as inactive.
            bool wasActive = !before.StopForSwitch && TikTokLiveRules.IsRunning(status);
            ITikTokSession checkSession = controller.Reader ?? controller.Sender;
            LiveState live = TikTokBuiltIn.CheckLive(handle);
            // The live result, its handle and the time are kept in fields whether or not the
            // session is changed below.
            tiktokLiveState = live;
            tiktokLiveHandle = handle;
            tiktokLiveCheckedAt = DateTime.UtcNow;

            // Read the handle that actually owns the live session, not the handle
            // whose status triggered this check.
            TikTokStatus current = controller.Status();
            bool sameSession = current != null
                && string.Equals(current.SessionHandle, handle, StringComparison.OrdinalIgnoreCase);

            TikTokLivePostPlan after = TikTokLiveRules.After(live, manual, wasActive, authSetting,
                pausedSetting, tiktokNotLiveSeen, sameSession, handle, current != null ? current.SessionHandle : "");
            // The not-live counter carries over between runs through tiktokNotLiveSeen, so the
            // rules can require more than one not-live result in a row.
            tiktokNotLiveSeen = after.NextNotLive;
            ITikTokSession currentSession = controller.Reader ?? controller.Sender;
            // If the reader or sender changed while CheckLive ran, the result is dropped and the
            // counter reset, so an old check never starts or stops a newer session.
            if (!TikTokLiveRules.ResultBelongsToSameSession(checkSession, currentSession))
            {
                tiktokNotLiveSeen = 0;
                return;
            }

            if (after.Start)
            {
                controller.StartReader(handle, LoadTikTokSendReplies(), false);
                RefreshPlatformStatus();
                if (manual) SetManualTikStatus(after.Notice, TikTokNoticeColor(after.NoticeTone));
                return;
            }
            if (after.Stop)
            {
                tiktokNotLiveSeen = 0;
                controller.StopAll();
                // A stop notice is always shown on the TikTok line, manual run or not.
                SetTikStatus(after.Notice, TikTokNoticeColor(after.NoticeTone));
                RefreshPlatformStatus();
                return;
            }

            // Other notices appear only for manual runs or when the rules mark them NoticeAlways;
            // NoticeToBar also sends them to the status bar.
            if (after.Notice.Length > 0 && (manual || after.NoticeAlways))
            {
                if (after.NoticeToBar) SetManualTikStatus(after.Notice, TikTokNoticeColor(after.NoticeTone));
                else SetTikStatus(after.Notice, TikTokNoticeColor(after.NoticeTone));
            }
        }
        catch { }
    }

    private Color TikTokNoticeColor(TikTokNoticeTone tone)
    {
        // Any tone other than Warn or Ok is drawn in the muted colour.
        if (tone == TikTokNoticeTone.Warn) return Theme.WarnText;
        if (tone == TikTokNoticeTone.Ok) return Theme.OkText;
        return Theme.Muted;
    }

    private Label TabIntro(Control parent, string text)
    {
        Label l = new Label
        {
            Text = text, AutoSize = false, Width = 700, Height = 22,
            Font = Theme.Body, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 8)
        };
        // Inside a flow panel the label is placed by its margin; other parents get a fixed
        // position at 12,10 and a width of 660.
        if (!(parent is FlowLayoutPanel)) { l.Left = 12; l.Top = 10; l.Width = 660; }
        parent.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Appends src's controls below dest's lowest control with a 24-pixel gap; for example, a
    /// lowest bottom of 300 moves every src control down by 324.
    /// </summary>
    private void MergeInto(TabPage dest, TabPage src)
    {
        int bottom = 0;
        foreach (Control c in dest.Controls) bottom = Math.Max(bottom, c.Bottom);
        int offset = bottom + 24;
        var moving = new List<Control>();
        // The controls are copied to a list first, because adding a control to dest removes it
        // from src.Controls and would change the collection while it is being enumerated.
        foreach (Control c in src.Controls) moving.Add(c);
        foreach (Control c in moving) { c.Top += offset; dest.Controls.Add(c); }
    }

    private List<TabPage> BuildSettingsPages()
    {
        // The list order is the order the pages appear in.
        return new List<TabPage>
        {
            BuildSettingsPage("General", BuildGeneralSection()),
            BuildSettingsPage("Voice", BuildVoiceSection()),
            BuildSettingsPage("Clips", BuildClipsSection()),
            BuildSettingsPage("Viewer memory", BuildViewerMemorySection()),
            BuildSettingsPage("Overlay", BuildOverlaySection()),
            BuildSettingsPage("FAQ answers", BuildFaqSection()),
            BuildSettingsPage("Logs", BuildDiagnosticsSection()),
            BuildSettingsPage("Report a problem", BuildReportProblemSection()),
            BuildSettingsPage("About", BuildAboutSection())
        };
    }

    private TabPage BuildSettingsPage(string title, Panel section)
    {
        TabPage p = new TabPage(title);
        // The FAQ page is kept in a field so other code can find it by reference.
        if (string.Equals(title, "FAQ answers", StringComparison.Ordinal))
            faqAnswersPage = p;
        p.Tag = "nofit";
        // While settingsSwitching is set, entering a page does not move the nav selection, so a
        // switch the nav started does not loop back. Entering a page always scrolls to the top.
        p.Enter += delegate { if (!settingsSwitching) SelectNavFor(p); ResetSettingsScroll(true); };

        // Each section sits in its own auto-scrolling host.
        BufferedPanel host = new BufferedPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg,
            Tag = "nofit", BorderStyle = BorderStyle.None
        };
        host.HideHorizontalScrollbar = true;
        // Setting the scrollbar properties can throw; the HideHorizontalScrollbar flag above still
        // applies.
        try { host.HorizontalScroll.Enabled = false; host.HorizontalScroll.Visible = false; }
        catch { }
        section.Tag = "nofit";
        section.Left = 0; section.Top = 0;
        host.Controls.Add(section);
        p.Controls.Add(host);
        // A change in host width refits the section, but only while the host is visible, so hidden
        // pages are not laid out.
        host.ClientSizeChanged += delegate { if (host.Visible) { FitSection(section, host.ClientSize.Width); ResetSettingsScroll(true); } };
        p.VisibleChanged += delegate { if (p.Visible && host.Visible) host.Focus(); };
        p.VisibleChanged += VisibleSettingsSectionFit(p, host, section);
        return p;
    }

    private void DrawSettingsNavItem(ListBox nav, DrawItemEventArgs e)
    {
        // An index outside the list, such as -1 for an empty list, draws nothing.
        if (e.Index < 0 || e.Index >= nav.Items.Count) return;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        Rectangle row = e.Bounds;
        using (var background = new SolidBrush(selected ? Theme.AccentSoft : Theme.Card))
            e.Graphics.FillRectangle(background, row);
        if (selected)
            using (var marker = new SolidBrush(Theme.Accent))
                e.Graphics.FillRectangle(marker, row.Left, row.Top, 3, row.Height);
        // The text starts 18 pixels in, leaving room for the bar, and ends with an ellipsis if it
        // does not fit.
        TextRenderer.DrawText(e.Graphics, Convert.ToString(nav.Items[e.Index]),
            selected ? Theme.TabSelected : Theme.Tab,
            new Rectangle(row.Left + 18, row.Top, row.Width - 24, row.Height),
            selected ? Theme.Accent : Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void RequestSettingsLayout()
    {
        // Requests are ignored during a resize or a page switch.
        if (settingsResizing || settingsSwitching) return;
        // Without a timer the fit runs at once; with one, stopping and starting it pushes the next
        // tick back a full interval, so a burst of requests leads to a single tick.
        if (settingsLayoutTimer == null) { FitSettingsSection(); return; }
        settingsLayoutTimer.Stop();
        settingsLayoutTimer.Start();
    }

    private void FitSettingsSection()
    {
        if (settingsNav == null || settingsPages == null || settingsHost == null) return;
        int index = settingsNav.SelectedIndex;
        if (index < 0 || index >= settingsPages.Count) return;
        // A host narrower than SettingsFieldX is not fitted.
        if (settingsHost.ClientSize.Width < SettingsFieldX) return;
        // Always reserve the vertical-scrollbar width so the section width
        // does not flip as the bar comes and goes.
        int usableWidth = settingsHost.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        FitSection(settingsPages[index], usableWidth);
        settingsHost.PerformLayout();
        HideSettingsHorizontalScroll();
        ResetSettingsScroll(true);
    }

    private void HideSettingsHorizontalScroll()
    {
        BufferedPanel host = settingsHost as BufferedPanel;
        if (host != null) host.HideHorizontalScrollbarNow();
    }

    /// <summary>
    /// With resetVertical true the host scrolls to the top; otherwise a value past Maximum is
    /// clamped. The reset runs now and once more after the current event, since layout can move the
    /// scroll position again in between.
    /// </summary>
    private void ResetSettingsScroll(bool resetVertical)
    {
        if (settingsHost == null) return;
        Action reset = delegate
        {
            HideSettingsHorizontalScroll();
            // Settings pages have no useful horizontal scroll.
            settingsHost.HorizontalScroll.Value = 0;
            if (resetVertical) settingsHost.VerticalScroll.Value = 0;
            else if (settingsHost.VerticalScroll.Value > settingsHost.VerticalScroll.Maximum)
                settingsHost.VerticalScroll.Value = settingsHost.VerticalScroll.Maximum;
            NormalizeScrollWithoutTouchingWindowMotion(settingsHost);
        };
        // Normalize now, then once more after the current event returns.
        reset();
        try { if (settingsHost.IsHandleCreated) settingsHost.BeginInvoke(reset); }
        catch { }
    }

    /// <summary>
    /// Attaches the wheel handler to every descendant of parent, at any depth, but not to parent
    /// itself.
    /// </summary>
    private void AttachSettingsWheel(Control parent)
    {
        if (parent == null) return;
        foreach (Control c in parent.Controls)
        {
            c.MouseWheel += SettingsMouseWheel;
            if (c.HasChildren) AttachSettingsWheel(c);
        }
    }

    private void SettingsMouseWheel(object sender, MouseEventArgs e)
    {
        if (settingsHost == null || e.Delta == 0) return;
        try
        {
            // The largest position is Maximum - LargeChange + 1, which keeps the last page fully
            // in view.
            int max = Math.Max(0, settingsHost.VerticalScroll.Maximum - settingsHost.VerticalScroll.LargeChange + 1);
            // Each notch moves 24 pixels per system scroll line and at least 20; with 3 lines that
            // is 72 pixels.
            int lines = Math.Max(20, SystemInformation.MouseWheelScrollLines * 24);
            int value = settingsHost.VerticalScroll.Value - Math.Sign(e.Delta) * lines;
            settingsHost.VerticalScroll.Value = Math.Max(0, Math.Min(max, value));
            settingsHost.PerformLayout();
        }
        catch { }
    }

    /// <summary>
    /// Sizes a settings section and its controls to a host width. The section width is hostWidth -
    /// 20, raised to at least 360 and then capped at hostWidth - 6 (never below 120): a host of 500
    /// gives 480, a host of 300 gives 294. Text boxes, combo boxes, hint labels and buttons are
    /// then adjusted one by one, the height grows to hold the lowest visible control, and the
    /// host's scroll range is set.
    /// </summary>
    private void FitSection(Panel section, int hostWidth)
    {
        if (section == null) return;
        int width = Math.Max(160, hostWidth - 20);
        int fieldWidth = Math.Max(360, width);
        if (fieldWidth > hostWidth - 6) fieldWidth = Math.Max(120, hostWidth - 6);
        // For the first page a repeat fit at the same width, with a height already above 240, only
        // updates the scroll range; the width is remembered at the end of a full fit.
        if (settingsPages != null && settingsPages.Count > 0 && section == settingsPages[0]
            && generalLayoutWidth == fieldWidth && section.Height > 240)
        {
            // Nothing changed since the last fit: only refresh the scroll range.
            if (settingsHost != null && section.Parent == settingsHost)
            {
                int fit = section.Height + 24;
                // A minimum height of 0 turns the vertical scroll off when the content fits.
                settingsHost.AutoScrollMinSize = new Size(0, fit > settingsHost.ClientSize.Height ? fit : 0);
            }
            return;
        }
        section.Width = fieldWidth;
        FitControls(section, fieldWidth - 8, 0);
        int maxBottom = 0;
        foreach (Control c in section.Controls)
        {
            bool browse = c.Tag != null && c.Tag.ToString() == "browse";
            if (c is TextBox tb)
            {
                bool fixedSize = tb.Tag != null && tb.Tag.ToString() == "fixed";
                if (!fixedSize)
                {
                    // Text boxes not tagged "fixed" end 24 pixels short of the section edge, 40
                    // more for a browse row, are capped at 600 and are resized only when the
                    // result is over 80.
                    int w = fieldWidth - c.Left - 24 - (browse ? 40 : 0);
                    w = Math.Min(600, w);
                    if (w > 80) tb.Width = w;
                }
            }
            if (c is ComboBox cb)
            {
                bool fixedSize = cb.Tag != null && cb.Tag.ToString() == "fixed";
                if (!fixedSize)
                {
                    // A combo's own MaximumSize width is used as the cap when it is set and below
                    // 600.
                    int prefMax = cb.MaximumSize.Width > 0 ? Math.Min(600, cb.MaximumSize.Width) : 600;
                    // Voice pickers leave room for a Test button at the row's end.
                    int reserve = cb.Tag != null && cb.Tag.ToString() == "voice-combo" ? 152 : 0;
                    int w = Math.Min(prefMax, fieldWidth - c.Left - 24 - reserve);
                    if (w > 160) cb.Width = w;
                }
            }
            if (c is Label hintLabel && !hintLabel.AutoSize)
            {
                int availableHint = fieldWidth - hintLabel.Left - 12;
                if (availableHint > 80)
                {
                    bool wide = hintLabel.Tag != null && hintLabel.Tag.ToString() == "wide";
                    int designedWidth;
                    // The width a label had on its first fit is stored in baseWidths, so a narrow
                    // window can shrink it and a wider one can bring it back, but never past that
                    // width; labels tagged "wide" may grow to 600.
                    if (!baseWidths.TryGetValue(hintLabel, out designedWidth))
                    {
                        designedWidth = hintLabel.Width;
                        baseWidths[hintLabel] = designedWidth;
                    }
                    hintLabel.Width = wide ? Math.Min(600, availableHint) : Math.Min(designedWidth, availableHint);
                }
                // Labels only grow: the measured wrapped height plus 2 replaces the height when
                // larger.
                int needed = TextRenderer.MeasureText(hintLabel.Text ?? "", hintLabel.Font,
                    new Size(Math.Max(80, hintLabel.Width), 4000), TextFormatFlags.WordBreak).Height + 2;
                if (needed > hintLabel.Height)
                {
                    int oldBottom = hintLabel.Bottom;
                    int delta = needed - hintLabel.Height;
                    hintLabel.Height = needed;
                    // Move only the controls below the hint.
                    foreach (Control other in section.Controls)
                        if (other != hintLabel && other.Top >= oldBottom) other.Top += delta;
                }
            }
            // Help buttons keep their place and size and are not counted in the section height.
            if (c is Button helpButton && helpButton.Text == "Help")
                continue;
            if (c is Button b)
            {
                if (b.Visible)
                {
                    // Visible buttons grow to their text width plus 26 and never shrink.
                    int need = TextRenderer.MeasureText(b.Text ?? "", b.Font).Width + 26;
                    if (b.Width < need) b.Width = need;
                }
                // Voice test buttons keep their position and are only counted for the section
                // height.
                if (b.Tag is string && ((string)b.Tag).StartsWith("voice-test", StringComparison.Ordinal))
                {
                    if (c.Visible) maxBottom = Math.Max(maxBottom, c.Bottom);
                    continue;
                }
                // A button tagged with a text box sits 8 pixels to its right; any other button
                // that crosses the edge is moved left, but never past x = 8.
                if (b.Tag is TextBox partner)
                    b.Left = partner.Right + 8;
                else if (b.Right > fieldWidth - 6)
                    b.Left = Math.Max(8, fieldWidth - 6 - b.Width);
            }
            if (c.Visible) maxBottom = Math.Max(maxBottom, c.Bottom);
        }
        // The section is never shorter than 240 and keeps 20 pixels below its lowest visible
        // control.
        section.Height = Math.Max(240, maxBottom + 20);

        // Pull anything that still overflows back inside the section.
        foreach (Control c in section.Controls)
            if (c.Left + c.Width > section.Width - 4 && c.Left < section.Width)
                c.Width = Math.Max(40, section.Width - 4 - c.Left);

        if (settingsHost != null && section.Parent == settingsHost)
        {
            int fit = section.Height + 24;
            settingsHost.AutoScrollMinSize = new Size(0, fit > settingsHost.ClientSize.Height ? fit : 0);
        }
        // Remembering the width here is what lets the next fit of the first page at the same width
        // take the shortcut above.
        if (settingsPages != null && settingsPages.Count > 0 && section == settingsPages[0])
            generalLayoutWidth = fieldWidth;
    }

    /// <summary>
    /// Creates a 700-wide section panel with a heading and a wrapping hint label, in which "!ai" in
    /// any case is replaced by the current trigger command. When more is not empty a Help button is
    /// added at the top right and its text registered as a help topic. y returns the first free
    /// row: 82 for a one-line hint, or 42 + hint height + 16 for taller ones, for example 118 for a
    /// 60-pixel hint.
    /// </summary>
    private Panel StartSection(string title, string hint, string more, out int y)
    {
        hint = ReplaceIgnoreCase(hint ?? "", "!ai", TriggerCommand.Get());
        more = ReplaceIgnoreCase(more ?? "", "!ai", TriggerCommand.Get());
        Panel panel = new Panel { Width = 700, Height = 240, BackColor = Theme.Bg };
        panel.Controls.Add(new Label
        {
            Text = title, Left = 12, Top = 8, AutoSize = true,
            Font = Theme.Heading, ForeColor = Theme.Text
        });
        // The "wide" tag lets FitSection widen this label up to 600.
        Label hintLabel = new Label
        {
            Text = hint, Left = 12, Top = 42, Width = 660, Height = 24, AutoSize = false,
            Tag = "wide", Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        panel.Controls.Add(hintLabel);
        int hintHeight = TextRenderer.MeasureText(hint ?? "", Theme.HelperMain,
            new Size(660, 4000), TextFormatFlags.WordBreak).Height + 2;
        hintLabel.Height = Math.Max(24, hintHeight);
        if (more.Length > 0)
        {
            Button detailsButton = Theme.Secondary("Help", 64);
            detailsButton.Left = panel.Width - detailsButton.Width - 12; detailsButton.Top = 8;
            detailsButton.Height = 30;
            // The right anchor keeps the button at the panel's right edge when FitSection resizes
            // the panel.
            detailsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; detailsButton.Font = Theme.HelperMain;
            detailsButton.TabStop = false;
            string topic = HelpTopicKeyForPage(title);
            RegisterHelpTopic(title, more); detailsButton.Tag = topic; detailsButton.AccessibleName = "Help: " + title;
            detailsButton.Click += (sender, e) => ShowInlineHelp(topic, detailsButton);
            panel.Controls.Add(detailsButton);
            detailsButton.BringToFront();
        }
        y = Math.Max(82, 42 + hintLabel.Height + 16);
        return panel;
    }

    private static string WithAtPrefixes(string text)
    {
        var result = new List<string>();
        string[] lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string name = lines[i].Trim();
            if (name.Length == 0 || name.StartsWith("#")) continue;
            if (!name.StartsWith("@")) name = "@" + name;
            bool found = false;
            foreach (string existing in result)
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            if (!found) result.Add(name);
        }
        return string.Join(Environment.NewLine, result.ToArray());
    }

    /// <summary>
    /// Null, blank or non-numeric text gives the fallback; surrounding spaces are ignored.
    /// </summary>
    private static int Num(string text, int fallback)
    {
        int n;
        return int.TryParse((text ?? "").Trim(), out n) ? n : fallback;
    }

    private string PersonaValue()
    {
        // Index 7 is the slot whose text comes from the custom persona box, as SelectPersona sets
        // it; a missing combo counts as index 0.
        int i = cmbPersona != null ? cmbPersona.SelectedIndex : 0;
        if (i == 7) return txtPersona != null ? txtPersona.Text.Trim() : "";
        return i < 0 || i >= PersonaPrompts.Length ? "" : PersonaPrompts[i];
    }

    private void SelectPersona(string text)
    {
        text = (text ?? "").Trim();
        if (cmbPersona == null) return;
        // An exact match with a built-in prompt selects that entry and clears the custom box; any
        // other text selects index 7 and goes into the box.
        for (int i = 0; i < PersonaPrompts.Length; i++)
            if (PersonaPrompts[i] == text) { cmbPersona.SelectedIndex = i; if (txtPersona != null) txtPersona.Text = ""; return; }
        cmbPersona.SelectedIndex = 7; if (txtPersona != null) txtPersona.Text = text;
    }

    private BotProfile BotProfileFromUi()
    {
        // Maps the combo indexes to stored words: vibe 1-4 are chill, hype, dry and custom,
        // anything else is default; reply length 0 is short, 2 is chatty, anything else is normal;
        // emoji 1 is sparing, anything else off. Missing controls give the same defaults.
        // LoadBotProfile does the reverse mapping.
        BotProfile p = new BotProfile
        {
            Name = txtBotName != null ? txtBotName.Text : "Stream Aid",
            Vibe = cmbBotVibe != null ? cmbBotVibe.SelectedIndex == 1 ? "chill" : cmbBotVibe.SelectedIndex == 2 ? "hype" : cmbBotVibe.SelectedIndex == 3 ? "dry" : cmbBotVibe.SelectedIndex == 4 ? "custom" : "default" : "default",
            CustomVibe = txtBotCustomVibe != null ? txtBotCustomVibe.Text : "",
            ReplyLength = cmbBotReplyLength != null ? cmbBotReplyLength.SelectedIndex == 0 ? "short" : cmbBotReplyLength.SelectedIndex == 2 ? "chatty" : "normal" : "normal",
            Emoji = cmbBotEmoji != null && cmbBotEmoji.SelectedIndex == 1 ? "sparing" : "off",
            AvoidTopics = txtBotAvoidTopics != null ? txtBotAvoidTopics.Text : "",
            ExtraRules = txtBotExtraRules != null ? txtBotExtraRules.Text : ""
        };
        p.Normalize(); return p;
    }

    private void LoadBotProfile(BotProfile p)
    {
        // A null profile loads the defaults; after Normalize, unknown words fall back to index 0
        // for vibe and index 1 (normal) for reply length.
        if (p == null) p = new BotProfile();
        p.Normalize();
        if (txtBotName != null) txtBotName.Text = p.Name;
        if (cmbBotVibe != null) cmbBotVibe.SelectedIndex = p.Vibe == "chill" ? 1 : p.Vibe == "hype" ? 2 : p.Vibe == "dry" ? 3 : p.Vibe == "custom" ? 4 : 0;
        if (txtBotCustomVibe != null) txtBotCustomVibe.Text = p.CustomVibe;
        if (cmbBotReplyLength != null) cmbBotReplyLength.SelectedIndex = p.ReplyLength == "short" ? 0 : p.ReplyLength == "chatty" ? 2 : 1;
        if (cmbBotEmoji != null) cmbBotEmoji.SelectedIndex = p.Emoji == "sparing" ? 1 : 0;
        if (txtBotAvoidTopics != null) txtBotAvoidTopics.Text = p.AvoidTopics;
        if (txtBotExtraRules != null) txtBotExtraRules.Text = p.ExtraRules;
    }

    private void ExportBotProfile()
    {
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Stream Aid profile (*.json)|*.json|All files (*.*)|*.*", FileName = "stream-aid-profile.json" })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // The file is written as UTF-8 without a byte order mark, and a failure is shown in
            // the status bar instead of being thrown.
            try { File.WriteAllText(dialog.FileName, BotProfileFromUi().ToJson(), new UTF8Encoding(false)); SetBarStatus("Bot profile exported."); }
            catch (Exception ex) { SetBarStatus("Could not export the profile: " + ex.Message); }
        }
    }

    private void ImportBotProfile()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Stream Aid profile (*.json)|*.json|All files (*.*)|*.*" })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // Importing only fills the controls; nothing is stored until the user presses Save, as
            // the status message says.
            try { LoadBotProfile(BotProfile.FromJson(File.ReadAllText(dialog.FileName))); SetBarStatus("Bot profile imported. Press Save to keep it."); }
            catch (Exception ex) { SetBarStatus("Could not import the profile: " + ex.Message); }
        }
    }
}
