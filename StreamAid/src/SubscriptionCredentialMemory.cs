/*
 * Keeps the saved Subscription form as it was while a newly activated key is written over it, and
 * puts it back if the write leaves a file that no longer reads as a form.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal static class SubscriptionCredentialMemory
{
    static readonly object gate = new object();
    static string path;
    static byte[] before;

    internal static void BeginActiveSave(string formPath)
    {
        lock (gate)
        {
            path = formPath;
            try { before = File.Exists(formPath) ? File.ReadAllBytes(formPath) : null; } catch { before = null; }
        }
    }

    internal static void FinishActiveSave()
    {
        lock (gate)
        {
            try
            {
                if (path != null && File.Exists(path) && before != null)
                {
                    bool readable;
                    try { readable = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) != null; }
                    catch { readable = false; }
                    if (!readable) File.WriteAllBytes(path, before);
                }
            }
            catch { }
            path = null; before = null;
        }
    }
}
