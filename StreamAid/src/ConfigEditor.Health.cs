/*
 * The window's remaining Health, help and problem-report members. The help topics registered by
 * each page live in two dictionaries keyed by HelpTopicKeyForPage; ShowInlineHelp shows one beside
 * the button that asked for it. The Health page starts a pass when it becomes visible and again
 * when something it reports on changes. The support report is the redacted text the Copy buttons
 * and the problem report share, and PostSupportReport sends a report to the support backend and
 * says what the backend made of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class ConfigEditor
{
    // Title and body per topic key. HelpTopicBodies is also the lock for both.
    internal static readonly Dictionary<string, string> HelpTopicTitles = new Dictionary<string, string>(StringComparer.Ordinal);
    internal static readonly Dictionary<string, string> HelpTopicBodies = new Dictionary<string, string>(StringComparer.Ordinal);

    // The topic last shown, with the trigger already swapped in, as the user saw it.
    internal string LastHelpTopicTitle = "";
    internal string LastHelpTopicBody = "";

    // Problem reports go to the same support host as the anonymous diagnostic.
    const string SupportReportUrl = "https://api.assistant.example/v1/report";

    /// <summary>
    /// Shows a section's help topic in a bubble under its Help button rather than in a dialog, so
    /// the page stays in view. The last-shown title and body are kept as ShowHelpTopic keeps them.
    /// </summary>
    void ShowInlineHelp(string topic, Control anchor)
    {
        string title = "", body = "";
        lock (HelpTopicBodies)
        {
            HelpTopicTitles.TryGetValue(topic ?? "", out title);
            HelpTopicBodies.TryGetValue(topic ?? "", out body);
        }
        LastHelpTopicTitle = string.IsNullOrEmpty(title) ? "Help" : title;
        LastHelpTopicBody = ReplaceIgnoreCase(body ?? "", "!ai", TriggerCommand.Get());
        if (anchor == null) { UiDialog.Info(this, LastHelpTopicTitle, LastHelpTopicBody); return; }
        if (help == null) help = new ToolTip();
        help.Show(LastHelpTopicTitle + "\r\n\r\n" + WrapTip(LastHelpTopicBody, 62), anchor, 0, anchor.Height, 30000);
    }

    // True while a control can still take BeginInvoke: created, and not disposed or disposing.
    static bool IsHandleReady(Control c)
    {
        return c != null && !c.IsDisposed && !c.Disposing && c.IsHandleCreated;
    }

    // The Health page runs a pass each time it comes into view, and its timer runs only while shown.
    void OnHealthPageVisible(object sender, EventArgs e)
    {
        SyncHealthTimer();
        if (healthPage != null && healthPage.Visible && !UiTest) RunHealthChecks(false);
    }

    // Posted by RequestHealthRefresh after a licence, overlay or similar change; a pass already
    // running queues one more.
    void RefreshHealthAfterPoolChange()
    {
        if (UiTest || !IsHandleReady(this)) return;
        RunHealthChecks(false);
    }

    /// <summary>
    /// Version, Windows version, licence plan and status, the last health rows and recent activity,
    /// redacted. Never the licence key, device token or e-mail; activity shows chat as lengths only.
    /// </summary>
    internal string BuildSupportReport()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Support report, " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
        sb.AppendLine("Version : " + Product.Version + (BuildInfo.Number > 0 ? " (build " + BuildInfo.Number + ")" : ""));
        sb.AppendLine("Windows : " + Environment.OSVersion.VersionString);
        string licence = "could not be read";
        try
        {
            SubscriptionClient.State st = SubscriptionClient.Load(QuestionsDataFolder());
            licence = st == null || !SubscriptionClient.HasToken(st) ? "not activated"
                : "plan " + (string.IsNullOrEmpty(st.Plan) ? "unknown" : st.Plan) + ", status " + (string.IsNullOrEmpty(st.Status) ? "not confirmed" : st.Status)
                  + ", expires " + (string.IsNullOrEmpty(st.ExpiresAt) ? "unknown" : st.ExpiresAt) + ", checked " + (string.IsNullOrEmpty(st.CheckedAt) ? "never" : st.CheckedAt)
                  + ", credits " + st.CreditsRemaining;
        }
        catch { }
        sb.AppendLine("Licence : " + licence);
        sb.AppendLine();
        sb.AppendLine("Health checks:");
        List<FeatureStatus> rows = lastStatuses ?? new List<FeatureStatus>();
        if (rows.Count == 0) sb.AppendLine("  (not checked yet - open Health and press Run diagnostics)");
        foreach (FeatureStatus row in rows)
            if (row != null) sb.AppendLine("  " + row.Name + ": " + LevelWord(row.Level) + " - " + row.Text);
        sb.AppendLine();
        sb.AppendLine("Recent activity:");
        List<EngineEvent> events = null;
        try { events = EngineEvents.Recent(20); } catch { }
        if (events == null || events.Count == 0) sb.AppendLine("  (none)");
        else foreach (EngineEvent ev in events)
            // Errors keep their message; anything else may quote a viewer, so only its length shows.
            sb.AppendLine("  " + ev.AtUtc.ToLocalTime().ToString("HH:mm:ss") + " " + ev.Kind + " " + ev.Platform + " "
                + (ev.Kind == "error" ? ev.Text : LogRedaction.ChatTextTag(ev.Text)));
        return LogRedaction.Scrub(sb.ToString());
    }

    // The support report followed by the redacted tail of the chat and diagnostics logs.
    internal string BuildProblemReportText()
    {
        int lines;
        string tail = BuildLogTail(out lines, false);
        return BuildSupportReport() + "\r\n\r\nLog tail (" + lines + " lines, redacted; TikTok log left out):\r\n"
            + (tail.Length > 0 ? tail : "(no log lines)");
    }

    /// <summary>
    /// Posts the report and reads the backend's answer: 2xx with a code is Accepted, 2xx without
    /// one Ambiguous, 3xx Redirected (redirects are not followed), 4xx/5xx Refused. With no answer
    /// it is NotSent, or Ambiguous when the body had already gone out.
    /// </summary>
    SupportReportResult PostSupportReport(string text)
    {
        SupportReportResult result = new SupportReportResult();
        bool sent = false;
        try
        {
            string device = "";
            try { device = SubscriptionClient.Load(QuestionsDataFolder()).DeviceId ?? ""; } catch { }
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["deviceId"] = device.Length > 0 ? device : "unknown-device-000000";
            b["version"] = Product.Version;
            b["windows"] = Environment.OSVersion.VersionString;
            b["report"] = text ?? "";
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(b));
            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(SupportReportUrl);
            wr.Method = "POST"; wr.ContentType = "application/json"; wr.Timeout = 10000; wr.ReadWriteTimeout = 10000;
            wr.AllowAutoRedirect = false; wr.ContentLength = payload.Length;
            using (Stream rs = wr.GetRequestStream()) rs.Write(payload, 0, payload.Length);
            sent = true;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)wr.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                int status = (int)resp.StatusCode;
                string body = reader.ReadToEnd();
                if (status >= 300 && status < 400) result.Outcome = SupportReportOutcome.Redirected;
                else if (status >= 400) result.Outcome = SupportReportOutcome.Refused;
                else
                {
                    object code = null;
                    try
                    {
                        Dictionary<string, object> reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                        if (reply != null) reply.TryGetValue("code", out code);
                    }
                    catch { }
                    result.Code = Convert.ToString(code ?? "").Trim();
                    result.Outcome = result.Code.Length > 0 ? SupportReportOutcome.Accepted : SupportReportOutcome.Ambiguous;
                }
            }
        }
        catch { result.Outcome = sent ? SupportReportOutcome.Ambiguous : SupportReportOutcome.NotSent; }
        return result;
    }
}
