/*
 * Downloads a local speech engine and voice models, verifies them, and speaks text through them.
 * Download puts the runtime archive and per-voice model and config files under a data folder,
 * checking size and hash before anything counts as ready. TrySpeak first asks PiperWorkerPool for
 * a warm process in the given slot. That worker writes text to stdin, a background thread queues
 * the raw PCM from stdout, and Request feeds the queue into WaveOutStream, which cycles four
 * prepared WinMM buffers. If both worker attempts fail, a one-shot WAV file is played instead. The
 * static Last* fields describe only the most recent call and are shared by all callers, so read
 * them right after TrySpeak returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;

/// <summary>
/// Piper neural voices: a portable runtime and per-voice models downloaded on
/// demand. Speech runs through retained piper.exe workers that stream raw PCM,
/// with a one-shot whole-WAV call as fallback.
/// </summary>
internal static class PiperVoiceStore
{
    /// <summary>
    /// Metrics of the latest speak call; -1 means not measured. They are static, so overlapping
    /// calls overwrite each other's values.
    /// </summary>
    internal static long LastFirstAudioMs, LastFirstPositionMs, LastTotalMs, LastPeakMemory;
    internal static int LastUnderruns;
    internal static string LastPlaybackMode = "", LastStreamError = "";

    /// <summary>
    /// OR-ing keeps the protocols already enabled and adds TLS 1.2, which .NET Framework 4.5 does
    /// not enable by default for HTTPS downloads; a failure is ignored.
    /// </summary>
    static PiperVoiceStore() {
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
    }

    internal static string Root(string dataDir)
    {
        // Environment variables are expanded, and a null or blank setting falls back to a "Stream
        // Aid" folder under the roaming application data folder.
        string dir = Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim());
        if (dir.Length == 0)
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Stream Aid");
        // The result never ends in a separator; for example "%TEMP%\sa" expands and returns
        // "...\sa\piper".
        return Path.Combine(Path.Combine(dir, "piper"), string.Empty).TrimEnd(Path.DirectorySeparatorChar);
    }

    internal static string RuntimeExe(string dataDir) {
        return Path.Combine(Path.Combine(Root(dataDir), "runtime"), "piper.exe");
    }

    /// <summary>
    /// Each voice gets its own folder voices\&lt;Key&gt;\&lt;Key&gt;.onnx, and its config sits
    /// beside it with ".json" appended to the full model name.
    /// </summary>
    internal static string ModelPath(string dataDir, PiperVoiceInfo v) {
        return Path.Combine(Path.Combine(Path.Combine(Root(dataDir), "voices"), v.Key), v.Key + ".onnx");
    }

    internal static bool RuntimeReady(string dataDir) { return File.Exists(RuntimeExe(dataDir)); }

    /// <summary>
    /// Readiness means only that the runtime exe, the model and its config exist; integrity is
    /// checked once at download time, not here.
    /// </summary>
    internal static bool VoiceReady(string dataDir, PiperVoiceInfo v) {
        return v != null && RuntimeReady(dataDir) && File.Exists(ModelPath(dataDir, v)) &&
               File.Exists(ModelPath(dataDir, v) + ".json");
    }

    /// <summary>Download runtime and the selected voice. Progress lines go to
    /// progress(percent, text). Returns false with error set on failure.</summary>
    internal static bool Download(string display, string dataDir,
                                   Action<int, string> progress, Func<bool> cancelled,
                                   out string error) {
        error = "";
        // A voice the catalog lookup cannot resolve fails at once, before any folder is created.
        PiperVoiceInfo v = PiperVoiceCatalog.Find(display);
        if (v == null) { error = "Unknown Piper voice."; return false; }
        string root = Root(dataDir);
        try {
            Directory.CreateDirectory(root);
            // The runtime is fetched only when piper.exe is missing, since that file is the only
            // marker of an installed runtime. Progress bands are 0–20 for the runtime, 21 for its
            // check, 25–95 for the model, 97 for the config and 100 when done.
            if (!RuntimeReady(dataDir)) {
                string zip = Path.Combine(root, "piper-runtime.zip");
                Report(progress, 0, "Downloading Piper runtime (21 MB)...");
                // The known size drives the percentages and the final length check, while
                // integrity comes from the SHA-256 below. Halfway through, p=50 reports 50*20/100
                // = 10.
                if (!DownloadFile(PiperVoiceCatalog.RuntimeUrl,
                                  zip, PiperVoiceCatalog.RuntimeSize, null, p => Report(progress, p * 20 / 100, "Downloading Piper runtime..."), cancelled)) {
                    error = "Piper runtime download was cancelled or failed."; return false;
                }
                if (progress != null) progress(21, "Checking Piper runtime...");
                // A mismatched archive is deleted, so the next call downloads it again instead of
                // trusting it.
                if (!HashEquals(zip, PiperVoiceCatalog.RuntimeSha256)) {
                    try { File.Delete(zip); } catch { }
                    error = "Piper runtime checksum did not match."; return false;
                }
                // Extracting into a scratch folder means a half-extracted runtime never sits where
                // RuntimeReady looks. The stale scratch folder is removed because
                // ExtractToDirectory throws when files already exist.
                string extract = Path.Combine(root, "runtime.tmp");
                if (Directory.Exists(extract)) Directory.Delete(extract, true);
                Directory.CreateDirectory(extract);
                ZipFile.ExtractToDirectory(zip, extract);
                // The archive holds a top-level "piper" folder, and only that folder becomes the
                // runtime.
                string inner = Path.Combine(extract, "piper");
                if (!File.Exists(Path.Combine(inner, "piper.exe"))) {
                    error = "Piper runtime zip had no piper.exe."; return false;
                }
                string runtime = Path.Combine(root, "runtime");
                // Directory.Move fails when the destination exists, so any earlier runtime folder
                // is removed first.
                if (Directory.Exists(runtime)) Directory.Delete(runtime, true);
                Directory.Move(inner, runtime);
                // Cleanup failures are ignored because the runtime is already in place.
                try { Directory.Delete(extract, true); } catch { }
                try { File.Delete(zip); } catch { }
            }
            string model = ModelPath(dataDir, v);
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            if (!File.Exists(model)) {
                // The model goes to a ".part" file and is renamed only after its size and MD5
                // pass, so an interrupted download never leaves a file that VoiceReady accepts. At
                // p=50 progress is 25 + 50*70/100 = 60.
                if (!DownloadFile(v.ModelUrl, model + ".part", v.ModelSize, v.ModelMd5,
                    p => Report(progress, 25 + p * 70 / 100, "Downloading " + v.Display.Replace("Piper - ", "") + "..."), cancelled)) {
                    error = "Voice download was cancelled or failed."; return false;
                }
                // File.Move does not overwrite, so any existing target is deleted first.
                if (File.Exists(model)) File.Delete(model);
                File.Move(model + ".part", model);
            }
            string cfg = model + ".json";
            // The config is checked only for size, not for a hash.
            if (!File.Exists(cfg)) {
                if (!DownloadFile(v.JsonUrl, cfg + ".part", v.JsonSize, null,
                    p => Report(progress, 97, "Finishing voice download..."), cancelled)) {
                    error = "Voice configuration download failed."; return false;
                }
                if (File.Exists(cfg)) File.Delete(cfg);
                File.Move(cfg + ".part", cfg);
            }
            Report(progress, 100, "Ready: " + v.Display);
            return true;
        }
        catch (OperationCanceledException) { error = "Download cancelled."; return false; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Download's stages and the band of the overall percentage each one fills. EnsureVoice reports
    /// a stage with its own percent (-1 for none), and OverallPercent maps it back onto the bar.
    /// </summary>
    private static readonly string[] Stages = { "Piper runtime", "checking the runtime", "voice model", "voice settings", "done" };
    private static readonly int[] StageLow = { 0, 21, 25, 97, 100 }, StageHigh = { 20, 21, 95, 97, 100 };

    internal static int OverallPercent(string what, int pct) {
        int i = Array.IndexOf(Stages, what);
        if (i < 0) return -1;
        return pct < 0 ? StageLow[i] : StageLow[i] + Math.Min(100, pct) * (StageHigh[i] - StageLow[i]) / 100;
    }

    /// <summary>
    /// Makes a voice ready to launch: Download fetches and checks what is missing (only when
    /// download is true), then LaunchPath checks the files. On success sha is the model's SHA-256
    /// and cached its size in bytes; otherwise gateFailure says why.
    /// </summary>
    internal static bool EnsureVoice(string dataDir, PiperVoiceInfo v, Action<string, int> progress, Func<bool> cancelled,
                                     bool download, out string sha, out string gateFailure, out long cached) {
        sha = ""; cached = 0;
        if (v == null) { gateFailure = "Unknown Piper voice."; return false; }
        if (!VoiceReady(dataDir, v)) {
            if (!download) { gateFailure = "Voice is not downloaded."; return false; }
            Action<int, string> stage = (p, text) => {
                if (progress == null) return;
                int i = Stages.Length - 1;
                while (i > 0 && p < StageLow[i]) i--;
                int span = StageHigh[i] - StageLow[i];
                progress(Stages[i], span == 0 ? -1 : Math.Min(100, (p - StageLow[i]) * 100 / span));
            };
            if (!Download(v.Display, dataDir, stage, cancelled, out gateFailure)) return false;
        }
        string model = LaunchPath(dataDir, v, out gateFailure);
        if (model == null) return false;
        try {
            cached = new FileInfo(model).Length;
            using (var h = SHA256.Create()) using (var fs = File.OpenRead(model))
                sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
            return true;
        } catch (Exception ex) { gateFailure = ex.Message; return false; }
    }

    /// <summary>
    /// The gate before piper.exe starts: the model path when the runtime and the voice's files are
    /// in place and the model still has the catalog's MD5, else null with the reason. A model that
    /// fails is deleted, so the next download fetches it again instead of trusting it.
    /// </summary>
    internal static string LaunchPath(string dataDir, PiperVoiceInfo v, out string gateFailure) {
        gateFailure = "";
        if (v == null) { gateFailure = "Unknown Piper voice."; return null; }
        if (!VoiceReady(dataDir, v)) { gateFailure = "Voice is not downloaded."; return null; }
        string model = ModelPath(dataDir, v);
        if (Md5Equals(model, v.ModelMd5)) return model;
        try { File.Delete(model); } catch { }
        gateFailure = "Voice model checksum did not match.";
        return null;
    }

    private static void Report(Action<int, string> progress, int p, string text) {
        // Clamping keeps callers in 0..100 even when a download reads more bytes than expected.
        if (progress != null) progress(Math.Max(0, Math.Min(100, p)), text);
    }

    /// <summary>HTTPS download with progress and final size and MD5 checks.</summary>
    private static bool DownloadFile(string url, string path, long expected, string md5,
                                     Action<int> progress, Func<bool> cancelled) {
        // When the path already ends in ".part", as every caller here passes, the file is written
        // there and renaming is left to the caller; otherwise it is renamed to the path at the
        // end.
        string tmp = path.EndsWith(".part", StringComparison.OrdinalIgnoreCase) ? path : path + ".part";
        // There is no resume: any earlier partial file is discarded.
        if (File.Exists(tmp)) File.Delete(tmp);   // fresh start
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "StreamAid/1.0";
        // 30 seconds is allowed for the response, and 30 seconds for each read.
        req.Timeout = 30000; req.ReadWriteTimeout = 30000;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var stream = resp.GetResponseStream())
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
            // The known size is preferred. Otherwise Content-Length is used, and when that is -1
            // (unknown) no progress is reported.
            long total = expected > 0 ? expected : resp.ContentLength;
            byte[] buf = new byte[65536];
            long read = 0; int lastPct = -1;
            while (true) {
                // Cancellation is polled before each read, at most once per 64 KB chunk or per
                // read timeout.
                if (cancelled != null && cancelled()) {
                    try { fs.Close(); } catch { } try { File.Delete(tmp); } catch { }
                    throw new OperationCanceledException();
                }
                int n = stream.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                fs.Write(buf, 0, n); read += n;
                if (total > 0 && progress != null) {
                    // A callback fires only when the whole percent changes; for 22,477,236 bytes
                    // that is about one call per 225 KB.
                    int pct = (int)(read * 100 / total);
                    if (pct != lastPct) { lastPct = pct; progress(pct); }
                }
            }
            fs.Flush();
        }
        // A size or MD5 failure deletes the file and returns false, not an exception, and each
        // check runs only when its expected value is given.
        if (expected > 0 && new FileInfo(tmp).Length != expected) { File.Delete(tmp); return false; }
        if (!string.IsNullOrEmpty(md5) && !Md5Equals(tmp, md5)) { File.Delete(tmp); return false; }
        if (!path.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) {
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        return true;
    }

    private static bool HashEquals(string path, string expected) {
        try {
            // BitConverter yields "AB-CD-..." form, so the dashes are stripped before a
            // case-insensitive compare. Any read error counts as a mismatch.
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""), expected,
                                     StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    /// <summary>
    /// Works the same as HashEquals but with MD5, for the voice model check.
    /// </summary>
    private static bool Md5Equals(string path, string expected) {
        try {
            using (var md5 = MD5.Create()) using (var fs = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", ""), expected,
                                     StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    internal static bool TrySpeak(string display, string text, string dataDir, int rate, string slot = "default")
    {
        // Metrics are reset on every call, and the peak-memory baseline is this process's own peak
        // so far.
        LastFirstAudioMs = -1; LastFirstPositionMs = -1; LastTotalMs = -1;
        LastUnderruns = 0; LastPeakMemory = Process.GetCurrentProcess().PeakWorkingSet64; LastStreamError = "";
        // The whole-WAV path runs only when the worker path fails. LastStreamError then keeps the
        // worker's error, and LastPlaybackMode names the fallback even if that also fails.
        if (TrySpeakWorker(display, text, dataDir, rate, slot)) return true;
        LastPlaybackMode = "whole-WAV fallback";
        return TrySpeakWholeWav(display, text, dataDir, rate);
    }

    private static bool TrySpeakWorker(string display, string text, string dataDir, int rate, string slot) {
        PiperVoiceInfo v = PiperVoiceCatalog.Find(display);
        if (v == null || !VoiceReady(dataDir, v)) return false;
        string model = ModelPath(dataDir, v), runtime = RuntimeExe(dataDir);
        // Two attempts are made. A worker that fails is removed from the pool, so the second
        // attempt starts a fresh process; a null worker uses up an attempt too.
        for (int attempt = 0; attempt < 2; attempt++) {
            PiperWorker worker = PiperWorkerPool.Get(slot, display, runtime, model, rate);
            if (worker == null) { LastStreamError = "Piper worker could not start."; continue; }
            long q, f, t; int u;
            if (worker.Request(text, out q, out f, out t, out u)) {
                LastFirstAudioMs = q; LastFirstPositionMs = f; LastTotalMs = t; LastUnderruns = u;
                // The peak reported is the larger of this process's peak and the worker process's
                // peak.
                LastPeakMemory = Math.Max(LastPeakMemory, worker.PeakMemory);
                LastPlaybackMode = "warm streaming raw PCM"; LastStreamError = "";
                return true;
            }
            LastStreamError = worker.LastError;
            PiperWorkerPool.Remove(slot);
        }
        return false;
    }

    /// <summary>Originating Piper sample rate from the model config; 22050 when
    /// absent or out of range.</summary>
    private static int ReadSampleRate(string model) {
        // A regex takes the first "sample_rate" number anywhere in the JSON instead of parsing it.
        // A value outside 8000–96000, or any read error, gives 22050.
        try {
            string json = File.ReadAllText(model + ".json");
            Match m = Regex.Match(json, "\"sample_rate\"\\s*:\\s*(\\d+)");
            if (m.Success) { int r = Convert.ToInt32(m.Groups[1].Value); if (r >= 8000 && r <= 96000) return r; }
        } catch { }
        return 22050;
    }

    private static bool TrySpeakStreaming(string display, string text, string dataDir, int rate)
    {
        PiperVoiceInfo v = PiperVoiceCatalog.Find(display);
        if (v == null || !VoiceReady(dataDir, v)) return false;
        string model = ModelPath(dataDir, v);
        int sampleRate = ReadSampleRate(model);

        // One process per call streams raw PCM from stdout into a WaveOutStream with its default
        // 100 ms buffers.
        var psi = new ProcessStartInfo(RuntimeExe(dataDir));
        psi.Arguments = "--model \"" + model + "\" --output_raw";
        // Each rate step shortens or lengthens speech by 0.05, so rate 4 gives " --length_scale
        // 0.80" and rate -4 gives 1.20; rate 0 omits the flag. The invariant culture keeps a dot
        // as the decimal mark.
        if (rate != 0) psi.Arguments += " --length_scale " +
            (1.0 - rate * 0.05).ToString("0.00", CultureInfo.InvariantCulture);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        try {
            using (var p = Process.Start(psi))
            using (var wave = new WaveOutStream(sampleRate)) {
                // Stderr is drained in the background so a full stderr pipe cannot stall the
                // process.
                p.ErrorDataReceived += new DataReceivedEventHandler((s, e) => { });
                p.BeginErrorReadLine();
                Stopwatch clock = Stopwatch.StartNew();
                p.StandardInput.WriteLine(text);
                p.StandardInput.Close();      // EOF: Piper flushes final phonemes and exits
                Stream stdout = p.StandardOutput.BaseStream;

                // One-tenth of a second of audio is buffered before WinMM speaks.
                int primeBytes = Math.Max(sampleRate * 2 / 10, 2048);
                // At 22050 Hz mono 16-bit, the prime is 22050*2/10 = 4410 bytes, and the read
                // buffer is at least 8192 bytes.
                var buf = new byte[Math.Max(primeBytes, 8192)];
                int have = 0;
                // Reads continue until the prime is full or stdout ends.
                while (have < primeBytes) {
                    int n = stdout.Read(buf, have, buf.Length - have);
                    if (n <= 0) break;
                    have += n;
                }
                // No bytes at all means the engine produced nothing, and the caller can fall back.
                if (have == 0) return false;
                wave.Start();
                wave.Write(buf, 0, have);
                if (LastFirstAudioMs < 0) LastFirstAudioMs = clock.ElapsedMilliseconds;
                while (true) {
                    int n = stdout.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    wave.Write(buf, 0, n);
                    // This is set only if a buffer already reports done during a write, because
                    // only Poll advances PositionSamples.
                    if (LastFirstPositionMs < 0 && wave.PositionSamples > 0)
                        LastFirstPositionMs = clock.ElapsedMilliseconds;
                }
                // Stdout is fully drained before the wait, so the 30-second limit covers only
                // process shutdown; on timeout the process is killed and the call fails.
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return false; }
                wave.Finish();
                // This replaces the in-loop value with the device's first-completed-buffer time.
                LastFirstPositionMs = wave.FirstDoneMs;
                LastUnderruns = wave.Underruns;
                // This is audio duration, not wall time: 44100 played samples at 22050 Hz gives
                // 2000 ms.
                LastTotalMs = (long)((wave.PositionSamples * 1000UL) / (UInt32)sampleRate);
                LastPeakMemory = Math.Max(LastPeakMemory, Process.GetCurrentProcess().PeakWorkingSet64);
                LastPlaybackMode = "streaming raw PCM";
                return true;
            }
        } catch (Exception ex) { LastStreamError = ex.Message; return false; }
    }

    private static bool TrySpeakWholeWav(string display, string text, string dataDir, int rate)
    {
        PiperVoiceInfo v = PiperVoiceCatalog.Find(display);
        if (v == null || !VoiceReady(dataDir, v)) return false;
        // A GUID name keeps concurrent calls from sharing a temp file, and the finally block
        // deletes it on every path.
        string wav = Path.Combine(Path.GetTempPath(), "streamaid-piper-" +
            Guid.NewGuid().ToString("N") + ".wav");
        try {
            var psi = new ProcessStartInfo(RuntimeExe(dataDir));
            psi.Arguments = "--model \"" + ModelPath(dataDir, v) + "\" --output_file \"" + wav + "\"";
            if (rate != 0) psi.Arguments += " --length_scale " +
                (1.0 - rate * 0.05).ToString("0.00", CultureInfo.InvariantCulture);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (var p = Process.Start(psi)) {
                p.StandardInput.WriteLine(text);
                p.StandardInput.Close();
                // Both pipes are read to the end before waiting, so the process cannot block on a
                // full pipe while this side waits for it to exit.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                // A timeout or a nonzero exit code both count as failure.
                if (!p.WaitForExit(30000) || p.ExitCode != 0) return false;
            }
            if (!File.Exists(wav)) return false;
            // With STREAMAID_TTS_SILENT=1, synthesis still runs but playback is skipped and the
            // call reports success.
            if (string.Equals(Environment.GetEnvironmentVariable("STREAMAID_TTS_SILENT"), "1",
                              StringComparison.Ordinal)) return true;
            // PlaySync blocks the calling thread until the whole file has played.
            using (var player = new SoundPlayer(wav)) player.PlaySync();
            return true;
        }
        catch { return false; }
        finally { try { File.Delete(wav); } catch { } }
    }

    /// <summary>
    /// Plays mono 16-bit PCM through WinMM without callbacks. Completion is found by polling each
    /// header's done flag, and the four buffers are reused for the life of the stream.
    /// </summary>
    internal sealed class WaveOutStream : IDisposable {
        /// <summary>
        /// WAVE_MAPPER lets Windows choose the output device. CALLBACK_NULL asks for no
        /// notifications, which is why Poll exists.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF, WAVE_FORMAT_PCM = 1, CALLBACK_NULL = 0, WHDR_DONE = 0x00000001;
        private readonly List<Buffer> buffers = new List<Buffer>();
        private readonly IntPtr handle;
        private readonly int sampleRate, headerSize = Marshal.SizeOf(typeof(WAVEHDR));
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Both count samples, not bytes. queued grows in Write, and played grows only when Poll
        /// sees a finished buffer.
        /// </summary>
        private uint queued, played;
        private int underruns;
        private long firstDoneMs = -1;

        /// <summary>
        /// Field order must match the WinMM layout exactly; C# structs are sequential by default,
        /// which WAVEHDR relies on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WAVEFORMATEX { public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize; }
        private struct WAVEHDR { public IntPtr lpData; public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser; public uint dwFlags, dwLoops; public IntPtr lpNext, reserved; }

        [DllImport("winmm.dll", SetLastError = true)] private static extern int waveOutOpen(out IntPtr hwo, uint uDeviceID,
            ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, uint cbwh);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, uint cbwh);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, uint cbwh);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr hwo);
        [DllImport("winmm.dll")] private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

        internal int Underruns { get { return underruns; } }
        internal uint PositionSamples { get { return played; } }
        internal long FirstDoneMs { get { return firstDoneMs; } }
        /// <summary>
        /// Scans only buffers marked in use, frees those the device flagged done, adds their
        /// samples to played, and stamps the time of the first completion.
        /// </summary>
        private void Poll() {
            foreach (Buffer b in buffers) {
                if (!b.InUse) continue;
                var h = (WAVEHDR)Marshal.PtrToStructure(b.Header, typeof(WAVEHDR));
                if ((h.dwFlags & WHDR_DONE) == 0) continue;
                b.InUse = false; played += b.Samples;
                if (firstDoneMs < 0) firstDoneMs = clock.ElapsedMilliseconds;
            }
        }

        internal WaveOutStream(int rate) : this(rate, 100) { }
        /// <summary>
        /// The format is fixed at one channel and 2 bytes per frame, so the byte rate is rate*2.
        /// </summary>
        internal WaveOutStream(int rate, int bufferMs) {
            sampleRate = rate;
            var fmt = new WAVEFORMATEX { wFormatTag = (ushort)WAVE_FORMAT_PCM, nChannels = 1,
                nSamplesPerSec = (uint)rate, wBitsPerSample = 16, nBlockAlign = 2,
                nAvgBytesPerSec = (uint)(rate * 2), cbSize = 0 };
            int res = waveOutOpen(out handle, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
            if (res != 0) throw new InvalidOperationException("waveOutOpen failed: " + res);
            // The silent mode mutes the device but keeps the whole timing path running.
            if (Environment.GetEnvironmentVariable("STREAMAID_TTS_SILENT") == "1") {
                try { waveOutSetVolume(handle, 0); } catch { }
            }
            // At 22050 Hz with 50 ms buffers this is 22050*2*50/1000 = 2205 bytes. bufferMs below
            // 20 is raised to 20, and no buffer is smaller than 2048 bytes.
            int bufferBytes = Math.Max(2048, rate * 2 * Math.Max(20, bufferMs) / 1000);
            for (int i = 0; i < 4; i++) {
                // Unmanaged memory keeps the data and header addresses fixed while the device
                // reads them. Each header is prepared once here and reused for every write.
                var b = new Buffer { Capacity = bufferBytes, Data = Marshal.AllocHGlobal(bufferBytes), Header = Marshal.AllocHGlobal(headerSize) };
                var h = new WAVEHDR { lpData = b.Data, dwBufferLength = (uint)bufferBytes };
                Marshal.StructureToPtr(h, b.Header, false);
                if (waveOutPrepareHeader(handle, b.Header, (uint)headerSize) != 0)
                    throw new InvalidOperationException("waveOutPrepareHeader failed");
                buffers.Add(b);
            }
        }

        internal void Start() { } // playback starts with first write into a fresh device

        /// <summary>
        /// Splits data into buffer-sized pieces. It blocks in WaitFree until a buffer is free, so a
        /// fast producer is paced by playback.
        /// </summary>
        internal void Write(byte[] data, int offset, int count) {
            while (count > 0) {
                Buffer b = WaitFree();
                int n = Math.Min(b.Capacity, count);
                // With capacity 4410 and count 4411, the first piece is 4410 bytes. The last
                // single byte gives n=0, so the next line sends it as-is and the loop still
                // advances.
                n -= (n % 2);  // 16-bit frames
                if (n <= 0) n = Math.Min(b.Capacity, count);
                Marshal.Copy(data, offset, b.Data, n);
                b.Start = queued; b.Samples = (uint)(n / sizeof(short));
                // The header is read back from unmanaged memory because the device may have
                // changed its flags since the last write.
                var h = (WAVEHDR)Marshal.PtrToStructure(b.Header, typeof(WAVEHDR));
                h.dwBufferLength = (uint)n; h.dwFlags &= ~WHDR_DONE; // keep WHDR_PREPARED
                Marshal.StructureToPtr(h, b.Header, false);
                int res = waveOutWrite(handle, b.Header, (uint)headerSize);
                if (res != 0) throw new InvalidOperationException("waveOutWrite failed: " + res);
                // Only after a successful waveOutWrite is the buffer marked busy and its samples
                // added to queued.
                b.InUse = true; queued += b.Samples;
                offset += n; count -= n;
            }
        }

        /// <summary>
        /// Polls every 2 ms with no timeout, so it waits as long as the device holds all four
        /// buffers.
        /// </summary>
        private Buffer WaitFree() {
            int spins = 0;
            while (true) {
                Poll();
                foreach (Buffer b in buffers) if (!b.InUse) return b;
                if (played >= queued) underruns++; // device consumed everything queued
                System.Threading.Thread.Sleep(2); spins++;
            }
        }

        /// <summary>
        /// Waits until every queued sample is reported played, polling every 5 ms and giving up
        /// after about 15000 polls. It then resets the device, which returns any pending buffers.
        /// </summary>
        internal void Finish() {
            int i = 0;
            while (true) {
                Poll();
                if (played >= queued || i++ > 15000) break;
                System.Threading.Thread.Sleep(5);
            }
            waveOutReset(handle);
        }

        public void Dispose() {
            // Resetting first makes the device give back every buffer, so unpreparing and freeing
            // come after it and never touch memory still in use.
            try { waveOutReset(handle); } catch { }
            foreach (Buffer b in buffers) {
                try { waveOutUnprepareHeader(handle, b.Header, (uint)headerSize); } catch { }
                try { Marshal.FreeHGlobal(b.Data); } catch { }
                try { Marshal.FreeHGlobal(b.Header); } catch { }
            }
            try { waveOutClose(handle); } catch { }
        }

        private sealed class Buffer { public IntPtr Data, Header; public int Capacity; public uint Start, Samples; public bool InUse; }
    }

    /// <summary>One retained Piper process and its loaded ONNX model.  Its
    /// stdout uses the same raw 16-bit PCM path as one-shot streaming.  Startup
    /// waits for Piper to report the model loaded, and a discarded request
    /// primes the model without using WinMM buffers.</summary>
    internal sealed class PiperWorker : IDisposable {
        /// <summary>
        /// Voice, Rate and Model record what the process was started with, and the pool compares
        /// them before reusing a worker.
        /// </summary>
        internal readonly string Voice; internal readonly int Rate;
        internal string Model { get; private set; }
        /// <summary>
        /// Busy is read by the pool's timer thread, and disposed stops the stdout reader, so both
        /// are volatile.
        /// </summary>
        internal volatile bool Busy; private volatile bool disposed;
        internal string LastError = "";
        /// <summary>
        /// A UTC timestamp used both for idle eviction and for picking the least-recently-used
        /// worker.
        /// </summary>
        internal DateTime LastUsed = DateTime.UtcNow;
        internal int ProcessId { get { try { return process.Id; } catch { return -1; } } }
        internal int SampleRate { get { return sampleRate; } }
        internal long PeakMemory { get { try { return process.PeakWorkingSet64; } catch { return 0; } } }
        internal long ResidentMemory { get { try { return process.WorkingSet64; } catch { return 0; } } }
        private readonly Process process; private readonly int sampleRate, lengthRate;
        /// <summary>
        /// The reader thread fills chunks and request threads drain it under queueLock; requestLock
        /// lets only one Request use the process at a time.
        /// </summary>
        private readonly Queue<byte[]> chunks = new Queue<byte[]>();
        private readonly object queueLock = new object(), requestLock = new object();
        /// <summary>
        /// Stderr text is the only signal here: "Initialized piper" sets initialized, and a
        /// "Real-time factor" line is taken as the end of one request, because stdout is raw PCM
        /// with no framing.
        /// </summary>
        private readonly ManualResetEventSlim initialized = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim requestDone = new ManualResetEventSlim(false);
        private readonly Thread reader;

        internal PiperWorker(string voice, string runtime, string model, int rate) {
            Voice = voice; Model = model; Rate = rate; sampleRate = ReadSampleRate(model); lengthRate = rate;
            var psi = new ProcessStartInfo(runtime);
            psi.Arguments = "--model \"" + model + "\" --output_raw";
            if (rate != 0) psi.Arguments += " --length_scale " + (1.0 - rate * 0.05).ToString("0.00", CultureInfo.InvariantCulture);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            process = new Process(); process.StartInfo = psi;
            process.ErrorDataReceived += new DataReceivedEventHandler((sender, e) => {
                if (e.Data == null) return;
                if (e.Data.IndexOf("Initialized piper", StringComparison.OrdinalIgnoreCase) >= 0) initialized.Set();
                if (e.Data.IndexOf("Real-time factor", StringComparison.OrdinalIgnoreCase) >= 0) requestDone.Set();
            });
            // The stdout reader starts before the wait so output is never left unread in the pipe.
            process.Start(); process.BeginErrorReadLine();
            reader = new Thread(ReadStdout); reader.IsBackground = true; reader.Name = "Piper stdout " + voice; reader.Start();
            // If the load message does not appear within 15 s, the process is disposed and the
            // constructor throws, which the pool turns into null.
            if (!initialized.Wait(15000)) { LastError = "Piper did not report that the model was loaded."; Dispose(); throw new InvalidOperationException(LastError); }
            Prime();
        }

        /// <summary>
        /// Sends a throwaway line and discards its audio until the end signal, process exit or 15
        /// s, then drains leftovers so no warm-up audio reaches the next request. Busy keeps the
        /// idle timer away meanwhile, and errors are ignored.
        /// </summary>
        private void Prime() {
            Busy = true;
            try {
                requestDone.Reset();
                process.StandardInput.WriteLine("Warm up."); process.StandardInput.Flush();
                Stopwatch clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < 15000) {
                    if (requestDone.Wait(0) || process.HasExited) break;
                    TakeChunk(50);
                }
                while (HasChunks()) TakeChunk(0);
            } catch { } finally { Busy = false; LastUsed = DateTime.UtcNow; }
        }

        /// <summary>
        /// Each read is copied into a new array because buf is reused. The pulse wakes any waiter,
        /// and the final pulse after EOF or an error keeps waiters from sleeping out their full
        /// timeout.
        /// </summary>
        private void ReadStdout() {
            byte[] buf = new byte[2048];
            try {
                Stream stdout = process.StandardOutput.BaseStream;
                while (!disposed) {
                    int n = stdout.Read(buf, 0, buf.Length); if (n <= 0) break;
                    byte[] chunk = new byte[n]; Buffer.BlockCopy(buf, 0, chunk, 0, n);
                    lock (queueLock) { chunks.Enqueue(chunk); Monitor.PulseAll(queueLock); }
                }
            } catch { }
            lock (queueLock) { Monitor.PulseAll(queueLock); }
        }

        /// <summary>
        /// Returns a queued chunk, or waits at most once for up to waitMs for a pulse. It returns
        /// null if the queue is still empty, and 0 means no wait.
        /// </summary>
        private byte[] TakeChunk(int waitMs) {
            lock (queueLock) {
                if (chunks.Count > 0) return chunks.Dequeue();
                if (waitMs > 0) Monitor.Wait(queueLock, waitMs);
                if (chunks.Count > 0) return chunks.Dequeue();
                return null;
            }
        }

        private bool HasChunks() { lock (queueLock) return chunks.Count > 0; }

        /// <summary>
        /// Gives -1 timings on failure, and LastError says why. On failure TrySpeakWorker removes
        /// this worker from the pool.
        /// </summary>
        internal bool Request(string text, out long firstQueueMs, out long firstDoneMs, out long totalMs, out int underruns) {
            firstQueueMs = firstDoneMs = totalMs = -1; underruns = 0; LastError = "";
            LastUsed = DateTime.UtcNow;
            lock (requestLock) {
                if (disposed) { LastError = "Piper worker is disposed."; return false; }
                Busy = true;
                // Stale chunks are dropped and the end signal is reset before the text is written,
                // so neither leftover audio nor an earlier signal is mistaken for this request.
                lock (queueLock) chunks.Clear();
                requestDone.Reset();
                // Line breaks become spaces so the text goes out as one stdin line, matching the
                // single end signal waited for.
                try { process.StandardInput.WriteLine((text ?? "").Replace('\r', ' ').Replace('\n', ' ')); process.StandardInput.Flush(); }
                catch (Exception ex) { LastError = "Piper stdin failed: " + ex.Message; return false; }
                Stopwatch clock = Stopwatch.StartNew(); WaveOutStream wave = null;
                try {
                    // Each request opens its own device with 50 ms buffers, which the finally
                    // block disposes.
                    wave = new WaveOutStream(sampleRate, 50);
                    // At 22050 Hz, 22050*2/50 = 882 bytes (20 ms) is raised to the 1024-byte
                    // minimum before playback starts.
                    int primeBytes = Math.Max(sampleRate * 2 / 50, 1024);
                    var prime = new List<byte>(primeBytes + 8192);
                    // Priming stops on enough bytes, 15 s, the end signal or process exit.
                    while (prime.Count < primeBytes && clock.ElapsedMilliseconds < 15000) {
                        if (HasChunks()) {
                            var got = TakeChunk(0);
                            if (got != null) prime.AddRange(got);
                        } else {
                            if (requestDone.Wait(0) || process.HasExited) break;
                            lock (queueLock) Monitor.Wait(queueLock, 50);
                        }
                    }
                    if (prime.Count > 0) {
                        // firstQueueMs measures from the stdin write to the first audio handed to
                        // the device.
                        byte[] first = prime.ToArray(); wave.Start(); wave.Write(first, 0, first.Length); firstQueueMs = clock.ElapsedMilliseconds;
                    }
                    // The whole request is capped at 120 s. On the end signal, remaining chunks
                    // are drained and the loop stops; after a process exit it keeps going until
                    // the queue is empty.
                    while (clock.ElapsedMilliseconds < 120000) {
                        byte[] chunk = TakeChunk(50);
                        // If priming collected nothing, the first chunk here sets firstQueueMs
                        // instead.
                        if (chunk != null) { if (firstQueueMs < 0) { wave.Write(chunk, 0, chunk.Length); firstQueueMs = clock.ElapsedMilliseconds; } else wave.Write(chunk, 0, chunk.Length); continue; }
                        if (requestDone.Wait(0)) {
                            while (HasChunks()) { var more = TakeChunk(0); if (more == null) break; if (firstQueueMs < 0) { wave.Write(more, 0, more.Length); firstQueueMs = clock.ElapsedMilliseconds; } else wave.Write(more, 0, more.Length); }
                            break;
                        }
                        if (process.HasExited) { if (HasChunks()) continue; break; }
                    }
                    // A request with no audio counts as a failure.
                    if (firstQueueMs < 0) { LastError = "Piper returned no audio."; return false; }
                    wave.Finish(); firstDoneMs = wave.FirstDoneMs; underruns = wave.Underruns;
                    // This is played audio length: 33075 samples at 22050 Hz gives 1500 ms.
                    totalMs = (long)(wave.PositionSamples * 1000UL) / sampleRate; LastUsed = DateTime.UtcNow;
                    return true;
                } catch (Exception ex) { LastError = ex.Message; return false; }
                finally { if (wave != null) wave.Dispose(); Busy = false; LastUsed = DateTime.UtcNow; }
            }
        }

        public void Dispose() {
            // The flag makes repeated calls harmless. Closing stdin, killing, and waiting up to 2
            // s each swallow their own errors.
            if (disposed) return;
            disposed = true;
            try { process.StandardInput.Close(); } catch { }
            try { if (!process.HasExited) process.Kill(); } catch { }
            try { process.WaitForExit(2000); } catch { }
            try { process.Dispose(); } catch { }
            // The final pulse wakes any TakeChunk waiter so it sees the empty queue at once.
            lock (queueLock) Monitor.PulseAll(queueLock);
        }
    }

    /// <summary>
    /// Keeps at most two workers keyed by case-insensitive slot name. All map changes happen under
    /// gate, and a timer evicts idle workers.
    /// </summary>
    internal static class PiperWorkerPool {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, PiperWorker> workers = new Dictionary<string, PiperWorker>(StringComparer.OrdinalIgnoreCase);
        private static readonly Timer idleTimer;
        /// <summary>
        /// The 600-second default is replaced by STREAMAID_PIPER_IDLE_SECONDS only when that parses
        /// to 1 or more.
        /// </summary>
        private static readonly int idleSeconds = 600;

        static PiperWorkerPool() {
            string env = Environment.GetEnvironmentVariable("STREAMAID_PIPER_IDLE_SECONDS"); int parsed;
            if (!string.IsNullOrEmpty(env) && int.TryParse(env, out parsed) && parsed >= 1) idleSeconds = parsed;
            // The static field keeps the one-second timer referenced so it is not collected.
            idleTimer = new Timer(IdleTick, null, 1000, 1000);
        }
        internal static int IdleSeconds { get { return idleSeconds; } }
        internal static int Count { get { lock (gate) return workers.Count; } }
        internal static string Snapshot() {
            // A diagnostic string such as "slot=pid voice=... model=... busy=...", with entries
            // joined by "; ".
            lock (gate) { var sb = new StringBuilder(); foreach (var kvp in workers) { if (sb.Length > 0) sb.Append("; "); sb.Append(kvp.Key).Append("=").Append(kvp.Value.ProcessId).Append(" voice=").Append(kvp.Value.Voice).Append(" model=").Append(kvp.Value.Model).Append(" busy=").Append(kvp.Value.Busy); } return sb.ToString(); }
        }
        /// <summary>
        /// Sums the live working sets; a worker whose process is gone adds 0.
        /// </summary>
        internal static long ResidentBytes { get { lock (gate) { long n = 0; foreach (var w in workers.Values) n += w.ResidentMemory; return n; } } }
        internal static long PeakBytes { get { lock (gate) { long n = 0; foreach (var w in workers.Values) n += w.PeakMemory; return n; } } }
        internal static PiperWorker Get(string slot, string voice, string runtime, string model, int rate) {
            // A null or empty slot maps to "default".
            slot = string.IsNullOrEmpty(slot) ? "default" : slot;
            lock (gate) {
                // A worker is reused only when voice, model and rate all match, so a rate change
                // restarts that slot's process.
                PiperWorker existing; if (workers.TryGetValue(slot, out existing) && existing != null) { if (string.Equals(existing.Voice, voice, StringComparison.OrdinalIgnoreCase) && existing.Rate == rate && string.Equals(existing.Model, model, StringComparison.OrdinalIgnoreCase)) { existing.LastUsed = DateTime.UtcNow; return existing; } workers.Remove(slot); try { existing.Dispose(); } catch { } }
                // Least-recently-used workers are evicted until fewer than two remain; with slots
                // "a" and "b" full, Get("c") disposes whichever was used longer ago.
                while (workers.Count >= 2) { string victim = null; DateTime oldest = DateTime.MaxValue; foreach (var kvp in workers) if (kvp.Value.LastUsed < oldest) { oldest = kvp.Value.LastUsed; victim = kvp.Key; } if (victim == null) break; var old = workers[victim]; workers.Remove(victim); try { old.Dispose(); } catch { } }
                // Creation runs inside gate, so other pool calls wait out its startup and warm-up.
                // Any constructor exception becomes null.
                try { var created = new PiperWorker(voice, runtime, model, rate); created.LastUsed = DateTime.UtcNow; workers[slot] = created; return created; } catch { return null; }
            }
        }
        internal static void Remove(string slot) {
            slot = string.IsNullOrEmpty(slot) ? "default" : slot; PiperWorker w;
            // Removing a slot that does not exist does nothing.
            lock (gate) { if (workers.TryGetValue(slot, out w)) { workers.Remove(slot); try { w.Dispose(); } catch { } } }
        }
        internal static void IdleTick(object state) {
            List<PiperWorker> victims = new List<PiperWorker>(); List<string> keys = new List<string>();
            // Busy workers are never evicted, and a worker is idle when its LastUsed is older than
            // idleSeconds.
            lock (gate) { DateTime cutoff = DateTime.UtcNow.AddSeconds(-idleSeconds); foreach (var kvp in workers) if (!kvp.Value.Busy && kvp.Value.LastUsed < cutoff) { keys.Add(kvp.Key); victims.Add(kvp.Value); } foreach (string k in keys) workers.Remove(k); }
            // Disposal happens outside gate so slow process shutdowns, up to 2 s each, do not
            // block other pool calls.
            foreach (var w in victims) { try { w.Dispose(); } catch { } }
        }
        /// <summary>
        /// Empties the map under the lock, then disposes outside it, as IdleTick does.
        /// </summary>
        internal static void UnloadAll() { List<PiperWorker> all; lock (gate) { all = new List<PiperWorker>(workers.Values); workers.Clear(); } foreach (var w in all) { try { w.Dispose(); } catch { } } }
    }
}
