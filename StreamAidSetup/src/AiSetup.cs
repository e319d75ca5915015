/*
 * Checks whether a local Ollama server answers on its loopback address, whether the two configured
 * models are listed, and how much space the models folder's drive has. Inspect gathers these into
 * a fresh State on every call, and StartOllama and InstallOllama poll it. InstallOllama first
 * refuses when a program file or uninstall registration is found, or when the registration cannot
 * be read. It then has DownloadOllamaInstaller walk the redirects hop by hop through
 * IsAllowedInstallerHop, and has RunOllamaInstaller hold the file while VerifyOllamaInstaller and
 * LaunchOllamaInstaller check and run it. Pull streams a model download, and everything blocks the
 * calling thread with synchronous requests and Thread.Sleep.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

/// <summary>
/// Instance fields set the server address, model names, timeouts and download target. The virtual
/// members are the seams a subclass can replace: fetching a hop, verifying, launching, locating the
/// program and reading the registration. Every other method goes to the network, disk, registry or
/// processes directly.
/// </summary>
internal class AiSetup
{
    public const string OllamaInstallerUrl = "https://ollama.com/download/OllamaSetup.exe";

    /// <summary>
    /// Smallest download we will accept, in bytes.
    /// </summary>
    public const int OllamaInstallerMinBytes = 104857600; // 100 MB

    /// <summary>
    /// A ceiling on the download. A redirect to the wrong host, or an endless download,
    /// must not be able to fill the disk.
    /// </summary>
    public const long OllamaInstallerMaxBytes = 5368709120; // 5 GB

    /// <summary>
    /// How long we wait for the server to start sending. A connection that stops
    /// dead must not pin the wizard forever.
    /// </summary>
    public const int OllamaDownloadTimeoutMs = 60000; // 60 s

    /// <summary>
    /// An upper limit on the whole download: a server that keeps the connection open
    /// but sends almost nothing must not keep the wizard on "Downloading Ollama"
    /// forever. Past that we stop, delete what we wrote, and say so.
    /// </summary>
    public const int OllamaDownloadMaxMinutes = 120; // 2 h

    private static readonly string[] OllamaInstallerHosts =
    {
        "ollama.com",
        "github.com",
        "release-assets.githubusercontent.com"
    };

    /// <summary>
    /// How long the setup program may run before we stop waiting for it. 15 minutes.
    /// </summary>
    public const int OllamaInstallTimeoutMs = 900000; // 15 min

    /// <summary>
    /// How many redirect hops we will follow.
    /// </summary>
    public const int OllamaInstallerMaxRedirects = 10;

    /// <summary>
    /// Added to State.MissingBytes by Inspect when the model is not listed. With both models
    /// missing the total is 3030384640 bytes, which SizeText shows as "2.8 GB".
    /// </summary>
    private const long BytesMainModel = 1992294400; // 1.86 GB

    private const long BytesStyleModel = 1038090240;  // 0.97 GB

    /// <summary>
    /// Roughly what a fresh Ollama download weighs.
    /// </summary>
    public const long OllamaInstallerTypicalBytes = 1835008000L; // 1.71 GB

    // Where Ollama's uninstaller registers itself. Pinned rather than searched for by
    // display name.
    public const string OllamaUninstallGuid = "{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";

    public const string DotNetUrl = "https://dotnet.microsoft.com/download/dotnet-framework/net48";

    public const string OllamaUrlForHumans = "https://ollama.com/download/windows";

    /// <summary>
    /// Set to true when the last <see cref="InstallOllama"/> call could not download
    /// the installer, so the caller can tell a download failure from an install failure
    /// without parsing the error text.
    /// </summary>
    public bool LastDownloadFailed;

    /// <summary>
    /// Static and shared by every instance; InstallOllama copies trayNote here only after the setup
    /// program succeeded, so it keeps the value from the last successful install.
    /// </summary>
    public static string LastTrayNote = "";

    /// <summary>
    /// Written by LaunchOllamaInstaller through StopTrayApp; empty when every tray process was
    /// stopped or none was running.
    /// </summary>
    private static string trayNote = "";

    /// <summary>
    /// Sends one request for one hop of the download. Redirects are not followed by the
    /// framework, so every hop is checked before it is fetched.
    ///
    /// A non-redirect error status (a 404, say) comes back as a response, not an
    /// exception, and the caller reports the status it actually got.
    /// </summary>
    protected virtual InstallerResponse FetchInstallerHop(Uri uri)
    {
        var req = (HttpWebRequest)WebRequest.Create(uri);
        req.Method = "GET";
        // With redirects off, each Location is returned to DownloadOllamaInstaller, which passes
        // it through IsAllowedInstallerHop before the next request.
        req.AllowAutoRedirect = false;
        req.Timeout = OllamaDownloadTimeoutMs;
        req.ReadWriteTimeout = OllamaDownloadTimeoutMs;
        req.UserAgent = "StreamAidSetup";

        HttpWebResponse response;
        try
        {
            // A failure with no response at all, such as a name lookup error or timeout, is
            // rethrown and ends in DownloadOllamaInstaller's catch as "Could not download Ollama:
            // ...".
            response = (HttpWebResponse)req.GetResponse();
        }
        catch (WebException wex)
        {
            // An error status still carries a response, and it is the one we came for.
            response = wex.Response as HttpWebResponse;
            if (response == null) throw;
        }

        var r = new InstallerResponse();
        r.StatusCode    = (int)response.StatusCode;
        r.Location      = response.Headers["Location"];
        r.ContentLength = response.ContentLength;
        r.Body          = response.GetResponseStream(); // stays open: the caller disposes and the body copies as it reads
        // Kept so InstallerResponse.Dispose can close the connection as well as the body stream.
        r.Response      = response;
        return r;
    }

    /// <summary>
    /// Whether a URL we were told to fetch is one we will fetch. HTTPS only, no user
    /// info, no port tricks, and a host from the short list at the top of this file.
    /// </summary>
    internal static bool IsAllowedInstallerHop(Uri uri, out string error)
    {
        error = "";
        // A relative or null address is refused here; relative redirects must already have been
        // resolved by TryResolveInstallerRedirect.
        if (uri == null || !uri.IsAbsoluteUri)
        {
            error = "The Ollama download address could not be read, so nothing was run.";
            return false;
        }
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            error = "The Ollama download was sent to a " + uri.Scheme + " address (" + uri.Host + "), which is not HTTPS, so it was not followed.";
            return false;
        }
        if (uri.Port != 443)
        {
            error = "The Ollama download was sent to " + uri.Host + " on port " + uri.Port + ", which is not allowed, so it was not followed.";
            return false;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = "The Ollama download was sent to an address with a user name embedded, so it was not followed.";
            return false;
        }
        for (int i = 0; i < OllamaInstallerHosts.Length; i++)
        {
            if (string.Equals(uri.Host, OllamaInstallerHosts[i], StringComparison.OrdinalIgnoreCase)) return true;
        }
        error = "The Ollama download was sent to " + uri.Host + ", which is not an Ollama download host, so it was not followed.";
        return false;
    }

    /// <summary>
    /// Turns a redirect's Location header into the next URL to fetch, resolving a
    /// relative one against the address that sent it. A header that is not a URL at all
    /// is a refusal, not a guess.
    /// </summary>
    private static bool TryResolveInstallerRedirect(Uri current, string location, out Uri next, out string error)
    {
        next = null;
        error = "";
        if (string.IsNullOrEmpty(location))
        {
            error = "The Ollama download server sent a redirect with no address, so nothing was run.";
            return false;
        }
        Uri candidate;
        if (!Uri.TryCreate(location, UriKind.RelativeOrAbsolute, out candidate))
        {
            error = "The Ollama download server sent a redirect that could not be read, so nothing was run.";
            return false;
        }
        if (!candidate.IsAbsoluteUri)
        {
            if (!Uri.TryCreate(current, candidate, out next))
            {
                error = "The Ollama download redirect could not be resolved, so nothing was run.";
                return false;
            }
        }
        else
        {
            next = candidate;
        }
        return true;
    }

    /// <summary>
    /// One hop's response. Dispose swallows errors from either part and clears both fields, so a
    /// second Dispose does nothing.
    /// </summary>
    public sealed class InstallerResponse : IDisposable
    {
        public int StatusCode;
        public string Location;
        public long ContentLength;
        public Stream Body;
        internal HttpWebResponse Response;

        public void Dispose()
        {
            try { if (Body != null) Body.Dispose(); }
            catch { }
            try { if (Response != null) ((IDisposable)Response).Dispose(); }
            catch { }
            Body = null;
            Response = null;
        }
    }

    /// <summary>
    /// One snapshot from Inspect. ModelsReady needs both models, and Ready also needs the server to
    /// have answered; nothing updates it after it is built.
    /// </summary>
    public sealed class State
    {
        public bool OllamaRunning;
        public bool MainInstalled;
        public bool StyleInstalled;
        public long MissingBytes;  // bytes still to download for the models we do not have
        public bool ModelsReady { get { return MainInstalled && StyleInstalled; } }
        public bool Ready       { get { return OllamaRunning && ModelsReady; } }
        public string OllamaExe = "";
        public string ModelsDir = "";
        public long FreeBytes = -1L; // -1 = could not be measured
    }

    /// <summary>
    /// Inspect and Pull add "/api/tags" and "/api/pull" to this base address.
    /// </summary>
    public string OllamaUrl  = "http://127.0.0.1:11434";
    public string MainModel  = "qwen2.5:3b";
    public string StyleModel = "qwen2.5:1.5b";
    /// <summary>
    /// Bounds each /api/tags probe made by Inspect and Pull's final check, both for the response
    /// and for reading it.
    /// </summary>
    public int HttpTimeoutMs = 3000;

    /// <summary>
    /// Where DownloadOllamaInstaller starts; every hop after it must pass IsAllowedInstallerHop,
    /// and so must this first one.
    /// </summary>
    public string InstallerUrl  = "https://ollama.com/download/OllamaSetup.exe";
    /// <summary>
    /// Smallest download we will accept, far above a stray error page.
    /// </summary>
    public int MinInstallerBytes = 100 * 1024 * 1024;
    /// <summary>
    /// When empty, InstallOllama downloads into a subfolder of the user's temp path.
    /// </summary>
    public string DownloadFolder = "";

    /// <summary>
    /// Any answer to /api/tags counts as running, even text that is not JSON. Model flags are only
    /// set when it answered, so a stopped server reports both models missing and the full
    /// MissingBytes. The program lookup, models folder and free space are measured whether or not
    /// the server answered.
    /// </summary>
    public State Inspect()
    {
        State s = new State();

        string tags = HttpGet(OllamaUrl + "/api/tags", HttpTimeoutMs);
        s.OllamaRunning = tags != null;
        if (tags != null)
        {
            s.MainInstalled  = HasName(tags, MainModel);
            s.StyleInstalled = HasName(tags, StyleModel);
        }

        s.OllamaExe = FindOllamaExe();

        s.ModelsDir = ModelsDirectory();
        s.FreeBytes = FreeBytesFor(s.ModelsDir);

        if (!s.MainInstalled)  s.MissingBytes += BytesMainModel;
        if (!s.StyleInstalled) s.MissingBytes += BytesStyleModel;
        return s;
    }

    /// <summary>
    /// Looks for the name wrapped in double quotes anywhere in the raw JSON text, ignoring case,
    /// rather than parsing the list.
    /// </summary>
    static bool HasName(string tagsJson, string name)
    {
        return tagsJson.IndexOf("\"" + name + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the body, or null on any failure: no connection, a timeout, or an error status,
    /// since GetResponse throws for those. Callers treat null as "not answering".
    /// </summary>
    static string HttpGet(string url, int timeoutMs)
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new System.IO.StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd();
        }
        catch { return null; }
    }

    /// <summary>
    /// The first existing file wins: the tray program before the command-line binary, the per-user
    /// folder before Program Files, then each PATH entry in order. Returns "" when none exists or
    /// the lookup itself fails.
    /// </summary>
    public static string FindOllamaExe()
    {
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] cands =
            {
                Path.Combine(localAppData, @"Programs\Ollama\ollama app.exe"),
                Path.Combine(localAppData, @"Programs\Ollama\ollama.exe"),
                Path.Combine(programFiles, @"Ollama\ollama app.exe"),
                Path.Combine(programFiles, @"Ollama\ollama.exe"),
            };
            foreach (string c in cands) if (File.Exists(c)) return c;

            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string part in path.Split(';'))
            {
                if (part.Trim().Length == 0) continue;
                try
                {
                    // Each PATH entry has its own try, so an entry with characters Path.Combine
                    // rejects is skipped instead of ending the search.
                    string c = Path.Combine(part.Trim(), "ollama.exe");
                    if (File.Exists(c)) return c;
                }
                catch { }
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// OLLAMA_MODELS overrides the default folder under the user profile. A failure returns "",
    /// which FreeBytesFor turns into -1.
    /// </summary>
    static string ModelsDirectory()
    {
        try
        {
            string env = Environment.GetEnvironmentVariable("OLLAMA_MODELS");
            if (!string.IsNullOrEmpty(env)) return env;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, @".ollama\models");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Measures the drive at the path's root, so the folder need not exist yet:
    /// "C:\Users\x\.ollama\models" is measured on "C:\". A relative path, a drive that is not
    /// ready, or any exception gives -1.
    /// </summary>
    static long FreeBytesFor(string dir)
    {
        try
        {
            string root = Path.GetPathRoot(dir);
            if (String.IsNullOrEmpty(root)) return -1;
            var d = new DriveInfo(root);
            return d.IsReady ? d.AvailableFreeSpace : -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Uses binary units. 1992294400 bytes is 1.855 GB and shows "1.9 GB". 1038090240 bytes is
    /// under 1 GB, so it shows Math.Round(990.0) as "990 MB". Negative shows "unknown". The decimal
    /// separator follows the current culture.
    /// </summary>
    public static string SizeText(long bytes)
    {
        if (bytes < 0) return "unknown";
        double gb = bytes / 1024.0 / 1024.0 / 1024.0;
        if (gb >= 1) return gb.ToString("0.0") + " GB";
        return Math.Round(bytes / 1024.0 / 1024.0) + " MB";
    }

    /// <summary>
    /// Looks first so a running server is not started twice. After launching it polls up to 30
    /// times, one second apart, each poll a full Inspect, so a failure takes at least 30 seconds.
    /// It calls FindOllamaExe directly, not the overridable LocateOllamaExe.
    /// </summary>
    public bool StartOllama(out string message)
    {
        message = "";
        State s = Inspect();
        if (s.OllamaRunning)
        {
            message = "Ollama is already running.";
            return true;
        }

        string exe = FindOllamaExe();
        if (exe.Length == 0)
        {
            message = "Ollama is not installed on this PC. Install it first.";
            return false;
        }

        try
        {
            // The command-line binary is a console program, so give it "serve" and no
            // window. The "ollama app" tray program is fine to start as it is.
            var psi = new ProcessStartInfo(exe);
            if (String.Equals(Path.GetFileName(exe), "ollama.exe", StringComparison.OrdinalIgnoreCase))
                psi.Arguments = "serve";
            // UseShellExecute must be false for CreateNoWindow to take effect.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            message = "Could not start Ollama: " + ex.Message;
            return false;
        }

        // Give it a moment to come up.
        for (int i = 0; i < 30; i++)
        {
            Thread.Sleep(1000);
            if (Inspect().OllamaRunning)
            {
                message = "Ollama started.";
                return true;
            }
        }
        message = "Ollama was started but is not answering yet. Give it a few seconds, then press Check again.";
        return false;
    }

    /// <summary>
    /// Downloads Ollama's own installer to <paramref name="path"/>, following the
    /// front door and every allowed redirect, and writes nothing anywhere else. The
    /// download has a deadline and a size cap, and reports progress.
    /// </summary>
    public bool DownloadOllamaInstaller(string path, Action<int, string> report, out string error, int minBytes = 104857600)
    {
        error = "";
        // A null report becomes a no-op, so the progress calls below need no null checks.
        Action<int, string> progress = report ?? delegate(int p, string s) { };
        // A minBytes below 2 is raised to 2, matching the two header bytes the first read must
        // carry.
        if (minBytes < 2) minBytes = 2;
        if (String.IsNullOrEmpty(path))
        {
            error = "No file name was given for the download.";
            return false;
        }
        FileStream stream = null;
        // Set once this call has created or truncated the file at path. The finally block deletes
        // only then, so an early refusal never removes a file this call did not write.
        bool wroteStarted = false;
        try
        {
            progress(0, "Connecting to ollama.com");

            Uri uri;
            if (!Uri.TryCreate(InstallerUrl, UriKind.Absolute, out uri))
            {
                error = "The Ollama download address is not valid, so nothing was run.";
                return false;
            }

            int hops = 0;
            for (;;)
            {
                string why;
                // Every address is checked before it is fetched, the first one included.
                if (!IsAllowedInstallerHop(uri, out why))
                {
                    error = why;
                    return false;
                }

                // The using disposes each hop's response before the next pass, because continue
                // leaves the block.
                using (InstallerResponse resp = FetchInstallerHop(uri))
                {
                    if (resp == null)
                    {
                        error = "The Ollama download server did not answer, so nothing was run.";
                        return false;
                    }

                    // Every 3xx status takes this branch, so one without a usable Location fails
                    // in TryResolveInstallerRedirect.
                    if (resp.StatusCode >= 300 && resp.StatusCode < 400)
                    {
                        // A redirect: follow it, but only to somewhere we will fetch from at all.
                        Uri next;
                        string loc;
                        if (!TryResolveInstallerRedirect(uri, resp.Location, out next, out loc))
                        {
                            error = loc;
                            return false;
                        }
                        hops++;
                        if (hops > OllamaInstallerMaxRedirects)
                        {
                            error = "The Ollama download was redirected more than " + OllamaInstallerMaxRedirects + " times, so it was stopped.";
                            return false;
                        }
                        uri = next;
                        continue;
                    }

                    // Only 200 is accepted; a 206 partial answer or any other success code is
                    // refused.
                    if (resp.StatusCode != 200)
                    {
                        error = "The Ollama download server answered " + resp.StatusCode + " instead of the installer, so nothing was run.";
                        return false;
                    }

                    long total = resp.ContentLength;   // -1 when the server will not say
                    // A length of -1 passes this check; the running count below still enforces the
                    // cap.
                    if (total > OllamaInstallerMaxBytes)
                    {
                        error = "The file is larger than 5 GB, which is not the Ollama installer.";
                        return false;
                    }

                    string dir = Path.GetDirectoryName(path);
                    if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // FileMode.Create truncates a file left at the same path by an earlier run,
                    // and FileShare.None keeps other handles out while writing.
                    stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                    wroteStarted = true;

                    Stream body = resp.Body;
                    // The empty file just created is removed by the finally block, since error is
                    // set.
                    if (body == null) { error = "The download was empty, so there was nothing to run."; return false; }

                    byte[] buf = new byte[81920];
                    long got = 0;
                    // Percentages are never negative, and -1 means indeterminate, so -2 guarantees
                    // that the first percentage is reported.
                    int lastPct = -2;
                    // MinValue makes the first indeterminate report fire on the first chunk.
                    DateTime lastReport = DateTime.MinValue;
                    // The two-hour clock starts when the body begins, not when the first hop was
                    // requested.
                    DateTime deadline = DateTime.UtcNow.AddMinutes(OllamaDownloadMaxMinutes);

                    for (;;)
                    {
                        int read = body.Read(buf, 0, buf.Length);
                        if (read <= 0) break;

                        // A real installer is an .exe. "MZ" is the DOS header every
                        // Windows program begins with; anything else is an error page and
                        // we have no business saving it with an .exe extension.
                        if (got == 0)
                        {
                            if (read < 2) { error = "The download was empty, so there was nothing to run."; break; }
                            if (buf[0] != (byte)'M' || buf[1] != (byte)'Z')
                            {
                                error = "What came back is not a Windows program (it does not start with MZ), so it was not run. It was probably an error page.";
                                break;
                            }
                        }

                        // The count is raised before writing, so the chunk that crosses 5 GB is
                        // never written.
                        got += read;
                        if (got > OllamaInstallerMaxBytes)
                        {
                            error = "The download was stopped because it was larger than 5 GB.";
                            break;
                        }

                        stream.Write(buf, 0, read);

                        DateTime now = DateTime.UtcNow;
                        if (total > 0)
                        {
                            // Example: 52428800 bytes of 209715200 gives 25. The product is
                            // computed in long, so it does not overflow for sizes up to the cap.
                            int pct = (int)(got * 100L / total);
                            if (pct > 99) pct = 99; // 100 is reported once the file is complete and checked
                            // Reports when the percentage changes or at least every 500 ms, so a
                            // slow download still shows activity.
                            if (pct != lastPct || (now - lastReport).TotalMilliseconds >= 500)
                            {
                                progress(pct, "Downloading Ollama");
                                lastPct = pct;
                                lastReport = now;
                            }
                        }
                        else if ((now - lastReport).TotalMilliseconds >= 500)
                        {
                            progress(-1, "Downloading Ollama (" + SizeText(got) + " so far)");
                            lastReport = now;
                        }

                        // Checked after the chunk is written; the partial file is deleted in
                        // finally.
                        if (now > deadline)
                        {
                            error = "The download took longer than " + OllamaDownloadMaxMinutes + " minutes, so it was stopped.";
                            break;
                        }
                    }

                    // All three breaks above set error, so this returns false before the file is
                    // closed here; the finally block closes and deletes it.
                    if (error.Length > 0) return false;

                    // Closing first flushes the buffer, so the length read next is what reached
                    // the disk.
                    stream.Close();
                    stream = null;

                    long written = 0;
                    // If the length cannot be read it stays 0, which fails the size check.
                    try { written = new FileInfo(path).Length; } catch { }
                    // With the default of 104857600, a complete 2 MB file that starts with MZ is
                    // still refused and deleted.
                    if (written < minBytes)
                    {
                        error = "The downloaded installer is too small (" + SizeText(written) + "), so it was not run. The download did not finish.";
                        return false;
                    }

                    progress(100, "Downloaded Ollama setup");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from connecting, creating the folder or file, or writing all arrive here
            // and keep the message text.
            error = "Could not download Ollama: " + ex.Message;
            return false;
        }
        finally
        {
            // Never leave a part of the installer where a later run could pick it up.
            if (stream != null) { try { stream.Close(); } catch { } }
            if (error.Length > 0 && wroteStarted) DeleteQuietly(path);
        }
    }

    /// <summary>
    /// Checks the downloaded setup program and runs it. The file is held open for
    /// reading, with no one allowed to write it, from the signature check until the
    /// setup program has finished, so the file that runs is the file that was checked.
    /// A file that fails the check is deleted.
    /// </summary>
    public virtual bool RunOllamaInstaller(string path, out string error)
    {
        error = "";
        // A missing file is refused without any delete, since there is nothing to remove.
        if (String.IsNullOrEmpty(path) || !File.Exists(path))
        {
            error = "The Ollama setup program is missing (" + (path ?? "") + "), so nothing was run.";
            return false;
        }

        bool verified = false;
        try
        {
            // FileShare.Read lets the signature check and the process loader read the file, while
            // no other handle may write or delete it until the using block ends.
            using (var hold = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                verified = VerifyOllamaInstaller(path, out error);
                // The launch runs inside the using, so the hold lasts until the setup program
                // exits. A launch failure returns here without deleting, and the file stays for
                // InstallOllama's message.
                if (verified) return LaunchOllamaInstaller(path, out error);
            }
        }
        catch (IOException)
        {
            error = "The Ollama setup program could not be opened for verification because another process is using it, so nothing was run.";
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            error = "The Ollama setup program could not be opened for verification because access was denied, so nothing was run.";
            return false;
        }

        // Reached only when verification failed, so the unverified file is deleted.
        if (error.Length == 0) error = "The Ollama setup program could not be verified, so it was not run.";
        DeleteQuietly(path);
        return false;
    }

    /// <summary>
    /// The setup program must pass the Windows signature check and be signed by Ollama.
    /// </summary>
    public virtual bool VerifyOllamaInstaller(string path, out string error)
    {
        error = "";
        uint status;
        // The status from Authenticode.IsTrusted appears in the message as eight hexadecimal
        // digits.
        if (!Authenticode.IsTrusted(path, out status))
        {
            error = "The Ollama setup program did not pass the Windows signature check (status 0x" + status.ToString("X8") + "), so it was not run.";
            return false;
        }

        string subject;
        try
        {
            // Reads the signer's certificate from the file; any failure to read it counts as a
            // failed check.
            using (var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path))
                subject = cert.Subject;
        }
        catch
        {
            error = "The Ollama setup program's signature could not be read, so it was not run.";
            return false;
        }

        // Passing the trust check is not enough; the signer's subject must also pass
        // Authenticode.IsOllamaOrganization.
        if (!Authenticode.IsOllamaOrganization(subject))
        {
            error = "The Ollama setup program is not signed by Ollama Inc. (" + subject + "), so it was not run.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs the setup program: very silent first, then silent, then with its own
    /// windows. A cancel stops the attempts. After a successful install the tray app
    /// the setup program may have started is stopped.
    /// </summary>
    protected virtual bool LaunchOllamaInstaller(string path, out string error)
    {
        error = "";
        try
        {
            string verySilent = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /SP- /MERGETASKS=\"!autostart\"";
            // The attempts run in this order; the empty entry means no switches, so the setup
            // program shows its own windows.
            string[] attempts = { verySilent, "/SILENT /SUPPRESSMSGBOXES /NORESTART", "" };
            int code = -1;

            foreach (string args in attempts)
            {
                var psi = new ProcessStartInfo(path);
                if (args.Length > 0) psi.Arguments = args;
                // Shell execute is used only for the last attempt, which has no arguments and is
                // not hidden.
                psi.UseShellExecute = args.Length == 0;
                if (args.Length > 0)
                {
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                }

                // Process.Start can return null, for instance when shell execute hands the file to
                // a process that is already running.
                Process proc = Process.Start(psi);
                if (proc == null)
                {
                    error = "Windows did not start the Ollama setup program.";
                    return false;
                }
                // On timeout the setup program keeps running and no later attempt is made.
                if (!proc.WaitForExit(OllamaInstallTimeoutMs))
                {
                    error = "The Ollama setup program is still running after 15 minutes. Finish it, then press Check again.";
                    return false;
                }

                code = proc.ExitCode;
                if (code == 0)
                {
                    // Success does not depend on stopping the tray app; any failure only lands in
                    // trayNote.
                    StopTrayApp(out trayNote);
                    return true;
                }
                // These two codes end the attempts, as the messages below describe them. Any other
                // nonzero code moves on to the next attempt. Example: exits of 2, 2 and 5 report
                // "closed with code 5".
                if (code == 1223 || code == 1602) break;
            }

            if (code == 1223) error = "The install was cancelled (Windows asked for permission and No was chosen).";
            else if (code == 1602) error = "The install was cancelled.";
            else error = "The Ollama setup program closed with code " + code + ".";
            return false;
        }
        catch (Exception ex)
        {
            error = "Could not run the Ollama setup program: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Stops every running "ollama app" tray process and returns how many were stopped.
    /// </summary>
    public static int StopTrayApp(out string note)
    {
        note = "";
        int stopped = 0;
        // Up to eight rounds, 500 ms apart. Listing again each round catches tray processes that
        // appear after the previous kills.
        for (int round = 0; round < 8; round++)
        {
            Process[] procs = new Process[0];
            // A failed lookup counts as none running.
            try { procs = Process.GetProcessesByName("ollama app"); }
            catch { }
            if (procs.Length == 0) return stopped;

            int killed = 0;
            foreach (Process p in procs)
            {
                try
                {
                    p.Kill();
                    killed++;
                    stopped++;
                }
                catch (Exception ex)
                {
                    // Only the last failure's message is kept in note.
                    note = "the Ollama tray app could not be stopped: " + ex.Message;
                }
            }
            // A round in which nothing could be killed ends the loop, so a process that refuses
            // Kill does not use up all eight rounds.
            if (killed == 0) return stopped;
            Thread.Sleep(500);
        }
        return stopped;
    }

    /// <summary>
    /// Looks up the Ollama program; the lookup itself is <see cref="FindOllamaExe"/>.
    /// </summary>
    public virtual string LocateOllamaExe()
    {
        // The overridable way to find the program; InstallOllama uses this, while StartOllama and
        // Inspect call FindOllamaExe directly.
        return FindOllamaExe();
    }

    /// <summary>
    /// Whether the Ollama uninstaller is registered, or Unknown when the machine
    /// cannot be asked at all. The registration catches an install whose program the
    /// file lookup does not find.
    /// </summary>
    public virtual Registration OllamaUninstallRegistration()
    {
        // The per-user key is read first, then the 64-bit machine view on a 64-bit OS, then the
        // 32-bit machine view, and the first Found wins. Example: NotFound, Unknown, NotFound
        // gives Unknown.
        bool unknown = false;

        // Per-user install first.
        Registration hkcu = CheckUninstallKey(
            Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default);
        if (hkcu == Registration.Found) return Registration.Found;
        if (hkcu == Registration.Unknown) unknown = true;

        if (Environment.Is64BitOperatingSystem)
        {
            Registration hklm64 = CheckUninstallKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            if (hklm64 == Registration.Found) return Registration.Found;
            if (hklm64 == Registration.Unknown) unknown = true;
        }

        // The 32-bit view is asked unconditionally, on 32-bit Windows and 64-bit alike.
        Registration hklm32 = CheckUninstallKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
        if (hklm32 == Registration.Found) return Registration.Found;
        if (hklm32 == Registration.Unknown) unknown = true;

        // Unknown only when at least one hive could not be asked and none of the ones
        // that could answered Found.
        return unknown ? Registration.Unknown : Registration.NotFound;
    }

    /// <summary>
    /// Opens the pinned key in one hive, read-only. A hive or view that refuses to be
    /// opened is not evidence that Ollama is absent, so it is Unknown.
    /// </summary>
    static Registration CheckUninstallKey(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view)
    {
        try
        {
            // A base key that will not open, or any exception, gives Unknown. A missing subkey
            // gives NotFound. OpenSubKey with no second argument opens read-only.
            using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
            {
                if (root == null) return Registration.Unknown;
                using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + OllamaUninstallGuid))
                    return key != null ? Registration.Found : Registration.NotFound;
            }
        }
        catch { return Registration.Unknown; }
    }

    /// <summary>
    /// NotFound comes first, so default(Registration) is NotFound.
    /// </summary>
    public enum Registration
    {
        /// <summary>Asked, and the pinned registration is not there.</summary>
        NotFound,
        /// <summary>The registration is there. Ollama is installed.</summary>
        Found,
        /// <summary>A hive or view could not be asked at all. Ollama might or might not be installed.</summary>
        Unknown,
    }

    /// <summary>
    /// Downloads Ollama's setup program, checks and runs it, and waits for the local
    /// server to answer. Refuses when Ollama is already installed, or when that cannot
    /// be determined.
    /// </summary>
    public bool InstallOllama(Action<int, string> report, out string error)
    {
        error = "";
        // Reset at the start, so a value left by an earlier call never describes this one.
        LastDownloadFailed = false;

        // Installing on top of an existing copy of Ollama is never done here.
        string existing = LocateOllamaExe();
        // A program file found by LocateOllamaExe ends the install before any network access.
        if (existing.Length > 0)
        {
            error = "Ollama is already installed on this PC (" + existing + "), so Stream Aid did not download or replace it. Start it from the Ollama button, or update it yourself from " + OllamaUrlForHumans + ".";
            return false;
        }

        // The installer's own registration says Ollama is there even when its program
        // is not found; Unknown is refused rather than treated as "not installed".
        Registration reg = OllamaUninstallRegistration();
        if (reg == Registration.Found)
        {
            error = "Ollama is already installed on this PC, but Stream Aid could not find its program. It may have been installed somewhere unusual, or it may be damaged. Download and run the official installer from " + OllamaUrlForHumans + " to repair it, then press Check again.";
            return false;
        }
        if (reg == Registration.Unknown)
        {
            error = "Stream Aid could not safely determine whether Ollama is already installed on this PC, so it downloaded and ran nothing. Open " + OllamaUrlForHumans + " to check or install Ollama yourself, then press Check again.";
            return false;
        }

        Action<int, string> progress = report ?? delegate(int p, string s) { };

        string path;
        try
        {
            string dir = DownloadFolder;
            if (String.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "StreamAid");
            // The file name is fixed, so each run writes the same path and truncates a copy left
            // by an earlier run.
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "OllamaSetup.exe");
        }
        catch (Exception ex)
        {
            error = "Could not prepare a folder for the download: " + ex.Message;
            // A folder that cannot be prepared counts as a download failure.
            LastDownloadFailed = true;
            return false;
        }

        // Every download failure sets LastDownloadFailed. Failures after this point, in checking
        // or running, leave it false.
        if (!DownloadOllamaInstaller(path, progress, out error, MinInstallerBytes))
        {
            LastDownloadFailed = true;
            return false;
        }

        progress(-1, "Installing Ollama - Windows may ask for permission...");
        if (!RunOllamaInstaller(path, out error))
        {
            // Verification failures delete the file, so this note appears only when the file
            // survived, as after a launch failure.
            if (File.Exists(path)) error += " The downloaded setup program is still at " + path + ".";
            return false;
        }
        LastTrayNote = trayNote;

        // Look first, launch once.
        string startMessage;
        // StartOllama can itself poll for about 30 seconds; its result is ignored, because the
        // loop below decides.
        if (!Inspect().OllamaRunning) StartOllama(out startMessage);

        // The server can take a few seconds longer than the installer to come up.
        progress(-1, "Checking Ollama...");
        // Each pass probes before sleeping, so a server that is already up returns at once. Twenty
        // passes add at least 20 seconds after StartOllama.
        for (int i = 0; i < 20; i++)
        {
            if (Inspect().OllamaRunning)
            {
                // The installer is deleted on both outcomes once it has run.
                DeleteQuietly(path);
                progress(-1, "Ollama installed.");
                return true;
            }
            Thread.Sleep(1000);
        }

        DeleteQuietly(path);
        error = "Ollama was installed but is not answering yet. Start it from the Start menu, then press Check again.";
        return false;
    }

    static void DeleteQuietly(string path)
    {
        // Missing files and delete errors are ignored, so callers can use it on any cleanup path.
        try { if (!String.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Asks Ollama to download a model and streams its progress. report receives
    /// (percent or -1 for indeterminate, status text).
    /// </summary>
    public bool Pull(string model, Action<int, string> report)
    {
        // report is called directly, so it must not be null, unlike in the download methods.
        State s = Inspect();
        if (!s.OllamaRunning)
        {
            report(-1, "Ollama is not running");
            return false;
        }

        try
        {
            // {"model":"qwen2.5:3b","stream":true} - one JSON object per line back.
            string body = "{\"model\":\"" + model + "\",\"stream\":true}";
            byte[] data = System.Text.Encoding.UTF8.GetBytes(body);

            var req = (HttpWebRequest)WebRequest.Create(OllamaUrl + "/api/pull");
            req.Method = "POST";
            req.ContentType = "application/json";
            // One hour bounds both the wait for the response and each read between progress lines.
            req.Timeout = 3600000;          // these can take quite a while
            req.ReadWriteTimeout = 3600000;
            req.ContentLength = data.Length;

            // The request body must be written and closed before GetResponse sends the request.
            using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);

            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new System.IO.StreamReader(resp.GetResponseStream()))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Example line {"status":"pulling","total":200,"completed":50} reports 25 with
                    // "pulling". A line without total reports -1.
                    long total = JsonLong(line, "total");
                    long completed = JsonLong(line, "completed");
                    string status = JsonString(line, "status");

                    // Any status text containing "error", in any case, ends the pull with false.
                    if (status.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        report(-1, status);
                        return false;
                    }

                    int pct = total > 0 ? (int)(completed * 100 / total) : -1;
                    report(pct, String.IsNullOrEmpty(status) ? "Downloading " + model : status);
                }
            }
        }
        catch (Exception ex)
        {
            report(-1, "Could not download " + model + ": " + ex.Message);
            return false;
        }

        // The stream ending is not taken as success. The model must appear in a fresh listing, and
        // an unreachable server gives "" and false.
        State after = Inspect();
        bool ok = model == MainModel ? after.MainInstalled
                : model == StyleModel ? after.StyleInstalled
                : HasName(HttpGet(OllamaUrl + "/api/tags", HttpTimeoutMs) ?? "", model);
        if (!ok) report(-1, model + " did not appear in Ollama after the download.");
        return ok;
    }

    /// <summary>
    /// Finds the first "key":" with no space after the colon and reads up to the next unescaped
    /// quote. A backslash keeps the next character literally, so \" gives " and \n gives n. Returns
    /// "" when the key is absent.
    /// </summary>
    static string JsonString(string json, string key)
    {
        string needle = "\"" + key + "\":\"";
        int i = json.IndexOf(needle, StringComparison.Ordinal);
        if (i < 0) return "";
        i += needle.Length;
        var sb = new System.Text.StringBuilder();
        while (i < json.Length)
        {
            char c = json[i];
            if (c == '\\' && i + 1 < json.Length) { sb.Append(json[++i]); i++; continue; }
            if (c == '"') break;
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads only the digits right after the colon: "total":12.5 gives 12, and a space, minus sign
    /// or missing key gives 0.
    /// </summary>
    static long JsonLong(string json, string key)
    {
        string needle = "\"" + key + "\":";
        int i = json.IndexOf(needle, StringComparison.Ordinal);
        if (i < 0) return 0;
        i += needle.Length;
        long v = 0;
        bool any = false;
        while (i < json.Length && json[i] >= '0' && json[i] <= '9')
        {
            v = v * 10 + (json[i] - '0');
            any = true;
            i++;
        }
        return any ? v : 0;
    }

    /// <summary>
    /// The installed .NET Framework 4.x release marker, or 0 when the framework is
    /// absent or cannot be read.
    /// </summary>
    public static int DotNetRelease()
    {
        // Reads the Release value under NDP\v4\Full in the local machine hive; a missing key,
        // missing value, or any read or conversion error gives 0.
        try
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false))
            {
                if (k == null) return 0;
                object v = k.GetValue("Release");
                if (v == null) return 0;
                return Convert.ToInt32(v);
            }
        }
        catch { return 0; }
    }

    public static bool DotNetOk()
    {
        // A missing framework reads 0 and fails this check.
        return DotNetRelease() >= 378389; // .NET Framework 4.5 or later
    }
}
