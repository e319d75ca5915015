/*
 * Lists the downloadable offline text-to-speech voices and the speech runtime archive they need,
 * and looks voices up by the name shown to the user. V builds each entry once from a key, a label,
 * a relative model path, expected sizes, a checksum and a license, and derives both download
 * addresses from these. Find and IsPiper compare only against Display, so passing a key or a model
 * path to them finds nothing.
 */
using System;

/// <summary>
/// Describes one voice: model and config download addresses with their expected byte sizes, the
/// model's MD5 hex digest, and a license note.
/// </summary>
internal sealed class PiperVoiceInfo {
    internal string Key;
    internal string Display;
    internal string ModelPath;
    internal string ModelUrl;
    internal string JsonUrl;
    internal long ModelSize;
    internal string ModelMd5;
    internal long JsonSize;
    internal string License;
}
internal static class PiperVoiceCatalog {
    internal const string RuntimeUrl = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";
    /// <summary>
    /// Expected size in bytes and SHA-256 hex digest of the runtime archive.
    /// </summary>
    internal const long RuntimeSize = 22477236L;
    internal const string RuntimeSha256 = "F3C58906402B24F3A96D92145F58ACBA6D86C9B5DB896D207F78DC80811EFCEA";
    /// <summary>
    /// Array order is list order, and Find returns the first entry whose Display matches.
    /// </summary>
    internal static readonly PiperVoiceInfo[] Voices = {
        V("en_US-lessac-medium", "US English - Lessac (medium)", "en/en_US/lessac/medium/en_US-lessac-medium.onnx", 63201294L, "2fc642b535197b6305c7c8f92dc8b24f", 4885L, "Blizzard 2013 / see model card"),
        V("en_US-amy-medium", "US English - Amy (medium)", "en/en_US/amy/medium/en_US-amy-medium.onnx", 63201294L, "778d28aeb95fcdf8a882344d9df142fc", 4882L, "See model card"),
        V("en_US-hfc_female-medium", "US English - HFC Female (medium)", "en/en_US/hfc_female/medium/en_US-hfc_female-medium.onnx", 63201294L, "7abec91f1d6e19e913fbc4a333f62787", 5033L, "CC BY-NC-SA 4.0"),
        V("en_US-ryan-high", "US English - Ryan (high)", "en/en_US/ryan/high/en_US-ryan-high.onnx", 120786792L, "5d879a17bddf5007f76655b445ba78b4", 4166L, "CC BY-NC-SA 4.0"),
        V("en_GB-alan-medium", "UK English - Alan (medium)", "en/en_GB/alan/medium/en_GB-alan-medium.onnx", 63201294L, "8f6b35eeb8ef6269021c6cb6d2414c9b", 4888L, "See model card"),
        V("en_GB-jenny_dioco-medium", "UK English - Jenny (medium)", "en/en_GB/jenny_dioco/medium/en_GB-jenny_dioco-medium.onnx", 63201294L, "d08f2f7edf0c858275a7eca74ff2a9e4", 4895L, "See model card"),
        V("en_GB-cori-high", "UK English - Cori (high)", "en/en_GB/cori/high/en_GB-cori-high.onnx", 114219352L, "3474a80133d9a03e6870d2ac42c18806", 4963L, "Public domain / LibriVox"),
        V("en_US-sam-medium", "US English - Sam (medium)", "en/en_US/sam/medium/en_US-sam-medium.onnx", 62950044L, "57efcb38a3d0510051f9f55c517ccb76", 5040L, "Apache-2.0")
    };
    static PiperVoiceInfo V(string key, string label, string modelPath, long size, string md5, long jsonSize, string license) {
        // Model and config share one base, and the config address is the model address with
        // ".json" added, so "a/b.onnx" gives "a/b.onnx.json".
        string baseUrl = "https://huggingface.co/rhasspy/piper-voices/resolve/main/" + modelPath;
        return new PiperVoiceInfo {
            Key = key,
            Display = "Piper - " + label,
            ModelPath = modelPath,
            ModelUrl = baseUrl + "?download=true",
            JsonUrl = baseUrl + ".json?download=true",
            ModelSize = size,
            ModelMd5 = md5,
            JsonSize = jsonSize,
            License = license
        };
    }
    internal static PiperVoiceInfo Find(string display) {
        // Null or empty input gives null; otherwise Find does an exact, case-insensitive match on
        // Display and returns null when none matches.
        if (string.IsNullOrEmpty(display)) return null;
        foreach (PiperVoiceInfo voice in Voices) {
            if (string.Equals(voice.Display, display, StringComparison.OrdinalIgnoreCase)) return voice;
        }
        return null;
    }
    internal static bool IsPiper(string display) {
        return Find(display) != null;
    }
}
