/*
 * Handles the licence buttons on the settings form. Every button handler awaits an action that
 * goes through RunSubAction, which lets only one action run at a time and restores the buttons
 * afterwards. Activating and moving both check the key and the server address, open an update
 * session, call the licence client off the UI thread, and dispose the session in a finally block.
 * A device_limit reply shows the move button, and moving transfers the licence and then activates
 * it here.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// These async void handlers each await a wrapper that goes through RunSubAction, which catches
    /// exceptions thrown by the action body.
    /// </summary>
    async void OnActivateClick(object s, EventArgs e)
    {
        await ActivateKey();
    }

    async void OnStartTrialClick(object s, EventArgs e)
    {
        await StartTrialAction();
    }

    async void OnCheckClick(object s, EventArgs e)
    {
        await CheckAction();
    }

    async void OnSubscribeClick(object s, EventArgs e)
    {
        await SubscribeAction();
    }

    async void OnDeactivateClick(object s, EventArgs e)
    {
        await DeactivateAction();
    }

    async void OnMoveLicenceClick(object s, EventArgs e)
    {
        await MoveLicenceAction();
    }

    // Runs one licence action at a time. The buttons are disabled while it
    // runs, and a failure shows the generic message instead of throwing.
    async Task RunSubAction(Func<Task> body)
    {
        // subBusy is checked and set before the first await, so a second click while an action
        // runs returns at once instead of queuing.
        if (subBusy || IsDisposed || Disposing) return;
        subBusy = true;
        try
        {
            try
            {
                if (!IsDisposed && !Disposing) SetSubButtons(false);
                await body();
            }
            catch
            {
                SafeSetMessage(ActionFailed);
            }
        }
        finally
        {
            // This runs even when showing the failure message throws, so the form never stays
            // locked.
            subBusy = false;
            SafeUiCleanup();
        }
    }

    async Task ActivateKey()
    {
        await RunSubAction(ActivateKeyCore);
    }

    async Task ActivateKeyCore()
    {
        string key = txtSubKey.Text.Trim();
        if (key.Length == 0)
        {
            lblSubMsg.Text = "Type your licence key first.";
            return;
        }
        string url = txtSubUrl.Text.Trim();
        if (!SubscriptionClient.ValidUrl(url))
        {
            lblSubMsg.Text = "Enter the licence server address (https://...).";
            return;
        }
        SubscriptionUpdateSession session = OpenUpdateSession(url, true);
        // Returning here, before the try block, means there is no session to dispose.
        if (session == null) return;
        try
        {
            lblSubMsg.Text = "Activating...";
            // Task.Run keeps the server call off the UI thread, and the await resumes on the
            // form's thread so the labels can be updated safely.
            SubscriptionClient.Reply reply = await Task.Run(() => SubscriptionClient.Activate(session.State, key));
            bool saved = true;
            // Settings are saved only on success; otherwise saved stays true, so no warning is
            // added.
            if (reply.Ok) saved = SaveSubForm(null);
            FinishSubAction(session, reply, "Activated. Cloud AI is on for this computer.");
            // This runs after FinishSubAction, so it replaces the message that call set. For
            // example, an Error of "DEVICE_LIMIT" still matches because case is ignored.
            if (!reply.Ok && string.Equals(reply.Error, "device_limit", StringComparison.OrdinalIgnoreCase))
            {
                btnSubMove.Visible = true;
                lblSubMsg.Text = DeviceLimitMoveMessage();
            }
            else if (reply.Ok) btnSubMove.Visible = false;
            // This comes last so the warning wraps whichever message ends up final.
            if (!saved) lblSubMsg.Text = WithFormWarning(lblSubMsg.Text);
        }
        finally
        {
            session.Dispose();
        }
    }

    async Task MoveLicenceAction()
    {
        await RunSubAction(MoveLicenceCore);
    }

    // Moves the licence from the other computer, then activates it here.
    async Task MoveLicenceCore()
    {
        string key = txtSubKey.Text.Trim();
        if (key.Length == 0)
        {
            lblSubMsg.Text = "Type your licence key first.";
            return;
        }
        string url = txtSubUrl.Text.Trim();
        if (!SubscriptionClient.ValidUrl(url))
        {
            lblSubMsg.Text = "Enter the licence server address (https://...).";
            return;
        }
        SubscriptionUpdateSession session = OpenUpdateSession(url, true);
        if (session == null) return;
        try
        {
            lblSubMsg.Text = "Moving your licence to this computer...";
            SubscriptionClient.Reply moved = await Task.Run(() => SubscriptionClient.Transfer(session.State, key));
            // A failed transfer stops here without trying to activate.
            if (!moved.Ok)
            {
                FinishSubAction(session, moved, "");
                return;
            }
            SubscriptionClient.Reply activated = await Task.Run(() => SubscriptionClient.Activate(session.State, key));
            // A message from the server's transfer reply is used in place of the default text.
            string message = SubscriptionClient.BodyString(moved.Body, "message");
            FinishSubAction(session, activated,
                message.Length > 0 ? message : "Licence moved. Cloud AI is on for this computer.");
            // Activation can still hit the device limit after a move, and then the move button
            // stays offered.
            if (activated.Ok) btnSubMove.Visible = false;
            else if (string.Equals(activated.Error, "device_limit", StringComparison.OrdinalIgnoreCase))
            {
                btnSubMove.Visible = true;
                lblSubMsg.Text = DeviceLimitMoveMessage();
            }
        }
        finally
        {
            session.Dispose();
        }
    }
}
