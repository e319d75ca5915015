/*
 * Builds the one-line sign-in status for the video platform from a login flag, the account being
 * watched and the account held by the session.
 */
using System;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class TikTokAccountLabel {
    internal static string Build(bool loggedIn, string watched, string session) {
        if (!loggedIn) return "Not signed in";
        string display = Clean(session);
        if (display.Length == 0) return "Signed in, account unknown";
        string watchedClean = Clean(watched);
        if (watchedClean.Length > 0 && string.Equals(watchedClean, display, StringComparison.OrdinalIgnoreCase))
            return "Signed in as @" + display + " - the same account you stream from.";
        return "Signed in as @" + display;
    }

    static string Clean(string value) {
        return (value ?? "").Trim().TrimStart('@').Trim();
    }
}
