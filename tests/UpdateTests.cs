using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The update rules: versions, the decision on a verified manifest, the state file the swap script
// and the next start read, Main's update gate, staging, and the manifest signature check.
public class UpdateTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));
    readonly string statePath;

    public UpdateTests()
    {
        Directory.CreateDirectory(root);
        statePath = Path.Combine(root, "data", "update-state.json");
    }

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch { }
    }

    static string Sha(string text)
    {
        using (SHA256 sha = SHA256.Create())
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    [Fact]
    public void VersionsCompareByNumberAndOnlyStrictVersionsCount()
    {
        Assert.Equal(0, UpdatePolicy.Compare("1.2", "1.2.0"));
        Assert.True(UpdatePolicy.Compare("1.0.10", "1.0.9") > 0);
        Assert.True(UpdatePolicy.IsNewer("1.0.1.99", "1.0.1.98"));
        Assert.False(UpdatePolicy.IsNewer("1.0.1.98", "1.0.1.98"));
        foreach (string bad in new[] { "1", "1.2.x", "1..2", "99999999999.1", "" })
            Assert.False(UpdatePolicy.IsVersionString(bad), bad);
        // Something that is not a version is never newer than a version.
        Assert.False(UpdatePolicy.IsNewer("latest", "1.0"));
        Assert.Equal("1.0.1.98", UpdatePolicy.RunningVersion("Version: 1.0.1.98"));
    }

    [Fact]
    public void DecisionFollowsVersionFloorProtocolAndConfirmedVersion()
    {
        Assert.Equal(UpdateDecision.Install, UpdatePolicy.Decide("1.0.1.98", "1.0.2", "", "", 1, 1));
        Assert.Equal(UpdateDecision.UpToDate, UpdatePolicy.Decide("1.0.1.98", "1.0.1.98", "", "", 1, 1));
        // An older release than the one this PC confirmed is never offered.
        Assert.Equal(UpdateDecision.BlockedRollback, UpdatePolicy.Decide("1.0.1.98", "1.0.1.50", "", "1.0.1.60", 1, 1));
        Assert.Equal(UpdateDecision.NeedsInstaller, UpdatePolicy.Decide("1.0.1.98", "1.1", "1.0.5", "", 1, 1));
        Assert.Equal(UpdateDecision.NeedsNewerUpdater, UpdatePolicy.Decide("1.0.1.98", "1.1", "1.0", "", 2, 1));
        Assert.Equal(UpdateDecision.UpToDate, UpdatePolicy.Decide("1.0.1.98", "", "", "", 1, 1));
    }

    [Fact]
    public void PendingRecordRoundTripsAndOnlyTheStagedBuildConfirmsIt()
    {
        string from = Sha("old"), to = Sha("new");
        Assert.True(UpdateState.BeginPending(statePath, "1.0.1.98", from, "1.0.2", to.ToUpperInvariant()));
        UpdateState.RecordPendingAttempt(statePath);
        UpdateStateData d = UpdateState.Load(statePath);
        Assert.Equal("1.0.2", d.PendingVersion);
        Assert.Equal(from, d.PendingFromSha256);
        Assert.Equal(to, d.PendingToSha256);
        Assert.Equal(1, d.PendingAttempts);
        Assert.True((DateTime.UtcNow - d.PendingStartedUtc).TotalMinutes < 5);

        UpdateState.ConfirmPending(statePath, "1.0.2", from);
        Assert.Equal("1.0.2", UpdateState.Load(statePath).PendingVersion);
        UpdateState.ConfirmPending(statePath, "1.0.2", to);
        d = UpdateState.Load(statePath);
        Assert.Equal("", d.PendingVersion);
        Assert.Equal("1.0.2", d.ConfirmedVersion);
        // The swap script waits for this key in the file.
        Assert.Contains("\"confirmedVersion\":\"1.0.2\"", File.ReadAllText(statePath));
        // A downgrade or a bad hash is never recorded.
        Assert.False(UpdateState.BeginPending(statePath, "1.0.2", from, "1.0.1", to));
        Assert.False(UpdateState.BeginPending(statePath, "1.0.2", "abc", "1.0.3", to));
    }

    // Main run as a program (mono StreamAid.exe) under a HOME of its own: an unreadable
    // update-state.json stops it before the window, and without the file it starts (its first
    // start writes bot_config.json beside the state file).
    [Fact]
    public void MainsGateStopsOnAnUnreadableStateAndStartsWithoutOne()
    {
        string home = Path.Combine(root, "home"), data = Path.Combine(home, ".config", "Stream Aid");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "update-state.json"), "{\"pendingVersion\":\"1.0.2\",");
        using (Process app = StartApp(home))
        {
            bool stopped = app.WaitForExit(60000);
            if (!stopped) app.Kill();
            Assert.True(stopped);
        }
        Assert.False(File.Exists(Path.Combine(data, "bot_config.json")));

        File.Delete(Path.Combine(data, "update-state.json"));
        using (Process app = StartApp(home))
        {
            for (int i = 0; i < 600 && !File.Exists(Path.Combine(data, "bot_config.json")); i++) Thread.Sleep(100);
            Assert.False(app.HasExited);
            app.Kill();
        }
        Assert.True(File.Exists(Path.Combine(data, "bot_config.json")));
    }

    static Process StartApp(string home)
    {
        string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "StreamAid", "bin", "Debug", "net48", "StreamAid.exe"));
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" --no-guard") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        return Process.Start(start);
    }

    [Fact]
    public void PendingRecordFromAFailedUpdateStartsAndStepsBack()
    {
        string from = Sha("old"), to = Sha("new");
        UpdateStateData d = new UpdateStateData { PendingVersion = "1.0.2", PendingFromSha256 = from, PendingToSha256 = to, PendingAttempts = 2 };
        // The new build started twice and never confirmed: it runs, and recovery puts the old one back.
        Assert.Equal(UpdateStartupAction.Run, UpdateStartup.Decide(d, to, true, UpdateLockState.Absent, false, false));
        Assert.Equal(RecoveryDecision.Recover, UpdateRecovery.Decide(d, "1.0.2", to));
        d.PendingFromSha256 = "";
        Assert.Equal(RecoveryDecision.CannotRecover, UpdateRecovery.Decide(d, "1.0.2", to));
        d.PendingFromSha256 = from;
        // One unfinished start of the new build carries on; the old build running means the swap never happened.
        d.PendingAttempts = 1;
        Assert.Equal(RecoveryDecision.Continue, UpdateRecovery.Decide(d, "1.0.2", to));
        Assert.Equal(RecoveryDecision.None, UpdateRecovery.Decide(d, "1.0.1.98", from));
    }

    [Fact]
    public void GateStopsLaunchesOverASwapOrThatCannotBeVerified()
    {
        string from = Sha("old"), to = Sha("new");
        UpdateStateData d = new UpdateStateData { PendingVersion = "1.0.2", PendingFromSha256 = from, PendingToSha256 = to };
        Assert.Equal(UpdateStartupAction.ExitSwapActive, UpdateStartup.Decide(d, from, true, UpdateLockState.Held, false, false));
        // The script's own launches pass the lock, but only as the bytes the record names.
        Assert.Equal(UpdateStartupAction.Run, UpdateStartup.Decide(d, to, true, UpdateLockState.Held, true, false));
        Assert.Equal(UpdateStartupAction.ExitUnverified, UpdateStartup.Decide(d, from, true, UpdateLockState.Held, true, false));
        Assert.Equal(UpdateStartupAction.Run, UpdateStartup.Decide(d, from, true, UpdateLockState.Held, false, true));
        Assert.Equal(UpdateStartupAction.ExitUnverified, UpdateStartup.Decide(d, "", false, UpdateLockState.Absent, false, false));
    }

    [Fact]
    public void StagingCopiesOnlyTheVerifiedDownloadAndBacksUpTheRunningBuild()
    {
        string exe = Path.Combine(root, "StreamAid.exe"), download = Path.Combine(root, "download.exe");
        File.WriteAllText(exe, "old");
        File.WriteAllText(download, "new");
        string staged, backup, oldSha, failure;

        Assert.False(UpdateStaging.Stage(exe, download, Sha("other"), out staged, out backup, out oldSha, out failure));
        Assert.NotNull(failure);
        Assert.False(File.Exists(staged));

        Assert.True(UpdateStaging.Stage(exe, download, Sha("new").ToUpperInvariant(), out staged, out backup, out oldSha, out failure), failure);
        Assert.Equal("new", File.ReadAllText(staged));
        Assert.Equal("old", File.ReadAllText(backup));
        Assert.Equal(Sha("old"), oldSha);
        Assert.Equal(exe + ".old", backup);
    }

    // The update stand-in signs its manifest with a key of its own: the check refuses it as a
    // security failure, and naming the app's own key over that signature does not pass either.
    [StubsFact]
    public void UpdateCheckRefusesTheStandInsManifest()
    {
        object[] args = { Product.DefaultApiBase, null, null, null };
        Assert.False((bool)typeof(ConfigEditor).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == "TryFetchLatest" && m.GetParameters().Length == 4).Invoke(null, args));
        Assert.Null(args[1]);
        Assert.Equal("Security", args[3].ToString());

        var web = new WebClient();
        web.Headers[HttpRequestHeader.UserAgent] = "StreamAid/" + Product.Version;
        string json = web.DownloadString(Product.DefaultApiBase + "/v1/latest");
        string keyId = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)["keyId"];
        SignedUpdate signed;
        string error;
        Assert.False(UpdateSignature.TryVerify(json.Replace(keyId, AppUpdateKeys.Current.Fingerprint), AppUpdateKeys.All(), out signed, out error));
        Assert.Null(signed);
    }
}
