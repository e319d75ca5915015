/*
 * The installing work behind the wizard's pages. The payload is the app\ folder beside the setup
 * program; CopyApp copies it into the chosen program folder. The copy is recorded for this Windows
 * account only: an uninstall.ps1 in the program folder (the app's Help > Uninstall runs it) and an
 * entry under HKCU's Uninstall key, which DetectInstalled reads back on the next run to tell a
 * fresh install from an update, a repair or a downgrade. Shortcuts go through the Windows Script
 * Host shell, as the app's own desktop shortcut does. Every step is written to a log in %TEMP%.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup
{
    /// <summary>The program folder the next install or repair copies into.</summary>
    internal static string InstallDir = Product.DefaultInstallDir;
    /// <summary>The folder the app reads its settings and pending-*.txt hand-offs from.</summary>
    internal static string DataDir = Product.DefaultDataDir;
    /// <summary>
    /// The app's build output: the app\ folder beside the setup program, or else the one in the
    /// folder the setup was started from (the updater starts it in its own folder).
    /// </summary>
    internal static string PayloadDir = FindPayload();
    /// <summary>The per-user uninstall entry that Settings > Apps lists and DetectInstalled reads.</summary>
    internal static string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\StreamAid";
    /// <summary>The licence server the app falls back to (ConfigEditor.DefaultLicenceUrl).</summary>
    internal const string LicenceServer = Product.DefaultApiBase;
    internal const string ShortcutName = "Stream Aid.lnk";
    internal static readonly string LogPath = Path.Combine(Path.GetTempPath(), "StreamAidSetup.log");

    /// <summary>None, the default, means nothing is installed for this account.</summary>
    internal enum Kind { None, Newer, Same, Update, Unreadable }

    internal class Found
    {
        public Kind Kind = Kind.None;
        public string Version = "";
        public string Folder = "";
    }

    static readonly object logLock = new object();

    internal static void Log(string line)
    {
        try
        {
            lock (logLock)
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    internal static void OpenLog()
    {
        try { Process.Start(new ProcessStartInfo(LogPath) { UseShellExecute = true }); }
        catch
        {
            MessageBox.Show("The setup log could not be opened here. It is at:\r\n\r\n" + LogPath,
                "Stream Aid setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static string OneLine(string text)
    {
        return (text ?? "").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>A picture shipped beside the setup program, or null when it is not there.</summary>
    internal static string ImagePath(string name)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        return File.Exists(path) ? path : null;
    }

    static string FindPayload()
    {
        string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        string started = Path.Combine(Environment.CurrentDirectory, "app");
        return !Directory.Exists(beside) && Directory.Exists(started) ? started : beside;
    }

    /// <summary>The payload must be a folder holding the app's program.</summary>
    internal static bool PayloadOk(out string badPart)
    {
        badPart = "";
        if (!Directory.Exists(PayloadDir))
            badPart = "The app folder is missing next to the installer (" + PayloadDir + ").";
        else if (!File.Exists(Path.Combine(PayloadDir, Product.ExeName)))
            badPart = "app\\" + Product.ExeName + " is missing from " + PayloadDir + ".";
        return badPart.Length == 0;
    }

    /// <summary>
    /// Reads the uninstall entry an earlier install wrote. A version that cannot be read still
    /// names a copy (Unreadable); an entry without a folder falls back to the default folder when
    /// the program is there.
    /// </summary>
    internal static Found DetectInstalled()
    {
        var found = new Found();
        string version = "";
        bool entry = false;
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                if (key != null)
                {
                    entry = true;
                    version = Convert.ToString(key.GetValue("DisplayVersion") ?? "").Trim();
                    found.Folder = Convert.ToString(key.GetValue("InstallLocation") ?? "").Trim();
                }
            }
        }
        catch (Exception e) { Log("the uninstall entry could not be read: " + e.Message); }
        if (found.Folder.Length == 0 && File.Exists(Path.Combine(Product.DefaultInstallDir, Product.ExeName)))
            found.Folder = Product.DefaultInstallDir;
        if (found.Folder.Length == 0) return new Found();

        Version have, mine = new Version(Product.Version);
        if (!entry || !System.Version.TryParse(version, out have)) found.Kind = Kind.Unreadable;
        else
        {
            found.Version = version;
            int c = have.CompareTo(mine);
            found.Kind = c > 0 ? Kind.Newer : c == 0 ? Kind.Same : Kind.Update;
        }
        Log("found " + found.Kind + " " + found.Version + " in " + found.Folder);
        return found;
    }

    internal static bool SamePath(string a, string b)
    {
        a = (a ?? "").Trim();
        b = (b ?? "").Trim();
        if (a.Length == 0 || b.Length == 0) return false;
        try
        {
            a = Path.GetFullPath(a);
            b = Path.GetFullPath(b);
        }
        catch { }
        char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        return string.Equals(a.TrimEnd(seps), b.TrimEnd(seps), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The program folder must be a full path this account can write to, and must not hold anyone
    /// else's files: the uninstaller removes the whole folder.
    /// </summary>
    internal static bool ValidateFolder(string folder, out string problem, out string detail)
    {
        problem = "";
        detail = "";
        folder = (folder ?? "").Trim();
        string full = "";
        if (folder.Length == 0)
        {
            problem = "No program folder is chosen.";
            detail = "Type a folder, or press Change... to pick one.";
            return false;
        }
        try { full = Path.IsPathRooted(folder) ? Path.GetFullPath(folder) : ""; }
        catch (Exception e) { detail = e.Message; }
        if (full.Length == 0)
        {
            problem = "\"" + folder + "\" is not a full folder path.";
            if (detail.Length == 0) detail = "Use a full path such as " + Product.DefaultInstallDir + ".";
            return false;
        }
        if (File.Exists(full))
        {
            problem = "\"" + full + "\" is a file, not a folder.";
            detail = "Choose a folder, or a name that does not exist yet.";
            return false;
        }
        if (SamePath(full, PayloadDir) || SamePath(full, AppDomain.CurrentDomain.BaseDirectory))
        {
            problem = "That is the folder this installer runs from.";
            detail = "Choose another folder, such as " + Product.DefaultInstallDir + ".";
            return false;
        }
        try
        {
            Directory.CreateDirectory(full);
            string probe = Path.Combine(full, ".setup-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e)
        {
            problem = "Windows did not let this account write to \"" + full + "\".";
            detail = OneLine(e.Message);
            return false;
        }
        return true;
    }

    /// <summary>Closes a running copy of the app in this folder so its files can be replaced.</summary>
    internal static void CloseRunningApp(string folder)
    {
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Product.ExeName)))
        {
            try
            {
                if (!SamePath(Path.GetDirectoryName(p.MainModule.FileName), folder)) continue;
                Log("closing the running app (process " + p.Id + ")");
                p.CloseMainWindow();
                if (!p.WaitForExit(10000)) { p.Kill(); p.WaitForExit(5000); }
            }
            catch (Exception e) { Log("could not close process " + p.Id + ": " + e.Message); }
            finally { p.Dispose(); }
        }
    }

    /// <summary>Copies the whole payload over the folder; a file that cannot be written throws.</summary>
    internal static void CopyApp(string folder)
    {
        string from = Path.GetFullPath(PayloadDir);
        int count = 0;
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(folder, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to, true);
            count++;
        }
        Log("copied " + count + " files to " + folder);
    }

    internal static bool MakeStartMenuShortcut(string exe)
    {
        return WriteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe);
    }

    internal static bool MakeShortcut(string exe)
    {
        return WriteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe);
    }

    /// <summary>
    /// A shortcut is a convenience: failing to make one is logged, and the finish page reports the
    /// desktop one missing, but the install goes on.
    /// </summary>
    static bool WriteShortcut(string folder, string exe)
    {
        try
        {
            if (string.IsNullOrEmpty(folder)) throw new IOException("this system has no such folder");
            string link = Path.Combine(folder, ShortcutName);
            Type sh = Type.GetTypeFromProgID("WScript.Shell");
            if (sh == null) throw new IOException("the Windows Script Host shell is not available");
            object shell = Activator.CreateInstance(sh);
            object sc = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { link });
            Type t = sc.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
            t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
            t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Product.Name });
            t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            Log("shortcut made: " + link);
            return true;
        }
        catch (Exception e)
        {
            Log("shortcut not made in " + (folder ?? "") + ": " + OneLine(e.Message));
            return false;
        }
    }

    /// <summary>
    /// Writes uninstall.ps1 into the program folder (the app's Help > Uninstall runs it with
    /// -Force) and the per-user uninstall entry that points at it. Failures throw.
    /// </summary>
    internal static void WriteUninstaller(string folder)
    {
        string script = Path.Combine(folder, "uninstall.ps1");
        File.WriteAllText(script, UninstallScript.Replace("{KEY}", UninstallKey), new UTF8Encoding(true));
        string run = "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"";
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", Product.Name);
            key.SetValue("DisplayVersion", Product.Version);
            key.SetValue("Publisher", Product.Name);
            key.SetValue("InstallLocation", folder);
            key.SetValue("DisplayIcon", Path.Combine(folder, Product.ExeName));
            key.SetValue("UninstallString", run);
            key.SetValue("QuietUninstallString", run + " -Force");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        Log("uninstaller written: " + script);
    }

    // Removes the program, its shortcuts and the uninstall entry; the data folder stays.
    const string UninstallScript =
@"# Removes Stream Aid for this Windows account. Settings, saved questions and the licence in
# %APPDATA%\Stream Aid are kept.
param([switch]$Force)
$dir = Split-Path -Parent $MyInvocation.MyCommand.Path
if (-not $Force) {
    Add-Type -AssemblyName System.Windows.Forms
    $answer = [System.Windows.Forms.MessageBox]::Show('Remove Stream Aid from this computer? Your settings are kept.', 'Uninstall Stream Aid', 'YesNo', 'Question')
    if ($answer -ne 'Yes') { exit 1 }
}
# The app closes itself after starting this script; wait for it, then stop what is left.
function Running { Get-Process StreamAid -ErrorAction SilentlyContinue | Where-Object { $_.Path -and $_.Path.StartsWith($dir, [StringComparison]::OrdinalIgnoreCase) } }
$deadline = (Get-Date).AddSeconds(15)
while ((Running) -and (Get-Date) -lt $deadline) { Start-Sleep -Milliseconds 500 }
Running | Stop-Process -Force -ErrorAction SilentlyContinue
foreach ($place in 'DesktopDirectory', 'Programs') {
    $link = Join-Path ([Environment]::GetFolderPath($place)) 'Stream Aid.lnk'
    if (Test-Path -LiteralPath $link) { Remove-Item -LiteralPath $link -Force -ErrorAction SilentlyContinue }
}
Remove-Item -Path 'HKCU:\{KEY}' -Recurse -Force -ErrorAction SilentlyContinue
Set-Location -LiteralPath $env:TEMP
Remove-Item -LiteralPath $dir -Recurse -Force -ErrorAction SilentlyContinue
";
}

/// <summary>
/// The Twitch hand-off: pending-twitch.txt in the data folder asks the app to start the Twitch
/// sign-in when it opens. Its content is a marker the app deletes only while it is unchanged, so
/// each save writes a new one.
/// </summary>
internal static class PendingTwitch
{
    internal static string PathIn(string dataDir)
    {
        return Path.Combine(dataDir, "pending-twitch.txt");
    }

    internal static void Save(string dataDir, bool wanted)
    {
        string file = PathIn(dataDir);
        if (!wanted)
        {
            if (File.Exists(file)) File.Delete(file);
            return;
        }
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(file, "connect " + DateTime.UtcNow.ToString("o") + Environment.NewLine, new UTF8Encoding(false));
    }
}
