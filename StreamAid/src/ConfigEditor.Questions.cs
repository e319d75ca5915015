/*
 * Manages the Questions and Setup tabs of the settings window. The saved answer list lives in a
 * JSON file and is read fresh from disk before every add, remove or undo; it is rewritten whole,
 * and then RefreshQuestions reloads both lists. A read failure blocks every write, so a file that
 * will not parse is never replaced. The repeated-question list comes from a tab-separated counts
 * file in the same data folder. Layout work is coalesced through ScheduleQuestionsLayout and
 * skipped when the size has not changed. The Setup tab builds a status checklist and stores the
 * chosen settings folder in a setup file at a fixed location.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal partial class ConfigEditor : Form
{
    // Fast layout used only while the window border is being dragged; no full relayout.
    private void LayoutQuestionsQuick()
    {
        // Uses the same width rule as LayoutQuestions but skips measuring label heights and sizing
        // the list height, so dragging stays responsive.
        if (lvFaq == null || questionsFlow == null) return;
        FlowLayoutPanel body = questionsFlow;
        // The usable width leaves room for the panel padding, a vertical scroll bar and a 10 pixel
        // gap, so nothing is hidden when the scroll bar appears.
        int avail = body.ClientSize.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10;
        // Below 320 pixels nothing is resized, and controls keep their last widths.
        if (avail < 320) return;
        if (lvFaq.Parent == body)
        {
            lvFaq.Width = avail;
            // The question column gets 42% of the width and the answer column the rest less 26,
            // with an 80 pixel floor; for example, 700 gives 294 and 380.
            if (lvFaq.Columns.Count > 1) { lvFaq.Columns[0].Width = (int)(avail * 0.42); lvFaq.Columns[1].Width = Math.Max(80, avail - lvFaq.Columns[0].Width - 26); }
            int iw = Math.Max(160, avail - 100);
            if (txtNewQ != null) txtNewQ.Width = iw;
            if (txtNewA != null) txtNewA.Width = iw;
            if (lblFaqStatus != null) lblFaqStatus.Width = avail;
        }
        if (askedFlow != null && askedFlow.Dock == DockStyle.None) askedFlow.Width = avail;
        if (askedRows != null) askedRows.Width = avail;
    }

    private void ScheduleQuestionsLayout()
    {
        // Coalesces repeated requests, so a burst of resize events queues only one layout pass.
        if (questionsLayoutQueued) return;
        questionsLayoutQueued = true;
        try
        {
            // BeginInvoke needs a window handle; posting the call lets the pending resize finish
            // before layout runs.
            if (questionsTab != null && questionsTab.IsHandleCreated)
            {
                Action queued = delegate() { questionsLayoutQueued = false; LayoutQuestions(); };
                BeginInvoke(queued);
                return;
            }
        }
        catch { }
        // Runs at once when the handle does not exist yet or posting failed, and clears the flag
        // first so later requests are not blocked.
        questionsLayoutQueued = false;
        LayoutQuestions();
    }

    private void LayoutQuestions()
    {
        // The busy flag stops resize events raised by this method's own size changes from starting
        // a nested layout pass.
        if (lvFaq == null || questionsFlow == null || questionsLayoutBusy) return;
        FlowLayoutPanel body = questionsFlow;
        if (questionsResizeLive) { LayoutQuestionsQuick(); return; }
        // Skips the work when the list is already in the body and the client size matches the size
        // recorded by the last full pass.
        bool clean = lvFaq.Parent == body && body.ClientSize.Width == questionsLayoutWidth && body.ClientSize.Height == questionsLayoutHeight;
        if (clean) return;
        questionsLayoutBusy = true;
        body.SuspendLayout();
        try
        {
            int avail = body.ClientSize.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10;
            // Returning here still runs the finally block, which resumes layout, records the size
            // and clears the busy flag.
            if (avail < 320) return;
            bool faqInBody = lvFaq.Parent == body;
            if (faqInBody)
            {
                LayoutQuestionBody(body, avail);
                lvFaq.Width = avail;
                if (lvFaq.Columns.Count > 1) { lvFaq.Columns[0].Width = (int)(avail * 0.42); lvFaq.Columns[1].Width = Math.Max(80, avail - lvFaq.Columns[0].Width - 26); }
                int iw = Math.Max(160, avail - 100);
                if (txtNewQ != null) txtNewQ.Width = iw;
                if (txtNewA != null) txtNewA.Width = iw;
                if (lblFaqStatus != null) lblFaqStatus.Width = avail;
                // Adds up the heights and margins of every visible control except the list, so the
                // list can take what is left.
                int rowsH = body.Padding.Vertical; foreach (Control c in body.Controls) { if (c == lvFaq || !c.Visible) continue; rowsH += c.Height + c.Margin.Vertical; }
                // The list takes the remaining height, kept between 120 and 320; for example, a
                // 600 pixel body with 300 pixels of other rows gives 292.
                int lvH = Math.Max(120, Math.Min(320, body.ClientSize.Height - rowsH - 8));
                if (lvFaq.Height != lvH) lvFaq.Height = lvH;
                body.AutoScroll = true;
                int min = rowsH + lvH + 12;
                // A minimum scroll size is set only when the content is taller than the panel, and
                // zero turns it off otherwise.
                body.AutoScrollMinSize = new Size(0, min > body.ClientSize.Height ? min : 0);
            }
            else
            {
                // When the list has been moved out of the body, the editor's own layout handles it
                // instead.
                LayoutFaqEditor();
            }
            if (askedFlow != null)
            {
                if (askedFlow.Dock == DockStyle.None) askedFlow.Width = avail;
                LayoutQuestionBody(askedFlow, avail);
            }
            if (askedRows != null)
            {
                askedRows.Width = avail;
                foreach (Control row in askedRows.Controls)
                {
                    int right = avail;
                    foreach (Control c in row.Controls)
                    {
                        // Buttons are placed from the right edge leftwards in control order, each
                        // 8 pixels left of the one before and never left of 8 pixels. The wide
                        // label ends 8 pixels short of the row's buttons, which follow it.
                        if (c is Button) { c.Left = Math.Max(8, right - c.Width); right = Math.Max(0, c.Left - 8); }
                        else if (c is Label && c.Width > 60) c.Width = Math.Max(80, right - c.Left - 8 - row.Controls.OfType<Button>().Sum(b => b.Width + 8));
                    }
                }
            }
        }
        finally
        {
            // Recording the size after ResumeLayout is what lets the next call find the layout
            // clean and return early.
            body.ResumeLayout(true);
            questionsLayoutWidth = body.ClientSize.Width;
            questionsLayoutHeight = body.ClientSize.Height;
            questionsLayoutBusy = false;
        }
    }

    private void LayoutQuestionBody(FlowLayoutPanel body, int avail)
    {
        if (body == null) return;
        // Docked panels get their width from their parent, so only undocked ones are set.
        if (body.Dock == DockStyle.None) body.Width = avail;
        foreach (Control child in body.Controls)
        {
            Label lab = child as Label;
            // AutoSize labels size themselves; only fixed-size labels need a width and height set
            // here.
            if (lab == null || lab.AutoSize) continue;
            lab.Width = avail;
            // Text longer than 40 characters is measured with word wrap at the available width,
            // and the label height becomes that height plus 6, at least 20.
            if (lab.Text != null && lab.Text.Length > 40)
            {
                Size need = TextRenderer.MeasureText(lab.Text, lab.Font, new Size(avail, 4000), TextFormatFlags.WordBreak);
                lab.Height = Math.Max(20, need.Height + 6);
            }
        }
    }

    /// <summary>
    /// Builds a single-select, full-row details list in the theme colours; widths must have at
    /// least as many entries as columns.
    /// </summary>
    private static ListView MakeQuestionList(string[] columns, int[] widths)
    {
        ListView lv = new ListView();
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.MultiSelect = false;
        lv.HideSelection = false;
        lv.GridLines = false;
        lv.Font = Theme.BodyMain;
        lv.BackColor = Theme.Card;
        lv.ForeColor = Theme.Text;
        lv.BorderStyle = BorderStyle.FixedSingle;
        for (int i = 0; i < columns.Length; i++) lv.Columns.Add(columns[i], widths[i]);
        return lv;
    }

    private string QuestionsDataFolder()
    {
        // Environment variables in the folder text are expanded; an empty box falls back to the
        // Stream Aid folder under the roaming application data folder.
        string folder = Environment.ExpandEnvironmentVariables((txtDataDir != null ? txtDataDir.Text : "").Trim());
        if (folder.Length == 0) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
        return folder;
    }

    private string FaqFilePath()
    {
        string path = Environment.ExpandEnvironmentVariables((txtFaqFile != null ? txtFaqFile.Text : "").Trim());
        if (path.Length == 0) path = "faq.json";
        // A relative file name is resolved inside the data folder, so the default becomes that
        // folder plus faq.json.
        if (!Path.IsPathRooted(path)) path = Path.Combine(QuestionsDataFolder(), path);
        return path;
    }

    private string AskedFilePath()
    {
        return Path.Combine(QuestionsDataFolder(), "question_counts.txt");
    }

    /// <summary>
    /// Builds the key used to spot the same question written differently: lower case, apostrophes
    /// and backticks removed, and every run of other non-letter, non-digit characters turned into
    /// one space; for example, "What's the PC?" becomes "whats the pc".
    /// </summary>
    private static string NormalizeQuestion(string s)
    {
        string low = (s ?? "").ToLowerInvariant().Replace("'", "").Replace("’", "").Replace("`", "");
        return Regex.Replace(low, @"[^\p{L}\p{Nd}]+", " ").Trim();
    }

    // Read the saved list. Returns false if the file exists but cannot be read,
    // so a broken file is never overwritten by accident.
    private bool ReadFaqItems(out List<KeyValuePair<string, string>> items)
    {
        items = new List<KeyValuePair<string, string>>();
        string faqPath = FaqFilePath();
        // A missing file is a valid empty list, so the first add creates it.
        if (!File.Exists(faqPath)) return true;
        try
        {
            object root = js.DeserializeObject(File.ReadAllText(faqPath, Encoding.UTF8));
            object entries = root;
            Dictionary<string, object> rootObj = root as Dictionary<string, object>;
            // Accepts either a top-level array or an object whose "pairs" member holds the array.
            if (rootObj != null && rootObj.ContainsKey("pairs")) entries = rootObj["pairs"];
            object[] arr = entries as object[];
            if (arr == null) return false;
            foreach (object o in arr)
            {
                Dictionary<string, object> entry = o as Dictionary<string, object>;
                // Entries that are not objects, lack "q" or "a", or have blank or non-string
                // values are skipped, and the next write leaves them out.
                if (entry == null) continue;
                object qv, av;
                if (!entry.TryGetValue("q", out qv) || !entry.TryGetValue("a", out av)) continue;
                string q = qv as string;
                string a = av as string;
                if (string.IsNullOrWhiteSpace(q) || string.IsNullOrWhiteSpace(a)) continue;
                items.Add(new KeyValuePair<string, string>(q, a));
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes the whole list as a JSON array with one entry per line. Values go through the
    /// serializer so quotes and control characters are escaped, and the file is UTF-8 without a
    /// byte order mark. It returns false and shows the error in the status label on failure.
    /// </summary>
    private bool WriteFaqItems(List<KeyValuePair<string, string>> items)
    {
        try
        {
            string faqPath = FaqFilePath();
            // Creates the data folder if needed so the first save into a new folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(faqPath));
            StringBuilder sb = new StringBuilder();
            sb.Append("[\r\n");
            for (int i = 0; i < items.Count; i++)
            {
                sb.Append("  {\"q\": " + js.Serialize(items[i].Key) + ", \"a\": " + js.Serialize(items[i].Value) + "}");
                sb.Append(i < items.Count - 1 ? ",\r\n" : "\r\n");
            }
            sb.Append("]\r\n");
            File.WriteAllText(faqPath, sb.ToString(), new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex)
        {
            lblFaqStatus.Text = "Could not save: " + ex.Message;
            return false;
        }
    }

    private void RefreshQuestions()
    {
        // Rebuilds both lists from disk, so callers run it after every change.
        if (lvFaq == null) return;
        lvFaq.Items.Clear();
        // Your own answers, with search applied.
        List<KeyValuePair<string, string>> items;
        bool readOk = ReadFaqItems(out items);
        if (!readOk)
        {
            lblFaqStatus.Text = "faq.json could not be read. Fix or remove the file to edit here.";
        }
        else
        {
            int shown = 0;
            for (int i = 0; i < items.Count; i++)
            {
                KeyValuePair<string, string> it = items[i];
                // The search matches text anywhere in the question or the answer, ignoring case.
                if (faqSearchText.Length > 0 &&
                    it.Key.IndexOf(faqSearchText, StringComparison.OrdinalIgnoreCase) < 0 &&
                    it.Value.IndexOf(faqSearchText, StringComparison.OrdinalIgnoreCase) < 0) continue;
                ListViewItem lvi = new ListViewItem(it.Key);
                lvi.SubItems.Add(it.Value);
                // The tag keeps the item's index in the full file list, so removal still finds the
                // right entry while a search filter hides others.
                lvi.Tag = i;
                lvFaq.Items.Add(lvi);
                shown++;
            }
            // With a search active the status shows shown versus total, for example "3 of 12 saved
            // answers shown".
            lblFaqStatus.Text = items.Count == 0 ? "No questions yet. Add one below." : (faqSearchText.Length > 0 ? shown + " of " + items.Count + " saved answers shown" : items.Count + " saved");
        }

        // Repeated questions the bot has heard at least twice.
        lvAsked.Items.Clear();
        int askedCount = 0;
        string countsPath = AskedFilePath();
        if (File.Exists(countsPath))
        {
            List<KeyValuePair<int, string>> all = new List<KeyValuePair<int, string>>();
            foreach (string ln in File.ReadAllLines(countsPath, Encoding.UTF8))
            {
                // Each counts line is expected as a number, a tab, then the question; lines with
                // no tab, a tab first, or a non-numeric count are skipped.
                int tab = ln.IndexOf('\t');
                if (tab <= 0) continue;
                int n;
                if (!int.TryParse(ln.Substring(0, tab), out n)) continue;
                all.Add(new KeyValuePair<int, string>(n, ln.Substring(tab + 1)));
            }
            // Only questions counted two or more times are listed, highest count first; the sort
            // is stable, so ties keep file order.
            foreach (KeyValuePair<int, string> pair in all.Where(r => r.Key >= 2).OrderByDescending(r => r.Key))
            {
                ListViewItem lvi = new ListViewItem(pair.Key.ToString());
                lvi.SubItems.Add(pair.Value);
                lvAsked.Items.Add(lvi);
                askedCount++;
            }
        }
        lblAskedInfo.Text = askedCount == 0 ? "Nothing repeated yet. A question appears here once two people ask the same thing." : (askedCount + " question(s) asked more than once, most asked first.");
        // This counts the rows shown after the search filter, not the total saved, and is zero
        // when the file could not be read.
        if (lblFaqHead != null) lblFaqHead.Text = lvFaq.Items.Count + (lvFaq.Items.Count == 1 ? " saved answer" : " saved answers");
        if (lblAskedHead != null) lblAskedHead.Text = askedCount == 0 ? "Nothing repeated yet" : (askedCount + " repeated");
        RefreshAskedRows();
    }

    private void ShowFaqSelection()
    {
        if (lvFaq.SelectedItems.Count == 0) return;
        // Copies the selected pair into the edit boxes; adding it again with changes then updates
        // that entry in place.
        txtNewQ.Text = lvFaq.SelectedItems[0].SubItems[0].Text;
        txtNewA.Text = lvFaq.SelectedItems[0].SubItems[1].Text;
    }

    private void AddFaqItem()
    {
        string q = txtNewQ.Text.Trim();
        string a = txtNewA.Text.Trim();
        if (q.Length == 0 || a.Length == 0) { lblFaqStatus.Text = "Type both a question and an answer."; return; }
        // Answers over 240 characters are refused before any file access.
        if (a.Length > 240) { lblFaqStatus.Text = "Answers must be 240 characters or fewer."; return; }
        List<KeyValuePair<string, string>> items;
        if (!ReadFaqItems(out items)) { lblFaqStatus.Text = "faq.json could not be read, so nothing was changed."; return; }

        string key = NormalizeQuestion(q);
        // A question that normalizes to the same key as a saved one replaces it in its current
        // position, wording included; otherwise the pair is appended.
        int existing = items.FindIndex(p => NormalizeQuestion(p.Key) == key);
        KeyValuePair<string, string> entry = new KeyValuePair<string, string>(q, a);
        if (existing >= 0) items[existing] = entry; else items.Add(entry);
        if (!WriteFaqItems(items)) return;
        RefreshQuestions();
        // Set after RefreshQuestions so this message is not overwritten by the refresh's own
        // status text.
        lblFaqStatus.Text = (existing >= 0 ? "Updated. " : "Added. ") + items.Count + " saved";
        txtNewQ.Text = "";
        txtNewA.Text = "";
    }

    private void RemoveFaqItem()
    {
        if (lvFaq.SelectedItems.Count == 0) { lblFaqStatus.Text = "Select a question in the list first."; return; }
        // Falls back to the row position only if the tag is missing, which matches file order only
        // when no search is active.
        int idx = lvFaq.SelectedItems[0].Tag is int ? (int)lvFaq.SelectedItems[0].Tag : lvFaq.SelectedItems[0].Index;
        List<KeyValuePair<string, string>> items;
        if (!ReadFaqItems(out items)) { lblFaqStatus.Text = "faq.json could not be read, so nothing was changed."; return; }
        // The file is re-read, so the stored index may now be out of range if the file shrank on
        // disk.
        if (idx < 0 || idx >= items.Count) { lblFaqStatus.Text = "That item changed on disk. Reload and try again."; return; }
        // Only one removed pair is kept, so a second removal replaces the one that could be
        // undone.
        lastRemovedFaq = items[idx];
        hasRemovedFaq = true;
        items.RemoveAt(idx);
        if (!WriteFaqItems(items)) return;
        txtNewQ.Text = "";
        txtNewA.Text = "";
        RefreshQuestions();
        // Offer a short time to undo.
        btnUndoFaq.Visible = true;
        // The timer is created once and hides the Undo button after 10 seconds; restarting it
        // gives every removal the full 10 seconds.
        if (undoTimer == null) { undoTimer = new Timer(); undoTimer.Interval = 10000; undoTimer.Tick += delegate { undoTimer.Stop(); btnUndoFaq.Visible = false; }; }
        undoTimer.Stop(); undoTimer.Start();
        lblFaqStatus.Text = "Removed. Press Undo remove if that was a mistake.";
    }

    private void UndoRemoveFaq()
    {
        if (!hasRemovedFaq) return;
        List<KeyValuePair<string, string>> items;
        if (!ReadFaqItems(out items)) { lblFaqStatus.Text = "faq.json could not be read, so nothing was changed."; return; }
        // The restored pair is appended at the end rather than at its old position.
        items.Add(lastRemovedFaq);
        if (!WriteFaqItems(items)) return;
        // Cleared only after a successful write, so a failed save leaves undo available.
        hasRemovedFaq = false;
        btnUndoFaq.Visible = false;
        if (undoTimer != null) undoTimer.Stop();
        RefreshQuestions();
        lblFaqStatus.Text = "Restored. " + items.Count + " saved";
    }

    private void UseAskedQuestion()
    {
        if (lvAsked.SelectedItems.Count == 0) { lblFaqStatus.Text = "Select a question in the second list first."; return; }
        // Takes the question text from the second column, since the first holds the count, and
        // moves focus to the answer box.
        txtNewQ.Text = lvAsked.SelectedItems[0].SubItems[1].Text;
        txtNewA.Text = "";
        txtNewA.Focus();
    }

    private void ClearAskedList()
    {
        if (!UiDialog.Confirm(this, "Clear repeated questions", "Clear the list of repeated questions? Your own answers are not affected.", "OK", "Cancel")) return;
        try
        {
            string path = AskedFilePath();
            // Deleting the counts file empties the repeated list; the saved answers file is
            // untouched.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) { lblFaqStatus.Text = "Could not clear: " + ex.Message; }
        // Runs even when deletion failed, so the list always reflects what is on disk.
        RefreshQuestions();
    }

    private TabPage BuildSetupTab()
    {
        TabPage page = new TabPage("Setup");
        // The panel is created before any helper runs, because SetupSection, SetupLabel, SetupHint
        // and SetupRow all add to it.
        flowSetup = new FlowLayoutPanel();
        flowSetup.Dock = DockStyle.Fill;
        flowSetup.FlowDirection = FlowDirection.TopDown;
        flowSetup.WrapContents = false;
        flowSetup.AutoScroll = true;
        flowSetup.Padding = new Padding(12);
        flowSetup.Resize += delegate { LayoutSetup(); };
        page.Controls.Add(flowSetup);

        SetupSection("Setup checklist");
        // The checklist panel must exist before AddCheckRow is called, since each row is added to
        // it.
        flowChecklist = new FlowLayoutPanel();
        flowChecklist.FlowDirection = FlowDirection.TopDown;
        flowChecklist.WrapContents = false;
        flowChecklist.AutoSize = true;
        flowChecklist.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowChecklist.Margin = new Padding(0, 0, 0, 10);
        flowSetup.Controls.Add(flowChecklist);

        // Each call returns the status label, which RefreshChecklist updates later by name.
        lblChkTwitch = AddCheckRow("Twitch", "Open Platforms", "Platforms");
        lblChkAi = AddCheckRow("Local AI", "Open AI tab", "AI");
        lblChkTikTok = AddCheckRow("TikTok link", "Open Platforms", "Platforms");
        lblChkLicence = AddCheckRow("Cloud AI licence", "Open Subscription", "Subscription");
        Button runCheck = new Button();
        runCheck.Text = "Run a check now";
        runCheck.Width = 160;
        runCheck.Height = 30;
        runCheck.Margin = new Padding(0, 2, 0, 8);
        // Runs the health checks, then switches to the Health page to show the results.
        runCheck.Click += delegate { RunHealthChecks(true); SelectPage("Health"); };
        flowChecklist.Controls.Add(runCheck);
        SetupHint("The installer has already set up the AI and the connection to Twitch. Everything on this tab is optional - you can leave it all as it is and start using the bot.");

        // Kept as stores only - no UI in the simple Setup view.
        txtSetupSpotify = new TextBox();
        // These controls are never added to the page but are read and written by LoadSavedSetup
        // and SaveSetupChoices.
        chkSetupExplicit = new CheckBox();

        SetupSection("Spoken replies");

        SetupSection("Settings folder");
        SetupLabel("Where to keep settings, logs, and key files:");
        txtSetupData = new TextBox();
        Button dataBrowse = new Button(); dataBrowse.Text = "Browse";
        dataBrowse.Click += delegate
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Select the settings folder";
            // The dialog is disposed even if showing it throws.
            try { if (dlg.ShowDialog() == DialogResult.OK) txtSetupData.Text = dlg.SelectedPath; } finally { if (dlg != null) dlg.Dispose(); }
        };
        SetupRow(txtSetupData, dataBrowse);
        SetupHint("Default: %APPDATA%\\Stream Aid. Leave it as it is unless you know you want it somewhere else.");

        SetupSection("Reinstalling or moving to a new PC");
        SetupHint("Run the Stream Aid installer again. It keeps your settings, your licence and your Twitch sign-in, so you only need to sign in again if you move computers.");
        // The default folder is set first so LoadSavedSetup keeps it when no saved choice exists.
        txtSetupData.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
        LoadSavedSetup();
        // Sizes the wrapped labels and rows once, because the Resize handler may not fire before
        // the page is first shown.
        LayoutSetup();
        return page;
    }

    private Label AddCheckRow(string name, string buttonText, string pageTitle)
    {
        FlowLayoutPanel row = new FlowLayoutPanel();
        row.FlowDirection = FlowDirection.LeftToRight;
        row.WrapContents = false;
        row.AutoSize = true;
        row.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        row.Margin = new Padding(0, 0, 0, 6);

        Label mark = new Label();
        mark.Text = "●";
        mark.Font = new Font("Segoe UI", 10f);
        mark.ForeColor = Theme.Disabled;
        mark.AutoSize = true;
        mark.Margin = new Padding(0, 5, 8, 0);

        Label nameLabel = new Label();
        nameLabel.Text = name;
        nameLabel.Width = 120;
        nameLabel.Height = 24;
        nameLabel.TextAlign = ContentAlignment.MiddleLeft;
        nameLabel.Font = Theme.BodyBold;
        nameLabel.ForeColor = Theme.Text;
        nameLabel.Margin = new Padding(0, 0, 8, 0);

        Label status = new Label();
        status.Text = "";
        status.Width = 300;
        status.Height = 24;
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Font = Theme.Body;
        status.ForeColor = Theme.Muted;
        status.Margin = new Padding(0, 0, 8, 0);

        Button jump = new Button();
        jump.Text = buttonText;
        jump.Width = 140;
        jump.Height = 28;
        jump.Click += delegate { SelectPage(pageTitle); };

        row.Controls.Add(mark);
        row.Controls.Add(nameLabel);
        row.Controls.Add(status);
        row.Controls.Add(jump);
        flowChecklist.Controls.Add(row);
        // Tie the small coloured mark to the row so it can follow the same status.
        status.Tag = mark;
        return status;
    }

    private void SetCheckRow(Label status, int level, string text)
    {
        if (status == null) return;
        status.Text = text ?? "";
        Label mark = status.Tag as Label;
        // Level 1 is green, 2 warning and 3 error; any other value shows the disabled colour.
        if (mark != null) mark.ForeColor = level == 1 ? Theme.OkText : (level == 3 ? Theme.ErrText : (level == 2 ? Theme.WarnText : Theme.Disabled));
        // Only level 1 shows the text in full colour; every other level is muted.
        status.ForeColor = level == 1 ? Theme.Text : Theme.Muted;
    }

    private static FeatureStatus FindFeatureStatus(List<FeatureStatus> items, string name)
    {
        if (items == null) return null;
        // Matching is exact and case-sensitive, so the names passed in must match the feature
        // names exactly.
        foreach (FeatureStatus item in items) if (string.Equals(item.Name, name, StringComparison.Ordinal)) return item;
        return null;
    }

    private void RefreshChecklist(List<FeatureStatus> items)
    {
        if (lblChkTwitch == null) return;
        FeatureStatus twitch = FindFeatureStatus(items, "Twitch");
        ApplyCheck(lblChkTwitch, twitch, "Twitch status is not available yet.");

        FeatureStatus ai = FindFeatureStatus(items, "Local AI (Ollama)");
        // A missing local AI entry is read as switched off, with a pointer to the AI tab, instead
        // of as not available yet.
        if (ai != null) ApplyCheck(lblChkAi, ai, ""); else SetCheckRow(lblChkAi, 2, "Local AI is off. Turn it on in the AI tab.");

        FeatureStatus tik = FindFeatureStatus(items, "TikTok link");
        ApplyCheck(lblChkTikTok, tik, "TikTok status is not available yet.");

        FeatureStatus lic = FindFeatureStatus(items, "Licence");
        ApplyCheck(lblChkLicence, lic, "Licence status is not available yet.");
    }

    private void ApplyCheck(Label row, FeatureStatus item, string missing)
    {
        if (row == null) return;
        // A missing status shows as a warning with the given fallback text.
        if (item == null) { SetCheckRow(row, 2, missing); return; }
        SetCheckRow(row, item.Level, item.Text);
    }

    // Wrapping section heading, reused as a normal flow child.
    private void SetupSection(string text)
    {
        Label l = new Label();
        l.Text = text;
        l.Font = Theme.Section;
        l.ForeColor = Theme.Accent;
        l.AutoSize = false;
        l.Margin = new Padding(0, 12, 0, 2);
        // Listing the label in setupWrapped lets LayoutSetup resize it to the page width and
        // measure its wrapped height.
        setupWrapped.Add(l);
        flowSetup.Controls.Add(l);
    }

    private void SetupLabel(string text)
    {
        Label l = new Label();
        l.Text = text;
        l.AutoSize = false;
        l.Font = Theme.Body;
        l.ForeColor = Theme.Text;
        l.Margin = new Padding(0, 4, 0, 4);
        setupWrapped.Add(l);
        flowSetup.Controls.Add(l);
    }

    private void SetupHint(string text)
    {
        LinkLabel l = new LinkLabel();
        l.Text = text;
        l.AutoSize = false;
        l.Font = Theme.Helper;
        l.ForeColor = Theme.Muted;
        l.LinkColor = Theme.Accent;
        l.ActiveLinkColor = Theme.InfoText;
        l.Margin = new Padding(0, 2, 0, 6);
        // Finds text that looks like a web address with a common ending and turns each match into
        // a clickable link range.
        foreach (Match m in Regex.Matches(text, @"(?:https?://)?(?:[a-z0-9-]+\.)+(?:com|org|dev|net|io)(?:/[^\s,)]*)?", RegexOptions.IgnoreCase))
        {
            string url = m.Value.TrimEnd('.');
            // A trailing full stop is trimmed from the link, and addresses without a scheme get
            // https added before they are opened.
            l.Links.Add(m.Index, url.Length, url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://" + url);
        }
        // Opens the link with the system's default handler and ignores any failure.
        l.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { try { Process.Start(e.Link.LinkData.ToString()); } catch { } };
        setupWrapped.Add(l);
        flowSetup.Controls.Add(l);
    }

    private void SetupFull(Control c)
    {
        c.Margin = new Padding(0, 0, 0, 6);
        setupFull.Add(c);
        flowSetup.Controls.Add(c);
    }

    private void SetupRow(TextBox tb, Button btn)
    {
        Panel row = new Panel();
        row.Height = 28;
        row.Margin = new Padding(0, 0, 0, 6);
        tb.Dock = DockStyle.Fill;
        btn.Dock = DockStyle.Right;
        btn.Width = 90;
        row.Controls.Add(tb);
        // The text box fills the row and the button is docked right at 90 pixels, so only the row
        // width needs setting.
        row.Controls.Add(btn);
        setupRows.Add(row);
        flowSetup.Controls.Add(row);
    }

    private void LayoutSetup()
    {
        if (flowSetup == null) return;
        // The width leaves room for the scroll bar and padding, with a 260 pixel floor.
        int w = Math.Max(260, flowSetup.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 44);
        foreach (Label l in setupWrapped)
        {
            l.Width = w;
            // Heights are measured with word wrap at the final width, plus 6 pixels of spacing.
            int h = TextRenderer.MeasureText(l.Text, l.Font, new Size(w, 2000), TextFormatFlags.WordBreak).Height;
            l.Height = h + 6;
        }
        foreach (Control c in setupFull) c.Width = w;
        foreach (Panel row in setupRows) row.Width = w;
    }

    private string ReadSetting(string path, string section, string key)
    {
        try
        {
            // Every missing file, missing section, missing key, null value or parse error gives an
            // empty string, so callers test only for length.
            if (!File.Exists(path)) return "";
            Dictionary<string, object> root = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if (root == null) return "";
            Dictionary<string, object> obj = root;
            // An empty section name reads the key from the top level of the file.
            if (section.Length > 0)
            {
                if (!root.ContainsKey(section)) return "";
                obj = root[section] as Dictionary<string, object>;
                if (obj == null) return "";
            }
            // Values come back as text; a stored JSON boolean reads as "True" or "False".
            return obj.ContainsKey(key) && obj[key] != null ? obj[key].ToString() : "";
        }
        catch { return ""; }
    }

    private string SetupFilePath()
    {
        // Always under the roaming application data folder, independent of the chosen settings
        // folder, so the choice can be found before that folder is known.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid", "setup.json");
    }

    private void LoadSavedSetup()
    {
        string folder = txtSetupData.Text;
        bool explicitSongs = false;
        string setupPath = SetupFilePath();
        // A saved folder overrides the default only when it is not empty.
        string d = ReadSetting(setupPath, "", "settingsFolder");
        if (d.Length > 0) folder = d;
        string explicitText = ReadSetting(setupPath, "", "explicitSongs");
        // Compares to "True" because ReadSetting turns the stored boolean into text.
        if (explicitText.Length > 0) explicitSongs = explicitText == "True";
        txtSetupData.Text = folder;
        chkSetupExplicit.Checked = explicitSongs;
        // The stored client id is read from the secrets file inside the chosen folder.
        txtSetupSpotify.Text = SpotifySecretsStore.ClientId(Path.Combine(folder, "spotify_secrets.json"));
    }

    private void SaveSetupChoices()
    {
        try
        {
            string path = SetupFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["settingsFolder"] = txtSetupData.Text.Trim();
            // Stored as a JSON boolean, which LoadSavedSetup reads back as "True" or "False".
            d["explicitSongs"] = chkSetupExplicit.Checked;
            File.WriteAllText(path, js.Serialize(d), new UTF8Encoding(false));
        }
        catch { }
    }
}
