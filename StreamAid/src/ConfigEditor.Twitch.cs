/*
 * The window's side of the Twitch link: the saved sign-in as the Shown handler reads it (straight
 * from the twitch.json that TwitchChat keeps), its refresh, the live-check cache, and the sign-in
 * messages TwitchChat.SignIn reports to the Platforms page.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

internal partial class ConfigEditor
{
    /// <summary>Set by a UI test to stand in for the saved account; "__signed-out__" means none.</summary>
    internal static string UiTestTwitchAccount = "";

    // The saved sign-in, read from TwitchChat's file each time so a refresh shows at once.
    private string twitchAccessToken { get { return TwitchChat.Saved("accessToken"); } }
    private string twitchRefreshToken { get { return TwitchChat.Saved("refreshToken"); } }
    private string twitchClientId { get { return TwitchChat.Saved("clientId"); } }
    private DateTime twitchAccessTokenExpiryUtc
    {
        get
        {
            DateTime at;
            return DateTime.TryParse(TwitchChat.Saved("expiresAt"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out at) ? at : DateTime.MinValue;
        }
    }

    /// <summary>Set back to not set up when setup hands over a new Twitch sign-in request.</summary>
    private TwitchStatus twitchStatus;

    // The account the last live check asked about and when; see AskTwitchLive.
    private static string twitchLiveAccount = "";
    private static DateTime twitchLiveCheckedAt = DateTime.MinValue;

    private Task RefreshTwitchTokenAsync()
    {
        return Task.Run(() => TwitchChat.RefreshSaved(TwitchLog));
    }

    /// <summary>
    /// Redraws what the page says the saved sign-in may do (reading, sending replies, follower
    /// checks) once the token has been refreshed and accepted.
    /// </summary>
    private void RefreshWriteFlags()
    {
        RefreshPlatformStatus();
    }

    /// <summary>
    /// Shows one TwitchChat.SignIn message: CODE:&lt;code&gt; shows and copies the code, SIGNED:&lt;name&gt;
    /// (re)starts chat as that account, CANCELLED and EXPIRED reset the code row, the waiting line
    /// only updates the state text, and any other line is a failure that ends the attempt.
    /// </summary>
    private void ShowTwitchFlow(string msg)
    {
        if (IsDisposed || lblTwitchState == null) return;
        msg = msg ?? "";
        if (msg.StartsWith("CODE:", StringComparison.Ordinal))
        {
            lastTwitchCode = msg.Substring(5);
            lblTwitchCode.Text = lastTwitchCode;
            pnlTwitchCode.Visible = true;
            CopyCodeToClipboard();
            btnTwitchConnect.Enabled = true;
            lblTwitchState.Visible = true;
            lblTwitchState.Text = "Code " + lastTwitchCode + " is copied. Paste it in the Twitch window and approve Stream Aid.";
            if (btnTwitchReconnect != null) btnTwitchReconnect.Visible = false;
            LayoutPlatforms(true);
        }
        else if (msg.StartsWith("SIGNED:", StringComparison.Ordinal))
        {
            ClearTwitchCodeUi("Signed in as " + msg.Substring(7) + ".");
            TwitchChat.ClearFollowerCache();
            StopTwitchChat();
            StartTwitchChat();
            ConsumePendingTwitchIfAccountPresent();
            RefreshPlatformStatus();
        }
        else if (msg == "CANCELLED") ClearTwitchCodeUi("Twitch sign-in cancelled. Press Connect Twitch to try again.");
        else if (msg == "EXPIRED") ClearTwitchCodeUi("That code expired. Press Connect Twitch to get a new one.");
        else if (msg.StartsWith("Waiting", StringComparison.Ordinal)) lblTwitchState.Text = msg;
        else ClearTwitchCodeUi(msg);
    }
}
