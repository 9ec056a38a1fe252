// Stands in for the Microsoft Exchange Web Services Managed API (NuGet package Microsoft.Exchange.WebServices,
// namespace Microsoft.Exchange.WebServices.Data), which is not served here. It has only the members that
// KHelperFunctions.MailClient and KMailer call. Instead of EWS SOAP calls, EmailMessage.Send hands the message
// to SMTP at the host of ExchangeService.Url, on the port the setting "exchange_smtp_port" names (25 when unset),
// from the user of the service's WebCredentials (who also authenticates, when the server offers it).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010_SP1 }

    public enum BodyType { HTML, Text }

    public class WebCredentials : NetworkCredential
    {
        public WebCredentials(string strUser, string strPassword) : base(strUser, strPassword) { }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion enumVersion) { }
        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public IWebProxy WebProxy { get; set; }
    }

    public class MessageBody
    {
        public MessageBody(BodyType enumType, string strText) { BodyType = enumType; Text = strText; }
        public BodyType BodyType { get; }
        public string Text { get; }
    }

    public class AttachmentCollection : List<string>
    {
        public void AddFileAttachment(string strFile) { Add(strFile); }
    }

    public class EmailMessage
    {
        private readonly ExchangeService m_objService;

        public EmailMessage(ExchangeService objService) { m_objService = objService; }
        public List<string> ToRecipients { get; } = new List<string>();
        public List<string> CcRecipients { get; } = new List<string>();
        public List<string> BccRecipients { get; } = new List<string>();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public string Subject { get; set; }
        public MessageBody Body { get; set; }

        public void SendAndSaveCopy() { Send(); }

        public void Send()
        {
            string strPort = ConfigReader.ConfigReader.fnReadWebConfigData("exchange_smtp_port");
            using (MailMessage objMsg = new MailMessage())
            using (SmtpClient objSmtp = new SmtpClient(m_objService.Url.Host, string.IsNullOrEmpty(strPort) ? 25 : Convert.ToInt32(strPort)))
            {
                objMsg.From = new MailAddress(m_objService.Credentials.UserName);
                ToRecipients.ForEach(objMsg.To.Add);
                CcRecipients.ForEach(objMsg.CC.Add);
                BccRecipients.ForEach(objMsg.Bcc.Add);
                Attachments.ForEach(s => objMsg.Attachments.Add(new Attachment(s)));
                objMsg.Subject = Subject;
                objMsg.Body = Body.Text;
                objMsg.IsBodyHtml = Body.BodyType == BodyType.HTML;
                objSmtp.Credentials = m_objService.Credentials;
                objSmtp.Send(objMsg);
            }
        }
    }
}
