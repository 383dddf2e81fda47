/*
 * Unity sets the view model through the [Dependency] property, which stores it as the DataContext.
 * Closing only hides the window, so it stays alive until the tray's Exit.
 */
using System.ComponentModel;
using System.Windows;
using Monitor.ViewModels;
using Unity;

namespace Monitor.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        [Dependency]
        public MainWindowViewModel ViewModel
        {
            get => DataContext as MainWindowViewModel;
            set => DataContext = value;
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
