/*
 * Tests the installer's Setup helpers against a throwaway payload folder, data folder and
 * uninstall registry key, all unique to each test instance, covering copying, version detection,
 * payload and folder checks and path comparison. The extern alias reaches the installer assembly,
 * whose Setup, Product and Wizard types come through it, and private Wizard methods are called by
 * reflection. The last test reads what the wizard saved with the main window's own readers, so
 * both sides must agree on file names and format.
 */
extern alias part;

using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using Setup = part::Setup;

// The setup wizard's own rules: the payload, the program folder, what an earlier install left, and
// the pending-*.txt hand-offs the app reads when it opens. One class, so the shared static state of
// Setup is never used by two tests at once.
public class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    readonly string payload;

    public SetupTests()
    {
        payload = Path.Combine(root, "package", "app");
        Directory.CreateDirectory(Path.Combine(payload, "runtimes"));
        File.WriteAllText(Path.Combine(payload, "StreamAid.exe"), "exe");
        File.WriteAllText(Path.Combine(payload, "runtimes", "native.dll"), "dll");
        // These Setup settings are static, so every test constructor points them at its own root
        // before anything runs.
        Setup.PayloadDir = payload;
        Setup.DataDir = Path.Combine(root, "data");
        // A random key under HKCU means DetectInstalled sees only what this test wrote.
        Setup.UninstallKey = @"Software\SetupTests\" + Guid.NewGuid().ToString("N");
    }

    public void Dispose()
    {
        // Deletes the shared parent key and so the keys of every test. The false argument means a
        // missing key does not throw.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\SetupTests", false); } catch { }
        try { Directory.Delete(root, true); } catch { }
    }

    [Fact]
    public void InstallCopiesThePayloadAndTheNextRunFindsIt()
    {
        string folder = Path.Combine(root, "Programs", "Stream Aid");
        string problem, detail;
        // On failure, the problem text becomes the assertion message.
        Assert.True(Setup.ValidateFolder(folder, out problem, out detail), problem);
        Setup.CopyApp(folder);
        Setup.WriteUninstaller(folder);

        Assert.Equal("dll", File.ReadAllText(Path.Combine(folder, "runtimes", "native.dll")));
        // The app's Help > Uninstall runs the script with -Force.
        Assert.Contains("param([switch]$Force)", File.ReadAllText(Path.Combine(folder, "uninstall.ps1")));
        // After the copy and the uninstaller are written, DetectInstalled finds this install with
        // the product's own version, so the kind is Same.
        var found = Setup.DetectInstalled();
        Assert.Equal(Setup.Kind.Same, found.Kind);
        Assert.Equal(part::Product.Version, found.Version);
        Assert.True(Setup.SamePath(folder, found.Folder));
        // A reinstall over the copy is allowed, though the folder is no longer empty.
        Assert.True(Setup.ValidateFolder(folder, out problem, out detail), problem);
    }

    /// <summary>
    /// The expected kinds rely on the build's version lying below 99.0 and above 1.0.0.5. Text that
    /// is not a version gives Unreadable.
    /// </summary>
    [Theory]
    [InlineData("99.0", "Newer")]
    [InlineData("1.0.0.5", "Update")]
    [InlineData("not a version", "Unreadable")]
    public void DetectInstalledComparesTheRecordedVersion(string version, string kind)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Setup.UninstallKey))
        {
            key.SetValue("DisplayVersion", version);
            key.SetValue("InstallLocation", Path.Combine(root, "old"));
        }
        var found = Setup.DetectInstalled();
        Assert.Equal(kind, found.Kind.ToString());
        // The folder comes from InstallLocation even when the version cannot be read.
        Assert.Equal(Path.Combine(root, "old"), found.Folder);
    }

    [Fact]
    public void NothingRecordedIsAFreshInstall()
    {
        // The fresh key was never written, so nothing is found.
        Assert.Equal(Setup.Kind.None, Setup.DetectInstalled().Kind);
    }

    [Fact]
    public void PayloadMustHoldTheAppsProgram()
    {
        string bad;
        // PayloadOk needs the program file in the payload, and the message names it when it is
        // missing. A payload folder that does not exist fails as well.
        Assert.True(Setup.PayloadOk(out bad));
        File.Delete(Path.Combine(payload, "StreamAid.exe"));
        Assert.False(Setup.PayloadOk(out bad));
        Assert.Contains("StreamAid.exe", bad);
        Setup.PayloadDir = Path.Combine(root, "nowhere");
        Assert.False(Setup.PayloadOk(out bad));
    }

    [Fact]
    public void FoldersThatCannotTakeTheProgramAreRefused()
    {
        string file = Path.Combine(root, "file");
        File.WriteAllText(file, "");
        string problem, detail;
        // Four cases are refused, each with a problem text: an empty path, a relative path, a path
        // that is a file, and the payload folder itself.
        foreach (string folder in new[] { "", "relative" + Path.DirectorySeparatorChar + "Stream Aid", file, payload })
        {
            Assert.False(Setup.ValidateFolder(folder, out problem, out detail), folder);
            Assert.NotEqual("", problem);
        }
    }

    [Fact]
    public void SamePathIgnoresCaseAndTrailingSeparators()
    {
        // A trailing separator and a different case still compare equal, a child folder does not,
        // and two empty strings are not the same path.
        Assert.True(Setup.SamePath(root + Path.DirectorySeparatorChar, root.ToUpperInvariant()));
        Assert.False(Setup.SamePath(root, Path.Combine(root, "x")));
        Assert.False(Setup.SamePath("", ""));
    }

    static void Call(string method, object arg)
    {
        // Finds a private static Wizard method by name and passes one argument, with a bool boxed.
        // A renamed method leaves GetMethod null, so the Invoke fails.
        typeof(part::Wizard).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { arg });
    }

    // What the wizard's optional pages leave, read by the window's own readers (ConfigEditor.PendingSetup.cs,
    // ConfigEditor.InstallChores.cs): each hand-off is consumed once, and only while it is unchanged.
    [Fact]
    public void PendingFilesAreReadAndConsumedByTheWindow()
    {
        // The key is saved with spaces around it and is read back below as the trimmed value.
        Call("SavePendingKey", " SB-AAAA-BBBB-CCCC-DDDD ");
        Call("SavePendingSpotify", "client-id-1234");
        Call("SavePendingTikTok", "@someone");
        Call("SavePendingTwitch", true);
        string value, dir = Setup.DataDir;
        string tiktok = Path.Combine(dir, "pending-tiktok.txt"), twitch = Path.Combine(dir, "pending-twitch.txt"), licence = Path.Combine(dir, "pending-license.txt");

        // UiTest and BotConfigPath are statics shared with other tests, so they are saved here and
        // restored in the finally block.
        bool uiTest = ConfigEditor.UiTest;
        string configPath = ConfigEditor.BotConfigPath;
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        try
        {
            Assert.True(ConfigEditor.TryReadPendingText(tiktok, out value));
            // The handle is saved through SaveTikTokHandle before the file is deleted. It loads
            // back without the @.
            Assert.True(ConfigEditor.SaveThenConsumePendingFile(tiktok, value, ConfigEditor.SaveTikTokHandle));
            Assert.Equal("someone", ConfigEditor.LoadTikTokHandle());
        }
        finally
        {
            ConfigEditor.UiTest = uiTest;
            ConfigEditor.BotConfigPath = configPath;
        }
        Assert.False(File.Exists(tiktok));

        Assert.True(ConfigEditor.TryReadPendingText(Path.Combine(dir, "pending-spotify.txt"), out value));
        Assert.Equal("client-id-1234", value.Trim());

        Assert.True(ConfigEditor.TryReadPendingText(twitch, out value));
        // The file is deleted only when its content matches the given marker. A different marker
        // leaves it in place and returns false.
        Assert.False(ConfigEditor.ConsumePendingOnSuccess(true, twitch, "a marker from another launch"));
        Assert.True(File.Exists(twitch));
        Assert.True(ConfigEditor.ConsumePendingOnSuccess(true, twitch, value.Trim()));
        Assert.False(File.Exists(twitch));

        // The licence key file is reported as protected, and TryRead recovers the key with its
        // surrounding spaces.
        Assert.True(PendingSecret.IsProtected(licence));
        Assert.True(PendingSecret.TryRead(licence, out value));
        Assert.Equal("SB-AAAA-BBBB-CCCC-DDDD", value.Trim());
        // The licence server the wizard used is written beside the key.
        Assert.Equal(Setup.LicenceServer, File.ReadAllText(Path.Combine(dir, "pending-server.txt")).Trim());

        // Unticking Twitch and clearing the TikTok name take the hand-offs back.
        Call("SavePendingTwitch", true);
        Call("SavePendingTikTok", "@someone");
        // Saving false for Twitch or a blank TikTok name deletes the file saved just before.
        Call("SavePendingTwitch", false);
        Call("SavePendingTikTok", " ");
        Assert.False(File.Exists(twitch));
        Assert.False(File.Exists(tiktok));
    }
}
