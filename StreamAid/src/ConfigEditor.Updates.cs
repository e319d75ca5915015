/*
 * The window's update members that the check, the notices and the install steps share: the
 * verified manifest as the window holds it (UpdateInfo), the last check's time and outcome for
 * Health, the version answer's fields, the request every update check goes through, and the three
 * notices of Help > Check for updates. The notices only announce; whether anything is installed
 * is decided by ShowUpdateResult on the signed manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    // A verified manifest, copied field by field from SignedUpdate, plus its display-only history.
    internal sealed class UpdateInfo
    {
        internal string Version = "";
        internal string Url = "";
        internal string Sha256 = "";
        internal string Notes = "";
        internal string MinVersion = "";
        internal int RequiredUpdater = 1;
        internal string PublishedAt = "";
        internal string KeyId = "";
        internal long Size;
        internal SignedInstaller Installer;
        internal List<UpdateNote> NotesHistory = new List<UpdateNote>();
    }

    // The quiet check runs at most once a day (Health's refresh interval is the same).
    private static readonly TimeSpan QuietCheckEvery = TimeSpan.FromHours(24);
    private static readonly object UpdateCheckGate = new object();
    private static DateTime lastUpdateCheckUtc = DateTime.MinValue;
    private static string lastUpdateCheckResult = "";
    // The version answer behind the last required (accepted) and optional (pending) notice.
    private string AcceptedUpdateBody = "";
    private string PendingUpdateBody = "";

    // A top-level field of a JSON answer as text; "" when absent or unreadable.
    private static string JsonField(string json, string name)
    {
        try
        {
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? "");
            object v;
            if (root == null || !root.TryGetValue(name, out v) || v == null) return "";
            if (v is Dictionary<string, object> || v is System.Collections.ArrayList) return "";
            return (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
        }
        catch { return ""; }
    }

    // Update checks go only to an address this copy allows, never follow a redirect, and give up
    // after 8 seconds like the manifest fetch.
    private static HttpWebRequest CreateProtectedRequest(string url)
    {
        if (!Product.IsAllowedBaseUrl(url))
            throw new InvalidOperationException("The update address is not one this copy will use.");
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        req.Timeout = 8000;
        req.ReadWriteTimeout = 8000;
        req.UserAgent = "StreamAid/" + Product.Version;
        req.AllowAutoRedirect = false;
        return req;
    }

    // A checksums.txt name ("sha256sum" style, "*" marks binary mode) that is the installer archive.
    private static bool IsInstallerAsset(string name)
    {
        string n = (name ?? "").Trim().TrimStart('*');
        return string.Equals(Path.GetFileName(n), "StreamAidSetup.zip", StringComparison.OrdinalIgnoreCase);
    }

    // Leftovers of an earlier, settled update beside the program: its staged copy, backups and
    // scripts. Best-effort.
    private static void CleanupOldUpdateFiles(string folder)
    {
        string[] names = { UpdateStaging.StagedName, Product.ExeName + ".old", "StreamAid.old.exe",
            UpdateSwap.ScriptName, "recover-update.ps1" };
        foreach (string name in names)
        {
            try { string p = Path.Combine(folder, name); if (File.Exists(p)) File.Delete(p); } catch { }
        }
    }

    private void ShowCurrentVersionNotice()
    {
        string local = LocalVersion();
        RecordUpdateCheck("up to date");
        SetBarStatus("You are up to date.");
        MessageBox.Show(this, "You are up to date (version " + (local.Length > 0 ? local : Product.Version) + ").",
            "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowOptionalUpdateNotice(string headline, string detail, DateTime? releasedUtc)
    {
        RecordUpdateCheck("update available");
        SetBarStatus(headline);
        string when = releasedUtc.HasValue
            ? "\r\nReleased " + releasedUtc.Value.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture) + "." : "";
        if (UiDialog.Confirm(this, "Update available", headline + "\r\n" + detail + when + "\r\n\r\nSee the update now?", "Yes", "Not now"))
            OfferSignedUpdate();
    }

    private void ShowMandatoryUpdateNotice(string headline)
    {
        RecordUpdateCheck("update required");
        SetBarStatus(headline);
        MessageBox.Show(this, headline + "\r\n\r\nStream Aid will now fetch the signed update.",
            "Update required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        OfferSignedUpdate();
    }

    // The notices lead here: the signed manifest is fetched and ShowUpdateResult decides.
    private void OfferSignedUpdate()
    {
        string baseUrl = UpdateBaseUrl();
        UpdateInfo info;
        string error;
        UpdateFailureKind failure;
        Cursor = Cursors.WaitCursor;
        try { TryFetchLatest(baseUrl, out info, out error, out failure); }
        finally { Cursor = Cursors.Default; }
        ShowUpdateResult(LocalVersion(), baseUrl, info, failure);
    }

    // A start with --check-updates exists for that check: once its outcome has been shown, the
    // window closes, unless an update or the installer is under way (they close it themselves).
    private void RunPendingCloseAfterUpdateCheck()
    {
        if (!CheckUpdatesOnStart || updateRunning || installerRunning || IsDisposed) return;
        CheckUpdatesOnStart = false;
        Close();
    }
}
