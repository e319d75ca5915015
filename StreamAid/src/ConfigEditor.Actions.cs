/*
 * Backs several settings-window actions that share the form's controls and helpers: putting fields
 * back to install-time values, a background update check, starting the uninstall script, reading
 * and rewriting the desktop shortcut, building tooltips, a live header whose timer rewarms the
 * local model, the moderators file, and queries to the local model server. The update check makes
 * its HTTP call on a thread-pool thread and hands every outcome back to the UI thread through
 * BeginInvoke. Shortcut creation and the silent repair share one path function and one write
 * routine. Tooltips are rebuilt from scratch on each ApplyHelp, with every literal !ai replaced by
 * the current trigger.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Management;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// Only changes on-screen controls. Nothing reaches disk until Save is pressed, so closing
    /// without saving discards the reset. Several controls are checked for null before use because
    /// they can be null when this runs. The Update* calls placed after each group refresh dependent
    /// enabled states and labels so they match the values just set.
    /// </summary>
    void ResetToDefaults()
    {
        // Undoes everything except the licence, the sign-ins and the saved Q&A.
        if (!UiDialog.Confirm(this, "Reset settings",
            "Put every setting back to how it was when you installed?\n\n"
            + "Your licence, Twitch sign-in and saved questions are kept. Press Save afterwards to keep the defaults.",
            "Yes", "No")) return;

        txtIgnored.Text = "";
        txtMaxChars.Text = "150";
        txtFallback.Text = "My brain's buffering, ask me again in a sec.";
        txtPersona.Text = "";
        txtMods.Text = "";
        // Both trigger boxes get the same value, because the tooltips describe them as one trigger
        // shared between General and Connections.
        if (txtTriggerCommand != null) txtTriggerCommand.Text = "!ai";
        if (txtSpotifyTrigger != null) txtSpotifyTrigger.Text = "!ai";
        chkTtsOn.Checked = true;
        chkSpotifyOn.Checked = false;
        chkSpotifyExplicit.Checked = false;
        if (chkStandaloneMusic != null) chkStandaloneMusic.Checked = false;
        if (txtStandaloneAliases != null)
            txtStandaloneAliases.Text = StandaloneMusicCommands.DefaultsText;
        // Runs after the checkbox and alias text are set, so the standalone-music controls reflect
        // the new values.
        UpdateStandaloneMusicUi();
        chkClipsOn.Checked = false;
        // Index 0 is the first fallback-mode entry. UpdateLocalFallbackControls then syncs the
        // failure-limit box with the chosen mode.
        if (cmbLocalFallback != null) cmbLocalFallback.SelectedIndex = 0;
        if (txtLocalFailureLimit != null) txtLocalFailureLimit.Text = "3";
        UpdateLocalFallbackControls();
        if (chkMemoryOn != null) chkMemoryOn.Checked = true;
        if (cmbMemoryDepth != null) cmbMemoryDepth.SelectedIndex = 1;
        // 0 turns follow-ups off, which matches the tooltip for this box.
        if (txtFollowUpSeconds != null) txtFollowUpSeconds.Text = "0";
        if (txtMemoryCooldown != null) txtMemoryCooldown.Text = "5";
        UpdateMemoryStatus();
        chkFaqOn.Checked = true;
        chkDiagOn.Checked = false;
        chkVerbose.Checked = false;
        // Breaker pauses are in seconds. For example, 300 is five minutes for rate limits and 900
        // is fifteen minutes after a rejected key.
        txtCbRateLimit.Text = "300";
        txtCbError.Text = "20";
        txtCbBadKey.Text = "900";
        txtCbOllama.Text = "600";
        txtCbGpu.Text = "300";
        // The local server's loopback default. InstalledModels falls back to the same address when
        // it is given an empty URL.
        txtOllamaUrl.Text = "http://127.0.0.1:11434";
        txtOllamaModel.Text = "gemma4:12b";
        txtOllamaGpu.Text = "28";
        txtOllamaCtx.Text = "2048";
        txtOllamaPredict.Text = "80";
        txtOllamaTimeout.Text = "2500";
        txtOllamaCpuTimeout.Text = "4500";
        // Per its tooltip, 7000 is the number of milliseconds after which the local rewrite is
        // skipped if a cloud answer has already arrived.
        txtOllamaMaxStart.Text = "7000";

        // Hides the Test Chat panel as part of the default layout.
        SetTestChatVisible(false, true);
        SetBarStatus("Defaults restored. Press Save to keep them.");
    }

    // ---------------------------------------------------------------- updates

    string UpdateBaseUrl()
    {
        // Picks the address in this order: the text box, then the saved subscription settings,
        // then a built-in default. Any exception while loading the saved settings is swallowed, so
        // the check always has an address. Product.Normalize shapes the final value before routes
        // such as /v1/app/version are appended.
        string u = txtSubUrl != null ? txtSubUrl.Text.Trim() : "";
        if (u.Length == 0)
        {
            // Fall back to the saved value if the box happens to be empty.
            try { u = SubscriptionClient.Load(QuestionsDataFolder()).BackendUrl; } catch { }
        }
        if (u.Length == 0) u = Product.DefaultApiBase;
        return Product.Normalize(u);
    }

    string LocalVersion()
    {
        // The running version comes from the label text. It is empty when the label is missing,
        // and CheckForUpdates treats an empty version as out of date.
        string v = lblVersion != null ? lblVersion.Text.Trim() : "";
        return UpdatePolicy.RunningVersion(v);
    }

    void CheckForUpdates()
    {
        // Guards against overlapping runs. updateRunning is only read here, never set.
        if (updateRunning) return;
        // Both values are read on the UI thread before queuing, so the worker thread never touches
        // controls.
        string baseUrl = UpdateBaseUrl();
        string local = LocalVersion();
        ClearUpdateNotice();
        SetBarStatus("Checking for updates...");
        // The request runs on a pool thread so the window stays responsive. Each result is
        // marshalled back with BeginInvoke before any control or status text is changed.
        ThreadPool.QueueUserWorkItem(delegate
        {
            HttpWebResponse r = null;
            try
            {
                HttpWebRequest req = CreateProtectedRequest(baseUrl + "/v1/app/version");
                r = (HttpWebResponse)req.GetResponse();
                StreamReader sr = new StreamReader(r.GetResponseStream());
                string body = "{}";
                try { body = sr.ReadToEnd(); } finally { sr.Dispose(); }

                // A missing or empty version field counts as an unreadable response, and no notice
                // is shown for it.
                string latest = JsonField(body, "version");
                string url = JsonField(body, "url");
                if (latest.Length == 0)
                {
                    BeginInvoke(new Action(delegate
                    {
                        SetBarStatus("Could not read the update check.");
                        RunPendingCloseAfterUpdateCheck();
                    }));
                    return;
                }

                // An empty local version counts as outdated, so any readable manifest offers an
                // update. Example: with local 1.4.2, if IsNewer reports 1.5.0 as newer, this
                // branch runs; when the versions are equal, the else branch shows the
                // current-version notice.
                if (local.Length == 0 || UpdatePolicy.IsNewer(latest, local))
                {
                    string mustApply = JsonField(body, "mustApply");
                    // Only the literal true, in any letter case, makes the update mandatory.
                    // Values such as yes, 1 or a missing field leave it optional.
                    bool mandatory = string.Equals(mustApply, "true", StringComparison.OrdinalIgnoreCase);
                    // A build downloaded with a different channel must not install this manifest.
                    if (!ReleaseChannel.IsMatchOrLegacyNone(ReleaseChannel.FromJson(body)))
                    {
                        latest = ""; // manifest offers no applicable update in this build
                    }
                    BeginInvoke(new Action(delegate
                    {
                        // latest already reflects the channel check, so a manifest from another
                        // channel ends at the current-version notice, as if no update existed.
                        if (latest.Length > 0)
                        {
                            if (mandatory)
                            {
                                // The mandatory branch stores the manifest and shows the
                                // required-update notice. It is the only outcome that does not
                                // call RunPendingCloseAfterUpdateCheck.
                                AcceptedUpdateBody = body;
                                ShowMandatoryUpdateNotice("Version " + latest + " is required.");
                            }
                            else
                            {
                                // The release date is parsed as UTC. A missing or unparseable date
                                // gives null rather than a default date, and the notice receives
                                // that null.
                                DateTime? remote = DateTime.TryParse(JsonField(body, "releaseDateUtc"), null,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                    out DateTime parsed) ? parsed : (DateTime?)null;
                                PendingUpdateBody = body;
                                ShowOptionalUpdateNotice("Version " + latest + " is available.",
                                    "Current " + local + " | Available " + latest,
                                    remote);
                                RunPendingCloseAfterUpdateCheck();
                            }
                        }
                        else
                        {
                            ShowCurrentVersionNotice();
                            RunPendingCloseAfterUpdateCheck();
                        }
                    }));
                }
                else
                {
                    BeginInvoke(new Action(delegate
                    {
                        ShowCurrentVersionNotice();
                        RunPendingCloseAfterUpdateCheck();
                    }));
                }
            }
            catch
            {
                BeginInvoke(new Action(delegate
                {
                    SetBarStatus("Could not check for updates.");
                    RunPendingCloseAfterUpdateCheck();
                }));
            }
            finally
            {
                // Closes the response on every path, including the early return for an unreadable
                // body. Errors during the close are ignored.
                try { if (r != null) r.Close(); } catch { }
            }
        });
    }

    // -------------------------------------------------------------- uninstall

    void UninstallStreamAid()
    {
        // The script is looked for next to the running executable. If that folder cannot be found,
        // it becomes empty and the user is sent to the Windows Apps settings instead.
        string folder;
        try { folder = Path.GetDirectoryName(Application.ExecutablePath); } catch { folder = ""; }
        string script = Path.Combine(folder, "uninstall.ps1");

        if (folder.Length == 0 || !File.Exists(script))
        {
            UiDialog.Info(this, "Uninstall Stream Aid",
                "The uninstaller is not next to this copy of Stream Aid, so it cannot be started from here.\r\n\r\n"
                + "Use Settings > Apps > Installed apps > Stream Aid > Uninstall instead.");
            return;
        }

        if (!UiDialog.Confirm(this, "Uninstall Stream Aid",
            "Remove the Stream Aid program from this computer?\r\n\r\n"
            + "This removes the program, shortcuts, the Start menu entries and the entry in Settings > Apps.\r\n\r\n"
            + "Your settings, saved questions and this computer's licence are kept in "
            + Product.DefaultDataDir + ". Delete that folder after uninstalling if you also want them gone.\r\n\r\n"
            + "If you are moving to another computer, go online to Subscription on the old PC and press Deactivate this computer. Uninstalling only removes the program and does not free this computer's licence slot.\r\n\r\n"
            + "If the old PC is dead or was reinstalled, enter the key on the new PC and choose Move my licence to this computer. That releases every old device. Self-service moves are available once every 30 days; contact support if you need help sooner.\r\n\r\n"
            + "Your licence key is not lost. Activation on another PC may be refused when the licence's device limit is used; deactivating this computer or moving the licence first frees a slot.\r\n\r\n"
            + "This cannot be undone.",
            "Yes", "No"))
            return;

        try
        {
            // Starts the script through the shell with profile loading skipped and the execution
            // policy bypassed for this process only, passing -Force. Process.Start returns without
            // waiting for the script.
            Process.Start(new ProcessStartInfo(
                "powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -Force")
            { UseShellExecute = true });
            // The uninstaller removes this folder, so this copy must be gone too.
            SuppressCloseWarning = true;
            // Exiting right after the launch lets the script remove the folder this executable
            // runs from. SuppressCloseWarning is set first so the exit is not interrupted by the
            // close warning.
            Application.Exit();
        }
        catch (Exception e)
        {
            // If the launch throws, the program keeps running and SuppressCloseWarning stays
            // unchanged, because the exception happens before it is set.
            UiDialog.Info(this, "Uninstall Stream Aid", "Could not start the uninstaller: " + e.Message);
        }
    }

    // ------------------------------------------------------- desktop shortcut

    /// <summary>One place for the desktop shortcut's filename, so the button
    /// and the self-repair can never disagree about which file they mean.</summary>
    static string DesktopShortcutPath()
    {
        // Uses the current user's desktop folder, not the shared public desktop.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Stream Aid.lnk");
    }

    /// <summary>
    /// Late-binds to the Windows Script Host shell COM object. On an existing .lnk, CreateShortcut
    /// loads the file, so reading TargetPath returns the stored target without changing the file.
    /// Any failure, including a missing ProgID, returns an empty string, which callers treat as
    /// unreadable.
    /// </summary>
    static string ShortcutTarget(string link)
    {
        try
        {
            Type sh = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(sh);
            object sc = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                null, shell, new object[] { link });
            return Convert.ToString(sc.GetType().InvokeMember("TargetPath",
                System.Reflection.BindingFlags.GetProperty, null, sc, null));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Creates or overwrites the link with the executable as target, its folder as working
    /// directory and a description, then saves it. Any exception returns false. An exception raised
    /// after Save still returns false, even though the saved link stays on disk.
    /// </summary>
    static bool WriteShortcut(string link, string exePath)
    {
        try
        {
            Type sh = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(sh);
            object sc = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                null, shell, new object[] { link });
            sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exePath });
            sc.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exePath) });
            sc.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Stream Aid" });
            sc.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            // The COM objects are released before the app id is written, so the shell objects no
            // longer hold the link when ShortcutAppId.Set runs on the saved file.
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc); } catch { }
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); } catch { }
            ShortcutAppId.Set(link, Product.AppUserModelId);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The shortcut outlives the program: an update replaces the folder,
    /// and the earliest builds did not even have a fixed one (installers created
    /// by older versions of our own builder pointed the shortcut at a folder that
    /// disappeared when the project was renamed). Quietly retargets such a link at
    /// the copy that is starting now, so a viewer is never sent at a dead path.</summary>
    void RepairDesktopShortcutIfBroken()
    {
        if (UiTest) return; // a test run must never touch the viewer shortcut
        try
        {
            string link = DesktopShortcutPath();
            if (!File.Exists(link)) return;
            string target = ShortcutTarget(link);
            string self = Application.ExecutablePath;
            // Empty target means we could not read the link at all; do not touch it.
            if (target.Length == 0) return;
            // The comparison ignores case because Windows paths do. A link already aimed at this
            // executable needs no change.
            if (string.Equals(target, self, StringComparison.OrdinalIgnoreCase)) return;

            string name = Path.GetFileName(target);
            // A target file name containing StreamBuddy counts as this program's own, so it is
            // retargeted even when that file still exists.
            bool ours = name.IndexOf("StreamBuddy", StringComparison.OrdinalIgnoreCase) >= 0;
            // Example: a link to another program's executable that still exists is left alone. The
            // same link is retargeted once its file is gone.
            bool dead = !File.Exists(target);
            if (!ours && !dead) return; // somebody else's shortcut, leave it alone

            // The result is ignored. A failed write leaves the link as it was, and startup carries
            // on.
            WriteShortcut(link, self);
        }
        catch { /* the shortcut is a convenience, never worth a failed launch */ }
    }

    /// <summary>
    /// Unlike the silent repair, this always points the link at the running executable, whatever it
    /// pointed at before. It tells the user about the old target when it was different.
    /// </summary>
    void CreateDesktopShortcut()
    {
        string link = DesktopShortcutPath();
        // The old target is read before the write so the message can show what changed. It is
        // empty when there was no link or the link could not be read.
        string oldTarget = File.Exists(link) ? ShortcutTarget(link) : "";

        bool ok = WriteShortcut(link, Application.ExecutablePath);

        if (!ok)
        {
            UiDialog.Info(this, "Desktop shortcut", "The shortcut could not be created. Windows refused it.\r\n\r\nYou can still start Stream Aid from its folder.");
            return;
        }

        // The before-and-after wording appears only when an old target was read and it differs
        // from this executable, ignoring case. Otherwise only the current target is shown.
        string note = oldTarget.Length > 0 && !string.Equals(oldTarget, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)
            ? "The existing shortcut was pointing at:\r\n" + oldTarget + "\r\nand now points at:\r\n" + Application.ExecutablePath
            : "It points at:\r\n" + Application.ExecutablePath;
        UiDialog.Info(this, "Desktop shortcut", "Desktop shortcut ready.\r\n\r\n" + note + "\r\n\r\nUpdates replace the program in place, so it keeps working.");
    }

    // ------------------------------------------------------------- help text

    void ApplyHelp()
    {
        // Disposes the previous ToolTip, so repeated calls replace the tooltips instead of
        // attaching a second set.
        if (help != null) { try { help.Dispose(); } catch { } }
        help = new ToolTip();
        // The delays are in milliseconds: a bubble stays up to 14 seconds, appears after 0.35
        // seconds, and reappears after 0.12 seconds when moving between controls. ShowAlways shows
        // tips even while the form is inactive.
        help.AutoPopDelay = 14000;
        help.InitialDelay = 350;
        help.ReshowDelay = 120;
        help.ShowAlways = true;

        // Setup
        Tip(txtSetupSpotify, "You do not need to change this unless you want song requests. Paste the Client ID from your own Spotify developer app. Help > Step-by-step guides explains how.");
        Tip(chkSetupExplicit, "Tick this to let viewers request songs marked explicit. Unticked, those songs are skipped.");
        Tip(txtSetupData, "You do not need to change this. It is where Stream Aid keeps its settings and logs. Change it only if you want them somewhere else.");

        // General
        Tip(txtDataDir, "The folder where the bot keeps its settings, logs and key files. Usually leave this as it is.");
        Tip(txtIgnored, "Usernames the bot should completely ignore, separated by commas. Use this for other bots, like Nightbot, so they do not trigger answers.");
        Tip(txtMaxChars, "The longest a reply can be, in characters. 240 is a safe ceiling for Twitch and TikTok; shorter questions still get short answers.");
        Tip(txtFallback, "What the bot says when every AI and lookup fails.");
        Tip(txtPersona, "Optional. Describe the personality you want, like 'a friendly pirate who loves cats'. Leave it empty for the default voice.");
        Tip(txtMods, "People who can use mod commands like !ai clip. One entry per line. On Twitch, id:123456 uses the numeric user id and survives a name change. TikTok mods must be listed by @handle because TikTok does not tell the bot who is a mod. The automatic list is a record only; it never grants commands.");
        Tip(btnClearViewerTts, "Clears the queued viewer TTS messages. It does not change the viewer TTS settings.");

        // Voice
        Tip(chkTtsOn, "Reads the bot's answers out loud through your speakers, using one of the voices Windows has installed.");
        Tip(cmbVoice, "Which Windows voice reads the answers. Random changes voice on every reply. Extra voices are installed in Windows Settings > Time & language > Speech.");
        Tip(chkTtsTest, "Also speaks answers while you use Test Chat, so you can hear the voice. Leave it off to keep testing quiet.");

        // Spotify
        Tip(chkSpotifyOn, "Lets viewers request songs with !ai play <song>. Needs Spotify Premium and your own Spotify app.");
        Tip(chkSpotifyExplicit, "Allows explicit songs to be requested. Turn it off to block them.");
        Tip(txtSpotifyClient, "Paste only the Spotify Client ID here. There is no secret to paste. The Redirect URI must be exactly http://127.0.0.1:8888/callback and Web API must be ticked.");
        Tip(txtSpotifySecrets, "The file that holds your Spotify login. Keep the default.");
        Tip(txtSpotifyRequests, "The file that logs each song request and who asked for it.");
        Tip(chkStandaloneMusic, "Off by default. When on, viewers can use the aliases below without typing the AI trigger first. They use the same requester, cooldown and skip policy as the normal music commands.");
        Tip(txtSpotifyTrigger, "The AI trigger shared with General. Enter !jarvis or jarvis; both save as !jarvis. It cannot collide with a music alias, a built-in command or the viewer-TTS prefix.");
        Tip(btnSpotifyResetTrigger, "Puts the AI trigger back to !ai in both General and Connections.");
        Tip(txtStandaloneAliases, "One action per line: play, queue, skip, current, resume, pause and volume. Separate aliases with commas. A leading ! is optional. The AI trigger, viewer-TTS prefix and built-in commands cannot be reused.");
        Tip(btnResetStandalone, "Puts the suggested standalone aliases back. It does not turn the feature on.");

        // Clips
        Tip(txtTriggerCommand, "The command viewers type before an AI question. Enter !jarvis or jarvis; both save as !jarvis. It is separate from the standalone music aliases.");
        Tip(btnResetTrigger, "Puts the AI trigger back to !ai.");
        Tip(chkClipsOn, "Lets mods save a clip with !ai clip. Needs Meld Studio running. Only mods listed on General can use it; a support report never includes the question text that asked for the clip.");
        Tip(txtClipCooldown, "How many seconds must pass between clips, so people cannot spam them.");
        Tip(txtClipState, "The file that remembers when the last clip was made.");

        // Memory
        Tip(chkMemoryOn, "Keeps a short conversation for each viewer so a follow-up like 'is it any good?' still makes sense. It lives in memory only, is never written to disk, and is cleared every stream or when this is switched off. It costs a little more per answer.");
        Tip(cmbMemoryDepth, "How many earlier question and answer pairs are sent with a follow-up. 3 gives better context; 2 costs a little less.");
        Tip(txtFollowUpSeconds, "After a viewer uses the trigger, they can ask again without it for this many seconds. 0 turns follow-ups off; this build ships with 0 until the no-loop proof is complete. It is one viewer at a time and never applies to commands such as !song or !clip.");
        Tip(txtMemoryCooldown, "The shortest gap between two follow-up replies to the same viewer. A global ceiling also stops one spammer taking over chat.");
        Tip(btnForgetMemory, "Clears every viewer's remembered questions and closes all follow-up windows for this session. It does not delete anything from chat or from the stream.");

        // Clips status and overlay
        Tip(lblClipStatus, "What happened to the most recent clip request in this session. Chat gets the same honest answer: saved, requested but no file, or Meld's folder could not be found.");
        Tip(cmbOverlayDesign, "Which of the three Claude overlay designs the /overlay address serves. Each one is also available on its own: /overlay/1, /overlay/2, /overlay/3.");
        Tip(numOverlayScale, "How large the card or disc is inside the 1920x1080 browser source. 1.00 is the design's own size; 2.00 is twice as large.");
        Tip(numOverlayPort, "change this only if another app uses 8095 or a browser cannot reach it");
        Tip(chkOverlayRequester, "Shows 'requested by @name' under the song when that name is known.");
        Tip(txtOverlayUrl, "Paste this into Meld Studio or OBS as a Browser source, 1920x1080. It only works on this PC: requests are answered only when the Host is 127.0.0.1 or localhost on this address's port. Anything else gets 403.");
        Tip(btnOverlayCopy, "Copies the overlay address to the clipboard.");

        // Answers
        Tip(chkFaqOn, "Answers questions from your own list instantly, with no AI call. Edit the list under Answers.");
        Tip(txtFaqFile, "The file with your own questions and answers.");

        // Diagnostics
        Tip(chkDiagOn, "Writes a log line for every question: which AI answered and how long it took. Viewer names and question text are removed before a support report sends a log tail.");
        Tip(chkVerbose, "Writes extra detail to the log. Turn it on only when troubleshooting.");
        Tip(txtDiagFile, "Where the log file is saved.");
        Tip(chkIncludeQuestionInFailureReports, "Off by default. When ticked, the last question text is sent with automatic failure reports; leave it off unless support asks for it. Support-report log tails never include question text.");

        // Local AI
        Tip(chkOllamaOn, "Turns on the local AI that runs on your own PC. It answers chat very quickly once loaded. Needs a decent graphics card. Turn it off if your PC cannot run it.");
        Tip(cmbLocalFallback, "Off never uses the local AI. After repeated failures uses it only after the number of cloud failures in a row shown beside it, and switches back on the next cloud success. Always uses local as soon as the cloud fails. Local answers are slower and lower quality.");
        Tip(txtLocalFailureLimit, "How many cloud failures in a row before local answers are allowed in After repeated failures mode. 3 is the default.");
        Tip(txtOllamaUrl, "Address of the local AI program. Keep the default unless you moved it.");
        Tip(txtOllamaModel, "Which local model to use. The model must already be installed. You do not need to change this.");
        Tip(txtOllamaGpu, "How many parts of the model run on the graphics card. More is faster, but too many can run out of graphics memory. You do not need to change this.");
        Tip(txtOllamaCtx, "How much text the model can keep in mind at once. Bigger uses more memory. You do not need to change this.");
        Tip(txtOllamaPredict, "The longest answer the local model writes. 80 keeps replies short. You do not need to change this.");
        Tip(txtOllamaTimeout, "How long to wait for the local model on the graphics card. You do not need to change this.");
        Tip(txtOllamaCpuTimeout, "The same wait when the local model runs on the processor instead. You do not need to change this.");
        Tip(txtOllamaMaxStart, "If a cloud answer has already arrived after this many milliseconds, the local rewrite is skipped. You do not need to change this.");

        // Circuit breaker
        Tip(txtCbRateLimit, "When an AI says 'too many requests', how many seconds to pause it before trying again. 300 means 5 minutes.");
        Tip(txtCbError, "After an error or timeout, how many seconds to pause that AI. Stops the bot retrying something that is broken.");
        Tip(txtCbBadKey, "After an AI rejects your key, how many seconds to pause it. Long, because fixing a key takes time.");
        Tip(txtCbOllama, "After the local AI fails, how many seconds to pause it. The pause doubles after each repeated failure.");
        Tip(txtCbGpu, "After the graphics card fails to load the local model, how many seconds to wait before trying the graphics card again.");

        // Lists
        Tip(lvFaq, "Questions your viewers can ask with !ai. When someone asks a question that matches, the bot replies with your answer. Capitals and punctuation are ignored.");
        Tip(txtNewQ, "The question a viewer types after !ai. Keep it short, for example: what is your schedule.");
        Tip(txtNewA, "What the bot replies in chat. Keep it under 240 characters so it fits in one chat message.");
        Tip(btnAddFaq, "Saves this question and answer. If the question already exists, it is updated.");
        Tip(btnRemoveFaq, "Deletes the selected question and answer. You can undo it for 10 seconds.");
        Tip(lvAsked, "Questions viewers have asked more than once that the bot could not answer well. Add an answer to stop them appearing here.");
        Tip(btnUseAsked, "Copies the selected question into the fields above so you can write an answer for it.");
        Tip(btnClearAsked, "Removes all questions from the repeated list. Your saved questions are not affected.");

        // Subscription
        Tip(lblSubStatus, "Shows whether cloud answers are on and how many you have left this period.");
        Tip(txtSubUrl, "You do not need to change this. It is the address Stream Aid uses to check your licence.");
        Tip(txtSubKey, "Paste the licence key you received after buying or starting a trial, then press Activate.");
        Tip(btnSubActivate, "Checks your licence key and turns on cloud answers if it is valid.");
        Tip(txtSubEmail, "The email for your free trial. It is only used to send your trial details.");
        Tip(btnSubTrial, "Starts a 7-day free trial of cloud answers. No card needed.");
        Tip(btnSubSubscribe, "Opens the payment page in your browser. After paying, come back here and press Check now.");
        Tip(btnSubCheck, "Checks the licence server for changes, for example after you pay.");
        Tip(btnSubDeactivate, "Removes the licence from this computer. You can activate the same key again later.");

        // Twitch
        Tip(lblTwitchState, "Shows whether Twitch is connected. When it is, viewers can use !ai in your chat.");
        Tip(btnTwitchConnect, "Opens Twitch in Stream Aid's own window. Log in there, then type the code shown in this window.");
        Tip(btnTwitchCopy, "Copies the code to your clipboard so you can paste it on the Twitch page.");
        Tip(btnTwitchOpen, "Opens the Twitch page where you enter the code.");
        Tip(btnTwitchRemove, "Disconnects Twitch. The bot stops answering in your Twitch chat until you connect again. You can reconnect at any time.");

        // TikTok
        Tip(txtTikHandle, "The TikTok account you stream from, for example yourname. Stream Aid uses your logged-in TikTok account to read chat and post replies.");
        Tip(btnTikConnect, "Logs in and starts the TikTok connection. A TikTok account is needed to read chat and post replies. Nothing to install.");
        Tip(chkTikSend, "Lets Stream Aid reply in chat. The same TikTok account reads the chat and posts replies. You log in once by scanning a QR code.");
        Tip(chkTikDifferentReply, "Tick this to log in a second TikTok account only for sending replies. The first account still reads the chat and joins the live once. If the second account is not logged in, replies stop.");
        Tip(btnTikReplyLogin, "Logs in the second account used only for replies. The account that reads chat stays the same.");
        Tip(btnTikReplyLogout, "Logs out the second reply account. Replies stop until you log it in again.");

        // Health
        Tip(lblHealthUpdated, "The last time Stream Aid checked that everything is working. It checks every 15 seconds while this window is open.");
        Tip(btnRunDiag, "Checks every connection now and fills in the report below.");
        Tip(btnCopyReport, "Copies the report to your clipboard so you can send it to support. It hides what viewers asked.");

        // Test Chat panel
        Tip(txtTestQ, "Type a question here to see how the bot would answer. Nothing is posted to your chat.");
        Tip(txtTestOut, "The bot's answer. This is what viewers would see in chat.");
        Tip(btnTestSend, "Asks the bot this question. Nothing is posted to your chat.");
        Tip(btnReloadCfg, "Reloads the settings file from disk. Your edits save themselves, so you rarely need this.");
        Tip(btnChatToggle, "Shows or hides the Test Chat panel. Hide it if you need more room.");
    }

    /// <summary>
    /// Returns without doing anything when the control or the ToolTip is missing, so help must
    /// exist before any Tip call. Each !ai, matched ignoring case, becomes the current trigger.
    /// Example: with trigger !jarvis, "use !ai clip" becomes "use !jarvis clip". The text is then
    /// wrapped at 62 characters.
    /// </summary>
    void Tip(Control c, string text)
    {
        if (c == null || help == null) return;
        text = ReplaceIgnoreCase(text ?? "", "!ai", TriggerCommand.Get());
        help.SetToolTip(c, WrapTip(text, 62));
    }

    /// <summary>Breaks a tooltip onto lines of about <paramref name="width"/> characters.
    /// A long tooltip stretches its bubble across the window; this keeps it to a block.</summary>
    static string WrapTip(string text, int width)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        // Splits on spaces only. A word longer than the width is never broken; it simply ends up
        // on a line of its own.
        string[] words = text.Split(' ');
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int line = 0;
        foreach (string w in words)
        {
            // A new line starts when the current length plus one space plus the word would exceed
            // the width. Example with width 62: a line at 58 followed by a 4-letter word reaches
            // 63, so the word moves down; a 3-letter word reaches 62 and stays. The first word of
            // each line is added without a leading space.
            if (line > 0 && line + 1 + w.Length > width) { sb.Append('\n'); line = 0; }
            else if (line > 0) { sb.Append(' '); line++; }
            sb.Append(w); line += w.Length;
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------- live header

    /// <summary>A strip above the tabs that says whether the bot is answering and
    /// whether the local AI is loaded, on every tab.</summary>
    Panel BuildLiveHeader()
    {
        Panel header = new Panel();
        header.Dock = DockStyle.Top;
        header.Height = 36;
        header.BackColor = Theme.Card;
        // Draws a one-pixel line in the theme's border colour along the header's bottom row, so
        // the strip separates from the tabs.
        header.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen p = new Pen(Theme.Border))
                e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        // The label is stored in a field because ToggleLive rewrites its text and colour. The
        // header therefore has to be built before the live button is used.
        lblLiveStatus = new Label();
        lblLiveStatus.Text = "Ready. The local AI loads only when it is needed.";
        lblLiveStatus.Left = 14;
        lblLiveStatus.Top = 9;
        lblLiveStatus.Width = 900;
        lblLiveStatus.Height = 20;
        lblLiveStatus.Font = Theme.Status;
        lblLiveStatus.ForeColor = Theme.Muted;
        lblLiveStatus.AutoSize = false;
        header.Controls.Add(lblLiveStatus);
        // 600000 ms is ten minutes. A Windows Forms timer starts disabled and nothing here starts
        // it. Each tick goes through KeepLocalModelLoaded, which checks the policy again.
        liveTimer = new System.Windows.Forms.Timer(); liveTimer.Interval = 600000;
        liveTimer.Tick += (s, e) => KeepLocalModelLoaded();
        return header;
    }

    /// <summary>The GO LIVE / LIVE button: a separate switch from Start/Stop. Going live
    /// keeps the local model loaded and lights the header; going offline does neither.</summary>
    void ToggleLive()
    {
        if (btnLive == null) return;
        // isLive only flips and changes what is shown here. The Start/Stop state of the bot is
        // separate.
        isLive = !isLive;
        if (isLive)
        {
            btnLive.Text = "● LIVE";
            btnLive.BackColor = Theme.Ok;
            lblLiveStatus.Text = "Live. The local AI model is refreshed while it is in use.";
            lblLiveStatus.ForeColor = Theme.OkText;
            // Going live warms the model at once instead of waiting for the first timer tick.
            if (liveTimer != null) liveTimer.Start();
            KeepLocalModelLoaded();
        }
        else
        {
            btnLive.Text = "GO LIVE";
            btnLive.BackColor = Theme.Bad;
            lblLiveStatus.Text = "Offline. The local AI model loads when a reply needs it.";
            lblLiveStatus.ForeColor = Theme.Muted;
            // Only the offline path also writes to the status bar.
            SetBarStatus("Offline. The local AI model loads when a reply needs it.");
            if (liveTimer != null) liveTimer.Stop();
        }
    }

    /// <summary>Warms the local model when the fallback mode and the local AI switch allow
    /// it; otherwise stops the 10-minute timer.</summary>
    void KeepLocalModelLoaded()
    {
        // LocalFallbackPolicy decides from the fallback mode and the local AI checkbox, and a
        // missing checkbox counts as unchecked. When the policy refuses, the timer is stopped, and
        // nothing in this method starts it again.
        if (!LocalFallbackPolicy.ShouldWarmAtStartup(LocalFallbackModeValue(),
            chkOllamaOn != null && chkOllamaOn.Checked))
        {
            if (liveTimer != null) liveTimer.Stop();
            return;
        }
        WarmUpOllama();
    }

    // ------------------------------------------------------------ mods file

    static string ModsPath(string dataFolder)
    {
        // Environment variables in the configured folder are expanded after trimming. A null or
        // empty folder falls back to the roaming application-data folder, and mods.txt is always
        // the file name.
        string folder = System.Environment.ExpandEnvironmentVariables((dataFolder ?? "").Trim());
        return Path.Combine(folder.Length > 0 ? folder : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "mods.txt");
    }

    /// <summary>
    /// Produces one entry per line for the text box. Lines are trimmed, and blank lines and lines
    /// starting with # are dropped, including the header WriteModsFile adds. A missing file or any
    /// read error gives an empty string.
    /// </summary>
    static string ReadModsFile(string dataFolder)
    {
        try
        {
            string p = ModsPath(dataFolder);
            if (!File.Exists(p)) return "";
            return string.Join(Environment.NewLine,
                File.ReadAllLines(p).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
        }
        catch { return ""; }
    }

    static void WriteModsFile(string dataFolder, string text)
    {
        string path = ModsPath(dataFolder);
        string[] lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var keep = lines.Select(n => n.Trim()).Where(n => n.Length > 0 && !n.StartsWith("#") && n.IndexOf(' ') < 0)
                        .Select(n => n.TrimStart('@')).GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        // The header line is always written, so even an empty list leaves a file that ReadModsFile
        // reads back as empty.
        var body = new List<string> { "# Moderators, one username per line. TikTok mods must be listed here." };
        body.AddRange(keep);
        // Creates the folder so a new data folder works. Errors while writing are not caught here
        // and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written as UTF-8 without a byte order mark, ending with a newline.
        File.WriteAllText(path, string.Join(Environment.NewLine, body) + Environment.NewLine, new UTF8Encoding(false));
    }

    // ----------------------------------------------------- styling model picker

    /// <summary>The user's locally installed models, from Ollama's /api/tags,
    /// which lists everything installed whether or not it is currently loaded. Short
    /// timeouts, and a failure simply means an empty list.</summary>
    internal static List<string> InstalledModels(string url)
    {
        var names = new List<string>();
        try
        {
            // Trailing slashes are removed so appending /api/tags never produces a double slash.
            // An empty address falls back to the loopback default.
            url = (url ?? "").Trim().TrimEnd('/');
            if (url.Length == 0) url = "http://127.0.0.1:11434";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + "/api/tags");
            // Two-second limits for both connecting and reading keep a missing server from
            // stalling the caller.
            req.Timeout = 2000; req.ReadWriteTimeout = 2000;
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream()))
            {
                string body = s.ReadToEnd();
                int at = 0;
                // Scans the raw text for every "name":" marker instead of parsing the JSON,
                // collecting values in order of appearance. The duplicate check uses exact case.
                while ((at = body.IndexOf("\"name\":\"", at, StringComparison.Ordinal)) >= 0)
                {
                    at += "\"name\":\"".Length;
                    int end = body.IndexOf('"', at);
                    // A value with no closing quote ends the scan, keeping the names found so far.
                    if (end < 0) break;
                    string n = body.Substring(at, end - at);
                    if (n.Length > 0 && !names.Contains(n)) names.Add(n);
                    // The next search starts after the closing quote, so the same marker is never
                    // matched twice.
                    at = end + 1;
                }
            }
        }
        catch { }
        return names;
    }

    /// <summary>Selects the saved styling model, or the default entry when none is set.
    /// A saved model that is not installed is still selected and listed, because silently
    /// changing it would overwrite the user's choice the next time Save runs.</summary>
    void SelectStyleModel(string saved)
    {
        // Index 0 is the default entry, so both loops start at 1. Example: a saved name that is
        // not listed, say mymodel, is appended and then selected; an empty saved name skips both
        // steps and selects index 0.
        if (cmbStyleModel == null) return;
        saved = (saved ?? "").Trim();
        if (saved.Length > 0)
        {
            bool listed = false;
            for (int i = 1; i < cmbStyleModel.Items.Count; i++)
                if (string.Equals(Convert.ToString(cmbStyleModel.Items[i]), saved, StringComparison.OrdinalIgnoreCase))
                { listed = true; break; }
            if (!listed) cmbStyleModel.Items.Add(saved);
        }
        int pick = 0;
        // This second pass finds the saved name whether it was already listed or was just
        // appended. Matching ignores case.
        for (int i = 1; i < cmbStyleModel.Items.Count; i++)
            if (string.Equals(Convert.ToString(cmbStyleModel.Items[i]), saved, StringComparison.OrdinalIgnoreCase))
            { pick = i; break; }
        cmbStyleModel.SelectedIndex = pick;
    }

    /// <summary>The styling model for a Test Chat call: the local override when one is
    /// picked, otherwise the answering model.</summary>
    string StylingModelName()
    {
        // Index 0 is the default entry and gives an empty pick, and so does a missing combo. In
        // both cases the answering model's text is used.
        string pick = cmbStyleModel != null && cmbStyleModel.SelectedIndex > 0
            ? Convert.ToString(cmbStyleModel.SelectedItem) : "";
        if (pick != null && pick.Trim().Length > 0) return pick.Trim();
        return txtOllamaModel != null ? txtOllamaModel.Text.Trim() : "";
    }

    /// <summary>The one place that decides which model gets pre-loaded. Deliberately the
    /// answering model and nothing else: the styling model is loaded on first use only.</summary>
    string WarmModelName()
    {
        // Reads the same box as WarmModels, so the model that is pre-loaded and the one that is
        // listed always agree.
        return txtOllamaModel != null ? txtOllamaModel.Text.Trim() : "";
    }

    /// <summary>The answering model name, trimmed, as a list. Empty when no model is
    /// configured.</summary>
    internal List<string> WarmModels()
    {
        // Never returns null. An empty list means there is nothing to warm.
        var list = new List<string>();
        string answer = txtOllamaModel != null ? txtOllamaModel.Text.Trim() : "";
        if (answer.Length > 0) list.Add(answer);
        return list;
    }

    /// <summary>Whether Ollama already holds a model in memory. Reads the same loopback
    /// route the warm-up uses; a two-second timeout and a failure simply means "not
    /// loaded", which is the safe answer because it can only cause an extra ping.</summary>
    internal static bool ModelIsLoaded(string url, string model)
    {
        try
        {
            url = (url ?? "").Trim().TrimEnd('/');
            // An empty address or model name returns false without any network call.
            if (url.Length == 0 || string.IsNullOrEmpty(model)) return false;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + "/api/ps");
            req.Timeout = 2000; req.ReadWriteTimeout = 2000;
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream()))
            {
                string body = s.ReadToEnd();
                // Looks for the name as an exact quoted JSON value, ignoring case. Example: a
                // model named gemma4:12b matches "name":"gemma4:12b" but not a different tag of
                // the same model.
                return body.IndexOf("\"name\":\"" + model + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch { return false; }
    }
}
