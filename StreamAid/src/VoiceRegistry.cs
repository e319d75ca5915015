/*
 * Collects the voices of every engine into one list of descriptors and routes Test and Speak
 * calls, by a voice's EngineId, to the engine that owns it. Every lookup builds that list again by
 * asking each engine, so newly installed voices appear without a cache to clear, at the cost of a
 * full listing on each call. Ids and labels are compared without regard to case, and the first
 * match in engine order wins, Windows voices before Piper ones. Neither engine returns audio from
 * Synthesize; both play the sound themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;

// One descriptor for every voice choice the user can make: the stored id, the label shown
// in the settings selector and the engine that owns it. DisplayForId / IdForDisplay convert
// between the label and the id in both directions.
internal sealed class VoiceDescriptor {
    // The id stored in the config file and referenced by voice routing rules.
    internal string Id;
    // The exact text shown in the settings selector.
    internal string Display;
    // Display-grouping hints.
    internal string Language;
    internal string Accent;
    // Which IVoiceEngine answers Test/Synthesize for this voice.
    internal string EngineId;
    // True when the voice has to be downloaded on demand before it can speak.
    internal bool NeedsDownload;
    // True when the voice needs an internet connection to speak.
    internal bool NeedsNetwork;
}

// Per-call options. New options get a field here, not a new parameter.
internal sealed class VoiceOptions {
    /// <summary>
    /// Passed unchanged to the Windows sample speaker and to the Piper store.
    /// </summary>
    internal int Rate;
    // 0 to 100.
    internal int Volume;
    // An output device fragment to match, or "default"/"".
    internal string Output = "";
    // Where downloaded voice models live. Empty for the Windows engine.
    internal string DataDir = "";
}

// Audio produced by a voice engine, with its format.
internal sealed class VoiceAudio : IDisposable {
    /// <summary>
    /// Owned by this object: Dispose closes it and sets the field to null, so a second Dispose does
    /// nothing.
    /// </summary>
    internal System.IO.Stream Audio;
    internal int SampleRate;
    internal int Channels;
    internal int BitsPerSample;
    internal bool IsCompleteWav;
    public void Dispose(){ try { if (Audio != null) Audio.Dispose(); } catch {} Audio = null; }
    internal string Error = "";
}

// All voice metadata lives here: registering a new voice means adding a descriptor in the
// owning engine's ListVoices, and nothing else changes.
internal static class VoiceRegistry {
    /// <summary>
    /// This fixed order decides which descriptor Find and IdForDisplay return when an id or label
    /// appears under both engines.
    /// </summary>
    private static readonly IVoiceEngine[] Engines = new IVoiceEngine[] {
        new WindowsVoiceEngine(),
        new PiperVoiceEngine()
    };

    internal static IList<VoiceDescriptor> All() {
        var list = new List<VoiceDescriptor>();
        foreach (IVoiceEngine e in Engines) list.AddRange(e.ListVoices());
        return list;
    }

    /// <summary>
    /// A null or empty id returns null without listing any engine.
    /// </summary>
    internal static VoiceDescriptor Find(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (VoiceDescriptor d in All())
            if (string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)) return d;
        return null;
    }

    internal static string DisplayForId(string id) {
        VoiceDescriptor d = Find(id);
        // An unknown or not-yet-installed voice stores and shows as its raw id, so a
        // config naming a Piper voice whose files are missing round-trips unchanged
        // instead of silently becoming something else.
        return d == null ? id : d.Display;
    }

    /// <summary>
    /// This is the reverse of DisplayForId, and null, empty or unmatched input comes back
    /// unchanged, so a raw id shown as its own label maps to itself. Example: the label "Windows:
    /// X" returns X.
    /// </summary>
    internal static string IdForDisplay(string display) {
        if (string.IsNullOrEmpty(display)) return display;
        foreach (VoiceDescriptor d in All())
            if (string.Equals(d.Display, display, StringComparison.OrdinalIgnoreCase)) return d.Id;
        return display;
    }

    // Routes a settings Test to the owning engine. Empty or unknown ids are reported
    // rather than guessed.
    internal static bool Test(string id, VoiceOptions options, out string error) {
        error = "";
        VoiceDescriptor d = Find(id);
        if (d == null) { error = "Unknown voice."; return false; }
        foreach (IVoiceEngine e in Engines)
            if (e.Id == d.EngineId) return e.Test(d, options);
        error = "No engine for this voice.";
        return false;
    }

    internal static bool Speak(string id, string text, VoiceOptions options, out string error) {
        error = "";
        VoiceDescriptor d = Find(id);
        if (d == null) { error = "Unknown voice."; return false; }
        foreach (IVoiceEngine e in Engines)
            if (e.Id == d.EngineId) return e.Speak(d, text, options) ? true : FailSpeak(out error);
        error = "No engine for this voice.";
        return false;
    }

    private static bool FailSpeak(out string error) { error = "Voice engine failed."; return false; }
}

internal sealed class WindowsVoiceEngine : IVoiceEngine {
    public string Id { get { return "windows"; } }
    public string DisplayName { get { return "Windows voices"; } }

    public IList<VoiceDescriptor> ListVoices() {
        var list = new List<VoiceDescriptor>();
        // Each installed Windows voice name is used both as the stored id and, after the "Windows:
        // " prefix, as the shown label.
        foreach (string name in ConfigEditor.InstalledVoices())
            list.Add(new VoiceDescriptor {
                Id = name, Display = "Windows: " + name,
                Language = "Windows", Accent = "System",
                EngineId = Id, NeedsDownload = false, NeedsNetwork = false
            });
        return list;
    }

    // Windows voices produce no audio bytes here.
    public bool Synthesize(VoiceDescriptor voice, string text, VoiceOptions options, out VoiceAudio audio) {
        audio = null;
        return false;
    }

    /// <summary>
    /// The sample call's outcome is not checked, so this always returns true.
    /// </summary>
    public bool Test(VoiceDescriptor voice, VoiceOptions options) {
        ConfigEditor.SpeakSample(voice.Id, options.Rate, options.Volume, options.Output);
        return true;
    }

    public bool Speak(VoiceDescriptor voice, string text, VoiceOptions options) {
        ConfigEditor.SpeakSample(voice.Id, options.Rate, options.Volume, options.Output, text);
        return true;
    }
}

internal sealed class PiperVoiceEngine : IVoiceEngine {
    public string Id { get { return "piper"; } }
    public string DisplayName { get { return "Piper (on-demand)"; } }

    public IList<VoiceDescriptor> ListVoices() {
        var list = new List<VoiceDescriptor>();
        foreach (var v in PiperVoiceCatalog.Voices) {
            // A catalog display already starting with "Piper - " loses that prefix before
            // the "Piper: " label is put in front.
            string name = v.Display.StartsWith("Piper - ", StringComparison.OrdinalIgnoreCase) ? v.Display.Substring(8) : v.Display;
            // The catalog Display is kept as the Id, so the config stores the catalog name, not
            // the "Piper: " label. Keys starting with en_GB are filed as English (UK) and UK;
            // every other key becomes English (US) and US.
            list.Add(new VoiceDescriptor {
                Id = v.Display,
                Display = "Piper: " + name,
                Language = v.Key.StartsWith("en_GB", StringComparison.OrdinalIgnoreCase) ? "English (UK)" : "English (US)",
                Accent = v.Key.StartsWith("en_GB", StringComparison.OrdinalIgnoreCase) ? "UK" : "US",
                EngineId = Id, NeedsDownload = true, NeedsNetwork = false
            });
        }
        return list;
    }

    // Neural voices play on this machine; no audio bytes are returned.
    public bool Synthesize(VoiceDescriptor voice, string text, VoiceOptions options, out VoiceAudio audio) {
        audio = null;
        return false;
    }

    public bool Test(VoiceDescriptor voice, VoiceOptions options) {
        // Speaks a fixed sentence and passes "default" as the output rather than options.Output,
        // returning TrySpeak's result.
        return PiperVoiceStore.TrySpeak(voice.Id, "Hi, this is how I will sound.", options.DataDir, options.Rate, "default");
    }

    public bool Speak(VoiceDescriptor voice, string text, VoiceOptions options) {
        return PiperVoiceStore.TrySpeak(voice.Id, text, options.DataDir, options.Rate, "default");
    }
}
