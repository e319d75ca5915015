/*
 * Builds two settings pages: the overlay page, which drives the local page server through
 * OverlayServer and mirrors its state into a switch, an address box and status labels, and the FAQ
 * page, which holds a search box and an answer list filled elsewhere. Design, scale, requester and
 * background changes all pass through ApplyOverlayControls, which pushes them to OverlayServer,
 * refreshes the address and enabled state, re-navigates the embedded preview and schedules an
 * autosave. Two shared flags, overlayLoading and overlayEnableSyncing, mute the change handlers
 * while code writes to a control itself, so those writes never restart the server or loop back
 * into a start or stop. The preview browser is created once, after the server first runs, and its
 * load results set overlayPreviewReady and overlayPreviewError, which ApplyOverlayEnabledState
 * reads to decide what is shown. The public link is created on a pool thread and handed back to
 * the UI thread before any control is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Web;
using System.Threading;
using Microsoft.Web.WebView2.Core;

partial class ConfigEditor
{
    // ---------------------------------------------------------------
    //  Overlay. The page is served on this PC, nowhere else, and only
    //  runs while Stream Aid does.
    // ---------------------------------------------------------------
    Panel BuildOverlaySection()
    {
        // StartSection fills sy with the top position for the first card. After each card, sy
        // moves to that card's Bottom plus 14, so the cards stack with a fixed gap.
        int sy;
        var s = StartSection("Overlay", "A song overlay for Meld Studio or OBS, served on this PC only.",
            "Stream Aid serves a web page on this PC. Add it to Meld Studio (or OBS) as a Browser source:\r\n\r\n    http://127.0.0.1:8095/overlay  (or the Overlay port below)\r\n\r\nThe browser source should be 1920x1080. The page background is transparent, so only the card or disc appears.\r\n\r\nChoose one of the three designs below; the address above always serves the one you picked. You can also preview a design directly: /overlay/1, /overlay/2 and /overlay/3.\r\n\r\nThe overlay reads the current Spotify track every second. It listens on 127.0.0.1 only: nothing outside this PC can reach it, and it never accepts changes from a browser.", out sy);

        var enableCard = AddStackCard(s, sy, "Enable overlay",
            "Runs the local overlay while Stream Aid is open. It starts again the next time Stream Aid opens.");
        // Checked starts from OverlayServer.Running, so the switch shows whether the server is
        // live when the page is built.
        chkOverlayOn = new CheckBox { Text = "Overlay server on (turns itself back on when Stream Aid restarts)",
            AutoSize = true, Font = Theme.Body, Checked = OverlayServer.Running,
            Margin = new Padding(0, 2, 0, 4) };
        // StartOverlayServer sets Checked itself to match the real outcome, and
        // overlayEnableSyncing stops that write from re-entering here. Without it, a failed start
        // would run Stop, and a forced on would start the server a second time. Turning off
        // swallows any Stop error, then clears the address before the enabled state and health are
        // refreshed.
        chkOverlayOn.CheckedChanged += delegate {
            if (overlayEnableSyncing) return;
            if (chkOverlayOn.Checked) StartOverlayServer();
            else { try { OverlayServer.Stop(); } catch { } UpdateOverlayAddress();
                ApplyOverlayEnabledState(); RequestHealthRefresh(); }
        };
        enableCard.Controls.Add(chkOverlayOn);
        // The placeholder text is replaced by UpdateOverlayAddress with running, off or error text
        // and a matching colour.
        lblOverlayStatus = new Label { Text = "Starting the overlay...", AutoSize = true,
            MaximumSize = new Size(660, 0), Font = Theme.BodyBold, ForeColor = Theme.OkText,
            Margin = new Padding(0, 2, 0, 4) };
        enableCard.Controls.Add(lblOverlayStatus);
        // Only ApplyOverlayEnabledState sets this hint's visibility, and it shows exactly when the
        // controls are disabled.
        lblOverlayDisabledHint = AddCardLine(enableCard,
            "Overlay is off. Turn on the switch above; appearance and the browser address stay disabled until it is running.",
            Theme.HelperMain, Theme.Muted);
        // Lays the card out now, so the Bottom read on the next line includes the controls just
        // added.
        enableCard.PerformLayout();

        sy = enableCard.Bottom + 14;
        var appearanceCard = AddStackCard(s, sy, "Appearance", "Choose an overlay design.");
        cmbOverlayDesign = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body };
        // The list order matters: ApplyOverlayControls turns index 0 to 2 into design 1 to 3, and
        // OverlayDesignName uses the same numbering.
        cmbOverlayDesign.Items.AddRange(new object[] { "1 - Wide banner", "2 - Disc with text pill",
            "3 - Round disc, text on disc" });
        cmbOverlayDesign.SelectedIndexChanged += delegate { ApplyOverlayControls(); };
        AddCardRow(appearanceCard, new Label { Text = "Design", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 6, 8, 0) }, cmbOverlayDesign);
        lblOverlayDesign = AddCardLine(appearanceCard, "", Theme.HelperMain, Theme.Muted);

        // The value moves in 0.05 steps from 0.25 to 4.00, and each change is converted from
        // decimal to double for SetScale. The 2.00 is only a starting value.
        numOverlayScale = new NumericUpDown { Width = 90, Minimum = 0.25M, Maximum = 4.00M, DecimalPlaces = 2,
            Increment = 0.05M, Value = 2.00M, Font = Theme.Body };
        numOverlayScale.ValueChanged += delegate { ApplyOverlayControls(); };
        AddCardRow(appearanceCard, new Label { Text = "Scale", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 6, 8, 0) }, numOverlayScale,
            new Label { Text = "1.00 is the design's own size; 2.00 is twice as large.", AutoSize = true,
                Font = Theme.HelperMain, ForeColor = Theme.Muted, Margin = new Padding(0, 6, 0, 0) });

        // The box already rejects ports below 1024, and OverlayServer.ValidPort checks each value
        // again before it is used.
        numOverlayPort = new NumericUpDown { Width = 100, Minimum = 1024, Maximum = 65535, Value = 8095,
            ThousandsSeparator = false, Font = Theme.Body };
        // Typing only schedules an autosave. The restart happens in ApplyOverlayPort when focus
        // leaves the box.
        numOverlayPort.ValueChanged += delegate { ScheduleAutoSave(); };
        numOverlayPort.Leave += delegate { ApplyOverlayPort(); };
        AddCardRow(appearanceCard, new Label { Text = "Port", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 6, 8, 0) }, numOverlayPort,
            new Label { Text = "Changing this restarts the overlay; if the port is taken, the next free port is used.",
                AutoSize = true, Font = Theme.HelperMain, ForeColor = Theme.Muted,
                Margin = new Padding(0, 6, 0, 0) });
        // UpdateOverlayAddress replaces this line with the port actually serving, which can differ
        // from the box.
        lblOverlayPortLive = AddCardLine(appearanceCard, "Port in use: not running", Theme.HelperMain, Theme.Muted);

        chkOverlayRequester = new CheckBox { Text = "Show who requested the song", AutoSize = true,
            Font = Theme.Body, Margin = new Padding(0, 4, 0, 4) };
        chkOverlayRequester.CheckedChanged += delegate { ApplyOverlayControls(); };
        appearanceCard.Controls.Add(chkOverlayRequester);

        cmbOverlayBackground = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body };
        // The item order matches OverlayBackgroundValue: 0 is white, 1 is checkerboard, 2 is dark.
        cmbOverlayBackground.Items.AddRange(new object[] { "White", "Transparent (checkerboard)", "Dark" });
        // The default is set before the handler is attached, so it does not trigger
        // ApplyOverlayControls.
        cmbOverlayBackground.SelectedIndex = 0;
        cmbOverlayBackground.SelectedIndexChanged += delegate { ApplyOverlayControls(); };
        AddCardRow(appearanceCard, new Label { Text = "Preview background", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 6, 8, 0) }, cmbOverlayBackground);
        appearanceCard.PerformLayout();

        sy = appearanceCard.Bottom + 14;
        var urlCard = AddStackCard(s, sy, "Browser source URL",
            "Paste this exact local address into Meld Studio or OBS as a Browser source. Stream Aid does not use a different URL scheme.");
        // The text of this box is what copy and open read and what decides whether both buttons
        // are enabled. Empty means the server is not running or the switch is off.
        txtOverlayUrl = new TextBox { Width = 400, Height = 26, ReadOnly = true, Font = Theme.Body,
            BackColor = Theme.Hover };
        btnOverlayCopy = Theme.Primary("Copy URL", 100);
        btnOverlayCopy.Height = 32;
        btnOverlayCopy.Click += delegate { CopyOverlayUrl(); };
        btnOverlayOpen = Theme.Secondary("Open in browser", 140);
        btnOverlayOpen.Height = 32;
        // Process.Start receives the http address, so the shell opens it in the default browser.
        // Failures go to the status bar instead of propagating.
        btnOverlayOpen.Click += delegate {
            var address = txtOverlayUrl != null ? txtOverlayUrl.Text.Trim() : "";
            if (address.Length == 0) { SetBarStatus("The overlay server is not running, so there is no address to open."); return; }
            try { Process.Start(address); } catch (Exception e) { SetBarStatus("Could not open the overlay in a browser: " + e.Message); }
        };
        AddCardRow(urlCard, txtOverlayUrl, btnOverlayCopy, btnOverlayOpen);

        overlayPreviewFrame = new Panel { Width = 640, Height = 360, BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Card, Margin = new Padding(0, 8, 0, 4) };
        // AllowExternalDrop is false, so dropping a file or link on the preview cannot navigate it
        // elsewhere.
        overlayPreview = new Microsoft.Web.WebView2.WinForms.WebView2 { Left = 16, Top = 8, Width = 608, Height = 342, AllowExternalDrop = false };
        // Match the frame so the card reads correctly the instant the page
        // loads, before the first design finishes drawing.
        try { overlayPreview.DefaultBackgroundColor = Theme.Card; } catch { }
        overlayPreviewFrame.Controls.Add(overlayPreview);
        urlCard.Controls.Add(overlayPreviewFrame);
        // Only ApplyOverlayEnabledState shows this label. It also serves as the muted "loading"
        // line, with its text and colour swapped.
        lblOverlayPreviewUnavailable = AddCardLine(urlCard, "Preview unavailable. The Browser source URL above still works in Meld Studio or OBS.",
            Theme.HelperMain, Theme.WarnText);
        lblOverlayPreviewUnavailable.Visible = false;
        lblOverlayPreviewCaption = AddCardLine(urlCard, "Live preview. It shows a sample track while nothing is playing; the real overlay stays hidden until a song starts.",
            Theme.HelperMain, Theme.Muted);
        urlCard.PerformLayout();

        sy = urlCard.Bottom + 14;
        var widgetCard = AddStackCard(s, sy, "TikTok LIVE Studio link",
            "A public, read-only page for LIVE Studio. It shows the current song and the request queue. Meld Studio and OBS should keep using the local address above.");
        txtWidgetUrl = new TextBox { Width = 400, Height = 26, ReadOnly = true, Font = Theme.Body,
            BackColor = Theme.Hover };
        btnWidgetCopy = Theme.Primary("Copy LIVE Studio link", 185);
        btnWidgetCopy.Height = 32;
        btnWidgetCopy.Click += delegate { CopyWidgetLink(); };
        btnWidgetReset = Theme.Secondary("Replace link", 120);
        btnWidgetReset.Height = 32;
        // Revokes the link through PublicWidget and empties the box. No new link is made here; the
        // box stays empty until a later copy produces one.
        btnWidgetReset.Click += delegate {
            PublicWidget.Reset(dataDir);
            if (txtWidgetUrl != null) txtWidgetUrl.Text = "";
            if (lblWidgetStatus != null) lblWidgetStatus.Text = PublicWidget.Status;
            SetBarStatus("The old LIVE Studio link is revoked. Copy a new one when you are ready.");
        };
        AddCardRow(widgetCard, txtWidgetUrl, btnWidgetCopy, btnWidgetReset);
        // Fills the box with any saved link. An exception leaves it empty, and CopyWidgetLink then
        // creates a link on demand.
        try { txtWidgetUrl.Text = PublicWidget.Url(dataDir); } catch { }
        lblWidgetStatus = AddCardLine(widgetCard,
            "Anyone with this link can view the current song and queue. It stops working when Stream Aid closes or the licence is deactivated.",
            Theme.HelperMain, Theme.Muted);
        AddCardLine(widgetCard, "Use a 1920x1080 Browser source with a transparent background. The page is HTTPS and read-only. LIVE Studio acceptance is not yet proven by our tests; keep the local link for Meld/OBS.",
            Theme.HelperMain, Theme.Muted);
        widgetCard.PerformLayout();

        // Sets every control built above to match the live server state before the page is
        // returned.
        ApplyOverlayEnabledState();
        return s;
    }

    void CopyOverlayUrl()
    {
        var address = txtOverlayUrl != null ? txtOverlayUrl.Text.Trim() : "";
        // An empty address means there is nothing to copy, so the user gets a message instead of
        // an empty clipboard.
        if (address.Length == 0)
        { SetBarStatus("The overlay server is not running, so there is no address to copy."); return; }
        // Clipboard.SetText throws while another process holds the clipboard, so it is tried three
        // times with an 80 ms sleep after each failure. If all three fail, the UI thread has
        // waited 240 ms before the busy message.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Clipboard.SetText(address);
                if (btnOverlayCopy != null)
                {
                    btnOverlayCopy.Text = "Copied";
                    // A one-shot WinForms timer ticks on the UI thread after 1.5 s, then stops,
                    // disposes itself and restores the label. Each successful copy starts its own
                    // timer.
                    var reset = new System.Windows.Forms.Timer { Interval = 1500 };
                    reset.Tick += delegate { reset.Stop(); reset.Dispose(); if (btnOverlayCopy != null) btnOverlayCopy.Text = "Copy URL"; };
                    reset.Start();
                }
                return;
            }
            catch { Thread.Sleep(80); }
        }
        SetBarStatus("The clipboard was busy; select the address and copy it by hand.");
    }

    /// <summary>
    /// An existing link is copied at once. Otherwise the button is disabled with "Creating..."
    /// until FinishWidgetCreate receives the result from the pool thread.
    /// </summary>
    void CopyWidgetLink()
    {
        try
        {
            var url = PublicWidget.Url(dataDir);
            if (url.Length > 0) { CopyWidgetUrlToClipboard(url); return; }
            if (btnWidgetCopy != null) { btnWidgetCopy.Text = "Creating..."; btnWidgetCopy.Enabled = false; }
            if (lblWidgetStatus != null) lblWidgetStatus.Text = "Creating the public link...";
            // Loading the subscription state and creating the link run off the UI thread so the
            // window stays responsive. Any failure becomes an empty string, and FinishWidgetCreate
            // receives that string either way.
            ThreadPool.QueueUserWorkItem(delegate {
                string made = "";
                try
                {
                    // The data folder path is trimmed and has its environment variables expanded,
                    // and a null folder becomes an empty string.
                    var subState = SubscriptionClient.Load(Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim()));
                    made = PublicWidget.Ensure(subState, dataDir);
                }
                catch { made = ""; }
                // BeginInvoke moves the result back to the UI thread. If the form's handle is
                // gone, BeginInvoke throws, and the outer catch drops the result.
                try { BeginInvoke((Action)delegate { try { FinishWidgetCreate(made); } catch { } }); } catch { }
            });
        }
        catch (Exception e)
        {
            // Only the synchronous part can land here: reading the saved link, copying it, or
            // queueing the work item.
            SetBarStatus("Could not create the LIVE Studio link: " + e.Message);
        }
    }

    void CopyWidgetUrlToClipboard(string url)
    {
        // This uses the same three-try pattern as CopyOverlayUrl, but also reports success in the
        // status bar. A failure continues past the return, so the next attempt runs.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Clipboard.SetText(url);
                if (btnWidgetCopy != null)
                {
                    btnWidgetCopy.Text = "Copied";
                    var reset = new System.Windows.Forms.Timer { Interval = 1500 };
                    reset.Tick += delegate { reset.Stop(); reset.Dispose(); if (btnWidgetCopy != null) btnWidgetCopy.Text = "Copy LIVE Studio link"; };
                    reset.Start();
                }
                SetBarStatus("LIVE Studio link copied. It is public and read-only.");
            }
            catch { Thread.Sleep(80); continue; }
            return;
        }
        SetBarStatus("The clipboard was busy; select the link and copy it by hand.");
    }

    // Everything in the overlay card waits on the server, and the server
    // waits on its own switch, so the two are switched together: with the
    // overlay off, nothing points at an address that will never answer.
    void ApplyOverlayEnabledState()
    {
        // The controls are on only when the server is running and the switch is on. A switch not
        // yet built counts as on, so the server state alone decides.
        bool on = OverlayServer.Running && (chkOverlayOn == null || chkOverlayOn.Checked);
        if (cmbOverlayDesign != null) cmbOverlayDesign.Enabled = on;
        if (numOverlayScale != null) numOverlayScale.Enabled = on;
        if (numOverlayPort != null) numOverlayPort.Enabled = on;
        if (chkOverlayRequester != null) chkOverlayRequester.Enabled = on;
        if (cmbOverlayBackground != null) cmbOverlayBackground.Enabled = on;
        if (txtOverlayUrl != null) txtOverlayUrl.Enabled = on;
        // Copy and open also need a non-empty address, because both act on that text.
        if (btnOverlayCopy != null) btnOverlayCopy.Enabled = on && txtOverlayUrl != null && txtOverlayUrl.Text.Trim().Length > 0;
        if (btnOverlayOpen != null) btnOverlayOpen.Enabled = on && txtOverlayUrl != null && txtOverlayUrl.Text.Trim().Length > 0;
        // The preview is bad when it has any error text, set either by a failed WebView2 start or
        // by a failed page load.
        bool previewBad = !string.IsNullOrEmpty(overlayPreviewError);
        // Keep the frame hidden until the first design has actually
        // rendered: the WebView2 view paints its own background until
        // then, so showing the frame early reads as a grey box. The
        // loading line covers the gap.
        if (overlayPreviewFrame != null) overlayPreviewFrame.Visible = on && !previewBad && overlayPreviewReady;
        // With the overlay on, no error and nothing rendered yet, this label becomes the muted
        // loading line and the frame and caption stay hidden. After a successful load, the frame
        // and caption show instead.
        if (lblOverlayPreviewUnavailable != null) { lblOverlayPreviewUnavailable.Visible = !on ? false : previewBad;
            // A failure shows its own message in place of the loading line.
            if (previewBad) { lblOverlayPreviewUnavailable.Text = overlayPreviewError; lblOverlayPreviewUnavailable.ForeColor = Theme.WarnText;
                lblOverlayPreviewUnavailable.Height = Math.Max(20, TextRenderer.MeasureText(overlayPreviewError, lblOverlayPreviewUnavailable.Font,
                    new Size(lblOverlayPreviewUnavailable.Width, 4000), TextFormatFlags.WordBreak).Height + 2); }
            if (!previewBad && !overlayPreviewReady) { lblOverlayPreviewUnavailable.Text = "Preview is loading..."; lblOverlayPreviewUnavailable.ForeColor = Theme.Muted; lblOverlayPreviewUnavailable.Visible = on; } }
        // The caption shows only beside a rendered, error-free preview.
        if (lblOverlayPreviewCaption != null) { lblOverlayPreviewCaption.Visible = on && !previewBad && overlayPreviewReady;
            if (on && !previewBad && !overlayPreviewReady) lblOverlayPreviewCaption.Visible = false; }
        if (lblOverlayDisabledHint != null) lblOverlayDisabledHint.Visible = !on;
    }

    // Any change the viewer can actually see is applied the moment the
    // control changes, not when the window is next opened.
    void ApplyOverlayControls()
    {
        // overlayLoading is raised while code writes the controls itself, so those writes do not
        // push settings, restart anything or re-navigate.
        if (overlayLoading) return;
        // The design number is the list index plus one, and no selection gives 1. For example,
        // index 2 gives design 3, "Round disc, text on disc"; anything outside 1 to 3 falls back
        // to 1.
        int design = cmbOverlayDesign != null && cmbOverlayDesign.SelectedIndex >= 0
            ? cmbOverlayDesign.SelectedIndex + 1 : 1;
        if (design < 1 || design > 3) design = 1;
        OverlayServer.Design = design;
        if (lblOverlayDesign != null) lblOverlayDesign.Text = "Chosen: " + OverlayDesignName(design);
        if (numOverlayScale != null) OverlayServer.SetScale((double)numOverlayScale.Value);
        if (chkOverlayRequester != null) OverlayServer.ShowRequester = chkOverlayRequester.Checked;
        // OverlayPreviewBackground is read by OverlayPreviewUrl, so it must be set before
        // NavigateOverlayPreview runs below.
        if (cmbOverlayBackground != null && cmbOverlayBackground.SelectedIndex >= 0)
            OverlayPreviewBackground = OverlayBackgroundValue(cmbOverlayBackground.SelectedIndex);
        // The background colour is applied before navigating, so the frame already matches while
        // the page redraws. Navigation runs last, so its URL carries the new design and
        // background.
        ApplyPreviewBackgroundLook();
        UpdateOverlayAddress();
        ApplyOverlayEnabledState();
        NavigateOverlayPreview();
        ScheduleAutoSave();
    }

    /// <summary>
    /// Index 1 gives "checkerboard" and index 2 gives "dark". Any other index, including -1, gives
    /// "white".
    /// </summary>
    static string OverlayBackgroundValue(int index)
    {
        if (index == 1) return "checkerboard";
        if (index == 2) return "dark";
        return "white";
    }

    /// <summary>
    /// This is the reverse mapping, ignoring case and surrounding spaces, and "transparent" is
    /// accepted as checkerboard. For example, " Dark " becomes "dark" and gives 2; null or unknown
    /// text gives 0, white.
    /// </summary>
    static int OverlayBackgroundIndex(string value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        if (v == "checkerboard" || v == "transparent") return 1;
        if (v == "dark") return 2;
        return 0;
    }

    void ApplyPreviewBackgroundLook()
    {
        // The frame and the WebView2 default background get the same colour, so the area around
        // and behind the page matches before it paints. Errors from either setter are ignored.
        Color bg = OverlayPreviewBackground == "dark" ? Theme.OverlayDark
            : OverlayPreviewBackground == "checkerboard" ? Theme.Checker
            : Theme.Card;
        try { if (overlayPreviewFrame != null) overlayPreviewFrame.BackColor = bg; } catch { }
        try { if (overlayPreview != null) overlayPreview.DefaultBackgroundColor = bg; } catch { }
    }

    static string OverlayDesignName(int design)
    {
        // The default case covers design 1 and any other number.
        switch (design)
        {
            case 2: return "Disc with text pill";
            case 3: return "Round disc, text on disc";
            default: return "Wide banner";
        }
    }

    int OverlayPortValue()
    {
        // This is the port used to start the server: the box value when ValidPort accepts it,
        // otherwise 8095, which is also used when the box does not exist yet.
        if (numOverlayPort == null) return 8095;
        int p = (int)numOverlayPort.Value;
        return OverlayServer.ValidPort(p) ? p : 8095;
    }

    // Applying a new port only once the box is left, rather than on
    // every keystroke, keeps the server from restarting while a number
    // is still being typed.
    void ApplyOverlayPort()
    {
        if (numOverlayPort == null || overlayLoading) return;
        int port = (int)numOverlayPort.Value;
        if (!OverlayServer.ValidPort(port)) return;
        // Leaving the box without changing a running port causes no restart.
        if (OverlayServer.Running && OverlayServer.Port == port) return;
        try
        {
            // Start runs after Stop releases the old port. If either throws, only the address and
            // status are refreshed, so the error or stopped state shows.
            OverlayServer.Stop();
            OverlayServer.Start(port);
            UpdateOverlayAddress();
            NavigateOverlayPreview();
        }
        catch { UpdateOverlayAddress(); }
        // The save is scheduled whether or not the restart worked.
        ScheduleAutoSave();
    }

    void UpdateOverlayAddress()
    {
        // The switch and the server are checked separately, which gives three states: off,
        // running, or switched on but not running. The last shows OverlayServer.LastError when
        // there is one.
        bool off = chkOverlayOn != null && !chkOverlayOn.Checked;
        // The shown address is the base URL plus "/overlay", which serves whichever design is
        // chosen.
        string url = (OverlayServer.Running && !off) ? OverlayServer.BaseUrl() + "/overlay" : "";
        if (txtOverlayUrl != null) txtOverlayUrl.Text = url;
        if (lblOverlayStatus == null) return;
        if (off) { lblOverlayStatus.Text = "Overlay is off."; lblOverlayStatus.ForeColor = Theme.Muted; }
        else if (OverlayServer.Running) { lblOverlayStatus.Text = "Overlay is running at " + url; lblOverlayStatus.ForeColor = Theme.OkText; }
        else { lblOverlayStatus.Text = "The overlay server could not start" + (OverlayServer.LastError.Length > 0 ? ": " + OverlayServer.LastError : ".");
            lblOverlayStatus.ForeColor = Theme.ErrText; }
        if (lblOverlayPortLive != null) lblOverlayPortLive.Text = OverlayServer.Running
            ? ("Serving on port " + OverlayServer.Port) : "Not serving; overlay is off.";
        // When the server serves on a different port than the box holds, the box is rewritten to
        // the real port. A later Leave then finds them equal and does not restart. The finally
        // lowers overlayLoading even if the write throws.
        if (OverlayServer.Running && numOverlayPort != null && numOverlayPort.Value != OverlayServer.Port)
        {
            overlayLoading = true; try { numOverlayPort.Value = OverlayServer.Port; } finally { overlayLoading = false; }
        }
        ApplyOverlayEnabledState();
    }

    // Starts the local page server on the port set in this window and
    // keeps the switch in step with whether it actually started.
    void StartOverlayServer()
    {
        try
        {
            // OverlayArt is given the expanded data folder before the server starts.
            OverlayArt.UseDataDir(Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim()));
            // A false return or an exception both force the switch off under overlayEnableSyncing,
            // so the CheckedChanged handler neither stops nor retries the server.
            if (!OverlayServer.Start(OverlayPortValue()))
            { overlayEnableSyncing = true; try { if (chkOverlayOn != null) chkOverlayOn.Checked = false; } finally { overlayEnableSyncing = false; }
              UpdateOverlayAddress(); RequestHealthRefresh(); return; }
            // On success the switch is forced on, since this method can run without the switch
            // being clicked.
            overlayEnableSyncing = true; try { if (chkOverlayOn != null) chkOverlayOn.Checked = true; } finally { overlayEnableSyncing = false; }
            UpdateOverlayAddress();
            ApplyOverlayEnabledState();
            // The preview is created only after the server runs, because it loads the server's own
            // page.
            EnsureOverlayPreview();
            RequestHealthRefresh();
        }
        catch (Exception e)
        { overlayEnableSyncing = true; try { if (chkOverlayOn != null) chkOverlayOn.Checked = false; } finally { overlayEnableSyncing = false; }
          if (lblOverlayStatus != null) { lblOverlayStatus.Text = "The overlay server could not start: " + e.Message; lblOverlayStatus.ForeColor = Theme.ErrText; }
          ApplyOverlayEnabledState(); RequestHealthRefresh(); }
    }

    // The embedded browser that runs the overlay's own web page. If it
    // cannot start, the page stays on its "Preview unavailable" line and
    // the overlay itself still works through the Browser source URL.
    async void EnsureOverlayPreview()
    {
        // overlayPreviewStarted is set before the first await, so a second call during setup
        // returns instead of creating a second environment. It also stays set after a failure, so
        // setup is never retried.
        if (overlayPreviewStarted || overlayPreview == null) return;
        overlayPreviewStarted = true;
        // This local dataDir hides the field of the same name. It is the WebView2 user-data folder
        // under the temp path, separate from the program's own data folder.
        var dataDir = Path.Combine(Path.GetTempPath(), "StreamAid-WebView2");
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
            await overlayPreview.EnsureCoreWebView2Async(env);
            // Context menus, the status bar and dev tools are turned off, so the preview can only
            // be viewed.
            overlayPreview.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            overlayPreview.CoreWebView2.Settings.IsStatusBarEnabled = false;
            overlayPreview.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Any address that does not parse as absolute, or that IsAllowedPreviewUri rejects, is
            // cancelled before it loads.
            overlayPreview.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                    || (!IsAllowedPreviewUri(uri))) e.Cancel = true;
            };
            overlayPreview.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // A failed load only sets the error and leaves overlayPreviewReady as it was. The
                // error still hides the frame through previewBad, and the next successful load
                // clears it.
                if (!e.IsSuccess)
                {
                    overlayPreviewError = "The preview page did not load; the browser source URL still works.";
                }
                else
                {
                    overlayPreviewReady = true;
                    overlayPreviewError = null;
                }
                try { ApplyOverlayEnabledState(); } catch { }
            };
        }
        catch (Exception ex)
        {
            // The message carries the exception text, or the runtime's name when that text is
            // empty.
            overlayPreviewError = "WebView2 is not available on this PC ("
                + (string.IsNullOrEmpty(ex.Message) ? "Microsoft Edge WebView2 Runtime" : ex.Message)
                + "). The overlay still works through its local address.";
            try { ApplyOverlayEnabledState(); } catch { }
            return;
        }
        // The first navigation happens only after setup has succeeded.
        NavigateOverlayPreview();
    }

    internal static string OverlayPreviewUrl()
    {
        // For example, design 2 with a dark background gives BaseUrl() +
        // "/overlay/2?sample=1&freeze=1&bg=dark". The sample and freeze flags are passed to the
        // page as they stand.
        return OverlayServer.BaseUrl() + "/overlay/" + OverlayServer.Design
            + "?sample=1&freeze=1&bg=" + Uri.EscapeDataString(OverlayPreviewBackground);
    }

    void NavigateOverlayPreview()
    {
        // Nothing happens until EnsureOverlayPreview has built CoreWebView2, or while the server
        // is down. This makes early calls from ApplyOverlayControls or ApplyOverlayPort harmless.
        if (!overlayPreviewStarted || overlayPreview == null || overlayPreview.CoreWebView2 == null) return;
        if (!OverlayServer.Running) return;
        try { overlayPreview.CoreWebView2.Navigate(OverlayPreviewUrl()); } catch { }
    }

    // ---------------------------------------------------------------
    //  FAQ answers.
    // ---------------------------------------------------------------
    Panel BuildFaqSection()
    {
        int sy;
        var s = StartSection("FAQ answers", "Answers you write yourself, used before any AI.",
            "Answers you write yourself are used before any AI, so they are instant and exact.\r\n\r\nSearch the saved answers below, or use the same Add, Edit and Delete actions on the Questions page.", out sy);

        // The section and its cards are kept in fields so they can be reached after this method
        // returns.
        faqAnswersSection = s;

        var answersCard = AddStackCard(s, sy, "Saved answers",
            "Search the saved answers and use the same Add, Edit and Delete actions as the Questions page.");
        faqAnswersCard = answersCard;

        var row = new FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            WrapContents = false, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 2, 0, 4) };
        row.Controls.Add(new Label { Text = "Search", AutoSize = false, Width = 150, Height = 24,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 4, 8, 0) });
        txtFaqSearch = new TextBox { Width = 360, Font = Theme.BodyMain,
            Margin = new Padding(0, 0, 8, 0) };
        // Each keystroke stores the trimmed text in faqSearchText and calls RefreshQuestions. The
        // Clear button works by emptying the box, which fires this same handler.
        txtFaqSearch.TextChanged += delegate { faqSearchText = (txtFaqSearch.Text ?? "").Trim(); RefreshQuestions(); };
        row.Controls.Add(txtFaqSearch);
        var clear = Theme.Secondary("Clear", 80);
        clear.Click += delegate { txtFaqSearch.Text = ""; };
        row.Controls.Add(clear);
        answersCard.Controls.Add(row);
        AddCardLine(answersCard, "Search matches the question or the answer. Clear the box to show every saved answer.", Theme.HelperMain, Theme.Muted);

        // The host starts empty. Its width is capped at 660 by MaximumSize, so as answers are
        // added it grows only downward.
        faqAnswersHost = new FlowLayoutPanel { FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false, AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, Width = 660,
            MaximumSize = new Size(660, 0), Margin = new Padding(0, 2, 0, 2) };
        answersCard.Controls.Add(faqAnswersHost);
        sy = answersCard.Bottom + 14;

        var settingsCard = AddStackCard(s, sy, "FAQ settings",
            "Choose whether to use your saved answers and where they are stored.");
        faqSettingsCard = settingsCard;
        // The switch defaults to on, and each change only schedules an autosave.
        chkFaqOn = new CheckBox { Text = "Use my own answers", AutoSize = true, Checked = true,
            Font = Theme.Body, Margin = new Padding(0, 2, 0, 4) };
        chkFaqOn.CheckedChanged += delegate { ScheduleAutoSave(); };
        settingsCard.Controls.Add(chkFaqOn);
        // AddCardField creates the field and hands it back through the ref into txtFaqFile.
        AddCardField(settingsCard, "FAQ file", ref txtFaqFile, false, 500);
        AddCardLine(settingsCard,
            "Answers are used before any AI call. Keep the file as faq.json unless you have a reason to move it.",
            Theme.HelperMain, Theme.Muted);

        // Called last, once every card and field on the page exists.
        LayoutFaqPage();

        return s;
    }
}
