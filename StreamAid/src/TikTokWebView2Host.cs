/*
 * Runs a WebView2 browser inside a Windows Forms window on a dedicated STA thread and lets other
 * threads drive it through DevTools protocol calls. The constructor starts that thread and blocks
 * until the browser core has started or failed. Every later command is marshalled onto the form's
 * thread, either synchronously through Invoke or through BeginInvoke plus a completion source that
 * the caller waits on. The results come back as deserialized JSON, unwrapped to a plain value
 * where possible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Built-in TikTok browser: a WebView2 hosted in its own form on its own STA
// thread. The viewer script still talks through CDP, but the transport is
// the WebView2 DevTools protocol bridge.
internal sealed class TikTokWebView2Host : IDisposable
{
    // Installed as a document-created script so page <video>/<audio>
    // elements are muted and paused as soon as they appear.
    private const string MediaBlockScript =
        "(function () {\n" +
        "  'use strict';\n" +
        "  if (window.__sbMediaBlocked) return 'already';\n" +
        "  window.__sbMediaBlocked = true;\n" +
        "  function block(el) { try { el.pause(); el.muted = true; el.volume = 0; el.autoplay = false; el.removeAttribute('autoplay'); } catch (e) {} }\n" +
        "  function all() { try { document.querySelectorAll('video,audio').forEach(block); } catch (e) {} }\n" +
        "  try { HTMLMediaElement.prototype.play = function () { block(this); return Promise.resolve(); }; } catch (e) {}\n" +
        "  document.addEventListener('DOMContentLoaded', all, true);\n" +
        "  document.addEventListener('load', all, true);\n" +
        "  try { new MutationObserver(all).observe(document.documentElement, { childList: true, subtree: true }); } catch (e) {}\n" +
        "  setInterval(all, 500);\n" +
        "  return 'blocked';\n" +
        "})();";
    /// <summary>
    /// Each host gets its own user-data folder, created before the thread starts so that WebView2
    /// can open it.
    /// </summary>
    private readonly string profileDir;
    private readonly bool startVisible;
    private Form form;
    private WebView2 web;
    private Thread thread;
    /// <summary>
    /// Set exactly once, either when the Shown handler finishes or when the thread body throws. The
    /// constructor waits on it.
    /// </summary>
    private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);
    private Exception startupError;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Only becomes true after a startup with no error, and Dispose clears it.
    /// </summary>
    private volatile bool alive;
    private volatile bool disposed;

    // A separate profile directory beside the Microsoft Edge one, used as
    // this host's own user-data-dir.
    internal static string ProfileFor(string edgeProfileDir)
    {
        // Trailing backslashes are trimmed so the suffix joins the folder name. For example,
        // "C:\p\Edge\" becomes "C:\p\Edge-wv2", and null gives just "-wv2".
        return (edgeProfileDir ?? "").TrimEnd('\\') + "-wv2";
    }

    internal TikTokWebView2Host(string edgeProfileDir, bool visible)
    {
        profileDir = ProfileFor(edgeProfileDir);
        startVisible = visible;
        Directory.CreateDirectory(profileDir);
        thread = new Thread(ThreadMain);
        thread.IsBackground = true;
        thread.Name = "TikTok WebView2";
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The thread may still be starting when this times out; it is a background thread, so it
        // will not keep the process alive.
        if (!ready.Wait(45000)) throw new Exception("the built-in TikTok browser did not start");
        // Only the message is kept, so the original exception type and stack trace are lost here.
        // The window that failed to start its browser is closed first, so no empty login window
        // is left on screen.
        if (startupError != null) { Dispose(); throw new Exception(startupError.Message); }
        alive = true;
    }

    internal bool Alive { get { return alive && !disposed; } }

    internal string StartupError { get { return startupError == null ? "" : startupError.Message; } }

    internal ICdp Cdp { get { return new WebView2Cdp(this); } }

    private void ThreadMain()
    {
        try
        {
            try { Application.EnableVisualStyles(); } catch { }
            form = new Form();
            form.Text = "Stream Aid - TikTok login";
            form.Icon = Theme.AppIcon();
            form.Width = 1100;
            form.Height = 760;
            form.StartPosition = FormStartPosition.CenterScreen;
            // A hidden host is still shown, because initialization runs in the Shown handler.
            // Being borderless, minimized, fully transparent and off the taskbar keeps it out of
            // sight without skipping Shown.
            form.FormBorderStyle = startVisible ? FormBorderStyle.Sizable : FormBorderStyle.None;
            form.ShowInTaskbar = startVisible;
            if (!startVisible)
            {
                form.WindowState = FormWindowState.Minimized;
                form.Opacity = 0;
            }
            web = new WebView2();
            web.Dock = DockStyle.Fill;
            form.Controls.Add(web);
            form.Shown += async delegate
            {
                try
                {
                    var options = new CoreWebView2EnvironmentOptions(
                        "--mute-audio --autoplay-policy=document-user-activation-required --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
                    var environment = await CoreWebView2Environment.CreateAsync(null, profileDir, options);
                    await web.EnsureCoreWebView2Async(environment);
                    web.CoreWebView2.IsMuted = true;
                    // Registered before any navigation, so the muting script runs in every
                    // document this view loads from now on.
                    await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MediaBlockScript);
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    web.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                    {
                        try { if (!e.IsSuccess) Note("WebView2 navigation failed: " + e.WebErrorStatus); } catch { }
                    };
                    // Clearing the error just before signalling lets the waiting constructor treat
                    // this run as a success.
                    startupError = null;
                }
                catch (Exception ex) { startupError = ex; }
                finally { ready.Set(); }
            };
            // Runs this thread's message loop until Dispose closes the form. All later Invoke and
            // BeginInvoke work runs inside this loop.
            Application.Run(form);
        }
        catch (Exception ex) { startupError = ex; ready.Set(); }
    }

    internal void Navigate(string url)
    {
        Invoke(delegate
        {
            // This check runs on the form thread. When it throws, the caller sees it through
            // Invoke, with the "is closing" prefix added.
            if (web == null || web.CoreWebView2 == null) throw new Exception("the built-in TikTok browser is not ready");
            web.CoreWebView2.Navigate(url);
        });
    }

    internal void ShowLoginWindow()
    {
        Invoke(delegate
        {
            // The visible state is restored piece by piece, reversing every setting used for the
            // hidden start. TopMost keeps the login window above other applications.
            form.ShowInTaskbar = true;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.WindowState = FormWindowState.Normal;
            form.Opacity = 1;
            form.TopMost = true;
            form.Show();
            form.BringToFront();
            form.Activate();
            form.Focus();
            Note("login window shown hwnd=" + form.Handle.ToInt64() + " visible=" + form.Visible);
        });
    }

    internal void HideLoginWindow()
    {
        Invoke(delegate
        {
            // The form is not hidden with Hide. It stays shown but invisible, so the page keeps
            // running as it did at startup.
            form.TopMost = false;
            form.ShowInTaskbar = false;
            form.WindowState = FormWindowState.Minimized;
            form.Opacity = 0;
        });
    }

    internal object Eval(string expression)
    {
        // returnByValue asks for the result as JSON rather than a remote object handle.
        // awaitPromise makes a promise-returning expression yield its settled value.
        return Call("Runtime.evaluate", new Dictionary<string, object>
        {
            { "expression", expression },
            { "returnByValue", true },
            { "awaitPromise", true }
        });
    }

    internal object Send(string method, Dictionary<string, object> parameters)
    {
        return Call(method, parameters ?? new Dictionary<string, object>());
    }

    private object Call(string method, Dictionary<string, object> parameters)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<object>();
        try
        {
            // BeginInvoke queues the work and returns at once. The async delegate then finishes
            // the completion source after the DevTools call resolves.
            form.BeginInvoke(new Action(async delegate
            {
                try
                {
                    if (web == null || web.CoreWebView2 == null) throw new Exception("the built-in TikTok browser is not ready");
                    var raw = await web.CoreWebView2.CallDevToolsProtocolMethodAsync(method, json.Serialize(parameters));
                    tcs.TrySetResult(Extract(raw));
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            }));
        }
        catch (Exception ex) { throw new Exception("the built-in TikTok browser is closing: " + ex.Message); }
        // This blocks the caller for up to 30 s. If it is called from the form's own thread, it
        // blocks the loop that must run the queued work, so it always ends in this timeout.
        if (!tcs.Task.Wait(30000)) throw new Exception("the built-in TikTok browser did not answer");
        // A failure inside the delegate surfaces here as an AggregateException wrapping the
        // original error.
        return tcs.Task.Result;
    }

    private object Extract(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var envelope = json.Deserialize<Dictionary<string, object>>(raw);
        // For Runtime.evaluate, the reply {"result":{"type":"number","value":3}} yields the inner
        // map, and the method returns 3. For a reply with no "result" key, the whole envelope is
        // checked instead.
        object result = envelope.ContainsKey("result") ? envelope["result"] : envelope;
        var map = result as Dictionary<string, object>;
        if (map != null && map.ContainsKey("result")) map = map["result"] as Dictionary<string, object>;
        if (map != null && map.ContainsKey("value")) return map["value"];
        // An evaluation that throws usually has no "value" but does carry a description, so the
        // error text is returned as the result.
        if (map != null && map.ContainsKey("description")) return map["description"];
        return result;
    }

    private void Invoke(Action action)
    {
        if (form == null || form.IsDisposed) throw new Exception("the built-in TikTok browser is closed");
        // Synchronous: exceptions thrown by the action come back to the caller, and this wrapping
        // adds the prefix to them.
        try { form.Invoke(action); }
        catch (Exception ex) { throw new Exception("the built-in TikTok browser is closing: " + ex.Message); }
    }

    private void Note(string line)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            Directory.CreateDirectory(dir);
            // Logging is best effort; any failure to create the folder or write the file is
            // ignored.
            File.AppendAllText(Path.Combine(dir, "tiktok-builtin.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n");
        }
        catch { }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        alive = false;
        // Closing the form on its own thread ends Application.Run, which lets ThreadMain return.
        try { if (form != null && !form.IsDisposed) form.BeginInvoke(new Action(delegate { form.Close(); })); } catch { }
        // Waits at most 5 s, then goes on even if the thread is still running.
        try { if (thread != null) thread.Join(5000); } catch { }
        try { if (web != null) web.Dispose(); } catch { }
    }
}

/// <summary>
/// A thin adapter: every call is forwarded to one host, and a new adapter is made on each read of
/// the Cdp property.
/// </summary>
internal sealed class WebView2Cdp : ICdp, IDisposable
{
    private readonly TikTokWebView2Host host;
    internal WebView2Cdp(TikTokWebView2Host host) { this.host = host; }
    public object Eval(string expression) { return host.Eval(expression); }
    public object Send(string method, Dictionary<string, object> parameters) { return host.Send(method, parameters); }
    /// <summary>
    /// Disposing any adapter shuts down the shared host, so every other adapter for that host stops
    /// working too.
    /// </summary>
    public void Dispose() { try { host.Dispose(); } catch { } }
}
