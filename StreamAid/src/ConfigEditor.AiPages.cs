/*
 * Builds three settings pages of the form: the AI page, a local-model page and a status/log page,
 * storing every control in form fields that other members read and update. BuildAiTab creates the
 * AI page's controls top to bottom in a scrolling flow panel and wires their change events to
 * status refresh, fallback syncing and auto-save. The fallback choice lives in a hidden combo box,
 * and three radio buttons mirror it in both directions. LayoutAiPage resizes the cards and wrapped
 * labels whenever the page width changes. BuildAiTab and BuildOllamaTab assign the same
 * local-model fields, so those fields point at whichever page was built last.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using System.Management;

partial class ConfigEditor : Form {
    TabPage BuildAiTab()
    {
        TabPage p = new TabPage("AI");
        // A top-down flow with wrapping off and AutoScroll on turns the page into a single
        // vertical scrolling column; each control added below stacks under the previous one in
        // insertion order.
        aiFlow = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = Theme.Bg
        };
        p.Controls.Add(aiFlow);

        TabIntro(aiFlow, "Cloud AI is included in your licence. Local AI is free and runs on this PC.");

        // Inside the card, children use absolute Left/Top positions. The fixed 840 width is only a
        // start value that LayoutAiPage overwrites to fit the viewport.
        aiCloudCard = new Panel {
            Width = 840, Height = 120,
            BackColor = Theme.Card,
            Margin = new Padding(0, 0, 0, 12),
            Tag = "card"
        };
        // Draws a one-pixel border. Width - 1 and Height - 1 keep the right and bottom edges
        // inside the client area; a full-size rectangle would draw them one pixel outside and clip
        // them.
        aiCloudCard.Paint += delegate(object s, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Theme.Line)) {
                Rectangle r = new Rectangle(0, 0, ((Control)s).Width - 1, ((Control)s).Height - 1);
                e.Graphics.DrawRectangle(pen, r);
            }
        };

        lblAiCloudTitle = new Label {
            Text = "Cloud AI (included in your licence)",
            Left = 16, Top = 12, Width = 700, Height = 28,
            Font = Theme.Section, ForeColor = Theme.Text
        };
        aiCloudCard.Controls.Add(lblAiCloudTitle);

        lblAiCredits = new Label {
            Text = "Checking credits...",
            Left = 16, Top = 46, Width = 300, Height = 22,
            Font = Theme.BodyBold, ForeColor = Theme.OkText
        };
        aiCloudCard.Controls.Add(lblAiCredits);

        lblAiLastChecked = new Label {
            Text = "",
            Left = 320, Top = 46, Width = 480, Height = 22,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        aiCloudCard.Controls.Add(lblAiLastChecked);

        // Maximum 1 and Value 0 are only start values; RefreshAiCredits rescales the bar from the
        // loaded credit count.
        aiCreditBar = new ProgressBar {
            Left = 16, Top = 76, Width = 420, Height = 10,
            Minimum = 0, Maximum = 1, Value = 0
        };
        aiCloudCard.Controls.Add(aiCreditBar);

        lblAiCloudNote = new Label {
            Text = "Cloud answers use credits; local answers never do.",
            Left = 16, Top = 92, Width = 700, Height = 20,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        aiCloudCard.Controls.Add(lblAiCloudNote);
        aiFlow.Controls.Add(aiCloudCard);

        aiLocalCard = new Panel {
            Width = 840, Height = 160,
            BackColor = Theme.Card,
            Margin = new Padding(0, 0, 0, 12),
            Tag = "card",
            AutoScroll = false
        };
        aiLocalCard.Paint += delegate(object s, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Theme.Line)) {
                Rectangle r = new Rectangle(0, 0, ((Control)s).Width - 1, ((Control)s).Height - 1);
                e.Graphics.DrawRectangle(pen, r);
            }
        };

        lblAiLocalTitle = new Label {
            Text = "Local AI (free, offline)",
            Left = 16, Top = 12, Width = 500, Height = 22,
            Font = Theme.Section, ForeColor = Theme.Text
        };
        aiLocalCard.Controls.Add(lblAiLocalTitle);

        chkOllamaOn = new CheckBox {
            Text = "Use the local AI when the cloud is unavailable",
            Left = 16, Top = 36, AutoSize = true,
            Font = Theme.Body, ForeColor = Theme.Text
        };
        // Toggling local AI rewrites the status line, re-evaluates whether the fallback controls
        // apply, then queues a save, in that order.
        chkOllamaOn.CheckedChanged += delegate { UpdateAiLocalStatus(); UpdateLocalFallbackControls(); ScheduleAutoSave(); };
        aiLocalCard.Controls.Add(chkOllamaOn);

        Label addrCap = new Label {
            Text = "Address", Left = 16, Top = 66, Width = 96, Height = 22,
            Font = Theme.Body, ForeColor = Theme.Text
        };
        aiLocalCard.Controls.Add(addrCap);
        txtOllamaUrl = new TextBox { Left = 120, Top = 62, Width = 480, Font = Theme.Body };
        txtOllamaUrl.TextChanged += delegate { UpdateAiLocalStatus(); ScheduleAutoSave(); };
        aiLocalCard.Controls.Add(txtOllamaUrl);

        Label modCap = new Label {
            Text = "Model", Left = 16, Top = 98, Width = 96, Height = 22,
            Font = Theme.Body, ForeColor = Theme.Text
        };
        aiLocalCard.Controls.Add(modCap);
        txtOllamaModel = new TextBox { Left = 120, Top = 94, Width = 300, Font = Theme.Body };
        txtOllamaModel.TextChanged += delegate { UpdateAiLocalStatus(); ScheduleAutoSave(); };
        aiLocalCard.Controls.Add(txtOllamaModel);

        btnAiFix = Theme.Secondary("AI setup / repair...", 160);
        btnAiFix.Left = 640; btnAiFix.Top = 62; btnAiFix.Height = 30;
        btnAiFix.Click += delegate { ShowAiSetupWindow(); };
        aiLocalCard.Controls.Add(btnAiFix);

        lblAiLocalStatus = new Label {
            Text = "", Left = 16, Top = 120, Width = 800, Height = 38,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        aiLocalCard.Controls.Add(lblAiLocalStatus);
        aiFlow.Controls.Add(aiLocalCard);

        aiFlow.Controls.Add(new Label {
            Text = "If cloud is unavailable", AutoSize = true,
            Font = Theme.Section, ForeColor = Theme.Text,
            Margin = new Padding(0, 8, 0, 2)
        });
        // This hidden combo holds the fallback mode, where index 0 is Off, 1 is after repeated
        // failures and 2 is Always. The visible radio buttons only mirror it.
        cmbLocalFallback = new ComboBox {
            Width = 210, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body,
            Visible = false
        };
        cmbLocalFallback.Items.AddRange(new object[] { "Off", "After repeated failures", "Always" });
        // The index is set before the SelectedIndexChanged handler is attached, so building the
        // page does not queue an auto-save.
        cmbLocalFallback.SelectedIndex = 0;
        aiFlow.Controls.Add(cmbLocalFallback);

        aiFallbackRow = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 2)
        };
        // The three radio buttons share one parent row, so Windows Forms auto-check keeps at most
        // one of them checked.
        rbAiOff = new RadioButton { Text = "Never use local", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(0, 4, 22, 0) };
        rbAiAfter = new RadioButton { Text = "After N failures", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(0, 4, 12, 0) };
        rbAiAlways = new RadioButton { Text = "Always", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(0, 4, 0, 0) };
        aiFallbackRow.Controls.Add(rbAiOff);
        aiFallbackRow.Controls.Add(rbAiAfter);
        aiFallbackRow.Controls.Add(rbAiAlways);
        aiFlow.Controls.Add(aiFallbackRow);

        // Starts at "3". The text is not parsed or range-checked on this page.
        txtLocalFailureLimit = new TextBox { Width = 50, Text = "3", Font = Theme.Body, Margin = new Padding(8, 0, 0, 0) };
        lblAiFailureN = new Label { Text = "N failures", AutoSize = true, Font = Theme.Body, ForeColor = Theme.Text, Margin = new Padding(8, 6, 0, 0), Visible = false };
        aiFailureNRow = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 8)
        };
        aiFailureNRow.Controls.Add(lblAiFailureN);
        aiFailureNRow.Controls.Add(txtLocalFailureLimit);
        aiFlow.Controls.Add(aiFailureNRow);

        lblAiFallbackInactive = new Label {
            Text = "Inactive while local AI is off. Your saved choice is kept and applies when local AI is on.",
            AutoSize = false, Width = 800, Height = 18,
            Font = Theme.HelperMain, ForeColor = Theme.Muted, Visible = false, Margin = new Padding(0, 0, 0, 6)
        };
        aiFlow.Controls.Add(lblAiFallbackInactive);

        // Copies the combo's index onto the radio buttons and shows the N field only for "After N
        // failures". For example, clicking "After N failures" sets the combo to 1, and
        // syncFallback then checks rbAiAfter, shows the label and box, and refreshes the dependent
        // controls. The radio handlers act only when their button becomes checked and write back
        // the index the combo already holds, so the round trip settles instead of looping.
        Action syncFallback = delegate {
            rbAiOff.Checked = cmbLocalFallback.SelectedIndex == 0;
            rbAiAfter.Checked = cmbLocalFallback.SelectedIndex == 1;
            rbAiAlways.Checked = cmbLocalFallback.SelectedIndex == 2;
            lblAiFailureN.Visible = rbAiAfter.Checked;
            txtLocalFailureLimit.Visible = rbAiAfter.Checked;
            UpdateLocalFallbackControls();
        };
        rbAiOff.CheckedChanged += delegate { if (rbAiOff.Checked) cmbLocalFallback.SelectedIndex = 0; };
        rbAiAfter.CheckedChanged += delegate { if (rbAiAfter.Checked) cmbLocalFallback.SelectedIndex = 1; };
        rbAiAlways.CheckedChanged += delegate { if (rbAiAlways.Checked) cmbLocalFallback.SelectedIndex = 2; };
        cmbLocalFallback.SelectedIndexChanged += delegate { syncFallback(); ScheduleAutoSave(); };
        // Runs once now so the radio buttons and the N field match the combo's starting index
        // before any user input.
        syncFallback();

        aiFlow.Controls.Add(new Label {
            Text = "Never use local keeps cloud-only behaviour. After N failures uses local only after N cloud failures in a row. Always uses local as soon as the cloud fails.",
            AutoSize = false, Width = 800, Height = 40,
            Font = Theme.HelperMain, ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, 10)
        });

        // The body panel goes into the flow right after its header row, so it appears directly
        // beneath it. It starts hidden, which keeps the advanced limits collapsed by default.
        DisclosureArrow limitsArrow = DisclosureHeader(aiFlow, "Limits (advanced - the defaults are fine)");
        FlowLayoutPanel limitsBody = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false,
            Margin = new Padding(0, 2, 0, 10)
        };
        // Each call creates a new TextBox and stores it in the named field through ref, so the
        // field holds this page's box after the call.
        AddNoteField(limitsBody, "Rate limit (s):", ref txtCbRateLimit, "Pause after an AI says 'too many requests'.");
        AddNoteField(limitsBody, "Error (s):", ref txtCbError, "Pause after an error or a timeout.");
        AddNoteField(limitsBody, "Bad key (s):", ref txtCbBadKey, "Pause after an AI rejects the key.");
        AddNoteField(limitsBody, "Ollama (s):", ref txtCbOllama, "Pause after the local AI fails. It doubles after repeats.");
        AddNoteField(limitsBody, "GPU retry (s):", ref txtCbGpu, "Wait before trying the graphics card again.");
        aiFlow.Controls.Add(limitsBody);
        // Flips the body's visibility, keeps the arrow's expanded state in step, and forces the
        // flow to re-arrange so the controls below move up or down.
        limitsArrow.Click += delegate { limitsBody.Visible = !limitsBody.Visible; limitsArrow.Expanded = limitsBody.Visible; aiFlow.PerformLayout(); };

        DisclosureArrow localDetails = DisclosureHeader(aiFlow, "Local model details");
        FlowLayoutPanel localBody = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false,
            Margin = new Padding(0, 2, 0, 10)
        };
        AddNoteField(localBody, "GPU layers:", ref txtOllamaGpu, "Parts of the model on the graphics card.");
        AddNoteField(localBody, "Context size:", ref txtOllamaCtx, "How much text it keeps in mind.");
        AddNoteField(localBody, "Max answer tokens:", ref txtOllamaPredict, "The longest local reply.");
        AddNoteField(localBody, "GPU timeout (ms):", ref txtOllamaTimeout, "Wait before trying the processor.");
        AddNoteField(localBody, "CPU timeout (ms):", ref txtOllamaCpuTimeout, "Wait when it runs on the processor.");
        AddNoteField(localBody, "Skip cloud-ready wait after (ms):", ref txtOllamaMaxStart, "Skip the local rewrite if cloud already answered.");
        // Hidden combo whose first entry means "use the model above"; installed model names follow
        // it.
        cmbStyleModel = new ComboBox {
            Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body,
            Visible = false
        };
        cmbStyleModel.Items.Add("(use the model above)");
        // The list is filled once, when the page is built, from whatever the address box holds at
        // that moment. The literal address is used only when the box field is null, and it is not
        // refilled later.
        foreach (string m in InstalledModels(txtOllamaUrl != null ? txtOllamaUrl.Text : "http://127.0.0.1:11434"))
            cmbStyleModel.Items.Add(m);
        cmbStyleModel.SelectedIndex = 0;
        localBody.Controls.Add(cmbStyleModel);
        aiFlow.Controls.Add(localBody);
        localDetails.Click += delegate { localBody.Visible = !localBody.Visible; localDetails.Expanded = localBody.Visible; aiFlow.PerformLayout(); };

        aiFlow.Controls.Add(new Label {
            Text = "Bot rules (style only)", AutoSize = true,
            Font = Theme.Section, ForeColor = Theme.Text,
            Margin = new Padding(0, 10, 0, 2)
        });
        aiFlow.Controls.Add(new Label {
            Text = "These change style only. Safety refusals, commands and lookup facts always win.",
            AutoSize = false, Width = 700, Height = 22,
            Font = Theme.Helper, ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, 8)
        });
        AddNoteField(aiFlow, "Bot name:", ref txtBotName, "The name the bot uses for itself. Default: Stream Aid.");
        // AddBotCombo preselects the first entry, so every bot style combo starts on its first
        // option.
        AddBotCombo(aiFlow, "Vibe:", ref cmbBotVibe, new string[] { "Default", "Chill", "Hype", "Dry", "Custom" }, "Preset names are sent to the backend; custom text is sent only when Custom is chosen.");
        AddNoteField(aiFlow, "Custom vibe:", ref txtBotCustomVibe, "Only used with Custom. Maximum 300 characters.");
        AddBotCombo(aiFlow, "Reply length:", ref cmbBotReplyLength, new string[] { "Short (1 sentence)", "Normal (2 sentences)", "Chatty" }, "Long platform limits are still enforced at send time.");
        AddBotCombo(aiFlow, "Emoji:", ref cmbBotEmoji, new string[] { "Off", "Sparing" }, "Sparing allows at most one emoji when it helps.");
        AddNoteField(aiFlow, "Avoid these topics:", ref txtBotAvoidTopics, "Short style instruction. Maximum 200 characters.");
        AddNoteField(aiFlow, "Extra rules:", ref txtBotExtraRules, "Short style instruction. Maximum 300 characters.");

        FlowLayoutPanel profileRow = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 2, 0, 8)
        };
        Button exportBot = Theme.Secondary("Export profile", 150);
        exportBot.Click += delegate { ExportBotProfile(); };
        profileRow.Controls.Add(exportBot);
        Button importBot = Theme.Secondary("Import profile", 150);
        importBot.Margin = new Padding(8, 0, 0, 0);
        importBot.Click += delegate { ImportBotProfile(); };
        profileRow.Controls.Add(importBot);
        aiFlow.Controls.Add(profileRow);

        // These controls are created but never added to a parent, so none of them is visible on
        // this page.
        chkGeminiOn = new CheckBox();
        txtGeminiModels = new TextBox();
        txtGeminiTimeout = new TextBox();
        chkGroqOn = new CheckBox();
        txtGroqModel = new TextBox();
        txtGroqTimeout = new TextBox();
        txtGroqKeyFile = new TextBox();
        chkOrOn = new CheckBox();
        txtOrModel = new TextBox();
        txtOrTimeout = new TextBox();
        txtOrKeyFile = new TextBox();

        // Re-runs the layout whenever the scrolling area's client width changes, for example on a
        // window resize.
        aiFlow.ClientSizeChanged += delegate { LayoutAiPage(); };
        // Re-reads credits each time the tab becomes visible, so the count is current whenever the
        // user opens the page.
        p.VisibleChanged += delegate { if (p.Visible) { RefreshAiCredits(); LayoutAiPage(); } };
        // Sets the credit display, local status text, fallback control state and card sizes once
        // before the page is first shown.
        RefreshAiCredits();
        UpdateAiLocalStatus();
        UpdateLocalFallbackControls();
        LayoutAiPage();
        return p;
    }

    /// <summary>
    /// Fits both cards to the usable width. For example, a 900-pixel client with 32 pixels of
    /// horizontal padding and a 17-pixel scrollbar gives 900 - 32 - 17 - 6 = 845, clamped to 840. A
    /// 500-pixel client gives 445. Below 320 the method returns early and leaves the previous sizes
    /// in place.
    /// </summary>
    void LayoutAiPage()
    {
        if (aiFlow == null || aiCloudCard == null || aiLocalCard == null) return;
        int viewport = aiFlow.ClientSize.Width - aiFlow.Padding.Horizontal
                     - SystemInformation.VerticalScrollBarWidth - 6;
        if (viewport < 320) return;
        // The card width is clamped to 360..840, so a viewport between 320 and 359 still gets a
        // 360-pixel card that is slightly wider than the visible area.
        int cardW = Math.Min(840, Math.Max(360, viewport));
        aiCloudCard.Width = cardW;
        aiLocalCard.Width = cardW;
        if (lblAiCloudTitle != null) lblAiCloudTitle.Width = cardW - 32;
        if (lblAiCloudNote != null) lblAiCloudNote.Width = cardW - 32;
        if (lblAiCredits != null) lblAiCredits.Width = Math.Min(300, Math.Max(120, cardW - 32));
        if (lblAiLastChecked != null) {
            // Places the timestamp just right of the credit label. A credit label at Left 16 and
            // 300 wide ends at 316, so the timestamp starts at 320 and fills the rest of the card
            // minus a 16-pixel margin.
            lblAiLastChecked.Left = Math.Min(320, Math.Max(150, lblAiCredits != null ? lblAiCredits.Right + 4 : 320));
            lblAiLastChecked.Width = Math.Max(90, cardW - lblAiLastChecked.Left - 16);
        }
        if (aiCreditBar != null) aiCreditBar.Width = Math.Min(420, Math.Max(120, cardW - 32));
        if (lblAiLocalTitle != null) lblAiLocalTitle.Width = cardW - 32;
        if (txtOllamaUrl != null && btnAiFix != null) {
            // Pins the repair button 16 pixels from the card's right edge, then stretches the
            // address box up to 8 pixels before the button. Neither ever drops below 120 pixels.
            btnAiFix.Left = Math.Max(120, cardW - btnAiFix.Width - 16);
            txtOllamaUrl.Width = Math.Max(120, btnAiFix.Left - txtOllamaUrl.Left - 8);
        }
        if (txtOllamaModel != null) txtOllamaModel.Width = Math.Min(300, Math.Max(120, cardW - 136));
        if (lblAiLocalStatus != null) {
            lblAiLocalStatus.Width = Math.Max(120, cardW - 32);
            // Measures the status text with word wrapping at the label's width and adds 8 pixels
            // of padding, with a floor of 38. The card then grows to fit. With Top 120 and height
            // 38, the bottom is 158, and adding 12 gives a 170-pixel card, which beats the 160
            // minimum.
            lblAiLocalStatus.Height = Math.Max(38, TextRenderer.MeasureText(lblAiLocalStatus.Text ?? "", lblAiLocalStatus.Font,
                new Size(lblAiLocalStatus.Width, 4000), TextFormatFlags.WordBreak).Height + 8);
            aiLocalCard.Height = Math.Max(160, lblAiLocalStatus.Bottom + 12);
        }
        // Only direct children of the flow are visited. Labels inside the collapsible bodies and
        // the field rows keep their fixed sizes. Because of Math.Max, a label's height can grow
        // but never shrinks when the page widens again.
        foreach (Control c in aiFlow.Controls) {
            Label lbl = c as Label;
            if (lbl != null && !lbl.AutoSize) {
                lbl.Width = cardW;
                if (lbl.Text != null && lbl.Text.Length > 0)
                    lbl.Height = Math.Max(lbl.Height, TextRenderer.MeasureText(lbl.Text, lbl.Font,
                        new Size(lbl.Width, 4000), TextFormatFlags.WordBreak).Height + 4);
            }
        }
    }

    /// <summary>
    /// Any exception while loading leaves the count at 0 and the timestamp empty, so a failed load
    /// shows "0 credits remaining" in the error colour.
    /// </summary>
    void RefreshAiCredits()
    {
        int credits = 0;
        string checkedAt = "";
        try {
            SubscriptionClient.State state = SubscriptionClient.Load(QuestionsDataFolder());
            credits = state != null ? state.CreditsRemaining : 0;
            checkedAt = state != null ? state.CheckedAt : "";
        } catch { }
        if (lblAiCredits != null) lblAiCredits.Text = credits + " credits remaining";
        if (lblAiLastChecked != null) lblAiLastChecked.Text = SubscriptionDisplay.CheckedAtText(checkedAt);
        if (aiCreditBar != null) {
            // The maximum is set before the value so the value always fits the range. For example,
            // 80 credits gives a maximum of 100 and a bar 80% full; 0 credits gives a maximum of
            // 20 and an empty bar.
            aiCreditBar.Maximum = Math.Max(1, credits + 20);
            aiCreditBar.Value = Math.Max(0, Math.Min(aiCreditBar.Maximum, credits));
        }
        if (lblAiCredits != null)
            lblAiCredits.ForeColor = credits > 0 ? Theme.OkText : Theme.ErrText;
    }

    /// <summary>
    /// Shows trimmed model and address values, with placeholders when they are blank. The colour is
    /// muted while local AI is off.
    /// </summary>
    void UpdateAiLocalStatus()
    {
        if (lblAiLocalStatus == null) return;
        bool on = chkOllamaOn != null && chkOllamaOn.Checked;
        string model = txtOllamaModel != null && txtOllamaModel.Text.Trim().Length > 0 ? txtOllamaModel.Text.Trim() : "(no model set)";
        string url = txtOllamaUrl != null && txtOllamaUrl.Text.Trim().Length > 0 ? txtOllamaUrl.Text.Trim() : "(no address set)";
        lblAiLocalStatus.Text = on
            ? "On. Model: " + model + " at " + url + ". Off still means no local answer."
            : "Off. Local AI will not answer; cloud AI is used only.";
        lblAiLocalStatus.ForeColor = on ? Theme.Text : Theme.Muted;
    }

    /// <summary>
    /// Wraps the two-argument overload and adds a clickable status label to the same header row.
    /// The cast assumes that overload puts the arrow directly inside a FlowLayoutPanel row, which
    /// it does.
    /// </summary>
    DisclosureArrow DisclosureHeader(FlowLayoutPanel flow, string title, out Label status)
    {
        DisclosureArrow arrow = DisclosureHeader(flow, title);
        status = new Label {
            AutoSize = true, Font = Theme.Helper, ForeColor = Theme.Muted,
            Margin = new Padding(14, 6, 0, 0), Cursor = Cursors.Hand
        };
        // Clicking the status text performs a click on the arrow, so callers' arrow Click handlers
        // run just as if the arrow itself had been clicked.
        status.Click += delegate { arrow.PerformClick(); };
        FlowLayoutPanel row = (FlowLayoutPanel)arrow.Parent;
        row.Controls.Add(status);
        return arrow;
    }

    /// <summary>
    /// Builds one header row from an arrow and a section title, adds the row to the flow, and
    /// returns the arrow so the caller can attach its own expand/collapse handler.
    /// </summary>
    DisclosureArrow DisclosureHeader(FlowLayoutPanel flow, string title)
    {
        FlowLayoutPanel row = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 8, 0, 2)
        };
        DisclosureArrow arrow = new DisclosureArrow();
        row.Controls.Add(arrow);
        Label t = new Label {
            Text = title, AutoSize = true, Font = Theme.Section, ForeColor = Theme.Text,
            Margin = new Padding(0, 5, 0, 0), Cursor = Cursors.Hand
        };
        row.Controls.Add(t);
        // Title clicks are forwarded as arrow clicks. A click on the row's empty area instead
        // flips Expanded directly, without going through the arrow's Click event.
        t.Click += delegate { arrow.PerformClick(); };
        row.Click += delegate { arrow.Expanded = !arrow.Expanded; };
        flow.Controls.Add(row);
        return arrow;
    }

    /// <summary>
    /// Adds a caption/text-box row followed by a muted note label. The caption is 210 pixels wide,
    /// so boxes line up in one column across rows.
    /// </summary>
    void AddNoteField(FlowLayoutPanel flow, string caption, ref TextBox box, string note)
    {
        FlowLayoutPanel line = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0)
        };
        line.Controls.Add(new Label {
            Text = caption, AutoSize = false, Width = 210, Height = 26,
            TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 6, 0)
        });
        // The new box replaces whatever the caller's field held before. The old control is not
        // removed from its parent.
        box = new TextBox { Width = 340, Font = Theme.Body };
        line.Controls.Add(box);
        flow.Controls.Add(line);
        flow.Controls.Add(new Label {
            Text = note, AutoSize = false, Width = 560, Height = 18,
            Font = Theme.Helper, ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, 8)
        });
    }

    /// <summary>
    /// Same row-and-note layout as AddNoteField, but with a drop-down list that starts on its first
    /// item.
    /// </summary>
    void AddBotCombo(FlowLayoutPanel flow, string caption, ref ComboBox combo, string[] items, string note)
    {
        FlowLayoutPanel line = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0)
        };
        line.Controls.Add(new Label {
            Text = caption, AutoSize = false, Width = 210, Height = 26,
            TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 6, 0)
        });
        combo = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body };
        combo.Items.AddRange(items);
        combo.SelectedIndex = 0;
        line.Controls.Add(combo);
        flow.Controls.Add(line);
        flow.Controls.Add(new Label {
            Text = note, AutoSize = false, Width = 560, Height = 18,
            Font = Theme.Helper, ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, 8)
        });
    }

    /// <summary>
    /// Appends a compact caption and a 60-pixel box to a horizontal row; the 14-pixel right margin
    /// separates it from the next pair.
    /// </summary>
    void AddCbField(FlowLayoutPanel row, string caption, ref TextBox box)
    {
        row.Controls.Add(new Label {
            Text = caption, AutoSize = true, Width = 80, Height = 24,
            TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Body, ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 4, 0)
        });
        box = new TextBox { Width = 60, Font = Theme.Body, Margin = new Padding(0, 0, 14, 0) };
        row.Controls.Add(box);
    }

    /// <summary>
    /// Lays out controls at absolute positions with a running y value that AddField advances
    /// through ref. It assigns the same local-model fields as the AI page, so whichever page is
    /// built later owns those fields.
    /// </summary>
    TabPage BuildOllamaTab()
    {
        TabPage p = new TabPage("Ollama (local AI)");
        int y = 12;
        chkOllamaOn = new CheckBox { Text = "Enabled (rephrases answers in your bot's voice)", Left = 12, Top = y, Width = 400, Checked = false };
        // The checkbox takes 30 pixels of height, so the first field starts below it.
        p.Controls.Add(chkOllamaOn); y += 30;
        AddField(p, "URL:", ref txtOllamaUrl, ref y, false);
        AddField(p, "Model:", ref txtOllamaModel, ref y, false);
        AddField(p, "GPU layers (num_gpu):", ref txtOllamaGpu, ref y, false);
        AddField(p, "Context size (num_ctx):", ref txtOllamaCtx, ref y, false);
        AddField(p, "Max tokens (num_predict):", ref txtOllamaPredict, ref y, false);
        AddField(p, "GPU timeout (ms):", ref txtOllamaTimeout, ref y, false);
        AddField(p, "CPU timeout (ms):", ref txtOllamaCpuTimeout, ref y, false);
        AddField(p, "Skip if cloud ready after (ms):", ref txtOllamaMaxStart, ref y, false);
        // The note is placed 4 pixels below the last field, using the y value that the AddField
        // calls have advanced.
        Label note = new Label {
            Text = "Note: Ollama needs a GPU with free VRAM. If it fails, the bot backs off automatically.",
            Left = 12, Top = y + 4, Width = 660, ForeColor = Theme.Muted
        };
        p.Controls.Add(note);
        return p;
    }

    /// <summary>
    /// Builds a link-status line, a last-request line and a read-only, vertically scrolling log box
    /// in a monospaced font; all three are stored in form fields.
    /// </summary>
    TabPage BuildStatusTab()
    {
        TabPage p = new TabPage("Status & Log");
        lblPort = new Label { Text = "TikTok link: checking...", Left = 12, Top = 12, Width = 300 };
        p.Controls.Add(lblPort);
        lblLastReply = new Label { Text = "Last request: (none)", Left = 12, Top = 34, Width = 660 };
        p.Controls.Add(lblLastReply);
        txtStatusLog = new TextBox { Left = 12, Top = 62, Width = 660, Height = 400, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new Font("Consolas", 9) };
        p.Controls.Add(txtStatusLog);
        return p;
    }
}
