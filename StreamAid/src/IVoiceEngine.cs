/*
 * Declares the speech engine contract: ListVoices supplies the VoiceDescriptor values the other
 * members take, and Synthesize, Test and Speak each report success as a bool, with Synthesize
 * handing back audio through its out parameter.
 */
using System.Collections.Generic;

/// <summary>Contract for a TTS engine: lists its voices, synthesizes audio, plays a voice test
/// and speaks text.</summary>
internal interface IVoiceEngine {
    string Id { get; }
    string DisplayName { get; }
    /// <summary>Enumerate installed voices.</summary>
    IList<VoiceDescriptor> ListVoices();
    /// <summary>Synthesize text to audio. False = engine cannot produce audio.</summary>
    bool Synthesize(VoiceDescriptor voice, string text, VoiceOptions options, out VoiceAudio audio);
    /// <summary>Play a voice test with the given voice and options.</summary>
    bool Test(VoiceDescriptor voice, VoiceOptions options);
    /// <summary>Speak text aloud with the given voice and options.</summary>
    bool Speak(VoiceDescriptor voice, string text, VoiceOptions options);
}
