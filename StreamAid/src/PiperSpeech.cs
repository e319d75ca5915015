/*
 * Plays text through a downloaded Piper voice named by its model path (the path that
 * PiperVoiceStore.LaunchPath let through) and says why when nothing was played.
 */
using System;

internal static class PiperSpeech
{
    /// <summary>Returns "" when the text was played, otherwise the failure text.</summary>
    internal static string Speak(string dataDir, string model, string text, int rate, string slot)
    {
        foreach (PiperVoiceInfo v in PiperVoiceCatalog.Voices) {
            if (!string.Equals(PiperVoiceStore.ModelPath(dataDir, v), model, StringComparison.OrdinalIgnoreCase)) continue;
            if (PiperVoiceStore.TrySpeak(v.Display, text, dataDir, rate, slot)) return "";
            return PiperVoiceStore.LastStreamError.Length > 0 ? PiperVoiceStore.LastStreamError : "Piper played no audio.";
        }
        return "No Piper voice uses " + model + ".";
    }
}
