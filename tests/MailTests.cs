/*
 * Sends mail through KMailer, MailClient and KMailManager, then reads the delivered messages back
 * as raw files from the receiver's mail directory and checks them. Each message is found by a
 * recipient address with a unique random part. xUnit builds a new instance for each test, and the
 * constructor points the "appliancefolder" setting at a shared folder holding a configuration XML
 * and encrypted templates. Some tests swap in a differently configured folder partway through, so
 * later tests depend on the constructor restoring the shared one. Template rows go into the
 * database with REPLACE, so a test that reuses an ID overwrites whatever an earlier test stored
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using KHelperFunctions;
using KSecure;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Mail (007): KMailer over SMTP, Exchange (stand-in) and SES, MailClient, and the KMailManager notifications,
    /// read back from the maildir of the SMTP receiver (scripts/start-smtp.sh, $BACKEND_RUN/mail).
    /// </summary>
    [Collection("ApplianceSettings")]
    public class MailTests
    {
        /// <summary>
        /// Lazy builds the shared folder once, on first use, and every test instance reuses it. The
        /// server type 1 and port 12525 given here are the settings the SMTP-path assertions
        /// expect.
        /// </summary>
        private static readonly Lazy<string> m_strAppliance = new Lazy<string>(() => fnNewAppliance(1, 12525, true));

        public MailTests()
        {
            // Runs before every test and undoes any folder a previous test swapped in. The
            // Collection attribute keeps tests that change these shared settings from running in
            // parallel.
            TestSupport.fnSetSetting("appliancefolder", m_strAppliance.Value);
        }

        // ---- set-up: an appliance folder (QuatefenConfig.xml, encrypted "Mail Templates"), template rows, addresses, delivered mail

        private static string fnNewAppliance(int nServerType, int nPort, bool bTemplates)
        {
            string strFolder = TestSupport.fnNewFolder("mail-appliance");
            // One encrypted value fills both the exchange and the SMTP password elements.
            string strPassword = SymmIOS.Encrypt("secret", Constants.IOSEXCHANGE);
            // nPort goes into smtpport so ServersThatRefuseGiveFalse can aim the SMTP path at a
            // closed port. nServerType goes into emailservertype: the Exchange test passes 0, and
            // the rule test passes 2 to get a type that sends nothing.
            File.WriteAllText(Path.Combine(strFolder, "QuatefenConfig.xml"), "<quatefen_config><general><emailservertype>" + nServerType
                + "</emailservertype><exchange_url>http://127.0.0.1/EWS/Exchange.asmx</exchange_url><exchange_user>exchange@example.test</exchange_user>"
                + "<exchange_secured_password>" + strPassword + "</exchange_secured_password><smtpserver>127.0.0.1</smtpserver><smtpport>" + nPort
                + "</smtpport><smtploginid>mailer</smtploginid><smtp_secured_password>" + strPassword + "</smtp_secured_password>"
                + "<smtp_mail_from>appliance@example.test</smtp_mail_from><smtp_mail_from_displayName>Appliance</smtp_mail_from_displayName>"
                + "<es_smtp_mail_from></es_smtp_mail_from><es_smtp_mail_from_displayName></es_smtp_mail_from_displayName>"
                + "<smtp_allow_sending_emails_using_senders_email_address>false</smtp_allow_sending_emails_using_senders_email_address>"
                + "<smtpissecured>false</smtpissecured></general></quatefen_config>");
            // With bTemplates false, no "Mail Templates" directory is created.
            // MissingTemplatesSendNothingOrTheBuiltInText relies on this to make template-driven
            // mails fail.
            if (bTemplates)
            {
                // Template 105 wraps a rendered body: $EMAIL_MESSAGE$ is replaced by the message
                // text, which is why assertions look for the text inside the frame div.
                fnWriteTemplate(strFolder, 105, "", "<div class=\"frame\">$EMAIL_MESSAGE$</div>");
                foreach (int nID in new[] { 601, 602, 603, 604 })
                {
                    // Each of these bodies begins with "T" and its ID, so a test can tell which
                    // template rendered. For example "T601" followed by the $DETAILS$ text the
                    // sender fills in.
                    fnWriteTemplate(strFolder, nID, "", "<h1>$SUBJECT$</h1>T" + nID + " $DETAILS$ $USER_PROMPT_TEXT$ $buttontext$ <a href=\"$WEBURL01$\">go</a> $YEAR$");
                }
                // The subjects given here are the ones the authorisation assertions compare with
                // the Subject header, such as "Authorisation requested".
                fnWriteTemplate(strFolder, 1020, "Authorisation requested", "$REQUESTER_EMAIL$ asks for $SUBJECT$ to $RECIPIENTS$: $REASON$ <a href=\"$WEBURL_GRANT$\">grant</a> <a href=\"$WEBURL_DENY$\">deny</a>");
                fnWriteTemplate(strFolder, 1021, "Authorisation", "$SENDER$ has $STATUS$ $EMAIL_SUBJECT$ for $RECIPIENTS$: $REASON$");
                fnWriteTemplate(strFolder, 702, "Access denied", "$OWNER$ denied access to $SUBJECT$");
                fnWriteTemplate(strFolder, 703, "Access granted", "$OWNER$ granted $SUBJECT$: $WEBURL$");
            }
            return strFolder;
        }

        private static void fnWriteTemplate(string strAppliance, int nID, string strSubject, string strTemplate)
        {
            // The template object is serialised with BinaryFormatter, the bytes are
            // Base64-encoded, and the text is encrypted with SymmIOS under the fixed key. The
            // result is written as one file per template, named by its ID.
            using (MemoryStream objStream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(objStream, new EmailTemplates { template_id = nID, subject = strSubject, template = strTemplate });
                // CreateDirectory does nothing when the directory already exists, so writing
                // several templates into one folder is fine.
                Directory.CreateDirectory(Path.Combine(strAppliance, "Mail Templates"));
                File.WriteAllText(Path.Combine(strAppliance, "Mail Templates", nID.ToString()),
                    SymmIOS.Encrypt(Convert.ToBase64String(objStream.ToArray()), "<TEMPLATE_ENCRYPTION_KEY>"));
            }
        }

        private static void fnSetTemplateRow(int nID, long nCorporateID, string strSubject, string strTemplate)
        {
            // REPLACE INTO deletes any row with the same key before inserting, so repeated runs
            // and tests that reuse an ID leave only the latest subject and body. Tests pass -1 for
            // the general rows and a random ID for a corporate-specific row.
            using (MySqlConnection objConn = TestSupport.fnOpenDb())
            using (MySqlCommand objCmd = new MySqlCommand("REPLACE INTO mail_templates (template_id, user_master_id, subject, template) VALUES (@id, @corp, @subject, @template)", objConn))
            {
                objCmd.Parameters.AddWithValue("@id", nID);
                objCmd.Parameters.AddWithValue("@corp", nCorporateID);
                objCmd.Parameters.AddWithValue("@subject", strSubject);
                objCmd.Parameters.AddWithValue("@template", strTemplate);
                objCmd.ExecuteNonQuery();
            }
        }

        private static int fnNewID()
        {
            // Seeding from a new GUID's hash keeps calls made in quick succession from sharing a
            // seed. Next's upper bound is exclusive, so IDs run from 100000000 to 999999998.
            return new Random(Guid.NewGuid().GetHashCode()).Next(100000000, 999999999);
        }

        private static string fnAddress(string strName)
        {
            return strName + "." + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
        }

        private static int fnClosedPort()
        {
            // Port 0 lets the operating system choose a free loopback port. It is read and the
            // listener stopped, so nothing listens there when the code under test connects and the
            // connection is refused.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int nPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return nPort;
        }

        /// <summary>
        /// The delivered messages whose envelope went to the address (To, Cc and Bcc all show in X-RcptTo).
        /// </summary>
        private static List<string> fnMails(string strAddress)
        {
            // Returns an empty list when no mail has arrived yet, so a test fails on its Single or
            // Count assertion rather than on a missing directory.
            if (!Directory.Exists(TestSupport.MailDir))
            {
                return new List<string>();
            }
            // Every file is read on each call, and the match is a substring test on X-RcptTo. That
            // is why each address carries a unique suffix.
            return Directory.GetFiles(TestSupport.MailDir).Select(File.ReadAllText).Where(s => (fnHeader(s, "X-RcptTo") ?? "").Contains(strAddress)).ToList();
        }

        private static string fnHeader(string strMail, string strName)
        {
            // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes below. The
            // prefix match ignores case and returns the first line found, and continuation lines
            // of a folded header are not joined.
            string strLine = strMail.Split('\n').FirstOrDefault(s => s.StartsWith(strName + ": ", StringComparison.OrdinalIgnoreCase));
            // Skips the name plus ": ". For example "Subject: Minutes\r" yields "Minutes", and a
            // missing header yields null.
            return strLine == null ? null : strLine.Substring(strName.Length + 2).Trim();
        }

        // ---- transport jobs

        [Fact]
        public void SmtpMailWithCcBccAndAttachmentIsDelivered()
        {
            string strTo1 = fnAddress("to1"), strTo2 = fnAddress("to2"), strCc = fnAddress("cc"), strBcc = fnAddress("bcc");
            string strFile = Path.Combine(TestSupport.fnNewFolder("mail-attach"), "report.txt");
            File.WriteAllText(strFile, "attached words");

            // The assertions below show that ';' separates the To addresses and '|' introduces the
            // Cc address. The Bcc address is passed on its own and is sent only because bSendBCC
            // is true.
            Assert.True(KMailer.fnSendEmail(strTo1 + ";" + strTo2 + "|" + strCc, "Quarterly report", "<b>see attached</b>", "", "", strBcc,
                strAttachmentFileName: strFile, bSendBCC: true, strSendersEmailAddress: "owner@example.test", strSendersName: "Owner"));

            // Finding the message by the Bcc address shows the envelope reached it, while the Bcc
            // header itself is checked to be absent.
            string strMail = fnMails(strBcc).Single();
            Assert.Contains(strTo1, fnHeader(strMail, "To"));
            Assert.Contains(strTo2, fnHeader(strMail, "To"));
            Assert.Contains(strCc, fnHeader(strMail, "Cc"));
            Assert.Contains(strBcc, fnHeader(strMail, "X-RcptTo"));
            Assert.Null(fnHeader(strMail, "Bcc"));
            // From keeps the configured appliance address but takes the display name from
            // strSendersName. The sender's own address goes into Reply-To instead.
            Assert.Contains("\"Owner\" <appliance@example.test>", fnHeader(strMail, "From"));
            Assert.Equal("owner@example.test", fnHeader(strMail, "Reply-To"));
            Assert.Equal("Quarterly report", fnHeader(strMail, "Subject"));
            Assert.Contains("<b>see attached</b>", strMail);
            Assert.Contains("report.txt", strMail);
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("attached words")), strMail);
            // The attachment file no longer exists after a successful send.
            Assert.False(File.Exists(strFile));

            // the same through an explicit appliance folder (the hybrid appliance's own sender)
            string strHybrid = fnAddress("hybrid");
            // Takes the appliance folder as an argument instead of reading the setting, and puts
            // the given admin address in Reply-To.
            Assert.True(KMailer.fnSendEmailForHybridAppliance(m_strAppliance.Value, strHybrid, "From the appliance", "hello", "admin@example.test", "Admin"));
            Assert.Equal("admin@example.test", fnHeader(fnMails(strHybrid).Single(), "Reply-To"));
        }

        [Fact]
        public void ExchangeMailWithBccAndAttachmentIsDelivered()
        {
            // Switches to a folder with server type 0 and no templates; the constructor puts the
            // shared folder back for the next test.
            TestSupport.fnSetSetting("appliancefolder", fnNewAppliance(0, 12525, false));
            string strTo = fnAddress("ews-to"), strBcc = fnAddress("ews-bcc");
            string strFile = Path.Combine(TestSupport.fnNewFolder("mail-attach"), "contract.txt");
            File.WriteAllText(strFile, "contract words");

            Assert.True(KMailer.fnSendEmail(strTo, "Contract", "<i>signed</i>", "", "", strBcc, strAttachmentFileName: strFile, bSendBCC: true));

            string strMail = fnMails(strTo).Single();
            // From carries the exchange_user value from the configuration XML.
            Assert.Equal("exchange@example.test", fnHeader(strMail, "From"));
            Assert.Contains(strBcc, fnHeader(strMail, "X-RcptTo"));
            Assert.Contains("<i>signed</i>", strMail);
            Assert.Contains("text/html", strMail);
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("contract words")), strMail);
        }

        [Fact]
        public void DirectSendsGoOverSmtpSesAndExchange()
        {
            string strSmtp = fnAddress("custom"), strSes1 = fnAddress("ses1"), strSes2 = fnAddress("ses2"), strEws = fnAddress("direct-ews"), strPlain = fnAddress("plain");
            string strPassword = SymmIOS.Encrypt("secret", Constants.IOSEXCHANGE);

            // The custom connection string packs a type tag, host, port, secured flag and an
            // address, separated by '|'. The password is passed in its encrypted form.
            Assert.True(KMailer.fnSendEmailDirectly(strSmtp, "Custom", "<p>smtp</p>", "CUSTOM|127.0.0.1|12525|false|sender@example.test", "user", strPassword, 0, "Sender", "sender@example.test"));
            // Two recipients are separated by ','. The assertions expect a fixed notifications
            // address in From, with the given display name, while the last argument becomes
            // Reply-To. The plain body is sent as text/plain.
            Assert.True(KMailer.fnSendEmailDirectly(strSes1 + "," + strSes2, "Via SES", "plain words", "AMAZON|eu-west-1", "AKIDEXAMPLE", strPassword, 1, "Support Desk", "desk@example.test"));
            // A bare URL as the connection selects the path whose From is the user argument.
            Assert.True(KMailer.fnSendEmailDirectly(strEws, "Via EWS", "<p>ews</p>", "http://127.0.0.1/EWS/Exchange.asmx", "ewsuser@example.test", strPassword, 0, "", ""));
            // Unlike the calls above, this one takes the host, port and an unencrypted password as
            // separate arguments, and the last argument becomes Reply-To.
            Assert.True(KMailer.fnSendEmailUsingSMTP(strPlain, "Plain", "text", "127.0.0.1", "user", "secret", 12525, false, 1, "", "sender@example.test", "reply@example.test"));

            Assert.Equal("sender@example.test", fnHeader(fnMails(strSmtp).Single(), "Reply-To"));
            string strSes = fnMails(strSes2).Single();
            Assert.Contains(strSes1, fnHeader(strSes, "To"));
            Assert.Equal("\"Support Desk\" <notifications@quatefen.com>", fnHeader(strSes, "From"));
            Assert.Equal("desk@example.test", fnHeader(strSes, "Reply-To"));
            Assert.Contains("text/plain", strSes);
            Assert.Equal("ewsuser@example.test", fnHeader(fnMails(strEws).Single(), "From"));
            Assert.Equal("reply@example.test", fnHeader(fnMails(strPlain).Single(), "Reply-To"));
        }

        [Fact]
        public void MailClientSendsTextMailWithCopies()
        {
            string strTo = fnAddress("mc-to"), strCc = fnAddress("mc-cc"), strBcc = fnAddress("mc-bcc");
            // A body without markup is sent as text/plain, as the assertions check.
            MailClient objClient = new MailClient { ServerUrl = "https://127.0.0.1/EWS/Exchange.asmx", Username = "clerk@example.test", Password = "secret",
                Subject = "Minutes", Body = "plain minutes", SaveInSentItems = false };
            objClient.Recipients.Add(strTo);
            objClient.CcRecipients.Add(strCc);
            objClient.BccRecipients.Add(strBcc);

            // SendMail reports its outcome as an int: 0 here on success; the rule tests show -1
            // with Error set and 550 for an empty password.
            Assert.Equal(0, objClient.SendMail());

            string strMail = fnMails(strBcc).Single();
            // Equal rather than Contains: the Cc header holds exactly the one address.
            Assert.Equal(strCc, fnHeader(strMail, "Cc"));
            Assert.Equal("clerk@example.test", fnHeader(strMail, "From"));
            Assert.Contains("text/plain", strMail);
            Assert.Contains("plain minutes", strMail);
        }

        // ---- notification families of KMailManager

        [Fact]
        public void AccountMailsRenderTheirTemplatesForSeveralRecipients()
        {
            // Rows with corporate ID -1 are the general templates. A row for a specific corporate
            // ID is added below for 802 only.
            fnSetTemplateRow(1005, -1, "Welcome to Quatefen", "Hello $NAME$, your login is $LOGINID$ at $MANAGER_URL$");
            fnSetTemplateRow(802, -1, "Retail account", "Default $NAME$");
            fnSetTemplateRow(1001, -1, "Corporate account created", "$COMPANY_NAME$: $LOGIN_ID$ / $TEMPORARY_PASSWORD$ at $MANAGER_URL$");
            // A random corporate ID gives this run its own 802 row, which no other run's row can
            // override.
            long nCorporate = fnNewID();
            fnSetTemplateRow(802, nCorporate, "Your corporate retail account", "Corporate $NAME$ ($LOGINID$) at $MANAGER_URL$");
            string strA = fnAddress("acc-a"), strB = fnAddress("acc-b");

            // Recipients are split on ';' here and on ',' in the next call. Both calls reach both
            // addresses, so strB ends with two mails and strA with three.
            Assert.True(KMailManager.sendMail_NewQuatefenAccountCreation("Ann", "admin@example.test", "Admin", strA + ";" + strB, "ann.login", "", "http://127.0.0.1:18080/mgr"));
            // The sender address begins with the corporate ID. The mail uses that corporate's 802
            // row ("Your corporate retail account") instead of the general "Default" row.
            Assert.True(KMailManager.sendMail_RetailAccountCreation("Bob", nCorporate + "_admin_no_email@quatefen.com", "Corp Admin", strA + "," + strB, "bob.login", "http://127.0.0.1:18080/corp"));
            using (MySqlConnection objConn = TestSupport.fnOpenDb())
            {
                // This call takes an open database connection, which the using block closes
                // afterwards.
                Assert.True(KMailManager.sendMail_CorporateAdminAccountCreated(strA, "Acme", "acme.admin", "Temp-123", "ENC", "", "", objConn));
            }

            List<string> lstB = fnMails(strB);
            Assert.Equal(2, lstB.Count);
            string strWelcome = fnMails(strA).Single(s => fnHeader(s, "Subject") == "Welcome to Quatefen");
            // The rendered manager URL gains a trailing slash, and the text sits inside the
            // folder's 105 frame.
            Assert.Contains("<div class=\"frame\">Hello Ann, your login is ann.login at http://127.0.0.1:18080/mgr/</div>", strWelcome);
            string strRetail = lstB.Single(s => fnHeader(s, "Subject") == "Your corporate retail account");
            Assert.Contains("Corporate Bob (bob.login) at http://127.0.0.1:18080/corp", strRetail);
            // The display name comes from the sender name argument, while the address stays the
            // configured appliance address.
            Assert.Contains("\"Corp Admin\" <appliance@example.test>", fnHeader(strRetail, "From"));
            string strCorporate = fnMails(strA).Single(s => fnHeader(s, "Subject") == "Corporate account created");
            // The link is built from a base URL that is not passed here, followed by /Account/al/
            // and the given encrypted value.
            Assert.Contains("Acme: acme.admin / Temp-123 at http://127.0.0.1:18080/Account/al/ENC", strCorporate);
        }

        [Fact]
        public void PasswordMailsRenderTheirTemplates()
        {
            fnSetTemplateRow(1004, -1, "Password recovery", "Recover at $MANAGER_URL$");
            fnSetTemplateRow(1002, -1, "Your administrator will reset", "Your administrator has been told.");
            fnSetTemplateRow(1003, -1, "Reset requested", "$EMAIL$ asks for a reset: $MANAGER_URL$");
            string strA = fnAddress("pwd-a"), strB = fnAddress("pwd-b"), strAdmin = fnAddress("pwd-admin");

            // The recovery link is the manager URL plus /Services/S/ plus the recovery code, as
            // the assertion below shows.
            Assert.True(KMailManager.sendMail_PasswordRecoveryEmail(strA + ";" + strB, "RC-77", "http://127.0.0.1:18080/mgr", ""));
            // strA receives the "administrator will reset" mail, and strAdmin receives the 1003
            // request.
            Assert.True(KMailManager.sendMail_PasswordRecoveryEmailHybridUserAdminWillReset(strA, "http://127.0.0.1:18080/mgr", strAdmin, ""));

            Assert.Contains("Recover at http://127.0.0.1:18080/mgr/Services/S/RC-77", fnMails(strB).Single());
            Assert.Equal(2, fnMails(strA).Count);
            string strAdminMail = fnMails(strAdmin).Single();
            Assert.Equal("Reset requested", fnHeader(strAdminMail, "Subject"));
            // $EMAIL$ becomes the user's address and $MANAGER_URL$ becomes the manager URL plus
            // /DomainEmailIdentities, all wrapped in the frame.
            Assert.Contains("<div class=\"frame\">" + strA + " asks for a reset: http://127.0.0.1:18080/mgr/DomainEmailIdentities</div>", strAdminMail);
        }

        [Fact]
        public void SigningMailsRenderTheirTemplatesAndAttachTheDocument()
        {
            string strOwner = fnAddress("owner"), strSigner1 = fnAddress("signer1"), strSigner2 = fnAddress("signer2");
            string strDocument = Path.Combine(TestSupport.fnNewFolder("mail-doc"), "signed.pdf");
            // Gives the signed-copy mail a real file to attach.
            File.WriteAllText(strDocument, "signed document");

            // the manager that would tell the new deep links is not there (closed port): the plain signing link is used
            Assert.True(KMailManager.sendMail_FileSharedforSigningNotificationNew(strOwner, "REF-1", "Signer", strSigner1, "pdf", "deal.pdf",
                "Please sign\r\ntoday", "1", "http://127.0.0.1:" + fnClosedPort()));
            // The trailing comma in the signer list yields no extra recipient; signer2 gets
            // exactly one paused mail, as checked below.
            Assert.True(KMailManager.sendMail_DocuPauseNotification(strOwner, "Simple", strSigner1 + "," + strSigner2 + ",", "deal.pdf"));
            // One mail goes to all signers, so signer2's copy also names signer1 in To.
            Assert.True(KMailManager.sendMail_DocSignedNotificationToSignatories(strOwner, "REF-1", strSigner1 + "," + strSigner2, "deal.pdf", strDocument, "Simple"));

            string strShared = fnMails(strSigner1).Single(s => fnHeader(s, "Subject") == "Document Shared for Signing");
            Assert.Contains("T601 A document has been shared to you for signing.", strShared);
            // The "\r\n" in the message argument is rendered as "<br/>".
            Assert.Contains("Please sign<br/>today", strShared);
            Assert.Contains("/ElectronicSignatures/SignDocument?p=", strShared);
            Assert.Single(fnMails(strSigner2).Where(s => fnHeader(s, "Subject") == "Document Paused" && s.Contains("T604 The document has been paused.")));
            string strSigned = fnMails(strSigner2).Single(s => fnHeader(s, "Subject") == "Your copy of signed document");
            Assert.Contains(strSigner1, fnHeader(strSigned, "To"));
            Assert.Contains("T602 You have successfully signed the document.", strSigned);
            // The document is attached Base64-encoded, and the assertion below shows it stays on
            // disk, unlike the KMailer attachment earlier.
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("signed document")), strSigned);
            Assert.True(File.Exists(strDocument));
        }

        [Fact]
        public void AuthorisationMailsRenderTheirTemplates()
        {
            string strOwner = fnAddress("rms-owner"), strRequester = fnAddress("rms-req"), strA = fnAddress("rms-a"), strB = fnAddress("rms-b");

            // The grant and deny links in the request mail carry an encrypted parameter p.
            Assert.True(KMailManager.sendMail_RMSRequestSent(strA + ";" + strB, strRequester, strOwner, "GXK-9", "REQ-9", "Budget", "x@example.test", "need it"));
            Assert.True(KMailManager.sendMail_RMSStatusChanged(strRequester, strOwner, "GXK-9", "REQ-9", "Denied", "not now", "Budget", "x@example.test"));

            string strRequest = fnMails(strB).Single();
            Assert.Equal("Authorisation requested", fnHeader(strRequest, "Subject"));
            Assert.Contains(strRequester + " asks for Budget to x@example.test: need it", strRequest);
            // Takes the text after "RMSRequest/Grant?p=" up to the closing quote of the href, then
            // URL-decodes it. It is then decrypted with the IOSEXCHANGE key into XML stating the
            // Granted status.
            string strGrant = WebUtility.UrlDecode(strRequest.Split(new[] { "RMSRequest/Grant?p=" }, StringSplitOptions.None)[1].Split('"')[0]);
            string strXml;
            Assert.True(SymmIOS.Decrypt(strGrant, Constants.IOSEXCHANGE, out strXml));
            Assert.Contains("<status>Granted</status>", strXml);
            Assert.Contains("RMSRequest/Deny?p=", strRequest);
            string strStatus = fnMails(strRequester).Single();
            Assert.Equal("Authorisation Denied", fnHeader(strStatus, "Subject"));
            // Template 1021 fills $SENDER$ with the owner and $STATUS$ with the status argument.
            Assert.Contains(strOwner + " has Denied Budget for x@example.test: not now", strStatus);

            // grant and deny are handed back as the GXK mailer's JSON, not sent
            string strJson, strError;
            Assert.True(KMailManager.getMail_GrantAuthorisation("GXK-9", strOwner, strRequester, "r1@example.test;r2@example.test", "Budget",
                "https://127.0.0.1/gwa", true, out strJson, out strError));
            // The out value is Base64 of UTF-8 JSON, with recipient, subject and a
            // template_parameters array whose first object maps $EMAIL_MESSAGE$ to HTML-encoded
            // body text.
            JObject objGrant = JObject.Parse(KHelper.fnConvertFromBase64ForUTF8(strJson));
            Assert.Equal(strRequester, (string)objGrant["recipient"]);
            Assert.Equal("Access granted", (string)objGrant["subject"]);
            string strHtml = WebUtility.HtmlDecode((string)objGrant["template_parameters"][0]["$EMAIL_MESSAGE$"]);
            Assert.StartsWith(strOwner + " granted Budget: https://127.0.0.1/gwa/?id=", strHtml);
            // The link is the base URL, "/?id=" and an encoded id, then the gxkid parameter and
            // gf=1.
            Assert.EndsWith("&gxkid=GXK-9&gf=1", strHtml);
            string strID = WebUtility.UrlDecode(strHtml.Split(new[] { "?id=" }, StringSplitOptions.None)[1].Split('&')[0]);
            // The id decodes through KZip.fnExtractGWAString to the recipient list with the owner
            // appended after a ';'.
            Assert.Equal("r1@example.test;r2@example.test;" + strOwner, KZip.fnExtractGWAString(strID));
            Assert.True(KMailManager.getMail_DenyAuthorisation(strOwner, strRequester, "Budget", out strJson, out strError));
            Assert.Contains(strOwner + " denied access to Budget", KHelper.fnConvertFromBase64ForUTF8(strJson));
        }

        [Fact]
        public void ReadReceiptIsRendered()
        {
            // The stored subject ends in a space. The sent subject adds the reference, ". Event: "
            // and the event name.
            fnSetTemplateRow(1022, -1, "Notification for reference ", "$MESSAGE$ [$EVENT$] $DATETIME$ $REFERENCE$ from $RECIPIENT$ $WEB_URL$");
            string strA = fnAddress("rr-a"), strB = fnAddress("rr-b");

            // The recipients are separated by ';', and the event argument ACKNOWLEDGED selects the
            // "has been acknowledged." message.
            Assert.True(KMailManager.sendMail_Notify(strA + ";" + strB, "2024-03-05 10:20:30", "reader@example.test", "R-42",
                "Name: Offer letter; Machine Name PC1", "10.0.0.1", "ACKNOWLEDGED", "", "", ""));

            string strMail = fnMails(strA).Single();
            Assert.Contains(strB, fnHeader(strMail, "To"));
            Assert.Equal("Notification for reference R-42. Event: ACKNOWLEDGED", fnHeader(strMail, "Subject"));
            // The timestamp is rewritten as day, abbreviated month, year and time. The "Name: ...;
            // Machine Name ..." details become a Subject line and a Reference ID line joined by
            // <br>, and the web URL gets /Notifications/?id= plus the reference.
            Assert.Contains("has been acknowledged. [ACKNOWLEDGED] 05 Mar 2024 10:20:30 Subject: Offer letter<br>Reference ID: R-42 from reader@example.test http://127.0.0.1:18080/Notifications/?id=R-42", strMail);
        }

        [Fact]
        public void GdprMailsListTheirDetails()
        {
            string strA = fnAddress("gdpr-a"), strB = fnAddress("gdpr-b");

            Assert.True(KMailManager.sendMail_GDPRRequest(strA + ";" + strB, "GDPR request", "Access", "Rejected", "Access", "my data", "subject@example.test", "no id"));
            Assert.True(KMailManager.sendMail_GDPRUser(strA, "GDPR user", "Ann", "ann@example.test", "Active"));

            string strRequest = fnMails(strB).Single();
            // With no sender name given, From uses the configured display name and address.
            Assert.Equal("\"Appliance\" <appliance@example.test>", fnHeader(strRequest, "From"));
            Assert.Contains("Request Type: Access", strRequest);
            Assert.Contains("Reason for Rejection: no id", strRequest);
            Assert.Contains("Status: Active", fnMails(strA).Single(s => fnHeader(s, "Subject") == "GDPR user"));
        }

        [Fact]
        public void GenericMailsFillTheirTemplates()
        {
            // A random ID gives a template row that no other test or run has written.
            int nTemplate = fnNewID();
            fnSetTemplateRow(nTemplate, -1, "", "Dear $NAME$, your order $ORDER$ has shipped");
            // This database row 105 frames the cloud-path generic mail, while the hybrid path uses
            // the appliance folder's own 105 frame; the two assertions at the end show the
            // difference.
            fnSetTemplateRow(105, -1, "", "<section>$EMAIL_MESSAGE$</section>");
            string strA = fnAddress("gen-a"), strB = fnAddress("gen-b"), strC = fnAddress("gen-c");

            // The JSON carries the subject, the ';'-separated recipients and one key per
            // $placeholder$ to replace in the template.
            Assert.True(KMailManager.fnSendGenericEmailUsingTemplate(nTemplate, new JObject { { "subject", "Shipped" }, { "recipient", strA + ";" + strB },
                { "$NAME$", "Ann" }, { "$ORDER$", "O-7" } }.ToString()));
            Assert.True(KMailManager.fnSendGenericEmailForHybrid("from the appliance", strC, "Hybrid notice", ""));
            using (MySqlConnection objConn = TestSupport.fnOpenDb())
            {
                // The return value is not checked; only the delivered mail is.
                KMailManager.fnSendGenericEmail("from the cloud", strC, "Cloud notice", objConn);
            }

            Assert.Contains("Dear Ann, your order O-7 has shipped", fnMails(strB).Single());
            Assert.Contains("<div class=\"frame\">from the appliance</div>", fnMails(strC).Single(s => fnHeader(s, "Subject") == "Hybrid notice"));
            Assert.Contains("<section>from the cloud</section>", fnMails(strC).Single(s => fnHeader(s, "Subject") == "Cloud notice"));
        }

        // ---- rules and error paths

        [Fact]
        public void MissingTemplatesSendNothingOrTheBuiltInText()
        {
            // A fresh random ID guarantees no row exists for this template.
            int nTemplate = fnNewID();
            string strA = fnAddress("none-a"), strB = fnAddress("none-b"), strC = fnAddress("none-c");

            // a template the database does not have: nothing for the recipient, an exception alert instead
            Assert.False(KMailManager.fnSendGenericEmailUsingTemplate(nTemplate, new JObject { { "subject", "x" }, { "recipient", strA } }.ToString()));
            Assert.Empty(fnMails(strA));
            // The alert goes to a fixed exceptions address and names the missing template ID.
            Assert.Single(fnMails("exceptions@quatefen.com").Where(s => s.Contains("Trying to use template id:" + nTemplate + " but its not defined!")));

            // no subscription template: the built-in text goes out
            Assert.True(KMailManager.sendMail_NewSubscriptionWithIdentityCreation("Ann", strB, "ann.login", "ENC", "", "Premium"));
            Assert.Contains("Now you can purchase license- 'Premium' using following login id.", fnMails(strB).Single());

            // an appliance without a template store: the template mails are not sent, the grant is not made
            TestSupport.fnSetSetting("appliancefolder", fnNewAppliance(1, 12525, false));
            string strJson, strError;
            Assert.False(KMailManager.sendMail_RMSStatusChanged(strC, "owner@example.test", "G", "R", "Granted", "", "s", "x@example.test"));
            Assert.False(KMailManager.sendMail_FileSharedforSigningNotificationNew("owner@example.test", "REF", "S", strC, "pdf", "f.pdf", "m", "1", "http://127.0.0.1:" + fnClosedPort()));
            Assert.False(KMailManager.getMail_GrantAuthorisation("G", "owner@example.test", strC, "a@example.test", "s", "https://127.0.0.1/gwa", false, out strJson, out strError));
            // None of the three failing calls delivered anything to strC.
            Assert.Empty(fnMails(strC));
        }

        [Fact]
        public void ServersThatRefuseGiveFalse()
        {
            // One closed port is used for the appliance's SMTP port and for both port settings, so
            // every path meets a refused connection.
            string strPort = fnClosedPort().ToString();
            string strA = fnAddress("refused");
            TestSupport.fnSetSetting("appliancefolder", fnNewAppliance(1, Convert.ToInt32(strPort), false));
            // The finally block restores both port settings to 12525, so later tests still reach
            // the receiver even when an assertion here fails.
            try
            {
                TestSupport.fnSetSetting("exchange_smtp_port", strPort);
                TestSupport.fnSetSetting("ses_smtp_port", strPort);

                Assert.False(KMailer.fnSendEmail(strA, "s", "b", "", ""));
                Assert.False(KMailer.fnSendEmailDirectly(strA, "s", "b", "AMAZON|eu-west-1", "AKID", "", 0, "", ""));
                Assert.False(KMailer.fnSendEmailDirectly(strA, "s", "b", "CUSTOM|127.0.0.1|" + strPort + "|false|s@example.test", "u", "", 0, "", ""));
                MailClient objClient = new MailClient { ServerUrl = "https://127.0.0.1/EWS/Exchange.asmx", Username = "clerk@example.test", Password = "secret" };
                objClient.Recipients.Add(strA);
                // While the port settings are redirected, SendMail also fails, returning -1 and
                // setting Error.
                Assert.Equal(-1, objClient.SendMail());
                Assert.NotEqual("", objClient.Error);
            }
            finally
            {
                TestSupport.fnSetSetting("exchange_smtp_port", "12525");
                TestSupport.fnSetSetting("ses_smtp_port", "12525");
            }
            // Checked after the ports are restored, so a late delivery would still show.
            Assert.Empty(fnMails(strA));
        }

        [Fact]
        public void MailerAndMailClientRefuseWhatTheyCannotSend()
        {
            string strA = fnAddress("rule");

            // an unknown server type sends nothing; a bad address is thrown back to the caller
            TestSupport.fnSetSetting("appliancefolder", fnNewAppliance(2, 12525, false));
            Assert.False(KMailer.fnSendEmail(strA, "s", "b", "", ""));
            // The shared folder is restored first, so the FormatException comes from the address
            // rather than from the configuration.
            TestSupport.fnSetSetting("appliancefolder", m_strAppliance.Value);
            Assert.ThrowsAny<FormatException>(() => KMailer.fnSendEmail("not an address", "s", "b", "", ""));
            // no appliance folder: no configuration, nothing sent
            TestSupport.fnSetSetting("appliancefolder", "");
            Assert.False(KMailer.fnSendEmail(strA, "s", "b", "", ""));

            MailClient objClient = new MailClient { ServerUrl = "https://127.0.0.1/EWS/Exchange.asmx", Password = "secret" };
            // The username check comes first: -1 and "No username supplied".
            Assert.Equal(-1, objClient.SendMail());
            Assert.Equal("No username supplied", objClient.Error);
            objClient.Username = "clerk@example.test";
            objClient.Password = "";
            // An empty password returns 550 before the recipients are checked.
            Assert.Equal(550, objClient.SendMail());
            objClient.Password = "secret";
            // With credentials set, the missing recipients give -1 and "No recipients supplied".
            Assert.Equal(-1, objClient.SendMail());
            Assert.Equal("No recipients supplied", objClient.Error);
            Assert.Empty(fnMails(strA));
        }
    }
}
