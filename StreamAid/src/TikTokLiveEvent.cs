/*
 * Holds one live event's kind, text fields and counts, with nullable sender flags, and turns them
 * into short log text. Signals lists only the flags the event actually reported, and Summary picks
 * a format for each kind around it.
 */
using System.Collections.Generic;

// One decoded TikTok live event, with whatever the event said about its sender.
internal sealed class TikTokLiveEvent
{
    internal string Kind = "";
    internal string User = "";
    internal string Handle = "";
    internal string Text = "";
    internal string GiftName = "";
    internal string Label = "";

    /// <summary>
    /// Which count is filled depends on Kind. Summary reads Count and Total for likes, Count for
    /// gifts and ViewerCount for room events.
    /// </summary>
    internal long Count;
    internal long Total;
    internal long ViewerCount;

    // Null means the event did not say.
    internal int? FollowStatus;
    internal bool? IsFollower;
    internal bool? IsModerator;
    internal bool? IsAdmin;
    internal bool? HasFansBadge;
    internal int? FansLevel;
    internal bool? HasAdminBadge;
    internal bool? HasTopGifterBadge;
    internal int? UserGrade;

    /// <summary>
    /// A null flag counts as not allowed, so an event that said nothing never passes these checks.
    /// </summary>
    internal bool FollowerAllowed { get { return IsFollower == true; } }
    internal bool ModeratorAllowed { get { return IsModerator == true; } }
    internal bool AdminAllowed { get { return IsAdmin == true; } }
    internal bool FanClubAllowed { get { return HasFansBadge == true; } }

    internal string Signals()
    {
        List<string> parts = new List<string>();
        if (IsFollower == true) parts.Add("follower");
        if (IsFollower == false) parts.Add("not-follower");
        if (IsModerator == true) parts.Add("moderator");
        if (IsAdmin == true) parts.Add("admin");
        // Example: a follower with a fans badge of unknown level and grade 12 gives
        // "follower,fans=?,grade=12".
        if (HasFansBadge == true) parts.Add("fans=" + (FansLevel.HasValue ? FansLevel.Value.ToString() : "?"));
        if (HasAdminBadge == true) parts.Add("admin-badge");
        if (HasTopGifterBadge == true) parts.Add("top-gifter");
        if (UserGrade.HasValue) parts.Add("grade=" + UserGrade.Value);
        return string.Join(",", parts.ToArray());
    }

    internal string Summary()
    {
        string signals = Signals();
        if (Kind == "chat") return "chat" + (signals.Length > 0 ? " [" + signals + "]" : "");
        if (Kind == "like") return "like +" + Count + " (total " + Total + ")";
        if (Kind == "gift")
        {
            string name = (GiftName ?? "").Trim();
            // Example: a gift named Rose with Count 3 gives "gift Rose x3", and a blank name gives
            // "gift x3".
            return "gift" + (name.Length > 0 ? " " + name : "") + " x" + Count;
        }
        if (Kind == "member") return "member";
        if (Kind == "social")
        {
            string label = (Label ?? "").Trim();
            return label.Length > 0 ? "social " + label : "social";
        }
        if (Kind == "room") return "room " + ViewerCount + " viewers";
        if (Kind == "other") return "other";
        // Kind is matched exactly and case-sensitively, so any other spelling lands here.
        return "unknown";
    }
}
