/*
 * The dashboard's card grid. It shows the cards of a DashboardLayout (12 columns, rows of a fixed
 * height) and fills them from the window's DashboardData. Music, clip, volume and test actions go
 * through the window's IEngine; the engine's events trigger a data refresh, so their results show
 * in the activity cards. In customize mode the cards show only their title: dragging a card onto
 * a cell moves it, dropping it on another card swaps the two, and the Size button cycles its size.
 * The window's customize panel shows and hides cards, saves (MarkSaved), cancels (RestoreSaved)
 * and resets (ResetDefault) the layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Builds one Card per widget definition at construction and keeps every card as a child for the
/// grid's whole life; later layout changes only move, size or hide them in PlaceCards. BuildBody
/// gives each card a Fill delegate that reads a DashboardData snapshot, so RefreshData swaps in a
/// new snapshot and runs every Fill, while the one-second ticker refills only the now-playing card.
/// Edits go to the working layout, and saved is a copy taken at load, reload or MarkSaved, which
/// RestoreSaved copies back. Each layout change ends in Relayout, which places the cards and asks
/// the owner to lay out the grid's host again.
/// </summary>
internal sealed class DashboardGrid : Panel
{
    /// <summary>
    /// Pixels between cards and around the grid's edge; PlaceCards, EndDrag and MinimumGridHeight
    /// all use it, so it changes drop hit-testing as well as drawing.
    /// </summary>
    private const int Gap = 10;
    /// <summary>
    /// Height of one grid row; a card of Rows rows is Rows*38 plus (Rows-1)*10 high, e.g. 3 rows
    /// give 134 px.
    /// </summary>
    private const int RowHeight = 38;

    private readonly ConfigEditor owner;
    private DashboardLayout layout;
    /// <summary>
    /// RestoreSaved copies this back, so moves made while customizing can be dropped until
    /// MarkSaved takes a new copy.
    /// </summary>
    private DashboardLayout saved;
    private bool customize;
    /// <summary>
    /// Set from QueueRefresh until RefreshData runs, so a burst of engine events posts one refresh
    /// instead of one per event.
    /// </summary>
    private bool refreshPending;
    /// <summary>
    /// The latest snapshot; NowPlayingData changes its overlay and art fields in place between full
    /// refreshes.
    /// </summary>
    private DashboardData data = new DashboardData();
    /// <summary>
    /// Keyed by widget id; layout entries whose id has no card here are skipped by PlaceCards.
    /// </summary>
    private readonly Dictionary<string, Card> cards = new Dictionary<string, Card>();
    private readonly Timer ticker = new Timer { Interval = 1000 };
    /// <summary>
    /// The card pressed with the left button in customize mode; EndDrag acts only when the release
    /// comes to this same card, and SetCustomizeMode clears it.
    /// </summary>
    private Card dragging;

    /// <summary>
    /// One tile: a header with caption and Size button, a subtitle shown only while customizing,
    /// and a body holding the widget's controls. Fill stays null for an id BuildBody has no case
    /// for, and FillCard then skips it.
    /// </summary>
    private sealed class Card : Panel
    {
        internal string Id = "";
        internal Label Caption;
        internal Label Subtitle;
        internal Button SizeButton;
        internal Panel Body;
        internal Action<DashboardData> Fill;
    }

    internal DashboardGrid(ConfigEditor owner)
    {
        this.owner = owner;
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        bool recovered;
        // Load reports a recovered flag through its out parameter; the flag is kept on the layout
        // itself.
        layout = DashboardLayout.Load(owner.DashboardDataDirectory(), out recovered);
        layout.Recovered = recovered;
        saved = layout.Copy();
        // Cards start hidden; PlaceCards shows only those the layout marks visible.
        foreach (DashboardWidgetDefinition d in DashboardLayout.Definitions) cards[d.Id] = BuildCard(d);
        Resize += delegate { PlaceCards(); };
        // Engine events arrive on worker threads; one refresh is queued at a time.
        if (owner.Engine != null) owner.Engine.Event += delegate { QueueRefresh(); };
        // The now-playing card follows the track and its progress while the grid is on screen.
        ticker.Tick += delegate { if (Visible && IsHandleCreated) FillCard("now-playing", NowPlayingData()); };
        ticker.Start();
        // The timer is disposed with the grid so it stops ticking once the grid is gone.
        Disposed += delegate { ticker.Dispose(); };
        PlaceCards();
    }

    internal DashboardLayout CurrentLayout { get { return layout; } }

    /// <summary>
    /// Tall enough for the lowest visible card; in customize mode the whole 16-row grid, so every
    /// cell can take a dropped card.
    /// </summary>
    internal int MinimumGridHeight
    {
        get
        {
            // At least 6 rows are kept even when every visible card ends higher; e.g. cards ending
            // by row 4 still give 10 + 6*48 = 298 px.
            int rows = customize ? DashboardLayout.GridRows : 6;
            foreach (DashboardWidgetState w in layout.Widgets) if (w.Visible) rows = Math.Max(rows, w.Row + w.Rows);
            return Gap + rows * (RowHeight + Gap);
        }
    }

    /// <summary>Rereads the saved layout, unless the user is in the middle of customizing.</summary>
    internal void ReloadLayout()
    {
        // Returns before loading, so a reload during customize cannot overwrite moves that are not
        // saved yet.
        if (customize) return;
        bool recovered;
        layout = DashboardLayout.Load(owner.DashboardDataDirectory(), out recovered);
        layout.Recovered = recovered;
        saved = layout.Copy();
        Relayout();
    }

    internal void MarkSaved() { saved = layout.Copy(); }

    internal void RestoreSaved() { layout = saved.Copy(); Relayout(); }

    /// <summary>
    /// saved is left alone here, so RestoreSaved can still undo a reset.
    /// </summary>
    internal void ResetDefault() { layout = DashboardLayout.Default(); Relayout(); }

    internal void ApplyPreset(string name) { layout.ApplyPreset(name); Relayout(); }

    internal void SetWidgetVisible(string id, bool visible) { layout.PlaceVisible(id, visible); Relayout(); }

    internal void SetSettingVisible(string key, bool visible)
    {
        layout.SetSettingVisible(key, visible);
        // Only the settings card depends on the chosen settings, so only it is refilled, from the
        // current snapshot.
        FillCard("important-settings", data);
    }

    internal void SetCustomizeMode(bool on)
    {
        customize = on;
        // A press made in the other mode must not turn into a move.
        dragging = null;
        foreach (Card c in cards.Values)
        {
            c.Body.Visible = !on;
            c.Subtitle.Visible = on;
            c.SizeButton.Visible = on;
            c.Cursor = on ? Cursors.SizeAll : Cursors.Default;
            // Repaints the border, which is dashed in the accent colour while customizing.
            c.Invalidate();
        }
        Relayout();
    }

    /// <summary>Rebuilds the data snapshot from the window and refills every card.</summary>
    internal void RefreshData()
    {
        // Cleared before the refill, so an engine event arriving meanwhile can queue the next
        // refresh.
        refreshPending = false;
        if (IsDisposed) return;
        // A null from the owner becomes an empty snapshot, so Fill delegates never get null data.
        data = owner.BuildDashboardData() ?? new DashboardData();
        foreach (Card c in cards.Values) FillCard(c.Id, data);
    }

    private void QueueRefresh()
    {
        // Without a handle BeginInvoke cannot be used, so events before the grid is shown are
        // dropped rather than queued.
        if (refreshPending || IsDisposed || !IsHandleCreated) return;
        refreshPending = true;
        // If BeginInvoke throws, the flag is reset so a later event can try again.
        try { BeginInvoke((Action)RefreshData); } catch { refreshPending = false; }
    }

    private void FillCard(string id, DashboardData d)
    {
        Card c;
        if (!cards.TryGetValue(id, out c) || c.Fill == null) return;
        // A failing Fill is swallowed, so one card's error leaves the rest of the refresh running.
        try { c.Fill(d); } catch { }
    }

    private DashboardData NowPlayingData()
    {
        // Writes into the shared snapshot, so the next full refresh's cards see the same overlay
        // state; ArtKey follows the overlay Uri so the now-playing card can tell new art from art
        // it already shows.
        data.Overlay = OverlayState.Get();
        data.ArtKey = data.Overlay.Uri ?? "";
        data.ArtBytes = OverlayArt.Bytes();
        return data;
    }

    private void Relayout()
    {
        PlaceCards();
        owner.LayoutDashboardGrid();
        Invalidate(true);
    }

    private void PlaceCards()
    {
        // Column width is kept as a double and rounded per card; e.g. a 1000 px client gives (1000
        // - 130) / 12 = 72.5 px per column, with 8 px as the least.
        double cw = Math.Max(8, (ClientSize.Width - Gap * (DashboardLayout.GridCols + 1)) / (double)DashboardLayout.GridCols);
        SuspendLayout();
        foreach (DashboardWidgetState w in layout.Widgets)
        {
            Card c;
            if (!cards.TryGetValue(w.Id, out c)) continue;
            c.Visible = w.Visible;
            if (!w.Visible) continue;
            // With 72.5 px columns, Col 2 gives x = 10 + round(2 * 82.5) = 175, and 3 columns give
            // width round(3 * 72.5 + 2 * 10) = 238.
            int x = Gap + (int)Math.Round(w.Col * (cw + Gap));
            int y = Gap + w.Row * (RowHeight + Gap);
            int width = (int)Math.Round(w.Cols * cw + (w.Cols - 1) * Gap);
            c.Bounds = new Rectangle(x, y, width, w.Rows * RowHeight + (w.Rows - 1) * Gap);
        }
        ResumeLayout(true);
    }

    // ---------------------------------------------------------------
    //  Customize: drag to move or swap, Size to resize.
    // ---------------------------------------------------------------
    private void StartDrag(Card c, MouseEventArgs e)
    {
        // Only a left press in customize mode starts a drag; where it lands is decided at release
        // from the cursor, with nothing drawn while dragging.
        if (customize && e.Button == MouseButtons.Left) dragging = c;
    }

    private void EndDrag(Card c)
    {
        if (!customize || dragging != c) return;
        dragging = null;
        // The cursor is read at release because MouseUp goes to the control where the press began,
        // not to the one under the pointer.
        Point pt = PointToClient(Cursor.Position);
        // A release over another visible card swaps the two slots; the first such card in
        // dictionary order wins.
        foreach (Card other in cards.Values)
        {
            if (other == c || !other.Visible || !other.Bounds.Contains(pt)) continue;
            layout.SwapSlots(c.Id, other.Id);
            Relayout();
            return;
        }
        // Releasing inside the card's own bounds leaves it where it is.
        if (c.Bounds.Contains(pt)) return;
        // The cell under the cursor uses PlaceCards' spacing; e.g. with 72.5 px columns, x = 200
        // gives col floor(190 / 82.5) = 2 and y = 110 gives row floor(100 / 48) = 2.
        double cw = (ClientSize.Width - Gap * (DashboardLayout.GridCols + 1)) / (double)DashboardLayout.GridCols;
        int col = (int)Math.Floor((pt.X - Gap) / (cw + Gap));
        int row = (int)Math.Floor((pt.Y - Gap) / (double)(RowHeight + Gap));
        // TryMove's result is not checked; Relayout runs either way and redraws from whatever the
        // layout now holds.
        layout.TryMove(c.Id, col, row);
        Relayout();
    }

    private void CycleSize(Card c)
    {
        DashboardWidgetState w = layout.Find(c.Id);
        if (w == null) return;
        DashboardWidgetSize[] order = { DashboardWidgetSize.Small, DashboardWidgetSize.Medium, DashboardWidgetSize.Large, DashboardWidgetSize.Tall, DashboardWidgetSize.Banner };
        // From Medium the loop tries Large, Tall, Banner, then Small; when none fits, the size
        // stays as it was.
        int at = Array.IndexOf(order, w.Size);
        // The next size that fits without overlapping another card wins.
        for (int i = 1; i < order.Length; i++)
            if (layout.TryResize(c.Id, order[(at + i) % order.Length])) break;
        Relayout();
    }

    // ---------------------------------------------------------------
    //  Cards.
    // ---------------------------------------------------------------
    private Card BuildCard(DashboardWidgetDefinition def)
    {
        Card c = new Card { Id = def.Id, BackColor = Theme.Card, Visible = false, Padding = new Padding(12, 8, 12, 8) };
        c.Paint += delegate(object s, PaintEventArgs e)
        {
            // The dashed accent border is what marks customize mode, which is why SetCustomizeMode
            // invalidates each card.
            using (Pen pen = new Pen(customize ? Theme.Accent : Theme.Border) { DashStyle = customize ? DashStyle.Dash : DashStyle.Solid })
                e.Graphics.DrawRectangle(pen, 0, 0, c.Width - 1, c.Height - 1);
        };
        Panel head = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Theme.Card };
        c.Caption = new Label { Text = def.Title, Dock = DockStyle.Fill, AutoEllipsis = true, Font = Theme.DashboardCardTitle, ForeColor = Theme.Text };
        c.Subtitle = new Label { Text = def.Subtitle + "\r\nDrag to move or swap; Size changes its size.", Dock = DockStyle.Fill, Visible = false, Font = Theme.DashboardMeta, ForeColor = Theme.Muted };
        c.SizeButton = Theme.Secondary("Size", 56);
        c.SizeButton.Font = Theme.DashboardMeta;
        c.SizeButton.Dock = DockStyle.Right;
        c.SizeButton.Visible = false;
        c.SizeButton.Click += delegate { CycleSize(c); };
        head.Controls.Add(c.Caption);
        head.Controls.Add(c.SizeButton);
        c.Body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
        // Only the card itself, its caption and its subtitle start and end a drag; the body, which
        // is hidden while customizing, does not.
        foreach (Control grip in new Control[] { c, c.Caption, c.Subtitle })
        {
            grip.MouseDown += delegate(object s, MouseEventArgs e) { StartDrag(c, e); };
            grip.MouseUp += delegate { EndDrag(c); };
        }
        // Docking runs from the last control added, so the caption goes in last to sit on top.
        c.Controls.Add(c.Body);
        c.Controls.Add(c.Subtitle);
        c.Controls.Add(head);
        BuildBody(c);
        // Each card joins the grid once here; its visibility and bounds come later from
        // PlaceCards.
        Controls.Add(c);
        return c;
    }

    private void BuildBody(Card c)
    {
        // An id without a case gets an empty body and no Fill.
        switch (c.Id)
        {
        case "platform-health": BuildHealthBanner(c); break;
        case "now-playing": BuildNowPlaying(c); break;
        case "important-settings": BuildSettings(c); break;
        case "song-requests":
            // The requester line shows only under a Next line, and only when a requester is known.
            TextCard(c, d => DashboardSpotifyState.QueueSummary(d.QueueCount)
                + (d.QueueFirst.Length > 0 ? "\r\nNext: " + d.QueueFirst + (d.QueueRequester.Length > 0 ? "\r\nRequested by " + d.QueueRequester : "") : ""),
                Act("Requests on/off", () => owner.DashboardToggleSetting("song-requests")));
            break;
        case "quick-controls": BuildQuickControls(c); break;
        case "recent-activity": TextCard(c, d => ActivityText(d.Activity, null)); break;
        case "system-health": TextCard(c, HealthText, Act("Open Health", () => owner.DashboardNavigate("Health"))); break;
        case "stream-status": TextCard(c, d => "Twitch: " + d.TwitchLine + "\r\nTikTok: " + d.TikTokLine + "\r\nAI: " + d.AiLine); break;
        case "chat-activity": TextCard(c, d => ActivityText(d.Activity, new[] { "question", "answer", "error" })); break;
        case "viewer-memory": TextCard(c, d => d.MemoryLine, Act("On/off", () => owner.DashboardToggleSetting("viewer-memory"))); break;
        case "clip-activity": TextCard(c, d => d.LastClip.Length > 0 ? d.LastClip : "No clip yet.", Act("Clip now", () => Engine(e => e.Clip()))); break;
        case "recent-answers": TextCard(c, AnswersText); break;
        case "credits-subscription": TextCard(c, d => d.CreditsLine); break;
        case "spoken-replies": TextCard(c, d => d.SpokenLine); break;
        case "local-ai": TextCard(c, d => d.LocalAiLine); break;
        case "update-status": TextCard(c, d => d.UpdateLine); break;
        }
    }

    /// <summary>
    /// Runs the action only when the owner has an engine, so the buttons do nothing while none
    /// exists.
    /// </summary>
    private void Engine(Action<IEngine> action)
    {
        IEngine engine = owner.Engine;
        if (engine != null) action(engine);
    }

    private Button Act(string text, Action click)
    {
        // AutoSize then sizes the button to its text, and GrowAndShrink lets it get smaller as
        // well as larger.
        Button b = Theme.Secondary(text, 10);
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Height = 28;
        b.Font = Theme.DashboardMeta;
        b.Margin = new Padding(0, 4, 6, 0);
        b.Click += delegate { click(); };
        return b;
    }

    private static FlowLayoutPanel ButtonRow(params Control[] buttons)
    {
        // Wraps its buttons onto more rows when the card is narrow, growing upward from the card's
        // bottom edge.
        FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Card };
        row.Controls.AddRange(buttons);
        return row;
    }

    private static Label TextLabel()
    {
        return new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Font = Theme.DashboardBody, ForeColor = Theme.Text, Text = "Waiting for status..." };
    }

    /// <summary>A card of one text block, optionally with a row of buttons under it.</summary>
    private void TextCard(Card c, Func<DashboardData, string> text, params Button[] buttons)
    {
        Label body = TextLabel();
        c.Body.Controls.Add(body);
        // Added after the label so the row takes the bottom edge first and the label fills what is
        // left.
        if (buttons.Length > 0) c.Body.Controls.Add(ButtonRow(buttons));
        // Each refresh replaces the label text; a null from the text function shows as empty.
        c.Fill = d => body.Text = text(d) ?? "";
    }

    /// <summary>
    /// Walks from the last event to the first, so the list's later entries come first; kinds
    /// filters by Kind, and null keeps every kind. Line breaks in the text become spaces, so each
    /// event is one line such as "14:05  answer - name: text".
    /// </summary>
    private static string ActivityText(List<EngineEvent> events, string[] kinds)
    {
        StringBuilder sb = new StringBuilder();
        if (events != null)
            for (int i = events.Count - 1; i >= 0; i--)
            {
                EngineEvent e = events[i];
                if (e == null || (kinds != null && Array.IndexOf(kinds, e.Kind) < 0)) continue;
                sb.Append(e.AtUtc.ToLocalTime().ToString("HH:mm")).Append("  ").Append(e.Kind);
                if (!string.IsNullOrEmpty(e.Viewer)) sb.Append(" - ").Append(e.Viewer);
                sb.Append(": ").Append((e.Text ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
            }
        return sb.Length > 0 ? sb.ToString() : "No activity yet.";
    }

    private static string HealthText(DashboardData d)
    {
        // Lists at most three non-OK checks, then a count of the rest; e.g. five show three lines
        // and "+2 more".
        if (d.Status == null || d.Status.Count == 0) return "Waiting for status...";
        List<FeatureStatus> bad = FeatureStatus.NonOk(d.Status);
        if (bad.Count == 0) return "All checks are OK.";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < bad.Count && i < 3; i++) sb.Append(bad[i].Name).Append(": ").Append(bad[i].Text).Append("\r\n");
        if (bad.Count > 3) sb.Append("+").Append(bad.Count - 3).Append(" more");
        return sb.ToString();
    }

    private static string AnswersText(DashboardData d)
    {
        // Counts answer and error events over the whole list; Last is whichever of the two came
        // latest in list order.
        int answers = 0, errors = 0;
        string last = "";
        foreach (EngineEvent e in d.Activity ?? new List<EngineEvent>())
        {
            if (e == null) continue;
            if (e.Kind == "answer") { answers++; last = e.Text ?? ""; }
            if (e.Kind == "error") { errors++; last = "Error: " + (e.Text ?? ""); }
        }
        if (answers + errors == 0) return "No answers yet.";
        return answers + " answer" + (answers == 1 ? "" : "s") + ", " + errors + " error" + (errors == 1 ? "" : "s") + " recently.\r\nLast: " + last;
    }

    private static string StatusText(DashboardData d, string name)
    {
        // The first status whose name contains the text, in any case; empty when none match.
        foreach (FeatureStatus s in d.Status ?? new List<FeatureStatus>())
            if (s != null && (s.Name ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return s.Text ?? "";
        return "";
    }

    private void BuildHealthBanner(Card c)
    {
        string[] names = { "Twitch", "TikTok", "AI", "Spotify", "Overlay" };
        // Paired with names by index: each badge opens the page at the same position, so Twitch,
        // TikTok and Spotify all lead to Platforms.
        string[] pages = { "Platforms", "Platforms", "AI", "Platforms", "Overlay" };
        FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = Theme.Card };
        Label[] badges = new Label[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            // Declared inside the loop so each click handler keeps its own page.
            string page = pages[i];
            badges[i] = new Label { AutoSize = true, Font = Theme.DashboardBody, Cursor = Cursors.Hand, Margin = new Padding(0, 4, 22, 0) };
            badges[i].Click += delegate { owner.DashboardNavigate(page); };
            row.Controls.Add(badges[i]);
        }
        c.Body.Controls.Add(row);
        c.Fill = d =>
        {
            bool hasTrack = d.Overlay != null && !string.IsNullOrEmpty(d.Overlay.Title);
            // Spotify's text is empty because Compact reads its state from the connection and
            // track flags passed alongside.
            string[] texts = { d.TwitchLine, d.TikTokLine, d.AiLine, "", StatusText(d, "Overlay") };
            for (int i = 0; i < names.Length; i++)
            {
                string compact = DashboardStatusState.Compact(names[i], texts[i], d.SpotifyConnected, hasTrack, hasTrack && d.Overlay.Playing);
                badges[i].Text = names[i] + ": " + compact;
                // Unknown, or text starting with Not or Cloud down, is a warning; Off, Paused,
                // Idle and No active track are muted; anything else shows as OK.
                badges[i].ForeColor = compact == "Unknown" || compact.StartsWith("Not", StringComparison.Ordinal) || compact.StartsWith("Cloud down", StringComparison.Ordinal)
                    ? Theme.WarnText : compact == "Off" || compact == "Paused" || compact == "Idle" || compact == "No active track" ? Theme.Muted : Theme.OkText;
            }
        };
    }

    private void BuildNowPlaying(Card c)
    {
        PictureBox art = new PictureBox { Dock = DockStyle.Left, Width = 110, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Hover, Margin = new Padding(0) };
        Panel spacer = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = Theme.Card };
        Label title = new Label { Dock = DockStyle.Top, Height = 24, AutoEllipsis = true, Font = Theme.BodyBold, ForeColor = Theme.Text };
        Label lines = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Font = Theme.DashboardBody, ForeColor = Theme.Muted };
        Button play = Act("Play/Pause", () => owner.DashboardPlayPause());
        FlowLayoutPanel controls = ButtonRow(play,
            Act("Skip", () => Engine(e => e.Skip())),
            Act("Vol -", () => Engine(e => e.Volume(-10))),
            Act("Vol +", () => Engine(e => e.Volume(10))));
        Panel text = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
        text.Controls.Add(lines);
        text.Controls.Add(controls);
        text.Controls.Add(title);
        c.Body.Controls.Add(text);
        c.Body.Controls.Add(spacer);
        c.Body.Controls.Add(art);
        // Remember the art on screen, so the image is decoded only when the key or the byte array
        // changes rather than on every one-second tick.
        string shownKey = null;
        byte[] shownBytes = null;
        c.Fill = d =>
        {
            OverlaySnapshot o = d.Overlay ?? new OverlaySnapshot();
            bool hasTrack = !string.IsNullOrEmpty(o.Title);
            bool hasArt = d.ArtBytes != null && d.ArtBytes.Length > 0 && !string.IsNullOrEmpty(o.ArtUrl);
            string artState = DashboardSpotifyState.ArtworkState(hasTrack, hasArt);
            art.Visible = spacer.Visible = artState != "none";
            if (artState == "art" && (shownKey != d.ArtKey || !ReferenceEquals(shownBytes, d.ArtBytes)))
            {
                Image old = art.Image;
                try
                {
                    // The decoded image is copied into a new Bitmap so the stream can be closed; a
                    // GDI+ image read from a stream otherwise needs that stream kept open.
                    using (MemoryStream ms = new MemoryStream(d.ArtBytes))
                    using (Image img = Image.FromStream(ms)) art.Image = new Bitmap(img);
                    // Set only after a good decode, so a failed decode is tried again on the next
                    // fill.
                    shownKey = d.ArtKey; shownBytes = d.ArtBytes;
                }
                catch { art.Image = null; }
                // The previous image is disposed after the swap, whether or not decoding worked.
                if (old != null) old.Dispose();
            }
            else if (artState != "art" && art.Image != null) { art.Image.Dispose(); art.Image = null; shownKey = null; shownBytes = null; }
            controls.Visible = DashboardSpotifyState.ShowControls(hasTrack);
            play.Text = o.Playing ? "Pause" : "Play";
            if (!hasTrack)
            {
                title.Text = DashboardSpotifyState.EmptyLine(d.SpotifyConnected);
                lines.Text = DashboardSpotifyState.QueueSummary(d.QueueCount);
                return;
            }
            title.Text = o.Title;
            // ElapsedNow gives the position at this moment, which the ticker redraws each second.
            lines.Text = o.Artist + (o.Requester.Length > 0 ? "\r\nRequested by " + o.Requester : "")
                + "\r\n" + DashboardSpotifyState.TimeText(o.ElapsedNow()) + " / " + DashboardSpotifyState.TimeText(o.Duration)
                + (o.Playing ? "" : "  (paused)");
        };
    }

    private void BuildSettings(Card c)
    {
        FlowLayoutPanel rows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Card };
        c.Body.Controls.Add(rows);
        string shownKeys = null;
        List<Action<DashboardData>> fills = new List<Action<DashboardData>>();
        c.Fill = d =>
        {
            // The chosen keys are compared as one joined string, so a change of order also
            // rebuilds the rows.
            string keys = string.Join(",", layout.ImportantSettings ?? new List<string>());
            if (keys != shownKeys)
            {
                // The chosen rows are rebuilt only when the chosen keys change.
                shownKeys = keys;
                fills.Clear();
                foreach (Control old in rows.Controls) old.Dispose();
                rows.Controls.Clear();
                foreach (string k in layout.ImportantSettings ?? new List<string>()) fills.Add(SettingRow(rows, k));
                if (fills.Count == 0) rows.Controls.Add(new Label { AutoSize = true, Text = "No settings chosen. Use Customize to add some.", Font = Theme.DashboardBody, ForeColor = Theme.Muted });
            }
            foreach (Action<DashboardData> f in fills) f(d);
        };
    }

    private Action<DashboardData> SettingRow(FlowLayoutPanel rows, string key)
    {
        // Width comes from the list's width when the row is built, with 160 px as the least; rows
        // are not resized afterwards.
        Label label = new Label { AutoSize = false, Width = Math.Max(160, rows.ClientSize.Width - 110), Height = 24, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.DashboardBody, ForeColor = Theme.Text, Margin = new Padding(0) };
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 2) };
        row.Controls.Add(label);
        Button toggle = null;
        if (DashboardLayout.IsToggleSetting(key))
        {
            toggle = Act("Turn on", () => owner.DashboardToggleSetting(key));
            toggle.Margin = new Padding(0);
            toggle.Height = 24;
            row.Controls.Add(toggle);
        }
        rows.Controls.Add(row);
        string name = DashboardLayout.SettingLabel(key);
        return d =>
        {
            // A key outside the five toggle keys counts as off.
            bool on = key == "song-requests" ? d.SongRequestsOn : key == "clips" ? d.ClipsOn : key == "viewer-memory" ? d.ViewerMemoryOn
                : key == "viewer-tts" ? d.ViewerTtsOn : key == "overlay" && d.OverlayOn;
            // Toggle rows show On or Off; any other key without its own line falls back to the
            // Spotify line.
            string value = toggle != null ? (on ? "On" : "Off")
                : key == "spoken-replies" ? d.SpokenLine : key == "ai-route" ? d.AiLine : key == "tiktok-reading" ? d.TikTokLine
                : key == "local-ai" ? d.LocalAiLine : d.SpotifyLine;
            label.Text = name + ": " + value;
            if (toggle != null) toggle.Text = on ? "Turn off" : "Turn on";
        };
    }

    private void BuildQuickControls(Card c)
    {
        TextBox question = new TextBox { Dock = DockStyle.Top, Font = Theme.DashboardBody };
        Button ask = Act("Test", () =>
        {
            string q = question.Text.Trim();
            if (q.Length == 0) return;
            question.Text = "";
            // Asked as the streamer's own test chat; the question and answer show as activity.
            Engine(e => e.TestChat(q, "TestChat", true));
        });
        // SuppressKeyPress keeps the Enter from reaching the box after the Test button is pressed.
        question.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ask.PerformClick(); } };
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = Theme.Card };
        buttons.Controls.Add(ask);
        buttons.Controls.Add(Act("Clip", () => Engine(e => e.Clip())));
        foreach (string page in new[] { "Platforms", "Overlay", "Health", "AI" })
        {
            string p = page;
            buttons.Controls.Add(Act(p, () => owner.DashboardNavigate(p)));
        }
        c.Body.Controls.Add(buttons);
        // Added last, the question box is docked first and takes the top, and the button panel
        // fills the space below it.
        c.Body.Controls.Add(question);
    }
}
