/*
 * These xUnit tests check InstanceLock and two behaviours of ConfigEditor. The editor tests run
 * through WithEditor, which points the static BotConfigPath at a fresh temporary folder holding an
 * empty JSON object, sets UiTest, and restores both statics and resets TriggerCommand afterwards.
 * Private controls and UseAskedQuestionFor are reached by reflection by name, so renaming them
 * breaks these tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Rules of the window's own parts: the single-instance lock, the trigger wording in the
// window's labels and the answer editor on the Questions tab.
public class WindowTests
{
    [Fact]
    public void SecondLockInTheSameAccountIsNotFirst()
    {
        // second starts as true, so the assertion only passes if the other thread's Create really
        // writes false.
        bool first, second = true;
        using (Mutex a = InstanceLock.Create(out first))
        {
            // A separate thread is needed because a Mutex is reentrant for the thread that owns
            // it.
            Thread other = new Thread(() => { using (InstanceLock.Create(out second)) { } });
            other.Start();
            other.Join();
            // ReleaseMutex must run on the owning thread before the using block disposes the
            // mutex.
            a.ReleaseMutex();
        }
        Assert.True(first);
        Assert.False(second);
    }

    [Fact]
    public void TypedTriggerReplacesTheWordingInLabelsOnce()
    {
        WithEditor(editor =>
        {
            TextBox box = (TextBox)Field(editor, "txtTriggerCommand");
            // Typed a letter at a time, each trigger extends the one before it.
            foreach (string typed in new[] { "!g", "!ge", "!gec" }) box.Text = typed;
            string all = LabelText(editor);
            Assert.Contains("!gec", all);
            Assert.DoesNotContain("!gecc", all);
            Assert.DoesNotContain("!gee", all);
        });
    }

    [Fact]
    public void WritingAnAnswerToAnAskedQuestionOpensTheEditorOnTheAnswersPage()
    {
        WithEditor(editor =>
        {
            TabPage answers = (TabPage)Field(editor, "questionsAnswersTab");
            TabControl pages = (TabControl)answers.Parent;
            // The page switch is raised once the page strip has its window.
            IntPtr handle = pages.Handle;
            pages.SelectedIndex = 1;
            typeof(ConfigEditor).GetMethod("UseAskedQuestionFor", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(editor, new object[] { "what game is this?" });
            Assert.Same(answers, pages.SelectedTab);
            Assert.True(answers.Contains((TextBox)Field(editor, "txtNewA")));
            Assert.Equal("what game is this?", ((TextBox)Field(editor, "txtNewQ")).Text);
        });
    }

    static object Field(ConfigEditor editor, string name)
    {
        // A wrong field name makes GetField return null, and the call then throws.
        return typeof(ConfigEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
    }

    static void WithEditor(Action<ConfigEditor> check)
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
            using (ConfigEditor editor = new ConfigEditor()) check(editor);
        }
        finally
        {
            TriggerCommand.Reset();
            ConfigEditor.UiTest = uiTest;
            ConfigEditor.BotConfigPath = configPath;
            // A failed cleanup is ignored so that it cannot hide the test result.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    static string LabelText(Control parent)
    {
        string text = "";
        foreach (Control c in parent.Controls)
        {
            if (c is Label) text += c.Text + "\n";
            // The recursion gathers labels nested in panels and tab pages, depth first, one per
            // line.
            text += LabelText(c);
        }
        return text;
    }
}
