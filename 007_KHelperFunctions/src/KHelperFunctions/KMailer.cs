/*
 * Sends email through the transport a configuration selects: the MailClient wrapper,
 * System.Net.Mail's SmtpClient, or an AmazonMailClient. Three methods find the appliance's XML
 * configuration file and read the "general" section for server type, host, login and an encrypted
 * password. They then decrypt the password, build the message and send, returning true only when
 * the send call reports success. fnSendEmailDirectly and fnSendEmailUsingSMTP take their server
 * details from their arguments instead and never read that file. Every method first ORs extra TLS
 * protocol flags into the process-wide ServicePointManager setting, so that change outlives the
 * call and affects other connections in the process.
 */
using System;
using System.Net.Mail;
using Microsoft.Exchange.WebServices.Data;
using System.Net;
using System.Linq;
using System.IO;
using ConfigReader;
using PMManager;
using System.Threading;
using System.Collections.Concurrent;
using AmazonMailer;
using KSecure;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Http;
using Newtonsoft.Json;

namespace KHelperFunctions
{
    /// <summary>
    /// Static-only helper: each send method builds its own client and message per call, so calls
    /// share no state apart from the process-wide ServicePointManager settings they change.
    /// </summary>
    public class KMailer
    {
        /// <summary>
        /// The private constructor keeps callers from creating instances; every member is static.
        /// </summary>
        private KMailer()
        {
        }

