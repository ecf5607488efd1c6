/*
 * Tests Common.SendMail against a local netDumbster SMTP server and against a loopback port with
 * no listener, then check Common.IsValidEmail and Common.FindPlaceholders directly. Before each
 * send, the mail tests write Common's static connection and sender settings through SetSMTPValues,
 * because SendMail reads those shared values rather than taking them as arguments.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using Xunit;

namespace SMTPBulkMailer.Tests
{
    /// <summary>
    /// The test mail job: Common.SendMail through a local SMTP server.
    /// </summary>
    public class SendMailTests
    {
        /// <summary>
        /// Sets the shared SMTP values as MainWindow.SetSMTPValues does.
        /// </summary>
        private static void SetSMTPValues(int Port)
        {
            Common.Host = "127.0.0.1";
            Common.Port = Port;
            Common.SSL = false;
            Common.Auth = false;
            Common.FromName = "Jane Sender";
            Common.FromEmail = "jane@sender.example";
            Common.ReplyTo = "replies@sender.example";
        }

        [Fact]
        public void SendMail_DeliversTheMail()
        {
            using (SimpleSmtpServer server = SimpleSmtpServer.Start())
            {
                // SimpleSmtpServer.Start picks its own port, so passing that port in is what makes
                // SendMail reach this server.
                SetSMTPValues(server.Configuration.Port);

                SentMailResult done = Common.SendMail("bob@receiver.example", "Test Mail", "This is a test mail", false);

                Assert.True(done.Result, done.Message);
                Assert.Equal(1, server.ReceivedEmailCount);
                SmtpMessage mail = server.ReceivedEmail[0];
                Assert.Equal("bob@receiver.example", Assert.Single(mail.ToAddresses).ToString());
                // FromName and FromEmail are expected to appear together as a quoted display name
                // followed by the address in angle brackets.
                Assert.Equal("\"Jane Sender\" <jane@sender.example>", mail.Headers["From"]);
                Assert.Equal("replies@sender.example", Assert.Single(mail.ReplyToAddresses).ToString());
                Assert.Equal("Test Mail", mail.Subject);
                Assert.Equal("This is a test mail", mail.MessageParts[0].BodyData);
            }
        }

        [Fact]
        public void SendMail_WithNoServer_ReturnsTheError()
        {
            // A port that was free a moment ago, so nothing listens on it
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the operating system choose a free port, and reading it back before Stop
            // gives that number, so the connection attempt is refused.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            SetSMTPValues(port);

            SentMailResult done = Common.SendMail("bob@receiver.example", "Test Mail", "This is a test mail", false);

            Assert.False(done.Result);
            // Only this exact message text passes, so SendMail must return the exception's message
            // unchanged.
            Assert.Equal("Failure sending mail.", done.Message);
        }
    }

    /// <summary>
    /// The rules that the recipients, preview and send rest on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// An address without an @ fails, and addresses containing "spam" fail whether it is
        /// written in lower or upper case.
        /// </summary>
        [Theory]
        [InlineData("jane.doe@mail.example", true)]
        [InlineData("jane.doe.mail.example", false)]
        [InlineData("jane.spam@mail.example", false)]
        [InlineData("Spam@mail.example", false)]
        [InlineData("michelle@mail.example", true)]
        public void IsValidEmail_ChecksFormAndSpecialWords(string Email, bool Valid)
        {
            Assert.Equal(Valid, Common.IsValidEmail(Email));
        }

        [Fact]
        public void FindPlaceholders_ReturnsTheNamesBetweenBraces()
        {
            // Names come back without braces, in the order they appear; text with no braces gives
            // an empty list.
            Assert.Equal(new List<string> { "Name", "City" }, Common.FindPlaceholders("Dear {Name} of {City},"));
            Assert.Empty(Common.FindPlaceholders("Dear customer,"));
        }
    }
}
