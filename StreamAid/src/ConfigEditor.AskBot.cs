/*
 * Builds the modal "AI setup" window and answers viewer questions through the chat bot.
 * ShowAiSetupWindow creates an AiSetupPage that holds the window's controls and flags, wires its
 * buttons to handlers on that page, and reloads the style-model dropdown once the window closes.
 * Every AskBot overload ends in one routine. It clears the capture buffer, records failure
 * context, fills a CPHInline args dictionary according to which viewer is given, and runs it. It
 * then builds the reply and a warning log from the captured rows and raises notices.
 * MessageFromBroadcast reads the first "message" string value out of JSON text with a hand-written
 * scan.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal partial class ConfigEditor : Form
{
    // State shared by the controls of the "AI setup" window and its handlers.
    private sealed partial class AiSetupPage
    {
        internal ConfigEditor owner;
        internal Form form;
        internal AiSetup ai;
        /// <summary>
        /// Both flags are reset to false each time the window is built.
        /// </summary>
        internal bool busy;
        internal bool pulling;
        /// <summary>
        /// Stays null until every control exists, and is then pointed at RefreshState.
        /// </summary>
        internal Action refresh;
        internal Label lblOllama;
        internal Label lblStatus;
        internal Label lblSpace;
        internal Label lblDetail;
        internal Label lblModels;
        internal ProgressBar bar;
        internal Button btnClose;
        internal Button btnInstallOllama;
        internal Button btnStartOllama;
        internal Button btnDownload;
        internal Button btnCheck;
    }

    private void ShowAiSetupWindow()
    {
        // Only one setup window at a time: an open one is brought forward. aiWindow is cleared
        // again in FormClosed.
        if (aiWindow != null && !aiWindow.IsDisposed) { aiWindow.Activate(); return; }

        AiSetupPage page = new AiSetupPage();
        page.owner = this;
        page.form = new Form
        {
            Text = "AI setup - Stream Aid",
            Width = 700,
            Height = 430,
            MinimumSize = new Size(700, 430),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Bg,
            Font = Theme.BodyMain,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false
        };
        // Stored before ShowDialog so that a second call while the dialog is open reaches the
        // Activate branch.
        aiWindow = page.form;
        page.ai = new AiSetup();
        page.busy = false;
        page.pulling = false;
        page.refresh = null;

        Label heading = new Label { Text = "Local AI", Left = 20, Top = 14, AutoSize = true, Font = Theme.Heading, ForeColor = Theme.Text };
        Label intro = new Label { Text = "Free answers and persona styling run on this PC. This page checks what is installed and can install or repair it.", Left = 20, Top = 50, Width = 640, Height = 46, AutoSize = false, Font = Theme.BodyMain, ForeColor = Theme.Muted, UseMnemonic = false };
        Label ollamaCaption = new Label { Text = "Ollama", Left = 20, Top = 100, Width = 130, Height = 22, Font = Theme.BodyBold, ForeColor = Theme.Text };
        page.lblOllama = new Label { Left = 150, Top = 100, Width = 340, Height = 22, Font = Theme.BodyMain, ForeColor = Theme.Text };
        // Hidden at first; nothing in this method shows it.
        page.bar = new ProgressBar { Left = 20, Top = 178, Width = 640, Height = 18, Visible = false };
        page.lblStatus = new Label { Left = 20, Top = 204, Width = 640, Height = 40, Font = Theme.HelperMain, ForeColor = Theme.Muted };

        page.btnClose = Theme.Secondary("Close", 100);
        page.btnClose.Left = 560;
        page.btnClose.Top = 320;
        page.btnClose.Height = 32;
        // Clicking Close ends the modal ShowDialog because the button carries a DialogResult.
        page.btnClose.DialogResult = DialogResult.OK;

        page.btnInstallOllama = Theme.Primary("Install Ollama", 160);
        page.btnInstallOllama.Left = 500;
        page.btnInstallOllama.Top = 96;
        page.btnInstallOllama.Height = 30;
        page.btnInstallOllama.Click += page.InstallOllamaClicked;

        page.lblSpace = new Label { Left = 20, Top = 244, Width = 640, Height = 22, Font = Theme.HelperMain, ForeColor = Theme.Muted };
        page.lblDetail = new Label { Left = 20, Top = 268, Width = 640, Height = 44, Font = Theme.HelperMain, ForeColor = Theme.Muted };

        page.btnStartOllama = Theme.Secondary("Start Ollama", 160);
        // Placed at the same spot and size as Install Ollama, so the two overlap unless one of
        // them is hidden.
        page.btnStartOllama.Left = 500;
        page.btnStartOllama.Top = 96;
        page.btnStartOllama.Height = 30;
        page.btnStartOllama.Click += page.StartOllamaClicked;

        Label modelsCaption = new Label { Text = "AI models", Left = 20, Top = 140, Width = 130, Height = 22, Font = Theme.BodyBold, ForeColor = Theme.Text };
        page.lblModels = new Label { Left = 150, Top = 140, Width = 340, Height = 22, Font = Theme.BodyMain, ForeColor = Theme.Text };

        page.btnDownload = Theme.Primary("Download the AI", 160);
        page.btnDownload.Left = 500;
        page.btnDownload.Top = 136;
        page.btnDownload.Height = 30;

        page.btnCheck = Theme.Secondary("Check again", 120);
        page.btnCheck.Left = 20;
        page.btnCheck.Top = 320;
        page.btnCheck.Height = 32;

        Button btnLogs = Theme.Secondary("Open logs", 110);
        btnLogs.Left = 150;
        btnLogs.Top = 320;
        btnLogs.Height = 32;
        // Calls OpenLogFolder on the editor rather than on the page.
        btnLogs.Click += (s, e) => OpenLogFolder();

        page.btnDownload.Click += page.DownloadClicked;
        page.btnCheck.Click += page.CheckClicked;
        page.refresh = page.RefreshState;

        page.form.Controls.Add(heading);
        page.form.Controls.Add(intro);
        page.form.Controls.Add(ollamaCaption);
        page.form.Controls.Add(page.lblOllama);
        page.form.Controls.Add(page.btnInstallOllama);
        page.form.Controls.Add(page.btnStartOllama);
        page.form.Controls.Add(modelsCaption);
        page.form.Controls.Add(page.lblModels);
        page.form.Controls.Add(page.btnDownload);
        page.form.Controls.Add(page.bar);
        page.form.Controls.Add(page.lblStatus);
        page.form.Controls.Add(page.lblSpace);
        page.form.Controls.Add(page.lblDetail);
        page.form.Controls.Add(page.btnCheck);
        page.form.Controls.Add(btnLogs);
        page.form.Controls.Add(page.btnClose);
        // Enter and Esc both act as Close.
        page.form.AcceptButton = page.btnClose;
        page.form.CancelButton = page.btnClose;
        page.form.FormClosing += page.FormClosingHandler;
        page.form.Shown += page.FormShown;
        // Clearing aiWindow lets the next call build a fresh window. Reloading the style models
        // makes models installed through this window appear in the dropdown.
        page.form.FormClosed += (s, e) =>
        {
            aiWindow = null;
            ReloadStyleModels();
        };
        // Blocks until the dialog closes, with this editor as its owner.
        page.form.ShowDialog(this);
    }

    private void ReloadStyleModels()
    {
        try
        {
            if (cmbStyleModel == null) return;
            // Index 0 is the "(use the model above)" placeholder, so that choice is remembered as
            // "" and any later index as its item text.
            string keep = cmbStyleModel.SelectedIndex > 0 ? Convert.ToString(cmbStyleModel.SelectedItem) : "";
            cmbStyleModel.Items.Clear();
            cmbStyleModel.Items.Add("(use the model above)");
            // Falls back to the local default address when the URL box has not been created.
            foreach (string installed in InstalledModels(txtOllamaUrl != null ? txtOllamaUrl.Text : "http://127.0.0.1:11434"))
                cmbStyleModel.Items.Add(installed);
            // Tries to restore the previous choice after the list is rebuilt.
            SelectStyleModel(keep);
        }
        catch { }
    }

    /// <summary>
    /// The short form asks as test chat: not live and not privileged.
    /// </summary>
    internal static BotAnswer AskBot(string question, string user) { return AskBot(question, user, false, false); }
    /// <summary>
    /// TikTok questions are always live, with no Twitch viewer and no follow-up flag.
    /// </summary>
    internal static BotAnswer AskBotTikTok(string question, string user, TikTokViewer viewer) { return AskBot(question, user, true, false, null, viewer, false); }

    internal static BotAnswer AskBot(string question, string user, bool live) { return AskBot(question, user, live, false); }

    /// <summary>
    /// Each overload fills in defaults and ends in the seven-parameter version.
    /// </summary>
    internal static BotAnswer AskBot(string question, string user, bool live, bool privileged) { return AskBot(question, user, live, privileged, null); }
    internal static BotAnswer AskBot(string question, string user, bool live, bool privileged, bool followUp) { return AskBot(question, user, live, privileged, null, null, followUp); }

    /// <summary>
    /// Runs one question through CPHInline and returns the reply, a warning log, any error, and the
    /// elapsed time.
    /// </summary>
    internal static BotAnswer AskBot(string question, string user, bool live, bool privileged, TwitchViewer viewer, TikTokViewer tiktokViewer = null, bool followUp = false)
    {
        BotAnswer ans = new BotAnswer();
        var sw = Stopwatch.StartNew();
        try
        {
            // Clear the running capture buffer so Reply holds only this question.
            Streamer.bot.Plugin.Interface.Capture.Clear();
            // Sets a process-wide environment variable, and only when a config path is known.
            if (BotConfigPath.Length > 0)
                System.Environment.SetEnvironmentVariable("BOT_CONFIG", BotConfigPath);
            RequestLocalModel();
            // Records the context of this question on static CPHInline fields before it runs.
            // TikTok wins over Twitch when both viewers are passed. Example for the kind: " !hi"
            // trims to "!hi", so it is a "command" unless IsMusicRequest matches first.
            CPHInline.LastFailurePlatform = tiktokViewer != null ? "TikTok" : viewer != null ? "Twitch" : "Test Chat";
            CPHInline.LastFailureSurface = live ? "chat" : "test chat";
            CPHInline.LastFailureKind = TimeSensitivePolicy.IsMusicRequest(question) ? "song request" : (question ?? "").TrimStart().StartsWith("!") ? "command" : "ordinary question";
            CPHInline.LastFailureMessageLength = (question ?? "").Length;
            CPHInline.LastQuestionText = question ?? "";
            // Same precedence as LastFailurePlatform, kept in a local for the events below.
            string platform = tiktokViewer != null ? "TikTok" : viewer != null ? "Twitch" : "Test Chat";
            EngineEvents.Emit(new EngineEvent { Kind = "question", Platform = platform, Viewer = user ?? "", Text = question ?? "" });
            CPHInline cph = new CPHInline();
            cph.Events = EventSink;
            cph.args["commandParams"] = question;
            // The trigger command, a space, then the question. If the trigger were "!q" and the
            // question "hi", the message would be "!q hi".
            cph.args["message"] = TriggerCommand.Get() + " " + question;
            cph.args["user"] = user;
            cph.args["nickname"] = user;
            // With a viewer the broadcaster flag comes from that viewer and privileged is ignored.
            // The moderator flag is only ever set from a viewer.
            cph.args["isBroadcaster"] = viewer != null ? viewer.Broadcaster : privileged;
            cph.args["isModerator"] = viewer != null && viewer.Moderator;
            if (viewer != null)
            {
                cph.args["isSubscriber"] = viewer.Subscriber;
                cph.args["isVip"] = viewer.Vip;
                cph.args["twitchViewerId"] = viewer.Id ?? "";
                cph.args["messageId"] = viewer.MessageId ?? "";
                cph.args["twitchFollowerCheck"] = viewer.FollowerCheck;
            }
            // Test chat is marked with testChat and gets no source. Live calls get a source, with
            // TikTok details only when a TikTok viewer is given.
            if (!live)
            {
                cph.args["testChat"] = true;
            }
            else if (tiktokViewer != null)
            {
                // TikTok stays on the live path, with its observed viewer values attached.
                cph.args["source"] = "TikTok";
                cph.args["tiktokUserHandle"] = tiktokViewer.Handle ?? "";
                cph.args["messageId"] = tiktokViewer.MessageId ?? "";
                cph.args["tiktokEventReaderActive"] = tiktokViewer.EventReaderActive;
                cph.args["tiktokIsBroadcaster"] = tiktokViewer.Broadcaster;
                // Nullable values are flattened: null flags become false and null numbers become
                // 0.
                cph.args["tiktokIsFollower"] = tiktokViewer.IsFollower == true;
                cph.args["tiktokFollowStatus"] = tiktokViewer.FollowStatus ?? 0;
                cph.args["tiktokIsModerator"] = tiktokViewer.IsModerator == true;
                cph.args["tiktokIsAdmin"] = tiktokViewer.IsAdmin == true;
                cph.args["tiktokHasFansBadge"] = tiktokViewer.HasFansBadge == true;
                cph.args["tiktokFansLevel"] = tiktokViewer.FansLevel ?? 0;
                cph.args["tiktokHasAdminBadge"] = tiktokViewer.HasAdminBadge == true;
                cph.args["tiktokHasTopGifterBadge"] = tiktokViewer.HasTopGifterBadge == true;
                cph.args["tiktokUserGrade"] = tiktokViewer.UserGrade ?? 0;
                cph.args["tiktokLagging"] = tiktokViewer.Lagging;
            }
            else
            {
                cph.args["source"] = viewer != null ? "Twitch" : "TikTok";
            }
            // A follow-up if the caller says so or either viewer carries the flag.
            cph.args["followUp"] = followUp || (viewer != null && viewer.FollowUp) || (tiktokViewer != null && tiktokViewer.FollowUp);
            cph.Execute();
            // Silent is true when CPHInline reports that viewer TTS was already handled.
            ans.Silent = cph.ViewerTtsHandled;
            // The reply is rebuilt from every row captured during this run.
            ans.Reply = BotReplyCapture.ReplyFrom(Streamer.bot.Plugin.Interface.Capture.All());
            if (ans.Reply.Length > 0) EngineEvents.Emit(new EngineEvent { Kind = "answer", Platform = platform, Viewer = user ?? "", Text = ans.Reply });
            StringBuilder log = new StringBuilder();
            // Each row is [level, text]. Warn and error rows are kept, as are other rows whose
            // text starts with "TTS". For example, {"warn","slow"} becomes "[warn] slow".
            foreach (string[] row in Streamer.bot.Plugin.Interface.Capture.All())
            {
                if (row[0] == "warn" || row[0] == "error") log.AppendLine("[" + row[0] + "] " + row[1]);
                else if (row[1].StartsWith("TTS", StringComparison.Ordinal)) log.AppendLine("[tts] " + row[1]);
            }
            ans.Raw = log.ToString().Trim();
            // A licence failure gets its own report, separate from the checks below.
            if (CPHInline.LastBackendError == "licence")
                ReportLicenceProblem();
            // Tell the streamer when the cloud backend failed, depending on whether a reply was produced.
            if (FailureNoticePolicy.ShouldShowDialog(CPHInline.LastCloudFailed, ans.Reply.Length > 0))
                ReportCloudFailure();
            // Flags an empty reply, or a log that mentions a fallback or persona failure in any
            // letter case. An empty reply gives the hint "no answer was produced". A reply whose
            // log contains "AI failure" gives the fallback hint.
            if (ans.Reply.Length == 0 || ans.Raw.IndexOf("AI failure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ans.Raw.IndexOf("AI persona failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string hint = ans.Reply.Length == 0 ? "no answer was produced" : "the answer used a fallback or lost its persona";
                ReportAiProblem(hint);
            }
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message. Fields set before the throw, such as Reply,
            // stay on the answer.
            ans.Error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            EngineEvents.Emit(new EngineEvent { Kind = "error", Platform = CPHInline.LastFailurePlatform, Viewer = user ?? "", Text = ans.Error, Level = 2 });
        }
        finally
        {
            // Runs on both paths, so Ms is always filled.
            sw.Stop();
            ans.Ms = (int)sw.ElapsedMilliseconds;
        }
        return ans;
    }

    private static string MessageFromBroadcast(string json)
    {
        const string marker = "\"message\":\"";
        int p = json.IndexOf(marker, StringComparison.Ordinal);
        if (p < 0) return "";
        p += marker.Length;
        StringBuilder sb = new StringBuilder();
        while (p < json.Length)
        {
            char c = json[p];
            if (c == '\\' && p + 1 < json.Length)
            {
                char esc = json[++p];
                if (esc == 'n') sb.Append('\n');
                else if (esc == 't') sb.Append('\t');
                else if (esc == 'r') sb.Append('\r');
                else sb.Append(esc);
            }
            else if (c == '"')
            {
                break;
            }
            else
            {
                sb.Append(c);
            }
            p++;
        }
        return sb.ToString();
    }

    // Ask as a live Twitch viewer; broadcaster and moderators count as privileged.
    internal BotAnswer AskBotLive(string question, TwitchViewer viewer)
    {
        // A missing viewer becomes an empty TwitchViewer, so the user passed on is that viewer's
        // Name and the call is not privileged unless Broadcaster or Moderator is set.
        viewer = viewer ?? new TwitchViewer();
        return AskBot(question, viewer.Name, true, viewer.Broadcaster || viewer.Moderator, viewer, null, false);
    }
}
