/*
 * Runs the clip chat command and posts its replies. StartClip checks a cooldown against a UTC
 * timestamp kept in a state file shared by both platforms, stores the new time, then records the
 * clip on a thread-pool thread so the caller is not held up. SendClipReply cleans and clamps each
 * reply, posts it to the platform the command came from and then raises an event.
 */
using System;
using System.Globalization;
using System.IO;

internal static class ClipCommands {
 internal static void StartClip(CPHInline bot, CPHInline.Cfg cfg, bool fromTwitch) {
  // Cooldown guard shared by both platforms
  try {
   // A missing, unreadable or unparseable state file counts as no earlier clip, so the command
   // goes ahead.
   if (!string.IsNullOrEmpty(cfg.ClipState) && File.Exists(cfg.ClipState)) {
    DateTime prev;
    if (DateTime.TryParse(File.ReadAllText(cfg.ClipState), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out prev)) {
     double el = (DateTime.UtcNow - prev).TotalSeconds;
     // The wait left is rounded up: with a 30 second cooldown and 12.4 seconds elapsed, 17.6
     // becomes 18s.
     if (el < cfg.ClipCooldown) { SendClipReply(bot, cfg, "Clip is on cooldown, try again in " + (int)Math.Ceiling(cfg.ClipCooldown - el) + "s.", fromTwitch); return; }
    }
   }
  } catch { }
  // The time is stored before recording, so a failed recording still starts the cooldown; the
  // round-trip "o" format matches the RoundtripKind parse above.
  try { File.WriteAllText(cfg.ClipState, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)); } catch { }
  System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) {
   ClipResult res = null;
   try { res = ClipService.RecordClip(); } catch { }
   // An exception from RecordClip is treated like a null result and gets the not-saved reply.
   if (res == null) { SendClipReply(bot, cfg, "Clip was not saved - open Meld and ask again.", fromTwitch); return; }
   BotDiagnostics.Diag(cfg, "clip: " + res.Outcome + " folder=" + LogRedaction.ChatTextTag(res.Folder) + " file=" + LogRedaction.ChatTextTag(res.FileName));
   SendClipReply(bot, cfg, res.ChatLine(), fromTwitch);
   // Optional hook so a host can react to a new clip.
   // No-op when nothing is registered.
   Action<ClipResult> clipHook = CPHInline.ClipResultHook;
   // Hook exceptions are swallowed so they cannot escape the thread-pool work item.
   if (clipHook != null) { try { clipHook(res); } catch { } }
  });
 }

 internal static void SendClipReply(CPHInline bot, CPHInline.Cfg cfg, string line, bool fromTwitch) {
  try {
   // Route the clip confirmation through the same sanitiser the AI replies use so
   // control characters can't reach any platform.
   string body = CPHInline.TidyReply(AiJson.Sanitize(line).Replace("\r", " ").Replace("\n", " ").Trim());
   while (body.Contains("  ")) body = body.Replace("  ", " ");
   // The limit is read apart from the clamped body because Accept checks the body against it after
   // clamping.
   int limit = OutgoingChat.PlatformLimit(fromTwitch);
   body = OutgoingChat.ClampForPlatform(body, fromTwitch);
   // A reply that ends up empty after cleaning and clamping is not sent.
   if (body.Length == 0) return;
   string rej;
   if (!OutgoingChat.Accept(body, false, limit, out rej)) return;
   bot.CPH.LogInfo("AI chatbot reply: " + LogRedaction.ChatTextTag(body));
   // Twitch replies go through SendMessage, while any other origin is sent as a JSON websocket
   // broadcast with the body passed through AiJson.Escape so quotes and control characters keep
   // the JSON valid.
   if (fromTwitch) bot.CPH.SendMessage(body, true);
   else bot.CPH.WebsocketBroadcastJson("{\"action\":\"sendChatbotMessage\",\"args\":{\"message\":\"" + AiJson.Escape(body) + "\"}}");
   IEngineEventSink ev = bot.Events;
   if (ev != null) {
    // A failing event sink is only logged, and by then the reply has already been sent.
    try { ev.Emit(new EngineEvent { Kind = "clip", Platform = fromTwitch ? "Twitch" : "TikTok", Viewer = bot.ViewerName(), Text = body, Level = 0 }); }
    catch (Exception exSink) { try { BotDiagnostics.Diag(cfg, "clip event sink failed: " + exSink.Message); } catch { } }
   }
  } catch { }
 }
}
