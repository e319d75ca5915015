/*
 * One colour palette: the tokens Theme reads through its current palette. Theme builds the light
 * and dark instances with object initialisers and compares them by reference.
 */
using System.Drawing;

internal sealed class ThemePalette {
    public Color Bg, Card, Text, Muted, Disabled, Accent, AccentDown, AccentSoft, Border, Hover;
    public Color OkText, OkBg, WarnText, WarnBg, ErrText, ErrBg, InfoText, InfoBg, OnAccent;
    public Color Ok, Warn, Bad, CardAlt, Transcript, OverlayDark, OverlayMid, OverlayDeep, Checker, OverlayNote;
}
