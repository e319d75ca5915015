/*
 * Downloads an update program into a temporary file and keeps it only when it is exactly the
 * published size and SHA-256; otherwise the file is deleted and an IOException says why.
 */
using System;
using System.IO;

internal static class UpdateDownloadSafety
{
    internal static void DownloadToTemp(string url, string file, long size, string sha256, Action<int> progress)
    {
        string expected = (sha256 ?? "").Trim().ToLowerInvariant();
        if (!UpdateState.IsSha256(expected)) throw new IOException("The published fingerprint is not usable.");
        try
        {
            UpdateInstaller.Download(url, file, size, progress);
            if (UpdateInstaller.Sha256Of(file) != expected)
                throw new IOException("The download did not match the published file, so nothing was changed.");
        }
        catch
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            throw;
        }
    }
}
