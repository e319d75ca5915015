/*
 * Answers NFL record and score questions only when both a team and an intent are recognised,
 * reading ESPN JSON through a fetch delegate the caller supplies. FindTeam picks the team from the
 * fixed table and IntentFor chooses record or score. Any explicit year other than the current one
 * makes the method abstain. RecordAnswer tallies the team's season schedule, and ScoreAnswer reads
 * the scoreboard for the requested day. Both build sentences that end in an ESPN citation, and
 * TryAnswer returns an answer only when that citation is present, so every path that yields an
 * empty string ends as an abstention.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Deterministic grounding for the mainstream-sports questions a bare local model
/// cannot answer without a fresh network source. A team name alone is not proof of
/// Sports intent: a record or score intent is required as well.
///
/// This is deliberately a tiny ESPN adapter, not a chatbot. We return only a source-
/// cited fact/time when ESPN exposes it; otherwise the caller abstains normally.
/// </summary>
internal static class SportsLookup
{
    /// <summary>
    /// This label is written into each answer and returned through TryAnswer's source out
    /// parameter.
    /// </summary>
    internal const string EspnSource = "ESPN";

    /// <summary>
    /// Record means the season standing; Score covers final results, live scores, postponements and
    /// scheduled kickoffs.
    /// </summary>
    internal enum Intent { None, Record, Score }

    /// <summary>Sports support is limited to the NFL. ESPN's scoreboard and team-schedule
    /// feeds are the football source of truth; no NBA/MLB/NHL data is fetched or synthesized.</summary>
    internal sealed class NflTeam
    {
        /// <summary>
        /// Id is put into the schedule URL and compared with a competitor's team.id; Abbr is a
        /// second identity check and also a keyword searched for in the question.
        /// </summary>
        internal string Id, Name, Abbr, Nickname;
        internal NflTeam(string id, string name, string abbr, string nickname)
        {
            Id = id; Name = name; Abbr = abbr; Nickname = nickname;
        }
    }

    /// <summary>
    /// Order matters, because FindTeam returns the first entry whose name or abbreviation appears
    /// in the question.
    /// </summary>
    private static readonly NflTeam[] Teams = new NflTeam[]
    {
        new NflTeam("22", "Arizona Cardinals", "ARI", "Cardinals"),
        new NflTeam("1", "Atlanta Falcons", "ATL", "Falcons"),
        new NflTeam("33", "Baltimore Ravens", "BAL", "Ravens"),
        new NflTeam("2", "Buffalo Bills", "BUF", "Bills"),
        new NflTeam("29", "Carolina Panthers", "CAR", "Panthers"),
        new NflTeam("3", "Chicago Bears", "CHI", "Bears"),
        new NflTeam("4", "Cincinnati Bengals", "CIN", "Bengals"),
        new NflTeam("5", "Cleveland Browns", "CLE", "Browns"),
        new NflTeam("6", "Dallas Cowboys", "DAL", "Cowboys"),
        new NflTeam("7", "Denver Broncos", "DEN", "Broncos"),
        new NflTeam("8", "Detroit Lions", "DET", "Lions"),
        new NflTeam("9", "Green Bay Packers", "GB", "Packers"),
        new NflTeam("34", "Houston Texans", "HOU", "Texans"),
        new NflTeam("11", "Indianapolis Colts", "IND", "Colts"),
        new NflTeam("30", "Jacksonville Jaguars", "JAX", "Jaguars"),
        new NflTeam("12", "Kansas City Chiefs", "KC", "Chiefs"),
        new NflTeam("13", "Las Vegas Raiders", "LV", "Raiders"),
        new NflTeam("24", "Los Angeles Chargers", "LAC", "Chargers"),
        new NflTeam("14", "Los Angeles Rams", "LAR", "Rams"),
        new NflTeam("15", "Miami Dolphins", "MIA", "Dolphins"),
        new NflTeam("16", "Minnesota Vikings", "MIN", "Vikings"),
        new NflTeam("17", "New England Patriots", "NE", "Patriots"),
        new NflTeam("18", "New Orleans Saints", "NO", "Saints"),
        new NflTeam("19", "New York Giants", "NYG", "Giants"),
        new NflTeam("20", "New York Jets", "NYJ", "Jets"),
        new NflTeam("21", "Philadelphia Eagles", "PHI", "Eagles"),
        new NflTeam("23", "Pittsburgh Steelers", "PIT", "Steelers"),
        new NflTeam("25", "San Francisco 49ers", "SF", "49ers"),
        new NflTeam("26", "Seattle Seahawks", "SEA", "Seahawks"),
        new NflTeam("27", "Tampa Bay Buccaneers", "TB", "Buccaneers"),
        new NflTeam("10", "Tennessee Titans", "TEN", "Titans"),
        new NflTeam("28", "Washington Commanders", "WAS", "Commanders")
    };

    /// <summary>
    /// Uses the same team and intent checks as TryAnswer, but skips the year check and never
    /// fetches.
    /// </summary>
    internal static bool IsSportsQuestion(string question) { return FindTeam(question) != null && IntentFor(question) != Intent.None; }

    internal static string TryAnswer(string question, DateTime now, Func<string, string> fetch, out string source)
    {
        source = "";
        // A null fetch abstains instead of throwing, so the network source always comes from the
        // caller.
        if (fetch == null) return "";
        NflTeam t = FindTeam(question);
        Intent intent = IntentFor(question);
        if (t == null || intent == Intent.None) return "";
        // Any four-digit 20xx year in the question that differs from now.Year abstains, because
        // only current-season data is read.
        if (HasConflictingYear(question, now) || HasExplicitWrongSeason(question, now)) return "";

        string answer = intent == Intent.Record
            ? RecordAnswer(t, now, fetch)
            : ScoreAnswer(t, question, now, fetch);
        // Every failure path in the two builders returns "", which fails this check, so the caller
        // gets "" and an empty source.
        if (!HasEspnSource(answer)) return "";
        source = EspnSource;
        return answer;
    }

    /// <summary>Raw GET with a short timeout; any failure yields an empty string.</summary>
    internal static string HttpGet(string url)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // 3500 ms for both limits; any exception, including a timeout or a non-success status,
            // yields "".
            req.Timeout = 3500; req.ReadWriteTimeout = 3500;
            req.UserAgent = "StreamBuddy/1.1";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }
        catch { return ""; }
    }

    internal static bool HasEspnSource(string text)
    {
        // Matches anywhere in the text, ignoring case, and requires "Source:" followed by the
        // whole word ESPN.
        return Regex.IsMatch(text ?? "", @"\bSource:\s*ESPN\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Only an answer that cites ESPN is accepted (trimmed); anything else
    /// yields an empty string.</summary>
    internal static string AcceptSourced(string answer)
    {
        return HasEspnSource(answer) ? (answer ?? "").Trim() : "";
    }

    internal static bool IsStaleEventDate(string eventDate, DateTime requestedDate)
    {
        // An unparseable date counts as stale, and the comparison uses the calendar day only,
        // ignoring the time.
        DateTime when; return !DateTime.TryParse(eventDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when) || when.Date != requestedDate.Date;
    }

    internal static DateTime RequestedDate(string question, DateTime now)
    {
        // An ISO date in the question takes priority over "yesterday". An impossible date such as
        // month 13 throws in the constructor, is caught, and falls through to the later checks.
        Match m = Regex.Match(question ?? "", @"\b(20\d{2})-(\d{2})-(\d{2})\b");
        int y, mo, d;
        if (m.Success && int.TryParse(m.Groups[1].Value, out y) && int.TryParse(m.Groups[2].Value, out mo) && int.TryParse(m.Groups[3].Value, out d))
        { try { return new DateTime(y, mo, d); } catch { } }
        if (Regex.IsMatch(question ?? "", @"\byesterday\b", RegexOptions.IgnoreCase)) return now.AddDays(-1).Date;
        return now.Date;
    }

    internal static Intent IntentFor(string question)
    {
        string q = question ?? "";
        bool score = Regex.IsMatch(q, @"\b(score|scores|playing|play|played|game|games|matchup|kickoff|start time|final|result|results|schedule|win|won|lose|lost|beat)\b", RegexOptions.IgnoreCase);
        bool record = Regex.IsMatch(q, @"\b(record|records|standing|standings|season|wins|losses?|doing|division|rank|ranked|so far)\b", RegexOptions.IgnoreCase);
        // When both patterns match, Record wins: "did the Bills win, what's their record" is
        // Record. "wins" matches only the record pattern, because the word boundaries stop "win"
        // from matching inside it.
        if (score && !record) return Intent.Score;
        if (record) return Intent.Record;
        return Intent.None;
    }

    internal static NflTeam FindTeam(string question)
    {
        string q = question ?? "";
        // Nicknames are trusted only when "nfl" or "football" appears, because words like "Giants"
        // occur in ordinary questions; full names and abbreviations are accepted on their own.
        bool footballContext = Regex.IsMatch(q, @"\b(nfl|football)\b", RegexOptions.IgnoreCase);
        foreach (NflTeam t in Teams)
            if (Word(q, t.Name) || Regex.IsMatch(q, @"\b" + Regex.Escape(t.Abbr) + @"\b")) return t;
        if (footballContext)
        {
            foreach (NflTeam t in Teams)
                if (Word(q, t.Nickname)) return t;
        }
        return null;
    }

    private static bool Word(string text, string word)
    {
        // Escaping treats the team text as a literal, and the word boundaries stop it from
        // matching inside a longer word.
        return Regex.IsMatch(text ?? "", @"\b" + Regex.Escape(word ?? "") + @"\b", RegexOptions.IgnoreCase);
    }

    private static bool HasConflictingYear(string question, DateTime now)
    {
        foreach (Match m in Regex.Matches(question ?? "", @"\b(20\d{2})\b"))
        {
            int y;
            // One differing year is enough to abstain, even if another year in the question equals
            // the current one.
            if (int.TryParse(m.Groups[1].Value, out y) && y != now.Year) return true;
        }
        return false;
    }

    private static bool HasExplicitWrongSeason(string question, DateTime now)
    {
        // A current-season fact must not answer a request for another season. We still do
        // not implement arbitrary year browsing; an explicit non-current year abstains.
        return HasConflictingYear(question, now);
    }

    private static string RecordAnswer(NflTeam team, DateTime now, Func<string, string> fetch)
    {
        // The season query uses now.Year, and the response's season.year is checked again so that
        // data for another year abstains; a missing year (0) is accepted.
        string url = "https://site.api.espn.com/apis/site/v2/sports/football/nfl/teams/" + team.Id + "/schedule?season=" + now.Year.ToString(CultureInfo.InvariantCulture);
        string json = fetch(url);
        if (string.IsNullOrEmpty(json)) return "";
        AiJson.JNode root = AiJson.ParseJson(json);
        if (root == null) return "";
        int season = AiJson.JInt(root, "season.year", 0);
        if (season != 0 && season != now.Year) return "";
        AiJson.JNode events = AiJson.JGet(root, "events");
        if (events == null || events.Arr == null) return "";

        int wins = 0, losses = 0, ties = 0, seen = 0;
        string overall = "";
        foreach (AiJson.JNode ev in events.Arr)
        {
            if (ev == null || ev.Obj == null) continue;
            // An event without its own season year inherits the document's year.
            int evSeason = AiJson.JInt(ev, "season.year", season);
            if (evSeason != 0 && evSeason != now.Year) continue;
            string type = AiJson.JStr(ev, "seasonType.abbreviation", "");
            // Only regular-season games are counted; an event with no type label is kept.
            if (type.Length > 0 && type != "reg") continue;
            // Games dated after today are skipped, and an event whose date cannot be parsed is
            // skipped too.
            DateTime evDate; if (!DateTime.TryParse(AiJson.JStr(ev, "date", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out evDate) || EasternDate(evDate) > now.Date) continue;
            AiJson.JNode comp = AiJson.JGet(ev, "competitions.0");
            if (comp == null) continue;
            string state = AiJson.JStr(comp, "status.type.state", AiJson.JStr(ev, "status.type.state", ""));
            bool completed = AiJson.JBool(comp, "status.type.completed", AiJson.JBool(ev, "status.type.completed", false));
            string desc = AiJson.JStr(comp, "status.type.description", AiJson.JStr(ev, "status.type.description", ""));
            // A game counts only when completed is true and either the state is "post" or the
            // description contains "final". Competition fields are read first, and the event's
            // fields serve as fallbacks.
            if (!completed || (state != "post" && !Regex.IsMatch(desc, @"\bfinal\b", RegexOptions.IgnoreCase))) continue;
            AiJson.JNode me = FindCompetitor(comp, team);
            if (me == null) continue;
            seen++;
            string recordText = OverallRecord(me);
            // Each counted game overwrites overall, so the value kept comes from the last game in
            // feed order that carries a total record.
            if (recordText.Length > 0) overall = recordText;
            bool mine = AiJson.JBool(me, "winner", false);
            AiJson.JNode other = OtherCompetitor(comp, me);
            bool theirs = other != null && AiJson.JBool(other, "winner", false);
            // When neither side is flagged as winner, the game counts as a tie, so a 20-20 final
            // adds one to ties.
            if (mine) wins++; else if (theirs) losses++; else ties++;
        }
        if (seen == 0) return "";
        // The feed's overall record is preferred over the tally, and "10-7" becomes "10-7-0".
        // Without it, 9 wins, 3 losses and 1 tie give "9-3-1".
        string record = overall.Length > 0 ? NormalizeRecord(overall) : wins + "-" + losses + "-" + ties;
        // Record text that is not in digit W-L-T form abstains instead of being quoted.
        if (!Regex.IsMatch(record, @"^\d+-\d+-\d+$")) return "";
        return "The " + team.Name + " are " + record + " in the " + now.Year.ToString(CultureInfo.InvariantCulture) + " NFL season. Source: ESPN. Date: " + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
    }

    private static string ScoreAnswer(NflTeam team, string question, DateTime now, Func<string, string> fetch)
    {
        DateTime target = RequestedDate(question, now);
        string url = "https://site.api.espn.com/apis/site/v2/sports/football/nfl/scoreboard?dates=" + target.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string json = fetch(url);
        if (string.IsNullOrEmpty(json)) return "";
        AiJson.JNode root = AiJson.ParseJson(json);
        if (root == null) return "";
        AiJson.JNode events = AiJson.JGet(root, "events");
        if (events == null || events.Arr == null) return "";

        // This flag is set when the team appears in the feed but on another day. The closing "no
        // game" sentence is then suppressed and the method abstains.
        bool matchedWrongDate = false;
        foreach (AiJson.JNode ev in events.Arr)
        {
            if (ev == null || ev.Obj == null) continue;
            AiJson.JNode comp = AiJson.JGet(ev, "competitions.0");
            if (comp == null) continue;
            AiJson.JNode me = FindCompetitor(comp, team);
            if (me == null) continue;
            DateTime evDate; if (!DateTime.TryParse(AiJson.JStr(ev, "date", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out evDate) || EasternDate(evDate) != target.Date) { matchedWrongDate = true; continue; }
            AiJson.JNode other = OtherCompetitor(comp, me);
            string opp = other == null ? "their opponent" : AiJson.JStr(other, "team.displayName", "their opponent");
            bool completed = AiJson.JBool(comp, "status.type.completed", AiJson.JBool(ev, "status.type.completed", false));
            string state = AiJson.JStr(comp, "status.type.state", AiJson.JStr(ev, "status.type.state", ""));
            string desc = AiJson.JStr(comp, "status.type.description", AiJson.JStr(ev, "status.type.description", ""));
            // The first event for the team on the target date decides the answer. The checks run
            // in this order: final, then postponed or cancelled, then in progress, then scheduled.
            if (completed && (state == "post" || Regex.IsMatch(desc, @"\bfinal\b", RegexOptions.IgnoreCase)))
            {
                // A missing opponent scores 0 and is named "their opponent".
                int mine = ScoreFor(me), theirs = other == null ? 0 : ScoreFor(other);
                return "Final: " + team.Name + " " + mine.ToString(CultureInfo.InvariantCulture) + ", " + opp + " " + theirs.ToString(CultureInfo.InvariantCulture) + ". Source: ESPN. Date: " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
            }
            if (Regex.IsMatch(desc, @"\b(postponed|canceled|cancelled)\b", RegexOptions.IgnoreCase))
                return "The " + team.Name + " game today against " + opp + " is " + desc.ToLowerInvariant() + ". Source: ESPN. Date: " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
            if (state == "in" || Regex.IsMatch(desc, @"\bin progress\b", RegexOptions.IgnoreCase))
            {
                int mine = ScoreFor(me), theirs = other == null ? 0 : ScoreFor(other);
                return "The " + team.Name + " are playing " + opp + " now: " + mine.ToString(CultureInfo.InvariantCulture) + "-" + theirs.ToString(CultureInfo.InvariantCulture) + ". Source: ESPN. Date: " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
            }
            string time = StartTime(ev, me);
            // The answer says "today" when the target is today and otherwise gives the date; the
            // time is left out when StartTime returns "".
            return "The " + team.Name + " are scheduled to play " + opp + (target.Date == now.Date ? " today" : " on " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + (time.Length > 0 ? " at " + time : "") + ". Source: ESPN. Date: " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
        }
        if (matchedWrongDate) return "";
        // This line runs only when no event in the feed involves the team, so the absence of a
        // game is stated as a sourced fact.
        return "The " + team.Name + " have no NFL game " + (target.Date == now.Date ? "today" : "on " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + ". Source: ESPN. Date: " + target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
    }

    private static DateTime EasternDate(DateTime when)
    {
        try { return TimeZoneInfo.ConvertTime(when, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")).Date; }
        catch { return when.Date; }
    }

    private static AiJson.JNode FindCompetitor(AiJson.JNode comp, NflTeam team)
    {
        AiJson.JNode competitors = AiJson.JGet(comp, "competitors");
        if (competitors == null || competitors.Arr == null) return null;
        foreach (AiJson.JNode c in competitors.Arr)
        {
            if (c == null) continue;
            // Either the id or a case-insensitive abbreviation match identifies the team; the
            // first matching competitor is returned.
            if (AiJson.JStr(c, "team.id", "") == team.Id || string.Equals(AiJson.JStr(c, "team.abbreviation", ""), team.Abbr, StringComparison.OrdinalIgnoreCase)) return c;
        }
        return null;
    }

    private static AiJson.JNode OtherCompetitor(AiJson.JNode comp, AiJson.JNode target)
    {
        AiJson.JNode competitors = AiJson.JGet(comp, "competitors");
        if (competitors == null || competitors.Arr == null) return null;
        // Returns the first non-null competitor that is not the very node passed in as target.
        foreach (AiJson.JNode c in competitors.Arr) if (c != null && !object.ReferenceEquals(c, target)) return c;
        return null;
    }

    private static string OverallRecord(AiJson.JNode competitor)
    {
        AiJson.JNode rec = AiJson.JGet(competitor, "record");
        if (rec == null || rec.Arr == null) return "";
        foreach (AiJson.JNode r in rec.Arr)
        {
            if (r == null) continue;
            string type = AiJson.JStr(r, "type", "");
            string desc = AiJson.JStr(r, "description", "");
            // The first entry whose type is "total" or whose description contains "overall"
            // supplies the display string.
            if (type == "total" || Regex.IsMatch(desc, @"\boverall\b", RegexOptions.IgnoreCase)) return AiJson.JStr(r, "displayValue", "");
        }
        return "";
    }

    private static string NormalizeRecord(string record)
    {
        string s = (record ?? "").Trim();
        // Two-part records gain a zero tie count so that they pass RecordAnswer's W-L-T check.
        if (Regex.IsMatch(s, @"^\d+-\d+$")) s += "-0";
        return s;
    }

    private static int ScoreFor(AiJson.JNode competitor)
    {
        AiJson.JNode score = AiJson.JGet(competitor, "score");
        if (score == null) return 0;
        string disp = AiJson.JStr(competitor, "score.displayValue", "");
        // displayValue is tried first; after that a nonzero numeric score is truncated to int, and
        // anything else reads as 0.
        int n; if (int.TryParse(disp, out n)) return n;
        if (score.Num != 0) return (int)score.Num;
        return 0;
    }

    private static string StartTime(AiJson.JNode ev, AiJson.JNode target)
    {
        string iso = AiJson.JStr(ev, "date", "");
        DateTimeOffset dto;
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dto)) return "";
        try
        {
            // Converting to this Windows zone applies daylight saving, so a 17:00 UTC summer
            // kickoff shows as "1:00 PM ET". If the zone cannot be found or the conversion fails,
            // the parsed time is printed with a UTC label instead.
            TimeZoneInfo et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            DateTime when = TimeZoneInfo.ConvertTime(dto, et).DateTime;
            return when.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET";
        }
        catch { return dto.ToString("h:mm tt", CultureInfo.InvariantCulture) + " UTC"; }
    }
}
