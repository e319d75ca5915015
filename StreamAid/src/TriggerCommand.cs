/*
 * The chat word that asks the bot a question ("!ai" unless set). One process-wide value:
 * TryValidate normalises a proposal ("Ask" becomes "!ask") and refuses words that clash with the
 * viewer-TTS prefix or another command, TrySet applies a valid one, and Matches reads the question
 * after the trigger in a chat line.
 */
using System;

internal static class TriggerCommand
{
    internal const string Default = "!ai";
    private static volatile string current = Default;

    internal static string Get() { return current; }
    internal static void Reset() { current = Default; }

    /// <summary>The command that already owns this word, or null when it is free.</summary>
    internal static string ReservedReason(string command)
    {
        string c = (command ?? "").Trim().ToLowerInvariant();
        if (c == "!tts") return "viewer TTS";
        if (c == "!clip") return "the clip command";
        if (c == "!play" || c == "!song" || c == "!sr" || c == "!skip" || c == "!next" || c == "!queue" || c == "!queued"
            || c == "!list" || c == "!current" || c == "!playing" || c == "!resume" || c == "!pause" || c == "!stop"
            || c == "!volume" || c == "!vol") return "the music commands";
        return null;
    }

    internal static bool TryValidate(string raw, out string normalized, out string error, string ttsPrefix)
    {
        normalized = "";
        error = "";
        string t = (raw ?? "").Trim().ToLowerInvariant();
        if (t.Length > 0 && t[0] != '!') t = "!" + t;
        if (t.Length < 2) { error = "Enter a trigger such as !ai."; return false; }
        if (t.Length > 12) { error = "Keep the trigger to 12 characters or fewer."; return false; }
        for (int i = 1; i < t.Length; i++)
            if (!char.IsLetterOrDigit(t[i]) && t[i] != '_') { error = "The trigger can use letters, numbers and underscores after !."; return false; }
        if (!string.IsNullOrEmpty(ttsPrefix) && t.StartsWith(ttsPrefix, StringComparison.OrdinalIgnoreCase))
        { error = "The trigger starts with the viewer-TTS prefix (" + ttsPrefix + "). Pick another one."; return false; }
        string reserved = ReservedReason(t);
        if (reserved != null) { error = "That trigger is already used by " + reserved + ". Pick another one."; return false; }
        normalized = t;
        return true;
    }

    internal static bool TrySet(string raw, out string error, string ttsPrefix)
    {
        string normalized;
        if (!TryValidate(raw, out normalized, out error, ttsPrefix)) return false;
        current = normalized;
        return true;
    }

    /// <summary>
    /// True when text starts with the trigger as a whole word; question is then the rest, trimmed,
    /// and otherwise the whole text, trimmed (TwitchChat reads it for "!tts" lines).
    /// </summary>
    internal static bool Matches(string text, out string question)
    {
        string t = (text ?? "").Trim(), trig = current;
        question = t;
        if (!t.StartsWith(trig, StringComparison.OrdinalIgnoreCase)) return false;
        if (t.Length > trig.Length && !char.IsWhiteSpace(t[trig.Length])) return false;
        question = t.Substring(trig.Length).Trim();
        return true;
    }
}
