/*
 * Runs the TikTok and Twitch chat links and the self-update flow for the settings form. TikTok
 * questions arrive from a reader session, are answered by the bot, and are posted through a
 * separate sending session only when that session reports it can send. Update checks fetch a
 * signed manifest, and `UpdatePolicy.Decide` picks a path: up to date, an installer offer, or a
 * download. A download is hash-checked and staged, then recorded as pending in the update-state
 * file before the app exits. On the next start, `CheckPendingRecovery` reads that pending record,
 * and `ConfirmShownUpdate` confirms the new version a few seconds after it has started. The quiet
 * check and the clickable notice share the `quietUpdate*` fields and the
 * `updateRunning`/`quietCheckRunning` flags, which are only changed on the UI thread or just
 * before work is queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using XmlNode = System.Xml.XmlNode;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class ConfigEditor : Form
{
    internal void StopTikTokSender()
    {
        // Stops every session the host owns, reader and sender alike, not just the sender.
        tiktokSessionHost.StopAll();
    }

    /// Whether the replying browser is currently signed in and allowed
    /// to post. Never throws.
    internal static bool RepliesOn
    {
        get
        {
            // `SendingSession` is read once into a local, so the null check and `CanSend` look at
            // the same instance. Any exception while reading counts as not signed in.
            try { TikTokBuiltIn s = SendingSession; return s != null && s.CanSend; }
            catch { return false; }
        }
    }

    /// The TikTok account replies will be posted from, or "". Never throws.
    internal static string ReplyingAsName
    {
        get
        {
            // A null `ReplyingAs` is turned into "", so callers can concatenate without checking.
            try { TikTokBuiltIn s = SendingSession; return s != null ? (s.ReplyingAs ?? "") : ""; }
            catch { return ""; }
        }
    }

    /// Sets the reply-status line. Safe when the label is missing or
    /// already disposed.
    private static void SetTikReplyStatus(string text, System.Drawing.Color colour)
    {
        try
        {
            // The form may be gone when a background callback arrives, so a missing or disposed
            // label makes this a no-op rather than an error.
            if (lblTikReply == null || lblTikReply.IsDisposed) return;
            lblTikReply.Text = text;
            lblTikReply.ForeColor = colour;
        }
        catch { }
    }

    /// Forgets the TikTok sign-in: stops the sessions, clears the saved
    /// login and reply markers, and clears the browser profiles.
    internal void LogOutTikTok()
    {
        // The sessions are stopped before their profile folders are cleared below, and the saved
        // login and reply flags are reset so the next start does not treat the account as signed
        // in.
        TikTokSessionController().StopAll();
        SaveTikTokLoggedIn(false);
        ClearLegacyEdgeLoggedIn();
        SaveTikTokReplyLoggedIn(false);
        SaveTikTokSendReplies(false);

        // Unchecking the send box would fire its change handler. `suppressSendTick` is raised
        // around the change and put back in the finally block, even if a handler throws.
        if (chkTikSend != null && chkTikSend.Checked)
        {
            suppressSendTick = true;
            try { chkTikSend.Checked = false; } finally { suppressSendTick = false; }
        }
        SetTikStatus("Logging out...", Theme.Muted);
        SetTikReplyStatus("Logging out...", Theme.Muted);

        // The profile paths are read on the UI thread before the work is queued, so the background
        // delegate only uses these captured strings.
        string dir = TikTokBuiltIn.ProfileDir;
        string replyDir = TikTokBuiltIn.ProfileDirReply;
        bool clearReply = true;
        // Clearing the profiles runs on the thread pool so the form stays responsive. The two
        // results are then marshalled back with `Invoke`, because the labels may only be touched
        // on the UI thread.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            // `ClearProfile` answers whether the folder is gone, and that alone picks the wording
            // and colour shown. `clearReply` is always true here, so both folders are always
            // attempted.
            bool cleared = TikTokBuiltIn.ClearProfile(dir);
            bool clearedReply = !clearReply || TikTokBuiltIn.ClearProfile(replyDir);
            Invoke(new MethodInvoker(delegate
            {
                SetTikStatus(cleared ? "Not signed in" : "Could not clear the sign-in - close other windows and try again", cleared ? Theme.Muted : Warn);
                // On success the reply status is blanked to "" rather than given a message.
                SetTikReplyStatus(clearedReply ? "" : "Could not clear the reply sign-in - close other windows and try again", clearedReply ? Theme.Muted : Warn);
            }));
        });
    }

    internal void StopBuiltInTikTok()
    {
        StopTikTokSender();
    }

    internal void StopReaderOnly()
    {
        // Stops only the reader; a sending session the host holds keeps running.
        tiktokSessionHost.StopReader();
    }

    private void SetTikStatus(string text, System.Drawing.Color colour)
    {
        try
        {
            // Same guard as `SetTikReplyStatus`, but for the live-status label.
            if (lblTikLive == null || lblTikLive.IsDisposed) return;
            lblTikLive.Text = text;
            lblTikLive.ForeColor = colour;
        }
        catch { }
    }

    /// The reader received a question. Answer it, then post the reply
    /// through the signed-in browser if that session may send.
    private static void OnTikTokQuestion(string handle, string text, TikTokViewer viewer)
    {
        try
        {
            // An empty handle is passed to the bot as "viewer". A silent answer means the bot
            // dealt with the message some other way, so nothing is posted to chat.
            BotAnswer a = AskBotTikTok(text, string.IsNullOrEmpty(handle) ? "viewer" : handle, viewer);
            if (a != null && a.Silent)
            {
                if (ActiveReader != null) ActiveReader.Note("viewer TTS handled; no chat reply");
                return;
            }

            // `kind` tells `Deliver` how to label the post. Music requests become "queue",
            // side-effect commands become "command", and everything else stays "answer". The music
            // check wins if both match.
            string kind = "answer";
            if (TimeSensitivePolicy.IsMusicRequest(text)) kind = "queue";
            else if (CPHInline.IsSideEffectCommand(text)) kind = "command";

            string reply = a != null ? (a.Reply ?? "").Trim() : "";
            // An empty reply is logged with only a redacted tag of the viewer's text, plus the
            // bot's error if it gave one. A failed command shows a status and posts nothing, while
            // an ordinary question falls through with a fixed fallback line.
            if (reply.Length == 0)
            {
                if (ActiveReader != null) ActiveReader.Note("no answer to: " +
                    LogRedaction.ChatTextTag(text) + (a == null || string.IsNullOrEmpty(a.Error) ? "" : " (" + a.Error + ")"));
                if (CPHInline.IsSideEffectCommand(text))
                {
                    SetTikReplyStatus("The last request failed; details are in the log.", Warn);
                    return;
                }

                reply = "I couldn't find that one.";
            }

            TikTokBuiltIn sender = SendingSession;
            // Send state is refreshed just before it is checked, so a session that signed out
            // since the last check is caught before `Deliver`.
            if (sender != null) sender.RefreshSendState("before answering a chat message");

            if (sender == null || !sender.CanSend)
            {
                // With no sending session the reason comes from the reply policy and the saved
                // send-replies setting. Otherwise the session explains itself. The same text goes
                // to the log, the reply status and the notice label.
                string why = sender != null ? sender.PostBlockReason() : TikTokReplyPolicy.Status(LoadTikTokSendReplies(), false);
                if (ActiveReader != null) ActiveReader.Note("answer not sent: " + why + " " +
                    LogRedaction.ChatTextTag(reply));
                SetTikReplyStatus("An answer was ready. " + why, Warn);
                if (lblTikSendNotice != null)
                {
                    try { lblTikSendNotice.Text = why; lblTikSendNotice.Visible = true; } catch { }
                }
                return;
            }
            sender.Deliver(reply, kind);
        }
        catch (Exception ex)
        {
            // The method is static and runs from the reader's callback, so every failure is
            // swallowed here and only noted in the reader's log.
            if (ActiveReader != null) ActiveReader.Note("answer failed: " + ex.Message);
        }
    }

    /// Status colours, taken from Theme.
    internal static Color Warn { get { return Theme.Warn; } }
    /// <summary>
    /// `Warn` and `Good` are compared by value in `CreateTikTokSender` to turn a status colour into
    /// a log level.
    /// </summary>
    internal static Color Good { get { return Theme.Ok; } }

    /// Whether some chat platform is actually connected right now.
    /// Never throws.
    internal bool ChatLinkIsLive()
    {
        try
        {
            // A running TikTok reader counts as live. Otherwise a non-empty Twitch account name is
            // taken as connected.
            if (ActiveReader != null) return true;
            return TwitchAccount().Length > 0;
        }
        catch { return false; }
    }

    internal TikTokSessionHost TikTokSessionHost { get { return tiktokSessionHost; } }
    /// <summary>
    /// Yields null when there is no current form, no host, or when the host's reader is not a
    /// `TikTokBuiltIn`. Exceptions also yield null.
    /// </summary>
    internal static TikTokBuiltIn TikTok { get { try { ConfigEditor c = Current; return c != null && c.tiktokSessionHost != null ? c.tiktokSessionHost.Reader as TikTokBuiltIn : null; } catch { return null; } } }

    private TikTokBuiltIn CreateTikTokReader(string handle, bool showLogin, bool sendReplies, bool separateReply)
    {
        // `created` is declared before construction so the question callback can read
        // `created.Handle` once the constructor has returned. The handle passed to
        // `OnTikTokQuestion` is the reader's own, not the callback's sender argument. Status
        // messages from the reader are discarded.
        TikTokBuiltIn created = null;
        Action<string, System.Drawing.Color> status = delegate(string message, System.Drawing.Color colour){};
        created = new TikTokBuiltIn(handle, false, showLogin,
            status,
            delegate(string sender, string text, TikTokViewer viewer){ OnTikTokQuestion(created.Handle, text, viewer); },
            false, true, separateReply ? false : sendReplies, status);
        return created;
    }

    private TikTokBuiltIn CreateTikTokSender(string handle, bool showLogin, bool allowSend)
    {
        TikTokBuiltIn created = null;
        // The sender's status lines go to the sender log. `Warn` maps to "warn", `Good` to "ok",
        // and any other colour to "info". Null messages are skipped.
        Action<string, System.Drawing.Color> status = delegate(string message, System.Drawing.Color colour){ if (message != null) LogSenderLine(colour == Warn ? "warn" : colour == Good ? "ok" : "info", message); };
        created = new TikTokBuiltIn(handle, true, showLogin,
            status,
            delegate(string sender, string text, TikTokViewer viewer){},
            true, false, allowSend, status);
        return created;
    }

    internal ITikTokSessionController TikTokSessionController()
    {
        // A new controller wrapping this form is built on every call, so it carries no state of
        // its own.
        return new ConfigEditorTikTokSessionController(this);
    }

    // ----- Twitch chat ----------------------------------------------------

    private void StartTwitchChat()
    {
        // Does nothing under UI tests, and does nothing if a client already exists, so repeated
        // calls never open a second connection.
        if (UiTest) return;
        if (twitch != null) return;

        twitch = new TwitchChat(
            delegate(string msg, TwitchViewer viewer) { return AskBotLive(msg, viewer); },
            delegate(string line) { TwitchLog(line); });

        // `Start` returns null on success and an error string otherwise. On error the field is
        // reset to null so the next call can try again.
        string err = twitch.Start();
        if (err != null)
        {
            twitch = null;
            SetBarStatus("Twitch: " + err);
        }
        else
        {
            SetBarStatus("Twitch chat connected. " + TriggerCommand.Get() + " is live.");
            RefreshPlatformStatus();
        }
    }

    private void StopTwitchChat()
    {
        // Safe to call twice: the field is cleared after stopping, and a second call returns at
        // once.
        if (twitch == null) return;
        twitch.Stop();
        twitch = null;
    }

    private static void TwitchLog(string line)
    {
        try
        {
            // Appends to twitch.log in a "Stream Aid" folder under the roaming application data
            // folder, creating the folder if needed. Times are local. Any I/O error drops the line
            // silently.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            Directory.CreateDirectory(dir);
            File.AppendAllText(System.IO.Path.Combine(dir, "twitch.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Reads a small text response with a hard byte ceiling. Any exception maps to the generic
    /// "could not be reached" message, including the `WebException` that `GetResponse` raises for
    /// error status codes.
    /// </summary>
    private static bool TryHttpGetText(string url, int timeoutMs, int maxBytes, out string text, out string error)
    {
        text = null;
        error = null;
        try
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "StreamAid/" + Product.Version;
            // Redirects are not followed. A 3xx answer is reported as unreachable, so the manifest
            // is only ever read from the exact URL asked for.
            req.AllowAutoRedirect = false;
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            {
                if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400)
                {
                    error = "The update service could not be reached.";
                    return false;
                }
                // `ContentLength` is -1 when the server sends no length, which passes this check.
                // `TryReadAll` then enforces `maxBytes` on the bytes actually read.
                if (resp.ContentLength > maxBytes)
                {
                    error = "The update note is larger than this copy of Stream Aid will read.";
                    return false;
                }
                byte[] data;
                using (System.IO.Stream rs = resp.GetResponseStream())
                    if (!global::UpdateBounds.TryReadAll(rs, maxBytes, out data))
                    {
                        error = "The update note is larger than this copy of Stream Aid will read.";
                        return false;
                    }
                // The body is decoded as UTF-8 whatever charset the server declares.
                text = System.Text.Encoding.UTF8.GetString(data);
                return true;
            }
        }
        catch
        {
            error = "The update service could not be reached.";
            return false;
        }
    }

    /// Asks the update service for the latest version.
    /// Returns true if it answered and the attached signature verified.
    private static bool TryFetchLatest(string baseUrl, out UpdateInfo info, out string error)
    {
        UpdateFailureKind ignored;
        // For callers that only need success and a message; the failure kind is dropped.
        return TryFetchLatest(baseUrl, out info, out error, out ignored);
    }

    private static bool TryFetchLatest(string baseUrl, out UpdateInfo info, out string error, out UpdateFailureKind failure)
    {
        info = null;
        error = null;
        failure = UpdateFailureKind.None;
        string json;
        string fetchError;
        // The manifest is read from `baseUrl` + "/v1/latest" with an 8-second timeout and the
        // `ManifestMaxBytes` ceiling. A fetch failure is tagged Unreachable.
        if (!TryHttpGetText(baseUrl + "/v1/latest", 8000, ManifestMaxBytes, out json, out fetchError))
        {
            error = fetchError ?? "The update service could not be reached.";
            failure = UpdateFailureKind.Unreachable;
            return false;
        }

        SignedUpdate signed;
        // A signature that fails against every key in `AppUpdateKeys.All()` is tagged Security,
        // which `ShowUpdateResult` reports differently from a network failure.
        if (!UpdateSignature.TryVerify(json, AppUpdateKeys.All(), out signed, out error)) { failure = UpdateFailureKind.Security; return false; }

        // Every decision field is copied from the verified `SignedUpdate`, not from the raw JSON.
        UpdateInfo u = new UpdateInfo();
        u.Version = signed.Version;
        u.Url = signed.Url;
        u.Sha256 = signed.Sha256;
        u.Notes = signed.Notes;
        u.MinVersion = signed.MinVersion;
        u.RequiredUpdater = signed.RequiredUpdater;
        u.PublishedAt = signed.PublishedAt;
        u.KeyId = signed.KeyId;
        u.Size = signed.Size;
        u.Installer = signed.Installer;

        // The notes history is parsed from the raw JSON text rather than the verified object, and
        // is capped by the verified version.
        u.NotesHistory = ParseNotesHistory(json, u.Version);
        info = u;
        return true;
    }

    /// Pulls the "notesHistory" array out of the latest response.
    /// Best-effort and strict: anything that cannot be read as a list of
    /// {version, notes} with a plausible version and non-empty notes is
    /// skipped rather than half-believed.
    ///
    /// This is display-only history. Entries newer than latestVersion
    /// are dropped.
    private static List<UpdateNote> ParseNotesHistory(string json, string latestVersion)
    {
        List<UpdateNote> history = new List<UpdateNote>();
        // Without a valid latest version there is nothing to compare entries against, so an empty
        // list is returned.
        if (!UpdatePolicy.IsVersionString(latestVersion)) return history;

        try
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser =
                new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, object> root = ser.Deserialize<Dictionary<string, object>>(json);
            if (root == null || !root.ContainsKey("notesHistory")) return history;

            // A string is also `IEnumerable`. If "notesHistory" holds a string, each character
            // fails the dictionary cast below and is skipped.
            IEnumerable hist = root["notesHistory"] as IEnumerable;
            if (hist == null) return history;

            foreach (object entry in hist)
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                if (item == null) continue;

                object v, n;
                // Missing keys give "". `Convert.ToString` also accepts numbers, so a numeric
                // version such as 2 becomes "2" and then has to pass `IsVersionString`.
                string iv = item.TryGetValue("version", out v) ? Convert.ToString(v) : "";
                string inotes = item.TryGetValue("notes", out n) ? Convert.ToString(n) : "";
                iv = (iv ?? "").Trim();
                inotes = (inotes ?? "").Trim();
                if (!UpdatePolicy.IsVersionString(iv) || inotes.Length == 0) continue;

                // A history entry for a version newer than what was just
                // offered must never show.
                if (UpdatePolicy.Compare(iv, latestVersion) > 0) continue;

                // Control characters other than line breaks and tabs are
                // dropped.
                StringBuilder clean = new StringBuilder(inotes.Length);
                foreach (char c in inotes)
                    if (c == '\r' || c == '\n' || c == '\t' || c >= ' ') clean.Append(c);
                inotes = clean.ToString().Trim();
                if (inotes.Length == 0) continue;
                // Notes longer than 4000 characters are cut to 4000, trimmed at the end, and given
                // "...". A 5000-character note shows at most 4003 characters.
                if (inotes.Length > 4000) inotes = inotes.Substring(0, 4000).TrimEnd() + "...";

                UpdateNote note = new UpdateNote();
                note.Version = iv;
                note.Notes = inotes;
                history.Add(note);
            }
        }
        catch
        {
        }
        return history;
    }

    private void ShowUpdateResult(string local, string baseUrl, UpdateInfo info, UpdateFailureKind failure)
    {
        // A null `info` means the fetch failed. The failure kind chooses between the security
        // warning and the offline message, and neither changes anything on disk.
        if (info == null)
        {
            if (failure == UpdateFailureKind.Security)
            {
                RecordUpdateCheck("failed security check");
                SetBarStatus("Update information failed its security check.");
                MessageBox.Show(this,
                    "The update information failed its security check, so nothing was installed.\r\n\r\n" +
                    "You have version " + local + ". Nothing has changed. Try again later, or contact support if it keeps happening.",
                    "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                RecordUpdateCheck("could not reach the update server");
                SetBarStatus("Could not reach the update server.");
                MessageBox.Show(this,
                    "Could not reach the update server. You have version " + local + ".\r\n\r\n" +
                    "Nothing has changed. Try again when you are online.",
                    "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        UpdateStateData state = UpdateState.Load(UpdateState.DefaultPath());
        // The final 1 is this copy's updater protocol; the same value appears in the message below
        // and in `InstallUpdate`. `ConfirmedVersion` comes from the saved update state.
        UpdateDecision d = UpdatePolicy.Decide(local, info.Version, info.MinVersion, state.ConfirmedVersion, info.RequiredUpdater, 1);
        // A blocked rollback is shown to the user as "up to date", so no older version is ever
        // offered.
        if (d == UpdateDecision.UpToDate || d == UpdateDecision.BlockedRollback)
        {
            RecordUpdateCheck("up to date");
            SetBarStatus("You are up to date.");
            MessageBox.Show(this, "You are up to date (version " + local + ").", "Check for updates",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (d == UpdateDecision.NeedsInstaller || d == UpdateDecision.NeedsNewerUpdater)
        {
            RecordUpdateCheck("update available");
            SetBarStatus("A newer version is available.");
            // `NeedsInstaller` means the running version is below the self-update minimum.
            // `NeedsNewerUpdater` means the release needs a higher protocol than 1. Both send the
            // user to `OfferInstaller` instead of a download.
            string why = d == UpdateDecision.NeedsInstaller
                ? "this copy (" + local + ") is below the oldest version that may update itself"
                : "this copy (" + local + ") has updater protocol " + 1 +
                  ", and version " + info.Version + " needs protocol " + info.RequiredUpdater;
            OfferInstaller(info, baseUrl, why);
        }
        else
        {
            // Size is shown in whole KB with a floor of 1. A 500-byte file reads "1 KB" and a
            // 2,500,000-byte file reads "2441 KB". A size of 0 or less hides the line.
            string sizeNote = info.Size > 0 ? "\r\n\r\nDownload size: " + Math.Max(1L, info.Size / 1024L) + " KB." : "";

            // What's new, cumulative: the history newer than what is
            // running, as one block. Display-only - the decision above
            // never reads notesHistory.
            string cumulative = UpdateNotes.Cumulative(local, info.NotesHistory, info.Notes);
            // "since <local>" is only added when the history holds entries newer than the running
            // version. Otherwise just the cumulative text is shown.
            bool since = UpdateNotes.HasNewer(local, info.NotesHistory);
            string notesNote = cumulative.Length > 0
                ? "\r\n\r\nWhat's new" + (since ? " since " + local : "") + ":\r\n" + cumulative
                : "";

            RecordUpdateCheck("update available");
            bool yes = UiDialog.Confirm(this,
                "Update available",
                "Version " + info.Version + " of Stream Aid is ready. You have " + local + "." + sizeNote + notesNote + "\r\n\r\n" +
                "Download and install it now?\r\n\r\n" +
                "Stream Aid will restart by itself. Your settings, licence and Twitch sign-in are kept.",
                "Yes", "No");
            // Declining leaves only a status-bar note. No state is saved, so the next check offers
            // the update again.
            if (yes) InstallUpdate(info, baseUrl, local);
            else SetBarStatus("Update available: " + info.Version + ".");
        }
    }

    /// Downloads the new version, checks its fingerprint, and lets the
    /// helper script swap it in while this copy closes.
    private void InstallUpdate(UpdateInfo info, string baseUrl, string runningVersion)
    {
        // `updateRunning` stops a second install from starting while one is in progress. It is set
        // before the download is queued, below.
        if (updateRunning) return;

        string url = info.Url;
        // A URL starting with "/" is treated as relative to the service. For example,
        // "/files/app.exe" becomes `baseUrl` + "/files/app.exe" before the allowed-address check.
        if (url.StartsWith("/", StringComparison.Ordinal)) url = baseUrl + url;
        if (!Product.IsAllowedBaseUrl(url))
        {
            MessageBox.Show(this, "This update address is not safe, so it was not used:\r\n\r\n" + url,
                "Update blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        UpdateStateData installState = UpdateState.Load(UpdateState.DefaultPath());
        // The decision is taken again from freshly loaded state, so an `info` held since an
        // earlier check cannot install once the saved confirmed version or policy rules it out.
        if (UpdatePolicy.Decide(runningVersion, info.Version, info.MinVersion,
                installState.ConfirmedVersion, info.RequiredUpdater, 1) != UpdateDecision.Install)
            return;

        string workDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StreamAid-update");
        string newExe = System.IO.Path.Combine(workDir, "StreamAid.new.exe");
        try
        {
            // Cleanup is best-effort. The existence test afterwards is what decides, so a locked
            // leftover download aborts the install rather than being mixed with new bytes.
            if (System.IO.Directory.Exists(workDir)) System.IO.Directory.Delete(workDir, true);
            System.IO.Directory.CreateDirectory(workDir);
            if (System.IO.File.Exists(newExe)) System.IO.File.Delete(newExe);
        }
        catch { }
        if (System.IO.File.Exists(newExe))
        {
            MessageBox.Show(this, "Could not clear the previous download. Try again.", "Update",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Form dlg = new Form();
        dlg.Text = "Updating Stream Aid";
        dlg.Width = 430;
        dlg.Height = 160;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.StartPosition = FormStartPosition.CenterParent;
        // Without a control box the user cannot close the progress dialog. Only the worker's
        // `dlg.Close` calls end it.
        dlg.ControlBox = false;
        dlg.MaximizeBox = false;
        dlg.MinimizeBox = false;
        dlg.BackColor = Theme.Bg;
        dlg.Font = Theme.BodyMain;
        dlg.ShowInTaskbar = false;

        Label lbl = new Label();
        lbl.Left = 20; lbl.Top = 18; lbl.Width = 390; lbl.Height = 24;
        lbl.Font = Theme.Section; lbl.ForeColor = Theme.Text;
        // With `UseMnemonic` off, an "&" in the version string is shown as written instead of as
        // an access key.
        lbl.UseMnemonic = false;
        lbl.Text = "Downloading version " + info.Version + "...";
        dlg.Controls.Add(lbl);

        ProgressBar bar = new ProgressBar();
        bar.Left = 20; bar.Top = 52; bar.Width = 390; bar.Height = 18;
        dlg.Controls.Add(bar);

        Label note = new Label();
        note.Left = 20; note.Top = 82; note.Width = 390; note.Height = 40;
        note.ForeColor = Theme.Muted; note.Font = Theme.HelperMain;
        note.Text = "Your settings and licence are kept. Stream Aid restarts when it is done.";
        dlg.Controls.Add(note);

        updateRunning = true;
        SetBarStatus("Downloading version " + info.Version + "...");

        // The download runs on the thread pool while `ShowDialog` below blocks the UI thread.
        // Progress, closing and the follow-up are all marshalled back with `Invoke`.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // `DownloadToTemp` is given the published size and SHA-256. Any exception from it,
                // such as a size or hash mismatch, goes to the outer catch, and nothing is staged.
                UpdateDownloadSafety.DownloadToTemp(url, newExe, info.Size, info.Sha256,
                    delegate(int pct)
                    {
                        // Progress is clamped to 0–100 before it reaches the bar, and a failed
                        // `Invoke` is ignored, so progress reporting can never fail the download.
                        try { dlg.Invoke(new MethodInvoker(delegate { bar.Value = Math.Max(0, Math.Min(100, pct)); })); } catch { }
                    });

                try { dlg.Invoke(new MethodInvoker(delegate { dlg.Close(); })); } catch { }
                Invoke(new MethodInvoker(delegate
                {
                    // The protected updater takes over only when it is enabled, the manifest names
                    // an installer, this copy is below `UpdateFloor.MinVersion`, and staging
                    // succeeds. Otherwise the in-place staging below is used.
                    if (ProtectedUpdater.Enabled && info.Installer != null &&
                        UpdatePolicy.Compare(runningVersion, UpdateFloor.MinVersion) < 0 &&
                        ProtectedUpdater.TryStage(info.Installer, info.Version, info.Sha256))
                    {
                        ProtectedUpdater.HandOffWhenUiClosed();
                        Application.Exit();
                        return;
                    }

                    string old = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                    string staged = System.IO.Path.Combine(old, UpdateStaging.StagedName);
                    string backup = System.Windows.Forms.Application.ExecutablePath + ".old";
                    string oldSha;
                    try
                    {
                        CleanupOldUpdateFiles(old);
                        // Staging copies the verified download beside this program and backs this
                        // program up, checking both copies by hash. The pending record then holds
                        // the target version and hash, the hash of this build, zero attempts and
                        // the start time. `CheckPendingRecovery` reads these on the next launch.
                        string failure;
                        if (!UpdateStaging.Stage(System.Windows.Forms.Application.ExecutablePath, newExe, info.Sha256,
                                out staged, out backup, out oldSha, out failure))
                            throw new IOException(failure);
                        if (!UpdateState.BeginPending(UpdateState.DefaultPath(), runningVersion, oldSha, info.Version, info.Sha256))
                            throw new IOException("The update could not be recorded on this PC.");
                    }
                    catch (Exception ex)
                    {
                        // On a staging failure the staged file, the backup and the pending record
                        // are all removed, so the next start sees no pending update and the
                        // running copy is left as it was.
                        updateRunning = false;
                        try { if (System.IO.File.Exists(staged)) System.IO.File.Delete(staged); } catch { }
                        try { if (System.IO.File.Exists(backup)) System.IO.File.Delete(backup); } catch { }
                        try { UpdateState.ClearPending(UpdateState.DefaultPath()); } catch { }
                        MessageBox.Show(this, "The update downloaded, but could not be started: " + ex.Message +
                            "\r\n\r\nStream Aid is unchanged. Run Help > Check for updates again.", "Update",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The swap script starts only after the pending record has been saved; the
                    // app exits once it is running.
                    StartSwap(staged, backup, oldSha, info);
                }));
            }
            catch (Exception ex)
            {
                try { dlg.Invoke(new MethodInvoker(delegate { dlg.Close(); })); } catch { }
                Invoke(new MethodInvoker(delegate
                {
                    // A download or verification failure resets `updateRunning` on the UI thread,
                    // so the user can try again.
                    updateRunning = false;
                    SetBarStatus("Update failed.");
                    MessageBox.Show(this, "The update could not be installed.\r\n\r\n" + ex.Message +
                        "\r\n\r\nStream Aid is unchanged. Try again, or reinstall from the installer.",
                        "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }
        });

        dlg.ShowDialog(this);
    }

    private static void DownloadTo(string url, string path, long maxBytes, Action<int> progress)
    {
        System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        req.Method = "GET";
        // Timeouts are 30 seconds for both connecting and each read, and redirects are refused
        // like the manifest fetch. Any status other than 200 throws.
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        req.UserAgent = "StreamAid/" + Product.Version;
        req.AllowAutoRedirect = false;
        using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
        {
            if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                throw new IOException("The server answered " + (int)resp.StatusCode + ".");
            long total = resp.ContentLength;
            // A `maxBytes` of 0 or less turns the declared-length check off. A length the server
            // did not declare (-1) passes and is bounded during the copy instead.
            if (maxBytes > 0 && total > maxBytes)
                throw new IOException("The file on the server is larger than the published size.");
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // `lastPct` starts at -2 so the first callback, even at 0%, always reports. After
                // that, progress is only reported when the whole percentage changes: with 2000
                // bytes total, 500 done gives 25.
                int lastPct = -2;
                Action<long> copied = delegate(long done)
                {
                    if (progress == null || total <= 0) return;
                    int pct = (int)(done * 100 / total);
                    if (pct != lastPct) { lastPct = pct; progress(pct); }
                };
                try
                {
                    global::UpdateBounds.Copy(rs, fs, maxBytes, copied);
                }
                catch (global::UpdateBounds.TooLargeException)
                {
                    // The byte cap hit mid-stream is reported as an `IOException`, the same type
                    // as the other failures here.
                    throw new IOException("The download grew past the published size, so it was stopped.");
                }
            }
        }
        FileInfo fi = new FileInfo(path);
        // A missing or zero-length file after the copy is treated as a failed download.
        if (!fi.Exists || fi.Length == 0) throw new IOException("Nothing was downloaded.");
    }

    private static string Sha256Of(string path)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        using (System.IO.FileStream fs = new System.IO.FileStream(path,
            System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
        {
            byte[] hash = sha.ComputeHash(fs);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each byte is written as two lowercase hex digits, so the result is always 64
            // characters.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    private void StartSwap(string staged, string backup, string oldSha, UpdateInfo info)
    {
        string exe = System.Windows.Forms.Application.ExecutablePath;
        string dir = System.IO.Path.GetDirectoryName(exe);
        string helper = System.IO.Path.Combine(dir, UpdateSwap.ScriptName);

        try
        {
            // The helper script is built from the running path, the staged and backup files, this
            // process id, the new and old hashes, the state file path and the version. It is
            // written as UTF-8 without a byte-order mark.
            string script = UpdateSwap.Build(exe, staged, backup,
                Process.GetCurrentProcess().Id,
                info.Sha256, oldSha,
                UpdateState.DefaultPath(),
                info.Version, UpdateSwap.WaitSeconds, UpdateSwap.ConfirmSeconds);
            File.WriteAllText(helper, script, new UTF8Encoding(false));

            // PowerShell runs hidden with the profile skipped, in the app's own folder. This copy
            // exits only after the helper process has started.
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -File \"" + helper + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = dir;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // If the script cannot be written or started, the same rollback as in `InstallUpdate`
            // runs and the app keeps running.
            updateRunning = false;
            try { if (File.Exists(staged)) File.Delete(staged); } catch { }
            try { if (File.Exists(backup)) File.Delete(backup); } catch { }
            try { UpdateState.ClearPending(UpdateState.DefaultPath()); } catch { }
            MessageBox.Show(this, "The update downloaded, but could not be started: " + ex.Message +
                "\r\n\r\nStream Aid is unchanged. Run Help > Check for updates again.",
                "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Application.Exit();
    }

    private void CheckPendingRecovery()
    {
        string path = UpdateState.DefaultPath();
        UpdateStateData state = UpdateState.Load(path);
        // No pending version means the last update, if any, was settled, so nothing is done.
        if (state.PendingVersion.Length == 0) return;

        string exe = System.Windows.Forms.Application.ExecutablePath;
        string runningSha;
        // If this copy cannot hash itself, recovery is skipped and the pending record is left for
        // the next start.
        try { runningSha = Sha256Of(exe); } catch { return; }

        // The decision uses this copy's version string and its own hash, compared against the
        // pending record.
        RecoveryDecision decision = UpdateRecovery.Decide(state, Product.Version, runningSha);

        // `None` clears the pending record, and `Continue` only counts one more start attempt. Any
        // other result leads to restore or stop.
        if (decision == RecoveryDecision.None)
        {
            UpdateState.ClearPending(path);
        }
        else if (decision == RecoveryDecision.Continue)
        {
            UpdateState.RecordPendingAttempt(path);
        }
        else
        {
            string dir = System.IO.Path.GetDirectoryName(exe);
            string backup = exe + ".old";

            if (decision == RecoveryDecision.CannotRecover)
            {
                // `CannotRecover` leaves a notice beside the executable, tells the user, and exits
                // with code 1 without starting anything.
                UpdateRecovery.WriteNotice(exe,
                    "Stream Aid could not put the previous version back because no hash of it was recorded. " +
                    "Run the Stream Aid installer again. The previous program may be kept at: " + backup);
                MessageBox.Show("Stream Aid could not finish the last update and cannot check the " +
                    "previous program.\r\n\r\nRun the Stream Aid installer again.",
                    "Update recovery", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.Exit(1);
            }
            else
            {
                try
                {
                    string helper = System.IO.Path.Combine(dir, "recover-update.ps1");
                    // The restore script is given the backup path, this process id and the
                    // recorded predecessor hash, and is started hidden before this copy exits with
                    // code 0.
                    string script = UpdateSwap.BuildRestore(exe, backup,
                        Process.GetCurrentProcess().Id, state.PendingFromSha256, UpdateSwap.WaitSeconds);
                    File.WriteAllText(helper, script, new UTF8Encoding(false));

                    ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                        "-NoProfile -ExecutionPolicy Bypass -File \"" + helper + "\"");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WorkingDirectory = dir;
                    Process.Start(psi);
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    UpdateRecovery.WriteNotice(exe,
                        "Stream Aid could not start the recovery: " + ex.Message +
                        "\r\nRun the Stream Aid installer again. The previous program is kept at: " + backup);
                    MessageBox.Show("Stream Aid could not finish the last update and could not start the " +
                        "recovery.\r\n\r\nRun the Stream Aid installer again.",
                        "Update recovery", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Environment.Exit(1);
                }
            }
        }
    }

    private void StartUpdateConfirmation()
    {
        if (UiTest) return;

        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        // A one-shot 5-second timer, stopped in its own Tick, so confirmation runs once, after the
        // window has been up for a while. UI tests skip it.
        t.Interval = 5000;
        t.Tick += delegate { t.Stop(); ConfirmShownUpdate(); };
        t.Start();
    }

    private void ConfirmShownUpdate()
    {
        try
        {
            string sha = Sha256Of(System.Windows.Forms.Application.ExecutablePath);
            // Confirms the pending update using the version string and hash of the copy that is
            // actually running. Failures are ignored, so the pending record stays for
            // `CheckPendingRecovery`.
            UpdateState.ConfirmPending(UpdateState.DefaultPath(), Product.Version, sha);
        }
        catch { }
    }

    private static void RecordUpdateCheck(string result)
    {
        // Time and result are written under one lock, so `ReadUpdateCheck` never pairs the time of
        // one check with the result of another. This matters because the quiet check records from
        // a pool thread.
        lock (UpdateCheckGate)
        {
            lastUpdateCheckUtc = DateTime.UtcNow;
            lastUpdateCheckResult = result ?? "";
        }
    }

    internal static void ReadUpdateCheck(out DateTime checkedUtc, out string result)
    {
        lock (UpdateCheckGate)
        {
            checkedUtc = lastUpdateCheckUtc;
            result = lastUpdateCheckResult;
        }
    }

    private void StartQuietUpdateCheck()
    {
        if (UiTest) return;

        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        // One-shot 2-second delay after start. UI tests skip it.
        t.Interval = 2000;
        t.Tick += delegate { t.Stop(); QuietUpdateCheck(); };
        t.Start();
    }

    private void QuietUpdateCheck()
    {
        // Returns at once when `CheckUpdatesOnStart` is set, and also when an install or another
        // quiet check is already running.
        if (CheckUpdatesOnStart) return;
        if (updateRunning || quietCheckRunning) return;

        // `CleanupOld` runs on every start that reaches here, before the interval test.
        UpdateInstaller.CleanupOld();

        // Check rarely. Users who want one now have Help > Check for updates.
        if (DateTime.UtcNow - LastCheckUtc() < QuietCheckEvery) return;

        string baseUrl = UpdateBaseUrl();
        if (!Product.IsAllowedBaseUrl(baseUrl)) return;

        string local = LocalVersion();
        // Set on the UI thread before the worker is queued, and cleared on every path: in both
        // `Invoke` branches, or in the catch when `Invoke` fails.
        quietCheckRunning = true;

        ThreadPool.QueueUserWorkItem(delegate
        {
            UpdateInfo info;
            string ignore;
            bool ok = TryFetchLatest(baseUrl, out info, out ignore);
            // On failure `info` may be null, so `Version` is only read when `ok` is true.
            bool offer = ok ? UpdatePolicy.IsUpdateAvailable(local, info.Version) : false;

            // The check time is saved whether or not the service answered, so an offline start
            // waits the full interval too.
            SaveCheckTime(DateTime.UtcNow);
            RecordUpdateCheck(ok ? (offer ? "update available" : "up to date") : "could not reach the update server");

            try
            {
                Invoke(new MethodInvoker(delegate
                {
                    if (offer)
                    {
                        // The offered info and base URL are kept, so clicking the notice later
                        // reuses them.
                        quietUpdate = info;
                        quietUpdateVersion = info.Version;
                        quietUpdateBaseUrl = baseUrl;
                        ShowUpdateNotice(info.Version);
                        quietCheckRunning = false;
                    }
                    else
                    {
                        quietCheckRunning = false;
                    }
                }));
            }
            catch
            {
                quietCheckRunning = false;
            }
        });
    }

    private void ShowUpdateNotice(string version)
    {
        if (lblBarStatus == null) return;
        // `updateNoticeActive` is what lets `UpdateNoticeClicked` respond; the label text alone
        // does not.
        updateNoticeActive = true;
        lblBarStatus.Text = "Update available (" + version + ") - click to install.";
        lblBarStatus.ForeColor = Theme.Accent;
        lblBarStatus.Cursor = System.Windows.Forms.Cursors.Hand;
    }

    private void ClearUpdateNotice()
    {
        // Only the flag, colour and cursor are reset. The label text stays until something else
        // sets a status.
        updateNoticeActive = false;
        if (lblBarStatus != null)
        {
            lblBarStatus.ForeColor = Theme.Muted;
            lblBarStatus.Cursor = System.Windows.Forms.Cursors.Default;
        }
    }

    /// Clicking the update notice reopens the update decision, including
    /// its cumulative history, so a deferred notice is never a dead end.
    private void UpdateNoticeClicked()
    {
        // Ignores clicks when no notice is shown or an install is already under way.
        if (!updateNoticeActive || updateRunning) return;

        string version = quietUpdateVersion;
        UpdateInfo info = quietUpdate;
        // Falls back to the configured base URL when the quiet check did not record one.
        string baseUrl = quietUpdateBaseUrl.Length > 0
            ? quietUpdateBaseUrl
            : UpdateBaseUrl();
        if (version.Length == 0) return;

        ClearUpdateNotice();
        // The quiet-check info is reused as is. `ShowUpdateResult` runs the full decision again
        // and may start `InstallUpdate`.
        ShowUpdateResult(LocalVersion(), baseUrl, info, UpdateFailureKind.None);

        // If the update was installed, this form is closed on the way
        // out. Otherwise a deferred notice stays clickable.
        if (!IsDisposed && !updateRunning)
            ShowUpdateNotice(version);
    }

    /// Time of the last quiet check, or MinValue if there has not been
    /// one (first run, or a settings file that cannot be read).
    private static DateTime LastCheckUtc()
    {
        try
        {
            Dictionary<string, object> settings = ReadAppSettings();
            // A missing or null key counts as never checked.
            if (!settings.ContainsKey(LastCheckKey) || settings[LastCheckKey] == null)
                return DateTime.MinValue;

            DateTime when;
            // The value is parsed with `RoundtripKind`, so the round-trip format written by
            // `SaveCheckTime` keeps its UTC kind. Any other parseable text is converted to UTC.
            if (DateTime.TryParse(Convert.ToString(settings[LastCheckKey]),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out when))
                return when.ToUniversalTime();
        }
        catch { }
        return DateTime.MinValue;
    }

    /// Remembers when the check ran, in the same app settings file as the
    /// rest of this copy's own state. Best-effort: a failed write just
    /// means the check happens again next time.
    private static void SaveCheckTime(DateTime utc)
    {
        try
        {
            Dictionary<string, object> settings = ReadAppSettings();
            // Stored in the round-trip "o" format using the invariant culture, so `LastCheckUtc`
            // reads it back the same way under any regional settings.
            settings[LastCheckKey] = utc.ToUniversalTime().ToString("o",
                System.Globalization.CultureInfo.InvariantCulture);
            WriteAppSettings(settings);
        }
        catch { }
    }
}
