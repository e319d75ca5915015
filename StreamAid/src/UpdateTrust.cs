/*
 * Holds the trusted release keys and the fields of a verified update manifest and its installer
 * record. AppUpdateKeys.All yields the keys that a signature may be checked against, always
 * starting with Current. SignedUpdate carries the parsed manifest together with its raw payload
 * and signature bytes, and can nest a SignedInstaller with the same kind of fields.
 */
using System;
using System.Security.Cryptography;

// The updater's copy of the public key: its identity, and what update.json and an
// installer are allowed to be.

internal sealed class AppUpdateKey
{
    // SHA-256 fingerprint of the key, as 64 lowercase hex.
    internal readonly string Fingerprint;
    /// <summary>
    /// Modulus and exponent are kept as base64 strings, exactly as given to the constructor.
    /// </summary>
    internal readonly string ModulusB64;
    internal readonly string ExponentB64;
    internal AppUpdateKey(string fingerprint, string modulusB64, string exponentB64)
    { Fingerprint = fingerprint; ModulusB64 = modulusB64; ExponentB64 = exponentB64; }
}

// update.json after signature verification.
internal sealed class SignedUpdate
{
    internal string Version = "";
    internal long Size;
    internal string Url = "";
    internal string Sha256 = "";
    internal string PublishedAt = "";
    internal string MinVersion = "";
    /// <summary>
    /// Starts at 1 unless assigned.
    /// </summary>
    internal int RequiredUpdater = 1;
    internal string Notes = "";
    internal string KeyId = "";
    internal bool IsV2;
    internal byte[] Payload;
    internal byte[] Signature;
    internal SignedInstaller Installer;
}

internal sealed class SignedInstaller
{
    internal string Version = "";
    internal long Size;
    internal string Url = "";
    internal string Sha256 = "";
    internal string KeyId = "";
    internal byte[] Payload;
    internal byte[] Signature;
}

// ---------------- Release key ----------------

internal static class AppUpdateKeys
{
    // The trusted set: the current key, plus a successor when one is set.
    internal static AppUpdateKey[] All()
    {
        // A new array is built on each call, so changing the returned array never alters the
        // trusted set.
        if (Successor == null) return new[] { Current };
        return new[] { Current, Successor };
    }
    internal static readonly AppUpdateKey Current = new AppUpdateKey(
        "7dffd105b09914ccfae42cc592680cf88939c3d115bc7dba9ecdb5496bae6008",
        "reyM055UagNnw/GsGflj2e+1VUZD4SKHJykVEEMTQDTRRv/r/Guy8tWMPZvQjq/kS/z3GQ1JOvzZUgaF5STmAhm49tWuqPngPv0Vm5cumJm+MH3bjWJ9Np3Ywj72cNVqdzaq2uveShntWZfsh/mptVDGIInv55oc0AGz4GF6T2emy7ErNfnEPhcYjykHLoHpNDVM71Qhy1BJVeiM2RCMcdTXjXprk7jkAKc379pl9LaUUkWjzIX1E5F8RCLwptzkl3+uNkEp/30HBc15NPkMvmhTUmIj/8cU6224ytsY8Du4ofYM5Oo1XiuJfU7/3rvGQi2J8YycewN7gjIHn4GhiO7bj35ZAT+Kc3J7y1j6RiVPDSyc368WxKqfbTjeA5wgsRfEs3cjWj7cQtN7U7R220sazWMxA63sL1OJNlZXRwzDOW86Be5NaMto7UZv4C/53NnStJslik4I4aXQtwq+NYqG5ALI/0MVMu0V/qTs/8fyMCJ5AnsUupd4fna9TMPI",
        "AQAB");
    // No successor key is trusted yet.
    internal static readonly AppUpdateKey Successor = null;
}
