using DDay.iCal;
using DDay.iCal.Serialization.iCalendar;
using System;
using System.Net.Mime;
using System.Net.Mail;

namespace Lorviren.Server.Network
{
    /// <summary>
    /// Sends HTML mail through an SmtpClient whose host and credentials come from the application's
    /// mail settings in configuration.
    /// </summary>
    public class Email
    {
        private string Subject { get; set; }
        private string Body { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public iCalendar Calendar { get; set; }

        /// <summary>
        /// Constructs an email object
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <param name="body">The message body</param>
        public Email(string subject, string body)
        {
            Subject = subject;
            Body = body;
        }

        /// <summary>
        /// Sends the email
        /// </summary>
        public void Send()
        {
            // To must be set, because adding a null or empty address throws.
            Send(To);
        }

        /// <summary>
        /// Sends the email to a different email address
        /// </summary>
        /// <param name="to">email address</param>
        public void Send(string to)
        {
            Send(to, null);
        }

        /// <summary>
        /// Sends the email to another email address with BCC
        /// </summary>
        /// <param name="to">email address To</param>
        /// <param name="bcc">email address Bcc</param>
        public void Send(string to, string bcc) 
        {
            MailMessage message = new MailMessage();

            // Accepts a comma-separated list of addresses.
            message.To.Add(to);

            // Cc may also hold several comma-separated addresses.
            if (!string.IsNullOrEmpty(Cc))
            {
                message.CC.Add(Cc);
            }

            if (!string.IsNullOrEmpty(bcc))
                message.Bcc.Add(bcc);

            message.Subject = Subject;
            message.Body = Body;
            message.IsBodyHtml = true;

            if (Calendar != null)
            {
                iCalendarSerializer serializer = new iCalendarSerializer();
                string serializedCalendar = serializer.SerializeToString(Calendar);

                // Base64 keeps the line breaks and any non-ASCII text of the iCalendar data intact
                // over SMTP.
                Attachment attachment = Attachment.CreateAttachmentFromString(serializedCalendar, new ContentType("text/calendar"));
                attachment.TransferEncoding = TransferEncoding.Base64;
                // Mail clients rely on the .ics extension to offer the file as an invitation.
                attachment.Name = "invite.ics";
                message.Attachments.Add(attachment);
            }

            SmtpClient client = new SmtpClient();
            // 50000 ms is 50 seconds. This timeout applies only to the synchronous Send.
            client.Timeout = 50000;

            try
            {
                client.Send(message);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                message.Dispose();
                client.Dispose();
            }
        }

        /// <summary>
        /// Check if the email address is valid 
        /// </summary>
        /// <param name="email">email address to check</param>
        /// <returns>bool</returns>
        public static bool IsValidEmail(string email)
        {
            try
            {
                MailAddress checkEmail = new MailAddress(email);
                return true;
            }
            catch
            {
                //not a valid email
                return false;
            }
        }

        /// <summary>
        /// {name}@{domain}
        /// </summary>
        /// <param name="email">Normal email address</param>
        /// <returns>domain</returns>
        public static string GetDomain(string email)
        {
            try
            {
                MailAddress checkEmail = new MailAddress(email);
                return checkEmail.Host;
            }
            catch
            {
                //not a valid email
                return string.Empty;
            }
        }
    }
}
