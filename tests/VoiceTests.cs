using System;
using System.IO;
using Xunit;

// The offline voice store's own checks before a voice may be launched.
public class PiperStoreTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "voice-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    [Fact]
    public void CachedModelThatFailsItsChecksumIsRefusedAndDropped()
    {
        PiperVoiceInfo v = PiperVoiceCatalog.Find("Piper - US English - Lessac (medium)");
        string model = PiperVoiceStore.ModelPath(dir, v);
        Directory.CreateDirectory(Path.GetDirectoryName(PiperVoiceStore.RuntimeExe(dir)));
        File.WriteAllText(PiperVoiceStore.RuntimeExe(dir), "runtime");
        Directory.CreateDirectory(Path.GetDirectoryName(model));
        File.WriteAllText(model, "not the published model");
        File.WriteAllText(model + ".json", "{}");

        string sha, failure; long cached;
        Assert.False(PiperVoiceStore.EnsureVoice(dir, v, null, () => false, true, out sha, out failure, out cached));
        Assert.Equal("Voice model checksum did not match.", failure);
        // Dropped, so the next download fetches it again instead of trusting it.
        Assert.False(File.Exists(model));
    }
}
