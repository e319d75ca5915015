/*
 * Defines the records the health checks read: a provider's key and last outcome times, the Meld
 * folder settings, one context carrying every feature flag and reading, and a result made of a
 * level and a text. Network, port and live checks reach the model only through the delegates on
 * the context, which the caller supplies.
 */
using System;

// Plain inputs for the health model. No UI, no OS or network calls: the instance collects
// facts into these inputs and the model turns them into stable user text.
internal sealed class HealthProviderInput {
    // Display name, key file name and diagnostics tag for one provider.
    internal string Name = "";
    internal string FileName = "";
    internal string Tag = "";
    // A key file exists.
    internal bool KeyPresent;
    // Last verified good answer or last confirmed failing answer, UTC; MinValue when never.
    internal DateTime LastOk;
    internal DateTime LastFail;
}

internal sealed class HealthMeldInput {
    internal bool FolderExists;
    internal bool Read;
    internal bool Enabled;
    internal string Folder = "";
    internal string Format = "";
}

/// <summary>
/// Strings start empty, arrays start empty and Meld starts non-null, so a context built without
/// setting them can be read without null checks; the delegates and nullable times start null.
/// </summary>
internal sealed class HealthContext {
    public bool GeminiOn;
    public bool GroqOn;
    public bool OrOn;
    public bool OllamaOn;
    public bool SpotifyOn;
    public bool SpotifyExplicit;
    public string OllamaUrl = "";
    public string OllamaModel = "";
    public bool ClipsOn;
    public bool TtsOn;
    public bool Full;
    public bool OverlayOn;
    public string DataDir = "";
    public string DiagFile = "";
    public bool NoNetwork;
    public bool SpotifyConnected;
    public bool TwitchConnected;
    public bool TwitchSendBroken;
    // Blank account means public read-only chat.
    public string TwitchAccount = "";
    public bool TwitchLiveNow;
    public bool TikTokLoggedIn;
    public bool TikTokPaused;
    public string TikTokHandle = "";
    public bool TikTokReaderExists;
    public bool TikTokAlive;
    public bool TikTokRoomLive;
    public bool TikTokCanPost;
    public string TikTokPostReason = "";
    public bool TikTokRetrying;
    public bool TikTokStarting;
    public int TikTokRetrySeconds;
    public bool TikTokReaderRunning;
    // Seconds since the last chat line, and the watchdog's give-up and restart state.
    public double TikTokChatAgeSeconds;
    public bool TikTokWatchdogGaveUp;
    public int TikTokRestartsUsed;
    // How long the reader has gone without a heartbeat.
    public double TikTokFrozenSeconds;
    public bool Licensed;
    public string SubscriptionStatus = "";
    public string SubscriptionExpires = "";
    public string SubscriptionChecked = "";
    public int SubscriptionCredits;
    public bool LocalLoaded;
    public bool LocalModelInstalled;
    public bool LocalStateKnown;
    public bool CloudFailed;
    public bool LocalActive;
    public DateTime? CloudFailedAt;
    public bool? CloudProbeOk;
    public DateTime NowUtc;
    public DateTime NowLocal;
    public string LastEngine = "";
    public string LastCloudAttempts = "";
    public bool OverlayRunning;
    public bool OverlayStartFailed;
    public bool OverlayStarting;
    public int OverlayPort;
    public bool OverlayProbeOk;
    public DateTime? UpdateChecked;
    public string UpdateResult = "";
    public TimeSpan UpdateRefresh = TimeSpan.FromHours(24);
    public bool PersonaOn;
    public bool RepliesOn;
    public string ViewerMemoryLine = "";
    public string WatchdogLine = "";
    /// <summary>
    /// Fallback starts as "off" with a failure limit of 3 unless the caller sets them.
    /// </summary>
    public string LocalFallbackMode = "off";
    public int LocalFailureLimit = 3;
    public string CloudVersionUrl = "";
    public string OverlayUrl = "";
    public HealthProviderInput[] Providers = new HealthProviderInput[0];
    public HealthMeldInput Meld = new HealthMeldInput();
    public string[] DiagLines = new string[0];
    /// <summary>
    /// These three are the context's only route to outside checks, and they stay null unless the
    /// caller assigns them.
    /// </summary>
    public Func<string, int, string> HttpGet;
    public Func<int, bool> PortOpen;
    public Func<string, bool> TwitchLive;
}

internal sealed class HealthStatus {
    internal readonly int Level;
    internal readonly string Text;
    /// <summary>
    /// A null text is stored as an empty string, so Text is never null, and neither field changes
    /// after construction.
    /// </summary>
    internal HealthStatus(int level, string text) { Level = level; Text = text ?? ""; }
}
