/*
 * Turns raw connection, AI-route, licence, credit, overlay and update facts into a severity level
 * plus a one-line message for each health row. Each builder is a pure function that tests its
 * conditions in a fixed order, and the first match wins, so earlier checks hide later ones. The
 * shared helpers (ParseUtc, Stale, Ago, CheckedText) parse and age timestamps the same way for
 * every row. Callers supply the current UTC time, which keeps the output deterministic for a given
 * input.
 */
using System;
using System.Globalization;

internal static class HealthPolicy
{
    /// <summary>
    /// Severity levels handed to HealthStatus, running from 0 (off) to 3 (bad); every builder below
    /// returns one of these four.
    /// </summary>
    internal const int Off = 0;
    internal const int Ok = 1;
    internal const int Warn = 2;
    internal const int Bad = 3;

    /// <summary>
    /// Combined with Stale's doubling, a 24 hour refresh only flags data as stale once it is more
    /// than 48 hours old.
    /// </summary>
    internal static readonly TimeSpan SubscriptionRefresh = TimeSpan.FromHours(24);

    /// <summary>
    /// A missing check time always counts as stale. With refresh = 24h, a check 30h old is still
    /// fresh and one 49h old is stale.
    /// </summary>
    internal static bool Stale(DateTime? checkedUtc, DateTime nowUtc, TimeSpan refresh)
    {
        if (!checkedUtc.HasValue) return true;
        return (nowUtc - checkedUtc.Value) > refresh + refresh; // a missed cycle is not yet "stale"
    }

    /// <summary>
    /// Truncates rather than rounds, so 90 minutes gives "1 h" and 59.9 minutes gives "59 min".
    /// </summary>
    internal static string Ago(TimeSpan age)
    {
        if (age.TotalMinutes < 1) return "under a minute";
        if (age.TotalMinutes < 60) return ((int)age.TotalMinutes) + " min";
        if (age.TotalHours < 24) return ((int)age.TotalHours) + " h";
        return ((int)age.TotalDays) + " days";
    }

