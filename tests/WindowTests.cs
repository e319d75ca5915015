using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Rules of the window's own parts: the single-instance lock, the slider's value rules and the
// trigger wording in the window's labels.
public class WindowTests
{
    [Fact]
    public void SecondLockInTheSameAccountIsNotFirst()
    {
        string sid = InstanceLock.UserSid();
        Assert.False(string.IsNullOrEmpty(sid));
        // The SID goes into mutex and pipe names, so it must hold no path separators.
        Assert.DoesNotContain("\\", sid);
        Assert.DoesNotContain("/", sid);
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
    public void SliderKeepsValueInRangeAndReportsOnlyRealChanges()
    {
        using (FlatSlider s = new FlatSlider { Minimum = -5, Maximum = 5, Value = 0 })
        {
            int changes = 0;
            s.ValueChanged += delegate { changes++; };
            s.Value = 9;
            Assert.Equal(5, s.Value);
            s.Value = 7;          // clamps to the same 5: no event
            Assert.Equal(1, changes);
            s.Maximum = 2;        // a lower maximum pulls the value down with it
            Assert.Equal(2, s.Value);
            s.Minimum = 4;        // a minimum above the maximum lifts both
            Assert.Equal(4, s.Maximum);
            Assert.Equal(4, s.Value);
            Assert.Equal(3, changes);
        }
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
