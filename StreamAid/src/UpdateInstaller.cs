/*
 * Downloads an update installer archive into a file whose length must match an expected size,
 * hashes files as lowercase SHA-256 hex, unpacks the archive under one folder, checks that both
 * the setup executable and the app executable are present, and starts setup. Callers go through
 * Download, Sha256Of, Extract, FindSetup and RunSetup in that order, then DeleteAfterExit, so the
 * temporary folder outlives the running setup. Cleanup of earlier leftovers and the per-entry path
 * and deletion rules come from UpdateInstallerPolicy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

// Download, unpack, and launch StreamAidSetup.exe.

internal static class UpdateInstaller
{
    internal static void CleanupOld()
    {
        UpdateInstallerPolicy.CleanupOld();
    }

    internal static string Download(string url, string file, long expectedSize, Action<int> progress)
    {
        // Only sizes from 1 byte to 256 MiB are accepted. A zero size would also make the
        // percentage division below divide by zero.
        if (expectedSize <= 0 || expectedSize > 268435456L)
            throw new IOException("The signed installer size is not usable.");
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET"; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
        req.UserAgent = "StreamAid/1.0.1.98";
        // With redirects off, a 3xx answer comes back as the response itself and is rejected by
        // the status check below instead of being followed.
        req.AllowAutoRedirect = false;
        using (var resp = (HttpWebResponse)req.GetResponse())
        {
            if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("The installer server answered " + (int)resp.StatusCode + ".");
            // ContentLength is -1 when the server sends none, which passes here; the byte count in
            // the loop enforces the limit either way.
            if (resp.ContentLength > expectedSize) throw new IOException("The installer is larger than its signed size.");
            using (var stream = resp.GetResponseStream())
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[64 * 1024];
                // lastPct starts at -2 so the first chunk always reports, even at 0%.
                long total = 0; int lastPct = -2; int read;
                while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    total += read;
                    if (total > expectedSize) throw new IOException("The installer grew past its signed size.");
                    fs.Write(buf, 0, read);
                    // For example, 500 of 1000 bytes gives 50. The total stays under 2^28, so
                    // total * 100 cannot overflow a long.
                    int pct = (int)(total * 100 / expectedSize);
                    if (pct != lastPct) { lastPct = pct; if (progress != null) progress(pct); }
                }
            }
        }
        var download = new FileInfo(file);
        // A stream that ends early leaves the loop normally, so only this length check rejects a
        // short download.
        if (!download.Exists || download.Length != expectedSize)
            throw new IOException("The installer was not the signed size.");
        return file;
    }

    internal static string Sha256Of(string path)
    {
        using (var sha = SHA256.Create())
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var hash = sha.ComputeHash(fs);
            var sb = new System.Text.StringBuilder();
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    internal static void Extract(string zipPath, string destination)
    {
        Directory.CreateDirectory(destination);
        string root = Path.GetFullPath(destination);
        // The trailing backslash stops a sibling such as C:\t\dest2 from passing as inside
        // C:\t\dest.
        string prefix = root.TrimEnd('\\') + "\\";
        int entries = 0;
        long bytes = 0;
        using (var archive = ZipFile.OpenRead(zipPath))
        {
            if (archive.Entries.Count > 1000)
                throw new IOException("The installer zip has too many entries.");
            foreach (var entry in archive.Entries)
            {
                entries++;
                if (entries > 1000) throw new IOException("The installer zip has too many entries.");
                string entryPath = entry.FullName;
                if (!UpdateInstallerPolicy.IsSafeEntry(entryPath))
                    throw new IOException("The installer zip contains an unsafe path.");
                string normalized = UpdateInstallerPolicy.NormalizeEntryPath(entryPath);
                string resolved = Path.GetFullPath(Path.Combine(root, normalized));
                if (!resolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The installer zip points outside its folder.");
                // Directory entries create their folder and add nothing to the byte total.
                if (normalized.EndsWith("/", StringComparison.Ordinal))
                { Directory.CreateDirectory(resolved); continue; }
                // entry.Length is the uncompressed size, summed across all files and capped at 256
                // MiB in total.
                bytes += entry.Length;
                if (bytes > 268435456L)
                    throw new IOException("The installer zip is too large when unpacked.");
                string parent = Path.GetDirectoryName(resolved);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                entry.ExtractToFile(resolved, true);
            }
        }
    }

    internal static string FindSetup(string folder)
    {
        string setup = Path.Combine(folder, "StreamAidSetup.exe");
        string app = Path.Combine(folder, "app", "StreamAid.exe");
        if (!File.Exists(setup) || !File.Exists(app))
            throw new IOException("The installer zip does not contain StreamAidSetup.exe and app\\StreamAid.exe.");
        return setup;
    }

    internal static Process RunSetup(string setup)
    {
        // Setup is started only when the marker is cleared; otherwise nothing is launched.
        if (!UpdateStaging.TryClearInternetMark(setup))
            throw new IOException("The installer download marker could not be removed, so the installer was not started.");
        return Process.Start(new ProcessStartInfo(setup)
        { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(setup) });
    }

    internal static void DeleteAfterExit(Process process, string tempDir)
    {
        // Without a process, the folder is removed at once.
        if (process == null) { UpdateInstallerPolicy.DeleteTree(tempDir); return; }
        // Deletion runs on a thread-pool thread after setup exits. Any exception from WaitForExit
        // is swallowed so the deletion still runs.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try { process.WaitForExit(); } catch { }
            UpdateInstallerPolicy.DeleteTree(tempDir);
        });
    }
}
