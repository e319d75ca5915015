/*
 * Opens a checkout link only when it is an HTTPS URL on the fixed Stripe checkout host, and
 * reports a short line otherwise.
 */
using System;

/// <summary>
/// Decides whether a URL came from the payment service this client expects before
/// it is handed to the system opener.
///
/// Requiring the client's own fixed host means a rerouted or spoofed answer cannot
/// turn "Start subscription" or "Manage" into a launch of something else. A
/// rejected link gets a short neutral line; the reason is not identified.
/// </summary>
internal static class CheckoutPolicy
{
    private const string Host = "checkout.stripe.com";
    private const string Rejected =
        "The checkout link was not from the expected payment service. Nothing was opened.";
    private const string Failed = "The checkout link could not be opened. Please try again.";

    /// <summary>
    /// Returns true only when the trimmed url is absolute HTTPS to Host on port 443 with
    /// no user information, then hands it to the opener. False otherwise, with a short line.
    /// </summary>
    internal static bool TryOpen(string url, Action<string> opener, out string message)
    {
        // Every early false return leaves this rejection line, and only a throwing opener changes
        // it to Failed.
        message = Rejected;
        if (url == null || opener == null) return false;
        // Control characters are rejected anywhere in the raw string, checked before Trim could
        // remove any at the ends.
        for (int i = 0; i < url.Length; i++) if (char.IsControl(url[i])) return false;
        string value = url.Trim();
        if (value.Length == 0) return false;
        Uri uri;
        if (Uri.TryCreate(value, UriKind.Absolute, out uri) == false) return false;
        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) == false) return false;
        if (string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase) == false) return false;
        // An HTTPS URL with no port reports 443, so only an explicit other port fails here.
        if (uri.Port != 443) return false;
        // Rejects any user name or password written before the host.
        if (uri.UserInfo.Length != 0) return false;
        // The opener receives the trimmed string rather than the parsed Uri, and a throw from it
        // reports Failed.
        try { opener(value); message = ""; return true; }
        catch { message = Failed; return false; }
    }
}
