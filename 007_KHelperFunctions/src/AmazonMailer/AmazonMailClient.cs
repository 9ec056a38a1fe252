using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using KHelperFunctions;

namespace AmazonMailer
{
    /// <summary>
    /// Sends a mail through the SMTP interface of Amazon SES: the host is the "ses_smtp_host" setting
    /// (email-smtp.&lt;Region&gt;.amazonaws.com when unset), port "ses_smtp_port" (587), TLS unless "ses_smtp_ssl" is false.
    /// The SMTP user is the AWS access key id, the password is derived from the secret key as SES prescribes.
    /// </summary>
    public class AmazonMailClient
    {
        public string AWSId { get; set; } = "";
        public string AWSSecretKey { get; set; } = "";
        public string Region { get; set; } = "";
        public string FromName { get; set; } = "";
        public string FromEmailID { get; set; } = "";
        public string ReplyTo { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public string Error { get; set; } = "";
        public List<string> Recipients { get; } = new List<string>();

        /// <summary>
        /// Sends the mail; 0 when it was accepted, -1 otherwise (Error tells why).
        /// </summary>
        public int SendMail(bool bHTML)
        {
            Error = "";
            try
            {
                string strHost = ConfigReader.ConfigReader.fnReadWebConfigData("ses_smtp_host", "");
                string strPort = ConfigReader.ConfigReader.fnReadWebConfigData("ses_smtp_port", "");
                using (MailMessage objMsg = new MailMessage())
                using (SmtpClient objSmtp = new SmtpClient(string.IsNullOrEmpty(strHost) ? "email-smtp." + Region + ".amazonaws.com" : strHost,
                    string.IsNullOrEmpty(strPort) ? 587 : Convert.ToInt32(strPort)))
                {
                    objMsg.From = new MailAddress(FromEmailID, FromName);
                    foreach (string strRecipient in Recipients)
                    {
                        objMsg.To.Add(strRecipient);
                    }
                    if (!string.IsNullOrEmpty(ReplyTo))
                    {
                        objMsg.ReplyToList.Add(ReplyTo);
                    }
                    objMsg.Subject = Subject;
                    objMsg.Body = Body;
                    objMsg.IsBodyHtml = bHTML;
                    objSmtp.EnableSsl = !"false".Equals(ConfigReader.ConfigReader.fnReadWebConfigData("ses_smtp_ssl", ""), StringComparison.OrdinalIgnoreCase);
                    objSmtp.Credentials = new NetworkCredential(AWSId, fnGetSmtpPassword());
                    objSmtp.Send(objMsg);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                KHelper.fnCaptureExceptionToLogs("AmazonMailClient", "Application", "SendMail", ex);
                return -1;
            }
        }

        /// <summary>
        /// The SES SMTP password of the secret key: HMAC-SHA256 chain over "11111111", region, "ses", "aws4_request", "SendRawEmail", version byte 4.
        /// </summary>
        private string fnGetSmtpPassword()
        {
            byte[] bKey = Encoding.UTF8.GetBytes("AWS4" + AWSSecretKey);
            foreach (string strPart in new[] { "11111111", Region, "ses", "aws4_request", "SendRawEmail" })
            {
                using (HMACSHA256 objHmac = new HMACSHA256(bKey))
                {
                    bKey = objHmac.ComputeHash(Encoding.UTF8.GetBytes(strPart));
                }
            }
            byte[] bPassword = new byte[bKey.Length + 1];
            bPassword[0] = 4;
            Array.Copy(bKey, 0, bPassword, 1, bKey.Length);
            return Convert.ToBase64String(bPassword);
        }
    }
}
