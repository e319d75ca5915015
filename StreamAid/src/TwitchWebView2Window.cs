/*
 * Runs a sign-in browser window on its own STA thread with a Windows Forms message loop, and lets
 * other threads drive it. The constructor starts that thread and blocks until the form's Shown
 * handler has finished creating the WebView2 core, or has failed; the ready event and startupError
 * carry that result back. After startup, calls that touch the form or the browser are marshalled
 * onto the window thread. The alive, disposed and lastNavigation fields are volatile because they
 * are read across threads. Dispose closes the form, waits for the message loop to end, and then
 * disposes the browser control.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// A dedicated WebView2 window for the Twitch sign-in, hosted on its own STA thread.
// Audio is muted, dev tools and the default context menu are off, and the result of
// the last navigation is kept for callers.
internal sealed class TwitchWebView2Window : IDisposable
{
    private readonly string startUrl;
    private readonly string profileDir;
    private Form form;
    private WebView2 web;
    private Thread thread;
    private Exception startupError;
    private volatile bool alive;
    private volatile bool disposed;
    private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);
    private volatile string lastNavigation = "";

    internal TwitchWebView2Window(string url)
    {
        // A null address falls back to a fixed default page; an empty string is kept as given.
        startUrl = url ?? "https://www.twitch.tv/activate";
        // The WebView2 user data folder lives under local application data, so cookies and the
        // sign-in survive between runs.
        profileDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeRio", "TwitchWebView2");
        Directory.CreateDirectory(profileDir);
        WebView2Bootstrap.Ensure();
        thread = new Thread(ThreadMain);
        // As a background thread, a window that is still open does not keep the process alive.
        thread.IsBackground = true;
        thread.Name = "Twitch WebView2";
        // Windows Forms and WebView2 both need a single-threaded apartment, and this must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits up to 45 seconds for either the Shown handler's finally block or the outer catch
        // in ThreadMain to set the event.
        // A window that did not start is closed before the constructor throws.
        if (!ready.Wait(45000))
        {
            Dispose();
            throw new Exception("the built-in Twitch browser did not start");
        }
        // startupError is written before ready.Set, so it is already visible here; only its
        // message is carried into the new exception.
        if (startupError != null)
        {
            Dispose();
            throw new Exception(startupError.Message);
        }
        // alive becomes true only after a successful startup, so a constructor that throws never
        // leaves a live-looking window.
        alive = true;
        ShowAndNavigate(startUrl);
    }

    private void ThreadMain()
    {
        try
        {
            try
            {
                Application.EnableVisualStyles();
            }
            catch
            {
                // Visual styles are optional.
            }
            form = new Form();
            form.Text = "MelmeRio - Twitch sign-in";
            form.Width = 1100;
            form.Height = 760;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.ShowInTaskbar = true;
            // A user closing the window clears alive, which Alive then reports.
            form.FormClosed += delegate { alive = false; };
            web = new WebView2();
            web.Dock = DockStyle.Fill;
            form.Controls.Add(web);
            // Core creation runs once the form is shown, inside the message loop. Its
            // continuations resume on this same thread.
            form.Shown += async delegate
            {
                try
                {
                    // The browser arguments mute audio and allow autoplay only after a user
                    // gesture; IsMuted below mutes the page as well.
                    CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                        "--mute-audio --autoplay-policy=document-user-activation-required");
                    // A null browser folder selects the installed WebView2 runtime, and profileDir
                    // is used as the user data folder.
                    CoreWebView2Environment environment = await CoreWebView2Environment
                        .CreateAsync(null, profileDir, options);
                    await web.EnsureCoreWebView2Async(environment);
                    web.CoreWebView2.IsMuted = true;
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                    startupError = null;
                }
                catch (Exception error)
                {
                    startupError = error;
                }
                finally
                {
                    // Always releases the waiting constructor, whether creation succeeded or
                    // failed.
                    ready.Set();
                }
            };
            // Blocks this thread until the form closes, so the thread ends when the window goes
            // away.
            Application.Run(form);
        }
        catch (Exception error)
        {
            // Covers failures before the message loop runs, such as building the form, so the
            // constructor is not left waiting the full 45 seconds.
            startupError = error;
            ready.Set();
        }
    }

    internal bool Alive
    {
        get
        {
            try
            {
                // Requires the startup flag, no Dispose call, and a form that still exists; any
                // exception while reading these counts as not alive.
                return alive && !disposed && form != null && !form.IsDisposed;
            }
            catch
            {
                return false;
            }
        }
    }

    internal string CurrentTitle
    {
        get
        {
            try
            {
                // Any exception here, or a browser whose core was never created, gives an empty
                // title.
                if (form != null && form.InvokeRequired)
                    return (string)form.Invoke(new Func<string>(delegate
                    {
                        return web != null && web.CoreWebView2 != null ? web.CoreWebView2.DocumentTitle : "";
                    }));
                return web != null && web.CoreWebView2 != null ? web.CoreWebView2.DocumentTitle : "";
            }
            catch
            {
                return "";
            }
        }
    }

    internal string LastNavigation
    {
        // Starts empty and is only set by OnNavigationCompleted.
        get { return lastNavigation ?? ""; }
    }

    internal void ShowAndNavigate(string url)
    {
        Invoke(delegate
        {
            form.Show();
            form.BringToFront();
            form.Activate();
            form.Focus();
            // If the core is not ready, the window is still shown but the navigation is silently
            // skipped.
            if (web != null && web.CoreWebView2 != null)
                web.CoreWebView2.Navigate(url);
        });
    }

    internal void Navigate(string url)
    {
        Invoke(delegate
        {
            // Unlike ShowAndNavigate, this throws when the core is missing.
            if (web == null || web.CoreWebView2 == null)
                throw new Exception("the built-in Twitch browser is not ready");
            web.CoreWebView2.Navigate(url);
        });
    }

    internal void ShowWindow()
    {
        Invoke(delegate
        {
            form.Show();
            // Restores a minimized window before bringing it forward.
            form.WindowState = FormWindowState.Normal;
            form.BringToFront();
            form.Activate();
            form.Focus();
        });
    }

    internal void CloseWindow()
    {
        alive = false;
        try
        {
            if (form != null && !form.IsDisposed)
            {
                // BeginInvoke only posts the close to the window thread and does not wait. The
                // caller therefore never blocks on a busy or stuck message loop.
                form.BeginInvoke(new Action(delegate
                {
                    form.Close();
                }));
            }
        }
        catch
        {
            // Closing is best-effort; Dispose also joins the thread.
        }
    }

    private void Invoke(Action action)
    {
        // Runs the action synchronously on the window thread. Any failure, including ones thrown
        // by the action itself, is rethrown with a "closing" message.
        if (form == null || form.IsDisposed)
            throw new Exception("the built-in Twitch browser is closed");
        try
        {
            form.Invoke(action);
        }
        catch (Exception error)
        {
            throw new Exception("the built-in Twitch browser is closing: " + error.Message);
        }
    }

    public void Dispose()
    {
        // Only the first call does any work.
        if (disposed)
            return;
        disposed = true;
        alive = false;
        // The close is posted first so that the message loop can end. Join then waits up to 5
        // seconds for Application.Run to return.
        CloseWindow();
        try
        {
            if (thread != null)
                thread.Join(5000);
        }
        catch
        {
            // A thread that has not stopped is itself the problem; do not make it worse.
        }
        try
        {
            if (web != null)
                web.Dispose();
        }
        catch
        {
            // The process is going away anyway.
        }
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            // Stores "ok" on success, or otherwise the name of the WebErrorStatus value, for
            // example the name of a timeout status.
            lastNavigation = e.IsSuccess ? "ok" : e.WebErrorStatus.ToString();
        }
        catch
        {
            lastNavigation = "navigation error";
        }
    }
}
