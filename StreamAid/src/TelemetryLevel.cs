/*
 * The level an engine event carries: Standard (0) is an ordinary event such as an answer, a clip or
 * an announced song. Higher numbers mark problems (the error events use 2).
 */
internal static class TelemetryLevel {
    internal const int Standard = 0;
}
