/*
 * Holds one shared set of chat command words for music actions, both as dictionaries keyed by
 * action and as editable "action=alias, alias" text. Text is parsed line by line onto a copy of
 * the defaults, and each alias is normalised to a lowercase "!" word. The result is then
 * cross-checked against the AI trigger, the viewer-TTS prefix, reserved commands and duplicates,
 * either in one pass that stops at the first problem (TryValidateAll) or per action row
 * (ValidateRows). At run time, chat text is matched against the checked aliases either at the
 * message start or anywhere inside it, and each match maps to a fixed command word plus the
 * remaining text.
 */
using System;
using System.Collections.Generic;

// One set of music command words for Twitch and TikTok. Operators may replace
// an action's whole alias list, which removes that action's defaults.
internal static class StandaloneMusicCommands
{
    internal const string ConfigurationKey = "spotify.standalone";

    /// <summary>
    /// The order here sets the line order of FormatConfig, the order of checks, and which action
    /// wins ties when matching.
    /// </summary>
    internal static readonly string[] Actions = new string[]
    {
        "play", "queue", "skip", "current", "resume", "pause", "volume"
    };

    internal static string LabelFor(string action)
    {
        switch (action)
        {
            case "play": return "Play / request";
            case "queue": return "Queue / list";
            case "skip": return "Skip / next";
            case "current": return "Now playing";
            case "resume": return "Resume";
            case "pause": return "Pause / stop";
            case "volume": return "Volume";
            default: return action ?? "";
        }
    }

    internal static string EditorLabelFor(string action)
    {
        switch (action)
        {
            case "play": return "Play a song";
            case "queue": return "Show the queue";
            case "skip": return "Skip a song";
            case "current": return "Show current song";
            case "resume": return "Resume music";
            case "pause": return "Pause music";
            case "volume": return "Change volume";
            default: return action ?? "";
        }
    }

    /// <summary>
    /// Maps an action to the bare command word handed onward, without "!"; unknown actions give "",
    /// which the matchers would emit as a command with no word.
    /// </summary>
    internal static string CommandFor(string action)
    {
        switch (action)
        {
            case "play": return "play";
            case "queue": return "queue";
            case "skip": return "skip";
            case "current": return "current";
            case "resume": return "resume";
            case "pause": return "pause";
            case "volume": return "volume";
            default: return "";
        }
    }

    /// <summary>
    /// Built fresh on each call, with a case-insensitive key comparer, so parsers can overwrite
    /// entries without touching the shared defaults. Its content matches DefaultsText.
    /// </summary>
    internal static Dictionary<string, string[]> Defaults()
    {
        Dictionary<string, string[]> configured = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        configured["play"] = new string[] { "!play", "!song", "!sr" };
        configured["queue"] = new string[] { "!queue", "!queued", "!list" };
        configured["skip"] = new string[] { "!skip", "!next" };
        configured["current"] = new string[] { "!current", "!playing" };
        configured["resume"] = new string[] { "!resume" };
        configured["pause"] = new string[] { "!pause", "!stop" };
        configured["volume"] = new string[] { "!volume", "!vol" };
        return configured;
    }

    internal static string FormatAliases(string[] aliases)
    {
        return aliases == null || aliases.Length == 0 ? "" : String.Join(", ", aliases);
    }

    internal static string FormatConfig(Dictionary<string, string[]> aliases)
    {
        // A null dictionary prints DefaultsText. A missing or null action prints as "action=" with
        // nothing after it, which parses back to an empty list for that action.
        if (aliases == null) return DefaultsText;
        List<string> lines = new List<string>();
        foreach (string action in Actions)
        {
            string[] values;
            if (!aliases.TryGetValue(action, out values) || values == null) values = new string[0];
            lines.Add(action + "=" + FormatAliases(values));
        }
        // The output uses the same line layout and CRLF breaks as DefaultsText, so it parses back
        // to the same aliases.
        return String.Join("\r\n", lines.ToArray());
    }

