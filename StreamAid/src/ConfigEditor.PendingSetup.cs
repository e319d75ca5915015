/*
 * Applies settings that setup left in pending files, in a fixed order: a TikTok username, a Twitch
 * sign-in marker, a licence access code and a Spotify client ID. Each step checks that its file
 * exists, reads it and trims the value. If the read fails, the file stays and the status bar asks
 * for a retry next start; otherwise the value is saved, shown on the form or acted on. The licence
 * step opens a subscription session, chooses a server URL and runs activation off the UI thread.
 * Only after saving the state does it delete its pending files. Any unexpected exception silently
 * ends the remaining steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal partial class ConfigEditor : Form
    {
        /// <summary>
        /// Does nothing in UI test mode. The steps run TikTok, Twitch, licence, then Spotify, so an
        /// early return in the licence step also skips the Spotify step for this start.
        /// </summary>
        private async System.Threading.Tasks.Task InitAsyncTail()
        {
                if (!UiTest)
                {
                    try
                    {
                        // Runs first, ahead of the pending-license.txt lookup further down.
                        MigrateLegacyPendingLicense();

                    string pendingTik = PendingFile("pending-tiktok.txt");
                    if (File.Exists(pendingTik))
                    {
                        string pendingValue = "";
                        bool pendingReadOk = TryReadPendingText(pendingTik, out pendingValue);
                        // Leading '@' characters are stripped so "@name" and "name" save the same
                        // way; for example "  @@abc " becomes "abc".
                        string t = pendingValue.Trim().TrimStart('@');
                        // A failed read leaves the file in place so it is read again next start.
                        // An empty value deletes the file because there is nothing to retry.
                        if (!pendingReadOk)
                            { SetBarStatus("The TikTok username from setup could not be read. It will be tried again next time."); }
                        else if (t.Length == 0) { try { File.Delete(pendingTik); } catch {} }
                        else
                        {
                            // Computed before saving, because after the save the stored handle
                            // would match t anyway. The comparison ignores case, so "Abc" and
                            // "abc" count as the same. A reader is started only when the handle
                            // differs or no active reader exists.
                            bool alreadyOn = string.Equals(LoadTikTokHandle(), t, StringComparison.OrdinalIgnoreCase) && ReadTikTokPlatformStatus().ActiveReaderExists;
                            if (!SaveThenConsumePendingFile(pendingTik, t, SaveTikTokHandle))
                                { SetBarStatus("The TikTok username from setup could not be saved. It will be tried again next time."); }
                            else
                            {
                                if (txtTikHandle != null) txtTikHandle.Text = t;
                                if (!alreadyOn)
                                {
                                    StartBuiltInTikTok(t, LoadTikTokLoggedIn(), false);
                                    // The message depends on whether TikTok is paused, checked
                                    // after StartBuiltInTikTok has been called.
                                    SetBarStatus(TikTokBuiltIn.LoadTikTokPaused() ? "TikTok is paused, so @" + t + " was saved and nothing was started." : "Reading @" + t + "'s TikTok chat.");
                                }
                            }
                        }
                    }
                    string pendingTw = PendingFile("pending-twitch.txt");
                    if (File.Exists(pendingTw))
                    {
                        string pendingValue = "";
                        bool pendingReadOk = TryReadPendingText(pendingTw, out pendingValue);
                        // Unlike the TikTok step, an empty Twitch file is kept and reported rather
                        // than deleted.
                        string m = pendingValue.Trim();
                        if (!pendingReadOk)
                            { SetBarStatus("The Twitch sign-in request from setup could not be read. It will be tried again next time."); }
                        else if (m.Length == 0)
                            { SetBarStatus("The Twitch sign-in request from setup was empty. It will be tried again next time."); }
                        else
                        {
                            // The file path and marker are kept in fields instead of being
                            // consumed here; this method never deletes pending-twitch.txt itself.
                            pendingTwitchFile = pendingTw;
                            pendingTwitchMarker = m;
                            string existing = "";
                            // If TwitchAccount throws, existing stays empty, which leads to
                            // starting a new connect.
                            try { existing = TwitchAccount(); } catch {}
                            if (existing.Length == 0) { try { BeginTwitchConnect(); } catch {} }
                            else ConsumePendingTwitchIfAccountPresent();     // already signed in - no browser, just record it
                        }
                    }
                    string pendKey = PendingFile("pending-license.txt");
                    if (File.Exists(pendKey))
                    {
                        string key = "";
                        try
                        {
                            PendingSecret.TryRead(pendKey, out key);
                            // If the read yields null, the key becomes empty. The activation block
                            // is then skipped and the pending file stays.
                            key = (key ?? "").Trim();
                        }
                        catch { }
                        if (key.Length > 0)
                        {
                            SubscriptionUpdateSession sub;
                            string subFailure;
                            if (!SubscriptionUpdateSession.TryOpen(QuestionsDataFolder(), out sub, out subFailure))
                            {
                                SetBarStatus(StateMessage(subFailure));
                            }
                            else
                            {
                            string pendKeyFile = Path.Combine(sub.Folder, "pending-license.txt");
                            string pendServerFile = Path.Combine(sub.Folder, "pending-server.txt");
                            using (sub)
                            {
                            // When a token is already held, the code is not activated again. The
                            // else branch below deletes only the pending key file and leaves
                            // pending-server.txt.
                            if (!SubscriptionClient.HasToken(sub.State))
                            {
                                // Server URL priority: the saved state URL (unless the state was
                                // missing when opened), then pending-server.txt, then the form's
                                // URL box, then DefaultLicenceUrl.
                                string srv = sub.InitiallyMissing
                                    ? ""
                                    : sub.State.BackendUrl.Trim();
                                if (srv.Length == 0 && File.Exists(pendServerFile))
                                {
                                    try { srv = File.ReadAllText(pendServerFile).Trim(); } catch { }
                                }
                                if (srv.Length == 0)
                                    srv = (txtSubUrl != null && txtSubUrl.Text.Trim().Length > 0) ? txtSubUrl.Text.Trim() : DefaultLicenceUrl;
                                // This return ends the whole method, so the Spotify step does not
                                // run on this start.
                                if (!sub.EnsureIdentity(srv, out subFailure)) { SetBarStatus(StateMessage(subFailure)); return; }
                                try
                                {
                                    Func<Task<SubscriptionClient.Reply>> exchange = () => SubscriptionClient.Activate(sub.State, key);
                                    // Activation runs on a thread-pool thread so the network call
                                    // does not block the form. When this method was called from
                                    // the UI thread, the await resumes there, so the form updates
                                    // below happen on that thread.
                                    SubscriptionClient.Reply r = await Task.Run(exchange);
                                    if (r.Ok)
                                    {
                                            // The activation token belongs to
                                            // the saved server URL and device
                                            // ID. Persist that trio together;
                                            // never leave a new token beside an
                                            // old URL/device pair.
                                            if (!sub.Save(out subFailure))
                                            {
                                                // Returning before the deletes keeps both pending
                                                // files, so activation is attempted again next
                                                // start.
                                                SetBarStatus(ResultSaveMessage(subFailure));
                                                return;
                                            }
                                            // Whether the key was saved decides both the text
                                            // PendingKeyForDisplay gives the key box and which
                                            // success message is shown.
                                            bool keyPersisted = SaveSubForm(key);
                                            string displayedKey = SubscriptionFormStore.PendingKeyForDisplay(keyPersisted, key);
                                            if (txtSubKey != null) txtSubKey.Text = displayedKey;
                                            RefreshSubscriptionView();
                                            SetBarStatus(WithFolderWarning(sub, keyPersisted ? "Access code activated. Cloud answers are on for this computer." : "Access code activated. Your licence key or email could not be saved. The unsaved details are still shown here; try again before closing the app."));
                                            // The deletes happen only after the state save
                                            // succeeded, and their failures are ignored. A
                                            // leftover key file would reach the token-present
                                            // branch next start and be deleted there.
                                            try { File.Delete(pendKeyFile); } catch { }
                                            try { File.Delete(pendServerFile); } catch { }
                                    }
                                    else
                                    {
                                        // A rejected code keeps both pending files, so it is tried
                                        // again next start.
                                        SetBarStatus("The access code was not accepted: " + (r.Message.Length > 0 ? r.Message : "check it and try again in the Subscription tab."));
                                    }
                                }
                                catch { SetBarStatus("Could not reach the licence server. The code is saved - activate it in the Subscription tab when you are online."); }
                            }
                            else
                            {
                                try { File.Delete(pendKeyFile); } catch { }
                            }
                            }
                            }
                        }
                    }
                    string pendSp = PendingFile("pending-spotify.txt");
                    if (File.Exists(pendSp))
                    {
                        string spValue = "";
                        bool pendingReadOk = TryReadPendingText(pendSp, out spValue);
                        string id = spValue.Trim();
                        if (!pendingReadOk)
                            { SetBarStatus("The Spotify Client ID from setup could not be read. It will be tried again next time."); }
                        else if (id.Length == 0)
                            { SetBarStatus("The Spotify Client ID from setup was empty. It will be tried again next time."); }
                        else
                        {
                            // As with Twitch, the path and ID are kept in fields. The text box is
                            // filled only when it is empty, so an ID the user already entered is
                            // never overwritten.
                            pendingSpotifyFile = pendSp;
                            pendingSpotifyClientId = id;
                            if (txtSpotifyClient != null && txtSpotifyClient.Text.Trim().Length == 0)
                            {
                                txtSpotifyClient.Text = id;
                                SetBarStatus("Spotify Client ID filled in. Open Connections to press Connect Spotify.");
                            }
                        }
                    }
                    }
                    catch { }
                }
        }
    }
