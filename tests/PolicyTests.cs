using System;
using System.IO;
using Xunit;

// WinForms, the registry emulation and DPAPI under Mono are process-wide: run test classes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Rules that the chat, music and live-link jobs rest on, through the app's own policy classes.
public class ChatFilterTests
{
    [Fact]
    public void BlockedWordsMatchWholeWordsAndVariants()
    {
        Assert.True(ChatFilters.IsBlocked("what the SHIT"));
        Assert.False(ChatFilters.IsBlocked("shitake mushrooms"));
        Assert.True(ChatFilters.IsBlocked("goodest boys here"));
        Assert.True(ChatFilters.IsSexual("show   me   adult  films"));
        Assert.False(ChatFilters.IsSexual("sussex county"));
    }

    [Fact]
    public void TidyReplyDropsOpenerAndShouting()
    {
        Assert.Equal("Rock.", ChatFilters.TidyReply("hey! you guys rock!"));
        Assert.Equal("Hello!", ChatFilters.TidyReply("  Hello!  "));
    }
}

public class SkipPolicyTests
{
    [Fact]
    public void RequesterAndModeratorsRule()
    {
        var rule = SkipPolicy.Parse(" mods ");
        Assert.Equal(SkipRule.RequesterAndModerators, rule);
        Assert.True(SkipPolicy.CanSkip(true, rule, false, "twitch|42", "twitch|42"));
        Assert.False(SkipPolicy.CanSkip(true, rule, false, "twitch|41", "twitch|42"));
        Assert.True(SkipPolicy.CanSkip(true, rule, true, "twitch|41", "twitch|42"));
        Assert.False(SkipPolicy.CanSkip(true, SkipRule.RequesterOnly, false, "Twitch|42", "Twitch|42"));
        Assert.False(SkipPolicy.CanSkip(false, SkipRule.Anyone, true, true, "twitch|1", "twitch|1"));
    }

    [Fact]
    public void ProvenanceDecidesBeforeTheRule()
    {
        Assert.False(SkipPolicy.CanSkip(true, SkipRule.Anyone, true, false, "twitch|1", "twitch|1", SkipProvenanceKind.Unknown));
        Assert.True(SkipPolicy.CanSkip(true, SkipRule.RequesterOnly, false, false, "twitch|1", "", SkipProvenanceKind.UnrequestedOrAutoplay));
        Assert.False(SkipPolicy.CanSkip(true, SkipRule.RequesterOnly, true, false, "twitch|1", "", SkipProvenanceKind.RequestedMissingIdentity));
        Assert.Equal(SkipPolicy.UnknownProvenanceRefusal, SkipPolicy.RefusalFor(true, SkipProvenanceKind.Unknown, true));
        Assert.Equal(SkipPolicy.OffRefusal, SkipPolicy.RefusalFor(false, SkipProvenanceKind.Unknown, true));
    }
}

public class LivePolicyTests
{
    [Fact]
    public void OneWobblyCheckDoesNotStopTheLink()
    {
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
        var d = LivePolicy.DecideStart(true, true);
        Assert.True(d.Start && d.ClearPause);
        Assert.False(LivePolicy.DecideStart(true, false).Start);
        Assert.False(LivePolicy.ShouldStart(LiveState.Live, false, true));
    }
}

public class TikTokReaderRuleTests
{
    [Fact]
    public void RoomMustBeThisHandlesLivePage()
    {
        Assert.True(TikTokRoomPolicy.IsOurRoom("https://www.tiktok.com/@Alice/live?lang=en", "@alice"));
        Assert.False(TikTokRoomPolicy.IsOurRoom("https://www.tiktok.com/@alice/lively", "alice"));
        Assert.False(TikTokRoomPolicy.MayKeep("https://www.tiktok.com/@alice/live", "alice", false));
    }

    [Fact]
    public void DuplicateWindowWidensWhileLagging()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(TikTokDuplicatePolicy.IsDuplicate(now.AddSeconds(-2), now, false));
        Assert.False(TikTokDuplicatePolicy.IsDuplicate(now.AddSeconds(-4), now, false));
        Assert.True(TikTokDuplicatePolicy.IsDuplicate(now.AddSeconds(-29), now, true));
        Assert.False(TikTokDuplicatePolicy.IsDuplicate(now.AddSeconds(5), now, true));
        Assert.Equal(TikTokDuplicatePolicy.Key("TikTok", " Bob", "HI "), TikTokDuplicatePolicy.Key("tiktok", "bob", "hi"));
    }
}

public class ViewerCooldownTests
{
    [Fact]
    public void GapAndWindowLimitAsks()
    {
        ViewerCooldown.SetMinSeconds(5);
        var t = new DateTime(2026, 2, 1, 10, 0, 0);
        string why;
        Assert.True(ViewerCooldown.Allow(" @CoolTester", t, out why));
        Assert.False(ViewerCooldown.Allow("cooltester", t.AddSeconds(2), out why));
        Assert.Contains("within 5 seconds", why);
        for (int i = 1; i < ViewerCooldown.MaxPerWindow; i++)
            Assert.True(ViewerCooldown.Allow("cooltester", t.AddSeconds(10 * i), out why));
        Assert.False(ViewerCooldown.Allow("cooltester", t.AddSeconds(200), out why));
        Assert.Contains("more than", why);
    }
}

public class PendingSecretTests
{
    [Fact]
    public void PlainFilesReadBackTrimmed()
    {
        string path = Path.Combine(Path.GetTempPath(), "pending-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            File.WriteAllText(path, "  abc-123 \r\n");
            string value;
            Assert.True(PendingSecret.TryRead(path, out value));
            Assert.Equal("abc-123", value);
            Assert.False(PendingSecret.IsProtected(path));
            Assert.False(PendingSecret.TryRead(path + ".missing", out value));
        }
        finally { File.Delete(path); }
    }
}
