/*
 * Code-behind for the main window. It binds to a MainViewModel fed by the shared StatusService,
 * and it hides instead of closing so the tray icon or a show signal can bring it back.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.ComponentModel;
    using System.Windows;

    public partial class MainView
    {
        public MainView()
        {
            InitializeComponent();
            ViewModel = new MainViewModel(StatusService.Default);
        }

        public IMainViewModel ViewModel
        {
            get { return DataContext as IMainViewModel; }
            set { DataContext = value; }
        }

        void MainView_OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
