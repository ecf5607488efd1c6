using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SMTPBulkMailer
{
    /// <summary>
    /// SMTP send mail result
    /// </summary>
    public class SentMailResult
    {
        /// <summary>
        /// If result is successful
        /// </summary>
        public bool Result = true;
        /// <summary>
        /// Error message if unsuccessful
        /// </summary>
        public string Message = "";
    }
    /// <summary>
    /// Email list item
    /// </summary>
    public class EmailListItem
    {
        /// <summary>
        /// The parameterless constructor leaves Message, Image and AdditionalFields null and Status
        /// at 0.
        /// </summary>
        public EmailListItem()
        {
            
        }
        
        /// <summary>
        /// A new item starts with Status 0, an empty message and an empty field collection; Image
        /// stays null.
        /// </summary>
        public EmailListItem(string EmailAddress)
        {
            Email = EmailAddress;
            Status = 0;
            Message = "";
            AdditionalFields = new NameValueCollection();
        }
        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Message image
        /// </summary>
        public string Image { get; set; }
        /// <summary>
        /// Sending status
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Additional fields that will be used for replacing placeholders from email content
        /// </summary>
        public NameValueCollection AdditionalFields { get; set; }
    }

    /// <summary>
    /// Commonly used methods and variables
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The Folder where user settings and registered flag are stored
        /// </summary>
        public static string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SMTPBulkMailer";
        /// <summary>
        /// Array to hold files which will be attached to the outgoing message
        /// </summary>
        public static ArrayList Attachments=new ArrayList();
        /// <summary>
        /// Recipients of the outgoing message
        /// </summary>
        public static DataTable Recipients;
        /// <summary>
        /// The SMTP server to connect to
        /// </summary>
        public static string Host;
        /// <summary>
        /// The port to be used for SMTP
        /// </summary>
        public static int Port;
        /// <summary>
        /// To use SSL for secured connection to SMTP server
        /// </summary>
        public static bool SSL;
        /// <summary>
        /// Whether authentication is required for sending e-mail
        /// </summary>
        public static bool Auth;
        /// <summary>
        /// The username for SMTP authentication
        /// </summary>
        public static string AuthUser;
        /// <summary>
        /// The password for SMTP authentication
        /// </summary>
        public static string AuthPassword;
        /// <summary>
        /// Sender's name
        /// </summary>
        public static string FromName;
        /// <summary>
        /// Sender's email
        /// </summary>
        public static string FromEmail;
        /// <summary>
        /// Reply-To address
        /// </summary>
        public static string ReplyTo;
        /// <summary>
        /// E-mail subject
        /// </summary>
        public static string Subject;
        /// <summary>
        /// Text body
        /// </summary>
        public static string BodyText;
        /// <summary>
        /// HTML body
        /// </summary>
        public static string BodyHTML;

        /// <summary>
        /// Sends mail
        /// </summary>
        /// <param name="MailTo">Where mail should be sent to</param>
        /// <param name="Subject">Mail subject</param>
        /// <param name="Body">Mail body</param>
        /// <param name="IsHTML">Whether Body is html or text</param>
        /// <returns>SentMailResult - Result and Message</returns>
        public static SentMailResult SendMail(string MailTo, string Subject, string Body, bool IsHTML)
        {
            // Result starts true, so only a caught exception marks the send as failed.
            var returnResult = new SentMailResult();

            try
            {
                // This setting is process-wide, so every later connection in the app, not only
                // SMTP, is limited to TLS 1.2.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.Mail.SmtpClient mailClient = new System.Net.Mail.SmtpClient();
                mailClient.Host = Host;
                mailClient.Port = Port;
                mailClient.EnableSsl = SSL;
                if (Auth) mailClient.Credentials = new System.Net.NetworkCredential(AuthUser, AuthPassword);

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;
                // MailAddress throws on a null, empty or malformed address; the outer catch turns
                // that into a failed result carrying the exception text.
                msg.From = new System.Net.Mail.MailAddress(FromEmail, FromName);
                // ReplyTo goes through the same check, so it must hold a valid address for any
                // send to succeed.
                msg.ReplyToList.Add(new System.Net.Mail.MailAddress(ReplyTo));
                msg.Subject = Subject;
                msg.Body = Body;
                msg.IsBodyHtml = IsHTML;
                msg.To.Clear();
                // To.Add parses a comma-separated list, so MailTo may name several recipients of
                // one message.
                msg.To.Add(MailTo);

                // Catching the send on its own lets the message and client still be disposed after
                // a failed send.
                try
                {
                    mailClient.Send(msg);
                }
                catch (Exception e)
                {
                    returnResult.Result = false;
                    returnResult.Message = e.Message;
                }
                msg.Dispose();
                mailClient.Dispose();
            }
            catch (Exception e)
            {
                returnResult.Result = false;
                returnResult.Message = e.Message;
            }

            return returnResult;
        }

        /// <summary>
        /// Checks whether the given email is valid
        /// </summary>
        /// <param name="Email">Email to be checked</param>
        /// <returns>Whether email is valid</returns>
        public static bool IsValidEmail(string Email)
        {
            //Regex for email validation
            Regex ItemRegexEmail = new Regex(@"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$", RegexOptions.IgnoreCase);
            //Words that are not expected in a genuine email address. Each is matched in any case as a
            //whole word, so a name that only holds one inside it, such as michelle, is still valid
            string[] SpecialWords = { "nomail", "spam", "thank", "dont", "asd", "sdf", "dsf", "abcd", "mailnator", "bulk", "test", "none", "noone", "nothing", "abuse", "hell", "fuck" };

            //First check against regex
            if (ItemRegexEmail.IsMatch(Email))
            {
                //Then check against special words
                foreach (string w in SpecialWords)
                {
                    if (Regex.IsMatch(Email, "(?<![a-z])" + w + "(?![a-z])", RegexOptions.IgnoreCase)) return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds placeholders from a string. Placeholders must match Column headers from Recipients data table and be within curly brackets 
        /// </summary>
        /// <param name="Text">Text where placeholders may be found</param>
        /// <returns>Placeholders found</returns>
        public static List<string> FindPlaceholders(string Text)
        {
            List<string> Placeholders=new List<string>();
            //Find placeholders with regex
            Regex PhRegex = new Regex(@"(?<=\{)(.*?)(?=\})");
            // Each match is the text between a { and the next }, in order with duplicates kept:
            // "Hi {Name}, {City} {Name}" yields Name, City, Name. "{}" yields an empty entry, a
            // placeholder cannot span a line break, and Text must not be null.
            foreach (Match Ph in PhRegex.Matches(Text))
            {
                Placeholders.Add(Ph.Value);
            }
            return Placeholders;
        }
    }
}
