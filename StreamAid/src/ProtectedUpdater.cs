/*
 * The installer route for an update: a copy older than UpdateFloor.MinVersion does not swap
 * itself in place but hands the release to the signed installer. TryStage downloads the signed
 * installer archive, checks it against its signed size and SHA-256, unpacks it and checks that
 * the program inside is the signed build; HandOffWhenUiClosed starts its setup once the window
 * has closed.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class ProtectedUpdater
{
    internal static readonly bool Enabled = true;
    private static string stagedSetup;
    private static string stagedFolder;

    internal static bool TryStage(SignedInstaller installer, string version, string sha256)
    {
        if (installer == null || UpdatePolicy.Compare(installer.Version, version) != 0) return false;
        string url, error;
        if (!UpdateInstallerPolicy.TryResolveUrl(Product.DefaultApiBase, installer.Url, out url, out error)) return false;
        string folder = null;
        try
        {
            folder = UpdateInstallerPolicy.NewTempDir();
            string zip = Path.Combine(folder, "StreamAidSetup.zip");
            string unpacked = Path.Combine(folder, "payload");
            UpdateInstaller.Download(url, zip, installer.Size, null);
            if (!string.Equals(UpdateInstaller.Sha256Of(zip), installer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The installer did not match the signed fingerprint.");
            UpdateInstaller.Extract(zip, unpacked);
            string setup = UpdateInstaller.FindSetup(unpacked);
            string app = Path.Combine(unpacked, "app", Product.ExeName);
            if (!string.Equals(UpdateInstaller.Sha256Of(app), (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The installer does not carry the signed program.");
            stagedSetup = setup;
            stagedFolder = folder;
            return true;
        }
        catch
        {
            if (folder != null) UpdateInstallerPolicy.DeleteTree(folder);
            return false;
        }
    }

    internal static void HandOffWhenUiClosed()
    {
        string setup = stagedSetup, folder = stagedFolder;
        if (setup == null) return;
        stagedSetup = null;
        Application.ApplicationExit += delegate
        {
            try { UpdateInstaller.RunSetup(setup); }
            catch { UpdateInstallerPolicy.DeleteTree(folder); }
        };
    }
}
