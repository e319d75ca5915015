/*
 * The window's overlay-preview helpers and its engine: the preview background word the preview
 * address carries, the check that keeps the preview browser on this app's own overlay pages, the
 * navigation-completed handler, the process-wide event stream, and ConfigEditorEngine, the IEngine
 * the window creates in InitEngine.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

partial class ConfigEditor
{
    /// <summary>
    /// "white", "checkerboard" or "dark": the background behind the preview page. Saved with the
    /// overlay settings and sent to the server as the bg value of the preview address.
    /// </summary>
    internal static string OverlayPreviewBackground = "white";

    /// <summary>
    /// Recent engine events (questions, answers, songs, clips, errors) for the dashboard and the
    /// engine's RecentActivity.
    /// </summary>
    internal static readonly EngineEventStream EngineEvents = new EngineEventStream();

    /// <summary>The sink each CPHInline run reports its events to.</summary>
    internal static IEngineEventSink EventSink { get { return EngineEvents; } }

    /// <summary>
    /// The preview may show only the running overlay server's own pages: plain http on the
    /// loopback address and the server's port, under /overlay.
    /// </summary>
    static bool IsAllowedPreviewUri(Uri uri)
    {
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttp) return false;
        if (!OverlayServer.Running || uri.Port != OverlayServer.Port) return false;
        if (uri.Host != "127.0.0.1" && !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)) return false;
        return uri.AbsolutePath.StartsWith("/overlay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Posts the outcome to the UI thread, where OverlayPreviewNavigated sets the ready or error
    /// state and updates the controls.
    /// </summary>
    void OverlayPreviewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try { BeginInvoke(OverlayPreviewNavigated(e)); } catch { }
    }

    /// <summary>
    /// The engine as the window runs it: actions go to the window's Begin...FromEngine methods on
    /// a worker thread (each reports its own result or error as an engine event), statuses are the
    /// window's latest health rows, and events come from EngineEvents.
    /// </summary>
    internal sealed class ConfigEditorEngine : IEngine
    {
        private readonly ConfigEditor form;

        internal ConfigEditorEngine(ConfigEditor form)
        {
            this.form = form;
            EngineEvents.Changed += delegate(EngineEvent e) { Action<EngineEvent> h = Event; if (h != null) h(e); };
        }

        public event Action<EngineEvent> Event;

        public List<FeatureStatus> StatusSnapshot()
        {
            List<FeatureStatus> rows = form.lastStatuses;
            return rows == null ? new List<FeatureStatus>() : new List<FeatureStatus>(rows);
        }

        public void Clip() { Run(form.BeginClipFromEngine); }

        public void Skip() { Run(form.BeginSkipFromEngine); }

        public void Volume(int delta) { Run(delegate { form.BeginVolumeFromEngine(delta); }); }

        public void TestChat(string question, string viewer, bool privileged)
        {
            Run(delegate { form.BeginTestChatFromEngine(question, viewer, privileged); });
        }

        public string OverlayUrl()
        {
            return OverlayServer.Running ? OverlayServer.BaseUrl() + "/overlay" : "";
        }

        public List<EngineEvent> RecentActivity(int max) { return EngineEvents.Recent(max); }

        // The bot runs can take seconds (AI, Spotify, the clip recorder), so they never run on the
        // caller's (UI) thread.
        private static void Run(Action action)
        {
            ThreadPool.QueueUserWorkItem(delegate { action(); });
        }
    }
}
