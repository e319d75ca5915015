/*
 * Panels with double buffering to cut flicker. The plain panel can also keep its horizontal
 * scrollbar hidden by calling ShowScrollBar after each layout and after size and scroll messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// A double-buffered panel that keeps the chat list from sliding sideways.
/// When HideHorizontalScrollbar is set, the native horizontal scrollbar is
/// hidden again after every layout, resize and scroll message, so it takes
/// up no space and cannot be scrolled. Vertical scrolling keeps its bar.
/// </summary>
internal sealed class BufferedPanel : Panel
{
    const int WM_SIZE = 0x0005;
    const int WM_HSCROLL = 0x0114;
    const int WM_VSCROLL = 0x0115;
    const int SB_HORZ = 0;

    /// <summary>
    /// Off by default, and HideBar does nothing until it is set.
    /// </summary>
    internal bool HideHorizontalScrollbar;

    [DllImport("user32.dll")]
    static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

    internal BufferedPanel()
    {
        DoubleBuffered = true;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true);
        UpdateStyles();
    }

    /// <summary>Hides the horizontal scrollbar right away.</summary>
    internal void HideHorizontalScrollbarNow() { HideBar(); }

    /// <summary>
    /// Needs a window handle, so calls made before the handle exists are skipped. Any failure of
    /// the native call is ignored.
    /// </summary>
    void HideBar()
    {
        if (!HideHorizontalScrollbar || !IsHandleCreated) return;
        try { ShowScrollBar(Handle, SB_HORZ, false); } catch { }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        HideBar();
    }

    protected override void WndProc(ref Message m)
    {
        // The bar is hidden after base.WndProc, so whatever the default handling did to it is
        // undone.
        base.WndProc(ref m);
        if (m.Msg == WM_SIZE || m.Msg == WM_HSCROLL || m.Msg == WM_VSCROLL)
            HideBar();
    }
}

/// <summary>
/// Applies the same flicker settings to a flow layout panel, without any scrollbar handling.
/// </summary>
internal sealed class BufferedFlowPanel : FlowLayoutPanel
{
    internal BufferedFlowPanel()
    {
        DoubleBuffered = true;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true);
        UpdateStyles();
    }
}
