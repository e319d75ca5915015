/*
 * Builds the Platforms tab of the settings form as three stacked cards for Twitch, TikTok and
 * Spotify inside one scrolling top-down panel, then wires each control to the form's shared
 * helpers. Button and checkbox handlers save a setting first, act on the TikTok session controller
 * or the Twitch and Spotify handlers, and end with RefreshPlatformStatus so the labels match the
 * new state. Flags such as suppressPauseTick, suppressSendTick, suppressTwitchModeSave and
 * syncingStandaloneRows stop handlers from saving or restarting while the code sets a control
 * itself. A two-second timer keeps polling TikTok live state and refreshing all card statuses for
 * as long as the session host exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class ConfigEditor : Form
{
TabPage BuildPlatformsTab()
{
    // The page is kept in platformsPage and the scrolling panel in platformsFlow, which holds all
    // three cards, so other members can reach them after this method returns.
    TabPage p = new TabPage("Platforms"); platformsPage = p;
    platformsFlow = new FlowLayoutPanel {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoScroll = true, Padding = new Padding(16, 8, 16, 8)
    };
    p.Controls.Add(platformsFlow);
    // These nine card labels are created hidden and are never added to any container here. Other
    // code can still assign their text, but nothing in this tab shows it.
    lblCardTikDot = new Label { Visible = false };
    lblCardTikState = new Label { Visible = false };
    lblCardTikValue = new Label { Visible = false };
    lblCardTwitchDot = new Label { Visible = false };
    lblCardTwitchState = new Label { Visible = false };
    lblCardTwitchValue = new Label { Visible = false };
    lblCardSpotifyDot = new Label { Visible = false };
    lblCardSpotifyState = new Label { Visible = false };
    lblCardSpotifyValue = new Label { Visible = false };
    // The trigger word is read once while the text is built, so this description keeps the old
    // word if the trigger changes later in the session. The out labels become the card's header
    // dot, state and value.
    FlowLayoutPanel twitchCard = AddPlatformCard(platformsFlow, "Twitch", "Connect Twitch chat once; then viewers can ask questions with " + TriggerCommand.Get() + ".", out lblTwitchHeadDot, out lblTwitchHeadState, out lblTwitchHeadValue);
    // AddCardRow(twitchCard, null) gives the header row that holds the Connect and Remove buttons,
    // while twitchCardBody below holds everything else.
    FlowLayoutPanel twitchCardHead = AddCardRow(twitchCard, null);
    FlowLayoutPanel twitchCardBody = SectionBody();
    twitchCardBody.Visible = true;
    twitchCard.Controls.Add(twitchCardBody);
    pbTwitchAvatar = new PictureBox { Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom, Visible = false, BorderStyle = BorderStyle.FixedSingle };
    lblTwitchState = new Label { AutoSize = false, Height = 48, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Theme.Muted, Visible = false };
    FlowRow(twitchCardBody, pbTwitchAvatar, lblTwitchState);
    lblTwitchCode = new Label { Text = "", AutoSize = true, Font = new Font("Consolas", 17, FontStyle.Bold), ForeColor = Theme.InfoText, Margin = new Padding(0, 0, 14, 0) };
    btnTwitchCopy = new Button { Text = "Copy code", Width = 96, Height = 30 };
    // With no device code yet, the click does nothing. Otherwise it puts the same code back on the
    // clipboard and names it in the state label, so the user can see which code was copied.
    btnTwitchCopy.Click += new EventHandler((s, e) => { if (lastTwitchCode.Length == 0) return; CopyCodeToClipboard(); lblTwitchState.Text = "Code " + lastTwitchCode + " copied again."; });
    btnTwitchOpen = new Button { Text = "Open Twitch", Width = 104, Height = 30 };
    btnTwitchOpen.Click += new EventHandler((s, e) => OpenTwitchVerification());
    pnlTwitchCode = FlowRow(twitchCardBody, lblTwitchCode, btnTwitchCopy, btnTwitchOpen);
    pnlTwitchCode.Visible = false;
    // Connect and Remove share the header row. Remove starts hidden, so only one of the two shows
    // until status code swaps them.
    btnTwitchConnect = Theme.Primary("Connect Twitch", 160);
    btnTwitchConnect.Height = 32;
    btnTwitchConnect.Click += new EventHandler(TwitchConnectButtonClicked);
    twitchCardHead.Controls.Add(btnTwitchConnect);
    btnTwitchRemove = Theme.Secondary("Remove account", 160);
    btnTwitchRemove.Height = 32;
    btnTwitchRemove.Visible = false;
    btnTwitchRemove.Click += new EventHandler(TwitchRemoveButtonClicked);
    twitchCardHead.Controls.Add(btnTwitchRemove);
    lblTwitchHint = FlowText(twitchCardBody, "Sign in once: Twitch opens in Stream Aid's own window and the code is copied to your clipboard, so paste it there.", Theme.Muted);
    Label twitchWhoLabel = new Label { Text = "Who can use " + TriggerCommand.Get() + ":", AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 4, 8, 4) };
    cmbTwitchWho = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 0, 6) };
    cmbTwitchWho.Items.AddRange(new object[] { "Everyone", "Moderators only", "Subscribers only", "Followers only", "VIPs only", "Superfans (subscribers)" });
    cmbTwitchWho.SelectedIndex = 0;
    // suppressTwitchModeSave lets code set the index, for example while loading settings, without
    // saving back. A user change is saved at once, and only if a config path is known.
    cmbTwitchWho.SelectedIndexChanged += new EventHandler((s, e) => {
        if (suppressTwitchModeSave) return;
        if (cfgPath.Length > 0) SaveConfig(true);
        RefreshPlatformStatus();
    });
    FlowRow(twitchCardBody, twitchWhoLabel, cmbTwitchWho);
    lblTwitchScopes = FlowText(twitchCardBody, "", Theme.Muted);
    twitchScopesArrow = DisclosureHeader(twitchCardBody, "Advanced Twitch permissions");
    // The disclosure header sits inside its own row, so its Parent is kept to show or hide the
    // whole row later.
    twitchScopesRow = twitchScopesArrow.Parent;
    twitchScopesBody = SectionBody();
    lblTwitchScopesTechnical = new Label {
        AutoSize = true, MaximumSize = new Size(820, 0), Font = Theme.HelperMain,
        ForeColor = Theme.Muted, Margin = new Padding(0, 2, 0, 4)
    };
    twitchScopesBody.Controls.Add(lblTwitchScopesTechnical);
    twitchCardBody.Controls.Add(twitchScopesBody);
    // Flips the body, matches the arrow's Open flag to it and repaints the arrow. It then asks for
    // a forced relayout, because the card's height has changed.
    twitchScopesArrow.Click += new EventHandler((s, e) => {
        twitchScopesBody.Visible = !twitchScopesBody.Visible;
        twitchScopesArrow.Open = twitchScopesBody.Visible;
        twitchScopesArrow.Invalidate();
        LayoutPlatforms(true);
    });
    lblTwitchScopeWarning = new Label { AutoSize = false, Height = 22, ForeColor = Theme.Warn, Margin = new Padding(0, 2, 8, 2), Visible = false };
    btnTwitchReconnect = new Button { Text = "Reconnect Twitch", Width = 150, Height = 30, Visible = false, Margin = new Padding(0, 0, 0, 4) };
    btnTwitchReconnect.Click += new EventHandler((s, e) => BeginTwitchConnect());
    FlowRow(twitchCardBody, lblTwitchScopeWarning, btnTwitchReconnect);
    FlowLayoutPanel tiktokCard = AddPlatformCard(platformsFlow, "TikTok", "Sign in to TikTok once; Stream Aid reads chat and can reply when replies are on.", out lblTikHeadDot, out lblTikHeadState, out lblTikHeadValue);
    FlowLayoutPanel tiktokCardHead = AddCardRow(tiktokCard, null);
    FlowLayoutPanel tiktokCardBody = SectionBody();
    tiktokCardBody.Visible = true;
    tiktokCard.Controls.Add(tiktokCardBody);
    lblTikSetupSteps = FlowText(tiktokCardBody,
        "1. Log in to TikTok.  2. Enter the TikTok username you stream from.  3. When live, press Check now - start if live.",
        Theme.Muted);
    lblTikSetupSteps.MaximumSize = new Size(820, 0);
    btnCheckChat = Theme.Secondary("Check chat login", 150);
    btnCheckChat.Click += new EventHandler((s, e) => CheckChatLogin());
    tiktokCardHead.Controls.Add(btnCheckChat);
    lblTikState = new Label { Visible = false };
    lblTikReply = new Label { Visible = false };
    lblTikLive = new Label { Visible = false };
    lblTikRuleWarning = new Label { Visible = false };
    FlowLayoutPanel accountGroup = TikGroup(tiktokCardBody,
        "Which live should Stream Aid watch?", null);
    accountGroup.Controls.Add(new Label { Text = "TikTok username", AutoSize = true, Font = Theme.Body,
        ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 2) });
    txtTikHandle = new TextBox { Width = 280, Text = LoadTikTokHandle(), Font = Theme.Body,
        Margin = new Padding(0, 0, 0, 4) };
    // This handler only acts once the box is empty or whitespace; a non-empty name is saved on
    // Leave instead. Clearing the box saves an empty handle right away and stops a running reader,
    // so the app never keeps reading a name the user has removed.
    txtTikHandle.TextChanged += new EventHandler((s, e) =>
    {
        if ((txtTikHandle.Text ?? "").Trim().Length > 0) return;
        SaveTikTokHandle("");
        TikTokStatus cleared = ReadTikTokPlatformStatus();
        // The stop and warning happen only when a reader is active. Clearing the box with no
        // reader running just saves the empty handle.
        if (cleared.ActiveReaderExists)
        {
            StopBuiltInTikTok();
            SetTikStatus("Username cleared, so TikTok is disconnected. Press Start reading TikTok to use a name.", Theme.Warn);
            RefreshPlatformStatus();
        }
    });
    txtTikHandle.Leave += new EventHandler((s, e) => {
        // Trim and then TrimStart('@') remove every leading @, so " @@name " becomes "name". An
        // empty result returns early, because the TextChanged handler already handled clearing.
        string typed = (txtTikHandle.Text ?? "").Trim().TrimStart('@');
        if (typed.Length == 0) return;
        SaveTikTokHandle(typed);
        // SwitchHandle decides whether the old session must end. Only when its plan has StopAll
        // set does the user see a message naming the old and new handles. The new reader is not
        // started here; the message tells the user how to start it.
        TikTokControlPlan plan = TikTokSessionController().SwitchHandle(typed);
        if (plan.StopAll) {
            string previous = plan.OldHandle;
            SetTikStatus("Username changed from @" + previous + " to @" + typed + ". The old reader was stopped; press Start reading TikTok or Check now - start if live to start the new one.", Theme.Muted);
            RefreshPlatformStatus();
        }
    });
    accountGroup.Controls.Add(txtTikHandle);
    accountGroup.Controls.Add(TikHelper("The account you stream from - this is the live Stream Aid watches."));
    btnTikConnect = Theme.Primary("Start reading TikTok", 190);
    btnTikConnect.Height = 34;
    // The name is taken from the text box, not from the saved handle, and is saved before
    // starting. So a name typed but never left still gets stored before any reader uses it.
    btnTikConnect.Click += new EventHandler((s, e) => {
        string typedName = (txtTikHandle.Text ?? "").Trim().TrimStart('@');
        if (typedName.Length == 0) {
            MessageBox.Show("Type the TikTok account you stream from, for example yourname.",
                "TikTok", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SaveTikTokHandle(typedName);
        // DecideStart is given the saved pause flag. When it says to clear pause, the click
        // clears it, both in the saved setting and on the checkbox, before starting the reader
        // below.
        LivePolicy.StartDecision decision = LivePolicy.DecideStart(TikTokBuiltIn.LoadTikTokPaused(), true);
        if (decision.ClearPause) {
            bool persisted = TikTokBuiltIn.SaveTikTokPaused(false);
            if (chkTikPause != null) {
                // suppressPauseTick makes the checkbox handler only refresh status. Without it,
                // that handler would save pause and apply it to the session a second time. The
                // finally block clears the flag even if setting Checked throws.
                suppressPauseTick = true;
                try { chkTikPause.Checked = false; } finally { suppressPauseTick = false; }
            }
            // When saving fails, pause is off only in memory. The user gets both a status line and
            // a dialog, because the pause would come back after a restart.
            if (!persisted) {
                string message = "Pause is off for this run, but Stream Aid could not save the setting. TikTok may still be paused after Stream Aid restarts.";
                SetTikStatus(message, Warn);
                MessageBox.Show(message, "Pause TikTok", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // The reply flag comes from the checkbox when it exists, and is false otherwise.
        if (decision.Start) TikTokSessionController().StartReader(typedName, chkTikSend != null && chkTikSend.Checked, false);
        RefreshPlatformStatus();
    });
    btnTikCheck = new Button { Text = "Check now - start if live", Width = 220, Height = 34,
        Margin = new Padding(8, 0, 0, 0) };
    btnTikCheck.Click += new EventHandler((s, e) => RunTikTokLiveCheck(true));
    tiktokCardHead.Controls.Add(btnTikConnect);
    btnTikStop = Theme.Secondary("Stop reading", 140);
    btnTikStop.Height = 34;
    btnTikStop.Visible = false;
    btnTikStop.Margin = new Padding(8, 0, 0, 0);
    btnTikStop.Click += new EventHandler((s, e) => {
        // The handle is read before StopAll, so the message can name the account that was being
        // read. With no handle, the @ part is left out.
        string who = TikTokSessionController().Status().SessionHandle;
        TikTokSessionController().StopAll();
        SetManualTikStatus("Stopped reading" + (who.Length > 0 ? " @" + who : "") + ". Press Start reading TikTok, or Check now - start if live, to start again.", Theme.Muted);
        RefreshPlatformStatus();
    });
    tiktokCardHead.Controls.Add(btnTikStop);
    FlowRow(accountGroup, btnTikCheck);
    chkTikPause = new CheckBox { Text = "Pause TikTok", AutoSize = true,
        Checked = TikTokBuiltIn.LoadTikTokPaused(), Margin = new Padding(0) };
    chkTikPause.CheckedChanged += new EventHandler((s, e) => {
        // A change made by code only refreshes status. A change by the user is saved and also
        // applied to the running session, even if the save fails.
        if (suppressPauseTick) { RefreshPlatformStatus(); return; }
        bool persisted = TikTokBuiltIn.SaveTikTokPaused(chkTikPause.Checked);
        TikTokSessionController().SetPaused(chkTikPause.Checked);
        // Each direction has its own warning, because a failed save means the opposite state
        // returns after a restart: connecting again or staying paused.
        if (!persisted) {
            string message = chkTikPause.Checked
                ? "Pause is on for this run, but Stream Aid could not save the setting. TikTok may connect again after Stream Aid restarts."
                : "Pause is off for this run, but Stream Aid could not save the setting. TikTok may still be paused after Stream Aid restarts.";
            SetTikStatus(message, Warn);
            MessageBox.Show(message, "Pause TikTok", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        RefreshPlatformStatus();
    });
    accountGroup.Controls.Add(chkTikPause);
    FlowLayoutPanel accountSection = TikGroup(tiktokCardBody,
        "Which account should Stream Aid use?", null);
    pbTikAvatar = new PictureBox {
        Width = 30,
        Height = 30,
        SizeMode = PictureBoxSizeMode.Zoom,
        Visible = false,
        Margin = new Padding(0, 4, 8, 0)
    };
    // The login label starts as "Not signed in" in the bad colour. Status refresh code is expected
    // to change it once a login is found.
    lblTikLoginState = new Label { AutoSize = true,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        ForeColor = Theme.Bad, Margin = new Padding(0, 6, 0, 0), Text = "Not signed in" };
    FlowLayoutPanel accountStateRow = new FlowLayoutPanel {
        FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(0, 2, 0, 6)
    };
    // This margin replaces the one set in the initializer above, so the avatar sits flush at the
    // top of the row next to the login label.
    pbTikAvatar.Margin = new Padding(0, 0, 8, 0);
    accountStateRow.Controls.Add(pbTikAvatar);
    accountStateRow.Controls.Add(lblTikLoginState);
    accountSection.Controls.Add(accountStateRow);
    btnTikLogin = new Button { Text = "Log in to TikTok", Width = 160, Height = 34, Visible = false, Margin = new Padding(0, 0, 8, 0) };
    btnTikLogin.Click += new EventHandler((s, e) => {
        // Logging in needs a stream name first, because it starts a reader for that name with true
        // as the last argument. The Start button passes false there. The reply setting here comes
        // from the saved value, not from the checkbox.
        string name = (txtTikHandle.Text ?? "").Trim().TrimStart('@');
        if (name.Length == 0) { MessageBox.Show("Type the TikTok username you stream from first.", "TikTok", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        SaveTikTokHandle(name);
        TikTokSessionController().StartReader(name, LoadTikTokSendReplies(), true);
        RefreshPlatformStatus();
    });
    btnTikLogout = new Button { Text = "Log out of TikTok", Width = 160, Height = 34, Visible = false, Margin = new Padding(0, 0, 8, 0) };
    btnTikLogout.Click += new EventHandler((s, e) => { LogOutTikTok(); RefreshPlatformStatus(); });
    FlowRow(accountSection, btnTikLogin, btnTikLogout);
    accountSection.Controls.Add(TikHelper("Stream Aid needs a TikTok account to work: that account reads the chat, likes, gifts and joins, and posts replies when replies are on. It does not have to be the account you stream from."));
    lblTikNotSigned = new Label {
        Text = "Not signed in - Stream Aid cannot read chat until you sign in.",
        AutoSize = false, Height = 24, Font = Theme.Body, ForeColor = Theme.WarnText,
        Margin = new Padding(0, 0, 0, 6)
    };
    accountSection.Controls.Add(lblTikNotSigned);
    lblTikSendNotice = new Label {
        Text = "", AutoSize = true, MaximumSize = new Size(620, 0),
        Font = Theme.Body, ForeColor = Theme.WarnText, Visible = false,
        Margin = new Padding(0, 0, 0, 6)
    };
    accountSection.Controls.Add(lblTikSendNotice);
    FlowLayoutPanel replyAccountSection = TikGroup(accountSection,
        "Replies from a different account",
        "Use another TikTok account only for replies, if you want.");
    chkTikDifferentReply = new CheckBox {
        Text = "Use a different TikTok account for replies", AutoSize = true,
        Checked = LoadUseDifferentReplyAccount(), Margin = new Padding(0, 2, 0, 2)
    };
    // The checkbox is saved first, and then the built-in reader is started again for the saved
    // handle, so the new reply-account choice takes effect. Nothing restarts when no handle is
    // saved, and a name still being typed in the box is not used.
    chkTikDifferentReply.CheckedChanged += new EventHandler((s, e) => {
        SaveUseDifferentReplyAccount(chkTikDifferentReply.Checked);
        string user = LoadTikTokHandle();
        if (user.Length > 0) StartBuiltInTikTok(user, LoadTikTokSendReplies(), false);
        RefreshPlatformStatus();
    });
    replyAccountSection.Controls.Add(chkTikDifferentReply);
    btnTikReplyLogin = new Button { Text = "Log in reply account...", Width = 160, Height = 30, Visible = false };
    btnTikReplyLogin.Click += new EventHandler((s, e) => {
        // Same name check and save as the main login button. This one starts only the sender, the
        // reply side, for that stream name.
        string user = (txtTikHandle.Text ?? "").Trim().TrimStart('@');
        if (user.Length == 0) { MessageBox.Show("Type the TikTok username you stream from first.", "TikTok", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        SaveTikTokHandle(user);
        TikTokSessionController().StartSender(user, true, LoadTikTokSendReplies());
        RefreshPlatformStatus();
    });
    btnTikReplyLogout = new Button { Text = "Log out reply account", Width = 150, Height = 30, Visible = false };
    // Logging out the reply account stops the sender and saves the logged-in flag as false before
    // updating status. The saved state then matches what is running.
    btnTikReplyLogout.Click += new EventHandler((s, e) => { TikTokSessionController().StopSender(); SaveTikTokReplyLoggedIn(false); SetTikReplyStatus("The reply account is logged out. Replies are off.", Theme.Muted); RefreshPlatformStatus(); });
    FlowRow(replyAccountSection, btnTikReplyLogin, btnTikReplyLogout);
    chkTikSend = new CheckBox { Text = "Let Stream Aid reply in chat", AutoSize = true,
        Checked = LoadTikTokSendReplies(), Margin = new Padding(0, 4, 0, 2) };
    chkTikSend.CheckedChanged += new EventHandler((s, e) => {
        // suppressSendTick works like suppressPauseTick: code that sets Checked only refreshes
        // status. A user change is saved and the reader is restarted for the saved handle, so the
        // new reply setting applies to the running session.
        if (suppressSendTick) { RefreshPlatformStatus(); return; }
        SaveTikTokSendReplies(chkTikSend.Checked);
        string chatUser = LoadTikTokHandle();
        if (chatUser.Length > 0) TikTokSessionController().StartReader(chatUser, chkTikSend.Checked, false);
        RefreshPlatformStatus();
    });
    accountSection.Controls.Add(chkTikSend);
    Label summaryToggle, summaryGift, summaryText;
    // CardHeader returns an arrow and three summary labels. This section uses only the plain text
    // summary and hides the toggle and gift summaries.
    Panel advHead = CardHeader(tiktokCardBody, "Advanced TikTok settings", out advArrow, out summaryToggle,
        out summaryGift, out summaryText);
    summaryToggle.Visible = false;
    summaryGift.Visible = false;
    summaryText.Text = "Messages and support";
    // The arrow starts closed. The click handler further down keeps it in step with
    // advBody.Visible after each toggle.
    advArrow.Open = false;
    advBody = SectionBody();
    tiktokCardBody.Controls.Add(advBody);
    FlowLayoutPanel rulesGroup = TikGroup(advBody, "What the bot says when someone cannot use it",
        "Choose who can use the bot, and write what each person sees.");
    cmbTikWho = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList,
        Font = Theme.Body, Margin = new Padding(0, 0, 0, 6) };
    cmbTikWho.Items.AddRange(new object[] { "Everyone", "Followers only", "Fan club members (any level)",
                                            "Moderators only", "Superfans (fan club level 10+)" });
    // Index 0 is "Everyone". The list order here must match how the saved mode is read and written
    // elsewhere, because the selection is kept as a position.
    cmbTikWho.SelectedIndex = 0;
    // Saved and applied the moment it changes, so the bot does what the
    // label next to it says without needing a Save press.
    cmbTikWho.SelectedIndexChanged += new EventHandler((s, e) =>
    {
        // suppressTikModeSave keeps code that loads the setting from saving it back.
        if (suppressTikModeSave) return;
        if (cfgPath.Length > 0) SaveConfig(true);
        RefreshPlatformStatus();
    });
    rulesGroup.Controls.Add(new Label { Text = "Who can use the bot", AutoSize = true, Font = Theme.Body,
        ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 2) });
    rulesGroup.Controls.Add(cmbTikWho);
    // The box accepts 0 to 120 seconds, so the saved cooldown must be in that range when the tab
    // is built, or setting Value throws. Each change is saved and sent to the running session at
    // once, and the config is saved a little later through ScheduleAutoSave.
    NumericUpDown waitBox = new NumericUpDown { Minimum = 0, Maximum = 120, Width = 70, Value = LoadTikTokCooldownSeconds(), Font = Theme.Body, Margin = new Padding(0, 0, 6, 6) };
    waitBox.ValueChanged += new System.EventHandler((s, e) => { SaveTikTokCooldownSeconds((int)waitBox.Value); TikTokSessionController().ApplyConfiguration(); ScheduleAutoSave(); });
    rulesGroup.Controls.Add(new Label { Text = "Wait between answers to the same person", AutoSize = true, Font = Theme.Body,
        ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 2) });
    FlowRow(rulesGroup, waitBox, new Label { Text = "seconds", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Muted });
    // --- custom messages ---
    txtTikDeniedFollowers = new TextBox { Width = 520, MaxLength = 240, Text = "Followers-only is on here." };
    txtTikDeniedFanClub = new TextBox { Width = 520, MaxLength = 240, Text = "Fan-club members only here." };
    txtTikDeniedModerators = new TextBox { Width = 520, MaxLength = 240, Text = "Moderators only here." };
    txtTikEventReaderRequired = new TextBox { Width = 520, MaxLength = 240,
        Text = "Stream Aid is not signed in. Log in to TikTok to read chat." };
    // TikMessageField adds a caption, a hint and the given box to the rules group. The hint names
    // the "Who can use the bot" choice that makes the message appear.
    TikMessageField(rulesGroup, "If someone is not a follower", "Sent when Followers only is chosen.", txtTikDeniedFollowers);
    TikMessageField(rulesGroup, "If someone is not in your fan club", "Sent when Fan club members (any level) is chosen.", txtTikDeniedFanClub);
    TikMessageField(rulesGroup, "If someone is not a moderator", "Sent when Moderators only is chosen.", txtTikDeniedModerators);
    TikMessageField(rulesGroup, "If Stream Aid is not signed in", "Sent if someone asks before the TikTok account is signed in.", txtTikEventReaderRequired);

    FlowLayoutPanel diag = TikGroup(advBody, "Diagnostics",
        "For support: copy the TikTok log and paste it into your message.");
    Button copyLogButton = new Button { Text = "Copy TikTok log", Width = 130, Height = 30 };
    copyLogButton.Click += new EventHandler((s, e) =>
    {
        try
        {
            // The log is read from the Stream Aid folder under the roaming application data
            // folder. If the file does not exist yet, a placeholder line is copied instead.
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid", "tiktok-builtin.log");
            string log = File.Exists(logPath) ? File.ReadAllText(logPath) : "(no TikTok log has been written yet)";
            // Line endings are first changed to plain \n so that Windows and Unix endings split
            // the same way. Then the last lines are kept: with 100 lines, take is 60 and copying
            // starts at index 40; with 10 lines, all 10 are kept from index 0. Trim then drops the
            // empty element left by a trailing newline.
            string[] lines = log.Replace("\r\n", "\n").Split('\n');
            int take = Math.Min(lines.Length, 60);
            string tail = string.Join("\r\n", lines, lines.Length - take, take).Trim();
            TikTokStatus logStatus = ReadTikTokPlatformStatus();
            // The link state has three values: no reader, a reader that is alive ("attached to the
            // page"), or a reader that exists but is not alive. The reading name comes from the
            // active reader when it reports one, and from the saved handle otherwise.
            string linkText = !logStatus.ActiveReaderExists ? "not started" : logStatus.ActiveAlive ? "attached to the page" : "started but not attached";
            string reading = logStatus.ActiveReaderExists && logStatus.ActiveReadingAs.Length > 0
                ? logStatus.ActiveReadingAs : LoadTikTokHandle();
            // The header puts the build label, the local time, the link state, the login flag, the
            // reply account ("-" when none) and the reading account above the log, so a pasted log
            // can be read on its own.
            string header = "Stream Aid 1.0.1.98  |  "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n"
                + "link: " + linkText + "  |  logged in: "
                + (LoadTikTokLoggedIn() ? "yes" : "no")
                + "  |  replying as: @" + (logStatus.SenderReplyingAs.Length > 0 ? logStatus.SenderReplyingAs : "-")
                + "  |  reading: @" + reading + "\r\n\r\n";
            Clipboard.SetText(header + tail);
            SetBarStatus("The last lines of the TikTok log are on your clipboard - paste them into your message.");
        }
        catch (Exception ex) { SetBarStatus("Could not copy the TikTok log: " + ex.Message); }
    });
    diag.Controls.Add(copyLogButton);
    // The same toggle as the Twitch permissions section: flip the body, sync and repaint the
    // arrow, then force a relayout for the new height.
    advArrow.Click += new EventHandler((s, e) =>
    {
        advBody.Visible = !advBody.Visible;
        advArrow.Open = advBody.Visible;
        advArrow.Invalidate();
        LayoutPlatforms(true);
    });
    FlowLayoutPanel spotifyCard = AddPlatformCard(platformsFlow, "Spotify", "Connect Spotify to let viewers request songs; it is optional until requests are switched on.", out lblSpotifyHeadDot, out lblSpotifyHeadState, out lblSpotifyHeadValue);
    FlowLayoutPanel spotifyCardHead = AddCardRow(spotifyCard, null);
    FlowLayoutPanel spotifyCardBody = SectionBody();
    spotifyCardBody.Visible = true;
    spotifyCard.Controls.Add(spotifyCardBody);
    // The state label starts as not connected. Status refresh code is expected to update it and to
    // switch the Connect and Remove buttons, since Remove starts hidden.
    lblSpotifyState = FlowText(spotifyCardBody, "Not connected (optional).", Theme.Muted);
    spotifyCardBody.Controls.Add(lblSpotifyWho = new Label { AutoSize = true, ForeColor = Theme.OkText, Margin = new Padding(0, 0, 0, 6) });
    spotifyCardBody.Controls.Add(TikHelper("A Spotify developer Client ID is needed for this. The setup steps are below."));
    txtSpotifyClient = new TextBox { Width = 330 };
    FlowRow(spotifyCardBody, new Label { Text = "Client ID", AutoSize = true, ForeColor = Theme.Text, Width = 60 }, txtSpotifyClient);
    spotifyCardBody.Controls.Add(TikHelper("You only need the Client ID. There is no secret to paste."));
    btnSpotifyConnect = Theme.Primary("Connect Spotify", 150);
    btnSpotifyConnect.Height = 30;
    btnSpotifyConnect.Click += new EventHandler(SpotifyConnectButtonClicked);
    btnSpotifyRemove = Theme.Secondary("Remove Spotify", 150);
    btnSpotifyRemove.Height = 30;
    btnSpotifyRemove.Visible = false;
    btnSpotifyRemove.Click += new EventHandler(SpotifyRemoveButtonClicked);
    spotifyCardHead.Controls.Add(btnSpotifyConnect);
    spotifyCardHead.Controls.Add(btnSpotifyRemove);
    // Spotify requests: off by default, and just two plain switches.
    chkSpotifyOn = new CheckBox { Text = "Allow song requests", AutoSize = true, Margin = new Padding(0, 4, 0, 2) };
    chkSpotifyExplicit = new CheckBox { Text = "Allow explicit songs", AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
    spotifyCardBody.Controls.Add(chkSpotifyOn);
    spotifyCardBody.Controls.Add(chkSpotifyExplicit);
    // Skipping. On by default.
    chkSpotifySkipOn = new CheckBox { Text = "Allow skipping", AutoSize = true,
        Checked = true, Margin = new Padding(0, 4, 0, 2) };
    spotifyCardBody.Controls.Add(chkSpotifySkipOn);
    // Skipping starts on, so the combo starts enabled. Index 1 lets the requester and moderators
    // skip. The checkbox handler below keeps Enabled in step with the switch.
    cmbSpotifySkip = new ComboBox { Width = 420, DropDownStyle = ComboBoxStyle.DropDownList,
        Font = Theme.Body, Margin = new Padding(0, 0, 0, 8), Enabled = chkSpotifySkipOn.Checked };
    cmbSpotifySkip.Items.AddRange(new object[] {
        "Only the person who requested it",
        "The person who requested it, and moderators",
        "Anyone" });
    cmbSpotifySkip.SelectedIndex = 1;
    // Turning skipping off only disables the combo and keeps its choice, so turning it back on
    // restores the earlier rule. Both changes are saved later through ScheduleAutoSave.
    chkSpotifySkipOn.CheckedChanged += new EventHandler((s, e) =>
    {
        cmbSpotifySkip.Enabled = chkSpotifySkipOn.Checked;
        ScheduleAutoSave();
    });
    cmbSpotifySkip.SelectedIndexChanged += new EventHandler((s, e) => ScheduleAutoSave());
    FlowRow(spotifyCardBody, new Label { Text = "Who can skip a song", AutoSize = true, Font = Theme.Body,
        ForeColor = Theme.Text, Margin = new Padding(0, 6, 8, 0) }, cmbSpotifySkip);

    spotifyCardBody.Controls.Add(new Label { Text = "Chat command triggers", AutoSize = true,
        Font = Theme.Section, ForeColor = Theme.Text, Margin = new Padding(0, 14, 0, 2) });
    FlowText(spotifyCardBody, "AI questions start with this word. Enter !jarvis or jarvis; both are saved as !jarvis. The same setting appears in General.", Theme.Muted);
    // The box allows at most 12 characters and starts with the current trigger. The helper text
    // above says "jarvis" and "!jarvis" are saved in the same form.
    txtSpotifyTrigger = new TextBox { Width = 220, MaxLength = 12, Text = TriggerCommand.Get(),
        Font = Theme.BodyMain, Margin = new Padding(0, 0, 8, 0) };
    btnSpotifyResetTrigger = Theme.Secondary("Reset trigger", 104);
    btnSpotifyResetTrigger.Height = 30;
    btnSpotifyResetTrigger.Margin = new Padding(0, 0, 0, 0);
    // Reset only sets the text. The TextChanged handler below then runs the same check as a typed
    // change.
    btnSpotifyResetTrigger.Click += new EventHandler((s, e) => { txtSpotifyTrigger.Text = "!ai"; });
    FlowRow(spotifyCardBody,
        new Label { Text = "AI trigger", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 6, 8, 0) },
        txtSpotifyTrigger, btnSpotifyResetTrigger);
    // The example line is built once from the trigger at build time. This method does not rebuild
    // it when the box changes.
    lblSpotifyTrigger = new Label { AutoSize = true, MaximumSize = new Size(660, 0), Font = Theme.HelperMain,
        ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 4),
        Text = "Viewers type: " + TriggerCommand.Get() + " how are you" };
    spotifyCardBody.Controls.Add(lblSpotifyTrigger);
    // Each edit is checked by ValidateTriggerCommandUi. This method adds no save call here.
    txtSpotifyTrigger.TextChanged += new EventHandler((s, e) => {
        ValidateTriggerCommandUi(txtSpotifyTrigger);
    });
    // Standalone music commands: opt-in !play, !queue, !skip, !volume and
    // the rest, each with its own editable aliases.
    chkStandaloneMusic = new CheckBox {
        Text = "Allow standalone music commands (no AI trigger needed)",
        AutoSize = true,
        Checked = false,
        Font = Theme.Body,
        Margin = new Padding(0, 8, 0, 2)
    };
    spotifyCardBody.Controls.Add(chkStandaloneMusic);
    FlowText(spotifyCardBody,
        "Off by default. Standalone commands are optional; the shared AI trigger works without them. Choose what viewers type in chat below.", Theme.Muted);
    // This hidden one-pixel box holds all aliases as text: one "action=alias, alias" line per
    // action, joined by CRLF. The per-action rows below are synced into it, and its own handler
    // saves it.
    txtStandaloneAliases = new TextBox { Width = 1, Height = 1, Visible = false,
        Font = Theme.BodyMain,
        Text = "play=!play, !song, !sr\r\nqueue=!queue, !queued, !list\r\nskip=!skip, !next\r\ncurrent=!current, !playing\r\nresume=!resume\r\npause=!pause, !stop\r\nvolume=!volume, !vol" };
    lblStandaloneRowHelp = FlowText(spotifyCardBody, "Choose what viewers type in chat. Each row is one action. Separate multiple names with commas, for example !play, !song.", Theme.Muted);
    lblStandaloneRowHelp.MaximumSize = new Size(820, 0);
    standaloneRowsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = 840,
        Margin = new Padding(0, 2, 0, 4) };
    // Each action gets a row with a label and an alias box, followed by an error label. Both are
    // stored in dictionaries keyed by the action, so validation code can reach a row's box and
    // error label by action name.
    foreach (string action in StandaloneMusicCommands.Actions) {
        FlowLayoutPanel row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = 840, Margin = new Padding(0, 1, 0, 0) };
        Label nameLabel = new Label { Text = StandaloneEditorLabel(action), AutoSize = true, MinimumSize = new Size(160, 24),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 6, 12, 0) };
        // The alias boxes start disabled. UpdateStandaloneMusicUi, which runs after the rows are
        // filled, is left to enable them.
        TextBox box = new TextBox { Width = 360, Font = Theme.BodyMain, Enabled = false,
            AccessibleName = StandaloneEditorLabel(action) + " aliases", Margin = new Padding(0, 0, 8, 0) };
        box.TextChanged += new EventHandler((s, e) => {
            // syncingStandaloneRows is set while code fills the rows, so filling them does not
            // write back into the hidden text. A user edit rebuilds the text from all rows and
            // validates it. The edit is saved only if no row is invalid, so a bad alias is never
            // auto-saved.
            if (syncingStandaloneRows) return;
            SyncStandaloneTextFromRows();
            UpdateStandaloneMusicUi();
            if (!standaloneRowsInvalid) ScheduleAutoSave();
        });
        // The indexer assignment replaces any entry already stored for the action. If Actions
        // listed an action twice, only the last box would be kept in the dictionary, though both
        // rows would still be shown.
        standaloneAliasBoxes[action] = box;
        row.Controls.Add(nameLabel);
        row.Controls.Add(box);
        standaloneRowsPanel.Controls.Add(row);
        Label errorLabel = new Label { AutoSize = false, Width = 800, Height = 18, Font = Theme.HelperMain, ForeColor = Theme.Bad,
            Visible = false, Margin = new Padding(0, 0, 0, 2) };
        standaloneAliasErrors[action] = errorLabel;
        standaloneRowsPanel.Controls.Add(errorLabel);
    }
    spotifyCardBody.Controls.Add(standaloneRowsPanel);
    lblStandaloneExamples = FlowText(spotifyCardBody, "", Theme.Muted);
    lblStandaloneExamples.MaximumSize = new Size(820, 0);
    btnResetStandalone = Theme.Secondary("Reset aliases", 120);
    btnResetStandalone.Height = 30;
    // Reset starts disabled, like the alias boxes.
    btnResetStandalone.Enabled = false;
    btnResetStandalone.Click += new EventHandler((s, e) => ResetStandaloneAliasRows());
    FlowRow(spotifyCardBody, btnResetStandalone);
    lblStandaloneStatus = new Label { AutoSize = true, MaximumSize = new Size(820, 0), Font = Theme.HelperMain,
        ForeColor = Theme.Muted, Margin = new Padding(0, 2, 0, 6) };
    spotifyCardBody.Controls.Add(lblStandaloneStatus);
    // Turning standalone commands on or off runs the same validation as an edit. It is not saved
    // while any alias row is invalid.
    chkStandaloneMusic.CheckedChanged += new EventHandler((s, e) => { UpdateStandaloneMusicUi(); if (!standaloneRowsInvalid) ScheduleAutoSave(); });
    txtStandaloneAliases.TextChanged += new EventHandler((s, e) => { if (syncingStandaloneRows) return; UpdateStandaloneMusicUi(); if (!standaloneRowsInvalid) ScheduleAutoSave(); });
    // The rows are filled from the same default text given to the hidden box above, then the UI is
    // updated once, so the boxes, examples and status all start from that default.
    PopulateStandaloneAliasRows("play=!play, !song, !sr\r\nqueue=!queue, !queued, !list\r\nskip=!skip, !next\r\ncurrent=!current, !playing\r\nresume=!resume\r\npause=!pause, !stop\r\nvolume=!volume, !vol");
    UpdateStandaloneMusicUi();
    // The one detailed Spotify walkthrough, at the bottom of the card.
    spotifyHelp = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 6, 0, 4),
        BackColor = Theme.CardAlt, Padding = new Padding(12, 10, 12, 10) };
    spotifyHelp.Controls.Add(new Label { Text = "How to connect Spotify", AutoSize = true,
        Font = Theme.BodyBold, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 6) });
    spotifyHelp.Controls.Add(SpotifyStep("1. Open the Spotify developer page and press Create app."));
    btnSpotifyDash = new Button { Text = "Open Spotify dashboard", Width = 190, Height = 30, Margin = new Padding(0, 2, 0, 8) };
    // The dashboard opens in the default browser through the shell. Any failure to launch is
    // ignored without a message.
    btnSpotifyDash.Click += new EventHandler((s, e) => {
        try { Process.Start("https://developer.spotify.com/dashboard"); } catch { }
    });
    btnSpotifyCopyRedirect = new Button { Text = "Copy redirect URI", Width = 170, Height = 30, Margin = new Padding(0, 2, 0, 8) };
    // The exact redirect URI from step 2 is copied, and the button text changes to "Copied".
    // Nothing here changes it back. A clipboard failure is ignored and leaves the text as it was.
    btnSpotifyCopyRedirect.Click += new EventHandler((s, e) => { try { Clipboard.SetText("http://127.0.0.1:8888/callback"); btnSpotifyCopyRedirect.Text = "Copied"; } catch { } });
    FlowRow(spotifyHelp, btnSpotifyDash, btnSpotifyCopyRedirect);
    spotifyHelp.Controls.Add(SpotifyStep("2. In the app, press Edit settings, add this exact Redirect URI and tick Web API:  http://127.0.0.1:8888/callback  It must match exactly."));
    spotifyHelp.Controls.Add(SpotifyStep("3. Copy the app's Client ID and paste it in the Client ID box above. You only need the Client ID. There is no secret to paste."));
    spotifyHelp.Controls.Add(SpotifyStep("4. Press Connect Spotify, then log in to Spotify and press Agree."));
    spotifyHelp.Controls.Add(SpotifyStep("Spotify Premium is needed for playback. Song requests need Spotify."));
    spotifyCardBody.Controls.Add(spotifyHelp);
    // These two boxes are created but not added to any container in this tab.
    txtSpotifySecrets = new TextBox();
    txtSpotifyRequests = new TextBox();
    // A resize, a newly added card or the page being shown again all ask for a layout pass. An
    // added control also marks the layout dirty, so that pass does the full work.
    platformsFlow.SizeChanged += new EventHandler((s, e) => SchedulePlatformsLayout());
    platformsFlow.ControlAdded += new ControlEventHandler((s, e) => { platformsLayoutDirty = true; SchedulePlatformsLayout(); });
    p.VisibleChanged += new EventHandler((s, e) => SchedulePlatformsLayout());
    platformsLayoutDirty = true;
    // This first pass runs before the form is shown. The Shown handler refreshes status and forces
    // a second pass once the form has real sizes.
    LayoutPlatforms(false);
    Shown += new EventHandler((s, e) => {
        RefreshPlatformStatus();
        platformsLayoutDirty = true;
        LayoutPlatforms(false);
    });
    // A Windows Forms timer ticks on the UI thread, so its handler can touch controls directly.
    // Every 2000 ms it checks whether the saved handle is live and then refreshes each platform's
    // status.
    tikWatch = new System.Windows.Forms.Timer();
    tikWatch.Interval = 2000;
    tikWatch.Tick += new EventHandler((s, e) =>
    {
        // Ticks do nothing while there is no TikTok session host or it has been disposed. The
        // timer itself keeps running and starts working again once a host exists.
        if (tiktokSessionHost == null || tiktokSessionHost.Disposed) return;
        AskTikTokLive(LoadTikTokHandle());
        UpdateTikStatusOnly();
        UpdateTwitchChipOnly();
        UpdateSpotifyStatusOnly();
        UpdatePlatformCardStatuses();
    });
    tikWatch.Start();
    // The cards get one status update now, so they are filled before the first timer tick two
    // seconds later.
    UpdatePlatformCardStatuses();
    return p;
}
}
