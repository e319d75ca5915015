/*
 * Accepts viewer read-aloud commands, filters and rate-limits them, and feeds accepted text to a
 * single background thread that speaks queue items one at a time. Viewer requests and assistant
 * answer sentences share one FIFO queue, guarded together with the cooldown and answer-tracking
 * fields by ViewerTtsLock. TryViewerTts runs the checks in order and ends in Enqueue, which pulses
 * the waiting worker. Answer speech follows BeginAnswerSpeech, then EnqueueAnswerSentence per
 * sentence, then FinishAnswerSpeech. ClearAnswerSpeech can drop queued answers and interrupt one
 * that is being spoken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;

internal static class ViewerTtsWorker
{
    internal static readonly Queue<ViewerTtsItem> ViewerTtsQueue = new Queue<ViewerTtsItem>();
    internal static readonly object ViewerTtsLock = new object();
    /// <summary>
    /// Last accepted request time per viewer, with names compared case-insensitively; pruned in
    /// TryViewerTts once it grows past 1000 entries.
    /// </summary>
    private static readonly Dictionary<string, DateTime> ViewerTtsLast = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    private static DateTime ViewerTtsLastStart = DateTime.MinValue;
    /// <summary>
    /// Calls the Config delegate on every access, so Config must be assigned before any use or the
    /// call throws NullReferenceException.
    /// </summary>
    private static CPHInline.Cfg C { get { return Config(); } }
    internal static Func<CPHInline.Cfg> Config;
    internal static int Waiting { get { lock (ViewerTtsLock) return ViewerTtsQueue.Count; } }
    internal static void Clear()
    {
        object speaker; Type speakerType;
        // The speaker references are copied inside the lock and used outside it, so the reflective
        // Speak call never holds ViewerTtsLock while it runs.
        lock (ViewerTtsLock) { ViewerTtsQueue.Clear(); speaker = ViewerTtsSpeaker; speakerType = ViewerTtsSpeakerType; }
        if (speaker != null && speakerType != null) { try { speakerType.InvokeMember("Speak", BindingFlags.InvokeMethod, null, speaker, new object[] { "", 3 }); } catch { } }
    }
    /// <summary>
    /// Repeated calls are harmless because the null check and thread creation share the lock. The
    /// background flag means this thread does not keep the process alive.
    /// </summary>
    internal static void Start() { lock (ViewerTtsLock) { if (ViewerThread != null) return; ViewerThread = new Thread(ViewerTtsLoop); ViewerThread.IsBackground = true; ViewerThread.Name = "Viewer TTS"; ViewerThread.Start(); } }
    private static void ViewerTtsLoop()
    {
        while (true)
        {
            ViewerTtsItem item; int clears;
            lock (ViewerTtsLock)
            {
                while (ViewerTtsQueue.Count == 0) Monitor.Wait(ViewerTtsLock);
                item = ViewerTtsQueue.Dequeue(); clears = AnswerSpeechClears;
            }
            string next = item.Text;
            try
            {
                DateTime started = DateTime.UtcNow, lastStart;
                lock (ViewerTtsLock) lastStart = ViewerTtsLastStart;
                int gap = C.ViewerTtsGlobalSeconds;
                // Enforces a minimum gap between speech starts. For example, with gap 5 and the
                // last start 2 seconds ago, it sleeps 3000 ms. With the initial MinValue the wait
                // is negative, so it doesn't sleep.
                if (gap > 0) { double wait = gap - (started - lastStart).TotalSeconds; if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait * 1000)); }
                // The start time is stamped after any sleep, so the next gap is measured from when
                // this item actually began.
                lock (ViewerTtsLock) ViewerTtsLastStart = DateTime.UtcNow;
                BotDiagnostics.Diag(C, "tts queued->start ms=" + Math.Max(0, (int)(DateTime.UtcNow - item.QueuedAt).TotalMilliseconds));
                // Logged only once per answer stream, because BeginAnswerSpeech resets the flag.
                if (item.IsAnswer && !AnswerFirstAudioLogged) { AnswerFirstAudioLogged = true; BotDiagnostics.Diag(C, "tts first-audio ms=" + Math.Max(0, (int)(DateTime.UtcNow - AnswerStreamStartedAt).TotalMilliseconds)); }
                string voice;
                // CurrentIsAnswer tells ClearAnswerSpeech whether the item being spoken is an
                // answer it may interrupt.
                lock (ViewerTtsLock) { if (item.IsAnswer && AnswerSpeechClears != clears) continue; CurrentIsAnswer = item.IsAnswer; }
                // A viewer item's voice is chosen when it is spoken, not when it was queued.
                voice = item.IsAnswer ? item.Voice : new CPHInline().ViewerVoiceChoice();
                new CPHInline().SpeakBlocking(next, voice, item.IsAnswer ? "answers" : "viewer");
                lock (ViewerTtsLock) CurrentIsAnswer = false;
            }
            catch (Exception ex) { try { new CPHInline().CPH.LogWarn("viewer TTS failed: " + ex.Message); } catch { } }
        }
    }
    internal static void Enqueue(CPHInline bot, string text)
    {
        Start();
        var sink = bot.Events;
        // A failing event sink is only logged, so the text is still queued.
        if (sink != null) { try { sink.Emit(new EngineEvent { Kind = "tts", Platform = bot.IsFromTwitch() ? "Twitch" : "TikTok", Viewer = bot.ViewerName(), Text = text ?? "", Level = 0 }); } catch (Exception ex) { try { BotDiagnostics.Diag(C, "tts event sink failed: " + ex.Message); } catch { } } }
        lock (ViewerTtsLock) { ViewerTtsQueue.Enqueue(new ViewerTtsItem { Text = text, QueuedAt = DateTime.UtcNow }); Monitor.Pulse(ViewerTtsLock); }
    }
    internal static void BeginAnswerSpeech() { Start(); lock (ViewerTtsLock) { AnswerStreamStartedAt = DateTime.UtcNow; AnswerSentenceCount = 0; AnswerFirstAudioLogged = false; } }
    internal static void EnqueueAnswerSentence(string text, string voice)
    {
        if (string.IsNullOrEmpty(text)) return; Start();
        // Only the most recent queued sentence is kept in LastAnswerSpeechText; ClearAnswerSpeech
        // resets it to empty.
        lock (ViewerTtsLock) { LastAnswerSpeechText = text; ViewerTtsQueue.Enqueue(new ViewerTtsItem { Text = text, QueuedAt = DateTime.UtcNow, Voice = voice ?? "", VoiceSlot = "answers", IsAnswer = true }); AnswerSentenceCount++; Monitor.Pulse(ViewerTtsLock); }
    }
    internal static void SpeakFinalAnswer(string text, string voice)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Clearing first replaces any pending answer sentences with the whole final text, while
        // queued viewer requests keep their place.
        ClearAnswerSpeech(); EnqueueAnswerSentence(text, voice);
    }
    internal static void FinishAnswerSpeech() { int sentences; lock (ViewerTtsLock) sentences = AnswerSentenceCount; BotDiagnostics.Diag(C, "tts sentences=" + sentences); }
    internal static void ClearAnswerSpeech()
    {
        object speaker = null; Type speakerType = null;
        lock (ViewerTtsLock)
        {
            LastAnswerSpeechText = ""; AnswerSpeechClears++;
            // Rebuilds the queue with only the non-answer items, keeping their original order.
            if (ViewerTtsQueue.Count > 0) { List<ViewerTtsItem> keep = new List<ViewerTtsItem>(); foreach (ViewerTtsItem item in ViewerTtsQueue) if (!item.IsAnswer) keep.Add(item); ViewerTtsQueue.Clear(); foreach (ViewerTtsItem item in keep) ViewerTtsQueue.Enqueue(item); }
            // The speaker is interrupted only when an answer is playing; a viewer item being
            // spoken is left to finish.
            if (CurrentIsAnswer) { speaker = ViewerTtsSpeaker; speakerType = ViewerTtsSpeakerType; CurrentIsAnswer = false; }
        }
        if (speaker != null && speakerType != null) { try { speakerType.InvokeMember("Speak", BindingFlags.InvokeMethod, null, speaker, new object[] { "", 3 }); } catch { } }
    }
    /// <summary>
    /// Cuts at the last space before max. If that space lies before max(10, max/2), it cuts hard
    /// instead. For example, with max 40 and the last space at index 8, cut becomes 39 and 39
    /// characters are kept.
    /// </summary>
    private static string TruncateTts(string text, int max) { if (text.Length <= max) return text; int cut = text.LastIndexOf(' ', max - 1); if (cut < Math.Max(10, max / 2)) cut = max - 1; return text.Substring(0, cut).Trim(); }
    private static string CleanViewerTts(string input, out string reason) { return ViewerTtsPolicy.Clean(input, out reason); }
    internal static string Permission(CPHInline bot, CPHInline.Cfg cfg)
    {
        // Returns "allow" or the name of the failed gate, which Refusal turns into a chat message.
        // Moderators and the broadcaster pass every gate.
        if (bot.IsModOrBroadcaster()) return "allow"; string gate = CPHInline.NormalizeViewerTtsWho(cfg.ViewerTtsWho); if (gate == "everyone") return "allow";
        // The Twitch follower status is looked up only when the gate is followers.
        if (bot.IsFromTwitch()) return CPHInline.TwitchPermissionDecision(gate, false, false, bot.ArgBool("isSubscriber"), bot.ArgBool("isVip"), gate == "followers" ? bot.TwitchFollowerStatus() : "");
        return CPHInline.TikTokPermissionDecision(gate, bot.ArgBool("tiktokEventReaderActive"), bot.ArgBool("tiktokIsFollower"), bot.ArgInt("tiktokFollowStatus"), bot.ArgBool("tiktokIsModerator"), bot.ArgBool("tiktokHasAdminBadge"), bot.ArgBool("tiktokHasFansBadge"), bot.ArgInt("tiktokFansLevel"));
    }
    internal static string Refusal(CPHInline bot, CPHInline.Cfg cfg, string gate)
    {
        // Any gate not matched below falls back to the generic ViewerTtsDenied message.
        if (gate == "fanclub") return bot.IsFromTwitch() ? cfg.ViewerTtsDenied : cfg.TikTokDeniedFanClub; if (gate == "superfans") return cfg.ViewerTtsDenied;
        if (gate == "followers") return bot.IsFromTwitch() ? cfg.TwitchDeniedFollowers : cfg.TikTokDeniedFollowers; if (gate == "moderators") return bot.IsFromTwitch() ? cfg.TwitchDeniedModerators : cfg.TikTokDeniedModerators;
        if (gate == "reader") return cfg.TikTokEventReaderRequired; return cfg.ViewerTtsDenied;
    }
    internal static void SendLine(CPHInline bot, string line)
    {
        if (string.IsNullOrEmpty(line)) return; bool twitch = bot.IsFromTwitch(); line = OutgoingChat.ClampForPlatform(line, twitch);
        // Non-Twitch lines go out as a JSON websocket broadcast with the message escaped.
        if (twitch) bot.CPH.SendMessage(line, true); else bot.CPH.WebsocketBroadcastJson("{\"action\":\"sendChatbotMessage\",\"args\":{\"message\":\"" + AiJson.Escape(line) + "\"}}");
    }
    internal static bool TryViewerTts(CPHInline bot, string raw)
    {
        CPHInline.Cfg cfg = C; string rest = null; string prefix = cfg.ViewerTtsPrefix ?? ".";
        // "!tts" must be followed by whitespace or the end of the text, so "!ttsfoo" is not taken
        // as the command. The configurable prefix has no such rule.
        if (raw.StartsWith("!tts", StringComparison.OrdinalIgnoreCase) && (raw.Length == 4 || char.IsWhiteSpace(raw[4]))) rest = raw.Substring(4).Trim();
        else if (prefix.Length > 0 && raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) rest = raw.Substring(prefix.Length).Trim();
        // Once a prefix matches, the message counts as handled even if it is refused later.
        if (rest == null) return false; bot.ViewerTtsHandled = true; if (!cfg.ViewerTtsOn) { SendLine(bot, "Viewer TTS is switched off."); BotDiagnostics.Diag(C, "viewer tts off; sent status"); return true; }
        // Text that cleans to empty is refused silently, and only the reason is logged.
        string reason; rest = CleanViewerTts(rest, out reason); if (rest.Length == 0) { BotDiagnostics.Diag(C, "viewer tts refused: " + reason); return true; }
        rest = TruncateTts(rest, cfg.ViewerTtsMaxChars); if (rest.Length == 0) { BotDiagnostics.Diag(C, "viewer tts refused: too long"); return true; }
        if (CPHInline.IsBlocked(rest)) { BotDiagnostics.Diag(C, "viewer tts refused: blocked word"); return true; }
        string gate = Permission(bot, cfg); if (gate != "allow") { SendLine(bot, Refusal(bot, cfg, gate)); BotDiagnostics.Diag(C, "viewer tts refused: permission " + gate); return true; }
        // Muted viewers are dropped without any chat reply or log entry.
        string viewer = bot.ViewerName(); DateTime now = DateTime.UtcNow; if (ViewerTtsRuntime.IsMuted(viewer)) return true;
        lock (ViewerTtsLock)
        {
            if (ViewerTtsLast.TryGetValue(viewer, out DateTime last) && (now - last).TotalSeconds < cfg.ViewerTtsViewerSeconds) { BotDiagnostics.Diag(C, "viewer tts refused: viewer cooldown"); return true; }
            // The cooldown is stamped before the repeat check, so a request refused for repeating
            // still starts a new cooldown. Pruning removes entries older than 30 minutes.
            ViewerTtsLast[viewer] = now; if (ViewerTtsLast.Count > 1000) { var stale = new List<string>(); foreach (var kv in ViewerTtsLast) if ((now - kv.Value).TotalMinutes > 30) stale.Add(kv.Key); foreach (var key in stale) ViewerTtsLast.Remove(key); }
        }
        if (ViewerTtsRuntime.CountAndShouldMute(viewer, rest)) { BotDiagnostics.Diag(C, "tts muted viewer=" + (viewer.Length > 0 ? viewer : "viewer") + " after 5 repeats"); return true; }
        Enqueue(bot, rest); BotDiagnostics.Diag(C, "viewer tts queued len=" + rest.Length + " waiting=" + Waiting); return true;
    }
    /// <summary>
    /// When these are null, Clear and ClearAnswerSpeech only drop queued items and cannot stop
    /// speech in progress.
    /// </summary>
    internal static object ViewerTtsSpeaker; internal static Type ViewerTtsSpeakerType;
    private static Thread ViewerThread;
    internal static int AnswerSpeechClears;
    internal static string LastAnswerSpeechText = "";
    private static DateTime AnswerStreamStartedAt = DateTime.MinValue;
    private static int AnswerSentenceCount;
    private static bool AnswerFirstAudioLogged;
    private static bool CurrentIsAnswer;
    /// <summary>
    /// VoiceSlot defaults to "viewer". The worker picks voice and slot from IsAnswer, not from this
    /// field.
    /// </summary>
    internal sealed class ViewerTtsItem { internal string Text; internal DateTime QueuedAt; internal string Voice; internal bool IsAnswer; internal string VoiceSlot = "viewer"; }
}
