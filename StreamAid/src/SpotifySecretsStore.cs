/*
 * Keeps a client id and refresh token in a JSON wrapper whose payload is encrypted with DPAPI for
 * the current Windows user. Load reads that wrapper first. If that fails, it parses the file as
 * plain JSON, copies it to a backup, rewrites it through SaveProtected, then re-reads and compares
 * the values before returning them. IsProtected and ExistsProtected only report whether the file
 * already decrypts, and ClientId turns any failure into an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Persists Spotify client_id and refresh_token as

/// DPAPI CurrentUser-protected bytes; migrates a legacy plaintext

/// secrets file and restores its backup if verification fails.</summary>

internal sealed class SpotifySecret {
    /// <summary>
    /// Empty on a new instance; TryParseJson only fills both fields with non-empty values, so every
    /// secret this store returns has both set.
    /// </summary>
    internal string ClientId = "";

    internal string RefreshToken = "";
}

internal static class SpotifySecretsStore {
    /// <summary>
    /// Appended to the full secrets path, so "secrets.json" is backed up to
    /// "secrets.json.plaintext.bak".
    /// </summary>
    internal const string BackupSuffix = ".plaintext.bak";
    /// <summary>
    /// Written into every wrapper; on read, a wrapper naming any other scheme is rejected, while
    /// one with no scheme at all is still tried.
    /// </summary>
    private const string Scheme = "dpapi-currentuser";

    internal static string BackupPath(string path) {
        return path + BackupSuffix;
    }

    /// <summary>Load verified secrets, migrating legacy plaintext once.</summary>

    internal static SpotifySecret Load(string path) {
        // A missing file gives null rather than an exception, which ClientId maps to an empty
        // string.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var raw = File.ReadAllText(path, Encoding.UTF8);
        SpotifySecret protectedSecret;
        // Files that were already migrated return here without any write to disk.
        if (TryReadProtected(raw, out protectedSecret)) return protectedSecret;

        var plain = ParsePlain(raw);
        // Text that is neither a readable wrapper nor plain JSON with both fields ends here as
        // null, for example a wrapper protected under another Windows account.
        if (plain == null || plain.ClientId.Length == 0 || plain.RefreshToken.Length == 0) return null;

        var backup = BackupPath(path);
        try {
            // An existing backup is never overwritten, so repeated migration attempts keep the
            // first plaintext copy.
            if (!File.Exists(backup)) File.Copy(path, backup, false);
        } catch {
            // backup is best-effort; plaintext still on disk
        }
        SaveProtected(path, plain.ClientId, plain.RefreshToken);
        // Reading the file back, instead of trusting the write, proves that the bytes on disk
        // decrypt to the same values before the migration counts as done.
        var protectedRaw = File.ReadAllText(path, Encoding.UTF8);
        SpotifySecret roundTrip;
        if (!TryReadProtected(protectedRaw, out roundTrip)
            || roundTrip.ClientId != plain.ClientId
            || roundTrip.RefreshToken != plain.RefreshToken) {
            try {
                // The plaintext is restored only if a backup exists; the exception below is thrown
                // either way.
                if (File.Exists(backup)) File.Copy(backup, path, true);
            } catch {
                // migration already failed; do not mask original error
            }
            throw new InvalidOperationException("Spotify secrets migration verification failed.");
        }
        try {
            if (File.Exists(backup)) File.Delete(backup);
        } catch {
            // best-effort removal once the protected file is verified
        }
        return roundTrip;
    }

    internal static bool IsProtected(string path) {
        try {
            if (!File.Exists(path)) return false;
            SpotifySecret _;
            // A legacy plaintext file reads as false here, as does any read or decrypt error.
            return TryReadProtected(File.ReadAllText(path, Encoding.UTF8), out _);
        } catch {
            return false;
        }
    }

    internal static string ClientId(string path) {
        try {
            // Load may migrate the file as a side effect; a failed migration shows up here only as
            // an empty id.
            var s = Load(path);
            return s == null ? "" : s.ClientId;
        } catch {
            return "";
        }
    }

    internal static bool ExistsProtected(string path) {
        return IsProtected(path);
    }

    internal static void SaveProtected(string path, string clientId, string refreshToken) {
        if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
        var ser = new JavaScriptSerializer();
        var inner = ser.Serialize(new Dictionary<string, object> {
            {"client_id", clientId ?? ""},
            {"refresh_token", refreshToken ?? ""}
        });
        var plainBytes = Encoding.UTF8.GetBytes(inner);
        // With CurrentUser scope, only the same Windows account can reverse this; no additional
        // entropy is supplied.
        var enc = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        var wrapper = ser.Serialize(new Dictionary<string, object> {
            {"version", 1},
            {"scheme", Scheme},
            {"protected", Convert.ToBase64String(enc)}
        });
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Written without a byte order mark, replacing any existing file.
        File.WriteAllText(path, wrapper, new UTF8Encoding(false));
    }

    private static bool TryReadProtected(string raw, out SpotifySecret secret) {
        secret = null;
        try {
            var ser = new JavaScriptSerializer();
            var wrapper = ser.Deserialize<Dictionary<string, object>>(raw ?? "");
            if (wrapper == null || !wrapper.ContainsKey("protected")) return false;
            var scheme = wrapper.ContainsKey("scheme") ? Convert.ToString(wrapper["scheme"]) : "";
            if (scheme.Length > 0 && !string.Equals(scheme, Scheme, StringComparison.Ordinal)) return false;
            var enc = Convert.FromBase64String(Convert.ToString(wrapper["protected"]));
            // Throws for data protected by another account or for altered bytes; the catch turns
            // that into false.
            var unprotected = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(unprotected);
            return TryParseJson(json, out secret);
        } catch {
            return false;
        }
    }

    private static SpotifySecret ParsePlain(string raw) {
        SpotifySecret s;
        return TryParseJson(raw, out s) ? s : null;
    }

    private static bool TryParseJson(string raw, out SpotifySecret secret) {
        secret = null;
        try {
            var ser = new JavaScriptSerializer();
            var d = ser.Deserialize<Dictionary<string, object>>(raw ?? "");
            if (d == null) return false;
            var cid = d.ContainsKey("client_id") ? Convert.ToString(d["client_id"]) : "";
            var rt = d.ContainsKey("refresh_token") ? Convert.ToString(d["refresh_token"]) : "";
            if (string.IsNullOrEmpty(cid) || string.IsNullOrEmpty(rt)) return false;
            secret = new SpotifySecret { ClientId = cid, RefreshToken = rt };
            return true;
        } catch {
            return false;
        }
    }
}
