using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class SubscriptionTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "sub-tests-" + Guid.NewGuid().ToString("N"));
    const string Key = "AID-ABCDEFGHJKLMNPQRSTUV";

    public SubscriptionTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { try { Directory.Delete(folder, true); } catch { } }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
    }

    // Answers one request with the given status and body, and hands back what was posted.
    static Task<string> ServeOnce(int port, int status, string body)
    {
        HttpListener h = new HttpListener();
        h.Prefixes.Add("http://127.0.0.1:" + port + "/");
        h.Start();
        return Task.Run(() =>
        {
            HttpListenerContext c = h.GetContext();
            string posted = new StreamReader(c.Request.InputStream).ReadToEnd() + " " + c.Request.Url.AbsolutePath;
            byte[] b = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = status; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            h.Stop();
            return posted;
        });
    }

    [Fact]
    public void AcceptedReplyIsReadFieldByField()
    {
        SubscriptionClient.Reply r = SubscriptionClient.ParseReply(200, "{\"ok\":true,\"plan\":\"pro\",\"creditsRemaining\":40,\"deviceLimit\":2,\"email\":\"me@example.org\",\"expiresAt\":\"2030-01-01T00:00:00Z\"}", "http://x");
        Assert.True(r.Ok);
        Assert.Equal("pro", r.Plan);
        Assert.Equal(40, r.CreditsRemaining);
        Assert.Equal(2, r.DeviceLimit);
        Assert.Equal("me@example.org", r.Email);
        Assert.Equal("2030-01-01T00:00:00Z", r.ExpiresAt);
        Assert.Equal("http://x", r.BackendUrl);
        Assert.True(r.CheckedAt.Length > 0);
    }

    [Fact]
    public void SessionSavesTheStateItBoundAndLoadReadsItBack()
    {
        SubscriptionUpdateSession s; string error;
        Assert.True(SubscriptionUpdateSession.TryOpen(folder, out s, out error));
        Assert.True(s.InitiallyMissing);
        using (s)
        {
            Assert.True(s.EnsureIdentity("http://127.0.0.1:9/", out error));
            s.State.Email = "me@example.org"; s.State.CreditsRemaining = 3;
            s.State.ValidatedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
            Assert.True(s.Save(out error));
            Assert.False(s.StateChangedSinceRequest);
        }
        SubscriptionClient.State st = SubscriptionClient.Load(folder);
        Assert.Equal("http://127.0.0.1:9", st.BackendUrl);
        Assert.Equal("me@example.org", st.Email);
        Assert.Equal(3, st.CreditsRemaining);
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), st.ValidatedAt);
        Assert.False(SubscriptionClient.HasToken(st));
    }

    [Fact]
    public async Task RefusedActivationLeavesTheStateUnlicensed()
    {
        int port = FreePort();
        Task<string> server = ServeOnce(port, 403, "{\"ok\":false,\"error\":\"device_limit\",\"message\":\"Too many computers.\"}");
        SubscriptionClient.State st = new SubscriptionClient.State { BackendUrl = "http://127.0.0.1:" + port };
        SubscriptionClient.Reply r = await SubscriptionClient.Activate(st, Key);
        string posted = await server;
        Assert.Contains(Key, posted);
        Assert.Contains("/v1/licence/activate", posted);
        Assert.False(r.Ok);
        Assert.True(r.Reachable);
        Assert.Equal("device_limit", r.Error);
        Assert.Equal("Too many computers.", r.Message);
        Assert.False(SubscriptionClient.HasToken(st));
    }

    [Fact]
    public async Task UnreachableServerIsARefusal()
    {
        SubscriptionClient.State st = new SubscriptionClient.State { BackendUrl = "http://127.0.0.1:" + FreePort() };
        SubscriptionClient.Reply r = await SubscriptionClient.Activate(st, Key);
        Assert.False(r.Ok);
        Assert.False(r.Reachable);
        Assert.Contains("Could not reach", r.Message);
        Assert.False(SubscriptionClient.HasToken(st));
    }

    [Theory]
    [InlineData(200, "<html>ok</html>", "bad_reply")]
    [InlineData(200, "[true]", "bad_reply")]
    [InlineData(200, "{\"plan\":\"pro\"}", "refused")]
    [InlineData(200, "{\"ok\":\"true\"}", "refused")]
    [InlineData(500, "{\"ok\":true}", "refused")]
    public void OnlyA2xxObjectWithOkTrueIsAccepted(int status, string body, string error)
    {
        SubscriptionClient.Reply r = SubscriptionClient.ParseReply(status, body, "http://x");
        Assert.False(r.Ok);
        Assert.True(r.Reachable);
        Assert.Equal(error, r.Error);
        Assert.True(r.Message.Length > 0 || error == "refused");
    }

    [Fact]
    public void UnpaidCheckoutIsNotApplied()
    {
        Assert.False(SubscriptionClient.CanApplyCheckout(SubscriptionClient.ParseReply(200, "{\"ok\":true,\"result\":\"unpaid\"}", "http://x")));
        Assert.False(SubscriptionClient.CanApplyCheckout(SubscriptionClient.ParseReply(402, "{\"ok\":true,\"result\":\"paid\"}", "http://x")));
        Assert.True(SubscriptionClient.CanApplyCheckout(SubscriptionClient.ParseReply(200, "{\"ok\":true,\"result\":\"paid\"}", "http://x")));
    }

    [Fact]
    public void FormKeepsTheKeyProtectedAndTheEmail()
    {
        string email; bool hidden; string error;
        Assert.True(SubscriptionFormStore.TrySave(folder, " " + Key + " ", "me@example.org", false, SubscriptionClient.Protect, out email, out hidden, out error));
        Assert.True(hidden);
        string text = SubscriptionFormStore.Json(folder);
        Assert.DoesNotContain(Key, text);
        Dictionary<string, object> o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        Assert.Equal(Key, SubscriptionClient.Unprotect((string)o["key"]));
        Assert.Equal("me@example.org", o["email"]);

        Assert.True(SubscriptionFormStore.TrySave(folder, "", "not an address", false, SubscriptionClient.Protect, out email, out hidden, out error));
        Assert.False(hidden);
        Assert.Equal("{}", SubscriptionFormStore.Json(folder));
    }

    [Fact]
    public void SessionIsSingleAndNeverOverwritesAnUnreadableState()
    {
        SubscriptionUpdateSession a, b; string error;
        Assert.True(SubscriptionUpdateSession.TryOpen(folder, out a, out error));
        Assert.False(SubscriptionUpdateSession.TryOpen(folder, out b, out error));
        Assert.Equal("state_busy", error);
        a.Dispose();
        Assert.False(a.Save(out error));
        Assert.Equal("state_disposed", error);

        File.WriteAllText(SubscriptionClient.StatePath(folder), "{not json");
        Assert.False(SubscriptionUpdateSession.TryOpen(folder, out b, out error));
        Assert.Equal("state_unreadable", error);
        Assert.Equal("{not json", File.ReadAllText(SubscriptionClient.StatePath(folder)));
        Assert.True(SubscriptionUpdateSession.TryOpen(Path.Combine(folder, "sub"), out b, out error));
        b.Dispose();
    }

    [Fact]
    public void ALicensedStateIsNotReboundToAnotherServer()
    {
        SubscriptionUpdateSession s; string error;
        Assert.True(SubscriptionUpdateSession.TryOpen(folder, out s, out error));
        using (s)
        {
            Assert.True(s.EnsureIdentity("https://one.example", out error));
            Assert.Equal(32, s.State.DeviceId.Length);
            s.State.Key = Key;
            Assert.False(s.EnsureIdentity("https://two.example", out error));
            Assert.Equal("state_stale", error);
            Assert.False(s.EnsureIdentity("not a url", out error));
        }
    }

    [Theory]
    [InlineData("Your key: AID-ABCDEFGHJKLMNPQRSTUV.", true, "AID-ABCDEFGHJKLMNPQRSTUV")]
    [InlineData("AID-SHORT123", false, "")]
    [InlineData("aid-ABCDEFGHJKLMNPQRSTUV", false, "")]
    [InlineData(null, false, "")]
    public void KeysAreFoundInText(string text, bool found, string key)
    {
        string k;
        Assert.Equal(found, SubscriptionClient.TryParseKey(text, out k));
        Assert.Equal(key, k);
    }

    [Theory]
    [InlineData(" AID-ABCDEFGHJKLMNPQRSTUV\r\n", true)]
    [InlineData("code AID-ABCDEFGHJKLMNPQRSTUV", false)]
    [InlineData(" SB-AAAA-BBBB-CCCC-DDDD ", true)]
    [InlineData("SB-AAAA-BBBB", false)]
    [InlineData("AID-ABCDEFGHJKLMNPQRSTUV!", false)]
    [InlineData("", false)]
    public void OnlyAWholeKeyLooksLikeACode(string value, bool code)
    {
        Assert.Equal(code, SubscriptionClient.LooksLikeCode(value));
    }

    [Theory]
    [InlineData(false, true, true, false)]
    [InlineData(true, true, true, true)]
    [InlineData(false, false, true, true)]
    [InlineData(false, true, false, true)]
    public void CheckoutOverwritesOnlyWhenNothingChanged(bool changed, bool before, bool after, bool merge)
    {
        Assert.Equal(merge, SubscriptionApplyDecision.Decide(changed, before, after) == SubscriptionApplyAction.Merge);
    }

    [Fact]
    public void MergeKeepsWhatTheCheckoutLeftEmpty()
    {
        SubscriptionClient.State target = new SubscriptionClient.State { Plan = "pro", CreditsRemaining = 30, ExpiresAt = "2030-01-01" };
        SubscriptionClient.State from = SubscriptionClient.StateFromApply(SubscriptionClient.ParseReply(200, "{\"ok\":true,\"result\":\"paid\",\"creditsRemaining\":10}", "http://x"), Key);
        SubscriptionClient.MergeCheckoutState(target, from);
        Assert.Equal(Key, target.Key);
        Assert.Equal("pro", target.Plan);
        Assert.Equal(30, target.CreditsRemaining);
        Assert.Equal("2030-01-01", target.ExpiresAt);
    }

    [Theory]
    [InlineData("", Key, false, true, Key)]
    [InlineData(Key, "", false, true, Key)]
    [InlineData("", "AID-123", false, false, "")]
    [InlineData("AID-ZZZZZZZZZZZZZZZZZZZZ", Key, false, true, Key)]
    [InlineData("AID-ZZZZZZZZZZZZZZZZZZZZ", Key, true, false, "")]
    [InlineData("", "", true, false, "")]
    public void ActivationKeyIsChosenOrRefused(string stored, string typed, bool saved, bool ok, string expected)
    {
        string key;
        Assert.Equal(ok, SubscriptionLicenceKeys.TryReconcileActivationKey(stored, typed, saved, out key));
        Assert.Equal(expected, key);
    }

    [Fact]
    public void AcceptanceIsReusedOnlyForTheSameKeyBrieflyAndNeverFromTheFuture()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        Assert.True(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, Key, now.AddMinutes(-1), now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, Key, now.AddHours(-1), now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, Key, now.AddMinutes(1), now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, "AID-ZZZZZZZZZZZZZZZZZZZZ", now, now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache("", "", now, now));
    }

    [Fact]
    public void SetupHandOffIsConsumedOnlyWhileUnchanged()
    {
        string path = Path.Combine(folder, "pending-license.txt");
        PendingSecret.Write(path, Key);
        File.WriteAllText(Path.Combine(folder, "pending-server.txt"), "https://one.example");
        string p = path, stamp = "AID-OTHEROTHEROTHEROTHER";
        Assert.False(SubscriptionClient.ConsumePendingLicenceFile(ref p, ref stamp));
        Assert.True(File.Exists(path));
        stamp = null;
        Assert.True(SubscriptionClient.ConsumePendingLicenceFile(ref p, ref stamp));
        Assert.Equal("", p);
        Assert.Equal(Key, stamp);
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(Path.Combine(folder, "pending-server.txt")));
    }
}
