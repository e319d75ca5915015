/*
 * The browser step of the Spotify sign-in. The sign-in page is opened in the default browser (its
 * address is shown when none opens), and after the streamer presses Agree, Spotify sends the
 * browser back to the redirect URI the streamer's Spotify app lists
 * (http://127.0.0.1:8888/callback), where a loopback listener takes the code. One such step runs
 * at a time; CancelInteractiveSetup stops the one that is waiting.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;

internal static class SpotifySetup
{
    internal const string RedirectUri = "http://127.0.0.1:8888/callback";
    /// <summary>How long the browser step waits for the streamer before it gives up.</summary>
    internal static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);

    static readonly object Gate = new object();
    static HttpListener current;

    /// <summary>
    /// Stops the browser step that is waiting, if any; its sign-in then ends as cancelled.
    /// </summary>
    internal static void CancelInteractiveSetup()
    {
        lock (Gate)
        {
            if (current == null) return;
            try { current.Close(); } catch { }
            current = null;
        }
    }

    /// <summary>
    /// Opens the sign-in page and waits for the redirect that carries this state. Returns the code,
    /// or throws with a plain reason (refused, cancelled, timed out).
    /// </summary>
    internal static string WaitForCode(string authorizeUrl, string state, Action<string> progress)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8888/");
        lock (Gate)
        {
            // A newer sign-in replaces one still waiting.
            if (current != null) { try { current.Close(); } catch { } }
            listener.Start();
            current = listener;
        }
        try
        {
            // With no browser to open, the address is shown instead, to be opened by hand.
            try { Process.Start(authorizeUrl); }
            catch { progress("Your browser did not open. Open this address in it to connect Spotify: " + authorizeUrl); }
            DateTime until = DateTime.UtcNow + Wait;
            while (true)
            {
                Task<HttpListenerContext> next = listener.GetContextAsync();
                TimeSpan left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !next.Wait(left))
                    throw new TimeoutException("Spotify sign-in timed out. Press Connect Spotify to try again.");
                HttpListenerContext ctx = next.Result;
                // Only the callback with this sign-in's state counts; anything else (a favicon, an
                // old tab) is answered and ignored.
                if (ctx.Request.Url.AbsolutePath != "/callback" || ctx.Request.QueryString["state"] != state)
                {
                    Answer(ctx, 404, "Not the Spotify sign-in this window is waiting for.");
                    continue;
                }
                string code = ctx.Request.QueryString["code"] ?? "";
                string error = ctx.Request.QueryString["error"] ?? "";
                if (code.Length == 0)
                {
                    Answer(ctx, 200, "Spotify was not connected. You can close this tab.");
                    throw new InvalidOperationException(error == "access_denied"
                        ? "Spotify sign-in was not approved." : "Spotify sign-in failed: " + (error.Length > 0 ? error : "no code"));
                }
                Answer(ctx, 200, "Spotify is connected to Stream Aid. You can close this tab.");
                return code;
            }
        }
        catch (AggregateException e) when (e.InnerException is HttpListenerException || e.InnerException is ObjectDisposedException)
        {
            throw new OperationCanceledException("Spotify sign-in was cancelled.");
        }
        finally
        {
            lock (Gate)
            {
                if (current == listener) current = null;
            }
            try { listener.Close(); } catch { }
        }
    }

    static void Answer(HttpListenerContext ctx, int status, string text)
    {
        try
        {
            byte[] body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>Stream Aid</title><p>" + WebUtility.HtmlEncode(text) + "</p>");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
        catch { }
    }
}
