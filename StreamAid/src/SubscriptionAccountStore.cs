/*
 * Identities under which licence changes are recorded in the account history
 * (SubscriptionClient.TryRecordCheckoutAccount): a key by a short hash, never the key itself, and a
 * data folder by its full path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class SubscriptionAccountStore
{
    /// <summary>"" for no key; otherwise the first 16 hex digits of the SHA-256 of the trimmed key.</summary>
    internal static string CheckoutApplyKey(string key)
    {
        string k = (key ?? "").Trim();
        if (k.Length == 0) return "";
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(k)), 0, 8).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>The folder's full path in lower case without a trailing separator; "" when it cannot be resolved.</summary>
    internal static string CheckoutFolderIdentity(string folder)
    {
        try { return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant(); }
        catch { return ""; }
    }
}
