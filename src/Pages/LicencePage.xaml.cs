/*
 * Shows the embedded licence text and enables the main window's Agree button once the user has
 * scrolled at least 90% of the way through. Agreement is one-way, and later scrolling is ignored.
 * Page Up, Page Down and the arrow keys add an extra 100-unit scroll step.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorneTor.Pages
{

    public partial class LicencePage : Page
    {
        private bool LicenceHasBeenAgreed = false;
        private readonly MainWindow _mainWindow;

        public LicencePage(MainWindow mainWindow)
        {
            this._mainWindow = mainWindow;
            InitializeComponent();
            LoadLicenceFile();
        }

        private void LoadLicenceFile()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = "TorneTor.licence.txt";

            // If no resource is embedded under that name, the stream is null and the StreamReader
            // constructor throws, so page construction fails.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                using (System.IO.StreamReader reader = new StreamReader(stream))
                {
                    string licence = reader.ReadToEnd();
                    LicenceTextBox.AppendText(licence);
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
            
            double contentHeight = LicenceTextBox.Height;
            double scrollPosition = e.VerticalOffset + e.VerticalChange;
            double maxScrollPosition = LicenceTextBox.ExtentHeight;

            // The position is measured against the extent minus the box height. With a height of
            // 400 and an extent of 2000, a scroll position of 1440 gives 1440 / 1600 × 100 = 90,
            // which counts as agreement.
            double scrollPercentage = (scrollPosition / (maxScrollPosition - contentHeight)) * 100.0;
            if (scrollPercentage >= 90)
            {
                // OK to continue install.
                SetLicenceAgreed();
            }
        }

        private void OnLicenceTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            bool downKey = e.Key == Key.Next || e.Key == Key.Down;
            bool upKey = e.Key == Key.Prior || e.Key == Key.Up;

            if (downKey)
            {
                // e.Handled stays false, so the TextBox still handles the key as well. The
                // resulting scroll raises ScrollChanged and with it the agreement check.
                LicenceTextBox.ScrollToVerticalOffset(LicenceTextBox.VerticalOffset + 100);
            }

            if (upKey)
            {
                LicenceTextBox.ScrollToVerticalOffset(LicenceTextBox.VerticalOffset - 100);
            }

        }
    }
}
