/*
 * The licence, checkout and NFL jobs over the wire, through the app's own network code against
 * the stand-ins of stubs/ at the addresses the app uses (api.streamaid.example,
 * streamaid.example, site.api.espn.com over HTTPS). Skipped like StubsTests when the
 * stand-ins are not running, except under STUBS_REQUIRED=1.
 */
using System;
using System.Threading;
using Xunit;

public class LicenceWireTests
{
    [StubsFact]
    public void ActivatingAKeyAtTheDefaultLicenceServerIsRefusedAndLeavesNoLicence()
    {
        var state = new SubscriptionClient.State(); // no server typed in: the app's default one
        SubscriptionClient.Reply r = SubscriptionClient.Activate(state, "AID-ABCDEFGHJKLMNPQRSTUV").Result;
        Assert.True(r.Reachable);
        Assert.False(r.Ok);
        Assert.Equal(403, r.HttpStatus);
        Assert.Equal("licence_refused", r.Error);
        Assert.Equal(SubscriptionClient.DefaultBackend, r.BackendUrl);
        Assert.False(SubscriptionClient.HasToken(state));
        Assert.Equal("", state.ValidatedKey);
        Assert.Equal("", state.Plan);
    }

    [StubsFact]
    public void CheckoutOnTheLicenceSiteEndsUnpaidAndIsNotApplied()
    {
        string site = SubscriptionClient.WebSiteUrl(SubscriptionClient.DefaultBackend);
        SubscriptionClient.JoinModal join = SubscriptionClient.PrepareJoin(site).Result;
        Assert.True(join.Ok);
        Assert.StartsWith(site + "/checkout/", join.JoinUrl);
        SubscriptionClient.Reply r = SubscriptionClient.PollForCompletion(new SubscriptionClient.State(), join.SessionToken, join.PollingToken,
            join.ExpiresAt, join.PollIntervalSeconds, CancellationToken.None).Result;
        Assert.Equal("unpaid", r.Result);
        Assert.False(SubscriptionClient.CanApplyCheckout(r));
    }

    [StubsFact]
    public void NflRecordAndScoreQuestionsAreAnsweredFromEspn()
    {
        var now = new DateTime(2025, 11, 17, 12, 0, 0);
        string source;
        Assert.Equal("The Kansas City Chiefs are 5-5-1 in the 2025 NFL season. Source: ESPN. Date: 2025-11-17.",
            SportsLookup.TryAnswer("What's the Kansas City Chiefs record?", now, SportsLookup.HttpGet, out source));
        Assert.Equal("ESPN", source);
        Assert.Equal("Final: Kansas City Chiefs 14, San Francisco 49ers 27. Source: ESPN. Date: 2025-11-16.",
            SportsLookup.TryAnswer("nfl: Chiefs score yesterday?", now, SportsLookup.HttpGet, out source));
    }
}
