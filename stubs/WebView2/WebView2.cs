/*
 * Stands in for the WebView2 runtime (the browser engine behind Microsoft.Web.WebView2), which does
 * not exist off Windows. Not part of the product: StreamAid.csproj uses it only off Windows, with
 * only the members the app calls.
 * Each CoreWebView2 starts one headless Debian Chromium (/usr/bin/chromium, apt package chromium) on
 * the user-data folder the app gives it, DevTools on 127.0.0.1 only (port 0, read back from
 * DevToolsActivePort), and drives its page over the DevTools protocol (a WebSocket): Navigate raises
 * NavigationStarting and, at the page's load, NavigationCompleted; scripts for new documents go to
 * Page.addScriptToEvaluateOnNewDocument; DevTools calls pass through and return the reply's result.
 * The WinForms control draws nothing. A Chromium that is missing or does not start fails
 * EnsureCoreWebView2Async. Disposing the control (or process exit) closes the browser with
 * Browser.close, which saves its profile; Chromium runs under a small sh that also ends it when its
 * stdin closes, so it does not outlive this process however that ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>Where the browser is and how it starts; the browser itself starts per control.</summary>
    public sealed class CoreWebView2Environment
    {
        internal string Executable;
        internal string UserDataFolder;
        internal string Arguments;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment
            {
                // As with the runtime, the environment variable names the browser's folder when the app does not.
                Executable = Path.Combine(browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin", "chromium"),
                UserDataFolder = string.IsNullOrEmpty(userDataFolder)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Data") : userDataFolder,
                Arguments = options == null ? "" : options.AdditionalBrowserArguments ?? ""
            });
        }
    }

    public sealed class CoreWebView2Settings
    {
        // Nothing is drawn, so there is no context menu, status bar or DevTools window to switch.
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, HostNameNotResolved, CannotConnect, Timeout, OperationCanceled }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = ok;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Chromium browser;
        private readonly Control owner;
        // One serializer a use: replies and events are handled on several threads at once.
        private static JavaScriptSerializer json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; } }

        internal CoreWebView2(Chromium browser, Control owner)
        {
            this.browser = browser;
            this.owner = owner;
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
            browser.Event = OnEvent;
        }

        public CoreWebView2Settings Settings { get; private set; }
        /// <summary>Headless Chromium here has no sound output; the value is kept as set.</summary>
        public bool IsMuted { get; set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            EventHandler<CoreWebView2NavigationStartingEventArgs> h = NavigationStarting;
            if (h != null) h(this, starting);
            if (starting.Cancel) return;
            browser.Call("Page.navigate", json.Serialize(new Dictionary<string, object> { { "url", uri } })).ContinueWith(t =>
            {
                // A load that failed still shows Chromium's error page; its load event is not reported.
                string error = t.IsFaulted ? t.Exception.GetBaseException().Message : Text(Parse(t.Result), "errorText");
                if (error.Length > 0) Completed(false, StatusOf(error));
            });
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Answered(() => Text(Parse(browser.Wait(browser.Call("Page.addScriptToEvaluateOnNewDocument",
                json.Serialize(new Dictionary<string, object> { { "source", javaScript } })))), "identifier"));
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Answered(() => browser.Wait(browser.Call(methodName, string.IsNullOrEmpty(parametersAsJson) ? "{}" : parametersAsJson)));
        }

        /// <summary>
        /// The reply is waited for here, so the task the app awaits has already ended: under Mono every
        /// WinForms continuation is posted to the first thread that used WinForms, which need not be
        /// the caller's (or alive), so an await that had to wait could resume elsewhere or never.
        /// </summary>
        internal static Task<T> Answered<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>();
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex is AggregateException ? ex.GetBaseException() : ex); }
            return done.Task;
        }

        internal void Close() { browser.Dispose(); }

        private void OnEvent(string method)
        {
            if (method != "Page.loadEventFired") return;
            browser.Call("Runtime.evaluate", "{\"expression\":\"JSON.stringify([location.href, document.title])\",\"returnByValue\":true}").ContinueWith(t =>
            {
                string href = "";
                try
                {
                    var result = Parse(t.Result)["result"] as Dictionary<string, object>;
                    var page = json.Deserialize<object[]>(Text(result, "value"));
                    href = Convert.ToString(page[0]);
                    DocumentTitle = Convert.ToString(page[1]);
                }
                catch { }
                if (!href.StartsWith("chrome-error:", StringComparison.Ordinal)) Completed(href.Length > 0, CoreWebView2WebErrorStatus.Unknown);
            });
        }

        private void Completed(bool ok, CoreWebView2WebErrorStatus status)
        {
            var done = new CoreWebView2NavigationCompletedEventArgs(ok, status);
            Raise(delegate
            {
                EventHandler<CoreWebView2NavigationCompletedEventArgs> h = NavigationCompleted;
                if (h != null) h(this, done);
            });
        }

        private static CoreWebView2WebErrorStatus StatusOf(string error)
        {
            if (error.Contains("CERT")) return CoreWebView2WebErrorStatus.CertificateIsInvalid;
            if (error.Contains("NAME_NOT_RESOLVED")) return CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (error.Contains("CONNECTION_REFUSED")) return CoreWebView2WebErrorStatus.CannotConnect;
            if (error.Contains("TIMED_OUT")) return CoreWebView2WebErrorStatus.Timeout;
            if (error.Contains("ABORTED")) return CoreWebView2WebErrorStatus.OperationCanceled;
            return CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>Events are raised on the control's thread, as WebView2 does.</summary>
        private void Raise(Action action)
        {
            Control c = owner;
            while (c != null && !c.IsHandleCreated) c = c.Parent;
            try { if (c != null && !c.IsDisposed) { c.BeginInvoke(action); return; } }
            catch (InvalidOperationException) { }
            action();
        }

        private Dictionary<string, object> Parse(string text) { return json.Deserialize<Dictionary<string, object>>(text); }

        private static string Text(Dictionary<string, object> map, string key)
        {
            object v;
            return map != null && map.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }

    /// <summary>One headless Chromium and the DevTools connection to its page.</summary>
    internal sealed class Chromium : IDisposable
    {
        private const string Flags = "--headless=new --no-sandbox --disable-gpu --disable-dev-shm-usage --disable-quic --no-first-run"
            + " --disable-background-networking --disable-component-update --disable-sync"
            + " --remote-debugging-address=127.0.0.1 --remote-debugging-port=0";
        private static readonly List<Chromium> Running = new List<Chromium>();
        private static bool exitHooked;

        private readonly Process process;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private readonly Dictionary<int, TaskCompletionSource<string>> pending = new Dictionary<int, TaskCompletionSource<string>>();
        // One serializer a use: replies and events are handled on several threads at once.
        private static JavaScriptSerializer json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; } }
        private readonly StringBuilder errors = new StringBuilder();
        private int nextId;
        private volatile bool closed;
        internal Action<string> Event;

        /// <summary>Starts the browser and connects to its page; throws when either fails.</summary>
        internal Chromium(CoreWebView2Environment env)
        {
            if (!File.Exists(env.Executable))
                throw new FileNotFoundException("No browser runtime: " + env.Executable + " is missing (Debian package chromium).", env.Executable);
            string dir = Path.GetFullPath(env.UserDataFolder.Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            string portFile = Path.Combine(dir, "DevToolsActivePort");
            File.Delete(portFile);
            var start = new ProcessStartInfo("/bin/sh", "-c 'exec 3<&0; \"$0\" \"$@\" </dev/null & c=$!; (read _ <&3; kill $c) >/dev/null 2>&1 & wait $c' \"" + env.Executable + "\" "
                + Flags + " \"--user-data-dir=" + dir + "\" " + env.Arguments + " about:blank")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            process = Process.Start(start);
            process.ErrorDataReceived += (s, e) => { lock (errors) if (e.Data != null && errors.Length < 4000) errors.AppendLine(e.Data); };
            process.OutputDataReceived += delegate { };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            lock (Running)
            {
                Running.Add(this);
                if (!exitHooked) AppDomain.CurrentDomain.ProcessExit += delegate { foreach (Chromium c in Running.ToArray()) c.Dispose(); };
                exitHooked = true;
            }
            try
            {
                string port = null;
                for (int i = 0; i < 300 && port == null; i++)
                {
                    if (process.HasExited) break;
                    try { if (File.Exists(portFile)) port = File.ReadAllLines(portFile)[0].Trim(); } catch { }
                    if (port == null) Thread.Sleep(100);
                }
                if (port == null) throw new Exception("Chromium did not start: " + LastError());
                string page = null;
                using (var web = new WebClient())
                {
                    web.Proxy = null;
                    foreach (var target in json.Deserialize<List<Dictionary<string, object>>>(web.DownloadString("http://127.0.0.1:" + port + "/json/list")))
                        if (Convert.ToString(target["type"]) == "page" && page == null) page = Convert.ToString(target["webSocketDebuggerUrl"]);
                }
                if (page == null) throw new Exception("Chromium opened no page");
                socket.ConnectAsync(new Uri(page), CancellationToken.None).Wait(15000);
                if (socket.State != WebSocketState.Open) throw new Exception("Chromium's DevTools did not answer");
                Task.Run(Receive);
                Wait(Call("Page.enable", "{}"));
            }
            catch (Exception ex)
            {
                Dispose();
                throw new Exception(ex.GetBaseException().Message, ex);
            }
        }

        private string LastError()
        {
            lock (errors)
            {
                string[] lines = errors.ToString().Trim().Split('\n');
                return process.HasExited ? "exit code " + process.ExitCode + (lines[lines.Length - 1].Length > 0 ? ": " + lines[lines.Length - 1] : "") : "no DevTools port";
            }
        }

        internal string Wait(Task<string> reply)
        {
            try { if (!reply.Wait(30000)) throw new TimeoutException("the browser did not answer"); }
            catch (AggregateException ex) { throw ex.GetBaseException(); }
            return reply.Result;
        }

        /// <summary>
        /// Sends one DevTools command; the task ends with the reply's result as JSON, or fails with
        /// its error. Sent from the thread pool, so no step waits for the caller's thread.
        /// </summary>
        internal Task<string> Call(string method, string parametersJson)
        {
            return Task.Run(() => Send(method, parametersJson));
        }

        private async Task<string> Send(string method, string parametersJson)
        {
            var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (pending)
            {
                if (closed) throw new Exception("the browser has closed");
                id = ++nextId;
                pending[id] = reply;
            }
            byte[] message = Encoding.UTF8.GetBytes("{\"id\":" + id + ",\"method\":" + json.Serialize(method) + ",\"params\":" + parametersJson + "}");
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Fail(reply, id, ex.Message); }
            finally { sending.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        private void Fail(TaskCompletionSource<string> reply, int id, string why)
        {
            lock (pending) pending.Remove(id);
            reply.TrySetException(new Exception(why));
        }

        private async Task Receive()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, got.Count);
                    if (!got.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    Dispatch(json.Deserialize<Dictionary<string, object>>(text));
                }
            }
            catch { }
            Close();
        }

        private void Dispatch(Dictionary<string, object> message)
        {
            object id, body;
            if (!message.TryGetValue("id", out id))
            {
                Action<string> e = Event;
                if (e != null && message.ContainsKey("method")) e(Convert.ToString(message["method"]));
                return;
            }
            TaskCompletionSource<string> reply;
            lock (pending)
            {
                if (!pending.TryGetValue(Convert.ToInt32(id), out reply)) return;
                pending.Remove(Convert.ToInt32(id));
            }
            if (message.TryGetValue("error", out body))
            {
                var error = body as Dictionary<string, object>;
                reply.TrySetException(new Exception(error != null && error.ContainsKey("message") ? Convert.ToString(error["message"]) : json.Serialize(body)));
            }
            else reply.TrySetResult(message.TryGetValue("result", out body) ? json.Serialize(body) : "{}");
        }

        /// <summary>No more replies: every waiting call fails.</summary>
        private void Close()
        {
            List<TaskCompletionSource<string>> waiting;
            lock (pending)
            {
                closed = true;
                waiting = new List<TaskCompletionSource<string>>(pending.Values);
                pending.Clear();
            }
            foreach (var reply in waiting) reply.TrySetException(new Exception("the browser has closed"));
        }

        public void Dispose()
        {
            lock (Running) Running.Remove(this);
            // Browser.close saves the profile (cookies: a sign-in) as a user's closing would;
            // closing the sh's stdin then ends a Chromium that did not close. The next browser on
            // this profile waits for that.
            try { if (!closed) Call("Browser.close", "{}").Wait(3000); } catch { }
            Close();
            try { socket.Abort(); } catch { }
            try { process.WaitForExit(5000); } catch { }
            try { process.StandardInput.Close(); } catch { }
            try { if (!process.WaitForExit(3000)) process.Kill(); } catch { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>A plain control: the page runs in the headless browser and nothing is drawn here.</summary>
    public class WebView2 : Control
    {
        public WebView2()
        {
            AllowExternalDrop = true;
            DefaultBackgroundColor = Color.White;
            ZoomFactor = 1.0;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }

        /// <summary>Starts the browser before returning (see CoreWebView2.Answered).</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return CoreWebView2.Answered(() =>
            {
                if (CoreWebView2 == null)
                    CoreWebView2 = new CoreWebView2(Task.Run(() => new Chromium(environment ?? CoreWebView2Environment.CreateAsync().Result)).Result, this);
                return true;
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
