using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Xunit;

public class SubscriptionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID-named folder and
    /// cannot see another test's state, form or lock files.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "sub-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The key used throughout; KeysAreFoundInText and OnlyAWholeKeyLooksLikeACode accept this
    /// exact length while the shorter AID-SHORT123 is rejected.
    /// </summary>
    const string Key = "AID-ABCDEFGHJKLMNPQRSTUV";

    public SubscriptionTests() { Directory.CreateDirectory(folder); }
    /// <summary>
    /// Deletion errors are swallowed so that a file still held open cannot fail a test whose
    /// assertions have already passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(folder, true); } catch { } }

    /// <summary>
    /// Reads a private instance field of the editor by name; with a wrong name GetField returns
    /// null and the call throws, so renaming a control breaks these tests at run time rather than
    /// at compile time.
    /// </summary>
    static T Field<T>(ConfigEditor editor, string name)
    {
        return (T)typeof(ConfigEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
    }

    // The Subscription page's Activate against the licence stand-in (the app's default server):
    // its refusal is shown, a device_limit refusal offers the move, and no licence is kept.
    [StubsFact]
    public void ActivateOnThePageIsRefusedByTheLicenceServer()
    {
        // Both statics are saved before they are changed and restored in the finally block, so a
        // failed assertion cannot leave later tests pointed at this temporary config.
        bool uiTest = ConfigEditor.UiTest;
        string configPath = ConfigEditor.BotConfigPath;
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(folder, "bot_config.json");
        // The config names the temp folder as dataDir, which is the folder the last assertion
        // loads to check that no licence was kept.
        File.WriteAllText(ConfigEditor.BotConfigPath, "{\"dataDir\":\"" + folder + "\"}");
        try
        {
            using (ConfigEditor editor = new ConfigEditor())
            {
                Field<TextBox>(editor, "txtSubKey").Text = Key;
                // ActivateKey is private and returns a Task; Task.Run unwraps it, so the 30-second
                // Wait covers the whole activation, and only then is the message label read.
                Func<string> activate = () =>
                {
                    Assert.True(Task.Run(() => (Task)typeof(ConfigEditor).GetMethod("ActivateKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null)).Wait(30000));
                    return Field<Label>(editor, "lblSubMsg").Text;
                };
                Assert.StartsWith("The licence server refused to activate this licence", activate());
                Stub.Call("PUT", "/state/licence.error", "device_limit");
                Assert.StartsWith("This licence is already active on the maximum number of computers.", activate());
                // After both refusals the plan label still reports no activation.
                Assert.Equal("Plan: Not activated", Field<Label>(editor, "lblSubPlan").Text);
            }
        }
        finally
        {
            Stub.Call("DELETE", "/state/licence.error");
            ConfigEditor.UiTest = uiTest;
            ConfigEditor.BotConfigPath = configPath;
        }
        Assert.Contains(Key, Stub.Call("GET", "/sent/licence.activate"));
        // Loading the state from the data folder shows no token was stored by either refused
        // attempt.
        Assert.False(SubscriptionClient.HasToken(SubscriptionClient.Load(folder)));
    }

    [Fact]
    public async Task UnreachableServerIsARefusal()
    {
        // FreePort gives a loopback port with no listener, so the connection is refused; the reply
        // must be a failure marked unreachable with a Could not reach message, and the state gains
        // no token.
        SubscriptionClient.State st = new SubscriptionClient.State { BackendUrl = "http://127.0.0.1:" + Stub.FreePort() };
        SubscriptionClient.Reply r = await SubscriptionClient.Activate(st, Key);
        Assert.False(r.Ok);
        Assert.False(r.Reachable);
        Assert.Contains("Could not reach", r.Message);
        Assert.False(SubscriptionClient.HasToken(st));
    }

    [Theory]
    [InlineData(200, "<html>ok</html>", "bad_reply", true)]
    [InlineData(200, "{\"ok\":\"true\"}", "refused", false)]
    [InlineData(500, "{\"ok\":true}", "refused", false)]
    public void OnlyA2xxObjectWithOkTrueIsAccepted(int status, string body, string error, bool message)
    {
        // Every row is reachable but refused: HTML at 200 is bad_reply with a message, ok given as
        // the string true is refused, and a 500 is refused even with ok true; those last two rows
        // expect an empty message.
        SubscriptionClient.Reply r = SubscriptionClient.ParseReply(status, body, "http://x");
        Assert.False(r.Ok);
        Assert.True(r.Reachable);
        Assert.Equal(error, r.Error);
        Assert.Equal(message, r.Message.Length > 0);
    }

    [Fact]
    public void UnpaidCheckoutIsNotApplied()
    {
        // Applying needs both a paid result and a 2xx status: unpaid at 200 and paid at 402 are
        // rejected, and only paid at 200 passes.
        Assert.False(SubscriptionClient.CanApplyCheckout(SubscriptionClient.ParseReply(200, "{\"ok\":true,\"result\":\"unpaid\"}", "http://x")));
        Assert.False(SubscriptionClient.CanApplyCheckout(SubscriptionClient.ParseReply(402, "{\"ok\":true,\"result\":\"paid\"}", "http://x")));
        Assert.True(SubscriptionClient.CanApplyCheckout(SubscriptionClient.ParseReply(200, "{\"ok\":true,\"result\":\"paid\"}", "http://x")));
    }

    [Fact]
    public void FormKeepsTheKeyProtectedAndTheEmail()
    {
        string email; bool hidden; string error;
        // The key is padded with spaces; after saving through Protect the file text must not
        // contain the key, yet Unprotect of the stored key value returns it trimmed, next to the
        // email as given.
        Assert.True(SubscriptionFormStore.TrySave(folder, " " + Key + " ", "me@example.org", false, SubscriptionClient.Protect, out email, out hidden, out error));
        Assert.True(hidden);
        string text = SubscriptionFormStore.Json(folder);
        Assert.DoesNotContain(Key, text);
        Dictionary<string, object> o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        Assert.Equal(Key, SubscriptionClient.Unprotect((string)o["key"]));
        Assert.Equal("me@example.org", o["email"]);

        // An empty key with a value that is not an email address still returns true, but hidden is
        // false and the file holds an empty object, so the invalid email is not stored.
        Assert.True(SubscriptionFormStore.TrySave(folder, "", "not an address", false, SubscriptionClient.Protect, out email, out hidden, out error));
        Assert.False(hidden);
        Assert.Equal("{}", SubscriptionFormStore.Json(folder));
    }

    [Fact]
    public void SessionIsSingleAndNeverOverwritesAnUnreadableState()
    {
        SubscriptionUpdateSession a, b; string error;
        // An open session holds the folder: a second TryOpen while the first is open fails with
        // state_busy.
        Assert.True(SubscriptionUpdateSession.TryOpen(folder, out a, out error));
        Assert.False(SubscriptionUpdateSession.TryOpen(folder, out b, out error));
        Assert.Equal("state_busy", error);
        // Saving through a disposed session is refused with state_disposed.
        a.Dispose();
        Assert.False(a.Save(out error));
        Assert.Equal("state_disposed", error);

        // With a corrupt state file the open now fails with state_unreadable rather than
        // state_busy, which shows Dispose released the folder; the file's text is left untouched,
        // and a subfolder with no state file still opens.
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
            // The first binding to a server creates a 32-character device id; once a key is set,
            // binding to a different server fails with state_stale, and a value that is not a URL
            // also fails.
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
    public void KeysAreFoundInText(string text, bool found, string key)
    {
        string k;
        // A key is found inside surrounding text and ends before the trailing full stop; on
        // failure k is an empty string, not null.
        Assert.Equal(found, SubscriptionClient.TryParseKey(text, out k));
        Assert.Equal(key, k);
    }

    [Theory]
    [InlineData(" AID-ABCDEFGHJKLMNPQRSTUV\r\n", true)]
    [InlineData("code AID-ABCDEFGHJKLMNPQRSTUV", false)]
    [InlineData(" SB-AAAA-BBBB-CCCC-DDDD ", true)]
    [InlineData("SB-AAAA-BBBB", false)]
    public void OnlyAWholeKeyLooksLikeACode(string value, bool code)
    {
        // A value counts as a code only when, once surrounding whitespace is trimmed, it is a
        // whole key of either form shown; leading text or a shortened SB- key does not count.
        Assert.Equal(code, SubscriptionClient.LooksLikeCode(value));
    }

    [Theory]
    [InlineData(false, true, true, false)]
    [InlineData(true, true, true, true)]
    public void CheckoutOverwritesOnlyWhenNothingChanged(bool changed, bool before, bool after, bool merge)
    {
        // Merge is chosen only in the row where changed is true; with changed false Decide returns
        // a different action.
        Assert.Equal(merge, SubscriptionApplyDecision.Decide(changed, before, after) == SubscriptionApplyAction.Merge);
    }

    [Fact]
    public void MergeKeepsWhatTheCheckoutLeftEmpty()
    {
        // The target already has a plan, credits and expiry, and the checkout reply carries only
        // 10 credits; after the merge the key comes from the checkout while the plan, expiry and
        // the target's 30 credits are all kept.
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
    [InlineData("AID-ZZZZZZZZZZZZZZZZZZZZ", Key, true, false, "")]
    [InlineData("", "", true, false, "")]
    public void ActivationKeyIsChosenOrRefused(string stored, string typed, bool saved, bool ok, string expected)
    {
        string key;
        // One side empty and the other a whole key gives that key; a malformed typed key is
        // refused; a stored key differing from the typed one is refused when saved is true; both
        // empty is refused; each refusal leaves key empty.
        Assert.Equal(ok, SubscriptionLicenceKeys.TryReconcileActivationKey(stored, typed, saved, out key));
        Assert.Equal(expected, key);
    }

    [Fact]
    public void AcceptanceIsReusedOnlyForTheSameKeyBrieflyAndNeverFromTheFuture()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Reuse needs the same key and a validation time in the recent past: one minute ago
        // passes, while one hour ago, one minute in the future or a different key all fail.
        Assert.True(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, Key, now.AddMinutes(-1), now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, Key, now.AddHours(-1), now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, Key, now.AddMinutes(1), now));
        Assert.False(SubscriptionLicenceKeys.CanReuseValidatedCache(Key, "AID-ZZZZZZZZZZZZZZZZZZZZ", now, now));
    }
}
