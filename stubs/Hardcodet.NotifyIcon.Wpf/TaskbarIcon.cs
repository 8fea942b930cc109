// Stand-in for the Hardcodet.NotifyIcon.Wpf tray icon, which no registry serves here. It keeps
// the names the client uses (TaskbarIcon, ShowBalloonTip, BalloonIcon) and hands the work on to
// the served H.NotifyIcon.Wpf.
using System;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        // Declared as a resource, the icon is in no visual tree that would create it: it shows
        // in the tray as soon as XAML has set it up.
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            ForceCreate(false);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)Enum.Parse(typeof(NotificationIcon), symbol.ToString()));
        }
    }
}
