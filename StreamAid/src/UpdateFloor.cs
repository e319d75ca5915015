/*
 * The update floor: the oldest version that finishes an update with its own in-place swap.
 * A running copy below it hands the update to the signed installer (ProtectedUpdater).
 */
internal static class UpdateFloor
{
    internal const string MinVersion = Product.Version;
}
