/*
 * Builds and refreshes the platform settings page. AddPlatformCard makes titled cards with a dot,
 * state and value status row, and LayoutSection fits cards and labels to the page width whenever
 * LayoutPlatforms sees a new width or is forced. The Twitch code sign-in, its clipboard handling
 * and account removal all reset the same shared fields (lastTwitchCode, the code label and panel)
 * in the same order. RefreshPlatformStatus is the central redraw: it reads Twitch, TikTok and
 * Spotify state and writes matching colour and words to each card and its header strip. TikTok and
 * Twitch live checks run on the thread pool, at most once a minute per handle, and post results
 * back with BeginInvoke; most refresh paths swallow exceptions so a failed read never takes down
 * the editor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal partial class ConfigEditor
{

    /// <summary>
    /// Returns a hidden top-down panel that grows and shrinks with its children; callers must set
    /// Visible themselves to show the section.
    /// </summary>
    private FlowLayoutPanel SectionBody()
    {
        return new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Visible = false,
            Margin = new Padding(0, 2, 0, 10)
        };
    }

    /// <summary>
    /// Builds one status card, adds it to the page and hands back its three status labels through
    /// out parameters, so later calls to SetStatus and SetPlatformCardStatus can write to them. The
    /// card starts 900 wide. LayoutSection may later narrow it to the page width but never widens
    /// it past MaximumSize. The inner widths of 876 are 900 minus the 12-pixel padding on each
    /// side.
    /// </summary>
    private FlowLayoutPanel AddPlatformCard(FlowLayoutPanel page, string title, string description,
                                            out Label dot, out Label state, out Label value)
    {
        var card = new FlowLayoutPanel
        {
            Left = 0, Top = 0, Width = 900,
            MaximumSize = new Size(900, 0),
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(12), BackColor = Theme.Card, Tag = "card",
            Margin = new Padding(0, 2, 0, 10)
        };
        // The border is drawn on every paint, so it follows the card's size after LayoutSection
        // changes its width.
        card.Paint += delegate (object s, PaintEventArgs e) { Theme.DrawCardBorder(card, e.Graphics); };
        card.Controls.Add(new Label
        {
            Text = title, AutoSize = false, Width = 876, Height = 28,
            Font = Theme.Heading, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 2)
        });
        // A null description becomes an empty string, so the measurement below always has text to
        // work on.
        var desc = new Label
        {
            Text = description ?? "", AutoSize = false, Width = 876, Height = 22,
            Font = Theme.HelperMain, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 6)
        };
        // Measures the description wrapped at 876 pixels, with 4000 as the height cap, so text
        // that wraps gets a taller label; the result never drops below 22. For example, a measured
        // height of 40 gives a label 42 high.
        desc.Height = Math.Max(22, System.Windows.Forms.TextRenderer.MeasureText(
            desc.Text, desc.Font, new Size(desc.Width, 4000),
            System.Windows.Forms.TextFormatFlags.WordBreak).Height + 2);
        card.Controls.Add(desc);

        var statusRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = 876, MaximumSize = new Size(876, 0),
            Margin = new Padding(0, 0, 0, 6)
        };
        // Only the dot's ForeColor changes later; the status writers colour it by health level.
        dot = new Label { Text = "●", AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = Theme.Muted,
                          Margin = new Padding(0, 3, 8, 0) };
        statusRow.Controls.Add(dot);
        // MaximumSize of 840 leaves room for the dot in the 876-wide row, so long state text wraps
        // instead of widening the row.
        state = new Label { Text = "Not connected", AutoSize = true,
                            MaximumSize = new Size(840, 0),
                            Font = Theme.Body, ForeColor = Theme.Muted, Margin = new Padding(0, 2, 0, 0) };
        statusRow.Controls.Add(state);
        // The value label starts hidden. SetPlatformCardStatus empties and hides it again, so it
        // mainly serves as a target for the status writers.
        value = new Label { Text = "", Visible = false };
        statusRow.Controls.Add(value);
        card.Controls.Add(statusRow);

        page.Controls.Add(card);
        return card;
    }

    /// <summary>
    /// Copies the current Twitch code, retrying up to five times 120 ms apart, because
    /// Clipboard.SetText throws while another process holds the clipboard. After the fifth failure
    /// it gives up silently. Nothing is copied when no code is held.
    /// </summary>
    private void CopyCodeToClipboard()
    {
        if (lastTwitchCode == null || lastTwitchCode.Length == 0) return;
        for (int tries = 0; tries < 5; tries++)
        {
            try { Clipboard.SetText(lastTwitchCode); return; }
            catch { Thread.Sleep(120); }
        }
    }

    /// <summary>
    /// Coalesces relayout requests: while platformsLayoutQueued is set, further calls return at
    /// once, so a burst of resize events produces one layout pass.
    /// </summary>
    private void SchedulePlatformsLayout()
    {
        if (platformsLayoutQueued) return;
        platformsLayoutQueued = true;
        try
        {
            if (platformsPage != null && platformsPage.IsHandleCreated)
            {
                // BeginInvoke runs the layout after the current message. The flag is cleared
                // inside the delegate before LayoutPlatforms, so a request made during that layout
                // can queue again.
                BeginInvoke(new Action(delegate
                {
                    platformsLayoutQueued = false;
                    LayoutPlatforms(false);
                }));
                return;
            }
        }
        catch { /* no handle yet */ }
        // Reached when the page has no window handle yet or BeginInvoke threw; the layout then
        // runs straight away on this thread.
        platformsLayoutQueued = false;
        LayoutPlatforms(false);
    }

    /// <summary>
    /// Fits everything in platformsFlow to the usable width: client width minus padding, minus a
    /// vertical scrollbar width whether or not one shows, minus 10. For example, a 1000-pixel
    /// client with 20 pixels of padding and a 17-pixel scrollbar gives 953. Widths below
    /// SettingsFieldX are skipped entirely. Unless the call is forced or platformsLayoutDirty is
    /// set, an unchanged width does nothing.
    /// </summary>
    private void LayoutPlatforms(bool force = false)
    {
        if (platformsFlow == null || platformsLayouting) return;
        int avail = platformsFlow.ClientSize.Width - platformsFlow.Padding.Horizontal
                    - SystemInformation.VerticalScrollBarWidth - 10;
        if (avail < SettingsFieldX) return;
        if (!force && !platformsLayoutDirty && avail == platformsLayoutWidth) return;
        // platformsLayouting blocks re-entry, because resizing children and ResumeLayout can raise
        // events that call back into this method.
        platformsLayouting = true;
        try
        {
            platformsFlow.SuspendLayout();
            try { LayoutSection(platformsFlow, avail); }
            finally { platformsFlow.ResumeLayout(true); }
            // Switching AutoScroll off and on again makes the panel recompute its scroll range
            // once the children have their new widths.
            if (platformsFlow.HorizontalScroll.Visible)
            {
                platformsFlow.AutoScroll = false;
                platformsFlow.AutoScroll = true;
            }
        }
        finally
        {
            // The width is recorded and the dirty flag cleared even if layout threw, so that width
            // is not tried again until forced or marked dirty.
            platformsLayouting = false;
            platformsLayoutWidth = avail;
            platformsLayoutDirty = false;
        }
    }

    /// <summary>
    /// Walks a container's children and sets widths by kind. Nested flow panels are capped by their
    /// MaximumSize and recursed into. Tables, panels and the code panel fill the width. Disclosure
    /// arrows and the Twitch avatar and buttons keep their own size, and labels are fitted in both
    /// width and height. FlowLayoutPanel and TableLayoutPanel are tested before Panel because both
    /// derive from it.
    /// </summary>
    private void LayoutSection(Control parent, int avail)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is FlowLayoutPanel)
            {
                var card = (FlowLayoutPanel)c;
                int cardW = avail;
                if (card.MaximumSize.Width > 0) cardW = Math.Min(cardW, card.MaximumSize.Width);
                card.SuspendLayout();
                try
                {
                    // Widths and heights are assigned only when they differ, so an unchanged
                    // layout raises no resize or layout events.
                    if (card.Width != cardW) card.Width = cardW;
                    // The inner width is the card width minus its padding, never below 120. A
                    // 900-wide card with 12 pixels each side gives 876, the same as
                    // AddPlatformCard.
                    int inner = Math.Max(120, cardW - card.Padding.Horizontal);
                    foreach (Control r in card.Controls)
                    {
                        if (r is TableLayoutPanel)
                        {
                            if (r.Width != inner) r.Width = inner;
                        }
            else if (r is FlowLayoutPanel)
            {
                if (r.Width != inner) r.Width = inner;
                // A nested flow panel passes its own inner width down, so padding is subtracted
                // once more at each level.
                LayoutSection(r, inner - r.Padding.Horizontal);
            }
            else if (r is DisclosureArrow) { /* sized by its owner */ }
                        else if (r is Panel)
                        {
                            if (r.Width != inner) r.Width = inner;
                        }
                        else if (r == pbTwitchAvatar || r == btnTwitchConnect || r == btnTwitchRemove)
                        {
                            /* fixed */
                        }
                        else if (r == pnlTwitchCode)
                        {
                            if (r.Width != inner) r.Width = inner;
                        }
                        else if (r is Label)
                        {
                            var lb = (Label)r;
                            // A bold label no taller than 26 counts as a title: it takes the full
                            // inner width, keeps its height and skips measurement.
                            if (lb.Height <= 26 && lb.Font.Bold)
                            {
                                if (lb.Width != inner) lb.Width = inner;
                                continue; // card title
                            }
                            // lblTwitchState is kept 110 pixels narrower than other labels in the
                            // same container.
                            int lw = inner - (lb == lblTwitchState ? 110 : 0);
                            if (lb.Width != lw) lb.Width = lw;
                            Size sz = TextRenderer.MeasureText(lb.Text ?? "", lb.Font, new Size(lb.Width, 4000),
                                TextFormatFlags.WordBreak);
                            // Height is the wrapped text height plus 8, never below 20. For
                            // example, text measuring 34 high gives 42.
                            int lh = Math.Max(20, sz.Height + 8);
                            if (lb.Height != lh) lb.Height = lh;
                        }
                    }
                }
                finally { card.ResumeLayout(true); }
            }
            else if (c is TableLayoutPanel)
            {
                // The top-level branches repeat the in-card rules but use the page width directly,
                // with no MaximumSize cap.
                if (c.Width != avail) c.Width = avail;
            }
            else if (c is DisclosureArrow) { /* sized by its owner */ }
            else if (c is Panel)
            {
                if (c.Width != avail) c.Width = avail;
            }
            else if (c == pbTwitchAvatar || c == btnTwitchConnect || c == btnTwitchRemove) { /* fixed */ }
            else if (c == pnlTwitchCode)
            {
                if (c.Width != avail) c.Width = avail;
            }
            else if (c is Label)
            {
                Label lb = (Label)c;
                if (lb.Height <= 26 && lb.Font.Bold)
                {
                    if (lb.Width != avail) lb.Width = avail;
                    continue;
                }
                int lw = avail - (c == lblTwitchState ? 110 : 0);
                if (lb.Width != lw) lb.Width = lw;
                Size sz = TextRenderer.MeasureText(lb.Text ?? "", lb.Font, new Size(lb.Width, 4000),
                    TextFormatFlags.WordBreak);
                int lh = Math.Max(20, sz.Height + 8);
                if (lb.Height != lh) lb.Height = lh;
            }
        }
    }

    /// <summary>
    /// Each button handler only forwards to its action, so the same actions can also be called from
    /// elsewhere.
    /// </summary>
    private void TwitchConnectButtonClicked(object sender, EventArgs e) { BeginTwitchConnect(); }

    private void SpotifyConnectButtonClicked(object sender, EventArgs e) { BeginSpotifyConnect(); }
    private void SpotifyRemoveButtonClicked(object sender, EventArgs e) { RemoveSpotify(); }
    private void TwitchRemoveButtonClicked(object sender, EventArgs e) { RemoveTwitchAccount(); }

    /// <summary>
    /// Starts a fresh Twitch sign-in. Any code still shown or on the clipboard is wiped and an
    /// in-flight sign-in is cancelled before a new one is asked for, so an old code cannot be
    /// pasted into the new flow. Connect stays visible but disabled, and so does Reconnect, until
    /// the flow message arrives.
    /// </summary>
    private void BeginTwitchConnect()
    {
        // The old code is captured before the field is cleared, because ClearTwitchClipboard needs
        // it to check whether the clipboard still holds exactly that code.
        string forget = lastTwitchCode;
        lastTwitchCode = "";
        lblTwitchCode.Text = "";
        pnlTwitchCode.Visible = false;
        ClearTwitchClipboard(forget);
        TwitchChat.CancelSignIn();
        btnTwitchConnect.Visible = true;
        btnTwitchConnect.Enabled = false;
        if (btnTwitchReconnect != null) btnTwitchReconnect.Enabled = false;
        lblTwitchState.Visible = true;
        lblTwitchState.Text = "Asking Twitch for a code...";
        // The sign-in message is marshalled onto the UI thread for ShowTwitchFlow. If the form is
        // closing, BeginInvoke throws and the message is dropped. The second callback does
        // nothing.
        TwitchChat.SignIn(delegate(string msg)
        {
            try { BeginInvoke(new Action(delegate { ShowTwitchFlow(msg); })); }
            catch { /* form closing */ }
        }, delegate { });
    }

    /// <summary>
    /// Treats the result of OpenVerification as a signal. Empty means there is nothing to show.
    /// "expired" and "cancelled" end the sign-in and reset the code UI with a matching hint. Any
    /// other text is shown as the state line.
    /// </summary>
    private void OpenTwitchVerification()
    {
        string result = TwitchChat.OpenVerification();
        if (result.Length == 0) return;
        if (result == "expired")
        {
            TwitchChat.CancelSignIn();
            ClearTwitchCodeUi("That code expired. Press Connect Twitch to get a new one.");
        }
        else if (result == "cancelled")
        {
            TwitchChat.CancelSignIn();
            ClearTwitchCodeUi("Twitch sign-in cancelled. Press Connect Twitch to try again.");
        }
        else lblTwitchState.Text = result;
    }

    /// <summary>
    /// Resets the code UI after an expired or cancelled sign-in and enables Connect and Reconnect
    /// again. Each control is null-checked, so this can run before the page is built. The layout is
    /// forced because hiding the code panel and changing the message alter heights while the width
    /// stays the same.
    /// </summary>
    private void ClearTwitchCodeUi(string message)
    {
        string forget = lastTwitchCode;
        lastTwitchCode = "";
        if (lblTwitchCode != null) lblTwitchCode.Text = "";
        if (pnlTwitchCode != null) pnlTwitchCode.Visible = false;
        ClearTwitchClipboard(forget);
        if (btnTwitchConnect != null)
        {
            btnTwitchConnect.Visible = true;
            btnTwitchConnect.Enabled = true;
        }
        if (btnTwitchReconnect != null) btnTwitchReconnect.Enabled = true;
        if (lblTwitchState != null)
        {
            lblTwitchState.Visible = true;
            lblTwitchState.Text = message ?? "";
        }
        LayoutPlatforms(true);
    }

    /// Clears the clipboard only while it still holds the code Stream Aid copied. Removing the user's own unrelated clipboard
    /// content would be worse than the single confidential code it contains.
    private void ClearTwitchClipboard(string code)
    {
        // A null or empty code means nothing was copied, so the clipboard is left alone.
        if (string.IsNullOrEmpty(code)) return;
        try { if (Clipboard.ContainsText() && Clipboard.GetText() == code) Clipboard.Clear(); }
        catch { /* the clipboard is locked by another app; nothing to clear */ }
    }

    /// <summary>
    /// Runs only after the user confirms. It stops chat, cancels any sign-in, deletes the saved
    /// login, clears the code UI and clipboard, and finally refreshes so the cards show the
    /// signed-out state. Failures in the early steps are ignored, so the later steps still run.
    /// </summary>
    private void RemoveTwitchAccount()
    {
        if (!UiDialog.Confirm(this, "Remove Twitch account",
            "Remove the saved Twitch sign-in from this computer? You can connect again straight away.", "Yes", "No"))
        {
            return;
        }

        try { StopTwitchChat(); } catch { /* not connected */ }
        try { TwitchChat.CancelSignIn(); } catch { /* no sign-in in flight */ }

        try
        {
            // The saved login is twitch.json in an app folder under the user's roaming application
            // data. A missing file is skipped, and a delete that throws is ignored.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Stream Aid", "twitch.json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* already gone */ }

        string forget = lastTwitchCode;
        lastTwitchCode = "";
        lblTwitchCode.Text = "";
        pnlTwitchCode.Visible = false;
        ClearTwitchClipboard(forget);
        RefreshPlatformStatus();
    }

    /// <summary>
    /// Recomputes the TikTok card and header from the saved login flags, the shared reader status
    /// and the cached live check. Returns without changes when the session host is gone or
    /// disposed, or when the card was never built. Any error is swallowed so one bad read does not
    /// break the refresh.
    /// </summary>
    private void UpdateTikStatusOnly()
    {
        try
        {
            if (tiktokSessionHost == null || tiktokSessionHost.Disposed) return;
            if (lblTikState == null) return;

            string handleNow = LoadTikTokHandle();
            TikTokStatus ts = ReadTikTokPlatformStatus();
            bool configured = ts.ActiveReaderExists;
            bool paused = TikTokBuiltIn.LoadTikTokPaused();
            bool viewerLogin = LoadTikTokLoggedIn();
            bool replyAccount = LoadUseDifferentReplyAccount();
            bool replyLogin = LoadTikTokReplyLoggedIn();
            // Login and logout swap on the viewer login flag. The reply-account buttons appear
            // only when a separate reply account is chosen.
            if (btnTikLogin != null) btnTikLogin.Visible = !viewerLogin;
            if (btnTikLogout != null) btnTikLogout.Visible = viewerLogin;
            if (btnTikReplyLogin != null) btnTikReplyLogin.Visible = replyAccount && !replyLogin;
            if (btnTikReplyLogout != null) btnTikReplyLogout.Visible = replyAccount && replyLogin;
            bool freshLoginNeeded = NeedsFreshLoginAfterWebView2Update();
            if (lblTikNotSigned != null)
            {
                // After a WebView2 update the log-in-again text shows even when the saved flag
                // says signed in.
                if (freshLoginNeeded)
                {
                    lblTikNotSigned.Text = "TikTok needs you to log in once after this update - press Log in to TikTok.";
                    lblTikNotSigned.Visible = true;
                }
                else
                {
                    lblTikNotSigned.Text = "Not signed in - Stream Aid cannot read chat until you sign in.";
                    lblTikNotSigned.Visible = !viewerLogin;   // say it once: the status text already carries it when it matters.
                }
            }
            bool liveYes = tiktokLiveState == LiveState.Live;
            bool liveNo = tiktokLiveState == LiveState.NotLive;
            // Checking means a check is in flight, none has finished yet (the timestamp is still
            // MinValue), or the handle in settings differs from the one last checked. The @ is
            // trimmed and case is ignored, so "@Name" and "name" still match.
            bool checking = tiktokLiveChecking || tiktokLiveCheckedAt == DateTime.MinValue
                            || !string.Equals(handleNow.TrimStart('@'), tiktokLiveHandle, StringComparison.OrdinalIgnoreCase);
            // A check finished but returned neither Live nor NotLive, for example the Unknown
            // stored when a check throws.
            bool cannot = !checking && !liveYes && !liveNo && tiktokLiveCheckedAt != DateTime.MinValue;
            // Observing needs an active reader that is alive, a room reported live and no pause.
            // Replying also needs the viewer login, the send-replies setting, the RepliesOn switch
            // and a sender that can send.
            bool observing = configured && ts.ActiveAlive && ts.ActiveRoomLive && !paused;
            bool waitingAgain = configured && ts.ActiveRetrying;
            bool isRunning = configured && (ts.ActiveAlive || ts.ActiveJustStarted || ts.ActiveBrowserRunning
                                            || ts.ActiveRetrying);
            bool replying = observing && viewerLogin && LoadTikTokSendReplies() && RepliesOn
                            && ts.SenderExists && ts.SenderCanSend;
            // The sender's reason is kept only when reading works but replies do not, so it can
            // explain the read-only state.
            string noReplyReason = (observing && !replying && ts.SenderExists) ? ts.PostReason : "";

            string stateText, helper;
            Color stateColor;
            // The first matching rule wins, in this order: not signed in, checking, paused, live
            // ended and retrying, not live, cannot connect, then observing. Being live but not
            // observing also lands on Cannot connect unless the reader is retrying.
            if (!viewerLogin) { stateText = "Not signed in"; helper = "Press Log in to TikTok"; stateColor = Theme.Bad; }
            else if (checking) { stateText = "Checking for live..."; helper = "Replies status pending"; stateColor = Theme.Muted; }
            else if (paused) { stateText = "Paused"; helper = "Press Resume TikTok"; stateColor = Theme.Warn; }
            else if (waitingAgain) { stateText = "Live ended"; helper = "Waiting for next live"; stateColor = Theme.Muted; }
            else if (liveNo) { stateText = "Not live yet"; helper = "Replies start when live"; stateColor = Theme.Muted; }
            else if (cannot || (liveYes && !observing && !waitingAgain)) { stateText = "Cannot connect"; helper = "Check the TikTok log"; stateColor = Theme.Bad; }
            else if (observing)
            {
                stateText = replying ? "Replies on" : "Read only";
                helper = replying ? "Reading live" : "Cannot post"; stateColor = replying ? Theme.Ok : Theme.Warn;
            }
            else { stateText = "Not live yet"; helper = "Replies start when live"; stateColor = Theme.Muted; }

            if (lblTikSendNotice != null)
            {
                // The sender's problem and note are read only while the room is live with an
                // active reader and a sender; otherwise they count as empty.
                string deferred = (liveYes && configured && ts.SenderExists)
                                  ? (ts.SenderLastProblem ?? "").Trim() : "";
                string note     = (liveYes && configured && ts.SenderExists)
                                  ? (ts.SenderLastNote ?? "").Trim() : "";
                string warn = "";
                Color warnColor = Theme.WarnText;
                // The notice uses its own priority, different from the card's. A problem held by
                // the sender outranks the checking and not-live texts, and a note shows in the OK
                // colour. Paused keeps the default warning colour. When no rule matches, or the
                // chosen text is empty, the notice is hidden.
                if (!viewerLogin)
                {
                    warn = "Not signed in. Press Log in to TikTok.";
                    warnColor = Theme.Bad;
                }
                else if (deferred.Length > 0)
                {
                    // TikTok held something: show it, and never call it sent.
                    warn = deferred;
                    warnColor = Theme.Bad;
                }
                else if (note.Length > 0)
                {
                    warn = note;
                    warnColor = Theme.Ok;
                }
                else if (checking) { warn = "Checking for live... Replies status is pending."; warnColor = Theme.Muted; }
                else if (liveNo) { warn = "Not live yet. Replies start by themselves when your TikTok live begins."; warnColor = Theme.Muted; }
                else if (paused) warn = "TikTok is paused. Press Resume TikTok.";
                // Chat is readable only while observing; a reader that is not reading shows the
                // session's own reason instead, such as its failure to start.
                else if (!replying) warn = !observing ? (ts.SenderExists ? ts.PostReason.Trim() : "")
                                    : "Read-only: TikTok chat is readable, but replies cannot be posted"
                                    + (noReplyReason.Length > 0 ? " (" + noReplyReason + ")" : "") + ".";
                lblTikSendNotice.Visible = warn.Length > 0;
                // The text is assigned only when it changes, which avoids repainting and resizing
                // the label on every refresh.
                if (warn.Length > 0 && lblTikSendNotice.Text != warn) lblTikSendNotice.Text = warn;
                if (warn.Length > 0) lblTikSendNotice.ForeColor = warnColor;
            }

            SetStatus(lblCardTikDot, lblCardTikState, lblCardTikValue, stateColor, stateText, helper);
            // The strip across the top carries the same colour and word as the card, so the two can never say two
            // different things about the same connection.
            SetStatus(lblTikHeadDot, lblTikHeadState, lblTikHeadValue, stateColor, stateText, helper);
            UpdateTikLoginLine(handleNow, viewerLogin);

            // Connect is hidden while observing. Stop shows whenever the reader shows any
            // activity, including retries and a browser still running.
            if (btnTikConnect != null) { btnTikConnect.Enabled = !observing; btnTikConnect.Visible = !observing; }
            if (btnTikStop != null) { btnTikStop.Enabled = isRunning; btnTikStop.Visible = isRunning; }
        }
        catch { /* best effort */ }
    }


    /// Whether the platforms page is showing, so a live check is worth asking for.
    private bool LiveChecksAllowed()
    {
        try
        {
            // A visible form with the platforms page attached to a parent is required; an
            // exception from a disposed control counts as not allowed.
            if (IsDisposed || !Visible) return false;
            if (platformsPage == null || platformsPage.IsDisposed) return false;
            return platformsPage.Parent != null;
        }
        catch { return false; }
    }

    /// Redraws the platform status chips after their states change, marshalled onto the UI thread.
    private void RefreshChipsSoon()
    {
        try
        {
            // Without a handle BeginInvoke would throw, so it returns early. The queued refresh
            // runs after the current message.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate
            {
                try { RefreshPlatformStatus(); }
                catch { /* form closing */ }
            }));
        }
        catch { /* form closing */ }
    }

    /// Start a TikTok live check if the page is ready and the handle is not being asked about yet. No-op otherwise,
    /// so it is safe to call on every UI refresh. The check itself runs off the UI thread.
    private void AskTikTokLive(string handle)
    {
        // No session host means TikTok is not set up here, so no check is started.
        if (tiktokSessionHost == null || tiktokSessionHost.Disposed) return;
        // The handle is normalised by trimming spaces and a leading @. An empty result asks
        // nothing.
        handle = (handle ?? "").Trim().TrimStart('@');
        if (handle.Length == 0) return;
        if (!LiveChecksAllowed()) return;
        if (tiktokLiveChecking) return;
        // The same handle is asked again only once 60 seconds have passed since the last stamp. A
        // call 45 seconds later returns; one 61 seconds later asks again.
        if (handle == tiktokLiveHandle && (DateTime.UtcNow - tiktokLiveCheckedAt).TotalSeconds < 60) return;
        // A new handle resets the state to Unknown, so the previous handle's answer is not shown
        // while the new check runs.
        if (handle != tiktokLiveHandle) tiktokLiveState = LiveState.Unknown;
        tiktokLiveHandle = handle;
        // The stamp is set when the check starts as well as when it ends, so the 60-second window
        // also covers the time the check is in flight.
        tiktokLiveCheckedAt = DateTime.UtcNow;
        tiktokLiveChecking = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            LiveState state;
            // Runs on a pool thread. Any exception becomes Unknown, which the card shows as Cannot
            // connect once the check has finished.
            try { state = TikTokBuiltIn.CheckLive(handle, 12000); }
            catch { state = LiveState.Unknown; }
            try
            {
                BeginInvoke(new Action(delegate
                {
                    // Nothing is written if the form was disposed while the check ran. If
                    // BeginInvoke itself throws, the result is dropped.
                    if (IsDisposed) return;
                    tiktokLiveChecking = false;
                    tiktokLiveState = state;
                    tiktokLiveCheckedAt = DateTime.UtcNow;
                    RefreshChipsSoon();
                }));
            }
            catch { /* form closing */ }
        });
    }

    /// Asks whether the Twitch account is live, at most once a minute per account and off the UI thread.
    /// Returns at once while a check is in flight or too recent, so it is safe to call on every refresh.
    private void AskTwitchLive(string account)
    {
        // An empty or null account asks nothing; the same 60-second rule as the TikTok check
        // applies per account.
        if ((account ?? "").Length == 0) return;
        if (!LiveChecksAllowed()) return;
        if (twitchLiveChecking) return;
        if (account == twitchLiveAccount && (DateTime.UtcNow - twitchLiveCheckedAt).TotalSeconds < 60) return;
        // Switching accounts clears the cached live flag, so the previous account's answer is not
        // kept.
        if (account != twitchLiveAccount) twitchLiveCache = false;
        twitchLiveAccount = account;
        twitchLiveCheckedAt = DateTime.UtcNow;
        twitchLiveChecking = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            bool live;
            // A failed check counts as not live.
            try { live = TwitchChat.ChannelIsLive(account); }
            catch { live = false; }
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed) return;
                    twitchLiveChecking = false;
                    twitchLiveCache = live;
                    twitchLiveCheckedAt = DateTime.UtcNow;
                    // The layout is forced because the page width has not changed, so an unforced
                    // pass would do nothing.
                    LayoutPlatforms(true);
                }));
            }
            catch { /* form closing */ }
        });
    }

    /// <summary>
    /// Writes the Twitch card and header from a single HealthPolicy.TwitchCard call, so both show
    /// the same words and colour. Under UiTest no live check is started, so tests queue no
    /// background work.
    /// </summary>
    void UpdateTwitchChipOnly()
    {
        try
        {
            TwitchStatus ts = ReadTwitchPlatformStatus();
            string twitchAccount = ts.Account;
            if (!UiTest) AskTwitchLive(twitchAccount);
            // One decision for the summary, the card and the easy view - see HealthPolicy.TwitchCard.
            string twitchState, twitchNote;
            int twitchLevel;
            HealthPolicy.TwitchCard(twitchAccount, ts.Connected, ts.SendBroken, out twitchState, out twitchNote, out twitchLevel);
            Color twitchColor = HealthColour(twitchLevel);
            SetStatus(lblCardTwitchDot, lblCardTwitchState, lblCardTwitchValue, twitchColor, twitchState, twitchNote);
            // Same words as the card so the two can never fall out of step again - see
            // the TikTok equivalent above.
            SetStatus(lblTwitchHeadDot, lblTwitchHeadState, lblTwitchHeadValue, twitchColor,
                      twitchState, twitchNote);
        }
        catch { /* best effort */ }
    }


    // Writes a platform's shared status to its dot and state labels, in the colour of its health level.
    private static void SetPlatformCardStatus(Label dot, Label state, Label value, FeatureStatus status)
    {
        // A null status leaves the labels as they were, and disposed labels are skipped.
        if (status == null) return;
        Color colour = HealthColour(status.Level);
        if (dot != null && !dot.IsDisposed) dot.ForeColor = colour;
        if (state != null && !state.IsDisposed) { state.Text = status.Text ?? ""; state.ForeColor = colour; }
        if (value != null && !value.IsDisposed) { value.Text = ""; value.Visible = false; }
    }

    // Asks each platform for its status and writes it to its strip.
    private void UpdatePlatformCardStatuses()
    {
        // Runs near the end of RefreshPlatformStatus, so these shared statuses overwrite the
        // header strips that the per-platform updates just set. The cards keep their own text.
        SetPlatformCardStatus(lblTwitchHeadDot, lblTwitchHeadState, lblTwitchHeadValue, PlatformTwitchStatus());
        SetPlatformCardStatus(lblTikHeadDot, lblTikHeadState, lblTikHeadValue, PlatformTikTokStatus());
        SetPlatformCardStatus(lblSpotifyHeadDot, lblSpotifyHeadState, lblSpotifyHeadValue,
                              PlatformSpotifyStatus(null, null));
    }

    /// <summary>
    /// Full redraw of the platforms page: the rail first, then Twitch text, buttons and permission
    /// lines, then TikTok and Spotify, viewer TTS, the header strips and finally a layout pass.
    /// Each platform section runs only when its state label exists. An exception anywhere inside
    /// the try skips the remaining steps and is swallowed.
    /// </summary>
    private void RefreshPlatformStatus()
    {
        RefreshRailStatus();
        try
        {
        TwitchStatus ts = ReadTwitchPlatformStatus();
        string twitchAccount = ts.Account;
        UpdateTwitchChipOnly();
        if (lblTwitchState != null)
        {
            bool twitchConnected = ts.Connected;
            // Broken sending counts only while connected; a disconnected account shows the
            // reconnect text instead.
            bool twitchBroken = twitchConnected && ts.SendBroken;
            lblTwitchState.Text = twitchAccount.Length > 0
                ? (twitchConnected
                   ? (twitchBroken
                      ? "Connected as " + twitchAccount + ", but sending is broken. Reconnect Twitch."
                      : "Connected as " + twitchAccount + ". " + TriggerCommand.Get() + " works in Twitch chat.")
                   : "Signed in as " + twitchAccount + ", not connected. Reconnect Twitch.")
                : "Not signed in. Twitch chat stays off until you connect.";
            // The colour follows the same order as the text: warning for broken, OK for connected,
            // muted otherwise.
            lblTwitchState.ForeColor = twitchBroken ? Theme.Warn : (twitchConnected ? Theme.OkText : Theme.Muted);
            lblTwitchState.Width = Math.Max(SettingsFieldX, platformsFlow.ClientSize.Width - 120);
            // The long state line is shown only while the sign-in code panel is visible; otherwise
            // the hint and the card carry the status.
            lblTwitchState.Visible = pnlTwitchCode != null && pnlTwitchCode.Visible;
            string savedScopes = TwitchChat.SavedScopes();
            // Scopes are checked only for a signed-in account, against the current Twitch mode.
            // Any warning text means a reconnect is needed.
            string scopeWarning = twitchAccount.Length > 0
                ? TwitchChat.ScopeWarning(TwitchModeValue(), savedScopes)
                : "";
            bool needsReconnect = scopeWarning.Length > 0;
            if (lblTwitchScopes != null)
            {
                // Summarises the saved permissions in plain words: none recorded, including
                // follower checks, or chat only, with a reconnect note when a warning exists.
                string friendly = savedScopes.Length == 0
                    ? "chat access is not recorded yet."
                    : (TwitchChat.ScopesHaveFollower(savedScopes)
                       ? "chat reading, sending replies and follower checks."
                       : "chat reading and sending replies" + (needsReconnect ? " (follower checks need Reconnect Twitch)." : "."));
                lblTwitchScopes.Text = "Twitch permissions: " + friendly;
                lblTwitchScopes.Visible = twitchAccount.Length > 0;
            }
            if (lblTwitchScopesTechnical != null)
            {
                lblTwitchScopesTechnical.Text = "OAuth scopes: " + (savedScopes.Length > 0 ? savedScopes : "not recorded yet.");
                lblTwitchScopesTechnical.Visible = twitchAccount.Length > 0;
            }
            if (twitchScopesRow != null) twitchScopesRow.Visible = twitchAccount.Length > 0;
            // With no account the technical scope section is also collapsed, so it does not stay
            // open for the next account.
            if (twitchScopesBody != null && twitchAccount.Length == 0) twitchScopesBody.Visible = false;
            if (lblTwitchScopeWarning != null)
            {
                lblTwitchScopeWarning.Text = scopeWarning;
                lblTwitchScopeWarning.Visible = needsReconnect;
            }
            // Reconnect when it would help: the scopes are missing, or Twitch is signed in but send_broken.
            if (btnTwitchReconnect != null) btnTwitchReconnect.Visible = (needsReconnect || !twitchConnected || twitchBroken) && !pnlTwitchCode.Visible;
            if (btnTwitchConnect != null)
            {
                // Connect shows only without an account and Remove only with one, so exactly one
                // of the two is offered.
                btnTwitchConnect.Visible = twitchAccount.Length == 0;
                btnTwitchConnect.Text = "Connect Twitch";
            }
            if (btnTwitchRemove != null) btnTwitchRemove.Visible = twitchAccount.Length > 0;
            if (lblTwitchHint != null) lblTwitchHint.Text = twitchAccount.Length > 0
                ? (twitchConnected
                   ? (twitchBroken
                      ? "Signed in as " + twitchAccount + ", but sending is broken. Reconnect Twitch."
                      : "Connected as " + twitchAccount + ". Viewers can ask questions with " + TriggerCommand.Get() + " in your chat. Press Remove account to sign out.")
                   : "Signed in as " + twitchAccount + ", not connected. Press Reconnect Twitch to try again; Remove account signs out.")
                : "Sign in once: Twitch opens in Stream Aid's own window and the code is copied to your clipboard, so paste it there.";
            // The avatar is not loaded under UiTest.
            if (!UiTest) LoadTwitchAvatar();
            // Writes the card and header again from the same status read at the top, matching
            // UpdateTwitchChipOnly.
            string twitchCardText, twitchCardNote;
            int twitchCardLevel;
            HealthPolicy.TwitchCard(twitchAccount, ts.Connected, ts.SendBroken, out twitchCardText, out twitchCardNote, out twitchCardLevel);
            Color twitchCardColor = HealthColour(twitchCardLevel);
            SetStatus(lblCardTwitchDot, lblCardTwitchState, lblCardTwitchValue, twitchCardColor,
                      twitchCardText, twitchCardNote);
            SetStatus(lblTwitchHeadDot, lblTwitchHeadState, lblTwitchHeadValue, twitchCardColor,
                      twitchCardText, twitchCardNote);
        }
        if (lblTikState != null)
        {
            UpdateTikStatusOnly();
        }
        if (lblSpotifyState != null)
        {
            // The connected state locks the Client ID box and masks its text; a disconnected state
            // hides the request options and shows the setup help.
            bool connected = SpotifyAuth.IsConnected(QuestionsDataFolder());
            UpdateSpotifyStatusOnly();
            if (btnSpotifyConnect != null)
            {
                btnSpotifyConnect.Visible = !connected;
                btnSpotifyConnect.Enabled = !connected && !spotifyConnecting;
            }
            if (btnSpotifyRemove != null) btnSpotifyRemove.Visible = connected;
            if (chkSpotifyOn != null) chkSpotifyOn.Visible = connected;
            if (chkSpotifyExplicit != null) chkSpotifyExplicit.Visible = connected;
            if (spotifyHelp != null) spotifyHelp.Visible = !connected;
            if (btnSpotifyCopyRedirect != null && !connected) btnSpotifyCopyRedirect.Text = "Copy redirect URI";
            if (txtSpotifyClient != null)
            {
                txtSpotifyClient.Enabled = !connected;
                txtSpotifyClient.UseSystemPasswordChar = connected;
            }
            // An empty Client ID box is filled from the saved secrets file when it exists. Any
            // failure leaves the box as it is.
            if (txtSpotifyClient != null && txtSpotifyClient.Text.Trim().Length == 0)
            {
                // Show the saved Client ID in the box.
                try
                {
                    string secretPath = Path.Combine(QuestionsDataFolder(), "spotify_secrets.json");
                    if (File.Exists(secretPath)) txtSpotifyClient.Text = SpotifySecretsStore.ClientId(secretPath);
                }
                catch { /* leave it */ }
            }
        }
        UpdateViewerTtsStatus();
        UpdatePlatformCardStatuses();
        // PerformLayout lets the flow panel reflow after the visibility changes above.
        if (platformsFlow != null) platformsFlow.PerformLayout();
        }
        catch { /* Status text is best effort; do not crash the config editor when a low-level read fails. */ }
    }


    /// <summary>
    /// Derives the Spotify status from whether a saved sign-in exists, whether song requests are
    /// ticked, and the device message when connected. Four outcomes follow: disconnected with
    /// requests on (warning), disconnected with them off (muted), connected with a device message
    /// (bad), and connected (OK). A device message turns the colour bad even when requests are off,
    /// though the state text then says requests are off.
    /// </summary>
    void UpdateSpotifyStatusOnly()
    {
        // While a sign-in runs, its progress (and the address to open) stays on the state line, and
        // after one that failed, its reason.
        if (lblSpotifyState == null || spotifyConnecting) return;
        bool connected = SpotifyAuth.IsConnected(QuestionsDataFolder());
        if (spotifyConnectNote && !connected) return;
        bool wantRequests = chkSpotifyOn != null && chkSpotifyOn.Checked;
        // The device message is read only when connected; when disconnected, idle is always false.
        string idleReason = connected ? (CPHInline.SpotifyDeviceStatus ?? "") : "";
        bool idle = idleReason.Length > 0;
        bool requestsWaiting = wantRequests && !connected;
        bool platformError = !connected && !wantRequests;
        SetChip(lblRowSpotify, "Spotify", connected, idle || requestsWaiting, !connected
            ? (wantRequests ? "not connected - requests on" : "not connected")
            : (idle ? "no active device" : "connected"), platformError);
        lblSpotifyState.Text = (!connected
            ? (wantRequests
               ? "Song requests are on, but Spotify is not connected. Connect it above."
               : "Not connected (optional).")
            : !wantRequests
               ? "Spotify is connected. Song requests are off."
               : (idle
                  ? idleReason
                  : "Connected. Viewers can request songs."));
        lblSpotifyState.ForeColor = !connected
            ? (wantRequests ? Theme.WarnText : Theme.Muted)
            : (idle ? Theme.Bad : Theme.OkText);
        Color railColor = !connected ? (wantRequests ? Theme.Warn : Theme.Muted)
                                     : (idle ? Theme.Bad : Theme.Ok);
        string railText = !connected ? (wantRequests ? "Needs action" : "Not connected")
                                     : (idle ? "Needs action" : "Connected");
        string railNote = !connected ? (wantRequests ? "Song requests on, Spotify not connected" : "Not connected")
                                     : (!wantRequests ? "Song requests off"
                                        : (idle ? "No active device" : "Letting viewers request songs"));
        SetStatus(lblCardSpotifyDot, lblCardSpotifyState, lblCardSpotifyValue, railColor, railText, railNote);
        // The header uses the same colour and word as the card, and its note differs only in the
        // connected-and-ready wording.
        SetStatus(lblSpotifyHeadDot, lblSpotifyHeadState, lblSpotifyHeadValue, railColor, railText,
                  !connected ? (wantRequests ? "Song requests on, Spotify not connected" : "Not connected")
                             : (!wantRequests ? "Song requests off" : (idle ? "No active device" : "Song requests on")));
    }


    /// <summary>
    /// Runs only after the user confirms. It deletes the saved Spotify secrets file. If that fails,
    /// it reports the error and stops, so the UI is not reset while the sign-in is still on disk.
    /// Otherwise it clears the Client ID box, unticks requests, saves the config and refreshes the
    /// page.
    /// </summary>
    private void RemoveSpotify()
    {
        if (!UiDialog.Confirm(this, "Remove Spotify",
            "Disconnect Spotify from Stream Aid?\n\n" +
            "Song requests stop working until you connect again. Your Spotify app and Client ID are not changed.",
            "Yes", "No"))
        {
            return;
        }
        try
        {
            string secretPath = Path.Combine(QuestionsDataFolder(), "spotify_secrets.json");
            if (File.Exists(secretPath)) File.Delete(secretPath);
        }
        catch (Exception exception)
        {
            UiDialog.Info(this, "Spotify", "Could not remove the Spotify sign-in: " + exception.Message);
            return;
        }
        if (txtSpotifyClient != null) { txtSpotifyClient.Text = ""; txtSpotifyClient.UseSystemPasswordChar = false; }
        if (chkSpotifyOn != null && chkSpotifyOn.Checked) chkSpotifyOn.Checked = false;
        SaveConfig(false);
        RefreshPlatformStatus();
    }

    /// <summary>
    /// Builds one wrapping line of text for a Spotify step, capped at 600 pixels wide.
    /// </summary>
    private Label SpotifyStep(string text)
    {
        return new Label { Text = text, AutoSize = true, MaximumSize = new Size(600, 0),
                           Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 6) };
    }
}
