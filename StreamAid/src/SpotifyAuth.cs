/*
 * Signs the streamer's own Spotify app in with the authorization-code flow and PKCE (the app has
 * only a Client ID, no secret): the browser step (SpotifySetup) gives a code, which is traded at
 * the accounts token endpoint for an access and a refresh token; the account's name is read from
 * /v1/me, and the Client ID and refresh token are saved through SpotifySecretsStore, from which
 * the song request commands take them. IsConnected says whether such a sign-in is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class SpotifyAuth
{
    /// <summary>Reading the player and queue, and changing playback (queue, skip, pause, volume).</summary>
    internal const string Scopes = "user-read-playback-state user-modify-playback-state user-read-currently-playing";

    internal sealed class Token
    {
        internal string AccessToken = "";
        internal string RefreshToken = "";
        internal int ExpiresIn;
    }

    internal static string SecretsPath(string dataFolder)
    {
        return Path.Combine(dataFolder ?? "", "spotify_secrets.json");
    }

    /// <summary>True when the data folder holds a saved sign-in that this Windows user can read.</summary>
    internal static bool IsConnected(string dataFolder)
    {
        return SpotifySecretsStore.ExistsProtected(SecretsPath(dataFolder));
    }

    /// <summary>
    /// Runs the whole sign-in on a background thread. progress gets each step's text; done gets
    /// (true, account name) once the sign-in is saved, or (false, the reason).
    /// </summary>
    internal static void Connect(string clientId, string dataFolder, Action<string> progress, Action<bool, string> done)
    {
        var worker = new Thread(delegate()
        {
            bool ok = false;
            string message;
            try
            {
                string verifier = Base64Url(RandomBytes(48));
                string challenge;
                using (var sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                string state = Base64Url(RandomBytes(16));
                string url = "https://accounts.spotify.com/authorize?client_id=" + Uri.EscapeDataString(clientId)
                    + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(SpotifySetup.RedirectUri)
                    + "&code_challenge_method=S256&code_challenge=" + challenge
                    + "&state=" + state + "&scope=" + Uri.EscapeDataString(Scopes);
                progress("Log in to Spotify in your browser and press Agree.");
                string code = SpotifySetup.WaitForCode(url, state, progress);
                progress("Finishing the Spotify sign-in...");
                Token token = RequestToken("grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
                    + "&redirect_uri=" + Uri.EscapeDataString(SpotifySetup.RedirectUri)
                    + "&client_id=" + Uri.EscapeDataString(clientId)
                    + "&code_verifier=" + verifier);
                if (token.RefreshToken.Length == 0) throw new InvalidOperationException("Spotify sent no refresh token.");
                string name = AccountName(token.AccessToken);
                SpotifySecretsStore.SaveProtected(SecretsPath(dataFolder), clientId, token.RefreshToken);
                ok = true;
                message = name;
            }
            catch (WebException e) { message = "Spotify sign-in failed. " + SpotifyCommands.SpotifyErrorDetail(e); }
            catch (Exception e) { message = e is TimeoutException || e is OperationCanceledException || e is InvalidOperationException ? e.Message : "Spotify sign-in failed: " + e.Message; }
            done(ok, message);
        });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>A new access token for a saved sign-in (refresh_token grant).</summary>
    internal static Token Refresh(string clientId, string refreshToken)
    {
        Token t = RequestToken("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken)
            + "&client_id=" + Uri.EscapeDataString(clientId));
        if (t.RefreshToken.Length == 0) t.RefreshToken = refreshToken;
        return t;
    }

    static Token RequestToken(string form)
    {
        string json;
        using (var wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            json = wc.UploadString("https://accounts.spotify.com/api/token", "POST", form);
        }
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        var t = new Token();
        object v;
        if (d.TryGetValue("access_token", out v)) t.AccessToken = Convert.ToString(v);
        if (d.TryGetValue("refresh_token", out v)) t.RefreshToken = Convert.ToString(v) ?? "";
        if (d.TryGetValue("expires_in", out v)) t.ExpiresIn = Convert.ToInt32(v);
        if (string.IsNullOrEmpty(t.AccessToken)) throw new InvalidOperationException("Spotify sent no access token.");
        return t;
    }

    /// <summary>The signed-in account's display name, or its id when it has none.</summary>
    static string AccountName(string accessToken)
    {
        string json;
        using (var wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            json = wc.DownloadString("https://api.spotify.com/v1/me");
        }
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        object v;
        string name = d.TryGetValue("display_name", out v) ? Convert.ToString(v) : "";
        if (string.IsNullOrEmpty(name) && d.TryGetValue("id", out v)) name = Convert.ToString(v);
        return name ?? "";
    }

    static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return b;
    }

    static string Base64Url(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
