using System;
using System.Runtime.InteropServices;

/// <summary>
/// Windows Authenticode check of a signed file (WinVerifyTrust), used before a downloaded
/// setup program is run. A file is trusted only when WinVerifyTrust answers 0; where the check
/// cannot be made at all (no wintrust.dll, as under Mono on Linux) the file is refused.
/// </summary>
internal static class Authenticode
{
    const uint TRUST_E_SYSTEM_ERROR = 0x80096001;
    static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>True only when Windows reports the file's signature valid and trusted; status is WinVerifyTrust's answer.</summary>
    public static bool IsTrusted(string path, out uint status)
    {
        status = TRUST_E_SYSTEM_ERROR;
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
        IntPtr file = IntPtr.Zero;
        try
        {
            var info = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
            file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(info, file, false);
            // No UI, whole-chain revocation check, a file, verify then close the state.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                dwUIChoice = 2,
                fdwRevocationChecks = 1,
                dwUnionChoice = 1,
                pFile = file,
                dwStateAction = 0,
                dwProvFlags = 0x80
            };
            status = WinVerifyTrust(new IntPtr(-1), ActionGenericVerifyV2, ref data);
            return status == 0;
        }
        catch (Exception)
        {
            status = TRUST_E_SYSTEM_ERROR;
            return false;
        }
        finally
        {
            if (file != IntPtr.Zero)
            {
                Marshal.DestroyStructure(file, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(file);
            }
        }
    }

    /// <summary>True when the signer's subject names Ollama Inc. as its organization (O=) or common name (CN=).</summary>
    public static bool IsOllamaOrganization(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return false;
        foreach (string part in subject.Split(','))
        {
            string p = part.Trim();
            int eq = p.IndexOf('=');
            if (eq <= 0) continue;
            string key = p.Substring(0, eq).Trim().ToUpperInvariant();
            string value = p.Substring(eq + 1).Trim().Trim('"');
            if ((key == "O" || key == "CN") && string.Equals(value, "Ollama Inc.", StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
