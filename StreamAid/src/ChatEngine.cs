/*
 * Declares engine contracts: IEngine offers status snapshots, an EngineEvent event, clip, skip,
 * volume and test-chat actions, the overlay URL and recent activity, while IEngineEventSink
 * accepts single events. General and Accepted are their enums' zero defaults.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

internal interface IEngine {
    /// <summary>Live-state snapshot of every feature.</summary>
    List<FeatureStatus> StatusSnapshot();
    event Action<EngineEvent> Event;
    void Clip();
    void Skip();
    void Volume(int delta);
    /// <summary>Runs a test chat question as the given viewer.</summary>
    void TestChat(string question, string viewer, bool privileged);
    /// <summary>The overlay page URL.</summary>
    string OverlayUrl();
    /// <summary>Most recent events, at most max.</summary>
    List<EngineEvent> RecentActivity(int max);
}

internal interface IEngineEventSink {
    void Emit(EngineEvent e);
}

internal interface ITwitchStatusSource {
    bool SendBroken { get; }
}

internal enum FollowUpIntent {
    General,
    Opinion,
    Factual,
    Correction,
    Pricing
}

internal enum SupportReportOutcome {
    Accepted,
    Refused,
    Redirected,
    Ambiguous,
    NotSent
}
