/*
 * Answers Pokédex questions by matching the question against three patterns, then fetching the
 * species record from PokéAPI through the replaceable Fetch delegate. A number anywhere in the
 * question takes priority and yields the species name; otherwise a name pattern yields the number.
 * Both paths share one case-insensitive cache guarded by a lock and store only successful answers.
 * A 404 is reported as NotFound, and every other non-200 status or unreadable body as Network.
 * ResetForTests clears the cache and restores the real fetcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Grounding for Pokédex number questions — raw PokéAPI, the same pattern as
/// <see cref="SportsLookup"/>: a question with a determinate answer is answered from a
/// real source and the model never freely works it out.
///
/// Number → species name and species name → number both come from PokéAPI. A 404 is a
/// NotFound verdict; any other failure is Network, so the caller can fall back.
/// </summary>
internal static class PokemonLookup
{
    /// <summary>
    /// NotApplicable means no pattern matched; Network separates a lookup that failed from one
    /// whose species does not exist.
    /// </summary>
    internal enum Result { NotApplicable, Found, NotFound, Network }

    internal sealed class Response
    {
        internal int Status;
        internal string Body = "";
        public Response() {}
    }

    /// <summary>SEAM: tests script this instead of the network.</summary>
    internal static Func<string, Response> Fetch = DefaultFetch;

    /// <summary>
    /// Never throws and returns a Response for every outcome: status and body come from either a
    /// success or an error response, and status 0 means no HTTP response arrived at all.
    /// </summary>
    private static Response DefaultFetch(string url)
    {
        // 404 (and any other status) is a LEGITIMATE answer — the requested species does
        // not exist. Read the body regardless. A failure without a response is status 0.
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Both the response and read limits are 2000 ms, so a stalled service falls into the
            // Network result quickly.
            req.Timeout = 2000; req.ReadWriteTimeout = 2000;
            req.UserAgent = "StreamAid/1.0 Pokedex";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8);
                try { return new Response { Status = (int)resp.StatusCode, Body = r.ReadToEnd() }; }
                finally { if (r != null) r.Dispose(); }
            }
        }
        catch (WebException we)
        {
            // GetResponse throws for non-success codes such as 404, so the status is recovered
            // from the exception's response here; its body is read when possible and dropped if
            // reading fails.
            HttpWebResponse errResp = we.Response as HttpWebResponse;
            if (errResp == null) return new Response { Status = 0 };
            try { StreamReader r = new StreamReader(errResp.GetResponseStream(), Encoding.UTF8); try { return new Response { Status = (int)errResp.StatusCode, Body = r.ReadToEnd() }; } finally { if (r != null) r.Dispose(); } }
            catch { return new Response { Status = (int)errResp.StatusCode }; }
        }
        catch { return new Response { Status = 0 }; }
    }

    // Cache. A species' names/number never change, so a definitive answer is kept for the
    // process lifetime.
    private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every read and write of Cache goes through this lock, because Dictionary gives no safety for
    /// concurrent writes.
    /// </summary>
    private static readonly object CacheLock = new object();

    // "#150", "number 150", "150th pokemon", "150 in the national pokedex"
    private static readonly Regex ByNumber = new Regex(
        @"(?:#\s*(?<n>\d{1,6})\b|\b(?:number|no\.?)\s*(?<n>\d{1,6})\b|\b(?<n>\d{1,6})(?:st|nd|rd|th)?\s+(?:pokemon|pok[eé]mon)\b|\b(?<n>\d{1,6})\s+(?:in|of)\s+the\s+(?:national\s+)?pok[eé]dex\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "what number is Mewtwo in the pokedex"
    private static readonly Regex ByName = new Regex(
        @"\b(?:what|which)\s+(?:number|#)\s+(?:is|was|does)\s+(?<name>[A-Za-z0-9' .-]+?)(?:\s+(?:in|on)\s+the\s+(?:national\s+)?pok[eé]dex)?[?.!]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // reverse: "what is the pokedex number of mewtwo" / "number of mewtwo"
    private static readonly Regex NameForNumber = new Regex(
        @"\b(?:pok[eé]dex\s+number\s+(?:of|for)|number\s+(?:of|for))\s+(?<name>[A-Za-z0-9' .-]+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static Result TryAnswer(string question, out string answer)
    {
        answer = "";
        // Null becomes empty, which matches no pattern and ends as NotApplicable.
        string q = (question ?? "").Trim();

        // 1) explicit number in the question → species name
        Match mn = ByNumber.Match(q);
        // The number path wins over the name path; for example, "#150" captures n = 150 and never
        // reaches the name patterns.
        if (mn.Success)
        {
            int num;
            // Up to six digits can match, so values below 1 or above 100000 are rejected as
            // NotFound without a request; "#0" stops here.
            if (!int.TryParse(mn.Groups["n"].Value, out num) || num < 1 || num > 100000) return Result.NotFound;
            // The "n:" and "name:" prefixes keep number keys and name keys apart in the shared
            // cache.
            string key = "n:" + num;
            string cached = Cached(key);
            if (cached != null) { answer = cached; return Result.Found; }
            Response f = Fetch("https://pokeapi.co/api/v2/pokemon-species/" + num + "/");
            if (f.Status == 404) return Result.NotFound;
            if (f.Status != 200) return Result.Network;
            string name = Pretty(NameFromJson(f.Body));
            // A 200 body without a readable name is treated as Network and not cached, so a later
            // question retries the fetch.
            if (name.Length == 0) return Result.Network;
            answer = "Number " + num + " in the National Pokédex is " + name + ". Source: PokéAPI.";
            Remember(key, answer);
            return Result.Found;
        }

        // 2) name/species in the question → number
        Match mm = ByName.Match(q);
        // ByName is tried first because it also strips a trailing "in the pokedex"; NameForNumber
        // captures everything after "number of" up to the end.
        if (!mm.Success) mm = NameForNumber.Match(q);
        if (mm.Success)
        {
            // Punctuation is trimmed because NameForNumber has no trailing-punctuation group:
            // "number of mewtwo?" captures "mewtwo?", which becomes "mewtwo".
            string name = mm.Groups["name"].Value.Trim().Trim('.', '?', '!');
            if (name.Length == 0) return Result.NotFound;
            // Lower-casing here and in the URL makes "Mewtwo" and "mewtwo" share one cache entry
            // and one request.
            string key = "name:" + name.ToLowerInvariant();
            string cached = Cached(key);
            if (cached != null) { answer = cached; return Result.Found; }
            // Escaping keeps spaces, apostrophes and other captured characters from breaking the
            // URL path.
            Response f = Fetch("https://pokeapi.co/api/v2/pokemon-species/" + Uri.EscapeDataString(name.ToLowerInvariant()) + "/");
            if (f.Status == 404) return Result.NotFound;
            if (f.Status != 200) return Result.Network;
            int id = IdFromJson(f.Body);
            if (id <= 0) return Result.Network;
            // The displayed name comes from the response, not from the question, so the answer
            // uses the service's spelling.
            answer = Pretty(NameFromJson(f.Body)) + " is number " + id + " in the National Pokédex. Source: PokéAPI.";
            Remember(key, answer);
            return Result.Found;
        }

        return Result.NotApplicable;
    }

    private static string NameFromJson(string body)
    {
        // Any parse exception yields "", which TryAnswer turns into a Network result.
        try { AiJson.JNode r = AiJson.ParseJson(body); return AiJson.JStr(r, "name", ""); } catch { return ""; }
    }
    private static int IdFromJson(string body)
    {
        try { AiJson.JNode r = AiJson.ParseJson(body); return AiJson.JInt(r, "id", 0); } catch { return 0; }
    }
    /// <summary>
    /// Turns a slug into display text: "mr-mime" becomes "mr mime" and then "Mr mime", because only
    /// the first character is capitalised.
    /// </summary>
    private static string Pretty(string name)
    {
        string s = (name ?? "").Replace('-', ' ').Trim();
        if (s.Length == 0) return "";
        return char.ToUpper(s[0], CultureInfo.InvariantCulture) + s.Substring(1);
    }

    private static string Cached(string key)
    {
        lock (CacheLock)
        {
            string value;
            return Cache.TryGetValue(key, out value) ? value : null;
        }
    }

    private static void Remember(string key, string value)
    {
        lock (CacheLock) { Cache[key] = value; }
    }

    // ---------------------------------------------------------------
    // test seams
    // ---------------------------------------------------------------

    internal static void ResetForTests()
    {
        // Clearing first means a scripted Fetch in the next test cannot be bypassed by answers
        // kept from an earlier test.
        lock (CacheLock) { Cache.Clear(); }
        Fetch = DefaultFetch;
    }
}
