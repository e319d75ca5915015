/// <summary>
/// Declares two enums; Ok and Small are their zero defaults.
/// </summary>
internal enum SettingsRead {
    Ok,
    Missing,
    Unreadable
}

internal enum DashboardWidgetSize {
    Small,
    Medium,
    Large,
    Banner,
    Tall
}
