/*
 * Holds two fixed colour palettes and a pointer to the active one, and every public colour
 * property reads through that pointer. Switching an open window takes two steps: SetMode records
 * the old palette and selects the new one, then ApplyTo walks the control tree. ApplyTo uses
 * MapFromPrevious to swap any colour equal to an old-palette token for its new counterpart, and
 * restyles buttons, inputs, check boxes and numeric fields by type. The factory helpers build
 * buttons, labels, fields and cards from the tokens current at creation time. AppIcon and
 * BrandImage return images with layered fallbacks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using Forms = System.Windows.Forms;

// Theme.cs — Stream Aid's design tokens and reusable helpers.
// Light and dark palettes using Windows-native fonts and sizing.
internal static class Theme {
    // --- Spacing (4 / 8 / 16 / 24 system) -----------------------------------
    public const int S2 = 2, S4 = 4, S6 = 6, S8 = 8, S10 = 10, S12 = 12,
                     S16 = 16, S20 = 20, S24 = 24, S32 = 32, S40 = 40;

    // --- Shape / size --------------------------------------------------------
    // Product register: calm, precise, modest corners — not a friendly-tool pill.
    public const int Radius = 8;
    public const int RailWidth = 200;
    public const int RailItemHeight = 40;
    public const int AccentBar = 3;
    public const int FooterHeight = 48;
    public const int DrawerHeight = 220;        // collapsible Execution console
    // Compact launch line + dominant full-width chat view.
    public const int DashboardChatHeight = 170;
    public const int ProblemRowHeight = 56;
    public const int OkRowHeight = 32;

    /// <summary>
    /// MapFromPrevious matches these by ARGB value and takes the first hit, so tokens that share a
    /// value act as one. Muted and Disabled are both 107,114,128 here, so a Disabled colour from
    /// light mode becomes the dark Muted (168,176,190), because Muted is tested first.
    /// </summary>
    private static readonly ThemePalette Light = new ThemePalette {
        Bg = Color.White,
        Card = Color.White,
        Text = Color.FromArgb(17, 24, 39), // gray-900
        Muted = Color.FromArgb(107, 114, 128), // gray-500 — comfortably above 4.5:1 on white, for body copy
        Disabled = Color.FromArgb(107, 114, 128), // same gray-500 — disabled fields/rows/labels must stay legible, not washed out
        Accent = Color.FromArgb(37, 99, 235), // blue-600: filled primary CTA; white label
        AccentDown = Color.FromArgb(29, 78, 216), // blue-700
        AccentSoft = Color.FromArgb(239, 244, 255), // blue tint for info banners
        Border = Color.FromArgb(229, 231, 235), // gray-200
        Hover = Color.FromArgb(243, 244, 246), // gray-100
        OkText = Color.FromArgb(21, 128, 61), OkBg = Color.FromArgb(236, 253, 245),
        WarnText = Color.FromArgb(180, 83, 9), WarnBg = Color.FromArgb(255, 247, 237),
        ErrText = Color.FromArgb(185, 28, 28), ErrBg = Color.FromArgb(254, 242, 242),
        InfoText = Color.FromArgb(29, 78, 216), InfoBg = Color.FromArgb(239, 246, 255),
        OnAccent = Color.White,
        Ok = Color.FromArgb(21, 128, 61), Warn = Color.FromArgb(170, 100, 0), Bad = Color.FromArgb(190, 50, 50),
        CardAlt = Color.FromArgb(244, 244, 250),
        Transcript = Color.FromArgb(243, 244, 246),
        OverlayDark = Color.FromArgb(18, 20, 26),
        OverlayMid = Color.FromArgb(74, 79, 122),
        OverlayDeep = Color.FromArgb(26, 29, 51),
        Checker = Color.FromArgb(200, 200, 200),
        OverlayNote = Color.FromArgb(150, 255, 255, 255)
    };

    /// <summary>
    /// Card and Transcript share 27,36,59 in this palette, as do AccentSoft and InfoBg. Switching
    /// back to light therefore turns a transcript background into the light Card and an InfoBg into
    /// the light AccentSoft, because those tokens come earlier in the MapFromPrevious order.
    /// </summary>
    private static readonly ThemePalette Dark = new ThemePalette {
        Bg = Color.FromArgb(15, 23, 42), // slate-900
        Card = Color.FromArgb(27, 36, 59), // slate-800 panels
        Text = Color.FromArgb(243, 244, 246),
        Muted = Color.FromArgb(168, 176, 190), // AA on panel — secondary text
        Disabled = Color.FromArgb(148, 163, 184), // slate-400 — disabled controls/rows/labels stay legible on slate-900 (step down from Muted, still AA)
        Accent = Color.FromArgb(96, 165, 250), // blue-400 — tint/border/link accents (border, hover tint, active text)
        AccentDown = Color.FromArgb(59, 130, 246), // blue-500 — filled CTA background
        AccentSoft = Color.FromArgb(30, 58, 95), // blue tint for info banners/cards
        Border = Color.FromArgb(55, 65, 81),
        Hover = Color.FromArgb(39, 51, 72),
        OkText = Color.FromArgb(110, 231, 183), OkBg = Color.FromArgb(6, 78, 59),
        WarnText = Color.FromArgb(252, 211, 77), WarnBg = Color.FromArgb(120, 53, 15),
        ErrText = Color.FromArgb(252, 165, 165), ErrBg = Color.FromArgb(127, 29, 29),
        // Blue info-banner pair: calmer (not warning-hued) in dark mode.
        InfoText = Color.FromArgb(147, 197, 253), InfoBg = Color.FromArgb(30, 58, 95),
        OnAccent = Color.FromArgb(11, 18, 32), // dark navy on blue CTA
        Ok = Color.FromArgb(52, 211, 153), Warn = Color.FromArgb(251, 191, 36), Bad = Color.FromArgb(248, 113, 113),
        CardAlt = Color.FromArgb(39, 52, 73),
        Transcript = Color.FromArgb(27, 36, 59),
        OverlayDark = Color.FromArgb(17, 24, 39),
        OverlayMid = Color.FromArgb(59, 74, 107),
        OverlayDeep = Color.FromArgb(11, 18, 32),
        Checker = Color.FromArgb(75, 85, 99),
        OverlayNote = Color.FromArgb(180, 243, 244, 246)
    };

    /// <summary>
    /// Every accessor reads current. Both fields start as Light, so before the first SetMode
    /// MapFromPrevious returns every colour unchanged.
    /// </summary>
    private static ThemePalette current = Light;
    private static ThemePalette previous = Light;

    /// <summary>
    /// A reference comparison is enough because current only ever holds one of the two static
    /// palette instances.
    /// </summary>
    public static bool IsDark { get { return ReferenceEquals(current, Dark); } }
    /// <summary>
    /// The accessors below read current at call time, so a colour already assigned to a control
    /// keeps the old mode's value until ApplyTo remaps it.
    /// </summary>
    internal static ThemePalette Current { get { return current; } }

    // Form-order accessors kept compatible with existing call sites.
    public static Color Bg { get { return current.Bg; } }
    public static Color Card { get { return current.Card; } }
    public static Color Text { get { return current.Text; } }
    public static Color Muted { get { return current.Muted; } }
    public static Color Disabled { get { return current.Disabled; } }
    public static Color Accent { get { return current.Accent; } }
    public static Color AccentDown { get { return current.AccentDown; } }
    public static Color AccentSoft { get { return current.AccentSoft; } }
    public static Color Border { get { return current.Border; } }
    public static Color Hover { get { return current.Hover; } }
    public static Color OkText { get { return current.OkText; } }
    public static Color OkBg { get { return current.OkBg; } }
    public static Color WarnText { get { return current.WarnText; } }
    public static Color WarnBg { get { return current.WarnBg; } }
    public static Color ErrText { get { return current.ErrText; } }
    public static Color ErrBg { get { return current.ErrBg; } }
    public static Color InfoText { get { return current.InfoText; } }
    public static Color InfoBg { get { return current.InfoBg; } }
    public static Color OnAccent { get { return current.OnAccent; } }
    /// <summary>
    /// Transparent is not a palette token, so it is the same in both modes and never remapped.
    /// </summary>
    public static Color Transparent { get { return Color.Transparent; } }
    public static Color Ok { get { return current.Ok; } }
    public static Color Warn { get { return current.Warn; } }
    public static Color Bad { get { return current.Bad; } }

    public static Color CardAlt { get { return current.CardAlt; } }
    public static Color Transcript { get { return current.Transcript; } } // read-only transcript panel
    public static Color OverlayDark { get { return current.OverlayDark; } }
    public static Color OverlayMid { get { return current.OverlayMid; } }
    public static Color OverlayDeep { get { return current.OverlayDeep; } }
    public static Color Checker { get { return current.Checker; } }
    /// <summary>
    /// OverlayNote carries alpha (150 in light, 180 in dark), and MapFromPrevious does not list it.
    /// Controls holding it keep the old value until the property is read again.
    /// </summary>
    public static Color OverlayNote { get { return current.OverlayNote; } }
    // Role names used by the cards and status lines; each reads an existing token.
    public static Color CardHover { get { return current.Hover; } }
    public static Color CardBorder { get { return current.Border; } }
    public static Color Line { get { return current.Border; } }
    public static Color StatusWarn { get { return current.WarnText; } }
    // The running version, as sent in User-Agent headers.
    public static string AppVer { get { return Product.Version; } }

    // Typography — Segoe UI throughout.
    public static readonly Font Title = new Font("Segoe UI", 16f, FontStyle.Bold);
    /// <summary>
    /// Fonts are created once and shared, and they do not depend on the mode; neither SetMode nor
    /// ApplyTo touches them.
    /// </summary>
    public static readonly Font Section = new Font("Segoe UI", 11f, FontStyle.Bold);
    public static readonly Font Body = new Font("Segoe UI", 9.5f);
    public static readonly Font BodyBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    public static readonly Font Helper = new Font("Segoe UI", 8.5f);
    public static readonly Font Status = new Font("Segoe UI", 9f);
    /// <summary>
    /// DashboardSurface is a fixed colour outside both palettes and matches no token, so it keeps
    /// this light tone in dark mode.
    /// </summary>
    public static readonly Color DashboardSurface = Color.FromArgb(248, 250, 252);
    public static readonly Font Display = new Font("Segoe UI", 21f, FontStyle.Bold);      // hero element status
    public static readonly Font Heading = new Font("Segoe UI", 15f, FontStyle.Bold);
    public static readonly Font BodyMain = new Font("Segoe UI", 11.25f);
    public static readonly Font HelperMain = new Font("Segoe UI", 9.75f);

    // Dashboard-only browsing scale: element label, chips, card titles, body.
    public static readonly Font DashboardHero = new Font("Segoe UI", 21f, FontStyle.Bold);
    public static readonly Font DashboardCardTitle = new Font("Segoe UI", 12.5f, FontStyle.Bold);
    public static readonly Font DashboardBody = new Font("Segoe UI", 10f);
    public static readonly Font DashboardMeta = new Font("Segoe UI", 8.75f);
    public static readonly Font Tab = new Font("Segoe UI", 10.5f);
    public static readonly Font TabSelected = new Font("Segoe UI", 10.5f, FontStyle.Bold);

    /// <summary>
    /// SetMode only swaps palettes, so ApplyTo must run on each open window afterwards. Calling
    /// SetMode twice with the same mode sets previous equal to current, after which MapFromPrevious
    /// returns colours unchanged and a following ApplyTo remaps nothing.
    /// </summary>
    internal static void SetMode(bool dark) {
        previous = current;
        current = dark ? Dark : Light;
    }

    /// <summary>
    /// The method returns the current-palette counterpart of a colour that equals an old-palette
    /// token, testing tokens in this order. Example after switching to dark: the light Border
    /// 229,231,235 returns the dark 55,65,81. Colours matching no listed token, such as custom or
    /// system colours, come back as given.
    /// </summary>
    internal static Color MapFromPrevious(Color c) {
        if (ReferenceEquals(previous, current)) return c;
        if (Same(c, previous.Bg)) return current.Bg;
        if (Same(c, previous.Card)) return current.Card;
        if (Same(c, previous.Text)) return current.Text;
        if (Same(c, previous.Muted)) return current.Muted;
        if (Same(c, previous.Disabled)) return current.Disabled;
        if (Same(c, previous.Accent)) return current.Accent;
        if (Same(c, previous.AccentDown)) return current.AccentDown;
        if (Same(c, previous.AccentSoft)) return current.AccentSoft;
        if (Same(c, previous.Border)) return current.Border;
        if (Same(c, previous.Hover)) return current.Hover;
        if (Same(c, previous.OkText)) return current.OkText;
        if (Same(c, previous.OkBg)) return current.OkBg;
        if (Same(c, previous.WarnText)) return current.WarnText;
        if (Same(c, previous.WarnBg)) return current.WarnBg;
        if (Same(c, previous.ErrText)) return current.ErrText;
        if (Same(c, previous.ErrBg)) return current.ErrBg;
        if (Same(c, previous.InfoText)) return current.InfoText;
        if (Same(c, previous.InfoBg)) return current.InfoBg;
        if (Same(c, previous.Ok)) return current.Ok;
        if (Same(c, previous.Warn)) return current.Warn;
        if (Same(c, previous.Bad)) return current.Bad;
        if (Same(c, previous.CardAlt)) return current.CardAlt;
        if (Same(c, previous.Transcript)) return current.Transcript;
        if (Same(c, previous.OverlayDark)) return current.OverlayDark;
        if (Same(c, previous.OverlayMid)) return current.OverlayMid;
        if (Same(c, previous.OverlayDeep)) return current.OverlayDeep;
        if (Same(c, previous.Checker)) return current.Checker;
        return c;
    }

    /// <summary>
    /// Comparing ToArgb values ignores the name state that Color equality also compares, so
    /// Color.White matches FromArgb(255,255,255).
    /// </summary>
    private static bool Same(Color a, Color b) {
        return a.ToArgb() == b.ToArgb();
    }

    /// <summary>
    /// The method recursively restyles a control and all its descendants for the palette chosen by
    /// the last SetMode. The catch swallows any failure in one control's styling, so the walk still
    /// reaches its children below.
    /// </summary>
    internal static void ApplyTo(Forms.Control root) {
        if (root == null) return;
        try {
            Color mappedBack = MapFromPrevious(root.BackColor);
            if (mappedBack != root.BackColor) root.BackColor = mappedBack;
            Color mappedFore = MapFromPrevious(root.ForeColor);
            if (mappedFore != root.ForeColor) root.ForeColor = mappedFore;
            Forms.Button button = root as Forms.Button;
            if (button != null) {
                button.FlatAppearance.BorderColor = MapFromPrevious(button.FlatAppearance.BorderColor);
                button.FlatAppearance.MouseOverBackColor = MapFromPrevious(button.FlatAppearance.MouseOverBackColor);
                button.FlatAppearance.MouseDownBackColor = MapFromPrevious(button.FlatAppearance.MouseDownBackColor);
                button.UseVisualStyleBackColor = false;
                if (Same(button.ForeColor, current.ErrText) || Same(button.ForeColor, previous.ErrText)) { // Stop = destructive secondary
                    button.BackColor = current.Hover;
                    button.ForeColor = current.ErrText;
                } else if (Same(button.BackColor, current.Accent) || Same(button.BackColor, previous.Accent)) {
                    button.BackColor = current.Accent;
                    button.ForeColor = current.OnAccent;
                } else {
                    button.BackColor = current.Hover;
                    button.ForeColor = current.Text;
                }
                // These lines apply to every button kind and overwrite the flat colours remapped
                // above. A button from Primary or Danger therefore ends with a 1 px Border
                // outline, an AccentSoft hover and an AccentDown press.
                button.FlatStyle = Forms.FlatStyle.Flat;
                button.FlatAppearance.BorderColor = current.Border;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.MouseOverBackColor = current.AccentSoft;
                button.FlatAppearance.MouseDownBackColor = current.AccentDown;
            }
            if (root is Forms.MenuStrip || root is Forms.ToolStrip) {
                root.BackColor = current.Card;
                root.ForeColor = current.Text;
            }
            // In dark mode inputs are always forced to Card and Text. In light mode only the
            // default system window colours are replaced, so an input given a custom colour keeps
            // it.
            if (root is Forms.TextBox || root is Forms.ComboBox || root is Forms.ListBox) {
                if (IsDark) {
                    root.BackColor = current.Card;
                    root.ForeColor = current.Text;
                } else {
                    if (root.BackColor == SystemColors.Window || root.BackColor == Color.White) root.BackColor = current.Card;
                    if (root.ForeColor == SystemColors.WindowText || root.ForeColor == SystemColors.ControlText) root.ForeColor = current.Text;
                }
            }
            // The style is applied now and again whenever the handle is created. Each ApplyTo pass
            // subscribes another handler, and each one styles with whatever palette is current
            // when it fires.
            if (root is Forms.NumericUpDown) {
                Forms.NumericUpDown number = (Forms.NumericUpDown)root;
                StyleNumeric(number);
                number.HandleCreated += delegate { StyleNumeric(number); };
            }
            // System text colours are not palette tokens, so MapFromPrevious leaves them. Labels
            // using them get Text here.
            if (root is Forms.Label && (root.ForeColor == SystemColors.ControlText || root.ForeColor == SystemColors.WindowText)) root.ForeColor = current.Text;
            // The check box or radio button gets the Card background whatever its parent is. Its
            // text colour reflects Enabled at this moment, and a later enable or disable does not
            // update it.
            if (root is Forms.CheckBox || root is Forms.RadioButton) {
                root.BackColor = current.Card;
                root.ForeColor = root.Enabled ? current.Text : current.Disabled;
                Forms.CheckBox box = root as Forms.CheckBox;
                if (box != null) {
                    box.FlatStyle = Forms.FlatStyle.Flat;
                    box.FlatAppearance.CheckedBackColor = current.AccentDown;
                    box.FlatAppearance.BorderColor = current.Border;
                }
            }
            if ((root is Forms.TextBox || root is Forms.ComboBox || root is Forms.ListBox) && mappedBack == SystemColors.Window) root.BackColor = current.Card;
        } catch { }
        // The recursion sits outside the try, so children are styled even if this control's own
        // styling threw.
        foreach (object o in root.Controls) {
            Forms.Control child = (Forms.Control)o;
            ApplyTo(child);
        }
        // After the recursive pass, the numeric field and its inner child controls are forced to
        // Card and Text. This overrides whatever the generic handling did to those children.
        if (root is Forms.NumericUpDown) {
            root.BackColor = current.Card;
            root.ForeColor = current.Text;
            foreach (object o in root.Controls) {
                Forms.Control child = (Forms.Control)o;
                child.BackColor = current.Card;
                child.ForeColor = current.Text;
            }
        }
        // Repainting the whole subtree matters because Paint handlers such as CardPanel's outline read
        // palette colours at paint time.
        root.Invalidate(true);
    }

    /// <summary>
    /// The same work is done for the HandleCreated handler in ApplyTo and for the final pass over
    /// children in ApplyTo.
    /// </summary>
    private static void StyleNumeric(Forms.NumericUpDown number) {
        if (number == null) return;
        number.BackColor = current.Card;
        number.ForeColor = current.Text;
        foreach (Forms.Control child in number.Controls) {
            child.BackColor = current.Card;
            child.ForeColor = current.Text;
        }
    }

    // App icon — taken from the EXE's own icon; falls back to a drawn "S" badge.
    public static Icon AppIcon() {
        // ExtractAssociatedIcon can throw or return null. Either way the method falls through to a
        // drawn 32×32 badge filled with the current Accent, so the fallback's colour depends on
        // the mode at call time.
        try {
            Icon ico = Icon.ExtractAssociatedIcon(Forms.Application.ExecutablePath);
            if (ico != null) return ico;
        } catch { }
        Bitmap bmp = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Accent);
            using (Font f = new Font("Segoe UI", 18f, FontStyle.Bold))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                g.DrawString("S", f, Brushes.White, new RectangleF(0, 0, 32, 32), sf);
            }
        }
        IntPtr hicon = bmp.GetHicon();
        return Icon.FromHandle(hicon);
    }

    // Brand mark image for non-window UI surfaces like the header and About
    // sheet. Prefers the embedded branding/icon-*.png; falls back to the app
    // icon if the PNG is missing from the EXE's embedded resources.
    public static Image BrandImage(int size) {
        // Sizes of 128 and up use the 128 px asset, and smaller sizes use the 64 px one. The
        // chosen image is then scaled to size×size, so a request for 48 scales the 64 px PNG down
        // to 48. The names must match the manifest resource names exactly.
        string name = size >= 128 ? "branding/icon-128.png" : "branding/icon-64.png";
        try {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (s != null) {
                    using (Image img = Image.FromStream(s)) {
                        // Image.FromStream needs its stream for the image's lifetime. Drawing into
                        // a new Bitmap gives a copy that stays valid after both usings dispose the
                        // stream and the source image.
                        return new Bitmap(img, size, size);
                    }
                }
            }
        } catch { }
        try {
            // This fallback returns the icon's own bitmap at the icon's size and does not scale it
            // to the requested size.
            using (Icon ico = AppIcon()) return ico.ToBitmap();
        } catch { }
        // As a last resort the method returns a blank, fully transparent bitmap of the requested
        // size, so callers always receive an image.
        return new Bitmap(size, size);
    }

    // Filled blue primary CTA
    public static Forms.Button Primary(string text, int width = 130) {
        // Colours are read at creation time. With a zero border the fill reaches the edge, and
        // hover and press both use AccentDown. ApplyTo later recognises this button by its Accent
        // background.
        Forms.Button b = new Forms.Button {
            Text = text, Width = width, Height = 34, FlatStyle = Forms.FlatStyle.Flat,
            BackColor = Accent, ForeColor = OnAccent, Font = Body, Cursor = Forms.Cursors.Hand,
            Margin = new Forms.Padding(0, 0, S8, 0)
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = AccentDown;
        b.FlatAppearance.MouseDownBackColor = AccentDown;
        return b;
    }

    /// <summary>
    /// The button gets a Hover fill with a 1 px Border outline. No MouseDownBackColor is set, so
    /// pressing it keeps the default. ApplyTo treats it as the plain button in its last branch.
    /// </summary>
    public static Forms.Button Secondary(string text, int width = 110) {
        Forms.Button b = new Forms.Button {
            Text = text, Width = width, Height = 34, FlatStyle = Forms.FlatStyle.Flat,
            BackColor = Hover, ForeColor = Text, Font = Body, Cursor = Forms.Cursors.Hand,
            Margin = new Forms.Padding(0, 0, S8, 0)
        };
        b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = AccentSoft;
        return b;
    }

    // Destructive stays red — never uses the action-blue.
    public static Forms.Button Danger(string text, int width = 150) {
        // Danger reuses Secondary and only recolours text and border to ErrText. ApplyTo detects
        // it by that red foreground.
        Forms.Button b = Secondary(text, width);
        b.ForeColor = ErrText;
        b.FlatAppearance.BorderColor = ErrText;
        return b;
    }

    public static Forms.Label H1(string text) {
        return new Forms.Label { Text = text, Font = Title, ForeColor = Text, AutoSize = true, Margin = new Forms.Padding(0, 0, 0, S12) };
    }
    public static Forms.Label H2(string text) {
        return new Forms.Label { Text = text, Font = Section, ForeColor = Text, AutoSize = true, Margin = new Forms.Padding(0, S8, 0, S8) };
    }
    public static Forms.Label BodyLabel(string text) {
        return new Forms.Label { Text = text, Font = Body, ForeColor = Text, AutoSize = true, Margin = new Forms.Padding(0, 0, 0, S8) };
    }
    /// <summary>
    /// AutoSize is off and the height is fixed at 32 px, so the caller must set a width and the
    /// label does not grow to fit longer text.
    /// </summary>
    public static Forms.Label HelperLabel(string text) {
        return new Forms.Label { Text = text, Font = Helper, ForeColor = Muted, AutoSize = false, Height = 32, Margin = new Forms.Padding(0, 0, 0, S8) };
    }
    public static Forms.TextBox Field(int width = 300) {
        return new Forms.TextBox { Width = width, Font = Body, Margin = new Forms.Padding(0, 0, S8, 0) };
    }

    // One-pixel outline just inside the control's bounds, read at paint time so it follows the mode.
    public static void DrawCardBorder(Forms.Control card, Graphics g) {
        if (card == null || g == null || card.Width < 2 || card.Height < 2) return;
        using (Pen pen = new Pen(Border)) g.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
    }

    // Fills r with rounded corners of the given radius, anti-aliased.
    public static void FillRounded(Graphics g, Brush b, Rectangle r, int radius) {
        if (g == null || b == null || r.Width <= 0 || r.Height <= 0) return;
        int d = Math.Max(0, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        if (d == 0) { g.FillRectangle(b, r); return; }
        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = new GraphicsPath()) {
            path.AddArc(r.Left, r.Top, d, d, 180, 90);
            path.AddArc(r.Right - d - 1, r.Top, d, d, 270, 90);
            path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
            path.AddArc(r.Left, r.Bottom - d - 1, d, d, 90, 90);
            path.CloseFigure();
            g.FillPath(b, path);
        }
        g.SmoothingMode = old;
    }

    // Surface card with a thin outline in the palette's border tone.
    public static Forms.Panel CardPanel(string title, int height) {
        // The default width is 900 and the height comes from the caller. BackColor is fixed at
        // creation and needs ApplyTo to follow a mode switch. The Paint outline reads Border on
        // every paint, so it follows the mode once the card is invalidated.
        Forms.Panel p = new Forms.Panel { BackColor = Card, Padding = new Forms.Padding(S16), Margin = new Forms.Padding(0, 0, 0, S16), Height = height, Width = 900 };
        p.Paint += delegate (object s, Forms.PaintEventArgs e) {
            using (Pen pen = new Pen(Border))
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); // subtle outline so a transparent-stroke control's edge is always visible against its host
        };
        if (!string.IsNullOrEmpty(title)) {
            // The title label is placed absolutely at S16,S12, and Padding does not move
            // absolutely positioned children. Content the caller adds must start below it.
            p.Controls.Add(new Forms.Label { Text = title, Font = Section, ForeColor = Text, AutoSize = true, Left = S16, Top = S12 });
        }
        return p;
    }
}
