using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Rules of the window's own parts: the single-instance lock and the trigger wording in the
// window's labels.
public class WindowTests
{
    [Fact]
    public void SecondLockInTheSameAccountIsNotFirst()
    {
        bool first, second = true;
        using (Mutex a = InstanceLock.Create(out first))
        {
            Thread other = new Thread(() => { using (InstanceLock.Create(out second)) { } });
            other.Start();
            other.Join();
            a.ReleaseMutex();
        }
        Assert.True(first);
        Assert.False(second);
    }

    [Fact]
    public void TypedTriggerReplacesTheWordingInLabelsOnce()
    {
        string dir = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "bot_config.json"), "{}");
        bool uiTest = ConfigEditor.UiTest;
        string configPath = ConfigEditor.BotConfigPath;
        ConfigEditor.UiTest = true;
        ConfigEditor.BotConfigPath = Path.Combine(dir, "bot_config.json");
        try
        {
            using (ConfigEditor editor = new ConfigEditor())
            {
                TextBox box = (TextBox)typeof(ConfigEditor).GetField("txtTriggerCommand", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
                // Typed a letter at a time, each trigger extends the one before it.
                foreach (string typed in new[] { "!g", "!ge", "!gec" }) box.Text = typed;
                string all = LabelText(editor);
                Assert.Contains("!gec", all);
                Assert.DoesNotContain("!gecc", all);
                Assert.DoesNotContain("!gee", all);
            }
        }
        finally
        {
            TriggerCommand.Reset();
            ConfigEditor.UiTest = uiTest;
            ConfigEditor.BotConfigPath = configPath;
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    static string LabelText(Control parent)
    {
        string text = "";
        foreach (Control c in parent.Controls)
        {
            if (c is Label) text += c.Text + "\n";
            text += LabelText(c);
        }
        return text;
    }
}
