/*
 * Owns the tray icon. It shows balloon messages for the view model; double-click, a balloon click
 * and Open bring the hidden main window back, and Exit removes the icon and shuts the application
 * down.
 */
using System;
using Forms = System.Windows.Forms;

namespace Monitor.Services
{
    public class NotificationService
    {
        private readonly Forms.NotifyIcon _notifyIcon;

        public NotificationService()
        {
            // The icon file is loaded by relative path, so it is looked up against the process's
            // current directory, and the constructor throws if it is not there.
            _notifyIcon = new Forms.NotifyIcon
                          {
                              Visible = true,
                              Icon = new System.Drawing.Icon(@"logo.ico")
                          };

            _notifyIcon.DoubleClick += OnShowMainWindow;
            _notifyIcon.BalloonTipClicked += OnShowMainWindow;

            _notifyIcon.ContextMenuStrip = new Forms.ContextMenuStrip();
            _notifyIcon.ContextMenuStrip.Items.Add("&Open", null, OnShowMainWindow);
            _notifyIcon.ContextMenuStrip.Items.Add("E&xit", null, OnExit);
        }

        public void Show(string title, string text, Forms.ToolTipIcon icon = Forms.ToolTipIcon.None)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Visible = true;
            _notifyIcon.ShowBalloonTip(1000, title, text, icon);
        }

        private void OnShowMainWindow(object sender, EventArgs e)
        {
            if (System.Windows.Application.Current.MainWindow == null)
                return;

            System.Windows.Application.Current.MainWindow.Show();
            System.Windows.Application.Current.MainWindow.Activate();
        }

        private void OnExit(object sender, EventArgs e)
        {
            // Hiding and disposing first takes the icon out of the tray before both the WPF and
            // Windows Forms loops are ended.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();

            System.Windows.Application.Current.Shutdown();
            Forms.Application.Exit();
        }
    }
}
