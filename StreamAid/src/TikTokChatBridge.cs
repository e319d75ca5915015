/*
 * Declares the TikTok session contracts. ITikTokStatusSource is a read-only set of health and
 * identity values, and ITikTokSession extends it with a handle, lifecycle calls and an Ended
 * event, so any session can stand where only status is read. ITikTokSessionController holds a
 * Reader and a Sender, starts and stops each by handle, and returns a TikTokControlPlan from
 * SetPaused and SwitchHandle. ICdp is disposable, so whoever holds it owns its release.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

internal interface ITikTokStatusSource {
    bool Alive { get; }
    bool RoomLive { get; }
    bool RetryingRoom { get; }
    int RetrySecondsRemaining { get; }
    bool JustStarted { get; }
    DateTime LastChatUtc { get; }
    bool WatchdogGaveUp { get; }
    int RestartsUsed { get; }
    double FrozenSeconds { get; }
    string ReadingAs { get; }
    string ReplyingAs { get; }
    bool CanSend { get; }
    bool BrowserRunning { get; }
    string LastSendProblem { get; }
    string LastSendNote { get; }
    string PostBlockReason();
}

internal interface ITikTokSession : ITikTokStatusSource {
    string Handle { get; }
    bool SenderOnly { get; }
    bool IsCurrent { get; }
    bool IsSuperseded { get; }
    bool Running { get; }
    TikTokStatus Snapshot();
    event Action Ended;
    void Start();
    void Stop();
    void RequestManualRetry();
}

/// <summary>
/// Starts, stops and switches the TikTok reader and sender sessions.
/// </summary>
internal interface ITikTokSessionController {
    ITikTokSession Reader { get; }
    ITikTokSession Sender { get; }
    void StartReader(string handle, bool sendReplies, bool showLogin);
    void StartSender(string handle, bool showLogin, bool allowSend);
    void StopReader();
    void StopSender();
    void StopAll();
    TikTokStatus Status();
    TikTokControlPlan SetPaused(bool paused);
    TikTokControlPlan SwitchHandle(string requested);
    void ApplyConfiguration();
}

/// <summary>
/// Its showLogin and sendReplies come in the opposite order to StartReader's parameters, so
/// arguments must be matched by name.
/// </summary>
internal delegate ITikTokSession TikTokReaderFactory(string handle, bool showLogin, bool sendReplies, bool separateReply);
internal delegate ITikTokSession TikTokSessionFactory(string handle, bool showLogin, bool allowSend);

/// <summary>Browser DevTools protocol channel.</summary>
internal interface ICdp : IDisposable {
    object Eval(string expression);
    object Send(string method, Dictionary<string, object> parameters);
}
