/*
 * Stands in for ESPN's site API (https://site.api.espn.com), which SportsLookup.cs reads for NFL
 * record and score questions:
 *   GET /apis/site/v2/sports/football/nfl/teams/{id}/schedule?season=YYYY   a team's season
 *   GET /apis/site/v2/sports/football/nfl/scoreboard?dates=YYYYMMDD          the games of one day
 * The games come from stubs/data/nfl-season.txt (a few made-up teams' games by week), laid on the
 * calendar of the season asked for. A game's state follows this server's clock: scheduled before
 * kickoff, in progress for 3 h 15 min (the score so far a share of the final one), then final.
 * Each competitor carries its overall record after the final games up to that one. A day is the
 * US Eastern day of the kickoff; no dates means today. An unknown team id is a 404.
 */
using System.Globalization;

namespace Stubs.Routes;

public static class Espn
{
    sealed class Team { public string Id, Abbr, Name; }
    sealed class Game { public int Week, Day, AwayPts, HomePts; public TimeSpan Kickoff; public Team Away, Home; }

    static readonly TimeSpan Length = TimeSpan.FromMinutes(195);
    static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    static readonly string[] Days = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
    static readonly List<Team> Teams = new List<Team>();
    static readonly List<Game> Games = new List<Game>();

    public static void Map(WebApplication app)
    {
        Load(File.ReadAllLines(Stub.DataFile("nfl-season.txt")));
        var g = Stub.OnHost(app, "site.api.espn.com");
        g.MapGet("/apis/site/v2/sports/football/nfl/teams/{id}/schedule", (string id, string season) => Schedule(id, season));
        g.MapGet("/apis/site/v2/sports/football/nfl/scoreboard", (string dates) => Scoreboard(dates));
    }

    static void Load(string[] lines)
    {
        foreach (string line in lines)
        {
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 4 && f[0] == "team") Teams.Add(new Team { Id = f[1], Abbr = f[2], Name = string.Join(" ", f.Skip(3)) });
            else if (f.Length == 8 && f[0] == "game")
                Games.Add(new Game
                {
                    Week = int.Parse(f[1]), Day = Array.IndexOf(Days, f[2]), Kickoff = TimeSpan.Parse(f[3], CultureInfo.InvariantCulture),
                    Away = Teams.First(t => t.Abbr == f[4]), AwayPts = int.Parse(f[5]), Home = Teams.First(t => t.Abbr == f[6]), HomePts = int.Parse(f[7])
                });
        }
    }

    static IResult Schedule(string id, string season)
    {
        Team team = Teams.FirstOrDefault(t => t.Id == id);
        if (team == null) return Stub.Json(new { code = 404, message = "No team with id " + id }, 404);
        int year;
        if (string.IsNullOrEmpty(season)) year = SeasonOf(EasternNow());
        else if (!int.TryParse(season, out year) || year < 1920 || year > 2200) return Stub.Json(new { code = 400, message = "Bad season " + season }, 400);
        var events = Events(year, (game, day) => game.Away == team || game.Home == team);
        return Stub.Json(new
        {
            season = new { year, type = 2, name = "Regular Season" },
            team = new { id = team.Id, abbreviation = team.Abbr, displayName = team.Name },
            events
        });
    }

    static IResult Scoreboard(string dates)
    {
        DateTime day;
        if (string.IsNullOrEmpty(dates)) day = EasternNow();
        else if (!DateTime.TryParseExact(dates, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            return Stub.Json(new { code = 400, message = "Bad dates " + dates }, 400);
        int year = SeasonOf(day);
        var events = Events(year, (game, kickoffDay) => kickoffDay == day.Date);
        return Stub.Json(new { season = new { year, type = 2 }, day = new { date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, events });
    }

    static DateTime EasternNow() { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Eastern).Date; }

    /// <summary>A season starts in September; January and February games belong to the one before.</summary>
    static int SeasonOf(DateTime day) { return day.Month >= 3 ? day.Year : day.Year - 1; }

    /// <summary>The season's games in kickoff order, with records kept as they go; those that pass
    /// the filter (given the game and its Eastern kickoff day) are answered.</summary>
    static List<object> Events(int year, Func<Game, DateTime, bool> wanted)
    {
        DateTime laborDay = new DateTime(year, 9, 1);
        while (laborDay.DayOfWeek != DayOfWeek.Monday) laborDay = laborDay.AddDays(1);
        DateTime weekOneSunday = laborDay.AddDays(6);
        var placed = Games.Select((game, i) =>
        {
            int offset = game.Day <= 3 ? game.Day : game.Day - 7; // Thursday to Saturday come before that week's Sunday
            DateTime day = weekOneSunday.AddDays(7 * (game.Week - 1) + offset);
            DateTime kickoff = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day + game.Kickoff, DateTimeKind.Unspecified), Eastern);
            return new { game, day, kickoff, n = i + 1 };
        }).OrderBy(p => p.kickoff).ThenBy(p => p.n);

        DateTime now = DateTime.UtcNow;
        var records = Teams.ToDictionary(t => t, t => new int[3]); // wins, losses, ties
        var events = new List<object>();
        foreach (var p in placed)
        {
            Game game = p.game;
            bool final = now >= p.kickoff + Length, live = !final && now >= p.kickoff;
            double share = final ? 1 : live ? (now - p.kickoff).TotalMinutes / Length.TotalMinutes : 0;
            int away = (int)(game.AwayPts * share), home = (int)(game.HomePts * share);
            if (final)
            {
                int[] a = records[game.Away], h = records[game.Home];
                if (away > home) { a[0]++; h[1]++; } else if (home > away) { h[0]++; a[1]++; } else { a[2]++; h[2]++; }
            }
            if (!wanted(game, p.day)) continue;
            string id = year.ToString(CultureInfo.InvariantCulture) + p.n.ToString("D3", CultureInfo.InvariantCulture);
            string date = p.kickoff.ToString("yyyy-MM-dd'T'HH:mm'Z'", CultureInfo.InvariantCulture);
            string description = final ? "Final" : live ? "In Progress" : "Scheduled";
            var status = new { type = new { state = final ? "post" : live ? "in" : "pre", completed = final, description, detail = description } };
            object Competitor(Team t, string homeAway, int points, int otherPoints)
            {
                int[] r = records[t];
                string record = r[0] + "-" + r[1] + (r[2] > 0 ? "-" + r[2] : "");
                return new
                {
                    id = t.Id, homeAway, winner = final && points > otherPoints,
                    team = new { id = t.Id, abbreviation = t.Abbr, displayName = t.Name },
                    score = new { value = (double)points, displayValue = points.ToString(CultureInfo.InvariantCulture) },
                    record = new[] { new { type = "total", description = "Overall Record", displayValue = record } }
                };
            }
            events.Add(new
            {
                id, date, name = game.Away.Name + " at " + game.Home.Name, shortName = game.Away.Abbr + " @ " + game.Home.Abbr,
                season = new { year }, seasonType = new { type = 2, abbreviation = "reg" }, week = new { number = game.Week },
                competitions = new[] { new { id, date, status, competitors = new[] { Competitor(game.Home, "home", home, away), Competitor(game.Away, "away", away, home) } } },
                status
            });
        }
        return events;
    }
}
