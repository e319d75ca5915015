/*
 * Main's update gate, run when the state file holds a pending update. Probe asks whether a swap
 * or recovery script holds the update lock for this install (the mutex the scripts in
 * UpdateSwap.cs create: Global\StreamAidUpdate-<user SID>-<first 16 hex of the SHA-256 of the
 * lower-cased full path>). Decide stops a launch that would run over an active swap, and a
 * launch that cannot show it is the build the pending record expects.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class UpdateStartup
{
    internal static string LockName(string exePath, string userSid)
    {
        string canonical = System.IO.Path.GetFullPath(exePath).ToLowerInvariant();
        StringBuilder sb = new StringBuilder();
        using (SHA256 sha = SHA256.Create())
            foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))) sb.Append(b.ToString("x2"));
        return "Global\\StreamAidUpdate-" + userSid + "-" + sb.ToString().Substring(0, 16);
    }

    internal static UpdateLockState Probe(string exePath, string userSid)
    {
        if (string.IsNullOrEmpty(userSid)) return UpdateLockState.Unknown;
        try
        {
            Mutex m;
            if (!Mutex.TryOpenExisting(LockName(exePath, userSid), MutexRights.Synchronize, out m)) return UpdateLockState.Absent;
            m.Dispose();
            return UpdateLockState.Held;
        }
        catch { return UpdateLockState.Unknown; }
    }

    // The scripts start the new build with --update-candidate and the restored one with
    // --update-restored while they still hold the lock; any other launch during a swap exits.
    // A launch that could not hash itself, or a flagged launch whose bytes are not the build
    // the record names for it, exits unverified. Everything else runs, and the window's
    // recovery check settles the record.
    internal static UpdateStartupAction Decide(UpdateStateData state, string exeSha256, bool hashed,
        UpdateLockState lockState, bool updateCandidate, bool updateRestored)
    {
        if (state == null || state.PendingVersion.Length == 0) return UpdateStartupAction.Run;
        if (lockState == UpdateLockState.Held && !updateCandidate && !updateRestored) return UpdateStartupAction.ExitSwapActive;
        if (!hashed) return UpdateStartupAction.ExitUnverified;
        string sha = (exeSha256 ?? "").Trim();
        if (updateCandidate && !String.Equals(sha, state.PendingToSha256, StringComparison.OrdinalIgnoreCase))
            return UpdateStartupAction.ExitUnverified;
        if (updateRestored && !String.Equals(sha, state.PendingFromSha256, StringComparison.OrdinalIgnoreCase))
            return UpdateStartupAction.ExitUnverified;
        return UpdateStartupAction.Run;
    }
}
