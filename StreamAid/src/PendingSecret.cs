/*
 * Stores and reads secret strings in files for the running app. Write encrypts the UTF-8 text with
 * Windows DPAPI for the current user and saves it behind a marker prefix as Base64. TryRead
 * decrypts prefixed files and returns other contents as plain text, and IsProtected only checks
 * for the prefix.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Secrets queued for the running app. Written values are DPAPI protected for
// the current user; a value without the prefix is read back as it is.
internal static class PendingSecret
{
    internal const string Prefix = "DPAPI1:";

    internal static void Write(string path, string value)
    {
        // An empty path throws. Failures from creating the folder, encrypting or writing are not
        // caught and reach the caller.
        if (String.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
        string folder = Path.GetDirectoryName(path);
        if (!String.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // With CurrentUser scope and no extra entropy, only the same Windows user account can
        // decrypt the file. A null value is stored as an empty string.
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? ""), null, DataProtectionScope.CurrentUser);
        File.WriteAllText(path, Prefix + Convert.ToBase64String(cipher), new UTF8Encoding(false));
    }

    internal static bool TryRead(string path, out string value)
    {
        value = "";
        try
        {
            if (String.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // The contents are trimmed before checking, so a plain-text secret is returned without
            // surrounding whitespace or line breaks.
            string raw = File.ReadAllText(path, Encoding.UTF8).Trim();
            if (raw.StartsWith(Prefix, StringComparison.Ordinal))
            {
                byte[] cipher = Convert.FromBase64String(raw.Substring(Prefix.Length));
                value = Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
                return true;
            }
            value = raw;
            return true;
        }
        catch { return false; }
    }

    internal static bool IsProtected(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            string raw = File.ReadAllText(path, Encoding.UTF8).Trim();
            // Checks only the marker; a prefixed file that cannot be decrypted still counts as
            // protected.
            return raw.StartsWith(Prefix, StringComparison.Ordinal);
        }
        catch { return false; }
    }
}
