/*
 * Declares the state of the live-streamer assistant's settings window: constants for user-facing
 * messages and labels, fields for the controls of each page, and the flags, timers and maps that
 * coordinate them. Instance fields belong to one window. The static fields (Current, the schedule
 * timer, lastCloudFailure, the start-up switches and a few shared labels) are common to the whole
 * process and can be set before any window exists. Boolean guards let code that changes a control
 * itself tell that change apart from the user's. The volatile fields are the ones read and written
 * across threads, and the dictionaries keyed by control or row name let later passes find and
 * update existing controls instead of rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class ConfigEditor : Form
{
    // All setting fields share one x-position, so their labels right-align into a
    // neat column against the text boxes instead of each label ending much nearer
    // its own box. 200 leaves room for the longest label ("Keep assistant replies"
    // / "Remove repeated words") without clipping, roughly 10-15px clear of the
    // narrowest ("Keep bot name", "Time limit (s)") and preserves the current
    // total control height so no tab's scroll range changes.
    private const int SettingsFieldX = 200;
    // Schema 1 added the FAQ mode/source/missing-answer controls. Schema 2 adds the
    // per-viewer TTS ceiling. Schema 3 adds the bot-personality controls.
    private const int ConfigSchema = 3;
    /// <summary>
    /// The text names both the licence key and the email and tells the streamer the typed values
    /// are still in the form, so a retry needs no retyping.
    /// </summary>
    private const string FormSaveWarning = "Your licence key or email could not be saved. The unsaved details are still shown here; try again before closing the app.";
    /// <summary>
    /// Covers the split outcome where the server has already granted the trial but the local steps
    /// failed; the text asks the streamer to keep the shown key and activate it, not to start a
    /// second trial.
    /// </summary>
    private const string TrialRecoveryWarning = "The licence server accepted your trial, but this computer could not finish setting it up. Copy the key shown and keep it safe, then activate it again before closing the app. Do not start another trial.";
    // One line for every server reply that could not be confirmed. The engine carries
    // it through unchanged and never invents detail for these paths.
    private const string ActionFailed = "The subscription action could not be completed. The result could not be confirmed; the server may already have processed the request. Check your licence status or try again.";
    // The manifest is published as a tiny static file; refuse anything that big before
    // it is fetched rather than trusting the server's length header.
    internal const int ManifestMaxBytes = 262144;
    // Where the once-a-day silent update check remembers when it last ran, UTC.
    // Held in its own small file so checking for updates never rewrites streamaid.ini
    // or the setup certificate: an unattended check must not change a file the rest of
    // the app treats as settings.
    private const string LastCheckKey = "lastUpdateCheckUtc";
    // Voice for local TTS. Each reply picks its own installed Windows voice, seeded from
    // the chat question so the same question stays stable while different questions vary.
    internal const string RandomVoiceLabel = "Random (a different Windows voice each reply)";
    /// <summary>
    /// Internal so other classes in the assembly can use the same string; a check against a combo
    /// entry matches only this exact wording, capitals and punctuation included.
    /// </summary>
    internal const string SameVoiceLabel = "Same as answers";
    private Form aiWindow;
    /// <summary>
    /// Three paths, all null until assigned; anything that reads them before they are set gets null
    /// rather than an empty string.
    /// </summary>
    private string cfgPath, dataDir, diagFile;
    /// <summary>
    /// One serializer instance is reused for JSON work in the form; JavaScriptSerializer's default
    /// MaxJsonLength of 2,097,152 characters applies to every call through it unless changed on
    /// this instance.
    /// </summary>
    private JavaScriptSerializer js = new JavaScriptSerializer();
    /// <summary>
    /// Keyed by control reference, since Control does not override Equals, so each control holds at
    /// most one remembered width and two identical-looking controls never share an entry; an entry
    /// stays until removed, even after its control is disposed.
    /// </summary>
    private Dictionary<Control, int> baseWidths = new Dictionary<Control, int>();
    /// <summary>
    /// Same reference keying as baseWidths: one stored template per control, and a second store for
    /// the same control replaces the first.
    /// </summary>
    private Dictionary<Control, string> triggerTextTemplates =
        new Dictionary<Control, string>();

    private TabControl tabs;
    // Category navigation. The same ListBox index is the single source of truth
    // for the visible tab, the dashboard cards and persisted first-open choice.
    private ListBox navRail;
    // Curated checkbox picker shown in place of the tab header when the source
    // surface for the active page is configurable. Other pages retain the header.
    private FlowLayoutPanel pagePicker;
    // First word of the active page's category (e.g. "Settings" for the
    // Settings tab). SetActivePage uses it to decide whether the header can
    // be replaced by the picker without leaving the user on a different
    // category. Null while the picker is hidden.
    private string pagePickerGroup;
    // True while the rail selection is being changed by navigation/dashboard code.
    // SelectedIndexChanged is the rail's JSON persistence point, so tabs opened
    // by the dashboard or a first-open rail click do not overwrite that choice.
    private bool railSyncing;
    // Remembered when the chat column is collapsed so expanding restores the
    // width the user last chose instead of snapping to the default.
    private int chatWidth = 250;
    // Remembered notice height so expanding it returns to the user's last drag.
    private int chatHeight = 78;
    // Counts consecutive TikTok polls reporting "not live" while connected, so a host
    // ending a stream leaves a sparse trace in the log without chat content, viewer
    // identities or tokens.
    private int tiktokNotLiveSeen;
    /// <summary>
    /// Two fixed values, 400 and 0; a width of 0 leaves the chat column no room at all, while
    /// chatWidth keeps the user's own choice separately.
    /// </summary>
    private int chatOpenWidth = 400, chatClosedWidth = 0;
    private SplitContainer split;
    private Panel footerBar;
    private TextBox txtMaxChars, txtFallback, txtPersona, txtIgnored, txtMods, txtDataDir;
    private TextBox txtTriggerCommand;
    private TextBox txtStreamerName;
    private Label lblTriggerCommand;
    private Button btnResetTrigger;
    private CheckBox chkUsePersona;
    private ComboBox cmbPersona;
    private ComboBox cmbModFormat;
    private TabPage faqAnswersPage;

    // Bot personality tab. Slider combo indexes are 0 = off, 1 = slight, 2 = full.
    private TextBox txtBotName, txtBotCustomVibe, txtBotAvoidTopics, txtBotExtraRules;
    private ComboBox cmbBotVibe, cmbBotReplyLength, cmbBotEmoji;
    private Label lblAutoMods;

    // AI providers: cloud models and the local Ollama fallback.
    private CheckBox chkGeminiOn;
    /// <summary>
    /// Timeouts are held in TextBoxes, so they arrive as free text: reading one means parsing it
    /// and deciding what an empty box, letters or a negative number become. The same holds for
    /// txtGroqTimeout, txtOrTimeout and the Ollama timeout boxes below.
    /// </summary>
    private TextBox txtGeminiModels, txtGeminiTimeout;
    private CheckBox chkGroqOn;
    private TextBox txtGroqModel, txtGroqTimeout, txtGroqKeyFile;
    private CheckBox chkOrOn;
    private TextBox txtOrModel, txtOrTimeout, txtOrKeyFile;
    private CheckBox chkOllamaOn;
    private ComboBox cmbLocalFallback;
    /// <summary>
    /// A free-text count as well, so a limit read from it has to survive empty or non-numeric input
    /// before it is used.
    /// </summary>
    private TextBox txtLocalFailureLimit;
    private TextBox txtOllamaUrl, txtOllamaModel, txtOllamaGpu, txtOllamaCtx, txtOllamaPredict;
    private TextBox txtOllamaTimeout, txtOllamaCpuTimeout, txtOllamaMaxStart;
    private FlowLayoutPanel aiFallbackRow, aiFailureNRow;
    private Label lblAiFallbackInactive;
    private FlowLayoutPanel aiFlow;
    private Panel aiCloudCard, aiLocalCard;
    private Label lblAiCloudTitle, lblAiCloudNote, lblAiLocalTitle;
    private Button btnAiFix;

    private ComboBox cmbStyleModel;

    private CheckBox chkTtsOn;
    private CheckBox chkTtsTest; // assistant reply speech

    // Conversation memory.
    private CheckBox chkMemoryOn;
    private ComboBox cmbMemoryDepth;
    /// <summary>
    /// NumericUpDown throws ArgumentOutOfRangeException when Value is set outside Minimum..Maximum,
    /// so a saved depth has to be clamped to the control's range before it is assigned; the same
    /// holds for every NumericUpDown field in this class.
    /// </summary>
    private NumericUpDown numMemoryDepth;
    private NumericUpDown numFollowUpSeconds, numMemoryCooldown;
    /// <summary>
    /// Text-box counterparts of the two NumericUpDown fields above; a TextBox applies no range, so
    /// its contents need parsing and bounds of their own.
    /// </summary>
    private TextBox txtFollowUpSeconds, txtMemoryCooldown;
    private Label lblMemoryStatus;
    private Button btnForgetMemory;

    // !say command + Crush Words (viewer TTS). Bundled into the
    // viewer-TTS group box so its optional background toggle and its
    // Crush Words creator settings are one summarised group.
    private CheckBox chkViewerTtsOn, chkViewerTtsGlobal;
    private TextBox txtViewerTtsPrefix;
    private ComboBox cmbViewerTtsCommand;
    private TextBox txtViewerTtsCustom;
    private Label lblViewerTtsCommandPreview;
    /// <summary>
    /// Value on these is a decimal, so using one as a count or a number of seconds needs a
    /// conversion to int.
    /// </summary>
    private NumericUpDown numViewerTtsMax, numViewerTtsGlobal, numViewerTtsCooldown;
    private ComboBox cmbViewerTtsWho;
    private Label lblViewerTtsStatus;
    private Label lblAnswersSummary;
    private Label lblViewerTtsSummary;
    private Label lblViewerTtsGapOff;
    private Button btnClearViewerTts;
    // Mute buttons are rebuilt from the current builds each time the STYLE tab is
    // entered, so streaming-tools updates show up without restarting the app.
    private FlowLayoutPanel viewerTtsMuteFlow;

    // The gap between replies is remembered so turning the stagger on restores the
    // last gap rather than snapping to the default.
    private int lastViewerTtsGap = 1;
    /// <summary>
    /// Not volatile, so unlike piperCancel or healthBusy it carries no cross-thread visibility
    /// guarantee; it gives dependable results only when set and read on the UI thread.
    /// </summary>
    private bool viewerTtsGapSyncing;

    // Listens for output switching once for the whole process.
    // Mute is global profile state, and hooking once avoids stacking one
    // anonymous delegate per visit to a second Settings form.
    private static bool viewerTtsMuteHooked;

    private Button btnCheckChat;
    private ComboBox cmbVoice;
    private ComboBox cmbViewerVoice;
    private ComboBox cmbTtsOutput;
    private FlatSlider tbTtsRate, tbTtsVolume;
    private Label lblTtsRate, lblTtsVolume, lblVoiceCount;
    private Button btnTestViewer;
    private bool voiceSyncing;
    // Piper download status and in-place cancellation support.
    private Label lblPiperStatus;
    /// <summary>
    /// ProgressBar.Value outside Minimum..Maximum (0..100 by default) throws
    /// ArgumentOutOfRangeException, so a download percentage has to be clamped before it is shown.
    /// The bar also has to be updated on the UI thread, since WinForms controls belong to the
    /// thread that created their handle.
    /// </summary>
    private ProgressBar piperProgress;
    private Button btnPiperCancel;
    /// <summary>
    /// Volatile, so a download thread that checks it in a loop sees the UI thread's write promptly
    /// instead of a cached copy; the flag only asks the thread to stop, and the thread has to check
    /// it. The explicit false is also a bool's default.
    /// </summary>
    private volatile bool piperCancel = false;
    /// <summary>
    /// A Thread object can be started only once, so each new download needs a new Thread; calling
    /// Start on one that has already run throws ThreadStateException.
    /// </summary>
    private Thread piperDownloadThread;
    private string piperDownloading;
    private CheckBox chkSpotifyOn;
    private CheckBox chkSpotifyExplicit, chkSpotifySkipOn, chkStandaloneMusic;
    private TextBox txtSpotifySecrets, txtSpotifyRequests, txtStandaloneAliases;
    private TextBox txtSpotifyTrigger;
    private ComboBox cmbSpotifySkip;
    private Label lblStandaloneStatus;
    private Label lblSpotifyTrigger;
    private Button btnResetStandalone;
    private Button btnSpotifyResetTrigger;
    private bool triggerEditorSyncing;
    // Stops each row's own validity check reading the form while
    // SyncStandaloneAliases is rewriting the box the check reads.
    private Dictionary<string, string[]> standaloneAliasesLastValid;

    // One text box per music or shortcut row and one inline error area below it.
    // This keeps newline/max-count/non-empty violations in the exact
    // part of the form the streamer is editing rather than in a separate summary.
    private readonly Dictionary<string, TextBox> standaloneAliasBoxes =
        new Dictionary<string, TextBox>();
    /// <summary>
    /// Shares its keys with standaloneAliasBoxes, one error label per text box. readonly fixes only
    /// the dictionary reference, so entries can still be added and removed, and rebuilding rows
    /// means clearing both maps together to keep the keys matching.
    /// </summary>
    private readonly Dictionary<string, Label> standaloneAliasErrors =
        new Dictionary<string, Label>();
    private FlowLayoutPanel standaloneRowsPanel;
    private Label lblStandaloneRowHelp;
    private Label lblStandaloneExamples;
    private bool syncingStandaloneRows;
    private bool standaloneRowsInvalid;
    private CheckBox chkClipsOn;
    private TextBox txtClipCooldown;
    private TextBox txtClipState;
    private Label lblClipStatus;
    private string lastClipResult;

    // Stream-overlay tab: transparent WebView2 overlay design, scale, accent colour,
    // localhost port and whether it is enabled.
    private ComboBox cmbOverlayDesign, cmbOverlayBackground;
    /// <summary>
    /// Value is a decimal here, so the port needs converting to int; a TCP port that is listened on
    /// has to lie in 1..65535, and 0 asks the system for any free port instead.
    /// </summary>
    private NumericUpDown numOverlayScale, numOverlayPort;
    private CheckBox chkOverlayRequester;
    private Label lblOverlayStatus, lblOverlayDesign, lblOverlayDisabledHint,
        lblOverlayPortLive, lblOverlayPreviewUnavailable, lblOverlayPreviewCaption;
    private TextBox txtOverlayUrl;
    private Button btnOverlayCopy, btnOverlayOpen;
    private TextBox txtWidgetUrl;
    private Button btnWidgetCopy, btnWidgetReset;
    private Label lblWidgetStatus;
    private CheckBox chkOverlayOn;
    // Live WebView2 preview of the selected overlay. The window is created
    // lazily so opening Stream Overlay does not need Edge until the user wants a
    // live preview.
    private Panel overlayPreviewFrame;
    /// <summary>
    /// CoreWebView2 on a WinForms WebView2 stays null until EnsureCoreWebView2Async completes, so
    /// any use before then finds no browser. Starting it needs the Edge WebView2 runtime on the
    /// machine, and a failed start surfaces as an exception from that call.
    /// </summary>
    private Microsoft.Web.WebView2.WinForms.WebView2 overlayPreview;
    private bool overlayPreviewStarted;
    private bool overlayPreviewReady;
    private string overlayPreviewError;

    // Set by UiTest before Load. Bypasses the once-a-day guard for one session so the
    // build can be inspected on demand, but never gates anything: it is read only by the
    // background timer's first tick. Internal so Program.cs can set it without widening
    // the rest of this class.
    internal static bool UiTest;
    // Set by UiTest alongside UiLog: answer entirely locally, never sign in and never
    // download. A screenshot harness must stay inside its own sandbox, and an unattended
    // run has no one to answer, so both stop.
    internal static bool NoNetworkTest;
    // The section / step the app was last inside. Written as plain text so a Settings
    // crash that prevents the log from appearing still says where it got to.
    private string loadSection = "";
    private string loadStep = "";

    // FAQ toggle and FAQ file override.
    private CheckBox chkFaqOn;
    private TextBox txtFaqFile;
    private FlowLayoutPanel faqAnswersHost;
    private FlowLayoutPanel faqQuestionsAnswersFlow;
    private Panel faqAnswersSection;
    private FlowLayoutPanel faqAnswersCard;
    private FlowLayoutPanel faqSettingsCard;
    private List<Control> faqEditorControls;
    private TextBox txtFaqSearch;
    /// <summary>
    /// Starts as an empty string rather than null, so filtering code can call string methods on it
    /// before the first search is typed.
    /// </summary>
    private string faqSearchText = "";

    // Logging toggles and file paths.
    private CheckBox chkDiagOn, chkVerbose;
    // Opt-in second switch for the chat-derived failure log lines: whether MODEL FAILURE,
    // BAD REPLY and OUTPUT LIMIT include the viewer's question words. Off keeps every
    // chat-derived line counter-only. Holds no credentials, only whether to include the
    // round's own question text. Surfaced on the Advanced page's Logging group.
    private CheckBox chkIncludeQuestionInFailureReports;
    private TextBox txtDiagFile;
    private Label lblLogChatLine, lblLogDiagLine, lblLogTikTokLine, lblLogClearDetail, lblLogStatus;
    private ComboBox cmbLogClear;

    private Label lblPort, lblLastReply;
    private Button btnReloadCfg, btnChatToggle;
    private TextBox txtStatusLog, txtRecentLog;
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread through the message loop, so slow work inside
    /// the handler stalls the window; nowPlayingBusy below is volatile, the marking used for flags
    /// read across threads.
    /// </summary>
    private System.Windows.Forms.Timer nowPlayingTimer;
    private volatile bool nowPlayingBusy;
    private string overlayStateUri;
    private string overlayStateRequester;
    // Remembers which actual thumbnail URL came from the still-running worker process,
    // while hiding the process-local cache directory from normal screenshots.
    private string overlayArtUrl;
    private bool showFirstRunWelcome;
    // Settings uses a writable list rather than a deep wrapping tab strip. The
    // list remains visible at narrow widths and every page shares one host.
    private ListBox settingsNav;
    private List<Panel> settingsPages;
    private Panel settingsHost;
    private System.Windows.Forms.Timer settingsLayoutTimer;
    // Held across a resize so the host's resume is not answered with ONE
    // deferred relayout per pass, which stacked into a minute-long freeze
    // for a viewer with thousands of rows: the queue only grows faster than
    // the passes drain it.
    private bool settingsResizing;
    // The flow host cannot switch one Settings page without ResumeLayout(true),
    // which synchronously measures and arranges every page. TabControl does
    // that per tab; FlowLayoutPanel reruns that work for the SAME two pages on
    // each later switch, including huge machine-generated lists. Hide the host
    // while it measures and show the committed content, so selection, focus
    // and scrolling are already correct when Windows paints it.
    private bool settingsSwitching;
    // Width the General page's two columns were last laid out for. Tied to the
    // width alone: the layout measures INSIDE the hidden page, whose own
    // Size.Height reads zero, so a height comparison could never see it change.
    private int generalLayoutWidth;

    /// <summary>
    /// CharSet.Unicode makes the runtime bind to SendMessageW and pass the string as a
    /// null-terminated UTF-16 buffer that lives only for the length of the call, so the receiving
    /// window must copy the text rather than keep the pointer. SendMessage waits until the target
    /// window's procedure returns.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    /// <summary>
    /// No CharSet is given, so the default of Ansi applies and the call binds to SendMessageA. With
    /// only IntPtr arguments nothing is converted, so this overload suits messages whose lParam is
    /// a number or a pointer the caller already owns.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Three UI-thread guards: code that changes a control itself can set one first, so the
    /// control's change handler can tell that change from the user's. None of them is volatile.
    /// </summary>
    private bool viewerTtsSyncing, overlayLoading, overlayEnableSyncing;
    private System.Windows.Forms.Label lblVersion;
    private System.Windows.Forms.Label lblBuild;
    private System.Windows.Forms.Label lblAboutLicence;
    // Billing profiles may deliberately omit these, while cloud AI users
    // need credit sizing. The default is therefore deliberately silent.
    private System.Windows.Forms.Label lblAiCredits;
    private System.Windows.Forms.Label lblAiLastChecked;
    private System.Windows.Forms.Label lblAiLocalStatus;
    private System.Windows.Forms.Label lblAiFailureN;
    /// <summary>
    /// Same range rule as piperProgress: any value has to be clamped into Minimum..Maximum before
    /// it is assigned to Value.
    /// </summary>
    private System.Windows.Forms.ProgressBar aiCreditBar;
    // Radios selecting when Ollama starts.
    private System.Windows.Forms.RadioButton rbAiOff, rbAiAfter, rbAiAlways;
    /// <summary>
    /// Records each TextBox once: HashSet.Add returns false for an instance that is already
    /// present, so a caller can hook a box's events only on the first add and avoid stacking
    /// duplicate handlers. readonly keeps the same set for the life of the form.
    /// </summary>
    private readonly HashSet<TextBox> caretHooked = new HashSet<TextBox>();
    /// <summary>
    /// Static, so code elsewhere in the assembly can set these before the form exists, and every
    /// instance reads the same value; both start false, so nothing is opened or checked at start-up
    /// unless they are set.
    /// </summary>
    internal static bool OpenAiSetupOnStart;
    internal static bool CheckUpdatesOnStart;
    private System.Windows.Forms.Timer autoSaveTimer;
    // Live "Saving X of Y" indicator with green/red tint, placed in the footer
    // chat line and updated by every save path so a streamer always knows
    // whether the app is writing or waiting to write.
    private System.Windows.Forms.Label lblBarStatus;
    private System.Windows.Forms.Label lblFeatureAlerts;
    private System.Windows.Forms.Panel testPanel;
    private Panel tabHeader;
    // Label rows under the tab header. WinForms TabControl.Multiline cannot
    // fill the strip, and its ControlStyles will not take this. TabStop on
    // the Label makes keyboard users reach it.
    private Label[] tabButtons;
    // Last width each tab's content was fitted to. Lets a later resize ignore
    // unchanged pages instead of refitting them for nothing, and lets a page
    // that was hidden at the time be fitted when it is finally selected.
    private readonly Dictionary<TabPage, int> fittedTabWidths =
        new Dictionary<TabPage, int>();
    // SetActivePage runs from the Scroll event while the designer applies values, so
    // the two would otherwise refit the same page twice.
    private bool fitTabQueued;
    private TabPage dashboardTab;
    private DashboardGrid dashboardGrid;
    private Panel dashboardCustomPanel;
    private Panel dashboardScrollHost;
    private bool dashboardLayoutBusy;
    private Button dashboardCustomizeButton;
    private Button dashboardRefreshButton;
    private Button dashboardChatButton;
    private Label lblDashboardReady;
    private Label lblDashboardRefreshed;
    /// <summary>
    /// A DateTime field holds DateTime.MinValue until it is assigned, so a time elapsed since it
    /// comes out very large until the first real stamp.
    /// </summary>
    private DateTime dashboardStatusAt;
    private ComboBox dashboardPreset;
    private bool dashboardPanelSyncing;
    private bool dashboardChatAutoCollapsed;
    private bool dashboardChatWasOpen;
    private bool dashboardChatUserToggled;
    /// <summary>
    /// Two readonly lists: the references never change, but their contents can, so a rebuild clears
    /// and refills them rather than swapping in new lists.
    /// </summary>
    private readonly List<CheckBox> dashboardWidgetChecks = new List<CheckBox>();
    private readonly List<CheckBox> dashboardSettingChecks = new List<CheckBox>();

    // Streaming engine, supplied by the Program.Main composition root. The
    // button, status, log and chat UI never call a back-end script directly.
    internal IEngine Engine;

    // A cloud failure is recorded where the engine is created (its OnFailure
    // event) rather than in OnLine: the UI asks the engine again on every status
    // refresh instead of trusting whatever the log tail holds.
    private static CloudFailureInfo lastCloudFailure;

    // Poll scratch that does not belong to any one health row.
    private DateTime lastPlatformStatusDiagUtc = DateTime.MinValue;

    // The Health tab's body: one card for the machine (what loaded, which system is
    // autopicked, which battery a manual save would be stored under) over one card per
    // setup stage. The cards scroll as one surface, so a long reason or session line
    // wraps and is read in full instead of running off a fixed-width column.
    private FlowLayoutPanel healthFlow, healthRows;
    private FlowLayoutPanel healthHeader;
    private Panel healthScroll;
    private Button healthHelp;
    private TextBox txtHealthReport;
    private Label lblHealthIntro, lblHealthUpdated;

    private Panel healthBanner;
    private Label lblHealthBanner;
    // Every health row by name, so one poll can update a row without rebuilding the card
    // and losing the scroll position.
    private readonly Dictionary<string, HealthRow> healthRowsByName =
        new Dictionary<string, HealthRow>();

    // The poll reads chat state, a data file and the selected platform's resource. Two
    // of those are a network round trip, so the work moves off the UI thread.
    private volatile bool healthBusy;
    /// <summary>
    /// Volatile like healthBusy: a refresh request that arrives while a poll is already running can
    /// be noted here from any thread and seen by the thread that finishes the poll.
    /// </summary>
    private volatile bool healthRefreshPending;
    private bool healthLayoutBusy;
    private int healthScrollWidth;
    /// <summary>
    /// Static, so one timestamp spans every ConfigEditor in the process; starting at MinValue makes
    /// the gap from now enormous, so the first request clears any elapsed-time threshold.
    /// </summary>
    private static DateTime lastHealthRefreshRequest = DateTime.MinValue;
    private System.Windows.Forms.Timer healthTimer;
    private Button btnRunDiag, btnCopyReport, btnSendReport, btnSendDiagnosticNow;
    private TabPage healthPage;

    // The statuses the last poll produced, kept so refreshing a shown tooltip
    // (the user is hovering when a 3s poll lands) does not re-poll or blank it.
    private List<FeatureStatus> lastStatuses;

    // +? next to each toggle and dropdown: the WHAT/WHY/EXAMPLE help-window content
    // and the shared tooltip provider the help button's own hover uses.
    private List<Guide> guides;
    /// <summary>
    /// One ToolTip component serves many controls, each with its own text set through SetToolTip;
    /// setting text again for the same control replaces the old text.
    /// </summary>
    private ToolTip help;

    // Go/Stop state and TikTok live watch.
    private Button btnLive;
    private Label lblLiveStatus;
    private System.Windows.Forms.Timer liveTimer;

    // True while a live run is active.
    private bool isLive;

    /// <summary>
    /// Static: one timer for the whole process, shared by every ConfigEditor, and a WinForms timer
    /// needs the UI thread's message loop in order to tick.
    /// </summary>
    private static System.Windows.Forms.Timer schedule;

    /// <summary>
    /// Static and internal: holds one form for the whole process, so when several instances exist
    /// it refers to whichever was assigned last.
    /// </summary>
    internal static ConfigEditor Current;
    private static int warming;
    /// <summary>
    /// An instance field beside the static warming counter; it holds DateTime.MinValue before the
    /// first assignment, so any elapsed-time check made against it passes.
    /// </summary>
    private DateTime lastWarmAttempt = DateTime.MinValue;
    private string pendingSpotifyFile, pendingSpotifyClientId, pendingTwitchFile, pendingTwitchMarker;

    // TikTok state.
    private TextBox txtTikHandle;
    private ComboBox cmbTikWho;
    private TextBox txtTikDeniedFollowers;
    private TextBox txtTikDeniedFanClub;
    private TextBox txtTikDeniedModerators;
    private TextBox txtTikEventReaderRequired;
    private Label lblTikRuleWarning;
    private bool suppressTikModeSave;
    private CheckBox chkTikSend;
    private CheckBox chkTikDifferentReply;
    private CheckBox chkTikPause;
    // Set when WE set the checkbox, so the hook doesn't echo it back.
    private bool suppressPauseTick;
    private Button btnTikConnect;

    private string lastTwitchCode;

    private Button btnTikCheck, btnTikStop, btnTikLogin, btnTikLogout, btnTikReplyLogin, btnTikReplyLogout;
    private Label lblTwitchState, lblTikState, lblTikHelp, lblSpotifyState, lblTwitchCode, lblTwitchHint;
    private Label lblTwitchScopes, lblTwitchScopeWarning, lblTwitchScopesTechnical;
    private FlowLayoutPanel twitchScopesBody;
    private DisclosureArrow twitchScopesArrow;
    private Control twitchScopesRow;
    private Label lblTikSetupSteps;

    // Twitch's live account picker.
    private ComboBox cmbTwitchWho;
    private Button btnTwitchReconnect;
    private bool suppressTwitchModeSave;

    // Platforms tab: full setup in-window. Spotify Client ID field lives here now
    // (not hidden) because this window is the streamer's setup surface.
    private Label lblTwitchHead, lblTikHead, lblSpotifyHead;
    // Plain-language state line per account card (Connected / Not connected ...),
    // so a stream night needs no tooltip or icon reading to know what needs fixing.
    private Label lblTwitchHeadState, lblTwitchHeadValue;
    private Label lblTikHeadState, lblTikHeadValue;
    private Label lblSpotifyHeadState, lblSpotifyHeadValue;
    // Small round status light in each card header, replacing the old state
    // wording. Green = connected, red = needs attention, amber = waiting.
    private Label lblTwitchHeadDot, lblTikHeadDot, lblSpotifyHeadDot;

    // The same connected, checking or needs attention state again, as a row
    // along each card's bottom edge. Labels beat a PictureBox here: a closure
    // caches its image, and a label repaints whatever colour it is next handed.
    private Label lblCardTwitchDot, lblCardTwitchState, lblCardTwitchValue;
    private Label lblCardTikDot, lblCardTikState, lblCardTikValue;
    private Label lblCardSpotifyDot, lblCardSpotifyState, lblCardSpotifyValue;

    // One-line explanation under each header's On/Paused checkbox,
    // pitched to a streamer who does not follow every technical detail of API permissions.
    // Changes with the checkbox.
    private Label lblTikPauseSub, lblTikReplySub;

    // Small pale "Advanced options" label beneath the header, collapsed by default.
    private Label lblAdvHint;

    // "not signed in" caution line beneath the mode dropdown, because a new
    // account has never made the detector flip to Connected.
    private Label lblTikNotSigned;

    /// <summary>
    /// Static, so the label is shared across every ConfigEditor. A control has one parent at a time
    /// and is tied to the thread that created its handle, so a second form assigning it changes
    /// what all code here updates. lblTikReply further down is static in the same way.
    /// </summary>
    internal static Label lblTikSendNotice;
    private DisclosureArrow advArrow;
    private FlowLayoutPanel advBody;
    private Panel rowStatus;
    private PictureBox pbTikAvatar;
    private Label lblTikLoginState;
    private Label lblRowTwitch, lblRowTikTok, lblRowSpotify;
    private Panel pnlTwitchCode;
    private Button btnTwitchConnect, btnTwitchRemove, btnTwitchCopy, btnTwitchOpen;
    private Button btnSpotifyConnect, btnSpotifyRemove, btnSpotifyDash, btnSpotifyCopyRedirect;
    private FlowLayoutPanel spotifyHelp;
    private TextBox txtSpotifyClient;
    private PictureBox pbTwitchAvatar;
    private FlowLayoutPanel platformsFlow;
    private bool platformsLayouting;
    private bool platformsLayoutDirty;
    private bool platformsLayoutQueued;
    private int platformsLayoutWidth;
    private TabPage platformsPage;
    private static LiveState tiktokLiveState;
    /// <summary>
    /// Static and not volatile, these checking flags and cached results are shared by every
    /// ConfigEditor; reads and writes are dependable only when kept on one thread, such as the UI
    /// thread.
    /// </summary>
    private static bool tiktokLiveChecking;
    private static bool twitchLiveCache;
    private static bool twitchLiveChecking;
    // Checks are deliberately timer-scoped: an explicit Check now click just before
    // cadence expiry must not consume the timer's only startup observation.
    private System.Windows.Forms.Timer tikWatch;

    // Questions tab.
    private TabPage questionsTab;
    private ListView lvFaq, lvAsked;
    private Button btnAddFaq, btnRemoveFaq, btnUseAsked, btnClearAsked, btnUndoFaq;
    /// <summary>
    /// KeyValuePair is a struct, so its default is a pair of null strings and cannot by itself say
    /// whether anything was removed; hasRemovedFaq carries that separately, and an undo has both
    /// fields to check.
    /// </summary>
    private KeyValuePair<string, string> lastRemovedFaq;
    private bool hasRemovedFaq;
    /// <summary>
    /// A WinForms timer has no AutoReset and keeps ticking while enabled, so a one-shot undo window
    /// needs its handler to stop it.
    /// </summary>
    private System.Windows.Forms.Timer undoTimer;
    private TextBox txtNewQ, txtNewA;
    private Label lblFaqStatus, lblAskedInfo;
    private Label lblFaqHead, lblAskedHead;
    // Each list uses one card row per question at every width, so the path file
    // no longer relies on clipped ListView columns to show its real content.
    private FlowLayoutPanel questionsFlow;
    private TabPage questionsAnswersTab;

    private FlowLayoutPanel askedRows, askedFlow;
    private ComboBox cmbAskedSort;
    private bool questionsLayoutBusy;

    private bool questionsLayoutQueued;

    private bool questionsResizeLive;
    /// <summary>
    /// Both are 0 until the first layout, so any first comparison against a real size sees a
    /// change.
    /// </summary>
    private int questionsLayoutWidth, questionsLayoutHeight;

    // Setup coach: Twitch login is the required path; Spotify and local data
    // save paths are optional and explained only when needed.
    private TextBox txtSetupSpotify, txtSetupData;
    private CheckBox chkSetupExplicit;
    /// <summary>
    /// Static, so code without a form instance can read the setting; it starts false until a value
    /// is assigned.
    /// </summary>
    internal static bool IncludeQuestionInFailureReports;
    private FlowLayoutPanel flowSetup, flowChecklist;
    private readonly List<Label> setupWrapped = new List<Label>();
    private readonly List<Control> setupFull = new List<Control>();
    private readonly List<Panel> setupRows = new List<Panel>();
    private Label lblChkTwitch, lblChkAi, lblChkTikTok, lblChkLicence;

    // Subscription tab. The server is the only authority for access; this page collects
    // the endpoint and key, asks the server, and reports what it said.
    private TextBox txtCbRateLimit, txtCbError, txtCbBadKey, txtCbOllama, txtCbGpu;
    private TabPage subscriptionTab;
    private TextBox txtSubUrl, txtSubKey, txtSubEmail;
    // Shown in the Licence group: what the streamer is licensed for, when it comes
    // round again, and the one thing left to do.
    private Label lblSubStatus, lblSubMsg, lblSubIntro;
    private Label lblSubPlan, lblSubRenewal, lblSubCredits, lblSubCreditsChecked;
    private Label lblSubDevice, lblSubActivation;
    private FlowLayoutPanel subscriptionFlow;
    private Button btnSubActivate, btnSubTrial, btnSubCheck, btnSubSubscribe,
        btnSubDeactivate, btnSubMove;
    private bool subBusy;

    private string savedEmail;
    private bool emailHidden;
    private Button btnSubEmailEdit;
    private FlowLayoutPanel rowEmail;
    private Label lblSubNote;

    // Test tab.
    private TextBox txtTestQ;
    private RichTextBox txtTestOut;
    private Button btnTestSend;
    private Label lblTestInfo, lblTestStatus;

    private Panel transcriptCard;
    private Panel testChatPanel;
    private TableLayoutPanel testChatGrid;
    private Label testChatTitle;
    private Panel testChatRule;
    // Dashboard can demote High contrast chat to a compact panel without
    // displacing the unrelated Test-tab transcript that shares this helper.
    private bool dashboardChatCompact;
    /// <summary>
    /// Font wraps a GDI handle and is IDisposable, so this one stays allocated until it is
    /// disposed; a control that is given this font uses it without disposing it.
    /// </summary>
    private Font testBold;
    internal Label lblTikLive;
    internal static Label lblTikReply;
    private bool suppressSendTick;
    // Set while CloseForUpdate runs the installer, which closes the window itself.
    internal static bool SuppressCloseWarning;
    /// <summary>
    /// readonly, so it is assigned only in a constructor or initializer and stays the same object
    /// for the whole life of the form.
    /// </summary>
    private readonly TikTokSessionHost tiktokSessionHost;

    private TwitchChat twitch;

    private bool updateRunning;
    // True only while the silent once-a-day check owns the Licence page status label.
    // A manual CHECK NOW sets updateRunning too but leaves this false, so the two can
    // never run at once and neither one writes to a surface the other is using.
    private bool quietCheckRunning;
    // What the last silent check found, kept so leaving and returning to the Licence
    // page paints the same notice instead of the label snapping back to "Version x".
    // Cleared when there is no longer anything to report.
    private bool updateNoticeActive;
    /// <summary>
    /// With quietUpdateVersion and quietUpdateBaseUrl, holds what the last silent check found for
    /// the Licence page notice; the two strings are null until assigned.
    /// </summary>
    private UpdateInfo quietUpdate;
    private string quietUpdateVersion;
    private string quietUpdateBaseUrl;
    private bool installerRunning;
}
