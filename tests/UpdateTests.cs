using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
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
        foreach (string bad in new[] { "1", "1.2.x", "1.2.3.4.5", "1..2", " 1.2", "99999999999.1", "" })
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
        Assert.Equal(UpdateDecision.UpToDate, UpdatePolicy.Decide("1.0.1.98", "1.0.0", "", "", 1, 1));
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

    [Fact]
    public void MissingStateRunsAndUnreadableStateStopsMainsGate()
    {
        UpdateStateData missing = UpdateState.Load(statePath);
        Assert.Equal("", missing.PendingVersion);
        Assert.Equal(UpdateStartupAction.Run, UpdateStartup.Decide(missing, "", false, UpdateLockState.Unknown, false, false));

        Directory.CreateDirectory(Path.GetDirectoryName(statePath));
        File.WriteAllText(statePath, "{\"pendingVersion\":\"1.0.2\",");
        // Main catches this and returns before the window: an unreadable state never lets a
        // pending update run unchecked.
        Assert.ThrowsAny<Exception>(() => UpdateState.Load(statePath));
    }

    [Fact]
    public void PendingRecordFromAFailedUpdateStartsAndStepsBack()
    {
        string from = Sha("old"), to = Sha("new");
        UpdateStateData d = new UpdateStateData { PendingVersion = "1.0.2", PendingFromSha256 = from, PendingToSha256 = to, PendingAttempts = 1 };
        // The new build started once and never confirmed: it runs, and recovery puts the old one back.
        Assert.Equal(UpdateStartupAction.Run, UpdateStartup.Decide(d, to, true, UpdateLockState.Absent, false, false));
        Assert.Equal(RecoveryDecision.Recover, UpdateRecovery.Decide(d, "1.0.2", to));
        d.PendingFromSha256 = "";
        Assert.Equal(RecoveryDecision.CannotRecover, UpdateRecovery.Decide(d, "1.0.2", to));
        d.PendingFromSha256 = from;
        // The first start of the new build carries on; the old build running means the swap never happened.
        d.PendingAttempts = 0;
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

    static string Envelope(RSA rsa, string keyId, string payloadJson)
    {
        byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
        byte[] sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(sig) +
            "\",\"keyId\":\"" + keyId + "\",\"notesHistory\":[]}";
    }

    [Fact]
    public void SignatureCheckAcceptsOnlyAnUntamperedManifestFromATrustedKey()
    {
        using (RSA rsa = new RSACryptoServiceProvider(2048))
        {
            RSAParameters p = rsa.ExportParameters(false);
            AppUpdateKey key = new AppUpdateKey("test-key", Convert.ToBase64String(p.Modulus), Convert.ToBase64String(p.Exponent));
            string payload = "{\"version\":\"1.0.2\",\"size\":3,\"url\":\"https://api.streamaid.example/files/StreamAid.exe\",\"sha256\":\""
                + Sha("new") + "\",\"minVersion\":\"1.0\",\"requiredUpdater\":1,\"notes\":\"Fixes\"}";
            string json = Envelope(rsa, "test-key", payload);
            SignedUpdate signed;
            string error;

            Assert.True(UpdateSignature.TryVerify(json, new[] { key }, out signed, out error), error);
            Assert.Equal("1.0.2", signed.Version);
            Assert.Equal(3, signed.Size);
            Assert.Equal("test-key", signed.KeyId);

            // The same bytes with one field changed after signing.
            string tampered = json.Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("api.streamaid.example", "evil.example"))));
            Assert.False(UpdateSignature.TryVerify(tampered, new[] { key }, out signed, out error));
            Assert.Null(signed);
            // Signed, but not by a key this app trusts.
            Assert.False(UpdateSignature.TryVerify(json, AppUpdateKeys.All(), out signed, out error));
            Assert.False(UpdateSignature.TryVerify(Envelope(rsa, AppUpdateKeys.Current.Fingerprint, payload), AppUpdateKeys.All(), out signed, out error));
        }
    }

    [Fact]
    public void UpdateChecksDefaultToAnAddressTheUpdateGateAccepts()
    {
        // The check asks the licence-server box's address, which starts as the default licence server.
        Assert.True(Product.IsAllowedBaseUrl(ConfigEditor.DefaultLicenceUrl));
    }
}
