/*
 * Shows a licence text read from a resource embedded in the assembly, and enables the main
 * window's agree button once the reader has scrolled to at least 90 percent of it. The constructor
 * fills the text box, and scroll events then check the position. A key handler moves the view in
 * steps of 100 units. After the threshold is first reached, the flag stops any further checks.
 */
using System.Windows.Controls;
using System.Windows;
using System.Reflection;
using System.IO;

namespace TorneTor.Pages
{
    public partial class LicencePage : Page
    {
        private bool LicenceHasBeenAgreed;
        private readonly MainWindow _mainWindow;

        public LicencePage(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            // Must run before the licence is loaded, because it creates LicenceTextBox from the
            // XAML.
            InitializeComponent();
            LoadLicenceFile();
        }

        private void LoadLicenceFile()
        {
            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            string file = "TorneTor.licence.txt";
            // If no resource has this name, the stream is null and the StreamReader constructor
            // throws, so the page constructor fails.
            using (Stream stream = thisExe.GetManifestResourceStream(file))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    string agreement = reader.ReadToEnd();
                    this.LicenceTextBox.AppendText(agreement);
                }
            }
        }

        private void SetLicenceAgreed()
        {
            LicenceHasBeenAgreed = true;
            _mainWindow.AgreeButton.IsEnabled = true;
            Logger.Log("Licence has been agreed.");

        }

        private void LicenceTextBoxOnScroll(object sender, ScrollChangedEventArgs e)
        {

            if (LicenceHasBeenAgreed)
            {
                return;
            }

            var height = LicenceTextBox.Height;
            var offset = e.VerticalOffset + e.VerticalChange;
            var extentHeight = LicenceTextBox.ExtentHeight;
            // Fraction of the scrollable range. With height 300, extent 1300 and offset 900, 900 /
            // (1300 - 300) * 100 gives 90, which is enough to agree.
            var percentage = (offset / (extentHeight - height)) * 100;

            if (percentage >= 90)
            {
                this.SetLicenceAgreed();
            }

        }

        private void OnLicenceTextBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            bool scrollDown = e.Key == System.Windows.Input.Key.Next || e.Key == System.Windows.Input.Key.Down;
            bool scrollUp = e.Key == System.Windows.Input.Key.Prior || e.Key == System.Windows.Input.Key.Up;

            if (scrollDown)
            {
                this.LicenceTextBox.ScrollToVerticalOffset(this.LicenceTextBox.VerticalOffset + 100);
            }

            if (scrollUp)
            {
                this.LicenceTextBox.ScrollToVerticalOffset(this.LicenceTextBox.VerticalOffset - 100);
            }

        }
    }
}
