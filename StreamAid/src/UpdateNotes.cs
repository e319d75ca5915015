/*
 * Turns a list of release notes into one display string covering every version newer than the
 * installed one, newest first. Each section is headed by its version, and the whole text is
 * limited by section count and by length. Cumulative filters, de-duplicates, sorts and joins the
 * entries, while HasNewer only answers whether any newer entry exists, without needing note text.
 */
using System;
using System.Collections.Generic;
using System.Text;

// What-is-this-update notes. An updater can skip versions, so the note shown has to
// cover the whole jump: every release newer than this computer's version, newest
// first. This class only decides what to show and in what order.

internal sealed class UpdateNote
{
    internal string Version = "";
    internal string Notes = "";
}

internal static class UpdateNotes
{
    // Newest N versions, then one line counting the rest.
    internal const int MaxVersions = 5;

    // Character cap on the joined text; past the first section, it is only ever cut
    // at a version boundary.
    internal const int MaxDisplayChars = 2000;

    // Builds the display text for an update from localVersion up to the newest release
    // on record: history entries for versions newer than localVersion, newest first,
    // each heading its own text, capped. Falls back to latestNotes alone when there is
    // no history, no local version, or no newer entry with text.
    internal static string Cumulative(string localVersion, List<UpdateNote> history, string latestNotes)
    {
        var latest = (latestNotes ?? "").Trim();
        if (history == null || history.Count == 0) return latest;
        if (!UpdatePolicy.IsVersionString(localVersion)) return latest;

        var versions = new List<UpdateNote>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in history)
        {
            if (entry == null) continue;
            var version = (entry.Version ?? "").Trim();
            if (!UpdatePolicy.IsVersionString(version)) continue;
            // Newer than this computer only: the gap between what is installed and
            // what this update delivers. Equal is what is running; older is gone.
            if (UpdatePolicy.Compare(version, localVersion) <= 0) continue;
            // The first entry for a version wins even when its notes are empty, so a later
            // duplicate that has text is not shown.
            if (!seen.Add(version)) continue; // once per version is enough
            var text = (entry.Notes ?? "").Trim();
            if (text.Length == 0) continue;

            versions.Add(new UpdateNote
            {
                Version = version,
                Notes = WithHeading(text, version)
            });
        }
        if (versions.Count == 0) return latest;

        // Sorts descending by version, so 1.0.6 and 1.0.7 become 1.0.7, 1.0.6. Versions are unique
        // by now, so ties never arise.
        versions.Sort(delegate(UpdateNote a, UpdateNote b)
        {
            return UpdatePolicy.Compare(b.Version, a.Version);
        });

        var sb = new StringBuilder();
        int shown = 0;
        for (int i = 0; i < versions.Count; i++)
        {
            if (shown >= MaxVersions) break;
            var text = versions[i].Notes;
            int added = text.Length + (sb.Length > 0 ? 4 : 0); // 4 = the blank line between sections
            // A later section is added only whole. With 1900 characters already joined, a
            // 120-character section needs 124 and is refused, which ends the loop.
            if (sb.Length > 0 && sb.Length + added > MaxDisplayChars) break;
            // Only the first section is ever shortened, to 1997 characters plus "...", so the
            // result always has some text.
            if (sb.Length == 0 && text.Length > MaxDisplayChars)
                text = text.Substring(0, MaxDisplayChars - 3).TrimEnd() + "...";
            if (sb.Length > 0) sb.Append("\r\n\r\n");
            sb.Append(text);
            shown++;
        }

        // rest counts versions cut by either the section limit or the length limit. The closing
        // line can take the text a little past MaxDisplayChars.
        int rest = versions.Count - shown;
        if (rest > 0)
        {
            if (sb.Length > 0) sb.Append("\r\n\r\n");
            sb.Append("and ").Append(rest).Append(rest == 1 ? " earlier update" : " earlier updates");
        }
        return sb.ToString().Trim();
    }

    // Put the version on its own line when the text does not already start with it.
    private static string WithHeading(string text, string version)
    {
        var heading = "Stream Aid " + version;
        if (text.StartsWith(heading, StringComparison.OrdinalIgnoreCase)) return text;
        return heading + "\r\n" + text;
    }

    // True when ANY entry in the history is newer than localVersion.
    internal static bool HasNewer(string localVersion, List<UpdateNote> history)
    {
        if (history == null || !UpdatePolicy.IsVersionString(localVersion)) return false;
        foreach (var entry in history)
        {
            // entry.Version is tested as stored, without the trimming Cumulative applies, and
            // notes do not need text here.
            if (entry == null || !UpdatePolicy.IsVersionString(entry.Version)) continue;
            if (UpdatePolicy.Compare(entry.Version, localVersion) > 0) return true;
        }
        return false;
    }
}
