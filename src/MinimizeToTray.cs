using System.Windows;

namespace SqlAServer
{
    /// <summary>
    /// A minimized window is hidden and shown as an icon in the notification area instead; double-clicking
    /// the icon brings it back.
    /// </summary>
    public static class MinimizeToTray
    {
        public static void Enable(Window window)
        {
            System.Windows.Forms.NotifyIcon Icon = new System.Windows.Forms.NotifyIcon();
            Icon.Icon = System.Drawing.SystemIcons.Application;
            Icon.Text = window.Title;
            Icon.DoubleClick += (sender, e) =>
            {
                window.Show();
                window.WindowState = WindowState.Normal;
                window.Activate();
                Icon.Visible = false;
            };
            window.StateChanged += (sender, e) =>
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.Hide();
                    Icon.Visible = true;
                }
            };
            window.Closed += (sender, e) => Icon.Dispose();
        }
    }
}
