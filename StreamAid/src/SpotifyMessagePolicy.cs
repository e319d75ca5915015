/*
 * Builds chat replies for queue confirmations and queue listings that fit per-platform length
 * limits. Titles are first cut by ShortTitle to a platform cap. If the whole reply is still too
 * long, the title is shortened again step by step until the reply fits or the title is dropped.
 * Limit turns an operator preference into the effective maximum, and Requester cleans viewer names
 * so placeholder names are never shown as mentions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal static class SpotifyMessagePolicy
{
    internal const int TwitchLimit = 200;
    internal const int TikTokLimit = 150;
    internal const int TwitchTitleCap = 45;
    internal const int TikTokTitleCap = 30;
    internal const int TikTokConfirmTitleCap = 80;

    internal static string Requester(string user)
    {
        // Strips surrounding spaces and any leading @ signs. Empty names and the placeholders
        // viewer and unknown, in any case, return "" so no mention is printed.
        string u = (user ?? "").Trim().TrimStart('@');
        if (u.Length == 0 || u.Equals("viewer", StringComparison.OrdinalIgnoreCase)
            || u.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return "";
        return u;
    }

    // Shortens a title to the cap at a word boundary where possible and marks
    // the cut with "...".
    internal static string ShortTitle(string title, int cap)
    {
        string t = (title ?? "").Trim();
        if (t.Length == 0) return "Unknown track";
        if (t.Length <= cap) return t;
        if (cap <= 3) return "";
        int budget = cap - 3;
        // The search for a space starts at the budget index and goes backwards. Example: "Hello
        // wonderful world" with cap 10 gives budget 7, finds the space at 5, and returns
        // "Hello...". With no earlier space the title is cut hard at the budget.
        int cut = t.LastIndexOf(' ', Math.Min(budget, t.Length - 1));
        if (cut < 1) cut = budget;
        string shortened = t.Substring(0, cut).TrimEnd(' ', ',', ';', ':', '-', '|');
        return shortened.Length == 0 ? "" : shortened + "...";
    }

    private static int Limit(bool fromTwitch, int preference)
    {
        int hard = fromTwitch ? TwitchLimit : TikTokLimit;
        // Only a positive preference below the hard limit narrows it. On Twitch a preference of
        // 180 gives 180, while 0 or 250 gives 200.
        return preference > 0 && preference < hard ? preference : hard;
    }

    internal static string AddedToQueue(int position, string user, string label, bool fromTwitch = true, int preference = 0)
    {
        string who = Requester(user);
        string head = fromTwitch
            ? "Added to queue at #" + position + (who.Length > 0 ? " for @" + who : "") + ": "
            : "Now playing soon: ";
        // Only TikTok replies carry the requester, as a trailing mention; Twitch puts it in the
        // head instead.
        string foot = fromTwitch || who.Length == 0 ? "" : " - requested by @" + who;
        string title = ShortTitle(label, fromTwitch ? TwitchTitleCap : TikTokConfirmTitleCap);
        int max = Limit(fromTwitch, preference);
        // The head and foot are never shortened, so if even an empty title does not fit, the reply
        // is returned over the limit.
        while (title.Length > 0 && (head + title + foot).Length > max)
        {
            // Removes the "..." and trailing punctuation before shortening again, so the marker is
            // not counted as title text on the next pass.
            string core = title.EndsWith("...", StringComparison.Ordinal)
                ? title.Substring(0, title.Length - 3).TrimEnd(' ', ',', ';', ':', '-', '|') : title;
            if (core.Length <= 3) { title = ""; break; }
            // Each pass asks for one character fewer than the bare title, so the title strictly
            // shrinks and the loop ends.
            title = ShortTitle(core, Math.Max(3, core.Length - 1));
        }
        return head + title + foot;
    }

    // Build the whole listing in one budget: shorten titles first, then stop at
    // a complete item and report how many more are hidden.
    internal static string QueueLine(IList<string> names, IList<string> users,
        bool fromTwitch, int preference)
    {
        int count = names == null ? 0 : names.Count;
        if (count == 0) return "Nothing queued.";
        int max = Limit(fromTwitch, preference);
        int want = fromTwitch ? 3 : 2, titleCap = fromTwitch ? TwitchTitleCap : TikTokTitleCap;
        StringBuilder line = new StringBuilder("Up next: ");
        int items = 0;
        // Lists at most three items on Twitch and two on TikTok, in queue order.
        for (int i = 0; i < count && items < want; i++)
        {
            string title = ShortTitle(names[i], titleCap);
            string who = Requester(users != null && i < users.Count ? users[i] : "");
            // Requester blanks placeholders, and this puts "unknown" back so every item shows a
            // requester.
            if (who.Length == 0) who = "unknown";
            string item = (i + 1).ToString(CultureInfo.InvariantCulture) + ") "
                + title + " - @" + who;
            string sep = items == 0 ? "" : ", ";
            int rem = count - i - 1;
            // Room is reserved for the hidden-count suffix as if every later item were left out,
            // so appending the suffix at the end cannot push the line past the limit.
            string tail = rem > 0 ? " ...and " + rem + " more" : "";
            while (line.Length + sep.Length + item.Length + tail.Length > max && title.Length > 0)
            {
                string core = title.EndsWith("...", StringComparison.Ordinal)
                    ? title.Substring(0, title.Length - 3).TrimEnd(' ', ',', ';', ':', '-', '|') : title;
                if (core.Length <= 3) { title = ""; break; }
                title = ShortTitle(core, Math.Max(3, core.Length - 1));
                item = (i + 1).ToString(CultureInfo.InvariantCulture) + ") "
                    + title + " - @" + who;
            }
            // The first item is always appended after shortening. A later item that still does not
            // fit ends the listing, and it is counted as hidden.
            if (items > 0 && line.Length + sep.Length + item.Length + tail.Length > max)
                break;
            line.Append(sep).Append(item);
            items++;
        }
        // Example: five queued titles on Twitch with three shown gives hidden = 2 and the suffix "
        // ...and 2 more".
        int hidden = count - items;
        if (hidden > 0) line.Append(" ...and ").Append(hidden).Append(" more");
        return line.ToString();
    }
}
