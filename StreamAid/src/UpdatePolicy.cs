/*
 * Version rules for updates and the decision on a verified manifest. A version string is two to
 * four dot-separated ASCII integer parts that each fit an Int32 (the same rule the swap script's
 * Test-SameVersion uses); missing trailing parts count as zero, so 1.2 equals 1.2.0.
 */
using System;
using System.Globalization;

internal static class UpdatePolicy
{
    internal static bool IsVersionString(string v)
    {
        int[] parts;
        return TryParse(v, out parts);
    }

    private static bool TryParse(string v, out int[] parts)
    {
        parts = null;
        if (string.IsNullOrEmpty(v)) return false;
        string[] s = v.Split('.');
        if (s.Length < 2 || s.Length > 4) return false;
        int[] n = new int[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i].Length == 0) return false;
            foreach (char c in s[i]) if (c < '0' || c > '9') return false;
            if (!Int32.TryParse(s[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        }
        parts = n;
        return true;
    }

    // Negative when a is older than b, zero when equal, positive when newer. A string that is not
    // a version sorts below every version, and two such strings are equal.
    internal static int Compare(string a, string b)
    {
        int[] x, y;
        bool okA = TryParse(a, out x), okB = TryParse(b, out y);
        if (!okA || !okB) return okA == okB ? 0 : (okA ? 1 : -1);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            if (p != q) return p < q ? -1 : 1;
        }
        return 0;
    }

    // True only when both are versions and latest is the newer.
    internal static bool IsNewer(string latest, string local)
    {
        return IsVersionString(latest) && IsVersionString(local) && Compare(latest, local) > 0;
    }

    internal static bool IsUpdateAvailable(string local, string latest)
    {
        return IsNewer(latest, local);
    }

    // The version shown on the label ("Version: 1.0.1.98"), or "" when it holds none.
    internal static string RunningVersion(string labelText)
    {
        foreach (string token in (labelText ?? "").Split(new[] { ' ', '\t', ':' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = token.TrimStart('v', 'V');
            if (IsVersionString(t)) return t;
        }
        return "";
    }

    // What to do with a verified manifest. A release older than the version this PC last
    // confirmed is a rollback and is never offered; one that is not newer than the running copy
    // is up to date. A running copy below minVersion, or a release that needs a newer updater
    // protocol than this copy's, goes through the installer instead of the in-place swap.
    internal static UpdateDecision Decide(string local, string latest, string minVersion, string confirmedVersion, int requiredUpdater, int updaterProtocol)
    {
        if (!IsVersionString(latest)) return UpdateDecision.UpToDate;
        if (IsVersionString(confirmedVersion) && Compare(latest, confirmedVersion) < 0) return UpdateDecision.BlockedRollback;
        bool knownLocal = IsVersionString(local);
        if (knownLocal && Compare(latest, local) <= 0) return UpdateDecision.UpToDate;
        if (!string.IsNullOrEmpty(minVersion) && (!knownLocal || Compare(local, minVersion) < 0)) return UpdateDecision.NeedsInstaller;
        if (requiredUpdater > updaterProtocol) return UpdateDecision.NeedsNewerUpdater;
        return UpdateDecision.Install;
    }
}
