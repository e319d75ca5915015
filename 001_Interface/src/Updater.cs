/// <summary>
/// Declares three update enums; NoUpdate, Held and Run are the zero defaults.
/// </summary>
internal enum UpdateDecision {
    NoUpdate,
    Install,
    NeedsInstaller,
    NeedsNewerUpdater,
    BlockedRollback
}

internal enum UpdateLockState {
    Held,
    Absent,
    Unknown
}

internal enum UpdateStartupAction {
    Run,
    ExitSwapActive,
    ExitUnverified
}
