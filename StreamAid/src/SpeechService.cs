/*
 * Reads text aloud through one of three engines chosen per line: a voice handled by
 * PiperVoiceStore, a local HTTP server started on demand whose WAV reply is played, or a Windows
 * SAPI voice driven by late-bound COM calls. Speak filters and clips the text, then hands it to
 * SpeakBlocking on a background thread. SpeakBlocking picks the voice, falls through Piper to the
 * server or SAPI, and clamps rate and volume. SAPI tokens are resolved once per settings
 * combination and cached, while each line gets a fresh SpVoice that is shared with ViewerTtsWorker
 * while it speaks. Config must be assigned before use.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Media;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices.Expando;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;

/// <summary>TTS engines, toggles, and the Kokoro sidecar.</summary>

internal static class SpeechService {

    /// <summary>
    /// Holds the result of one ResolveSapi call: the COM type plus the tokens and descriptions that
    /// were actually picked, reused for every line whose settings produce the same Key.
    /// </summary>
    private sealed class SapiSelection {
        internal string Key;
        internal Type SpType;
        internal object VoiceToken;
        internal object AudioToken;
        internal string VoiceDescription;
        internal string OutputDescription;
        internal string Notice;
        internal bool NoticeLogged;
    }

    internal static Func<CPHInline.Cfg> Config;

    /// <summary>
    /// Calls Config on every access, so changes to the returned settings take effect on the next
    /// read.
    /// </summary>
    private static CPHInline.Cfg C { get { return Config(); } }

    // ---- toggles ----
    internal static bool TtsEnabled() {
        // Speech is off only when TtsOn is false or the flag file says off; a missing file or any
        // error means on. Example: a file holding " OFF" plus a newline trims and lowercases to
        // "off" and turns speech off.
        try {
            var c = C;
            if (!c.TtsOn) return false;
            if (!File.Exists(c.TtsFlag)) return true;
            return File.ReadAllText(c.TtsFlag).Trim().ToLowerInvariant() != "off";
        } catch { return true; }
    }

    // ---- voice pool ----
    private static readonly string[] VoicePool = new[]{"david","zira","kokoro"};
    private static readonly Random VoiceRng = new Random();

    /// <summary>
    /// Maps older stored prefixes to current names: "Windows: Voice A" drops its nine-character
    /// prefix and becomes "Voice A", and "Piper: x" becomes "Piper - x".
    /// </summary>
    internal static string NormalizeStoredVoice(string v) {
        if (string.IsNullOrEmpty(v)) return "";
        v = v.Trim();
        if (v.StartsWith("Windows: ", StringComparison.OrdinalIgnoreCase)) return v.Substring(9);
        if (v.StartsWith("Piper: ", StringComparison.OrdinalIgnoreCase)) return "Piper - " + v.Substring(7);
        return v;
    }

    /// <summary>
    /// Returns an empty string for a missing file, blank content, "random" in any letter case, or a
    /// read error; SpeakBlocking then lets ResolveSapi pick a random installed voice.
    /// </summary>
    internal static string VoiceChoice() {
        try {
            var p = C.VoiceFlag;
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) {
                var v = NormalizeStoredVoice(File.ReadAllText(p));
                if (v.Length > 0 && !v.Equals("random", StringComparison.OrdinalIgnoreCase)) return v;
            }
        } catch { }
        return "";
    }

    /// <summary>
    /// Reads viewer-voice.txt next to the voice flag file first, and falls back to VoiceChoice when
    /// that file is missing, blank or unreadable.
    /// </summary>
    internal static string ViewerVoiceChoice() {
        try {
            var p = C.VoiceFlag;
            if (!string.IsNullOrEmpty(p)) {
                var viewer = Path.Combine(Path.GetDirectoryName(p) ?? "", "viewer-voice.txt");
                if (File.Exists(viewer)) {
                    var v = NormalizeStoredVoice(File.ReadAllText(viewer));
                    if (v.Length > 0) return v;
                }
            }
        } catch { }
        return VoiceChoice();
    }

    private static readonly object SapiCacheLock = new object();
    private static SapiSelection SapiCache;

    /// <summary>
    /// Looks for an exact, case-insensitive description match among all voices before it accepts a
    /// substring match. So want "David" prefers a voice described exactly that way, and otherwise
    /// takes the first voice whose description contains it. Any COM error returns false and leaves
    /// the current voice in place.
    /// </summary>
    internal static bool SelectSapiVoice(Type spType, object sp, string want) {
        if (string.IsNullOrEmpty(want)) return false;
        try {
            var coll = spType.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, sp, new object[]{"", ""});
            var cType = coll.GetType();
            var count = Convert.ToInt32(cType.InvokeMember("Count", BindingFlags.GetProperty, null, coll, null));
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < count; i++) {
                    var token = cType.InvokeMember("Item", BindingFlags.InvokeMethod, null, coll, new object[]{i});
                    var desc = Convert.ToString(token.GetType().InvokeMember("GetDescription", BindingFlags.InvokeMethod, null, token, null)) ?? "";
                    var match = pass == 0
                        ? string.Equals(desc, want, StringComparison.OrdinalIgnoreCase)
                        : desc.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (match) {
                        spType.InvokeMember("Voice", BindingFlags.SetProperty, null, sp, new object[]{token});
                        return true;
                    }
                }
        } catch { }
        return false;
    }

    /// <summary>
    /// Uses a single pass with substring matching only; the first output whose description contains
    /// want is taken.
    /// </summary>
    internal static bool SelectAudioOutput(Type spType, object sp, string want) {
        if (string.IsNullOrEmpty(want)) return false;
        try {
            var coll = spType.InvokeMember("GetAudioOutputs", BindingFlags.InvokeMethod, null, sp, new object[]{"", ""});
            var cType = coll.GetType();
            var count = Convert.ToInt32(cType.InvokeMember("Count", BindingFlags.GetProperty, null, coll, null));
            for (int i = 0; i < count; i++) {
                var token = cType.InvokeMember("Item", BindingFlags.InvokeMethod, null, coll, new object[]{i});
                var desc = Convert.ToString(token.GetType().InvokeMember("GetDescription", BindingFlags.InvokeMethod, null, token, null)) ?? "";
                if (desc.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0) continue;
                spType.InvokeMember("AudioOutput", BindingFlags.SetProperty, null, sp, new object[]{token});
                return true;
            }
        } catch { }
        return false;
    }

    private static List<string> SapiVoices(Type spType, object sp) {
        var list = new List<string>();
        try {
            var coll = spType.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, sp, new object[]{"", ""});
            var cType = coll.GetType();
            var count = Convert.ToInt32(cType.InvokeMember("Count", BindingFlags.GetProperty, null, coll, null));
            for (int i = 0; i < count; i++) {
                var token = cType.InvokeMember("Item", BindingFlags.InvokeMethod, null, coll, new object[]{i});
                var desc = Convert.ToString(token.GetType().InvokeMember("GetDescription", BindingFlags.InvokeMethod, null, token, null));
                if (!string.IsNullOrEmpty(desc)) list.Add(desc);
            }
        } catch { }
        return list;
    }

    private static object SapiProperty(Type type, object obj, string name) {
        try { return type.InvokeMember(name, BindingFlags.GetProperty, null, obj, null); }
        catch { return null; }
    }

    private static string Description(object token) {
        if (token == null) return "";
        try { return Convert.ToString(token.GetType().InvokeMember("GetDescription", BindingFlags.InvokeMethod, null, token, null)) ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Used when a named output is missing; it sets index 0 on sp and returns its token. Null means
    /// there are no outputs or a COM call failed.
    /// </summary>
    private static object FirstAudioOutput(Type spType, object sp, out string description) {
        description = "";
        try {
            var coll = spType.InvokeMember("GetAudioOutputs", BindingFlags.InvokeMethod, null, sp, new object[]{"", ""});
            var cType = coll.GetType();
            var count = Convert.ToInt32(cType.InvokeMember("Count", BindingFlags.GetProperty, null, coll, null));
            if (count <= 0) return null;
            var token = cType.InvokeMember("Item", BindingFlags.InvokeMethod, null, coll, new object[]{0});
            description = Description(token);
            spType.InvokeMember("AudioOutput", BindingFlags.SetProperty, null, sp, new object[]{token});
            return token;
        } catch { return null; }
    }

    private static SapiSelection ResolveSapi(string voice, string output, int rate, int volume) {
        // Joins all inputs with a control character so that different settings cannot run together
        // into the same key; rate and volume are included, so changing either forces a fresh
        // resolve.
        var key = (voice ?? "") + "\u0001" + (output ?? "") + "\u0001" + rate + "\u0001" + volume;
        lock (SapiCacheLock) {
            if (SapiCache != null && SapiCache.Key == key) return SapiCache;
        }
        var spType = Type.GetTypeFromProgID("SAPI.SpVoice");
        if (spType == null) return null;
        var sp = Activator.CreateInstance(spType);
        var wantVoice = voice ?? "";
        // An empty voice picks a random installed voice; because the key holds the empty name,
        // that pick is reused until the settings change.
        if (wantVoice.Length == 0) {
            var voices = SapiVoices(spType, sp);
            if (voices.Count > 0) wantVoice = voices[VoiceRng.Next(voices.Count)];
        }
        var voiceSelected = SelectSapiVoice(spType, sp, wantVoice);
        // Falls back to any voice whose description contains "David"; if that also fails, the
        // engine default stays, and the token actually in use is read back below.
        if (!voiceSelected) SelectSapiVoice(spType, sp, "David");
        var voiceToken = SapiProperty(spType, sp, "Voice");
        var voiceDescription = Description(voiceToken);
        if (voiceDescription.Length == 0) voiceDescription = wantVoice;

        object audioToken = null;
        string outputDescription = "";
        string notice = "";
        // With no output configured, AudioToken stays null and each voice uses the system default
        // device.
        if (!string.IsNullOrEmpty(output)) {
            if (SelectAudioOutput(spType, sp, output)) {
                audioToken = SapiProperty(spType, sp, "AudioOutput");
                outputDescription = Description(audioToken);
            } else {
                audioToken = FirstAudioOutput(spType, sp, out outputDescription);
                // Example: output "Headset" with no matching device selects the first device and
                // sets a notice naming it, or "system default" when that device has no
                // description.
                notice = "TTS output '" + output + "' not found; using '" + (outputDescription.Length > 0 ? outputDescription : "system default") + "'.";
            }
        }

        var selection = new SapiSelection {
            Key = key,
            SpType = spType,
            VoiceToken = voiceToken,
            AudioToken = audioToken,
            VoiceDescription = voiceDescription,
            OutputDescription = outputDescription,
            Notice = notice
        };
        lock (SapiCacheLock) SapiCache = selection;
        return selection;
    }

    /// <summary>
    /// Builds a new SpVoice for every line; each property that fails to apply is skipped, leaving
    /// the engine default for it.
    /// </summary>
    private static object CreateSapiVoice(SapiSelection selection, int rate, int volume) {
        var voice = Activator.CreateInstance(selection.SpType);
        if (selection.VoiceToken != null) {
            try { selection.SpType.InvokeMember("Voice", BindingFlags.SetProperty, null, voice, new object[]{selection.VoiceToken}); }
            catch { }
        }
        if (selection.AudioToken != null) {
            try { selection.SpType.InvokeMember("AudioOutput", BindingFlags.SetProperty, null, voice, new object[]{selection.AudioToken}); }
            catch { }
        }
        try { selection.SpType.InvokeMember("Rate", BindingFlags.SetProperty, null, voice, new object[]{rate}); } catch { }
        try { selection.SpType.InvokeMember("Volume", BindingFlags.SetProperty, null, voice, new object[]{volume}); } catch { }
        return voice;
    }

    // ---- Kokoro sidecar ----
    private static readonly object KokoroStartLock = new object();

    /// <summary>
    /// Any response that HttpWebRequest does not treat as an error counts as up; error statuses,
    /// refused connections and the two-second timeout count as down.
    /// </summary>
    internal static bool KokoroServerUp() {
        try {
            var req = (HttpWebRequest)WebRequest.Create(C.KokoroServerUrl);
            req.Timeout = 2000;
            using (var resp = (HttpWebResponse)req.GetResponse()) {}
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Holding the lock through start-up and polling stops concurrent callers from launching
    /// several servers. After launching, it polls once a second for up to 120 seconds, then returns
    /// whether or not the server answered.
    /// </summary>
    internal static void EnsureKokoroServer() {
        lock (KokoroStartLock) {
            if (KokoroServerUp()) return;
            Process.Start(new ProcessStartInfo(C.KokoroPython, "\"" + C.KokoroServerScript + "\"") {
                UseShellExecute = false, CreateNoWindow = true
            });
            for (int i=0;i<120;i++) { Thread.Sleep(1000); if (KokoroServerUp()) return; }
        }
    }

    internal static void SpeakKokoro(CPHInline bot, string t) {
        try {
            EnsureKokoroServer();
            var bytes = new UTF8Encoding(false).GetBytes(t);
            // The path is appended directly, so KokoroServerUrl must end with a separator for this
            // to reach the speak endpoint.
            var req = (HttpWebRequest)WebRequest.Create(C.KokoroServerUrl + "speak");
            req.Method = "POST";
            req.ContentType = "text/plain; charset=utf-8";
            req.ContentLength = bytes.Length;
            req.Timeout = 60000;
            using (var s = req.GetRequestStream()) s.Write(bytes,0,bytes.Length);
            using (var resp = (HttpWebResponse)req.GetResponse()) {
                using (var ms = new MemoryStream()) {
                    // Position is reset after copying so the player reads the buffered WAV data
                    // from the start; PlaySync blocks this thread until playback ends.
                    resp.GetResponseStream().CopyTo(ms); ms.Position = 0;
                    using (var p = new SoundPlayer(ms)) p.PlaySync();
                }
            }
        } catch (Exception ex) { bot.CPH.LogWarn("Kokoro TTS failed: " + ex.Message); }
    }

    // ---- public speak ----
    internal static void Speak(CPHInline bot, string text) {
        try {
            var t = text;
            // Only text longer than 120 characters is shortened, through CPHInline.ClipChat with a
            // limit of 117.
            if (t != null && t.Length > 120) t = CPHInline.ClipChat(t, 117);
            string reason;
            // Text that OutgoingChat.Accept rejects is logged with its reason and never reaches a
            // speech engine.
            if (!OutgoingChat.Accept(t, true, out reason)) {
                BotDiagnostics.Diag(C, "tts suppressed: " + reason);
                return;
            }
            BotDiagnostics.Diag(C, "tts speaking len=" + (t == null ? 0 : t.Length));
            // A background thread spares the caller from waiting for playback and does not keep
            // the process alive; SpeakBlocking handles its own exceptions.
            new Thread(() => SpeakBlocking(bot, t)) { IsBackground = true }.Start();
        } catch { }
    }

    internal static void SpeakBlocking(CPHInline bot, string t, string voiceOverride = null, string voiceSlot = "answers") {
        var traceWatch = Stopwatch.StartNew();
        BotDiagnostics.Diag(C, "tts start len=" + (t == null ? 0 : t.Length));
        try {
            // When STREAMAID_TTS_SILENT is exactly "1", only the length is logged and nothing is
            // spoken.
            if (Environment.GetEnvironmentVariable("STREAMAID_TTS_SILENT") == "1") {
                bot.CPH.LogInfo("TTS silent test sink: " + (t ?? "").Length + " chars");
                return;
            }
            // voiceOverride takes precedence over the stored voice; voiceSlot is passed only to
            // PiperVoiceStore.
            var v = string.IsNullOrEmpty(voiceOverride) ? VoiceChoice() : voiceOverride;
            bot.CPH.LogInfo("TTS voice: " + v);
            if (PiperVoiceCatalog.IsPiper(v)) {
                if (PiperVoiceStore.TrySpeak(v, t, C.DataDir, C.TtsRate, voiceSlot)) return;
                bot.CPH.LogWarn("Piper voice is not cached; using a Windows voice for this line.");
                // Clearing v sends this line to SAPI with a random installed voice instead of
                // retrying Piper.
                v = "";
            }
            if (v.Equals("kokoro", StringComparison.OrdinalIgnoreCase)) { SpeakKokoro(bot, t); return; }
            // Clamped to SAPI's ranges: a configured rate of 15 becomes 10 and a volume of -5
            // becomes 0, and the clamped values are the ones that go into the cache key.
            var rate = C.TtsRate; if (rate < -10) rate = -10; if (rate > 10) rate = 10;
            var vol = C.TtsVolume; if (vol < 0) vol = 0; if (vol > 100) vol = 100;
            var selection = ResolveSapi(v, C.TtsOutput, rate, vol);
            if (selection == null) { bot.CPH.LogWarn("TTS: SAPI.SpVoice not found"); return; }
            // The unlocked check skips the lock on the usual path; the locked recheck makes sure
            // two concurrent speakers log the notice only once.
            if (!string.IsNullOrEmpty(selection.Notice) && !selection.NoticeLogged) {
                lock (SapiCacheLock) {
                    if (!selection.NoticeLogged) {
                        selection.NoticeLogged = true;
                        bot.CPH.LogWarn(selection.Notice);
                    }
                }
            }
            var voice = CreateSapiVoice(selection, rate, vol);
            // Publishing the active voice lets code holding ViewerTtsLock reach it while it
            // speaks.
            lock (ViewerTtsWorker.ViewerTtsLock) {
                ViewerTtsWorker.ViewerTtsSpeaker = voice;
                ViewerTtsWorker.ViewerTtsSpeakerType = selection.SpType;
            }
            try {
                // Flags value 0 makes SAPI speak synchronously, so this thread stays busy until
                // the line finishes.
                selection.SpType.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice, new object[]{t, 0});
            } finally {
                lock (ViewerTtsWorker.ViewerTtsLock) {
                    // Clears the shared slot only if it still holds this voice, so a newer line
                    // that replaced it is not erased.
                    if (object.ReferenceEquals(ViewerTtsWorker.ViewerTtsSpeaker, voice)) {
                        ViewerTtsWorker.ViewerTtsSpeaker = null;
                        ViewerTtsWorker.ViewerTtsSpeakerType = null;
                    }
                }
            }
        } catch (Exception ex) { bot.CPH.LogWarn("TTS failed: " + ex.Message); }
        finally { BotDiagnostics.Diag(C, "tts done ms=" + traceWatch.ElapsedMilliseconds); }
    }
}
