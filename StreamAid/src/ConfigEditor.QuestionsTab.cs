/*
 * Builds and drives parts of the settings form: starting the music-account sign-in, fetching chat
 * avatars, reading the saved chat login, building status cards, header rows, check rows and health
 * chips, and assembling the two-page Questions tab. Work that runs off the UI thread, such as the
 * sign-in callbacks and the avatar download, posts its results back with BeginInvoke and checks
 * whether controls are disposed before touching them. The answer editor is one ordered list of
 * controls, faqEditorControls, which MoveFaqEditorTo moves between two hosts. After each move it
 * clears the cached layout sizes and lays the editor out again. The repeated-question rows are
 * rebuilt from lvAsked, a list view that acts as the data source and is never added to a page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    // ---- Spotify connect --------------------------------------------------
    // The Client ID must be to hand before the sign in starts; without it the
    // developer dashboard is opened and the redirect URI copied instead.
    void BeginSpotifyConnect()
    {
        // The folder is read before the Client ID check, but only the connect path below uses it.
        string dataFolder = QuestionsDataFolder();
        // A missing text box counts as an empty Client ID, so it takes the help path rather than
        // failing.
        string clientId = txtSpotifyClient != null ? txtSpotifyClient.Text.Trim() : "";
        if (clientId.Length == 0)
        {
            // Each help step is wrapped on its own, so a failure to copy or to open the browser
            // does not stop the panel and label updates that follow.
            try { Clipboard.SetText("http://127.0.0.1:8888/callback"); } catch { }
            try { System.Diagnostics.Process.Start("https://developer.spotify.com/dashboard"); } catch { }
            if (txtSpotifyClient != null) txtSpotifyClient.Focus();
            if (spotifyHelp != null) spotifyHelp.Visible = true;
            if (btnSpotifyCopyRedirect != null) btnSpotifyCopyRedirect.Text = "Copied";
            lblSpotifyState.Text = "Add the Client ID first - the four steps are just below. The redirect URI is copied.";
            lblSpotifyState.ForeColor = Theme.WarnText;
            spotifyConnectNote = true;
            return;
        }
        // The button stays disabled until the completion callback runs, so a second sign-in cannot
        // start while one is pending. That callback re-enables it whether the sign-in succeeded or
        // failed.
        btnSpotifyConnect.Enabled = false;
        spotifyConnecting = true;
        lblSpotifyState.Text = "Opening Spotify in your browser...";
        lblSpotifyState.ForeColor = Theme.Muted;
        // Progress messages arrive through the first delegate and are posted to the UI thread
        // before the label is changed.
        SpotifyAuth.Connect(clientId, dataFolder, delegate(string msg) {
            BeginInvoke(new Action(delegate {
                lblSpotifyState.Text = msg;
                // A sign-in address too long for the line is also put on the clipboard, to be pasted into a browser.
                int at = msg.IndexOf("https://", StringComparison.Ordinal);
                if (at >= 0) { try { Clipboard.SetText(msg.Substring(at)); } catch { } }
            }));
        }, delegate(bool ok, string msg) {
            // Guarded: if the sign-in finishes after the window has closed, an
            // unguarded invoke here would throw on a worker thread.
            Action apply = null;
            try
            {
                apply = delegate {
                    try
                    {
                        spotifyConnecting = false;
                        spotifyConnectNote = !ok;
                        lblSpotifyState.Text = msg;
                        lblSpotifyState.ForeColor = ok ? Theme.Ok : Theme.Bad;
                        // On success the message itself is the account name. It fills both the
                        // state line and the "Connected as" line, and ApplySpotifyVisibility then
                        // updates the panel.
                        if (ok) { lblSpotifyWho.Text = "Connected as " + msg; ApplySpotifyVisibility(); }
                        btnSpotifyConnect.Enabled = true;
                    }
                    catch { }
                };
                // The outer catch absorbs a failed post when the form's handle is gone. The inner
                // catch covers controls that are disposed by the time the posted delegate runs.
                BeginInvoke(apply);
            }
            catch { }
        });
    }

    // ---- Twitch identity --------------------------------------------------
    // The avatar URL comes from the saved Twitch login; the image is fetched on a
    // worker thread and shown once it arrives.
    void LoadTwitchAvatar()
    {
        if (pbTwitchAvatar == null) return;
        string url = TwitchChat.SavedAvatar();
        // With no saved avatar URL the box is cleared and hidden, which also lets a later URL load
        // a fresh image.
        if (url.Length == 0) { pbTwitchAvatar.Image = null; pbTwitchAvatar.Visible = false; return; }
        pbTwitchAvatar.Visible = true;
        // An image already present is kept as it is, so a changed URL is only fetched after an
        // empty URL has cleared the box.
        if (pbTwitchAvatar.Image != null) return;    // already shown for this source

        // The download runs on a pool thread so the form stays responsive. The blocking Result
        // wait is bounded by the ten-second timeout set below.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(10);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("stream-aid/" + Theme.AppVer);
                    // A timeout, HTTP error or undecodable image ends in the outer catch, which
                    // leaves the box visible and blank.
                    byte[] bytes = http.GetByteArrayAsync(url).Result;
                    if (bytes == null || bytes.Length == 0 || pbTwitchAvatar.IsDisposed) return;
                    Image img;
                    using (MemoryStream ms = new MemoryStream(bytes)) img = Image.FromStream(ms);
                    pbTwitchAvatar.BeginInvoke(new Action(delegate {
                        // The box may be disposed between decoding and this posted delegate. The
                        // image then has no owner, so it is disposed here.
                        if (pbTwitchAvatar.IsDisposed) { img.Dispose(); return; }
                        pbTwitchAvatar.Image = img;
                    }));
                }
            }
            catch { }
        });
    }

    // ---- Status tab -------------------------------------------------------
    static string TwitchAccount()
    {
        // When UiTestTwitchAccount holds the "__signed-out__" marker, the result is empty as if
        // signed out. Any other non-empty value is returned as is, and the file is never read.
        if (UiTestTwitchAccount == "__signed-out__") return "";
        if (!string.IsNullOrEmpty(UiTestTwitchAccount)) return UiTestTwitchAccount;
        try
        {
            // The login file lives in a "Stream Aid" folder under the roaming application data
            // folder.
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            string f = Path.Combine(dataDir, "twitch.json");
            if (!File.Exists(f)) return "";
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
            // A missing file, unreadable JSON, a null dictionary or a missing "account" key all
            // give an empty string, so callers only need to test the length.
            return d != null && d.ContainsKey("account") ? Convert.ToString(d["account"]) : "";
        }
        catch { return ""; }
    }

    // ---- Status card ------------------------------------------------------
    // A rounded card holding one service - a coloured dot, its name, and a line
    // underneath showing who it is connected as. The buttons are added by the
    // caller in whatever arrangement suits the card.
    Panel StatusCard(string name, out Label dot, out Label state, out Label value)
    {
        // The card fills its parent cell, and its Paint handler draws a rounded rectangle with a
        // radius of 11 in the card colour over the whole client area.
        Panel card = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Margin = new Padding(0) };
        card.Paint += delegate(object s, PaintEventArgs e) {
            using (SolidBrush b = new SolidBrush(Theme.Card))
                Theme.FillRounded(e.Graphics, b, new Rectangle(0, 0, card.Width, card.Height), 11);
        };

        // Positions are fixed pixels: the dot is at 14, the name at 34, the state at 120, and the
        // value line sits under the name at a height of 30.
        dot = new Label { Text = "●", AutoSize = true, Font = new Font("Segoe UI", 10), ForeColor = Theme.Muted, Left = 14, Top = 14 };
        card.Controls.Add(dot);
        card.Controls.Add(new Label { Text = name, AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.Text, Left = 34, Top = 12 });
        state = new Label { Text = "Not connected", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Muted, Left = 120, Top = 12 };
        card.Controls.Add(state);
        // The value line has a fixed 230-pixel width with an ellipsis, so a long account name is
        // cut short rather than pushing into other controls.
        value = new Label { Text = "Not connected", AutoSize = false, Height = 20, Width = 230, Font = Theme.HelperMain, ForeColor = Theme.Muted, Left = 34, Top = 30, AutoEllipsis = true };
        card.Controls.Add(value);

        return card;
    }

    /// <summary>
    /// Header row for a status card: a disclosure arrow, the service name, and a status dot with a
    /// label on the right. Returned as a <see cref="Panel"/> the caller sizes and fills. The dot,
    /// state and value are returned so the caller can update them as the service connects.
    /// </summary>
    Panel CardHeader(FlowLayoutPanel flow, string title, out DisclosureArrow arrow, out Label dot,
                     out Label state, out Label value)
    {
        // The row starts 900 pixels wide, and the labels placed relative to that width rely on
        // anchoring to follow later resizes.
        Panel row = new Panel { Width = 900, Height = 42, BackColor = Theme.Card,
            Margin = new Padding(0, 2, 0, 1), Cursor = Cursors.Hand };
        row.Paint += delegate(object s, PaintEventArgs e) {
            using (SolidBrush b = new SolidBrush(Theme.Card))
                Theme.FillRounded(e.Graphics, b, new Rectangle(0, 0, row.Width, row.Height), 10);
        };

        // The arrow's own click behaviour comes from DisclosureArrow. This method only forwards
        // the clicks of the row and its labels to ToggleCard.
        arrow = new DisclosureArrow { Left = 8, Top = 7 };
        row.Controls.Add(arrow);

        Label nameLabel = new Label {
            Text = title, AutoSize = true, Font = Theme.Heading, ForeColor = Theme.Text,
            Left = 42, Top = 7, Cursor = Cursors.Hand
        };
        row.Controls.Add(nameLabel);

        dot = new Label { Text = "●", AutoSize = true, Font = new Font("Segoe UI", 10),
            ForeColor = Theme.Muted, Left = 210, Top = 13 };
        row.Controls.Add(dot);

        state = new Label { Text = "Not connected", AutoSize = true, Font = Theme.Body,
            ForeColor = Theme.Muted, Left = 230, Top = 16 };
        row.Controls.Add(state);

        // The value label is placed so that its right edge is 12 pixels from the row's edge (900 -
        // 252 + 240 = 888). The right anchor keeps that gap when the row is resized.
        value = new Label {
            Text = "", AutoSize = false, Width = 240, Height = 22,
            TextAlign = ContentAlignment.MiddleRight, Font = Theme.HelperMain,
            ForeColor = Theme.Muted, Left = row.Width - 252, Top = 15,
            Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoEllipsis = true
        };
        row.Controls.Add(value);

        // Out parameters cannot be captured by anonymous methods, so the arrow is copied to a
        // local that the handlers below can use.
        DisclosureArrow toggle = arrow;
        // One array drives both the click forwarding and the hover painting, so any label added
        // here gets both kinds of behaviour.
        Control[] clickable = new Control[] { nameLabel, dot, state, value };

        // Clicking the row or any of its labels toggles the details below, the way
        // the arrow itself does.
        foreach (Control c in clickable)
        {
            if (c == null) continue;
            c.Cursor = Cursors.Hand;
            c.BackColor = Theme.Card;
            // Every label forwards its click, so a click anywhere on the header toggles the card
            // the same way the arrow does.
            c.Click += delegate { toggle.ToggleCard(); };
        }
        row.Click += delegate { toggle.ToggleCard(); };

        // Hover state: the whole row lifts to CardHover, with the arrow following.
        System.Action<bool> paintHeader = delegate(bool hot) {
            // The labels carry their own BackColor, so each one, the row and the arrow's
            // Background are all set to the same colour together. Otherwise the labels would show
            // patches in the old colour.
            Color bg = hot ? Theme.CardHover : Theme.Card;
            row.SuspendLayout();
            row.BackColor = bg;
            foreach (Control c in clickable)
            {
                if (c == null) continue;
                c.BackColor = bg;
            }
            toggle.Background = bg;
            // Layout is suspended around the colour changes and resumed without a layout pass,
            // since only colours change. Invalidate then repaints the rounded background.
            row.ResumeLayout(false);
            row.Invalidate();
        };
        row.MouseEnter += delegate { paintHeader(true); };
        row.MouseLeave += delegate { paintHeader(false); };
        foreach (Control c in clickable)
        {
            if (c == null) continue;
            // The labels and the arrow also raise enter and leave, so the highlight is applied
            // again when the pointer passes from the row onto one of them.
            c.MouseEnter += delegate { paintHeader(true); };
            c.MouseLeave += delegate { paintHeader(false); };
        }
        toggle.MouseEnter += delegate { paintHeader(true); };
        toggle.MouseLeave += delegate { paintHeader(false); };

        // The row is added to the flow here, and the caller also receives it so it can size it or
        // add more controls.
        flow.Controls.Add(row);
        return row;
    }

    /// <summary>
    /// A checkbox row that sits in a flow: the checkbox on its own line and the helper
    /// text indented beneath it. Returned as a <see cref="Panel"/> so the caller keeps its height.
    /// </summary>
    Panel CheckRow(FlowLayoutPanel flow, CheckBox box, string sub, out Label subLabel)
    {
        // The row has a fixed height of 38. The box sits at the top, and the helper label starts
        // 20 pixels down and 22 pixels in, so it lines up under the checkbox text rather than the
        // box.
        Panel row = new Panel { Width = 700, Height = 38, BackColor = Theme.Card, Margin = new Padding(0, 1, 0, 1) };
        box.Left = 0;
        box.Top = 0;
        box.AutoSize = true;
        // Adding the box here makes this row its parent, and its position and AutoSize are
        // overwritten whatever they were before.
        row.Controls.Add(box);
        subLabel = new Label { Text = sub, AutoSize = true, Font = Theme.HelperMain, ForeColor = Theme.Muted, Left = 22, Top = 20 };
        row.Controls.Add(subLabel);
        flow.Controls.Add(row);
        return row;
    }

    static Color HealthColour(int level)
    {
        // Only 1, 2 and 3 map to a health colour; 0, negative or any other value falls through to
        // the muted colour.
        if (level == 1) return Theme.Ok;      // 1 = OK
        if (level == 3) return Theme.Bad;     // 3 = Bad
        if (level == 2) return Theme.Warn;    // 2 = Warn
        return Theme.Muted;
    }

    static void SetStatus(Label dot, Label state, Label value, Color colour, string stateText, string valueText)
    {
        // Each label is checked on its own, so a card with some labels missing or already disposed
        // can still be updated.
        if (dot != null && !dot.IsDisposed) dot.ForeColor = colour;
        if (state != null && !state.IsDisposed) { state.Text = stateText; state.ForeColor = colour; }
        if (value != null && !value.IsDisposed) value.Text = valueText;
    }

    /// <summary>One status chip in a row, placed at the given left offset.</summary>
    Label RowChip(Panel row, string name, int left)
    {
        // A new chip starts muted with the "not connected" text, and SetChip later replaces it
        // using the " · " separator.
        Label chip = new Label {
            AutoSize = false, Left = left, Top = 0, Width = 290, Height = 26,
            AutoEllipsis = true, Font = new Font("Segoe UI", 9.5f),
            ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft,
            Text = "●  " + name + " - not connected"
        };
        row.Controls.Add(chip);
        return chip;
    }

    /// <summary>Colour a chip by health; "unknown" shows it muted.</summary>
    static void SetChip(Label chip, string name, bool good, bool warn, string detail, bool unknown = false)
    {
        if (chip == null || chip.IsDisposed) return;
        // Order of precedence is good, then unknown, then warn, then bad. For example, good=false
        // with unknown=true and warn=true gives the muted colour, and good=true always gives the
        // OK colour.
        Color c = good ? Theme.Ok : unknown ? Theme.Muted : warn ? Theme.Warn : Theme.Bad;
        chip.Text = "●  " + name + " · " + detail;
        chip.ForeColor = c;
    }

    /// <summary>
    /// The account line under the TikTok login toggle: green for logged in, orange for off.
    /// </summary>
    void UpdateTikLoginLine(string who, bool loggedIn)
    {
        try
        {
            if (lblTikLoginState == null || lblTikLoginState.IsDisposed) return;
            TikTokStatus st = ReadTikTokPlatformStatus();
            // The replying-as name is only passed on while an active reader exists; otherwise
            // Build receives an empty string.
            string replyingAs = st.ActiveReaderExists ? st.ActiveReplyingAs : "";
            lblTikLoginState.Text = TikTokAccountLabel.Build(loggedIn, who, replyingAs);
            lblTikLoginState.ForeColor = loggedIn ? Theme.Ok : Theme.Warn;

            // Show the streamer's own TikTok avatar once signed in, if it has been saved.
            if (pbTikAvatar == null || pbTikAvatar.IsDisposed) return;
            string avatarPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Stream Aid", "tiktok-avatar.jpg");
            // A signed-in account whose avatar file does not exist matches neither branch, so the
            // box keeps its current image and visibility.
            if (loggedIn && File.Exists(avatarPath))
            {
                if (pbTikAvatar.Image == null)
                {
                    // The image is decoded once and copied into a new Bitmap. The file stream and
                    // the decoded image can then be closed, and only the copy is kept in the box.
                    using (FileStream fs = new FileStream(avatarPath, FileMode.Open, FileAccess.Read))
                    using (Image raw = Image.FromStream(fs)) pbTikAvatar.Image = new Bitmap(raw);
                }
                pbTikAvatar.Visible = true;
            }
            else if (!loggedIn)
            {
                pbTikAvatar.Visible = false;
                // Signing out disposes and clears the image, so the next sign-in reads the file
                // again.
                if (pbTikAvatar.Image != null) { pbTikAvatar.Image.Dispose(); pbTikAvatar.Image = null; }
            }
        }
        catch { }
    }
    // ---- Questions & Answers -----------------------------------------------

    /// <summary>
    /// The Questions tab, held together by a TabControl so that "Your answers" and
    /// "Viewers keep asking" are separate pages instead of one long scroll.
    /// </summary>
    TabPage BuildQuestionsTab()
    {
        // The tab and several of its controls are stored in fields, so the layout and refresh
        // methods can reach them after this method returns.
        questionsTab = new TabPage("Questions");
        questionsTab.AutoScroll = false;

        TabControl outer = new TabControl { Dock = DockStyle.Fill };
        questionsTab.Controls.Add(outer);

        // ---- Page 1: the answers the streamer writes themselves ----
        TabPage answers = new TabPage("Your answers");
        answers.AutoScroll = false;
        answers.BackColor = Theme.Bg;
        questionsAnswersTab = answers;

        FlowLayoutPanel answersFlow = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new Padding(12, 6, 12, 4)
        };
        // The same flow is stored both as faqQuestionsAnswersFlow and as questionsFlow, so code
        // using either field works on this page's flow.
        faqQuestionsAnswersFlow = answersFlow;
        questionsFlow = answersFlow;
        answers.Controls.Add(answersFlow);

        answersFlow.Controls.Add(new Label {
            Text = "Answers you write yourself. These are used before any AI, so they are instant and exact.",
            AutoSize = false, Width = 820, Height = 24, Font = Theme.HelperMain, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 4)
        });

        btnAddFaq = Theme.Primary("Add answer", 130);
        btnAddFaq.Margin = new Padding(0, 0, 8, 4);
        btnAddFaq.Click += delegate { AddFaqItem(); };
        answersFlow.Controls.Add(btnAddFaq);

        // These column widths only apply at first; LayoutFaqEditor replaces them from the list's
        // current width.
        lvFaq = MakeQuestionList(new[] { "Question", "Answer" }, new[] { 340, 460 });
        lvFaq.Height = 120;
        lvFaq.Width = 820;
        lvFaq.SelectedIndexChanged += delegate { ShowFaqSelection(); };
        answersFlow.Controls.Add(lvFaq);

        FlowLayoutPanel questionRow = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 2, 0, 1)
        };
        questionRow.Controls.Add(new Label { Text = "Question:", AutoSize = false, Width = 80, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Text });
        txtNewQ = new TextBox { Width = 560, Font = Theme.BodyMain };
        questionRow.Controls.Add(txtNewQ);
        answersFlow.Controls.Add(questionRow);

        // The answer editor always sits below the question.
        FlowLayoutPanel answerRow = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 1, 0, 2)
        };
        answerRow.Controls.Add(new Label { Text = "Answer:", AutoSize = false, Width = 80, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Text });
        // Answers are capped at 240 characters as typed, while the question box has no length
        // limit.
        txtNewA = new TextBox { Width = 560, MaxLength = 240, Font = Theme.BodyMain };
        answerRow.Controls.Add(txtNewA);
        answersFlow.Controls.Add(answerRow);

        FlowLayoutPanel bottomRow = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 1, 0, 2)
        };
        Button edit = Theme.Secondary("Edit selected", 130);
        // The edit button reloads the selected entry into the boxes and puts the cursor in the
        // answer box.
        edit.Click += delegate { ShowFaqSelection(); txtNewA.Focus(); };
        bottomRow.Controls.Add(edit);
        btnRemoveFaq = Theme.Secondary("Delete selected", 140);
        btnRemoveFaq.Click += delegate { RemoveFaqItem(); };
        bottomRow.Controls.Add(btnRemoveFaq);
        btnUndoFaq = Theme.Secondary("Undo delete", 120);
        btnUndoFaq.Visible = false;
        btnUndoFaq.Click += delegate { UndoRemoveFaq(); };
        bottomRow.Controls.Add(btnUndoFaq);
        answersFlow.Controls.Add(bottomRow);
        lblFaqStatus = new Label {
            Text = "", AutoSize = false, Width = 820, Height = 24,
            ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 4)
        };
        answersFlow.Controls.Add(lblFaqStatus);
        // This list and its order define the shared editor. MoveFaqEditorTo re-adds the controls
        // in this order, so every host shows them the same way.
        faqEditorControls = new System.Collections.Generic.List<Control> {
            btnAddFaq, lvFaq, questionRow, answerRow, bottomRow, lblFaqStatus
        };

        outer.TabPages.Add(answers);

        // ---- Page 2: viewers keep asking ----
        TabPage asked = new TabPage("Viewers keep asking");
        asked.AutoScroll = false;
        asked.BackColor = Theme.Bg;

        FlowLayoutPanel askedFlow = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new Padding(12)
        };
        this.askedFlow = askedFlow;
        asked.Controls.Add(askedFlow);

        askedFlow.Controls.Add(new Label {
            Text = "Questions asked more than once, most asked first. Write an answer for any row.",
            AutoSize = false, Width = 820, Height = 24, Font = Theme.HelperMain, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 4)
        });

        // The sort control lives in its own small flow.
        FlowLayoutPanel askedTools = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 6)
        };
        askedTools.Controls.Add(new Label { Text = "Sort:", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text,
                                       Margin = new Padding(0, 6, 8, 0) });
        cmbAskedSort = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body };
        cmbAskedSort.Items.AddRange(new object[] { "Most asked", "A to Z" });
        cmbAskedSort.SelectedIndex = 0;
        // Changing the sort rebuilds the rows from lvAsked straight away.
        cmbAskedSort.SelectedIndexChanged += delegate { RefreshAskedRows(); };
        askedTools.Controls.Add(cmbAskedSort);
        askedFlow.Controls.Add(askedTools);

        lblAskedInfo = new Label {
            Text = "", AutoSize = false, Width = 820, Height = 24,
            Font = Theme.HelperMain, ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 6)
        };
        askedFlow.Controls.Add(lblAskedInfo);

        // A plain FlowLayoutPanel whose rows are rebuilt in place.
        askedRows = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = 820,
            Margin = new Padding(0)
        };
        askedFlow.Controls.Add(askedRows);

        btnClearAsked = Theme.Secondary("Clear this list", 130);
        btnClearAsked.Margin = new Padding(0, 8, 0, 0);
        btnClearAsked.Click += delegate { ClearAskedList(); };
        askedFlow.Controls.Add(btnClearAsked);

        outer.TabPages.Add(asked);

        // lvAsked is never placed on a page; RefreshAskedRows reads its count and question columns
        // to build the visible rows.
        lvAsked = MakeQuestionList(new[] { "Times asked", "Question" }, new[] { 110, 540 });

        // A resize of the answers flow only schedules a layout, so repeated size events do not
        // each run a full layout.
        faqQuestionsAnswersFlow.ClientSizeChanged += delegate { ScheduleQuestionsLayout(); };
        // Either page keeps the shared editor controls on the answers page's flow (the FAQ answers
        // page takes them while it is chosen). Choosing the asked page also runs LayoutQuestions
        // straight away.
        outer.SelectedIndexChanged += delegate {
            if (outer.SelectedTab == questionsAnswersTab) MoveFaqEditorToQuestions();
            else if (outer.SelectedTab == asked) { MoveFaqEditorToQuestions(); LayoutQuestions(); }
        };
        questionsTab.VisibleChanged += delegate { if (questionsTab.Visible) ScheduleQuestionsLayout(); };
        // The lists are filled before the tab is returned, so it shows data when it first appears.
        RefreshQuestions();
        return questionsTab;
    }

    void MoveFaqEditorTo(Control destination)
    {
        // With no destination or no editor list there is nothing to move, and no layout runs.
        if (destination == null || faqEditorControls == null) return;
        // moved stays false when every control is already in the destination, and that skips the
        // relayout below.
        bool moved = false;
        // Each old parent is added and suspended only once, however many editor controls it gives
        // up, and each one is resumed in the finally block.
        System.Collections.Generic.List<Control> oldParents = new System.Collections.Generic.List<Control>();
        destination.SuspendLayout();
        try
        {
            foreach (Control c in faqEditorControls)
            {
                if (c == null || c.Parent == destination) continue;
                Control old = c.Parent;
                if (old != null && oldParents.IndexOf(old) < 0)
                {
                    oldParents.Add(old);
                    old.SuspendLayout();
                }
                if (old != null) old.Controls.Remove(c);
                destination.Controls.Add(c);
                moved = true;
            }
        }
        finally
        {
            // Layout resumes without an immediate pass, even if a move throws. The explicit layout
            // calls below then do the sizing once.
            destination.ResumeLayout(false);
            foreach (Control old in oldParents) old.ResumeLayout(false);
        }
        if (!moved) return;
        // Setting the cached sizes to -1 forces the next questions layout to run in full instead
        // of treating the size as unchanged.
        questionsLayoutWidth = -1;
        questionsLayoutHeight = -1;
        LayoutFaqEditor();
        // Page-specific layout follows the move: faqAnswersHost uses LayoutFaqPage, and any other
        // host uses LayoutQuestions.
        if (destination == faqAnswersHost) LayoutFaqPage(); else LayoutQuestions();
        UpdateFaqScrollExtent(destination);
    }

    void LayoutFaqPage()
    {
        if (faqAnswersCard == null || faqAnswersHost == null) return;
        int inner = faqAnswersCard.ClientSize.Width - faqAnswersCard.Padding.Horizontal;
        // The host width is the card's inner width clamped to 320..660. For example, an inner
        // width of 900 gives 660, and an inner width of 250 gives 320.
        int width = Math.Max(320, Math.Min(660, inner));
        faqAnswersHost.Width = width;
        // A MaximumSize height of 0 leaves the height unlimited while capping the width at the
        // clamped value.
        faqAnswersHost.MaximumSize = new Size(width, 0);
        LayoutFaqEditor();
        faqAnswersHost.PerformLayout();
        faqAnswersCard.PerformLayout();
        // The settings card always follows 14 pixels below the answers card, so it moves when the
        // answers grow.
        if (faqSettingsCard != null) { faqSettingsCard.Top = faqAnswersCard.Bottom + 14; faqSettingsCard.PerformLayout(); }
        if (faqAnswersSection != null)
        {
            int contentBottom = faqSettingsCard != null ? faqSettingsCard.Bottom : faqAnswersCard.Bottom;
            // The section is at least 240 pixels tall and otherwise 20 pixels past the lowest
            // card. A settings card ending at 500 gives 520.
            faqAnswersSection.Height = Math.Max(240, contentBottom + 20);
            ScrollableControl parent = faqAnswersSection.Parent as ScrollableControl;
            if (parent != null && parent.AutoScroll)
            {
                // When the section's parent scrolls, the scroll extent is set to the section
                // height so all of it can be reached.
                parent.AutoScrollMinSize = new Size(0, faqAnswersSection.Height);
                parent.PerformLayout();
            }
        }
    }

    /// <summary>
    /// Finds the nearest AutoScroll ancestor of the editor and sets its scroll extent from the
    /// bottom of its direct children, growing non-flow children to fit their own contents first.
    /// </summary>
    static void UpdateFaqScrollExtent(Control c)
    {
        ScrollableControl target = null;
        // The search starts at c itself, so c is the target when it scrolls on its own.
        for (Control p = c; p != null; p = p.Parent)
            if (p is ScrollableControl && ((ScrollableControl)p).AutoScroll)
            { target = (ScrollableControl)p; break; }
        if (target == null) return;
        int bottom = 0;
        // Children that are not flow panels are grown to cover their own contents
        // before their bottom is taken.
        foreach (Control child in target.Controls)
        {
            int h = child.Bottom;
            if (!(child is FlowLayoutPanel))
            {
                int childDesired = 0;
                foreach (Control grand in child.Controls) childDesired = Math.Max(childDesired, grand.Bottom);
                // A child only ever grows, to 20 pixels past its lowest control. For example, a
                // height of 100 with contents ending at 150 becomes 170.
                if (childDesired > 0) child.Height = Math.Max(child.Height, childDesired + 20);
                h = child.Bottom;
            }
            bottom = Math.Max(bottom, h);
        }
        // Size only the document-owning ScrollableControl, with a small gap below.
        target.AutoScrollMinSize = new Size(0, Math.Max(0, bottom + 24));
        target.PerformLayout();
    }

    void MoveFaqEditorToFaqPage()
    {
        MoveFaqEditorTo(faqAnswersHost);
    }

    void MoveFaqEditorToQuestions()
    {
        MoveFaqEditorTo(faqQuestionsAnswersFlow);
    }

    void LayoutFaqEditor()
    {
        if (lvFaq == null) return;
        int width = 820;
        FlowLayoutPanel flow = lvFaq.Parent as FlowLayoutPanel;
        if (flow != null)
        {
            // The available width is the client width less padding, a vertical scroll bar and 8
            // pixels. For example, 700 - 24 - 17 - 8 = 651.
            int available = flow.ClientSize.Width - flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8;
            // Only an available width of at least 320 is used; below that, the default of 820
            // stays in place.
            if (available >= 320) width = Math.Min(820, available);
        }
        if (width < 320) width = 320;
        lvFaq.Width = width;
        if (lvFaq.Columns.Count > 1)
        {
            // The question column takes 42% of the width and the answer column takes the rest less
            // 26 pixels, with a floor of 80. For example, a width of 651 gives 273 and 352.
            lvFaq.Columns[0].Width = (int)(width * 0.42);
            lvFaq.Columns[1].Width = Math.Max(80, width - lvFaq.Columns[0].Width - 26);
        }
        // Both text boxes are narrowed by 100 pixels, which leaves room for the 80-pixel field
        // labels beside them.
        if (txtNewQ != null) txtNewQ.Width = Math.Max(160, width - 100);
        if (txtNewA != null) txtNewA.Width = Math.Max(160, width - 100);
        if (lblFaqStatus != null) lblFaqStatus.Width = width;
        if (btnAddFaq != null) btnAddFaq.Margin = new Padding(0, 0, 8, 4);
    }

    /// <summary>
    /// Rebuild the repeated questions as plain rows from the asked-questions list,
    /// sorted by count or alphabetically, each with a button to write an answer.
    /// </summary>
    void RefreshAskedRows()
    {
        // Both the rows panel and the hidden source list must exist; otherwise nothing is rebuilt
        // and the info line is left unchanged.
        if (askedRows == null || lvAsked == null) return;

        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>> items =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>();
        foreach (ListViewItem item in lvAsked.Items)
        {
            if (item.SubItems.Count < 2) continue;
            int count;
            // Rows with fewer than two columns, or with a count that is not a whole number, are
            // skipped without any message.
            if (!int.TryParse(item.SubItems[0].Text, out count)) continue;
            items.Add(new System.Collections.Generic.KeyValuePair<int, string>(count, item.SubItems[1].Text));
        }
        // Index 1 sorts by question text, ordinal and ignoring case. Any other selection sorts by
        // count, highest first. List.Sort is not stable, so questions with equal counts can come
        // out in any order.
        if (cmbAskedSort != null && cmbAskedSort.SelectedIndex == 1)
            items.Sort(delegate(System.Collections.Generic.KeyValuePair<int, string> a,
                               System.Collections.Generic.KeyValuePair<int, string> b) {
                return string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
            });
        else
            items.Sort(delegate(System.Collections.Generic.KeyValuePair<int, string> a,
                               System.Collections.Generic.KeyValuePair<int, string> b) {
                return b.Key.CompareTo(a.Key);
            });

        askedRows.SuspendLayout();
        // The old rows are removed and new ones built each time, so the display always matches
        // lvAsked and the selected sort.
        askedRows.Controls.Clear();
        foreach (System.Collections.Generic.KeyValuePair<int, string> it in items)
        {
            FlowLayoutPanel r = new FlowLayoutPanel {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 2, 0, 2)
            };
            // The count is shown with an "x" suffix; for example, 3 becomes "3x".
            r.Controls.Add(new Label { Text = it.Key + "x", AutoSize = false, Width = 42, Height = 22,
                Font = Theme.BodyBold, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft });
            r.Controls.Add(new Label { Text = it.Value, AutoSize = false, Width = 610, Height = 22,
                Font = Theme.Body, ForeColor = Theme.Text, AutoEllipsis = true });
            // Each button captures its own row's question, so a click fills in that row's text.
            string rowQuestion = it.Value;
            Button write = Theme.Secondary("Write an answer", 140);
            write.Click += delegate { UseAskedQuestionFor(rowQuestion); };
            r.Controls.Add(write);
            askedRows.Controls.Add(r);
        }
        askedRows.ResumeLayout();
        // The info line reports how many rows were shown after filtering, not how many rows
        // lvAsked holds.
        if (lblAskedInfo != null) lblAskedInfo.Text = items.Count == 0
            ? "Nothing repeated yet."
            : items.Count + " repeated question(s).";
    }

    void UseAskedQuestionFor(string question)
    {
        if (txtNewQ == null) return;
        txtNewQ.Text = question;
        // The answer box is emptied so an answer left from an earlier edit is not paired with the
        // newly chosen question.
        txtNewA.Text = "";
        // The cast relies on the answers page sitting inside the TabControl built in
        // BuildQuestionsTab. Selecting it raises that control's page-change handler before the
        // focus call.
        if (questionsAnswersTab != null) ((TabControl)questionsAnswersTab.Parent).SelectedTab = questionsAnswersTab;
        txtNewA.Focus();
    }

    internal void BeginQuestionsResize()
    {
        // Setting the flag and clearing the cached sizes together means the layout after the drag
        // runs in full.
        questionsResizeLive = true;
        questionsLayoutWidth = -1;
        questionsLayoutHeight = -1;
    }

    internal void EndQuestionsResize()
    {
        // EndQuestionsResize only acts after a matching BeginQuestionsResize. A repeated or
        // unmatched call does nothing, so the quick layout runs once per drag.
        if (!questionsResizeLive) return;
        questionsResizeLive = false;
        LayoutQuestionsQuick();
    }
}
