/*
 * The small chevron at the left of a collapsible section header. It points right while the
 * section is closed and down while it is open. Open and Expanded are one flag under the two names
 * the pages use; setting it only repaints. Clicking the arrow (or PerformClick, FireClick and
 * ToggleCard from the header's labels) raises Click, and the owner's Click handler shows or hides
 * the section and sets Open to match. Background lets a hovered header repaint the arrow with it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class DisclosureArrow : Control {
    private bool open;
    private bool hot;

    public DisclosureArrow() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        Size = new Size(28, 28);
        Margin = new Padding(0, 2, 4, 0);
        BackColor = Theme.Card;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Show or hide details";
    }

    public bool Open {
        get { return open; }
        set { if (open == value) return; open = value; Invalidate(); }
    }

    public bool Expanded {
        get { return Open; }
        set { Open = value; }
    }

    public Color Background {
        get { return BackColor; }
        set { BackColor = value; Invalidate(); }
    }

    public void PerformClick() { OnClick(EventArgs.Empty); }
    public void FireClick() { OnClick(EventArgs.Empty); }
    public void ToggleCard() { OnClick(EventArgs.Empty); }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float cx = Width / 2f, cy = Height / 2f, s = Math.Min(Width, Height) / 6f;
        PointF[] chevron = open
            ? new[] { new PointF(cx - s, cy - s / 2), new PointF(cx, cy + s / 2), new PointF(cx + s, cy - s / 2) }
            : new[] { new PointF(cx - s / 2, cy - s), new PointF(cx + s / 2, cy), new PointF(cx - s / 2, cy + s) };
        using (Pen pen = new Pen(hot ? Theme.Accent : Theme.Muted, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(pen, chevron);
    }
}
