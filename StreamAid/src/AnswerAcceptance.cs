internal static class AnswerAcceptance
{
    // Conversational chat may stay unsourced, but factual/current/ranking answers
    // must carry a source line or admit they cannot be answered from here.
    internal static bool RequiresSource(string question)
    {
        return TimeSensitivePolicy.IsTimeSensitive(question)
            || FactLookupPolicy.IsFactShaped(question)
            || ModelProviders.IsNamedRankingQuestion(question);
    }

    internal static bool Accept(string question, string answer, bool fallback, bool deliberateDecline)
    {
        if (string.IsNullOrEmpty(answer)) return false;
        if (deliberateDecline) return true;
        if (fallback) return false;
        bool needsSource = RequiresSource(question);
        bool hasSource = ModelProviders.HasSourceLine(answer);
        if (needsSource && !hasSource) return false;
        if (!needsSource && AnswerPipeline.IsConversationalRefusal(answer)) return true;
        return hasSource || !AnswerPipeline.IsNonAnswer(answer);
    }
}
