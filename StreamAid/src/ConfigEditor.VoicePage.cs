/*
 * Builds the Voice settings page, with one bordered card for the bot's spoken answers and one for
 * viewer text-to-speech, plus helpers that build auto-sizing stacked cards. BuildVoiceSection
 * first places every control on the page with absolute coordinates and draws card panels over that
 * area. It then moves each control whose Top falls inside a card's vertical range onto that card,
 * converting to card-local coordinates, places the later controls at fixed card positions, and
 * resizes both cards. The viewer command prefix lives in a hidden text box that the command combo
 * and custom box write to. SyncViewerTtsCommandFromPrefix goes the other way, and the
 * viewerTtsSyncing flag stops the two directions from feeding each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// Maps the command combo selection onto the hidden prefix box. Indices 0 to 3 are fixed
    /// prefixes in the same order as the combo items added in BuildVoiceSection, and index 4 is
    /// Custom. It returns early while viewerTtsSyncing is set, so the SelectedIndex change made by
    /// SyncViewerTtsCommandFromPrefix does not overwrite the prefix being restored.
    /// </summary>
    private void ViewerTtsCommandChanged()
    {
        if (viewerTtsSyncing || cmbViewerTtsCommand == null || txtViewerTtsPrefix == null) return;
        int i = cmbViewerTtsCommand.SelectedIndex;
        if (i == 4)
        {
            if (txtViewerTtsCustom != null)
            {
                txtViewerTtsCustom.Visible = true;
                txtViewerTtsCustom.Focus();
            }
            // In Custom mode the prefix is the trimmed custom box text, so choosing Custom with an
            // empty box leaves the prefix empty until something is typed.
            txtViewerTtsPrefix.Text = txtViewerTtsCustom != null ? (txtViewerTtsCustom.Text ?? "").Trim() : "";
        }
        else
        {
            if (txtViewerTtsCustom != null) txtViewerTtsCustom.Visible = false;
            // Every index other than 4 lands here, including -1 (no selection), and the final "."
            // covers it. For example, i = 2 gives "!speak".
            txtViewerTtsPrefix.Text = i == 0 ? "." : i == 1 ? "!tts" : i == 2 ? "!speak" : i == 3 ? "tts" : ".";
        }
        UpdateViewerTtsStatus();
        ScheduleAutoSave();
    }

    /// <summary>
    /// Reverse direction: reads the current prefix, for example one just loaded, and selects the
    /// matching combo entry. A blank prefix becomes "." and is written back, so the hidden box is
    /// never blank after this call. Any unlisted text, such as "!say", selects Custom (4), is
    /// copied into the custom box, and shows it.
    /// </summary>
    private void SyncViewerTtsCommandFromPrefix()
    {
        if (cmbViewerTtsCommand == null || txtViewerTtsPrefix == null) return;
        // The flag must be set before SelectedIndex changes, because that raises
        // SelectedIndexChanged and ViewerTtsCommandChanged, and the custom box Text change raises
        // its TextChanged handler. The finally block clears the flag even if a property set
        // throws; otherwise all later user changes would be ignored.
        viewerTtsSyncing = true;
        try
        {
            string p = (txtViewerTtsPrefix.Text ?? "").Trim();
            if (p.Length == 0) p = ".";
            txtViewerTtsPrefix.Text = p;
            int idx;
            if (p == ".") idx = 0;
            else if (p == "!tts") idx = 1;
            else if (p == "!speak") idx = 2;
            else if (p == "tts") idx = 3;
            else idx = 4;
            cmbViewerTtsCommand.SelectedIndex = idx;
            if (txtViewerTtsCustom != null)
            {
                txtViewerTtsCustom.Text = idx == 4 ? p : "";
                txtViewerTtsCustom.Visible = idx == 4;
            }
        }
        finally { viewerTtsSyncing = false; }
        // The status refreshes once after the flag is cleared. Unlike the user-driven path, no
        // auto-save is scheduled here.
        UpdateViewerTtsStatus();
    }

    /// <summary>
    /// Builds a vertical auto-sizing card with a title and a wrapped description, and returns it so
    /// callers can append content with AddCardRow and AddCardLine. Width is capped at 700 with no
    /// height cap. The inner width of 676 is 700 minus the 12-pixel padding on each side.
    /// </summary>
    private FlowLayoutPanel AddStackCard(Panel page, int top, string title, string description)
    {
        int innerWidth = 676;
        var card = new FlowLayoutPanel
        {
            Left = 8, Top = top, Width = 700, MaximumSize = new Size(700, 0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12),
            BackColor = Theme.Card,
            Tag = "card",
            Margin = new Padding(0)
        };
        // The border is redrawn on each paint, one pixel inside the bounds. The -1 keeps the right
        // and bottom edges inside the drawable area.
        card.Paint += delegate(object s, PaintEventArgs e)
        {
            if (!card.Visible) return;
            e.Graphics.DrawRectangle(new Pen(Theme.CardBorder), 0, 0, card.Width - 1, card.Height - 1);
        };
        card.Controls.Add(new Label
        {
            Text = title,
            AutoSize = false,
            Width = innerWidth,
            Height = 26,
            Font = Theme.Section,
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, 2)
        });
        var desc = new Label
        {
            Text = description,
            AutoSize = false,
            Width = innerWidth,
            Height = 22,
            Font = Theme.HelperMain,
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, 8)
        };
        // The description height is measured with word wrap at the 676 width, bounded at 4000
        // high, plus 2 pixels of slack, with a floor of 22. For example, three wrapped lines
        // measuring 51 give a height of 53.
        desc.Height = Math.Max(22,
            TextRenderer.MeasureText(description ?? "", desc.Font,
                new Size(desc.Width, 4000), TextFormatFlags.WordBreak).Height + 2);
        card.Controls.Add(desc);
        page.Controls.Add(card);
        return card;
    }

    /// <summary>
    /// Appends a non-wrapping horizontal row as wide as the card's inner area. Null entries are
    /// skipped. Each control's Margin is overwritten with an 8-pixel right gap, so any margin the
    /// caller set is lost.
    /// </summary>
    private FlowLayoutPanel AddCardRow(FlowLayoutPanel card, params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Width = 676,
            MaximumSize = new Size(676, 0),
            Margin = new Padding(0, 2, 0, 4)
        };
        if (controls != null)
            foreach (var c in controls)
            {
                if (c == null) continue;
                c.Margin = new Padding(0, 0, 8, 0);
                row.Controls.Add(c);
            }
        card.Controls.Add(row);
        return row;
    }

    /// <summary>
    /// Adds one wrapped text line. Null text becomes "" and a null font falls back to Theme.Body.
    /// The height is measured at width 660 with a floor of 20.
    /// </summary>
    private Label AddCardLine(FlowLayoutPanel card, string text, Font font, Color colour)
    {
        var lbl = new Label
        {
            Text = text ?? "",
            AutoSize = false,
            Width = 660,
            Height = 22,
            Font = font ?? Theme.Body,
            ForeColor = colour,
            Margin = new Padding(0, 2, 0, 4)
        };
        lbl.Height = Math.Max(20,
            TextRenderer.MeasureText(lbl.Text, lbl.Font,
                new Size(lbl.Width, 4000), TextFormatFlags.WordBreak).Height + 2);
        card.Controls.Add(lbl);
        return lbl;
    }

    /// <summary>
    /// Creates a fixed panel over a block of page-positioned controls. Top is shifted up 8 (clamped
    /// at 0) and Height is bottom - top + 12, with a minimum of 60. For example, top 74 and bottom
    /// 224 give Top 66 and Height 162.
    /// </summary>
    private static Panel AddVoiceCard(Panel page, int top, int bottom)
    {
        var card = new Panel
        {
            Left = 8, Top = Math.Max(0, top - 8), Width = 780,
            Height = Math.Max(60, bottom - top + 12),
            BackColor = Theme.Card, Tag = "card"
        };
        card.Paint += delegate(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawRectangle(new Pen(Theme.CardBorder), 0, 0, card.Width - 1, card.Height - 1);
        };
        page.Controls.Add(card);
        // Index 0 is the front of the z-order, so the card sits above the page's loose controls.
        // Controls only show on it once they are reparented onto it.
        page.Controls.SetChildIndex(card, 0);
        return card;
    }

    // Grow a voice card to fit its controls
    private static void MeasureVoiceCard(Panel card)
    {
        // Only visible children count, so hidden ones such as the custom prefix box or an idle
        // progress bar do not stretch the card. The height is the lowest bottom plus 12, with a
        // minimum of 80.
        if (card == null) return;
        int bottom = 0;
        foreach (Control c in card.Controls)
            if (c.Visible) bottom = Math.Max(bottom, c.Bottom);
        card.Height = Math.Max(80, bottom + 12);
    }

    // Put a control inside the visual voice card at card-local coordinates.
    private static void MoveIntoVoiceCard(Control card, Control c, int x, int y)
    {
        // Null arguments are ignored, so a FindControlLabel miss is harmless. The control is
        // detached from its current parent, page or card, before taking card-local coordinates.
        if (card == null || c == null) return;
        if (c.Parent != null) c.Parent.Controls.Remove(c);
        c.Left = x;
        c.Top = y;
        card.Controls.Add(c);
    }

    /// <summary>
    /// Depth-first search by exact text that returns the first match in child order, nested
    /// containers included. Texts that occur more than once, such as "Voice", would return only the
    /// first label found.
    /// </summary>
    private static Label FindControlLabel(Control root, string text)
    {
        foreach (Control c in root.Controls)
        {
            if (c is Label && c.Text == text) return (Label)c;
            var hit = FindControlLabel(c, text);
            if (hit != null) return hit;
        }
        return null;
    }

    // Move controls that sit between the card's y range onto the card
    private static void ReparentIntoVoiceCard(Panel page, Panel card, int top, int bottom)
    {
        // Candidates are collected first and moved in a second loop, so the collection being
        // enumerated is not changed inside the foreach.
        if (page == null || card == null) return;
        var moving = new List<Control>();
        foreach (Control c in page.Controls)
        {
            if (c == card) continue;
            // don't reparent other card panels
            if (c is Panel && c.Width >= 700 && c.Height >= 100) continue;
            // Only Top is tested, with 4 pixels of tolerance on each side. A tall control that
            // starts inside the range is moved whole.
            if (c.Top >= top - 4 && c.Top <= bottom + 4) moving.Add(c);
        }
        foreach (Control c in moving)
        {
            page.Controls.Remove(c);
            // Converts to card-local coordinates. For example, a control at page position (20, 86)
            // on a card at (8, 66) becomes (12, 20).
            c.Left = c.Left - card.Left;
            c.Top = c.Top - card.Top;
            card.Controls.Add(c);
        }
    }

    /// <summary>
    /// Builds the page in three stages: create controls on the page and wire their handlers, then
    /// load voices, mutes and gap state, then reparent and measure the cards. Coordinates before
    /// the final block are page coordinates; those set inside it are card-local.
    /// </summary>
    private Panel BuildVoiceSection()
    {
        Panel page = StartSection(
            "Voice",
            "The bot can read its answers out loud through your speakers.",
            "With this on, the bot says each answer out loud while it also posts it in chat.\r\n\r\n" +
            "Voice: pick any voice Windows has installed. Windows Settings > Time & language > Speech is where extra voices are added - once installed they appear in this list.\r\n\r\n" +
            "Test voice plays a short sample in the chosen voice, without going live.\r\n\r\n" +
            "Also speak in Test Chat is off by default so testing stays quiet; tick it to hear answers while you try the bot here.",
            out int sectionTop);

        // The card top is at least 74 and 8 above the section's content. AddVoiceCard shifts it up
        // another 8. The 150-pixel span is only the reparenting range; MeasureVoiceCard sets the
        // final height.
        int cardTop = Math.Max(74, sectionTop - 8);
        int cardBottom = cardTop + 150;
        Panel voiceCard = AddVoiceCard(page, cardTop, cardBottom);

        page.Controls.Add(new Label
        {
            Text = "Answers read aloud",
            Left = 20, Top = cardTop + 12, AutoSize = true,
            Font = Theme.Section, ForeColor = Theme.Text
        });

        chkTtsOn = new CheckBox
        {
            Text = "Read answers out loud", Left = 20, Top = cardTop + 42,
            AutoSize = true, Checked = true, Font = Theme.Body,
            ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat
        };
        chkTtsOn.CheckedChanged += delegate { ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(chkTtsOn);

        page.Controls.Add(new Label
        {
            Text = "Voice", Left = 20, Top = cardTop + 72, Width = 170,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        cmbVoice = new ComboBox
        {
            Left = SettingsFieldX, Top = cardTop + 64, Width = 380,
            MaximumSize = new Size(380, 0),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body,
            Tag = "fixed"
        };
        cmbVoice.SelectedIndexChanged += delegate { VoiceSelectionChanged(); };
        page.Controls.Add(cmbVoice);

        Button btnTest = Theme.Primary("Test voice", 120);
        btnTest.Left = 560; btnTest.Top = cardTop + 8; btnTest.Height = 30;
        btnTest.Tag = "voice-test-answer";
        btnTest.Click += delegate { TestSelectedVoice(); };
        page.Controls.Add(btnTest);

        page.Controls.Add(new Label
        {
            Text = "Speed", Left = 20, Top = cardTop + 118, Width = 76,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        tbTtsRate = new FlatSlider
        {
            Left = 100, Top = cardTop + 114, Width = 300,
            Minimum = -5, Maximum = +5, Value = 0, SmallChange = 1, LargeChange = 1
        };
        // The handler uses lblTtsRate, which is assigned just below. Value 0 is set in the
        // initializer before the handler is attached, so construction cannot fire it with a null
        // label.
        tbTtsRate.ValueChanged += delegate { lblTtsRate.Text = RateWord(tbTtsRate.Value); ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(tbTtsRate);
        lblTtsRate = new Label
        {
            Text = RateWord(0), Left = 490, Top = cardTop + 122, AutoSize = true,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        page.Controls.Add(lblTtsRate);

        // It sits at cardTop + 140, inside the voice card's range, so reparenting moves it onto
        // the card. It is then repositioned card-locally to (20, 302) below.
        lblPiperStatus = new Label
        {
            Text = "Piper voices download on first use; cached voices work offline.",
            Left = 20, Top = cardTop + 140, Width = 650, Height = 14,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        page.Controls.Add(lblPiperStatus);

        int voiceGap = 12;
        // The viewer card starts 12 pixels below the voice card's nominal bottom. Its final Top is
        // reset after both cards are measured.
        int viewerTop = cardBottom + voiceGap;
        int viewerBottom = viewerTop + 150;
        Panel viewerCard = AddVoiceCard(page, viewerTop, viewerBottom);

        page.Controls.Add(new Label
        {
            Text = "Viewers can speak (TTS)",
            Left = 20, Top = viewerTop + 8, AutoSize = true,
            Font = Theme.Section, ForeColor = Theme.Text
        });
        btnClearViewerTts = Theme.Secondary("Clear TTS queue", 190);
        btnClearViewerTts.Left = 490;
        btnClearViewerTts.Top = viewerTop + 2;
        btnClearViewerTts.Height = 30;
        btnClearViewerTts.AccessibleName = "Clear TTS queue";
        btnClearViewerTts.Click += delegate
        {
            // Any exception from clearing the queue is swallowed, so the status still refreshes.
            try { CPHInline.ClearViewerTtsQueue(); } catch { }
            UpdateViewerTtsStatus();
        };
        page.Controls.Add(btnClearViewerTts);
        chkViewerTtsOn = new CheckBox
        {
            Text = "Let viewers speak messages", Left = 20, Top = viewerTop + 30,
            AutoSize = true, Font = Theme.Body,
            ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat
        };
        chkViewerTtsOn.CheckedChanged += delegate { ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(chkViewerTtsOn);

        page.Controls.Add(new Label
        {
            Text = "Command", Left = 20, Top = viewerTop + 52, Width = 76,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        // The item order fixes the indices used by ViewerTtsCommandChanged and
        // SyncViewerTtsCommandFromPrefix. The SelectedIndexChanged handler is attached further
        // down, once the custom box exists.
        cmbViewerTtsCommand = new ComboBox
        {
            Left = 100, Top = viewerTop + 60, Width = 180,
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body
        };
        cmbViewerTtsCommand.Items.AddRange(new object[] { ". (dot)", "!tts", "!speak", "tts (word)", "Custom..." });
        page.Controls.Add(cmbViewerTtsCommand);

        // Hidden field used by SaveConfig / status (cmbViewerTtsCommand drives it)
        txtViewerTtsPrefix = new TextBox
        {
            Left = 100, Top = viewerTop + 60, Width = 100,
            Font = Theme.Body, MaxLength = 8, Visible = false
        };
        page.Controls.Add(txtViewerTtsPrefix);

        // Custom prefix box (under Who can speak)
        txtViewerTtsCustom = new TextBox
        {
            Left = 420, Top = viewerTop + 88, Width = 100,
            Font = Theme.Body, MaxLength = 8, Visible = false
        };
        page.Controls.Add(txtViewerTtsCustom);

        page.Controls.Add(new Label
        {
            Text = "Who can speak", Left = 300, Top = viewerTop + 64, Width = 112,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        cmbViewerTtsWho = new ComboBox
        {
            Left = 415, Top = viewerTop + 60, Width = 300,
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body
        };
        cmbViewerTtsWho.Items.AddRange(new object[] {
            "Everyone",
            "Followers",
            "Fan club members (any level)",
            "Superfans (level 10+)",
            "Moderators"
        });
        cmbViewerTtsWho.SelectedIndexChanged += delegate { ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(cmbViewerTtsWho);

        // Left column
        page.Controls.Add(new Label
        {
            Text = "Voice", Left = 20, Top = viewerTop + 92, Width = 76,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        cmbViewerVoice = new ComboBox
        {
            Left = 100, Top = viewerTop + 88, Width = 300,
            MaximumSize = new Size(300, 0),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body,
            Tag = "fixed"
        };
        cmbViewerVoice.SelectedIndexChanged += delegate { ViewerVoiceSelectionChanged(); };
        page.Controls.Add(cmbViewerVoice);

        // Viewer voice test
        btnTestViewer = Theme.Primary("Test voice", 120);
        btnTestViewer.Left = 360; btnTestViewer.Top = viewerTop + 2; btnTestViewer.Height = 30;
        btnTestViewer.Tag = "voice-test-viewer";
        btnTestViewer.Click += delegate { TestSelectedViewerVoice(); };
        page.Controls.Add(btnTestViewer);
        page.Controls.Add(new Label
        {
            Text = "Max chars", Left = 20, Top = viewerTop + 120, Width = 76,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        // The maximum message length ranges from 20 to 500 characters, with a default of 200.
        numViewerTtsMax = new NumericUpDown
        {
            Left = 100, Top = viewerTop + 116, Width = 60,
            Minimum = 20, Maximum = 500, Value = 200, Font = Theme.Body
        };
        numViewerTtsMax.ValueChanged += delegate { ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(numViewerTtsMax);
        // Limit one message every <N> sec - checkbox ticked == on; unticked == off
        numViewerTtsGlobal = new NumericUpDown
        {
            Left = 390, Top = viewerTop + 116, Width = 50,
            Minimum = 0, Maximum = 60, Value = 5, Font = Theme.Body
        };
        chkViewerTtsGlobal = UiParts.ZeroMeansOff("Limit one message every", numViewerTtsGlobal);
        chkViewerTtsGlobal.Left = 180;
        chkViewerTtsGlobal.Top = viewerTop + 118;
        chkViewerTtsGlobal.CheckedChanged += delegate
        {
            // While viewerTtsGapSyncing is set, code can change the checkbox or number without
            // triggering saves or status refreshes.
            if (viewerTtsGapSyncing) return;
            ApplyViewerTtsGapState();
            ScheduleAutoSave();
            UpdateViewerTtsStatus();
        };
        page.Controls.Add(chkViewerTtsGlobal);
        numViewerTtsGlobal.ValueChanged += delegate
        {
            if (viewerTtsGapSyncing) return;
            ScheduleAutoSave();
            UpdateViewerTtsStatus();
        };
        page.Controls.Add(numViewerTtsGlobal);
        lblViewerTtsGapOff = new Label
        {
            Text = "Off", Left = 390, Top = viewerTop + 116, Width = 50, Height = 24,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = Theme.Body, ForeColor = Theme.Text,
            BackColor = Theme.Card, BorderStyle = BorderStyle.FixedSingle,
            Visible = false
        };
        page.Controls.Add(lblViewerTtsGapOff);
        page.Controls.Add(new Label
        {
            Text = "sec", Left = 445, Top = viewerTop + 120, Width = 30,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        page.Controls.Add(new Label
        {
            Text = "Per-viewer cooldown", Left = 490, Top = viewerTop + 120, Width = 150,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        // The minimum of 1 means the per-viewer cooldown can never be set to zero here.
        numViewerTtsCooldown = new NumericUpDown
        {
            Left = 645, Top = viewerTop + 116, Width = 45,
            Minimum = 1, Maximum = 600, Value = 15, Font = Theme.Body
        };
        numViewerTtsCooldown.ValueChanged += delegate { ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(numViewerTtsCooldown);
        page.Controls.Add(new Label
        {
            Text = "s", Left = 692, Top = viewerTop + 120, Width = 6,
            Font = Theme.Body, ForeColor = Theme.Text
        });

        lblViewerTtsSummary = new Label
        {
            Text = "", Left = 20, Top = viewerTop + 146, Width = 650, Height = 36,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        page.Controls.Add(lblViewerTtsSummary);
        lblViewerTtsCommandPreview = new Label { Visible = false, Left = 100, Top = viewerTop + 68, Width = 1, Height = 1 };
        page.Controls.Add(lblViewerTtsCommandPreview);
        lblViewerTtsStatus = null;

        cmbViewerTtsCommand.SelectedIndexChanged += delegate { ViewerTtsCommandChanged(); };
        // Custom box edits only count while Custom (index 4) is selected. The sync guard matters
        // because SyncViewerTtsCommandFromPrefix sets this box's Text.
        txtViewerTtsCustom.TextChanged += delegate
        {
            if (viewerTtsSyncing) return;
            if (cmbViewerTtsCommand.SelectedIndex != 4) return;
            txtViewerTtsPrefix.Text = (txtViewerTtsCustom.Text ?? "").Trim();
            UpdateViewerTtsStatus();
            ScheduleAutoSave();
        };

        // y starts 12 pixels past the viewer card's nominal bottom, outside both reparenting
        // ranges (bottom + 4). That way the controls below stay on the page until
        // MoveIntoVoiceCard places them explicitly.
        int y = viewerBottom + 12;
        Button btnAddVoices = Theme.Secondary("Add more voices", 150);
        btnAddVoices.Left = 12; btnAddVoices.Top = y; btnAddVoices.Height = 30;
        btnAddVoices.Click += delegate
        {
            // Tries the speech settings page first, then the language page. If both launches
            // throw, it shows a message with the manual path.
            try { System.Diagnostics.Process.Start("ms-settings:speech"); }
            catch
            {
                try { System.Diagnostics.Process.Start("ms-settings:language"); }
                catch { MessageBox.Show("Open Windows Settings > Time & language > Speech > Add voices.", "More voices", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        };
        page.Controls.Add(btnAddVoices);
        Button btnReload = Theme.Secondary("Reload voices", 135);
        btnReload.Left = 360; btnReload.Top = y; btnReload.Height = 30;
        btnReload.Click += delegate { LoadVoiceChoices(); };
        page.Controls.Add(btnReload);

        y += 48;
        piperProgress = new ProgressBar
        {
            Left = SettingsFieldX, Top = y, Width = 380, Height = 16,
            Minimum = 0, Maximum = 100, Visible = false
        };
        page.Controls.Add(piperProgress);
        btnPiperCancel = Theme.Secondary("Cancel download", 150);
        btnPiperCancel.Left = 590; btnPiperCancel.Top = y - 2;
        btnPiperCancel.Visible = false;
        btnPiperCancel.Click += delegate
        {
            // Only sets piperCancel and the status text; the click itself stops nothing.
            piperCancel = true;
            if (lblPiperStatus != null) lblPiperStatus.Text = "Cancelling Piper download...";
        };
        page.Controls.Add(btnPiperCancel);

        y += 52;
        page.Controls.Add(new Label
        {
            Text = "Volume", Left = 12, Top = y + 4, Width = 176,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        tbTtsVolume = new FlatSlider
        {
            Left = SettingsFieldX, Top = y, Width = 380,
            Minimum = 0, Maximum = 100, Value = 100, SmallChange = 5, LargeChange = 10
        };
        tbTtsVolume.ValueChanged += delegate { lblTtsVolume.Text = tbTtsVolume.Value + "%"; ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(tbTtsVolume);
        lblTtsVolume = new Label
        {
            Text = "100%", Left = 588, Top = y + 8, AutoSize = true,
            Font = Theme.HelperMain, ForeColor = Theme.Muted
        };
        page.Controls.Add(lblTtsVolume);

        y += 64;
        page.Controls.Add(new Label
        {
            Text = "Play through", Left = 12, Top = y + 4, Width = 176,
            Font = Theme.Body, ForeColor = Theme.Text
        });
        cmbTtsOutput = new ComboBox
        {
            Left = SettingsFieldX, Top = y, Width = 380,
            MaximumSize = new Size(380, 0),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body
        };
        // "Windows default" is always index 0, so the device at position i in AudioOutputs() sits
        // at index i + 1.
        cmbTtsOutput.Items.Add("Windows default");
        foreach (string o in AudioOutputs()) cmbTtsOutput.Items.Add(o);
        // This is set before the handler is attached, so the initial selection does not call
        // ScheduleAutoSave.
        cmbTtsOutput.SelectedIndex = 0;
        cmbTtsOutput.SelectedIndexChanged += delegate { ScheduleAutoSave(); UpdateViewerTtsStatus(); };
        page.Controls.Add(cmbTtsOutput);

        y += 44;
        chkTtsTest = new CheckBox
        {
            Text = "Also speak in Test Chat", Left = 12, Top = y,
            AutoSize = true, Font = Theme.Body,
            ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat
        };
        chkTtsTest.CheckedChanged += delegate { ScheduleAutoSave(); };
        page.Controls.Add(chkTtsTest);

        y += 38;
        viewerTtsMuteFlow = new FlowLayoutPanel
        {
            Left = 12, Top = y + 8, Width = 720,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new Padding(0)
        };
        page.Controls.Add(viewerTtsMuteFlow);
        // viewerTtsMuteHooked keeps the ViewerTtsRuntime.Changed handler from being added twice
        // while it stays set. BeginInvoke runs RefreshViewerTtsMutes on the form's UI thread. The
        // catch absorbs the exception BeginInvoke throws when the window handle does not exist.
        if (!viewerTtsMuteHooked)
        {
            viewerTtsMuteHooked = true;
            Action ttsMuteChanged = delegate
            {
                try
                {
                    BeginInvoke(new Action(RefreshViewerTtsMutes));
                }
                catch { }
            };
            ViewerTtsRuntime.Changed += ttsMuteChanged;
        }
        // The mute list, voice combos and gap state are filled while their controls are still on
        // the page; reparenting moves the controls without changing their values.
        RefreshViewerTtsMutes();
        LoadVoiceChoices();
        ApplyViewerTtsGapState();

        // Place the remaining controls on their cards.
        {
            // The range tests use Top, so both test buttons are put back at page positions inside
            // their own card's range before reparenting.
            if (btnTest != null) { btnTest.Left = 560; btnTest.Top = cardTop + 8; }
            if (btnTestViewer != null) { btnTestViewer.Left = 360; btnTestViewer.Top = viewerTop + 2; }

            // The voice card goes first. The viewer controls start at viewerTop + 2 or lower,
            // which is beyond cardBottom + 4, so none of them are pulled into the voice card.
            ReparentIntoVoiceCard(page, voiceCard, cardTop, cardBottom);
            ReparentIntoVoiceCard(page, viewerCard, viewerTop, viewerBottom);

            // --- TTS answers card ---
            var volumeLbl = FindControlLabel(page, "Volume"); if (volumeLbl != null) volumeLbl.Width = 76;
            MoveIntoVoiceCard(voiceCard, volumeLbl, 20, 170);
            MoveIntoVoiceCard(voiceCard, tbTtsVolume, 100, 166);
            MoveIntoVoiceCard(voiceCard, lblTtsVolume, 490, 174);
            var outputLbl = FindControlLabel(page, "Play through"); if (outputLbl != null) outputLbl.Width = 120;
            MoveIntoVoiceCard(voiceCard, outputLbl, 20, 204);
            MoveIntoVoiceCard(voiceCard, cmbTtsOutput, 150, 200);
            MoveIntoVoiceCard(voiceCard, chkTtsTest, 20, 236);
            MoveIntoVoiceCard(voiceCard, btnAddVoices, 20, 268);
            MoveIntoVoiceCard(voiceCard, btnReload, 180, 268);
            // Already on the voice card after reparenting, so only its card-local bounds are set.
            if (lblPiperStatus != null)
            {
                lblPiperStatus.Left = 20;
                lblPiperStatus.Top = 302;
                lblPiperStatus.Width = 650;
                lblPiperStatus.Height = 40;
            }
            MoveIntoVoiceCard(voiceCard, piperProgress, 100, 346);
            MoveIntoVoiceCard(voiceCard, btnPiperCancel, 500, 342);

            // --- Viewer TTS card ---
            MoveIntoVoiceCard(viewerCard, viewerTtsMuteFlow, 20, 190);
            // Hidden unless Custom is selected, and done before measuring, so a hidden box does
            // not add height.
            if (txtViewerTtsCustom != null && (cmbViewerTtsCommand == null || cmbViewerTtsCommand.SelectedIndex != 4))
                txtViewerTtsCustom.Visible = false;

            MeasureVoiceCard(voiceCard);
            MeasureVoiceCard(viewerCard);
            // The voice card has grown past its nominal 150 pixels, down to the rows near y 346,
            // so the viewer card is placed 12 pixels below its measured bottom. Its card-local
            // children move with it.
            viewerCard.Top = voiceCard.Bottom + voiceGap;
        }

        return page;
    }
}
