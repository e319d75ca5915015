/*
 * Puts a verified update beside the running program for the swap script: the staged copy
 * (app-update-next.exe) and a backup copy of the running build (<exe>.old), each checked by
 * SHA-256 after copying, and returns the running build's hash for the pending record. Also
 * removes the Windows download marker (the Zone.Identifier stream) from a file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

internal static class UpdateStaging
{
    internal const string StagedName = "app-update-next.exe";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeleteFileW(string path);

    // True when the file carries no download marker afterwards. Only NTFS keeps alternate
    // streams, so off Windows there is never one to remove.
    internal static bool TryClearInternetMark(string path)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return true;
        try
        {
            if (DeleteFileW(path + ":Zone.Identifier")) return true;
            int err = Marshal.GetLastWin32Error();
            return err == 2 || err == 3; // file or path not found: no marker
        }
        catch { return false; }
    }

    internal static bool Stage(string runningExe, string downloaded, string expectedSha256,
        out string staged, out string backup, out string runningSha256, out string failure)
    {
        string dir = Path.GetDirectoryName(runningExe);
        staged = Path.Combine(dir, StagedName);
        backup = runningExe + ".old";
        runningSha256 = "";
        failure = null;
        string expected = (expectedSha256 ?? "").Trim().ToLowerInvariant();
        try
        {
            if (!UpdateState.IsSha256(expected) || UpdateInstaller.Sha256Of(downloaded) != expected)
            { failure = "The download did not match the published file, so nothing was changed."; return false; }
            runningSha256 = UpdateInstaller.Sha256Of(runningExe);
            if (File.Exists(staged)) File.Delete(staged);
            if (File.Exists(backup)) File.Delete(backup);
            File.Copy(downloaded, staged, false);
            if (!TryClearInternetMark(staged) || UpdateInstaller.Sha256Of(staged) != expected)
                throw new IOException("The staged copy is not the verified download.");
            File.Copy(runningExe, backup, false);
            if (UpdateInstaller.Sha256Of(backup) != runningSha256)
                throw new IOException("The backup of this version does not match it.");
            return true;
        }
        catch (Exception ex)
        {
            try { if (File.Exists(staged)) File.Delete(staged); } catch { }
            try { if (File.Exists(backup)) File.Delete(backup); } catch { }
            failure = "The update could not be prepared: " + ex.Message;
            return false;
        }
    }
}
