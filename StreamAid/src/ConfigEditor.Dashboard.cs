/*
 * Dashboard header layout and chat restore: the names the dashboard tab calls, wired to the
 * handlers that hold their bodies (DashboardHeaderResize and RestoreFromChat).
 */
using System;
using System.Windows.Forms;

partial class ConfigEditor
{
    /// <summary>Places the header's right-anchored buttons and status labels for its width.</summary>
    void LayoutDashboardHeader(Panel header)
    {
        DashboardHeaderResize(header)(header, EventArgs.Empty);
    }

    /// <summary>
    /// Reopens the chat drawer that the dashboard collapsed when restoreCollapsed is set, and
    /// leaves the compact dashboard chat mode.
    /// </summary>
    void RestoreDashboardChat(bool restoreCollapsed)
    {
        RestoreFromChat(restoreCollapsed)();
    }
}
