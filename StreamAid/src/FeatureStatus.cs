/*
 * Holds one feature's level, text and optional action, and filters a list down to the rows that
 * are not OK.
 */
using System.Collections.Generic;

// One row of the shared status model.
internal sealed class FeatureStatus {
    // Name and Text are aliases of Feature and Message.
    internal int Level;
    internal System.Action Action;

    internal string Name {
        get { return Feature; }
        set { Feature = value; }
    }

    internal string Text {
        get { return Message; }
        set { Message = value; }
    }
    /// <summary>
    /// Levels 0 and 1 count as OK. NonOk skips null rows and returns an empty list for null input.
    /// </summary>
    internal bool IsOk { get { return Level == 1 || Level == 0; } }
    internal static List<FeatureStatus> NonOk(IEnumerable<FeatureStatus> all) {
        List<FeatureStatus> bad = new List<FeatureStatus>();
        if (all == null) return bad;
        foreach (FeatureStatus s in all)
            if (s != null && !s.IsOk) bad.Add(s);
        return bad;
    }
    internal string Feature = "";
    internal string Message = "";
    internal string ActionLabel = "";
}
