/*
 * Decides from the saved update state, and from the hash and version of the running build, whether
 * a launch after an automatic update needs no action, should carry on, should step back, or cannot
 * step back. It also writes a plain-text notice beside the target executable.
 */
using System;
using System.IO;
using System.Text;

// How the updater answers the one dangerous doubt: a launched build that may have
// stopped after an automatic update and not come up cleanly, decided from state on disk.
internal static class UpdateRecovery
{
    // How many unfinished launches the updater presumes an automatic update before it
    // steps back.
    internal const int AttemptsBeforeRecovery = 2;

    // The decision itself - pure, so the rules are testable. d is the saved update
    // state; runningSha256 is the build this launch is, hashed from the file.
    // Returns None / Continue / Recover / CannotRecover.
    internal static RecoveryDecision Decide(UpdateStateData d, string runningVersion, string runningSha256)
    {
        if (d == null || d.PendingVersion.Length == 0) return RecoveryDecision.None;
        // An old state file left by something else, or a build installed by other
        // means: do not guess.
        if (!String.Equals((runningSha256 ?? "").Trim(), d.PendingToSha256, StringComparison.OrdinalIgnoreCase))
            return RecoveryDecision.None;
        // A running build older than the pending one is a leftover record as well.
        if (!UpdatePolicy.IsVersionString(runningVersion) || UpdatePolicy.Compare(runningVersion, d.PendingVersion) < 0)
            return RecoveryDecision.None;
        // With AttemptsBeforeRecovery or more recorded attempts, stepping back needs a valid hash
        // of the build that was updated from. For example, attempts 2 with that hash gives Recover.
        if (d.PendingAttempts < AttemptsBeforeRecovery) return RecoveryDecision.Continue; // below the threshold
        if (!UpdateState.IsSha256(d.PendingFromSha256)) return RecoveryDecision.CannotRecover;
        return RecoveryDecision.Recover;
    }

    internal static string NoticePath(string targetPath)
    {
        return Path.Combine(Path.GetDirectoryName(targetPath), "update-recovery.txt");
    }

    internal static void WriteNotice(string targetPath, string text)
    {
        // Written as UTF-8 without a byte-order mark. Any failure is ignored, so the notice never
        // stops the caller.
        try { File.WriteAllText(NoticePath(targetPath), text + "\r\n", new UTF8Encoding(false)); }
        catch { }
    }
}
