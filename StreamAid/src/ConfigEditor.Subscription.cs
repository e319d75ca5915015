/*
 * The Subscription page's remaining members: reading the saved form (values), choosing and keeping
 * the email that goes with an active licence, the silent status check when the window opens
 * (moved here from ConfigEditor.SubscriptionActions.cs, which stays out of the build), and handing a created public song link back to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    Dictionary<string, object> SubFormValues(string formJson)
    {
        try { return js.Deserialize<Dictionary<string, object>>(formJson) ?? new Dictionary<string, object>(); }
        catch { return new Dictionary<string, object>(); }
    }

    static string FormEntry(Dictionary<string, object> form, string name)
    {
        object v;
        return form.TryGetValue(name, out v) && v != null ? Convert.ToString(v) : "";
    }

    /// <summary>
    /// A named entry of the saved Subscription form ("email", or "key" decrypted); "" when it is
    /// absent or cannot be read.
    /// </summary>
    string values(string name)
    {
        try
        {
            string v = FormEntry(SubFormValues(SubscriptionFormStore.Json(Path.GetDirectoryName(SubFormPath()))), name);
            return name == "key" && v.Length > 0 ? UnprotectText(v) : v;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Whether the page still shows what the saved form holds: the email shown (the saved one
    /// while masked) equals the form's email, and, when unprotect can read the form's key, the key
    /// box equals it too. A key that unprotect returns null for is not compared.
    /// </summary>
    bool SubFormMatchesSavedPreview(string typedEmail, string shownSavedEmail, bool hidden, string typedKey, Func<string, string> unprotect)
    {
        Dictionary<string, object> form = SubFormValues(SubscriptionFormStore.Json(Path.GetDirectoryName(SubFormPath())));
        string email = hidden && !string.IsNullOrEmpty(shownSavedEmail) ? shownSavedEmail : (typedEmail ?? "");
        if (!string.Equals(email, FormEntry(form, "email"), StringComparison.OrdinalIgnoreCase)) return false;
        string protectedKey = FormEntry(form, "key");
        string key = protectedKey.Length > 0 && unprotect != null ? unprotect(protectedKey) : "";
        return key == null || string.Equals(key, typedKey ?? "", StringComparison.Ordinal);
    }

    /// <summary>
    /// The email to record with a paid checkout: what the page shows, unless the saved form
    /// changed while the customer paid, in which case the email saved last.
    /// </summary>
    string AcceptedSubscribeEmail(string savedBefore, string savedAfter, string typedEmail, string shownSavedEmail, bool hidden)
    {
        string shown = hidden && !string.IsNullOrEmpty(shownSavedEmail) ? shownSavedEmail : (typedEmail ?? "");
        if (string.Equals(savedBefore ?? "", savedAfter ?? "", StringComparison.Ordinal)) return shown;
        string after = FormEntry(SubFormValues(savedAfter), "email");
        return after.Length > 0 ? after : shown;
    }

    /// <summary>
    /// Keeps the email of the licence that is now active at backendUrl in the saved form: the
    /// reply's email, else historyEmail, which is set to the one chosen. Nothing is written when
    /// the folder's saved licence is not active at that server; a failed write adds warning.
    /// </summary>
    void PersistActiveStateEmail(string folder, string backendUrl, string replyEmail, ref string historyEmail, string warning)
    {
        SubscriptionClient.State st = SubscriptionClient.Load(folder);
        if (!SubscriptionClient.HasToken(st) || !string.Equals(st.BackendUrl.Trim().TrimEnd('/'), (backendUrl ?? "").Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return;
        string email = (replyEmail ?? "").Trim().Length > 0 ? replyEmail.Trim() : (historyEmail ?? "").Trim();
        historyEmail = email;
        if (email.IndexOf('@') <= 0 || string.Equals(values("email"), email, StringComparison.OrdinalIgnoreCase)) return;
        string kept; bool keptHidden; string error;
        if (SubscriptionFormStore.TrySave(Path.GetDirectoryName(SubFormPath()), values("key"), email, true, ProtectText, out kept, out keptHidden, out error))
        {
            savedEmail = kept; ShowMaskedEmail();
        }
        else if (lblSubMsg.Text.IndexOf(warning, StringComparison.Ordinal) < 0)
            SafeSetMessage(lblSubMsg.Text.Length > 0 ? lblSubMsg.Text + "\r\n" + warning : warning);
    }

    async Task AutoCheckSubscription() {
        if (UiTest) return;
        await RunSubAction(AutoCheckSubscriptionCore);
    }

    async Task AutoCheckSubscriptionCore() {
        SubscriptionUpdateSession session = OpenExistingSession();
        if (session == null) return;
        try {
            // The check stays silent when the computer has no token: the label only loses the
            // wait notice RunSubAction put there.
            if (!SubscriptionClient.HasToken(session.State)) { lblSubMsg.Text = ""; return; }
            lblSubMsg.Text = "Checking your subscription...";
            SubscriptionClient.Reply r = await SubscriptionClient.FetchStatus(session.State);
            string state, message;
            if (!session.Save(out state)) { lblSubMsg.Text = ResultSaveMessage(state); return; }
            // Success clears the label; otherwise the server message wins, then the unreachable
            // notice, then a generic one. For example, r.Ok false, an empty Message and Reachable
            // false give the unreachable text.
            if (r.Ok) message = ""; else if (r.Message.Length > 0) message = r.Message; else if (!r.Reachable) message = "Could not reach the licence server. Local AI still works."; else message = "The subscription status could not be checked.";
            lblSubMsg.Text = WithFolderWarning(session, message);
            // The view and health display refresh after every check whose state was saved,
            // successful or not.
            RefreshSubscriptionView();
            RequestHealthRefresh();
        } finally {
            session.Dispose();
        }
    }

    /// <summary>Hands a created (or failed, "") public song link back to the page on the UI thread.</summary>
    void FinishWidgetCreate(string made)
    {
        WidgetLinkMade(made)();
    }
}
