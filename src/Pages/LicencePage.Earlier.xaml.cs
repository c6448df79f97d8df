/*
 * Licence page that keeps the main window it belongs to and opens a clicked hyperlink's address
 * through the shell.
 */
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows;

namespace TorneTor.Pages
{
    /// <summary>
    /// Interaction logic for LicencePage.xaml
    /// </summary>
    public partial class LicencePage : Page
    {

        MainWindow mainWindow;

        public LicencePage(MainWindow window)
        {
            this.InitializeComponent();
            this.mainWindow = window;
        }

        private void HyperLinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            // UseShellExecute lets the shell open a URL with its default handler instead of
            // treating it as an executable path.
            var sInfo = new ProcessStartInfo(link.NavigateUri.ToString())
            {
                UseShellExecute = true,
            };

            Process.Start(sInfo);
        }
    }
}
