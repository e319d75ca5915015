/*
 * The release channel this build was published on, and the check that a version answer belongs
 * to it. An answer that names no channel predates channels and applies to every build.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal static class ReleaseChannel
{
    internal const string Current = "stable";

    // The "channel" field of a version answer, or "" when it has none or cannot be read.
    internal static string FromJson(string json)
    {
        try
        {
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? "");
            object v;
            if (root != null && root.TryGetValue("channel", out v) && v is string) return ((string)v).Trim();
        }
        catch { }
        return "";
    }

    internal static bool IsMatchOrLegacyNone(string channel)
    {
        channel = (channel ?? "").Trim();
        return channel.Length == 0 || String.Equals(channel, Current, StringComparison.OrdinalIgnoreCase);
    }
}
