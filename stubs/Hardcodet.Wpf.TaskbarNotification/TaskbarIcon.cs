// Stands in for Hardcodet.Wpf.TaskbarNotification, over H.NotifyIcon.Wpf: the tray icon with its menu, tooltip and balloons.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public void ShowBalloonTip(string title, string message)
        {
            ShowNotification(title, message);
        }
    }
}
