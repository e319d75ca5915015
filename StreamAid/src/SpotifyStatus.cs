/*
 * Where the window's Spotify sign-in stands: NotSetUp until the saved sign-in has given an access
 * token, Connected once it has.
 */
internal enum SpotifyStatus
{
    NotSetUp,
    Connected
}
