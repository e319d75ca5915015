/*
 * The single-instance lock: one named mutex per Windows account (Global\, so a copy in another
 * session of the same account is seen too). Create takes the lock and says whether this process is
 * the first; the caller keeps the mutex for its whole life and releases it on exit. UserSid names
 * the account in the lock, the clip pipe and the update lock. Where the platform cannot give a SID
 * (Mono throws NotImplementedException for WindowsIdentity.User), the user name stands in so the
 * names stay per account.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Threading;

internal static class InstanceLock {
    internal static Mutex Create(out bool firstInstance) {
        return new Mutex(true, @"Global\StreamAid-" + UserSid(), out firstInstance);
    }

    internal static string UserSid() {
        try {
            using (WindowsIdentity me = WindowsIdentity.GetCurrent()) {
                if (me.User != null) return me.User.Value;
            }
        } catch (NotImplementedException) {
        } catch (PlatformNotSupportedException) {
        }
        // Only characters that are safe in mutex and pipe names.
        StringBuilder name = new StringBuilder("user-");
        foreach (char c in Environment.UserName ?? "") name.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return name.ToString();
    }
}
