/*
 * Main window of a bulk SMTP mailer. It gathers SMTP settings, message content, attachments and a
 * recipient table, copies them into static fields on Common, and sends one message per recipient
 * row on a BackgroundWorker. Settings profiles are saved as "Key|value" lines in .sbm files under
 * the user's application data folder and listed in cmbSaved. Recipients are either typed addresses
 * in a single Email column or the rows of an imported Excel sheet, whose columns become {Column}
 * placeholders filled in per row. The worker writes each row's outcome into an SBMResult column
 * and reports progress to the UI thread, and the results can then be exported as CSV.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every settings file path is this folder, a backslash, the settings name and ".sbm". The
        /// name the user types is used as the file name as it stands.
        /// </summary>
        private string SettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SMTPBulkMailer\Settings";
        /// <summary>
        /// Gate for cmbSaved_SelectionChanged. It is false while LoadSMTPSettings clears and
        /// refills cmbSaved, so the rebuild does not call ReadSMTPSettings for a selection that is
        /// changing or gone.
        /// </summary>
        private bool ReadSettings;
        /// <summary>
        /// WinForms tray icon. It is made visible only when Window_Closing hides the window during
        /// a send, and double-clicking it restores the window.
        /// </summary>
        private System.Windows.Forms.NotifyIcon TrayIcon = new System.Windows.Forms.NotifyIcon();

        /// <summary>
        /// Runs bwEmailSender_DoWork off the UI thread. Its ProgressChanged and RunWorkerCompleted
        /// handlers run back on the UI thread, which is where the labels and grid are updated.
        /// </summary>
        private BackgroundWorker bwEmailSender = new BackgroundWorker();
        /// <summary>
        /// Rows handled in the current run. btnSend_Click resets it to 0 and
        /// bwEmailSender_ProgressChanged adds one per report.
        /// </summary>
        private int ProcessedEmails;
        /// <summary>
        /// True from the start of DoWork until RunWorkerCompleted. While it is true, closing the
        /// window hides it to the tray and the results export does nothing.
        /// </summary>
        private bool SendingInProgress = false;

        public MainWindow()
        {
            InitializeComponent();

            // The application data folder is created up front because Window_Loaded looks for the
            // registered flag file inside it.
            if (!Directory.Exists(Common.AppDataFolder))
            {
                Directory.CreateDirectory(Common.AppDataFolder);
            }

            // Progress reporting drives the per-row counter. Cancellation support is needed
            // because btnPause_Click calls CancelAsync, which throws InvalidOperationException
            // when the worker does not support cancellation.
            this.bwEmailSender.WorkerReportsProgress = true;
            this.bwEmailSender.WorkerSupportsCancellation = true;
            this.bwEmailSender.DoWork += bwEmailSender_DoWork;
            this.bwEmailSender.RunWorkerCompleted += bwEmailSender_RunWorkerCompleted;
            this.bwEmailSender.ProgressChanged += bwEmailSender_ProgressChanged;

            // The icon is configured here but stays invisible until Window_Closing sets Visible.
            TrayIcon.Icon = Properties.Resources.sbm;
            TrayIcon.MouseDoubleClick += TrayIcon_MouseDoubleClick;
            TrayIcon.Text = "SMTP Bulk Mailer";
        }

        private void TrayIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Show undoes the Hide done in Window_Closing, and setting WindowState to Normal
            // restores the window if it was minimized.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.BringIntoView();
        }

        private void btnTestMail_Click(object sender, RoutedEventArgs e)
        {
            // The test dialog opens only after SetSMTPValues has validated the fields and stored
            // them in Common. The dialog is given the trimmed from address.
            if (SetSMTPValues())
            {
                TestMail frmTest = new TestMail();
                frmTest.Email = this.txtFromEmail.Text.Trim();
                frmTest.ShowDialog();
            }
        }

        /// <summary>
        /// Validates the SMTP tab and collects every problem into one message. Only when nothing
        /// was collected does it copy the trimmed values into Common and return true. Otherwise it
        /// shows the messages and returns false, and Common keeps its earlier values. The username
        /// and password are required only when chkAuth is checked. DoWork reads SMTP data only from
        /// Common, so this must succeed before a send.
        /// </summary>
        private bool SetSMTPValues()
        {
            string Err = "";

            if (string.IsNullOrEmpty(txtServer.Text))
            {
                Err += "Please provide SMTP server\n";
            }

            // A port is never reported as an error. Empty text is replaced by 25 in the textbox
            // itself.
            if (string.IsNullOrEmpty(txtPort.Text))
            {
                txtPort.Text = "25";
            } 
            else
            {
                // Text that fails to parse, such as "abc" or "99999999999" (which overflows int),
                // is also reset to "25", so Convert.ToInt32 below always gets parseable text.
                int j = 0;
                if (!int.TryParse(txtPort.Text, out j))
                {
                    txtPort.Text = "25";
                }
            }

            // IsChecked is a nullable bool. Reading .Value relies on these checkboxes not being
            // three-state.
            if (chkAuth.IsChecked.Value)
            {
                if (string.IsNullOrEmpty(txtSMTPUser.Text))
                {
                    Err += "Please provide authentication username\n";
                }

                if (string.IsNullOrEmpty(txtSMTPPassword.Password))
                {
                    Err += "Please provide authentication password\n";
                }
            }

            if (string.IsNullOrEmpty(txtFromEmail.Text))
            {
                Err += "Please provide from email\n";
            }

            if (string.IsNullOrEmpty(Err))
            {
                Common.Host = txtServer.Text.Trim();
                Common.Port = Convert.ToInt32(txtPort.Text);
                Common.SSL = chkSSL.IsChecked.Value;
                Common.Auth = chkAuth.IsChecked.Value;
                Common.AuthUser = txtSMTPUser.Text.Trim();
                Common.AuthPassword = txtSMTPPassword.Password.Trim();
                Common.FromName = txtFromName.Text.Trim();
                Common.FromEmail = txtFromEmail.Text.Trim();
                // Only an empty Reply-To falls back to the from address. Any other text is trimmed
                // and used as typed, so DoWork always has a ReplyTo value to add.
                if (string.IsNullOrEmpty(txtReplyTo.Text))
                {
                    Common.ReplyTo = Common.FromEmail;
                }
                else
                {
                    Common.ReplyTo = txtReplyTo.Text.Trim();
                }
                return true;
            } 
            else
            {
                MessageBox.Show(Err, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// This first click only shows the name panel. The file is written by
        /// btnSaveSettings2_Click.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            pnlSaveSettings.Visibility = Visibility.Visible;
            txtSettingsName.Focus();
        }

        /// <summary>
        /// Writes one "Key|value" line per field, including the trimmed password as entered. It
        /// then hides the panel and reloads the profile list so that a new name appears in
        /// cmbSaved.
        /// </summary>
        private void btnSaveSettings2_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtSettingsName.Text))
            {
                MessageBox.Show("Please provide a name for the settings", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            } 

            if (!Directory.Exists(SettingsFolder))
            {
                Directory.CreateDirectory(SettingsFolder);
            }

            // With append set to false, saving under an existing name replaces that profile's file
            // completely.
            using (StreamWriter sw = new StreamWriter(SettingsFolder + "\\" + txtSettingsName.Text.Trim() + ".sbm", false))
            {
                sw.WriteLine("Server|" + txtServer.Text.Trim());
                sw.WriteLine("Port|" + txtPort.Text.Trim());
                sw.WriteLine("SSL|" + chkSSL.IsChecked.Value.ToString());
                sw.WriteLine("Auth|" + chkAuth.IsChecked.Value.ToString());
                sw.WriteLine("User|" + txtSMTPUser.Text.Trim());
                sw.WriteLine("Pass|" + txtSMTPPassword.Password.Trim());
                sw.WriteLine("FromName|" + txtFromName.Text.Trim());
                sw.WriteLine("FromEmail|" + txtFromEmail.Text.Trim());
                sw.WriteLine("ReplyTo|" + txtReplyTo.Text.Trim());
            }

            pnlSaveSettings.Visibility = Visibility.Collapsed;
            // The reload rebuilds cmbSaved while ReadSettings is false, so refreshing the list
            // does not load a profile back into the fields.
            LoadSMTPSettings();

            MessageBox.Show("Settings saved", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnSaveSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            pnlSaveSettings.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Refills cmbSaved with the base name of each *.sbm file in SettingsFolder and creates the
        /// folder if it is missing. ReadSettings is switched off before the combo is cleared and
        /// switched back on only after the list is complete.
        /// </summary>
        private void LoadSMTPSettings()
        {
            ReadSettings = false;
            cmbSaved.Items.Clear();

            if (!Directory.Exists(SettingsFolder))
            {
                Directory.CreateDirectory(SettingsFolder);
            }

            var dirInfo = new DirectoryInfo(SettingsFolder);
            foreach (var SettingsFile in dirInfo.GetFiles("*.sbm"))
            {
                cmbSaved.Items.Add(Path.GetFileNameWithoutExtension(SettingsFile.Name));
            }

            ReadSettings = true;
        }

        /// <summary>
        /// Fills the SMTP fields from the named profile. Keys are matched exactly and
        /// case-sensitively, and a field whose key does not appear keeps its current value. Any
        /// exception stops the loop and shows one warning. This covers a missing file, a line with
        /// no bar (KeyValue[1] is out of range) and SSL or Auth text that is not a boolean. Lines
        /// read before the failure have already been applied.
        /// </summary>
        private void ReadSMTPSettings(string SettingsName)
        {
            try
            {
                // Lines are split on CRLF, which is what StreamWriter.WriteLine writes here. All
                // the text after the first bar is read as the value. Unknown keys are ignored.
                string[] Lines = File.ReadAllText(SettingsFolder + "\\" + SettingsName + ".sbm").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string Line in Lines)
                {
                    // The limit of 2 keeps later bars inside the value. For example, "Pass|a|b"
                    // gives the key "Pass" and the value "a|b".
                    string[] KeyValue = Line.Split(new char[] { '|' }, 2);
                    if (KeyValue[0] == "Server")
                    {
                        txtServer.Text = KeyValue[1];
                    }
                    if (KeyValue[0] == "Port")
                    {
                        txtPort.Text = KeyValue[1];
                    }
                    if (KeyValue[0] == "SSL")
                    {
                        // Convert.ToBoolean accepts "True" and "False" in any case, which matches
                        // the bool.ToString output written by btnSaveSettings2_Click.
                        chkSSL.IsChecked = Convert.ToBoolean(KeyValue[1]);
                    }
                    if (KeyValue[0] == "Auth")
                    {
                        chkAuth.IsChecked = Convert.ToBoolean(KeyValue[1]);
                    }
                    if (KeyValue[0] == "User")
                    {
                        txtSMTPUser.Text = KeyValue[1];
                    }
                    if (KeyValue[0] == "Pass")
                    {
                        txtSMTPPassword.Password = KeyValue[1];
                    }
                    if (KeyValue[0] == "FromName")
                    {
                        txtFromName.Text = KeyValue[1];
                    }
                    if (KeyValue[0] == "FromEmail")
                    {
                        txtFromEmail.Text = KeyValue[1];
                    }
                    if (KeyValue[0] == "ReplyTo")
                    {
                        txtReplyTo.Text = KeyValue[1];
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Settings can not be loaded!", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void cmbSaved_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while LoadSMTPSettings is rebuilding the list, when the selection changes
            // only because items are being cleared or added.
            if (!ReadSettings)
            {
                return;
            }

            ReadSMTPSettings(cmbSaved.SelectedItem.ToString());
        }

        /// <summary>
        /// Deletes the selected profile after a Yes confirmation. ReadSettings is lowered before
        /// the file is removed so that the list rebuild cannot try to read it. The values already
        /// in the fields stay as they are.
        /// </summary>
        private void imgDeleteSettings_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (cmbSaved.SelectedIndex > -1)
            {
                string Settings = cmbSaved.SelectedItem.ToString();
                MessageBoxResult r = MessageBox.Show("Are you sure you want to delete the settings " + Settings + "?", "SMTP Bulk Mailer", MessageBoxButton.YesNo);
                if (r == MessageBoxResult.Yes)
                {
                    this.ReadSettings = false;
                    File.Delete(SettingsFolder + "\\" + Settings + ".sbm");
                    LoadSMTPSettings();
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Until the registered flag is written, Register is shown first, and the program
            // closes when it is closed without registering.
            if (!File.Exists(Common.AppDataFolder + "\\registered"))
            {
                Register frmRegister = new Register();
                if (frmRegister.ShowDialog() == false)
                {
                    Close();
                    return;
                }
            }

            // The profile list is filled only after the registration check has passed and the
            // window has stayed open.
            LoadSMTPSettings();
        }

        /// <summary>
        /// Manual recipients go into a table with one column, Email. Each new table gets
        /// Row_Deleted attached so the count label follows deletions made in the grid. New
        /// addresses are appended to an existing manual list.
        /// </summary>
        private void btnAddRecipients_Click(object sender, RoutedEventArgs e)
        {            
            if (Common.Recipients == null)
            {
                Common.Recipients = new DataTable();
                Common.Recipients.Columns.Add(new DataColumn("Email"));
                Common.Recipients.RowDeleted += Row_Deleted;
            }
            else
            {
                // A table with more than one column is treated as imported data. It is replaced
                // only if the user agrees. Declining leaves it untouched and cancels the add.
                if (Common.Recipients.Columns.Count > 1)
                {
                    if (MessageBox.Show("You seem to have imported an Excel file. If you add recipients manually, it will replace your existing imported data. Do you want to continue?", "SMTP Bulk Mailer", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Common.Recipients = new DataTable();
                        Common.Recipients.Columns.Add(new DataColumn("Email"));
                        Common.Recipients.RowDeleted += Row_Deleted;
                    }
                    else
                    {
                        return;
                    } 
                }
            }            

            AddRecipients addRecipients = new AddRecipients();
            bool? res = addRecipients.ShowDialog();
            // The entered text is split on CRLF with empty entries removed, so blank lines add no
            // rows. Duplicates and malformed addresses are added as they are and are checked only
            // when DoWork runs.
            if (res.Value && !string.IsNullOrEmpty(addRecipients.Emails))
            {
                string[] emails = addRecipients.Emails.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var ea in emails)
                {
                    DataRow row = Common.Recipients.NewRow();
                    row["Email"] = ea;
                    Common.Recipients.Rows.Add(row);
                }

                // The grid is rebound after every addition. Grid-side row adding and column
                // sorting are switched off, so the rows can only come from this dialog or from an
                // import.
                dgRecipients.DataContext = Common.Recipients;
                dgRecipients.AutoGenerateColumns = true;
                dgRecipients.CanUserAddRows = false;
                dgRecipients.CanUserSortColumns = false;
                dgRecipients.RowHeaderWidth = 0;

                lblRecipientCount.Content = Common.Recipients.Rows.Count.ToString() + " Recipients";
                btnRemoveAllEmails.Visibility = Visibility.Visible;
            }
        }

        private void btnImportCSV_Click(object sender, RoutedEventArgs e)
        {
        }

        private void AddEmailsToList(string[] Emails, bool IsCSV=false)
        {
        }

        /// <summary>
        /// Clears the rows but keeps the table and its columns. A later send therefore finds an
        /// empty table rather than null and reports that no recipient was added.
        /// </summary>
        private void btnRemoveAllEmails_Click(object sender, RoutedEventArgs e)
        {
            Common.Recipients.Clear();
            lblRecipientCount.Content = "0 Recipients";
            btnRemoveEmails.Visibility = Visibility.Collapsed;
            btnRemoveAllEmails.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Collects the Tag of each selected item first and removes them in a second loop, because
        /// removing items while enumerating SelectedItems would change the collection being read.
        /// Each selected item is cast to StackPanel. The count shown afterwards comes from
        /// lstEmail, not from Common.Recipients.
        /// </summary>
        private void RemoveSelectedEmails()
        {
            ArrayList Emails = new ArrayList();
            foreach (StackPanel e in lstEmail.SelectedItems)
            {
                Emails.Add(e.Tag.ToString());
            }

            foreach (string Email in Emails)
            {
                RemoveEmailFromList(Email);
            }

            lblRecipientCount.Content = lstEmail.Items.Count.ToString() + " Recipients";
        }

        private void btnRemoveEmails_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedEmails();
        }

        private void RemoveEmailFromList(string Email)
        {
        }

        private void lstEmail_KeyDown(object sender, KeyEventArgs e)
        {
            // The Delete key follows the same removal path as btnRemoveEmails.
            if (e.Key == Key.Delete)
            {
                RemoveSelectedEmails();
            }
        }

        /// <summary>
        /// Sends one message per row of Common.Recipients and records the outcome in that row's
        /// SBMResult cell. One MailMessage and one SmtpClient are built for the whole run and
        /// reused. For each row the subject, body, alternate views and address lists are reset, and
        /// so are the attachments when there is an Attachment column. A row with any earlier
        /// result, Sent or error, is skipped, so pressing Send after a pause continues with the
        /// untouched rows. Exceptions caught per row are recorded and the loop goes on, while
        /// others end the run and reach RunWorkerCompleted as e.Error.
        /// </summary>
        private void bwEmailSender_DoWork(object sender, DoWorkEventArgs e)
        {
            SendingInProgress = true;
            // The column is added only on the first run. Its new cells are DBNull, and that is the
            // "not yet processed" marker tested below.
            if (!Common.Recipients.Columns.Contains("SBMResult"))
            {
                Common.Recipients.Columns.Add(new DataColumn("SBMResult"));
            }

            SmtpClient smtp = new SmtpClient();
            smtp.Host = Common.Host;
            smtp.Port = Common.Port;
            smtp.EnableSsl = Common.SSL;
            // Credentials are attached only when authentication is on. Otherwise the client sends
            // without them.
            if (Common.Auth)
            {
                smtp.Credentials = new NetworkCredential(Common.AuthUser, Common.AuthPassword);
            }

            // The placeholder names are found once per run, not once per row. Each is later
            // replaced as "{name}" with the current row's value in the column of that name.
            List<string> SubjectPlaceholders = Common.FindPlaceholders(Common.Subject);
            List<string> TextBodyPlaceholders = Common.FindPlaceholders(Common.BodyText);
            List<string> HTMLBodyPlaceholders = Common.FindPlaceholders(Common.BodyHTML);

            string MailSubject;
            string MailBodyHTML;
            string MailBodyText;

            MailMessage mMessage = new MailMessage();
            mMessage.BodyEncoding = Encoding.UTF8;
            mMessage.SubjectEncoding = Encoding.UTF8;
            mMessage.From = new MailAddress(Common.FromEmail, Common.FromName);
            mMessage.ReplyToList.Add(new MailAddress(Common.ReplyTo));
            // The shared attachments are added once here. They stay on the reused message for
            // every row unless an Attachment column makes the list be rebuilt per row.
            if (Common.Attachments.Count > 0)
            {
                foreach (string f in Common.Attachments)
                {
                    mMessage.Attachments.Add(new Attachment(f));
                }
            }

            foreach (DataRow dr in Common.Recipients.Rows)
            {                
                // Pause is checked only between rows, so a message already being sent finishes
                // first. The break still ends in RunWorkerCompleted.
                if (bwEmailSender.CancellationPending)
                {
                    break;
                }

                // Progress code 2 means an already processed row was skipped. ProgressChanged
                // counts it like code 1, so the counter still climbs to the full row count on a
                // resumed run.
                if (dr["SBMResult"] != DBNull.Value)
                {
                    bwEmailSender.ReportProgress(2);
                    continue;
                }

                // A row that fails the address check gets an error result and is never handed to
                // the SMTP client.
                if (!Common.IsValidEmail(dr["Email"].ToString()))
                {
                    dr["SBMResult"] = "Error - Invalid Email";
                    bwEmailSender.ReportProgress(1, dr);
                    continue;
                }

                MailSubject = Common.Subject;
                if (SubjectPlaceholders.Count > 0)
                {
                    foreach (string p in SubjectPlaceholders)
                    {
                        // When no column matches a placeholder, dr[p] throws and the empty catch
                        // leaves the text unchanged. For example, the subject "Hi {Name}" with no
                        // Name column is sent as "Hi {Name}". A DBNull cell becomes an empty
                        // string through ToString.
                        try
                        {
                            MailSubject = MailSubject.Replace("{" + p + "}", dr[p].ToString());
                        }
                        catch 
                        { 
                        }
                    }
                }
                mMessage.Subject = MailSubject;

                MailBodyHTML = Common.BodyHTML;
                // HTML substitution is skipped when there is no HTML body. The empty body then
                // stays empty for the body choice below.
                if (HTMLBodyPlaceholders.Count > 0 && !string.IsNullOrEmpty(MailBodyHTML))
                {
                    foreach (string p in HTMLBodyPlaceholders)
                    {
                        try
                        {
                            MailBodyHTML = MailBodyHTML.Replace("{" + p + "}", dr[p].ToString());
                        }
                        catch 
                        {
                        }
                    }
                }

                MailBodyText = Common.BodyText;
                if (TextBodyPlaceholders.Count > 0)
                {
                    foreach (string p in TextBodyPlaceholders)
                    {
                        try
                        {
                            MailBodyText = MailBodyText.Replace("{" + p + "}", dr[p].ToString());
                        }
                        catch 
                        {
                        }
                    }
                }

                // Chooses the body format. Text only gives a plain body, HTML only gives an HTML
                // body, and both give a plain body with an HTML alternate view. Common's bodies
                // are fixed for the whole run, so every row takes the same branch. That is why
                // clearing AlternateViews only in the last branch is enough.
                if (!string.IsNullOrEmpty(MailBodyText) && string.IsNullOrEmpty(MailBodyHTML))
                {
                    mMessage.Body = MailBodyText;
                    mMessage.IsBodyHtml = false;
                }
                else
                {
                    if (string.IsNullOrEmpty(MailBodyText) && !string.IsNullOrEmpty(MailBodyHTML))
                    {
                        mMessage.Body = MailBodyHTML;
                        mMessage.IsBodyHtml = true;                        
                    }
                    else
                    {
                        mMessage.Body = MailBodyText;

                        // The message is reused, so without this clear each row would add one more
                        // HTML view to the views of earlier rows.
                        mMessage.AlternateViews.Clear();
                        mMessage.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(MailBodyHTML, new System.Net.Mime.ContentType("text/html")));
                        mMessage.IsBodyHtml = false;
                    }
                }                

                // With an Attachment column, each row's list is rebuilt as that row's files
                // followed by the shared attachments. The attachments from the previous row are
                // dropped first.
                if (dr.Table.Columns.Contains("Attachment"))
                {
                    // The dropped attachments are disposed so their files are released.
                    foreach (Attachment a in mMessage.Attachments)
                    {
                        a.Dispose();
                    }
                    mMessage.Attachments.Clear();
                    // The cell holds comma-separated file paths. Empty pieces are skipped, so
                    // "a.pdf,,b.pdf" attaches two files, and a DBNull cell (ToString gives "")
                    // leaves the row with only the shared attachments.
                    foreach (string af in dr["Attachment"].ToString().Split(','))
                    {
                        if (!string.IsNullOrEmpty(af))
                        {
                            mMessage.Attachments.Add(new Attachment(af));
                        }
                    }
                    if (Common.Attachments.Count > 0)
                    {
                        foreach (string f in Common.Attachments)
                        {
                            mMessage.Attachments.Add(new Attachment(f));
                        }
                    }
                }
                
                // The address lists are cleared because the message is reused. Without this, each
                // row would also go to every earlier recipient.
                mMessage.To.Clear();
                mMessage.CC.Clear();
                mMessage.Bcc.Clear();
                // Everything up to the send sits inside this try. A malformed To, CC or BCC
                // address, or an SMTP failure, records "Error - " plus the exception message for
                // this row only, and the loop moves on.
                try
                {
                    mMessage.To.Add(dr["Email"].ToString());
                    if (dr.Table.Columns.Contains("CC"))
                    {
                        // CC and BCC cells use the same comma-separated form as Attachment, with
                        // empty pieces skipped.
                        foreach (string cc in dr["CC"].ToString().Split(','))
                        {
                            if (!string.IsNullOrEmpty(cc))
                            {
                                mMessage.CC.Add(cc);
                            }
                        }
                    }
                    if (dr.Table.Columns.Contains("BCC"))
                    {
                        foreach (string bcc in dr["BCC"].ToString().Split(','))
                        {
                            if (!string.IsNullOrEmpty(bcc))
                            {
                                mMessage.Bcc.Add(bcc);
                            }
                        }
                    }
                              
                    smtp.Send(mMessage);
                    dr["SBMResult"] = "Sent";
                }
                catch (Exception E)
                {
                    dr["SBMResult"] = "Error - " + E.Message;
                }

                // The row is passed as user state, but ProgressChanged reads only the code.
                bwEmailSender.ReportProgress(1, dr);                
            }
            // Disposing the MailMessage also disposes its attachments and views, which releases
            // the attached files once the run ends.
            mMessage.Dispose();
            smtp.Dispose();
            mMessage = null;
            smtp = null;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends, whether it finished normally, was cancelled or
        /// threw. It rebinds the grid so the SBMResult column shows. It then re-enables everything
        /// btnSend_Click disabled and clears SendingInProgress, which lets the window close
        /// normally and the export run again.
        /// </summary>
        private void bwEmailSender_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // AcceptChanges marks the edited rows as unchanged and removes any rows marked
            // Deleted.
            Common.Recipients.AcceptChanges();
            dgRecipients.DataContext = Common.Recipients;
            dgRecipients.AutoGenerateColumns = true;

            // Send becomes available again. Another run processes only the rows whose SBMResult is
            // still DBNull.
            btnSend.IsEnabled = true; 
            tiSMTP.IsEnabled = true;
            tiContent.IsEnabled = true;
            spRecipientButtons.IsEnabled = true;
            btnPreview.IsEnabled = true;
            btnExportResults.Visibility = Visibility.Visible;
            SendingInProgress = false;
            btnPause.Visibility = Visibility.Collapsed;
            
            Title = "SMTP Bulk Mailer";                        

            // An error thrown outside the per-row catch, such as a missing attachment file, stops
            // the run. It is shown instead of the success message.
            if (e.Error != null)
            {
                MessageBox.Show("Sending stopped: " + e.Error.Message, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            MessageBox.Show("Mails sent. Export the results to see detailed report.", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Both codes count as one processed row. For example, after 3 of 8 rows the label reads
        /// "3/8 Processed" and the title reads "37.5% done" (100.0 × 3 / 8 = 37.5, rounded to two
        /// decimals). btnSend_Click requires at least one row, so the division has a non-zero row
        /// count at the start of a run.
        /// </summary>
        private void bwEmailSender_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {            
            if (e.ProgressPercentage == 1)
            {
                ProcessedEmails = ProcessedEmails + 1;
            }
            if (e.ProgressPercentage == 2)
            {
                ProcessedEmails = ProcessedEmails + 1;
            }

            this.lblProcessProgress.Content = string.Format("{0}/{1} Processed", ProcessedEmails.ToString(), Common.Recipients.Rows.Count.ToString());
            this.Title = "SMTP Bulk Mailer - " + Math.Round(100.0 * ProcessedEmails / Common.Recipients.Rows.Count, 2).ToString() + "% done"; 
        }

        /// <summary>
        /// First runs SetSMTPValues, then checks for a subject, at least one body and at least one
        /// recipient row, collecting all the messages. On success it copies the trimmed content and
        /// the attachment paths into Common. It then resets the counter, locks the tabs and buttons
        /// whose data the worker reads, and starts the worker.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (SetSMTPValues())
            {
                string Error = "";

                if (string.IsNullOrEmpty(txtSubject.Text))
                {
                    Error = Error + "Please provide mail subject\n";
                }

                // The checks use the untrimmed text, while the values stored below are trimmed.
                if (string.IsNullOrEmpty(txtBodyText.Text) && string.IsNullOrEmpty(txtBodyHTML.Text))
                {
                    Error = Error + "Please provide mail body\n";
                }

                if (Common.Recipients != null)
                {
                    if (Common.Recipients.Rows.Count == 0)
                    {
                        Error += "Please add at least one recipient\n";
                    }
                }
                else
                {
                    Error += "Please add at least one recipient\n";
                }

                if (string.IsNullOrEmpty(Error))
                {
                    // Send is disabled so that RunWorkerAsync cannot be called again while the
                    // worker is busy. That call throws InvalidOperationException.
                    btnSend.IsEnabled = false;
                    Common.Subject = txtSubject.Text.Trim();
                    Common.BodyText = txtBodyText.Text.Trim();
                    Common.BodyHTML = txtBodyHTML.Text.Trim();

                    // The shared attachment list is rebuilt from the Tag of each panel in
                    // spAttachments, which holds the full path set in btnAddAttachments_Click.
                    Common.Attachments.Clear();
                    if (spAttachments.Children.Count > 0)
                    {
                        foreach (StackPanel l in spAttachments.Children)
                        {
                            Common.Attachments.Add(l.Tag.ToString());
                        }
                    }

                    // The counter starts from zero on every run. On a resumed run, rows done
                    // earlier are reported as code 2 and counted again, so the total still ends at
                    // Rows.Count.
                    ProcessedEmails = 0;                   
                    tiSMTP.IsEnabled = false;
                    tiContent.IsEnabled = false;
                    spRecipientButtons.IsEnabled = false;
                    btnPreview.IsEnabled = false;

                    // The switch to the Recipients tab is queued on the dispatcher so it happens
                    // after this click handler returns.
                    this.Dispatcher.BeginInvoke((Action)(() => { tcMain.SelectedItem = tiRecipients; }));
                    btnPause.Visibility = Visibility.Visible;
                    this.lblProcessProgress.Content = string.Format("0/{0} Processed", Common.Recipients.Rows.Count.ToString());
                    this.lblProcessProgress.Visibility = Visibility.Visible;                    

                    bwEmailSender.RunWorkerAsync();
                }
                else
                {
                    MessageBox.Show(Error, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                }                
            }
        }

        private bool EmailExists(string Email)
        {
            return true; 
        }

        /// <summary>
        /// Does nothing while a send is running. Otherwise it writes a header line of column names
        /// and then one line per row, in column order. After a run the columns include SBMResult.
        /// Column names are written without quoting.
        /// </summary>
        private void btnExportResults_Click(object sender, RoutedEventArgs e)
        {
            if (!SendingInProgress)
            {
                using (System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog())
                {
                    sfd.AddExtension = true;
                    sfd.Filter = "CSV Files|*.csv";
                    sfd.FileName = "Results.csv";
                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // This StreamWriter constructor writes UTF-8 without a byte order mark and
                        // overwrites any existing file.
                        StreamWriter sw = new StreamWriter(sfd.FileName, false);

                        for (int i = 0; i < Common.Recipients.Columns.Count; i++)
                        {
                            // Writing a DataColumn writes its ToString, which for a plain column
                            // is the column name.
                            sw.Write(Common.Recipients.Columns[i]);
                            if (i < Common.Recipients.Columns.Count - 1)
                            {
                                sw.Write(",");
                            }
                        }

                        sw.Write(sw.NewLine);
                        foreach (DataRow dr in Common.Recipients.Rows)
                        {
                            for (int i = 0; i < Common.Recipients.Columns.Count; i++)
                            {
                                // DBNull cells are written as empty fields. Values containing a
                                // comma, a double quote or a line break are wrapped in double
                                // quotes, with their own quotes doubled, so they stay one CSV field.
                                if (!Convert.IsDBNull(dr[i]))
                                {
                                    string value = dr[i].ToString();
                                    if (value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                                    {
                                        // For example, the value Say "hi", ok is written as "Say
                                        // ""hi"", ok".
                                        value = String.Format("\"{0}\"", value.Replace("\"", "\"\""));
                                    }
                                    sw.Write(value);
                                }
                                if (i < Common.Recipients.Columns.Count - 1)
                                {
                                    sw.Write(",");
                                }
                            }
                            sw.Write(sw.NewLine);
                        }
                        sw.Close();

                        MessageBox.Show("Results exported", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        /// <summary>
        /// Pause is a cancel request. The worker stops before its next row and RunWorkerCompleted
        /// runs. Pressing Send later continues with the rows that have no result yet.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (bwEmailSender.IsBusy)
            {
                bwEmailSender.CancelAsync();                
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing during a send is cancelled. The window is hidden instead and the tray icon
            // shows a balloon with a 3000 ms timeout.
            if (SendingInProgress)
            {
                e.Cancel = true;
                TrayIcon.Visible = true;
                TrayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                TrayIcon.BalloonTipText = "SMTP Bulk Mailer is still running. Double click on the icon to view.";
                TrayIcon.ShowBalloonTip(3000);
                this.Hide();
            }
            else
            {
                // Outside a send the tray icon is hidden, so it does not stay in the notification
                // area after the window closes.
                TrayIcon.Visible = false;
            }
        }

        /// <summary>
        /// Each chosen file becomes a horizontal StackPanel tagged with its full path. The panel
        /// holds a name label that opens the file and a small cross image that removes the entry.
        /// That Tag is the key read by btnSend_Click and img_MouseLeftButtonUp. Picking the same
        /// file twice adds two entries.
        /// </summary>
        private void btnAddAttachments_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Multiselect = true;
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    foreach (string s in ofd.FileNames)
                    {
                        StackPanel sp = new StackPanel();
                        sp.Orientation = Orientation.Horizontal;
                        sp.Margin = new Thickness(10, 0, 0, 0);
                        sp.Tag = s;

                        Label l = new Label();
                        l.Tag = s;
                        l.Padding = new Thickness(0);
                        l.Content = Path.GetFileName(s);
                        l.VerticalAlignment = VerticalAlignment.Center;
                        l.Foreground = Brushes.Blue;
                        l.Cursor = Cursors.Hand;
                        l.MouseLeftButtonUp += lbl_MouseLeftButtonUp;
                        sp.Children.Add(l);
                        
                        Image img = new Image();
                        img.VerticalAlignment = VerticalAlignment.Center;
                        img.Width = 12;
                        img.Height = 12;
                        img.Margin = new Thickness(5, 0, 0, 0);
                        img.Cursor = Cursors.Hand;
                        img.Tag = s;
                        var bi = new System.Windows.Media.Imaging.BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri("pack://application:,,,/SMTPBulkMailer;component/Images/cross.png");
                        bi.EndInit();
                        img.Source = bi;
                        img.MouseLeftButtonUp += img_MouseLeftButtonUp;
                        sp.Children.Add(img);
                        
                        spAttachments.Children.Add(sp);
                    }
                }
            }
        }

        private void lbl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Process.Start with a file path hands the file to the program associated with its
            // type.
            Process.Start(((Label)sender).Tag.ToString());
        }

        /// <summary>
        /// Removes every panel whose tag equals the clicked path, so duplicate entries of one file
        /// all go. The loop runs backwards so that each removal does not shift the indexes still to
        /// be visited.
        /// </summary>
        private void img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string f = ((Image)sender).Tag.ToString();
            for (int i = spAttachments.Children.Count - 1; i >= 0; i--)
            {
                StackPanel sp = (StackPanel)spAttachments.Children[i];
                if (sp.Tag.ToString() == f)
                {
                    this.spAttachments.Children.Remove(sp);
                }
            }
        }

        private void lnk_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's address is opened by the shell. Handled stops WPF from also trying to
            // navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Runs the same content checks as btnSend_Click but without SMTP validation. It then
        /// stores the trimmed subject and bodies in Common before opening the Preview dialog. The
        /// attachments are not copied here.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            string Error = "";

            if (string.IsNullOrEmpty(txtSubject.Text))
            {
                Error = Error + "Please provide mail subject\n";
            }

            if (string.IsNullOrEmpty(txtBodyText.Text) && string.IsNullOrEmpty(txtBodyHTML.Text))
            {
                Error = Error + "Please provide mail body\n";
            }

            if (Common.Recipients != null)
            {
                if (Common.Recipients.Rows.Count == 0)
                {
                    Error += "Please add at least one recipient\n";
                }
            }
            else
            {
                Error += "Please add at least one recipient\n";
            }

            if (string.IsNullOrEmpty(Error))
            {
                Common.Subject = txtSubject.Text.Trim();
                Common.BodyText = txtBodyText.Text.Trim();
                Common.BodyHTML = txtBodyHTML.Text.Trim();

                Preview frmPreview = new Preview();
                frmPreview.ShowDialog();
            }
            else
            {
                MessageBox.Show(Error, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds an OLE DB connection string for the Excel file and asks GetExcelSheetNames for
        /// the table names. It then reads every row of the first listed table into a new DataTable
        /// through a data adapter.
        /// </summary>
        private static DataTable ExcelToDataTable(string fileName)
        {
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
            builder.Provider = "Microsoft.ACE.OLEDB.12.0";
            builder.DataSource = fileName;
            builder["Extended Properties"] = "Excel 8.0;";
            string connectionString = builder.ConnectionString;
            string[] sheets = GetExcelSheetNames(connectionString);
            
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                DataTable data = new DataTable();
                // The table name is placed in square brackets so a name containing spaces or
                // symbols still parses as one identifier.
                string sql = string.Format("SELECT * FROM [{0}]", sheets[0]);
                connection.Open();
                OleDbDataAdapter adapter = new OleDbDataAdapter(sql, connection);
                adapter.Fill(data);
                return data;
            }
        }

        /// <summary>
        /// Opens a separate connection just to read the provider's Tables schema, closes it, and
        /// returns each TABLE_NAME in the order the provider lists them. It returns null only when
        /// the schema table is null.
        /// </summary>
        private static string[] GetExcelSheetNames(string connectionString) 
        {
            DataTable dt = null;
            OleDbConnection objConn = new OleDbConnection(connectionString);
            objConn.Open();
            dt = objConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            objConn.Close();
            if (dt == null)
            {
                return null;
            }
            String[] excelSheets = new String[dt.Rows.Count];
            int i = 0;
            foreach (DataRow row in dt.Rows)
            {
                excelSheets[i] = row["TABLE_NAME"].ToString();
                i++;
            }
            return excelSheets;
        }

        /// <summary>
        /// Confirms before replacing an existing table, then loads the chosen workbook and attaches
        /// Row_Deleted. Every column except Attachment is offered as a placeholder. For example,
        /// the columns Email, Name and Attachment give "{Email}  {Name}" after trimming. The grid
        /// is bound before the Email check, so a rejected file still shows its columns with no
        /// rows.
        /// </summary>
        private void BtnImportExcel_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                if (Common.Recipients != null)
                {
                    if (MessageBox.Show("This will replace your existing list, are you sure you want to import a new file?", "SMTP Bulk Mailer", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                openFileDialog.Filter = "Excel Files|*.xlsx; *.xls";
                openFileDialog.Title = "Select an Excel file";
                string ph = "";
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.Cursor = Cursors.Wait;

                    Common.Recipients = ExcelToDataTable(openFileDialog.FileName);
                    Common.Recipients.RowDeleted += Row_Deleted;

                    bool hasEmail = false; 
                    foreach (DataColumn c in Common.Recipients.Columns)
                    {
                        // The match is exact and case-sensitive, because DoWork reads the address
                        // through the column name "Email".
                        if (c.ColumnName == "Email")
                        {
                            hasEmail = true;
                        }
                        if (c.ColumnName != "Attachment")
                        {
                            ph += "{" + c.ColumnName + "}  ";
                        }
                    }

                    dgRecipients.DataContext = Common.Recipients;
                    dgRecipients.AutoGenerateColumns = true;
                    dgRecipients.CanUserAddRows = false;
                    dgRecipients.CanUserSortColumns = false;
                    dgRecipients.RowHeaderWidth = 0;

                    if (hasEmail)
                    {
                        lblRecipientCount.Content = Common.Recipients.Rows.Count.ToString() + " Recipients";
                        btnRemoveAllEmails.Visibility = Visibility.Visible;

                        txtPlaceholders.Text = ph.Trim();

                        MessageBox.Show("Records imported. Go to Mail Contents tab to see the placeholders you can use.", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("The Excel file must contain a column named Email", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Clearing keeps the imported table and its columns, so Send then reports
                        // that no recipient was added.
                        Common.Recipients.Clear();
                        lblRecipientCount.Content = "0 Recipients";
                    }

                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// In a DataTable, a deleted row stays in Rows, marked Deleted, until AcceptChanges runs.
        /// Without this call the count would include such rows, and DoWork reading their fields
        /// would throw DeletedRowInaccessibleException.
        /// </summary>
        private void Row_Deleted(object sender, DataRowChangeEventArgs e)
        {
            Common.Recipients.AcceptChanges();
            lblRecipientCount.Content = Common.Recipients.Rows.Count.ToString() + " Recipients";
        }
    }
}
