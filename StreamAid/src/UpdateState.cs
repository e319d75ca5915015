/*
 * The update-state file: the version this PC last confirmed after an update, and the pending
 * record an in-place update leaves before the swap (target version and hash, the hash of the
 * build it replaces, start attempts, start time). The swap script polls "confirmedVersion" in it.
 * A missing file is an empty state; a file that exists but cannot be read or parsed throws, so
 * Main's update gate stops rather than starting past a pending update it cannot see.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class UpdateStateData
{
    internal string ConfirmedVersion = "";
    internal string PendingVersion = "";
    // Hash of the build the update started from: what recovery puts back.
    internal string PendingFromSha256 = "";
    // Hash of the staged build the update installs.
    internal string PendingToSha256 = "";
    internal int PendingAttempts;
    internal DateTime PendingStartedUtc = DateTime.MinValue;
}

internal static class UpdateState
{
    internal const string FileName = "update-state.json";

    internal static string DefaultPath()
    {
        return Path.Combine(Product.DefaultDataDir, FileName);
    }

    internal static bool IsSha256(string s)
    {
        if (s == null || s.Length != 64) return false;
        foreach (char c in s)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
        return true;
    }

    // Missing file: empty state. Unreadable or not a JSON object: throws.
    internal static UpdateStateData Load(string path)
    {
        UpdateStateData d = new UpdateStateData();
        if (!File.Exists(path)) return d;
        string text = File.ReadAllText(path, Encoding.UTF8);
        Dictionary<string, object> root;
        // Mono's parser accepts a cut-off object, so a file that does not close is refused here.
        if (!text.Trim().EndsWith("}", StringComparison.Ordinal)) throw new InvalidDataException("The update state file is incomplete.");
        try { root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
        catch (Exception ex) { throw new InvalidDataException("The update state file could not be read.", ex); }
        if (root == null) throw new InvalidDataException("The update state file is empty.");
        d.ConfirmedVersion = Text(root, "confirmedVersion");
        d.PendingVersion = Text(root, "pendingVersion");
        d.PendingFromSha256 = Text(root, "pendingFromSha256");
        d.PendingToSha256 = Text(root, "pendingToSha256");
        int attempts;
        d.PendingAttempts = Int32.TryParse(Text(root, "pendingAttempts"), NumberStyles.Integer, CultureInfo.InvariantCulture, out attempts) ? attempts : 0;
        DateTime started;
        if (DateTime.TryParse(Text(root, "pendingStartedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out started))
            d.PendingStartedUtc = started.ToUniversalTime();
        return d;
    }

    private static string Text(Dictionary<string, object> root, string key)
    {
        object v;
        if (!root.TryGetValue(key, out v) || v == null) return "";
        return (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
    }

    // Writes the whole state through a temporary file, so the swap script never reads half a file.
    internal static void SavePending(string path, UpdateStateData d)
    {
        Dictionary<string, object> root = new Dictionary<string, object>();
        root["confirmedVersion"] = d.ConfirmedVersion ?? "";
        root["pendingVersion"] = d.PendingVersion ?? "";
        root["pendingFromSha256"] = d.PendingFromSha256 ?? "";
        root["pendingToSha256"] = d.PendingToSha256 ?? "";
        root["pendingAttempts"] = d.PendingAttempts;
        root["pendingStartedUtc"] = d.PendingStartedUtc == DateTime.MinValue ? ""
            : d.PendingStartedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string temp = path + ".writing";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(root), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    // Records the update about to be swapped in. False when the record is not usable or cannot
    // be written; the caller then changes nothing.
    internal static bool BeginPending(string path, string fromVersion, string fromSha256, string toVersion, string toSha256)
    {
        toVersion = (toVersion ?? "").Trim();
        if (!UpdatePolicy.IsVersionString(toVersion) || !IsSha256(fromSha256) || !IsSha256(toSha256)) return false;
        if (UpdatePolicy.IsVersionString(fromVersion) && UpdatePolicy.Compare(toVersion, fromVersion) <= 0) return false;
        try
        {
            UpdateStateData d = Load(path);
            d.PendingVersion = toVersion;
            d.PendingFromSha256 = fromSha256.Trim().ToLowerInvariant();
            d.PendingToSha256 = toSha256.Trim().ToLowerInvariant();
            d.PendingAttempts = 0;
            d.PendingStartedUtc = DateTime.UtcNow;
            SavePending(path, d);
            return true;
        }
        catch { return false; }
    }

    internal static void ClearPending(string path)
    {
        if (!File.Exists(path)) return;
        UpdateStateData d = Load(path);
        d.PendingVersion = "";
        d.PendingFromSha256 = "";
        d.PendingToSha256 = "";
        d.PendingAttempts = 0;
        d.PendingStartedUtc = DateTime.MinValue;
        SavePending(path, d);
    }

    // One more start of the pending build that has not yet confirmed.
    internal static void RecordPendingAttempt(string path)
    {
        UpdateStateData d = Load(path);
        if (d.PendingVersion.Length == 0) return;
        d.PendingAttempts++;
        SavePending(path, d);
    }

    // The running build confirms the pending update only when it is that update: the same
    // version and the same bytes. The record is then settled and confirmedVersion written.
    internal static void ConfirmPending(string path, string runningVersion, string runningSha256)
    {
        UpdateStateData d = Load(path);
        if (d.PendingVersion.Length == 0) return;
        if (!String.Equals((runningSha256 ?? "").Trim(), d.PendingToSha256, StringComparison.OrdinalIgnoreCase)) return;
        if (!UpdatePolicy.IsVersionString(runningVersion) || UpdatePolicy.Compare(runningVersion, d.PendingVersion) != 0) return;
        d.ConfirmedVersion = d.PendingVersion;
        d.PendingVersion = "";
        d.PendingFromSha256 = "";
        d.PendingToSha256 = "";
        d.PendingAttempts = 0;
        d.PendingStartedUtc = DateTime.MinValue;
        SavePending(path, d);
    }
}
