/*
 * Checks two static rules: the failure notice for three of its four flag pairs, and the note check
 * on a problem report.
 */
using Xunit;

// The rules around failure notices and problem reports.
public class ProblemReportTests
{
    [Fact]
    public void NoticeOnlyWhenTheCloudFailedAndChatGotNoReply()
    {
        Assert.True(FailureNoticePolicy.ShouldShowDialog(true, false));
        Assert.False(FailureNoticePolicy.ShouldShowDialog(true, true));
        Assert.False(FailureNoticePolicy.ShouldShowDialog(false, false));
    }

    [Fact]
    public void ReportNeedsANote()
    {
        // A note of only spaces and line breaks counts as empty, while real text gives back an
        // empty string, meaning nothing is wrong.
        Assert.Equal(ProblemReportWindow.EmptyNoteMessage, ProblemReportWindow.NoteProblem("  \r\n "));
        Assert.Equal("", ProblemReportWindow.NoteProblem("the bot went quiet"));
    }
}
