/*
 * Connects one Twitch account to its own live chat and answers viewers there. A static device-flow
 * sign-in, kept in order by signInGate and a generation counter, writes a DPAPI-protected token
 * file under the roaming AppData folder. Start then loads that file, refreshes the token when it
 * is near expiry, learns the account through Helix, and runs Loop on a background thread against
 * the EventSub WebSocket. Handle dispatches each frame: a welcome subscribes, a reconnect moves
 * sockets, and a notification goes to OnChat, which drops its own echoes, reads badges and queues
 * the ask callback before posting the reply. Post and RecoverToken get past a 401 under tokenLock,
 * either by adopting a newer token from disk or by refreshing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Twitch, directly — no bridge. Sign-in is Twitch's own OAuth device
// flow, the token refreshes itself, viewer messages arrive over
// EventSub, and replies go out as yourself. The token is protected to
// this Windows account.
internal sealed class TwitchChat : ITwitchStatusSource
{
    // Twitch app client id for the device flow; the device flow needs
    // no client secret.
    private const string CLIENT_ID = "YOUR_TWITCH_CLIENT_ID";
    // user:read:chat + user:write:chat to read chat and answer it;
    // moderator:read:followers for followers-only checks.
    private const string SCOPES = "user:read:chat user:write:chat moderator:read:followers";
    /// <summary>
    /// The one scope ScopesHaveFollower looks for; it must stay one of the space-separated names in
    /// SCOPES, or a fresh sign-in would never pass the followers-only check.
    /// </summary>
    private const string FOLLOWER_SCOPE = "moderator:read:followers";

    /// <summary>
    /// Turns a question and the viewer's details into a BotAnswer; OnChat calls it on thread-pool
    /// threads, so several calls can run at the same time.
    /// </summary>
    private readonly Func<string, ConfigEditor.TwitchViewer, ConfigEditor.BotAnswer> ask;
    /// <summary>
    /// Sink for every status and error line; it is also handed to ReadBadgesWithLog, so it is
    /// called from the socket thread and from reply workers.
    /// </summary>
    private readonly Action<string> log;
    /// <summary>
    /// One serializer shared by the instance methods, including the socket thread and the
    /// thread-pool reply workers.
    /// </summary>
    private readonly JavaScriptSerializer js = new JavaScriptSerializer();

    /// <summary>
    /// Session state filled by Load, Refresh, RecoverToken and WhoAmI; access is the bearer token
    /// every Helix call sends, and userId serves as both broadcaster and sender id for chat posts.
    /// </summary>
    private string access, refresh, userId, login, avatarUrl, scopes;
    /// <summary>
    /// UTC instant the access token stops working; Start refreshes once the current time passes
    /// five minutes before it.
    /// </summary>
    private DateTime expiresAt;
    /// <summary>
    /// The socket Loop reads from; ReconnectTo swaps in a new one mid-session, and Stop aborts
    /// whichever one this points to.
    /// </summary>
    private ClientWebSocket ws;
    /// <summary>
    /// Volatile so the Loop thread sees Stop's false without a lock; SendChat also refuses to send
    /// once it is false.
    /// </summary>
    private volatile bool running;
    /// <summary>
    /// Address Loop connects to on every fresh connection; an empty value falls back to the same
    /// default.
    /// </summary>
    private string eventsubUrl = "wss://eventsub.wss.twitch.tv/ws";
    private string lastSessionId;   // for one resubscribe if Twitch revokes us
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically in Handle: a welcome resets it to 0, and the first
    /// revocation after that sets it to 1 and resubscribes. Later revocations only log until the
    /// next welcome.
    /// </summary>
    private int revocationResubscribed;
    // Twitch requires closing the old socket after session_reconnect.
    // When WE initiated that move, its immediate welcome is not a second
    // subscription target — resubscribing would duplicate chat delivery.
    private bool suppressWelcomeSubscribe;

    /// <summary>
    /// When set, Subscribe hands it the session id and returns before any Helix request, so the
    /// welcome and revocation paths run without the network.
    /// </summary>
    internal static Action<string> SubscribeTest;   // test seam
    /// <summary>
    /// The connected instance: set by Start on success and cleared by Stop, so SendMessage can post
    /// as the signed-in account from code that holds no instance.
    /// </summary>
    private static TwitchChat current;
    /// <summary>
    /// Incremented by every SignIn and CancelSignIn under signInGate; a worker compares its
    /// captured number with it before it touches shared sign-in state or reports anything, so only
    /// the newest attempt acts.
    /// </summary>
    private static int signInGeneration;
    /// <summary>
    /// The embedded browser of the current attempt; whoever sets this to null under signInGate is
    /// the one that closes it, so a window is never closed by two owners.
    /// </summary>
    private static TwitchWebView2Window signInBrowser;
    /// <summary>
    /// The user code and verification address of the live attempt, kept so OpenVerification can
    /// reopen the page with the same code.
    /// </summary>
    private static string signInCode, signInUri;
    /// <summary>
    /// Set five minutes after the code arrives; both the poll loop and OpenVerification stop at
    /// this instant.
    /// </summary>
    private static DateTime signInExpiresAt;
    /// <summary>
    /// True only from when the code is stored until EndSignIn or CancelSignIn; OpenVerification
    /// reports expired whenever it is false.
    /// </summary>
    private static bool signInActive;
    /// <summary>
    /// Keys of badge shapes already logged, so each distinct mix of count, types and sets is
    /// written once per process.
    /// </summary>
    private static readonly HashSet<string> badgeShapeSeen = new HashSet<string>(StringComparer.Ordinal);
    private static readonly object badgeShapeLock = new object();
    /// <summary>
    /// Guards every static sign-in field above; browser windows are closed only after this lock is
    /// released.
    /// </summary>
    private static readonly object signInGate = new object();

    /// <summary>
    /// Maps a viewer id to its last clear yes or no answer and the time it was stored; shared by
    /// all instances and emptied only by ClearFollowerCache.
    /// </summary>
    private static readonly Dictionary<string, FollowEntry> FollowCache =
        new Dictionary<string, FollowEntry>(StringComparer.Ordinal);
    private static readonly object FollowLock = new object();
    /// <summary>
    /// Lifetime of a cached follower answer: an answer stored at time t is served from the cache at
    /// t+599 seconds and looked up again at t+600.
    /// </summary>
    internal static int FollowerCacheSeconds = 600;

    private static readonly object liveLock = new object();
    /// <summary>
    /// One-entry live-status cache: a single login, its last answer and when it was asked, all
    /// guarded by liveLock.
    /// </summary>
    private static DateTime liveCheckedAt = DateTime.MinValue;
    private static string liveLogin = "";
    private static bool liveCache;
    /// <summary>
    /// The check ChannelIsLive calls; ChannelIsLive falls back to HelixChannelLive if this is set
    /// to null.
    /// </summary>
    internal static Func<string, bool> LiveProbe = HelixChannelLive;

    /// <summary>
    /// Cache record holding a lowercased yes or no and the caller-supplied time it was stored.
    /// </summary>
    private sealed class FollowEntry
    {
        public string Status;
        public DateTime At;
    }

    /// <summary>
    /// Only stores the callbacks; nothing connects until Start is called.
    /// </summary>
    public TwitchChat(Func<string, ConfigEditor.TwitchViewer, ConfigEditor.BotAnswer> ask,
                      Action<string> log)
    {
        this.ask = ask;
        this.log = log;
    }

    /// <summary>
    /// Serializes Refresh and RecoverToken so two threads hitting a 401 do not rewrite access and
    /// refresh at the same time.
    /// </summary>
    private readonly object tokenLock = new object();
    /// <summary>
    /// Remembers the account line Save writes, filled from login or from the file the first time it
    /// is needed.
    /// </summary>
    private string savedAccount;
    /// <summary>
    /// Set while Post retries after token recovery, so a second 401 on that retry returns an error
    /// instead of recursing again.
    /// </summary>
    private bool retryingPost;
    /// <summary>
    /// Set when a post still gets a 401 after recovery failed or was already tried; cleared
    /// whenever RecoverToken succeeds, and read through SendBroken.
    /// </summary>
    private bool sendBroken;

    // Read timeout — a socket that stops delivering must trigger
    // a reconnect instead of waiting on a TCP stack that may never
    // notice. Twitch sends session_keepalive well inside this window.
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

    // ---------- storage ----------

    private static string Dir()
    {
        // The folder is created on every call, so callers can read or write the file without
        // checking first; CreateDirectory does nothing when the folder already exists.
        string d = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
        Directory.CreateDirectory(d);
        return d;
    }

    private static string SignInFile()
    {
        // The one JSON file holding the protected tokens, expiry, scopes, account line and avatar;
        // sign-in writes it, and Start, the live check and token recovery read it.
        return Path.Combine(Dir(), "twitch.json");
    }

    // Windows DPAPI: readable only by this Windows account, on this
    // machine — a token in a file is otherwise readable to anything
    // running as you.
    private static string Unprotect(string b64)
    {
        // A missing or empty value becomes an empty string, so Load can reject it by length; data
        // protected by another Windows user or on another machine throws, and callers catch that.
        if (string.IsNullOrEmpty(b64)) return "";
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser));
    }

    private static string Protect(string s)
    {
        // An empty token is stored as an empty string, which Unprotect turns back into an empty
        // string.
        if (string.IsNullOrEmpty(s)) return "";
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
    }

    public static bool HasSignIn()
    {
        // Only checks that the file exists; its contents can still fail Load.
        return File.Exists(SignInFile());
    }

    public static string SavedAvatar()
    {
        try
        {
            // A missing file, unreadable JSON or absent key gives an empty string; only Save
            // writes the avatar key, so a file written by sign-in alone has none.
            if (!File.Exists(SignInFile())) return "";
            var dict = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(SignInFile()));
            return dict != null && dict.ContainsKey("avatar")
                ? Convert.ToString(dict["avatar"]) : "";
        }
        catch
        {
            return "";
        }
    }

    public static string SavedScopes()
    {
        try
        {
            // The scopes can be saved as a string or a list; JoinScopes turns either into one
            // space-separated line.
            if (!File.Exists(SignInFile())) return "";
            var dict = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(SignInFile()));
            return dict != null && dict.ContainsKey("scopes")
                ? JoinScopes(dict["scopes"]) : "";
        }
        catch
        {
            return "";
        }
    }

    public static bool ScopesHaveFollower(string scopeText)
    {
        // Splits on spaces and commas and compares without case, so "user:read:chat,
        // Moderator:Read:Followers" counts as having the scope; null or empty text never does.
        foreach (string token in (scopeText ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            if (string.Equals(token.Trim(), FOLLOWER_SCOPE, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public static bool HasFollowerScope()
    {
        // Reflects the saved file, which matches the token's real grant only after Start or
        // Refresh has saved again.
        return ScopesHaveFollower(SavedScopes());
    }

    public static string ScopeWarning(string mode, string scopeText)
    {
        // Only the followers mode can warn; any other mode, or followers with the scope present,
        // gives an empty string.
        if (string.Equals((mode ?? "").Trim(), "followers", StringComparison.OrdinalIgnoreCase)
            && !ScopesHaveFollower(scopeText))
            return "Followers-only needs you to reconnect Twitch.";
        return "";
    }

    private static string JoinScopes(object value)
    {
        // Depending on the JSON, the serializer yields a string, an ArrayList or an object array,
        // and each branch gives the same space-separated form without blank entries; ["
        // user:read:chat ", ""] becomes "user:read:chat".
        if (value == null) return "";
        if (value is string) return Convert.ToString(value).Trim();
        var list = value as ArrayList;
        if (list != null)
        {
            var parts = new List<string>();
            foreach (object item in list)
            {
                string token = Convert.ToString(item).Trim();
                if (token.Length > 0) parts.Add(token);
            }
            return string.Join(" ", parts.ToArray());
        }
        object[] array = value as object[];
        if (array != null)
        {
            var parts = new List<string>();
            foreach (object item in array)
            {
                string token = Convert.ToString(item).Trim();
                if (token.Length > 0) parts.Add(token);
            }
            return string.Join(" ", parts.ToArray());
        }
        // Any other type falls back to its trimmed string form.
        return Convert.ToString(value).Trim();
    }

    /// <summary>
    /// Asks Twitch's validate endpoint which scopes the token really carries; sign-in and Start use
    /// this so the saved list matches the real grant.
    /// </summary>
    private static string ReadTokenScopes(string token)
    {
        try
        {
            if (string.IsNullOrEmpty(token)) return "";
            // Adds TLS 1.2 to the enabled protocols, which .NET Framework 4.5 leaves off by
            // default; the same step comes before each network path in this class.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            var req = (HttpWebRequest)WebRequest.Create("https://id.twitch.tv/oauth2/validate");
            // The validate endpoint takes the OAuth prefix, not the Bearer prefix the Helix calls
            // use.
            req.Headers["Authorization"] = "OAuth " + token;
            req.Timeout = 10000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var js = new JavaScriptSerializer();
                var dict = js.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                return dict != null && dict.ContainsKey("scopes")
                    ? JoinScopes(dict["scopes"]) : "";
            }
        }
        catch
        {
            // No scope answer means no proof either way.
            return "";
        }
    }

    /// <summary>
    /// Token responses name the field scope, singular, while the saved file uses scopes.
    /// </summary>
    private static string TokenScopes(Dictionary<string, object> tok)
    {
        return tok != null && tok.ContainsKey("scope") ? JoinScopes(tok["scope"]) : "";
    }

    // ---------- follower verification ----------

    // A pure, deterministic seam: the caller owns whether a lookup
    // succeeded or failed. Only clear yes/no answers are cached for
    // FollowerCacheSeconds. Scope, transport, and permission failures
    // are distinct but never cached, because a reconnect/scope grant
    // or a modded login can change the result immediately.
    internal static string CachedFollower(string viewerId, DateTime now, Func<string, string> lookup)
    {
        // A blank or null id gives error without touching the cache or calling lookup.
        string id = (viewerId ?? "").Trim();
        if (id.Length == 0) return "error";
        // The lock covers only the cache reads and writes, not lookup, so two callers that miss on
        // the same id can both run lookup; the later write wins.
        lock (FollowLock)
        {
            FollowEntry entry;
            if (FollowCache.TryGetValue(id, out entry) &&
                (now - entry.At).TotalSeconds < FollowerCacheSeconds)
                return entry.Status;
        }
        string status = "error";
        try
        {
            if (lookup != null)
                status = (lookup(id) ?? "").Trim().ToLowerInvariant();
        }
        catch { status = "error"; }
        // Anything other than yes, no or scope becomes error, so callers only ever see those four
        // values.
        if (status != "yes" && status != "no") status = status == "scope" ? "scope" : "error";
        // Only yes and no are stored, so a scope or error answer is asked again on the next call.
        if (status == "yes" || status == "no")
        {
            lock (FollowLock)
            {
                FollowCache[id] = new FollowEntry { Status = status, At = now };
            }
        }
        return status;
    }

    /// <summary>
    /// Drops every cached answer at once, for example after the follower scope has been granted.
    /// </summary>
    internal static void ClearFollowerCache()
    {
        lock (FollowLock) { FollowCache.Clear(); }
    }

    private bool HasFollowerScopeNow()
    {
        // Uses the scopes held by this instance since Load, Start, Refresh or RecoverToken, not
        // what is in the file now.
        return ScopesHaveFollower(scopes);
    }

    private string FollowerStatus(string viewerId)
    {
        // Returns scope before any request when the token lacks the follower scope, so a missing
        // grant is never cached as a no.
        if (!HasFollowerScopeNow()) return "scope";
        // Handed to TwitchViewer as FollowerCheck, so a Helix call happens only when the answering
        // component asks for it.
        return CachedFollower(viewerId, DateTime.UtcNow, HelixFollower);
    }

    private string HelixFollower(string viewerId)
    {
        try
        {
            // Filtering by both broadcaster and user id asks about exactly one pair: a non-empty
            // data list means the viewer follows, an empty one means not.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(viewerId)) return "error";
            string url = "https://api.twitch.tv/helix/channels/followers?broadcaster_id=" +
                Uri.EscapeDataString(userId) + "&user_id=" + Uri.EscapeDataString(viewerId);
            var d = Get(url);
            var data = d != null && d.ContainsKey("data") ? d["data"] as ArrayList : null;
            return data != null && data.Count > 0 ? "yes" : "no";
        }
        catch (WebException web)
        {
            // A 401 or 403 is reported as scope, which CachedFollower leaves uncached; other HTTP
            // errors and transport failures become error.
            var resp = web.Response as HttpWebResponse;
            if (resp != null &&
                (resp.StatusCode == HttpStatusCode.Unauthorized ||
                 resp.StatusCode == HttpStatusCode.Forbidden))
            {
                log("followers lookup lacks the moderator:read:followers scope");
                return "scope";
            }
            log("followers lookup failed: " + web.Message);
            return "error";
        }
        catch (Exception ex)
        {
            log("followers lookup failed: " + ex.Message);
            return "error";
        }
    }

    /// <summary>
    /// Takes the text inside the last parentheses of an account line, so "Some Name (somename)"
    /// gives somename; without usable parentheses it strips leading # and lowercases, so
    /// "#SomeName" also gives somename.
    /// </summary>
    private static string LoginFromAccount(string account)
    {
        string a = (account ?? "").Trim();
        int open = a.LastIndexOf('(');
        int close = a.LastIndexOf(')');
        // close > open + 1 needs at least one character between the parentheses; "Name ()" falls
        // through to the whole-string path.
        if (open >= 0 && close > open + 1)
        {
            string login = a.Substring(open + 1, close - open - 1).Trim().ToLowerInvariant();
            if (login.Length > 0) return login;
        }
        return a.TrimStart('#').Trim().ToLowerInvariant();
    }

    // Whether the channel is live, cached 60 seconds so repeated checks
    // do not hammer Helix. The probe is replaceable.
    public static bool ChannelIsLive(string account)
    {
        // Any exception, including one from a replaced probe, gives false.
        try
        {
            string login = LoginFromAccount(account);
            if (login.Length == 0) return false;
            lock (liveLock)
            {
                // Within 60 seconds of the last check for the same login the cached answer is
                // returned; a different login takes over the single entry.
                if (liveLogin == login &&
                    (DateTime.UtcNow - liveCheckedAt).TotalSeconds < 60)
                    return liveCache;
                // The timestamp is set before the probe runs, so callers arriving during a slow
                // probe get the cached value instead of starting another request.
                liveLogin = login;
                liveCheckedAt = DateTime.UtcNow;
            }
            bool result = (LiveProbe ?? HelixChannelLive).Invoke(login);
            lock (liveLock)
            {
                // The result is stored only if no other login took the entry while the probe ran.
                if (liveLogin == login) liveCache = result;
            }
            return result;
        }
        catch { return false; }
    }

    /// <summary>
    /// Static, so it reads the access token straight from the file rather than from an instance; no
    /// file, no token or any failure reports not live.
    /// </summary>
    private static bool HelixChannelLive(string login)
    {
        try
        {
            if (!File.Exists(SignInFile())) return false;
            var js = new JavaScriptSerializer();
            var dict = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(SignInFile()));
            if (dict == null || !dict.ContainsKey("accessToken")) return false;
            string token = Unprotect(Convert.ToString(dict["accessToken"]));
            if (token.Length == 0) return false;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            var req = (HttpWebRequest)WebRequest.Create(
                "https://api.twitch.tv/helix/streams?user_login=" + Uri.EscapeDataString(login));
            req.Headers["Client-Id"] = CLIENT_ID;
            req.Headers["Authorization"] = "Bearer " + token;
            req.Timeout = 10000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var json = js.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (json == null || !json.ContainsKey("data")) return false;
                var data = json["data"] as ArrayList;
                // Helix lists only streams that are live, so any entry in data means live.
                return data != null && data.Count > 0;
            }
        }
        catch { return false; }
    }

    // ---------- sign-in (device flow) ----------

    // Reports progress through say: the code arrives as CODE:<code>,
    // the verdict as SIGNED:<name>, CANCELLED, EXPIRED or a plain
    // failure line. Twitch's own page opens in an embedded browser with
    // the code prefilled; still, you should only approve something you
    // started.
    public static void SignIn(Action<string> say, Action done)
    {
        // A null callback becomes a no-op so emit can always call it.
        if (say == null) say = delegate(string ignored) { };
        int generation;
        TwitchWebView2Window previous;
        // A new attempt invalidates any earlier one: the generation moves on, shared state is
        // cleared, and the old window is closed after the lock is released.
        lock (signInGate)
        {
            generation = ++signInGeneration;
            previous = signInBrowser;
            signInBrowser = null;
            signInCode = null;
            signInUri = null;
            signInActive = false;
        }
        CloseBrowser(previous);
        // Drops messages from a superseded worker: once a newer SignIn or CancelSignIn has run,
        // this worker's generation no longer matches and its messages go nowhere.
        Action<string> emit = delegate(string message)
        {
            bool current;
            lock (signInGate) current = generation == signInGeneration;
            if (current) say(message);
        };
        // The HTTP work and polling run on the thread pool so the caller returns at once; done
        // runs only after a successful save.
        ThreadPool.QueueUserWorkItem(delegate
        {
            RunSignIn(generation, emit, done);
        });
    }

    /// <summary>
    /// Requests a device code, opens the verification page, then polls the token endpoint every
    /// interval seconds until approval, refusal, a closed window or the five-minute deadline. Each
    /// wait ends with a generation check, so a superseded worker returns without touching shared
    /// state.
    /// </summary>
    private static void RunSignIn(int generation, Action<string> emit, Action done)
    {
        try
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            var js = new JavaScriptSerializer();

            // Ask for a code.
            var req = (HttpWebRequest)WebRequest.Create("https://id.twitch.tv/oauth2/device");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Timeout = 20000;
            byte[] b = Encoding.UTF8.GetBytes("client_id=" + CLIENT_ID + "&scopes=" +
                Uri.EscapeDataString(SCOPES));
            req.ContentLength = b.Length;
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            Dictionary<string, object> d;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                d = js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());

            // A response without these keys throws KeyNotFoundException, which the outer catch
            // reports as a failed sign-in.
            string deviceCode = Convert.ToString(d["device_code"]);
            string userCode = Convert.ToString(d["user_code"]);
            string uri = Convert.ToString(d["verification_uri"]);
            int interval = Convert.ToInt32(d["interval"]);
            if (deviceCode.Length == 0 || userCode.Length == 0 || uri.Length == 0)
            {
                emit("Twitch sign-in failed: Twitch did not return a device code.");
                EndSignIn(generation, emit);
                return;
            }

            // The generation is checked again before the code is published, because a newer
            // attempt or a cancel may have started during the request, which can take up to 20
            // seconds.
            lock (signInGate)
            {
                if (generation != signInGeneration) return;
                signInCode = userCode;
                signInUri = uri;
                // The deadline is fixed at five minutes from when the code arrived.
                signInExpiresAt = DateTime.UtcNow.AddMinutes(5);
                signInActive = true;
            }

            TwitchWebView2Window browser;
            try
            {
                // The window is created outside the lock; if it cannot start, the attempt ends
                // with a message.
                browser = new TwitchWebView2Window(VerificationUrl(uri, userCode));
            }
            catch (Exception ex)
            {
                emit("Twitch's built-in browser could not start: " + ex.Message);
                EndSignIn(generation, emit);
                return;
            }
            lock (signInGate)
            {
                // A newer attempt may have started while the window was being built; this window
                // is then closed here instead of being published.
                if (generation != signInGeneration)
                {
                    CloseBrowser(browser);
                    return;
                }
                signInBrowser = browser;
            }
            emit("CODE:" + userCode);

            DateTime deadline;
            lock (signInGate) deadline = signInExpiresAt;
            while (DateTime.UtcNow < deadline)
            {
                // Math.Max(1, interval) keeps each wait at least one second even if Twitch
                // returned zero; with interval 5, polls are five seconds apart.
                Thread.Sleep(Math.Max(1, interval) * 1000);
                lock (signInGate) { if (generation != signInGeneration) return; }
                // A window that has been closed counts as the streamer cancelling.
                if (!BrowserAlive(generation))
                {
                    emit("CANCELLED");
                    EndSignIn(generation, emit);
                    return;
                }
                // After sleeping past the deadline, no further token request is sent.
                if (DateTime.UtcNow >= deadline) break;

                var q = (HttpWebRequest)WebRequest.Create("https://id.twitch.tv/oauth2/token");
                q.Method = "POST";
                q.ContentType = "application/x-www-form-urlencoded";
                q.Timeout = 20000;
                byte[] qb = Encoding.UTF8.GetBytes("client_id=" + CLIENT_ID +
                    "&scopes=" + Uri.EscapeDataString(SCOPES) +
                    "&device_code=" + Uri.EscapeDataString(deviceCode) +
                    "&grant_type=urn:ietf:params:oauth:grant-type:device_code");
                q.ContentLength = qb.Length;
                using (var s = q.GetRequestStream()) s.Write(qb, 0, qb.Length);
                string body;
                try
                {
                    using (var resp = (HttpWebResponse)q.GetResponse())
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        body = r.ReadToEnd();
                }
                catch (WebException we)
                {
                    // Pending and refused polls come back as HTTP errors whose body carries the
                    // reason, so that body is read like a success; only a failure with no response
                    // at all is rethrown to the outer catch.
                    if (we.Response == null) throw;
                    using (var r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        body = r.ReadToEnd();
                }

                var tok = js.Deserialize<Dictionary<string, object>>(body);
                if (tok.ContainsKey("access_token"))
                {
                    string access = Convert.ToString(tok["access_token"]);
                    string refresh = Convert.ToString(tok["refresh_token"]);
                    DateTime expires = DateTime.UtcNow.AddSeconds(
                        Convert.ToInt32(tok["expires_in"]));

                    // Who signed in, for the panel.
                    string account = "";
                    // Fetching the account name is best effort; if it fails, the file records an
                    // empty account and the message says "your Twitch account".
                    try
                    {
                        var who = (HttpWebRequest)WebRequest.Create(
                            "https://api.twitch.tv/helix/users");
                        who.Headers["Client-Id"] = CLIENT_ID;
                        who.Headers["Authorization"] = "Bearer " + access;
                        who.Timeout = 15000;
                        using (var resp = (HttpWebResponse)who.GetResponse())
                        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            var w = js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                            var data = w["data"] as ArrayList;
                            if (data != null && data.Count > 0)
                            {
                                var u = (Dictionary<string, object>)data[0];
                                account = Convert.ToString(u["display_name"]) + " (" +
                                    Convert.ToString(u["login"]) + ")";
                            }
                        }
                    }
                    catch { }

                    // The validate endpoint's list is preferred; if that call failed, the token
                    // response's own scope field is used.
                    string grantedScopes = ReadTokenScopes(access);
                    if (grantedScopes.Length == 0) grantedScopes = TokenScopes(tok);
                    // This first save has no avatar key; Save adds one the next time Start runs.
                    var save = new Dictionary<string, object> {
                        { "accessToken", Protect(access) },
                        { "refreshToken", Protect(refresh) },
                        { "expiresAt", expires.ToUniversalTime().ToString("o") },
                        { "clientId", CLIENT_ID },
                        { "scopes", grantedScopes },
                        { "account", account }
                    };
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    File.WriteAllText(SignInFile(), js.Serialize(save),
                        new UTF8Encoding(false));
                    emit("SIGNED:" + (account.Length > 0 ? account : "your Twitch account"));
                    EndSignIn(generation, emit);
                    if (done != null) done();
                    return;
                }
                string why = tok.ContainsKey("message") ?
                    Convert.ToString(tok["message"]) : "";
                // authorization_pending means the streamer has not approved yet, so polling goes
                // on; any other reason, such as a refusal or an expired code, ends the attempt.
                if (why.Contains("authorization_pending"))
                {
                    emit("Waiting for you to approve in the Twitch window...");
                    continue;
                }
                emit("Twitch sign-in stopped: " + (why.Length > 0 ? why : "no answer"));
                EndSignIn(generation, emit);
                return;
            }
            emit("EXPIRED");
            EndSignIn(generation, emit);
        }
        catch (Exception ex)
        {
            emit("Twitch sign-in failed: " + ex.Message);
            EndSignIn(generation, emit);
        }
    }

    /// <summary>
    /// Adds the code as device-code, with &amp; when the address already has a query; an address
    /// ending in /activate with code ABCD gives /activate?device-code=ABCD.
    /// </summary>
    private static string VerificationUrl(string uri, string code)
    {
        string separator = uri.IndexOf('?') >= 0 ? "&" : "?";
        return uri + separator + "device-code=" + Uri.EscapeDataString(code);
    }

    private static bool BrowserAlive(int generation)
    {
        // A superseded generation always counts as not alive, so its worker stops at the next
        // check.
        lock (signInGate)
            return generation == signInGeneration && signInBrowser != null && signInBrowser.Alive;
    }

    private static void CloseBrowser(TwitchWebView2Window browser)
    {
        // Failures are swallowed so teardown never throws into the poll loop or a cancel.
        if (browser == null) return;
        try { browser.CloseWindow(); } catch { }
        try { browser.Dispose(); } catch { }
    }

    // Clear only the attempt this worker owns. The cancel path also
    // bumps the generation first, so a stale worker can never clear itself
    // onto a newer sign-in.
    private static void EndSignIn(int generation, Action<string> ignored)
    {
        TwitchWebView2Window browser = null;
        lock (signInGate)
        {
            // A superseded worker leaves shared state alone; whoever moved the generation on
            // already took and closed that attempt's browser.
            if (generation != signInGeneration) return;
            signInActive = false;
            signInCode = null;
            signInUri = null;
            browser = signInBrowser;
            signInBrowser = null;
        }
        CloseBrowser(browser);
    }

    // Re-show and refocus Twitch's own browser, with the CURRENT code
    // prefilled.
    public static string OpenVerification()
    {
        // Returns "expired" when no live code exists or its deadline has passed, "cancelled" when
        // the window is gone, an empty string on success, or an error text.
        TwitchWebView2Window browser;
        string code, uri;
        lock (signInGate)
        {
            if (!signInActive || signInCode == null || signInCode.Length == 0) return "expired";
            if (DateTime.UtcNow >= signInExpiresAt) return "expired";
            browser = signInBrowser;
            code = signInCode;
            uri = signInUri;
        }
        if (browser == null || !browser.Alive) return "cancelled";
        try
        {
            browser.ShowWindow();
            // Navigating again brings back the prefilled code if the page has moved on.
            browser.Navigate(VerificationUrl(uri, code));
            return "";
        }
        catch (Exception ex)
        {
            return "could not reopen Twitch: " + ex.Message;
        }
    }

    // Cancel mutates the shared attempt state first, then closes only the
    // browser that belonged to it. That prevents cancel and poll teardown
    // from racing into double close or a stale worker clearing new state.
    public static void CancelSignIn()
    {
        TwitchWebView2Window browser;
        lock (signInGate)
        {
            // Moving the generation on first makes any running worker stop reporting and return at
            // its next check.
            signInGeneration++;
            signInActive = false;
            signInCode = null;
            signInUri = null;
            browser = signInBrowser;
            signInBrowser = null;
        }
        CloseBrowser(browser);
    }

    // ---------- connection ----------

    // Returns null on success, else a short reason for the panel.
    public string Start()
    {
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        catch { }
        // With no file there is nothing to load, so Start stops here with a message for the panel.
        if (!File.Exists(SignInFile()))
        {
            return "no Twitch sign-in yet. Run host\\twitch-login.exe once.";
        }
        if (!Load())
            return "the saved Twitch sign-in could not be read.";
        // Refreshes once within five minutes of expiry: for a token that expires at 10:00 UTC, a
        // start at 9:56 refreshes and a start at 9:54 does not.
        if (DateTime.UtcNow > expiresAt.AddMinutes(-5)) // near expiry — refresh now
        {
            if (!Refresh())
                return "the Twitch sign-in expired and could not be renewed. Sign in again.";
        }
        // WhoAmI fills userId, login and avatar, which subscribing and posting depend on, so Start
        // stops when it fails.
        if (!WhoAmI())
            return "Twitch did not accept the saved sign-in. Sign in again.";

        log("Stream Aid 1.0.1.98 Twitch chat starting");
        // Read the granted scopes from Twitch, so an older sign-in
        // without a saved scope list learns its own.
        string grantedScopes = ReadTokenScopes(access);
        // Both branches save, so the file gains the scopes and avatar keys and its account line
        // becomes the login name.
        if (grantedScopes.Length > 0)
        {
            scopes = grantedScopes;
            Save();
        }
        else
            Save();   // new scopes field
        // running is set before the thread starts so Loop's first check passes.
        running = true;
        current = this;
        new Thread(Loop) { IsBackground = true }.Start();
        return null;
    }

    /// <summary>
    /// Posts a line (a now-playing announcement) through the connected instance; without one it
    /// does nothing.
    /// </summary>
    internal static void SendMessage(string message)
    {
        TwitchChat chat = current;
        if (chat != null) chat.SendChat(message);
    }

    /// <summary>
    /// One field of the saved sign-in, with tokens unprotected; empty when the file, the field or
    /// the decryption is missing.
    /// </summary>
    internal static string Saved(string key)
    {
        try
        {
            var dict = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(SignInFile()));
            string value = dict != null && dict.ContainsKey(key) ? Convert.ToString(dict[key]) : "";
            return key.EndsWith("Token", StringComparison.Ordinal) ? Unprotect(value) : value;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Renews the saved sign-in with its refresh token outside a running connection, keeping the
    /// saved avatar; false when there is no readable sign-in or Twitch refuses.
    /// </summary>
    internal static bool RefreshSaved(Action<string> log)
    {
        var chat = new TwitchChat(null, log) { avatarUrl = SavedAvatar() };
        return chat.Load() && chat.Refresh();
    }

    public void Stop()
    {
        // Clearing running before the abort means that when the abort surfaces in Loop as an
        // exception, Loop returns without sleeping or reconnecting.
        running = false;
        Interlocked.CompareExchange(ref current, null, this);
        // A failed viewer-memory reset is ignored so the socket is still aborted.
        try { CPHInline.ResetViewerMemory(); } catch { }
        try { if (ws != null) ws.Abort(); } catch { }
    }

    private bool Load()
    {
        try
        {
            // A missing key, bad base64, failed decryption or unreadable date makes this return
            // false; an empty access token also counts as failure.
            var dict = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(SignInFile()));
            access = Unprotect(Convert.ToString(dict["accessToken"]));
            refresh = Unprotect(Convert.ToString(dict["refreshToken"]));
            expiresAt = DateTime.Parse(Convert.ToString(dict["expiresAt"]), null,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal);
            scopes = dict.ContainsKey("scopes") ? JoinScopes(dict["scopes"]) : "";
            return access.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private void Save()
    {
        // Rewrites the whole file from this instance's fields; Start and Refresh call it.
        var save = new Dictionary<string, object> {
            { "accessToken", Protect(access) },
            { "refreshToken", Protect(refresh) },
            { "expiresAt", expiresAt.ToUniversalTime().ToString("o") },
            { "clientId", CLIENT_ID },
            { "scopes", scopes ?? "" },
            { "account", KeepAccount() },
            { "avatar", avatarUrl ?? "" }
        };
        File.WriteAllText(SignInFile(), js.Serialize(save), new UTF8Encoding(false));
    }

    // A refresh response does not repeat which account it is for; keep
    // the account line that was already saved instead of blanking it.
    private string KeepAccount()
    {
        // Prefers the live login, then the remembered value, then the file's account field; once
        // WhoAmI has run, the saved account line becomes the bare login.
        if (!string.IsNullOrEmpty(login))
        {
            savedAccount = login;
            return login;
        }
        if (!string.IsNullOrEmpty(savedAccount)) return savedAccount;
        try
        {
            var dict = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(SignInFile()));
            savedAccount = dict.ContainsKey("account") ? Convert.ToString(dict["account"]) : "";
        }
        catch { savedAccount = ""; }
        return savedAccount;
    }

    private bool Refresh()
    {
        // Swaps the refresh token for a new pair under tokenLock and saves at once; the refresh
        // token in the response replaces the stored one.
        lock (tokenLock)
        {
            try
            {
                // The device flow has no client secret, so only the client id goes with the
                // refresh token.
                string form = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refresh) +
                              "&client_id=" + CLIENT_ID;
                var req = (HttpWebRequest)WebRequest.Create("https://id.twitch.tv/oauth2/token");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 15000;
                byte[] b = Encoding.UTF8.GetBytes(form);
                req.ContentLength = b.Length;
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var d = js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                    access = Convert.ToString(d["access_token"]);
                    refresh = Convert.ToString(d["refresh_token"]);
                    expiresAt = DateTime.UtcNow.AddSeconds(Convert.ToInt32(d["expires_in"]));
                    string grantedScopes = TokenScopes(d);
                    // The current scopes are kept when the response omits them.
                    if (grantedScopes.Length > 0) scopes = grantedScopes;
                    Save();
                    log("token refreshed");
                    return true;
                }
            }
            catch (Exception ex)
            {
                log("refresh failed: " + ex.Message);
                return false;
            }
        }
    }


    /// <summary>
    /// Uses whatever access token is current; a WebException reaches the caller, which decides what
    /// it means.
    /// </summary>
    private Dictionary<string, object> Get(string url)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Headers["Client-Id"] = CLIENT_ID;
        req.Headers["Authorization"] = "Bearer " + access;
        req.Timeout = 15000;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            return js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
        }
    }

    private bool WhoAmI()
    {
        try
        {
            // With no parameters this returns the token's owner, so a success also shows that the
            // token is accepted.
            var d = Get("https://api.twitch.tv/helix/users"); // the token's own owner
            var data = d["data"] as ArrayList;
            if (data == null || data.Count == 0) return false;
            var u = (Dictionary<string, object>)data[0];
            userId = Convert.ToString(u["id"]);
            login = Convert.ToString(u["login"]);
            avatarUrl = u.ContainsKey("profile_image_url")
                ? Convert.ToString(u["profile_image_url"]) : "";
            return userId.Length > 0;
        }
        catch (Exception ex)
        {
            log("whoami failed: " + ex.Message);
            return false;
        }
    }

    // Twitch's Helix reply body carries the new message's own id
    // (data[0].message_id). Pull it out so our ninety-second echo
    // guard can match THIS message by identity, not just by text.
    private void RememberTwitchSent(string response, string text)
    {
        // The text is recorded first, and message_id is pulled out with a regex rather than by
        // parsing, so a reply that cannot be read still leaves the text guard in place.
        try
        {
            SentReplyGuard.RememberText("twitch", text);
            var m = System.Text.RegularExpressions.Regex.Match(
                response ?? "", "\"message_id\"\\s*:\\s*\"([^\"]+)\"");
            if (m.Success) SentReplyGuard.RememberId("twitch", m.Groups[1].Value);
        }
        catch { }
    }

    private string Post(string url, string json)
    {
        // Returns the response body on success or a string starting with ERROR; callers test that
        // prefix instead of catching exceptions.
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.Headers["Client-Id"] = CLIENT_ID;
        req.Headers["Authorization"] = "Bearer " + access;
        req.Timeout = 15000;
        byte[] b = Encoding.UTF8.GetBytes(json);
        req.ContentLength = b.Length;
        using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        // A 401 here is usually a token that quietly expired while the
        // app slept — refresh and move on rather than going mute.
        try
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }
        catch (WebException we)
        {
            // No response means a transport failure, which is returned with no recovery or retry.
            if (we.Response == null) return "ERROR " + we.Message;
            string body;
            using (var r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                body = r.ReadToEnd();
            // Any error body containing 401 triggers one recovery: retryingPost blocks a second
            // level, so a retry that fails again returns its own error.
            if (body.IndexOf("401", StringComparison.Ordinal) >= 0 && !retryingPost &&
                RecoverToken())
            {
                retryingPost = true;
                try { return Post(url, json); }
                finally { retryingPost = false; }
            }
            // Reached when recovery failed or this was already the retry; the flag stays set until
            // a later RecoverToken succeeds.
            if (body.IndexOf("401", StringComparison.Ordinal) >= 0) sendBroken = true;
            return "ERROR " + body;
        }
    }

    /// <summary>
    /// The same flag is exposed internally and through ITwitchStatusSource.
    /// </summary>
    internal bool SendBroken { get { return sendBroken; } }
    bool ITwitchStatusSource.SendBroken { get { return sendBroken; } }

    // Another sign-in with the same account may have replaced OUR
    // token. Adopt the sign-in that is actually on disk if it is valid;
    // only refresh when it is not. Either way the send retries once.
    private bool RecoverToken()
    {
        lock (tokenLock)
        {
            try
            {
                // A token on disk is adopted only when it differs from the current one and has not
                // expired, so a sign-in made elsewhere takes over without a refresh.
                if (File.Exists(SignInFile()))
                {
                    var d = js.Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(SignInFile()));
                    string a = Unprotect(Convert.ToString(d["accessToken"]));
                    DateTime e = DateTime.Parse(Convert.ToString(d["expiresAt"]), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal |
                        System.Globalization.DateTimeStyles.AdjustToUniversal);
                    if (a.Length > 0 && a != access && e > DateTime.UtcNow)
                    {
                        access = a;
                        refresh = Unprotect(Convert.ToString(d["refreshToken"]));
                        expiresAt = e;
                        string savedScopes = d.ContainsKey("scopes")
                            ? JoinScopes(d["scopes"]) : "";
                        if (savedScopes.Length > 0) scopes = savedScopes;
                        log("token reloaded from disk after 401");
                        sendBroken = false;
                        return true;
                    }
                }
            }
            catch { }
        }
        // Refresh runs after the lock is released and takes tokenLock on its own.
        if (Refresh()) { sendBroken = false; return true; }
        return false;
    }

    // Sends a chat message as the signed-in account. Returns true only
    // when Twitch accepted it.
    internal bool SendChat(string message)
    {
        try
        {
            // Refuses while stopped, before WhoAmI has set userId, or for empty text.
            if (!running || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(message)) return false;
            message = OutgoingChat.ClampForPlatform(message, true);
            string accepted;
            // A message that OutgoingChat rejects is logged with the reason it returned and is not
            // sent.
            if (!OutgoingChat.Accept(message, false, 200, out accepted))
            {
                log("chat suppressed: " + accepted);
                return false;
            }
            // Sender and broadcaster are both the signed-in account, so the message lands in the
            // streamer's own channel as the streamer.
            var payload = new Dictionary<string, object> {
                { "broadcaster_id", userId },
                { "sender_id", userId },
                { "message", message }
            };
            string json = new JavaScriptSerializer().Serialize(payload);
            // The text is remembered before posting so an echo that arrives before Post returns is
            // still recognised; the id is added only on success.
            SentReplyGuard.RememberText("twitch", message);
            string resp = Post("https://api.twitch.tv/helix/chat/messages", json);
            if (resp.StartsWith("ERROR"))
            {
                log("not sent: " + resp);
                return false;
            }
            RememberTwitchSent(resp, message);
            log("sent: " + message);
            return true;
        }
        catch (Exception ex)
        {
            log("not sent: " + ex.Message);
            return false;
        }
    }

    // ---------- EventSub ----------

    private void Loop()
    {
        // The delay starts at one second and doubles after each drop until it reaches 30 seconds
        // or more: the sleeps are 1, 2, 4, 8, 16, 32, then 32 seconds every time. A connection
        // resets it to one second.
        int backoff = 1000;
        while (running)
        {
            bool connected = false;
            try
            {
                // A new socket for each connection; the one before it was aborted at the end of
                // the last pass.
                ws = new ClientWebSocket();
                string welcomeUrl = string.IsNullOrEmpty(eventsubUrl)
                    ? "wss://eventsub.wss.twitch.tv/ws" : eventsubUrl;
                // A fresh connection is never a move, so its welcome has to subscribe.
                suppressWelcomeSubscribe = false;
                ws.ConnectAsync(new Uri(welcomeUrl),
                                System.Threading.CancellationToken.None).Wait(15000);
                log("connected to Twitch chat");
                connected = true;
                backoff = 1000;
                var buf = new byte[65536];
                // ws is read again on every pass, so after ReconnectTo swaps sockets the next
                // receive uses the new one.
                while (running && ws != null && ws.State == WebSocketState.Open)
                {
                    var sb = new StringBuilder();
                    WebSocketReceiveResult res;
                    do
                    {
                        // Each fragment read gets its own 30-second timeout; a silent socket
                        // throws OperationCanceledException, which leads to a reconnect.
                        using (var cts = new CancellationTokenSource(ReadTimeout))
                        {
                            res = ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token)
                                    .GetAwaiter().GetResult();
                        }
                        if (res.MessageType == WebSocketMessageType.Close) break;
                        // Fragments are collected until EndOfMessage, so Handle always gets one
                        // whole JSON message.
                        sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    }
                    while (!res.EndOfMessage);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    Handle(sb.ToString());
                }
                if (running && connected) log("Twitch socket closed; reconnecting");
            }
            catch (OperationCanceledException)
            {
                if (running) log("Twitch read timeout after " +
                    (int)ReadTimeout.TotalSeconds + "s; reconnecting");
            }
            catch (Exception ex)
            {
                if (running) log("connection error: " + ex.Message);
            }
            try { if (ws != null) ws.Abort(); } catch { }
            // When stopping, Loop returns at once instead of sleeping out the backoff.
            if (!running) return;
            Thread.Sleep(backoff);
            if (backoff < 30000) backoff *= 2;
        }
    }

    // Twitch's required move — connect to the URL it sent, then close
    // the old socket; the subscription carries across. Returns false if
    // the new socket could not connect, leaving the existing socket
    // intact.
    private bool ReconnectTo(string url)
    {
        Uri target;
        // Only wss, or plain ws to a loopback host, is accepted, so a reconnect message cannot
        // move the session to an unencrypted remote address.
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out target) ||
            (target.Scheme != "wss" &&
             !(target.Scheme == "ws" && target.IsLoopback)))
        {
            log("Twitch reconnect URL rejected"); return false;
        }
        var fresh = new ClientWebSocket();
        try
        {
            fresh.ConnectAsync(target,
                System.Threading.CancellationToken.None).Wait(15000);
        }
        catch (Exception ex)
        {
            try { fresh.Abort(); } catch { }
            log("Twitch reconnect failed: " + ex.Message);
            return false;
        }
        var old = ws;
        // Switching before closing the old socket keeps Loop's next read on the new connection.
        ws = fresh;                  // Loop() reads the new one now
        // Marks the next welcome as part of this move, so Handle does not subscribe a second time.
        suppressWelcomeSubscribe = true;
        if (old != null && !ReferenceEquals(old, fresh))
        {
            try
            {
                // The close waits at most two seconds; a close that throws becomes an abort.
                old.CloseAsync(WebSocketCloseStatus.NormalClosure,
                    "session reconnect", System.Threading.CancellationToken.None)
                    .Wait(2000);
            }
            catch { try { old.Abort(); } catch { } }
        }
        log("reconnected");
        return true;
    }

    private void Handle(string raw)
    {
        Dictionary<string, object> msg;
        // Frames that are not JSON are dropped quietly, and frames without a payload object are
        // ignored.
        try { msg = js.Deserialize<Dictionary<string, object>>(raw); }
        catch { return; }
        var meta = msg.ContainsKey("metadata") ?
            msg["metadata"] as Dictionary<string, object> : null;
        string type = meta != null && meta.ContainsKey("message_type") ?
            Convert.ToString(meta["message_type"]) : "";
        var payload = msg.ContainsKey("payload") ?
            msg["payload"] as Dictionary<string, object> : null;
        if (payload == null) return;

        if (type == "session_welcome")
        {
            var session = payload["session"] as Dictionary<string, object>;
            // The session id is kept for the one-time resubscribe after a revocation.
            lastSessionId = session != null && session.ContainsKey("id") ?
                Convert.ToString(session["id"]) : "";
            bool wasMoving = suppressWelcomeSubscribe;
            suppressWelcomeSubscribe = false;
            // Every welcome re-arms the single revocation resubscribe.
            Interlocked.Exchange(ref revocationResubscribed, 0);
            // A move's welcome keeps the same subscription. Only a
            // fresh start needs a new one.
            if (!wasMoving) Subscribe(lastSessionId);
        }
        else if (type == "session_keepalive")
        {
            // Silence, by design.
        }
        else if (type == "session_reconnect")
        {
            var session = payload["session"] as Dictionary<string, object>;
            string movingUrl = session != null &&
                session.ContainsKey("reconnect_url") ?
                Convert.ToString(session["reconnect_url"]) : "";
            // If the move fails, the current socket stays and Loop keeps reading it.
            if (movingUrl.Length > 0 && ReconnectTo(movingUrl)) return;
            log("Twitch session_reconnect could not be followed; " +
                "keeping the current socket");
        }
        else if (type == "notification")
        {
            OnChat(payload);
        }
        else if (type == "revocation")
        {
            log("Twitch revoked the chat subscription; resubscribing once");
            // Exchange returns the old value, so only the first revocation since the last welcome
            // resubscribes, and only when a session id is known.
            if (Interlocked.Exchange(ref revocationResubscribed, 1) == 0 &&
                !string.IsNullOrEmpty(lastSessionId))
                Subscribe(lastSessionId);
        }
    }

    private void Subscribe(string sessionId)
    {
        // Asks Helix to deliver channel.chat.message for the streamer's own channel, read as the
        // streamer, to this WebSocket session. The outcome is only logged, so after a failed
        // subscription the socket stays connected but gets no chat.
        if (SubscribeTest != null) { SubscribeTest(sessionId); return; }
        var payload = new Dictionary<string, object> {
            { "type", "channel.chat.message" },
            { "version", "1" },
            { "condition", new Dictionary<string, object> {
                { "broadcaster_user_id", userId },
                { "user_id", userId }
            }},
            { "transport", new Dictionary<string, object> {
                { "method", "websocket" },
                { "session_id", sessionId }
            }}
        };
        string resp = Post("https://api.twitch.tv/helix/eventsub/subscriptions",
                           js.Serialize(payload));
        log(resp.StartsWith("ERROR") ?
            "subscribe failed: " + resp : "subscribed to chat messages");
    }

    // Reads the badge set ids from the EventSub payload, whatever
    // shape they arrive in.
    internal static void ReadBadges(object badges,
        out bool broadcaster, out bool moderator, out bool subscriber, out bool vip)
    {
        // With no log callback, no shape line is written.
        ReadBadgesCore(badges, null, out broadcaster, out moderator, out subscriber, out vip);
    }

    // Same reading, plus a one-line shape note: Twitch documents badges
    // as an ARRAY of {set_id...}, but not every payload matches that —
    // report what actually arrived.
    internal static void ReadBadgesWithLog(object badges, Action<string> log,
        out bool broadcaster, out bool moderator, out bool subscriber, out bool vip)
    {
        ReadBadgesCore(badges, log, out broadcaster, out moderator, out subscriber, out vip);
    }

    internal static bool IsBroadcasterById(string chatterUserId, string signedInUserId)
    {
        // Compares the trimmed ids without case; a blank id on either side never matches.
        if (string.IsNullOrEmpty(chatterUserId) || string.IsNullOrEmpty(signedInUserId)) return false;
        return string.Equals(chatterUserId.Trim(), signedInUserId.Trim(),
                             StringComparison.OrdinalIgnoreCase);
    }

    private static void ReadBadgesCore(object badges, Action<string> log,
        out bool broadcaster, out bool moderator, out bool subscriber, out bool vip)
    {
        // All four flags start false, so an exception below leaves the viewer treated as having no
        // badges.
        vip = subscriber = moderator = broadcaster = false;
        try
        {
            var sets = new List<string>();
            string types;
            int count;
            DescribeBadges(badges, sets, out types, out count);
            if (log != null) LogBadgeShape(log, count, types, sets);
            // Set names are matched without case, and unknown sets are ignored.
            foreach (string set in sets)
            {
                if (string.Equals(set, "broadcaster", StringComparison.OrdinalIgnoreCase))
                    broadcaster = true;
                else if (string.Equals(set, "moderator", StringComparison.OrdinalIgnoreCase))
                    moderator = true;
                else if (string.Equals(set, "subscriber", StringComparison.OrdinalIgnoreCase))
                    subscriber = true;
                else if (string.Equals(set, "vip", StringComparison.OrdinalIgnoreCase))
                    vip = true;
            }
        }
        catch
        {
            // No badges is a fine answer. A failure here is not worth
            // losing the viewer's question over.
        }
    }

    /// <summary>
    /// Collects set ids from whatever shape the badges take and reports a count and type names for
    /// the shape log. A JSON array inside a string is decoded and described again; other strings
    /// are split on commas; a single dictionary counts as one badge; any other enumerable is walked
    /// item by item.
    /// </summary>
    private static void DescribeBadges(object value, List<string> sets, out string types, out int count)
    {
        types = "none";
        count = 0;
        if (value == null) return;
        var s = value as string;
        if (s != null)
        {
            types = "string";
            string trimmed = s.Trim();
            // If decoding fails, the string is split on commas instead:
            // "moderator/1,subscriber/12" gives count 2 and the sets moderator and subscriber.
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    object decoded = new JavaScriptSerializer().DeserializeObject(trimmed);
                    DescribeBadges(decoded, sets, out types, out count);
                    types = "json-string:" + types;
                    return;
                }
                catch { }
            }
            string[] splitList = s.Split(',');
            count = splitList.Length;
            foreach (string raw in splitList) AddBadgeSet(raw, sets);
            return;
        }
        var one = value as Dictionary<string, object>;
        if (one != null)
        {
            types = "Dictionary";
            count = 1;
            AddBadgeDictionary(one, sets);
            return;
        }
        // This test comes after the string check because a string is itself enumerable.
        var list = value as IEnumerable;
        if (list != null)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in list)
            {
                count++;
                if (raw == null) { names.Add("null"); continue; }
                names.Add(raw.GetType().Name);
                var dict = raw as Dictionary<string, object>;
                if (dict != null) AddBadgeDictionary(dict, sets);
                else
                {
                    var rawSet = raw as string;
                    if (rawSet != null) AddBadgeSet(rawSet, sets);
                }
            }
            var ordered = new List<string>(names);
            ordered.Sort(StringComparer.Ordinal);
            // Each distinct element type appears once, sorted and joined with +, so a list of
            // dictionaries reports Dictionary`2; an empty list reports empty.
            types = ordered.Count == 0 ? "empty" : string.Join("+", ordered.ToArray());
            return;
        }
        // Any other value counts as one badge of its own type and adds no set.
        types = value.GetType().Name;
        count = 1;
    }

    private static void AddBadgeDictionary(Dictionary<string, object> dict,
        List<string> sets)
    {
        if (dict == null) return;
        object id;
        // Exact-case keys are tried first; the loop then catches other casings of set_id and
        // setId.
        if (dict.TryGetValue("set_id", out id) ||
            dict.TryGetValue("setId", out id) ||
            dict.TryGetValue("setID", out id))
        {
            AddSet(Convert.ToString(id), sets);
            return;
        }
        foreach (var kv in dict)
        {
            if (string.Equals(kv.Key, "set_id", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kv.Key, "setId", StringComparison.OrdinalIgnoreCase))
            {
                AddSet(Convert.ToString(kv.Value), sets);
                break;
            }
        }
    }

    private static void AddBadgeSet(string raw, List<string> sets)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        string text = raw.Trim();
        int slash = text.IndexOf('/');
        // Text after the first slash is dropped, so moderator/1 becomes moderator; a slash at
        // position zero is kept as part of the name.
        if (slash > 0) text = text.Substring(0, slash).Trim();
        AddSet(text, sets);
    }

    private static void AddSet(string set, List<string> sets)
    {
        set = (set ?? "").Trim();
        if (set.Length == 0) return;
        // Duplicates are skipped with an exact, case-sensitive match.
        if (!sets.Contains(set)) sets.Add(set);
    }

    private static void LogBadgeShape(Action<string> log, int count,
                                      string types, List<string> sets)
    {
        try
        {
            var names = new List<string>(sets);
            names.Sort(StringComparer.Ordinal);
            // A key such as "2|json-string:Dictionary`2|moderator,subscriber" identifies one
            // shape.
            string key = count + "|" + types + "|" + string.Join(",", names.ToArray());
            lock (badgeShapeLock)
            {
                // HashSet.Add returns false for a key already seen, so that shape is not logged
                // again.
                if (!badgeShapeSeen.Add(key)) return;
            }
            log("badges: count=" + count + " types=" + types +
                " sets=" + (names.Count == 0 ? "none" : string.Join(",", names.ToArray())));
        }
        catch { }
    }

    private void OnChat(Dictionary<string, object> payload)
    {
        try
        {
            // A payload without an event key throws, and the catch at the end logs it.
            var ev = payload["event"] as Dictionary<string, object>;
            if (ev == null) return;
            var m = ev.ContainsKey("message") ?
                ev["message"] as Dictionary<string, object> : null;
            string text = m != null && m.ContainsKey("text") ? Convert.ToString(m["text"]) : "";
            if (text.Length == 0) return;
            string trimmed = text.Trim();
            // Twitch tags our own send back to us. Event id wins; text is
            // the belt-and-braces duplicate/phrase guard for the ninety
            // seconds our reply id is fresh.
            string messageId = ev.ContainsKey("message_id") ?
                Convert.ToString(ev["message_id"]) : "";
            // The id is taken from the event first, then from the message object.
            if (messageId.Length == 0 && m != null && m.ContainsKey("message_id"))
                messageId = Convert.ToString(m["message_id"]);
            if (SentReplyGuard.IsOwn("twitch", messageId, trimmed))
            {
                log("ignored our own sent message (id/text): " +
                    LogRedaction.ChatTextTag(trimmed));
                return;
            }

            string question;
            // A message is handled when it is a trigger question, a standalone music command or a
            // tts line; failing all three, it may still count as a follow-up.
            bool asked = TriggerCommand.Matches(trimmed, out question);
            // Standalone music commands are recognised here as well.
            string musicCommand;
            bool music = CPHInline.TryStandaloneMusic(trimmed, out musicCommand);
            string ttsPrefix = ConfigEditor.ViewerTtsPrefix();
            // !tts matches in any case, while the configured prefix must match exactly.
            bool spoken = trimmed.StartsWith("!tts", StringComparison.OrdinalIgnoreCase) ||
                (ttsPrefix.Length > 0 && trimmed.StartsWith(ttsPrefix, StringComparison.Ordinal));
            string chatter = ev.ContainsKey("chatter_user_name") ?
                Convert.ToString(ev["chatter_user_name"]) : "viewer";
            string userId = ev.ContainsKey("chatter_user_id") ?
                Convert.ToString(ev["chatter_user_id"]) : "";

            bool followUp = false;
            if (!asked && !music && !spoken)
            {
                // A message that is none of those counts as a follow-up only if it does not start
                // with !, has a chatter id, and viewer memory allows a follow-up for that chatter;
                // the whole message then becomes the question.
                if (trimmed.StartsWith("!", StringComparison.Ordinal) || userId.Length == 0)
                    return;
                if (!CPHInline.ViewerMemoryCanFollowUp("twitch", userId)) return;
                question = trimmed;
                followUp = true;
            }
            if (!asked && !music && !spoken && !followUp) return;
            // A trigger with nothing after it is dropped; a music command replaces the question
            // with the command text.
            if (asked && question.Length == 0) return;
            if (music) question = musicCommand;
            if (question.Length == 0) return;

            // EventSub carries badges on the event; a copy inside the message is read when absent.
            object badges = ev.ContainsKey("badges") ? ev["badges"]
                : m != null && m.ContainsKey("badges") ? m["badges"] : null;
            bool broadcaster, moderator, subscriber, vip;
            ReadBadgesWithLog(badges, log, out broadcaster, out moderator, out subscriber, out vip);
            // Twitch may leave the broadcaster badge out even on their
            // own chat — match the signed-in account's id too.
            if (IsBroadcasterById(userId, this.userId)) broadcaster = true;
            if (question.Length == 0) return;
            log("chat from " + chatter + (broadcaster ? " (broadcaster)" : moderator ? " (mod)" :
                subscriber ? " (sub)" : vip ? " (vip)" : "") + " [v1.0.1.98]: " + question);

            // FollowerCheck is a delegate, so a follower lookup happens only if the answering
            // component calls it.
            var viewer = new ConfigEditor.TwitchViewer {
                Name = chatter,
                Id = userId,
                MessageId = messageId,
                Broadcaster = broadcaster,
                Moderator = moderator,
                Subscriber = subscriber,
                Vip = vip,
                FollowUp = followUp,
                FollowerCheck = FollowerStatus
            };

            // The answer is produced off the socket thread so a slow reply does not stall reading;
            // several replies can therefore be in flight at once and finish in any order.
            ThreadPool.QueueUserWorkItem(delegate
            {
              try
              {
                ConfigEditor.BotAnswer a = ask(question, viewer);
                if (a.Silent)
                {
                    log("viewer TTS handled; no chat reply");
                    return;
                }
                if (!a.Ok)
                {
                    log("no answer" + (string.IsNullOrEmpty(a.Error) ? "" : ": " + a.Error));
                    // A failed side-effect command stays quiet in chat; any other failure gets a
                    // fixed fallback reply.
                    if (CPHInline.IsSideEffectCommand(question)) return;
                    a.Reply = "I couldn't find that one.";
                }
                string accepted;
                if (!OutgoingChat.Accept(a.Reply, false, out accepted))
                {
                    log("chat suppressed: " + accepted);
                    return;
                }

                // this.userId is the signed-in account; the local userId above holds the chatter's
                // id.
                var replyPayload = new Dictionary<string, object> {
                    { "broadcaster_id", this.userId },
                    { "sender_id", this.userId },
                    { "message", a.Reply }
                };
                string json = js.Serialize(replyPayload);
                // As in SendChat, the text is remembered before posting and the id only after
                // success, so an early echo is still caught.
                SentReplyGuard.RememberText("twitch", a.Reply);
                string resp = Post("https://api.twitch.tv/helix/chat/messages", json);
                if (!resp.StartsWith("ERROR")) RememberTwitchSent(resp, a.Reply);
                log(resp.StartsWith("ERROR") ? "not sent: " + resp :
                    "sent (" + a.Ms + " ms): " + a.Reply);
              }
              catch (Exception ex)
              {
                log("not sent: " + ex.Message);
              }
            });
        }
        catch (Exception ex)
        {
            // Errors in parsing or dispatch are logged and the message is dropped, leaving the
            // socket loop running.
            log("chat handler error: " + ex.Message);
        }
    }
}

/// <summary>
/// Twitch's token check. ValidateAsync throws unless Twitch accepts the token as one issued to
/// clientId.
/// </summary>
internal static class TwitchApi
{
    internal static async System.Threading.Tasks.Task ValidateAsync(string token, string clientId)
    {
        using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "https://id.twitch.tv/oauth2/validate"))
        {
            // The validate endpoint takes the OAuth prefix, like ReadTokenScopes.
            req.Headers.TryAddWithoutValidation("Authorization", "OAuth " + token);
            using (var resp = await http.SendAsync(req))
            {
                resp.EnsureSuccessStatusCode();
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    await resp.Content.ReadAsStringAsync());
                if (d == null || !d.ContainsKey("client_id") || Convert.ToString(d["client_id"]) != clientId)
                    throw new InvalidOperationException("the Twitch token belongs to another client");
            }
        }
    }
}
