/*
 * Tests the dashboard layout model: a grid of cards, each with visibility, column, row and size,
 * plus an ordered list of important settings. Layouts are saved to and loaded from a per-test temp
 * directory. Load reports through recovered whether it had to repair or replace the file.
 * AnyOverlap checks the no-overlap rule after each load, swap and preset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class DashboardTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "dash-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// Hidden cards are skipped. Spans are half-open, so a card at Col 0 with Cols 3 and one at Col
    /// 3 give 0 &lt; 6 but not 3 &gt; 3: cards whose edges touch do not overlap.
    /// </summary>
    static bool AnyOverlap(DashboardLayout l)
    {
        foreach (DashboardWidgetState a in l.Widgets)
            foreach (DashboardWidgetState b in l.Widgets)
                if (a != b && a.Visible && b.Visible && a.Col < b.Col + b.Cols && a.Col + a.Cols > b.Col && a.Row < b.Row + b.Rows && a.Row + a.Rows > b.Row)
                    return true;
        return false;
    }

    [Fact]
    public void SavedLayoutLoadsBackUnchanged()
    {
        DashboardLayout l = DashboardLayout.Default();
        // Both placements are expected to succeed, and the hide and show edits below must survive
        // a save and load.
        Assert.True(l.PlaceVisible("song-requests", false));
        Assert.True(l.PlaceVisible("clip-activity", true));
        l.SetSettingVisible("clips", false);
        l.SetSettingVisible("overlay", true);
        Assert.True(l.Save(dir));

        bool recovered;
        DashboardLayout back = DashboardLayout.Load(dir, out recovered);
        Assert.False(recovered);
        Assert.False(back.Find("song-requests").Visible);
        DashboardWidgetState clip = back.Find("clip-activity");
        Assert.True(clip.Visible);
        Assert.Equal(l.Find("clip-activity").Col, clip.Col);
        Assert.Equal(l.Find("clip-activity").Row, clip.Row);
        // Hiding clips removes it from the list, and showing overlay puts it last, in this order
        // after reloading.
        Assert.Equal(new List<string> { "song-requests", "spoken-replies", "ai-route", "spotify", "overlay" }, back.ImportantSettings);
    }

    [Fact]
    public void DamagedOrOldFilesFallBackToTheDefault()
    {
        bool recovered;
        // A directory that does not exist yet gives the default layout with recovered false, so a
        // missing file is not counted as a repair.
        DashboardLayout first = DashboardLayout.Load(dir, out recovered);
        Assert.False(recovered);
        Assert.True(first.Find("now-playing").Visible);

        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, DashboardLayout.FileName);
        // Text that does not parse sets recovered.
        File.WriteAllText(path, "{not json");
        DashboardLayout.Load(dir, out recovered);
        Assert.True(recovered);

        // A version 0 file is ignored as a whole: now-playing stays visible even though the file
        // hides it.
        File.WriteAllText(path, "{\"version\":0,\"widgets\":[{\"id\":\"now-playing\",\"visible\":false}]}");
        Assert.True(DashboardLayout.Load(dir, out recovered).Find("now-playing").Visible);
        Assert.True(recovered);
    }

    [Fact]
    public void OverlappingSavedCardsAreRepackedAndUnknownOnesDropped()
    {
        Directory.CreateDirectory(dir);
        // The two tall cards are placed so they intersect, and gone-widget is not a known card id.
        File.WriteAllText(Path.Combine(dir, DashboardLayout.FileName),
            "{\"version\":1,\"widgets\":[" +
            "{\"id\":\"now-playing\",\"visible\":true,\"size\":\"tall\",\"col\":0,\"row\":0}," +
            "{\"id\":\"important-settings\",\"visible\":true,\"size\":\"tall\",\"col\":2,\"row\":1}," +
            "{\"id\":\"gone-widget\",\"visible\":true,\"size\":\"small\",\"col\":9,\"row\":9}]}");
        bool recovered;
        DashboardLayout l = DashboardLayout.Load(dir, out recovered);
        Assert.True(recovered);
        Assert.False(AnyOverlap(l));
        Assert.Null(l.Find("gone-widget"));
        // The first saved card keeps its column while the clashing one is moved.
        Assert.Equal(0, l.Find("now-playing").Col);
        // A card the file did not know about comes back hidden, never on top of a saved one.
        Assert.False(l.Find("platform-health").Visible);
        // The file named no settings list, so the defaults stay.
        Assert.Equal(DashboardLayout.DefaultImportantSettings(), l.ImportantSettings);
    }

    [Fact]
    public void EditsThatWouldOverlapAreRefused()
    {
        DashboardLayout l = DashboardLayout.Default();
        DashboardWidgetState np = l.Find("now-playing");
        // A refused move or resize returns false and leaves the card's position or size as it was.
        Assert.False(l.TryMove("now-playing", 6, 2));
        Assert.Equal(0, np.Col);
        Assert.False(l.TryResize("song-requests", DashboardWidgetSize.Medium));
        Assert.Equal(DashboardWidgetSize.Small, l.Find("song-requests").Size);

        // Swapping exchanges the two cards' slots: song-requests ends at column 9 and
        // system-health at column 0.
        Assert.True(l.SwapSlots("song-requests", "system-health"));
        Assert.Equal(9, l.Find("song-requests").Col);
        Assert.Equal(0, l.Find("system-health").Col);
        Assert.False(AnyOverlap(l));
    }

    [Fact]
    public void PresetsOnlyChangeCardsAndDefaultKeepsChosenSettings()
    {
        DashboardLayout l = DashboardLayout.Default();
        // The setting chosen here must still be listed after ApplyPreset("Default"), because
        // presets change only cards.
        l.SetSettingVisible("viewer-tts", true);
        l.ApplyPreset("Live-focused");
        Assert.True(l.Find("chat-activity").Visible);
        Assert.False(l.Find("important-settings").Visible);
        Assert.False(AnyOverlap(l));

        l.ApplyPreset("Default");
        Assert.True(l.Find("important-settings").Visible);
        Assert.False(l.Find("chat-activity").Visible);
        Assert.Contains("viewer-tts", l.ImportantSettings);
    }
}
