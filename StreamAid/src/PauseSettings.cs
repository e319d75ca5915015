/*
 * Loads the JSON settings file into a dictionary, extracts the paused flag, and writes the
 * dictionary back. Optional delegate hooks can replace the file reads and writes. Read reports
 * Missing, Unreadable or Ok, and Value turns that result into the paused state to use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Reads and writes Stream Aid's settings file, including the paused flag.</summary>
internal static class PauseSettings
{
    /// <summary>Optional file reader/writer overrides. When null, the built-in file reads and writes are used.</summary>
    internal static Func<string, string> ReadText = null;
    internal static Action<string, string> WriteText = null;

    /// <summary>
    /// settings and paused get their defaults first, so every failure path leaves an empty
    /// dictionary and false. A paused value that Convert.ToBoolean rejects, such as "maybe", makes
    /// the read Unreadable.
    /// </summary>
    internal static SettingsRead Read(string path, out Dictionary<string, object> settings, out bool paused)
    {
        settings = new Dictionary<string, object>();
        paused = false;
        string text;
        try
        {
            text = ReadText != null ? ReadText(path) : File.ReadAllText(path);
        }
        catch (FileNotFoundException)
        {
            return SettingsRead.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return SettingsRead.Missing;
        }
        catch
        {
            return SettingsRead.Unreadable;
        }

        Dictionary<string, object> parsed;
        try
        {
            parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }
        catch
        {
            return SettingsRead.Unreadable;
        }
        // A file containing only JSON null deserializes to null and is treated as unreadable.
        if (parsed == null) return SettingsRead.Unreadable;

        settings = parsed;
        if (!parsed.ContainsKey("tiktokPaused")) return SettingsRead.Ok;
        try
        {
            paused = Convert.ToBoolean(parsed["tiktokPaused"]);
        }
        catch
        {
            return SettingsRead.Unreadable;
        }
        return SettingsRead.Ok;
    }

    internal static bool Write(string path, Dictionary<string, object> settings)
    {
        try
        {
            string text = new JavaScriptSerializer().Serialize(settings);
            if (WriteText != null) WriteText(path, text);
            else File.WriteAllText(path, text, new UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A known value always wins. Otherwise an unreadable file counts as paused, a missing file as
    /// not paused, and an Ok read uses the stored flag. For example, (null, Unreadable, false)
    /// gives true.
    /// </summary>
    internal static bool Value(bool? known, SettingsRead read, bool stored)
    {
        if (known.HasValue) return known.Value;
        if (read == SettingsRead.Unreadable) return true;
        if (read == SettingsRead.Missing) return false;
        return stored;
    }
}
