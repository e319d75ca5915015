/*
 * One entry of the step-by-step guides window: the title shown in the list and the body shown
 * beside it. Both stay writable because BuildGuides swaps the default trigger for the configured
 * one after the list is made.
 */
internal sealed class Guide
{
    internal string Title;
    internal string Body;

    internal Guide(string title, string body) { Title = title ?? ""; Body = body ?? ""; }
}
