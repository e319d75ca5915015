/*
 * How a finished checkout is written into the saved licence: copied over it when nothing changed
 * while the customer paid, merged into it otherwise.
 */
internal enum SubscriptionApplyAction { Overwrite, Merge }

internal static class SubscriptionApplyDecision
{
    /// <summary>
    /// Overwrite only when the saved state is as it was when the checkout started and the form
    /// matched its saved copy both before and after payment; any change makes it a merge.
    /// </summary>
    internal static SubscriptionApplyAction Decide(bool stateChangedSinceRequest, bool formMatchedBefore, bool formMatchesAfter)
    {
        return !stateChangedSinceRequest && formMatchedBefore && formMatchesAfter
            ? SubscriptionApplyAction.Overwrite : SubscriptionApplyAction.Merge;
    }
}
