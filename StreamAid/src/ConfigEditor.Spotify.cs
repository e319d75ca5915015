/*
 * The window's side of the Spotify sign-in: the saved sign-in as read from the secrets file, the
 * access token the window refreshes from it when it is shown, a Client ID handed over by setup,
 * and the "Connected as" line the Connect button fills.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// The saved sign-in (Client ID and refresh token) as last read from the secrets file; null
    /// when none was found, or after setup handed over a new Client ID, so the next use reads it
    /// again.
    /// </summary>
    private SpotifySecret spotify;
    private SpotifyStatus spotifyStatus = SpotifyStatus.NotSetUp;
    private string spotifyAccessToken = "";
    private DateTime spotifyAccessTokenExpiryUtc = DateTime.MinValue;
    /// <summary>"Connected as ..." under the Spotify state line, filled by a finished sign-in.</summary>
    private Label lblSpotifyWho;
    /// <summary>True from Connect Spotify until its sign-in ends; the status pass then leaves the state line and button alone.</summary>
    private bool spotifyConnecting;
    /// <summary>True while the state line shows why the last Connect did not connect; the status pass keeps it until a sign-in is saved.</summary>
    private bool spotifyConnectNote;

    /// <summary>The saved sign-in's refresh token, "" when Spotify is not connected.</summary>
    private string spotifyRefreshToken
    {
        get { SpotifySecret s = SavedSpotify(); return s == null ? "" : s.RefreshToken; }
    }

    private SpotifySecret SavedSpotify()
    {
        if (spotify == null)
        {
            try { spotify = SpotifySecretsStore.Load(SpotifyAuth.SecretsPath(QuestionsDataFolder())); } catch { }
        }
        return spotify;
    }

    /// <summary>
    /// Trades the saved refresh token for a new access token. A failure leaves the sign-in saved
    /// and says so on the status bar; song requests then fail with their own replies.
    /// </summary>
    private async Task RefreshSpotifyTokenAsync()
    {
        SpotifySecret saved = SavedSpotify();
        if (saved == null) return;
        try
        {
            SpotifyAuth.Token t = await Task.Run(() => SpotifyAuth.Refresh(saved.ClientId, saved.RefreshToken));
            spotifyAccessToken = t.AccessToken;
            spotifyAccessTokenExpiryUtc = DateTime.UtcNow.AddSeconds(t.ExpiresIn);
            spotifyStatus = SpotifyStatus.Connected;
        }
        catch (Exception e)
        {
            spotifyStatus = SpotifyStatus.NotSetUp;
            SetBarStatus("Spotify sign-in could not be refreshed: " + e.Message + " Reconnect it on Connections if song requests fail.");
        }
    }

    /// <summary>
    /// Puts a Client ID from setup in the Client ID box, which Connect Spotify signs in with. True
    /// once it is kept on disk, that is when the saved sign-in was made with it; until then the
    /// setup file that carried it stays, so a later start offers it again.
    /// </summary>
    private bool SaveSpotifyClientId(string clientId)
    {
        string id = (clientId ?? "").Trim();
        if (txtSpotifyClient != null) txtSpotifyClient.Text = id;
        return id.Length > 0 && SpotifySecretsStore.ClientId(SpotifyAuth.SecretsPath(QuestionsDataFolder())) == id;
    }

    /// <summary>
    /// After a sign-in: the platform status pass switches the Spotify card to its connected form
    /// (Remove button, request switches, masked Client ID, help hidden).
    /// </summary>
    private void ApplySpotifyVisibility()
    {
        RefreshPlatformStatus();
    }
}
