/*
 * Shows the worst Health level on the window's taskbar button: a red dot for a failure (level 3
 * and up), an amber dot for a warning (level 2), no badge otherwise. It goes through the Windows
 * shell's taskbar list (ITaskbarList3.SetOverlayIcon). The same level is not sent twice in a row,
 * and off Windows, or where the shell object cannot be made, nothing is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class TaskbarState {
    private static readonly Dictionary<IntPtr, int> shown = new Dictionary<IntPtr, int>();
    private static ITaskbarList3 taskbar;
    // The shell object exists only on Windows; elsewhere (Mono on Linux aborts the whole process
    // when asked to create it) nothing is tried.
    private static bool unavailable = Environment.OSVersion.Platform != PlatformID.Win32NT;

    internal static void Apply(Form form, int level) {
        if (form == null || form.IsDisposed || !form.IsHandleCreated || unavailable) return;
        int badge = level >= 3 ? 3 : level == 2 ? 2 : 0;
        IntPtr hwnd = form.Handle;
        int last;
        if (shown.TryGetValue(hwnd, out last) && last == badge) return;
        try {
            if (taskbar == null) {
                taskbar = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                taskbar.HrInit();
            }
            if (badge == 0) {
                taskbar.SetOverlayIcon(hwnd, IntPtr.Zero, null);
            } else {
                using (Icon dot = Dot(badge == 3 ? Color.FromArgb(220, 38, 38) : Color.FromArgb(245, 158, 11)))
                    taskbar.SetOverlayIcon(hwnd, dot.Handle, badge == 3 ? "Stream Aid needs attention" : "Stream Aid has a warning");
            }
            shown[hwnd] = badge;
        } catch {
            unavailable = true;
        }
    }

    private static Icon Dot(Color color) {
        using (Bitmap bmp = new Bitmap(16, 16)) {
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush b = new SolidBrush(color)) g.FillEllipse(b, 1, 1, 14, 14);
                using (Pen p = new Pen(Color.White, 1.5f)) g.DrawEllipse(p, 1, 1, 14, 14);
            }
            IntPtr h = bmp.GetHicon();
            try { return (Icon)Icon.FromHandle(h).Clone(); }
            finally { DestroyIcon(h); }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    // Methods in vtable order up to SetOverlayIcon; the unused ones only hold their slots.
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3 {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int flags);
        void RegisterTab(IntPtr tab, IntPtr mdi);
        void UnregisterTab(IntPtr tab);
        void SetTabOrder(IntPtr tab, IntPtr insertBefore);
        void SetTabActive(IntPtr tab, IntPtr mdi, uint reserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
        void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
    }
}
