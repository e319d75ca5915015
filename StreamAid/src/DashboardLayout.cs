/*
 * Keeps the dashboard arrangement as a list of card states on a 12 by 16 cell grid. The list is
 * built from the fixed definition table and saved as JSON in the data folder. Default and Load
 * both finish through Normalize, which puts the cards in definition order, pulls them onto the
 * grid, and moves or hides any visible card that collides with an earlier one. The edit methods
 * change one or two cards in place, then roll back or refuse when the result would overlap another
 * visible card, so a clean layout stays clean. Hidden cards never count in overlap checks. The
 * important-settings keys travel with the layout and are cleaned against the known keys whenever
 * the layout is normalized or loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

// One dashboard card as it ships.  The grid is fixed at 12 x 16 cells.
// A small card is 3x3 cells, a medium one 6x3, a large one 6x3, a tall
// one 6x4 and a banner 12x2.  Sizes here are in cells.
internal sealed class DashboardWidgetDefinition {
    internal string Id;
    internal string Title;
    internal string Subtitle;
    internal DashboardWidgetSize Size;
    internal int Col;
    internal int Row;
    /// <summary>
    /// Whether the card shows in the default layout; from stream-status onward the entries start
    /// hidden and appear only through presets or PlaceVisible.
    /// </summary>
    internal bool Visible = true;

    internal DashboardWidgetDefinition(string id, string title, string subtitle, DashboardWidgetSize size, int col, int row, bool visible) {
        Id = id;
        Title = title;
        Subtitle = subtitle;
        Size = size;
        Col = col;
        Row = row;
        Visible = visible;
    }
}

// A card's current place, size and visibility.
internal sealed class DashboardWidgetState {
    internal string Id = "";
    internal bool Visible = true;
    internal DashboardWidgetSize Size = DashboardWidgetSize.Small;
    /// <summary>
    /// Col and Row are the zero-based top-left cell: column 0 to 11, row 0 to 15 once Normalize or
    /// a move has clamped them.
    /// </summary>
    internal int Col;
    internal int Row;

    // Cell size derived from the card's size.
    internal int Cols {
        // Small is 3 wide and Banner takes all 12 columns. Medium, Large and Tall are 6 wide.
        get {
            if (Size == DashboardWidgetSize.Small) return 3;
            if (Size == DashboardWidgetSize.Banner) return DashboardLayout.GridCols;
            return 6;
        }
    }

    internal int Rows {
        get {
            if (Size == DashboardWidgetSize.Large) return 3;
            if (Size == DashboardWidgetSize.Tall) return 4;
            if (Size == DashboardWidgetSize.Banner) return 2;
            // The health summary card uses a 3x4 footprint so the health rows fit.
            if (Size == DashboardWidgetSize.Small && Id == "system-health") return 4;
            // The small recent-activity card is taller (5 cells)
            if (Size == DashboardWidgetSize.Small && Id == "recent-activity") return 5;
            return 3;
        }
    }

    /// <summary>
    /// Only stored fields are copied; Cols and Rows follow from Size and Id.
    /// </summary>
    internal DashboardWidgetState Copy() => new DashboardWidgetState {
        Id = Id,
        Visible = Visible,
        Size = Size,
        Col = Col,
        Row = Row
    };
}

// The user's saved arrangement, plus presets, save, load and a tiny grid
// packer.
internal sealed class DashboardLayout {
    /// <summary>
    /// Load rejects any file whose version differs from this and falls back to the defaults.
    /// </summary>
    internal const int Version = 1;
    internal const int GridCols = 12;
    internal const int GridRows = 16;
    internal const string FileName = "dashboard-layout.json";

    internal int SchemaVersion = Version;
    internal List<DashboardWidgetState> Widgets = new List<DashboardWidgetState>();
    /// <summary>
    /// Each instance starts with its own fresh default list, so Load and Copy can clear or replace
    /// it without touching other layouts.
    /// </summary>
    internal List<string> ImportantSettings = DefaultImportantSettings();
    internal bool Recovered;

    /// <summary>
    /// Order matters: Normalize rebuilds Widgets in this order, and an earlier entry keeps its slot
    /// when two visible cards collide. By default the banner fills rows 0-1, the two tall cards
    /// fill rows 2-5, and four small cards start at row 6. The hidden entries' slots may overlap
    /// visible cards, which is harmless because hidden cards are skipped.
    /// </summary>
    internal static readonly DashboardWidgetDefinition[] Definitions = new[] {
        new DashboardWidgetDefinition("platform-health", "Connection health", "Twitch, TikTok, AI, Spotify and overlay", DashboardWidgetSize.Banner, 0, 0, true),
        new DashboardWidgetDefinition("now-playing", "Now playing", "Spotify track and controls", DashboardWidgetSize.Tall, 0, 2, true),
        new DashboardWidgetDefinition("important-settings", "Important settings", "Choices you use during a stream", DashboardWidgetSize.Tall, 6, 2, true),
        new DashboardWidgetDefinition("song-requests", "Song requests", "Queue and requester", DashboardWidgetSize.Small, 0, 6, true),
        new DashboardWidgetDefinition("quick-controls", "Quick controls", "Shortcuts to the real pages", DashboardWidgetSize.Small, 3, 6, true),
        new DashboardWidgetDefinition("recent-activity", "Recent activity", "Latest engine events", DashboardWidgetSize.Small, 6, 6, true),
        new DashboardWidgetDefinition("system-health", "Health summary", "Essential service state", DashboardWidgetSize.Small, 9, 6, true),
        new DashboardWidgetDefinition("stream-status", "Stream status", "Live platforms and AI", DashboardWidgetSize.Medium, 0, 8, false),
        new DashboardWidgetDefinition("chat-activity", "Chat activity", "Recent answers and events", DashboardWidgetSize.Large, 6, 8, false),
        new DashboardWidgetDefinition("viewer-memory", "Viewer memory", "Remembered questions and depth", DashboardWidgetSize.Small, 0, 10, false),
        new DashboardWidgetDefinition("clip-activity", "Clip activity", "Latest clip result", DashboardWidgetSize.Small, 3, 10, false),
        new DashboardWidgetDefinition("recent-answers", "Recent answers", "Answer health at a glance", DashboardWidgetSize.Small, 6, 10, false),
        new DashboardWidgetDefinition("credits-subscription", "Credits / Subscription", "Cached licence and credit state", DashboardWidgetSize.Small, 9, 10, false),
        new DashboardWidgetDefinition("spoken-replies", "Spoken Replies", "Answer and viewer TTS state", DashboardWidgetSize.Small, 0, 12, false),
        new DashboardWidgetDefinition("local-ai", "Local AI", "Local route and fallback state", DashboardWidgetSize.Small, 3, 12, false),
        new DashboardWidgetDefinition("update-status", "Update Status", "Existing update check", DashboardWidgetSize.Small, 6, 12, false)
    };

    /// <summary>
    /// Allow-list for important-settings entries, matched ordinally, so keys are case-sensitive.
    /// </summary>
    internal static readonly string[] SettingKeys = new[] {
        "song-requests", "clips", "viewer-memory", "viewer-tts", "overlay",
        "spoken-replies", "ai-route", "tiktok-reading", "local-ai", "spotify"
    };

    /// <summary>
    /// An unknown key is shown as the raw key.
    /// </summary>
    internal static string SettingLabel(string key) {
        switch (key) {
        case "song-requests": return "Song requests";
        case "clips": return "Clips";
        case "viewer-memory": return "Viewer memory";
        case "viewer-tts": return "Viewer TTS";
        case "overlay": return "Overlay";
        case "spoken-replies": return "Spoken replies";
        case "ai-route": return "AI route";
        case "tiktok-reading": return "TikTok reading";
        case "local-ai": return "Local AI";
        case "spotify": return "Spotify";
        default: return key;
        }
    }

    /// <summary>
    /// Only these five of the ten keys are toggles; every other key, known or not, gives false.
    /// </summary>
    internal static bool IsToggleSetting(string key) {
        return key == "song-requests" || key == "clips" || key == "viewer-memory" ||
            key == "viewer-tts" || key == "overlay";
    }

    internal static bool IsKnownSetting(string key) {
        foreach (string k in SettingKeys) if (string.Equals(k, key, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Returns a new list each call, so a caller can change it without affecting other layouts.
    /// </summary>
    internal static List<string> DefaultImportantSettings() {
        return new List<string> { "song-requests", "clips", "spoken-replies", "ai-route", "spotify" };
    }

    /// <summary>
    /// Returns null for an unknown id; Load relies on this to drop saved widgets it doesn't know.
    /// </summary>
    internal static DashboardWidgetDefinition DefinitionFor(string id) {
        foreach (DashboardWidgetDefinition d in Definitions) if (string.Equals(d.Id, id, StringComparison.Ordinal)) return d;
        return null;
    }

    internal static DashboardLayout Default() {
        DashboardLayout layout = new DashboardLayout();
        foreach (DashboardWidgetDefinition d in Definitions) layout.Widgets.Add(new DashboardWidgetState {
            Id = d.Id,
            Visible = d.Visible,
            Size = d.Size,
            Col = d.Col,
            Row = d.Row
        });
        // Normalize here resolves any overlaps among the visible default slots.
        layout.Normalize();
        return layout;
    }

    internal DashboardLayout Copy() {
        // Recovered is carried into the copy, unlike in CopyFrom.
        DashboardLayout copy = new DashboardLayout { SchemaVersion = SchemaVersion, Recovered = Recovered };
        foreach (DashboardWidgetState w in Widgets) copy.Widgets.Add(w.Copy());
        // When the source list is null, the copy keeps its own fresh default list.
        if (ImportantSettings != null) {
            copy.ImportantSettings.Clear();
            copy.ImportantSettings.AddRange(ImportantSettings);
        }
        return copy;
    }

    internal DashboardWidgetState Find(string id) {
        foreach (DashboardWidgetState w in Widgets) if (string.Equals(w.Id, id, StringComparison.Ordinal)) return w;
        return null;
    }

    /// <summary>
    /// Gives null both for a missing card and for a hidden one.
    /// </summary>
    internal DashboardWidgetState Visible(string id) {
        DashboardWidgetState w = Find(id);
        return w != null && w.Visible ? w : null;
    }

    /// <summary>
    /// Keeps this instance and its list objects, so code holding them sees the new values. A null
    /// argument changes nothing. A null settings list in the source leaves this list empty.
    /// </summary>
    internal void CopyFrom(DashboardLayout other) {
        if (other == null) return;
        SchemaVersion = other.SchemaVersion;
        Widgets.Clear();
        foreach (DashboardWidgetState w in other.Widgets) Widgets.Add(w.Copy());
        ImportantSettings.Clear();
        if (other.ImportantSettings != null) ImportantSettings.AddRange(other.ImportantSettings);
    }

    internal bool IsSettingVisible(string key) {
        if (ImportantSettings == null) return false;
        foreach (string k in ImportantSettings) if (string.Equals(k, key, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// An unknown key is ignored, and a newly shown key is appended at the end.
    /// </summary>
    internal void SetSettingVisible(string key, bool visible) {
        if (!IsKnownSetting(key)) return;
        if (ImportantSettings == null) ImportantSettings = new List<string>();
        bool present = IsSettingVisible(key);
        if (visible && !present) ImportantSettings.Add(key);
        if (!visible && present) ImportantSettings.RemoveAll(delegate (string k) { return string.Equals(k, key, StringComparison.Ordinal); });
        NormalizeSettings();
    }

    /// <summary>
    /// Keeps the first occurrence of each known key, in order. A null list becomes the defaults,
    /// but an empty list stays empty.
    /// </summary>
    internal void NormalizeSettings() {
        if (ImportantSettings == null) { ImportantSettings = DefaultImportantSettings(); return; }
        List<string> clean = new List<string>();
        foreach (string k in ImportantSettings) {
            if (!IsKnownSetting(k)) continue;
            bool dup = false;
            foreach (string c in clean) if (string.Equals(c, k, StringComparison.Ordinal)) { dup = true; break; }
            if (!dup) clean.Add(k);
        }
        ImportantSettings = clean;
    }

    /// <summary>
    /// A missing file gives the defaults with recovered false. Every other fallback sets recovered
    /// true, so the caller can tell a damaged or reset file from a first run.
    /// </summary>
    internal static DashboardLayout Load(string dataDir, out bool recovered) {
        recovered = false;
        // A null dataDir becomes an empty directory, so the path is just the file name, resolved
        // against the current directory.
        string dir = Environment.ExpandEnvironmentVariables(dataDir ?? "");
        string path = Path.Combine(dir, FileName);
        if (!File.Exists(path)) return Default();
        try {
            string json = File.ReadAllText(path);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Objects deserialize to dictionaries and arrays to enumerable collections. Malformed
            // JSON throws and is caught below.
            Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(json);
            if (root == null) { recovered = true; return Default(); }
            // A missing version reads as 0 and fails the check below; a value that won't convert
            // throws into the catch.
            int version = root.TryGetValue("version", out object v) ? Convert.ToInt32(v) : 0;
            if (version != Version) { recovered = true; return Default(); }
            if (!root.TryGetValue("widgets", out object ws)) { recovered = true; return Default(); }
            // A string also passes this cast, but its characters are not dictionaries, so none
            // become widgets and the empty check below returns the defaults.
            System.Collections.IEnumerable list = ws as System.Collections.IEnumerable;
            if (list == null) { recovered = true; return Default(); }

            DashboardLayout layout = new DashboardLayout();
            foreach (object item in list) {
                Dictionary<string, object> m = item as Dictionary<string, object>;
                if (m == null) continue;
                DashboardWidgetState s = new DashboardWidgetState();
                // A missing id becomes empty, matches no definition, and is skipped.
                s.Id = Convert.ToString(m.ContainsKey("id") ? m["id"] : "").Trim();
                if (DefinitionFor(s.Id) == null) continue; // ignore unknown widgets
                // A card with no visible flag is treated as shown.
                s.Visible = !m.ContainsKey("visible") || Convert.ToBoolean(m["visible"]);
                if (m.ContainsKey("size")) {
                    // Matching ignores case, and any unrecognised size becomes Small.
                    string size = Convert.ToString(m["size"]).ToLowerInvariant();
                    if (size == "medium") s.Size = DashboardWidgetSize.Medium;
                    else if (size == "large") s.Size = DashboardWidgetSize.Large;
                    else if (size == "banner") s.Size = DashboardWidgetSize.Banner;
                    else if (size == "tall") s.Size = DashboardWidgetSize.Tall;
                    else s.Size = DashboardWidgetSize.Small;
                }
                // An unconvertible col or row becomes -1. Normalize then clamps it to 0 and
                // reports a change, so Load flags recovered.
                if (m.ContainsKey("col")) s.Col = ToInt(m["col"], -1);
                if (m.ContainsKey("row")) s.Row = ToInt(m["row"], -1);
                layout.Widgets.Add(s);
            }
            // If no entry named a known widget, the file counts as damaged.
            if (layout.Widgets.Count == 0) { recovered = true; return Default(); }
            // A saved list, even an empty one, replaces the defaults; an absent key keeps them.
            // Unknown and repeated keys are dropped.
            if (root.TryGetValue("importantSettings", out object imp)) {
                System.Collections.IEnumerable impList = imp as System.Collections.IEnumerable;
                if (impList != null) {
                    layout.ImportantSettings.Clear();
                    foreach (object o in impList) {
                        string k = Convert.ToString(o).Trim();
                        if (IsKnownSetting(k) && !layout.IsSettingVisible(k)) layout.ImportantSettings.Add(k);
                    }
                }
            }

            // Fill in any widget the saved file did not know about yet, so a
            // new widget can never be lost across an upgrade.
            foreach (DashboardWidgetDefinition d in Definitions) {
                // Added hidden at its default slot and size, so no visible card is disturbed.
                if (layout.Find(d.Id) == null) layout.Widgets.Add(new DashboardWidgetState {
                    Id = d.Id, Visible = false, Size = d.Size, Col = d.Col, Row = d.Row
                });
            }

            // Normalize() clamps anything pushed off-grid and re-packs overlaps
            bool changed = layout.Normalize();
            // Any clamping or re-packing counts as a recovery.
            if (changed) recovered = true;
            return layout;
        } catch {
            // Any read, parse or conversion error ends here with the defaults.
            recovered = true;
            return Default();
        }
    }

    /// <summary>
    /// Returns false for an empty directory or any IO or serialization error; it never throws.
    /// </summary>
    internal bool Save(string dataDir) {
        try {
            string dir = Environment.ExpandEnvironmentVariables(dataDir ?? "");
            if (dir.Length == 0) return false;
            Directory.CreateDirectory(dir);
            Dictionary<string, object> root = new Dictionary<string, object> { { "version", Version } };
            List<object> ws = new List<object>();
            foreach (DashboardWidgetState w in Widgets) {
                Dictionary<string, object> m = new Dictionary<string, object>();
                m["id"] = w.Id;
                m["visible"] = w.Visible;
                // Writes the same lowercase names Load reads back.
                m["size"] = w.Size == DashboardWidgetSize.Large ? "large"
                    : w.Size == DashboardWidgetSize.Medium ? "medium"
                    : w.Size == DashboardWidgetSize.Banner ? "banner"
                    : w.Size == DashboardWidgetSize.Tall ? "tall" : "small";
                m["col"] = w.Col;
                m["row"] = w.Row;
                ws.Add(m);
            }
            root["widgets"] = ws;
            List<object> imp = new List<object>();
            // Only known keys are written.
            if (ImportantSettings != null) foreach (string k in ImportantSettings) if (IsKnownSetting(k)) imp.Add(k);
            root["importantSettings"] = imp;
            string json = new JavaScriptSerializer().Serialize(root);
            // Writes UTF-8 without a byte-order mark and overwrites any existing file.
            File.WriteAllText(Path.Combine(dir, FileName), json, new UTF8Encoding(false));
            return true;
        } catch {
            return false;
        }
    }

    // Drop unknown widgets, reset cards too big for the grid, push off-grid
    // cards back on, and re-pack every visible widget that overlaps an
    // earlier one.  Returns true when anything had to change.
    internal bool Normalize() {
        bool changed = false;
        List<DashboardWidgetState> keep = new List<DashboardWidgetState>();
        // Walks the definitions, not Widgets. Unknown ids drop out, only the first state for a
        // repeated id is kept, and the list ends up in definition order.
        foreach (DashboardWidgetDefinition d in Definitions) {
            DashboardWidgetState w = Find(d.Id);
            if (w == null) continue;
            if (w.Cols > GridCols || w.Rows > GridRows) {
                w.Size = d.Size;
                changed = true;
            }
            if (w.Col < 0) { w.Col = 0; changed = true; }
            if (w.Row < 0) { w.Row = 0; changed = true; }
            // Example: a banner at col 3 needs 3 + 12 = 15 > 12 columns, so it moves to max(0, 12
            // - 12) = 0.
            if (w.Col + w.Cols > GridCols) { w.Col = Math.Max(0, GridCols - w.Cols); changed = true; }
            // Example: a tall card at row 14 needs 14 + 4 = 18 > 16 rows, so it moves to row 12.
            if (w.Row + w.Rows > GridRows) { w.Row = Math.Max(0, GridRows - w.Rows); changed = true; }
            keep.Add(w);
        }
        Widgets = keep;
        NormalizeSettings();

        // Earlier cards keep their spots. A later card that collides is moved from its current
        // cell, and its new spot must avoid every visible card, including ones not yet checked.
        for (int i = 0; i < Widgets.Count; i++) {
            DashboardWidgetState w = Widgets[i];
            if (!w.Visible) continue;
            if (OverlapsBefore(w, i)) {
                // Hidden if no free spot.
                if (!PlaceNearest(w)) { w.Visible = false; changed = true; } // no room at all
                else changed = true;
            }
        }
        return changed;
    }

    // Move a widget to a cell, clamped onto the grid.  A move onto another
    // card is refused so the layout stays a clean grid.
    internal bool TryMove(string id, int col, int row) {
        DashboardWidgetState w = Find(id);
        if (w == null) return false;
        int oldCol = w.Col;
        int oldRow = w.Row;
        // Clamped so the whole card fits: a small card asked for col 10 gets min(12 - 3, 10) = 9,
        // and a negative value gets 0. A hidden card never overlaps, so its move always succeeds.
        w.Col = Math.Max(0, Math.Min(GridCols - w.Cols, col));
        w.Row = Math.Max(0, Math.Min(GridRows - w.Rows, row));
        if (OverlapsAny(w)) {
            w.Col = oldCol;
            w.Row = oldRow;
            return false;
        }
        return true;
    }

    // Move a card by exchanging its grid slot and size with the card it is
    // dropped on.  A swap that would overlap another card is undone.
    internal bool SwapSlots(string firstId, string secondId) {
        DashboardWidgetState a = Find(firstId);
        DashboardWidgetState b = Find(secondId);
        // Fails on a missing card or when both ids name the same card.
        if (a == null || b == null || a == b) return false;
        int aCol = a.Col, aRow = a.Row;
        int bCol = b.Col, bRow = b.Row;
        DashboardWidgetSize aSize = a.Size;
        DashboardWidgetSize bSize = b.Size;
        // Visibility is not swapped. Two small cards can still change footprint, because Rows
        // depends on the id (system-health is 4 rows, recent-activity 5), which is why overlap is
        // checked again.
        a.Col = bCol; a.Row = bRow; a.Size = bSize;
        b.Col = aCol; b.Row = aRow; b.Size = aSize;
        // Both cards go back to their old slots and sizes.
        if (OverlapsAny(a) || OverlapsAny(b)) {
            a.Col = aCol; a.Row = aRow; a.Size = aSize;
            b.Col = bCol; b.Row = bRow; b.Size = bSize;
            return false;
        }
        return true;
    }

    // Resize a card; refuse a change that would overlap another card.  A
    // card that would run off the grid is pulled back onto it.
    internal bool TryResize(string id, DashboardWidgetSize size) {
        DashboardWidgetState w = Find(id);
        if (w == null) return false;
        DashboardWidgetSize oldSize = w.Size;
        int oldCol = w.Col;
        int oldRow = w.Row;
        // Example: a small card at col 9 resized to Medium needs 6 columns, so it is pulled back
        // to col 6.
        w.Size = size;
        if (w.Col + w.Cols > GridCols) w.Col = Math.Max(0, GridCols - w.Cols);
        if (w.Row + w.Rows > GridRows) w.Row = Math.Max(0, GridRows - w.Rows);
        // Size and position are restored together, undoing any pull-back.
        if (OverlapsAny(w)) {
            w.Size = oldSize;
            w.Col = oldCol;
            w.Row = oldRow;
            return false;
        }
        return true;
    }

    // Show or hide a widget, packing a previously hidden one into the
    // free place nearest the top-left corner.
    internal bool PlaceVisible(string id, bool visible) {
        DashboardWidgetState w = Find(id);
        if (w == null) return false;
        // Hiding always succeeds and keeps the slot.
        if (!visible) { w.Visible = false; return true; }
        // An already visible card stays where it is.
        if (w.Visible) return true;
        w.Visible = true;
        // Searching from the corner picks the free cell with the smallest row + col.
        w.Col = 0;
        w.Row = 0;
        if (!PlaceNearest(w)) {
            w.Visible = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Hides every card, then places the preset's cards without overlap checks, and lets Normalize
    /// move any card that collides with one earlier in definition order. A null, empty or unknown
    /// name takes the default branch.
    /// </summary>
    internal void ApplyPreset(string name) {
        string n = (name ?? "").Trim().ToLowerInvariant();
        foreach (DashboardWidgetState w in Widgets) w.Visible = false;
        if (n == "minimal") {
            Show("stream-status", DashboardWidgetSize.Medium, 0, 0);
            Show("platform-health", DashboardWidgetSize.Small, 6, 0);
            Show("now-playing", DashboardWidgetSize.Medium, 6, 2);
        } else if (n == "live-focused") {
            Show("stream-status", DashboardWidgetSize.Medium, 0, 0);
            Show("platform-health", DashboardWidgetSize.Small, 6, 0);
            Show("chat-activity", DashboardWidgetSize.Large, 0, 2);
            Show("now-playing", DashboardWidgetSize.Medium, 6, 2);
            Show("song-requests", DashboardWidgetSize.Small, 6, 4);
            Show("clip-activity", DashboardWidgetSize.Small, 9, 4);
        } else if (n == "setup-focused") {
            Show("platform-health", DashboardWidgetSize.Medium, 0, 0);
            Show("important-settings", DashboardWidgetSize.Large, 6, 0);
            Show("viewer-memory", DashboardWidgetSize.Medium, 0, 2);
            Show("stream-status", DashboardWidgetSize.Small, 6, 3);
            Show("song-requests", DashboardWidgetSize.Small, 9, 3);
        } else {
            // default
            List<string> saved = new List<string>(ImportantSettings ?? DefaultImportantSettings());
            CopyFrom(Default());
            ImportantSettings = saved;
            return;
        }
        Normalize();
    }

    /// <summary>
    /// An unknown id is ignored. The card is clamped onto the grid, but overlaps are left for
    /// Normalize.
    /// </summary>
    private void Show(string id, DashboardWidgetSize size, int col, int row) {
        DashboardWidgetState w = Find(id);
        if (w == null) return;
        w.Visible = true;
        w.Size = size;
        w.Col = col;
        w.Row = row;
        if (w.Col + w.Cols > GridCols) w.Col = Math.Max(0, GridCols - w.Cols);
        if (w.Row + w.Rows > GridRows) w.Row = Math.Max(0, GridRows - w.Rows);
    }

    /// <summary>
    /// Only visible pairs count, and only cards before index.
    /// </summary>
    private bool OverlapsBefore(DashboardWidgetState w, int index) {
        for (int i = 0; i < index; i++) {
            DashboardWidgetState other = Widgets[i];
            if (other.Visible && w.Visible && Overlap(w, other)) return true;
        }
        return false;
    }

    private bool OverlapsAny(DashboardWidgetState w) {
        foreach (DashboardWidgetState other in Widgets) {
            // The card itself and every hidden card are skipped, so a hidden card never reports an
            // overlap.
            if (ReferenceEquals(other, w) || !other.Visible || !w.Visible) continue;
            if (Overlap(w, other)) return true;
        }
        return false;
    }

    // Nearest free spot by Manhattan distance from the card's current cell.
    private bool PlaceNearest(DashboardWidgetState w) {
        // Tries cells in rings of growing Manhattan distance from the start cell. Within a ring,
        // rows go top to bottom, then columns left to right. From col 4, row 2, ring 1 tries
        // (4,1), (3,2), (5,2), (4,3). The farthest cell is 15 + 11 = 26 away, below the 28-ring
        // limit, so every cell is tried. The card is moved while searching and restored if nothing
        // fits.
        int cx = w.Col;
        int cy = w.Row;
        for (int ring = 0; ring < GridRows + GridCols; ring++) {
            for (int row = 0; row < GridRows; row++) {
                for (int col = 0; col < GridCols; col++) {
                    if (Math.Abs(row - cy) + Math.Abs(col - cx) != ring) continue;
                    w.Col = col;
                    w.Row = row;
                    // Skips cells where the card would hang off the grid.
                    if (w.Col + w.Cols > GridCols || w.Row + w.Rows > GridRows) continue;
                    if (!OverlapsAny(w)) return true;
                }
            }
        }
        w.Col = cx;
        w.Row = cy;
        return false;
    }

    private static bool Overlap(DashboardWidgetState a, DashboardWidgetState b) {
        // Rectangles are half-open, so cards that only touch don't overlap: a 6-wide card at col 0
        // and one at col 6 give 0 + 6 > 6, which is false.
        return a.Col < b.Col + b.Cols && a.Col + a.Cols > b.Col &&
            a.Row < b.Row + b.Rows && a.Row + a.Rows > b.Row;
    }

    private static int ToInt(object value, int fallback) {
        // Null or an unconvertible value gives the fallback.
        try { if (value != null) return Convert.ToInt32(value); } catch { }
        return fallback;
    }
}
