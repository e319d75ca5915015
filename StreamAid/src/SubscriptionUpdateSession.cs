/*
 * One locked change of the saved licence state (subscription.json) of a data folder. TryOpen takes
 * the folder's lock (a lock file held open without sharing, plus an in-process set), reads the
 * state and refuses a file it cannot read, so a bad file is never overwritten. EnsureIdentity binds
 * the state to a licence server and gives it a device id; Save writes the state back in one
 * replace. Errors are short codes that the page turns into text (state_busy, state_unreadable,
 * state_stale, state_unavailable, state_disposed).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal sealed class SubscriptionUpdateSession : IDisposable
{
    static readonly HashSet<string> openFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    FileStream lockFile;
    string savedText;
    bool disposed;

    internal string Folder { get; private set; }
    internal SubscriptionClient.State State { get; private set; }
    /// <summary>True when the folder had no saved state when the session opened.</summary>
    internal bool InitiallyMissing { get; private set; }

    SubscriptionUpdateSession() { }

    internal static bool TryOpen(string folder, out SubscriptionUpdateSession session, out string error)
    {
        session = null; error = "";
        string full;
        try
        {
            full = Path.GetFullPath(Environment.ExpandEnvironmentVariables((folder ?? "").Trim()));
            Directory.CreateDirectory(full);
        }
        catch { error = "state_unavailable"; return false; }
        lock (openFolders) if (!openFolders.Add(full)) { error = "state_busy"; return false; }
        FileStream lk = null;
        try
        {
            try { lk = new FileStream(Path.Combine(full, "subscription.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { error = "state_busy"; throw; }
            string path = SubscriptionClient.StatePath(full);
            bool missing = !File.Exists(path);
            string text = missing ? "" : File.ReadAllText(path, Encoding.UTF8);
            SubscriptionClient.State state;
            try { state = missing ? new SubscriptionClient.State() : SubscriptionClient.FromJson(text); }
            catch { error = "state_unreadable"; throw; }
            session = new SubscriptionUpdateSession { Folder = full, State = state, InitiallyMissing = missing, savedText = text, lockFile = lk };
            return true;
        }
        catch
        {
            if (error.Length == 0) error = "state_unavailable";
            if (lk != null) lk.Dispose();
            lock (openFolders) openFolders.Remove(full);
            return false;
        }
    }

    /// <summary>True when the file on disk is no longer what this session read or last wrote.</summary>
    internal bool StateChangedSinceRequest
    {
        get
        {
            try
            {
                string path = SubscriptionClient.StatePath(Folder);
                return (File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "") != savedText;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Binds the state to backendUrl and gives it a device id. A state that holds a licence from
    /// another server is not rebound.
    /// </summary>
    internal bool EnsureIdentity(string backendUrl, out string error)
    {
        error = "";
        if (disposed) { error = "state_disposed"; return false; }
        string url = (backendUrl ?? "").Trim().TrimEnd('/');
        if (!SubscriptionClient.ValidUrl(url)) { error = "state_unavailable"; return false; }
        string bound = (State.BackendUrl ?? "").Trim().TrimEnd('/');
        if (SubscriptionClient.HasToken(State) && bound.Length > 0 && !string.Equals(bound, url, StringComparison.OrdinalIgnoreCase))
        {
            error = "state_stale"; return false;
        }
        State.BackendUrl = url;
        if (string.IsNullOrEmpty(State.DeviceId)) State.DeviceId = Guid.NewGuid().ToString("N");
        return true;
    }

    internal bool Save(out string error)
    {
        error = "";
        if (disposed) { error = "state_disposed"; return false; }
        try
        {
            string path = SubscriptionClient.StatePath(Folder);
            string text = SubscriptionClient.ToJson(State);
            string temp = path + ".tmp";
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            savedText = text;
            return true;
        }
        catch { error = "state_unavailable"; return false; }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { lockFile.Dispose(); } catch { }
        lock (openFolders) openFolders.Remove(Folder);
    }
}
