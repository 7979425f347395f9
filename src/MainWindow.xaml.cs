/*
 * Connects the window to a single DownloadViewModel: it stores the app's major.minor version on
 * it, makes it the data context, and sends the refresh-drives and start-download clicks to it.
 */
using System.Globalization;
using System.Reflection;
using System.Windows;
using CrimperUpdate.ViewModels;

namespace CrimperUpdate
{
    public partial class MainWindow : Window
    {
        private readonly DownloadViewModel mViewModel = new DownloadViewModel();

        public MainWindow()
        {
            InitializeComponent();
            // Parsed as DownloadViewModel parses the versions in the server's exe names.
            mViewModel.Version = float.Parse(Assembly.GetExecutingAssembly().GetName().Version.ToString(2), CultureInfo.InvariantCulture);
            DataContext = mViewModel;
        }

        private void RefreshDrives_Click(object sender, RoutedEventArgs e)
        {
            mViewModel.RefreshDrives();
        }

        private void StartDownload_Click(object sender, RoutedEventArgs e)
        {
            mViewModel.StartDownload();
        }
    }
}
