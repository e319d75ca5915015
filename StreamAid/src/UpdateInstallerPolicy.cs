/*
 * Checks and helpers used around installing an update package. TryResolveUrl turns the advertised
 * address into a full one and accepts it only if Product allows it and it names a zip file.
 * IsSafeEntry and NormalizeEntryPath vet the archive's entry names before extraction. Extraction
 * folders are created under the temp path with a fixed prefix, and a folder is deleted only after
 * IsOurTempDir confirms both its location and its prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

// Bounded update reads and installer validation: size cap, entry count cap,
// address checks and safe zip entry names.
internal static class UpdateInstallerPolicy
{
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes.
    /// </summary>
    internal const long MaxInstallerBytes = 256L * 1024L * 1024L;
    internal const int MaxEntries = 1000;
    internal const string TempPrefix = "MelmeRio-installer-";
    // The installer inside a downloaded archive: a Windows Installer package, or else setup.
    internal const string AssetName = "StreamAidSetup.msi";
    internal const string ExeName = "StreamAidSetup.exe";

    // Starts the unpacked installer once its download marker is gone.
    internal static void LaunchInner(string path)
    {
        if (!UpdateStaging.TryClearInternetMark(path))
            throw new IOException("The installer download marker could not be removed, so the installer was not started.");
        ProcessStartInfo psi = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("msiexec.exe", "/i \"" + path + "\"")
            : new ProcessStartInfo(path);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Path.GetDirectoryName(path);
        Process.Start(psi);
    }

    // Download page shown when no package link is available.
    internal static string DownloadPage
    {
        get { return Product.Normalize("https://api.vendor.example") + "/download"; }
    }

    // Accept an allowed absolute address or a root-relative path on the base
    // address, and only for a zip package.
    internal static bool TryResolveUrl(string baseUrl, string installerUrl, out string full, out string error)
    {
        full = "";
        error = null;
        string u = (installerUrl ?? "").Trim();
        if (u.Length == 0) { error = "The signed installer address is empty."; return false; }
        // A single leading slash means a path on the base address. A leading "//" is rejected
        // rather than being read as another host.
        if (u[0] == '/')
        {
            if (u.Length < 2 || u[1] == '/') { error = "The signed installer address is not usable."; return false; }
            u = Product.Normalize(baseUrl) + u;
        }
        // The allow check runs on the combined address, so a relative path is judged together with
        // its base.
        if (!Product.IsAllowedBaseUrl(u)) { error = "The signed installer address is not one this copy will use."; return false; }
        // The case-insensitive check accepts ".ZIP". Anything after the extension, such as a query
        // string, causes rejection.
        if (!u.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) { error = "The signed installer is not a zip file."; return false; }
        full = u;
        return true;
    }

    // Treat every zip entry name as hostile: no parent-directory climbing, no
    // rooted path, no drive or stream colon, no overlong name. Forward slashes
    // are the zip separator, so nested entries are allowed.
    internal static bool IsSafeEntry(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (name.Length > 240) return false;
        if (name[0] == '/' || name[0] == '\\') return false;
        if (name.IndexOf(':') >= 0) return false;
        string[] parts = name.Replace('\\', '/').Split('/');
        foreach (string part in parts)
        {
            // Empty parts reject doubled slashes and a trailing slash, so "bin//a.dll" and
            // directory entries such as "bin/" fail, while "bin/a.dll" passes.
            if (part.Length == 0 || part == "." || part == "..") return false;
        }
        return true;
    }

    // Use one separator for entry paths before comparing them.
    internal static string NormalizeEntryPath(string name)
    {
        return (name ?? "").Replace('\\', '/');
    }

    // Unique extraction folder inside the local temp area.
    internal static string NewTempDir()
    {
        // The "N" format gives 32 hexadecimal digits with no hyphens, so each call names a new
        // folder.
        string dir = Path.Combine(Path.GetTempPath(), TempPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static bool IsOurTempDir(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The trailing backslash makes a sibling folder whose name only starts with the temp
            // path fail the prefix test. GetFullPath has already resolved any ".." segments.
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
            if (!full.StartsWith(temp, StringComparison.OrdinalIgnoreCase)) return false;
            string leaf = Path.GetFileName(full);
            // Any exception, such as an invalid path, answers false.
            return leaf.StartsWith(TempPrefix, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    internal static void DeleteTree(string path)
    {
        try { if (Directory.Exists(path) && IsOurTempDir(path)) Directory.Delete(path, recursive: true); }
        catch { }   // cleanup is best-effort
    }

    // Remove extraction folders left behind that are older than a day.
    internal static void CleanupOld()
    {
        try
        {
            foreach (string dir in Directory.GetDirectories(Path.GetTempPath(), TempPrefix + "*"))
            {
                if (!IsOurTempDir(dir)) continue;
                // Age is measured from the folder's own last write time, and only folders more
                // than 24 hours old are removed.
                try { if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1)) Directory.Delete(dir, recursive: true); }
                catch { }   // still in use by another live attempt
            }
        }
        catch { }
    }
}
