// Stand-in for the Windows toast notifications (Windows.UI.Notifications), which only exist on Windows 10 and later.
// It keeps the toasts it is given and prints one line for each; only the members the program calls.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument : System.Xml.XmlDocument { }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument contenuto) => Content = contenuto;
        public Windows.Data.Xml.Dom.XmlDocument Content { get; }
        public string Tag { get; set; } = "";
        public event Windows.Foundation.TypedEventHandler<ToastNotification, object>? Activated;

        /// <summary>What a click on the toast does.</summary>
        public void Attiva() => Activated?.Invoke(this, EventArgs.Empty);
    }

    public class ToastNotifier
    {
        internal string Applicazione = "";

        public void Show(ToastNotification toast)
        {
            lock (ToastNotificationManager.Mostrate) ToastNotificationManager.Mostrate.Add(toast);
            Console.WriteLine("[toast] " + Applicazione + " tag=" + toast.Tag + " " + toast.Content.InnerText);
        }
    }

    public class ToastNotificationHistory
    {
        public void Remove(string tag)
        {
            lock (ToastNotificationManager.Mostrate) ToastNotificationManager.Mostrate.RemoveAll(t => t.Tag == tag);
        }
    }

    public static class ToastNotificationManager
    {
        /// <summary>The toasts shown and not removed, oldest first.</summary>
        public static readonly List<ToastNotification> Mostrate = new();
        public static ToastNotificationHistory History { get; } = new();
        public static ToastNotifier CreateToastNotifier(string applicazione) => new() { Applicazione = applicazione };
    }
}
