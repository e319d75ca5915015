/*
 * Writes timestamped diagnostic lines to a file and builds a one-line status summary of the AI
 * providers. Diag is the single writer: LogAnnouncement and other callers hand it a message, which
 * is written only when diagnostics are on and a file path is set. HealthSummary learns provider
 * health only through the isDead callback its caller supplies.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

internal static class BotDiagnostics {
 // Records where an announcement was sent.
 internal static void LogAnnouncement(CPHInline.Cfg cfg, bool twitch, bool tiktok) {
  string dest = twitch && tiktok ? "twitch + tiktok" : twitch ? "twitch" : tiktok ? "tiktok" : "none";
  Diag(cfg, "announce -> " + dest);
 }

 /// <summary>
 /// Every failure, including a write error, is swallowed, so logging never throws to its caller.
 /// </summary>
 internal static void Diag(CPHInline.Cfg cfg, string msg) {
  try {
   if (cfg == null || !cfg.DiagOn) return;
   string path = cfg.DiagFile; if (string.IsNullOrEmpty(path)) return;
   // Before each write, a file over 2,097,152 bytes is renamed to the same path plus ".1",
   // replacing any earlier copy, so at most two files exist; a failed rotation is ignored and the
   // append still runs.
   try { var fi = new FileInfo(path); if (fi.Exists && fi.Length > 2097152L) { string old = path + ".1"; if (File.Exists(old)) File.Delete(old); File.Move(path, old); } } catch { }
   msg = CPHInline.RedactSecrets(msg);
   // Times are UTC in a fixed invariant format ending in Z, and the message has passed through
   // RedactSecrets first.
   string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + " | " + msg + "\r\n";
   File.AppendAllText(path, line);
   if (cfg.Verbose) Console.WriteLine("diag: " + msg);
  } catch { }
 }

 /// <summary>
 /// CR and LF become spaces and double quotes become single quotes, so a value stays on one log
 /// line.
 /// </summary>
 internal static string OneLine(string s) {
  return (s ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
 }

 // One-line provider status. Health is judged by the dead-cache.
 internal static string HealthSummary(CPHInline.Cfg cfg, Func<string, bool> isDead, string stickyGemini, string lastProvider, int lastLatency) {
  var sb = new StringBuilder();
  sb.Append("gemini:");
  if (!cfg.GeminiEnabled) sb.Append("off");
  else if (isDead("cloud:gemini")) sb.Append("throttled");
  else {
   // A remembered model is shown by name only while its own key is not dead; otherwise the count
   // of configured Gemini models not yet dead is shown.
   string cand = stickyGemini; if (cand == null || isDead("gemini:" + cand)) cand = null;
   int left = 0; foreach (var m in cfg.GeminiModels) { if (!isDead("gemini:" + m)) left++; }
   sb.Append(cand != null ? cand.Replace("gemini-", "") : left + " models left");
  }
  foreach (var f in cfg.Fallbacks) {
   sb.Append(" | " + f.Name + ":" + (!f.Enabled ? "off" : isDead("cloud:" + f.Name) ? "throttled" : "ok"));
  }
  sb.Append(" | ollama:" + (!cfg.OllamaEnabled ? "off" : (isDead("ollama") ? "down" : "ok")));
  // lastProvider must not be null since its Length is read directly; an empty value prints none,
  // giving for example "last:none/0ms".
  sb.Append(" | last:" + (lastProvider.Length == 0 ? "none" : lastProvider.Replace("gemini-", "")) + "/" + lastLatency + "ms");
  return sb.ToString();
 }
}
