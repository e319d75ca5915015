/*
 * Shared state and plumbing for the answer providers: the breaker table that marks a provider (or
 * one of its models) dead until a time, one HTTP POST helper that every provider call goes
 * through, and the two shape checks AnswerAcceptance uses to ask for a source line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal static class ModelProviders
{
    /// <summary>Guards DeadUntil; OllamaService takes it to lift the local breaker.</summary>
    internal static readonly object BreakerLock = new object();
    /// <summary>Provider key (for example "ollama", "cloud:groq", "gemini:model") to the UTC time it may be tried again.</summary>
    internal static readonly Dictionary<string, DateTime> DeadUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    internal static bool IsDead(string key)
    {
        lock (BreakerLock)
        {
            DateTime until;
            if (!DeadUntil.TryGetValue(key ?? "", out until)) return false;
            if (DateTime.UtcNow < until) return true;
            DeadUntil.Remove(key);
            return false;
        }
    }

    internal static void MarkDead(string key, int seconds)
    {
        lock (BreakerLock) DeadUntil[key ?? ""] = DateTime.UtcNow.AddSeconds(Math.Max(1, seconds));
    }

    /// <summary>
    /// Posts body and returns the response text. status is the HTTP status, or 0 when no response
    /// arrived. A non-success status or a transport failure throws, so callers count it as a miss.
    /// </summary>
    internal static string HttpPost(string url, string body, string contentType, IDictionary<string, string> headers, int timeoutMs, out int status)
    {
        status = 0;
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = contentType;
        req.Timeout = Math.Max(1, timeoutMs);
        req.ReadWriteTimeout = Math.Max(1, timeoutMs);
        if (headers != null) foreach (var h in headers) req.Headers[h.Key] = h.Value;
        byte[] bytes = new UTF8Encoding(false).GetBytes(body ?? "");
        req.ContentLength = bytes.Length;
        try
        {
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)resp.StatusCode;
                return r.ReadToEnd();
            }
        }
        catch (WebException we)
        {
            var er = we.Response as HttpWebResponse;
            if (er != null) status = (int)er.StatusCode;
            throw;
        }
    }

    private static readonly Regex SourceLine = new Regex(@"\bSource:\s*\S", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static bool HasSourceLine(string answer) { return SourceLine.IsMatch(answer ?? ""); }

    // "who is the best ...", "top 5 ...", "richest ...": a ranking of named things changes over
    // time and needs a source like any other fact.
    private static readonly Regex Ranking = new Regex(
        @"\b(best|greatest|worst|richest|biggest|largest|tallest|fastest|strongest|most\s+(popular|famous|successful|valuable)|top\s*\d+|number\s+one|ranked|ranking)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Asking = new Regex(@"\b(who|what|which|name|list)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static bool IsNamedRankingQuestion(string question)
    {
        string q = question ?? "";
        return Ranking.IsMatch(q) && Asking.IsMatch(q);
    }
}
