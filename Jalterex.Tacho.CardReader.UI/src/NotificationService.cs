/*
 * Owns the system-tray icon. It loads the icon image from an embedded resource, shows balloon tips
 * on request, and offers Open and Exit through a context menu. Double-click, a balloon click and
 * Open all show and activate the application's main window. Exit removes the icon before shutting
 * the application down.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using NotifyIcon = System.Windows.Forms.NotifyIcon;
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;

    public sealed class NotificationService
    {
        readonly NotifyIcon _notifyIcon;

        public NotificationService()
        {
            var icon = LoadIcon();
            _notifyIcon = new NotifyIcon
            {
                Visible = true,
                Icon = icon
            };
            _notifyIcon.DoubleClick += OnShowMainView;
            _notifyIcon.BalloonTipClicked += OnShowMainView;
            _notifyIcon.ContextMenu = new ContextMenu(new[]
            {
                new MenuItem("&Open", OnShowMainView),
                new MenuItem("E&xit", OnExit)
            });
        }

        public void Show(string title, string text, ToolTipIcon icon = ToolTipIcon.None)
        {
            // The 1000 ms value is the balloon's timeout.
            _notifyIcon.ShowBalloonTip(1000, title, text, icon);
        }

        void OnShowMainView(object sender, EventArgs e)
        {
            System.Windows.Application.Current.MainWindow.Show();
            System.Windows.Application.Current.MainWindow.Activate();
        }

        static Icon LoadIcon()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Matches by suffix, case-insensitively, because manifest resource names carry a
            // prefix; if nothing matches, resourceName is null and the stream lookup throws.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(@"logo.ico", StringComparison.OrdinalIgnoreCase));
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                return new Icon(stream);
            }
        }

        void OnExit(object sender, EventArgs e)
        {
            // The icon is hidden and disposed before shutdown so it does not stay in the tray.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }
}
