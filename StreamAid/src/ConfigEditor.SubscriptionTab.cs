/*
 * Builds two parts of the settings window: a one-off start dialog that checks each service and can
 * jump to the Health page, and the Subscription tab that drives the licence lifecycle. Every
 * licence action runs through RunSubAction, which sets the shared subBusy flag and disables the
 * buttons, then opens a SubscriptionUpdateSession, calls SubscriptionClient, and hands the reply
 * to FinishSubAction. FinishSubAction saves the session before any success text or
 * RefreshSubscriptionView runs. The typed key and email are kept in a per-user JSON form, with the
 * key encrypted and the email shown masked once saved. After every action, SafeUiCleanup
 * recomputes which buttons are visible and enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ConfigEditor : Form
{
    /// <summary>
    /// Gathers each service's status first, then shows a fixed-size modal dialog; closing it with
    /// OK is the only way the Health page gets selected.
    /// </summary>
    void ShowFirstRunWelcome()
    {
        // Except for the TikTok reader status, each check sits in its own empty catch, so a
        // failing check keeps its default (empty name or false) and its row reads as needing
        // action instead of stopping the dialog.
        string twitch = ""; try { twitch = TwitchAccount(); } catch { }
        // Local AI counts as ready only when PortOpen reports port 11434 open.
        bool ai = false; try { ai = PortOpen(11434); } catch { }
        bool tiktokReading = ReadTikTokPlatformStatus().ActiveReaderExists;
        string tiktokHandle = ""; try { tiktokHandle = LoadTikTokHandle(); } catch { }
        bool cloud = false;
        // Cloud AI shows as on when the saved subscription state in the questions data folder has
        // a token.
        try { cloud = SubscriptionClient.HasToken(SubscriptionClient.Load(QuestionsDataFolder())); } catch { }
        using (Form f = new Form { Text = "Start here - Stream Aid", StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, BackColor = Theme.Bg, Font = Theme.BodyMain, ClientSize = new Size(660, 500) })
        {
            Label title = new Label { Text = "Start here", Left = 24, Top = 20, AutoSize = true, Font = Theme.Heading, ForeColor = Theme.Text };
            Label help = new Label { Text = "Stream Aid answers chat questions for you, in your own words, while you stream.", Left = 24, Top = 56, Width = 612, Height = 28, Font = Theme.BodyMain, ForeColor = Theme.Text };
            f.Controls.Add(title); f.Controls.Add(help);
            // Running top position shared with the row delegate below; the closure captures it, so
            // each call moves the next row 50 pixels down.
            int rowTop = 100;
            // Each row is a status marker, a bold label and a wrapped value; ok picks both the
            // marker text and the OK or info colour. Four calls starting at 100 leave rowTop at 300.
            Action<string, bool, string> row = delegate(string label, bool ok, string text)
            {
                Label dot = new Label { Text = ok ? "O" : "o", Left = 24, Top = rowTop, Width = 16, Height = 26, ForeColor = ok ? Theme.OkText : Theme.InfoText, Font = Theme.BodyBold };
                Label l = new Label { Text = label, Left = 44, Top = rowTop + 5, Width = 100, Height = 24, Font = Theme.BodyBold };
                Label v = new Label { Text = text, Left = 152, Top = rowTop + 5, Width = 484, Height = 40, Font = Theme.BodyMain };
                f.Controls.Add(dot); f.Controls.Add(l); f.Controls.Add(v);
                rowTop += 50;
            };
            row("Twitch", twitch.Length > 0, twitch.Length > 0 ? "Connected as " + twitch : "Needs action - connect on Connections");
            row("Local AI", ai, ai ? "Ready, free answers" : "Needs action - open AI setup / repair");
            // TikTok is optional: when it is not connected, a saved handle changes only the
            // wording, never the marker.
            row("TikTok", tiktokReading, tiktokReading ? "Connected" : (tiktokHandle.Length > 0 ? "Optional - not connected" : "Optional - connect if you stream there"));
            row("Cloud AI", cloud, cloud ? "On" : "Optional - free trial or licence");
            // Placed relative to rowTop so it follows the rows: with four rows it sits at 312 and the
            // health note at 362, above the buttons fixed at 440.
            Label test = new Label { Text = "Test Chat is a private rehearsal. Nothing you type there is posted to your chat.", Left = 24, Top = rowTop + 12, Width = 612, Height = 46, Font = Theme.BodyBold, ForeColor = Theme.Text };
            f.Controls.Add(test);
            Label health = new Label { Text = "Health shows every check at any time, with a green dot for working and amber for something to look at.", Left = 24, Top = rowTop + 62, Width = 612, Height = 40, Font = Theme.HelperMain, ForeColor = Theme.Muted };
            f.Controls.Add(health);
            Button show = Theme.Primary("Open Health", 140); show.Left = 390; show.Top = 440; show.Height = 34;
            Button close = Theme.Secondary("Close", 100); close.Left = 540; close.Top = 440; close.Height = 34;
            // Close returns Cancel through its DialogResult; Open Health sets OK on the form
            // directly, which also closes the modal dialog.
            close.DialogResult = DialogResult.Cancel;
            show.Click += delegate { f.DialogResult = DialogResult.OK; };
            f.Controls.Add(show); f.Controls.Add(close);
            // Enter triggers Open Health and Escape triggers Close.
            f.AcceptButton = show; f.CancelButton = close;
            // Runs after the modal dialog has closed, but still inside the using block.
            if (f.ShowDialog(this) == DialogResult.OK) SelectPage("Health");
        }
    }

    /// <summary>
    /// Builds the Subscription tab as a vertical scrolling stack of four cards and stores each
    /// control in a field so the refresh and action methods can reach them. It wires the buttons to
    /// async actions, then loads saved form values and fills the labels.
    /// </summary>
    TabPage BuildSubscriptionTab()
    {
        TabPage tab = new TabPage("Subscription");
        subscriptionTab = tab;

        // AutoScroll with WrapContents off keeps every card in one column and lets the tab scroll
        // when the window is short.
        subscriptionFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = Theme.Bg
        };
        tab.Controls.Add(subscriptionFlow);

        lblSubIntro = TabIntro(subscriptionFlow,
            "Local AI is free forever. Cloud AI needs a licence - start a free trial or paste a key.");

        FlowLayoutPanel card1 = AddStackCard(subscriptionFlow, 0, "Your plan",
            "Your plan, renewal and credits on this PC.");
        lblSubPlan = AddCardLine(card1, "Plan: checking...", Theme.BodyBold, Theme.Text);
        lblSubRenewal = AddCardLine(card1, "Renewal: checking...", Theme.HelperMain, Theme.Muted);
        lblSubStatus = new Label
        {
            Text = "Checking your subscription...",
            AutoSize = true,
            MaximumSize = new Size(660, 0),
            Font = Theme.Body,
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 2, 0, 6)
        };
        card1.Controls.Add(lblSubStatus);

        txtSubUrl = new TextBox { Width = 420, Font = Theme.BodyMain };
        // A bare null passed as the params argument arrives as a null array, not a one-item array;
        // AddSubRow checks for that.
        AddSubRow(card1, "Licence server", txtSubUrl, null);

        // Masked with the system password character; the key is filled from disk only when no
        // active token exists (see LoadSubForm).
        txtSubKey = new TextBox { Width = 320, UseSystemPasswordChar = true, Font = Theme.BodyMain };
        btnSubActivate = SubButton("Activate", true);
        // The async delegate becomes an async void event handler; errors inside it are caught by
        // RunSubAction.
        btnSubActivate.Click += async delegate { await ActivateKey(); };
        AddSubRow(card1, "Licence key", txtSubKey, btnSubActivate);
        // Editing the key re-enables Activate unless an action is running.
        txtSubKey.TextChanged += delegate { btnSubActivate.Enabled = !subBusy; };

        txtSubEmail = new TextBox { Width = 320, Font = Theme.BodyMain };
        btnSubTrial = SubButton("Start free trial", true);
        // Starts disabled; RefreshTrialButton enables it once a usable email is present and the
        // trial has not been used.
        btnSubTrial.Enabled = false;
        btnSubTrial.Click += async delegate { await StartTrialAction(); };
        btnSubEmailEdit = SubButton("Change", false);
        btnSubEmailEdit.Visible = false;
        // Change discards the saved, masked address and leaves the box editable and empty, so
        // EffectiveEmail falls back to whatever is typed next.
        btnSubEmailEdit.Click += delegate
        {
            savedEmail = "";
            emailHidden = false;
            txtSubEmail.ReadOnly = false;
            txtSubEmail.Text = "";
            btnSubEmailEdit.Visible = false;
            txtSubEmail.Focus();
        };
        rowEmail = AddSubRow(card1, "Your email", txtSubEmail, btnSubTrial, btnSubEmailEdit);
        // Every keystroke re-runs the trial eligibility and email-format check.
        txtSubEmail.TextChanged += delegate { RefreshTrialButton(); };

        lblSubMsg = new Label
        {
            Text = "",
            AutoSize = true,
            MaximumSize = new Size(660, 0),
            Font = Theme.Body,
            ForeColor = Theme.InfoText,
            Margin = new Padding(0, 2, 0, 6)
        };
        card1.Controls.Add(lblSubMsg);

        FlowLayoutPanel card2 = AddStackCard(subscriptionFlow, 0, "Credits",
            "Your remaining credits. Check now updates the balance.");
        lblSubCredits = AddCardLine(card2, "Credits: checking...", Theme.BodyBold, Theme.Text);
        lblSubCreditsChecked = AddCardLine(card2, "Last checked: never", Theme.HelperMain, Theme.Muted);
        btnSubCheck = SubButton("Check now", false);
        btnSubCheck.Margin = new Padding(0, 4, 0, 0);
        // Check now fetches status for the existing session; the reply message itself is passed as
        // the success text, so whatever the server says is shown.
        btnSubCheck.Click += async delegate
        {
            await RunSubAction(async delegate
            {
                // When OpenExistingSession returns null it has already written the reason to
                // lblSubMsg, so the action just ends.
                SubscriptionUpdateSession session = OpenExistingSession(); if (session == null) return;
                // The session is disposed when the action leaves this block, including on an early
                // return.
                using (session)
                {
                SubscriptionClient.Reply reply = await SubscriptionClient.FetchStatus(session.State);
                FinishSubAction(session, reply, reply.Message);
                }
            });
        };
        card2.Controls.Add(btnSubCheck);

        FlowLayoutPanel card3 = AddStackCard(subscriptionFlow, 0, "Manage",
            "Manage your plan and this computer.");
        FlowLayoutPanel actions = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 2, 0, 4)
        };
        btnSubSubscribe = SubButton("Subscribe (monthly)", true);
        btnSubSubscribe.Margin = new Padding(0, 0, 8, 8);
        // Subscribe opens a browser checkout, polls until it completes or is cancelled, then
        // writes the returned licence into the session state.
        btnSubSubscribe.Click += async delegate
        {
            await RunSubAction(async delegate
            {
                SubscriptionUpdateSession session = OpenExistingSession(); if (session == null) return;
                using (session)
                {
                // Snapshots of the saved form, and of whether the typed fields match it, are taken
                // before the long wait so that changes made during payment can be detected
                // afterwards.
                string savedBefore = SubscriptionFormStore.Json(session.Folder);
                bool formBefore = SubFormMatchesSavedPreview(txtSubEmail.Text.Trim(), savedEmail, emailHidden,
                    txtSubKey.Text.Trim(), _ => null);
                // The checkout site comes from the server box, else the saved backend URL, else
                // DefaultLicenceUrl; WebSiteUrl turns that into the site address.
                string site = SubscriptionClient.WebSiteUrl(
                    txtSubUrl.Text.Trim().Length > 0
                        ? txtSubUrl.Text.Trim()
                        : (session.State.BackendUrl.Trim().Length > 0 ? session.State.BackendUrl : DefaultLicenceUrl));
                SubscriptionClient.JoinModal modal = await SubscriptionClient.PrepareJoin(site);
                // If the join cannot be prepared, nothing is opened and SafeUiCleanup restores the
                // buttons at once.
                if (!modal.Ok)
                {
                    lblSubMsg.Text = WithFormWarning(modal.Message); SafeUiCleanup(); return;
                }
                // Token shared by the Cancel button and the poll; it is disposed in the finally
                // below on whatever path leaves the try.
                CancellationTokenSource cancelPoll = new CancellationTokenSource();
                try
                {
                    // Opens the join URL with the shell's default handler, normally the browser.
                    System.Diagnostics.Process.Start(modal.JoinUrl);
                    using (Form waiting = new Form
                    {
                        Text = "Waiting for payment",
                        StartPosition = FormStartPosition.CenterParent,
                        FormBorderStyle = FormBorderStyle.FixedDialog,
                        MinimizeBox = false,
                        MaximizeBox = false,
                        ShowInTaskbar = false,
                        BackColor = Theme.Bg,
                        Font = Theme.BodyMain,
                        ClientSize = new Size(460, 142)
                    })
                    {
                        Label waitingText = new Label
                        {
                            Text = "Complete the purchase in your browser. Stream Aid will continue automatically.",
                            Left = 24,
                            Top = 34,
                            Width = 412,
                            Height = 44,
                            Font = Theme.Body,
                            ForeColor = Theme.Text
                        };
                        Button cancel = Theme.Secondary("Cancel", 104);
                        cancel.Left = 334; cancel.Top = 94; cancel.Height = 32
                            ; cancel.Click += delegate { cancelPoll.Cancel(); waiting.Close(); }
                        ;
                        waiting.Controls.Add(waitingText);
                        waiting.Controls.Add(cancel);
                        // Show, not ShowDialog, keeps the waiting window modeless so this method
                        // can continue to the await while the window stays open.
                        waiting.Show(this);
                    SubscriptionClient.Reply reply = await SubscriptionClient.PollForCompletion(
                        session.State,
                        modal.SessionToken,
                        modal.PollingToken,
                        modal.ExpiresAt,
                        modal.PollIntervalSeconds,
                        cancelPoll.Token);
                        // Cancel has already closed the waiting window; returning here applies
                        // nothing and leaves the saved state as it was.
                        if (cancelPoll.IsCancellationRequested)
                        {
                            SetSubButtons(!subBusy); return;
                        }
                        // Any outcome that was not cancelled closes the waiting window before
                        // results are shown.
                        waiting.Close();
                        if (!reply.Ok)
                        {
                            lblSubMsg.Text = WithFormWarning("We can't reach the licence server right now. Please check your internet connection and try again.");
                            RefreshSubscriptionView(); SetSubButtons(!subBusy); return;
                        }
                    // CanApplyCheckout decides whether the reply carries a checkout to apply;
                    // otherwise the else branch shows the payment as not completed.
                    if (SubscriptionClient.CanApplyCheckout(reply))
                    {
                        string savedAfter = SubscriptionFormStore.Json(session.Folder);
                        // AcceptedSubscribeEmail compares the before and after form snapshots with
                        // the current email fields to choose the email recorded with the account.
                        string historyEmail = AcceptedSubscribeEmail(savedBefore, savedAfter, txtSubEmail.Text.Trim(), savedEmail, emailHidden);
                        bool suppliedFormStillMatches =
                            SubFormMatchesSavedPreview(txtSubEmail.Text.Trim(), savedEmail, emailHidden,
                                txtSubKey.Text.Trim(), _ => null);
                        (string Trials, string Subscribes) backupUsage = SubscriptionClient.BackupUsage(session.Folder);
                        // Decide chooses merge or overwrite from whether the session state changed
                        // since the request and whether the form matched the saved preview before
                        // and after.
                        SubscriptionApplyAction applyAction = SubscriptionApplyDecision.Decide(
                            session.StateChangedSinceRequest, formBefore, suppliedFormStillMatches);
                        // Key identity before applying, paired with keyAfter to record the account
                        // change.
                        string keyBefore = SubscriptionAccountStore.CheckoutApplyKey(session.State.Key);
                        // A reply key counts only if it starts with AID- and has at least 20
                        // characters; otherwise a key is parsed from the message. If both fail, a
                        // message is shown and nothing is applied to the state.
                        string value = reply.Key; if ((!(value.StartsWith("AID-") && value.Length >= 20)) && !SubscriptionClient.TryParseKey(reply.Message, out value))
                        {
                            lblSubMsg.Text = WithFormWarning("Payment finished but no licence key came back. Please contact support."); RefreshSubscriptionView(); SetSubButtons(!subBusy);
                            return;
                        }
                        SubscriptionClient.State state = SubscriptionClient.StateFromApply(reply, value);
                        // Merge leaves the combining to MergeCheckoutState; the else branch copies
                        // each licence field from the new state over the session state.
                        if (applyAction == SubscriptionApplyAction.Merge)
                        {
                            SubscriptionClient.MergeCheckoutState(session.State, state);
                        }
                        else
                        {
                            session.State.Key = state.Key; session.State.Plan = state.Plan;
                            session.State.CreditsRemaining = state.CreditsRemaining;
                            session.State.CreditsAllowance = state.CreditsAllowance;
                            session.State.RenewsAt = state.RenewsAt; session.State.ExpiresAt = state.ExpiresAt;
                            session.State.DeviceLimit = state.DeviceLimit;
                            session.State.CheckedAt = state.CheckedAt;
                        }
                        // These lines run after either branch, so the backend URL, device limit
                        // and check time always come from this reply; the email keeps its old
                        // value when the reply has none.
                        session.State.BackendUrl = reply.BackendUrl; session.State.Email = reply.Email.Length > 0 ? reply.Email : session.State.Email;
                        session.State.DeviceLimit = reply.DeviceLimit; session.State.CheckedAt = DateTimeOffset.Now.ToString("o");
                        string keyAfter = SubscriptionAccountStore.CheckoutApplyKey(session.State.Key);
                        string folderAfter = SubscriptionAccountStore.CheckoutFolderIdentity(session.Folder);
                        // Records the change from keyBefore to keyAfter together with backup
                        // usage, passing a callback that saves the session state and discards its
                        // error.
                        SubscriptionClient.TryRecordCheckoutAccount(
                            QuestionsDataFolder(), keyBefore, backupUsage.Trials, backupUsage.Subscribes,
                            keyAfter, folderAfter,
                            () => session.Save(out _));
                        string applyHistoryEmail = historyEmail;
                        // PersistActiveStateEmail receives the email by ref, so applyHistoryEmail
                        // is a copy and historyEmail itself stays untouched.
                        PersistActiveStateEmail(session.Folder, reply.BackendUrl, reply.Email, ref applyHistoryEmail, FormSaveWarning);
                        bool suppliedFormAvailable = SubFormMatchesSavedPreview(txtSubEmail.Text.Trim(), savedEmail, emailHidden,
                            txtSubKey.Text.Trim(), _ => null);
                        // The form is saved only when no key existed before, the typed fields
                        // still match the saved preview, the key box is editable, and its text
                        // equals the issued key exactly; so the form is written only for the key
                        // this checkout returned.
                        if (keyBefore.Length == 0 && suppliedFormAvailable && !txtSubKey.ReadOnly && txtSubKey.Text.Trim().Equals(value, StringComparison.Ordinal))
                        {
                            SaveSubForm(value);
                            if (!string.IsNullOrEmpty(values("email"))) { savedEmail = values("email"); ShowMaskedEmail(); } else if (!emailHidden) { savedEmail = ""; txtSubEmail.Text = ""; txtSubEmail.ReadOnly = false; if (btnSubEmailEdit != null) btnSubEmailEdit.Visible = false; }
                        }
                        RefreshSubscriptionView(); SetSubButtons(!subBusy);
                        lblSubMsg.Text = WithFormWarning("You're all set! Your licence is active and backups are running. Happy streaming!");
                        }
                    else
                    {
                        // Not applied: shows the server's reason or a default, then resets the
                        // plan controls to the not-activated layout with Subscribe available.
                        lblSubMsg.Text = WithFormWarning(reply.Message.Length > 0 ? reply.Message : "Payment cancelled."); lblSubStatus.Text = "Awaiting activation"; lblSubCredits.Text = ""; RefreshTrialButton();
                        btnSubSubscribe.Visible = true; btnSubSubscribe.Enabled = true; btnSubDeactivate.Visible = false; btnSubCheck.Visible = false; btnSubActivate.Visible = txtSubKey.Text.Trim().Length > 0; btnSubActivate.Enabled = true;
                        lblSubStatus.ForeColor = lblSubMsg.ForeColor = Theme.WarnText; lblSubCredits.ForeColor = Theme.OkText;
                        SetSubButtons(!subBusy);
                    }
                    }
                }
                finally { cancelPoll.Dispose(); }
                }
            });
        };
        // Deactivate sends the request for this computer; the page switches to the deactivated
        // layout only when the server accepted it, otherwise FinishSubAction's refusal stays shown.
        btnSubDeactivate = SubButton("Deactivate this computer", false);
        btnSubDeactivate.Margin = new Padding(0, 0, 8, 8);
        btnSubDeactivate.Click += async delegate
        {
            await RunSubAction(async delegate
            {
                SubscriptionUpdateSession session = OpenExistingSession(); if (session == null) return;
                using (session)
                {
                SubscriptionClient.Reply reply = await SubscriptionClient.Deactivate(session.State);
                if (FinishSubAction(session, reply, "Deactivated. Cloud AI is off on this computer.") && reply.Ok)
                {
                    lblSubStatus.Text = "Deactivated"; lblSubCredits.Text = "";
                    lblSubMsg.Text = WithFolderWarning(session, "Deactivated. Cloud AI is off on this computer."); lblSubMsg.ForeColor = Theme.OkText; lblSubCredits.ForeColor = Theme.OkText;
                    btnSubDeactivate.Visible = false;
                    btnSubSubscribe.Visible = true; btnSubSubscribe.Enabled = true;
                    btnSubCheck.Visible = false;
                    btnSubActivate.Visible = txtSubKey.Text.Trim().Length > 0; btnSubActivate.Enabled = true;
                }
                }
            });
        };
        btnSubMove = SubButton("Move my licence to this computer", true);
        btnSubMove.Margin = new Padding(0, 0, 8, 8);
        btnSubMove.Visible = false;
        btnSubMove.Click += async delegate { await MoveLicenceAction(); };
        actions.Controls.Add(btnSubSubscribe);
        actions.Controls.Add(btnSubDeactivate);
        actions.Controls.Add(btnSubMove);
        card3.Controls.Add(actions);
        AddCardLine(card3, "For a plan change or cancellation, contact support.", Theme.HelperMain, Theme.Muted);
        FlowLayoutPanel card4 = AddStackCard(subscriptionFlow, 0, "Device", "Your activation on this PC.");
        lblSubDevice = AddCardLine(card4, "This PC: " + Environment.MachineName, Theme.Body, Theme.Text);
        lblSubActivation = AddCardLine(card4, "Activation: checking...", Theme.HelperMain, Theme.Muted);
        AddCardLine(card4, "Deactivating this computer does not cancel a subscription; it only turns off cloud AI here.", Theme.HelperMain, Theme.Muted);
        // Lays the tab out again whenever it resizes, so wrapped labels get new heights.
        subscriptionFlow.SizeChanged += delegate { LayoutSubscription(); };
        // Order matters: the saved email must be loaded and masked before RefreshTrialButton reads
        // EffectiveEmail, and the view refresh then sets button states and layout.
        LoadSubForm();
        RefreshTrialButton();
        RefreshSubscriptionView();
        return tab;
    }

    /// <summary>
    /// Sizes the intro and card labels to the usable width and grows each label's height to fit its
    /// wrapped text. Example: a client width of 720, padding of 32, a 17-pixel scroll bar and a
    /// 10-pixel margin give 661, so card labels become 660 wide and the intro 661.
    /// </summary>
    void LayoutSubscription()
    {
        if (subscriptionFlow == null) return;
        FlowLayoutPanel fp = subscriptionFlow;
        int w = fp.ClientSize.Width - fp.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10;
        // Below 300 pixels, as during setup or in a tiny window, the layout is left alone.
        if (w < 300) return;
        if (lblSubIntro != null) lblSubIntro.Width = Math.Min(900, w);
        Label[] cardLabels = new Label[] { lblSubStatus, lblSubMsg, lblSubPlan, lblSubRenewal, lblSubCredits, lblSubCreditsChecked, lblSubDevice, lblSubActivation };
        for (int i = 0; i < cardLabels.Length; i++)
        {
            Label l = cardLabels[i];
            if (l == null) continue;
            l.Width = Math.Min(660, w);
            // The height of 2000 is only a ceiling for measuring; WordBreak wraps at the label
            // width. The result gets 2 pixels of slack and never drops below 20.
            Size measured = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 2000), TextFormatFlags.WordBreak);
            l.Height = Math.Max(20, measured.Height + 2);
        }
    }

    /// <summary>
    /// Uses the theme's primary or secondary button, then lets it size to its text with 12 pixels
    /// on each side, never smaller than 44 by 34.
    /// </summary>
    Button SubButton(string text, bool primary)
    {
        Button b = primary ? Theme.Primary(text, 120) : Theme.Secondary(text, 100);
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Padding = new Padding(12, 0, 12, 0);
        b.MinimumSize = new Size(44, 34);
        return b;
    }

    string SubFormPath()
    {
        // The form file lives in the roaming application data folder of the current Windows user,
        // separate from the questions data folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid", "subscription-form.json");
    }

    /// <summary>
    /// Encrypts with Windows DPAPI in current-user scope and no extra entropy, then Base64-encodes
    /// the result so it fits in JSON; only the same user account can reverse it.
    /// </summary>
    static string ProtectText(string s)
    {
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Reverse of ProtectText; it throws on bad Base64 or on data protected for another user, and
    /// its callers catch that.
    /// </summary>
    static string UnprotectText(string b64)
    {
        return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
            Convert.FromBase64String(b64), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Keeps the first three characters and replaces the rest with stars, capped at 14 stars.
    /// Example: a nine-character address becomes three letters and six stars, a 30-character one
    /// three letters and 14 stars, and a two-character one two stars.
    /// </summary>
    static string MaskEmail(string email)
    {
        if (string.IsNullOrEmpty(email)) return "";
        if (email.Length <= 3) return new string('*', email.Length);
        return email.Substring(0, 3) + new string('*', Math.Min(14, email.Length - 3));
    }

    /// <summary>
    /// While masked, the box holds stars, so the real address comes from savedEmail; otherwise the
    /// trimmed box text is used.
    /// </summary>
    string EffectiveEmail()
    {
        return (emailHidden && savedEmail.Length > 0) ? savedEmail : txtSubEmail.Text.Trim();
    }

    /// <summary>
    /// Switches the email box to a read-only masked display and shows Change; does nothing when no
    /// email is saved.
    /// </summary>
    void ShowMaskedEmail()
    {
        if (txtSubEmail == null || savedEmail.Length == 0) return;
        emailHidden = true;
        txtSubEmail.ReadOnly = true;
        txtSubEmail.Text = MaskEmail(savedEmail);
        if (btnSubEmailEdit != null) btnSubEmailEdit.Visible = true;
        // Enables the trial button directly here, without the email-format check that
        // RefreshTrialButton applies.
        if (btnSubTrial != null) btnSubTrial.Enabled = !subBusy;
    }

    /// <summary>
    /// Reads the saved form at startup. Any error, from a malformed file to a key that cannot be
    /// decrypted, is swallowed and the remaining fields stay empty.
    /// </summary>
    void LoadSubForm()
    {
        try
        {
            string p = SubFormPath();
            if (!File.Exists(p)) return;
            Dictionary<string, object> o = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(p));
            if (o == null) return;
            if (o.ContainsKey("key") && txtSubKey != null)
            {
                string key = UnprotectText(Convert.ToString(o["key"]));
                // The saved key goes into the box only when the state has no token, so an active
                // licence does not reappear as a pending key.
                bool signedIn = SubscriptionClient.HasToken(SubscriptionClient.Load(QuestionsDataFolder()));
                if (key.Length > 0 && !signedIn) txtSubKey.Text = key;
            }
            if (o.ContainsKey("email"))
            {
                savedEmail = Convert.ToString(o["email"]);
                ShowMaskedEmail();
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the form through SubscriptionFormStore.TrySave with ProtectText as the encryptor;
    /// keyOverride, when given, takes precedence over the box. Returns false on a failed save or
    /// any exception.
    /// </summary>
    bool SaveSubForm(string keyOverride = null)
    {
        try
        {
            string folder = Path.GetDirectoryName(SubFormPath());
            // The local savedEmail shadows the field; the field is set through this.savedEmail
            // below.
            string savedEmail; bool savedHidden; string safeError;
            string key = keyOverride != null ? keyOverride.Trim() : (txtSubKey != null ? txtSubKey.Text.Trim() : "");
            bool ok = SubscriptionFormStore.TrySave(folder, key, EffectiveEmail(), emailHidden,
                ProtectText, out savedEmail, out savedHidden, out safeError);
            if (!ok) return false;
            // The form switches to masked display only when the store reports that the email was
            // saved hidden.
            if (savedHidden)
            {
                this.savedEmail = savedEmail;
                ShowMaskedEmail();
            }
            return true;
        }
        catch { return false; }
    }

    void ShowFormSaveWarning()
    {
        SafeSetMessage(FormSaveWarning);
    }

    /// <summary>
    /// Returns the text unchanged if it already contains FormSaveWarning, and empty text becomes
    /// FormSaveWarning alone; otherwise a fixed notice about the unsaved key or email is appended
    /// on a new line.
    /// </summary>
    string WithFormWarning(string text)
    {
        if (text.IndexOf(FormSaveWarning, StringComparison.Ordinal) >= 0) return text;
        return text.Length == 0 ? FormSaveWarning
            : text + "\r\n" + "Your licence key or email could not be saved. The unsaved details are still shown here; try again before closing the app.";
    }

    string TrialMarkerPath()
    {
        return TrialMarkerPath(QuestionsDataFolder());
    }

    /// <summary>
    /// The marker file sits inside the given data folder, so each folder has its own marker.
    /// </summary>
    static string TrialMarkerPath(string folder)
    {
        return Path.Combine(folder, "trial-used.txt");
    }

    /// <summary>
    /// The trial counts as used if the marker exists or the saved plan is trial in any letter case;
    /// an error in either check counts as not used.
    /// </summary>
    bool TrialUsedOnThisPc()
    {
        try
        {
            if (File.Exists(TrialMarkerPath())) return true;
        }
        catch { }
        try
        {
            SubscriptionClient.State s = SubscriptionClient.Load(QuestionsDataFolder());
            if (s != null && string.Equals(s.Plan, "trial", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    static void MarkTrialUsed(string folder)
    {
        try
        {
            // Stores a sortable local timestamp; only the file's existence is read back.
            File.WriteAllText(TrialMarkerPath(folder), DateTime.Now.ToString("s"));
        }
        catch { }
    }

    void RefreshTrialButton()
    {
        if (btnSubTrial == null) return;
        bool used = TrialUsedOnThisPc();
        if (rowEmail != null) rowEmail.Visible = true;
        btnSubTrial.Visible = !used;
        if (used) return;
        btnSubTrial.Text = "Start free trial";
        string e = EffectiveEmail();
        btnSubTrial.Enabled = !subBusy && e.IndexOf('@') > 0 && e.LastIndexOf('.') > e.IndexOf('@');
    }

    /// <summary>
    /// Builds one left-to-right row: a 110-pixel label, the field, then any non-null buttons, each
    /// with an 8-pixel right margin; the row is added to flow and returned so callers can hide it.
    /// </summary>
    FlowLayoutPanel AddSubRow(FlowLayoutPanel flow, string label, Control field, params Control[] buttons)
    {
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 8)
        };
        row.Controls.Add(new Label { Text = label, Width = 110, Height = 24, Font = Theme.Body, ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 4, 8, 0) });
        field.Margin = new Padding(0, 0, 8, 0);
        row.Controls.Add(field);
        if (buttons != null)
            foreach (Control b in buttons)
            {
                if (b == null) continue;
                b.Margin = new Padding(0, 0, 8, 0);
                row.Controls.Add(b);
            }
        flow.Controls.Add(row);
        return row;
    }

    internal static string DefaultLicenceUrl
    {
        get { return Product.DefaultApiBase; }
    }

    /// <summary>
    /// Reloads the saved state from disk and repaints every plan, credit and device label. The plan
    /// colour is muted when signed out, the warning colour when lblSubMsg mentions a reach or check
    /// failure, and the OK colour otherwise.
    /// </summary>
    void RefreshSubscriptionView()
    {
        // Guard for calls made before the tab has been built.
        if (txtSubUrl == null) return;
        SubscriptionClient.State state = SubscriptionClient.Load(QuestionsDataFolder());
        // Only an empty server box is filled, so a URL the user typed survives refreshes.
        if (txtSubUrl.Text.Trim().Length == 0) txtSubUrl.Text = state.BackendUrl.Trim().Length > 0 ? state.BackendUrl : DefaultLicenceUrl;
        bool signedIn = SubscriptionClient.HasToken(state);
        DateTimeOffset now = DateTimeOffset.Now;
        lblSubStatus.Text = SubscriptionDisplay.Describe(state, now);

        // Example: trial becomes Free trial, pro becomes Pro, and an empty plan becomes Not
        // activated.
        string planName = (state.Plan ?? "").Trim();
        if (string.Equals(planName, "trial", StringComparison.OrdinalIgnoreCase)) planName = "Free trial";
        else if (planName.Length > 0) planName = char.ToUpperInvariant(planName[0]) + planName.Substring(1);
        else planName = "Not activated";
        if (lblSubPlan != null) lblSubPlan.Text = "Plan: " + planName;
        string renewalText = SubscriptionDisplay.RenewalLabel(state);
        if (lblSubRenewal != null) lblSubRenewal.Text = renewalText;
        // A problem is inferred from the current message text, so changing those messages also
        // changes the colours here.
        bool problem = (lblSubMsg != null && lblSubMsg.Text.IndexOf("could not reach", StringComparison.OrdinalIgnoreCase) >= 0)
            || (lblSubMsg != null && lblSubMsg.Text.IndexOf("could not be checked", StringComparison.OrdinalIgnoreCase) >= 0);
        Color statusColor = !signedIn ? Theme.Muted : (problem ? Theme.WarnText : Theme.OkText);
        if (lblSubPlan != null) lblSubPlan.ForeColor = statusColor;
        if (lblSubRenewal != null) lblSubRenewal.ForeColor = Theme.Muted;
        if (lblSubStatus != null) lblSubStatus.ForeColor = statusColor;

        if (lblSubCredits != null) lblSubCredits.Text = "Credits: " + state.CreditsRemaining.ToString() + " remaining";
        // Credits show in the OK colour only when signed in, above zero and with no problem;
        // otherwise they show the warning colour, or muted when signed out.
        if (lblSubCredits != null) lblSubCredits.ForeColor = !signedIn ? Theme.Muted : ((state.CreditsRemaining > 0 && !problem) ? Theme.OkText : Theme.WarnText);
        string checkedText = SubscriptionDisplay.CheckedAtText(state.CheckedAt);
        if (lblSubCreditsChecked != null) lblSubCreditsChecked.Text = checkedText;
        if (lblSubCreditsChecked != null) lblSubCreditsChecked.ForeColor = Theme.Muted;

        if (lblSubDevice != null) lblSubDevice.Text = "This PC: " + Environment.MachineName;
        if (lblSubActivation != null) { lblSubActivation.Text = SubscriptionDisplay.ActivationLabel(state); lblSubActivation.ForeColor = signedIn ? Theme.OkText : Theme.Muted; }

        // Button state depends on subBusy, so a refresh during an action keeps the buttons
        // disabled.
        SetSubButtons(!subBusy);
        LayoutSubscription();
    }

    /// <summary>
    /// Sets all action buttons together; the trial button here only needs an @ after the first
    /// character, and Move may be absent. The full email rule is applied afterwards by
    /// RefreshTrialButton in SafeUiCleanup.
    /// </summary>
    void SetSubButtons(bool enabled)
    {
        btnSubActivate.Enabled = enabled;
        btnSubTrial.Enabled = enabled && txtSubEmail.Text.Trim().IndexOf('@') > 0;
        btnSubCheck.Enabled = enabled;
        btnSubSubscribe.Enabled = enabled;
        if (btnSubMove != null) btnSubMove.Enabled = enabled;
        btnSubDeactivate.Enabled = enabled;
    }

    /// <summary>
    /// Opens the locked session on the questions data folder; on failure it writes a StateMessage
    /// to lblSubMsg and returns null. With setIdentity it also binds the session to backendUrl,
    /// disposing the session if that fails.
    /// </summary>
    SubscriptionUpdateSession OpenUpdateSession(string backendUrl, bool setIdentity)
    {
        SubscriptionUpdateSession session; string error;
        if (!SubscriptionUpdateSession.TryOpen(QuestionsDataFolder(), out session, out error))
        {
            lblSubMsg.Text = StateMessage(error); return null;
        }
        if (setIdentity && !session.EnsureIdentity(backendUrl, out error))
        {
            session.Dispose(); lblSubMsg.Text = StateMessage(error); return null;
        }
        return session;
    }

    /// <summary>
    /// Opens without identity; a session with no token is returned as it is, while a signed-in one
    /// is bound to its saved backend URL or the default.
    /// </summary>
    SubscriptionUpdateSession OpenExistingSession()
    {
        SubscriptionUpdateSession s = OpenUpdateSession("", false);
        if (s == null) return null;
        if (!SubscriptionClient.HasToken(s.State)) return s;
        string error;
        string backendUrl = s.State.BackendUrl.Trim().Length > 0 ? s.State.BackendUrl : DefaultLicenceUrl;
        if (!s.EnsureIdentity(backendUrl, out error))
        {
            s.Dispose(); lblSubMsg.Text = StateMessage(error); return null;
        }
        return s;
    }

    /// <summary>
    /// Maps session error codes to user text; any unknown code gets the generic message.
    /// </summary>
    static string StateMessage(string error)
    {
        if (error == "state_busy")
            return "Another subscription operation is in progress. No request was sent; try again shortly.";
        if (error == "state_unreadable")
            return "The saved activation could not be read, so this request was not sent. Your saved activation was left unchanged. Contact support if this continues.";
        if (error == "state_stale")
            return "The saved activation changed before this request started, so it was not sent. Your saved activation was left unchanged. Try again.";
        if (error == "state_unavailable")
            return "The saved activation could not be opened, so this request was not sent. Your saved activation was left unchanged.";
        if (error == "state_disposed")
            return "This subscription action is no longer active. No request was sent.";
        return "The saved activation could not be opened, so this request was not sent. Try again.";
    }

    static string ResultSaveMessage(string error)
    {
        return "The request may already have been processed, but the result could not be saved. Your saved activation was left unchanged. Check your licence status before trying again.";
    }

    /// <summary>
    /// Appends a note when the data folder now resolves to a different full path (compared without
    /// case) from the session's folder. A failure resolving the path counts as unchanged, and text
    /// that already carries the note is returned as it is.
    /// </summary>
    string WithFolderWarning(SubscriptionUpdateSession session, string text)
    {
        string warning = " The data folder changed during this action; the result was saved in the folder that was active when it started.";
        if (text.IndexOf(warning, StringComparison.Ordinal) >= 0) return text;
        bool changed = false;
        try { changed = !string.Equals(session.Folder, Path.GetFullPath(QuestionsDataFolder()), StringComparison.OrdinalIgnoreCase); }
        catch { }
        return changed ? text + warning : text;
    }

    /// <summary>
    /// Saves the session state before showing anything; if that fails, the result message is shown
    /// and the caller gets false. Otherwise the ok text, the server message or a fallback is shown,
    /// the view is refreshed and a health refresh requested, and true is returned even when r.Ok
    /// was false.
    /// </summary>
    bool FinishSubAction(SubscriptionUpdateSession session, SubscriptionClient.Reply r, string okText)
    {
        string error;
        if (!session.Save(out error))
        {
            lblSubMsg.Text = ResultSaveMessage(error); return false;
        }
        lblSubMsg.Text = WithFolderWarning(session, r.Ok ? okText : (r.Message.Length > 0 ? r.Message : "That did not work. Try again."));
        RefreshSubscriptionView();
        RequestHealthRefresh(); return true;
    }

    /// <summary>
    /// Single-flight wrapper: a second call while subBusy is set returns at once. The buttons stay
    /// disabled for the duration and are restored by SafeUiCleanup in the finally block, even after
    /// an exception.
    /// </summary>
    async Task RunSubAction(Func<Task> body)
    {
        if (subBusy) return;
        subBusy = true;
        SetSubButtons(false);
        lblSubMsg.Text = "Please wait...";
        try
        {
            Task result = body();
            // A body that returns a null task is treated as already finished.
            if (result != null) await result;
        }
        catch (ObjectDisposedException disposed)
        {
            // A disposed control means the form changed under the action; this is reported and
            // shown as an interruption.
            LicenceConcurrency.NotifyObjectDisposed(disposed);
            SafeSetMessage("This subscription action was interrupted because the screen changed. No request was sent.");
        }
        catch (Exception exception)
        {
            LicenceConcurrency.NotifyUnexpected(exception);
            SafeSetMessage("The subscription action was interrupted before it could finish. Your saved activation was not changed by this UI error.");
        }
        finally
        {
            subBusy = false;
            SafeUiCleanup();
        }
    }

    void SafeSetMessage(string text)
    {
        // Does nothing once the form or label is disposed, as happens when the window closes
        // during an await.
        if (IsDisposed || Disposing || lblSubMsg == null || lblSubMsg.IsDisposed) return;
        try { lblSubMsg.Text = text; } catch { }
    }

    void SafeUiCleanup()
    {
        // Skipped when the form is going away; each step is guarded so that one failure does not
        // block the other.
        if (IsDisposed || Disposing) return;
        try { SetSubButtons(true); } catch { }
        try { RefreshTrialButton(); } catch { }
    }

    async Task ActivateKey()
    {
        await RunSubAction(ActivateKeyCore);
    }

    /// <summary>
    /// Chooses the key to activate and reuses a still-valid cached validation instead of calling
    /// the server. It then saves the session, and on success stores the key in the form and records
    /// the account.
    /// </summary>
    async Task ActivateKeyCore()
    {
        SubscriptionUpdateSession session = OpenExistingSession(); if (session == null) return;
        using (session)
        {
        // Saved credentials are detected by the literal "key" property name in the stored form
        // JSON.
        bool credentialsAreSaved = SubscriptionFormStore.Json(session.Folder).IndexOf("\"key\"", StringComparison.Ordinal) >= 0;
        // TryReconcileActivationKey chooses between the stored key and the typed key; an empty
        // result leads to the format error below, with no request sent.
        bool keyUnambiguous = SubscriptionLicenceKeys.TryReconcileActivationKey(
            session.State.Key, txtSubKey.Text, credentialsAreSaved, out string activationKey) && activationKey.Length > 0;
        // Cache reuse is checked only when the reconcile succeeded.
        bool useCache = keyUnambiguous && SubscriptionLicenceKeys.CanReuseValidatedCache(
            activationKey, session.State.ValidatedKey, session.State.ValidatedAt, DateTimeOffset.Now);
        SubscriptionClient.Reply r;
        if (activationKey.Length == 0) r = new SubscriptionClient.Reply { Ok = false, Message = "Licence keys must look like AID-xxxxxxxxxxxxxxxxxxxxxx" };
        else if (useCache)
        {
            // Builds a reply from the stored state so that FinishSubAction treats it like a server
            // answer, with the validation time as CheckedAt.
            r = new SubscriptionClient.Reply();
            r.Ok = true;
            r.Key = session.State.ValidatedKey;
            r.Plan = session.State.Plan;
            r.CreditsRemaining = session.State.CreditsRemaining;
            r.CreditsAllowance = session.State.CreditsAllowance;
            r.RenewsAt = session.State.RenewsAt;
            r.ExpiresAt = session.State.ExpiresAt;
            r.DeviceLimit = session.State.DeviceLimit;
            r.Email = session.State.Email;
            r.CheckedAt = session.State.ValidatedAt.ToString("o");
        }
        else r = await SubscriptionClient.Activate(session.State, activationKey);
        if (FinishSubAction(session, r, "Locked in. You're on the " + r.Plan + " plan.") && r.Ok)
        {
            lblSubStatus.ForeColor = Theme.OkText;
            btnSubActivate.Visible = false;
            btnSubSubscribe.Visible = false;
            // Begin and Finish bracket the form save; the finally block makes Finish run even if
            // SaveSubForm throws.
            SubscriptionCredentialMemory.BeginActiveSave(SubFormPath());
            bool saved;
            try
            {
                // The form is saved only when the session now holds a token.
                saved = SubscriptionClient.HasToken(session.State) && SaveSubForm(activationKey);
            }
            finally
            {
                SubscriptionCredentialMemory.FinishActiveSave();
            }
            if (saved)
            {
                if (values("email").Length > 0) { savedEmail = values("email"); ShowMaskedEmail(); lblSubMsg.Text = WithFolderWarning(session, "Email saved: " + MaskEmail(savedEmail)); }
                string historyEmail = savedEmail;
                PersistActiveStateEmail(session.Folder, r.BackendUrl, r.Email, ref historyEmail, FormSaveWarning);
                string folderAfter = SubscriptionAccountStore.CheckoutFolderIdentity(session.Folder);
                // Records the account with the same key before and after, no backup usage, and a
                // callback that reports whether the form now holds a saved key.
                SubscriptionClient.TryRecordCheckoutAccount(
                    QuestionsDataFolder(), activationKey, null, null,
                    activationKey, folderAfter,
                    delegate { return SubscriptionFormStore.Json(session.Folder).IndexOf("\"key\"", StringComparison.Ordinal) >= 0; });
                RefreshTrialButton();
            }
        }
        if (!r.Ok && string.Equals(r.Error, "device_limit", StringComparison.OrdinalIgnoreCase)) { btnSubMove.Visible = true; lblSubMsg.Text = DeviceLimitMoveMessage(); } else if (r.Ok) btnSubMove.Visible = false;
        }
    }

    string DeviceLimitMoveMessage()
    {
        return "This licence is already active on the maximum number of computers. Press \"Move my licence to this computer\" to release the old computer(s). Self-service moves are available once every 30 days. If you moved it recently, email support@licence-help.example for help.";
    }

    async Task MoveLicenceAction()
    {
        await RunSubAction(MoveLicenceCore);
    }

    /// <summary>
    /// Requests a move, then asks for confirmation before writing the returned licence into the
    /// session; cooldown replies and a declined confirmation return without saving the session.
    /// </summary>
    async Task MoveLicenceCore()
    {
        SubscriptionUpdateSession session = OpenExistingSession(); if (session == null) return;
        using (session)
        {
        SubscriptionClient.Reply r = await SubscriptionClient.MoveLicence(session.State);
        if (r.Result == "thirty_day_cooldown" || r.Result == "lifetime_cap_reached")
        {
            lblSubMsg.Text = "Self-service moves are available once every 30 days. If you moved it recently, email support@licence-help.example for help.";
            return;
        }
        if (r.Ok)
        {
            // The dialog appears after the server has replied; Cancel only skips the local state
            // update.
            DialogResult confirm = MessageBox.Show("This releases this licence from all other computers and resets your daily device familiarisation limit. A previously moved licence can no longer be moved by a second self-service move. Continue?", "Move licence", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (confirm != DialogResult.OK) return;
            // Same key rule as checkout: an AID- prefix and at least 20 characters, or else a key
            // parsed from the message.
            string key = r.Key; if (!(key.StartsWith("AID-") && key.Length >= 20)) SubscriptionClient.TryParseKey(r.Message, out key);
            if (key.Length == 0) { lblSubMsg.Text = "Move applied; enter the licence key, then press Activate."; return; }
            string movedKeyBefore = SubscriptionAccountStore.CheckoutApplyKey(session.State.Key);
            // Identity is bound to the backend named in the reply before any state is changed.
            if (!session.EnsureIdentity(r.BackendUrl, out string identityError)) { lblSubMsg.Text = StateMessage(identityError); return; }
            session.State.Key = key; session.State.Plan = r.Plan;
            session.State.CreditsRemaining = r.CreditsRemaining; session.State.CreditsAllowance = r.CreditsAllowance;
            session.State.RenewsAt = r.RenewsAt; session.State.ExpiresAt = r.ExpiresAt;
            session.State.DeviceLimit = r.DeviceLimit; session.State.CheckedAt = r.CheckedAt;
            session.State.LastEnterpriseDeviceNumber = 0; session.State.BackendUrl = r.BackendUrl; session.State.Email = r.Email;
            // Clears the cached validation key and resets its time to the Unix epoch.
            session.State.ValidatedKey = ""; session.State.ValidatedAt = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            string historyEmail = session.State.Email ?? "";
            // The email is persisted and the account recorded only when the session saved.
            if (FinishSubAction(session, r, "Licence moved to this computer.")) { btnSubMove.Visible = false; PersistActiveStateEmail(session.Folder, r.BackendUrl, r.Email, ref historyEmail, FormSaveWarning); SubscriptionClient.TryRecordCheckoutAccount(
                    QuestionsDataFolder(), movedKeyBefore, null, null,
                    key, SubscriptionAccountStore.CheckoutFolderIdentity(session.Folder),
                    null); }
        }
        else if (r.Message.IndexOf("Email delivery is not deployed", StringComparison.OrdinalIgnoreCase) >= 0 || r.Message.IndexOf("logged separately", StringComparison.OrdinalIgnoreCase) >= 0)
            lblSubMsg.Text = "Move request received. Licence-move email delivery is not deployed yet; it is logged separately and no email was sent.";
        else lblSubMsg.Text = r.Message.Length > 0 ? r.Message : "Move not available right now. Try again shortly.";
        }
    }

    /// <summary>
    /// Checks the email before taking the busy flag, so a bad address only shows guidance and
    /// focuses the box.
    /// </summary>
    async Task StartTrialAction()
    {
        string email = EffectiveEmail();
        if (email.IndexOf('@') <= 0 || email.LastIndexOf('.') <= email.IndexOf('@'))
        {
            lblSubMsg.Text = "Enter your email address above, then press Start free trial.";
            txtSubEmail.Focus(); return;
        }
        await RunSubAction(async delegate
        {
            // Unlike the other actions, this binds the session to the server URL in the box, so a
            // trial can start without a saved activation.
            SubscriptionUpdateSession session = OpenUpdateSession(txtSubUrl.Text.Trim(), true); if (session == null) return;
            using (session)
            {
                // Read before the request, because MarkTrialUsed below creates the marker.
                bool trialAlreadyUsed = TrialUsedOnThisPc();
                (string Trials, string Subscribes) backupUsage = SubscriptionClient.BackupUsage(session.Folder);
                string keyBefore = SubscriptionAccountStore.CheckoutApplyKey(session.State.Key);
                SubscriptionClient.Reply r = await SubscriptionClient.StartTrial(session.State, email);
                // The already-used wording appears only when this PC had already used the trial
                // and the server message says so; otherwise the issued-by-email text is shown.
                bool trialLine = trialAlreadyUsed && r.Message.IndexOf("already been used", StringComparison.OrdinalIgnoreCase) >= 0;
                // Any other refusal keeps the server's message that FinishSubAction showed.
                if (FinishSubAction(session, r, "Free trial started. Check your email for your licence key.") && (r.Ok || trialLine))
                {
                string parsed = "";
                // A key is accepted when the reply key starts with AID-, or, for a successful
                // reply without one, when a key can be parsed from the message.
                bool accepted = (r.Ok && !r.Key.StartsWith("AID-") && SubscriptionClient.TryParseKey(r.Message, out parsed))
                    || r.Key.StartsWith("AID-") || parsed.Length > 0;
                string accountKey = r.Key.StartsWith("AID-") ? r.Key : parsed;
                // When nothing was accepted, the key identity afterwards stays the session's
                // current key.
                string keyAfter = SubscriptionAccountStore.CheckoutApplyKey(accepted ? accountKey : session.State.Key);
                string folderAfter = SubscriptionAccountStore.CheckoutFolderIdentity(session.Folder);
                SubscriptionClient.TryRecordCheckoutAccount(
                    QuestionsDataFolder(), keyBefore, backupUsage.Trials, backupUsage.Subscribes,
                    keyAfter, folderAfter,
                    null);
                lblSubMsg.Text = WithFolderWarning(session, (trialLine
                    ? "You've already used the free trial on this computer. That offer is based on the email address, and this one has already been used."
                    : "Licence issued by email.") + " If you don't see it, check your spam or junk folder.");
                // Marks the trial as used in the session's folder after an accepted or already-used
                // reply, whether or not a key came back.
                MarkTrialUsed(session.Folder); RefreshTrialButton();
                // Fills the key box from values("key") only when the box is empty.
                if (txtSubKey.Text.Trim().Length == 0 && values("key").Length > 0) txtSubKey.Text = values("key");
                }
            }
        });
    }
}
