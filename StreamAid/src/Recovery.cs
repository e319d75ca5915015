/// <summary>Whom a "personal" chat input is about: the streamer or a viewer.</summary>
internal enum PersonalInfoKind { None, Streamer, Viewer }

/// <summary>Where a skip request came from.</summary>
internal enum SkipProvenanceKind {
    /// <summary>
    /// Unknown is zero, the value of an unset SkipProvenanceKind.
    /// </summary>
    Unknown,
    RequestedVerifiedIdentity,
    RequestedMissingIdentity,
    UnrequestedOrAutoplay
}

/// <summary>Who may skip the item currently being spoken.</summary>
internal enum SkipRule {
    /// <summary>
    /// RequesterOnly is zero, the value an unset SkipRule field holds.
    /// </summary>
    RequesterOnly,
    RequesterAndModerators,
    Anyone
}

/// <summary>
/// None is zero and is not Continue, so an unset decision names no choice.
/// </summary>
internal enum RecoveryDecision {
    None,
    Continue,
    Recover,
    CannotRecover
}
