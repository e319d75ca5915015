/*
 * The modal Report a problem window. It shows what will be sent (the failure summary and the
 * redacted log tail), takes the streamer's note and, optionally, a screenshot chosen from disk.
 * Send closes with OK only when a note is written; otherwise the window says so and stays open.
 * BuildReportText joins note, summary and log tail into the text the owner posts or e-mails.
 * Plain system colours: the theme is not used here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class ProblemReportWindow : Form
{
    internal const string EmptyNoteMessage = "Write a short note about what went wrong before sending.";

    readonly string summary;
    readonly string tail;
    readonly int captured;
    readonly TextBox note;
    readonly Label problem;
    readonly Label screenshotName;
    bool chooseOnShown;

    // Set when a picture was chosen; the owner reads it after ShowDialog returns.
    internal Image Screenshot { get; private set; }

    internal ProblemReportWindow(string summary, string tail, int captured)
    {
        this.summary = summary ?? "";
        this.tail = tail ?? "";
        this.captured = captured;
        Text = "Report a problem";
        Width = 760;
        Height = 640;
        MinimumSize = new Size(600, 520);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9.5f);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 6),
            Text = "What happened? Your note is sent with the summary and log tail below." });
        note = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        layout.Controls.Add(note);
        layout.Controls.Add(new Label { AutoSize = true, Margin = new Padding(0, 10, 0, 6),
            Text = "Also sent (redacted, " + captured + " log lines; no key, token or chat text):" });
        layout.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
            ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 8.5f),
            Text = (this.summary + "\r\n" + this.tail).Replace("\r\n", "\n").Replace("\n", "\r\n") });

        var shotRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        var choose = new Button { Text = "Attach screenshot...", Width = 150, Height = 28 };
        choose.Click += delegate { ChooseScreenshot(); };
        var remove = new Button { Text = "Remove", Width = 80, Height = 28 };
        remove.Click += delegate { SetScreenshot(null, ""); };
        screenshotName = new Label { AutoSize = true, Margin = new Padding(8, 7, 0, 0), Text = "No screenshot. A screenshot is sent by e-mail, not uploaded." };
        shotRow.Controls.Add(choose);
        shotRow.Controls.Add(remove);
        shotRow.Controls.Add(screenshotName);
        layout.Controls.Add(shotRow);
        problem = new Label { AutoSize = true, ForeColor = Color.Firebrick, Margin = new Padding(0, 6, 0, 0), Text = "" };
        layout.Controls.Add(problem);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 8, 12, 8), BackColor = SystemColors.Control };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        var send = new Button { Text = "Send", Width = 90, Height = 30 };
        send.Click += delegate {
            string why = NoteProblem(note.Text);
            problem.Text = why;
            if (why.Length > 0) { note.Focus(); return; }
            DialogResult = DialogResult.OK;
        };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(send);
        CancelButton = cancel;

        Controls.Add(layout);
        Controls.Add(buttons);
        Shown += delegate { if (chooseOnShown) { chooseOnShown = false; ChooseScreenshot(); } };
    }

    /// <summary>
    /// The note is the one thing the window needs from the streamer; blank or whitespace gives the
    /// message shown under the form, and a written note gives an empty string.
    /// </summary>
    internal static string NoteProblem(string note)
    {
        return string.IsNullOrWhiteSpace(note) ? EmptyNoteMessage : "";
    }

    // The owner asks for this before ShowDialog, so the picker opens once the window is up.
    internal void ChooseScreenshotAfterShown() { chooseOnShown = true; }

    internal string BuildReportText()
    {
        return "Note:\r\n" + note.Text.Trim() + "\r\n\r\n" +
               "Summary:\r\n" + summary.TrimEnd() + "\r\n\r\n" +
               "Log tail (" + captured + " lines, redacted):\r\n" + tail;
    }

    void ChooseScreenshot()
    {
        using (var pick = new OpenFileDialog { Title = "Choose a screenshot", Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" })
        {
            if (pick.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // A copy, so the file is not kept locked while the window is open.
                using (var img = Image.FromFile(pick.FileName)) SetScreenshot(new Bitmap(img), Path.GetFileName(pick.FileName));
                problem.Text = "";
            }
            catch (Exception ex) { problem.Text = "That file could not be read as a picture: " + ex.Message; }
        }
    }

    void SetScreenshot(Image image, string name)
    {
        if (Screenshot != null) Screenshot.Dispose();
        Screenshot = image;
        screenshotName.Text = image == null ? "No screenshot." : "Screenshot: " + name + " (your e-mail program opens to send it).";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Screenshot != null) { Screenshot.Dispose(); Screenshot = null; }
        base.Dispose(disposing);
    }
}
