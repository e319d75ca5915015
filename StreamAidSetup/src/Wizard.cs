/*
 * Runs the setup as a single Windows Forms wizard that rebuilds the body panel for each page from
 * a list of page-building methods, indexed by `step`. When the form is shown, it checks the
 * payload and looks at what is already installed. The result picks the flow: the full eight-page
 * list, a three-page update list, or a single Repair or downgrade-refusal page. The footer buttons
 * drive navigation through NextStep, GoBack and SkipStep. Those act on the page currently indexed,
 * copy files in InstallNow or RepairNow, and write pending-*.txt files from the optional pages.
 * Slow work (the Ollama download, model pulls, the final AI check) runs on the thread pool and
 * reports back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

// The Stream Aid setup wizard in its own form, with real steps.
//
// There is exactly one page on screen at a time, and every field belongs to
// the page it is shown on. The optional pages (access code, Twitch, song
// requests, TikTok) only leave pending-*.txt files behind for the app to use
// when it opens.

class Wizard : Form
{
    /// <summary>
    /// Layout constants in pixels. ContentWidth is the width every page row and paragraph is built
    /// to, so the folder row fits exactly: a 628 box, a 10 gap and a 118 button make 756.
    /// </summary>
    const int MarginLeft = 32;
    const int ContentWidth = 756;
    const int FooterHeight = 78;
    const int ButtonWidth = 118;

    /// <summary>
    /// Fonts are created once and shared by every page. Pages are disposed on each page change, but
    /// these fonts outlive them.
    /// </summary>
    readonly Font fontTitle = new Font("Segoe UI", 15f, FontStyle.Bold);
    readonly Font fontSub = new Font("Segoe UI", 11f, FontStyle.Bold);
    readonly Font fontBody = new Font("Segoe UI", 9.75f);
    readonly Font fontBodyBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);
    readonly Font fontNote = new Font("Segoe UI", 9f);

    static readonly Color Ink = Color.FromArgb(17, 24, 39);
    static readonly Color BodyInk = Color.FromArgb(17, 24, 39);
    static readonly Color Muted = Color.FromArgb(107, 114, 128);
    static readonly Color NextInk = Color.FromArgb(107, 114, 128);
    static readonly Color Accent = Color.FromArgb(37, 99, 235);
    static readonly Color Good = Color.FromArgb(21, 128, 61);
    static readonly Color Warn = Color.FromArgb(180, 83, 9);
    static readonly Color Bad = Color.FromArgb(185, 28, 28);
    static readonly Color Card = Color.FromArgb(249, 250, 251);
    static readonly Color Border = Color.FromArgb(229, 231, 235);
    static readonly Color Quiet = Color.FromArgb(243, 244, 246);

    Panel body;
    Panel footer;
    Label footerNote;
    Button btnBack;
    Button btnNext;
    Button btnSkip;
    Button btnSecondary;

    /// <summary>
    /// Page builders in display order. Their positions matter, because several methods test `step`
    /// against fixed numbers (2 for the AI check, 3 for the access code, 5 and 6 for the Spotify
    /// and TikTok pages).
    /// </summary>
    List<Func<Panel>> steps;
    int step; // 0-based index of the page on screen
    /// <summary>
    /// Set while a copy or download runs. Navigation, Escape and the footer buttons all do nothing
    /// while it is on.
    /// </summary>
    bool busy;
    bool retry; // true while the page that just failed is being tried again
    /// <summary>
    /// Text shown on the Next button while busy, set by SetBusy. It is never null, so measuring the
    /// button text always works.
    /// </summary>
    string busyLabel = "";

    // Which kind of run this is, decided by what is already on this PC.
    enum Mode
    {
        Normal,
        SameVersion,
        Newer
    }
    Mode mode = Mode.Normal;
    /// <summary>
    /// -1 means no preview. Any value of zero or more makes the Shown handler open that page
    /// directly, clamped to the list.
    /// </summary>
    int previewPage = -1;
    string previewDir = "";
    string previewData = "";

    public Wizard()
    {
        Text = "Stream Aid setup";
        Width = 860;
        Height = 660;

        // Arguments are scanned in pairs. A switch given as the last argument, with no value after
        // it, is ignored, and a non-numeric page number leaves previewPage at -1.
        string[] argv = Environment.GetCommandLineArgs();
        for (int i = 0; i < argv.Length; i++)
        {
            // Preview switches open one page on its own for a check.
            if (argv[i] == "--preview-page" && i + 1 < argv.Length)
            {
                int n;
                if (int.TryParse(argv[i + 1], out n)) previewPage = n;
            }
            if (argv[i] == "--preview-dir" && i + 1 < argv.Length) previewDir = argv[i + 1];
            if (argv[i] == "--preview-data" && i + 1 < argv.Length) previewData = argv[i + 1];
        }
        MinimumSize = new Size(860, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = fontBody;
        AutoScaleMode = AutoScaleMode.None;

        // Three rows: a fixed 70-pixel header, a body that takes the remaining height, and a fixed
        // footer of FooterHeight.
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.White,
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, FooterHeight));
        Controls.Add(outer);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        header.Paint += (s, e) =>
        {
            using (var pen = new Pen(Border))
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        var appName = new Label
        {
            Text = "Stream Aid",
            Left = MarginLeft,
            Top = 14,
            AutoSize = true,
            ForeColor = Ink,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
        };
        header.Controls.Add(appName);
        header.Controls.Add(new Label
        {
            Text = "Your AI chat helper for Twitch and TikTok",
            Left = MarginLeft,
            Top = appName.Bottom + 2,
            AutoSize = true,
            ForeColor = Muted,
            Font = fontNote,
        });
        outer.Controls.Add(header, 0, 0);

        // The body scrolls, because some pages (the song-request tabs especially) can be taller
        // than the space between header and footer.
        body = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(MarginLeft, 22, MarginLeft, 18),
            AutoScroll = true,
            BackColor = Color.White,
        };
        outer.Controls.Add(body, 0, 1);

        footer = new Panel { Dock = DockStyle.Fill, BackColor = Card };
        footer.Paint += (s, e) =>
        {
            using (var pen = new Pen(Color.FromArgb(220, 220, 225)))
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        // The footer note is sized again by the footer's Layout handler, so the width set here is
        // only a starting value.
        footerNote = new Label
        {
            Left = MarginLeft,
            Top = 14,
            Width = 420,
            Height = FooterHeight - 28,
            ForeColor = Muted,
            Font = fontNote,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        btnBack = new Button { Text = "Back", Width = 90, Height = 34, Top = 22 };
        btnNext = new Button
        {
            Text = "Next",
            Width = ButtonWidth,
            Height = 34,
            Top = 22,
            BackColor = Accent,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
        };
        btnNext.FlatAppearance.BorderSize = 0;
        btnNext.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 78, 216);
        btnSkip = new Button
        {
            Text = "Skip for now",
            Width = 140,
            Height = 34,
            Top = 22,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Muted,
            BackColor = Card,
            Cursor = Cursors.Hand,
        };
        btnSkip.FlatAppearance.BorderSize = 0;
        // Secondary button stays hidden in the normal flow; UpdateNav shows it only on the Repair
        // page as a Close next to Repair.
        btnSecondary = new Button { Text = "Close", Width = 90, Height = 34, Top = 22, Visible = false };
        StyleQuietButton(btnBack);
        StyleQuietButton(btnSecondary);
        footer.Controls.Add(footerNote);
        footer.Controls.Add(btnBack);
        footer.Controls.Add(btnNext);
        footer.Controls.Add(btnSkip);
        footer.Controls.Add(btnSecondary);

        // Laid out from the right edge in, skipping whatever is hidden, so the
        // buttons always sit in one straight line whichever ones are showing.
        footer.Layout += (s, e) =>
        {
            // Worked example with all four buttons visible on a footer about 844 wide: right
            // starts at min(812, 788) = 788. Skip sits at 648 and Next at 520, so Back goes to
            // 420. The note then gets 410 - 32 - 8 = 370 pixels.
            int right = Math.Min(footer.Width - MarginLeft, 788);
            if (btnSkip.Visible) { btnSkip.Left = right - btnSkip.Width; right = btnSkip.Left - 10; }
            if (btnSecondary.Visible) { btnSecondary.Left = Math.Max(0, right - btnSecondary.Width); right = btnSecondary.Left - 10; }
            btnNext.Left = Math.Max(0, right - btnNext.Width);
            right = btnNext.Left - 10;
            if (btnBack.Visible) { btnBack.Left = Math.Max(0, right - btnBack.Width); right = btnBack.Left - 10; }
            footerNote.Width = Math.Max(120, right - footerNote.Left - 8);
        };
        outer.Controls.Add(footer, 0, 2);

        btnBack.Click += (s, e) => GoBack();
        btnNext.Click += (s, e) => NextStep();
        btnSkip.Click += (s, e) => SkipStep();
        btnSecondary.Click += (s, e) => SecondaryAction();
        // Enter presses Next on any page. UpdateNav sets this again after each rebuild.
        AcceptButton = btnNext;

        // Full list for a fresh install. The Shown handler may replace it once the installed copy
        // has been looked at, before the first page is drawn.
        steps = new List<Func<Panel>>();
        steps.Add(WelcomeStep);
        steps.Add(FolderStep);
        steps.Add(LocalAiStep);
        steps.Add(AccessCodeStep);
        steps.Add(TwitchStep);
        steps.Add(SongRequestsStep);
        steps.Add(TikTokStep);
        steps.Add(FinishStep);

        body.TabIndex = 0;
        btnBack.TabIndex = 1;
        btnNext.TabIndex = 2;
        btnSkip.TabIndex = 3;

        // Never leave the form taller than the screen it opens on.
        Shown += (s, e) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            if (Height > area.Height) Height = Math.Max(MinimumSize.Height, area.Height - 8);
        };

        // Startup order matters. The payload is checked first and the form closes if it fails.
        // Only then is the installed copy detected, and that result decides which list of pages is
        // shown.
        Shown += (s, e) =>
        {
            Setup.Log("installer 1.0.1.98 started - api https://api.licence.example");
            string badPart;
            if (!Setup.PayloadOk(out badPart))
            {
                // Carriage returns and line feeds are flattened so the reason stays on one log
                // line. The message box shows it unchanged.
                Setup.Log("payload check failed: " + badPart.Replace("\r", " ").Replace("\n", " "));
                MessageBox.Show(
                    "This package is incomplete:\n\n" + badPart + "\n\nDownload the installer again.",
                    "Stream Aid setup", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                Close();
                return;
            }

            // What is already on this PC decides the first page. Nothing has been
            // copied yet, so refusing now loses nothing.
            found = Setup.DetectInstalled();
            if (previewPage >= 0)
            {
                // Opening one page on its own for a check. No installation has
                // run; this only makes the page render, so a mistake shows here.
                found = new Setup.Found();  // Normal, so the page is reachable
                mode = Mode.Normal;
                if (previewDir.Length > 0) Setup.InstallDir = previewDir;
                if (previewData.Length > 0) Setup.DataDir = previewData;
                // Clamped into range. For example, a preview page of 20 with eight pages opens
                // page index 7, the finish page.
                step = Math.Max(0, Math.Min(steps.Count - 1, previewPage));
                ShowStep();
                return;
            }
            if (found.Kind == Setup.Kind.Newer) mode = Mode.Newer;
            else if (found.Kind == Setup.Kind.Same) mode = Mode.SameVersion;

            // Newer and SameVersion get one page each, so `step` stays 0 and NextStep never
            // advances it. Those modes handle the button themselves.
            if (mode != Mode.Normal)
            {
                steps.Clear();
                if (mode == Mode.Newer) steps.Add(NewerStep); else steps.Add(SameStep);
                // Repair copies into the folder this copy is in, never a new one.
                Setup.InstallDir = found.Folder;
            }
            else if (found.Kind == Setup.Kind.Update || found.Kind == Setup.Kind.Unreadable)
            {
                // An update keeps the folder this copy is in - moving it would
                // strand the uninstall entry and the key the user already has.
                Setup.InstallDir = found.Folder;

                // An update has nothing to set up all over again, so only the
                // welcome, folder and finish pages stay.
                steps.Clear();
                steps.Add(WelcomeStep);
                steps.Add(FolderStep);
                steps.Add(FinishStep);
            }
            ShowStep();
        };
    }

    /// <summary>
    /// Escape is always consumed, even while busy, so it never reaches the form's default handling.
    /// Otherwise, in order, it closes the Repair or downgrade page, presses Skip if shown, or steps
    /// back.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes a stopped setup, otherwise it skips or steps back.
        if (keyData == Keys.Escape)
        {
            if (!busy)
            {
                if (mode != Mode.Normal) { Close(); return true; }
                if (btnSkip.Visible && btnSkip.Enabled) { SkipStep(); return true; }
                if (btnBack.Visible && btnBack.Enabled) { GoBack(); return true; }
            }
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void StyleQuietButton(Button b)
    {
        if (b == null) return;
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Quiet;
        b.ForeColor = Ink;
        b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = Border;
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Walks the whole control tree, so buttons nested inside row panels (Change..., Paste, Check
    /// again) get the same quiet style as those placed on the page directly.
    /// </summary>
    void StylePageButtons(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            var b = c as Button;
            if (b != null) StyleQuietButton(b);
            if (c.HasChildren) StylePageButtons(c);
        }
    }

    /// <summary>
    /// Does nothing outside the normal flow. The problem text is cleared so a folder error does not
    /// show again when the folder page is rebuilt later.
    /// </summary>
    void GoBack()
    {
        if (busy || mode != Mode.Normal) return;
        folderProblemText = "";
        if (step > 0)
        {
            step--;
            ShowStep();
        }
        else if (retry)
        {
            // The very first page leaves the Welcome step behind when it fails,
            // so there has to be some way back to it without closing.
            retry = false;
            step = 0;
            ShowStep();
        }
    }

    // ------------------------------------------------------------------

    // Shows one page and only one. Any control left over from an earlier page
    // is removed first.
    void ShowStep()
    {
        retry = false;
        busy = false;
        this.Cursor = Cursors.Default;
        body.SuspendLayout();
        // The old controls are copied out before clearing, because Clear only detaches them. Each
        // one is then disposed, releasing handles and any images they hold.
        var old = new Control[body.Controls.Count];
        body.Controls.CopyTo(old, 0);
        body.Controls.Clear();
        foreach (var c in old) c.Dispose();

        // Builds the page fresh each time. Values typed on it are therefore lost when leaving,
        // unless NextStep, SkipStep or an event handler has already stored them.
        var page = steps[step]();
        StylePageButtons(page);
        page.Dock = DockStyle.Top;
        body.Controls.Add(page);
        // Scroll reset to the top so a long page that was scrolled down does not open midway.
        body.AutoScrollPosition = new Point(0, 0);
        body.ResumeLayout();

        // The AI check runs only on the third page of the full list. In the update list that index
        // is the finish page, which has no status labels.
        if (mode == Mode.Normal && !IsUpdating() && step == 2) CheckAi();

        if (mode == Mode.Normal) Footer("Step " + (step + 1) + " of " + steps.Count);
        else if (mode == Mode.Newer) Footer("Setup stopped before anything was copied.");
        else Footer("Your settings, licence and saved questions are kept.");
        UpdateNav();
        Setup.Log("page " + (step + 1) + " shown");

        // The song-request page never takes focus in a text box, so Enter goes to Save and next.
        // Other pages focus their first editable text box.
        var first = step == 5 ? null : FirstInput(page);
        if (first != null) first.Focus(); else btnNext.Focus();
    }

    /// <summary>
    /// Depth-first search through nested panels for the first enabled, visible and editable text
    /// box. It returns null when the page has none, like the read-only folder box on an update.
    /// </summary>
    static Control FirstInput(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            var t = c as TextBox;
            if (t != null && t.Enabled && t.Visible && !t.ReadOnly) return t;
            var found = FirstInput(c);
            if (found != null) return found;
        }
        return null;
    }

    bool IsUpdating()
    {
        // A copy that could not be read is still Stream Aid: an update keeps the
        // folder, the settings and the thing the user already activated.
        return found != null
            && (found.Kind == Setup.Kind.Update || found.Kind == Setup.Kind.Unreadable);
    }

    /// <summary>
    /// The last page is tested first, so a shorter list (the three-page update) still ends on
    /// "Finish" whatever its index.
    /// </summary>
    string MainAction()
    {
        if (step == steps.Count - 1) return "Finish";
        switch (step)
        {
            case 0: return "Continue";
            case 1: return IsUpdating() ? "Update" : "Install";
            case 3: return "Save code";
            case 5: return "Save and next";
            default: return "Next";
        }
    }

    /// <summary>
    /// Only the access-code and song-request pages in the full list offer Skip. In the update list
    /// those indices are never reached.
    /// </summary>
    bool CanSkip()
    {
        return step == 3 || step == 5;
    }

    /// <summary>
    /// Back shows on any page after the first, or on the first while retrying. Skip, Next and the
    /// secondary button are all disabled while busy, and Skip is hidden outside the normal flow.
    /// </summary>
    void UpdateNav()
    {
        bool normal = mode == Mode.Normal;
        bool canBack = normal && (step > 0 || retry);
        btnBack.Visible = canBack;
        btnBack.Enabled = canBack && !busy;
        btnSkip.Visible = normal && CanSkip();
        btnSkip.Enabled = !busy;
        btnNext.Enabled = !busy;
        if (mode == Mode.Newer)
        {
            btnNext.Text = busy ? busyLabel : "Close";
            btnSecondary.Visible = false;
        }
        else if (mode == Mode.SameVersion)
        {
            btnNext.Text = busy ? busyLabel : (repaired ? "Close" : "Repair");
            btnSecondary.Visible = !busy && !repaired;
            btnSecondary.Text = "Close";
        }
        else
        {
            btnNext.Text = busy ? busyLabel : (retry ? "Retry" : MainAction());
            btnSecondary.Visible = false;
        }
        btnSecondary.Enabled = !busy;
        // Button widths follow their text. For example, if "Save and next" measures 90 pixels,
        // Next becomes max(118, 90 + 30) = 120.
        btnNext.Width = Math.Max(ButtonWidth, TextRenderer.MeasureText(btnNext.Text, btnNext.Font).Width + 30);
        btnSkip.Width = Math.Max(140, TextRenderer.MeasureText(btnSkip.Text, btnSkip.Font).Width + 26);
        btnBack.Width = Math.Max(90, TextRenderer.MeasureText(btnBack.Text, btnBack.Font).Width + 26);
        btnSecondary.Width = Math.Max(90, TextRenderer.MeasureText(btnSecondary.Text, btnSecondary.Font).Width + 26);
        AcceptButton = btnNext;
        // The footer lays its buttons out again, so they stay in line whichever
        // of them are showing.
        if (btnNext.Parent != null) btnNext.Parent.PerformLayout();
    }

    // Why the folder cannot be used, shown on the page itself above the buttons
    // rather than only in the footer.
    Label folderProblem;
    string folderProblemText = "";

    /// <summary>
    /// Guarded so that background callbacks arriving after the form has closed do not touch a
    /// disposed label.
    /// </summary>
    void Footer(string text)
    {
        if (footerNote != null && !footerNote.IsDisposed) footerNote.Text = text;
    }

    // Disables everything while a slow step runs, so a second click cannot
    // start the copy or the download twice.
    void SetBusy(bool on, string label)
    {
        busy = on;
        busyLabel = label == null ? "" : label;
        Cursor = on ? Cursors.WaitCursor : Cursors.Default;
        UpdateNav();
    }

    // ------------------------------------------------------------------
    // Moving between pages

    void NextStep()
    {
        // Newer mode only offers Close. SameVersion uses Next first as Repair, then as Close once
        // `repaired` is set.
        if (busy) return;

        if (mode == Mode.Newer) { Setup.Log("newer-copy warning closed without starting anything"); Close(); return; }
        if (mode == Mode.SameVersion)
        {
            if (repaired) Close(); else RepairNow();
            return;
        }

        if (step == 1)
        {
            // No copy is made when the files already went to this same folder earlier in this run.
            // Pressing Back and then Install again without changing the folder moves on without
            // copying twice.
            bool needsCopy = !installed || !Setup.SamePath(installedTo, Setup.InstallDir);
            if (needsCopy)
            {
                if (!InstallNow())
                {
                    // InstallNow shows its own reason when there is one. Only
                    // offer Retry when there is not one to show, so the button
                    // never reads "Retry" with nothing above it to retry.
                    if (folderProblemText.Length == 0) { retry = true; UpdateNav(); }
                    return;
                }
            }
        }
        if (step == 3)
        {
            // An empty field clears any code kept from an earlier visit. A typed code must pass
            // IsLicenceKey before it is saved and the page is left.
            string typed = keyBox != null ? keyBox.Text.Trim() : "";
            if (typed.Length > 0)
            {
                if (!IsLicenceKey(typed))
                {
                    Footer("That access code does not look right yet.");
                    MessageBox.Show("That does not look like a code. It should look like SB-XXXX-XXXX-XXXX-XXXX.",
                        "Access code", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    if (keyBox != null) keyBox.Focus();
                    return;
                }
                accessKey = typed;
                SavePendingKey(typed);
                Setup.Log("access code entered (protected pending-license.txt kept for the app to activate)");
            }
            else accessKey = "";
        }
        if (step == 5)
        {
            // Saved only when the field is not empty. Leaving it empty does not remove a
            // pending-spotify.txt written on an earlier pass.
            spotifyClientId = spotifyBox != null ? spotifyBox.Text.Trim() : "";
            if (spotifyClientId.Length > 0) SavePendingSpotify(spotifyClientId);
            Setup.Log("song requests: " + (spotifyClientId.Length > 0 ? "client id saved" : "skipped"));
        }
        if (step == 6)
        {
            // On the TikTok page, Next always writes what the box holds. An empty box deletes any
            // saved username, so clearing the box and pressing Next removes it.
            string handle = tikBox != null ? (tikBox.Text ?? "").Trim().TrimStart('@') : "";
            SavePendingTikTok(handle);
            Setup.Log("TikTok username " + (handle.Length > 0 ? "saved on Next" : "cleared on Next"));
        }
        if (step == steps.Count - 1)
        {
            Finish();
            return;
        }
        // The folder problem belongs to the folder page only, so it is cleared before any other
        // page is shown.
        folderProblemText = "";
        step++;
        ShowStep();
    }

    void SkipStep()
    {
        if (busy || mode != Mode.Normal) return;
        // Skipping the access-code page keeps whatever was typed without running the shape check
        // that Next applies. An empty box leaves accessKey as it was.
        if (step == 3)
        {
            string typed = keyBox != null ? keyBox.Text.Trim() : "";
            if (typed.Length > 0)
            {
                accessKey = typed;
                SavePendingKey(typed);
                Setup.Log("access code saved when the page was skipped");
            }
        }
        Setup.Log("page " + (step + 1) + " skipped");
        folderProblemText = "";
        step++;
        ShowStep();
    }

    void SecondaryAction()
    {
        if (busy || mode == Mode.Normal) return;
        Close();
    }

    // What the user entered on the optional pages, shown on the last page.
    string accessKey = "";
    string spotifyClientId = "";

    // The outcome of the install: whether and where the files were copied.
    bool installed = false;
    string installedTo = "";
    Label keyStatus;
    TextBox keyBox;

    // The desktop icon choice from the folder page. On by default.
    CheckBox chkDesktopIcon;
    bool makeDesktopIcon = true;

    readonly AiSetup ai = new AiSetup();
    /// <summary>
    /// These controls belong to the AI page and are replaced each time it is rebuilt. CheckAi
    /// returns early while dotNetStatus is still null, meaning that page has not been built yet.
    /// </summary>
    Label dotNetStatus, ollamaStatus, modelStatus, aiHint;
    Button btnOllamaAction, btnDownloadModels;
    ProgressBar aiBar;
    /// <summary>
    /// Separate from `busy` so the AI page can tell its own downloads apart and refuse a second one
    /// while the worker runs.
    /// </summary>
    bool aiBusy;

    /// <summary>
    /// Set in the Shown handler before any page is drawn. The pages read Kind, Version and Folder
    /// from it without a null check, while IsUpdating checks for null.
    /// </summary>
    Setup.Found found;
    bool repaired = false;           // a Repair on this PC has finished
    CheckBox chkTwitchNow;
    TextBox spotifyBox, tikBox;

    // Copies the files in now, without leaving the folder step. Returns false
    // when it could not, which stays on the page for Retry (or gets Back).
    bool InstallNow()
    {
        // An empty or whitespace folder falls back to the default and is written back to
        // InstallDir, so the rest of the run uses the same path.
        string folder = (Setup.InstallDir ?? "").Trim();
        if (folder.Length == 0) folder = Setup.InstallDir = Product.DefaultInstallDir;
        bool updating = IsUpdating();
        string verb = updating ? "update" : "install";

        // a copy never becomes a different one behind the user's back
        if (updating && !Setup.SamePath(folder, found.Folder))
        {
            Setup.Log("update refused: " + folder + " is not the recorded folder " + found.Folder);
            folderProblemText = "Stream Aid is installed in \"" + found.Folder + "\", so an update has to go there.\r\n"
                + "Close this window and start the installer again if you need to move it.";
            ShowStep();
            Footer("The update has not started.");
            return false;
        }

        string folderProblem, folderDetail;
        if (!Setup.ValidateFolder(folder, out folderProblem, out folderDetail))
        {
            Setup.Log(verb + " stopped, the folder cannot be used: " + folder + " - " + Setup.OneLine(folderProblem));
            // The detail line is added only when there is one, so the red text is either one or
            // two lines.
            folderProblemText = folderProblem + (folderDetail.Length > 0 ? "\r\n" + folderDetail : "");
            // Rebuilt so the red problem text appears on the page. The Footer call comes
            // afterwards because ShowStep has just overwritten the footer with the step count.
            ShowStep();
            Footer(updating ? "The update has not started. Fix the folder above, then press Update." : "Nothing has been copied. Fix the folder above, then press Install.");
            return false;
        }
        folderProblemText = "";
        SetBusy(true, updating ? "Updating..." : "Installing...");
        Footer((updating ? "Updating Stream Aid in " : "Copying Stream Aid to ") + folder + " ...");
        // The copy runs on the UI thread, so this lets the busy button and footer text paint
        // before it blocks.
        Application.DoEvents();

        try
        {
            // The running app is closed before copying, so its files in the folder are not in use
            // while they are overwritten.
            Setup.CloseRunningApp(folder);
            Setup.CopyApp(folder);
            Directory.CreateDirectory(Setup.DataDir);
            // Start menu entry is always created; the desktop icon is the
            // checkbox on the folder page.
            Setup.MakeStartMenuShortcut(Path.Combine(folder, "StreamAid.exe"));
            // The Start menu shortcut is made on every install, the desktop one only when the box
            // on the folder page was left ticked. The uninstall entry is written last, after the
            // files it points to exist.
            if (makeDesktopIcon) Setup.MakeShortcut(Path.Combine(folder, "StreamAid.exe"));
            Setup.WriteUninstaller(folder);
            Setup.Log((updating ? "updated to " : "installed ") + "1.0.1.98 in " + folder + " (desktop icon: " + makeDesktopIcon + ")");
            // Set only after every step succeeded. A failure part way leaves `installed` false, so
            // the next Next tries the whole copy again.
            installed = true;
            installedTo = folder;
            return true;
        }
        catch (Exception ex)
        {
            Setup.Log(verb + " failed: " + ex.Message);
            Footer("The setup did not finish. Press Retry, or Back to choose another folder.");
            MessageBox.Show(
                "The setup did not finish.\r\n\r\nThis may be a file-copy or uninstall-registration problem. Close Stream Aid if it is open, then press Retry. If it keeps failing, press Back to choose another folder.",
                "Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    void RepairNow()
    {
        // Same folder, no new one: a repair never spreads the program across two.
        string folder = (found.Folder ?? "").Trim();
        // If the recorded folder is empty, the current InstallDir is used. Either way InstallDir
        // ends up as the folder that was repaired, so Finish-related code sees the same path.
        if (folder.Length == 0) folder = Setup.InstallDir;
        Setup.InstallDir = folder;

        string problem, detail;
        if (!Setup.ValidateFolder(folder, out problem, out detail))
        {
            Setup.Log("repair stopped, the folder cannot be used: " + folder + " - " + Setup.OneLine(problem));
            folderProblemText = problem + (detail.Length > 0 ? "\r\n" + detail : "");
            ShowStep();
            Footer("Nothing was changed. Fix the folder above, then press Repair.");
            return;
        }
        folderProblemText = "";
        SetBusy(true, "Repairing...");
        Footer("Copying the program files back to " + folder + " ...");
        Application.DoEvents();
        // The page is rebuilt only after the finally block has cleared busy. ShowStep then redraws
        // with the success text and UpdateNav turns Repair into Close.
        bool done = false;
        try
        {
            Setup.CloseRunningApp(folder);
            Setup.CopyApp(folder);
            Directory.CreateDirectory(Setup.DataDir);
            // A repair makes no desktop shortcut, so one the user deleted stays deleted.
            Setup.MakeStartMenuShortcut(Path.Combine(folder, "StreamAid.exe"));
            Setup.WriteUninstaller(folder);
            Setup.Log("repaired 1.0.1.98 in " + folder + " (settings left alone)");
            done = true;
        }
        catch (Exception ex)
        {
            Setup.Log("repair failed: " + ex.Message);
            Footer("The repair did not finish. Press Repair to try again, or Close.");
            MessageBox.Show("The repair did not finish.\r\n\r\nThis may be a file-copy or uninstall-registration problem. Close Stream Aid if it is open, then press Repair again.",
                "Repair", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            SetBusy(false, null);
        }
        if (done)
        {
            repaired = true;
            ShowStep();
            Footer("Stream Aid has been repaired. Your settings were kept.");
        }
    }

    // Codes look like SB-XXXX-XXXX-XXXX-XXXX; anything else only has to be long enough.
    static bool IsLicenceKey(string key)
    {
        string k = key.Trim().ToUpperInvariant();
        if (!k.StartsWith("SB-")) return k.Length >= 12;
        string[] parts = k.Split('-');
        return parts.Length == 5 && parts[1].Length >= 4 && parts[2].Length >= 4 && parts[3].Length >= 4 && parts[4].Length >= 4;
    }

    // Only ever writes into pending-*.txt. Roaming settings.json is left to the app.
    static void SavePendingKey(string key)
    {
        try
        {
            Directory.CreateDirectory(Setup.DataDir);
            PendingSecret.Write(Path.Combine(Setup.DataDir, "pending-license.txt"), key.Trim());
            File.WriteAllText(Path.Combine(Setup.DataDir, "pending-server.txt"), Setup.LicenceServer + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Written as UTF-8 without a byte-order mark, with a trailing newline.
    /// </summary>
    static void SavePendingSpotify(string clientId)
    {
        try
        {
            Directory.CreateDirectory(Setup.DataDir);
            File.WriteAllText(Path.Combine(Setup.DataDir, "pending-spotify.txt"), clientId.Trim() + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Building blocks for the pages

    Panel StartPage(string title, string hint, out int y)
    {
        var page = new Panel { BackColor = Color.White };
        var heading = new Label { Text = title, Left = 0, Top = 0, AutoSize = true, Font = fontTitle, ForeColor = Ink };
        page.Controls.Add(heading);
        var sub = new Label { Text = hint, Left = 0, Width = ContentWidth, AutoSize = false, Font = fontBody, ForeColor = Muted };
        Fit(sub);
        sub.Top = heading.Bottom + 4;
        page.Controls.Add(sub);
        y = sub.Bottom + 22;
        return page;
    }

    /// <summary>
    /// Returns the bottom of the placed control. Callers add their own spacing to it before placing
    /// the next one.
    /// </summary>
    int Place(Panel page, Control c, int y, int gap)
    {
        c.Left = 0;
        c.Top = y + gap;
        page.Controls.Add(c);
        return c.Bottom;
    }

    /// <summary>
    /// The page is docked to the top and does not size itself, so its height is set to the lowest
    /// child plus 10. Without this the body would not scroll to the last line.
    /// </summary>
    Panel FinishPage(Panel page)
    {
        int bottom = 0;
        foreach (Control c in page.Controls) bottom = Math.Max(bottom, c.Bottom);
        page.Height = bottom + 10;
        return page;
    }

    /// <summary>
    /// Measures the text wrapped to the label's width and sizes the height to fit. For example, two
    /// wrapped lines at a 17-pixel font give max(21, 34 + 6) = 40.
    /// </summary>
    static void Fit(Label l)
    {
        Size fit = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 0), TextFormatFlags.WordBreak);
        l.Height = Math.Max(l.Font.Height + 4, fit.Height + 6);
    }

    Label Para(string text)
    {
        var l = new Label { Text = text, Width = ContentWidth, AutoSize = false, Font = fontBody, ForeColor = BodyInk };
        Fit(l);
        return l;
    }

    Label Sub(string text)
    {
        return new Label { Text = text, AutoSize = true, Font = fontSub, ForeColor = Ink };
    }

    Label Note(string text)
    {
        var l = new Label { Text = text, Width = ContentWidth, AutoSize = false, Font = fontNote, ForeColor = Muted };
        Fit(l);
        return l;
    }

    Label Problem(string text)
    {
        var l = new Label { Text = text, Width = ContentWidth, AutoSize = false, Font = fontBody, ForeColor = Bad };
        Fit(l);
        return l;
    }

    Label NextLine(string text)
    {
        var l = new Label { Text = text, Width = ContentWidth, AutoSize = false, Font = fontNote, ForeColor = NextInk };
        Fit(l);
        return l;
    }

    Label Steps(string text)
    {
        var l = new Label { Text = text, Width = ContentWidth, AutoSize = false, Font = fontBody, ForeColor = BodyInk };
        Fit(l);
        return l;
    }

    /// <summary>
    /// With an action button the status is shortened from 580 to 452 pixels. It then ends at 176 +
    /// 452 = 628, just before the button at 638.
    /// </summary>
    Panel StatusRow(string name, Label status, Button action = null)
    {
        var row = new Panel { Width = ContentWidth, Height = 30 };
        row.Controls.Add(new Label { Text = name, Left = 0, Top = 5, Width = 170, Height = 22, Font = fontBodyBold, ForeColor = Ink });
        status.Left = 176;
        status.Top = 3;
        status.Width = 580 - (action == null ? 0 : 128);
        status.Height = 24;
        status.AutoSize = false;
        status.Font = fontBodyBold;
        status.TextAlign = ContentAlignment.MiddleLeft;
        row.Controls.Add(status);
        if (action != null)
        {
            action.Left = 638;
            action.Top = 1;
            action.Width = ButtonWidth;
            action.Height = 28;
            action.Font = fontNote;
            row.Controls.Add(action);
        }
        return row;
    }

    Panel Fact(string name, Label value)
    {
        var row = new Panel { Width = ContentWidth, Height = 24 };
        row.Controls.Add(new Label { Text = name, Left = 0, Top = 3, Width = 170, Height = 20, Font = fontBody, ForeColor = Muted });
        value.Left = 176;
        value.Top = 3;
        value.Width = 580;
        value.Height = 20;
        value.AutoSize = false;
        value.Font = fontBody;
        value.TextAlign = ContentAlignment.MiddleLeft;
        row.Controls.Add(value);
        return row;
    }

    static Label Value(string text, Color colour)
    {
        return new Label { Text = text, ForeColor = colour };
    }

    // A copy that is already here cannot be replaced by an older one: Windows
    // treats the uninstall entry as the same program and the older files would
    // win. This page stops the install before a single file moves.
    // The page drawn when a downgrade would be happening.
    Panel NewerStep()
    {
        int y;
        Panel page = StartPage("A newer Stream Aid is already on this PC",
            "Setup has stopped, so this older installer cannot replace the newer copy.", out y);
        y = Place(page, Para("This PC already has Stream Aid " + found.Version + ", which is newer than this installer (1.0.1.98). Installing this would downgrade it, so it has been stopped."), y, 0) + 14;
        y = Place(page, Para("The newer copy is in " + found.Folder + "."), y, 0) + 18;
        y = Place(page, Fact("Version on this PC", Value(found.Version, BodyInk)), y, 0) + 4;
        y = Place(page, Fact("Version in this installer", Value("1.0.1.98", BodyInk)), y, 0) + 20;
        y = Place(page, Para("Nothing on this PC has been changed. If you want to move to an older version on purpose, uninstall Stream Aid in Windows Settings > Apps first, then run this installer again."),
            y, 0) + 14;
        y = Place(page, NextLine("Press Close to leave things exactly as they are."),
            y, 0);
        return FinishPage(page);
    }

    /// <summary>
    /// Built twice: once before the repair and once after, when `repaired` swaps the subtitle, adds
    /// the success line and rewrites the button help.
    /// </summary>
    Panel SameStep()
    {
        int y;
        Panel page = StartPage("Stream Aid is already installed",
            repaired
                ? "The repair has finished."
                : "Nothing needs installing. You can repair it or close this window.", out y);
        y = Place(page, Para("Stream Aid " + found.Version + " is already installed on this PC."), y, 0) + 8;
        y = Place(page, Para("It is in " + found.Folder + "."), y, 0) + 16;
        if (repaired)
        {
            var done = Para("Stream Aid has been repaired. The program files were copied over the same folder, and your settings, licence and saved questions were kept.");
            done.ForeColor = Good;
            y = Place(page, done, y, 0) + 16;
        }
        // A folder the repair could not use is shown here, written by RepairNow just before it
        // rebuilt this page.
        if (folderProblemText.Length > 0)
        {
            folderProblem = Problem(folderProblemText);
            y = Place(page, folderProblem, y, 0) + 14;
        }
        y = Place(page, Sub("What the buttons do"), y, 0) + 8;
        y = Place(page, Steps(repaired
            ? "Close     leaves Stream Aid as it is now, with the program files in place."
            : "Repair    copies the program files over the same folder. Your settings, licence and saved questions are kept.\r\nClose     leaves everything exactly as it is."), y, 0) + 16;
        y = Place(page, Note(repaired
            ? "Press Close to finish."
            : "Press Repair if something is not working, or Close to carry on with the copy that is here."), y, 0);
        return FinishPage(page);
    }

    // ------------------------------------------------------------------
    // Pages

    Panel WelcomeStep()
    {
        int y;
        // An unreadable copy has no version to show, so its subtitle leaves the number out.
        bool updating = IsUpdating();
        Panel page = StartPage(
            "Welcome to Stream Aid",
            updating
                ? (found.Kind == Setup.Kind.Unreadable
                    ? "A copy of Stream Aid is already on this PC. This installer updates it and keeps everything you have set up."
                    : "This PC has Stream Aid " + found.Version + ". This installer updates it to 1.0.1.98 and keeps everything you have set up.")
                : "This sets Stream Aid up on this PC. The optional steps can be done later, inside the app.", out y);
        y = Place(page, Para("Stream Aid answers your chat with AI, reads the answers out loud, saves clips and takes song requests, on Twitch and TikTok."), y, 0) + 20;
        y = Place(page, Sub("What this does"), y, 0) + 8;
        y = Place(page, Steps(
            "1.   " + (updating ? "Update the program on this PC" : "Install the program on this PC") + " - no admin password needed.\r\n"
            + "2.   Check this PC and set up the free local AI.\r\n"
            + "3.   Take your access code - optional.\r\n"
            + "4.   Set up Twitch, song requests and TikTok - all optional."), y, 0) + 20;
        y = Place(page, Para("Nothing is charged here. During setup and use, Stream Aid can connect to Ollama's download service, TikTok, Twitch, Spotify if enabled, the licence and update service, and cloud AI when enabled; cloud questions go to the AI provider. Support reports are sent only when you choose."), y, 0) + 22;
        y = Place(page, NextLine("Press Continue to begin. The next page shows where the files go."), y, 0);
        return FinishPage(page);
    }

    Panel FolderStep()
    {
        int y;
        bool updating = IsUpdating();
        Panel page = StartPage(
            updating ? "Where Stream Aid is" : "Where Stream Aid goes",
            updating
                ? (found.Kind == Setup.Kind.Unreadable
                    ? "A copy of Stream Aid is already on this PC. This update goes over it and keeps your settings."
                    : "Stream Aid " + found.Version + " is already on this PC. This update goes over it and keeps your settings.")
                : "It installs for this Windows account only, so Windows never asks for an admin password.", out y);
        y = Place(page, Sub("Program folder"), y, 0) + 8;

        // The box starts from InstallDir, so a path chosen earlier, or the recorded folder on an
        // update, is shown again when the page is rebuilt.
        var box = new TextBox
        {
            Left = 0,
            Top = 3,
            Width = updating ? ContentWidth : 628,
            Text = Setup.InstallDir,
            TabIndex = 0,
        };
        var row = new Panel { Width = ContentWidth, Height = 32 };
        row.Controls.Add(box);
        if (updating)
        {
            // The copy already on this PC decides where it goes - changing the
            // field would strand the uninstall entry and the key it points at.
            box.ReadOnly = true;
            box.BackColor = Color.FromArgb(242, 242, 246);
        }
        else
        {
            var choose = new Button
            {
                Text = "Change...",
                Left = box.Right + 10,
                Top = 1,
                Width = ButtonWidth,
                Height = 28,
                TabIndex = 1,
            };
            // The chosen folder gets a "Stream Aid" subfolder. Picking C:\Tools fills the box with
            // C:\Tools\Stream Aid.
            choose.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        box.Text = Path.Combine(dialog.SelectedPath, "Stream Aid");
                    }
                }
            };
            row.Controls.Add(choose);
            // Every edit goes straight into Setup.InstallDir, which InstallNow reads. Nothing else
            // copies the box into it.
            box.TextChanged += delegate
            {
                Setup.InstallDir = box.Text.Trim();
            };
        }
        y = Place(page, row, y, 0) + (updating ? 4 : 8);
        y = Place(page, Note("Keep the folder name ending in Stream Aid - the installer and app use that name to find each other."), y, 0) + 8;

        if (folderProblemText.Length > 0)
        {
            folderProblem = Problem(folderProblemText);
            y = Place(page, folderProblem, y, 0) + 12;
        }
        if (updating)
        {
            y = Place(page, Para(found.Kind == Setup.Kind.Unreadable
                ? "A copy of Stream Aid is already here; this update keeps the same folder and your settings."
                : "Stream Aid is already at " + found.Version + "; this update keeps the same folder and your settings."), y, 0) + 4;
            y = Place(page, Note("The folder cannot be changed here: an update always goes over the copy that is on this PC."), y, 0) + 6;
            y = Place(page, Note("Your settings and access code are kept separately, so reinstalling won't lose them."), y, 0) + 20;
        }
        else
        {
            y = Place(page, Note("Your settings and access code are kept separately, so reinstalling won't lose them."), y, 0) + 22;
        }

        // Starts from the saved choice, so going Back and forward keeps it. The handler copies
        // each change into makeDesktopIcon, which InstallNow reads.
        chkDesktopIcon = new CheckBox
        {
            Text = "Create a desktop shortcut",
            AutoSize = true,
            Checked = makeDesktopIcon,
            Font = fontBody,
            ForeColor = BodyInk,
            TabIndex = 2,
        };
        chkDesktopIcon.CheckedChanged += delegate { makeDesktopIcon = chkDesktopIcon.Checked; };
        y = Place(page, chkDesktopIcon, y, 0) + 6;
        y = Place(page, Note("A Start menu entry is always created, so Stream Aid is easy to find later."), y, 0) + 22;
        y = Place(page, NextLine(updating ? "Press Update to copy the new version over the old one. Your settings are kept." : "Press Install to copy the files, then check this PC and set up the free AI."), y, 0);
        return FinishPage(page);
    }

    // Checks .NET, Ollama and the AI models, and offers a button for each
    // thing that is missing.
    Panel LocalAiStep()
    {
        int y;
        Panel page = StartPage(
            "Check this PC and set up the free AI",
            "The AI writes its answers on this PC, so they cost nothing and keep working offline. Ollama is about 1.7 GB and the models about 2.9 GB, downloaded once.",
            out y);

        // These status labels are given their text and colour by CheckAi, which ShowStep calls
        // right after this page is built.
        dotNetStatus = new Label();
        y = Place(page, StatusRow(".NET Framework", dotNetStatus), y, 0) + 12;

        ollamaStatus = new Label();
        btnOllamaAction = new Button { Text = "Install Ollama" };
        btnOllamaAction.Click += delegate { OllamaAction(); };
        y = Place(page, StatusRow("Ollama", ollamaStatus, btnOllamaAction), y, 0) + 12;

        modelStatus = new Label();
        btnDownloadModels = new Button { Text = "Download the AI" };
        btnDownloadModels.Click += delegate { StartAiSetup(); };
        y = Place(page, StatusRow("AI models", modelStatus, btnDownloadModels), y, 0) + 14;

        // Progress and detail lines. Hidden until something is actually running.
        aiBar = new ProgressBar
        {
            Left = 0,
            Top = y,
            Width = ContentWidth,
            Height = 16,
            Visible = false,
        };
        page.Controls.Add(aiBar);
        y = aiBar.Bottom + 8;

        aiHint = new Label { Left = 0, Top = y, Width = ContentWidth, Height = 38, AutoSize = false, Font = fontNote, ForeColor = Muted };
        page.Controls.Add(aiHint);
        y = aiHint.Bottom + 6;

        var refresh = new Button { Text = "Check again", Left = 0, Top = 1, Width = 120, Height = 30, TabIndex = 2 };
        refresh.Click += delegate { CheckAi(); };
        var log = new Button { Text = "Open setup log", Left = 130, Top = 1, Width = 140, Height = 30, TabIndex = 3 };
        log.Click += delegate { Setup.OpenLog(); };
        var actions = new Panel { Width = ContentWidth, Height = MarginLeft };
        actions.Controls.Add(refresh);
        actions.Controls.Add(log);
        y = Place(page, actions, y, 0) + 18;

        y = Place(page, Note("Nothing here is compulsory. With an access code the answers come from the cloud. If the AI stops working, open Help > AI setup / repair in Stream Aid."), y, 0) + 12;
        y = Place(page, NextLine("Press Next when it says the AI is ready."), y, 0);
        return FinishPage(page);
    }

    // Starts Ollama, or installs it with the one button. The download takes a
    // while, so it runs off the UI thread and reports its percentage back.
    void OllamaAction()
    {
        if (aiBusy) return;
        if (AiSetup.FindOllamaExe().Length > 0)
        {
            SetBusy(true, "Starting...");
            Footer("Starting Ollama...");
            string err;
            bool ok = ai.StartOllama(out err);
            Setup.Log("start ollama: " + ok + " " + err);
            SetBusy(false, null);
            // Shows whatever StartOllama put in `err`, which may be an empty line after a
            // successful start.
            Footer(err);
            CheckAi();
            return;
        }

        DialogResult go = MessageBox.Show(
            "This downloads the official Ollama setup program from ollama.com. It is about 1.7 GB, so it can take a while.\r\n\r\nThe setup program then runs by itself. Windows may ask for permission - choose Yes.\r\n\r\nInstall Ollama now?",
            "Install Ollama", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (go != DialogResult.Yes)
        {
            Footer("Ollama was not installed. You can try again at any time.");
            return;
        }

        // Both AI buttons are disabled here rather than through SetBusy, because SetBusy only
        // touches the footer buttons.
        aiBusy = true;
        btnOllamaAction.Enabled = false;
        btnOllamaAction.Text = "Installing...";
        if (btnDownloadModels != null) btnDownloadModels.Enabled = false;
        if (aiBar != null)
        {
            aiBar.Value = 0;
            aiBar.Visible = true;
        }
        SetBusy(true, "Installing...");
        Footer("Downloading Ollama... 0%");
        Setup.Log("downloading the Ollama installer from https://ollama.com/download/OllamaSetup.exe");

        ThreadPool.QueueUserWorkItem(delegate
        {
            string err;
            bool ok = ai.InstallOllama(delegate(int pct, string status)
            {
                // Progress arrives on the worker thread and is handed to the UI thread.
                // BeginInvoke throws once the form's handle is gone, so that is caught and the
                // update dropped.
                try
                {
                    BeginInvoke(new Action(delegate { ShowOllamaProgress(pct, status); }));
                }
                catch { }
            }, out err);
            // Read on the worker after the call returns. It separates a failed download from an
            // install that failed after the download.
            bool broken = ai.LastDownloadFailed;
            Setup.Log("install ollama: " + ok + " " + (err ?? ""));
            try
            {
                BeginInvoke(new Action(delegate
                {
                    aiBusy = false;
                    if (btnOllamaAction != null) btnOllamaAction.Enabled = true;
                    if (btnDownloadModels != null) btnDownloadModels.Enabled = true;
                    if (aiBar != null) aiBar.Visible = false;
                    // Three outcomes: installed, download failed (the message box points to
                    // installing later) or setup failed (Retry is offered). Either failure ends
                    // with CheckAi, so the status rows show the real state.
                    if (ok)
                    {
                        Footer("Ollama is installed. Next: press Download the AI.");
                        if (aiBar != null) aiBar.Value = 100;
                    }
                    else if (broken)
                    {
                        Footer("Ollama is not installed. The download did not work.");
                        MessageBox.Show("The download did not work.\r\n\r\n" + err + "\r\n\r\nAfter setup you can install Ollama from its official website, then use Help > AI setup / repair in Stream Aid.", "Download did not work", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Footer("Ollama is not installed. You can try again after setup.");
                    }
                    else
                    {
                        Footer("Ollama was not installed. Press Retry to try again.");
                        MessageBox.Show("The setup did not finish.\r\n\r\n" + err, "Ollama was not installed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    SetBusy(false, null);
                    CheckAi();
                    // Set after CheckAi, which would otherwise put back "Install Ollama". It is
                    // skipped if CheckAi hid the button because Ollama turned out to be running.
                    if (!ok && btnOllamaAction != null && btnOllamaAction.Visible) btnOllamaAction.Text = "Retry";
                }));
            }
            catch { }
        });
    }

    /// <summary>
    /// A negative percent means the size is not known, so the bar animates instead. Known values
    /// are capped at 100, since a ProgressBar throws on values above its maximum.
    /// </summary>
    void ShowOllamaProgress(int percent, string status)
    {
        if (footerNote != null && !footerNote.IsDisposed)
        {
            Footer(percent >= 0 ? "Downloading Ollama... " + percent + "%" : "Downloading Ollama...");
        }
        if (aiBar == null || aiBar.IsDisposed) return;
        if (percent < 0)
        {
            if (aiBar.Style != ProgressBarStyle.Marquee)
            {
                aiBar.Style = ProgressBarStyle.Marquee;
                aiBar.MarqueeAnimationSpeed = 30;
            }
        }
        else
        {
            if (aiBar.Style != ProgressBarStyle.Blocks)
            {
                aiBar.Style = ProgressBarStyle.Blocks;
                aiBar.MarqueeAnimationSpeed = 0;
            }
            aiBar.Value = Math.Min(100, percent);
        }
    }

    /// <summary>
    /// Refreshes all three status rows and the hint from one Inspect call. It is skipped while an
    /// AI job runs, so the worker's progress text is not overwritten.
    /// </summary>
    void CheckAi()
    {
        if (dotNetStatus == null || aiBusy) return;
        AiSetup.State s = ai.Inspect();

        // The release number is read only for the log line when .NET is missing.
        int release = AiSetup.DotNetRelease();
        bool dotNetOk = AiSetup.DotNetOk();
        dotNetStatus.Text = dotNetOk ? "Ready" : "Needs a free Microsoft add-on";
        dotNetStatus.ForeColor = dotNetOk ? Good : Bad;
        if (!dotNetOk) Setup.Log(".NET Framework missing (release " + release + ")");

        if (s.OllamaRunning)
        {
            ollamaStatus.Text = "Installed and running";
            ollamaStatus.ForeColor = Good;
            btnOllamaAction.Visible = false;
        }
        else if (s.OllamaExe.Length > 0)
        {
            ollamaStatus.Text = "Installed, not running";
            ollamaStatus.ForeColor = Warn;
            btnOllamaAction.Text = "Start Ollama";
            btnOllamaAction.Visible = true;
        }
        else
        {
            ollamaStatus.Text = "Not installed";
            ollamaStatus.ForeColor = Bad;
            btnOllamaAction.Text = "Install Ollama";
            btnOllamaAction.Visible = true;
        }

        // Models need a running Ollama. When it is not running, the download button is hidden
        // rather than offered.
        if (s.ModelsReady)
        {
            modelStatus.Text = "Ready";
            modelStatus.ForeColor = Good;
            btnDownloadModels.Visible = false;
            if (aiBar != null) aiBar.Visible = false;
        }
        else if (!s.OllamaRunning)
        {
            modelStatus.Text = "Waiting for Ollama";
            modelStatus.ForeColor = Warn;
            btnDownloadModels.Visible = false;
        }
        else
        {
            modelStatus.Text = "Not downloaded";
            modelStatus.ForeColor = Warn;
            btnDownloadModels.Visible = true;
            btnDownloadModels.Text = "Download the AI";
        }

        // Size the download up front, so the line below can say whether the
        // machine has the room before the user spends an hour waiting.
        long ollamaNeed = (s.OllamaRunning || s.OllamaExe.Length > 0) ? 0L : 1835008000L; // 1.7 GiB, estimated
        // Bytes still to fetch for models not yet installed. It adds to the Ollama estimate for
        // the disk-space check below.
        long modelsNeed = s.MissingBytes;
        string hintText = "";
        bool warn = false;

        if (!dotNetOk)
        {
            hintText = "Stream Aid needs .NET Framework 4.8. After setup, install it from Microsoft's website, then open Help > AI setup / repair in the app.";
            warn = true;
        }
        else if (s.Ready)
        {
            hintText = "Everything the AI needs is on this PC.";
        }
        else
        {
            string what = "";
            if (ollamaNeed > 0 && modelsNeed > 0) what = "the Ollama setup program (" + AiSetup.SizeText(ollamaNeed)
                + ") and the AI models (" + AiSetup.SizeText(modelsNeed) + ")";
            else if (ollamaNeed > 0) what = "the Ollama setup program (" + AiSetup.SizeText(ollamaNeed) + ")";
            else if (modelsNeed > 0) what = "the AI models (" + AiSetup.SizeText(modelsNeed) + ")";

            if (ollamaNeed > 0)
                hintText = "To download: " + what + ". Ollama has to be installed and running before the models can follow.";
            else if (!s.OllamaRunning)
                hintText = "Ollama is installed but not running. Press Start Ollama" + (what.Length > 0 ? ", then download " + what + "." : " and the AI is ready.");
            else
                hintText = "To download: " + what + ".";

            long need = ollamaNeed + modelsNeed;
            // A negative FreeBytes means free space is unknown, so no space line is added.
            // Otherwise 300 MiB of headroom is added. For example, 2 GiB to fetch needs 2.29 GiB;
            // with 1.5 GiB free the line reports it about 0.79 GiB short.
            if (need > 0 && s.FreeBytes >= 0)
            {
                long required = need + 300L * 1024 * 1024;
                if (s.FreeBytes < required) hintText += "  Only " + AiSetup.SizeText(s.FreeBytes) + " free - "
                    + AiSetup.SizeText(required) + " is needed, " + AiSetup.SizeText(required - s.FreeBytes) + " short.";
                else hintText += "  Free space: " + AiSetup.SizeText(s.FreeBytes) + ".";
            }
            warn = true;
        }

        if (aiHint != null && !aiHint.IsDisposed)
        {
            aiHint.Text = hintText;
            aiHint.ForeColor = warn ? Warn : Good;
        }
    }

    /// <summary>
    /// Pulls only the models that are missing, one after another, on a worker thread. It first
    /// checks that Ollama is running and that the drive has room.
    /// </summary>
    void StartAiSetup()
    {
        if (aiBusy) return;
        AiSetup.State s = ai.Inspect();

        if (!s.OllamaRunning)
        {
            Footer("Ollama must be running before the models can be downloaded.");
            return;
        }
        if (s.ModelsReady)
        {
            Footer("Both AI models are already installed.");
            CheckAi();
            return;
        }

        // The disk has to be checked here, where the user can still do something
        // about it, not a quarter of the way through a seventeen minute pull.
        long required = s.MissingBytes + 300L * 1024 * 1024;
        if (s.FreeBytes >= 0 && s.FreeBytes < required)
        {
            Footer("Not enough free disk space for the AI models.");
            MessageBox.Show("There is only " + AiSetup.SizeText(s.FreeBytes) + " free on the drive where Ollama keeps its models.\n\nAbout " + AiSetup.SizeText(required) + " is needed. Free some space and press Download the AI again.",
                "Not enough space", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        aiBusy = true;
        btnDownloadModels.Enabled = false;
        btnDownloadModels.Text = "Downloading...";
        if (aiBar != null)
        {
            aiBar.Value = 0;
            aiBar.Visible = true;
        }
        SetBusy(true, "Downloading...");
        Footer("Downloading the AI... 0%");

        // At most two entries. `count` says how many are filled, so a model that is already
        // installed is not pulled again.
        var need = new string[2];
        int count = 0;
        if (!s.MainInstalled) need[count++] = ai.MainModel;
        if (!s.StyleInstalled) need[count++] = ai.StyleModel;
        Setup.Log("model download starting: " + string.Join(", ", need));

        ThreadPool.QueueUserWorkItem(delegate
        {
            bool allOk = true;
            for (int i = 0; i < count; i++)
            {
                string model = need[i];
                // Each model fills half the bar. For example, the second model at 60% shows 50 +
                // 30 = 80. A single missing model only fills the bar up to 50.
                int basePct = i * 50; // two models, each counts for half the bar
                bool ok = ai.Pull(model, delegate(int pct, string status)
                {
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            Footer("Downloading the AI... " + (pct >= 0 ? pct + "%" : "starting") + "   (" + (i + 1) + " of " + count + ")");
                            if (modelStatus != null && !modelStatus.IsDisposed) modelStatus.Text = "Downloading " + (pct >= 0 ? pct + "%" : "...");
                            if (aiHint != null && !aiHint.IsDisposed) aiHint.Text = status + "  (" + model + ")";
                            if (aiBar != null && !aiBar.IsDisposed && pct >= 0) aiBar.Visible = true;
                            if (aiBar != null && !aiBar.IsDisposed && pct >= 0) aiBar.Value = Math.Min(100, basePct + pct / 2);
                        }));
                    }
                    catch { }
                });
                Setup.Log("model " + model + ": " + (ok ? "ok" : "failed"));
                // The first failed pull stops the loop, so a later model is not started after an
                // earlier one failed.
                if (!ok)
                {
                    allOk = false;
                    break;
                }
            }

            try
            {
                BeginInvoke(new Action(delegate
                {
                    aiBusy = false;
                    if (btnDownloadModels != null) btnDownloadModels.Enabled = true;
                    if (aiBar != null) aiBar.Visible = false;
                    SetBusy(false, null);
                    // CheckAi runs after aiBusy is cleared, because it refuses to run while aiBusy
                    // is set.
                    Footer(allOk ? "The AI is ready. Press Next." : "The download did not finish. Press Download the AI to try again.");
                    if (!allOk && btnDownloadModels != null) btnDownloadModels.Text = "Retry download";
                    CheckAi();
                }));
            }
            catch { }
        });
    }

    Panel AccessCodeStep()
    {
        int y;
        Panel page = StartPage(
            "Your access code",
            "Optional now. The code turns on cloud answers and gives you monthly credits.", out y);

        y = Place(page, Sub("Access code"), y, 0) + 8;

        // A fresh box each time the page is built, so a code entered earlier is not shown again
        // after Back. accessKey still holds it.
        keyBox = new TextBox
        {
            Left = 0,
            Top = 3,
            Width = 430,
            Font = new Font("Consolas", 12f),
            TabIndex = 0,
        };
        var paste = new Button { Text = "Paste", Left = keyBox.Right + 10, Top = 1, Width = 90, Height = 30, TabIndex = 1 };
        paste.Click += delegate
        {
            // Clipboard errors are ignored and the box is left as it was.
            try { keyBox.Text = Clipboard.GetText().Trim(); } catch { }
        };
        var row = new Panel { Width = ContentWidth, Height = 34 };
        row.Controls.Add(keyBox);
        row.Controls.Add(paste);
        y = Place(page, row, y, 0) + 6;

        y = Place(page, Note("It looks like  SB-XXXX-XXXX-XXXX-XXXX.  Stream Aid switches it on the first time it opens."), y, 0) + 4;
        keyStatus = new Label { Left = 0, Top = y, Width = ContentWidth, Height = 22, Font = fontNote, ForeColor = Muted, AutoSize = false };
        // Live hint only; it does not stop anything. Next runs the same IsLicenceKey check and
        // refuses a code that fails it.
        keyBox.TextChanged += delegate
        {
            string v = keyBox.Text.Trim();
            if (v.Length == 0)
            {
                keyStatus.Text = "";
            }
            else
            {
                bool looks = IsLicenceKey(v);
                keyStatus.Text = looks ? "That looks like a code." : "Not finished yet - it should look like SB-XXXX-XXXX-XXXX-XXXX.";
                keyStatus.ForeColor = looks ? Good : Warn;
            }
        };
        page.Controls.Add(keyStatus);
        y = keyStatus.Bottom + 10;

        y = Place(page, Note("A new monthly subscription code works on one computer; older codes may have different limits. If you move to a new computer, free a slot in the Subscription tab first."), y, 0) + 18;
        y = Place(page, NextLine("Press Save code. No code yet? Press Skip for now and add it later in the Subscription tab."), y, 0);
        return FinishPage(page);
    }

    Panel TwitchStep()
    {
        int y;
        Panel page = StartPage(
            "Twitch",
            "Optional. You sign in to Twitch once, inside Stream Aid - there is nothing to install on this page.", out y);
        y = Place(page, Steps("Twitch asks you to approve Stream Aid once, with a short code.\r\nTick the box below and Stream Aid starts the sign-in by itself when it opens."), y, 0) + 12;
        chkTwitchNow = new CheckBox
        {
            Text = "Sign in to Twitch when Stream Aid opens",
            AutoSize = true,
            Left = 0,
            Top = 0,
        };
        // Pre-check when Back restored a saved choice, so the last page stays accurate.
        bool was = false;
        // The box reflects whether the pending Twitch file already exists. It is set before the
        // handler is attached, so building the page does not write the file again.
        try { was = File.Exists(PendingTwitch.PathIn(Setup.DataDir)); } catch { }
        chkTwitchNow.Checked = was;
        // Each tick or untick writes straight away, independent of Next or Back.
        chkTwitchNow.CheckedChanged += delegate { SavePendingTwitch(chkTwitchNow.Checked); };
        y = Place(page, chkTwitchNow, y, 0) + 12;
        y = Place(page, Note("You can also do this later on the Platforms tab. TikTok is separate and comes two pages later."), y, 0) + 18;
        y = Place(page, NextLine("Press Next to carry on."), y, 0);
        return FinishPage(page);
    }

    // The wizard never holds Twitch OAuth or the like; only pending-twitch.txt.
    static void SavePendingTwitch(bool wanted)
    {
        try { PendingTwitch.Save(Setup.DataDir, wanted); } catch { }
    }

    Panel SongRequestsStep()
    {
        int y;
        Panel page = StartPage(
            "Song requests",
            "Optional. Viewers type your trigger command (the default is  !ai ) followed by  play <song>  and Stream Aid queues it in Spotify. This needs Spotify Premium and a free Spotify app of your own. You only need the Client ID; there is no secret to paste.", out y);

        // Three tabs with screenshots. The tab control is made as tall as the tallest tab's
        // content, so no tab needs its own scrollbar.
        TabControl tabs = new TabControl
        {
            Left = 0,
            Width = ContentWidth,
            TabIndex = 3,
        };
        int needed;
        int tabsHeight = 0;

        tabs.TabPages.Add(SpotifyStepPage(1, "Create the app",
            "Open the Spotify developer dashboard and log in with the Spotify account you stream from (it needs Premium).",
            "dashboard.png",
            "Click Create app, name it Stream Aid, description anything, then paste this exact Redirect URI:\n\nhttp://127.0.0.1:8888/callback\n\nIt must match exactly. Tick Web API, accept the terms and save. You only need the Client ID; there is no secret to paste.",
            out needed));
        tabsHeight = Math.Max(tabsHeight, needed);

        tabs.TabPages.Add(SpotifyStepPage(2, "The Client ID",
            "Open the app you just made and press Settings. Copy only the Client ID - it is the long code at the top.",
            "clientid.png",
            "Only the Client ID is needed. Paste it in the box below when you are done.",
            out needed));
        tabsHeight = Math.Max(tabsHeight, needed);

        tabs.TabPages.Add(SpotifyStepPage(3, "Connect",
            "In Stream Aid: Platforms tab > Spotify section > paste the Client ID > Connect Spotify. A browser window asks you to approve - press Agree.",
            "connect.png",
            "After that, viewers can type your trigger command (default  !ai ) followed by  play something sad  and the bot picks and plays a song.",
            out needed));
        tabsHeight = Math.Max(tabsHeight, needed);

        // 26 pixels are added to the tallest tab's content height to leave room for the tab
        // headers.
        tabs.Height = tabsHeight + 26;
        tabs.Top = y;
        page.Controls.Add(tabs);
        y = tabs.Bottom + 14;

        y = Place(page, Sub("Spotify Client ID"), y, 0) + 8;
        spotifyBox = new TextBox
        {
            Left = 0,
            Top = 2,
            Width = ContentWidth,
            Font = new Font("Consolas", 10f),
            TabIndex = 0,
        };
        var row = new Panel { Width = ContentWidth, Height = 32 };
        row.Controls.Add(spotifyBox);
        y = Place(page, row, y, 0) + 10;

        y = Place(page, Note("You only need the Client ID. There is no secret to paste. The Redirect URI must be exactly http://127.0.0.1:8888/callback and Web API must be ticked. You can paste it here, or leave it for later - the Platforms tab asks for it too."), y, 0) + 18;
        y = Place(page, NextLine("Press Save and next to keep it. No Spotify app yet? Press Skip for now - the same steps are in the app."), y, 0);
        return FinishPage(page);
    }

    TabPage SpotifyStepPage(int number, string title, string text, string picture, string more, out int needed)
    {
        var page = new TabPage("Step " + number + ": " + title)
        {
            BackColor = Color.White,
        };

        // Content is inset to 10 pixels on the left and made 24 narrower than the page row,
        // leaving margins on both sides inside the tab.
        int contentWidth = ContentWidth - 24;
        var description = new Label
        {
            Left = 10,
            Top = 10,
            Width = contentWidth,
            Text = text + "\n\n" + more,
            Font = fontNote,
            ForeColor = BodyInk,
            AutoSize = false,
        };
        Size fit = TextRenderer.MeasureText(description.Text, description.Font, new Size(description.Width, 0), TextFormatFlags.WordBreak);
        description.Height = fit.Height + 8;
        page.Controls.Add(description);
        int y = description.Bottom + 8;

        // No picture is shown when ImagePath returns null. The tab then holds only the text, and
        // `needed` ends just below it.
        string img = Setup.ImagePath(picture);
        if (img != null)
        {
            var image = Image.FromFile(img);
            // The picture panel keeps the image's aspect ratio at the tab's width, but is never
            // under 150. For example, a 1464 by 600 image in the 732-wide area gets 300.
            int panelHeight = Math.Max(150, (int)Math.Round(contentWidth * (double)image.Height / image.Width));
            var panel = new Panel
            {
                Left = 10,
                Top = y,
                Width = contentWidth,
                Height = panelHeight,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(250, 250, 252),
                Cursor = Cursors.Hand,
            };
            var pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                Image = image,
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand,
            };
            // Every clickable part opens the same file through a captured local.
            string big = img;
            pictureBox.Click += delegate { ShowPictureBig(big); };
            panel.Click += delegate { ShowPictureBig(big); };
            panel.Controls.Add(pictureBox);
            page.Controls.Add(panel);
            var caption = new Label
            {
                Left = 10,
                Top = y + panelHeight + 6,
                Width = contentWidth,
                Height = 16,
                Text = "Press the picture to see it full size.",
                Font = fontNote,
                ForeColor = Muted,
                AutoSize = false,
                Cursor = Cursors.Hand,
            };
            caption.Click += delegate { ShowPictureBig(big); };
            page.Controls.Add(caption);
            y = caption.Bottom + 10;
        }
        // Reported back so the caller can size the tab control to the tallest of the three tabs.
        needed = y;
        return page;
    }

    // Opens one picture at its own size, so the small screenshot on the Spotify
    // step can still be read. Escape or a click puts it back.
    void ShowPictureBig(string path)
    {
        try
        {
            using (var image = Image.FromFile(path))
            using (var window = new Form
            {
                Text = "Stream Aid setup - " + Path.GetFileNameWithoutExtension(path),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.FromArgb(24, 24, 28),
                MinimizeBox = false,
                ShowInTaskbar = true,
                KeyPreview = true,
            })
            {
                // Fits the window to 92% by 88% of the working area. For example, on a 1920 by
                // 1080 area, a 2400 by 1200 image scales by min(1766/2400, 950/1200) = 0.736, to
                // about 1765 by 882 plus the 24-pixel hint row.
                var area = Screen.FromControl(this).WorkingArea;
                int maxW = (int)(area.Width * 0.92);
                int maxH = (int)(area.Height * 0.88);
                double scale = Math.Min((double)maxW / image.Width, (double)maxH / image.Height);
                if (scale > 1) scale = 1; // never blow a small picture up past its own size

                var pb = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    Image = image,
                    SizeMode = PictureBoxSizeMode.Zoom,
                };
                var hint = new Label
                {
                    Dock = DockStyle.Bottom,
                    Height = 24,
                    Text = "Press Escape, or click the picture, to close.",
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.Gainsboro,
                };
                window.Controls.Add(pb);
                window.Controls.Add(hint);
                window.ClientSize = new Size((int)(image.Width * scale), (int)(image.Height * scale) + 24);
                pb.Click += delegate { window.Close(); };
                window.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) window.Close(); };
                // Modal, so the wizard waits. The using blocks dispose the window and image when
                // it closes.
                window.ShowDialog(this);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("The picture could not be opened.\n\n" + ex.Message,
                "Stream Aid setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    Panel TikTokStep()
    {
        int y;
        Panel page = StartPage(
            "TikTok",
            "Optional. Type your TikTok username. Stream Aid will start reading this chat when it opens; you can sign in later inside Stream Aid.", out y);

        y = Place(page, Sub("Your TikTok username"), y, 0) + 8;
        var row = new Panel { Width = ContentWidth, Height = 32 };
        tikBox = new TextBox
        {
            Left = 0,
            Top = 3,
            Width = 260,
            Font = new Font("Consolas", 10f),
            TabIndex = 0,
        };
        // The Save button writes the same file Next writes, so a user who saves and then clears
        // the box before Next ends with no file.
        var save = new Button { Text = "Save", Left = 272, Top = 1, Width = 90, Height = 28, TabIndex = 1 };
        save.Click += delegate
        {
            string h = (tikBox.Text ?? "").Trim().TrimStart('@');
            SavePendingTikTok(h);
            Footer(h.Length == 0 ? "TikTok username cleared." : "Username saved. Stream Aid will start reading this chat when it opens.");
            if (h.Length == 0) tikBox.Focus();
        };
        row.Controls.Add(tikBox);
        row.Controls.Add(save);
        y = Place(page, row, y, 0) + 10;

        y = Place(page, NextLine("Press Next to finish. You can change or remove this later in the Platforms tab."), y, 0);
        return FinishPage(page);
    }

    // Writes pending-tiktok.txt, or removes it when the field is cleared.
    static void SavePendingTikTok(string handle)
    {
        try
        {
            string file = Path.Combine(Setup.DataDir, "pending-tiktok.txt");
            string clean = (handle ?? "").Trim().TrimStart('@');
            if (clean.Length == 0)
            {
                if (File.Exists(file)) File.Delete(file);
                return;
            }
            Directory.CreateDirectory(Setup.DataDir);
            File.WriteAllText(file, clean + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    Panel FinishStep()
    {
        int y;
        Panel page = StartPage(IsUpdating() ? "Stream Aid is updated" : "All set",
            "Stream Aid opens when you press Finish.", out y);

        // Both results come from checking the disk at the moment the page is built, not from flags
        // recorded during the install.
        bool installedOk = File.Exists(Path.Combine(Setup.InstallDir, "StreamAid.exe"));
        bool desktopOk = File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Stream Aid.lnk"));

        y = Place(page, Sub("What happened"), y, 0) + 8;
        // Three cases: the shortcut exists; it was wanted but is missing; or the box was unticked.
        string desktopLine = desktopOk ? "Created"
            : (makeDesktopIcon ? "Could not be created" : "You chose not to add one");
        y = Place(page, Fact(IsUpdating() ? "Updated to" : "Installed to", Value(installedOk ? Setup.InstallDir : "The program did not copy. Press Back and press Install again.",
            installedOk ? BodyInk : Bad)), y, 0) + 4;
        y = Place(page, Fact("Desktop shortcut", Value(desktopLine, desktopOk ? Good : Muted)), y, 0) + 4;

        // Ready/Not ready is confirmed in the background; "Checking..." stands in until then.
        var aiValue = Value("Checking...", Muted);
        y = Place(page, Fact("Local AI", aiValue), y, 0) + 4;
        if (IsUpdating())
        {
            y = Place(page, Fact("Your settings", Value("Kept as they were - access code, Twitch, song requests and AI settings", Good)), y, 0) + 18;
        }
        else
        {
            y = Place(page, Fact("Access code",
                Value(accessKey.Length > 0 ? "Saved - Stream Aid activates it when it opens" : "Not entered - add it in the Subscription tab",
                    accessKey.Length > 0 ? Good : Muted)), y, 0) + 4;
            y = Place(page, Fact("Song requests",
                Value(spotifyClientId.Length > 0
                    ? "Client ID saved"
                    : "Not set up - the Platforms tab has the steps",
                    spotifyClientId.Length > 0 ? Good : Muted)), y, 0) + 18;
        }

        // Inspect can be slow, so it runs off the UI thread. The label may be disposed if the user
        // has moved away, which the callback checks before writing.
        ThreadPool.QueueUserWorkItem(delegate
        {
            AiSetup.State st;
            bool ready = false;
            string note = "";
            try
            {
                st = ai.Inspect();
                ready = st.Ready;
                if (!ready) note = "Not ready - open Help > AI setup / repair in Stream Aid";
            }
            catch { note = "Could not check"; }
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (aiValue.IsDisposed) return;
                    aiValue.Text = ready ? "Ready" : note;
                    aiValue.ForeColor = ready ? Good : Muted;
                }));
            }
            catch { }
        });

        y = Place(page, Sub("First, when it opens"), y, 0) + 8;
        string steps = IsUpdating()
            ? "1.   Test Chat: ask a question and see the reply.\r\n"
                + "2.   Platforms tab: check Twitch and Spotify still show Connected.\r\n"
                + "3.   Help menu: Check for updates and Uninstall live there."
            : "1.   Platforms tab: press Connect Twitch, paste the code it copies and approve it.\r\n"
                + "2.   " + (accessKey.Length > 0 ? "Subscription tab: check the code is active and see your credits." : "Subscription tab: paste your access code when you have one.") + "\r\n"
                + "3.   Test Chat: ask a question and see the reply.";
        y = Place(page, Steps(steps), y, 0) + 20;
        y = Place(page, Note("Updates and uninstall are in the Help menu.  Installed version 1.0.1.98."), y, 0) + 14;

        return FinishPage(page);
    }

    void Finish()
    {
        try
        {
            // Starts the installed program only if its file is there. The wizard closes either
            // way, including after a failed start.
            string exe = Path.Combine(Setup.InstallDir, "StreamAid.exe");
            if (File.Exists(exe))
            {
                Process.Start(exe);
            }
            else
            {
                MessageBox.Show("The program was not copied. Press Back and press Install again, or run the setup from the folder that contains app\\StreamAid.exe.",
                    "Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start Stream Aid: " + ex.Message, "Setup",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Close();
    }
}
