/*
 * Starts the application. A second instance shuts itself down and signals the first one to show
 * its window. The first instance starts the status feed, shows and activates the main window,
 * begins listening for such show signals, and sets up the tray icon and card-change notifications.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.Windows;

    public partial class App
    {
        private readonly ShowWindowService _showWindowService = new ShowWindowService();
        private NotificationService _notificationService;
        private StatusChangeDetectionService _changeDetectionService;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (SingletonEnforcer.Default.HasBeenCreated)
            {
                Shutdown(-1);
                // Wakes the first instance's listener thread through the shared named event.
                _showWindowService.Signal();
                return;
            }

            base.OnStartup(e);
            StatusService.Default.Start();
            MainWindow = new MainView();
            MainWindow.Show();
            MainWindow.Activate();
            _showWindowService.Start();
            _notificationService = new NotificationService();
            _changeDetectionService = new StatusChangeDetectionService(_notificationService);
        }
    }
}
