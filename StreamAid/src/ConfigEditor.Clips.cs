/*
 * The clip hand-over's start-up part of the window. OpenClipOnStart keeps a `--show-clip` path
 * that no running copy took (Main, ConfigEditor.Main.cs); once the window is shown,
 * StartClipEditorLoad (ConfigEditor.Constructor.cs) opens that clip the way a running copy opens a
 * handed-over one (ClipHandover.OpenInExplorer).
 */
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    internal static string OpenClipOnStart = "";

    private void StartClipEditorLoad(string path)
    {
        ClipHandover.OpenInExplorer(path);
    }
}
