/*
 * The types AskBot takes and returns: the Twitch and TikTok viewer details a live question
 * carries into the engine's args, and the answer (reply, warnings, error, time) it hands back.
 */
using System;

internal partial class ConfigEditor
{
    internal sealed class BotAnswer
    {
        internal string Reply = "";
        /// <summary>The warning and error lines logged while answering.</summary>
        internal string Raw = "";
        internal string Error = "";
        internal int Ms;
        /// <summary>The message was a viewer read-aloud line; nothing goes to chat.</summary>
        internal bool Silent;
        internal bool Ok { get { return string.IsNullOrEmpty(Error) && !string.IsNullOrEmpty(Reply); } }
    }

    internal sealed class TwitchViewer
    {
        internal string Name = "";
        internal string Id = "";
        internal string MessageId = "";
        internal bool Broadcaster, Moderator, Subscriber, Vip, FollowUp;
        /// <summary>Asks Helix whether a viewer id follows: "yes", "no", "scope" or "error".</summary>
        internal Func<string, string> FollowerCheck;
    }

    internal sealed class TikTokViewer
    {
        internal string Handle = "";
        internal string MessageId = "";
        internal bool Broadcaster, EventReaderActive, Lagging, FollowUp;
        // Null means the event did not say.
        internal bool? IsFollower, IsModerator, IsAdmin, HasFansBadge, HasAdminBadge, HasTopGifterBadge;
        internal int? FollowStatus, FansLevel, UserGrade;
    }
}
