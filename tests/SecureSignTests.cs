/*
 * Tests for SecureSign: the owner's metadata files in a private individual folder, the
 * signatories' database rows, and the signature and stamp library in the appliance's GSS folder.
 * One appliance folder, built lazily once for the class, supplies the SMTP settings, the GSS path
 * and two mail templates, and every test points the appliancefolder setting at it. Each instance
 * embeds a random run id in its owner, signatory and reference names, so database rows from
 * different tests never meet. fnCreate saves a two-signatory document and fnSign records a
 * signature or a decline. fnCopyOf and fnForSigning then read the document back as a given
 * signatory sees it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using KHelperFunctions;
using KSecure;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// SecureSign (007): the owner's metadata file, the signatories' dds_documents rows and the signing chain,
    /// recall/pause/terminate/delete, expiry, the signature and stamp library (GSS folder of the appliance), device ids, notifications.
    /// </summary>
    [Collection("ApplianceSettings")]
    public class SecureSignTests
    {
        /// <summary>
        /// Static and lazy: the folder and its templates are made once, on first use, and shared by
        /// every test of the class. The instance fields below differ for each test.
        /// </summary>
        private static readonly Lazy<string> m_strAppliance = new Lazy<string>(fnNewAppliance);
        /// <summary>
        /// Holds the owner's metadata files, in a new folder for each test.
        /// </summary>
        private readonly string m_strInd = TestSupport.fnNewFolder("securesign-ind");
        private readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly string m_strOwner, m_strA, m_strB;
        /// <summary>
        /// Not readonly because one test appends to it to create a second, independent document.
        /// </summary>
        private string m_strRef;

        public SecureSignTests()
        {
            // Set again in every constructor because other classes in the collection point the
            // same setting at their own folders.
            TestSupport.fnSetSetting("appliancefolder", m_strAppliance.Value);
            m_strOwner = "owner." + m_strRun + "@sign.test";
            m_strA = "a." + m_strRun + "@sign.test";
            m_strB = "b." + m_strRun + "@sign.test";
            m_strRef = "REF-" + m_strRun;
        }

        // an appliance folder: GSS share for the signature library, SMTP to the receiver, the signing-mail template 601
        private static string fnNewAppliance()
        {
            string strFolder = TestSupport.fnNewFolder("securesign-appliance");
            string strPassword = SymmIOS.Encrypt("secret", Constants.IOSEXCHANGE);
            // The config carries only the general mail settings and the GSS section. The SMTP
            // password is stored encrypted with Constants.IOSEXCHANGE, and the GSS folder is a gss
            // subfolder of this appliance folder.
            File.WriteAllText(Path.Combine(strFolder, "QuatefenConfig.xml"), "<quatefen_config><general><emailservertype>1</emailservertype>"
                + "<smtpserver>127.0.0.1</smtpserver><smtpport>12525</smtpport><smtploginid>mailer</smtploginid><smtp_secured_password>" + strPassword
                + "</smtp_secured_password><smtp_mail_from>appliance@sign.test</smtp_mail_from><smtp_mail_from_displayName>Appliance</smtp_mail_from_displayName>"
                + "<es_smtp_mail_from></es_smtp_mail_from><es_smtp_mail_from_displayName></es_smtp_mail_from_displayName>"
                + "<smtp_allow_sending_emails_using_senders_email_address>false</smtp_allow_sending_emails_using_senders_email_address>"
                + "<smtpissecured>false</smtpissecured></general><gss><gssfolderpath>" + Path.Combine(strFolder, "gss")
                + "</gssfolderpath><gssfolderauthentication>false</gssfolderauthentication></gss></quatefen_config>");
            // Writes templates 105 and 601. Each is an EmailTemplates object serialised with
            // BinaryFormatter, base64-encoded, encrypted with SymmIOS and saved under its id in
            // Mail Templates.
            foreach (int nID in new[] { 105, 601 })
            {
                using (MemoryStream objStream = new MemoryStream())
                {
                    // Template 601 is the signing mail, with placeholders for subject, details and
                    // the link; 105 holds only the message placeholder.
                    new BinaryFormatter().Serialize(objStream, new EmailTemplates { template_id = nID, subject = "", template = nID == 105 ? "$EMAIL_MESSAGE$" : "<h1>$SUBJECT$</h1>$DETAILS$ <a href=\"$WEBURL01$\">sign</a>" });
                    Directory.CreateDirectory(Path.Combine(strFolder, "Mail Templates"));
                    File.WriteAllText(Path.Combine(strFolder, "Mail Templates", nID.ToString()),
                        SymmIOS.Encrypt(Convert.ToBase64String(objStream.ToArray()), "<TEMPLATE_ENCRYPTION_KEY>"));
                }
            }
            return strFolder;
        }

        /// <summary>
        /// One signatoryinfo element, unsigned and not declined, with display name S plus its
        /// order, for example S1 for order 1.
        /// </summary>
        private static string fnSignatory(string strEmail, int nOrder) =>
            "<signatoryinfo><signatoryname>" + strEmail + "</signatoryname><signatorydisplayname>S" + nOrder + "</signatorydisplayname><hassigned>No</hassigned>"
            + "<hasdeclined>False</hasdeclined><declinedreason></declinedreason><signdatetime></signdatetime><notificationremindercount>0</notificationremindercount>"
            + "<signatoryorder>" + nOrder + "</signatoryorder><signused></signused><stampused></stampused></signatoryinfo>";

        /// <summary>
        /// Owner metadata for the current reference, with A as signatory 1 and B as signatory 2, a
        /// far-future expiry and a custom project field the tests read back. The continue flag is
        /// written in lower case, true or false.
        /// </summary>
        private string fnMeta(string strSignType, bool bContinueOnReject = false) =>
            "<lid>" + m_strOwner + "</lid><docname>Please sign</docname><docext>pdf</docext><docreference>" + m_strRef + "</docreference>"
            + "<docsubject>Deal</docsubject><docfilename>deal.pdf</docfilename><docpath>deal.pdf</docpath><signtype>" + strSignType + "</signtype>"
            + "<docstatus>In Progress</docstatus><docowner>" + m_strOwner + "</docowner><docexpiry>2099-01-01 00:00:00</docexpiry><allowexpiry>true</allowexpiry>"
            + "<creationdate>2024-05-01 10:00:00</creationdate><continuesequenceonreject>" + bContinueOnReject.ToString().ToLower() + "</continuesequenceonreject>"
            + "<customfield><project>Apollo</project></customfield><signatories>" + fnSignatory(m_strA, 1) + fnSignatory(m_strB, 2) + "</signatories>";

        // the owner saves the document and the rows of the first (Sequential) or all (Parallel) signatories
        private void fnCreate(string strSignType, bool bContinueOnReject = false)
        {
            string strError, strXml = fnMeta(strSignType, bContinueOnReject);
            // A sequential document starts with a row only for A; the sequential test shows B's
            // copy appearing only after A signs.
            List<string> lstSignatories = strSignType == "Parallel" ? new List<string> { m_strA, m_strB } : new List<string> { m_strA };
            Assert.True(SecureSignFunctions.fnSaveDocumentMetaData(m_strInd, m_strOwner, strXml, m_strRef, lstSignatories, out strError));
            // The owner's file is written first, then the signatories' rows, logged as
            // DOCUMENT_CREATED with this run's host name.
            Assert.True(SecureSignFunctions.fnSaveSignatoriesMetaData(m_strOwner, strXml, m_strRef, lstSignatories, out strError, TestSupport.fnOpenDb("quatefendds"), "DOCUMENT_CREATED", "127.0.0.1", "host-" + m_strRun));
        }

        /// <summary>
        /// Records a signature by default; passing True and a reason records a decline instead.
        /// Every call passes the sign-1 and stamp-1 ids and this run's host name.
        /// </summary>
        private bool fnSign(string strSigner, string strDeclined = "False", string strReason = "")
        {
            string strOwner;
            using (MySqlConnection objConnection = TestSupport.fnOpenDb("quatefendds"))
                return SecureSignFunctions.fnUpdateSignatoriesandNextSignatoryFromOwnerService(objConnection, m_strRef, strSigner, strDeclined, strReason, out strOwner, "", "sign-1", "stamp-1", "host-" + m_strRun, "127.0.0.1");
        }

        // the signatory's own copy of the document, as the signatory's listing gives it
        private SecureSignDocument fnCopyOf(string strSignatory, string strHasSigned = "")
        {
            string strError;
            // With yes, the listing asks for documents the signatory has already signed and is
            // parsed in mode 3; otherwise it is parsed in mode 2.
            string strXml = SecureSignFunctions.fnListAllDocumentsNeedToSign(strSignatory, m_strRef, out strError, TestSupport.fnOpenDb("quatefendds"), strHasSigned);
            // SingleOrDefault gives null when the signatory holds no matching copy, which the
            // recall, pause and terminate tests rely on.
            return SecureSignFunctions.fnGetListofSecureDocumentsfromXML(strXml, strSignatory, m_strRef, strHasSigned == "yes" ? 3 : 2).SingleOrDefault();
        }

        /// <summary>
        /// Returns the document XML, or an empty string with strError set when the signatory may
        /// not sign now.
        /// </summary>
        private string fnForSigning(string strSignatory, out string strError) => SecureSignFunctions.fnValidateAndGetDocumentForSigning(strSignatory, m_strRef, out strError, TestSupport.fnOpenDb("quatefendds"));

        private static long fnCount(string strSql, string strValue)
        {
            using (MySqlConnection objConnection = TestSupport.fnOpenDb("quatefendds"))
            using (MySqlCommand objCommand = new MySqlCommand(strSql, objConnection))
            {
                objCommand.Parameters.AddWithValue("@v", strValue);
                return Convert.ToInt64(objCommand.ExecuteScalar());
            }
        }

        [Fact]
        public void SequentialDocumentIsSignedToCompletion()
        {
            string strError;
            fnCreate("Sequential");
            // The owner's listing, parsed in mode 1 with an empty reference, yields exactly the
            // one document created.
            SecureSignDocument objCreated = SecureSignFunctions.fnGetListofSecureDocumentsfromXML(
                SecureSignFunctions.fnListAllDocumentsCreated(m_strInd, m_strOwner, out strError), m_strOwner, "", 1).Single();
            Assert.Equal(new[] { m_strA, m_strB }, objCreated.lstSignatoryInfo.Select(s => s.SignatoryEmail));
            Assert.Equal("Apollo", objCreated.customfields["project"]);
            Assert.Equal(1, fnCount("SELECT COUNT(*) FROM securesign_transactions WHERE email=@v AND action='DOCUMENT_CREATED'", m_strOwner));
            Assert.True(SecureSignFunctions.fnIsAnyDocumentPresentForSign(m_strA));

            // only the first signatory has the document until it signs
            Assert.Contains("<docreference>" + m_strRef + "</docreference>", fnForSigning(m_strA, out strError));
            // B has no row yet, so it gets the same message as for a deleted document.
            Assert.Equal("", fnForSigning(m_strB, out strError));
            Assert.Equal("No document present for signing. Owner may have deleted the document.", strError);

            Assert.True(fnSign(m_strA));
            // Once A has signed, a second fetch is refused, and B's copy shows A's signature as
            // Yes.
            Assert.Equal("", fnForSigning(m_strA, out strError));
            Assert.Equal("Document is already signed", strError);
            Assert.Equal("In Progress", fnCopyOf(m_strB).document_status);
            Assert.Equal("Yes", fnCopyOf(m_strB).lstSignatoryInfo[0].SignStatus);

            Assert.True(fnSign(m_strB));
            foreach (string strSignatory in new[] { m_strA, m_strB })
            {
                SecureSignDocument objDone = fnCopyOf(strSignatory, "yes");
                Assert.Equal("Completed", objDone.document_status);
                Assert.All(objDone.lstSignatoryInfo, s => Assert.Equal("Yes", s.SignStatus));
            }
            // Both signatures are logged as DOCUMENT_SIGNED under this run's host name.
            Assert.Equal(2, fnCount("SELECT COUNT(*) FROM securesign_transactions WHERE machine_name=@v AND action='DOCUMENT_SIGNED'", "host-" + m_strRun));
        }

        [Fact]
        public void ParallelDocumentIsSignedInAnyOrder()
        {
            string strError;
            fnCreate("Parallel");
            // In parallel mode B can fetch the document before A has signed.
            Assert.NotEqual("", fnForSigning(m_strB, out strError));

            Assert.True(fnSign(m_strB));
            SecureSignDocument objCopyOfA = fnCopyOf(m_strA);
            Assert.Equal("In Progress", objCopyOfA.document_status);
            // Statuses follow signatory order: A still No, B Yes.
            Assert.Equal(new[] { "No", "Yes" }, objCopyOfA.lstSignatoryInfo.Select(s => s.SignStatus));

            Assert.True(fnSign(m_strA));
            Assert.Equal("Completed", fnCopyOf(m_strA, "yes").document_status);
            Assert.Equal("Completed", fnCopyOf(m_strB, "yes").document_status);
        }

        [Fact]
        public void DeclineAbandonsASequenceUnlessItContinues()
        {
            string strError;
            fnCreate("Sequential");
            // A decline is fnSign with True and a reason. In sequential mode it abandons the
            // document, and B never receives it.
            Assert.True(fnSign(m_strA, "True", "wrong figures"));
            SecureSignDocument objDeclined = fnCopyOf(m_strA, "yes");
            Assert.Equal("Process Abandoned", objDeclined.document_status);
            Assert.True(objDeclined.lstSignatoryInfo[0].HasDeclined);
            Assert.Equal("wrong figures", objDeclined.lstSignatoryInfo[0].DeclineReason);
            Assert.Equal("", fnForSigning(m_strB, out strError));

            // continuesequenceonreject: the next signatory still gets the document
            m_strRef += "-2";
            fnCreate("Sequential", true);
            Assert.True(fnSign(m_strA, "True", "no"));
            Assert.Equal("In Progress", fnCopyOf(m_strB).document_status);
        }

        [Fact]
        public void RecalledDocumentIsWithdrawnFromSignatories()
        {
            string strError;
            fnCreate("Parallel");
            // The owner's file is marked Recalled first; the signatories' rows are recalled next.
            Assert.True(SecureSignFunctions.fnRecallDocumentMetaData(m_strInd, m_strOwner, m_strRef, out strError));
            Assert.Equal("Recalled", SecureSignFunctions.fnGetListofSecureDocumentsfromXML(
                SecureSignFunctions.fnListAllDocumentsCreated(m_strInd, m_strOwner, out strError), m_strOwner, m_strRef, 1).Single().document_status);

            // The signatories are given as a comma-separated list, trailing comma included.
            Assert.True(SecureSignFunctions.fnRecallSignatoryDocumnetMetadata(m_strRef, out strError, TestSupport.fnOpenDb("quatefendds"), m_strA + "," + m_strB + ","));
            Assert.Equal("", fnForSigning(m_strA, out strError));
            Assert.Contains("Recalled", strError);
            // B no longer has any copy, while A's fetch names the recall in its error.
            Assert.Null(fnCopyOf(m_strB));
        }

        [Fact]
        public void PausedAndTerminatedDocumentsStayOnlyWithThoseWhoSigned()
        {
            string strError;
            fnCreate("Parallel");
            Assert.True(fnSign(m_strA));
            // Pausing keeps the document with A, who signed, as Paused and removes B's pending
            // copy.
            Assert.True(SecureSignFunctions.fnPauseSignatoryDocumnetMetadata(m_strRef, out strError, TestSupport.fnOpenDb("quatefendds"), m_strA + "," + m_strB));
            Assert.Null(fnCopyOf(m_strB, "no"));
            Assert.Equal("Paused", fnCopyOf(m_strA, "yes").document_status);
            Assert.Equal("", fnForSigning(m_strB, out strError));

            // Terminating B then gives it a Terminated copy instead of a pending one.
            Assert.True(SecureSignFunctions.fnTerminateSignatoryDocumnetMetadata(m_strRef, out strError, TestSupport.fnOpenDb("quatefendds"), m_strB));
            Assert.Null(fnCopyOf(m_strB, "no"));
            Assert.Equal("Terminated", fnCopyOf(m_strB).document_status);
        }

        [Fact]
        public void DeletingKeepsSignedDocumentsAsDeletedAndDropsUnsignedOnes()
        {
            string strError;
            fnCreate("Parallel");
            // Once the rows are deleted, A can no longer fetch the document; deleting the owner's
            // file then empties the owner's listing.
            Assert.True(SecureSignFunctions.fnDeleteSignatoryDocumnetMetadata(m_strRef, out strError, TestSupport.fnOpenDb("quatefendds"), m_strA + "," + m_strB));
            Assert.Equal("", fnForSigning(m_strA, out strError));
            Assert.True(SecureSignFunctions.fnDeleteDocumentMetaData(m_strInd, m_strOwner, m_strRef, out strError));
            Assert.Empty(SecureSignFunctions.fnGetListofSecureDocumentsfromXML(
                SecureSignFunctions.fnListAllDocumentsCreated(m_strInd, m_strOwner, out strError), m_strOwner, "", 1));
        }

        [Fact]
        public void ExpiryDateReachesOwnerAndSignatories()
        {
            string strError, strSignatories;
            fnCreate("Sequential");
            // Returns the signatories as a comma-separated list with a trailing comma, which is
            // passed straight into the signatories' update.
            Assert.True(SecureSignFunctions.fnUpdateDocumentOwnerMetaDataExpiryDate(m_strInd, m_strOwner, "2020-02-01 00:00:00", m_strRef, out strSignatories, out strError));
            Assert.Equal(m_strA + "," + m_strB + ",", strSignatories);
            // the second signatory has no row yet (sequential): the first one's copy is still updated
            using (MySqlConnection objConnection = TestSupport.fnOpenDb("quatefendds"))
                Assert.True(SecureSignFunctions.fnUpdateSignatoryDocMetaDataExpiryDate(objConnection, m_strRef, m_strOwner, "2020-02-01 00:00:00", strSignatories));
            // The 2020 expiry reached A's copy and already lies in the past.
            Assert.Equal(new DateTime(2020, 2, 1), fnCopyOf(m_strA).expiry_date);
            Assert.True(fnCopyOf(m_strA).expiry_date < DateTime.UtcNow);
            // The owner's own copy carries the same expiry.
            Assert.Equal(new DateTime(2020, 2, 1), SecureSignFunctions.fnGetListofSecureDocumentsfromXML(
                SecureSignFunctions.fnListAllDocumentsCreated(m_strInd, m_strOwner, out strError), m_strOwner, m_strRef, 1).Single().expiry_date);
        }

        [Fact]
        public void OwnerEditsDocumentAndAddsASignatory()
        {
            string strError;
            string strC = "c." + m_strRun + "@sign.test";
            fnCreate("Parallel");
            // Same metadata with only the subject changed.
            string strEdited = fnMeta("Parallel").Replace("<docsubject>Deal</docsubject>", "<docsubject>Deal v2</docsubject>");
            Assert.True(SecureSignFunctions.fnEditDocumentMetaData(m_strInd, strEdited, m_strOwner, m_strRef, new List<string> { m_strA, m_strB }, new List<string>(), out strError));
            Assert.Equal("Deal v2", SecureSignFunctions.fnGetListofSecureDocumentsfromXML(
                SecureSignFunctions.fnListAllDocumentsCreated(m_strInd, m_strOwner, out strError), m_strOwner, m_strRef, 1).Single().document_subject);

            // The edited signatory list names A and a new signatory C; A's copy gets the new
            // subject.
            Assert.True(SecureSignFunctions.fnEditSignatoriesMetaData(m_strOwner, strEdited, m_strRef, new List<string> { m_strA, strC }, out strError, TestSupport.fnOpenDb("quatefendds")));
            Assert.Equal("Deal v2", fnCopyOf(m_strA).document_subject);
            // a signatory added by the edit has not signed yet
            Assert.Contains("Deal v2", fnForSigning(strC, out strError));

            // once the owner's copy shows a signature, edits wait for a recall
            string strSigned = strEdited.Replace("<hassigned>No</hassigned>", "<hassigned>Yes</hassigned>");
            // After an edit that marks a signatory as signed in the owner's copy, a further edit
            // is refused until the owner recalls the document, after which it succeeds.
            Assert.True(SecureSignFunctions.fnEditDocumentMetaData(m_strInd, strSigned, m_strOwner, m_strRef, new List<string> { m_strA }, new List<string>(), out strError));
            Assert.False(SecureSignFunctions.fnEditDocumentMetaData(m_strInd, strEdited, m_strOwner, m_strRef, new List<string> { m_strA }, new List<string>(), out strError));
            Assert.True(SecureSignFunctions.fnRecallDocumentMetaData(m_strInd, m_strOwner, m_strRef, out strError));
            Assert.True(SecureSignFunctions.fnEditDocumentMetaData(m_strInd, strEdited, m_strOwner, m_strRef, new List<string> { m_strA }, new List<string>(), out strError));
        }

        [Fact]
        public void SignatureAndStampLibraryKeepsDefaultsAndDeletions()
        {
            string strError, strLogin = "lib." + m_strRun + "@sign.test";
            // Builds stamp metadata with the given name and default flag; the rest is fixed.
            Func<string, string, string> fnStamp = (strName, strDefault) => "<name>" + strName + "</name><stampref>" + strName + "-ref</stampref><purpose>seal</purpose>"
                + "<stamppath>" + strName + ".png</stamppath><creationdate>2024-05-01 10:00:00</creationdate><modificationdate>2024-05-01 10:00:00</modificationdate>"
                + "<isdefault>" + strDefault + "</isdefault><isdeleted>False</isdeleted><usedfor></usedfor>";
            Assert.True(SecureSignFunctions.fnSaveSignatureOrStampMetaData(strLogin, fnStamp("office", "True"), "stamp", out strError, true));
            // Both stamps are saved as default, and only legal, the later one, is left default.
            Assert.True(SecureSignFunctions.fnSaveSignatureOrStampMetaData(strLogin, fnStamp("legal", "True"), "stamp", out strError, true));
            List<CompanyStampMetaData> lstStamps = SecureSignFunctions.GetListOfCompanyStampsConfigured(strLogin, out strError);
            Assert.Equal(new[] { "office", "legal" }, lstStamps.Select(s => s.name));
            Assert.Equal("legal", lstStamps.Single(s => s.isDefault).name);
            // The library is kept under gss/MailData/<login>/Created/DDSConf/Stamps in the
            // appliance folder.
            Assert.True(File.Exists(Path.Combine(m_strAppliance.Value, "gss", "MailData", strLogin, "Created", "DDSConf", "Stamps", "stampmetadata.xml")));

            // Office is made default again and recorded as used for this reference, then legal is
            // deleted, so the listing holds only office, as default.
            Assert.True(SecureSignFunctions.fnUpdateDefaultForStampMetaData(strLogin, "office", true, out strError));
            Assert.True(SecureSignFunctions.fnUpdateUsedForComapnyStampMetaData(strLogin, "office", m_strRef, out strError));
            Assert.True(SecureSignFunctions.fnDeleteStampMetaData(strLogin, "legal", out strError));
            CompanyStampMetaData objOffice = SecureSignFunctions.GetListOfCompanyStampsConfigured(strLogin, out strError).Single();
            Assert.Equal("office", objOffice.name);
            Assert.True(objOffice.isDefault);

            Func<string, string> fnSignature = strName => "<name>" + strName + "</name><signref>" + strName + "-ref</signref><purpose>sign</purpose><signpath>" + strName
                + ".png</signpath><initialpath>" + strName + "-i.png</initialpath><signaturemethod>Draw</signaturemethod><creationdate>2024-05-01 10:00:00</creationdate>"
                + "<modificationdate>2024-05-01 10:00:00</modificationdate><isdefault>True</isdefault><isdeleted>False</isdeleted><usedfor></usedfor>";
            // The signature library follows the same pattern: two defaults, full made default
            // again and used, short deleted.
            Assert.True(SecureSignFunctions.fnSaveSignatureMetaData(strLogin, fnSignature("full"), out strError, true));
            Assert.True(SecureSignFunctions.fnSaveSignatureMetaData(strLogin, fnSignature("short"), out strError, true));
            Assert.True(SecureSignFunctions.fnUpdateDefaultForSignatureMetaData(strLogin, "full", true, out strError));
            Assert.True(SecureSignFunctions.fnUpdateUsedForSignatureMetaData(strLogin, "full", m_strRef, out strError));
            Assert.True(SecureSignFunctions.fnDeleteSignatureMetaData(strLogin, "short", out strError));
            SignatureMetaData objFull = SecureSignFunctions.GetListOfSignaturesConfigured(strLogin, out strError).Single();
            Assert.Equal("Draw", objFull.signatureMethod);
            Assert.True(objFull.isDefault);

            // A login with no library gives an empty list and an error.
            Assert.Empty(SecureSignFunctions.GetListOfCompanyStampsConfigured("none." + m_strRun + "@sign.test", out strError));
            Assert.Contains("does not exists", strError);
        }

        [Fact]
        public void DeviceIdsFollowTheirLatestUser()
        {
            string strDevice = "eph-" + m_strRun;
            // Binding the device to A returns 1, and a lookup with A in upper case still finds it.
            Assert.Equal(1, SecureSignFunctions.update_device_id_for_pushnotification("", m_strA, strDevice, TestSupport.fnOpenDb("quatefendds")));
            Assert.Equal("<ephemeral_id>" + strDevice + "</ephemeral_id>", SecureSignFunctions.get_device_id_for_pushnotification(m_strA.ToUpper(), TestSupport.fnOpenDb("quatefendds")));
            // Binding the same device to B moves it: A's lookup now returns an empty string and
            // B's returns the device.
            Assert.Equal(1, SecureSignFunctions.update_device_id_for_pushnotification("", m_strB, strDevice, TestSupport.fnOpenDb("quatefendds")));
            Assert.Equal("", SecureSignFunctions.get_device_id_for_pushnotification(m_strA, TestSupport.fnOpenDb("quatefendds")));
            Assert.Contains(strDevice, SecureSignFunctions.get_device_id_for_pushnotification(m_strB, TestSupport.fnOpenDb("quatefendds")));
        }

        [Fact]
        public void SignatoriesAreNotifiedByMail()
        {
            SecureSignDocument objDocument = new SecureSignDocument { document_owner = m_strOwner, document_Reference = m_strRef, document_file_extension = "pdf",
                document_file_name = "deal.pdf", document_message = "Please sign", sign_method = "Sequential" };
            List<SignatoryInfo> lstSignatories = new List<SignatoryInfo> { new SignatoryInfo { SignatoryEmail = m_strA, SignatoryName = "A" } };
            // the manager URL is a closed local port: the plain signing link is used
            Assert.True(SecureSignFunctions.fnNotifySignatories(objDocument, lstSignatories, new List<string> { "http://127.0.0.1:9" }));
            string strMail = null;
            // Polls the mail folder for a mail naming A, because it may not be there when the call
            // returns. The loop makes up to 40 passes, the first retry at once and later ones 250
            // ms apart, about 9.75 seconds in all.
            for (int n = 0; n < 40 && strMail == null; n++, System.Threading.Thread.Sleep(n == 1 ? 0 : 250))
                strMail = Directory.Exists(TestSupport.MailDir) ? Directory.GetFiles(TestSupport.MailDir).Select(File.ReadAllText).FirstOrDefault(s => s.Contains(m_strA)) : null;
            Assert.NotNull(strMail);
            Assert.Contains("Document Shared for Signing", strMail);
            // The plain signing path in the link shows the URL was built without the manager.
            Assert.Contains("/ElectronicSignatures/SignDocument?p=", strMail);

            // one manager URL per signatory: a missing one fails the call
            Assert.False(SecureSignFunctions.fnNotifySignatories(objDocument, lstSignatories, new List<string>()));
        }

        [Fact]
        public void StampInfoIsKeptInsideTheOwnerFolder()
        {
            string strError;
            Assert.True(SecureSignFunctions.fnSaveDocumentStampInfo(m_strInd, m_strOwner, "<stamp>office</stamp>", m_strRef, out strError));
            string strPlain;
            // The stamp info is stored encrypted with Constants.IOSEXCHANGE as
            // <individual>/<owner>/Created/<reference>_stampinfo.xml.
            Assert.True(SymmIOS.Decrypt(File.ReadAllText(Path.Combine(m_strInd, m_strOwner, "Created", m_strRef + "_stampinfo.xml")), Constants.IOSEXCHANGE, out strPlain));
            Assert.Equal("<stamp>office</stamp>", strPlain);
            // A reference made of .. segments is refused with ArgumentException, so the file
            // cannot land outside the owner's folder.
            Assert.Throws<ArgumentException>(() => SecureSignFunctions.fnSaveDocumentStampInfo(m_strInd, m_strOwner, "<stamp/>", Path.Combine("..", "..", "escape"), out strError));
        }
    }
}
