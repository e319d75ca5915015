/*
 * Checks two things: how the clip folder and video format are read from a prefs JSON file, and how
 * a scan picks out a newly written clip. Each test gets its own temp directory, created in the
 * constructor and deleted in Dispose. Write gives files a chosen size and a fixed last-write time,
 * so the scan's rules on time, size and extension can be tested without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// The clip folder: where Meld's prefs say clips go, and the scan that finds the new clip in it.
public class ClipTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "clips-" + Guid.NewGuid().ToString("N"));

    public ClipTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Fills the file with zero bytes, then sets its last-write time after writing, because writing
    /// would otherwise stamp the current time.
    /// </summary>
    string Write(string name, int bytes, DateTime writtenUtc)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }

    [Fact]
    public void PrefsGiveTheFirstClipperFolderAndFormat()
    {
        string prefs = Path.Combine(dir, "prefs.json");
        // The first output whose outputType is "clipper" is chosen, even in lower case and ahead
        // of the later "Clipper". The "Recording" entry is skipped. clippingEnabled is given as
        // the string "True" rather than a JSON boolean.
        File.WriteAllText(prefs, "{\"user\":{\"output\":{\"clippingEnabled\":\"True\",\"outputDescriptions\":{\"outputs\":["
            + "{\"outputType\":\"Recording\",\"uri\":\"file:///rec\"},"
            + "{\"outputType\":\"clipper\",\"uri\":\"" + new Uri(dir).AbsoluteUri + "\",\"videoFormat\":\"MPEG-4 (*.mp4)\"},"
            + "{\"outputType\":\"Clipper\",\"uri\":\"file:///second\"}]}}}}");
        MeldClipInfo info = MeldClipSettings.ReadFrom(prefs);
        Assert.True(info.Read && info.Enabled);
        Assert.Equal(dir, info.Folder);
        Assert.Equal(".mp4", MeldClipSettings.ExtensionFor(info.Format));

        // With clipping off and no outputs, the file still counts as read (Read true), but Error
        // reports that no folder is set.
        File.WriteAllText(prefs, "{\"user\":{\"output\":{\"clippingEnabled\":false}}}");
        info = MeldClipSettings.ReadFrom(prefs);
        Assert.True(info.Read);
        Assert.Equal("Meld has no clip folder set", info.Error);
        // A user object with no output section gives Read false, and a missing file gives its own
        // error text.
        File.WriteAllText(prefs, "{\"user\":{}}");
        Assert.False(MeldClipSettings.ReadFrom(prefs).Read);
        Assert.Equal("Meld settings not found", MeldClipSettings.ReadFrom(Path.Combine(dir, "none.json")).Error);
    }

    [Fact]
    public void ScanFindsOnlyANewClipAndPrefersMeldClipNames()
    {
        // Each file below is ruled out by a different rule. old.mp4 is in before with the same
        // time, empty.mp4 has zero bytes, other.mkv has the wrong extension and stale.mp4 is older
        // than since.
        DateTime since = DateTime.UtcNow;
        var before = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        string old = Write("old.mp4", 10, since.AddSeconds(5));
        before[old] = since.AddSeconds(5);
        Write("empty.mp4", 0, since.AddSeconds(6));
        Write("other.mkv", 10, since.AddSeconds(7));
        Write("stale.mp4", 10, since.AddSeconds(-3));
        Assert.Equal("", ClipService.NewestVideo(dir, "mp4", since, before));

        // newest.mp4 (+4 s) is newer than the clip-named file (+1 s), yet the clip-named file is
        // returned. It loses only once it is deleted.
        string plain = Write("newest.mp4", 10, since.AddSeconds(4));
        string meld = Write("Meld Clip 1.mp4", 10, since.AddSeconds(1));
        Assert.Equal(meld, ClipService.NewestVideo(dir, "mp4", since, before));
        File.Delete(meld);
        Assert.Equal(plain, ClipService.NewestVideo(dir, "mp4", since, before));
        // An unknown format accepts any video type: the mkv is the newest.
        Assert.EndsWith("other.mkv", ClipService.NewestVideo(dir, "", since, before));
    }

    [Fact]
    public void WaitFindsAClipWrittenDuringTheWaitAndGivesUpAfterIt()
    {
        DateTime since = DateTime.UtcNow;
        // With an empty folder and a 0 ms wait, the call returns "" without blocking, and a null
        // before map is accepted.
        Assert.Equal("", ClipService.WaitForNewFile(dir, "mp4", since, null, 0));
        string path = Path.Combine(dir, "Meld Clip 2.mp4");
        // The file appears about 300 ms into a 5000 ms wait, so the wait has to keep rescanning to
        // find it.
        new Thread(() => { Thread.Sleep(300); File.WriteAllBytes(path, new byte[10]); }).Start();
        Assert.Equal(path, ClipService.WaitForNewFile(dir, "mp4", since, null, 5000));
    }
}

