/*
 * The settings one health pass reads from the window's controls. RunHealthChecks fills them on the
 * UI thread; CaptureHealthContext joins them with the live platform, licence and overlay state into
 * a HealthContext, turning unset strings into empty ones and an unset fallback mode into "off".
 */
internal sealed class HealthInputs
{
    internal bool GeminiOn;
    internal bool GroqOn;
    internal bool OrOn;
    internal bool OllamaOn;
    internal string LocalFallbackMode;
    // Same default as HealthContext's, for a pass built without the AI page's value.
    internal int LocalFailureLimit = 3;
    internal bool SpotifyOn;
    internal bool SpotifyExplicit;
    internal bool ClipsOn;
    internal bool TtsOn;
    internal bool OverlayOn;
    internal string OllamaUrl;
    internal string OllamaModel;
    internal string DataDir;
    internal string DiagFile;
    // Full adds the account, link and watchdog lines to the report; NoNetwork keeps the pass local.
    internal bool Full;
    internal bool NoNetwork;
}
