/*
 * Stands in for the release host of the offline voices' runtime (PiperVoiceStore.Download fetches
 * the piper release archive from github.com). The stand-in holds no copy of the published archive,
 * so it serves a body of the published size (the store checks the size first) that cannot match
 * the store's pinned SHA-256: the app refuses it with its own message ("Piper runtime checksum did
 * not match.") and launches nothing. The voice models are never asked for: the runtime comes
 * first. Each request is recorded on channel voice.download.
 */
namespace Stubs.Routes;

public static class VoiceDownloads
{
    const string Runtime = "/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";
    const int RuntimeSize = 22477236;

    public static void Map(WebApplication app)
    {
        Stub.OnHost(app, "github.com").MapGet(Runtime, () =>
        {
            Store.Record("voice.download", Runtime);
            return Results.Bytes(new byte[RuntimeSize], "application/zip");
        });
    }
}
