/*
 * Serves overlay HTML, a JSON state feed and the current artwork from a minimal HTTP/1.1 server
 * bound to the loopback address. Start loads the HTML designs once, binds the first free port in a
 * five-port range and starts a background accept loop. Each accepted connection is handled on the
 * thread pool: one request line and its headers are read, foreign Host headers and verbs other
 * than GET and HEAD are rejected, and the request is routed on its lower-cased path. Overlay pages
 * are adjusted by injecting style blocks before the closing head tag. Every response closes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

/// <summary>
/// Embedded HTTP server for browser-source overlays.
/// </summary>
internal static class OverlayServer
{
    private static TcpListener listener;
    private static Thread thread;
    private static volatile bool running;
    private static volatile bool startFailed;
    private static readonly object gate = new object();
    /// <summary>
    /// Starting reports true until this moment, unless the server is running or has failed. This
    /// gives callers a short "starting" window. The value is set ten seconds after type
    /// initialisation and is reset by both Start and Stop.
    /// </summary>
    private static DateTime startupGraceUntilUtc = DateTime.UtcNow.AddSeconds(10);

    private static int port;
    internal static int Port
    {
        get { return port; }
        private set { port = value; }
    }

    internal static bool Running { get { return running; } }

    internal static bool Starting
    {
        get
        {
            // Read under gate so that all three values reflect the same moment relative to Start
            // and Stop, which change them under the same lock.
            lock (gate) { return !running && !startFailed && DateTime.UtcNow < startupGraceUntilUtc; }
        }
    }

    internal static bool StartFailed { get { return startFailed; } }
    /// <summary>
    /// Clamps to the range 0.25–4.0: 5 becomes 4.0 and 0.1 becomes 0.25. The stored value is
    /// injected only into normal overlay pages, not into preview or sample ones.
    /// </summary>
    internal static void SetScale(double value)
    {
        if (value < 0.25) value = 0.25;
        if (value > 4.0) value = 4.0;
        scale = value;
    }
    internal static double Scale { get { return scale; } }

    internal static bool ValidPort(int port)
    {
        return port >= 1024 && port <= 65535;
    }

    /// <summary>
    /// Returns true at once if the server is already running. Otherwise it tries preferredPort and
    /// up to four following ports, stopping past 65535. For example, a preferred port of 65533
    /// tries only 65533, 65534 and 65535. Port then holds the port actually bound, which may differ
    /// from preferredPort.
    /// </summary>
    internal static bool Start(int preferredPort)
    {
        if (running) return true;
        if (!ValidPort(preferredPort))
        {
            LastError = "Overlay port must be between 1024 and 65535.";
            return false;
        }
        lock (gate)
        {
            LastError = "";
            startFailed = false;
            startupGraceUntilUtc = DateTime.UtcNow.AddSeconds(10);
            // Designs are reloaded on every start, so edits to design files show only after the
            // server is restarted.
            LoadDesigns();
            for (int offset = 0; offset < 5; offset++)
            {
                int candidate = preferredPort + offset;
                if (candidate > 65535) break;
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, candidate);
                    l.Start();
                    // listener and Port are assigned before running is set and before the thread
                    // starts, so AcceptLoop never runs against a null listener.
                    listener = l;
                    Port = candidate;
                    running = true;
                    thread = new Thread(AcceptLoop);
                    thread.IsBackground = true;
                    thread.Name = "Overlay server";
                    thread.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    try { if (listener != null) listener.Stop(); } catch { }
                    listener = null;
                }
            }
            // Every candidate port failed. Setting startFailed ends the Starting window early, and
            // LastError keeps the message from the last bind attempt.
            running = false;
            startFailed = true;
            return false;
        }
    }

    internal static void Stop()
    {
        lock (gate)
        {
            // running is cleared first so that the exception thrown by a blocked AcceptTcpClient
            // call when the listener stops is treated as shutdown rather than retried. Ending the
            // grace window makes Starting report false.
            running = false;
            startFailed = false;
            startupGraceUntilUtc = DateTime.UtcNow;
        }
        try { if (listener != null) listener.Stop(); } catch { }
        listener = null;
    }

    /// <summary>Overlay chosen in Stream Aid; requests may still override with /overlay/2.</summary>
    internal static volatile int Design = 1;
    internal static volatile bool ShowRequester = true;
    internal static string LastError = "";

    private static double scale = 2.0;
    /// <summary>
    /// Maps a design number (1–3) to its HTML. Only numbers whose HTML was found have an entry, and
    /// a request for a missing number gets a 500 response.
    /// </summary>
    private static readonly Dictionary<int, string> designs = new Dictionary<int, string>();
    /// <summary>
    /// Folder searched for overlay-N.html when no embedded resource exists. When empty, an
    /// "overlay" folder beside the application base directory is used instead.
    /// </summary>
    internal static string DesignDirectory = "";

    internal static string BaseUrl()
    {
        return "http://127.0.0.1:" + Port;
    }

    private static void LoadDesigns()
    {
        designs.Clear();
        for (int n = 1; n <= 3; n++)
        {
            string html = ReadDesign(n);
            if (html != null) designs[n] = html;
        }
    }

    /// <summary>
    /// Tries the embedded manifest resource "overlay/N.html" first, then the file "overlay-N.html"
    /// on disk. Returns null when neither exists or both fail to read, and read errors are
    /// swallowed.
    /// </summary>
    private static string ReadDesign(int number)
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("overlay/" + number + ".html"))
            {
                if (s != null)
                {
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        return r.ReadToEnd();
                }
            }
        }
        catch { }
        try
        {
            string dir = DesignDirectory;
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "overlay");
            string path = Path.Combine(dir, "overlay-" + number + ".html");
            if (File.Exists(path)) return File.ReadAllText(path, Encoding.UTF8);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The local client variable is cleared before the work item is queued, so the finally block
    /// closes only a client that was accepted but never handed off. While running, an accept error
    /// is retried after a 100 ms pause; after Stop, it ends the loop.
    /// </summary>
    private static void AcceptLoop()
    {
        while (running)
        {
            TcpClient client = null;
            try
            {
                client = listener.AcceptTcpClient();
                TcpClient captured = client;
                client = null;
                ThreadPool.QueueUserWorkItem(delegate { Handle(captured); });
            }
            catch
            {
                if (!running) break;
                Thread.Sleep(100);
            }
            finally
            {
                if (client != null)
                {
                    try { client.Close(); } catch { }
                }
            }
        }
    }

    private static bool HostAllowed(string host)
    {
        string h = (host ?? "").Trim();
        if (h.Length == 0) return false;
        int colon = h.LastIndexOf(':');
        string name;
        if (colon >= 0)
        {
            if (colon == 0 || colon == h.Length - 1) return false;
            name = h.Substring(0, colon).Trim().TrimEnd('.');
            string suffix = h.Substring(colon + 1).Trim();
            if (!suffix.Equals(Port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)) return false;
        }
        else
        {
            name = h.TrimEnd('.');
        }
        if (name.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void Handle(TcpClient client)
    {
        try
        {
            // Five-second timeouts stop a silent client from holding a pool thread. A timeout
            // throws into the outer catch, which closes the client.
            client.ReceiveTimeout = 5000;
            client.SendTimeout = 5000;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string line = ReadLine(stream);
                if (line == null) return;
                string[] parts = line.Split(' ');
                if (parts.Length < 2)
                {
                    Write(stream, 400, "Bad Request", "text/plain", "Bad request", false);
                    return;
                }
                string verb = parts[0].ToUpperInvariant();
                string target = parts[1];
                string host = "";
                // Headers are read up to the blank line and only Host is kept; a later Host line
                // replaces an earlier one.
                for (;;)
                {
                    string headerLine = ReadLine(stream);
                    if (headerLine == null || headerLine.Length == 0) break;
                    if (headerLine.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        host = headerLine.Substring(5).Trim();
                }
                bool headOnly = verb == "HEAD";

                // The host check runs before the verb check, so a disallowed host gets 403
                // whatever its method.
                if (!HostAllowed(host))
                {
                    Write(stream, 403, "Forbidden", "text/plain; charset=utf-8", "Host not allowed.", headOnly);
                    return;
                }
                if (verb != "GET" && !headOnly)
                {
                    Write(stream, 405, "Method Not Allowed", "text/plain; charset=utf-8", "Only GET and HEAD are allowed.", false, "GET, HEAD");
                    return;
                }

                string path = target;
                string query = "";
                int qm = target.IndexOf('?');
                if (qm >= 0)
                {
                    path = target.Substring(0, qm);
                    query = target.Substring(qm + 1);
                }
                // Only the path is lower-cased. Query flags below are matched case-insensitively
                // on their own.
                path = path.ToLowerInvariant();

                if (path == "/")
                {
                    // The root path redirects to /overlay on the loopback address with the bound
                    // port.
                    Write(stream, 302, "Found", "text/plain; charset=utf-8", "", headOnly, null, BaseUrl() + "/overlay");
                    return;
                }

                if (path == "/overlay" || path == "/overlay/1" || path == "/overlay/2" || path == "/overlay/3")
                {
                    int design = Design;
                    // Only the "/overlay/N" forms have this length, so a bare "/overlay" keeps the
                    // chosen Design. For "/overlay/2", the substring "2" parses to 2.
                    if (path.Length == "/overlay/1".Length) int.TryParse(path.Substring("/overlay/".Length), out design);
                    if (design < 1 || design > 3) design = Design;
                    string html;
                    if (!designs.TryGetValue(design, out html) || html == null)
                    {
                        Write(stream, 500, "Internal Server Error", "text/plain; charset=utf-8", "Overlay design " + design + " is missing from this build.", headOnly);
                        return;
                    }
                    // Flags are found as substrings anywhere in the query, so "preview" also
                    // matches inside a value. Preview and sample pages keep the design's own
                    // scale. Their state URL is pointed at the matching state query, but only if
                    // the design contains the exact text being replaced.
                    bool livePreview = query.IndexOf("preview", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool sample = query.IndexOf("sample", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!livePreview && !sample) html = ApplyScale(html, scale);
                    else
                    {
                        if (livePreview)
                            html = html.Replace("stateUrl:'/overlay/state'", "stateUrl:'/overlay/state?preview=1'");
                        else
                            html = html.Replace("stateUrl:'/overlay/state'", "stateUrl:'/overlay/state?sample=1'");
                    }
                    if (sample || livePreview) html = ApplyPreviewBackground(html, QueryValue(query, "bg"));
                    // freeze combines with any mode and stops all CSS animations and transitions.
                    if (query.IndexOf("freeze", StringComparison.OrdinalIgnoreCase) >= 0)
                        html = ApplyFreeze(html);
                    Write(stream, 200, "OK", "text/html; charset=utf-8", html, headOnly);
                    return;
                }
                if (path == "/overlay/state")
                {
                    string json;
                    // Preview and sample requests get demo data only while no real title is set;
                    // otherwise every request gets the live state.
                    if ((query.IndexOf("preview", StringComparison.OrdinalIgnoreCase) >= 0 || query.IndexOf("sample", StringComparison.OrdinalIgnoreCase) >= 0)
                        && OverlayState.Get().Title.Length == 0)
                        json = OverlayState.DemoJson(ShowRequester, BaseUrl());
                    else
                        json = OverlayState.Json(ShowRequester);
                    Write(stream, 200, "OK", "application/json; charset=utf-8", json, headOnly);
                    return;
                }
                if (path == "/art/current.jpg" || path == "/art/current.png")
                {
                    byte[] img = OverlayArt.Bytes();
                    if (img == null || img.Length == 0)
                    {
                        Write(stream, 404, "Not Found", "text/plain; charset=utf-8", "No artwork.", headOnly);
                        return;
                    }
                    // The content type is chosen by OverlayArt from the image bytes passed to it.
                    Write(stream, 200, "OK", OverlayArt.ContentType(img), img, headOnly);
                    return;
                }

                Write(stream, 404, "Not Found", "text/plain; charset=utf-8", "Not found.", headOnly);
            }
        }
        catch
        {
            // Any failure, including a timeout or a client disconnect, ends in closing the client.
            // Exceptions are not allowed to escape the thread-pool work item.
            try { client.Close(); } catch { }
        }
    }

    internal static string ApplyScale(string html, double value)
    {
        // Invariant culture keeps a dot as the decimal separator, and at most two decimals are
        // written: 2 becomes "2" and 1.234 becomes "1.23".
        string css = "<style>#ov{--scale:" + value.ToString("0.##", CultureInfo.InvariantCulture) + " !important}</style>";
        return Inject(html, css);
    }

    internal static string ApplyFreeze(string html)
    {
        return Inject(html, "<style>*,*::before,*::after{animation:none!important;transition:none!important}</style>");
    }

    internal static string ApplyPreviewBackground(string html, string background)
    {
        // An empty or unknown bg value returns the HTML unchanged, so no background is forced.
        string bg = (background ?? "").Trim().ToLowerInvariant();
        string css;
        if (bg == "dark") css = "html,body{background:#12141a !important}";
        else if (bg == "checkerboard") css = "html,body{background-color:#ffffff !important;background-image:linear-gradient(45deg,#d0d0d0 25%,transparent 25%,transparent 75%,#d0d0d0 75%),linear-gradient(45deg,#d0d0d0 25%,transparent 25%,transparent 75%,#d0d0d0 75%) !important;background-size:32px 32px !important;background-position:0 0,16px 16px !important}";
        else if (bg == "white") css = "html,body{background:#ffffff !important}";
        else return html;
        return Inject(html, "<style>" + css + "</style>");
    }

    /// <summary>
    /// The first pair whose key matches case-insensitively wins, and its value is returned without
    /// URL decoding. Pairs with no '=' or an empty key are skipped. For example,
    /// "sample=1&amp;BG=dark" with key "bg" gives "dark".
    /// </summary>
    private static string QueryValue(string query, string key)
    {
        if (string.IsNullOrEmpty(query)) return "";
        string[] pairs = query.Split('&');
        foreach (string p in pairs)
        {
            int eq = p.IndexOf('=');
            if (eq <= 0) continue;
            if (string.Equals(p.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                return p.Substring(eq + 1);
        }
        return "";
    }

    /// <summary>
    /// Inserts before the first closing head tag, so the injected styles follow the design's own.
    /// Without that tag the CSS is prepended; null or empty HTML is returned as is.
    /// </summary>
    private static string Inject(string html, string css)
    {
        if (string.IsNullOrEmpty(html)) return html;
        int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (head < 0) return css + html;
        return html.Substring(0, head) + css + html.Substring(head);
    }

    /// <summary>
    /// Reads one byte at a time up to LF and drops CR. Each byte becomes one char directly, so
    /// non-ASCII bytes are not decoded as UTF-8. Returns null for a line over 16 KB or when the
    /// stream ends before any byte; a final line without LF is still returned.
    /// </summary>
    private static string ReadLine(NetworkStream stream)
    {
        StringBuilder sb = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0)
        {
            if (b == '\n') break;
            if (b != '\r') sb.Append((char)b);
            if (sb.Length > 16 * 1024) return null;
        }
        if (b < 0 && sb.Length == 0) return null;
        return sb.ToString();
    }

    private static void Write(NetworkStream stream, int code, string reason, string contentType, string text, bool headOnly, string allow = null, string location = null)
    {
        byte[] body = Encoding.UTF8.GetBytes(text ?? "");
        Write(stream, code, reason, contentType, body, headOnly, allow, location);
    }

    /// <summary>
    /// Content-Length is always the full body length, even for HEAD, where the body itself is not
    /// sent. Connection: close matches the one-request-per-connection handling above.
    /// </summary>
    private static void Write(NetworkStream stream, int code, string reason, string contentType, byte[] body, bool headOnly, string allow = null, string location = null)
    {
        body = body ?? new byte[0];
        StringBuilder head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(code).Append(' ').Append(reason).Append("\r\n");
        head.Append("Content-Type: ").Append(contentType).Append("\r\n");
        head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        head.Append("Cache-Control: no-store\r\n");
        head.Append("X-Content-Type-Options: nosniff\r\n");
        if (!string.IsNullOrEmpty(allow)) head.Append("Allow: ").Append(allow).Append("\r\n");
        if (!string.IsNullOrEmpty(location)) head.Append("Location: ").Append(location).Append("\r\n");
        head.Append("Connection: close\r\n\r\n");
        byte[] hdr = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(hdr, 0, hdr.Length);
        if (!headOnly && body.Length > 0) stream.Write(body, 0, body.Length);
        stream.Flush();
    }
}
