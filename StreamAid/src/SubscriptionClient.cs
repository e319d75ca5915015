/*
 * Talks to the licence server named in the Subscription page and keeps the saved licence state.
 * Every call is a JSON POST to the server (the backend address for the licence, trial, widget and
 * cloud AI calls, the web site address for checkout); the reply is read into a Reply, which is a refusal
 * unless the server answered 2xx with "ok": true. A server that cannot be reached, or that answers
 * with something that is not a JSON object, gives a refusal too. The state lives in
 * subscription.json in the data folder; SubscriptionUpdateSession writes it, Load only reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class SubscriptionClient
{
    internal const string StateFileName = "subscription.json";
    internal const string AccountFileName = "licence-accounts.json";
    // The page's default server (ConfigEditor.DefaultLicenceUrl), for a state not yet bound to one.
    internal const string DefaultBackend = Product.DefaultApiBase;
    const string Unreachable = "Could not reach the licence server. Local AI still works.";
    const string Unreadable = "The licence server sent a reply that could not be read. Try again later.";

    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    // Checkout polls go to the site the join was prepared on, looked up by its session token.
    static readonly Dictionary<string, string> joinSites = new Dictionary<string, string>();
    static readonly Regex keyPattern = new Regex(@"AID-[A-Za-z0-9]{16,}");

    /// <summary>The saved licence for one data folder. Dates are kept as ISO 8601 text.</summary>
    internal sealed class State
    {
        public string Key = "", Plan = "", Status = "", Email = "", BackendUrl = "", DeviceId = "";
        public int CreditsRemaining, CreditsAllowance, DeviceLimit, LastEnterpriseDeviceNumber;
        public string RenewsAt = "", ExpiresAt = "", CheckedAt = "";
        // The key the server last accepted for this computer, and when.
        public string ValidatedKey = "";
        public DateTimeOffset ValidatedAt = Epoch;
    }

    /// <summary>One answer of the licence server; Body holds the whole JSON object.</summary>
    internal sealed class Reply
    {
        public bool Ok, Reachable = true;
        public int HttpStatus, CreditsRemaining, CreditsAllowance, DeviceLimit;
        public string Message = "", Error = "", Result = "", Key = "", Plan = "", Email = "";
        public string RenewsAt = "", ExpiresAt = "", CheckedAt = "", BackendUrl = "";
        public Dictionary<string, object> Body = new Dictionary<string, object>();
    }

    /// <summary>A checkout prepared on the web site: where to pay and how to poll for the result.</summary>
    internal sealed class JoinModal
    {
        public bool Ok;
        public string Message = "", JoinUrl = "", SessionToken = "", PollingToken = "", ExpiresAt = "";
        public int PollIntervalSeconds;
    }

    static readonly DateTimeOffset Epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

    internal static bool HasToken(State s)
    {
        return s != null && !string.IsNullOrEmpty(s.Key);
    }

    internal static bool ValidUrl(string url)
    {
        Uri u;
        return Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && u.Host.Length > 0;
    }

    /// <summary>The checkout site of a backend: the same address without an "api." host prefix.</summary>
    internal static string WebSiteUrl(string backendUrl)
    {
        Uri u;
        if (!Uri.TryCreate((backendUrl ?? "").Trim(), UriKind.Absolute, out u)) return (backendUrl ?? "").Trim();
        UriBuilder b = new UriBuilder(u);
        if (b.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase)) b.Host = b.Host.Substring(4);
        return b.Uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>Finds a licence key (AID- and at least 16 letters or digits) anywhere in text.</summary>
    internal static bool TryParseKey(string text, out string key)
    {
        Match m = keyPattern.Match(text ?? "");
        key = m.Success ? m.Value : "";
        return m.Success;
    }

    /// <summary>True when the whole trimmed value is one licence key, or setup's access code
    /// (SB-XXXX-XXXX-XXXX-XXXX, the form the setup wizard asks for).</summary>
    internal static bool LooksLikeCode(string value)
    {
        string v = (value ?? "").Trim();
        string key;
        return (TryParseKey(v, out key) && key == v) || setupCodePattern.IsMatch(v);
    }

    static readonly Regex setupCodePattern = new Regex(@"^SB(-[A-Za-z0-9]{4,}){4}$", RegexOptions.IgnoreCase);

    internal static string BodyString(Dictionary<string, object> body, string name)
    {
        object v;
        return body != null && body.TryGetValue(name, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }

    static int BodyInt(Dictionary<string, object> body, string name)
    {
        int n;
        return int.TryParse(BodyString(body, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
    }

    internal static string Protect(string text)
    {
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? ""), null, DataProtectionScope.CurrentUser));
    }

    internal static string Unprotect(string b64)
    {
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser));
    }

    // ---- the saved state ----

    internal static string StatePath(string folder)
    {
        return Path.Combine(folder ?? "", StateFileName);
    }

    /// <summary>The saved state of a folder; a missing or unreadable file gives an empty state.</summary>
    internal static State Load(string folder)
    {
        try
        {
            string p = StatePath(folder);
            return File.Exists(p) ? FromJson(File.ReadAllText(p, Encoding.UTF8)) : new State();
        }
        catch { return new State(); }
    }

    internal static State FromJson(string text)
    {
        Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(text);
        if (d == null) throw new InvalidDataException("empty state");
        DateTimeOffset validated;
        return new State
        {
            Key = BodyString(d, "key"), Plan = BodyString(d, "plan"), Status = BodyString(d, "status"),
            Email = BodyString(d, "email"), BackendUrl = BodyString(d, "backendUrl"), DeviceId = BodyString(d, "deviceId"),
            CreditsRemaining = BodyInt(d, "creditsRemaining"), CreditsAllowance = BodyInt(d, "creditsAllowance"),
            DeviceLimit = BodyInt(d, "deviceLimit"), LastEnterpriseDeviceNumber = BodyInt(d, "lastEnterpriseDeviceNumber"),
            RenewsAt = BodyString(d, "renewsAt"), ExpiresAt = BodyString(d, "expiresAt"), CheckedAt = BodyString(d, "checkedAt"),
            ValidatedKey = BodyString(d, "validatedKey"),
            ValidatedAt = DateTimeOffset.TryParse(BodyString(d, "validatedAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out validated) ? validated : Epoch
        };
    }

    internal static string ToJson(State s)
    {
        return json.Serialize(new Dictionary<string, object>
        {
            { "key", s.Key ?? "" }, { "plan", s.Plan ?? "" }, { "status", s.Status ?? "" }, { "email", s.Email ?? "" },
            { "backendUrl", s.BackendUrl ?? "" }, { "deviceId", s.DeviceId ?? "" },
            { "creditsRemaining", s.CreditsRemaining }, { "creditsAllowance", s.CreditsAllowance },
            { "deviceLimit", s.DeviceLimit }, { "lastEnterpriseDeviceNumber", s.LastEnterpriseDeviceNumber },
            { "renewsAt", s.RenewsAt ?? "" }, { "expiresAt", s.ExpiresAt ?? "" }, { "checkedAt", s.CheckedAt ?? "" },
            { "validatedKey", s.ValidatedKey ?? "" }, { "validatedAt", s.ValidatedAt.ToString("o", CultureInfo.InvariantCulture) }
        });
    }

    // ---- reading replies ----

    /// <summary>
    /// Reads one answer. A null body means the server was not reached; a body that is not a JSON
    /// object is unreadable; otherwise it is accepted only on a 2xx status with "ok": true.
    /// </summary>
    internal static Reply ParseReply(int httpStatus, string body, string backendUrl)
    {
        Reply r = new Reply { HttpStatus = httpStatus, BackendUrl = backendUrl ?? "" };
        if (body == null) { r.Reachable = false; r.Error = "unreachable"; r.Message = Unreachable; return r; }
        Dictionary<string, object> d = null;
        try { d = json.DeserializeObject(body) as Dictionary<string, object>; } catch { }
        if (d == null) { r.Error = "bad_reply"; r.Message = Unreadable; return r; }
        r.Body = d;
        object ok;
        r.Ok = httpStatus >= 200 && httpStatus < 300 && d.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
        r.Message = BodyString(d, "message"); r.Error = BodyString(d, "error"); r.Result = BodyString(d, "result");
        r.Key = BodyString(d, "key"); r.Plan = BodyString(d, "plan"); r.Email = BodyString(d, "email");
        r.CreditsRemaining = BodyInt(d, "creditsRemaining"); r.CreditsAllowance = BodyInt(d, "creditsAllowance");
        r.DeviceLimit = BodyInt(d, "deviceLimit");
        r.RenewsAt = BodyString(d, "renewsAt"); r.ExpiresAt = BodyString(d, "expiresAt");
        r.CheckedAt = BodyString(d, "checkedAt");
        if (r.CheckedAt.Length == 0) r.CheckedAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        if (BodyString(d, "backendUrl").Length > 0) r.BackendUrl = BodyString(d, "backendUrl");
        if (!r.Ok && r.Message.Length == 0 && r.Error.Length == 0) r.Error = "refused";
        return r;
    }

    static async Task<Reply> Post(string baseUrl, string path, Dictionary<string, object> payload, CancellationToken cancel = default(CancellationToken))
    {
        string root = (baseUrl ?? "").Trim().TrimEnd('/');
        if (root.Length == 0) root = DefaultBackend;
        if (!ValidUrl(root)) return ParseReply(0, null, root);
        try
        {
            using (StringContent content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage res = await http.PostAsync(root + path, content, cancel).ConfigureAwait(false))
            {
                string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                return ParseReply((int)res.StatusCode, text, root);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch { return ParseReply(0, null, root); }
    }

    static Dictionary<string, object> Device(State s)
    {
        return new Dictionary<string, object> { { "deviceId", s.DeviceId ?? "" }, { "deviceName", Environment.MachineName } };
    }

    // Writes an accepted licence reply into the state the session will save.
    static void Apply(State s, Reply r, string key)
    {
        s.Key = key; s.Plan = r.Plan; s.Status = BodyString(r.Body, "status").Length > 0 ? BodyString(r.Body, "status") : "active";
        s.CreditsRemaining = r.CreditsRemaining; s.CreditsAllowance = r.CreditsAllowance;
        s.RenewsAt = r.RenewsAt; s.ExpiresAt = r.ExpiresAt; s.DeviceLimit = r.DeviceLimit; s.CheckedAt = r.CheckedAt;
        if (r.Email.Length > 0) s.Email = r.Email;
    }

    // ---- licence calls ----

    internal static async Task<Reply> Activate(State s, string key)
    {
        Dictionary<string, object> p = Device(s); p["key"] = key ?? "";
        Reply r = await Post(s.BackendUrl, "/v1/licence/activate", p).ConfigureAwait(false);
        if (r.Ok)
        {
            Apply(s, r, r.Key.Length > 0 ? r.Key : key);
            s.ValidatedKey = s.Key; s.ValidatedAt = DateTimeOffset.Now;
        }
        return r;
    }

    internal static async Task<Reply> FetchStatus(State s)
    {
        Dictionary<string, object> p = Device(s); p["key"] = s.Key ?? "";
        Reply r = await Post(s.BackendUrl, "/v1/licence/status", p).ConfigureAwait(false);
        if (r.Ok) Apply(s, r, s.Key);
        else if (r.Reachable && BodyString(r.Body, "status").Length > 0)
        {
            // A refusal that names the licence's status (revoked, expired...) is recorded as seen.
            s.Status = BodyString(r.Body, "status"); s.CheckedAt = r.CheckedAt;
        }
        return r;
    }

    internal static async Task<Reply> Deactivate(State s)
    {
        Dictionary<string, object> p = Device(s); p["key"] = s.Key ?? "";
        Reply r = await Post(s.BackendUrl, "/v1/licence/deactivate", p).ConfigureAwait(false);
        if (r.Ok)
        {
            s.Key = ""; s.Plan = ""; s.Status = "deactivated"; s.CreditsRemaining = 0; s.CreditsAllowance = 0;
            s.RenewsAt = ""; s.ExpiresAt = ""; s.CheckedAt = r.CheckedAt; s.ValidatedKey = ""; s.ValidatedAt = Epoch;
        }
        return r;
    }

    /// <summary>Asks to release the licence from other computers; the caller applies what comes back.</summary>
    internal static Task<Reply> MoveLicence(State s)
    {
        Dictionary<string, object> p = Device(s); p["key"] = s.Key ?? ""; p["email"] = s.Email ?? "";
        return Post(s.BackendUrl, "/v1/licence/move", p);
    }

    internal static async Task<Reply> StartTrial(State s, string email)
    {
        Dictionary<string, object> p = Device(s); p["email"] = email ?? "";
        Reply r = await Post(s.BackendUrl, "/v1/trial", p).ConfigureAwait(false);
        string key;
        if (r.Ok && TryParseKey(r.Key, out key) && key == r.Key) Apply(s, r, key);
        return r;
    }

    // ---- cloud AI ----

    // Refusals that are about the licence itself rather than the answer.
    static readonly string[] licenceErrors = { "licence_refused", "device_limit", "revoked", "suspended", "expired", "deactivated", "not_activated" };

    /// <summary>
    /// Asks the licence's backend to answer a viewer's question with the licence's cloud AI (its
    /// credits). Style: the preset vibe name, and the custom text only with Custom. Only a reply
    /// the server accepted (Ok) carries an answer, in "answer".
    /// </summary>
    internal static Reply Answer(State s, string question, string vibe, string customVibe, int timeoutMs)
    {
        Dictionary<string, object> p = Device(s); p["key"] = s.Key ?? ""; p["question"] = question ?? ""; p["vibe"] = vibe ?? "";
        if (string.Equals((vibe ?? "").Trim(), "custom", StringComparison.OrdinalIgnoreCase)) p["customVibe"] = customVibe ?? "";
        using (CancellationTokenSource cut = new CancellationTokenSource(Math.Max(1, timeoutMs)))
        {
            try { return Post(s.BackendUrl, "/v1/ai/answer", p, cut.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { return ParseReply(0, null, s.BackendUrl); }
        }
    }

    /// <summary>A 401 or 403, or one of the server's licence error codes.</summary>
    internal static bool IsLicenceRefusal(Reply r)
    {
        return r != null && !r.Ok && (r.HttpStatus == 401 || r.HttpStatus == 403 || Array.IndexOf(licenceErrors, r.Error) >= 0);
    }

    // ---- checkout ----

    internal static async Task<JoinModal> PrepareJoin(string site)
    {
        Reply r = await Post(site, "/v1/checkout/join", new Dictionary<string, object> { { "plan", "monthly" } }).ConfigureAwait(false);
        JoinModal m = new JoinModal
        {
            Ok = r.Ok, Message = r.Message, JoinUrl = BodyString(r.Body, "joinUrl"),
            SessionToken = BodyString(r.Body, "sessionToken"), PollingToken = BodyString(r.Body, "pollingToken"),
            ExpiresAt = BodyString(r.Body, "expiresAt"), PollIntervalSeconds = BodyInt(r.Body, "pollIntervalSeconds")
        };
        if (m.Ok && (!ValidUrl(m.JoinUrl) || m.SessionToken.Length == 0)) { m.Ok = false; m.Message = Unreadable; }
        if (!m.Ok && m.Message.Length == 0) m.Message = r.Reachable ? "Checkout is not available right now." : Unreachable;
        if (m.Ok) lock (joinSites) joinSites[m.SessionToken] = site.Trim().TrimEnd('/');
        return m;
    }

    /// <summary>
    /// Polls the site until the checkout is no longer pending, the join expires or the token is
    /// cancelled. A result other than "pending" ends the wait; an unreachable server ends it too.
    /// </summary>
    internal static async Task<Reply> PollForCompletion(State s, string sessionToken, string pollingToken, string expiresAt, int pollIntervalSeconds, CancellationToken cancel)
    {
        string site;
        lock (joinSites) if (!joinSites.TryGetValue(sessionToken ?? "", out site)) site = WebSiteUrl(s.BackendUrl);
        DateTimeOffset until;
        if (!DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out until))
            until = DateTimeOffset.UtcNow.AddMinutes(30);
        TimeSpan wait = TimeSpan.FromSeconds(Math.Max(1, pollIntervalSeconds));
        Dictionary<string, object> p = new Dictionary<string, object> { { "sessionToken", sessionToken ?? "" }, { "pollingToken", pollingToken ?? "" } };
        try
        {
            while (true)
            {
                Reply r = await Post(site, "/v1/checkout/poll", p, cancel).ConfigureAwait(false);
                if (BodyString(r.Body, "backendUrl").Length == 0 && s.BackendUrl.Trim().Length > 0) r.BackendUrl = s.BackendUrl;
                if (!r.Ok || !string.Equals(r.Result, "pending", StringComparison.OrdinalIgnoreCase)) return r;
                if (DateTimeOffset.UtcNow >= until)
                    return new Reply { Ok = true, Result = "expired", Message = "The checkout expired before payment was completed.", BackendUrl = r.BackendUrl };
                await Task.Delay(wait, cancel).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { return new Reply { Result = "cancelled", Message = "Payment cancelled." }; }
        finally { lock (joinSites) joinSites.Remove(sessionToken ?? ""); }
    }

    /// <summary>Only a paid checkout that came back with a licence is applied.</summary>
    internal static bool CanApplyCheckout(Reply r)
    {
        return r != null && r.Ok && string.Equals(r.Result, "paid", StringComparison.OrdinalIgnoreCase);
    }

    internal static State StateFromApply(Reply r, string key)
    {
        State s = new State { BackendUrl = r.BackendUrl };
        Apply(s, r, key);
        return s;
    }

    /// <summary>Keeps what the target has where the checkout left a field empty.</summary>
    internal static void MergeCheckoutState(State target, State from)
    {
        target.Key = from.Key;
        if (from.Plan.Length > 0) target.Plan = from.Plan;
        if (from.Status.Length > 0) target.Status = from.Status;
        if (from.CreditsAllowance > 0) target.CreditsAllowance = from.CreditsAllowance;
        target.CreditsRemaining = Math.Max(target.CreditsRemaining, from.CreditsRemaining);
        if (from.RenewsAt.Length > 0) target.RenewsAt = from.RenewsAt;
        if (from.ExpiresAt.Length > 0) target.ExpiresAt = from.ExpiresAt;
        if (from.DeviceLimit > 0) target.DeviceLimit = from.DeviceLimit;
        if (from.CheckedAt.Length > 0) target.CheckedAt = from.CheckedAt;
    }

    // ---- account history kept beside the state ----

    /// <summary>What this folder has used so far: when its trial was taken and how many licences it took.</summary>
    internal static (string Trials, string Subscribes) BackupUsage(string folder)
    {
        string trial = "";
        try { trial = File.ReadAllText(Path.Combine(folder, "trial-used.txt")).Trim(); } catch { }
        int taken = 0;
        foreach (Dictionary<string, object> e in AccountEntries(folder))
            if (BodyString(e, "keyAfter").Length > 0 && BodyString(e, "keyAfter") != BodyString(e, "keyBefore")) taken++;
        return (trial, taken.ToString(CultureInfo.InvariantCulture));
    }

    static List<Dictionary<string, object>> AccountEntries(string folder)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        try
        {
            object[] items = json.DeserializeObject(File.ReadAllText(Path.Combine(folder, AccountFileName))) as object[];
            if (items != null) foreach (object o in items) if (o is Dictionary<string, object>) list.Add((Dictionary<string, object>)o);
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Appends one licence change to the folder's account history, only after commit (when given)
    /// returns true. Keys and folders are recorded by their identities, never in plain text.
    /// </summary>
    internal static bool TryRecordCheckoutAccount(string dataFolder, string keyBefore, string trials, string subscribes, string keyAfter, string folderAfter, Func<bool> commit)
    {
        try
        {
            if (commit != null && !commit()) return false;
            List<Dictionary<string, object>> list = AccountEntries(dataFolder);
            list.Add(new Dictionary<string, object>
            {
                { "at", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) }, { "keyBefore", keyBefore ?? "" },
                { "keyAfter", keyAfter ?? "" }, { "folder", folderAfter ?? "" }, { "trials", trials ?? "" }, { "subscribes", subscribes ?? "" }
            });
            if (list.Count > 50) list.RemoveRange(0, list.Count - 50);
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(Path.Combine(dataFolder, AccountFileName), json.Serialize(list), new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }

    // ---- the public song link ----

    internal static Reply WidgetRegister(State s)
    {
        Dictionary<string, object> p = Device(s); p["key"] = s.Key ?? "";
        return Post(s.BackendUrl, "/v1/widget/register", p).GetAwaiter().GetResult();
    }

    internal static Reply WidgetState(State s, string token, Dictionary<string, object> body)
    {
        Dictionary<string, object> p = Device(s); p["key"] = s.Key ?? ""; p["token"] = token ?? ""; p["state"] = body;
        return Post(s.BackendUrl, "/v1/widget/state", p).GetAwaiter().GetResult();
    }
}
