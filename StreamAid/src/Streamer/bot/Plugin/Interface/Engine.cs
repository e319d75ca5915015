using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Streamer.bot.Plugin.Interface {
    public class CPHInline {
        /// <summary>
        /// Each instance has its own argument bag and its own CPHMethods, but every CPHMethods
        /// writes to the same static Capture.
        /// </summary>
        public Dictionary<string, object> args = new Dictionary<string, object>();
        public CPHMethods CPH = new CPHMethods();
    }
    public class CPHMethods {
        public void LogInfo(string message) { Capture.Add("info", message); }
        public void LogWarn(string message) { Capture.Add("warn", message); }
        public void LogError(string message) { Capture.Add("error", message); }
        public void LogDebug(string message) { Capture.Add("debug", message); }
        public void SendMessage(string message, bool bot = true) { Capture.Add("send", message); }
        public void WebsocketBroadcastJson(string json) { Capture.Add("broadcast", json); }
    }
    public static class Capture {
        /// <summary>
        /// There is one list per process, and every access locks it; each entry is {kind, text},
        /// with null text stored as empty.
        /// </summary>
        static readonly List<string[]> items = new List<string[]>();
        public static void Add(string kind, string text) {
            lock (items) items.Add(new[] { kind, text ?? "" });
        }
        public static List<string[]> All() {
            // Returns a new list, so callers can iterate while plugins keep adding; the entry
            // arrays themselves are shared.
            lock (items) return new List<string[]>(items);
        }
        public static void Clear() {
            lock (items) items.Clear();
        }
    }
}

internal static class LogRedaction {
    internal const string Redacted = "[redacted]";
    // Replies, notices/intros and boundary prompts interpolate viewer names
    // and/or sentence bodies; every line is passed through one rule. Raw
    // snippets (q='…', hover titles, old trigger lines) are redacted unless
    // they are already a length tag.
    internal static string ChatTextTag(string text) {
        // Counts the untrimmed length, so the non-command text "  hi" gives "[message 4 chars]";
        // this is the tag form that IsSafeTag lets through.
        string t = text ?? "";
        bool isCommand = t.TrimStart().StartsWith(TriggerCommand.Get(), StringComparison.OrdinalIgnoreCase);
        return "[" + (isCommand ? "command" : "message") + " " + t.Length + " chars]";
    }
    internal static string ScrubLine(string line) {
        if (line == null) return "";
        string s = line;
        // Hover titles may embed a full message; redact before other passes.
        s = Regex.Replace(s, @"(?i)(\bsent\s*\(\d+\s*ms\)\s*:).*$", "$1 " + Redacted);
        int msgFrom = s.IndexOf("chat from ", StringComparison.OrdinalIgnoreCase);
        // Everything after "chat from " is dropped and only the credential rules run on the head,
        // so this return skips all later passes.
        if (msgFrom >= 0) return ScrubCredentials(s.Substring(0, msgFrom) + "chat from [redacted]");
        // The greedy capture runs to the last quote on the line; a value that is already in tag
        // form is kept as it is.
        s = Regex.Replace(s, @"q\s*=\s*""(.*)""", m =>
            IsSafeTag(m.Groups[1].Value) ? m.Value : @"q=""[redacted]""");
        s = Regex.Replace(s, @"q\s*=\s*'(.*)'", m =>
            IsSafeTag(m.Groups[1].Value) ? m.Value : "q='[redacted]'");
        s = ScrubCredentials(s);
        string[] markers = {
            "no answer to: ", "sent: ", "NOT CONFIRMED: the event stream never showed this reply: ",
            "NOT CONFIRMED in the chat: ", "ignored our own reply in chat: ",
            "replies are off, so this answer was not sent: ", "read-only link: reply not sent: ",
            "skipped, more than ", "typing did not land in the chat box"
        };
        // Markers are tried in array order, not by their position in the line; the first one found
        // ends the scrub, with all text after it redacted.
        foreach (string m in markers) {
            int i = s.IndexOf(m, StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;
            string head = s.Substring(0, i) + m;
            string payload = s.Substring(i + m.Length);
            if (m.StartsWith("skipped", StringComparison.OrdinalIgnoreCase)) {
                int colon = payload.IndexOf(": ");
                // Keeps the count up to the first ": ", so "skipped, more than 3: hi" ends as
                // "skipped, more than 3: [redacted]"; with no colon, the whole tail is redacted.
                if (colon >= 0) return head + payload.Substring(0, colon + 2) + Redacted;
            }
            return head + Redacted;
        }
        int trig = s.IndexOf(TriggerCommand.Get(), StringComparison.OrdinalIgnoreCase);
        // As a last pass, everything from the first occurrence of the trigger onward is cut.
        if (trig >= 0) return s.Substring(0, trig) + Redacted;
        return s;
    }
    static bool IsSafeTag(string value) {
        string t = (value ?? "").Trim();
        if (t.Equals(Redacted, StringComparison.OrdinalIgnoreCase)) return true;
        return Regex.IsMatch(t, @"^\[(message|command) \d+ chars\]$", RegexOptions.IgnoreCase);
    }
    static string ScrubCredentials(string s) {
        // A key followed by ':' or '=' becomes key=[redacted]; for example, "token: abc1," becomes
        // "token=[redacted],". The value ends at whitespace, a comma or a semicolon.
        s = Regex.Replace(s, @"(?i)\b(device.?token|access[_-]?token|refresh[_-]?token|token|api[_-]?key|authorization|bearer|password|secret|signing[_-]?key)\b\s*[:=]\s*(?:bearer\s+)?[^\s,;]+", "$1=" + Redacted);
        s = Regex.Replace(s, @"(?i)(bearer\s+)[A-Za-z0-9._~+/=-]{8,}", "$1" + Redacted);
        // Name keys match only when followed by '='.
        s = Regex.Replace(s, @"(?i)\b(user|username|nickname|viewer|handle)\s*=\s*[^\s,;]+", "$1=" + Redacted);
        return s;
    }
    internal static string Scrub(string text) {
        if (string.IsNullOrEmpty(text)) return "";
        // Null and empty give an empty string. CRLF is split the same way as LF, and lines are
        // rejoined with CRLF, so bare LF endings come back as CRLF.
        string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++) lines[i] = ScrubLine(lines[i]);
        return string.Join("\r\n", lines);
    }
}
internal sealed class EngineEvent {
    internal DateTime AtUtc;
    internal int Level;
    /// <summary>
    /// The string fields start empty rather than null.
    /// </summary>
    internal string Kind = "";
    internal string Platform = "";
    internal string Viewer = "";
    internal string Text = "";
}
