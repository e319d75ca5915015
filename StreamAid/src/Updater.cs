/// <summary>
/// Declares three update enums; UpToDate, Held and Run are the zero defaults.
/// </summary>
internal enum UpdateDecision {
    UpToDate,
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
