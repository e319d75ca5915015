/*
 * Builds the repeated pieces of the settings screens as plain panels with fixed pixel layouts, all
 * 900 pixels wide, using colours, fonts and button styles from Theme. Card returns its status
 * label through an out parameter so the caller can update the status later. FormRow and StatusRow
 * place their child controls at fixed coordinates. ZeroMeansOff ties a checkbox to a numeric
 * field, so that the field is usable only while the box is ticked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Shared UI building blocks. The registries live in PageRegistry.cs.

internal static class UiParts
{
    // Bordered card with a title and a status pill on the right.
    internal static Panel Card(string title, string status, out Label statusPill)
    {
        Panel card = new Panel();
        card.BackColor = Theme.Card;
        card.Padding = new Padding(16);
        card.Margin = new Padding(0, 0, 0, 12);
        card.Width = 900;
        // With AutoSize off, the caller must set the card's height.
        card.AutoSize = false;
        card.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Theme.Border))
            {
                // Drawing at Width-1 and Height-1 keeps the right and bottom edges inside the
                // control; drawing at the full size would cut them off.
                e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            }
        };
        Label titleLabel = new Label();
        titleLabel.Text = title ?? "";
        titleLabel.Font = Theme.Heading;
        titleLabel.ForeColor = Theme.Text;
        titleLabel.AutoSize = true;
        titleLabel.Left = 16;
        titleLabel.Top = 12;
        card.Controls.Add(titleLabel);
        statusPill = new Label();
        statusPill.Text = status ?? "";
        statusPill.AutoSize = false;
        statusPill.Height = 22;
        statusPill.Width = 140;
        // Placed from the 900-pixel width: 900 - 156 = 744, so the 140-pixel pill ends at 884,
        // leaving the same 16-pixel gap as the padding.
        statusPill.Left = card.Width - 156;
        statusPill.Top = 12;
        statusPill.TextAlign = ContentAlignment.MiddleCenter;
        statusPill.Font = Theme.HelperMain;
        statusPill.ForeColor = Theme.Muted;
        card.Controls.Add(statusPill);
        return card;
    }

    // Label left at fixed width + control right; helper text below control.
    internal static Panel FormRow(string label, Control field, string help)
    {
        Panel row = new Panel();
        row.Width = 900;
        // Without help text a row is 36 pixels high. With help text it is 52, which fits a help
        // label placed at 32 with a height of 18.
        row.Height = string.IsNullOrEmpty(help) ? 36 : 52;
        row.Margin = new Padding(0, 0, 0, 8);
        row.BackColor = Theme.Bg;
        Label l = new Label();
        l.Text = label ?? "";
        l.Left = 0;
        l.Top = 7;
        l.Width = 200;
        l.Font = Theme.Body;
        l.ForeColor = Theme.Text;
        l.AutoSize = false;
        row.Controls.Add(l);
        // field must not be null. Its own position and width are overwritten, so it always sits
        // right after the 200-pixel label.
        field.Left = 200;
        field.Top = 4;
        field.Width = 360;
        row.Controls.Add(field);
        if (!string.IsNullOrEmpty(help))
        {
            Label h = new Label();
            h.Text = help;
            h.Left = 200;
            h.Top = 32;
            h.Width = 560;
            h.Height = 18;
            h.Font = Theme.HelperMain;
            h.ForeColor = Theme.Muted;
            h.AutoSize = false;
            row.Controls.Add(h);
        }
        return row;
    }

    // Status glyph, label, explanatory sentence, optional action button.
    internal static Panel StatusRow(string glyph, string label, string message, string actionLabel, Action action)
    {
        Panel row = new Panel();
        row.Width = 900;
        row.Height = 56;
        row.Margin = new Padding(0);
        row.BackColor = Theme.Bg;
        Label led = new Label();
        led.Text = glyph ?? "";
        // Layout from left to right: glyph 8 to 32, label and message from 40, message to 720,
        // button 780 to 890, all within the 900-pixel row.
        led.Left = 8;
        led.Top = 14;
        led.Width = 24;
        led.Height = 24;
        led.Font = Theme.BodyBold;
        led.ForeColor = Theme.Text;
        led.TextAlign = ContentAlignment.MiddleCenter;
        row.Controls.Add(led);
        Label l = new Label();
        l.Text = label ?? "";
        l.Left = 40;
        l.Top = 8;
        l.Width = 200;
        l.Height = 20;
        l.Font = Theme.BodyBold;
        l.ForeColor = Theme.Text;
        l.AutoSize = false;
        row.Controls.Add(l);
        Label m = new Label();
        m.Text = message ?? "";
        m.Left = 40;
        m.Top = 28;
        m.Width = 680;
        m.Height = 22;
        m.Font = Theme.HelperMain;
        m.ForeColor = Theme.Muted;
        m.AutoSize = false;
        row.Controls.Add(m);
        // The button appears only when both a caption and an action are given; either one alone
        // shows no button.
        if (!string.IsNullOrEmpty(actionLabel) && action != null)
        {
            Button b = Theme.Secondary(actionLabel, 110);
            b.Left = 780;
            b.Top = 11;
            b.Height = 30;
            b.Click += delegate { action(); };
            row.Controls.Add(b);
        }
        return row;
    }

    // Primary action button.
    internal static Button PrimaryButton(string text, int width = 130)
    {
        return Theme.Primary(text, width);
    }

    // Destructive action button.
    internal static Button DangerButton(string text, int width = 150)
    {
        return Theme.Danger(text, width);
    }

    // Checkbox that enables the numeric; it starts unchecked when the value is zero.
    internal static CheckBox ZeroMeansOff(string text, NumericUpDown number)
    {
        CheckBox cb = new CheckBox();
        cb.Text = text;
        cb.AutoSize = true;
        // Only a positive value starts checked, so zero and negative values both start off. A null
        // number gives a checkbox that is not linked to anything.
        cb.Checked = number != null && number.Value > 0;
        cb.Font = Theme.Body;
        cb.ForeColor = Theme.Text;
        // Unticking only disables the field and leaves its value unchanged.
        cb.CheckedChanged += delegate
        {
            if (number != null)
                number.Enabled = cb.Checked;
        };
        // Apply initial state so an off-by-default numeric starts disabled.
        if (number != null)
            number.Enabled = cb.Checked;
        return cb;
    }
}
