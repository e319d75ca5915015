// What the TikTok readiness card shows, derived from the engine's state.
internal static class TikTokCardPolicy
{
    internal enum Tone { Neutral, Good, Bad, Amber }

    /// <summary>
    /// Example: signed in and live, working but with sendable false, gives "Replies off" in amber
    /// with a matching notice.
    /// </summary>
    internal static Card Compute(bool loggedIn, bool notLive, bool paused, bool live,
        bool working, bool retrying, bool sendable, string lastProblem)
    {
        Card c = new Card();
        // The branches are checked in order and the first match wins, so not signed in outranks
        // not live, paused and every connection state.
        if (!loggedIn)
        {
            c.Headline = "Not signed in"; c.Value = "Press Log in to TikTok"; c.Tone = Tone.Bad;
            c.Notice = "Not signed in. Press Log in to TikTok."; c.NoticeTone = Tone.Bad;
        }
        else if (notLive)
        {
            // Signed in but the TikTok being watched is not on air. This is not a
            // failure.
            c.Headline = "Not live yet"; c.Value = "Replies start when live"; c.Tone = Tone.Neutral;
            c.Notice = "Not live yet. Replies start by themselves when your TikTok live begins."; c.NoticeTone = Tone.Neutral;
        }
        else if (paused)
        {
            c.Headline = "Paused"; c.Value = "Press Resume TikTok"; c.Tone = Tone.Amber;
            c.Notice = "TikTok is paused. Press Resume TikTok."; c.NoticeTone = Tone.Amber;
        }
        else if (live && !working && !retrying)
        {
            // Sets no notice, so the card shows no note line here unless lastProblem fills it
            // below.
            c.Headline = "Cannot connect"; c.Value = "Check the TikTok log"; c.Tone = Tone.Bad;
        }
        else if (working && sendable)
        {
            // Replies on AND the reply account can send.
            c.Headline = "Replies on."; c.Value = "Reading live"; c.Tone = Tone.Good;
        }
        else if (working)
        {
            c.Headline = "Replies off"; c.Value = "Turn them on here"; c.Tone = Tone.Amber;
            c.Notice = "Replies are off. Turn them on here."; c.NoticeTone = Tone.Amber;
        }
        else
        {
            // Reached when signed in, not paused and not working, but either not on air or still
            // retrying. It reads the same as the not-live branch.
            c.Headline = "Not live yet"; c.Value = "Replies start when live"; c.Tone = Tone.Neutral;
            c.Notice = "Not live yet. Replies start by themselves when your TikTok live begins.";
            c.NoticeTone = Tone.Neutral;
        }

        // Shown only while on air, where it describes a problem that is current now.
        if (live && loggedIn && !string.IsNullOrEmpty(lastProblem))
        {
            // Replaces whatever notice a branch set, including the paused one when paused and live
            // are both true.
            c.Notice = lastProblem;
            c.NoticeTone = Tone.Bad;
        }
        return c;
    }

    /// <summary>
    /// Plain mutable fields; Compute fills a fresh instance on each call.
    /// </summary>
    internal sealed class Card
    {
        public string Headline = "";
        public string Value = "";
        public Tone Tone = Tone.Neutral;
        // An optional context note; empty means the card shows no note line.
        public string Notice = "";
        public Tone NoticeTone = Tone.Neutral;
    }
}
