/*
 * The record behind failure notices and problem reports. CloudFailureInfo is one failed cloud
 * answer (or a manual report) as the diagnostic upload and the report summary read it: no key, no
 * token, and the question text only by opt-in. FailureNoticePolicy decides whether a failed answer
 * is worth telling the streamer about.
 */
internal sealed class CloudFailureInfo
{
    internal string Timestamp = "";
    internal string Version = "";
    internal string Windows = "";
    internal string DeviceId = "";
    internal string Platform = "";
    internal string Surface = "";
    internal string Kind = "";
    internal long MessageLength;
    internal string Provider = "";
    // HTTP status of the failed call; 0 when there was none.
    internal long Status;
    internal string ErrorClass = "";
    internal long ElapsedMs;
    internal long RetryCount;
    internal bool LocalFallback;
    internal bool ShortLine;
    internal string QuestionText = "";
    // The engine's last-answer name can be unset; the summary reads its length, so it stays a string.
    string engine = "";
    internal string Engine { get { return engine; } set { engine = value ?? ""; } }
}

internal static class FailureNoticePolicy
{
    /// <summary>
    /// A failed cloud answer is shown (notice and anonymous diagnostic) only when the viewer got no
    /// reply at all. When local AI or the short fallback line answered, chat was served and the
    /// Health page's AI route row carries the cloud state instead of a pop-up.
    /// </summary>
    internal static bool ShouldShowDialog(bool cloudFailed, bool replied)
    {
        return cloudFailed && !replied;
    }
}