    /// <summary>
    /// Returns null for blank or unparseable text. A trailing Z yields Utc kind, an explicit offset
    /// yields Local kind and is converted, and text without a zone is treated as already being UTC.
    /// </summary>
    internal static DateTime? ParseUtc(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        DateTime parsed;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return null;
        if (parsed.Kind == DateTimeKind.Utc) return parsed;
        if (parsed.Kind == DateTimeKind.Local) return parsed.ToUniversalTime();
        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    /// <summary>
    /// AssumeUniversal reads zone-less text as UTC, and the result is shown in the machine's local
    /// time; null or bad text reads as "never".
    /// </summary>
    static string CheckedAtAbsolute(string checkedAt)
    {
        DateTimeOffset parsed;
        if (!DateTimeOffset.TryParse(checkedAt ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
            return "Last checked: never";
        return "Last checked: " + parsed.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    static string CheckedText(DateTime? checkedUtc, DateTime nowUtc)
    {
        if (!checkedUtc.HasValue) return " Last checked: never.";
        // A check time in the future, such as one written under clock skew, is shown as "just now"
        // instead of a negative age.
        if (checkedUtc.Value > nowUtc) return " Last checked: just now.";
        return " Last checked " + Ago(nowUtc - checkedUtc.Value) + " ago.";
    }

    /// <summary>
    /// An account that is blank after trimming means signed out. Once an account is present, a
    /// connection that cannot send outranks everything except being disconnected.
    /// </summary>
    internal static HealthStatus Twitch(string account, bool connected, bool sendBroken, bool live = false)
    {
        var name = (account ?? "").Trim();
        if (name.Length == 0) return new HealthStatus(Off, "Not connected - offline.");
        if (!connected) return new HealthStatus(Warn, "Signed in as " + name + ", not connected - reconnect needed.");
        if (sendBroken) return new HealthStatus(Bad, "Connected, but replies cannot post - viewers are being missed now.");
        return new HealthStatus(Ok, "Connected as " + name + ".");
    }

    /// <summary>
    /// Fills the card with the same branch order as Twitch, but a broken send is reported at Warn
    /// level rather than Bad.
    /// </summary>
    internal static void TwitchCard(string account, bool connected, bool sendBroken, out string state, out string value, out int level)
    {
        var name = (account ?? "").Trim();
        if (name.Length == 0)
        {
            state = "Not connected";
            value = "Not connected";
            level = Off;
        }
        else if (!connected)
        {
            state = "Needs action";
            value = "Not connected";
            level = Warn;
        }
        else if (sendBroken)
        {
            state = "Connected - cannot post";
            value = "Connected - cannot post, reconnect Twitch";
            level = Warn;
        }
        else
        {
            state = "Connected";
            value = "Logged in as " + name;
            level = Ok;
        }
    }

    internal static HealthStatus TikTok(bool loggedIn, bool paused, bool readerExists, bool alive, bool roomLive, bool canPost, bool retrying, int retrySeconds, string handle, string postReason, bool starting = false)
    {
        var name = (handle ?? "").Trim().TrimStart('@');
        if (paused) return new HealthStatus(Off, "Paused. Press Resume TikTok.");
        if (starting) return new HealthStatus(Off, "Not streaming - TikTok is idle. Starting the link...");
        if (!loggedIn) return new HealthStatus(Off, "Not streaming - TikTok is idle. Log in on Connections when you go live.");
        if (!readerExists) return new HealthStatus(Off, "Not streaming - TikTok is idle. Press Connect TikTok when you go live.");
        if (!alive) return new HealthStatus(Off, "Not streaming - TikTok is idle. Press Connect TikTok if it should be running.");
        if (retrying)
        {
            // A retrySeconds of zero or less is shown as "now" rather than as a countdown.
            var suffix = retrySeconds > 0 ? " in " + retrySeconds + "s" : " now";
            if (roomLive) return new HealthStatus(Warn, "Live, but reconnecting" + suffix + ".");
            return new HealthStatus(Off, "Not streaming - TikTok is idle. Retrying" + suffix + ".");
        }
        if (!roomLive) return new HealthStatus(Off, "Not streaming - TikTok is idle.");
        if (!canPost) return new HealthStatus(Warn, "Live, but read only - cannot post: " + (string.IsNullOrWhiteSpace(postReason) ? "replies are not available." : postReason.Trim()));
        return new HealthStatus(Ok, "Reading @" + name + "'s chat; replies are on.");
    }

    internal static readonly TimeSpan CloudFailureFreshFor = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A probe result, when present, overrides the stored failure flag entirely. A failure with no
    /// time or MinValue counts as fresh. Otherwise a failure 3 minutes old is fresh, 6 minutes old
    /// is not, and a future time gives a negative age, which is not fresh.
    /// </summary>
    internal static bool CloudFailureIsFresh(bool cloudFailed, DateTime? failedAtUtc, DateTime nowUtc, bool? cloudProbeOk)
    {
        if (cloudProbeOk.HasValue) return !cloudProbeOk.Value;
        if (!cloudFailed) return false;
        if (!failedAtUtc.HasValue || failedAtUtc.Value == DateTime.MinValue) return true;

        var failedAt = failedAtUtc.Value;
        // Only Local kind is converted; Unspecified is compared as if it were already UTC.
        if (failedAt.Kind == DateTimeKind.Local) failedAt = failedAt.ToUniversalTime();
        var age = nowUtc - failedAt;
        return age.TotalMinutes >= 0 && age <= CloudFailureFreshFor;
    }

    internal static HealthStatus AiRoute(bool licensed, bool localModelLoaded, bool cloudFailed, bool localActive, string fallbackMode, int failureLimit, string lastEngine = "", bool? cloudProbeOk = null, DateTime? cloudFailedAtUtc = null, DateTime? nowUtc = null, bool localModelInstalled = false, bool localEnabled = false, bool localStateKnown = false)
    {
        // Without a licence only the local model can answer, so the result depends only on whether
        // local AI is enabled, loaded or known to be missing.
        if (!licensed)
        {
            if (!localEnabled) return new HealthStatus(Warn, "No AI set up yet. Add a licence on the Subscription page, or turn on local AI on the AI page.");
            if (localModelLoaded) return new HealthStatus(Ok, "Local AI - model loaded.");
            if (localStateKnown && !localModelInstalled) return new HealthStatus(Bad, "Local AI is enabled, but the model is not installed. Open the AI page to install it.");
            return new HealthStatus(Warn, "Local AI is starting; the first answer may be slower.");
        }
        var now = nowUtc ?? DateTime.UtcNow;
        var cloudFailureFresh = CloudFailureIsFresh(cloudFailed, cloudFailedAtUtc, now, cloudProbeOk);
        var answeredViaWikipedia = string.Equals((lastEngine ?? "").Trim(), "wiki", StringComparison.OrdinalIgnoreCase);
        // The cloud counts as not in use if the last answer came from "wiki", the cloud failed, or
        // local AI is active.
        var cloudUnavailable = answeredViaWikipedia || !(!cloudFailed && !localActive);
        // This check comes before the fresh-failure branches. Example: cloudFailed with a failure
        // 10 minutes old and no probe is no longer fresh, so Ok "Cloud is back" is returned even
        // though the flag is still set.
        if (cloudUnavailable && (cloudProbeOk == true || !cloudFailureFresh))
        {
            return new HealthStatus(Ok, "Cloud is back - answers are using it again.");
        }
        if (answeredViaWikipedia && cloudFailureFresh) return new HealthStatus(Warn, "Wikipedia answered the last question after the cloud failed.");
        // Inside a fresh failure, an active local answer takes precedence, then a loaded model,
        // then a model known to be uninstalled (Bad), then one still starting.
        if (cloudFailureFresh)
        {
            if (localActive) return new HealthStatus(Warn, "Cloud AI is unavailable. Local AI is answering after consecutive cloud failures.");
            if (localEnabled && localModelLoaded) return new HealthStatus(Warn, "Cloud AI is unavailable. Local AI is ready and will answer.");
            if (localEnabled && localStateKnown && !localModelInstalled) return new HealthStatus(Bad, "Cloud AI is unavailable and local AI is enabled, but its model is not installed.");
            if (localEnabled) return new HealthStatus(Warn, "Cloud AI is unavailable. Local AI is starting; the first answer may be slower.");
            return new HealthStatus(Bad, "Cloud AI is unavailable and local AI is off. Check the connection or turn on local AI on the AI page.");
        }
        // Only the normalized values "always" and "afterFailures" describe a fallback; any other
        // mode, or local AI being disabled, reads as off. failureLimit appears only in the
        // "afterFailures" text.
        var mode = LocalFallbackPolicy.NormalizeMode(fallbackMode);
        var detail = !localEnabled
            ? "Cloud AI (backend) - local fallback is off"
            : mode == "always"
                ? "Cloud AI (backend) - local fallback is on for any cloud failure"
                : mode == "afterFailures"
                    ? "Cloud AI (backend) - local fallback after " + failureLimit + " consecutive cloud failures"
                    : "Cloud AI (backend) - local fallback is off";
        return new HealthStatus(Ok, detail);
    }

    internal static HealthStatus Licence(bool hasToken, string status, string expiresAt, string checkedAt, DateTime nowUtc, TimeSpan refresh, bool localOn = true)
    {
        var checkedUtc = ParseUtc(checkedAt);
        var checkedText = CheckedText(checkedUtc, nowUtc);
        // Status is trimmed and lowercased, so "Active " matches "active".
        var observed = (status ?? "").Trim().ToLowerInvariant();
        if (!hasToken) return new HealthStatus(Warn, "Not activated. " + (localOn ? "Local AI works." : "Local AI is off; no AI answer is set up.") + checkedText);

        var expiry = ParseUtc(expiresAt);
        var expiryText = expiry.HasValue ? " Expires " + expiry.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + "." : " No cached expiry date.";
        var statusText = observed.Length == 0 ? "status not confirmed" : observed;
        // These known end states are echoed as the last reported value, since the cached status
        // may be out of date.
        if (observed == "revoked" || observed == "suspended" || observed == "expired" || observed == "deactivated" || observed == "not_activated")
            return new HealthStatus(Warn, "Last reported: " + statusText + "." + expiryText + checkedText);
        // Any other non-active value, such as an empty string, becomes for example "Licence status
        // not confirmed."
        if (observed != "active")
            return new HealthStatus(Warn, "Licence " + statusText + "." + expiryText + checkedText);
        // An active licence is still flagged if its cached expiry has passed, and only after that
        // is the check age considered.
        if (expiry.HasValue && expiry.Value <= nowUtc) return new HealthStatus(Warn, "Licence expired." + expiryText + checkedText);
        if (Stale(checkedUtc, nowUtc, refresh)) return new HealthStatus(Warn, "Licence active, but the last status check is stale." + expiryText + checkedText);
        return new HealthStatus(Ok, "Licence active." + expiryText + checkedText);
    }

    internal static HealthStatus Credits(bool hasToken, int credits, string checkedAt, DateTime nowUtc, TimeSpan refresh, bool localOn = true)
    {
        var checkedUtc = ParseUtc(checkedAt);
        // Unlike Licence, the check time is shown as an absolute local time. The Stale test below
        // still relies on ParseUtc.
        var checkedText = " " + CheckedAtAbsolute(checkedAt) + ".";
        if (!hasToken) return new HealthStatus(Warn, "No licence. Cloud credits are unavailable; " + (localOn ? "local AI works." : "local AI is off.") + checkedText);
        // Zero or negative credits are Bad regardless of how fresh the count is.
        if (credits <= 0) return new HealthStatus(Bad, "0 credits remaining. Cloud answers stop; " + (localOn ? "local AI still works." : "local AI is off.") + checkedText);
        if (Stale(checkedUtc, nowUtc, refresh)) return new HealthStatus(Warn, credits + " credits remaining, but the status is stale." + checkedText);
        return new HealthStatus(Ok, credits + " credits remaining." + checkedText);
    }

    internal static HealthStatus Overlay(bool running, int port, bool probeOk, bool switchOn = true, bool starting = false)
    {
        // Starting and the switch being off both take priority over the listener state, so neither
        // is reported as a fault.
        if (starting) return new HealthStatus(Off, "Overlay is starting...");
        if (!switchOn) return new HealthStatus(Off, "Overlay is off.");
        if (!running) return new HealthStatus(Bad, "Overlay is not listening.");
        // A listening port whose /overlay probe fails is a warning, not a failure.
        if (!probeOk) return new HealthStatus(Warn, "Overlay is listening on 127.0.0.1:" + port + ", but /overlay did not answer.");
        return new HealthStatus(Ok, "Overlay is listening on 127.0.0.1:" + port + "; /overlay answered.");
    }

    internal static HealthStatus Update(DateTime? checkedUtc, string result, DateTime nowUtc, TimeSpan refresh)
    {
        var value = string.IsNullOrWhiteSpace(result) ? "no result recorded" : result.Trim();
        // A missing check time is reported before the result is looked at.
        if (!checkedUtc.HasValue) return new HealthStatus(Warn, "Update check: never checked. Use Help > Check for updates.");
        var checkedText = CheckedText(checkedUtc, nowUtc);
        // Staleness is tested before the result, so an old "up to date" still shows as Warn.
        if (Stale(checkedUtc, nowUtc, refresh)) return new HealthStatus(Warn, "Update check: " + value + "." + checkedText + " The result is stale.");
        // Matched after trimming and case-insensitively; any other result, such as an available
        // update, is a warning.
        if (string.Equals(value, "up to date", StringComparison.OrdinalIgnoreCase)) return new HealthStatus(Ok, "Update check: up to date." + checkedText);
        return new HealthStatus(Warn, "Update check: " + value + "." + checkedText);
    }
}

/// <summary>
/// Pairs a display name with the delegate that produces that row's FeatureStatus.
/// </summary>
internal sealed class HealthProbe
{
    internal string Name;
    internal Func<FeatureStatus> Run;
}
