/*
 * Asks the user for recipient text in a dialog and returns it through the public Emails field. The
 * add button stores the text box contents and closes with a true result, while cancel closes with
 * false and leaves Emails unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for AddRecipients.xaml
    /// </summary>
    public partial class AddRecipients : Window
    {
        /// <summary>
        /// The email string provided
        /// </summary>
        public string Emails = "";

        public AddRecipients()
        {
            InitializeComponent();
        }

        private void btnAddEmails_Click(object sender, RoutedEventArgs e)
        {
            Emails = txtEmails.Text;
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtEmails.Focus();
        }
    }
}
