/*
 * Shows a preview of the outgoing mail one recipient at a time, using the shared settings and the
 * Recipients table held in Common. On load it scans the subject, the text body and the HTML body
 * once for curly-bracket placeholders. ShowPreview then renders the row at index Current,
 * replacing each {Name} with that row's column value. The four navigation buttons only change
 * Current and call ShowPreview again, and ShowPreview enables or disables them so the index stays
 * within the table.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for Preview.xaml
    /// </summary>
    public partial class Preview : Window
    {
        /// <summary>
        /// Current record being shown in preview
        /// </summary>
        private int Current;
        /// <summary>
        /// Total records to be shown in preview
        /// </summary>
        private int Total;
        /// <summary>
        /// Subject placeholders
        /// </summary>
        private List<string> SubjectPlaceholders;
        /// <summary>
        /// Body text placeholders
        /// </summary>
        private List<string> TextBodyPlaceholders;
        /// <summary>
        /// Body html placeholders
        /// </summary>
        private List<string> HTMLBodyPlaceholders;

        public Preview()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Total is read once at load, so the counter and the last button do not pick up rows
            // added to the table later.
            Total = Common.Recipients.Rows.Count;
            //Find placeholders
            SubjectPlaceholders = Common.FindPlaceholders(Common.Subject);
            TextBodyPlaceholders = Common.FindPlaceholders(Common.BodyText);
            HTMLBodyPlaceholders = Common.FindPlaceholders(Common.BodyHTML);

            ShowPreview();
        }

        /// <summary>
        /// Refresh preview
        /// </summary>
        private void ShowPreview()
        {
            //From, to and subject
            lblEmail.Content = "To: " + Common.Recipients.Rows[Current]["Email"]?.ToString();
            if (SubjectPlaceholders.Count == 0)
                //If no placeholders, just show it
                lblSubject.Content = Common.Subject;
            else
            {
                //Replace placeholders with data
                string PreviewSubject = Common.Subject;
                foreach (string p in SubjectPlaceholders)
                {
                    try
                    {
                        // A row with no column named after the placeholder throws here, and the
                        // empty catch skips it, so {Unknown} stays in the preview as written.
                        // Repeated placeholders cause no harm, because the first Replace already
                        // swaps every occurrence.
                        PreviewSubject = PreviewSubject.Replace("{" + p + "}", Common.Recipients.Rows[Current][p].ToString());
                    }
                    catch { }
                }
                // For example, the subject "Hi {Name}" with Name "Ann" in the current row shows
                // "Hi Ann".
                lblSubject.Content = PreviewSubject;
            }
            //Body
            if (!string.IsNullOrEmpty(Common.BodyHTML))
            {
                //HTML body preview
                if (HTMLBodyPlaceholders.Count == 0)
                    //If no placeholders, just show it
                    wbBodyHTML.NavigateToString(Common.BodyHTML);
                else
                {
                    //Replace placeholders with data
                    string PreviewHTMLBody = Common.BodyHTML;
                    foreach (string p in HTMLBodyPlaceholders)
                    {
                        try
                        {
                            PreviewHTMLBody = PreviewHTMLBody.Replace("{" + p + "}", Common.Recipients.Rows[Current][p].ToString());
                        }
                        catch { }
                    }
                    wbBodyHTML.NavigateToString(PreviewHTMLBody);
                }
            }
            // The text box is refreshed on every call, but an empty HTML body leaves the browser
            // control showing whatever it last displayed.
            if (TextBodyPlaceholders.Count == 0)
                //Show raw text if no placeholders
                txtBodyText.Text = Common.BodyText;
            else
            {
                //Find and replace placeholders with data
                string PreviewTextBody = Common.BodyText;
                foreach (string p in TextBodyPlaceholders)
                {
                    try
                    {
                        PreviewTextBody = PreviewTextBody.Replace("{" + p + "}", Common.Recipients.Rows[Current][p].ToString());
                    }
                    catch { }
                }

                txtBodyText.Text = PreviewTextBody;
            }
            //Navigation buttons
            if (Current == 0)
            {
                btnFirst.IsEnabled = false;
                btnPrevious.IsEnabled = false;
            }
            else
            {
                btnFirst.IsEnabled = true;
                btnPrevious.IsEnabled = true;
            }
            // With a single recipient, Current is both 0 and Total - 1, so all four buttons end up
            // disabled.
            if (Current == Total - 1)
            {
                btnNext.IsEnabled = false;
                btnLast.IsEnabled = false;
            }
            else
            {
                btnNext.IsEnabled = true;
                btnLast.IsEnabled = true;
            }
            //Counter and status
            txtCount.Text = string.Format("{0}/{1}", (Current + 1).ToString(), Total.ToString());
        }

        private void btnFirst_Click(object sender, RoutedEventArgs e)
        {
            Current = 0;
            ShowPreview();
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Previous and next change Current without a bounds check and rely on ShowPreview
            // having disabled them at either end.
            Current--;
            ShowPreview();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            Current++;
            ShowPreview();
        }

        private void btnLast_Click(object sender, RoutedEventArgs e)
        {
            // Jumps to the last row index: with 5 recipients this is 4, which the counter shows as
            // 5/5.
            Current = Total - 1;
            ShowPreview();
        }
    }
}
