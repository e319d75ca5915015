/*
 * Runs the subscription actions of the settings window: starting a trial, checking status,
 * deactivating, opening checkout and a silent automatic check. Each action passes its Core method
 * to RunSubAction. Each Core method validates input, opens a subscription session and calls
 * SubscriptionClient on a worker thread through Task.Run. It then finishes or saves the session
 * and writes the outcome to lblSubMsg. Once a session opens it is always disposed in a finally
 * block, and a null session ends the action early.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.Http;
using StreamAid.Hotkeys;
using System.Collections.Concurrent;
using StreamAid.Commands;
using StreamAid.Core;
using StreamAid.Engine;
using StreamAid.Presenter;
using StreamAid.Settings;

internal partial class ConfigEditor : Form {
    async Task StartTrialAction() {
        await RunSubAction(StartTrialActionCore);
    }

    async Task StartTrialActionCore() {
        // The local trial mark is checked before any input validation or network call, so a
        // computer already marked never contacts the server here.
        if (TrialUsedOnThisPc()) {
            lblSubMsg.Text = "A free trial has already been used on this computer.";
            RefreshTrialButton();
            return;
        }
        string email = EffectiveEmail();
        if (email.Length == 0) { lblSubMsg.Text = "Type your email first."; return; }
        string url = txtSubUrl.Text.Trim();
        if (!SubscriptionClient.ValidUrl(url)) { lblSubMsg.Text = "Enter the licence server address (https://...)."; return; }
        // The form is saved before the session opens, and the result decides later whether a form
        // warning is appended.
        bool saved = SaveSubForm(null);
        SubscriptionUpdateSession session = OpenUpdateSession(url, true);
        // When no session opens, the current label text is kept and only gets the form warning if
        // the save failed.
        if (session == null) { if (!saved) lblSubMsg.Text = WithFormWarning(lblSubMsg.Text); return; }
        try {
            lblSubMsg.Text = "Starting your free trial...";
            // StartTrial writes the key into this one-element array on the worker thread, and it
            // is read after the await; an empty string means no key came back.
            string[] keyHolder = new string[] { "" };
            SubscriptionClient.Reply r = await Task.Run(() => SubscriptionClient.StartTrial(session.State, email, out keyHolder[0]));
            bool ok = FinishSubAction(session, r, "Free trial started: 7 days and 100 credits, already set up on this computer. Nothing to copy.\r\nWhen it ends, subscribing emails you a key.");
            bool keyMoved = keyHolder[0].Length > 0;
            if (ok && keyMoved) {
                txtSubKey.Text = keyHolder[0];
                // The returned key goes into the box only so it is saved with the form, and the
                // box is cleared once the save succeeds.
                saved = SaveSubForm(null);
                if (saved) txtSubKey.Text = "";
            }
            // Warns when a key arrived but the server call, FinishSubAction or the save failed;
            // for example, a key with r.Ok true, ok true and saved false still warns.
            bool recoveryWarning = keyMoved && (!(r.Ok && ok) || !saved);
            // The trial is marked used whenever the server accepted it or a key arrived, even if
            // later steps failed.
            if (r.Ok || keyHolder[0].Length > 0) MarkTrialUsed(session.Folder);
            if (keyMoved) {
                string keyLine = SubscriptionFormStore.TrialKeyForDisplay(r.Ok, ok, saved, keyHolder[0]);
                // A non-empty line from TrialKeyForDisplay is shown in plain text and selected for
                // copying, while an empty line masks the box again.
                if (txtSubKey != null) {
                    txtSubKey.Text = keyLine;
                    txtSubKey.UseSystemPasswordChar = keyLine.Length == 0;
                    if (keyLine.Length > 0) { txtSubKey.Focus(); txtSubKey.SelectAll(); }
                }
            }
            // The recovery warning takes priority over the server's trial errors, and the device
            // trial errors also set the local mark.
            if (recoveryWarning) lblSubMsg.Text = TrialRecoveryWarning;
            else if (!r.Ok && (string.Equals(r.Error, "trial_used_device", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Error, "trial_used", StringComparison.OrdinalIgnoreCase))) { MarkTrialUsed(session.Folder); lblSubMsg.Text = "A free trial has already been used on this computer."; }
            else if (!r.Ok && string.Equals(r.Error, "trial_used_email", StringComparison.OrdinalIgnoreCase)) lblSubMsg.Text = "A free trial has already been used with that email. Try another email address, or subscribe below.";
            // Once the server has accepted the trial, reflect it in the displayed email.
            if (r.Ok && ok && saved && email.Length > 0) { savedEmail = email; ShowMaskedEmail(); }
            // The form warning is skipped when the recovery warning is shown, and the folder
            // warning is applied last on top of either.
            if (!recoveryWarning && !saved) lblSubMsg.Text = WithFormWarning(lblSubMsg.Text);
            lblSubMsg.Text = WithFolderWarning(session, lblSubMsg.Text);
            RefreshTrialButton();
        } finally {
            session.Dispose();
        }
    }

    async Task CheckAction() {
        await RunSubAction(CheckActionCore);
    }

    async Task CheckActionCore() {
        Func<SubscriptionClient.Reply> checkAction = null;
        SubscriptionUpdateSession session = OpenExistingSession();
        if (session == null) return;
        try {
            if (!SubscriptionClient.HasToken(session.State)) { lblSubMsg.Text = "This computer is not activated yet."; return; }
            lblSubMsg.Text = "Checking with the licence server...";
            if (checkAction == null) checkAction = delegate { return SubscriptionClient.Check(session.State); };
            SubscriptionClient.Reply r = await Task.Run(checkAction);
            FinishSubAction(session, r, "Status checked.");
        } finally {
            session.Dispose();
        }
    }

    async Task DeactivateAction() {
        await RunSubAction(DeactivateActionCore);
    }

    async Task DeactivateActionCore() {
        Func<SubscriptionClient.Reply> deactivateAction = null;
        // The token is checked on a plain load first, so the confirmation dialog only appears for
        // an activated computer.
        SubscriptionClient.State st = SubscriptionClient.Load(QuestionsDataFolder());
        if (!SubscriptionClient.HasToken(st)) { lblSubMsg.Text = "This computer is not activated."; return; }
        if (!UiDialog.Confirm(this, "Deactivate this computer", "Turn off cloud AI on this computer? You can activate it again later with the same key.", "OK", "Cancel")) return;
        SubscriptionUpdateSession session = OpenExistingSession();
        if (session == null) return;
        try {
            // The token is checked again on the session's state, which is opened only after the
            // dialog closes.
            if (!SubscriptionClient.HasToken(session.State)) { lblSubMsg.Text = "This computer is not activated."; return; }
            lblSubMsg.Text = "Deactivating...";
            if (deactivateAction == null) deactivateAction = delegate { return SubscriptionClient.Deactivate(session.State); };
            SubscriptionClient.Reply r = await Task.Run(deactivateAction);
            FinishSubAction(session, r, "This computer is deactivated. Local AI still works.");
        } finally {
            session.Dispose();
        }
    }

    async Task SubscribeAction() {
        await RunSubAction(SubscribeActionCore);
    }

    async Task SubscribeActionCore() {
        string email = EffectiveEmail();
        if (email.Length == 0) { lblSubMsg.Text = "Type your email first. Stripe uses it for the receipt and for your licence key."; return; }
        string url = txtSubUrl.Text.Trim();
        if (!SubscriptionClient.ValidUrl(url)) { lblSubMsg.Text = "Enter the licence server address (https://...)."; return; }
        SubscriptionUpdateSession session = OpenUpdateSession(url, true);
        if (session == null) return;
        try {
            string state, message;
            lblSubMsg.Text = "Opening checkout...";
            string[] urlHolder = new string[] { "" };
            SubscriptionClient.Reply r = await Task.Run(() => SubscriptionClient.Checkout(session.State, "monthly", email, out urlHolder[0]));
            // Session state is saved before the browser opens, and a failed save ends the action
            // with the save message.
            if (!session.Save(out state)) { lblSubMsg.Text = ResultSaveMessage(state); return; }
            if (r.Ok && urlHolder[0].Length > 0) {
                string failure;
                // TryOpen receives Process.Start as the opener and fills failure when it does not
                // open the link.
                if (CheckoutPolicy.TryOpen(urlHolder[0], delegate(string target) { Process.Start(target); }, out failure)) message = "Checkout opened in your browser. Your licence key will be emailed after payment.";
                else message = failure;
            } else {
                // Without a usable link, the server's message is shown, or a fixed text when the
                // server sent none.
                string checkoutMessage = r.Message.Length > 0 ? r.Message : "Checkout is not available right now.";
                message = checkoutMessage;
            }
            lblSubMsg.Text = WithFolderWarning(session, message);
        } finally {
            session.Dispose();
        }
    }

    async Task AutoCheckSubscription() {
        if (UiTest) return;
        await RunSubAction(AutoCheckSubscriptionCore);
    }

    async Task AutoCheckSubscriptionCore() {
        Func<SubscriptionClient.Reply> refreshAction = null;
        SubscriptionUpdateSession session = OpenExistingSession();
        if (session == null) return;
        try {
            // The check stays silent when the computer has no token and leaves the label
            // untouched.
            if (!SubscriptionClient.HasToken(session.State)) return;
            lblSubMsg.Text = "Checking your subscription...";
            if (refreshAction == null) refreshAction = delegate { return SubscriptionClient.Check(session.State); };
            SubscriptionClient.Reply r = await Task.Run(refreshAction);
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

}
