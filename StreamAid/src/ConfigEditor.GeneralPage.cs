/*
 * Builds the General page of the settings window and shows which moderators have been recorded
 * automatically. BuildGeneralSection stacks cards of labelled rows made by the two AddCardField
 * overloads. Each overload hands its new control back through a ref parameter, so the form's
 * fields end up pointing at the live controls. The page also fills in defaults and wires handlers
 * that recolour helper text, reset the trigger and switch the persona controls on or off.
 * RefreshAutoMods reads mods_auto.txt from the chosen folder into lblAutoMods, and it does nothing
 * until BuildGeneralSection has created that label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// Lists names from mods_auto.txt in the settings folder, keeping the first spelling of each
    /// name and skipping blank and id: lines. Any exception while reading is swallowed, so the
    /// label keeps its previous text.
    /// </summary>
    private void RefreshAutoMods()
    {
        if (lblAutoMods == null)
        {
            return;
        }
        // Set to -1 on every call, before the file is read, so this still happens when the read
        // fails.
        generalLayoutWidth = -1;
        try
        {
            // A null text box counts as an empty folder. Environment variables are expanded before
            // trimming, so "%APPDATA%\Stream Aid" resolves to a real path.
            string path = Environment.ExpandEnvironmentVariables((txtDataDir != null) ? txtDataDir.Text : "").Trim();
            if (path.Length == 0)
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            string modsFile = Path.Combine(path, "mods_auto.txt");
            List<string> list = new List<string>();
            if (File.Exists(modsFile))
            {
                string[] lines = File.ReadAllLines(modsFile);
                foreach (string text in lines)
                {
                    string name = text.Trim();
                    // Lines such as "ID:123456" are skipped because the prefix test ignores case.
                    if (name.Length == 0 || name.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    bool duplicate = false;
                    foreach (string item in list)
                    {
                        // A leading @ and letter case are ignored when comparing. For example,
                        // "alice" after "@Alice" counts as a duplicate, so only "@Alice" is shown.
                        if (string.Equals(item.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate)
                    {
                        list.Add(name);
                    }
                }
            }
            // An empty list, including when the file does not exist, gives the "none yet" wording.
            lblAutoMods.Text = ((list.Count != 0) ? ("Seen with a Twitch mod badge (record only; mods.txt grants commands): " + string.Join(", ", list.ToArray())) : "Seen with a Twitch mod badge (record only): none yet.");
        }
        catch
        {
        }
    }

    private Panel BuildGeneralSection()
    {
        int y = 0;
        // StartSection returns through y the offset where the first card goes.
        Panel result = StartSection("General", "The everyday settings. You can leave all of these alone.", "General covers where Stream Aid keeps its files, the streamer name and trigger, who the bot ignores, the reply when nothing answers, persona, and moderators.\r\n\r\nThe interface uses a light theme.", out y);
        FlowLayoutPanel startupCard = AddStackCard(result, y, "Startup", "How Stream Aid starts.");
        AddCardLine(startupCard, "Open Stream Aid from the Start menu or its desktop shortcut. It does not start with Windows.", Theme.Body, Theme.Text);
        // Each card is placed 14 pixels below the bottom of the card before it.
        y = startupCard.Bottom + 14;
        FlowLayoutPanel streamCard = AddStackCard(result, y, "Stream settings", "The folder, names and wording the bot uses in chat.");
        AddCardField(streamCard, "Settings folder", ref txtDataDir, browse: true, 480);
        txtDataDir.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
        AddCardField(streamCard, "Streamer name", ref txtStreamerName, browse: false, 480);
        txtStreamerName.MaxLength = 80;
        txtStreamerName.Text = TwitchDisplayName();
        Label streamerNameHelp = AddCardLine(streamCard, "Advanced > General > Streamer name: this is the host identity used for questions about you or the streamer. It is separate from the bot name and the AI persona. Stream Aid will not guess if it is blank.", Theme.HelperMain, Theme.Muted);
        streamerNameHelp.AutoSize = true;
        // A maximum height of 0 leaves height unlimited, so the auto-sized label wraps at 660
        // pixels instead of growing wider.
        streamerNameHelp.MaximumSize = new Size(660, 0);
        txtStreamerName.TextChanged += delegate
        {
            // Runs only when the text changes, so the help starts muted even if the prefilled name
            // is blank. A name of only spaces trims to length 0 and turns the help to the warning
            // colour.
            streamerNameHelp.ForeColor = ((txtStreamerName.Text.Trim().Length > 0) ? Theme.Muted : Theme.StatusWarn);
        };
        AddCardField(streamCard, "Trigger command", ref txtTriggerCommand, browse: false, 220);
        // Limits typing to 12 characters.
        txtTriggerCommand.MaxLength = 12;
        txtTriggerCommand.Text = TriggerCommand.Get();
        btnResetTrigger = Theme.Secondary("Reset trigger", 104);
        btnResetTrigger.Height = 30;
        btnResetTrigger.Margin = new Padding(0, 0, 0, 0);
        btnResetTrigger.Click += delegate
        {
            // Assigning Text fires the TextChanged handler below, so a reset is validated like
            // typed input.
            txtTriggerCommand.Text = "!ai";
        };
        // Parent is the row panel AddCardField created, so the reset button sits on the same line
        // as the trigger box.
        txtTriggerCommand.Parent?.Controls.Add(btnResetTrigger);
        // Built once from the saved trigger. When the trigger is !ai, it reads "Viewers type: !ai
        // how are you".
        lblTriggerCommand = AddCardLine(streamCard, "Viewers type: " + TriggerCommand.Get() + " how are you", Theme.HelperMain, Theme.Muted);
        txtTriggerCommand.TextChanged += delegate
        {
            ValidateTriggerCommandUi(txtTriggerCommand);
        };
        AddCardField(streamCard, "Ignored users", ref txtIgnored, browse: false, 500);
        Label ignoredHelp = AddCardLine(streamCard, "Usernames or bots to ignore, separated by commas (for example nightbot, streamelements).", Theme.HelperMain, Theme.Muted);
        ignoredHelp.AutoSize = true;
        ignoredHelp.MaximumSize = new Size(660, 0);
        AddCardField(streamCard, "Max reply length", ref txtMaxChars, browse: false, 120);
        Label maxCharsHelp = AddCardLine(streamCard, "Maximum reply length in characters; 240 is a safe ceiling for Twitch and TikTok.", Theme.HelperMain, Theme.Muted);
        maxCharsHelp.AutoSize = true;
        maxCharsHelp.MaximumSize = new Size(660, 0);
        AddCardField(streamCard, "Fallback reply", ref txtFallback, browse: false, 500);
        Label fallbackHelp = AddCardLine(streamCard, "What the bot says when every AI and lookup fails.", Theme.HelperMain, Theme.Muted);
        fallbackHelp.AutoSize = true;
        fallbackHelp.MaximumSize = new Size(660, 0);
        chkUsePersona = new CheckBox
        {
            Text = "Use a persona (about 45% more output tokens)",
            AutoSize = true,
            Font = Theme.Body,
            ForeColor = Theme.Text,
            Margin = new Padding(0, 2, 0, 4)
        };
        streamCard.Controls.Add(chkUsePersona);
        // AddCardField selects the first entry, so the default persona is preselected.
        AddCardField(streamCard, "Persona", ref cmbPersona, new string[8]
        {
            "Default (friendly helper)",
            "Funny and playful",
            "Calm and relaxing",
            "Hype and high energy",
            "Sarcastic (gentle)",
            "Wholesome",
            "Pirate",
            "Custom (write your own)"
        }, 500);
        Label personaNote = AddCardLine(streamCard, "Off keeps the neutral voice. On uses the style you choose below.", Theme.HelperMain, Theme.Muted);
        // Free-text persona box. It starts hidden and sits directly under the persona note.
        txtPersona = new TextBox
        {
            Width = 500,
            Height = 80,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Visible = false,
            Font = Theme.BodyMain,
            Margin = new Padding(0, 2, 0, 4)
        };
        streamCard.Controls.Add(txtPersona);
        // The chained assignment gives the combo and the text box the checkbox state. A new
        // CheckBox is unchecked, so both start disabled.
        cmbPersona.Enabled = txtPersona.Enabled = chkUsePersona.Checked;
        chkUsePersona.CheckedChanged += delegate
        {
            bool @checked = chkUsePersona.Checked;
            cmbPersona.Enabled = @checked;
            txtPersona.Enabled = @checked;
            if (@checked)
            {
                // Focus moves only when the persona is switched on.
                cmbPersona.Focus();
            }
        };
        cmbPersona.SelectedIndexChanged += delegate
        {
            // Any change of selection puts the note back to the muted colour.
            personaNote.ForeColor = Theme.Muted;
        };
        AddCardField(streamCard, "Moderator names are", ref cmbModFormat, new string[2] { "TikTok @handle (recommended - names repeat)", "TikTok username (not unique)" }, 500);
        Label lblMods = AddCardLine(streamCard, "Moderator names", Theme.Body, Theme.Text);
        txtMods = new TextBox
        {
            Width = 500,
            Height = 80,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Font = Theme.BodyMain,
            Margin = new Padding(0, 2, 0, 4)
        };
        streamCard.Controls.Add(txtMods);
        // Starts empty; RefreshAutoMods fills it with the recorded moderator names.
        lblAutoMods = AddCardLine(streamCard, "", Theme.HelperMain, Theme.Muted);
        AddCardLine(streamCard, "One entry per line. For Twitch, id:123456 matches the numeric user id and survives a rename. TikTok @handles are unique. The automatic list is only a record; it never grants mod commands.", Theme.HelperMain, Theme.Muted);
        y = streamCard.Bottom + 14;
        FlowLayoutPanel appearanceCard = AddStackCard(result, y, "Appearance", "Stream Aid uses a light interface.");
        AddCardLine(appearanceCard, "Theme: Light.", Theme.Body, Theme.Text);
        AddCardLine(appearanceCard, "Language: English.", Theme.HelperMain, Theme.Muted);
        return result;
    }

    /// <summary>
    /// Adds a row to the card: a 150-pixel label, a text box of the given width and, for folder
    /// fields, a browse button. The new box is returned through txt so the caller's field refers to
    /// the control on screen.
    /// </summary>
    private void AddCardField(FlowLayoutPanel card, string label, ref TextBox txt, bool browse, int width)
    {
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 2, 0, 2)
        };
        row.Controls.Add(new Label
        {
            Text = label,
            AutoSize = false,
            Width = 150,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.Body,
            ForeColor = Theme.Text,
            Margin = new Padding(0, 4, 8, 0)
        });
        TextBox t = new TextBox
        {
            Width = width,
            Font = Theme.BodyMain,
            Tag = (browse ? "browse" : null),
            Margin = new Padding(0, 0, 8, 0)
        };
        // The click handler below uses the local t, because C# does not allow a lambda to capture
        // a ref parameter.
        txt = t;
        row.Controls.Add(t);
        if (browse)
        {
            Button button = Theme.Secondary("...", 34);
            button.Height = 30;
            button.Margin = new Padding(0, 0, 0, 0);
            button.Click += delegate
            {
                using FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                folderBrowserDialog.Description = "Select the Stream Aid settings folder";
                folderBrowserDialog.ShowNewFolderButton = true;
                string text = Environment.ExpandEnvironmentVariables(t.Text.Trim());
                // The dialog opens at the typed folder only when it exists after expanding
                // variables. Otherwise it opens at its own default.
                if (text.Length > 0 && Directory.Exists(text))
                {
                    folderBrowserDialog.SelectedPath = text;
                }
                // Cancelling leaves the text unchanged, and the dialog is disposed either way by
                // the using statement.
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    t.Text = folderBrowserDialog.SelectedPath;
                }
            };
            row.Controls.Add(button);
        }
        card.Controls.Add(row);
    }

    /// <summary>
    /// Adds a labelled row holding a fixed-choice combo box and returns it through combo. Passing
    /// null for items gives an empty box with no selection.
    /// </summary>
    private void AddCardField(FlowLayoutPanel card, string label, ref ComboBox combo, string[] items, int width)
    {
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 2, 0, 2)
        };
        row.Controls.Add(new Label
        {
            Text = label,
            AutoSize = false,
            Width = 150,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.Body,
            ForeColor = Theme.Text,
            Margin = new Padding(0, 4, 8, 0)
        });
        combo = new ComboBox
        {
            Width = width,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Theme.Body,
            Margin = new Padding(0, 0, 8, 0)
        };
        if (items != null)
        {
            combo.Items.AddRange(items);
        }
        if (combo.Items.Count > 0)
        {
            // Selecting here fires SelectedIndexChanged before the caller attaches handlers, so
            // the persona note's handler never sees this first selection.
            combo.SelectedIndex = 0;
        }
        row.Controls.Add(combo);
        card.Controls.Add(row);
    }
}
