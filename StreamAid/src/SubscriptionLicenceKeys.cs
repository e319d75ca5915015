/*
 * Which key an activation sends, and when the server's last acceptance of it may stand in for a
 * new request.
 */
using System;

internal static class SubscriptionLicenceKeys
{
    /// <summary>How long the server's acceptance of a key is reused for the same key.</summary>
    internal static readonly TimeSpan ValidatedCacheFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A typed key wins when it is a whole licence key; typed text that is not one gives no key.
    /// An empty box falls back to the saved key. A typed key that differs from the saved licence
    /// while the form also holds a saved key is ambiguous (the box may hold the form's old key),
    /// and gives no key.
    /// </summary>
    internal static bool TryReconcileActivationKey(string storedKey, string typedText, bool credentialsAreSaved, out string activationKey)
    {
        activationKey = "";
        string typed = (typedText ?? "").Trim(), stored = (storedKey ?? "").Trim();
        if (typed.Length == 0)
        {
            if (!SubscriptionClient.LooksLikeCode(stored)) return false;
            activationKey = stored; return true;
        }
        if (!SubscriptionClient.LooksLikeCode(typed)) return false;
        if (credentialsAreSaved && stored.Length > 0 && !string.Equals(stored, typed, StringComparison.Ordinal)) return false;
        activationKey = typed; return true;
    }

    /// <summary>
    /// Only the same key, accepted less than ValidatedCacheFor ago; an acceptance time in the future
    /// never counts.
    /// </summary>
    internal static bool CanReuseValidatedCache(string activationKey, string validatedKey, DateTimeOffset validatedAt, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(activationKey) || !string.Equals(activationKey, validatedKey, StringComparison.Ordinal)) return false;
        TimeSpan age = now - validatedAt;
        return age >= TimeSpan.Zero && age < ValidatedCacheFor;
    }
}
