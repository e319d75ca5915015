/*
 * The per-user Subscription form (subscription-form.json): the typed licence key, kept protected by
 * the caller's protector (DPAPI for the current user), and the email address, kept as typed and
 * shown masked once saved. An empty key or email is left out of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class SubscriptionFormStore
{
    internal const string FileName = "subscription-form.json";

    /// <summary>The saved form's text, or "" when there is none or it cannot be read.</summary>
    internal static string Json(string folder)
    {
        try
        {
            string p = Path.Combine(folder ?? "", FileName);
            return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Writes the form in one replace. The email is kept when it looks like an address or is the
    /// already-accepted hidden one; savedHidden tells the page to show it masked. safeError names
    /// the failure without any of the values.
    /// </summary>
    internal static bool TrySave(string folder, string key, string email, bool emailHidden, Func<string, string> protect,
        out string savedEmail, out bool savedHidden, out string safeError)
    {
        savedEmail = ""; savedHidden = false; safeError = "";
        try
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            string k = (key ?? "").Trim();
            if (k.Length > 0) o["key"] = protect(k);
            string e = (email ?? "").Trim();
            if (e.Length > 0 && (emailHidden || e.IndexOf('@') > 0)) o["email"] = e;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, FileName), temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            if (o.ContainsKey("email")) { savedEmail = e; savedHidden = true; }
            return true;
        }
        catch (Exception ex) { safeError = "form_not_saved: " + ex.GetType().Name; return false; }
    }

    /// <summary>A key from setup stays in the box only while it could not be saved with the form.</summary>
    internal static string PendingKeyForDisplay(bool keyPersisted, string key)
    {
        return keyPersisted ? "" : (key ?? "");
    }
}
