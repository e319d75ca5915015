/*
 * Holds the fixed identity, support and install constants, and decides which API base addresses
 * the client may use. IsAllowedBaseUrl is the gate and uses IsLoopback for its plain-HTTP branch.
 * Normalize trims a saved address, and PreferDevDefault decides when a saved address gives way to
 * DefaultApiBase. The folder properties are recomputed on every read from the current user's
 * profile.
 */
using System;
using System.IO;
using System.Net;
internal static class Product {
    internal const string Name = "Stream Aid";
    internal const string SupportEmail = "support@streamaid.example";
    internal const string FeedbackSubject = "Stream Aid feedback";
    internal const string ProgramFolderName = "Stream Aid";
    internal const string ExeName = "StreamAid.exe";
    internal const string AppUserModelId = "MellaLor.StreamAid";
    internal const string DefaultApiBase = "https://api.streamaid.example";
    internal const string ProductionHost = "api.streamaid.example";
    // Release builds must not point at local or unknown origins.
    internal static readonly bool IsProduction = true;
    internal const string Version = "1.0.1.98";
    // .NET/WinForms defaults to TLS 1.0 on some clients.
    internal static void EnableModernTls() {
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { } // if available
    }
    /// <summary>
    /// The install folder sits under the per-user local (non-roaming) profile, while the data
    /// folder below sits under the roaming one.
    /// </summary>
    internal static string DefaultInstallDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProgramFolderName); }
    }
    internal static string DefaultDataDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProgramFolderName); }
    }
    /// <summary>
    /// Matches only these three exact spellings, ignoring case; any other host string returns
    /// false.
    /// </summary>
    internal static bool IsLoopback(string host) {
        return string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
    }
    // Release: HTTPS on the production host only. Development also permits
    // plain HTTP on loopback.
    internal static bool IsAllowedBaseUrl(string url) {
        Uri u;
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u)) return false;
        // Rejects embedded credentials, queries and fragments, so only scheme, host, port and path
        // can pass; the path itself is not checked.
        if (u.UserInfo.Length > 0) return false;
        if (u.Query.Length > 0 || u.Fragment.Length > 0) return false;
        if (u.Scheme == Uri.UriSchemeHttps) {
            if (!IsProduction) return true;
            // Example: the production host with an explicit :8443 fails the default-port check and
            // is refused.
            return u.IsDefaultPort
                && string.Equals(u.Host, ProductionHost, StringComparison.OrdinalIgnoreCase);
        }
        if (!IsProduction && u.Scheme == Uri.UriSchemeHttp && IsLoopback(u.Host)) return true;
        return false;
    }
    // In dev: a saved production URL (or an unparsable one) gives way to the default.
    internal static bool PreferDevDefault(string url) {
        // In a production build this always returns false, so a saved address is kept.
        if (IsProduction) return false;
        Uri u;
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u)) return true;
        return string.Equals(u.Host, ProductionHost, StringComparison.OrdinalIgnoreCase);
    }
    internal static string Normalize(string url) {
        string u = (url ?? "").Trim();
        while (u.EndsWith("/", StringComparison.Ordinal)) u = u.Substring(0, u.Length - 1);
        return u;
    }
}
