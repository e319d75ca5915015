/*
 * Calls the static policy helpers directly with chosen inputs: chat word filters and reply
 * tidying, song-skip permission and refusal messages, when the live link starts or stops, and
 * per-viewer ask limits.
 */
using System;
using Xunit;

// WinForms, the registry emulation and DPAPI under Mono are process-wide: run test classes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Rules that the chat, music and live-link jobs rest on, through the app's own policy classes.
public class ChatFilterTests
{
    [Fact]
    public void BlockedWordsMatchWholeWordsAndVariants()
    {
        // Matching ignores case and needs whole words, so the same letters inside a longer word
        // pass. A variant form of a blocked word is still caught.
        Assert.True(ChatFilters.IsBlocked("what the SHIT"));
        Assert.False(ChatFilters.IsBlocked("shitake mushrooms"));
        Assert.True(ChatFilters.IsBlocked("goodest boys here"));
        // Runs of spaces between words still match, while a place name that holds the same letters
        // does not.
        Assert.True(ChatFilters.IsSexual("show   me   adult  films"));
        Assert.False(ChatFilters.IsSexual("sussex county"));
    }

    [Fact]
    public void TidyReplyDropsOpenerAndShouting()
    {
        // The opener and the filler words are dropped, the first letter is capitalised and the
        // shouted mark becomes a full stop. A short reply is only trimmed.
        Assert.Equal("Rock.", ChatFilters.TidyReply("hey! you guys rock!"));
        Assert.Equal("Hello!", ChatFilters.TidyReply("  Hello!  "));
    }
}

public class SkipPolicyTests
{
    [Fact]
    public void ProvenanceDecidesBeforeTheRule()
    {
        // Unknown provenance refuses even under Anyone, and even when the viewer key equals the
        // requester key.
        Assert.False(SkipPolicy.CanSkip(true, SkipRule.Anyone, true, false, "twitch|1", "twitch|1", SkipProvenanceKind.Unknown));
        // An unrequested or autoplay track can be skipped under RequesterOnly with no requester
        // key. A requested track whose requester identity is missing is refused.
        Assert.True(SkipPolicy.CanSkip(true, SkipRule.RequesterOnly, false, false, "twitch|1", "", SkipProvenanceKind.UnrequestedOrAutoplay));
        Assert.False(SkipPolicy.CanSkip(true, SkipRule.RequesterOnly, true, false, "twitch|1", "", SkipProvenanceKind.RequestedMissingIdentity));
        // RefusalFor gives the unknown-provenance message when its first flag is true and the off
        // message when it is false.
        Assert.Equal(SkipPolicy.UnknownProvenanceRefusal, SkipPolicy.RefusalFor(true, SkipProvenanceKind.Unknown, true));
        Assert.Equal(SkipPolicy.OffRefusal, SkipPolicy.RefusalFor(false, SkipProvenanceKind.Unknown, true));
    }
}

public class LivePolicyTests
{
    [Fact]
    public void OneWobblyCheckDoesNotStopTheLink()
    {
        // One NotLive check alone does not stop the link, and an Unknown result in between does
        // not bring the stop forward. The stop comes after further NotLive checks, and setting the
        // last flag to true keeps the link running even then.
        int n = LivePolicy.NextNotLiveCount(LiveState.NotLive, 0);
        Assert.False(LivePolicy.ShouldStop(LiveState.NotLive, n, true, false));
        n = LivePolicy.NextNotLiveCount(LiveState.Unknown, n);
        n = LivePolicy.NextNotLiveCount(LiveState.NotLive, n);
        Assert.False(LivePolicy.ShouldStop(LiveState.NotLive, n, true, false));
        n = LivePolicy.NextNotLiveCount(LiveState.NotLive, n);
        Assert.True(LivePolicy.ShouldStop(LiveState.NotLive, n, true, false));
        Assert.False(LivePolicy.ShouldStop(LiveState.NotLive, n, true, true));
    }

    [Fact]
    public void ExplicitConnectClearsAPause()
    {
        // With both flags true the decision both starts and clears the pause. With the second flag
        // false it does not start.
        var d = LivePolicy.DecideStart(true, true);
        Assert.True(d.Start && d.ClearPause);
        Assert.False(LivePolicy.DecideStart(true, false).Start);
        Assert.False(LivePolicy.ShouldStart(LiveState.Live, false, true));
    }
}

public class ViewerCooldownTests
{
    [Fact]
    public void AsksPastTheWindowsLimitAreRefused()
    {
        // The first ask is written with a space, an @ and capitals, and must count towards the
        // same viewer as "cooltester" for the later refusal to happen. Asks are 10 seconds apart,
        // above the 5-second minimum.
        ViewerCooldown.SetMinSeconds(5);
        var t = new DateTime(2026, 2, 1, 10, 0, 0);
        string why;
        for (int i = 0; i < ViewerCooldown.MaxPerWindow; i++)
            Assert.True(ViewerCooldown.Allow(i == 0 ? " @CoolTester" : "cooltester", t.AddSeconds(10 * i), out why));
        // After MaxPerWindow asks, one more at 200 seconds is still refused, and the reason says
        // "more than".
        Assert.False(ViewerCooldown.Allow("cooltester", t.AddSeconds(200), out why));
        Assert.Contains("more than", why);
    }
}
