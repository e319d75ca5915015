/*
 * Pulls the bot's reply text out of captured output items. It prefers a sent message, then the
 * message field of a broadcast, then an info line, and skips info replies that only say the
 * message was hidden.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Reads what the bot says, for the Live chat panel.
///
/// A reply that only says the message was hidden is never repeated
/// from the "info" lines.
/// </summary>
internal static class BotReplyCapture
{
    /// <summary>
    /// True when a reply says the message was hidden, rather than what the
    /// bot thought: it starts with "[message " or "[command ", or is
    /// exactly "[redacted]".
    /// </summary>
    internal static bool IsRedacted(string text)
    {
        // Null counts as empty, and surrounding spaces are trimmed before the prefixes are
        // compared.
        string t = (text ?? "").Trim();
        return t.StartsWith("[message ", StringComparison.Ordinal)
            || t.StartsWith("[command ", StringComparison.Ordinal)
            || t == "[redacted]";
    }

    /// <summary>
    /// The "message" value out of one JSON broadcast line, with the
    /// \n, \t and \r escapes turned back into characters.
    /// </summary>
    internal static string MessageFromBroadcast(string json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        const string key = "\"message\":\"";
        // Finds only the first occurrence of the key, written with no spaces around the colon, and
        // reads until the next unescaped quote. For example, a line holding "message":"hi\nyou"
        // gives hi, a newline and you.
        int at = json.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return "";
        at += key.Length;
        var sb = new System.Text.StringBuilder();
        while (at < json.Length)
        {
            char c = json[at];
            if (c == '\\' && at + 1 < json.Length)
            {
                // Any other escaped character is kept as itself, so an escaped quote gives a quote
                // and an escaped backslash gives a backslash.
                char n = json[++at];
                if (n == 'n') sb.Append('\n');
                else if (n == 't') sb.Append('\t');
                else if (n == 'r') sb.Append('\r');
                else sb.Append(n);
                at++;
                continue;
            }
            // An unescaped quote ends the value. Without one, the rest of the string is returned.
            if (c == '"') break;
            sb.Append(c);
            at++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The bot's reply out of the captured items, looked for in this order:
    /// a "send" item, then the message of a "broadcast" item, then an
    /// "info" item that starts with "AI chatbot reply: " and is not hidden.
    /// </summary>
    internal static string ReplyFrom(IEnumerable<string[]> items)
    {
        if (items == null) return "";
        // Each kind is searched across all items before the next kind, so a send item anywhere
        // wins over an earlier broadcast. The items are enumerated up to three times.
        foreach (string[] i in items)
        {
            if (i == null || i.Length < 2) continue;
            if (i[0] == "send") return i[1] ?? "";
        }
        foreach (string[] i in items)
        {
            if (i == null || i.Length < 2 || i[0] != "broadcast") continue;
            string m = MessageFromBroadcast(i[1]);
            if (!string.IsNullOrEmpty(m)) return m;
        }
        foreach (string[] i in items)
        {
            if (i == null || i.Length < 2 || i[0] != "info") continue;
            const string pre = "AI chatbot reply: ";
            if (!i[1].StartsWith(pre, StringComparison.Ordinal)) continue;
            string m = i[1].Substring(pre.Length).Trim();
            // A hidden reply is skipped, and the search goes on to later info lines.
            if (!IsRedacted(m)) return m;
        }
        return "";
    }
}
