/*
 * Hands a clip path from a second launch to the running copy over a per-user named pipe, shows a
 * toast whose click opens that clip in Explorer, and runs a PowerShell watchdog that restarts the
 * app after an exit that was not marked clean. A launch passes its `--show-clip` argument through
 * ArgPath and then Send, and the running copy's listener loop passes each received line to the
 * current handler. The toast's launch string uses the same `--show-clip` form, so ArgPath can read
 * it back. CrashGuard.Start must run before MarkCleanExit, because Start deletes the marker that
 * MarkCleanExit writes.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Management;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Notifications;


/// <summary>
/// Receives one trimmed line per pipe connection on a background thread and passes it to whichever
/// handler was registered last.
/// </summary>
internal static class ClipHandover
{
    private static Thread listener;
    private static volatile bool running;
    /// <summary>
    /// Read once per message into a local, so a Start call that swaps it mid-message cannot leave
    /// the loop holding a null.
    /// </summary>
    private static Action<string> currentHandler;

    internal static string PipeSuffix = "";

    /// <summary>
    /// The pipe name includes the user SID, so two users on one machine each get their own pipe.
    /// </summary>
    internal static string PipeName() { return "StreamAidClip-" + InstanceLock.UserSid() + PipeSuffix; }
    internal static void Start(Action<string> handler)
    {
        // The handler is replaced even when the listener is already running, so a second Start
        // only changes where messages go.
        currentHandler = handler;
        if (running) return;
        running = true;
        listener = new Thread(Loop) { IsBackground = true, Name = "Clip hand-over" };
        listener.Start();
    }
    /// <summary>
    /// Only clears the flag; a thread blocked in WaitForConnection sees it after its next
    /// connection or error.
    /// </summary>
    internal static void Stop() { running = false; }
    private static void Loop()
    {
        // Each pass builds a fresh single-instance server, so only one client is served at a time
        // and the next waits for the following pass.
        while (running)
        {
            try
            {
                using (NamedPipeServerStream s = CreateServer())
                {
                    s.WaitForConnection();
                    string line;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) { line = r.ReadLine(); }
                    // A client that closes without writing gives a null line, which becomes empty
                    // here and is ignored.
                    line = (line ?? "").Trim();
                    if (line.Length > 0)
                    {
                        Action<string> h = currentHandler;
                        // Handler exceptions are swallowed so one bad path cannot stop the
                        // listener.
                        if (h != null) { try { h(line); } catch { } }
                    }
                }
            }
            catch
            {
                // After a pipe error, the thread ends if stopped; otherwise it waits 200 ms so a
                // repeating failure does not spin the CPU.
                if (!running) return;
                Thread.Sleep(200);
            }
        }
    }
    private static NamedPipeServerStream CreateServer()
    {
        // Access is granted only to the current user's SID and LocalSystem.
        PipeSecurity ps = new PipeSecurity();
        System.Security.Principal.SecurityIdentifier me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        ps.AddAccessRule(new PipeAccessRule(me, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        ps.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        return new NamedPipeServerStream(PipeName(),
            PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, ps);
    }
    /// <summary>
    /// Returns false for a blank path or for any failure, such as no listener running or the
    /// connect timing out.
    /// </summary>
    internal static bool Send(string clipPath, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(clipPath)) return false;
        try
        {
            using (NamedPipeClientStream p = new NamedPipeClientStream(".", PipeName(), PipeDirection.Out))
            {
                // The timeout is raised to at least 200 ms; for example, a request of 50 becomes
                // 200.
                p.Connect(Math.Max(200, timeoutMs));
                // The UTF-8 encoding is created without a byte-order mark, so the line the
                // listener reads starts with the path itself.
                using (StreamWriter w = new StreamWriter(p, new UTF8Encoding(false)))
                {
                    w.WriteLine(clipPath);
                    w.Flush();
                }
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts `--show-clip=path` or `--show-clip path`, and the first match wins; for example, {
    /// "--show-clip", "\"C:\\a.mp4\"" } gives C:\a.mp4. Returns "" when the flag is absent or is
    /// the last argument.
    /// </summary>
    internal static string ArgPath(string[] args)
    {
        if (args == null) return "";
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i] ?? "";
            if (a.StartsWith("--show-clip=", StringComparison.OrdinalIgnoreCase))
                return a.Substring("--show-clip=".Length).Trim().Trim('"');
            if (string.Equals(a, "--show-clip", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return (args[i + 1] ?? "").Trim().Trim('"');
        }
        return "";
    }
    /// <summary>
    /// If the file exists, Explorer opens with it selected; otherwise Explorer opens its parent
    /// folder if that exists; otherwise nothing happens. Failures are ignored.
    /// </summary>
    internal static void OpenInExplorer(string clipPath)
    {
        try
        {
            string p = (clipPath ?? "").Trim().Trim('"');
            if (p.Length == 0) return;
            if (File.Exists(p)) { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"") { UseShellExecute = false }); return; }
            string dir = Path.GetDirectoryName(p);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = false });
        }
        catch { }
    }
}
/// <summary>
/// Shows silent toast notifications for saved clips under the app's own AppUserModelID. A click on
/// a toast opens that clip in Explorer.
/// </summary>
internal static class ClipToast
{
    private static ToastNotifier notifier;
    private static ToastNotification live;

    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    internal static string AppId { get { return "MellaLor.StreamAid"; } }
    /// <summary>
    /// Gives the process an explicit AppUserModelID and registers a display name and icon under
    /// HKCU for it. ShowInSettings is set to 0.
    /// </summary>
    internal static void Register()
    {
        try { SetCurrentProcessExplicitAppUserModelID(AppId); } catch { }
        try
        {
            using (Microsoft.Win32.RegistryKey key =
                   Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId))
            {
                if (key == null) return;
                key.SetValue("DisplayName", "Stream Aid");
                key.SetValue("ShowInSettings", 0, Microsoft.Win32.RegistryValueKind.DWord);
                try { key.SetValue("IconUri", System.Windows.Forms.Application.ExecutablePath); }
                catch { }
            }
        }
        catch { }
    }
    /// <summary>
    /// Builds ToastGeneric XML with a title line, an optional body line, and an optional launch
    /// attribute. Every value is escaped first.
    /// </summary>
    internal static string BuildXml(string title, string body, string launch, bool silent)
    {
        StringBuilder x = new StringBuilder();
        x.Append("<toast activationType=\"foreground\"");
        if (!string.IsNullOrEmpty(launch)) x.Append(" launch=\"").Append(XmlEscape(launch)).Append("\"");
        x.Append("><visual><binding template=\"ToastGeneric\">");
        x.Append("<text>").Append(XmlEscape(title ?? "")).Append("</text>");
        if (!string.IsNullOrEmpty(body)) x.Append("<text>").Append(XmlEscape(body)).Append("</text>");
        x.Append("</binding></visual>");
        if (silent) x.Append("<audio silent=\"true\"/>");
        x.Append("</toast>");
        return x.ToString();
    }
    /// <summary>
    /// Produces the two-argument form that ArgPath reads; for example, C:\a.mp4 gives `--show-clip
    /// "C:\a.mp4"`.
    /// </summary>
    internal static string LaunchFor(string path) { return "--show-clip \"" + (path ?? "") + "\""; }
    private static readonly object gate = new object();
    private static readonly List<object> activationHandlers = new List<object>();


    /// <summary>
    /// Returns false and sets the exception message in error when building or showing the toast
    /// throws. Audio is always silent, and suppressPopup controls whether the toast only goes to
    /// the action center.
    /// </summary>
    internal static bool Show(string title, string body, string clipPath, bool suppressPopup, out string error)
    {
        error = "";
        try
        {
            string xml = BuildXml(title, body, LaunchFor(clipPath), true);
            Windows.Data.Xml.Dom.XmlDocument doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(xml);
            ToastNotification toast = new ToastNotification(doc);
            toast.SuppressPopup = suppressPopup;
            var handler = new Windows.Foundation.TypedEventHandler<ToastNotification, object>(
                delegate(ToastNotification sender, object args)
                {
                    try { ClipHandover.OpenInExplorer(clipPath); } catch { }
                });
            // Holds references to the last eight activation delegates; when a ninth is added, the
            // oldest is dropped.
            lock (gate) { activationHandlers.Add(handler); if (activationHandlers.Count > 8) activationHandlers.RemoveAt(0); }
            try
            {
                // Attaches the Activated handler through reflection. Any failure leaves the toast
                // without a click action, but it is still shown.
                System.Reflection.MethodInfo add = typeof(ToastNotification).GetMethod("add_Activated");
                if (add != null) add.Invoke(toast, new object[] { handler });
            }
            catch { }
            lock (gate)
            {
                // The notifier is created once, under the lock, and reused for every toast after
                // that.
                if (notifier == null) notifier = ToastNotificationManager.CreateToastNotifier(AppId);
                live = toast;
                notifier.Show(toast);
            }
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }
    /// <summary>
    /// The ampersand is replaced first, so entities added by the later replacements are not escaped
    /// a second time.
    /// </summary>
    private static string XmlEscape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&apos;");
    }
}
/// <summary>
/// Logs unhandled exceptions to a file and starts an outside PowerShell watchdog that restarts the
/// executable unless a clean-exit marker appears or an update is pending.
/// </summary>
internal static class CrashGuard
{

    private static ThreadExceptionEventHandler threadExceptionHandler;
    private static UnhandledExceptionEventHandler domainExceptionHandler;
    private static EventHandler<UnobservedTaskExceptionEventArgs> taskExceptionHandler;

    /// <summary>
    /// Creates the folder under the roaming AppData on every access, so the file paths below always
    /// have a parent folder.
    /// </summary>
    private static string Dir
    {
        get
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    private static string CleanMarker { get { return Path.Combine(Dir, "crash-clean.flag"); } }
    private static string CrashLog { get { return Path.Combine(Dir, "crash.log"); } }


    internal static void Install()
    {
        try
        {
            // CatchException sends UI-thread exceptions to ThreadException, where they are logged
            // and the app keeps running.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new ThreadExceptionEventHandler(delegate(object sender, ThreadExceptionEventArgs e)
            {
                WriteCrash("UI thread", e.Exception);
            });
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(delegate(object sender, UnhandledExceptionEventArgs e)
            {
                WriteCrash("unhandled", e.ExceptionObject as Exception);
            });
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(delegate(object sender, UnobservedTaskExceptionEventArgs e)
            {
                WriteCrash("task", e.Exception);
                // Marking the exception as observed stops an unobserved task fault from ending the
                // process on runtimes that escalate it.
                try { e.SetObserved(); } catch { }
            });
        }
        catch { }
    }
    /// <summary>
    /// Does nothing when exe is empty or missing. The script file is rewritten on every call and
    /// gets this process's id, the executable, the marker path and the update-state path.
    /// </summary>
    internal static void Start(string exe)
    {
        try
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            // clear any stale "clean" marker from the run BEFORE this one, so it cannot
            // cancel the watchdog we are about to launch for this run
            try { File.Delete(CleanMarker); } catch { }
            string script = Path.Combine(Dir, "crash-guard.ps1");
            // After this process exits, the script stops if the clean marker exists (deleting it),
            // if update-state.json has a non-empty pendingVersion, or if a StreamAid process is
            // running. Otherwise it waits 2 seconds, checks the marker and the process again, then
            // starts the executable.
            string body =
                "param([int]$TargetPid,[string]$Exe,[string]$Clean,[string]$State)\n" +
                "$p = Get-Process -Id $TargetPid -ErrorAction SilentlyContinue\n" +
                "if ($p) { try { $p.WaitForExit() } catch { } }\n" +
                "if (Test-Path -LiteralPath $Clean) { try { Remove-Item -LiteralPath $Clean -Force } catch { }; exit }\n" +
                "# A pending update belongs to the updater/recovery path, not to the crash guard.\n" +
                "try {\n" +
                "  if (Test-Path -LiteralPath $State) {\n" +
                "    $text = Get-Content -LiteralPath $State -Raw -ErrorAction Stop\n" +
                "    if ($text -match '\"pendingVersion\"\\s*:\\s*\"[^\"]+\"') { exit }\n" +
                "  }\n" +
                "} catch { }\n" +
                "if (Get-Process -Name StreamAid -ErrorAction SilentlyContinue) { exit }\n" +
                "Start-Sleep -Seconds 2\n" +
                "# The update script may have started the new build while we waited.\n" +
                "if (Test-Path -LiteralPath $Clean) { try { Remove-Item -LiteralPath $Clean -Force } catch { }; exit }\n" +
                "if (Get-Process -Name StreamAid -ErrorAction SilentlyContinue) { exit }\n" +
                "try { Start-Process -FilePath $Exe } catch { }\n";
            File.WriteAllText(script, body, new UTF8Encoding(false));

            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,

                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -TargetPid " +
                            Process.GetCurrentProcess().Id + " -Exe \"" + exe + "\" -Clean \"" + CleanMarker +
                            "\" -State \"" + Path.Combine(Dir, "update-state.json") + "\""
            });
        }
        catch { }
    }
    /// <summary>
    /// Must be called before a deliberate exit; the marker's presence tells the waiting script not
    /// to restart the app.
    /// </summary>
    internal static void MarkCleanExit()
    {
        try { File.WriteAllText(CleanMarker, DateTime.UtcNow.ToString("o")); } catch { }
    }
    /// <summary>
    /// Appends a single entry per exception with local time, the source tag and the full exception
    /// text. Write failures are ignored.
    /// </summary>
    private static void WriteCrash(string where, Exception ex)
    {
        try
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + where + "  " +
                          (ex == null ? "unknown exception" : ex.ToString()) + "\r\n";
            File.AppendAllText(CrashLog, line, Encoding.UTF8);
        }
        catch { }
    }
}
/// <summary>
/// Mutable holder of dashboard values with no logic. Its strings start empty and its lists start
/// empty, but ArtBytes starts null.
/// </summary>
internal sealed class DashboardData
{
    internal List<FeatureStatus> Status = new List<FeatureStatus>();
    internal bool SpotifyConnected, SongRequestsOn, ClipsOn,
        ViewerMemoryOn, ViewerTtsOn, OverlayOn;
    internal int QueueCount;
    internal string AiLine = "", LastClip = "", TwitchLine = "", TikTokLine = "", SpotifyLine = "", OverlayLine = "";

    internal byte[] ArtBytes;
    internal string ArtKey = "";
    internal string QueueFirst = "", QueueRequester = "";
    internal List<EngineEvent> Activity = new List<EngineEvent>();

    internal OverlaySnapshot Overlay = new OverlaySnapshot();
    internal string MemoryLine = "", CreditsLine = "", SpokenLine = "", LocalAiLine = "", UpdateLine = "";
}
