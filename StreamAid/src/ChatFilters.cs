/*
 * Screens chat text against two word lists and cleans up model replies. IsSexual and IsBlocked
 * lowercase the text and match each listed word only as a whole word, so a listed word inside a
 * longer word does not count. TidyReply strips a leading greeting and "you guys", and turns
 * exclamation marks into full stops.
 */
using System.Text.RegularExpressions;

internal static class ChatFilters
{
    internal static readonly string[] Blocked = {
        "fuck","shit","bitch","asshole","cunt","nigger","nigga","faggot","retard","good boy","good girl","good boi","good doggo"
    };
    internal static readonly string[] SexualWords = {
        "goon","goons","goonin","gooning","goonsession","porn","porno","pornhub","pornstar","pornstars","xxx","sex","sexy","sexual","sexting","nsfw","hentai","nude","nudes","naked","boobs","tits","dick","dicks","penis","vagina","genital","genitals","genitalia","genatalia","genataloa","genitaloa","genitala","genatala","genetalia","genetaloa","genatalya","genitalya","genatelia","genatolia","gena talia","gena taloa","gena talya","pussy","cock","cum","cumming","blowjob","handjob","anal","fetish","kink","kinky","erotic","onlyfans","edging","orgasm","horny","masturbate","masturbation","stripper","hooker","milf","johnny sins","lisa ann","lexington steele","adult film","adult films","adult actress","adult actresses","adult actor","adult actors"
    };

    internal static bool IsSexual(string s)
    {
        // Runs of whitespace collapse to one space first, so multi-word entries match however they
        // are spaced.
        var low = Regex.Replace(s.ToLowerInvariant(), @"\s+", " ").Trim();
        foreach (var w in SexualWords)
            if (Regex.IsMatch(low, @"\b" + Regex.Escape(w) + @"\b")) return true;
        return false;
    }

    internal static bool IsBlocked(string s)
    {
        var low = s.ToLowerInvariant();
        foreach (var w in Blocked)
            if (Regex.IsMatch(low, @"\b" + Regex.Escape(w) + @"\b")) return true;
        // This catches variants the list misses; for example, "Goodest boys" lowercases to
        // "goodest boys" and matches.
        if (Regex.IsMatch(low, @"\bgood\w*\s+(boy|boi|bouy|girl|doggo|dog)s?\b")) return true;
        return false;
    }

    private static readonly Regex OpenerTic = new Regex(@"^\s*(hey there|hey|hi there|hi|hello|oh|ahh+|aha|yo|okay so|ok so)\b[\s,!.:-]*", RegexOptions.IgnoreCase);
    private static readonly Regex GuysTic = new Regex(@",?\s*you guys\b", RegexOptions.IgnoreCase);
    internal static string TidyReply(string s)
    {
        // Only the first match is removed, and only at the start. Example: "hey! you guys rock!"
        // loses "hey! " and then "you guys", becomes " rock.", and returns "Rock.".
        var t = OpenerTic.Replace(s, "", 1);
        t = GuysTic.Replace(t, "").Replace("!", ".").Trim();
        // When nothing is left, as with "Hello!", the original text is returned trimmed but
        // otherwise unchanged.
        if (t.Length == 0) return s.Trim();
        if (char.IsLower(t[0])) t = char.ToUpper(t[0]) + t.Substring(1);
        return t;
    }
}
