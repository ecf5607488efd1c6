/*
 * Sends a fixed plain-text test message through Common.SendMail using the shared SMTP settings,
 * with the address filled in from the public Email field when the window loads. During the
 * synchronous send the button is disabled and a wait cursor is shown. The result is then reported
 * in a message box and in a coloured status label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for TestMail.xaml
    /// </summary>
    public partial class TestMail : Window
    {
        /// <summary>
        /// Email address to send test email to
        /// </summary>
        public string Email;

        public TestMail()
        {
            InitializeComponent();
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // An empty address does nothing and shows no message.
            if (!string.IsNullOrEmpty(txtEmail.Text))
            {
                btnTest.IsEnabled = false;
                Cursor = Cursors.Wait;
                // SendMail catches its own exceptions, so a failure comes back as Result false,
                // with the exception text in Message.
                var done = Common.SendMail(txtEmail.Text, "Test Mail", "This is a test mail", false);
                if (done.Result)
                {
                    MessageBox.Show("Test mail sent successfully", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
                    lblStatus.Content = "Test Successful";
                    lblStatus.Foreground = Brushes.Green;
                }
                else
                {
                    MessageBox.Show("Test mail sending failed. The error message is\n\n" + done.Message, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Error);
                    lblStatus.Content = "Test Failed";
                    lblStatus.Foreground = Brushes.Red;
                }
                lblStatus.Visibility = Visibility.Visible;
                btnTest.IsEnabled = true;
                Cursor = Cursors.Arrow;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtEmail.Text = Email;
            txtEmail.Focus();
        }
    }
}
