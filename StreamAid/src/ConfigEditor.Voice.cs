/*
 * Voice page members: the last voice test asked for, SAPI's rate and volume ranges, and saving a
 * Piper voice once its test download is ready.
 */
using System;

partial class ConfigEditor
{
    // "answers:<voice>" or "viewer:<voice>", set when a Test button is pressed.
    internal string LastVoiceTest = "";

    // SAPI takes a rate of -10..10 and a volume of 0..100.
    internal static int ClampRate(int rate) { return Math.Max(-10, Math.Min(10, rate)); }
    internal static int ClampVolume(int volume) { return Math.Max(0, Math.Min(100, volume)); }

    // The tested voice becomes the saved answer or viewer voice, in the folder the download used.
    private static void SavePiperChoice(string dataFolder, PiperVoiceInfo pv, bool forViewer)
    {
        if (forViewer) WriteViewerVoiceFile(dataFolder, pv.Display); else WriteVoiceFile(dataFolder, pv.Display);
    }
}
