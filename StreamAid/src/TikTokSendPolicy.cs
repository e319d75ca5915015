// What TikTok must say before the app may call a reply delivered.
internal static class TikTokSendPolicy
{
    internal static bool CanSend(bool allowSend, bool accountKnown, bool transientRoomReady)
    {
        // Sending needs both the permission flag and a known account; either one alone is refused.
        if (!allowSend) return false;
        return accountKnown;
    }

    internal static bool Accepted(int httpStatus, int appStatus)
    {
        // Both layers must agree, so HTTP 200 with app status 5 is still a refusal.
        return httpStatus >= 200 && httpStatus < 300 && appStatus == 0;
    }

    // Spelled out so the operator can tell a dead route from a refused one in the log.
    internal static string Refusal(int httpStatus, int appStatus, string message)
    {
        string note = string.IsNullOrEmpty(message) ? "(no message)" : message;
        // Example: (403, 0, empty) gives "TikTok refused the reply (HTTP 403, app status 0): (no
        // message)".
        return "TikTok refused the reply (HTTP " + httpStatus + ", app status " + appStatus + "): " + note;
    }
}

/// <summary>
/// Maps the session-controller interface onto ConfigEditor. Starts and stops are forwarded to it,
/// and the reader and sender sessions are read from its static properties on each access.
/// </summary>
internal sealed class ConfigEditorTikTokSessionController : ITikTokSessionController
{
    private readonly ConfigEditor editor;

    internal ConfigEditorTikTokSessionController(ConfigEditor editor) { this.editor = editor; }

    public ITikTokSession Reader { get { return ConfigEditor.TikTok; } }
    public ITikTokSession Sender { get { return ConfigEditor.SendingSession; } }

    public void StartReader(string handle, bool sendReplies, bool showLogin)
    {
        editor.StartBuiltInTikTok(handle, sendReplies, showLogin);
    }

    public void StartSender(string handle, bool showLogin, bool allowSend)
    {
        editor.StartReplyAccount(handle, showLogin, allowSend);
    }

    public void StopReader() { editor.StopReaderOnly(); }
    public void StopSender() { editor.StopReplyAccount(); }

    public void StopAll()
    {
        editor.StopBuiltInTikTok();
    }

    public TikTokStatus Status() { return editor.ReadTikTokPlatformStatus(); }

    public TikTokControlPlan SetPaused(bool paused)
    {
        // The rules object decides the plan. This method only carries out its stop-everything part
        // and returns the plan so the caller can act on the rest.
        TikTokControlPlan plan = TikTokControlRules.Pause(paused);
        if (plan.StopAll) StopAll();
        return plan;
    }

    public TikTokControlPlan SwitchHandle(string requested)
    {
        // The plan is built from the requested handle and the current status, which is read just
        // before.
        TikTokControlPlan plan = TikTokControlRules.SwitchHandle(requested, Status());
        if (plan.StopAll) StopAll();
        return plan;
    }

    /// <summary>Hands the saved wait between answers to the same viewer to the readers' gate.</summary>
    public void ApplyConfiguration()
    {
        ViewerCooldown.SetMinSeconds(ConfigEditor.LoadTikTokCooldownSeconds());
    }
}
