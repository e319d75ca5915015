/*
 * The window's side of the TikTok link: the saved TikTok settings (handle, sign-in flags, reply
 * choices, the per-viewer wait), the sessions the window reads (the active reader and the session
 * that sends), starting and stopping them through the session host, the reply account's log line,
 * and the live-check cache the Platforms card compares against. Settings live in the app settings
 * file beside the rest of this copy's own state.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal partial class ConfigEditor
{
    /// <summary>Handle given with --tiktok-login: saved and started with the login window once shown.</summary>
    internal static string OpenTikTokLoginOnStart = "";
    /// <summary>Handle and time of the last live check (its result is tiktokLiveState).</summary>
    private static string tiktokLiveHandle = "";
    private static DateTime tiktokLiveCheckedAt = DateTime.MinValue;

    /// <summary>The reader reading chat now, or null.</summary>
    internal static TikTokBuiltIn ActiveReader { get { return TikTokBuiltIn.ActiveReader; } }

    /// <summary>The session replies go through: the reply account, else the reader. Null when none.</summary>
    internal static TikTokBuiltIn SendingSession
    {
        get
        {
            try
            {
                ConfigEditor c = Current;
                return c != null && c.tiktokSessionHost != null ? c.tiktokSessionHost.EffectiveSend as TikTokBuiltIn : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Starts the reader for a handle (and the reply account when one is chosen). A saved pause
    /// keeps it stopped unless the login window was asked for.
    /// </summary>
    internal void StartBuiltInTikTok(string handle, bool sendReplies, bool showLogin)
    {
        string h = (handle ?? "").Trim().TrimStart('@');
        if (h.Length == 0 || tiktokSessionHost == null) return;
        if (!showLogin && TikTokBuiltIn.LoadTikTokPaused())
        {
            SetTikStatus("TikTok is paused. Untick Pause TikTok or press Start reading TikTok to read @" + h + "'s chat.", Theme.Muted);
            return;
        }
        tiktokSessionHost.StartReader(h, showLogin, TikTokReplyPolicy.StartupAllowSend(sendReplies), LoadUseDifferentReplyAccount());
    }

    internal void StartReplyAccount(string handle, bool showLogin, bool allowSend)
    {
        if (tiktokSessionHost != null) tiktokSessionHost.StartSender(handle, showLogin, allowSend);
    }

    internal void StopReplyAccount()
    {
        if (tiktokSessionHost != null) tiktokSessionHost.StopSender();
    }

    /// <summary>A reply-account line in the TikTok log, tagged with its level.</summary>
    internal static void LogSenderLine(string level, string message)
    {
        try
        {
            string dir = Product.DefaultDataDir;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "tiktok-builtin.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + "  [reply account] " + (level ?? "info") + ": " + message + "\r\n");
        }
        catch { }
    }

    // ----- saved settings -----

    internal static string LoadTikTokHandle()
    {
        object v;
        return ReadAppSettings().TryGetValue("tiktokHandle", out v) && v != null
            ? Convert.ToString(v).Trim().TrimStart('@').Trim() : "";
    }

    /// <summary>Saves the handle without its @; an empty one clears it. False when not written.</summary>
    internal static bool SaveTikTokHandle(string handle)
    {
        return SaveTikTokSetting("tiktokHandle", (handle ?? "").Trim().TrimStart('@').Trim());
    }

    internal static bool LoadTikTokLoggedIn() { return LoadTikTokFlag("tiktokLoggedIn"); }
    internal static bool SaveTikTokLoggedIn(bool on) { return SaveTikTokSetting("tiktokLoggedIn", on); }
    internal static bool LoadTikTokReplyLoggedIn() { return LoadTikTokFlag("tiktokReplyLoggedIn"); }
    internal static bool SaveTikTokReplyLoggedIn(bool on) { return SaveTikTokSetting("tiktokReplyLoggedIn", on); }
    internal static bool LoadTikTokSendReplies() { return LoadTikTokFlag("tiktokSendReplies"); }
    internal static bool SaveTikTokSendReplies(bool on) { return SaveTikTokSetting("tiktokSendReplies", on); }
    internal static bool LoadUseDifferentReplyAccount() { return LoadTikTokFlag("tiktokDifferentReplyAccount"); }
    internal static bool SaveUseDifferentReplyAccount(bool on) { return SaveTikTokSetting("tiktokDifferentReplyAccount", on); }

    /// <summary>Seconds between answers to the same viewer, 0 to 120 (the box's range).</summary>
    internal static int LoadTikTokCooldownSeconds()
    {
        object v;
        int seconds = ViewerCooldown.DefaultMinSecondsBetween;
        try { if (ReadAppSettings().TryGetValue("tiktokCooldownSeconds", out v) && v != null) seconds = Convert.ToInt32(v); }
        catch { }
        return Math.Max(0, Math.Min(120, seconds));
    }

    internal static bool SaveTikTokCooldownSeconds(int seconds)
    {
        return SaveTikTokSetting("tiktokCooldownSeconds", Math.Max(0, Math.Min(120, seconds)));
    }

    /// <summary>
    /// A sign-in recorded by the old Edge-based reader does not carry over to the built-in
    /// browser's own profile: until that profile exists, TikTok must be logged in once again.
    /// </summary>
    internal static bool NeedsFreshLoginAfterWebView2Update()
    {
        return LoadTikTokFlag("tiktokEdgeLoggedIn")
            && !Directory.Exists(TikTokWebView2Host.ProfileFor(TikTokBuiltIn.ProfileDir));
    }

    internal static void ClearLegacyEdgeLoggedIn()
    {
        Dictionary<string, object> settings = ReadAppSettings();
        if (settings.Remove("tiktokEdgeLoggedIn")) WriteAppSettings(settings);
    }

    private static bool LoadTikTokFlag(string key)
    {
        object v;
        try { return ReadAppSettings().TryGetValue(key, out v) && v != null && Convert.ToBoolean(v); }
        catch { return false; }
    }

    private static bool SaveTikTokSetting(string key, object value)
    {
        Dictionary<string, object> settings = ReadAppSettings();
        settings[key] = value;
        return WriteAppSettings(settings);
    }
}
