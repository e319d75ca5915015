/*
 * Holds the settings window's layout and persistence helpers, plus the program entry point and the
 * dashboard tab builder. Settings live in one JSON dictionary: every save reads the whole
 * dictionary, changes some keys and writes it back, so keys this code does not know are kept.
 * Settings pages are resized in two ways: NormalizeTab reflows undocked controls into rows, and
 * RequestFitTab, FitTab and FitControls shrink controls to fit the window and later let them grow
 * back to their first-seen widths. Main runs its startup steps in a fixed order: clip handover and
 * self-test exit early, then the single-instance lock, the pending-update gate, and finally the
 * form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class ConfigEditor : Form {
	/// <summary>
	/// Reflows a tab whose controls are all undocked into rows of at most avail pixels, with a 12
	/// px margin and 8 px gaps; any docked control leaves the tab untouched.
	/// </summary>
	private void NormalizeTab(TabPage tp) {
		if (tp.Controls.Count == 0) return;
		foreach (Control c in tp.Controls) if (c.Dock != DockStyle.None) return;
		List<Control> visible = new List<Control>();
		foreach (Control c in tp.Controls) if (c.Visible) visible.Add(c);
		if (visible.Count == 0) return;
		// Sorting top-to-bottom, then left-to-right, lets the row grouping below walk the controls
		// in reading order.
		visible.Sort(delegate(Control a, Control b) {
			int byTop = a.Top.CompareTo(b.Top);
			return byTop != 0 ? byTop : a.Left.CompareTo(b.Left);
		});
		int avail = tp.ClientSize.Width - 24;
		if (avail < 240) return;
		int top = 12;
		int index = 0;
		while (index < visible.Count) {
			List<Control> row = new List<Control>();
			int bottom = visible[index].Bottom;
			// A control joins the current row while its top lies more than 2 px above the row's
			// lowest bottom so far, so slightly offset label/box pairs stay on one row.
			while (index < visible.Count && (row.Count == 0 || visible[index].Top < bottom - 2)) {
				row.Add(visible[index]);
				if (visible[index].Bottom > bottom) bottom = visible[index].Bottom;
				index++;
			}
			int fixedWidth = 0;
			int textBoxes = 0;
			foreach (Control c in row) {
				if (c is TextBox) textBoxes++;
				else fixedWidth += c.Width + 8;
			}
			int gaps = 8 * Math.Max(0, row.Count - 1);
			// Text boxes share whatever width the fixed controls leave, but never less than 120.
			// Example: avail 600, a 100 px label and a 500 px box give fixedWidth 108, gaps 8,
			// textWidth 600-12-108-8 = 472, so the box shrinks to 472 and ends at 120+472 = 592,
			// on the same line.
			int textWidth = Math.Max(120, avail - 12 - fixedWidth - gaps);
			int left = 12;
			int rowHeight = 0;
			foreach (Control c in row) {
				// Text boxes only ever shrink here; one narrower than textWidth keeps its width.
				if (c is TextBox && textBoxes > 0 && c.Width > textWidth) c.Width = textWidth;
				Button button = c as Button;
				if (button != null && button.Dock == DockStyle.None) {
					// The 28 px added to the measured text leaves padding so a button's caption is
					// not clipped.
					int needed = TextRenderer.MeasureText(button.Text, button.Font).Width + 28;
					if (button.Width < needed) button.Width = needed;
				}
				// Wraps to a new line when a control would pass the right edge, except for the
				// first control on a line, which is placed even if it is too wide.
				if (left > 12 && left + c.Width > avail) {
					top += rowHeight + 8;
					left = 12;
					rowHeight = 0;
				}
				c.Left = left;
				c.Top = top;
				left += c.Width + 8;
				if (c.Height > rowHeight) rowHeight = c.Height;
			}
			top += rowHeight + 8;
		}
		// Only a height is given, so the tab scrolls vertically when the reflowed rows are taller
		// than the page.
		tp.AutoScrollMinSize = new Size(0, top + 12);
	}
	/// <summary>
	/// Never returns null: a missing file, unreadable JSON or a null result all give an empty
	/// dictionary, so callers can add keys and save without checks.
	/// </summary>
	internal static Dictionary<string, object> ReadAppSettings() {
		try {
			string path = AppSettingsPath();
			if (File.Exists(path)) {
				Dictionary<string, object> settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
				if (settings != null) return settings;
			}
		} catch { }
		return new Dictionary<string, object>();
	}
	internal static bool ReadTestChatPreference() {
		Dictionary<string, object> settings = ReadAppSettings();
		object value;
		// A missing, null or unconvertible value counts as closed; a string such as "true"
		// converts, while other text throws and falls back to false.
		if (!settings.TryGetValue("testChatOpen", out value) || value == null) return false;
		try {
			return Convert.ToBoolean(value);
		} catch {
			return false;
		}
	}
	internal static bool WriteAppSettings(Dictionary<string, object> d) {
		try {
			// Writes UTF-8 without a byte-order mark and reports failure as false instead of
			// throwing.
			File.WriteAllText(AppSettingsPath(), new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
			return true;
		} catch {
			return false;
		}
	}
	private static int ToInt(object v, int fallback) {
		try {
			if (v != null) return Convert.ToInt32(v);
		} catch { }
		return fallback;
	}
	private static double ToDouble(object v, double fallback) {
		try {
			if (v == null) return fallback;
			// The invariant culture makes "1.5" read the same whatever the user's regional
			// settings are.
			return Convert.ToDouble(v, CultureInfo.InvariantCulture);
		} catch {
			return fallback;
		}
	}
	/// <summary>
	/// Read-modify-write: the current settings are loaded first so that keys not set here survive
	/// the save.
	/// </summary>
	private void SaveWindowState() {
		try {
			Dictionary<string, object> settings = ReadAppSettings();
			if (WindowState == FormWindowState.Normal) {
				settings["windowWidth"] = Width;
				settings["windowHeight"] = Height;
			} else {
				// When the window is maximised or minimised, RestoreBounds gives the normal-state
				// size, so that size is saved instead of the screen size.
				settings["windowWidth"] = RestoreBounds.Width;
				settings["windowHeight"] = RestoreBounds.Height;
			}
			bool chatOpen = split == null || !split.Panel2Collapsed;
			// If the dashboard collapsed the drawer by itself and the user never toggled it, the
			// state from before the auto-collapse is saved.
			if (dashboardChatAutoCollapsed && !dashboardChatUserToggled) chatOpen = dashboardChatWasOpen;
			settings["testChatOpen"] = chatOpen;
			if (split != null && !split.Panel2Collapsed && split.Height > 0 && split.SplitterDistance > 0) {
				int drawer = split.Height - split.SplitterDistance;
				// Only drawer heights from 180 to 360 are recorded; anything else keeps the
				// previous chatHeight, which is saved under the "chatWidth" key.
				if (drawer >= 180 && drawer <= 360) chatHeight = drawer;
			}
			settings["chatWidth"] = chatHeight;
			WriteAppSettings(settings);
		} catch { }
	}
	/// <summary>
	/// Ctrl+1 to Ctrl+6 pick nav rail items by offset: Ctrl+3 minus Ctrl+1 gives index 2. These
	/// keys are consumed even when the rail or that item is absent.
	/// </summary>
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
		if (keyData >= (Keys.Control | Keys.D1) && keyData <= (Keys.Control | Keys.D6)) {
			if (navRail != null) {
				int index = keyData - (Keys.Control | Keys.D1);
				if (index >= 0 && index < navRail.Items.Count) navRail.SelectedIndex = index;
			}
			return true;
		}
		if (keyData == (Keys.Control | Keys.T)) {
			ToggleTestChat();
			return true;
		}
		if (keyData == Keys.F5) {
			LoadConfig();
			return true;
		}
		// Escape is handled only while the chat drawer is open; otherwise it passes to the base
		// handler.
		if (keyData == Keys.Escape && split != null && !split.Panel2Collapsed) {
			ToggleTestChat();
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}
	/// <summary>
	/// Passing Panel2Collapsed as the wanted visibility flips the drawer. On the dashboard, the
	/// toggle is marked as the user's so that leaving the tab does not undo it.
	/// </summary>
	private void ToggleTestChat() {
		if (split == null) return;
		if (tabs != null && tabs.SelectedTab == dashboardTab) {
			dashboardChatUserToggled = true;
			dashboardChatAutoCollapsed = false;
		}
		SetTestChatVisible(split.Panel2Collapsed, true);
	}
	/// <summary>
	/// Collapses or opens the chat drawer, then syncs the footer, both chat buttons and the minimum
	/// size; only when persist is true is the testChatOpen key saved.
	/// </summary>
	internal void SetTestChatVisible(bool visible, bool persist) {
		if (split == null) return;
		if (!visible) {
			split.Panel2Collapsed = true;
			if (testPanel != null) testPanel.Visible = false;
		} else {
			split.Panel2Collapsed = false;
			if (testPanel != null) testPanel.Visible = true;
			chatHeight = 220;
			int drawerHeight = dashboardChatCompact ? 170 : 220;
			split.Panel2MinSize = dashboardChatCompact ? 140 : 220;
			// Sets the drawer to 220 px, or 170 in compact mode, by splitter position. Example: a
			// 700 px split gives 480, unless SettingsFieldX is larger. FitDrawerHeight then
			// corrects any rounding.
			split.SplitterDistance = Math.Max(SettingsFieldX, split.Height - drawerHeight);
			FitDrawerHeight();
			if (dashboardChatCompact) ApplyTestChatCompact(true);
		}
		// The footer bar shows only while the drawer is collapsed.
		if (footerBar != null) footerBar.Visible = split.Panel2Collapsed;
		UpdateDashboardChatButton();
		UpdateTestChatButton();
		UpdateMinimumWindow();
		if (persist) SaveTestChatVisibility(visible);
	}
	private void SaveTestChatVisibility(bool visible) {
		try {
			Dictionary<string, object> settings = ReadAppSettings();
			settings["testChatOpen"] = visible;
			WriteAppSettings(settings);
		} catch { }
	}
	private void UpdateTestChatButton() {
		if (btnChatToggle == null) return;
		bool open = split != null && !split.Panel2Collapsed;
		btnChatToggle.Text = open ? "Hide chat" : "Show chat";
		btnChatToggle.AccessibleName = open ? "Hide Test Chat" : "Show Test Chat";
		btnChatToggle.AccessibleDescription = open ? "Hides the private Test Chat panel. Nothing is sent." : "Shows the private Test Chat panel. Nothing is sent.";
	}
	/// <summary>
	/// PerformLayout makes Panel2.Height match the current splitter. Each loop then moves the
	/// splitter one pixel at a time, at most 12 steps, so a larger error is only partly corrected;
	/// the splitter is kept between 1 and Height-1.
	/// </summary>
	private void FitDrawerHeight() {
		if (split == null || split.Panel2Collapsed) return;
		try {
			split.PerformLayout();
			int target = dashboardChatCompact ? 170 : 220;
			for (int i = 0; i < 12 && split.Panel2.Height > target; i++) split.SplitterDistance = Math.Min(split.Height - 1, split.SplitterDistance + 1);
			for (int i = 0; i < 12 && split.Panel2.Height < target; i++) split.SplitterDistance = Math.Max(1, split.SplitterDistance - 1);
		} catch { }
	}
	private void UpdateMinimumWindow() {
		try {
			MinimumSize = new Size(980, 620);
		} catch { }
	}
	/// <summary>
	/// Combines repeated requests: while a fit is queued, further calls do nothing. The queued fit
	/// runs on the UI thread after the current message and fits whichever tab is selected then, not
	/// necessarily tp.
	/// </summary>
	private void RequestFitTab(TabPage tp) {
		if (fitTabQueued || tp == null) return;
		fitTabQueued = true;
		// Before the window handle exists, BeginInvoke cannot be used, so the tab is fitted at
		// once.
		if (!IsHandleCreated) {
			fitTabQueued = false;
			FitTab(tp);
			return;
		}
		try {
			BeginInvoke(new Action(delegate {
				fitTabQueued = false;
				if (!IsDisposed && tabs != null && tabs.SelectedTab != null) FitTab(tabs.SelectedTab);
			}));
		} catch {
			fitTabQueued = false;
			FitTab(tp);
		}
	}
	/// <summary>
	/// The dashboard is never fitted. The width last fitted for each tab is cached, so a resize
	/// that leaves the usable width unchanged skips the walk.
	/// </summary>
	private void FitTab(TabPage tp) {
		if (tp == null || tp == dashboardTab || tp.IsDisposed) return;
		int avail = tp.ClientSize.Width - 24;
		if (avail < 240) return;
		int fitted;
		if (fittedTabWidths.TryGetValue(tp, out fitted) && fitted == avail) return;
		fittedTabWidths[tp] = avail;
		FitControls(tp, avail, 0);
	}
	/// <summary>
	/// Records each nested control's width the first time it is seen; later calls keep those
	/// entries, so shrinking never replaces the baseline that FitControls grows back to.
	/// </summary>
	private void CaptureBaseWidths(Control parent) {
		foreach (Control c in parent.Controls) {
			if (!baseWidths.ContainsKey(c)) baseWidths[c] = c.Width;
			if (c.HasChildren) CaptureBaseWidths(c);
		}
	}
	/// <summary>
	/// Shrinks undocked controls to the room left of avail, or restores them up to their base
	/// width, recursing at most four container levels deep. Example: avail 500, a box at Left 150
	/// with base 400 becomes 350; at avail 700 it returns to 400.
	/// </summary>
	private void FitControls(Control parent, int avail, int depth) {
		if (depth > 3) return;
		foreach (Control c in parent.Controls) {
			if (c.Tag != null && c.Tag.ToString() == "nofit") continue;
			// This check must come before the Panel test, because FlowLayoutPanel derives from
			// Panel; flow panels arrange their own children.
			if (c is FlowLayoutPanel) continue;
			if (c is Panel || c is GroupBox) {
				if (c.Dock == DockStyle.None) {
					int baseWidth;
					if (!baseWidths.TryGetValue(c, out baseWidth)) {
						baseWidth = c.Width;
						baseWidths[c] = baseWidth;
					}
					// Containers are resized only when at least 120 px of room remains; their
					// children are then fitted to the container's own width less 12.
					int room = avail - c.Left;
					if (room >= 120) {
						int width = Math.Min(baseWidth, room);
						if (c.Width != width) c.Width = width;
					}
				}
				FitControls(c, Math.Min(avail, c.Width - 12), depth + 1);
				continue;
			}
			if (c.Dock != DockStyle.None) continue;
			CheckBox check = c as CheckBox;
			if (check != null) {
				check.AutoSize = true;
				continue;
			}
			RadioButton radio = c as RadioButton;
			if (radio != null) {
				radio.AutoSize = true;
				continue;
			}
			// Controls starting within 60 px of the edge, labels, and controls with under 80 px of
			// room keep their width.
			if (c.Left >= avail - 60) continue;
			if (c is Label) continue;
			int space = avail - c.Left;
			if (space < 80) continue;
			int original;
			if (!baseWidths.TryGetValue(c, out original)) {
				original = c.Width;
				baseWidths[c] = original;
			}
			int fittedWidth = Math.Min(original, space);
			if (c.Width != fittedWidth) c.Width = fittedWidth;
		}
	}
	/// <summary>
	/// Anchors text boxes to both sides, and multiline boxes also to the bottom, so they stretch
	/// with their parent; labels stretch sideways. Only group boxes and panels are searched for
	/// nested controls.
	/// </summary>
	private void MakeResponsive(Control parent) {
		foreach (Control c in parent.Controls) {
			TextBox box = c as TextBox;
			if (box != null) {
				box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | (box.Multiline ? AnchorStyles.Bottom : AnchorStyles.None);
			} else if (c is GroupBox || c is Panel) {
				MakeResponsive(c);
			} else {
				Label label = c as Label;
				if (label != null) label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			}
		}
	}
	private List<string> GetStrs(Dictionary<string, object> d, string key) {
		List<string> list = new List<string>();
		if (d == null || !d.ContainsKey(key) || d[key] == null) return list;
		IEnumerable items = d[key] as IEnumerable;
		// A string is itself an IEnumerable of chars, so a plain string value yields an empty list
		// instead of one entry per character; null items are skipped.
		if (items == null || d[key] is string) return list;
		foreach (object item in items) {
			if (item != null) list.Add(item.ToString());
		}
		return list;
	}
	/// <summary>
	/// Picks the folder holding update.ps1: the executable's own folder, then its parent, and
	/// otherwise the executable's folder.
	/// </summary>
	private static string AppDir() {
		string dir = Path.GetDirectoryName(Application.ExecutablePath);
		if (File.Exists(Path.Combine(dir, "update.ps1"))) return dir;
		if (File.Exists(Path.Combine(dir, "..", "update.ps1"))) return Path.GetFullPath(Path.Combine(dir, ".."));
		return dir;
	}
	private void ShowHelp() {
		MessageBox.Show("Stream Aid answers chat questions on Twitch and on TikTok.\n\n1. Connections: connect Twitch, and check the TikTok link.\n2. Test Chat at the bottom: press Show chat, type a question, and read the answer before going live.\n3. Answers and Advanced: change how the bot answers, if you want to.\n\nEvery change is saved automatically.\nThe Health tab shows what is working and what needs attention.", "How to use", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	}
	/// <summary>
	/// Null or empty values come back unchanged; relative paths are joined to dd.
	/// </summary>
	private string ResolvePath(string value, string dd) {
		if (String.IsNullOrEmpty(value)) return value;
		if (Path.IsPathRooted(value)) return value;
		return Path.Combine(dd, value);
	}
	private string GetStr(Dictionary<string, object> d, string key, string def) {
		if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
		return d[key].ToString();
	}
	private static void LoadText(TextBox box, string value) {
		if (box != null) box.Text = value ?? "";
	}
	private static void LoadCheck(CheckBox box, bool value) {
		if (box != null) box.Checked = value;
	}
	private static void LoadIndex(ComboBox box, int index) {
		if (box != null && index >= 0) box.SelectedIndex = index;
	}
	private bool GetBool(Dictionary<string, object> d, string key, bool def) {
		if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
		bool b;
		// Parses the value's text, so a stored bool or a "true" string works, while a number such
		// as 1 gives def.
		return Boolean.TryParse(d[key].ToString(), out b) ? b : def;
	}
	private Dictionary<string, object> GetObj(Dictionary<string, object> d, string key) {
		if (d == null || !d.ContainsKey(key) || d[key] == null) return new Dictionary<string, object>();
		// Never returns null: a missing value or one that is not a JSON object gives a new empty
		// dictionary.
		return d[key] as Dictionary<string, object> ?? new Dictionary<string, object>();
	}
	private ArrayList GetArr(Dictionary<string, object> d, string key) {
		ArrayList a = new ArrayList();
		if (d == null || !d.ContainsKey(key) || d[key] == null) return a;
		ArrayList t = d[key] as ArrayList;
		// A stored ArrayList is returned as the same object, so changes to it show in d; an
		// object[] is copied, and any other value gives an empty list.
		if (t != null) return t;
		object[] o = d[key] as object[] ?? new object[0];
		foreach (object item in o) a.Add(item);
		return a;
	}
	[STAThread]
	private static void Main(string[] cliArgs) {
		try {
			UpdateStaging.TryClearInternetMark(Application.ExecutablePath);
		} catch { }
		WebView2Bootstrap.Ensure();
		CrashGuard.Install();
		Product.EnableModernTls();
		BuildInfo.LogStartup();
		try {
			ClipToast.Register();
		} catch { }
		// With a clip path on the command line, the clip is offered to a copy that is already
		// running, up to 6 tries 150 ms apart. If one accepts, this process exits; otherwise the
		// path is kept to open once the window is up.
		string clipPath = ClipHandover.ArgPath(cliArgs);
		if (clipPath.Length > 0) {
			bool handedOver = false;
			for (int attempt = 0; attempt < 6 && !handedOver; attempt++) {
				handedOver = ClipHandover.Send(clipPath, 500);
				if (!handedOver) Thread.Sleep(150);
			}
			if (handedOver) return;
			OpenClipOnStart = clipPath;
		}
		try {
			CPHInline.ClipResultHook = new Action<ClipResult>(ClipResultArrived);
			ClipHandover.Start(new Action<string>(delegate(string path) { ClipHandover.OpenInExplorer(path); }));
		} catch { }
		try {
			ViewerCooldown.SetMinSeconds(LoadTikTokCooldownSeconds());
		} catch { }
		if (cliArgs != null && cliArgs.Length >= 2 && cliArgs[0] == "--tiktok-login") {
			OpenTikTokLoginOnStart = cliArgs[1];
		}
		// Self-test mode answers one question, writes JSON to the third argument or selftest.json,
		// and exits before the instance lock and the UI.
		if (cliArgs != null && cliArgs.Length >= 2 && cliArgs[0] == "--selftest") {
			BotAnswer answer = AskBot(cliArgs[1], "TestChat");
			StringBuilder json = new StringBuilder();
			json.Append("{\"ok\":").Append(answer.Ok ? "true" : "false")
				.Append(",\"reply\":").Append(JsonEscape(answer.Reply))
				.Append(",\"ms\":").Append(answer.Ms)
				.Append(",\"error\":").Append(JsonEscape(answer.Error))
				.Append(",\"warnings\":").Append(JsonEscape(answer.Raw))
				.Append('}');
			string output = cliArgs.Length >= 3 ? cliArgs[2] : "selftest.json";
			File.WriteAllText(output, json.ToString(), new UTF8Encoding(false));
			return;
		}
		bool updateCandidate = false;
		bool updateRestored = false;
		// These flags are matched anywhere in the argument list.
		if (cliArgs != null) {
			foreach (string arg in cliArgs) {
				if (arg == "--ai-setup") OpenAiSetupOnStart = true;
				if (arg == "--check-updates") CheckUpdatesOnStart = true;
				if (arg == "--update-candidate") updateCandidate = true;
				if (arg == "--update-restored") updateRestored = true;
			}
		}
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Mutex instanceLock;
		bool firstInstance;
		try {
			instanceLock = InstanceLock.Create(out firstInstance);
		} catch (Exception ex) {
			MessageBox.Show("Stream Aid could not start its single-instance lock.\r\n\r\n" + ex.Message + "\r\n\r\nClose any other copies of Stream Aid and try again.", "Stream Aid", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		// A second launch exits. In the same Windows session it is only logged; a copy running in
		// another session gets a message.
		if (!firstInstance) {
			instanceLock.Dispose();
			if (RunningInstanceInThisSession()) LogSecondLaunch();
			else MessageBox.Show("Stream Aid is already running in another Windows session.\r\n\r\nClose it there before opening it here.", "Stream Aid", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		// The finally block releases the instance lock however the form or the update gate ends.
		try {
			try {
				UpdateStateData state = UpdateState.Load(UpdateState.DefaultPath());
				if (state.PendingVersion.Length > 0) {
					string exeHash = "";
					bool hashed = true;
					try {
						exeHash = Sha256Of(Application.ExecutablePath);
					} catch {
						hashed = false;
					}
					UpdateLockState lockState = UpdateStartup.Probe(Application.ExecutablePath, InstanceLock.UserSid());
					UpdateStartupAction action = UpdateStartup.Decide(state, exeHash, hashed, lockState, updateCandidate, updateRestored);
					// Either exit action stops startup before the data folder migration or the
					// form. Any exception while reading update state also exits, so an unreadable
					// state never lets a pending update run unchecked.
					if (action == UpdateStartupAction.ExitSwapActive) return;
					if (action == UpdateStartupAction.ExitUnverified) return;
				}
			} catch {
				return;
			}
			MigrateDataFolder();
			bool noGuard = false;
			if (cliArgs != null) {
				foreach (string arg in cliArgs) {
					if (arg == "--no-guard") noGuard = true;
				}
			}
			// Passing --no-guard skips starting the crash guard; startup is otherwise the same.
			if (!noGuard) CrashGuard.Start(Application.ExecutablePath);
			Application.Run(new ConfigEditor());
		} finally {
			try {
				instanceLock.ReleaseMutex();
				instanceLock.Dispose();
			} catch { }
		}
	}
	/// <summary>
	/// Compares session ids of other StreamAid processes with this one; any error gives false,
	/// which leads to the other-session message.
	/// </summary>
	private static bool RunningInstanceInThisSession() {
		try {
			int ownId = Process.GetCurrentProcess().Id;
			int ownSession = Process.GetCurrentProcess().SessionId;
			foreach (Process process in Process.GetProcessesByName("StreamAid")) {
				if (process.Id == ownId) continue;
				if (process.SessionId == ownSession) return true;
			}
		} catch { }
		return false;
	}
	private static void LogSecondLaunch() {
		try {
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stream Aid");
			Directory.CreateDirectory(dir);
			File.AppendAllText(Path.Combine(dir, "second-launch.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  second launch ignored; existing window left minimised/where it was\r\n");
		} catch { }
	}
	/// <summary>
	/// Runs only when the source folder exists and the target does not. Only top-level files are
	/// copied, none is overwritten, and one file's failure does not stop the rest. Because the
	/// early return leaves the method, the config rewrite below follows only a copy attempt.
	/// </summary>
	private static void MigrateDataFolder() {
		try {
			string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string oldDir = Path.Combine(appData, "Stream Buddy");
			string newDir = Path.Combine(appData, "Stream Aid");
			if (!Directory.Exists(oldDir) || Directory.Exists(newDir)) return;
			Directory.CreateDirectory(newDir);
			foreach (string file in Directory.GetFiles(oldDir)) {
				try {
					File.Copy(file, Path.Combine(newDir, Path.GetFileName(file)), false);
				} catch { }
			}
		} catch { }
		RepointDataFolder();
	}
	private static void RepointDataFolder() {
		try {
			string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string path = Path.Combine(appData, "Stream Aid", "bot_config.json");
			if (!File.Exists(path)) return;
			string body = File.ReadAllText(path, Encoding.UTF8);
			// Rewrites bot_config.json only when it contains the source folder name, replacing
			// that name with the target folder name so stored paths point into the new folder.
			if (body.IndexOf("Stream Buddy", StringComparison.OrdinalIgnoreCase) < 0) return;
			File.WriteAllText(path, body.Replace("Stream Buddy", "Stream Aid"), new UTF8Encoding(false));
		} catch { }
	}
	/// <summary>
	/// Returns a quoted JSON string: quotes and backslashes are escaped, CR, LF and tab become
	/// escape sequences, and other control characters become spaces. Example: a"b gives "a\"b";
	/// null gives "".
	/// </summary>
	private static string JsonEscape(string s) {
		if (s == null) s = "";
		StringBuilder sb = new StringBuilder("\"");
		foreach (char c in s) {
			if (c == '"' || c == '\\') sb.Append('\\').Append(c);
			else if (c == '\r') sb.Append("\\r");
			else if (c == '\n') sb.Append("\\n");
			else if (c == '\t') sb.Append("\\t");
			else if (c < ' ') sb.Append(' ');
			else sb.Append(c);
		}
		return sb.Append('"').ToString();
	}
	internal string DashboardDataDirectory() {
		// Trims the configured folder and expands %VARIABLES% in it; a null folder gives an empty
		// string.
		return Environment.ExpandEnvironmentVariables((dataDir ?? "").Trim());
	}
	private TabPage BuildDashboardTab() {
		TabPage page = new TabPage("Dashboard");
		// The "nofit" tag, together with FitTab's own check, keeps the resize helpers away from
		// the dashboard's hand-placed layout.
		page.Tag = "nofit";
		page.BackColor = Theme.Bg;
		page.AutoScroll = false;
		page.Enter += delegate {
			if (dashboardGrid != null) {
				dashboardGrid.ReloadLayout();
				dashboardGrid.RefreshData();
				SyncDashboardPanel();
			}
			AutoCollapseDashboardChat();
			UpdateDashboardChatButton();
			// Health checks run on entry only until a status time is set. Network test mode skips
			// the now-playing check, and UI test mode skips both.
			if (NoNetworkTest) {
				if (dashboardStatusAt == DateTime.MinValue) RunHealthChecks(false);
			} else if (!UiTest) {
				CheckNowPlaying();
				if (dashboardStatusAt == DateTime.MinValue) RunHealthChecks(false);
			}
		};
		page.Leave += delegate {
			// The restore decision is read before the auto-collapse flag is cleared. It is then
			// posted, so it runs after the tab switch has finished.
			bool restoreCollapsed = dashboardChatAutoCollapsed && !dashboardChatUserToggled && split != null;
			dashboardChatAutoCollapsed = false;
			Action restore = delegate { RestoreDashboardChat(restoreCollapsed); };
			if (IsHandleCreated) BeginInvoke(restore);
			else restore();
		};
		Panel header = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Theme.Bg };
		header.Controls.Add(new PictureBox { Left = 16, Top = 10, Width = 34, Height = 34, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg, Image = Theme.BrandImage(64), AccessibleName = "Stream Aid" });
		header.Controls.Add(new Label { Text = "Dashboard", AutoSize = true, Left = 60, Top = 8, Font = Theme.DashboardHero, ForeColor = Theme.Text });
		header.Controls.Add(new Label { Text = "Live status, music and the controls you use most.", AutoSize = false, Left = 17, Top = 48, Width = 460, Height = 22, Font = Theme.DashboardBody, ForeColor = Theme.Muted, Tag = "dashboard-hint" });
		lblDashboardReady = new Label { Text = "Readiness: waiting for status", AutoSize = true, Left = 17, Top = 76, Font = Theme.HelperMain, ForeColor = Theme.Muted, Tag = "dashboard-ready" };
		header.Controls.Add(lblDashboardReady);
		lblDashboardRefreshed = new Label { Text = "Status refreshed: not yet", AutoSize = true, Left = 260, Top = 76, Font = Theme.HelperMain, ForeColor = Theme.Muted, Tag = "dashboard-refreshed" };
		header.Controls.Add(lblDashboardRefreshed);
		dashboardRefreshButton = Theme.Secondary("Refresh", 82);
		dashboardRefreshButton.Height = 32;
		dashboardRefreshButton.Top = 16;
		dashboardRefreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		dashboardRefreshButton.Click += delegate {
			RunHealthChecks(false);
			// Stamping the status time also stops later tab entries from starting their own health
			// check.
			dashboardStatusAt = DateTime.Now;
			if (dashboardGrid != null) dashboardGrid.RefreshData();
			SetBarStatus("Refreshing status...");
		};
		header.Controls.Add(dashboardRefreshButton);
		dashboardChatButton = Theme.Secondary("Show chat", 104);
		dashboardChatButton.Height = 32;
		dashboardChatButton.Top = 16;
		dashboardChatButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		dashboardChatButton.Click += delegate {
			dashboardChatUserToggled = true;
			dashboardChatAutoCollapsed = false;
			ToggleTestChat();
			// Opening the drawer from the dashboard always switches it to compact mode.
			if (split != null && !split.Panel2Collapsed) SetDashboardChatCompact(true, true);
			UpdateDashboardChatButton();
		};
		header.Controls.Add(dashboardChatButton);
		dashboardCustomizeButton = Theme.Secondary("Customize", 100);
		dashboardCustomizeButton.Height = 32;
		dashboardCustomizeButton.Top = 16;
		dashboardCustomizeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		dashboardCustomizeButton.Click += delegate { ToggleDashboardCustomize(); };
		header.Controls.Add(dashboardCustomizeButton);
		// The right-anchored buttons are placed by LayoutDashboardHeader each time the header
		// resizes.
		header.Resize += delegate { LayoutDashboardHeader(header); };
		dashboardScrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Tag = "nofit" };
		dashboardGrid = new DashboardGrid(this) { Dock = DockStyle.Top, Tag = "nofit" };
		dashboardScrollHost.Controls.Add(dashboardGrid);
		dashboardScrollHost.Resize += delegate { LayoutDashboardGrid(); };
		dashboardScrollHost.Layout += delegate { LayoutDashboardGrid(); };
		dashboardCustomPanel = BuildDashboardCustomPanel();
		dashboardCustomPanel.Visible = false;
		dashboardCustomPanel.Resize += delegate { LayoutDashboardGrid(); };
		// The Fill host is added before the Top header. WinForms docks in reverse order of adding,
		// so the header takes its strip first and the host fills the rest.
		page.Controls.Add(dashboardScrollHost);
		page.Controls.Add(header);
		page.Controls.Add(dashboardCustomPanel);
		LayoutDashboardGrid();
		// dashboardTab is set last; FitTab and ToggleTestChat compare against it.
		dashboardTab = page;
		return page;
	}
}
