/*
 * Startup fills the shared container with configuration, a mapper and a hub connection, then
 * resolves the main window from it, so Unity builds the view model and services it depends on, and
 * shows it.
 */
using System.Windows;
using Monitor.Views;
using Unity;

namespace Monitor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DependencyFactory.SetupConfiguration();
            DependencyFactory.SetupCardModelMapper();
            DependencyFactory.SetupService();
            DependencyFactory.Container.Resolve<MainWindow>().Show();
        }
    }
}