        /// <summary>
        /// Sends one message through the transport chosen by emailservertype in the site's
        /// appliance config: 0 uses MailClient, 1 uses SmtpClient, and any other value only logs
        /// and returns false. Unlike fnSendEmail, it can build the config folder from
        /// applianceRootfolder when appliancefolder is unset, and it recomputes strSiteName from
        /// the folder path. Errors while reading config or building the message are logged and
        /// rethrown, while a failed SMTP send returns false.
        /// </summary>
        public static bool fnSendEmail_For_DDS(string strEmailID,
            string strSubject,
            string strMailBody,
            string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText,
            string strReplyTo = "",
            string strPreamble = "",
            string strHelpURL = "",
            bool bSendEmailDirectly = false,
            string strAdditionalData = "",
            string strAttachmentFileName = "",
            bool bIgnoreHeaderAndFooter = false,
            bool bSendBCC = false,
            string strSendersEmailAddress = "notifications@quatefen.com",
            string strSendersName = "Quatefen Security",
            bool bSendEmailViaAmazon = false,
            bool bHTML = true,
            bool bDeleteAttachment = true,
            string strSiteName = "",
            bool bGeofenced=false)
        {

            KHelper.fnCaptureInfoToLogs("Send email Function");
            bool bRetval = false;
            // The |= adds the flags from fnGetSupportedTLSSettings to the protocols already
            // enabled and removes none; the setting is static and applies to later connections
            // across the whole process.
            System.Net.ServicePointManager.SecurityProtocol |= CommonFunction.fnGetSupportedTLSSettings();
            // The caller's site name picks which configuration entry is read here; the name may be
            // replaced below by one taken from the folder path.
            string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", strSiteName);
            if (!string.IsNullOrEmpty(strApplianceFolder))
            {
                // Takes the site name from the folder path. For "D:\sites\site1\appliance" the
                // parts are D:, sites, site1 and appliance; 4 > 2, so strSiteName becomes "site1",
                // the second-to-last segment. A path with two or fewer parts keeps the caller's
                // site name. The derived name is used later to read smtpmailtimeout.
                var strFolderParts = strApplianceFolder.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                if (strFolderParts.Count() > 2)
                {
                    strSiteName = strFolderParts[strFolderParts.Count() - 2];
                }
            }
            else
            {
                // Fallback layout is root\site\appliance. With applianceRootfolder "E:\apps" and
                // site "site1", a trailing backslash is added and Path.Combine gives
                // "E:\apps\site1\appliance". This branch always yields a non-empty folder, so the
                // config file is always opened in this method.
                var strRootPath = ConfigReader.ConfigReader.fnReadWebConfigData("applianceRootfolder","");
                // When applianceRootfolder is not configured, a fixed default root on the C: drive
                // is used.
                if (string.IsNullOrEmpty(strRootPath)) {
                    strRootPath = @"C:\appliancefolder\";
                }
                if (!strRootPath.EndsWith("\\")) {
                    strRootPath += "\\";
                }
                strApplianceFolder = Path.Combine(strRootPath, strSiteName, "appliance");
            }

            KConfigMgr objConfig = null;
            string strFullFileName = "";
            if (!string.IsNullOrEmpty(strApplianceFolder))
            {
                // Adding and then trimming the trailing backslash leaves one clean folder path, so
                // Path.Combine yields folder\ plus the fixed XML file name. strApplianceFolder is
                // overwritten with that full file path too.
                if (!strApplianceFolder.EndsWith("\\"))
                {
                    strApplianceFolder += "\\";
                }
                strFullFileName = strApplianceFolder = Path.Combine(strApplianceFolder.TrimEnd('\\'), "QuatefenConfig.xml");
                objConfig = new KConfigMgr(strFullFileName, true);
            }
            else
            {
                KHelper.fnCaptureInfoToLogs("Error: Need to configure the appliance folder in web.config");
            }

            if (objConfig != null)
            {
                string strCc = "";
                // A pipe separates To from Cc: "A,B|C" gives To "A,B" and Cc "C". Any third
                // segment is dropped. Input with only one non-empty segment, such as "A|", is left
                // unchanged, and the later split on '|' still removes the stray pipe.
                if (strEmailID.Contains("|"))
                {
                    try
                    {
                        char[] delimiter = { '|' };
                        string[] arrSplit = strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                        if (arrSplit.Length > 1)
                        {
                            strEmailID = arrSplit[0];
                            strCc = arrSplit[1];
                        }
                    }
                    catch (Exception) {
                        KHelper.fnCaptureInfoToLogs("Unable to resolve the email list sent");
                    }
                }
                try
                {
                    string strBody = strMailBody;
                    // Reads the integer server type from the "general" section; the branches below
                    // handle 0 and 1 only.
                    int emailservertype = objConfig.fnGetIntValue("general", "emailservertype", "");
                    if (emailservertype == 0)
                    {
                        string strExchangeURL = objConfig.fnGetStringValue("general", "exchange_url", "");
                        string strExchangeUser = objConfig.fnGetStringValue("general", "exchange_user", "");
                        // The stored password is encrypted and is decrypted with KSecure.SymmIOS
                        // and a fixed constant. An empty decrypted result is only logged, and
                        // sending goes ahead with an empty password.
                        string strSecurePassword = objConfig.fnGetStringValue("general", "exchange_secured_password", "");
                        string strPassword = "";
                        KHelper.fnCaptureInfoToLogs("Mail server URL: " + strExchangeURL);
                        KHelper.fnCaptureInfoToLogs("Mail server User: " + strExchangeUser);
                        KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress);

                        if (!string.IsNullOrEmpty(strSecurePassword))
                        {
                            KSecure.SymmIOS.Decrypt(strSecurePassword, KSecure.Constants.IOSEXCHANGE, out strPassword);
                        }
                        if (!string.IsNullOrEmpty(strPassword))
                        {
                            KHelper.fnCaptureInfoToLogs("Password loaded okay");
                        }
                        else {
                            KHelper.fnCaptureInfoToLogs("ERROR: Unable to obtain password from the configuration!");
                        }
                        MailClient objEmailClient = new MailClient();
                        objEmailClient.ServerUrl = strExchangeURL;
                        objEmailClient.Username = strExchangeUser;
                        objEmailClient.Password = strPassword;

                        // Recipients may be separated by commas, semicolons, spaces or pipes, and
                        // empty entries are dropped, so "A; B" yields two recipients. They are
                        // added as strings with no format check here.
                        var delimiter = new[] { ',', ';', ' ', '|' };
                        foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            objEmailClient.Recipients.Add(recipient);
                        }

                        if (!string.IsNullOrEmpty(strCc))
                        {
                            foreach (var recipient in strCc.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                            {
                                objEmailClient.CcRecipients.Add(recipient);
                            }
                        }

                        objEmailClient.Subject = strSubject;
                        if (bHTML)
                        {
                            objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.HTML;
                        }
                        else
                        {
                            objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.Text;
                        }
                        objEmailClient.Body = strBody;

                        // On this path strReplyTo is used only as a BCC address, and only when
                        // bSendBCC is set; no Reply-To or sender is taken from the arguments.
                        if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                        {
                            objEmailClient.BccRecipients.Add(strReplyTo);
                        }
                        // A missing attachment file is skipped without error here, and this path
                        // never deletes the attachment after sending.
                        if (!string.IsNullOrEmpty(strAttachmentFileName))
                        {
                            if (File.Exists(strAttachmentFileName))
                            {
                                objEmailClient.Attachments.Add(strAttachmentFileName);
                            }
                        }
                        KHelper.fnCaptureInfoToLogs("Mail body prepared and ready to send to the server");
                        // SendMail reports success as 0; any other value is logged together with
                        // the client's Error text, and the method returns false.
                        int iRetval = objEmailClient.SendMail();
                        KHelper.fnCaptureInfoToLogs("Result from SendMail function: " + iRetval);
                        bRetval = (iRetval == 0);
                        if (!bRetval) { KHelper.fnCaptureInfoToLogs("Obtained Error: " + objEmailClient.Error); }
                    }
                    else if (emailservertype == 1)
                    {
                        string strSMTPServer = objConfig.fnGetStringValue("general", "smtpserver", "");
                        int iSMTPPort = objConfig.fnGetIntValue("general", "smtpport", "");

                        string strSMTPLoginID = objConfig.fnGetStringValue("general", "smtploginid", "");
                        string strSMTPSecurePassword = objConfig.fnGetStringValue("general", "smtp_secured_password", "");
                        // The sender address comes from es_smtp_mail_from, falling back to
                        // smtp_mail_from; the display name follows the same es_-first order.
                        var strMailFrom = objConfig.fnGetStringValue("general", "es_smtp_mail_from", "");
                        if (string.IsNullOrEmpty(strMailFrom))
                        {
                            strMailFrom = objConfig.fnGetStringValue("general", "smtp_mail_from", "");
                        }
                        var strMailFromDisplayName = objConfig.fnGetStringValue("general", "es_smtp_mail_from_displayName", "");
                        if (string.IsNullOrEmpty(strMailFromDisplayName))
                        {
                            strMailFromDisplayName = objConfig.fnGetStringValue("general", "smtp_mail_from_displayName", "");
                        }
                        bool allowEmailSendersEmailAddress = false;
                        // Any exception from reading this flag leaves it false, so a missing key
                        // does not stop the send.
                        try
                        {
                            allowEmailSendersEmailAddress = objConfig.fnGetBooleanValue("general", "smtp_allow_sending_emails_using_senders_email_address", "");
                        }
                        catch (Exception) { }
                        bool bSMTPSecured = objConfig.fnGetBooleanValue("general", "smtpissecured", "");
                        string strSMTPPassword = "";
                        KHelper.fnCaptureInfoToLogs("SMTP Server: " + strSMTPServer);
                        KHelper.fnCaptureInfoToLogs("SMTP Port: " + iSMTPPort);
                        KHelper.fnCaptureInfoToLogs("SMTP Username: " + strSMTPLoginID);
                        KHelper.fnCaptureInfoToLogs("SMTP Secured: " + bSMTPSecured.ToString());
                        KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress);
                        if (!string.IsNullOrEmpty(strSMTPSecurePassword))
                        {
                            // The SMTP password is decrypted with the same constant as the
                            // Exchange one; an empty result only changes the log line and the
                            // credential choice below.
                            KSecure.SymmIOS.Decrypt(strSMTPSecurePassword, KSecure.Constants.IOSEXCHANGE, out strSMTPPassword);
                        }
                        if (!string.IsNullOrEmpty(strSMTPPassword))
                        {
                            KHelper.fnCaptureInfoToLogs("Password loaded okay");
                        }
                        else {
                            KHelper.fnCaptureInfoToLogs("SMTP Password: Not configured!");
                        }

                        MailMessage msg = new MailMessage();
                        // For From, the caller's strSendersEmailAddress wins only when the config
                        // flag allows it; otherwise the configured address is used. The caller's
                        // strSendersName always wins when non-empty, and because its default is
                        // non-empty, the configured display name is used only when a caller passes
                        // an empty name. Example: flag false, configured address set, caller name
                        // "Alerts" gives the configured address shown as "Alerts".
                        if (allowEmailSendersEmailAddress && !string.IsNullOrEmpty(strSendersEmailAddress))
                        {

                            strMailFrom = strSendersEmailAddress;
                        }
                        if (!string.IsNullOrEmpty(strSendersName))
                        {
                            strMailFromDisplayName = strSendersName;
                        }

                        // These fallbacks make the From address and name non-empty even when
                        // nothing is configured, so MailAddress always gets values.
                        if (string.IsNullOrEmpty(strMailFrom))
                        {
                            strMailFrom = "notifications@quatefen.com";
                        }
                        if (string.IsNullOrEmpty(strMailFromDisplayName))
                        {
                            strMailFromDisplayName = "Quatefen Security";
                        }
                        msg.From = new MailAddress(strMailFrom, strMailFromDisplayName);
                        // Reply-To is the caller's sender address even when From stays the
                        // configured address, so replies go to the caller's address.
                        if (!string.IsNullOrEmpty(strSendersEmailAddress))
                        {
                            msg.ReplyToList.Add(new MailAddress(strSendersEmailAddress));
                        }


                        var delimiter = new[] { ',', ';', ' ', '|' };
                        // Unlike the MailClient path, each recipient is parsed by MailAddress,
                        // which throws FormatException on a malformed address; the exception
                        // reaches the outer catch and is rethrown.
                        foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            msg.To.Add(new MailAddress(recipient));
                        }

                        if (!string.IsNullOrEmpty(strCc))
                        {
                            foreach (var recipient in strCc.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                            {
                                msg.CC.Add(new MailAddress(recipient));
                            }
                        }
                        // Geofenced mail is sent without the attachment. Otherwise the file must
                        // exist, because Attachment opens it at once and a missing file throws to
                        // the outer catch.
                        if (!string.IsNullOrEmpty(strAttachmentFileName)&&!bGeofenced)
                        {
                           msg.Attachments.Add(new Attachment(strAttachmentFileName));
                        }

                        msg.Subject = strSubject;
                        msg.Body = strBody;
                        msg.IsBodyHtml = bHTML;
                        if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                        {
                            msg.Bcc.Add(new MailAddress(strReplyTo));
                        }

                        // The using block disposes the client after the attempt, closing its
                        // connection.
                        using (SmtpClient objSmtp = new SmtpClient(strSMTPServer, iSMTPPort))
                        {

                            objSmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // Unless both a login and a decrypted password are present, the client
                            // authenticates with the process's default credentials rather than
                            // sending none.
                            if (string.IsNullOrEmpty(strSMTPLoginID) || string.IsNullOrEmpty(strSMTPPassword))
                            {
                                objSmtp.UseDefaultCredentials = true;

                            }
                            else
                            {
                                objSmtp.UseDefaultCredentials = false;
                                objSmtp.Credentials = new NetworkCredential(strSMTPLoginID, strSMTPPassword);
                            }
                            // smtpissecured maps straight onto EnableSsl, which turns on TLS for
                            // the connection on the configured port.
                            objSmtp.EnableSsl = bSMTPSecured;
                            try
                            {
                                // smtpmailtimeout is read with the possibly derived site name and
                                // is in milliseconds. A non-numeric value makes Convert.ToInt32
                                // throw inside this try, so it counts as a failed send. When the
                                // setting is unset, SmtpClient keeps its own default.
                                string strMailTimeout = ConfigReader.ConfigReader.fnReadWebConfigData("smtpmailtimeout", strSiteName);
                                if (!string.IsNullOrEmpty(strMailTimeout))
                                {
                                    int iTimeout = Convert.ToInt32(strMailTimeout);
                                    objSmtp.Timeout = iTimeout;
                                }
                                // Reaching the next line means the server accepted the message;
                                // send failures are caught below and returned as false, not
                                // rethrown.
                                objSmtp.Send(msg);
                                bRetval = true;
                                KHelper.fnCaptureInfoToLogs("Email sent successfully.");
                            }
                            catch (Exception ex)
                            {
                                bRetval = false;
                                KHelper.fnCaptureInfoToLogs("Failed to send email using the SMTP Server: " + ex.Message);
                                if (ex.InnerException != null)
                                {
                                    KHelper.fnCaptureInfoToLogs("Inner Exception: " + ex.InnerException.Message);
                                }
                            }
                        }
                        // Disposing the message releases the attachment's open file stream; this
                        // must happen before File.Delete below, or the delete can fail on a locked
                        // file.
                        msg.Dispose();
                        // The attachment is deleted whether or not the send succeeded, unless the
                        // caller opts out or the mail is geofenced; delete errors are only logged.
                        if (bDeleteAttachment&&!bGeofenced)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(strAttachmentFileName))
                                {
                                    if (File.Exists(strAttachmentFileName))
                                    {
                                        File.Delete(strAttachmentFileName);
                                    }

                                }
                            }
                            catch (Exception exfd)
                            {
                                KHelper.fnCaptureInfoToLogs("Cannot delete the attachment file:" + strAttachmentFileName + " - " + exfd.Message);

                            }
                        }

                    }
                    else
                    {
                        // Any other server type sends nothing, and the method returns false.
                        KHelper.fnCaptureInfoToLogs("The email server type is not valid in the appliance configuration. Please check. The valid value can be only 0 (Exchange) or 1 (SMTP)");
                    }
                }
                catch (Exception ex)
                {
                    // Config, address and attachment errors are logged and rethrown, so callers
                    // must handle exceptions as well as a false result.
                    KHelper.fnCaptureInfoToLogs(ex.Message);
                    throw;
                }

            }
            else
            {
                KHelper.fnCaptureInfoToLogs("Cannot locate the hybrid configuration file: " + strFullFileName);
            }


            return bRetval;

        }

        /// <summary>
        /// Follows the same flow as fnSendEmail_For_DDS, except that the appliance folder must come
        /// from the appliancefolder setting for siteName. With no folder, nothing is sent and false
        /// is returned after logging. The SMTP branch reads only smtp_mail_from and
        /// smtp_mail_from_displayName and adds no hardcoded fallback sender.
        /// </summary>
        public static bool fnSendEmail(string strEmailID,
          string strSubject,
          string strMailBody,
          string strResellerEmailLogoFileName,
          string strResellerURLSubdomainReplacementText,
          string strReplyTo = "",
          string strPreamble = "",
          string strHelpURL = "",
          bool bSendEmailDirectly = false,
          string strAdditionalData = "",
          string strAttachmentFileName = "",
          bool bIgnoreHeaderAndFooter = false,
          bool bSendBCC = false,
          string strSendersEmailAddress = "notifications@quatefen.com",
          string strSendersName = "Quatefen Security",
          bool bSendEmailViaAmazon = false,
          bool bHTML = true, bool bDeleteAttachment = true,
          string siteName = "",
            bool bGeofenced = false)
        {

            KHelper.fnCaptureInfoToLogs("Send email Function");
            bool bRetval = false;
            System.Net.ServicePointManager.SecurityProtocol |= CommonFunction.fnGetSupportedTLSSettings();
            // There is no root-folder fallback here: an empty setting leaves objConfig null and
            // leads to the log in the final else.
            string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", siteName);
            KConfigMgr objConfig = null;
            string strFullFileName = "";
            if (!string.IsNullOrEmpty(strApplianceFolder))
            {
                if (!strApplianceFolder.EndsWith("\\"))
                {
                    strApplianceFolder += "\\";
                }
                strFullFileName = strApplianceFolder = Path.Combine(strApplianceFolder.TrimEnd('\\'), "QuatefenConfig.xml");
                objConfig = new KConfigMgr(strFullFileName, true);
            }
            else
            {
                KHelper.fnCaptureInfoToLogs("Error: Need to configure the appliance folder in web.config");
            }

            if (objConfig != null)
            {
                string strCc = "";
                // Same pipe rule as the other senders: the first segment becomes To and the second
                // becomes Cc.
                if (strEmailID.Contains("|"))
                {
                    try
                    {
                        char[] delimiter = { '|' };
                        string[] arrSplit = strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                        if (arrSplit.Length > 1)
                        {
                            strEmailID = arrSplit[0];
                            strCc = arrSplit[1];
                        }
                    }
                    catch (Exception) {
                        KHelper.fnCaptureInfoToLogs("Unable to resolve the email list sent");
                    }
                }
                try
                {
                    string strBody = strMailBody;
                    // 0 selects the MailClient path and 1 the SmtpClient path; both mirror
                    // fnSendEmail_For_DDS except where noted.
                    int emailservertype = objConfig.fnGetIntValue("general", "emailservertype", "");
                    if (emailservertype == 0)
                    {
                        string strExchangeURL = objConfig.fnGetStringValue("general", "exchange_url", "");
                        string strExchangeUser = objConfig.fnGetStringValue("general", "exchange_user", "");
                        string strSecurePassword = objConfig.fnGetStringValue("general", "exchange_secured_password", "");
                        string strPassword = "";
                        KHelper.fnCaptureInfoToLogs("Mail server URL: " + strExchangeURL);
                        KHelper.fnCaptureInfoToLogs("Mail server User: " + strExchangeUser);
                        KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress);

                        if (!string.IsNullOrEmpty(strSecurePassword))
                        {
                            // Decrypted with the same constant used for the SMTP password; an
                            // empty result is logged and the send still goes ahead.
                            KSecure.SymmIOS.Decrypt(strSecurePassword, KSecure.Constants.IOSEXCHANGE, out strPassword);
                        }
                        if (!string.IsNullOrEmpty(strPassword))
                        {
                            KHelper.fnCaptureInfoToLogs("Password loaded okay");
                        }
                        else {
                            KHelper.fnCaptureInfoToLogs("ERROR: Unable to obtain password from the configuration!");
                        }
                        MailClient objEmailClient = new MailClient();
                        objEmailClient.ServerUrl = strExchangeURL;
                        objEmailClient.Username = strExchangeUser;
                        objEmailClient.Password = strPassword;

                        var delimiter = new[] { ',', ';', ' ', '|' };
                        foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            objEmailClient.Recipients.Add(recipient);
                        }

                        if (!string.IsNullOrEmpty(strCc))
                        {
                            foreach (var recipient in strCc.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                            {
                                objEmailClient.CcRecipients.Add(recipient);
                            }
                        }

                        objEmailClient.Subject = strSubject;
                        if (bHTML)
                        {
                            objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.HTML;
                        }
                        else
                        {
                            objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.Text;
                        }
                        objEmailClient.Body = strBody;

                        // BCC goes to strReplyTo only when bSendBCC is set.
                        if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                        {
                            objEmailClient.BccRecipients.Add(strReplyTo);
                        }
                        if (!string.IsNullOrEmpty(strAttachmentFileName))
                        {
                            if (File.Exists(strAttachmentFileName))
                            {
                                objEmailClient.Attachments.Add(strAttachmentFileName);
                            }
                        }
                        KHelper.fnCaptureInfoToLogs("Mail body prepared and ready to send to the server");
                        // Zero from SendMail means success; otherwise the client's Error text is
                        // logged.
                        int iRetval = objEmailClient.SendMail();
                        KHelper.fnCaptureInfoToLogs("Result from SendMail function: " + iRetval);
                        bRetval = (iRetval == 0);
                        if (!bRetval) { KHelper.fnCaptureInfoToLogs("Obtained Error: " + objEmailClient.Error); }
                    }
                    else if (emailservertype == 1)
                    {
                        string strSMTPServer = objConfig.fnGetStringValue("general", "smtpserver", "");
                        int iSMTPPort = objConfig.fnGetIntValue("general", "smtpport", "");

                        string strSMTPLoginID = objConfig.fnGetStringValue("general", "smtploginid", "");
                        string strSMTPSecurePassword = objConfig.fnGetStringValue("general", "smtp_secured_password", "");
                        // No es_ keys are read on this path.
                        var strMailFrom = objConfig.fnGetStringValue("general", "smtp_mail_from", "");
                        var strMailFromDisplayName = objConfig.fnGetStringValue("general", "smtp_mail_from_displayName", "");
                        bool allowEmailSendersEmailAddress = false;
                        try
                        {
                            allowEmailSendersEmailAddress = objConfig.fnGetBooleanValue("general", "smtp_allow_sending_emails_using_senders_email_address", "");
                        }
                        catch (Exception) { }
                        // When no display name is configured, the configured address doubles as
                        // the display name, so address "X" with an empty name gives "X" <X>.
                        if (string.IsNullOrEmpty(strMailFromDisplayName))
                        {
                            strMailFromDisplayName = strMailFrom;
                        }
                        bool bSMTPSecured = objConfig.fnGetBooleanValue("general", "smtpissecured", "");
                        string strSMTPPassword = "";
                        KHelper.fnCaptureInfoToLogs("SMTP Server: " + strSMTPServer);
                        KHelper.fnCaptureInfoToLogs("SMTP Port: " + iSMTPPort);
                        KHelper.fnCaptureInfoToLogs("SMTP Username: " + strSMTPLoginID);
                        KHelper.fnCaptureInfoToLogs("SMTP Secured: " + bSMTPSecured.ToString());
                        KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress);
                        if (!string.IsNullOrEmpty(strSMTPSecurePassword))
                        {
                            KSecure.SymmIOS.Decrypt(strSMTPSecurePassword, KSecure.Constants.IOSEXCHANGE, out strSMTPPassword);
                        }
                        if (!string.IsNullOrEmpty(strSMTPPassword))
                        {
                            KHelper.fnCaptureInfoToLogs("Password loaded okay");
                        }
                        else {
                            KHelper.fnCaptureInfoToLogs("SMTP Password: Not configured!");
                        }

                        MailMessage msg = new MailMessage();
                        // The caller's sender address replaces the configured one only when
                        // smtp_allow_sending_emails_using_senders_email_address is true; a
                        // non-empty strSendersName always replaces the display name.
                        if (allowEmailSendersEmailAddress && !string.IsNullOrEmpty(strSendersEmailAddress))
                        {

                            strMailFrom = strSendersEmailAddress;
                        }
                        if (!string.IsNullOrEmpty(strSendersName))
                        {
                            strMailFromDisplayName = strSendersName;
                        }
                        // smtp_mail_from must be set unless the override applies: an empty address
                        // makes MailAddress throw, and the outer catch logs and rethrows it.
                        msg.From = new MailAddress(strMailFrom, strMailFromDisplayName);

                        if (!string.IsNullOrEmpty(strSendersEmailAddress))
                        {
                            // Reply-To is always the caller's address when one is given.
                            msg.ReplyToList.Add(new MailAddress(strSendersEmailAddress));
                        }

                        var delimiter = new[] { ',', ';', ' ', '|' };
                        foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            msg.To.Add(new MailAddress(recipient));
                        }

                        if (!string.IsNullOrEmpty(strCc))
                        {
                            foreach (var recipient in strCc.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                            {
                                msg.CC.Add(new MailAddress(recipient));
                            }
                        }
                        // Geofenced mail omits the attachment and keeps the file. Otherwise the
                        // file must exist, since Attachment opens it immediately.
                        if (!string.IsNullOrEmpty(strAttachmentFileName)&&!bGeofenced)
                        {
                            msg.Attachments.Add(new Attachment(strAttachmentFileName));
                        }

                        msg.Subject = strSubject;
                        msg.Body = strBody;
                        msg.IsBodyHtml = bHTML;
                        if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                        {
                            msg.Bcc.Add(new MailAddress(strReplyTo));
                        }

                        using (SmtpClient objSmtp = new SmtpClient(strSMTPServer, iSMTPPort))
                        {

                            objSmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // Default credentials are used unless both the login and the decrypted
                            // password are present.
                            if (string.IsNullOrEmpty(strSMTPLoginID) || string.IsNullOrEmpty(strSMTPPassword))
                            {
                                objSmtp.UseDefaultCredentials = true;

                            }
                            else
                            {
                                objSmtp.UseDefaultCredentials = false;
                                objSmtp.Credentials = new NetworkCredential(strSMTPLoginID, strSMTPPassword);
                            }
                            objSmtp.EnableSsl = bSMTPSecured;

                            if (ConfigReader.ConfigReader.fnReadWebConfigData("validate_ssl_email", siteName).Equals("false", StringComparison.OrdinalIgnoreCase))
                            {
                                ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) =>
                                {
                                    return true;
                                };
                            }

                            try
                            {
                                // Timeout in milliseconds from the siteName config entry; a
                                // non-numeric value throws here and is treated as a failed send.
                                string strMailTimeout = ConfigReader.ConfigReader.fnReadWebConfigData("smtpmailtimeout", siteName);
                                if (!string.IsNullOrEmpty(strMailTimeout))
                                {
                                    int iTimeout = Convert.ToInt32(strMailTimeout);
                                    objSmtp.Timeout = iTimeout;
                                }
                                objSmtp.Send(msg);
                                bRetval = true;
                                KHelper.fnCaptureInfoToLogs("Email sent successfully.");
                            }
                            catch (Exception ex)
                            {
                                bRetval = false;
                                KHelper.fnCaptureInfoToLogs("Failed to send email using the SMTP Server: " + ex.Message);
                                if (ex.InnerException != null)
                                {
                                    KHelper.fnCaptureInfoToLogs("Inner Exception: " + ex.InnerException.Message);
                                }
                            }
                        }
                        // Dispose first so the attachment's file stream no longer holds the file
                        // when it is deleted.
                        msg.Dispose();
                        // Deletion runs after both success and failure, unless bDeleteAttachment
                        // is false or the mail is geofenced.
                        if (bDeleteAttachment&&!bGeofenced)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(strAttachmentFileName))
                                {
                                    if (File.Exists(strAttachmentFileName))
                                    {
                                        File.Delete(strAttachmentFileName);
                                    }

                                }
                            }
                            catch (Exception exfd)
                            {
                                KHelper.fnCaptureInfoToLogs("Cannot delete the attachment file:" + strAttachmentFileName + " - " + exfd.Message);

                            }
                        }

                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("The email server type is not valid in the appliance configuration. Please check. The valid value can be only 0 (Exchange) or 1 (SMTP)");
                    }
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; SMTP send failures never reach here because the inner
                    // catch handles them.
                    KHelper.fnCaptureInfoToLogs(ex.Message);
                    throw;
                }

            }
            else
            {
                KHelper.fnCaptureInfoToLogs("Cannot locate the hybrid configuration file: " + strFullFileName);
            }


            return bRetval;

        }

        /// <summary>
        /// Takes the appliance folder path directly and requires it to exist on disk. strReplyTo
        /// plays three roles: the sender address when the config flag allows it, the Reply-To, and
        /// the BCC target when bSendBCC is set. Bodies are always HTML, the SMTP timeout is fixed,
        /// and any attachment is deleted after an SMTP attempt. Config or address errors are
        /// rethrown, while a failed SMTP send returns false.
        /// </summary>
        public static bool fnSendEmailForHybridAppliance(string strApplianceFolder, string strEmailID,
          string strSubject,
          string strMailBody,
          string strReplyTo, string strSendersName, bool bSendBCC = false,
          string strAttachmentFileName = "")
        {

            var bRetval = false;
            System.Net.ServicePointManager.SecurityProtocol |= CommonFunction.fnGetSupportedTLSSettings();
            KConfigMgr objConfig = null;
            string strFullFileName = "";
            // Unlike the other two config-based senders, this one checks Directory.Exists; a
            // missing folder is only logged, and the method returns false.
            if (!string.IsNullOrEmpty(strApplianceFolder) && Directory.Exists(strApplianceFolder))
            {
                if (!strApplianceFolder.EndsWith("\\"))
                {
                    strApplianceFolder += "\\";
                }
                strFullFileName = strApplianceFolder = Path.Combine(strApplianceFolder.TrimEnd('\\'), "QuatefenConfig.xml");
                objConfig = new KConfigMgr(strFullFileName, true);

                if (objConfig != null)
                {
                    var strCc = "";
                    // Splits To and Cc on the pipe, as in the other methods.
                    if (strEmailID.Contains("|"))
                    {
                        try
                        {
                            char[] delimiter = { '|' };
                            string[] arrSplit = strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                            if (arrSplit.Length > 1)
                            {
                                strEmailID = arrSplit[0];
                                strCc = arrSplit[1];
                            }
                        }
                        catch (Exception) {
                            KHelper.fnCaptureInfoToLogs("Unable to resolve the email list sent");
                        }
                    }
                    try
                    {
                        var strBody = strMailBody;
                        int emailservertype = objConfig.fnGetIntValue("general", "emailservertype", "");
                        // On the MailClient path there is no sender override; strReplyTo only
                        // feeds BCC.
                        if (emailservertype == 0)
                        {
                            var strExchangeURL = objConfig.fnGetStringValue("general", "exchange_url", "");
                            var strExchangeUser = objConfig.fnGetStringValue("general", "exchange_user", "");
                            var strSecurePassword = objConfig.fnGetStringValue("general", "exchange_secured_password", "");
                            var strPassword = "";

                            if (!string.IsNullOrEmpty(strSecurePassword))
                            {
                                KSecure.SymmIOS.Decrypt(strSecurePassword, KSecure.Constants.IOSEXCHANGE, out strPassword);
                            }
                            if (!string.IsNullOrEmpty(strPassword))
                            {
                                KHelper.fnCaptureInfoToLogs("Password loaded okay");
                            }
                            else {
                                KHelper.fnCaptureInfoToLogs("ERROR: Unable to obtain password from the configuration!");
                            }
                            // MailClient gets the URL, user and decrypted password; this method
                            // always uses the HTML body type.
                            MailClient objEmailClient = new MailClient();
                            objEmailClient.ServerUrl = strExchangeURL;
                            objEmailClient.Username = strExchangeUser;
                            objEmailClient.Password = strPassword;

                            var delimiter = new[] { ',', ';', ' ', '|' };
                            foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                            {
                                objEmailClient.Recipients.Add(recipient);
                            }

                            if (!string.IsNullOrEmpty(strCc))
                            {
                                foreach (var recipient in strCc.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    objEmailClient.CcRecipients.Add(recipient);
                                }
                            }

                            objEmailClient.Subject = strSubject;
                            objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.HTML;
                            objEmailClient.Body = strBody;

                            if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                            {
                                objEmailClient.BccRecipients.Add(strReplyTo);
                            }
                            if (!string.IsNullOrEmpty(strAttachmentFileName))
                            {
                                if (File.Exists(strAttachmentFileName))
                                {
                                    objEmailClient.Attachments.Add(strAttachmentFileName);
                                }
                            }
                            KHelper.fnCaptureInfoToLogs("Mail body prepared and ready to send to the server");
                            // Zero from SendMail means success.
                            int iRetval = objEmailClient.SendMail();
                            KHelper.fnCaptureInfoToLogs("Result from SendMail function: " + iRetval);
                            bRetval = (iRetval == 0);
                            if (!bRetval) { KHelper.fnCaptureInfoToLogs("Obtained Error: " + objEmailClient.Error); }
                        }
                        else if (emailservertype == 1)
                        {
                            var strSMTPServer = objConfig.fnGetStringValue("general", "smtpserver", "");
                            var iSMTPPort = objConfig.fnGetIntValue("general", "smtpport", "");

                            var strSMTPLoginID = objConfig.fnGetStringValue("general", "smtploginid", "");
                            var strSMTPSecurePassword = objConfig.fnGetStringValue("general", "smtp_secured_password", "");
                            var strMailFrom = objConfig.fnGetStringValue("general", "smtp_mail_from", "");
                            var strMailFromDisplayName = objConfig.fnGetStringValue("general", "smtp_mail_from_displayName", "");

                            bool allowEmailSendersEmailAddress =false;
                            try
                            {
                                allowEmailSendersEmailAddress = objConfig.fnGetBooleanValue("general", "smtp_allow_sending_emails_using_senders_email_address", "");
                            }
                            catch (Exception) { }
                            // The display name falls back to the configured sender address.
                            if (string.IsNullOrEmpty(strMailFromDisplayName))
                            {
                                strMailFromDisplayName = strMailFrom;
                            }
                            bool bSMTPSecured = objConfig.fnGetBooleanValue("general", "smtpissecured", "");
                            var strSMTPPassword = "";

                            if (!string.IsNullOrEmpty(strSMTPSecurePassword))
                            {
                                KSecure.SymmIOS.Decrypt(strSMTPSecurePassword, KSecure.Constants.IOSEXCHANGE, out strSMTPPassword);
                            }
                            if (!string.IsNullOrEmpty(strSMTPPassword))
                            {
                                KHelper.fnCaptureInfoToLogs("Password loaded okay");
                            }
                            else {
                                KHelper.fnCaptureInfoToLogs("SMTP Password: Not configured!");
                            }

                            MailMessage msg = new MailMessage();
                            // Here strReplyTo, rather than a separate sender argument, replaces
                            // the configured From address when the config flag allows it.
                            if (allowEmailSendersEmailAddress && !string.IsNullOrEmpty(strReplyTo))
                            {

                                strMailFrom = strReplyTo;
                            }
                            if (!string.IsNullOrEmpty(strSendersName))
                            {
                                strMailFromDisplayName = strSendersName;
                            }
                            msg.From = new MailAddress(strMailFrom, strMailFromDisplayName);

                            if (!string.IsNullOrEmpty(strReplyTo))
                            {
                                msg.ReplyToList.Add(new MailAddress(strReplyTo));
                            }

                            var delimiter = new[] { ',', ';', ' ', '|' };
                            foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                            {
                                msg.To.Add(new MailAddress(recipient));
                            }

                            if (!string.IsNullOrEmpty(strCc))
                            {
                                foreach (var recipient in strCc.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    msg.CC.Add(new MailAddress(recipient));
                                }
                            }

                            // The existence check means a missing attachment is skipped instead of
                            // throwing.
                            if (!string.IsNullOrEmpty(strAttachmentFileName) && File.Exists(strAttachmentFileName))
                            {
                                msg.Attachments.Add(new Attachment(strAttachmentFileName));
                            }

                            msg.Subject = strSubject;
                            msg.Body = strBody;
                            msg.IsBodyHtml = true;
                            if (bSendBCC && !string.IsNullOrEmpty(strReplyTo))
                            {
                                msg.Bcc.Add(new MailAddress(strReplyTo));
                            }

                            using (SmtpClient objSmtp = new SmtpClient(strSMTPServer, iSMTPPort))
                            {

                                objSmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                                if (string.IsNullOrEmpty(strSMTPLoginID) || string.IsNullOrEmpty(strSMTPPassword))
                                {
                                    objSmtp.UseDefaultCredentials = true;

                                }
                                else
                                {
                                    objSmtp.UseDefaultCredentials = false;
                                    objSmtp.Credentials = new NetworkCredential(strSMTPLoginID, strSMTPPassword);
                                }
                                objSmtp.EnableSsl = bSMTPSecured;

                                try
                                {
                                    // Fixed timeout of 60000 ms, one minute; no config setting
                                    // applies here.
                                    objSmtp.Timeout = 60000;
                                    objSmtp.Send(msg);
                                    bRetval = true;
                                }
                                catch (Exception ex)
                                {

                                    // On failure only the inner exception's message is logged, and
                                    // the result is false.
                                    bRetval = false;
                                    if (ex.InnerException != null)
                                    {
                                        KHelper.fnCaptureInfoToLogs("Inner Exception: " + ex.InnerException.Message);
                                    }
                                }
                            }
                            // Dispose first so the attachment file is released before the delete
                            // below.
                            msg.Dispose();
                            // The attachment is always deleted after the SMTP attempt, whatever
                            // the result; no flag keeps it.
                            try
                            {
                                if (!string.IsNullOrEmpty(strAttachmentFileName))
                                {
                                    if (File.Exists(strAttachmentFileName))
                                    {
                                        File.Delete(strAttachmentFileName);
                                    }

                                }
                            }
                            catch (Exception exfd)
                            {
                                KHelper.fnCaptureInfoToLogs("Cannot delete the attachment file:" + strAttachmentFileName + " - " + exfd.Message);

                            }
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("The email server type is not valid in the appliance configuration. Please check. The valid value can be only 0 (Exchange) or 1 (SMTP)");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged and then rethrown to the caller.
                        KHelper.fnCaptureInfoToLogs(ex.Message);
                        throw;
                    }

                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("Cannot locate the hybrid configuration file: " + strFullFileName);
                }
            }
            else
            {
                KHelper.fnCaptureInfoToLogs("Error: Need to configure the appliance folder in web.config");
            }


            return bRetval;

        }


        /// <summary>
        /// Sends with server details passed in, choosing the transport by a prefix on strServerUrl:
        /// "CUSTOM|" for SmtpClient and "AMAZON|" for AmazonMailClient. Any other value is used as
        /// a MailClient server URL. strPassword arrives encrypted and is decrypted with
        /// KHelper.Decrypt in every branch. mailtype 0 means HTML and any other value plain text.
        /// Every exception is caught, so the method never throws and returns false on any failure.
        /// </summary>
        public static bool fnSendEmailDirectly(string strEmailID,
           string strSubject,
           string strHtmlBody,
           string strServerUrl,
           string strUserName,
           string strPassword, int mailtype, string strSendersName, string strSendersEmailAddress)
        {
            bool bRetval = false;
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= CommonFunction.fnGetSupportedTLSSettings();

                if (strServerUrl.StartsWith("CUSTOM|"))
                {
                    // Expected layout is CUSTOM|server|port|ssl|sender. For example,
                    // "CUSTOM|host|587|true|addr" gives server "host", port 587, SSL on and sender
                    // "addr". Fewer than five fields throws IndexOutOfRangeException, which the
                    // outer catch turns into false.
                    string[] serverUrlParams = strServerUrl.Split(new char[] { '|' });
                    string strServerName = serverUrlParams[1];
                    string strPort = serverUrlParams[2];
                    string strSSL = serverUrlParams[3];
                    string strSenderEmailID = serverUrlParams[4];

                    strPassword = KHelper.Decrypt(strPassword, "");

                    System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                    string smtpAuthenticationMail = strSenderEmailID;

                    string strEmailId = strEmailID;
                    // The pipe is not a separator here because it already splits the server
                    // string; recipients are separated by commas, semicolons or spaces.
                    char[] delimiter = { ',', ';', ' ' };

                    if (!string.IsNullOrEmpty(strEmailId))
                    {
                        var splits = strEmailId.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string split in splits)
                        {
                            msg.To.Add(split.Trim());
                        }
                    }
                    msg.Subject = strSubject;
                    if (mailtype == 0)
                    {
                        msg.IsBodyHtml = true;
                    }
                    else
                    {
                        msg.IsBodyHtml = false;
                    }
                    msg.Body = strHtmlBody;
                    // The sender from the server string is used as the From address, as its
                    // display name, and as the Reply-To.
                    msg.From = new System.Net.Mail.MailAddress(strSenderEmailID, smtpAuthenticationMail);
                    msg.ReplyToList.Add(strSenderEmailID);


                    System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(strServerName);
                    // Convert.ToInt32 and Convert.ToBoolean throw on text such as "abc" or "yes",
                    // and the outer catch then returns false. Convert.ToBoolean accepts "true" or
                    // "false" in any letter case.
                    smtpClient.Port = Convert.ToInt32(strPort);
                    smtpClient.EnableSsl = Convert.ToBoolean(strSSL);
                    // Credentials use strUserName, which can differ from the sender address in the
                    // server string.
                    smtpClient.Credentials = new System.Net.NetworkCredential(strUserName, strPassword);

                    if (ConfigReader.ConfigReader.fnReadWebConfigData("validate_ssl_email", "").Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) =>
                        {
                            return true;
                        };
                    }


                    // Set to true before sending and reset to false if Send throws.
                    bRetval = true;
                    try
                    {

                        smtpClient.Send(msg);

                    }
                    catch (Exception ex)
                    {
                        bRetval = false;
                        KHelper.fnCaptureInfoToLogs(ex.Message);
                    }
                }
                else if (strServerUrl.StartsWith("AMAZON|"))
                {
                    AmazonMailClient amazonMailClient = new AmazonMailClient();

                    // Expected layout is AMAZON|region, so "AMAZON|eu-west-1" sets the region to
                    // eu-west-1, and a missing region field throws and yields false. strUserName
                    // becomes the access ID and the decrypted password the secret key.
                    string[] serverUrlParams = strServerUrl.Split(new char[] { '|' });
                    string strRegion = serverUrlParams[1];
                    amazonMailClient.AWSId = strUserName;
                    amazonMailClient.AWSSecretKey = KHelper.Decrypt(strPassword, "");
                    amazonMailClient.Region = strRegion;

                    amazonMailClient.FromName = strSendersName;
                    // The From address is fixed; strSendersEmailAddress is used only as the
                    // Reply-To.
                    amazonMailClient.FromEmailID = "notifications@quatefen.com";
                    var delimiter = new[] { ',', ';', ' ', '|' };
                    foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                    {
                        amazonMailClient.Recipients.Add(recipient);
                    }
                    amazonMailClient.ReplyTo = strSendersEmailAddress;
                    amazonMailClient.Subject = strSubject;
                    amazonMailClient.Body = strHtmlBody;
                    // SendMail(true) is used when mailtype is 0. A nonzero status logs the
                    // client's Error text, and the method returns false.
                    int istatus = 0;
                    if (mailtype == 0)
                    {
                        istatus = amazonMailClient.SendMail(true);
                    }
                    else
                    {
                        istatus = amazonMailClient.SendMail(false);
                    }
                    if (istatus == 0)
                    {
                        bRetval = true;
                    }
                    else
                    {
                        bRetval = false;
                        KHelper.fnCaptureInfoToLogs(amazonMailClient.Error);
                    }
                }
                else
                {
                    // Any other strServerUrl is used as the MailClient server URL; this path sets
                    // no sender name or Reply-To.
                    MailClient objEmailClient = new MailClient();
                    objEmailClient.ServerUrl = strServerUrl;
                    objEmailClient.Username = strUserName;

                    strPassword = KHelper.Decrypt(strPassword, "");
                    objEmailClient.Password = strPassword;

                    var delimiter = new[] { ',', ';', ' ', '|' };
                    foreach (var recipient in strEmailID.Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
                    {
                        objEmailClient.Recipients.Add(recipient);
                    }
                    objEmailClient.Subject = strSubject;
                    if (mailtype == 0)
                    {
                        objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.HTML;
                    }
                    else
                    {
                        objEmailClient.BodyType = Microsoft.Exchange.WebServices.Data.BodyType.Text;
                    }
                    objEmailClient.Body = strHtmlBody;

                    // Zero from SendMail means success; a failure on this path is not logged.
                    if (objEmailClient.SendMail() == 0)
                    {
                        bRetval = true;
                    }
                    else
                    {
                        bRetval = false;
                    }
                }
            }
            catch (Exception)
            {
            }

            return bRetval;
        }

        /// <summary>
        /// Sends through SmtpClient with a host, port, SSL flag and credentials supplied by the
        /// caller, without reading any config file; strPassword goes to NetworkCredential as given.
        /// The From address is strSendersEmailAddress, with strSendersName as its display name, or
        /// strReplyToEmail when the name is empty. Start and end log lines bracket each call, and
        /// all exceptions are caught, so the method returns false rather than throwing.
        /// </summary>
        public static bool fnSendEmailUsingSMTP(string strRecipientEmail,
            string strSubject,
            string strHtmlBody,
            string strHost,
            string strUserName,
            string strPassword,
            int nPort,
            bool bSSL,
            int mailtype, string strSendersName, string strSendersEmailAddress, string strReplyToEmail)
        {
            KHelper.fnCaptureInfoToLogs("*********************************************************************");
            KHelper.fnCaptureInfoToLogs("START Process to send email to: " + strRecipientEmail + " with subject: " + strSubject);
            bool bRetval = false;
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= CommonFunction.fnGetSupportedTLSSettings();
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                string strEmailId = strRecipientEmail;
                // Recipients are split on commas, semicolons or spaces, not pipes. An empty
                // recipient string adds nobody, so SmtpClient refuses to send and the result is
                // false.
                char[] delimiter = { ',', ';', ' ' };

                if (!string.IsNullOrEmpty(strEmailId))
                {
                    var splits = strEmailId.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string split in splits)
                    {
                        msg.To.Add(split.Trim());
                    }
                }
                msg.Subject = strSubject;
                if (mailtype == 0)
                {
                    msg.IsBodyHtml = true;
                }
                else
                {
                    msg.IsBodyHtml = false;
                }
                msg.Body = strHtmlBody;
                // A name of "Alerts" gives From "Alerts" <sender>; with an empty name, the
                // reply-to address is shown as the display name instead.
                if (!string.IsNullOrEmpty(strSendersName))
                {
                    msg.From = new System.Net.Mail.MailAddress(strSendersEmailAddress, strSendersName);
                }
                else
                {
                    msg.From = new System.Net.Mail.MailAddress(strSendersEmailAddress, strReplyToEmail);
                }

                // ReplyToList.Add(string) parses the address and throws on a malformed or empty
                // value; the outer catch logs it and returns false.
                msg.ReplyToList.Add(strReplyToEmail);


                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(strHost);
                smtpClient.Port = nPort;
                smtpClient.EnableSsl = bSSL;

                if (ConfigReader.ConfigReader.fnReadWebConfigData("validate_ssl_email", "").Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) =>
                    {
                        return true;
                    };
                }

                // Credentials are always set, even when strUserName is empty.
                smtpClient.Credentials = new System.Net.NetworkCredential(strUserName, strPassword);
                // The inner catch logs send failures; the outer catch handles errors while
                // building the message or the client, such as an invalid address.
                try
                {
                    smtpClient.Send(msg);
                    bRetval = true;
                }
                catch (Exception ex)
                {
                    bRetval = false;
                    KHelper.fnCaptureInfoToLogs(ex.Message);
                }


            }
            catch (Exception ex)
            {
                KHelper.fnCaptureInfoToLogs(ex.Message);
            }
            // The end lines are logged whether or not the send succeeded.
            KHelper.fnCaptureInfoToLogs("END Process to send email to: " + strRecipientEmail + " with subject: " + strSubject);
            KHelper.fnCaptureInfoToLogs("*********************************************************************");
            return bRetval;
        }


    }
}
