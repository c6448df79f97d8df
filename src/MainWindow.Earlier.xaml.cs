/*
 * Window that first shows the licence page and, once Agree is clicked, hides that button and swaps
 * in the download page, whose constructor starts the install; Close shuts the application down.
 */
using TorneTor.Pages;
using System.Windows;
using TorneTor;

namespace TorneTor
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            AppSettings appSettings = new AppSettings();
            this.InitializeComponent();
            
            Main.Content = new LicencePage(this);
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void OnAgreeButtonClick(object sender, RoutedEventArgs e)
        {
            this.AgreeButton.Visibility = Visibility.Hidden;
            
            Main.Content = new DownloadPage();
        }
    }
}
