/*
 * Verifies the update manifest (GET /v1/latest) against the trusted release keys. The manifest is
 *   { "payload": base64(UTF-8 JSON), "signature": base64, "keyId": fingerprint,
 *     "installer": { "payload": ..., "signature": ..., "keyId": ... },   (optional)
 *     "notesHistory": [ ... ] }                                         (unsigned, display only)
 * and each signature is RSA PKCS#1 v1.5 over SHA-256 of the payload bytes. A payload is accepted
 * only when one of the given keys verifies it (the key named by keyId, when one is named); every
 * field the app acts on is then read from the verified payload alone. The update payload holds
 * version, size, url, sha256, publishedAt, minVersion, requiredUpdater and notes; the installer
 * payload holds version, size, url and sha256.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class UpdateSignature
{
    internal static bool TryVerify(string json, AppUpdateKey[] keys, out SignedUpdate signed, out string error)
    {
        signed = null;
        error = null;
        Dictionary<string, object> root;
        try { root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? ""); }
        catch { root = null; }
        if (root == null) { error = "The update information could not be read."; return false; }

        byte[] payload, signature; string keyId;
        Dictionary<string, object> p = VerifiedPayload(root, keys, out payload, out signature, out keyId, out error);
        if (p == null) return false;

        SignedUpdate u = new SignedUpdate();
        u.Version = Text(p, "version");
        u.Url = Text(p, "url");
        u.Sha256 = Text(p, "sha256").ToLowerInvariant();
        u.PublishedAt = Text(p, "publishedAt");
        u.MinVersion = Text(p, "minVersion");
        u.Notes = Text(p, "notes");
        u.KeyId = keyId;
        u.IsV2 = Text(root, "keyId").Length > 0;
        u.Payload = payload;
        u.Signature = signature;
        long size;
        if (!Int64.TryParse(Text(p, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out size)) size = 0;
        u.Size = size;
        string required = Text(p, "requiredUpdater");
        int req;
        if (required.Length > 0)
        {
            if (!Int32.TryParse(required, NumberStyles.None, CultureInfo.InvariantCulture, out req) || req < 1)
            { error = "The signed update names no usable updater protocol."; return false; }
            u.RequiredUpdater = req;
        }
        if (!UpdatePolicy.IsVersionString(u.Version) || u.Url.Length == 0 || u.Size <= 0 || !UpdateState.IsSha256(u.Sha256)
            || (u.MinVersion.Length > 0 && !UpdatePolicy.IsVersionString(u.MinVersion)))
        { error = "The signed update information is incomplete."; return false; }

        object inst;
        if (root.TryGetValue("installer", out inst) && inst != null)
        {
            Dictionary<string, object> ir = inst as Dictionary<string, object>;
            if (ir == null) { error = "The signed installer information could not be read."; return false; }
            Dictionary<string, object> ip = VerifiedPayload(ir, keys, out payload, out signature, out keyId, out error);
            if (ip == null) return false;
            SignedInstaller i = new SignedInstaller();
            i.Version = Text(ip, "version");
            i.Url = Text(ip, "url");
            i.Sha256 = Text(ip, "sha256").ToLowerInvariant();
            i.KeyId = keyId;
            i.Payload = payload;
            i.Signature = signature;
            if (!Int64.TryParse(Text(ip, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out size)) size = 0;
            i.Size = size;
            // The installer must deliver the same release as the manifest it rides with.
            if (UpdatePolicy.Compare(i.Version, u.Version) != 0 || !UpdatePolicy.IsVersionString(i.Version)
                || i.Url.Length == 0 || i.Size <= 0 || !UpdateState.IsSha256(i.Sha256))
            { error = "The signed installer information is incomplete."; return false; }
            u.Installer = i;
        }
        signed = u;
        return true;
    }

    // The parsed payload of one signed part, or null with an error.
    private static Dictionary<string, object> VerifiedPayload(Dictionary<string, object> part, AppUpdateKey[] keys,
        out byte[] payload, out byte[] signature, out string keyId, out string error)
    {
        payload = null; signature = null; keyId = ""; error = null;
        try
        {
            payload = Convert.FromBase64String(Text(part, "payload"));
            signature = Convert.FromBase64String(Text(part, "signature"));
        }
        catch { payload = null; }
        if (payload == null || payload.Length == 0 || signature.Length == 0)
        { error = "The update information is not signed."; return null; }

        string named = Text(part, "keyId");
        bool ok = false;
        foreach (AppUpdateKey key in keys ?? new AppUpdateKey[0])
        {
            if (key == null) continue;
            if (named.Length > 0 && !String.Equals(named, key.Fingerprint, StringComparison.OrdinalIgnoreCase)) continue;
            if (Verifies(key, payload, signature)) { ok = true; keyId = key.Fingerprint; break; }
        }
        if (!ok) { error = "The update information is not signed by a trusted release key."; return null; }

        Dictionary<string, object> p = null;
        try { p = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload)); }
        catch { }
        if (p == null) error = "The signed update information could not be read.";
        return p;
    }

    private static bool Verifies(AppUpdateKey key, byte[] payload, byte[] signature)
    {
        try
        {
            RSAParameters rp = new RSAParameters();
            rp.Modulus = Convert.FromBase64String(key.ModulusB64);
            rp.Exponent = Convert.FromBase64String(key.ExponentB64);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(rp);
                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch { return false; }
    }

    private static string Text(Dictionary<string, object> d, string key)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
        if (v is Dictionary<string, object> || v is System.Collections.ArrayList) return "";
        return (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
    }
}
