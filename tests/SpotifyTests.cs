/*
 * Covers song requests at three levels: the queue mirror file that remembers who asked for each
 * queued track, the skip core's one-skip-per-play rule, and a full run against the stub servers
 * that signs in, requests songs, feeds the overlay, skips, pauses and resumes. Each test gets its
 * own temp folder and a Cfg that points every Spotify file there, and SpotifyCommands.Config is
 * set to return that Cfg. Skip provenance is reset so records from earlier tests do not count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Song requests: the queue mirror that keeps requester credit, the
// one-skip-per-play rule, and (with the stand-ins) sign-in, requests, the overlay, skip and pause
// end to end.
public class SpotifyTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "spotify-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The Config lambda returns this same object, so later changes to its fields are seen by the
    /// commands.
    /// </summary>
    readonly CPHInline.Cfg cfg = new CPHInline.Cfg();

    public SpotifyTests()
    {
        Directory.CreateDirectory(dir);
        cfg.DataDir = dir;
        cfg.SpotifySecrets = SpotifyAuth.SecretsPath(dir);
        cfg.SpotifyRequests = Path.Combine(dir, "sr_requests.txt");
        cfg.SpotifyQueueFile = Path.Combine(dir, "song-queue.json");
        SpotifyCommands.Config = () => cfg;
        SkipProvenance.ResetForTests();
    }

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    [Fact]
    public void QueueMirrorKeepsCreditUntilTheTrackPlaysOrLeavesTheQueue()
    {
        var rows = new List<SpotifyCommands.QueueRequest> {
            new SpotifyCommands.QueueRequest { Uri = "spotify:track:a", Name = "A", User = "ann", RequesterKey = "twitch|1" },
            new SpotifyCommands.QueueRequest { Uri = "spotify:track:b", Name = "B", User = "bob", RequesterKey = "twitch|2" },
            new SpotifyCommands.QueueRequest { Uri = "spotify:track:c", Name = "C", User = "cat", RequesterKey = "twitch|3" } };
        // The second argument is the last played track URI, stored with the rows and read back by
        // SpotifyLastPlayedId.
        SpotifyCommands.SaveQueueMirror(rows, "spotify:track:z");
        var loaded = SpotifyCommands.LoadQueueMirror();
        Assert.Equal(new[] { "A", "B", "C" }, loaded.ConvertAll(r => r.Name));
        Assert.Equal("spotify:track:z", SpotifyCommands.SpotifyLastPlayedId());
        // Returns the User of the mirror row with that URI, not its requester key.
        Assert.Equal("bob", SpotifyCommands.SpotifyRequesterFor("spotify:track:b"));

        // A plays now and C has left Spotify's queue: only B keeps its credit.
        SpotifyCommands.PruneQueueMirror(loaded, new List<string[]> { new[] { "spotify:track:b" } }, "spotify:track:a");
        Assert.Equal(new[] { "B" }, loaded.ConvertAll(r => r.Name));
        // An empty live queue is no proof the rows played: only the playing one goes.
        SpotifyCommands.PruneQueueMirror(loaded, new List<string[]>(), "spotify:track:x");
        Assert.Single(loaded);
        // A null live queue prunes nothing, not even the row now playing: B stays although it is
        // the current track.
        SpotifyCommands.PruneQueueMirror(loaded, null, "spotify:track:b");
        Assert.Single(loaded);
    }

    [Fact]
    public void APlayIsSkippedOnceOnly()
    {
        // Records that this viewer key requested the track, so the first skip has known
        // provenance.
        SkipProvenance.RecordPendingRequest("spotify:track:r", "twitch|7");
        // SkipWho "requester" with a matching viewer key lets the first skip through.
        var context = new SkipContext { Uri = "spotify:track:r", ProgressMs = 5000, DurationMs = 180000, Playing = true,
            Enabled = true, SkipWho = "requester", ViewerKey = "twitch|7", SnapshotTimestampMs = 1000 };
        int skips = 0;
        Assert.Equal("Skipped!", SkipCore.Execute(context, () => skips++));
        // The same play seen in a later snapshot is refused with the unknown-provenance message,
        // and the skip action has still run only once.
        context.SnapshotTimestampMs = 2000;
        Assert.Equal(SkipPolicy.UnknownProvenanceRefusal, SkipCore.Execute(context, () => skips++));
        Assert.Equal(1, skips);
    }

    [StubsFact]
    public void SignInThenRequestSkipAndPauseAgainstTheStandIn()
    {
        // Resets the stub's recorded state so queue and player start empty for this run.
        Stub.Call("POST", "/reset");
        var done = new ManualResetEvent(false);
        bool ok = false;
        string who = "";
        // No browser runs here: the sign-in shows its address, and the stand-in's control port
        // opens it and presses Agree.
        SpotifyAuth.Connect("tests-client-1", dir, msg =>
        {
            int at = msg.IndexOf("https://", StringComparison.Ordinal);
            if (at >= 0) ThreadPool.QueueUserWorkItem(_ => { try { Stub.Call("POST", "/spotify/agree", msg.Substring(at)); } catch { } });
        }, (success, msg) => { ok = success; who = msg; done.Set(); });
        // Waits up to 30 seconds for the completion callback, which also carries the display name
        // on success.
        Assert.True(done.WaitOne(30000));
        Assert.True(ok, who);
        Assert.Equal("Stand-in Listener", who);
        Assert.True(SpotifyAuth.IsConnected(dir));

        // The replies are compared as exact text: a found song queued at #1, no match, and an
        // explicit track refused.
        Assert.Equal("Added to queue at #1 for @alice: Neon Rain by Kofi & The Static", SpotifyCommands.SpotifyPlay("neon rain", "alice", "twitch|11", true));
        Assert.Equal("I couldn't find that song on Spotify. Try the artist and the title.", SpotifyCommands.SpotifyPlay("zzqx nothing here", "alice", "twitch|11", true));
        Assert.Equal("That song is explicit, so it is not available in this stream.", SpotifyCommands.SpotifyPlay("dirty money talk", "alice", "twitch|11", true));

        Stub.Call("POST", "/spotify/next");   // the streamer moves on; the request plays
        Assert.Equal("Now playing: Neon Rain by Kofi & The Static", SpotifyCommands.SpotifyCurrent());
        Overlay();
        // Another viewer with a different key gets the general refusal. The requester's own skip
        // goes through and the track leaves the player.
        Assert.Equal(SkipPolicy.Refusal, SpotifyCommands.SpotifySkip("bob", "twitch|12", false));
        Assert.Equal("Skipped!", SpotifyCommands.SpotifySkip("alice", "twitch|11", false));
        Assert.DoesNotContain("Neon Rain", Stub.Call("GET", "/spotify/player"));

        // Pause and resume run under the engine's dashboard owner key.
        Assert.Equal("Paused.", SpotifyCommands.SpotifyPause("Engine", "dashboard|owner", true, true));
        Assert.Contains("\"is_playing\":false", Stub.Call("GET", "/spotify/player"));
        Assert.Equal("Playing!", SpotifyCommands.SpotifyResume("Engine", "dashboard|owner", true, true));
    }

    // The overlay as the window feeds it: its now-playing check reads the player's own snapshot
    // (SpotifyPlaybackNow), publishes it and fetches the cover from the stand-in's i.scdn.co.
    void Overlay()
    {
        bool uiTest = ConfigEditor.UiTest;
        string configPath = ConfigEditor.BotConfigPath;
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        // The settings file only points dataDir at this test's folder for the editor.
        File.WriteAllText(ConfigEditor.BotConfigPath, "{\"dataDir\":\"" + dir + "\"}");
        OverlayState.Clear();
        OverlayArt.Clear();
        // Starts on 8095. URLs are then built from BaseUrl, so a move to a higher port does not
        // break them.
        Assert.True(OverlayServer.Start(8095));
        try
        {
            using (ConfigEditor editor = new ConfigEditor())
            {
                // Set back to the test's Cfg after the editor is built, so CheckNowPlaying reads
                // this test's files whatever the constructor set.
                SpotifyCommands.Config = () => cfg;
                typeof(ConfigEditor).GetMethod("CheckNowPlaying", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null);
                // Polls up to 100 times at 100 ms, about 10 seconds, until the state has an art
                // URL, since the cover arrives after the state is published.
                for (int i = 0; i < 100 && (OverlayState.Get() == null || OverlayState.Get().ArtUrl.Length == 0); i++) Thread.Sleep(100);
            }
            var web = new WebClient();
            var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(web.DownloadString(OverlayServer.BaseUrl() + "/overlay/state?sample=1"));
            Assert.Equal("Neon Rain", state["title"]);
            Assert.Equal("alice", state["requester"]);
            Assert.Equal(true, state["playing"]);
            Assert.Equal(OverlayServer.BaseUrl() + "/art/current.jpg", state["art"]);
            Assert.Equal("image/jpeg", OverlayArt.ContentType(web.DownloadData(OverlayServer.BaseUrl() + "/art/current.jpg")));
            // Json(false) gives the same state with an empty requester.
            Assert.Equal("", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(OverlayState.Json(false))["requester"]);
            // A cover that finishes downloading after the track changed is not attached.
            OverlayState.SetArtFor("spotify:track:other", "http://127.0.0.1/art/old.jpg");
            // The art URL is kept because the cover is tied to a URI other than the current track.
            Assert.Equal(OverlayServer.BaseUrl() + "/art/current.jpg", OverlayState.Get().ArtUrl);
        }
        finally
        {
            OverlayServer.Stop();
            OverlayState.Clear();
            OverlayArt.Clear();
            ConfigEditor.UiTest = uiTest;
            ConfigEditor.BotConfigPath = configPath;
        }
    }
}
