/*
 * Gathers install-level chores for the settings window: deciding whether a stored licence is
 * active, keeping a local Ollama model loaded, applying one-time setup files, and building
 * FlowLayoutPanel pieces for the settings pages. Warm-up requests pass through
 * LocalFallbackPolicy.ShouldWarmOnRequest. A shared warming flag lets only one load run at a time.
 * The load and its residency polling run on a pool thread, and results are posted back to the UI
 * with BeginInvoke, with up to three attempts. Pending setup files are captured into fields first
 * and deleted only after their value has been used and the file still holds the captured content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal partial class ConfigEditor : System.Windows.Forms.Form {
    /// <summary>
    /// Starts the warm-up at attempt 0, which is the only attempt that shows the opening "Loading"
    /// message in the status bar.
    /// </summary>
    private void WarmUpOllama()
    {
        if (UiTest) return; // never probe Ollama while the synthetic UI test is running
        WarmUpOllama(0);
    }
    // True when this install has its own stored, unexpired active licence.
    internal bool StoredLicenceActive()
    {
        // Any exception while loading or checking the stored state lands in the catch and gives
        // false, so an unreadable store counts as unlicensed.
        try
        {
            SubscriptionClient.State stored = SubscriptionClient.Load(QuestionsDataFolder());
            if (stored == null || !SubscriptionClient.HasToken(stored)) return false;
            // A null Status becomes an empty string and fails here; "Active " passes because the
            // value is trimmed and compared case-insensitively.
            if (!string.Equals((stored.Status ?? "").Trim(), "active", StringComparison.OrdinalIgnoreCase)) return false;
            DateTimeOffset expires;
            // AssumeUniversal reads an expiry without an offset as UTC; a null or unparsable
            // ExpiresAt gives false rather than an open-ended licence.
            if (!DateTimeOffset.TryParse(stored.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out expires)) return false;
            // Strict greater-than, so a licence whose expiry equals the current instant counts as
            // expired.
            return expires > DateTimeOffset.UtcNow;
        }
        catch { return false; }
    }
    // Account-first mode once the customer has their own active licence this install.
    internal bool IsCloudFirstLicensed()
    {
        // Returns the same result as StoredLicenceActive; no other condition is checked here.
        return StoredLicenceActive();
    }
    // True when the configured local model appears to be loaded right now.
    internal bool LocalModelIsLoaded()
    {
        try
        {
            // Trimming the trailing slash makes a base URL typed with or without a final "/" give
            // the same string.
            string url = txtOllamaUrl.Text.Trim().TrimEnd('/');
            string model = WarmModelName();
            // With a blank URL or model name, the result is false and ModelIsLoaded is never
            // called.
            if (url.Length == 0 || model.Length == 0) return false;
            return ModelIsLoaded(url, model);
        }
        catch { return false; }
    }
    // Keep a local model ready when the fallback policy asks for it, warming it no more than
    // every 10 minutes.
    private void MaybeWarmLocalModel()
    {
        try
        {
            // The policy is checked before the throttle, so a refused request does not use up the
            // 10-minute window.
            if (!LocalFallbackPolicy.ShouldWarmOnRequest(LocalFallbackModeValue(), chkOllamaOn != null && chkOllamaOn.Checked,
                LocalFailureLimitValue(), LocalFallbackPolicy.Streak)) return;
            // Unlike WarmUpOllama, this path does not fall back to WarmModelName when the warm
            // list is empty; it simply does nothing.
            if (WarmModels().Count == 0) return;
            // lastWarmAttempt is set before warming starts, so even a warm-up that returns early
            // still holds the window: a call 9 minutes later returns here, and one 10 minutes
            // later goes ahead.
            if ((DateTime.UtcNow - lastWarmAttempt).TotalMinutes < 10.0) return;
            lastWarmAttempt = DateTime.UtcNow;
            WarmUpOllama(0);
        }
        catch { }
    }

    // Ask for the configured local model when the fallback policy wants it warm. BeginInvoke keeps
    // this safe to call from the connection's worker thread.
    internal static void RequestLocalModel()
    {
        // With no open editor there is nothing to warm, so the request is dropped.
        ConfigEditor editor = Current;
        if (editor == null) return;
        try
        {
            // The policy is checked before posting, so a refused request adds nothing to the UI
            // queue; MaybeWarmLocalModel checks it again on the UI thread.
            if (!LocalFallbackPolicy.ShouldWarmOnRequest(editor.LocalFallbackModeValue(),
                editor.chkOllamaOn != null && editor.chkOllamaOn.Checked,
                editor.LocalFailureLimitValue(), LocalFallbackPolicy.Streak)) return;
            // BeginInvoke queues the call and returns at once; if it throws, for example before
            // the form has a handle, the catch drops the request.
            editor.BeginInvoke(new Action(delegate { editor.MaybeWarmLocalModel(); }));
        }
        catch { }
    }
    // Loads every configured local model into memory off-thread and checks that they are resident.
    // The status bar reports only a slow or unconfirmed load; progress shows in the AI console.
    private void WarmUpOllama(int attempt)
    {
        // The gate is checked on every attempt, so switching the policy or the Ollama checkbox off
        // between attempts ends the retry chain.
        if (!LocalFallbackPolicy.ShouldWarmOnRequest(LocalFallbackModeValue(), chkOllamaOn != null && chkOllamaOn.Checked,
            LocalFailureLimitValue(), LocalFallbackPolicy.Streak)) return;
        string url = txtOllamaUrl.Text.Trim().TrimEnd('/');
        List<string> models = WarmModels();
        // If no warm list is configured, the single WarmModelName is used; if that name is blank,
        // the blank-entry removal below empties the list and the call returns at the next check.
        if (models.Count == 0) models = new List<string>(new string[] { WarmModelName() });
        // Strip blank entries before warming.
        models.RemoveAll(delegate(string m) { return string.IsNullOrEmpty(m) || m.Trim().Length == 0; });
        // GPU and context values are captured here so the worker thread passes strings to
        // TryOllamaChat and never reads these text boxes itself.
        string gpu = txtOllamaGpu.Text.Trim();
        string ctx = txtOllamaCtx.Text.Trim();
        if (url.Length == 0 || models.Count == 0) return;
        // CompareExchange atomically sets warming from 0 to 1. If a load already holds it, this
        // call returns without warming, and that includes a scheduled retry.
        if (Interlocked.CompareExchange(ref warming, 1, 0) != 0) return; // a load is already in progress
        if (attempt == 0) SetBarStatus("Loading the local AI model (" + string.Join(", ", models.ToArray()) + ")... this can take a minute.");
        ThreadPool.QueueUserWorkItem(delegate
        {
            // After the load request, residency is polled up to 10 times at 3-second intervals, so
            // a load is judged after about 30 seconds at most.
            TryOllamaChat(url, models.ToArray(), gpu, ctx);
            bool loaded = false;
            for (int p = 0; p < 10 && !loaded; p++)
            {
                Thread.Sleep(3000);
                loaded = ModelIsLoaded(url, models);
            }
            // The flag is cleared before reporting and before any retry, so the retry's
            // CompareExchange can take it again.
            Interlocked.Exchange(ref warming, 0);
            RichTextBox panel = AiConsole;
            if (panel != null)
            {
                // AppendText and the status bar must run on the UI thread, so the report is posted
                // through the console's BeginInvoke.
                panel.BeginInvoke(new Action(delegate {
                    // Attempt 0 clears the bar on success or says the model is still loading;
                    // later attempts write to the bar only on failure, so a successful retry
                    // leaves the bar unchanged.
                    if (attempt == 0) SetBarStatus(loaded ? "" : "The local AI model is still loading... it will be ready shortly.");
                    else if (!loaded) SetBarStatus("Could not pre-load the local model - it will load on first answer (or retry: set Local (Ollama) on).");
                    string note = loaded
                        ? "Local model active: " + string.Join(", ", models.ToArray())
                        : "Local model not confirmed loaded (attempt " + (attempt + 1) + " of 3).";
                    panel.AppendText("> Buddy: " + note + Environment.NewLine, CurrentAiStatusColour());
                    panel.ScrollToCaret();
                }));
                // The retry sleeps 15 seconds on the pool thread and then posts WarmUpOllama to
                // the UI thread; attempt < 2 allows at most three attempts in total.
                if (!loaded && attempt < 2)
                { System.Threading.Thread.Sleep(15000); BeginInvoke(new Action(delegate { WarmUpOllama(attempt + 1); })); }
            }
            else if (!loaded && attempt < 2)
            { System.Threading.Thread.Sleep(15000); BeginInvoke(new Action(delegate { WarmUpOllama(attempt + 1); })); }
        });
    }
    // Reads a pending setup file once, so later steps act on that exact content.
    internal static bool TryReadPendingText(string path, out string value)
    {
        // value is an empty string on failure, so callers never receive null; any read exception
        // gives false.
        value = "";
        try { value = File.ReadAllText(path); return true; } catch { return false; }
    }

    // Deletes the pending file only after the save succeeded, so a failed save leaves the
    // hand-off available for a later retry.
    internal static bool SaveThenConsumePendingFile(string path, string value, Func<string, bool> save)
    {
        // A null save delegate, a false result or an exception from save all return false and
        // leave the file in place.
        if (save == null) return false;
        try { if (!save(value)) return false; } catch { return false; }
        // A failed delete is ignored and true is still returned because the value is already
        // saved, so the file may still exist on the next start.
        try { File.Delete(path); } catch { }
        return true;
    }

    // Generic consume-once guard: reads `path`, compares the trimmed content with `expected`, and deletes the file only when the
    // captured value is still present. A fresh hand-off written by another launch in the meantime is left intact.
    internal static bool ConsumePendingIfContentUnchanged(string path, string expected)
    {
        // A null or empty path or expected value returns false without touching any file.
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(expected)) return false;
        string now;
        if (!TryReadPendingText(path, out now)) return false;
        // Both sides are trimmed and compared ordinally, so "abc\n" matches "abc" but "ABC" does
        // not.
        if (!string.Equals(now.Trim(), expected.Trim(), StringComparison.Ordinal)) return false;
        // If the delete fails, the result is false, so callers keep their pending state and can
        // try again later.
        try { File.Delete(path); } catch { return false; }
        return true;
    }

    // Shared success predicate for the Twitch and Spotify completion paths.
    internal static bool ConsumePendingOnSuccess(bool succeeded, string path, string expected)
    {
        // The && short-circuits, so when succeeded is false the file is never read or deleted.
        return succeeded && ConsumePendingIfContentUnchanged(path, expected);
    }

    private string PendingFile(string name)
    {
        // Every pending hand-off file is looked up by name inside QuestionsDataFolder.
        string folder = QuestionsDataFolder();
        return Path.Combine(folder, name);
    }

    private void MigrateLegacyPendingLicense()
    {
        try
        {
            // Moves a plaintext hand-off from the old roaming folder into protected storage. The plaintext
            // source is removed only after both the protected copy and an encrypted rollback copy read back intact.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string source = Path.Combine(appData, "Stream Buddy", "pending-license.txt");
            // If the legacy file is missing or holds only whitespace, nothing is migrated.
            if (!File.Exists(source)) return;
            string value;
            if (!PendingSecret.TryRead(source, out value) || value.Trim().Length == 0) return;
            string destination = PendingFile("pending-license.txt");
            // A destination that already exists and is protected is not overwritten; if its
            // content differs from the legacy value, the read-back check below fails and the
            // plaintext source is kept.
            if (!File.Exists(destination) || !PendingSecret.IsProtected(destination)) PendingSecret.Write(destination, value.Trim());
            string protectedValue;
            // The protected copy must read back equal to the trimmed source value; otherwise the
            // method stops and the plaintext stays.
            if (!PendingSecret.TryRead(destination, out protectedValue) || !string.Equals(protectedValue.Trim(), value.Trim(), StringComparison.Ordinal)) return;

            string rollbackFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Stream Aid Security Rollback");
            Directory.CreateDirectory(rollbackFolder);
            // The UTC timestamp has one-second resolution, so repeated migrations write separate
            // rollback copies.
            string rollback = Path.Combine(rollbackFolder,
                "pending-license-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + ".dpapi");
            PendingSecret.Write(rollback, value.Trim());
            string rollbackValue;
            if (!PendingSecret.TryRead(rollback, out rollbackValue) ||
                !string.Equals(rollbackValue.Trim(), value.Trim(), StringComparison.Ordinal)) return;
            // This delete is reached only after both read-backs match; any exception earlier goes
            // to the catch and leaves the source in place.
            File.Delete(source);
            SetBarStatus("An old plaintext access-code hand-off was migrated and removed.");
        }
        catch { }
    }

    // Picks up one-time setup values that were written for this install.
    // - Spotify Client ID: saved into the Spotify settings
    // - Twitch: the chat account is checked and the hand-off consumed once it is present
    private async System.Threading.Tasks.Task ConsumePendingSetup()
    {
        try
        {
            // A non-empty pendingSpotifyFile means an earlier capture has not been consumed yet,
            // so the file is not read again.
            if (pendingSpotifyFile.Length == 0)
            {
                string path = PendingFile("pending-spotify-client-id.txt");
                string value;
                // Capture only when the file is currently readable.
                if (File.Exists(path) && TryReadPendingText(path, out value))
                {
                    string clientId = value.Trim();
                    // A trimmed value shorter than 4 characters, such as "ab", counts as invalid
                    // and is deleted.
                    if (clientId.Length < 4)
                    {
                        // Present-but-invalid file (whitespace-only/truncated/corrupt): remove it without touching saved settings.
                        try { File.Delete(path); } catch { }
                    }
                    else
                    {
                        // Ignore a leading UTF-8 BOM so a repeated setup is recognized.
                        string uniqueSpotify = clientId.TrimStart('\uFEFF');
                        SpotifySetup.CancelInteractiveSetup();
                        spotifyStatus = SpotifyStatus.NotSetUp;
                        pendingSpotifyClientId = clientId;
                        spotify = null;
                        // Both pending fields are set before consuming, because
                        // ConsumePendingSpotifyIfUnchanged returns early when either is empty.
                        pendingSpotifyFile = path;
                        SaveSettings();
                        // Only delete a pending file after its exact captured content has been persisted.
                        ConsumePendingSpotifyIfUnchanged(SaveSpotifyClientId(uniqueSpotify));
                    }
                }
            }
            if (pendingTwitchFile.Length == 0)
            {
                string path = PendingFile("pending-twitch-bot.txt");
                string value;
                if (File.Exists(path) && TryReadPendingText(path, out value))
                {
                    pendingTwitchFile = path;
                    // The marker is the file's trimmed content; the file is deleted later only if
                    // it still holds this text.
                    pendingTwitchMarker = value.Trim();
                    twitchStatus = TwitchStatus.NotSetUp;
                    SaveSettings();
                    // Only delete a pending file once the Twitch account is present.
                    ConsumePendingTwitchIfAccountPresent();
                }
            }
        }
        catch (Exception e) { SetBarStatus("Setup failed: " + e.Message, true); }
        // Setup's licence code (pending-license.txt with pending-server.txt) is activated once, by
        // InitAsyncTail, which runs next.
        // The legacy migration runs last in its own try, so a failure in the steps above cannot
        // stop it.
        try { MigrateLegacyPendingLicense(); } catch { }
    }

    private void ConsumePendingSpotifyIfUnchanged(bool actionSucceeded)
    {
        if (pendingSpotifyFile.Length == 0 || pendingSpotifyClientId.Length == 0) return;
        if (!ConsumePendingOnSuccess(actionSucceeded, pendingSpotifyFile, pendingSpotifyClientId)) return;
        pendingSpotifyFile = "";
        pendingSpotifyClientId = "";
    }

    private void ConsumePendingTwitchIfAccountPresent()
    {
        if (pendingTwitchFile.Length == 0 || pendingTwitchMarker.Length == 0) return;
        string account = "";
        try { account = TwitchAccount(); } catch { }
        if (account.Length == 0) return;
        // true is passed as the success flag because finding the account is the success condition
        // here.
        if (!ConsumePendingOnSuccess(true, pendingTwitchFile, pendingTwitchMarker)) return;
        pendingTwitchFile = "";
        pendingTwitchMarker = "";
    }

    internal static string AppSettingsPath()
    {
        // During a UI test with BotConfigPath set, settings sit beside that config file; otherwise
        // they go in a "Stream Aid" folder under roaming AppData.
        string dir = (ConfigEditor.UiTest && !string.IsNullOrEmpty(ConfigEditor.BotConfigPath))
            ? Path.GetDirectoryName(ConfigEditor.BotConfigPath)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
        // CreateDirectory does nothing if the folder exists, so callers can write the returned
        // path right away.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "app-settings.json");
    }

    private Label FlowHeading(FlowLayoutPanel flow, string text)
    {
        // With AutoSize off and only the height fixed, the width stays at the Label default unless
        // the caller sets it on the returned label.
        Label label = new Label { Text = text, AutoSize = false, Height = 26,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Theme.Accent, Margin = new Padding(0, 10, 0, 4) };
        flow.Controls.Add(label);
        return label;
    }

    private Label FlowText(FlowLayoutPanel flow, string text, Color colour)
    {
        // The fixed 62-pixel height leaves room for a few wrapped lines; longer text is clipped.
        Label label = new Label { Text = text, AutoSize = false, Height = 62, ForeColor = colour, Margin = new Padding(0, 2, 0, 6) };
        flow.Controls.Add(label);
        return label;
    }

    private FlowLayoutPanel FlowRow(FlowLayoutPanel flow, params Control[] controls)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 2, 0, 6) };
        // Each control's margin is replaced with an 8-pixel right gap, which overrides any margin
        // the caller set.
        foreach (Control control in controls) { control.Margin = new Padding(0, 0, 8, 0); row.Controls.Add(control); }
        flow.Controls.Add(row);
        return row;
    }

    private FlowLayoutPanel TikGroup(FlowLayoutPanel parent, string title, string helper)
    {
        FlowLayoutPanel group = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 7, 0, 9) };
        group.Controls.Add(new Label { Text = title, AutoSize = false, Height = 27, Font = Theme.Section,
            ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 2) });
        // The helper line is left out when helper is null or empty.
        if (!string.IsNullOrEmpty(helper)) group.Controls.Add(TikHelper(helper));
        parent.Controls.Add(group);
        return group;
    }

    private Label TikHelper(string text)
    {
        // At a fixed 34-pixel height, helper text beyond about two lines is clipped.
        return new Label { Text = text, AutoSize = false, Height = 34, Font = Theme.HelperMain,
            ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 6) };
    }

    // Label + helper stacked above a control, within a full-width band.
    private void TikMessageField(FlowLayoutPanel parent, string label, string note, TextBox box)
    {
        // Controls are added in this order: the label, then the box, then the helper note, so the
        // note appears below the box.
        parent.Controls.Add(new Label { Text = label, AutoSize = true, Font = Theme.Body,
            ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 2) });
        parent.Controls.Add(box);
        parent.Controls.Add(TikHelper(note));
    }
}
