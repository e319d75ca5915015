/*
 * The Subscription page's texts for a saved licence state: the status line, the renewal line, the
 * activation line and when the server was last asked.
 */
using System;
using System.Globalization;

internal static class SubscriptionDisplay
{
    static bool TryDate(string text, out DateTimeOffset value)
    {
        return DateTimeOffset.TryParse(text ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
    }

    static string Day(DateTimeOffset d)
    {
        return d.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    internal static string Describe(SubscriptionClient.State s, DateTimeOffset now)
    {
        if (!SubscriptionClient.HasToken(s))
            return s != null && string.Equals(s.Status, "deactivated", StringComparison.OrdinalIgnoreCase)
                ? "Deactivated on this computer. Local AI still works."
                : "Not activated. Local AI still works; cloud AI needs a licence.";
        string status = (s.Status ?? "").Trim().ToLowerInvariant();
        if (status == "revoked" || status == "suspended" || status == "expired")
            return "Licence " + status + ". Cloud AI is off; local AI still works.";
        DateTimeOffset expires;
        if (TryDate(s.ExpiresAt, out expires) && expires <= now)
            return "Licence expired on " + Day(expires) + ". Cloud AI is off; local AI still works.";
        return "Active. Cloud AI is on for this computer.";
    }

    internal static string RenewalLabel(SubscriptionClient.State s)
    {
        if (!SubscriptionClient.HasToken(s)) return "Renewal: none";
        DateTimeOffset d;
        if (TryDate(s.RenewsAt, out d)) return "Renews on " + Day(d);
        if (TryDate(s.ExpiresAt, out d))
            return (string.Equals(s.Plan, "trial", StringComparison.OrdinalIgnoreCase) ? "Trial ends on " : "Ends on ") + Day(d);
        return "Renewal: not reported yet";
    }

    internal static string ActivationLabel(SubscriptionClient.State s)
    {
        if (!SubscriptionClient.HasToken(s)) return "Activation: not activated on this PC";
        return "Activation: active on this PC" + (s.DeviceLimit > 0
            ? " (the licence allows " + s.DeviceLimit + (s.DeviceLimit == 1 ? " computer)" : " computers)") : "");
    }

    /// <summary>Same wording as the Health page's credits row: local time, or "never".</summary>
    internal static string CheckedAtText(string checkedAt)
    {
        DateTimeOffset d;
        return TryDate(checkedAt, out d) ? "Last checked: " + d.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture) : "Last checked: never";
    }
}