    internal static bool TryParseConfig(string text, string aiTrigger, string ttsPrefix,
        out Dictionary<string, string[]> aliases, out string normalizedText, out string error)
    {
        // Parsing starts from the defaults, so an action left out of the text keeps its default
        // aliases, while a listed action replaces its whole list.
        aliases = Defaults();
        // Until parsing succeeds, the out values hold the defaults, so a caller that ignores the
        // false result still sees a usable configuration.
        normalizedText = DefaultsText;
        error = "";
        string source = (text ?? "").Trim();
        if (source.Length == 0)
        {
            error = "Add at least one standalone alias line, for example play=!play.";
            return false;
        }

        // Treats CRLF, CR and LF alike, so text pasted from any source splits into the same lines.
        string[] lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        HashSet<string> seenActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string rawLine in lines)
        {
            string line = (rawLine ?? "").Trim();
            if (line.Length == 0) continue;
            int equals = line.IndexOf('=');
            // A line with no "=" or with "=" as its first character has no action name, and both
            // are rejected.
            if (equals <= 0)
            {
                error = "Use one action per line, for example play=!play. Offending line: " + line;
                return false;
            }
            string action = line.Substring(0, equals).Trim().ToLowerInvariant();
            if (Array.IndexOf(Actions, action) < 0)
            {
                error = "Unknown standalone action '" + action + "'. Use play, queue, skip, current, resume, pause or volume.";
                return false;
            }
            // An action may appear only once, case-insensitively, so a later line cannot silently
            // override an earlier one.
            if (!seenActions.Add(action))
            {
                error = "The standalone action '" + action + "' appears more than once.";
                return false;
            }

            string aliasesText = line.Substring(equals + 1).Trim();
            // An empty right side, as in "pause=", gives an empty list, which removes that
            // action's defaults.
            string[] rawAliases = aliasesText.Length == 0 ? new string[0] : aliasesText.Split(',');
            List<string> parsed = new List<string>();
            foreach (string raw in rawAliases)
            {
                string alias;
                // Any bad alias rejects the whole text, with the error from TryNormalizeAlias. An
                // empty piece between commas counts as bad.
                if (!TryNormalizeAlias(raw, out alias, out error)) return false;
                if (alias.Length == 0) continue;
                parsed.Add(alias);
            }
            aliases[action] = parsed.ToArray();
        }

