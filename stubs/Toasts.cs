// Stand-in for Windows' toast notifications (Windows.UI.Notifications and its XML type),
// which exist only on Windows 10 and later. A shown toast is written to standard output,
// its app id and its XML, so a /watch run shows what a person would see.
using System;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();

        // Parses for real, so bad XML throws as it does on Windows.
        public void LoadXml(string xml) { Doc.LoadXml(xml); }
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled, DisabledForApplication, DisabledForUser, DisabledByGroupPolicy, DisabledByManifest }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) { return new ToastNotifier(applicationId); }
    }

    public sealed class ToastNotifier
    {
        readonly string appId;
        internal ToastNotifier(string appId) { this.appId = appId; }

        public NotificationSetting Setting { get { return NotificationSetting.Enabled; } }

        public void Show(ToastNotification toast) { Console.WriteLine("toast " + appId + ": " + toast.Content.Doc.OuterXml); }
    }

    public sealed class ToastNotification
    {
        internal readonly Windows.Data.Xml.Dom.XmlDocument Content;
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content) { Content = content; }
    }
}
