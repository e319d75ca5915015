/*
 * The small question and answer classifiers the engine and AnswerAcceptance rest on:
 * TimeSensitivePolicy (current events and song requests), FactLookupPolicy (questions with one
 * factual answer), AnswerPipeline (answers that do not answer) and LocalFallbackPolicy (when the
 * local model stands in for the cloud, with its shared failure streak).
 */
using System;
using System.Text.RegularExpressions;

internal static class TimeSensitivePolicy
{
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex Music = new Regex(@"^\s*!?(play|sr|song|songrequest|spotify)\b\s+\S", Opt);
    private static readonly Regex Current = new Regex(
        @"\b(today|tonight|yesterday|tomorrow|right now|currently|current|latest|this (week|month|year|season|morning|afternoon|evening)|last (night|week|game|match)|score|scores|won|win|weather|forecast|news|price|stock|election|standings|schedule|live)\b", Opt);

    /// <summary>A song request: "play x", "!sr x", "song x".</summary>
    internal static bool IsMusicRequest(string text) { return Music.IsMatch(text ?? ""); }
    /// <summary>The answer depends on when it is asked.</summary>
    internal static bool IsTimeSensitive(string question) { return Current.IsMatch(question ?? ""); }
}

internal static class FactLookupPolicy
{
    private static readonly Regex Fact = new Regex(
        @"\b(who (is|was|won|invented|wrote|founded|discovered|directed)|when (did|was|is|were)|what year|how (many|much|old|tall|far|long)|where (is|was)|capital of|population of|born in|date of|founded in)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static bool IsFactShaped(string question) { return Fact.IsMatch(question ?? ""); }
}

internal static class AnswerPipeline
{
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex NonAnswer = new Regex(
        @"(\bi (don't|do not|dont) know\b|\bi'?m not sure\b|\bi (can't|cannot|can not) (answer|tell|say|find|access|browse)\b|\bno (information|data) (on|about)\b|\bas an ai\b|\bi (don't|do not) have (access|information|real-time|current)\b|\bmy knowledge cutoff\b)", Opt);
    private static readonly Regex Refusal = new Regex(
        @"^\s*(i('d| would) rather not|i (can't|cannot|won't) (help|talk|go) (with|into|about)|let's keep (it|chat)|that's not something i)", Opt);

    /// <summary>Text that answers nothing: "I don't know", "as an AI", "I can't browse".</summary>
    internal static bool IsNonAnswer(string answer) { return string.IsNullOrEmpty(answer) || NonAnswer.IsMatch(answer); }
    /// <summary>A polite decline in ordinary chat, which is a fine reply there.</summary>
    internal static bool IsConversationalRefusal(string answer) { return Refusal.IsMatch(answer ?? ""); }
}

internal static class LocalFallbackPolicy
{
    private static readonly object gate = new object();
    private static int streak;
    private static bool localActive;

    /// <summary>Consecutive cloud failures, cleared by a cloud answer.</summary>
    internal static int Streak { get { lock (gate) return streak; } }
    /// <summary>True while the local model answers because the cloud kept failing.</summary>
    internal static bool LocalActive { get { lock (gate) return localActive; } }

    /// <summary>"always", "afterFailures" or "off" (blank and unknown values).</summary>
    internal static string NormalizeMode(string mode)
    {
        string m = (mode ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        if (m == "always" || m == "on" || m == "true") return "always";
        if (m == "afterfailures" || m == "afterfailure" || m == "failures") return "afterFailures";
        return "off";
    }

    internal static bool ShouldWarmAtStartup(string mode, bool localOn)
    {
        return localOn && NormalizeMode(mode) == "always";
    }

    /// <summary>Warm before the failure that would hand answers to the local model.</summary>
    internal static bool ShouldWarmOnRequest(string mode, bool localOn, int failureLimit, int currentStreak)
    {
        if (!localOn) return false;
        string m = NormalizeMode(mode);
        if (m == "always") return true;
        return m == "afterFailures" && currentStreak >= Math.Max(1, failureLimit) - 1;
    }

    /// <summary>Records a cloud failure; true when the local model should answer this question.</summary>
    internal static bool CloudFailed(string mode, int failureLimit)
    {
        lock (gate)
        {
            streak++;
            string m = NormalizeMode(mode);
            bool use = m == "always" || (m == "afterFailures" && streak >= Math.Max(1, failureLimit));
            if (m == "afterFailures" && use) localActive = true;
            return use;
        }
    }

    internal static void CloudAnswered()
    {
        lock (gate) { streak = 0; localActive = false; }
    }
}
