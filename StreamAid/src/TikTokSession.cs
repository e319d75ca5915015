/*
 * Declares three enums whose first member, None or Unknown, is the zero default an unset field of
 * that type holds.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

internal enum TikTokReadFallback {
    None,
    LoginRequired,
    LoginExpired,
    SocketRefused,
    DecodeFailure,
    SocketDropped,
    RoomUnavailable,
    LaunchFailed
}

internal enum TikTokNoticeTone { None, Muted, Warn, Ok }

internal enum LiveState { Unknown, Live, NotLive }
