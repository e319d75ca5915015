/*
 * The app's message boxes, drawn in the theme: a title line, the message (scrolling when it is
 * long) and one or two buttons. Confirm returns true only for the first (accept) button; closing
 * the box or pressing Escape counts as the second. Info shows the message with an OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class UiDialog {
    internal static bool Confirm(IWin32Window owner, string title, string text, string accept, string cancel) {
        return Show(owner, title, text, string.IsNullOrEmpty(accept) ? "OK" : accept, string.IsNullOrEmpty(cancel) ? "Cancel" : cancel) == DialogResult.OK;
    }

    internal static void Info(IWin32Window owner, string title, string text) {
        Show(owner, title, text, "OK", null);
    }

    private static DialogResult Show(IWin32Window owner, string title, string text, string accept, string cancel) {
        using (Form f = new Form()) {
            f.Text = string.IsNullOrEmpty(title) ? Product.Name : title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.BackColor = Theme.Bg;
            f.Font = Theme.Body;
            f.ClientSize = new Size(480, 200);
            try { f.Icon = Theme.AppIcon(); } catch { }

            string body = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            Label heading = new Label { Text = f.Text, Font = Theme.Section, ForeColor = Theme.Text, AutoSize = false, Left = 20, Top = 16, Width = 440, Height = 26 };
            // Short messages are a label; long ones a read-only box that scrolls.
            Size need = TextRenderer.MeasureText(body, Theme.Body, new Size(440, 0), TextFormatFlags.WordBreak);
            int bodyHeight = Math.Min(360, Math.Max(24, need.Height + 6));
            Control message;
            if (need.Height + 6 > 360)
                message = new TextBox { Text = body, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Bg, ForeColor = Theme.Text, Font = Theme.Body, TabStop = false };
            else
                message = new Label { Text = body, ForeColor = Theme.Text, Font = Theme.Body, AutoSize = false };
            message.SetBounds(20, 50, 440, bodyHeight);
            f.Controls.Add(heading);
            f.Controls.Add(message);

            int top = message.Bottom + 16;
            Button ok = Theme.Primary(accept, 110);
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(cancel == null ? 350 : 230, top, 110, 34);
            f.Controls.Add(ok);
            f.AcceptButton = ok;
            if (cancel != null) {
                Button no = Theme.Secondary(cancel, 110);
                no.DialogResult = DialogResult.Cancel;
                no.SetBounds(350, top, 110, 34);
                f.Controls.Add(no);
                f.CancelButton = no;
            } else {
                f.CancelButton = ok;
            }
            f.ClientSize = new Size(480, top + 34 + 16);

            Form ownerForm = owner as Form;
            bool useOwner = owner != null && (ownerForm == null || (!ownerForm.IsDisposed && ownerForm.Visible));
            f.StartPosition = useOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            DialogResult r = useOwner ? f.ShowDialog(owner) : f.ShowDialog();
            // Closing with the title bar's X gives Cancel, the same as the second button.
            return cancel == null ? DialogResult.OK : r;
        }
    }
}
