/*
 * Holds the background jobs and callback carriers behind the settings window. Each job does its
 * slow work off the UI thread and keeps the outcome in a small nested object. It then posts that
 * object's method back with BeginInvoke, so every change to a control happens on the form's
 * thread. Update and installer downloads are checked for size and SHA-256 before anything is
 * staged or run, and they report progress through the same posting path. TikTok reader and sender
 * events are wrapped and handed to the session host along with the instance that raised them, and
 * the timers fire once and dispose themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    private sealed partial class TestChatDrawer
    {
        /// <summary>
        /// Draws a one-pixel line in the theme's border colour at x = 0, from the top down to panel's
        /// height, and disposes the pen after each paint.
        /// </summary>
        public void PaintLeftBorder(object s, PaintEventArgs e)
        {
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, 0, 0, 0, panel.Height);
        }

        /// <summary>
        /// Moves the splitter so that the wanted height is left below it whenever the layout
        /// changes. Any exception is swallowed, so a failed adjustment never breaks the resize that
        /// called it.
        /// </summary>
        public void KeepChatHeight(object sender, EventArgs args)
        {
            try
            {
                // Does nothing while hidden, without a split, at zero height or with the lower
                // panel collapsed.
                if (!panel.Visible || owner.split == null || owner.split.Height <= 0 || owner.split.Panel2Collapsed) return;
                // Compact mode always uses 170. Otherwise chatHeight is clamped to 180..360, so
                // 500 gives 360 and 100 gives 180.
                int wanted = owner.dashboardChatCompact
                    ? Theme.DashboardChatHeight
                    : Math.Max(180, Math.Min(360, owner.chatHeight));
                // The distance is measured from the top, leaving wanted pixels below, but it is
                // never less than SettingsFieldX. With a split height of 900 and wanted 360, dist
                // is 540 unless SettingsFieldX is larger.
                int dist = Math.Max(SettingsFieldX, owner.split.Height - wanted);
                // Moves only when the splitter is off by more than 2 pixels, so small rounding
                // differences do not set the distance again on every resize.
                if (Math.Abs(owner.split.SplitterDistance - dist) > 2) owner.split.SplitterDistance = dist;
            }
            catch { }
        }
    }

    /// <summary>
    /// Carries one test question to the bot off the UI thread and brings the answer back to the
    /// window's test panel.
    /// </summary>
    private sealed class TestChatJob
    {
        public bool followUp;
        public string question;
        public ConfigEditor owner;
        public TestChatJob() { }

        /// <summary>
        /// Matches the WaitCallback signature, and state is unused. AskBot runs on this thread, and
        /// the result is posted to the form with BeginInvoke. If the form no longer has a handle,
        /// BeginInvoke throws and the reply is dropped by the empty catch.
        /// </summary>
        public void Run(object state)
        {
            Action callback = null;
            var reply = new ConfigEditor.TestChatJob.TestChatReply();
            reply.job = this;
            reply.answer = ConfigEditor.AskBot(question, "TestChat", false, true, followUp);
            try
            {
                if (callback == null)
                    callback = new Action(reply.Show);
                owner.BeginInvoke(callback);
            }
            catch { }
        }


        /// <summary>
        /// Holds one answer and applies it to the controls, so it must run on the UI thread.
        /// </summary>
        internal sealed class TestChatReply
        {
            public ConfigEditor.TestChatJob job;
            public ConfigEditor.BotAnswer answer;
            public TestChatReply() { }

            /// <summary>
            /// Writes either the reply with its length and timing or the error. It then adds the
            /// raw text when there is any and a blank separator line. On both paths it re-enables
            /// the send button and returns focus to the question box.
            /// </summary>
            public void Show()
            {
                if (!answer.Ok)
                {
                    job.owner.TestOut("Bot: (no reply) " + answer.Error);
                    job.owner.lblTestStatus.Text = "No reply. Check the Health tab.";
                }
                else
                {
                    SentReplyGuard.RememberText("testchat", answer.Reply);
                    job.owner.TestOut("Bot: " + answer.Reply);
                    job.owner.TestOut("      [" + answer.Reply.Length + " characters, answered in " + answer.Ms + " ms, inside Stream Aid]");
                    job.owner.lblTestStatus.Text = "Reply received. Not posted to chat. Song requests and clips really happen.";
                }
                if (answer.Raw.Length > 0) job.owner.TestOut(answer.Raw);
                job.owner.TestOut("");
                job.owner.btnTestSend.Enabled = true;
                job.owner.txtTestQ.Focus();
            }
        }
    }

    /// <summary>
    /// Signs out of TikTok by clearing the saved profile folders on a worker thread, then reports
    /// the outcome on the UI thread.
    /// </summary>
    private sealed class TikTokLogoutJob
    {
        public string dir;
        public string replyDir;
        public bool clearReply;
        public ConfigEditor owner;
        public TikTokLogoutJob() { }

        public void Run(object state)
        {
            Action callback = null;
            var result = new ConfigEditor.TikTokLogoutJob.LogoutResult();
            result.job = this;
            result.cleared = TikTokBuiltIn.ClearProfile(dir);
            // ClearProfile(replyDir) is the left operand, so the reply profile is cleared even
            // when the main one failed. cleared stays true only if both succeed: true and false
            // gives false.
            if (clearReply) result.cleared = TikTokBuiltIn.ClearProfile(replyDir) && result.cleared;
            try
            {
                if (callback == null)
                    callback = new Action(result.Show);
                owner.BeginInvoke(callback);
            }
            catch { }
        }


        internal sealed class LogoutResult
        {
            public ConfigEditor.TikTokLogoutJob job;
            public bool cleared;
            public LogoutResult() { }

            /// <summary>
            /// Both status lines use the muted colour on success and the warning colour when a
            /// session is left on disk. The platform status is refreshed afterwards on both paths.
            /// </summary>
            public void Show()
            {
                job.owner.SetTikStatus(cleared
                    ? "Logged out of TikTok. A TikTok account is needed to read chat and post replies. Press Log in to TikTok."
                    : "Logged out, but the saved TikTok session could not be deleted. Press Log out again in a moment.",
                    cleared ? Theme.Muted : ConfigEditor.Warn);
                ConfigEditor.SetTikReplyStatus(cleared
                    ? "Replies are off. Log in to TikTok to read chat and post replies."
                    : "The saved session is still on disk, so Log in would sign in by itself.",
                    cleared ? Theme.Muted : ConfigEditor.Warn);
                job.owner.RefreshPlatformStatus();
            }
        }
    }

    /// <summary>
    /// Routes events from one TikTok reader to the window. created is the reader these callbacks
    /// were made for, and it is passed along with every event.
    /// </summary>
    private sealed class TikTokReaderCallbacks
    {
        public TikTokBuiltIn created;
        public ConfigEditor owner;
        public TikTokReaderCallbacks() { }

        /// <summary>
        /// Wraps the text and colour in a StatusCall and gives it to IfCurrentReader together with
        /// the reader. When there is no session host, the event is dropped.
        /// </summary>
        public void OnStatus(string text, Color colour)
        {
            var call = new ConfigEditor.TikTokReaderCallbacks.StatusCall();
            call.callbacks = this;
            call.text = text;
            call.colour = colour;
            TikTokBuiltIn reader = created;
            if (owner.tiktokSessionHost != null)
                owner.tiktokSessionHost.IfCurrentReader(reader, new Action(call.Run));
        }

        /// <summary>
        /// Follows the same path as OnStatus for a viewer's question, and the wrapped call forwards
        /// it to OnTikTokQuestion.
        /// </summary>
        public void OnQuestion(string viewerHandle, string text, ConfigEditor.TikTokViewer viewer)
        {
            var call = new ConfigEditor.TikTokReaderCallbacks.QuestionCall();
            call.callbacks = this;
            call.viewerHandle = viewerHandle;
            call.text = text;
            call.viewer = viewer;
            TikTokBuiltIn reader = created;
            if (owner.tiktokSessionHost != null)
                owner.tiktokSessionHost.IfCurrentReader(reader, new Action(call.Run));
        }


        internal sealed class StatusCall
        {
            public ConfigEditor.TikTokReaderCallbacks callbacks;
            public string text;
            public Color colour;
            public StatusCall() { }

            public void Run()
            {
                callbacks.owner.SetTikStatus(text, colour);
            }
        }

        internal sealed class QuestionCall
        {
            public ConfigEditor.TikTokReaderCallbacks callbacks;
            public string viewerHandle;
            public string text;
            public ConfigEditor.TikTokViewer viewer;
            public QuestionCall() { }

            public void Run()
            {
                ConfigEditor.OnTikTokQuestion(viewerHandle, text, viewer);
            }
        }
    }

    /// <summary>
    /// Mirrors the reader callbacks for a sender instance, passed through IfCurrentSender. Its
    /// status goes to the reply status line instead of the main TikTok status, while questions
    /// reach the same OnTikTokQuestion handler.
    /// </summary>
    private sealed class TikTokSenderCallbacks
    {
        public TikTokBuiltIn created;
        public ConfigEditor owner;
        public TikTokSenderCallbacks() { }

        public void OnStatus(string text, Color colour)
        {
            var call = new ConfigEditor.TikTokSenderCallbacks.StatusCall();
            call.callbacks = this;
            call.text = text;
            call.colour = colour;
            TikTokBuiltIn sender = created;
            if (owner.tiktokSessionHost != null)
                owner.tiktokSessionHost.IfCurrentSender(sender, new Action(call.Run));
        }

        public void OnQuestion(string viewerHandle, string text, ConfigEditor.TikTokViewer viewer)
        {
            var call = new ConfigEditor.TikTokSenderCallbacks.QuestionCall();
            call.callbacks = this;
            call.viewerHandle = viewerHandle;
            call.text = text;
            call.viewer = viewer;
            TikTokBuiltIn sender = created;
            if (owner.tiktokSessionHost != null)
                owner.tiktokSessionHost.IfCurrentSender(sender, new Action(call.Run));
        }


        internal sealed class StatusCall
        {
            public ConfigEditor.TikTokSenderCallbacks callbacks;
            public string text;
            public Color colour;
            public StatusCall() { }

            public void Run()
            {
                ConfigEditor.SetTikReplyStatus(text, colour);
            }
        }

        internal sealed class QuestionCall
        {
            public ConfigEditor.TikTokSenderCallbacks callbacks;
            public string viewerHandle;
            public string text;
            public ConfigEditor.TikTokViewer viewer;
            public QuestionCall() { }

            public void Run()
            {
                ConfigEditor.OnTikTokQuestion(viewerHandle, text, viewer);
            }
        }
    }

    /// <summary>
    /// Downloads one update executable and verifies it against the published size and SHA-256. The
    /// outcome is handed to the UI thread, where it is staged and swapped in.
    /// </summary>
    private sealed class UpdateDownloadJob
    {
        public string url;
        public string newExe;
        public Form dlg;
        public System.Windows.Forms.Label title;
        public ProgressBar bar;
        public ConfigEditor owner;
        public ConfigEditor.UpdateInfo info;
        public string runningVersion;
        public UpdateDownloadJob() { }

        /// <summary>
        /// Runs three checks in order, each only if the one before left error null: the download
        /// itself, then the file length against info.Size, then the SHA-256 against info.Sha256
        /// compared without case. The first failure wins, and Finish is posted either way.
        /// </summary>
        public void Run(object state)
        {
            long size;
            string hash;
            Action<int> onProgress = null;
            Action onDone = null;
            var download = new ConfigEditor.UpdateDownloadJob.DownloadState();
            download.job = this;
            download.error = null;
            try
            {
                if (onProgress == null)
                    onProgress = new Action<int>(download.OnProgress);
                ConfigEditor.DownloadTo(url, newExe, info.Size, onProgress);
            }
            catch (Exception ex)
            {
                download.error = ex.Message;
            }
            if (download.error == null)
            {
                try
                {
                    // Checks the length before hashing, so a file of the wrong size is rejected
                    // without being read through.
                    size = new FileInfo(newExe).Length;
                    if (size != info.Size)
                        download.error = "The download was not the published size, so nothing was changed.";
                }
                catch
                {
                    download.error = "The download could not be checked, so nothing was changed.";
                }
            }
            if (download.error == null)
            {
                hash = ConfigEditor.Sha256Of(newExe);
                if (string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase) == false)
                    download.error = "The download did not match the published file, so nothing was changed.";
            }
            try
            {
                if (onDone == null)
                    onDone = new Action(download.Finish);
                owner.BeginInvoke(onDone);
            }
            catch { }
        }


        /// <summary>
        /// Shared between the worker and the UI callbacks: error is set on the worker and read in
        /// Finish once BeginInvoke delivers it.
        /// </summary>
        internal sealed class DownloadState
        {
            public ConfigEditor.UpdateDownloadJob job;
            public string error;
            public DownloadState() { }

            /// <summary>
            /// Called from the download thread. Each value gets its own ProgressCall, so a later
            /// percent cannot overwrite one that is still queued.
            /// </summary>
            public void OnProgress(int pct)
            {
                Action callback = null;
                var call = new ConfigEditor.UpdateDownloadJob.DownloadState.ProgressCall();
                call.state = this;
                call.job = job;
                call.pct = pct;
                try
                {
                    if (callback == null)
                        callback = new Action(call.Run);
                    job.owner.BeginInvoke(callback);
                }
                catch { }
            }

            /// <summary>
            /// Closes the progress dialog and clears updateRunning. It then either deletes the
            /// download and warns, or stages the new executable, records the pending update and
            /// starts the swap. Each step runs only after the one before succeeded.
            /// </summary>
            public void Finish()
            {
                try
                {
                    job.dlg.Close();
                }
                catch { }
                job.owner.updateRunning = false;
                if (error != null)
                {
                    job.owner.SetBarStatus("Update failed. Stream Aid is unchanged.");
                    // Removes the rejected file so the checked-out download is not kept.
                    try { if (File.Exists(job.newExe)) File.Delete(job.newExe); } catch { }
                    MessageBox.Show(job.owner, "The update was not installed.\r\n\r\n" + error + "\r\n\r\nStream Aid is unchanged and safe to keep using. Try again with Help > Check for updates.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    string running = Application.ExecutablePath;
                    string extractedNewExe;
                    string expectedNewExe;
                    string backupExe;
                    string failure;
                    // Stage takes the running path, the download and the expected hash. It returns
                    // the extracted, expected and backup paths that the later steps use, or a
                    // failure line.
                    if (!UpdateStaging.Stage(running, job.newExe, job.info.Sha256, out extractedNewExe, out expectedNewExe, out backupExe, out failure))
                    {
                        job.owner.SetBarStatus("Update failed. Stream Aid is unchanged.");
                        MessageBox.Show(job.owner, failure + "\r\n\r\nStream Aid is unchanged and safe to keep using. Try again with Help > Check for updates.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (!UpdateState.BeginPending(UpdateState.DefaultPath(), job.runningVersion, backupExe, job.info.Version, job.info.Sha256))
                    {
                        // The pending record could not be written, so both staged files are
                        // deleted and the running program is left as it is.
                        try { if (File.Exists(extractedNewExe)) File.Delete(extractedNewExe); } catch { }
                        try { if (File.Exists(expectedNewExe)) File.Delete(expectedNewExe); } catch { }
                        job.owner.SetBarStatus("Update failed. Stream Aid is unchanged.");
                        MessageBox.Show(job.owner, "Stream Aid could not record the update on this PC, so nothing was changed.\r\n\r\nTry again with Help > Check for updates.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        job.owner.SetBarStatus("Installing version " + job.info.Version + "...");
                        // Reached only when staging and the pending record have both succeeded.
                        job.owner.StartSwap(extractedNewExe, expectedNewExe, backupExe, job.info);
                    }
                }
            }


            /// <summary>
            /// Applies one progress value on the UI thread.
            /// </summary>
            internal sealed class ProgressCall
            {
                public ConfigEditor.UpdateDownloadJob.DownloadState state;
                public ConfigEditor.UpdateDownloadJob job;
                public int pct;
                public ProgressCall() { }

                public void Run()
                {
                    // Finish may already have closed the dialog by the time a queued progress call
                    // runs.
                    if (job.dlg.IsDisposed) return;
                    // A value of -1 means the total is unknown: the bar keeps its value and the
                    // title shows an ellipsis instead of a percent.
                    if (pct >= 0 && pct <= 100) job.bar.Value = pct;
                    job.title.Text = "Downloading version " + job.info.Version + (pct >= 0 ? "  -  " + pct + "%" : "...");
                }
            }
        }
    }

    /// <summary>
    /// Reference box that lets the progress action be shared with a DownloadProgressTracker.
    /// </summary>
    private sealed class DownloadProgressHolder
    {
        public Action<int> progress;
        public DownloadProgressHolder() { }
    }

    /// <summary>
    /// Reference box that lets the expected byte total be shared with a DownloadProgressTracker.
    /// </summary>
    private sealed class DownloadTotalHolder
    {
        public long total;
        public DownloadTotalHolder() { }
    }

    private sealed class DownloadProgressTracker
    {
        public ConfigEditor.DownloadTotalHolder totalHolder;
        public ConfigEditor.DownloadProgressHolder progressHolder;
        public int lastPct;
        public DownloadProgressTracker() { }

        /// <summary>
        /// Turns bytes done into a whole percent and forwards it only when it differs from lastPct.
        /// With a total of 2,000,000 and 500,000 done, pct is 25, and a total of 0 or less gives
        /// -1. Further calls within the same percent are ignored, so the callback fires about once
        /// per percent rather than once per chunk.
        /// </summary>
        public void Report(long done)
        {
            // done * 100 is computed as a long, so large files do not overflow before the
            // division.
            int pct = totalHolder.total > 0 ? (int)(done * 100 / totalHolder.total) : -1;
            if (pct != lastPct)
            {
                lastPct = pct;
                if (progressHolder.progress != null) progressHolder.progress(pct);
            }
        }
    }

    /// <summary>
    /// One-shot timer: the first tick stops and disposes it, then confirms the shown update unless
    /// the form is closing or gone.
    /// </summary>
    private sealed class ConfirmUpdateTimer
    {
        public System.Windows.Forms.Timer t;
        public ConfigEditor owner;
        public ConfirmUpdateTimer() { }

        public void OnTick(object sender, EventArgs args)
        {
            t.Stop(); t.Dispose();
            if (owner.IsDisposed || owner.Disposing) return;
            owner.ConfirmShownUpdate();
        }
    }

    /// <summary>
    /// One-shot timer that starts the quiet update check, with the same stop, dispose and form
    /// checks.
    /// </summary>
    private sealed class QuietCheckTimer
    {
        public System.Windows.Forms.Timer t;
        public ConfigEditor owner;
        public QuietCheckTimer() { }

        public void OnTick(object sender, EventArgs args)
        {
            t.Stop(); t.Dispose();
            if (owner.IsDisposed || owner.Disposing) return;
            owner.QuietUpdateCheck();
        }
    }

    /// <summary>
    /// Checks for a newer version in the background and shows nothing unless an update is found.
    /// </summary>
    private sealed class QuietCheckJob
    {
        public string baseUrl;
        public string local;
        public ConfigEditor owner;
        public QuietCheckJob() { }

        /// <summary>
        /// Fetches the latest info and decides against the local version and the saved confirmed
        /// version. Install, NeedsInstaller and NeedsNewerUpdater all count as an update being
        /// available. quietCheckRunning is cleared on this thread, the check time is saved only
        /// after a successful fetch, and an outcome line is always recorded.
        /// </summary>
        public void Run(object state)
        {
            UpdateInfo latest;
            string error;
            UpdateFailureKind failure;
            bool fetched;
            bool available;
            UpdateStateData saved;
            UpdateDecision decision;
            Action callback = null;
            var notice = new ConfigEditor.QuietCheckJob.FoundUpdate();
            notice.job = this;
            fetched = TryFetchLatest(baseUrl, out latest, out error, out failure);
            available = false;
            if (fetched)
            {
                saved = UpdateState.Load(UpdateState.DefaultPath());
                decision = UpdatePolicy.Decide(local, latest.Version, latest.MinVersion,
                    saved.ConfirmedVersion, latest.RequiredUpdater,
                    1);
                available = decision == UpdateDecision.Install || decision == UpdateDecision.NeedsInstaller
                    || decision == UpdateDecision.NeedsNewerUpdater;
            }
            owner.quietCheckRunning = false;
            if (fetched) SaveCheckTime(DateTime.UtcNow);
            // A failed fetch is recorded as a security failure only when TryFetchLatest reported
            // Security. Every other failure reads as an unreachable server.
            RecordUpdateCheck(fetched
                ? (available ? "update available" : "up to date")
                : (failure == UpdateFailureKind.Security ? "failed security check" : "could not reach the update server"));
            // The form is told only when an update is available.
            if (!available) return;
            notice.found = latest;
            notice.foundVersion = latest.Version;
            try
            {
                if (callback == null)
                    callback = new Action(notice.Show);
                owner.BeginInvoke(callback);
            }
            catch { }
        }


        /// <summary>
        /// On the UI thread, copies the found update, its version and the base URL onto the form,
        /// then shows the notice. Nothing is stored if the form was disposed in the meantime.
        /// </summary>
        internal sealed class FoundUpdate
        {
            public ConfigEditor.QuietCheckJob job;
            public UpdateInfo found;
            public string foundVersion;
            public FoundUpdate() { }

            public void Show()
            {
                if (job.owner.IsDisposed) return;
                job.owner.quietUpdate = found;
                job.owner.quietUpdateVersion = foundVersion;
                job.owner.quietUpdateBaseUrl = job.baseUrl;
                job.owner.ShowUpdateNotice(foundVersion);
            }
        }
    }

    /// <summary>
    /// Downloads the signed installer archive, verifies it, unpacks it and starts its setup, then
    /// reports the outcome on the UI thread.
    /// </summary>
    private sealed class InstallerJob
    {
        public SignedInstaller installer;
        public string url;
        public string folder;
        public string zip;
        public string unpacked;
        public Form dlg;
        public System.Windows.Forms.Label title;
        public ProgressBar bar;
        public ConfigEditor owner;
        public InstallerJob() { }

        /// <summary>
        /// Runs download, SHA-256 check against installer.Sha256, extract, find setup and run setup
        /// in order. Any step that throws stops the rest, and its message becomes failure. A
        /// mismatched hash throws before extraction, so nothing from an archive that fails the
        /// check is unpacked or run.
        /// </summary>
        public void Run(object state)
        {
            string hash;
            string setupPath;
            Action<int> onProgress = null;
            Action onDone = null;
            var install = new ConfigEditor.InstallerJob.InstallerState();
            install.job = this;
            install.failure = null;
            install.setup = null;
            try
            {
                if (onProgress == null)
                    onProgress = new Action<int>(install.OnProgress);
                UpdateInstaller.Download(url, zip, installer.Size, onProgress);
                hash = UpdateInstaller.Sha256Of(zip);
                if (!string.Equals(hash, installer.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The installer did not match the signed fingerprint.");
                UpdateInstaller.Extract(zip, unpacked);
                setupPath = UpdateInstaller.FindSetup(unpacked);
                install.setup = UpdateInstaller.RunSetup(setupPath);
            }
            catch (Exception ex)
            {
                install.failure = ex.Message;
            }
            try
            {
                if (onDone == null)
                    onDone = new Action(install.Finish);
                owner.BeginInvoke(onDone);
            }
            catch { }
        }


        /// <summary>
        /// The worker writes failure and setup, and Finish reads them. setup stays null whenever a
        /// step failed.
        /// </summary>
        internal sealed class InstallerState
        {
            public ConfigEditor.InstallerJob job;
            public string failure;
            public Process setup;
            public InstallerState() { }

            public void OnProgress(int pct)
            {
                Action callback = null;
                var call = new ConfigEditor.InstallerJob.InstallerState.ProgressCall();
                call.state = this;
                call.job = job;
                call.pct = pct;
                try
                {
                    if (callback == null)
                        callback = new Action(call.Run);
                    job.owner.BeginInvoke(callback);
                }
                catch { }
            }

            /// <summary>
            /// On failure, deletes the whole job folder, warns the user and opens the download
            /// page. On success, hands the folder to DeleteAfterExit together with the running
            /// setup process.
            /// </summary>
            public void Finish()
            {
                try
                {
                    job.dlg.Close();
                }
                catch { }
                job.owner.installerRunning = false;
                if (failure != null)
                {
                    UpdateInstallerPolicy.DeleteTree(job.folder);
                    job.owner.SetBarStatus("The installer was not started.");
                    MessageBox.Show(job.owner, "The installer was not started.\r\n\r\n" + failure + "\r\n\r\nNothing was run. You can still open the Stream Aid download page and install manually.", "Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    job.owner.OpenDownloadPage();
                }
                else
                {
                    job.owner.SetBarStatus("The installer is open.");
                    UpdateInstaller.DeleteAfterExit(setup, job.folder);
                    MessageBox.Show(job.owner, "The Stream Aid installer is open. Follow its steps to update this PC.\r\n\r\nIt keeps your settings, licence and Twitch sign-in.", "Installer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }


            internal sealed class ProgressCall
            {
                public ConfigEditor.InstallerJob.InstallerState state;
                public ConfigEditor.InstallerJob job;
                public int pct;
                public ProgressCall() { }

                public void Run()
                {
                    // Uses the same guards as the update dialog: it skips once the dialog is
                    // disposed and treats -1 as an unknown total.
                    if (job.dlg.IsDisposed) return;
                    if (pct >= 0 && pct <= 100) job.bar.Value = pct;
                    job.title.Text = "Downloading the installer" + (pct >= 0 ? "  -  " + pct + "%" : "...");
                }
            }
        }
    }

    /// <summary>
    /// Speaks one fixed sample with a Piper voice on its own thread. Any failure is ignored, so the
    /// sample never affects the window.
    /// </summary>
    private sealed class PiperSampleJob
    {
        public int rate;
        public string dir;
        public PiperVoiceInfo pv;
        public string slot;
        public PiperSampleJob() { }

        public void Run()
        {
            try
            {
                PiperVoiceStore.TrySpeak(pv.Display, "Hi, this is how I will sound when I read answers and viewer messages out loud.", dir, rate, slot);
            }
            catch { }
        }
    }

    /// <summary>
    /// Downloads one Piper voice on a background thread, reports progress and the result to the
    /// window, and stops when the window sets piperCancel.
    /// </summary>
    private sealed class PiperDownloadJob
    {
        public string dir;
        public ConfigEditor owner;
        public PiperVoiceInfo pv;
        public bool speakAfter;
        public bool forViewer;
        public PiperDownloadJob() { }

        public void Run()
        {
            Action callback = null;
            var result = new ConfigEditor.PiperDownloadJob.DownloadResult();
            result.job = this;
            // The cancel function reads owner.piperCancel each time Download polls it, so setting
            // the flag from the UI thread stops a running download. The error comes back through
            // the result's out field.
            result.ok = PiperVoiceStore.Download(pv.Display, dir, new Action<int, string>(OnProgress), new Func<bool>(() => { return owner.piperCancel; }), out result.error);
            try
            {
                // Nothing is posted once the form is disposed. If it is disposed between this
                // check and BeginInvoke, the exception is swallowed.
                if (owner.IsDisposed == false)
                {
                    if (callback == null)
                        callback = new Action(result.Show);
                    owner.BeginInvoke(callback);
                }
            }
            catch { }
        }

        private void OnProgress(int p, string message)
        {
            Action callback = null;
            var call = new ConfigEditor.PiperDownloadJob.ProgressCall();
            call.job = this;
            call.p = p;
            call.message = message;
            try
            {
                if (owner.IsDisposed == false)
                {
                    if (callback == null)
                        callback = new Action(call.Run);
                    owner.BeginInvoke(callback);
                }
            }
            catch { }
        }


        internal sealed class DownloadResult
        {
            public ConfigEditor.PiperDownloadJob job;
            public string error;
            public bool ok;
            public DownloadResult() { }

            /// <summary>
            /// On success, writes the voice to the viewer or answers voice file, shows it as ready
            /// and speaks a sample if asked. On failure, reloads the selection from the file, so
            /// the list returns to the voice that was active before. Both paths clear the download
            /// slot at the end.
            /// </summary>
            public void Show()
            {
                if (ok)
                {
                    // voiceSyncing is true only while the voice file is written, and the finally
                    // block resets it even if the write throws.
                    job.owner.voiceSyncing = true;
                    try { if (job.forViewer) WriteViewerVoiceFile(job.owner.DataFolderNow(), job.pv.Display); else WriteVoiceFile(job.owner.DataFolderNow(), job.pv.Display); }
                    finally { job.owner.voiceSyncing = false; }
                    job.owner.SetPiperStatus("Ready: " + job.pv.Display + " (cached; works offline).", false, 100);
                    job.owner.UpdateViewerTtsStatus();
                    if (job.speakAfter) job.owner.SpeakPiperSample(job.pv, job.forViewer ? "viewer" : "answers");
                }
                else
                {
                    job.owner.voiceSyncing = true;
                    try { if (job.forViewer) job.owner.SelectViewerVoiceFromFile(); else job.owner.SelectVoiceFromFile(); }
                    finally { job.owner.voiceSyncing = false; }
                    // Cancelled and failed downloads get different lines, and only a failure
                    // includes the error.
                    job.owner.SetPiperStatus(job.owner.piperCancel ? "Piper download cancelled; previous voice is still active." : "Piper download failed; previous voice is still active: " + error, false, 0);
                    job.owner.UpdateViewerTtsStatus();
                }
                job.owner.piperDownloadThread = null;
                job.owner.piperDownloading = "";
            }
        }

        internal sealed class ProgressCall
        {
            public ConfigEditor.PiperDownloadJob job;
            public int p;
            public string message;
            public ProgressCall() { }

            public void Run()
            {
                job.owner.SetPiperStatus(message, true, p);
            }
        }
    }

    /// <summary>
    /// Speaks a sample through the Windows SAPI SpVoice COM object, late-bound by reflection, on a
    /// background thread.
    /// </summary>
    private sealed class SapiSampleJob
    {
        public string voice;
        public int rate;
        public int volume;
        public string output;
        public SapiSampleJob() { }

        public void Run()
        {
            try
            {
                // Returns quietly when the ProgID is not registered.
                Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (t == null) return;
                object voice = Activator.CreateInstance(t);
                string wanted = (this.voice ?? "").Trim();
                // An empty name or "random" picks one installed voice at random. When none are
                // installed, the empty name is passed on as it is.
                if (wanted.Length == 0 || wanted.Equals("random", StringComparison.OrdinalIgnoreCase))
                {
                    List<string> list = InstalledVoices();
                    if (list.Count > 0) wanted = list[new Random().Next(list.Count)];
                }
                // If the wanted voice cannot be selected, David is tried, and that result is not
                // checked.
                if (SelectVoice(t, voice, wanted) == false) SelectVoice(t, voice, "David");
                // Rate is clamped to -10..10 and volume to 0..100, so a rate of 15 becomes 10 and
                // a volume of -5 becomes 0. A failure to set either one is ignored.
                try { t.InvokeMember("Rate", BindingFlags.SetProperty, null, voice, new object[] { Math.Max(-10, Math.Min(10, rate)) }); } catch { }
                try { t.InvokeMember("Volume", BindingFlags.SetProperty, null, voice, new object[] { Math.Max(0, Math.Min(100, volume)) }); } catch { }
                if (string.IsNullOrEmpty(output) == false) SelectOutput(t, voice, output);
                // Flag 0 makes Speak synchronous, so this thread stays busy until the sample has
                // been spoken.
                t.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice, new object[] { "Hi, this is how I will sound when I read answers out loud.", 0 });
            }
            catch { }
        }
    }

    /// <summary>
    /// Why a fetch failed. QuietCheckJob uses Security to record a failed security check separately
    /// from an unreachable server.
    /// </summary>
    private enum UpdateFailureKind
    {
        None = 0,
        Unreachable = 1,
        Security = 2
    }
}
