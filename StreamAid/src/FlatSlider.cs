/*
 * A flat horizontal slider drawn in the theme's colours: a thin track, the filled part in Accent and
 * a round thumb. It keeps TrackBar's value rules (Value stays within Minimum..Maximum, and
 * ValueChanged fires only when Value really changes) and answers the mouse, the wheel and the
 * arrow, page, Home and End keys.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class FlatSlider : Control {
    private int minimum, maximum = 10, value, smallChange = 1, largeChange = 5;
    private bool dragging;
    private const int Thumb = 16;

    public event EventHandler ValueChanged;

    public FlatSlider() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        Height = 28;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    public int Minimum {
        get { return minimum; }
        set { minimum = value; if (maximum < value) maximum = value; Value = this.value; Invalidate(); }
    }

    public int Maximum {
        get { return maximum; }
        set { maximum = value; if (minimum > value) minimum = value; Value = this.value; Invalidate(); }
    }

    public int SmallChange { get { return smallChange; } set { smallChange = Math.Max(0, value); } }
    public int LargeChange { get { return largeChange; } set { largeChange = Math.Max(0, value); } }

    public int Value {
        get { return value; }
        set {
            int v = Math.Max(minimum, Math.Min(maximum, value));
            if (v == this.value) return;
            this.value = v;
            Invalidate();
            EventHandler h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }
    }

    private Rectangle Track() {
        return new Rectangle(Thumb / 2, Height / 2 - 2, Math.Max(1, Width - Thumb), 4);
    }

    private int XFor(int v) {
        Rectangle t = Track();
        if (maximum == minimum) return t.Left;
        return t.Left + (int)Math.Round((double)(v - minimum) * t.Width / (maximum - minimum));
    }

    private int ValueAt(int x) {
        Rectangle t = Track();
        if (maximum == minimum || t.Width <= 0) return minimum;
        double f = Math.Max(0, Math.Min(1, (double)(x - t.Left) / t.Width));
        return minimum + (int)Math.Round(f * (maximum - minimum));
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle t = Track();
        int x = XFor(value);
        Color fill = Enabled ? Theme.Accent : Theme.Disabled;
        using (SolidBrush track = new SolidBrush(Theme.Border)) g.FillRectangle(track, t);
        using (SolidBrush done = new SolidBrush(fill)) g.FillRectangle(done, t.Left, t.Top, Math.Max(0, x - t.Left), t.Height);
        Rectangle knob = new Rectangle(x - Thumb / 2, Height / 2 - Thumb / 2, Thumb, Thumb);
        using (SolidBrush face = new SolidBrush(Theme.Card)) g.FillEllipse(face, knob);
        using (Pen ring = new Pen(fill, Focused ? 3f : 2f)) g.DrawEllipse(ring, knob);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        dragging = true;
        Value = ValueAt(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (dragging) Value = ValueAt(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        dragging = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (Enabled && e.Delta != 0) Value += Math.Sign(e.Delta) * smallChange;
    }

    protected override bool IsInputKey(Keys keyData) {
        switch (keyData & Keys.KeyCode) {
            case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
        }
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        switch (e.KeyCode) {
            case Keys.Left: case Keys.Down: Value -= smallChange; break;
            case Keys.Right: case Keys.Up: Value += smallChange; break;
            case Keys.PageDown: Value -= largeChange; break;
            case Keys.PageUp: Value += largeChange; break;
            case Keys.Home: Value = minimum; break;
            case Keys.End: Value = maximum; break;
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
}
