using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Streamer.bot.Plugin.Interface;
using Xunit;

// The clip command's cooldown, kept as the last clip's time in the state file.
public class ClipCommandTests : IDisposable
{
    readonly string state = Path.Combine(Path.GetTempPath(), "clip-state-" + Guid.NewGuid().ToString("N") + ".txt");

    public void Dispose() { try { File.Delete(state); } catch { } }

    CPHInline.Cfg Cfg() { return new CPHInline.Cfg { ClipState = state, ClipCooldown = 30 }; }

    [Fact]
    public void InsideTheCooldownTheReplySaysHowLongIsLeft()
    {
        string last = DateTime.UtcNow.AddSeconds(-12.4).ToString("o", CultureInfo.InvariantCulture);
        File.WriteAllText(state, last);
        Capture.Clear();
        ClipCommands.StartClip(new CPHInline(), Cfg(), true);
        Assert.Equal("Clip is on cooldown, try again in 18s.", Capture.All().Single(e => e[0] == "send")[1]);
        Assert.Equal(last, File.ReadAllText(state));
    }

    [Fact]
    public void AnUnreadableStateFileLetsTheClipGoAheadAndStoresItsTime()
    {
        File.WriteAllText(state, "not a time");
        Capture.Clear();
        ClipCommands.StartClip(new CPHInline(), Cfg(), true);
        DateTime stored = DateTime.Parse(File.ReadAllText(state), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        Assert.InRange((DateTime.UtcNow - stored).TotalSeconds, 0, 10);
        // The recording replies from the thread pool (at most ClipService.WaitSeconds later).
        for (int i = 0; i < 250 && !Capture.All().Any(e => e[0] == "send"); i++) Thread.Sleep(100);
        Assert.DoesNotContain("cooldown", Capture.All().Single(e => e[0] == "send")[1]);
    }
}
