/*
 * Hosts the licence page, then the download page once Agree is clicked; the download page's
 * constructor starts the install run. The settings object built first is discarded, so a load
 * failure is only logged.
 */
using System.Windows;
using System.Windows.Controls;
using TorneTor.Pages;
using TorneTor.Types;
using TorneTor.Sentry;

namespace TorneTor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Load settings
            _ = new AppSettings();
            InitializeComponent();

            Main.Content = new LicencePage(this);
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void OnAgreeButtonClick(object sender, RoutedEventArgs e)
        {
            AgreeButton.Visibility = Visibility.Hidden;
            Main.Content = new DownloadPage();
        }
    }
}
