/*
 * One step-by-step guide: the title shown in the guide list and the text shown beside it. Both are
 * settable so the guide texts can follow a changed trigger command.
 */
internal sealed class Guide {
    public string Title;
    public string Body;

    public Guide(string title, string body) {
        Title = title ?? "";
        Body = body ?? "";
    }
}
