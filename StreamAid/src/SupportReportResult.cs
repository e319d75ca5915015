/*
 * What the support backend made of one posted problem report: the outcome and, when it was
 * accepted, the reference code the streamer can quote to support.
 */
internal sealed class SupportReportResult
{
    internal SupportReportOutcome Outcome = SupportReportOutcome.NotSent;
    // The reference the backend gave for an accepted report, for the user to quote.
    internal string Code = "";
}
