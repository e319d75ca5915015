/*
 * Cleans a search answer before it is spoken. StripAuditSuffix trims the answer and cuts one
 * trailing bracketed citation and one parenthesised citation. It then takes either a combined
 * Source-then-Date tail or separate Date and Source tails, copying their values out, and
 * StripCitationTail repeats the citation removals. When the question names a relative day and the
 * answer holds no date of its own, the captured date goes in before the final punctuation.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>Strips the audit line / trailing source-date suffix off a Live-search answer BEFORE
/// it is spoken, and returns the source/date separately.</summary>
internal static class LiveAnswerText {
    // " Source: <anything> Date: <YYYY-MM-DD or whatever>" — anchored as a whole-line tail so an
    // answer merely MENTIONING a source can never be truncated mid-sentence.
    private static readonly Regex Audit = new Regex(
        @"\s+Source:\s*(?<source>.+?)(?:\.\s*|\s+)Date:\s*(?<date>[^.\r\n]*?)\.?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Used when the combined pattern fails; the date cannot contain a period or line break, and
    /// one final period stays out of the capture.
    /// </summary>
    private static readonly Regex TrailingDate = new Regex(
        @"\s+Date:\s*(?<date>[^.\r\n]*?)\.?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The source is captured lazily up to the end, so it may contain periods, but one final period
    /// is dropped.
    /// </summary>
    private static readonly Regex TrailingSource = new Regex(
        @"\s+Source:\s*(?<source>.+?)\.?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Trailing citations such as "... [DeepSeek, Reuters, et al., November 2025]" and
    // "... (See: BBC Sport, May 2025)".
    // Only treated as a citation — and stripped — when the tail carries a recognised
    // source/date/report vocabulary, so a trailing bracket that is part of the answer survives.
    private static readonly Regex TrailingBracketCitation = new Regex(
        @"\s*\[(?=[^\]]*(?:source|date|according|deepseek|reuters|associated press|bbc|espn|weather|network|search|website|report))[^\]]{1,220}\]\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex TrailingParenCitation = new Regex(
        @"\s*\((?=[^)]*(?:source|date|according|deepseek|reuters|associated press|bbc|espn|weather|network|search|website|report))[^)]{1,220}\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-sensitive: 'According' and up to seven following words must be capitalised, so '
    /// According to the Associated Press.' is cut but ' according to him' stays.
    /// </summary>
    private static readonly Regex TrailingAccordingTo = new Regex(
        @"\s+According to (?:the )?(?:[A-Z][A-Za-z0-9&.'-]*)(?:\s+[A-Z][A-Za-z0-9&.'-]*){0,6}\.?\s*$",
        RegexOptions.CultureInvariant);
    private static readonly Regex TrailingOpenCitation = new Regex(@"[\s]*[\[\(]\s*$", RegexOptions.CultureInvariant);
    // Relative-date gate: a source date is only folded into the answer when the question asks
    // about a relative day (yesterday, last night, tonight, ...).
    private static readonly Regex RelativeDay = new Regex(
        @"\b(last night|yesterday|tonight|today|this morning|this afternoon|this evening)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Any standalone four-digit number counts as a date, so an answer that names a year never gets
    /// a second date.
    /// </summary>
    private static readonly Regex AlreadyDated = new Regex(
        @"\b(yesterday|today|tonight|last night|this morning|this afternoon|this evening|\d{1,2}\s+(January|February|March|April|May|June|July|August|September|October|November|December)|\d{4})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Answer with any trailing audit line and citation removed; source/date set from it
    /// when present. When the question asks about a relative day and the answer carries no date
    /// of its own, the source date is folded INTO the final sentence as "on 20 May 2026".</summary>
    internal static string StripAuditSuffix(string answer, string question, out string source, out string date) {
        source = "";
        date = "";
        // Null comes back as an empty string, and the out values stay empty.
        if (String.IsNullOrEmpty(answer)) return answer ?? "";
        string text = answer.Trim();
        // Citations go first because the audit patterns are anchored at the end and miss a Source
        // tail followed by a citation.
        Match bracketCitation = TrailingBracketCitation.Match(text);
        if (bracketCitation.Success) text = text.Substring(0, bracketCitation.Index).TrimEnd();
        Match parenCitation = TrailingParenCitation.Match(text);
        if (parenCitation.Success) text = text.Substring(0, parenCitation.Index).TrimEnd();
        // Example: 'Rain is expected. Source: Met feed. Date: today.' gives source 'Met feed',
        // date 'today' and text 'Rain is expected.'.
        Match audit = Audit.Match(text);
        if (audit.Success) {
            source = audit.Groups["source"].Value.Trim();
            date = audit.Groups["date"].Value.Trim();
            text = text.Substring(0, audit.Index).TrimEnd();
        } else {
            // Date is cut before Source is tried, since Source's capture would otherwise swallow a
            // trailing Date clause.
            Match dateTail = TrailingDate.Match(text);
            if (dateTail.Success) {
                date = dateTail.Groups["date"].Value.Trim();
                text = text.Substring(0, dateTail.Index).TrimEnd();
            }
            Match sourceTail = TrailingSource.Match(text);
            if (sourceTail.Success) {
                source = sourceTail.Groups["source"].Value.Trim();
                text = text.Substring(0, sourceTail.Index).TrimEnd();
            }
        }
        text = StripCitationTail(text);
        // Example: question 'who won last night', answer 'City won 2-1.' and a yyyy-MM-dd date
        // give 'City won 2-1 on <day> <month> <year>.'.
        if (date.Length > 0 && RelativeDay.IsMatch(question ?? "") && !AlreadyDated.IsMatch(text)) {
            string natural = NaturalDate(date);
            if (natural.Length > 0) text = AddInsideSentence(text, natural);
        }
        return text;
    }

    private static string StripCitationTail(string text) {
        if (String.IsNullOrEmpty(text)) return text ?? "";
        string stripped = text.Trim();
        // Each pass removes one of every tail shape, so stacked tails come off over several
        // passes; it stops once nothing changes.
        for (int pass = 0; pass < 3; pass++) {
            string before = stripped;
            Match bracket = TrailingBracketCitation.Match(stripped);
            if (bracket.Success) stripped = stripped.Substring(0, bracket.Index).TrimEnd();
            Match paren = TrailingParenCitation.Match(stripped);
            if (paren.Success) stripped = stripped.Substring(0, paren.Index).TrimEnd();
            Match trailing = TrailingAccordingTo.Match(stripped);
            if (trailing.Success) stripped = stripped.Substring(0, trailing.Index).TrimEnd();
            Match open = TrailingOpenCitation.Match(stripped);
            if (open.Success) stripped = stripped.Substring(0, open.Index).TrimEnd();
            if (stripped == before) break;
        }
        return stripped;
    }

    /// <summary>The audit line for the log (one line only).</summary>
    internal static string AuditLine(string source, string date) {
        // Null or empty prints '(none)'; OneLine turns CR and LF into spaces so each entry stays
        // on one log line.
        return "live audit source=" + (String.IsNullOrEmpty(source) ? "(none)" : OneLine(source))
            + " date=" + (String.IsNullOrEmpty(date) ? "(none)" : OneLine(date));
    }

    /// <summary>A yyyy-MM-dd source date as "18 May 2026"; any other text is returned trimmed.</summary>
    private static string NaturalDate(string date) {
        DateTime parsed;
        // Only the exact yyyy-MM-dd form is reformatted, with invariant English month names; text
        // such as 'today' passes through trimmed.
        if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return parsed.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        return (date ?? "").Trim();
    }

    /// <summary>Date woven INTO the final sentence before its terminator — "…finished 18-29 on
    /// 20 May 2026."</summary>
    private static string AddInsideSentence(string text, string natural) {
        int end = text.Length;
        while (end > 0 && (text[end - 1] == '.' || text[end - 1] == '!' || text[end - 1] == '?')) end--;
        string punctuation = text.Substring(end);
        if (punctuation.Length == 0) punctuation = ".";
        return text.Substring(0, end).TrimEnd() + " on " + natural + punctuation;
    }

    private static string OneLine(string s) {
        return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
