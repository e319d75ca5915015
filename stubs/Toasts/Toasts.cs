/*
 * Stand-in for the Windows toast types the app calls (WinRT: Windows.UI.Notifications,
 * Windows.Data.Xml.Dom, Windows.Foundation), which exist only on Windows 10+ and which no package
 * registry serves. Only the members the app uses are here. Nothing is drawn on screen: each toast
 * a notifier is asked to show is written as one line to the temp folder's toasts.log instead.
 */
using System;
using System.IO;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    /// <summary>The toast's content. LoadXml parses it, so malformed XML throws as it does on Windows.</summary>
    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        public void LoadXml(string xml) { doc.LoadXml(xml); }
        public string GetXml() { return doc.OuterXml; }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;
    using Windows.Foundation;

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            if (content == null) throw new ArgumentNullException("content");
            Content = content;
        }
        public XmlDocument Content { get; private set; }
        /// <summary>True sends the toast to the action centre only, with no pop-up.</summary>
        public bool SuppressPopup { get; set; }
        /// <summary>Holds the app's click handler; nothing clicks a toast here.</summary>
#pragma warning disable 67
        public event TypedEventHandler<ToastNotification, object> Activated;
#pragma warning restore 67
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            if (string.IsNullOrEmpty(applicationId)) throw new ArgumentException("An application id is needed.", "applicationId");
            return new ToastNotifier(applicationId);
        }
    }

    public sealed class ToastNotifier
    {
        private static readonly object gate = new object();
        private readonly string appId;

        internal ToastNotifier(string applicationId) { appId = applicationId; }

        public void Show(ToastNotification notification)
        {
            if (notification == null) throw new ArgumentNullException("notification");
            lock (gate)
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "toasts.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + appId
                    + (notification.SuppressPopup ? " (action centre only) " : " ") + notification.Content.GetXml() + Environment.NewLine);
        }
    }
}