        string normalized;
        // The cross-checks run only after every line has parsed, because duplicates and conflicts
        // depend on all actions together.
        if (!TryValidateAll(aliases, aiTrigger, ttsPrefix, out normalized, out error)) return false;
        normalizedText = normalized;
        return true;
    }

    // Parse an in-progress editor without cross-checking aliases, so per-row
    // validation can mark every affected row. Startup and Save use TryValidateAll.
    internal static bool TryParseEditorConfig(string text,
        out Dictionary<string, string[]> aliases, out string error)
    {
        aliases = Defaults();
        error = "";
        string source = (text ?? "").Trim();
        // Unlike TryParseConfig, empty editor text is accepted and yields the defaults, so a
        // cleared editor does not show an error while typing.
        if (source.Length == 0) return true;

        string[] lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        HashSet<string> seenActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string rawLine in lines)
        {
            string line = (rawLine ?? "").Trim();
            if (line.Length == 0) continue;
            int equals = line.IndexOf('=');
            if (equals <= 0)
            {
                error = "Use one action per line, for example play=!play. Offending line: " + line;
                return false;
            }
            string action = line.Substring(0, equals).Trim().ToLowerInvariant();
            if (Array.IndexOf(Actions, action) < 0)
            {
                error = "Unknown standalone action '" + action + "'.";
                return false;
            }
            if (!seenActions.Add(action))
            {
                error = "The standalone action '" + action + "' appears more than once.";
                return false;
            }

            string current = line.Substring(equals + 1).Trim();
            string[] rawAliases = current.Length == 0 ? new string[0] : current.Split(',');
            List<string> parsed = new List<string>();
            foreach (string raw in rawAliases)
            {
                string alias;
                if (!TryNormalizeAlias(raw, out alias, out error)) return false;
                if (alias.Length == 0) continue;
                parsed.Add(alias);
            }
            aliases[action] = parsed.ToArray();
        }
        return true;
    }

    /// <summary>
    /// Returns at most one message per action, keyed by action name case-insensitively. The first
    /// failing alias in a row decides its message, and later aliases in that row are still checked
    /// so duplicates are seen.
    /// </summary>
    internal static Dictionary<string, string> ValidateRows(Dictionary<string, string[]> aliases,
        string aiTrigger, string ttsPrefix, out string normalizedText, out string error)
    {
        Dictionary<string, string> rowErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each accepted alias to the action that first used it. Rows are visited in Actions
        // order, so a duplicate is reported on the later row and names the earlier one.
        Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        normalizedText = "";
        error = "";
        if (aliases == null)
        {
            error = "No standalone music aliases were supplied.";
            return rowErrors;
        }

        // Counts only aliases that passed every check.
        int total = 0;
        foreach (string action in Actions)
        {
            string[] values;
            if (!aliases.TryGetValue(action, out values)) values = new string[0];
            if (values == null) values = new string[0];
            foreach (string raw in values)
            {
                string alias = (raw ?? "").Trim();
                if (alias.Length == 0)
                {
                    if (!rowErrors.ContainsKey(action))
                        rowErrors[action] = "An alias cannot be empty. Remove the comma or enter a command such as !play.";
                    continue;
                }
                if (!IsStableAlias(alias))
                {
                    if (!rowErrors.ContainsKey(action))
                        rowErrors[action] = "Use a command name such as !" + alias.TrimStart('!') + ".";
                    // A rejected alias is not recorded in seen, so a copy of it in another row
                    // gets that row's own error, not a duplicate message.
                    continue;
                }
                if (alias.Equals(aiTrigger ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    if (!rowErrors.ContainsKey(action))
                        rowErrors[action] = "This is already the shared AI trigger. Pick another name.";
                    continue;
                }
                if (ttsPrefix != null && ttsPrefix.Length > 0
                    && alias.StartsWith(ttsPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    if (!rowErrors.ContainsKey(action))
                        rowErrors[action] = "This starts with the viewer-TTS prefix (" + ttsPrefix + "). Pick another name.";
                    continue;
                }
                // A non-null reason rejects the alias unless it is one of this action's built-in
                // defaults, which keeps the default set valid.
                string reserved = TriggerCommand.ReservedReason(alias);
                if (reserved != null && !IsExpectedMusicCommand(alias, action))
                {
                    if (!rowErrors.ContainsKey(action))
                        rowErrors[action] = "This is already used by " + reserved + ". Pick another name.";
                    continue;
                }
                string previous;
                if (seen.TryGetValue(alias, out previous))
                {
                    if (!rowErrors.ContainsKey(action))
                        rowErrors[action] = "This name is also used by " + EditorLabelFor(previous) + ".";
                    continue;
                }
                seen[alias] = action;
                total++;
            }
        }

        // The "add at least one" message is used only when no row has its own error, so an
        // all-invalid editor shows row messages rather than this one.
        if (total == 0 && rowErrors.Count == 0)
            error = "Add at least one standalone alias, for example play=!play.";
        // Normalised text is produced only when nothing failed; otherwise it stays "".
        if (rowErrors.Count == 0 && error.Length == 0)
            normalizedText = FormatConfig(aliases);
        return rowErrors;
    }

    /// <summary>
    /// Runs the same checks as ValidateRows in the same order, but stops at the first failure with
    /// one message. A true result guarantees at least one alias, no duplicates ignoring case, and
    /// normalised text.
    /// </summary>
    internal static bool TryValidateAll(Dictionary<string, string[]> aliases, string aiTrigger, string ttsPrefix,
        out string normalizedText, out string error)
    {
        normalizedText = "";
        error = "";
        if (aliases == null)
        {
            error = "No standalone music aliases were supplied.";
            return false;
        }

        // Duplicates are checked across all actions, so "!next" cannot serve both skip and another
        // action.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int total = 0;
        foreach (string action in Actions)
        {
            string[] values;
            if (!aliases.TryGetValue(action, out values)) values = new string[0];
            if (values == null) values = new string[0];
            for (int i = 0; i < values.Length; i++)
            {
                string alias = (values[i] ?? "").Trim();
                if (alias.Length == 0)
                {
                    error = "The " + LabelFor(action) + " alias list contains an empty entry.";
                    return false;
                }
                if (!IsStableAlias(alias))
                {
                    error = "Use a command name such as !" + alias.TrimStart('!') + " for " + LabelFor(action) + ".";
                    return false;
                }
                if (alias.Equals(aiTrigger ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    error = "That alias is already the AI trigger. Pick another one.";
                    return false;
                }
                if (ttsPrefix != null && ttsPrefix.Length > 0
                    && alias.StartsWith(ttsPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    error = "That alias is already used by the viewer-TTS prefix (" + ttsPrefix + "). Pick another one.";
                    return false;
                }
                string reserved = TriggerCommand.ReservedReason(alias);
                // Built-in defaults pass even if TriggerCommand.ReservedReason reports them, but
                // only under their own action: "!stop" is accepted for pause and rejected for
                // volume.
                if (reserved != null && !IsExpectedMusicCommand(alias, action))
                {
                    error = "That alias is already used by " + reserved + ". Pick another one.";
                    return false;
                }
                if (!seen.Add(alias))
                {
                    error = "The standalone alias " + alias + " is used more than once.";
                    return false;
                }
                total++;
            }
        }

        // Every action may be emptied, but at least one alias must remain overall.
        if (total == 0)
        {
            error = "Add at least one standalone alias, for example play=!play.";
            return false;
        }

        normalizedText = FormatConfig(aliases);
        return true;
    }

    // Word matching at the start of a received chat message. The longest
    // matching alias wins and decides the action.
    internal static bool TryMatchAtStart(string text, Dictionary<string, string[]> aliases,
        out string command, out string rest)
    {
        command = "";
        rest = "";
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0 || aliases == null) return false;
        int bestLength = -1;
        // Every alias is tried; the skip on length means only a strictly longer match replaces the
        // current best, so on equal length the first in Actions order wins.
        foreach (string action in Actions)
        {
            string[] values;
            if (!aliases.TryGetValue(action, out values) || values == null) continue;
            foreach (string alias in values)
            {
                if (alias == null || alias.Length == 0 || alias.Length <= bestLength) continue;
                if (!trimmed.StartsWith(alias, StringComparison.OrdinalIgnoreCase)) continue;
                int index = alias.Length;
                // The alias must end at whitespace or at the end of the text. For example
                // "!playing x" does not match "!play", because "i" follows it, but it matches
                // "!playing", giving command "current x" and rest "x".
                if (index < trimmed.Length && !char.IsWhiteSpace(trimmed[index])) continue;
                bestLength = alias.Length;
                rest = trimmed.Substring(index).Trim();
                // The command is the canonical word plus the trimmed remainder, so every alias of
                // one action produces the same command word.
                command = CommandFor(action) + (rest.Length > 0 ? " " + rest : "");
            }
        }
        return bestLength >= 0;
    }

    // For a command embedded inside longer text. Length is not the primary
    // key: the earliest whole-word match wins, and only ties go to the longer alias.
    internal static bool TryFind(string text, Dictionary<string, string[]> aliases,
        out string command, out string rest)
    {
        command = "";
        rest = "";
        string haystack = text ?? "";
        if (haystack.Length == 0 || aliases == null) return false;
        int bestIndex = int.MaxValue, bestLength = -1;
        string bestCommand = "", bestRest = "";
        foreach (string action in Actions)
        {
            string[] values;
            if (!aliases.TryGetValue(action, out values) || values == null) continue;
            foreach (string alias in values)
            {
                if (alias == null || alias.Length == 0) continue;
                int search = 0;
                while (true)
                {
                    // Scans every occurrence ignoring case. Each hit counts only when whitespace
                    // or a text edge lies on both sides.
                    int index = haystack.IndexOf(alias, search, StringComparison.OrdinalIgnoreCase);
                    if (index < 0) break;
                    int after = index + alias.Length;
                    bool left = index == 0 || char.IsWhiteSpace(haystack[index - 1]);
                    bool right = after == haystack.Length || char.IsWhiteSpace(haystack[after]);
                    // An earlier position always beats a later one. Example: in "hey !skip now
                    // !play song", "!skip" at index 4 wins, giving command "skip now !play song".
                    if (left && right && (index < bestIndex
                        || (index == bestIndex && alias.Length > bestLength)))
                    {
                        bestIndex = index;
                        bestLength = alias.Length;
                        bestCommand = CommandFor(action);
                        bestRest = haystack.Substring(after).Trim();
                    }
                    // The search resumes after the whole hit, so the next occurrence of the same
                    // alias is found without an endless loop.
                    search = index + alias.Length;
                }
            }
        }
        if (bestLength < 0) return false;
        command = bestCommand + (bestRest.Length > 0 ? " " + bestRest : "");
        rest = bestRest;
        return true;
    }

    /// <summary>
    /// Turns one comma piece into a lowercase "!" command. Example: " Song " becomes "!song", while
    /// "!!x" fails because only letters, digits and underscores may follow the "!".
    /// </summary>
    private static bool TryNormalizeAlias(string input, out string normalized, out string error)
    {
        normalized = (input ?? "").Trim();
        error = "";
        if (normalized.Length == 0)
        {
            error = "An alias cannot be empty. Remove the comma or enter a command such as !play.";
            return false;
        }
        // A missing "!" is added only when the piece starts with a letter, digit or underscore;
        // any other first symbol is rejected.
        if (normalized[0] != '!')
        {
            if (!char.IsLetterOrDigit(normalized[0]) && normalized[0] != '_')
            {
                error = "Use a command name such as !" + normalized.TrimStart('!') + ".";
                return false;
            }
            normalized = "!" + normalized;
        }
        normalized = normalized.ToLowerInvariant();
        if (normalized.Length <= 1)
        {
            error = "An alias needs a name after !.";
            return false;
        }
        // The 12-character limit includes the leading "!", so at most eleven characters may follow
        // it.
        if (normalized.Length > 12)
        {
            error = "Keep each alias to " + 12 + " characters or fewer.";
            return false;
        }
        for (int i = 1; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (!char.IsLetterOrDigit(c) && c != '_')
            {
                error = "Aliases can use letters, numbers and underscores after !.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares ignoring case, and only under the keys listed in Actions; entries under other keys
    /// are never found.
    /// </summary>
    internal static bool ContainsAlias(Dictionary<string, string[]> aliases, string alias)
    {
        if (aliases == null || String.IsNullOrEmpty(alias)) return false;
        foreach (string action in Actions)
        {
            string[] values;
            if (!aliases.TryGetValue(action, out values) || values == null) continue;
            foreach (string value in values)
                if (String.Equals(value, alias, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// A quick shape check for dictionaries that did not come from TryNormalizeAlias: a "!"
    /// followed by at least one character, with no space or tab.
    /// </summary>
    private static bool IsStableAlias(string alias)
    {
        return alias.Length > 1 && alias[0] == '!'
            && alias.IndexOf(' ') < 0 && alias.IndexOf('\t') < 0;
    }

    private static bool IsExpectedMusicCommand(string alias, string action)
    {
        // The comparison is exact and case-sensitive. Aliases that came through TryNormalizeAlias
        // are already lowercase, so they match the default names.
        switch (action)
        {
            case "play": return alias == "!play" || alias == "!song" || alias == "!sr";
            case "queue": return alias == "!queue" || alias == "!queued" || alias == "!list";
            case "skip": return alias == "!skip" || alias == "!next";
            case "current": return alias == "!current" || alias == "!playing";
            case "resume": return alias == "!resume";
            case "pause": return alias == "!pause" || alias == "!stop";
            case "volume": return alias == "!volume" || alias == "!vol";
            default: return false;
        }
    }

    internal const string DefaultsText =
        "play=!play, !song, !sr\r\n" +
        "queue=!queue, !queued, !list\r\n" +
        "skip=!skip, !next\r\n" +
        "current=!current, !playing\r\n" +
        "resume=!resume\r\n" +
        "pause=!pause, !stop\r\n" +
        "volume=!volume, !vol";
}
