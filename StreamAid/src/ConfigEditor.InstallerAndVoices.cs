using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

internal partial class ConfigEditor : Form {

    // The new build carries a signed installer, so hand off to it.
    private void OfferInstaller(UpdateInfo info, string baseUrl, string why) {
        if (installerRunning || updateRunning) return;
        SignedInstaller inst = info.Installer;
        if (inst == null) {
            // Older release with no installer attached: offer the download page instead.
            bool open = UiDialog.Confirm(this, "Installer needed",
                "Version " + info.Version + " is available, but " + why + ".\r\n\r\nThis release does not carry a signed installer download. Open the Stream Aid download page?",
                "Yes", "No");
            if (open) OpenDownloadPage();
            return;
        }
        string size = Math.Max(1L, inst.Size / 1024L) + " KB";
        bool go = UiDialog.Confirm(this, "Installer needed",
            "Version " + info.Version + " is available, but " + why + ".\r\n\r\n" +
            "Download and run the Stream Aid installer now? (" + size + ")\r\n\r\n" +
            "It keeps your settings, licence and Twitch sign-in. The download is checked against the signed release before it runs.",
            "Yes", "No");
        if (go) InstallFromSignedInstaller(info, baseUrl);
    }

    private void OpenDownloadPage() {
        try { Process.Start(UpdateInstallerPolicy.DownloadPage); }
        catch (Exception ex) { MessageBox.Show(this, "Could not open the download page: " + ex.Message, "Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void InstallFromSignedInstaller(UpdateInfo info, string baseUrl) {
        SignedInstaller inst = info.Installer;
        if (inst == null) return;
        string url; string urlNote;
        if (!UpdateInstallerPolicy.TryResolveUrl(baseUrl, inst.Url, out url, out urlNote)) {
            MessageBox.Show(this, urlNote + "\r\n\r\nThe installer was not downloaded.", "Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string folder = UpdateInstallerPolicy.NewTempDir();
        string zip = Path.Combine(folder, "StreamAidSetup.zip");
        string unpacked = Path.Combine(folder, "payload");

        installerRunning = true;
        Form dlg = new Form();
        dlg.Text = "Downloading the installer";
        dlg.Width = 430; dlg.Height = 160;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.ControlBox = false; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
        dlg.BackColor = Theme.Bg; dlg.Font = Theme.BodyMain;
        dlg.ShowInTaskbar = false;
        Label title = new Label();
        title.Left = 20; title.Top = 18; title.Width = 390; title.Height = 24;
        title.Font = Theme.Section; title.ForeColor = Theme.Text; title.UseMnemonic = false;
        title.Text = "Downloading the installer...";
        dlg.Controls.Add(title);
        ProgressBar bar = new ProgressBar();
        bar.Left = 20; bar.Top = 52; bar.Width = 390; bar.Height = 18;
        dlg.Controls.Add(bar);
        Label sub = new Label();
        sub.Left = 20; sub.Top = 82; sub.Width = 390; sub.Height = 40;
        sub.ForeColor = Theme.Muted; sub.Font = Theme.HelperMain;
        sub.Text = "The file is checked against the signed release before it is run.";
        dlg.Controls.Add(sub);
        SetBarStatus("Downloading the installer...");

        ThreadPool.QueueUserWorkItem(delegate {
            string failure = null;
            int verified = -1;        // 0 = mismatch, 1 = matched, -1 = could not check
            try {
                WebClient wc = new WebClient();
                wc.Headers.Add("User-Agent", "StreamAid-Installer/" + Product.Version);
                wc.DownloadFile(url, zip);
                using (WebClient cs = new WebClient()) {
                    string[] lines = cs.DownloadString(baseUrl + "/checksums.txt").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    string sha = null;
                    bool found = false;
                    for (int i = 0; i < lines.Length; i++) {
                        string[] tok = lines[i].Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tok.Length >= 2 && IsInstallerAsset(tok[tok.Length - 1])) { sha = tok[0]; found = true; break; }
                    }
                    if (found) {
                        using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
                        using (FileStream fs = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            string actual = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
                            verified = string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase) && string.Equals(actual, inst.Sha256, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                            if (verified == 0) failure = "The downloaded installer does not match the signed release, so it was not run.";
                        }
                    }
                }
                if (failure == null && verified != 1)
                    failure = "The downloaded installer could not be checked against the signed release, so it was not run.";
                if (failure == null) {
                    ZipFile.ExtractToDirectory(zip, unpacked);
                    string msi = Path.Combine(unpacked, UpdateInstallerPolicy.AssetName);
                    string exe = Path.Combine(unpacked, UpdateInstallerPolicy.ExeName);
                    string inner = File.Exists(msi) ? msi : (File.Exists(exe) ? exe : null);
                    if (inner == null || new FileInfo(inner).Length <= 0) {
                        failure = "The download did not contain an installer.";
                    } else {
                        UpdateInstallerPolicy.LaunchInner(inner);
                    }
                }
            } catch (Exception ex) {
                failure = ex.Message;
            }
            if (failure != null) {
                try { Directory.Delete(folder, true); } catch { }
            }
            Invoke((MethodInvoker)delegate {
                try {
                    dlg.Close();
                } catch {
                }
                if (failure != null) {
                    installerRunning = false;
                    string message = "The installer could not be started: " + failure +
                        "\r\n\r\nThe HTTPS download page is open if you want to install it yourself.";
                    try { OpenDownloadPage(); } catch { }
                    MessageBox.Show(this, message, "Installer",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else {
                Application.Exit();
                }
            });
        });
        dlg.ShowDialog(this);
    }

        // ---------- piper neural voices (opt-in speech upgrade) ----------

        // The file that holds the answer voice choice.
        private static string VoicePath(string dataFolder) {
            string data = Environment.ExpandEnvironmentVariables((dataFolder ?? "").Trim());
            if (data.Length == 0)
                data = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            return Path.Combine(data, "voice.txt");
        }

        private static string ReadVoiceFile(string dataFolder) {
            try {
                string p = VoicePath(dataFolder);
                return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
            } catch { return ""; }
        }

        // No BOM; an empty choice is written as "random".
        private static void WriteVoiceFile(string dataFolder, string voice) {
            try {
                string p = VoicePath(dataFolder);
                string dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(p, ((voice ?? "").Trim().Length == 0 ? "random" : voice.Trim()) + Environment.NewLine,
                    new UTF8Encoding(false));
            } catch { }
        }

        private static string ViewerVoicePath(string dataFolder) {
            string data = Environment.ExpandEnvironmentVariables((dataFolder ?? "").Trim());
            if (data.Length == 0)
                data = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
            return Path.Combine(data, "viewer-voice.txt");
        }

        private static string ReadViewerVoiceFile(string dataFolder) {
            try { string p = ViewerVoicePath(dataFolder); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; }
            catch { return ""; }
        }

        private static void WriteViewerVoiceFile(string dataFolder, string voice) {
            try {
                string p = ViewerVoicePath(dataFolder); string dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(p, (voice ?? "").Trim() + Environment.NewLine, new UTF8Encoding(false));
            } catch { }
        }

        internal static List<string> InstalledVoices() {
            List<string> names = new List<string>();
            object voice = null;
            try {
                Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (t == null) return names;
                voice = Activator.CreateInstance(t);
                object tokens = t.InvokeMember("GetVoices", System.Reflection.BindingFlags.InvokeMethod, null, voice, new object[] { "", "" });
                Type col = tokens.GetType();           // ISpeechObjectTokens
                int count = Convert.ToInt32(col.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, tokens, null));
                for (int i = 0; i < count; i++) {
                    object tok = col.InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, tokens, new object[] { i });
                    string desc = Convert.ToString(tok.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, tok, null));
                    if (!string.IsNullOrEmpty(desc) && !names.Contains(desc)) names.Add(desc);
                }
            } catch { }
            finally {
                try { if (voice != null && Marshal.IsComObject(voice)) Marshal.ReleaseComObject(voice); } catch { }
            }
            return names;
        }

        private void VoiceSelectionChanged() {
            if (voiceSyncing || cmbVoice == null) return;
            ScheduleAutoSave();
            string selected = SelectedVoice();
            PiperVoiceInfo pv = PiperVoiceCatalog.Find(selected);
            if (pv == null) {           // a Windows voice needs no setup
                SaveVoiceChoice();
                SetPiperStatus("Answer voice: Windows voice, available immediately.", false, 0);
                UpdateViewerTtsStatus();
            } else if (PiperVoiceStore.VoiceReady(DataFolderNow(), pv)) {
                SaveVoiceChoice();
                SetPiperStatus("Answer voice cached and offline-ready.", false, 100);
                UpdateViewerTtsStatus();
            } else {
                BeginPiperDownload(pv, false, false);
            }
        }

        private void ViewerVoiceSelectionChanged() {
            if (voiceSyncing || cmbViewerVoice == null) return;
            ScheduleAutoSave();
            if (cmbViewerVoice.SelectedIndex <= 0) { WriteViewerVoiceFile(DataFolderNow(), ""); SetPiperStatus("Viewer TTS uses the answer voice.", false, 0); UpdateViewerTtsStatus(); return; }
            string selected = SelectedViewerVoice();
            PiperVoiceInfo pv = PiperVoiceCatalog.Find(selected);
            if (pv == null) { SaveViewerVoiceChoice(); SetPiperStatus("Viewer TTS voice: Windows voice, available immediately.", false, 0); UpdateViewerTtsStatus(); }
            else if (PiperVoiceStore.VoiceReady(DataFolderNow(), pv)) { SaveViewerVoiceChoice(); SetPiperStatus("Viewer TTS Piper voice cached and offline-ready.", false, 100); UpdateViewerTtsStatus(); }
            else BeginPiperDownload(pv, false, true);
        }

        private void TestSelectedVoice() {
            string selected = SelectedVoice(); LastVoiceTest = "answers:" + selected;
            PiperVoiceInfo pv = PiperVoiceCatalog.Find(selected);
            if (pv == null)
                SpeakSample(selected, tbTtsRate != null ? tbTtsRate.Value : 0, tbTtsVolume != null ? tbTtsVolume.Value : 100, SelectedOutput());
            else if (PiperVoiceStore.VoiceReady(DataFolderNow(), pv)) SpeakPiperSample(pv, "answers");
            else BeginPiperDownload(pv, true, false);
        }

        private void TestSelectedViewerVoice() {
            string selected = SelectedViewerVoice(); LastVoiceTest = "viewer:" + selected;
            PiperVoiceInfo pv = PiperVoiceCatalog.Find(selected);
            if (pv == null) SpeakSample(selected, tbTtsRate != null ? tbTtsRate.Value : 0, tbTtsVolume != null ? tbTtsVolume.Value : 100, SelectedOutput());
            else if (PiperVoiceStore.VoiceReady(DataFolderNow(), pv)) SpeakPiperSample(pv, "viewer");
            else BeginPiperDownload(pv, true, true);
        }

        private void SpeakPiperSample(PiperVoiceInfo pv, string slot) {
            // Take the rate and Data folder now, so the sample uses the same model path the app will.
            int rate = tbTtsRate != null ? tbTtsRate.Value : 0;
            string dir = DataFolderNow();
            new Thread(delegate() {
                string gateFailure;
                string model = PiperVoiceStore.LaunchPath(dir, pv, out gateFailure);
                if (model == null) { Invoke((MethodInvoker)delegate {
                    SetPiperStatus(pv.Display + " is not launched: " + gateFailure, false, 0);
                }); return; }
                string failure = PiperSpeech.Speak(dir, model, "Sample " + pv.Display + ". This is the voice Stream Aid uses to answer chat.", rate, slot);
                if (string.IsNullOrEmpty(failure)) return;      // sample played
                Invoke((MethodInvoker)delegate {
                    SetPiperStatus("Sample failed: " + failure + " Each download points at a specific Piper release and is checked with SHA256.", false, 0);
                });
            }) { IsBackground = true }.Start();
        }

        // Shows the Piper status line; the progress bar and Cancel button show only while busy.
        private void SetPiperStatus(string text, bool busy, int percent) {
            try {
                if (lblPiperStatus != null && !lblPiperStatus.IsDisposed) lblPiperStatus.Text = text;
                if (piperProgress != null && !piperProgress.IsDisposed) {
                    piperProgress.Visible = busy;
                    if (percent >= 0) piperProgress.Value = Math.Max(0, Math.Min(100, percent));
                }
                if (btnPiperCancel != null && !btnPiperCancel.IsDisposed) btnPiperCancel.Visible = busy;
            } catch { }
        }

        // Download the chosen voice in the background, showing progress in the Settings window.
        private void BeginPiperDownload(PiperVoiceInfo pv, bool speakAfter, bool forViewer) {
            if (pv == null) return;
            if (piperDownloadThread != null && piperDownloadThread.IsAlive) {
                piperCancel = true;    // cancel the running download
                SetPiperStatus("Cancelling the previous Piper download...", true, 0);
                return;
            }
            piperCancel = false;
            piperDownloading = pv.Display;
            SetPiperStatus("Downloading " + (forViewer ? "viewer TTS " : "answer ") + pv.Display + " (one time)...", true, 0);
            string dir = DataFolderNow();
            piperDownloadThread = new Thread(delegate() {
                string sha; string gateFailure; long cached;
                bool ok = PiperVoiceStore.EnsureVoice(dir, pv, delegate(string what, int pct) {
                    string line = "Downloading " + (forViewer ? "viewer TTS " : "answer ") + pv.Display + ": " + what + (pct >= 0 ? " " + pct + "%" : "") + ".";
                    Invoke((MethodInvoker)delegate { SetPiperStatus(line, true, PiperVoiceStore.OverallPercent(what, pct)); });
                }, delegate() { return piperCancel; }, true, out sha, out gateFailure, out cached);
                Invoke((MethodInvoker)delegate {
                    if (ok) {
                        SetPiperStatus((forViewer ? "Viewer TTS voice" : "Answer voice") + " ready. " + pv.Display + " can answer with no internet connection.", false, 100);
                        SavePiperChoice(dir, pv, forViewer);
                        if (speakAfter) SpeakPiperSample(pv, forViewer ? "viewer" : "answers");
                    } else if (piperCancel) {
                        SetPiperStatus("Download cancelled. Nothing changed, and the Windows voice still works.", false, 0);
                    } else {
                        SetPiperStatus((forViewer ? "Viewer TTS voice" : "Answer voice") + " not installed. " + pv.Display + ": " + gateFailure + " Check the internet connection and try again; Piper is not launched until its exact files pass SHA256.", false, 0);
                    }
                });
            });
            piperDownloadThread.IsBackground = true;
            piperDownloadThread.Start();
        }

        // ---------- multi-voice picker ----------

        // Refill the answer and viewer voice pickers from the discovered voices. Keeps the
        // selection when the chosen voice is still installed.
        internal void LoadVoiceChoices() {
            if (cmbVoice == null) return;
            voiceSyncing = true;
            try {
                string keepName = cmbVoice.SelectedItem == null ? "" : Convert.ToString(cmbVoice.SelectedItem);
                string keepViewer = cmbViewerVoice == null || cmbViewerVoice.SelectedItem == null ? "" : Convert.ToString(cmbViewerVoice.SelectedItem);
                int windowsCount = 0;
                foreach (VoiceDescriptor v in VoiceRegistry.All()) if (v.EngineId == "windows") windowsCount++;

                FillVoiceCombo(cmbVoice, keepName, false);
                if (cmbViewerVoice != null) FillVoiceCombo(cmbViewerVoice, keepViewer, true);

                if (lblVoiceCount != null) lblVoiceCount.Text =
                    "Windows SAPI voices: " + windowsCount + " + Random. Piper on-demand: " +
                    PiperVoiceCatalog.Voices.Length + " US/UK voices; AU is not available yet. One voice can be used for both. " +
                    "Piper keeps up to two voices loaded and unloads them after 10 idle minutes; the first message after that is slower.";
            } finally { voiceSyncing = false; }
            UpdateViewerTtsStatus();
        }

        // Fill an answer/viewer-TTS combo box from the voice registry.
        private void FillVoiceCombo(ComboBox combo, string selected, bool viewer) {
            combo.BeginUpdate();
            try {
                combo.Items.Clear();
                if (viewer) combo.Items.Add(SameVoiceLabel);
                combo.Items.Add(RandomVoiceLabel);
                foreach (VoiceDescriptor v in VoiceRegistry.All()) combo.Items.Add(v.Display);
                int idx = 0;                           // nothing saved / not installed -> first entry
                string name = VoiceRegistry.DisplayForId(selected);
                if (!string.IsNullOrEmpty(name)) { int i = combo.Items.IndexOf(name); if (i >= 0) idx = i; }
                combo.SelectedIndex = idx;
            } finally { combo.EndUpdate(); }
        }

        // ---------- speech tuning ----------

        private static string ShortVoiceName(string voice) {
            string v = (voice ?? "").Trim();
            if (v.Length == 0 || v.Equals("random", StringComparison.OrdinalIgnoreCase)) return "Random Windows voice";
            // The installed names are long ("Microsoft Mark - English (United States)").
            if (v.StartsWith("Piper - ", StringComparison.OrdinalIgnoreCase)) v = "Piper " + v.Substring(8);
            if (v.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) v = v.Substring(10);
            int cut = v.IndexOf(" - English", StringComparison.OrdinalIgnoreCase);
            if (cut > 0) v = v.Substring(0, cut);
            return v;
        }

        internal static string RateWord(int rate) {
            if (rate <= -4) return "Much slower";
            if (rate <= -2) return "Slower";
            if (rate < 0) return "A little slower";
            if (rate == 0) return "Normal";
            if (rate < 2) return "A little faster";
            if (rate < 4) return "Faster";
            return "Much faster";
        }

        // ---------- which outputs this PC can play to ----------

        internal static List<string> AudioOutputs() {
            List<string> names = new List<string>();
            try {
                Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (t == null) return names;
                object voice = Activator.CreateInstance(t);
                object tokens = t.InvokeMember("GetAudioOutputs", System.Reflection.BindingFlags.InvokeMethod, null, voice, new object[] { "", "" });
                Type col = tokens.GetType();
                int n = Convert.ToInt32(col.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, tokens, null));
                for (int i = 0; i < n; i++) {
                    object tok = col.InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, tokens, new object[] { i });
                    string desc = Convert.ToString(tok.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, tok, null));
                    // Several drivers register the same device more than once, so the
                    // picker would list the same output two or three times.
                    if (!string.IsNullOrEmpty(desc) && !names.Contains(desc)) names.Add(desc);
                }
            } catch { }
            return names;
        }

        // Point the SAPI voice at a voice by its name. An empty name means
        // "leave the voice alone".
        private static bool SelectVoice(Type spType, object sp, string want) {
            if (string.IsNullOrEmpty(want)) return false;
            try {
                object tokens = spType.InvokeMember("GetVoices", System.Reflection.BindingFlags.InvokeMethod, null, sp, new object[] { "", "" });
                Type col = tokens.GetType();
                int n = Convert.ToInt32(col.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, tokens, null));
                // First an exact match, then one whose name contains the wanted text.
                for (int pass = 0; pass < 2; pass++)
                    for (int i = 0; i < n; i++) {
                        object tok = col.InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, tokens, new object[] { i });
                        string desc = Convert.ToString(tok.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, tok, null)) ?? "";
                        bool match = pass == 0 ? string.Equals(desc, want, StringComparison.OrdinalIgnoreCase)
                                               : desc.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (match) {
                            spType.InvokeMember("Voice", System.Reflection.BindingFlags.SetProperty, null, sp, new object[] { tok });
                            return true;
                        }
                    }
            } catch { }
            return false;
        }

        // Select the first output whose description contains the wanted text.
        // With no match the system default output is left alone.
        private static bool SelectOutput(Type spType, object sp, string want) {
            try {
                object tokens = spType.InvokeMember("GetAudioOutputs", System.Reflection.BindingFlags.InvokeMethod, null, sp, new object[] { "", "" });
                Type col = tokens.GetType();
                int n = Convert.ToInt32(col.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, tokens, null));
                for (int i = 0; i < n; i++) {
                    object tok = col.InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, tokens, new object[] { i });
                    string desc = Convert.ToString(tok.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, tok, null)) ?? "";
                    if (desc.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) {
                        spType.InvokeMember("AudioOutput", System.Reflection.BindingFlags.SetProperty, null, sp, new object[] { tok });
                        return true;
                    }
                }
            } catch { }
            return false;
        }

        // Speak a sample through SAPI so you can hear an answer voice before saving.
        // Voice alone uses the Windows defaults.
        internal static void SpeakSample(string voice) { SpeakSample(voice, 0, 100, ""); }

        // With rate and volume it mirrors the pool: rate is clamped to the SAPI range,
        // volume to 0-100. A given text is spoken in place of the sample line.
        internal static void SpeakSample(string voice, int rate, int volume, string output, string text = "Sample. This is the voice Stream Aid uses to answer chat.") {
            new Thread(delegate() {
                object sp = null;
                try {
                    Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                    if (t == null) {
                        MessageBox.Show("This PC has no SAPI speech to play a sample through.", "Voice", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                    }
                    sp = Activator.CreateInstance(t);
                    SelectOutput(t, sp, output ?? "");
                    SelectVoice(t, sp, voice);
                    t.InvokeMember("Rate", System.Reflection.BindingFlags.SetProperty, null, sp, new object[] { ClampRate(rate) });
                    t.InvokeMember("Volume", System.Reflection.BindingFlags.SetProperty, null, sp, new object[] { ClampVolume(volume) });
                    t.InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, sp, new object[] { text });
                } catch (Exception e) {
                    MessageBox.Show("Could not play that voice: " + e.Message, "Voice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }) { IsBackground = true }.Start();
        }
#if REPEATED_COPIES // Unwired named copies of the constructor's lambdas (ConfigEditor.Constructor.cs); the lambdas are the built copy.

    private void OnOpenConfigClick(object s, EventArgs e) { OpenConfig(); }
    private void OnSaveClick(object s, EventArgs e) { SaveConfig(false); }
    private void OnSaveAsClick(object s, EventArgs e) { SaveConfigAs(); }
    private void OnExitClick(object s, EventArgs e) { Close(); }
    private void OnHealthCheckClick(object s, EventArgs e) { ShowChecklist(); }
    private void OnHowToUseClick(object s, EventArgs e) { ShowHelp(); }
    private void OnGuidesClick(object s, EventArgs e) { ShowGuides(); }
    private void OnAiSetupClick(object s, EventArgs e) { ShowAiSetupWindow(); }
    private void OnWhatsNewClick(object s, EventArgs e) { ShowWhatsNew(); }
    private void OnCheckForUpdatesClick(object s, EventArgs e) { CheckForUpdates(); }
    private void OnSendFeedbackClick(object s, EventArgs e) { SendFeedback(); }
    private void OnCreateDesktopShortcutClick(object s, EventArgs e) { CreateDesktopShortcut(); }
    private void OnUninstallClick(object s, EventArgs e) { UninstallStreamAid(); }
    private void OnPageClientSizeChanged(object s, EventArgs e) {
        TabPage page = (TabPage)s;
        if (page.Text == "Settings") RequestSettingsLayout(); else RequestFitTab(page);
    }
    private void OnShownRestoreWindow(object s, EventArgs e) {
        if (UiTest) {
            this.MinimumSize = new Size(900, 560);
            bool open = ReadTestChatPreference();
            split.Panel2Collapsed = !open;
            if (testPanel != null) testPanel.Visible = open;
            if (footerBar != null) footerBar.Visible = split.Panel2Collapsed;
            UpdateDashboardChatButton();
            UpdateTestChatButton();
            BeginInvoke((MethodInvoker)delegate { FitSettingsSection(); });
        } else {
            Dictionary<string, object> ui = ReadAppSettings();
            int savedWidth = ToInt(ui.ContainsKey("windowWidth") ? ui["windowWidth"] : null, 0);
            int savedHeight = ToInt(ui.ContainsKey("windowHeight") ? ui["windowHeight"] : null, 0);
            bool open = ReadTestChatPreference();
            this.MinimumSize = new Size(900, 560);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            if (savedWidth >= 900 && savedHeight >= 560) {
                this.Width = Math.Min(savedWidth, wa.Width);
                this.Height = Math.Min(savedHeight, wa.Height);
            } else {
                // No saved size: keep the designed size, clamped to the screen.
                this.Width = Math.Min(this.Width, wa.Width);
                this.Height = Math.Min(this.Height, wa.Height);
            }
            this.Left = wa.Left + Math.Max(0, (wa.Width - this.Width) / 2);
            this.Top = wa.Top + Math.Max(0, (wa.Height - this.Height) / 2);
            chatHeight = Theme.DrawerHeight;
            split.Panel2Collapsed = !open;
            if (testPanel != null) testPanel.Visible = open;
            split.Panel2MinSize = Theme.DrawerHeight;
            if (footerBar != null) footerBar.Visible = split.Panel2Collapsed;
            if (open) split.SplitterDistance = Math.Max(ConfigEditor.SettingsFieldX, split.Height - chatHeight);
            if (open && tabs.SelectedTab == dashboardTab) SetDashboardChatCompact(true, true);
            UpdateDashboardChatButton();
            UpdateTestChatButton();
            UpdateMinimumWindow();
            BeginInvoke((MethodInvoker)delegate {
                try {
                    if (footerBar != null) { footerBar.Visible = split.Panel2Collapsed; }
                    if (!split.Panel2Collapsed) { split.SplitterDistance = Math.Max(ConfigEditor.SettingsFieldX, split.Height - (dashboardChatCompact ? Theme.DashboardChatHeight : chatHeight)); FitDrawerHeight(); }
                } catch { }
            });
            BeginInvoke((MethodInvoker)delegate { FitSettingsSection(); });
        }
    }
    private void OnShownStartHealth(object s, EventArgs e) { StartHealth(); }
    private void OnShownStartNowPlayingWatch(object s, EventArgs e) { StartNowPlayingWatch(); }
    private void OnShownStartOverlayServer(object s, EventArgs e) { StartOverlayServer(); }
    private void OnShownOpenClip(object s, EventArgs e) {
        if (OpenClipOnStart.Length == 0) return;
        string openClip = OpenClipOnStart; OpenClipOnStart = "";
        BeginInvoke((MethodInvoker)delegate { StartClipEditorLoad(openClip); });
    }
    private void OnShownWarmUpOllama(object s, EventArgs e) { if (LocalFallbackPolicy.ShouldWarmAtStartup(LocalFallbackModeValue(), chkOllamaOn != null && chkOllamaOn.Checked)) WarmUpOllama(); }
    private void OnShownStartLiveTimer(object s, EventArgs e) { if (!UiTest && LocalFallbackPolicy.ShouldWarmAtStartup(LocalFallbackModeValue(), chkOllamaOn != null && chkOllamaOn.Checked)) liveTimer.Start(); }
    private void OnShownStartTwitchChat(object s, EventArgs e) { StartTwitchChat(); }
    private void OnResizeFitTab(object s, EventArgs e) {
        if (tabs != null && tabs.SelectedTab != null) RequestFitTab(tabs.SelectedTab);
    }
    private void OnResizeBeginPauseLayout(object s, EventArgs e) {
        settingsResizing = true; BeginQuestionsResize();
        if (settingsLayoutTimer != null) settingsLayoutTimer.Stop();
    }
    private void OnResizeUpdateTaskbar(object s, EventArgs e) {
        TaskbarState.Apply(this, RailStatusLevel("Health"));
    }
    private void OnResizeEndFitTab(object s, EventArgs e) {
        settingsResizing = false; EndQuestionsResize();
        if (tabs == null || tabs.SelectedTab == null) return;
        RequestFitTab(tabs.SelectedTab);
    }
    private void OnClosingWarnUnsavedLicence(object s, FormClosingEventArgs e) {
        if (e.Cancel) return;
        if (SaveSubForm(null)) return;
        bool silent = SuppressCloseWarning || e.CloseReason == CloseReason.WindowsShutDown ||
                      e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.ApplicationExitCall;
        if (silent) return;
        ShowFormSaveWarning();
        if (!UiDialog.Confirm(this,
            "Stream Aid",
            "Your licence key or email could not be saved. The unsaved details are still shown here; try again before closing the app.\r\n\r\nClose Stream Aid anyway?",
            "OK", "Cancel")) e.Cancel = true;
    }
    private void OnClosingSaveWindowState(object s, FormClosingEventArgs e) { SaveWindowState(); }
    private void OnClosingSaveConfig(object s, FormClosingEventArgs e) {
        try { if (!e.Cancel) SaveConfig(true); } catch { }
    }
    private void OnClosingWarnLiveChat(object s, FormClosingEventArgs e) {
        try {
            if (e.Cancel || SuppressCloseWarning) return;
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall) return;
            if (!ChatLinkIsLive()) return;
            if (!UiDialog.Confirm(this,
                "Stream Aid is answering chat",
                "Stream Aid is answering your chat right now.\n\nIf you close it, replies stop until you open it again.\n\nClose it anyway?",
                "Yes", "No")) e.Cancel = true;
        } catch { }
    }
#endif
}
