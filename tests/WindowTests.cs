using System;
using System.Threading;
using Xunit;

// Rules of the window's own parts: the single-instance lock and the slider's value rules.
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
}
