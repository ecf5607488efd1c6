/*
 * Activates the program for an email address. The address must be non-empty and pass
 * Common.IsValidEmail, and it is then sent, URL-escaped, to a web activation endpoint. Only a
 * reply of exactly "1" writes the trimmed address to a registered file in the application data
 * folder and closes the window; any other reply shows a warning and leaves the window open. On
 * closing, the window reports IsRegistered as its dialog result, so any other way out yields
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Net;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for Register.xaml
    /// </summary>
    public partial class Register : Window
    {
        /// <summary>
        /// Whether license is registered
        /// </summary>
        private bool IsRegistered = false;

        public Register()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This runs on every close, including the one after a successful activation, so the
            // result is true only once the file has been written.
            DialogResult = IsRegistered;
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            //Activate using email if it is valid
            if (string.IsNullOrEmpty(txtEmail.Text))
                //No email
                MessageBox.Show("Please provide your email", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
            {
                if (Common.IsValidEmail(txtEmail.Text))
                {
                    WebClient wc = new WebClient();
                    string done=wc.DownloadString("http://www.vendor.example/SMTPBulkMailer/activate.php?e=" + Uri.EscapeDataString(txtEmail.Text.Trim()));
                    if (done == "1")
                    {
                        //Save email to file
                        StreamWriter file = new StreamWriter(Common.AppDataFolder + "\\registered");
                        // The StreamWriter replaces any existing file, leaving it with just this
                        // one trimmed address.
                        file.WriteLine(txtEmail.Text.Trim());
                        file.Close();
                        IsRegistered = true;
                        Close();
                    }
                    else
                        MessageBox.Show("Could not activate, please check your internet connection and try again.", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                    MessageBox.Show("Please provide valid email", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtEmail.Focus();
        }
    }
}
