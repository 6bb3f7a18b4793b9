/*
 * Drives the licence window laid out in LicenseDialog.xaml. When the window is built, and whenever
 * RefreshStatus is called, it asks LicenseManager for the current status and writes a matching
 * message and colour into StatusText. Browse only fills LicenseFileBox. Activate reads that box,
 * passes the path to LicenseManager.RegisterFromFile and, on success, repaints the status. Outcome
 * messages go to ResultText, which is kept apart from the status line.
 */
using System;
using System.Windows;
using ExcelAiAddin.Config;

namespace ExcelAiAddin.TaskPane
{
    /// <summary>
    /// License activation / status dialog.
    /// </summary>
    public partial class LicenseDialog : Window
    {
        public LicenseDialog()
        {
            // InitializeComponent must run first so that StatusText exists before UpdateStatus
            // writes to it.
            InitializeComponent();
            UpdateStatus();
        }

        /// <summary>
        /// Lets code holding the window repaint the status after the licence state changes
        /// elsewhere; it performs no activation itself.
        /// </summary>
        public void RefreshStatus()
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // The status is queried on every call rather than cached, so each repaint reflects
            // LicenseManager's current state.
            var status = LicenseManager.CheckStatus();
            switch (status)
            {
                case LicenseStatus.Trial:
                    StatusText.Text = $"Trial mode: {LicenseManager.TrialDaysLeft} day(s) remaining. Enter a license file to activate.";
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x51, 0x00));
                    break;
                case LicenseStatus.Expired:
                    StatusText.Text = "Trial expired. Please activate to continue using the add-in.";
                    StatusText.Foreground = System.Windows.Media.Brushes.Red;
                    break;
                case LicenseStatus.Valid:
                    // ExpireDate is shown as year-month-day with no time part.
                    StatusText.Text = $"Registered: {LicenseManager.RegisteredEmail} (valid until {LicenseManager.ExpireDate:yyyy-MM-dd})";
                    // This is the same colour used for the successful activation message below.
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20));
                    break;
                // Any status other than the three above, including unregistered, falls here.
                default:
                    StatusText.Text = "Not registered.";
                    StatusText.Foreground = System.Windows.Media.Brushes.Gray;
                    break;
            }
        }

        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*",
                Title = "Select License File"
            };
            // ShowDialog returns a nullable bool, so a cancelled dialog and a null result both
            // leave the box unchanged.
            if (dlg.ShowDialog(this) == true)
            {
                LicenseFileBox.Text = dlg.FileName;
            }
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            // Trimming means a box holding only spaces counts as empty and gets the prompt rather
            // than a failed activation.
            string path = LicenseFileBox.Text.Trim();
            if (string.IsNullOrEmpty(path))
            {
                ResultText.Text = "Please select a license file first.";
                ResultText.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            // A false result covers both invalid and expired files, and the message does not tell
            // them apart; on failure the status line is left as it was.
            if (LicenseManager.RegisterFromFile(path))
            {
                ResultText.Text = "Activated successfully!";
                ResultText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20));
                UpdateStatus();
            }
            else
            {
                ResultText.Text = "Activation failed: invalid or expired license file.";
                ResultText.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void WebsiteBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to launch the browser is swallowed, so the dialog stays open and
                // shows no message.
                System.Diagnostics.Process.Start("https://www.vendor.example");
            }
            catch
            {
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window; WPF allows this only when the window was
            // opened with ShowDialog and throws for a modeless window.
            DialogResult = true;
        }
    }
}
