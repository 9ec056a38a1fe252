/*
 * Static helpers for a document-signing workflow that stores each document's metadata as encrypted
 * XML in two places. One is per-user files on disk: an owner's Created/metadata.xml, signatories'
 * ToBeSigned/metadata.xml, and signature or stamp lists under a DDSConf folder. The other is
 * dds_documents rows keyed by email and document reference, one row per signatory. Most methods
 * read the file or row, decrypt it with KSecure.SymmIOS, parse it with XmlDocument, locate the
 * metadata element whose docreference (and for owner files, lid) matches, read or edit its
 * children, then encrypt and write it back. Many database methods close the MySqlConnection they
 * are handed in their finally block, so a caller needs an open connection for each such call.
 * Signing runs through fnUpdateSignatoriesandNextSignatoryFromOwnerService, which in one
 * transaction rewrites earlier signatories' rows and then seeds the next sequential signatory's
 * row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using MySql.Data.MySqlClient;
using KHelperFunctions;
using System.Reflection;
using KSecure;
namespace KHelperFunctions
{
    /// <summary>
    /// Holds no fields. All state lives in the metadata files, the dds_documents rows and the out
    /// parameters of its static methods, so calls share nothing in memory and can be made in any
    /// order as long as the stored data they expect exists.
    /// </summary>
    public class SecureSignFunctions
    {
        /// <summary>
        /// Returns the decrypted XML text of the owner's Created/metadata.xml, which holds one
        /// metadata element per document that owner created. A missing file or a failed decryption
        /// sets strError instead of throwing; for a missing file the returned text is empty. Any
        /// other exception is logged and rethrown unchanged.
        /// </summary>
        public static string fnListAllDocumentsCreated(string strIndividualFolderPath, string strLoginID, out string strError)
        {
            strError = string.Empty;
            string strmetaDataContent = string.Empty;
            try
            {
                // The path is built from strLoginID exactly as passed. fnSaveDocumentMetaData
                // lowercases the login before building the same path, so callers should pass the
                // login in lowercase to reach the file that method created.
                string metadatafilepath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");
                if (System.IO.File.Exists(metadatafilepath))
                {
                    // Empty-bodied loop: it keeps calling CheckIfFileIsBeingUsed, which attempts
                    // an exclusive open, until that open succeeds. There is no sleep between
                    // attempts and no retry limit, so the thread polls continuously for as long as
                    // another handle holds the file.
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(metadatafilepath));
                    string metadatacontent = System.IO.File.ReadAllText(metadatafilepath);
                    // Decrypt reports success through its return value. On failure strError is set
                    // and the method returns whatever Decrypt placed in strmetaDataContent, so
                    // callers should test strError rather than the returned text.
                    if (!KSecure.SymmIOS.Decrypt(metadatacontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to decrypt the file: " + metadatafilepath;
                    }
                }
                else
                {
                    strError = "Can not list the documents , file: " + metadatafilepath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the class name and the current method signature,
                // then rethrown with a bare throw so the caller keeps the original stack trace.
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return strmetaDataContent;
        }

        /// <summary>
        /// Reports whether dds_documents holds at least one row for strLoginID, compared ignoring
        /// case. Rows are not filtered by hassigned or status, so an already signed document also
        /// makes the result true. The method opens and closes its own connection. Any exception is
        /// logged and the method returns false, which callers cannot tell apart from having no
        /// rows.
        /// </summary>
        public static bool fnIsAnyDocumentPresentForSign(string strLoginID)
        {
            MySqlDataReader dr = null;
            string strsql = "";
            MySqlConnection connect = null;

            string strImportant = string.Empty;
            bool flag = false;
            try
            {
                if (connect == null)
                {
                    // The connection string is read from configuration by name and a new
                    // connection is opened here rather than taken from the caller, so this method
                    // owns that connection and closes it in finally.
                    connect = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendds"));
                    connect.Open();
                }
                // Lower() on both sides makes the email match case-insensitive regardless of
                // column collation. The metadata value itself is never examined; only whether a
                // row comes back matters.
                strsql = "SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id)";

                if (connect != null && connect.State == System.Data.ConnectionState.Open)
                {
                    MySqlCommand cmd = new MySqlCommand(strsql, connect);
                    // The login is bound as a parameter, so quotes or other special characters in
                    // it are sent as data and are not spliced into the SQL text.
                    cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;

                    dr = cmd.ExecuteReader();
                    strImportant = string.Empty;
                    // One successful Read is enough to answer true; no further rows are fetched.
                    if (dr.Read())
                    {
                        flag = true;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                // The reader is closed before the connection so the connection's single
                // active-reader slot is released first. Both locals are cleared even when the
                // query threw.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connect != null)
                {
                    connect.Close();
                    connect = null;
                }
            }
            return flag;

        }
        /// <summary>
        /// Turns decrypted metadata XML (root securedocument, one metadata child per document) into
        /// SecureSignDocument objects, filtered by type. Type 1 keeps documents whose lid equals
        /// strLoginID, type 2 keeps documents the login has not signed yet, and type 3 keeps
        /// documents the login has already signed. With a non-empty referenceNo, the scan stops at
        /// the first element that matches the reference and passes the type rule. With an empty
        /// referenceNo, every element passing the type rule is returned. Parse errors are logged
        /// and rethrown, and the partial list is discarded.
        /// </summary>
        public static List<KHelperFunctions.SecureSignDocument> fnGetListofSecureDocumentsfromXML(string securesigndocumentData, string strLoginID, string referenceNo, int type)
        {
            List<KHelperFunctions.SecureSignDocument> listdocument = new List<KHelperFunctions.SecureSignDocument>();
            try
            {
                XmlDocument xdocsign = new XmlDocument();
                // LoadXml throws XmlException for malformed or empty input. That exception reaches
                // the outer catch and is rethrown to the caller.
                xdocsign.LoadXml(securesigndocumentData);

                // Absolute XPath: metadata elements are only found directly under a root named
                // securedocument. Any other root yields an empty list rather than an error.
                XmlNodeList metadataNodes = xdocsign.SelectNodes("/securedocument/metadata");

                if (metadataNodes.Count > 0)
                {
                    for (int k = 0; k < metadataNodes.Count; k++)
                    {
                        XmlNode metadataNodeList = metadataNodes.Item(k);
                        // A metadata element without a lid child is skipped entirely, whatever the
                        // requested type.
                        if (metadataNodeList.SelectSingleNode("lid") != null)
                        {
                            bool flag = false;
                            string strId = metadataNodeList.SelectSingleNode("lid").InnerText;

                            //only for created
                            if (type == 1)
                            {
                                // For type 1 the owner check is an ordinal compare that ignores
                                // case, so a lid of 'User@X' matches a login of 'user@x'.
                                if (string.Compare(strId, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    flag = true;
                                }
                            }

                            //only for signature
                            if (type == 2 || type == 3)
                            {
                                // Types 2 and 3 accept the element here regardless of owner;
                                // whether the login has signed is decided later from
                                // bHasAlreadySigned. Any other type value, such as 0 or 4, leaves
                                // flag false, so no element is returned at all.
                                flag = true;
                            }


                            if (flag)
                            {
                                KHelperFunctions.SecureSignDocument sd = new KHelperFunctions.SecureSignDocument();


                                string docName = string.Empty;

                                // The element indexer returns the first child element with that
                                // name, or null. Each optional field below therefore defaults to
                                // an empty string when its element is absent, and empty strings
                                // are not copied onto sd later, so sd keeps its own defaults for
                                // them.
                                if (metadataNodeList["docname"] != null)
                                {
                                    docName = metadataNodeList["docname"].InnerText;
                                }


                                string docextension = string.Empty;
                                if (metadataNodeList["docext"] != null)
                                {
                                    docextension = metadataNodeList["docext"].InnerText;
                                }



                                string docreference = string.Empty;
                                if (metadataNodeList["docreference"] != null)
                                {
                                    docreference = metadataNodeList["docreference"].InnerText;
                                }


                                string docsubject = string.Empty;
                                if (metadataNodeList["docsubject"] != null)
                                {
                                    docsubject = metadataNodeList["docsubject"].InnerText;
                                }


                                string docfilename = string.Empty;
                                if (metadataNodeList["docfilename"] != null)
                                {
                                    docfilename = metadataNodeList["docfilename"].InnerText;
                                }



                                string docpath = string.Empty;
                                if (metadataNodeList["docpath"] != null)
                                {
                                    docpath = metadataNodeList["docpath"].InnerText;
                                }




                                string signtype = string.Empty;
                                if (metadataNodeList["signtype"] != null)
                                {
                                    signtype = metadataNodeList["signtype"].InnerText;
                                }



                                string docstatus = string.Empty;
                                if (metadataNodeList["docstatus"] != null)
                                {
                                    docstatus = metadataNodeList["docstatus"].InnerText;
                                }




                                string docowner = string.Empty;
                                if (metadataNodeList["docowner"] != null)
                                {
                                    docowner = metadataNodeList["docowner"].InnerText;
                                }



                                string docexpiry = string.Empty;
                                if (metadataNodeList["docexpiry"] != null)
                                {
                                    docexpiry = metadataNodeList["docexpiry"].InnerText;
                                }




                                string docexpiryfromdate = string.Empty;
                                if (metadataNodeList["docexpiryfromdate"] != null)
                                {
                                    docexpiryfromdate = metadataNodeList["docexpiryfromdate"].InnerText;
                                }


                                string allowexpiry = string.Empty;
                                if (metadataNodeList["allowexpiry"] != null)
                                {
                                    allowexpiry = metadataNodeList["allowexpiry"].InnerText;
                                }


                                string creationdate = string.Empty;
                                if (metadataNodeList["creationdate"] != null)
                                {
                                    creationdate = metadataNodeList["creationdate"].InnerText;
                                }


                                string ownermanagerurl = string.Empty;
                                if (metadataNodeList["ownermanagerurl"] != null)
                                {
                                    ownermanagerurl = metadataNodeList["ownermanagerurl"].InnerText;
                                }

                                string showconsentforeverydoc = string.Empty;
                                bool sshowconsentforeverydoc = false;
                                string strconsenttext = string.Empty;
                                // The consent flag and text are set on sd only when the
                                // showconsentforeverydoc element exists; otherwise sd keeps its
                                // default values for both.
                                if (metadataNodeList["showconsentforeverydoc"] != null)
                                {
                                    showconsentforeverydoc = metadataNodeList["showconsentforeverydoc"].InnerText;
                                    try
                                    {
                                        // Convert.ToBoolean accepts only 'true' or 'false' in any
                                        // letter case, with surrounding whitespace allowed. A
                                        // value such as 'yes' or '1' throws FormatException, which
                                        // the empty catch swallows, so the flag stays false.
                                        sshowconsentforeverydoc = Convert.ToBoolean(showconsentforeverydoc);
                                        if (sshowconsentforeverydoc)
                                        {
                                            // consenttext is only read when the consent flag
                                            // parsed as true, so a document that carries text but
                                            // has the flag false gets an empty consentText.
                                            if (metadataNodeList["consenttext"] != null)
                                            {
                                                strconsenttext = metadataNodeList["consenttext"].InnerText;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                    sd.showConsentForEveryDoc = sshowconsentforeverydoc;
                                    sd.consentText = strconsenttext;
                                }

                                string continuesequenceonreject = string.Empty;
                                bool scontinuesequenceonreject = false;
                                if (metadataNodeList["continuesequenceonreject"] != null)
                                {
                                    continuesequenceonreject = metadataNodeList["continuesequenceonreject"].InnerText;
                                    try
                                    {
                                        // Same parsing rule as the consent flag: anything other
                                        // than a true/false string silently yields false, meaning
                                        // the sequence does not continue after a reject.
                                        scontinuesequenceonreject = Convert.ToBoolean(continuesequenceonreject);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                    sd.continueSequenceOnReject = scontinuesequenceonreject;
                                }

                                string templateused = string.Empty;
                                if (metadataNodeList["templateused"] != null)
                                {
                                    templateused = metadataNodeList["templateused"].InnerText;
                                }

                                string metadatainfo = string.Empty;
                                if (metadataNodeList["metadatainfo"] != null)
                                {
                                    metadatainfo = metadataNodeList["metadatainfo"].InnerText;
                                }

                                string supportingdocinfo = string.Empty;
                                if (metadataNodeList["supportingdocument"] != null)
                                {
                                    supportingdocinfo = metadataNodeList["supportingdocument"].InnerText;
                                }

                                string allowsupportingdocdownload = string.Empty;
                                bool sallowsupportingdocdownload = false;
                                if (metadataNodeList["allowsupportingdocdownload"] != null)
                                {
                                    allowsupportingdocdownload = metadataNodeList["allowsupportingdocdownload"].InnerText;
                                    try
                                    {
                                        // Parsed the same way; an unrecognised value leaves
                                        // supporting-document download disabled.
                                        sallowsupportingdocdownload = Convert.ToBoolean(allowsupportingdocdownload);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                    sd.allowSupportingDocDownload = sallowsupportingdocdownload;
                                }




                                //custom field
                                XmlNode xmlCustomFieldNode = null;
                                // Document-level custom fields, keyed by element name.
                                // Dictionary.Add throws ArgumentException on a repeated key, so
                                // two children with the same tag under customfield abort the whole
                                // parse through the outer catch and rethrow.
                                Dictionary<string, string> customFields = new Dictionary<string, string>();
                                if (metadataNodeList.SelectSingleNode("customfield") != null)
                                {
                                    xmlCustomFieldNode = metadataNodeList.SelectSingleNode("customfield");
                                }
                                if (xmlCustomFieldNode != null)
                                {
                                    foreach (XmlNode fnode in xmlCustomFieldNode.ChildNodes)
                                    {
                                        // Each child element contributes its tag name and its full
                                        // inner text; any nested markup inside a child is
                                        // flattened to plain text.
                                        customFields.Add(fnode.Name, fnode.InnerText);
                                    }
                                }


                                //only signatories,need to loop through list
                                XmlNode xmlSignatoriesNode = null;

                                // signatories is treated as required. If the element is missing,
                                // SelectSingleNode returns null and the next line throws
                                // NullReferenceException, which is logged and rethrown, failing
                                // the whole list.
                                xmlSignatoriesNode = metadataNodeList.SelectSingleNode("signatories");
                                XmlNodeList signatoryNodes = null;

                                signatoryNodes = xmlSignatoriesNode.SelectNodes("signatoryinfo");

                                // customfields is only assigned when at least one field was read,
                                // so sd.customfields keeps its default when the document has none.
                                if (customFields != null && customFields.Count > 0)
                                {
                                    sd.customfields = new Dictionary<string, string>();
                                    sd.customfields = customFields;
                                }

                                if (!string.IsNullOrEmpty(templateused))
                                {
                                    sd.templateUsed = templateused;
                                }

                                if (!string.IsNullOrEmpty(ownermanagerurl))
                                {
                                    sd.ownermanagerurl = ownermanagerurl;
                                }


                                // docname feeds document_message, not a file name; the file name
                                // comes from docfilename further down.
                                if (!string.IsNullOrEmpty(docName))
                                {
                                    sd.document_message = docName;
                                }


                                if (!string.IsNullOrEmpty(docreference))
                                {
                                    sd.document_Reference = docreference;
                                }


                                if (!string.IsNullOrEmpty(docsubject))
                                {
                                    sd.document_subject = docsubject;
                                }


                                if (!string.IsNullOrEmpty(docfilename))
                                {
                                    sd.document_file_name = docfilename;
                                }



                                if (!string.IsNullOrEmpty(docextension))
                                {
                                    sd.document_file_extension = docextension;
                                }



                                if (!string.IsNullOrEmpty(docpath))
                                {
                                    sd.document_path = docpath;
                                }



                                if (!string.IsNullOrEmpty(signtype))
                                {
                                    sd.sign_method = signtype;
                                }


                                if (!string.IsNullOrEmpty(docstatus))
                                {
                                    sd.document_status = docstatus;
                                }



                                if (!string.IsNullOrEmpty(docowner))
                                {
                                    sd.document_owner = docowner;
                                }



                                if (!string.IsNullOrEmpty(docexpiry))
                                {
                                    // Dates are parsed with the invariant culture, so a stored
                                    // value in a form such as 'yyyy-MM-dd HH:mm:ss' is read the
                                    // same way on any server. An unparseable value throws
                                    // FormatException and, through the outer rethrow, fails the
                                    // whole call, not just this document.
                                    sd.expiry_date = Convert.ToDateTime(docexpiry, CultureInfo.InvariantCulture);
                                }


                                if (!string.IsNullOrEmpty(docexpiryfromdate))
                                {
                                    sd.from_expiry_date = Convert.ToDateTime(docexpiryfromdate, CultureInfo.InvariantCulture);
                                }


                                if (!string.IsNullOrEmpty(creationdate))
                                {
                                    sd.CreationDate = Convert.ToDateTime(creationdate, CultureInfo.InvariantCulture);
                                }



                                // allowexpiry is kept as its raw string and is not converted to a
                                // boolean here.
                                if (!string.IsNullOrEmpty(allowexpiry))
                                {
                                    sd.allow_Expiry = allowexpiry;
                                }


                                if (!string.IsNullOrEmpty(metadatainfo))
                                {
                                    sd.strMetadataInfo = metadatainfo;
                                }

                                if (!string.IsNullOrEmpty(supportingdocinfo))
                                {
                                    sd.strSupportingDocument = supportingdocinfo;
                                }


                                // Becomes true when any signatoryinfo whose signatoryname equals
                                // the login (ignoring case) has hassigned equal to 'Yes' (ignoring
                                // case). It drives the type 2 and type 3 filters after the
                                // signatory loop.
                                bool bHasAlreadySigned = false;
                                // With no signatoryinfo children, lstSignatoryInfo is left unset
                                // rather than set to an empty list, so consumers should expect
                                // null in that case.
                                if (signatoryNodes.Count > 0)
                                {
                                    sd.lstSignatoryInfo = new List<SignatoryInfo>();
                                    for (int i = 0; i < signatoryNodes.Count; i++)
                                    {
                                        XmlNode signatory = signatoryNodes.Item(i);
                                        string strSign = string.Empty;
                                        string strSignName = string.Empty;
                                        string strSigned = string.Empty;
                                        // Defaults are chosen so that missing elements read as
                                        // neutral values: a missing hasdeclined means not
                                        // declined, and a missing notificationremindercount means
                                        // zero.
                                        string strHasDeclined = "false";
                                        string strDeclineReason = string.Empty;
                                        string strSignDateTime = string.Empty;
                                        string strSignatoryOrderNotification = "0";
                                        string strSignatoryOrder = string.Empty;
                                        string strConsentStatus = string.Empty;
                                        string strAcceptURL = string.Empty;
                                        string stradded_as_reviewer_only = string.Empty;
                                        string strUseThisName = string.Empty;
                                        string strsignatorydesignation = string.Empty;
                                        bool added_as_reviewer_only = false;
                                        bool bUseThisName = false;



                                        Dictionary<string, string> fields = new Dictionary<string, string>();
                                        SignatoryInfo sInfo = new SignatoryInfo();
                                        if (signatory != null)
                                        {
                                            if (signatory["signatoryname"] != null)
                                            {
                                                strSign = signatory["signatoryname"].InnerText;
                                            }

                                            if (signatory["signatorydisplayname"] != null)
                                            {
                                                strSignName = signatory["signatorydisplayname"].InnerText;
                                            }

                                            if (signatory["hassigned"] != null)
                                            {
                                                strSigned = signatory["hassigned"].InnerText;
                                            }
                                            // Evaluated as each signatory is read, so the flag is
                                            // already final when the type filter runs after the
                                            // loop.
                                            if (strSigned.Equals("Yes", StringComparison.OrdinalIgnoreCase) && strSign.Equals(strLoginID, StringComparison.OrdinalIgnoreCase))
                                            {
                                                bHasAlreadySigned = true;
                                            }

                                            if (signatory["hasdeclined"] != null)
                                            {
                                                strHasDeclined = signatory["hasdeclined"].InnerText;
                                            }

                                            if (signatory["declinedreason"] != null)
                                            {
                                                strDeclineReason = signatory["declinedreason"].InnerText;
                                            }

                                            if (signatory["signdatetime"] != null)
                                            {
                                                string signdatetime = signatory["signdatetime"].InnerText;
                                                if (!string.IsNullOrWhiteSpace(signdatetime))
                                                {
                                                    // The stored time is parsed with the invariant
                                                    // culture and then rendered again with
                                                    // DateTime.ToString(), which uses the current thread
                                                    // culture. The text format of SignDateTime therefore
                                                    // depends on the server's culture settings.
                                                    strSignDateTime = Convert.ToDateTime(signdatetime, CultureInfo.InvariantCulture).ToString();
                                                }
                                            }
                                            if (signatory["notificationremindercount"] != null)
                                            {
                                                strSignatoryOrderNotification = signatory["notificationremindercount"].InnerText;
                                            }
                                            if (signatory["signatoryorder"] != null)
                                            {
                                                strSignatoryOrder = signatory["signatoryorder"].InnerText;
                                            }

                                            if (signatory["consentstatus"] != null)
                                            {
                                                strConsentStatus = signatory["consentstatus"].InnerText;
                                            }

                                            if (signatory["accepturl"] != null)
                                            {
                                                strAcceptURL = signatory["accepturl"].InnerText;
                                            }

                                            //custom field
                                            sInfo.customFields = new Dictionary<string, string>();
                                            XmlNode fieldnode = null;
                                            // sInfo.customFields was created for each signatory
                                            // read, even one without a customfield element, so
                                            // consumers can read it without a null check; the
                                            // children found here fill it.
                                            if (signatory.SelectSingleNode("customfield") != null)
                                            {
                                                fieldnode = signatory.SelectSingleNode("customfield");
                                            }
                                            if (fieldnode != null)
                                            {
                                                foreach (XmlNode fnode in fieldnode.ChildNodes)
                                                {
                                                    // As with document-level fields, a repeated child
                                                    // tag throws on Add and fails the whole parse.
                                                    sInfo.customFields.Add(fnode.Name, fnode.InnerText);
                                                }
                                            }


                                            if (signatory["addedasreviewer"] != null)
                                            {
                                                stradded_as_reviewer_only = signatory["addedasreviewer"].InnerText;
                                            }

                                            if (!string.IsNullOrEmpty(stradded_as_reviewer_only))
                                            {
                                                // TryParse is used here, unlike the document-level
                                                // flags. An unparseable value simply leaves
                                                // added_as_reviewer_only false without raising an
                                                // exception.
                                                Boolean.TryParse(stradded_as_reviewer_only, out added_as_reviewer_only);
                                            }

                                            if (signatory["usethisname"] != null)
                                            {
                                                strUseThisName = signatory["usethisname"].InnerText;
                                            }

                                            if (!string.IsNullOrEmpty(strUseThisName))
                                            {
                                                Boolean.TryParse(strUseThisName, out bUseThisName);
                                            }

                                            if (signatory["signatorydesignation"] != null)
                                            {
                                                strsignatorydesignation = signatory["signatorydesignation"].InnerText;
                                            }
                                        }

                                        sInfo.SignatoryEmail = strSign;
                                        sInfo.SignatoryName = strSignName;
                                        sInfo.SignStatus = strSigned;
                                        // signatoryorder is effectively required. Convert.ToInt16
                                        // of the empty default throws FormatException, and a value
                                        // above 32767 throws OverflowException; either one fails
                                        // the whole call through the outer rethrow.
                                        sInfo.SignatoryOrderforNotification = Convert.ToInt16(strSignatoryOrder);
                                        // Only the text 'false' in any case means not declined.
                                        // 'False' gives HasDeclined false, while an empty element,
                                        // 'no' or 'True' all give true.
                                        sInfo.HasDeclined = (!strHasDeclined.Equals("false", StringComparison.InvariantCultureIgnoreCase));
                                        sInfo.DeclineReason = strDeclineReason;
                                        sInfo.SignDateTime = strSignDateTime;
                                        // The reminder count goes through the same Int16
                                        // conversion, so a non-numeric value fails the call; the
                                        // default '0' yields zero.
                                        sInfo.NotificationReminderCount = Convert.ToInt16(strSignatoryOrderNotification);

                                        sInfo.consentstatus = strConsentStatus;
                                        sInfo.strAcceptUrl = strAcceptURL;
                                        sInfo.addedasreviewer = added_as_reviewer_only;
                                        sInfo.strDesignation = strsignatorydesignation;
                                        sInfo.bUseThisName = bUseThisName;

                                        sd.lstSignatoryInfo.Add(sInfo);
                                    }

                                }

                                // With a reference number, the first metadata element that both
                                // matches it and passes the type rule is added, and break ends the
                                // outer loop. Example: for type 3, if the login has not signed the
                                // matching element, it is not added and the scan continues, so a
                                // later element with the same reference could still be returned.
                                if (!string.IsNullOrEmpty(referenceNo) && String.Compare(docreference, referenceNo, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // Type 2 wants documents the login has not signed yet.
                                    if (type == 2 && !bHasAlreadySigned)
                                    {
                                        listdocument.Add(sd);
                                        break;
                                    }
                                    else if (type == 3)
                                    {
                                        // Type 3 wants documents the login has signed; otherwise
                                        // the scan goes on to later elements.
                                        if (bHasAlreadySigned)
                                        {
                                            listdocument.Add(sd);
                                            break;
                                        }

                                    }
                                    else if (type == 1)
                                    {
                                        listdocument.Add(sd);
                                        break;
                                    }

                                }
                                else if (string.IsNullOrEmpty(referenceNo))
                                {
                                    if (type == 2 && !bHasAlreadySigned)
                                    {
                                        listdocument.Add(sd);
                                    }
                                    else if (type == 3 && bHasAlreadySigned == true)
                                    {
                                        listdocument.Add(sd);
                                    }
                                    else if (type == 1)
                                    {
                                        listdocument.Add(sd);
                                    }
                                }

                                // sd is a reference already placed in the list, so setting
                                // customfields after Add still changes the listed object.
                                if (customFields.Count > 0)
                                {
                                    sd.customfields = customFields;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, the exception is rethrown, so the caller gets no partial list.
                KHelper.fnCaptureExceptionToLogs("SucureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return listdocument;
        }

        /// <summary>
        /// Looks up the corporate id for an email and returns -1 when no row is found or the query
        /// fails. Addresses ending with a fixed internal admin no-email suffix carry the id in
        /// their own text, so no query is made for them.
        /// </summary>
        internal static long fnGetCorporateUserIDFromEmail(string strEmail)
        {
            long corporate_id = -1;
            if (strEmail.Contains("_admin_no_email@quatefen.com"))
            {
                // The id is the text before the first underscore. Example: an address starting
                // '42_' followed by the suffix gives IndexOf('_') = 2 and Substring(0, 2) = '42',
                // so 42 is returned. This branch is outside the try block, so a non-numeric prefix
                // throws FormatException to the caller.
                int idx = strEmail.IndexOf("_");
                corporate_id = Convert.ToInt64(strEmail.Substring(0, idx));
            }
            else
            {
                try
                {
                    // The using blocks dispose the connection, command and reader in reverse
                    // order, even when a step throws.
                    using (MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                    {
                        connection.Open();
                        // Unlike the dds_documents queries, this compares email without Lower(),
                        // so letter-case matching depends on the column's collation.
                        using (MySqlCommand cmd = new MySqlCommand("SELECT corporate_id FROM keysdata WHERE email=@email", connection))
                        {
                            cmd.Parameters.AddWithValue("@email", strEmail);
                            using (MySqlDataReader dr = cmd.ExecuteReader())
                            {
                                if (dr.Read())
                                {
                                    // The value is converted through its string form. A NULL
                                    // column gives an empty string, so Convert.ToInt64 throws, the
                                    // catch logs it, and -1 is returned.
                                    corporate_id = Convert.ToInt64(dr["corporate_id"].ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Query failures are logged and swallowed, so they reach the caller as -1
                    // rather than as an exception.
                    KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                }
            }

            return corporate_id;
        }

        /// <summary>
        /// Returns the login's unsigned metadata for docRefNo wrapped as
        /// &lt;securedocument&gt;&lt;metadata&gt;…&lt;/metadata&gt;&lt;/securedocument&gt;, or an
        /// empty string with strError set. It refuses when a signed row exists, when no unsigned
        /// row exists, when decryption fails, or when the status is recalled, deleted, terminated
        /// or paused. The passed connection must be open and is closed in finally.
        /// </summary>
        public static string fnValidateAndGetDocumentForSigning(string strLoginID, string docRefNo, out string strError, MySqlConnection connection)
        {
            MySqlDataReader dr = null;

            strError = string.Empty;
            // flag records whether the result is usable. Each refusal below clears it, which makes
            // the final step return an empty string.
            bool flag = true;

            // Opened here and closed only at the end if flag is still true. With an empty docRefNo
            // no query runs, flag stays true, and the method returns
            // '<securedocument></securedocument>' with no error.
            string strMasterXmlDoc = "<securedocument>";
            try
            {
                if (!string.IsNullOrEmpty(docRefNo))
                {
                    // First query: a row for this email and reference whose hassigned column,
                    // lowercased, equals 'yes'. Finding one means the login already signed, so the
                    // document is refused.
                    MySqlCommand cmdCheck = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(hassigned)=@hassigned && Lower(docrefid)=Lower(@docrefid)", connection);
                    cmdCheck.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                    cmdCheck.Parameters.Add("@hassigned", MySqlDbType.VarChar).Value = "yes";
                    // docRefNo is lowercased here and Lower() is also applied in SQL; either one
                    // alone would give the case-insensitive match.
                    cmdCheck.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = docRefNo.ToLower();
                    // Assigning the reader inside using disposes it at the end of the block,
                    // before the next command runs on the same connection.
                    using (dr = cmdCheck.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            flag = false;
                            strError = "Document is already signed";
                        }
                    }
                    if (flag)
                    {

                        string strmetaDataContent = string.Empty;

                        // Second query: the unsigned row for the same email and reference. Only
                        // its first row is read.
                        MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(hassigned)=@hassigned && Lower(docrefid)=Lower(@docrefid)", connection);
                        cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                        cmd.Parameters.Add("@hassigned", MySqlDbType.VarChar).Value = "no";
                        cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = docRefNo.ToLower();
                        using (dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // The metadata column is cast to byte[] and decoded as UTF-8 to
                                // get the encrypted text. A NULL column makes the cast throw,
                                // which ends in the generic internal error below.
                                if (!KSecure.SymmIOS.Decrypt(Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString(), KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                                {
                                    flag = false;
                                    // The error is built from message parts through
                                    // fnGetMessageJson, with the decrypted output appended as a
                                    // separate part.
                                    strError = KHelper.fnGetMessageJson(new MultilingualMessage[] {
                                        new MultilingualMessage("Unable to decrypt the file: ",true),
                                        new MultilingualMessage(strmetaDataContent,false)
                                    });
                                }
                            }
                            else
                            {
                                flag = false;
                                // Reached when no unsigned row exists for this email and
                                // reference, for example after the owner removed it.
                                strError = "No document present for signing. Owner may have deleted the document.";
                            }
                        }

                        if (flag)
                        {
                            XmlDocument xdoc = new XmlDocument();
                            xdoc.LoadXml(strmetaDataContent);
                            // Only the first metadata element of the row is inspected; each row is
                            // expected to hold a single document.
                            XmlNode nodeMetaData = xdoc.SelectSingleNode("/securedocument/metadata");
                            if (nodeMetaData != null)
                            {
                                // A present but different docreference sets no error and leaves
                                // flag true, so the caller gets an empty
                                // '<securedocument></securedocument>' with no message. Only a
                                // missing docreference element is reported as an error.
                                if (nodeMetaData["docreference"] != null)
                                {
                                    if (nodeMetaData["docreference"].InnerText.Equals(docRefNo, StringComparison.OrdinalIgnoreCase))
                                    {
                                        string docStatus = nodeMetaData["docstatus"].InnerText;
                                        // Four statuses block signing, compared ignoring case:
                                        // recalled, deleted, terminated and paused. Any other
                                        // status, for instance 'In Progress', passes. A missing
                                        // docstatus element makes the line above throw, which the
                                        // catch reports as the internal error.
                                        if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase)
                                            && !docStatus.Equals("terminated", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("paused", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // DONT MODIFY Contents of the metadata as hash needs to be maintained for doc
                                            strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                        }
                                        else
                                        {
                                            // The status text is inserted as its own message part
                                            // between fixed parts, giving for example 'Document is
                                            // ' + 'Paused' + ' by the owner'.
                                            strError = KHelper.fnGetMessageJson(new MultilingualMessage[] {
                                                new MultilingualMessage("Document is ",true),
                                                new MultilingualMessage(docStatus,false),
                                                new MultilingualMessage(" by the owner",true)
                                            });
                                            flag = false;
                                        }
                                    }
                                }
                                else
                                {
                                    strError = "Unable to get the document for signing";
                                    flag = false;
                                }
                            }
                            else
                            {
                                strError = "No document present for signing";
                                flag = false;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception, including an XML parse error, is logged and reported with one
                // generic message; nothing is rethrown.
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = "Internal error occured while getting document for signing";
                flag = false;
            }
            finally
            {
                // Runs on every path. The reader is closed first, then the caller's connection.
                // Assigning null only clears the local parameter, so the caller's variable still
                // references the now closed connection.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            // Success closes the root tag. A cleared flag discards the partial string so callers
            // can test for an empty result.
            if (flag)
            {
                strMasterXmlDoc = strMasterXmlDoc + "</securedocument>";
            }
            else
            {
                strMasterXmlDoc = string.Empty;
            }
            return strMasterXmlDoc;

        }

        /// <summary>
        /// Collects metadata from the login's rows into one '&lt;securedocument&gt;' string.
        /// docRefNo narrows the result to one document, strHasSigned filters the hassigned column,
        /// and the status filter then depends on strHasSigned. Decryption failures set strError
        /// without stopping the scan. Other exceptions are logged and rethrown, and the passed
        /// connection is closed in finally.
        /// </summary>
        public static string fnListAllDocumentsNeedToSign(string strLoginID, string docRefNo, out string strError, MySqlConnection connection, string strHasSigned)
        {
            MySqlDataReader dr = null;
            strError = string.Empty;
            string strMasterXmlDoc = "<securedocument>";
            try
            {
                // Four query shapes: with or without a reference, each with or without a hassigned
                // filter. All of them compare through Lower(), so letter case in the inputs does
                // not matter.
                if (!string.IsNullOrEmpty(docRefNo))
                {
                    if (!string.IsNullOrEmpty(strHasSigned))
                    {
                        MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(hassigned)=Lower(@hassigned) && Lower(docrefid)=Lower(@docrefid)", connection);
                        cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                        cmd.Parameters.Add("@hassigned", MySqlDbType.VarChar).Value = strHasSigned.ToLower();
                        cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = docRefNo.ToLower();
                        dr = cmd.ExecuteReader();
                    }
                    else
                    {
                        MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                        cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                        cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = docRefNo.ToLower();
                        dr = cmd.ExecuteReader();
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(strHasSigned))
                    {
                        MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(hassigned)=Lower(@hassigned)", connection);
                        cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                        cmd.Parameters.Add("@hassigned", MySqlDbType.VarChar).Value = strHasSigned.ToLower();
                        dr = cmd.ExecuteReader();
                    }
                    else
                    {
                        MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id)", connection);
                        cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                        dr = cmd.ExecuteReader();
                    }

                }
                string strmetaDataContent = string.Empty;
                // Rows are processed in the order MySQL returns them. With a reference, the loop
                // stops at the first row whose metadata passes the status rule.
                while (dr.Read())
                {
                    // A failed decryption sets strError and moves on to the next row. strError
                    // ends up holding only the last such failure, and rows that did decrypt are
                    // still returned.
                    if (!KSecure.SymmIOS.Decrypt(Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString(), KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = KHelper.fnGetMessageJson(new MultilingualMessage[] {
                                        new MultilingualMessage("Unable to decrypt the file: ",true),
                                        new MultilingualMessage(strmetaDataContent,false)
                                    });
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        // A decrypted value that is not well-formed XML throws here. The exception
                        // is logged and rethrown, discarding the rows gathered so far.
                        xdoc.LoadXml(strmetaDataContent);
                        XmlNode nodeMetaData = xdoc.SelectSingleNode("/securedocument/metadata");
                        if (nodeMetaData != null)
                        {
                            if (!string.IsNullOrEmpty(docRefNo))
                            {
                                // The XML reference is checked again against docRefNo, ignoring
                                // case, and a row whose XML reference differs is skipped. For a
                                // matching element, docstatus must exist: its absence throws, and
                                // the exception is rethrown.
                                if (nodeMetaData["docreference"] != null && nodeMetaData["docreference"].InnerText.Equals(docRefNo, StringComparison.OrdinalIgnoreCase))
                                {
                                    // DONT MODIFY Contents of the metadata as hash needs to be maintained for doc

                                    string docStatus = nodeMetaData["docstatus"].InnerText;
                                    if (!string.IsNullOrEmpty(strHasSigned))
                                    {
                                        // The status rule depends on the hassigned filter. 'yes'
                                        // excludes only recalled and deleted, so signed copies of
                                        // terminated or paused documents stay visible. Any other
                                        // non-empty value, such as 'no', also excludes terminated
                                        // and paused. An empty filter excludes only recalled and
                                        // deleted. Example: filter 'no' with status 'Paused' is
                                        // skipped, while filter 'yes' with 'Paused' is returned.
                                        if (strHasSigned.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // InnerXml is copied into new metadata tags without
                                                // changes to the child markup, as the existing
                                                // comment requires. The break ends the scan after
                                                // the first accepted row.
                                                strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.InvariantCultureIgnoreCase)
                                             && !docStatus.Equals("terminated", StringComparison.InvariantCultureIgnoreCase) && !docStatus.Equals("paused", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase))
                                        {
                                            strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a reference, a row whose metadata lacks docstatus is
                                // skipped rather than failing, unlike the reference path.
                                if (nodeMetaData["docstatus"] != null)
                                {
                                    string docStatus = nodeMetaData["docstatus"].InnerText;
                                    // Same status rule as the reference path, but every passing
                                    // row is appended instead of stopping at the first one.
                                    if (!string.IsNullOrEmpty(strHasSigned))
                                    {
                                        if (strHasSigned.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                            }

                                        }
                                        else if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.InvariantCultureIgnoreCase)
                                            && !docStatus.Equals("terminated", StringComparison.InvariantCultureIgnoreCase) && !docStatus.Equals("paused", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                        }
                                    }
                                    else if (!docStatus.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !docStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase))
                                    {
                                        strMasterXmlDoc = strMasterXmlDoc + "<metadata>" + nodeMetaData.InnerXml + "</metadata>";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, the exception is rethrown; the finally block still closes the
                // reader and the caller's connection.
                KHelper.fnCaptureExceptionToLogs("SucureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            // The closing tag is appended on every path that does not throw, so zero matches give
            // '<securedocument></securedocument>' rather than an empty string.
            strMasterXmlDoc = strMasterXmlDoc + "</securedocument>";

            return strMasterXmlDoc;
        }

        /// <summary>
        /// Reads the whole file at the given path and returns it base64-encoded inside the reply
        /// XML built by fnGenerateReturnXML. A missing file yields a reply whose status argument is
        /// 'false', with a message instead of content. Read errors are not caught here.
        /// </summary>
        public static string get_document(string secureSignMetadataFileSignatory)
        {
            string strReturn = string.Empty;
            if (File.Exists(secureSignMetadataFileSignatory))
            {
                // ReadAllBytes loads the entire file into memory before encoding. Base64 output is
                // about four thirds of the input size, so a 3 MB file becomes about 4 MB of text.
                string strBase64content = KHelper.fnConvertToBase64(File.ReadAllBytes(secureSignMetadataFileSignatory));
                strReturn = KHelper.fnGenerateReturnXML("gwp", "true", "", strBase64content);
            }
            else
            {
                strReturn = KHelper.fnGenerateReturnXML("gwp", "false", "File does not exists.", "");
            }


            return strReturn;
        }

        /// <summary>
        /// Removes a document from the owner's Created/metadata.xml. If any signatory has already
        /// signed, the metadata element is kept with docstatus set to 'Deleted'; otherwise the
        /// element is removed. Returns true only when an element with matching docreference and lid
        /// was found and the file was rewritten. Any exception, including unparseable decryption
        /// output, yields false with a generic error.
        /// </summary>
        public static bool fnDeleteDocumentMetaData(string strIndividualFolderPath, string strLoginID, string referenceno, out string strError)
        {

            bool flag = false;
            strError = "";
            try
            {
                // The path is built from strLoginID as passed, the same way
                // fnListAllDocumentsCreated builds it.
                string metadatafilepath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");

                if (System.IO.File.Exists(metadatafilepath))
                {

                    string filecontent = System.IO.File.ReadAllText(metadatafilepath);

                    string strmetaDataContent = string.Empty;
                    // Decryption success is judged by whether LoadXml can parse the output;
                    // unparseable output throws into the catch and the method returns false.
                    KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent);

                    XmlDocument xdoc = new XmlDocument();

                    xdoc.LoadXml(strmetaDataContent);

                    XmlNodeList metadataNodes = xdoc.SelectNodes("/securedocument/metadata");
                    if (metadataNodes.Count > 0)
                    {
                        for (int k = 0; k < metadataNodes.Count; k++)
                        {
                            XmlNode metadataNodeList = metadataNodes.Item(k);
                            // Both docreference and lid must be present, and each match ignores
                            // case. Only the owner's own element for that reference qualifies, and
                            // the break below stops after the first one.
                            if (metadataNodeList["docreference"] != null && metadataNodeList["lid"] != null)
                            {
                                string strReferenceNo = metadataNodeList["docreference"].InnerText;
                                string strId = metadataNodeList["lid"].InnerText;

                                if (strReferenceNo.Equals(referenceno, StringComparison.OrdinalIgnoreCase) && strId.Equals(strLoginID, StringComparison.OrdinalIgnoreCase))
                                {
                                    //signatories
                                    XmlNode signatories = metadataNodeList.SelectSingleNode("signatories");
                                    // signatories must exist, and each signatoryinfo must have
                                    // hassigned. A missing one throws, and the method returns
                                    // false through the catch.
                                    XmlNodeList signatoryNodes = signatories.SelectNodes("signatoryinfo");

                                    // Example: three signatories where only the second has
                                    // hassigned 'Yes'. ssigned becomes true, so the element stays
                                    // in the file marked Deleted. With nobody signed, the element
                                    // disappears from the file.
                                    bool ssigned = false;

                                    if (signatoryNodes.Count > 0)
                                    {
                                        for (int i = 0; i < signatoryNodes.Count; i++)
                                        {
                                            XmlNode signatory = signatoryNodes.Item(i);
                                            string signedstatus = signatory["hassigned"].InnerText;
                                            // The first 'yes' in any case (via ToLower) is enough
                                            // to keep the document, and the loop stops there.
                                            if (signedstatus.ToLower().Equals("yes"))
                                            {
                                                ssigned = true;
                                                break;
                                            }
                                        }



                                    }



                                    // oldMasterDoc and newMasterDoc below are the same root
                                    // element, so the ReplaceChild calls put the root back where
                                    // it was. The effective edits are the RemoveChild and the
                                    // later AppendChild of the metadata element.
                                    if (ssigned)
                                    {
                                        // document already signed need to retain the document,but should block the owner to edit/pause/rcall

                                        // Get the master document
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                        // Get the master document
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                        // Remove the old Child from the master document
                                        newMasterDoc.RemoveChild(metadataNodeList);

                                        // Update the master document with removed child
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                        // Both variables reference the same docstatus element.
                                        // Setting InnerText changes it in place, and ReplaceChild
                                        // with itself leaves it where it is.
                                        XmlNode oldDocStatus = metadataNodeList.SelectSingleNode("docstatus");
                                        XmlNode newDocStatus = metadataNodeList.SelectSingleNode("docstatus");


                                        if (oldDocStatus != null)
                                        {
                                            // The element is re-appended after its status is set,
                                            // so a Deleted entry moves to the end of the root's
                                            // metadata list.
                                            newDocStatus.InnerText = "Deleted";
                                            metadataNodeList.ReplaceChild(newDocStatus, oldDocStatus);

                                            // Append the child to the master document with updated metadataNodeList
                                            newMasterDoc.AppendChild(metadataNodeList);

                                            // Update the master document with new content
                                            xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                        }
                                    }
                                    else
                                    {

                                        // Get the master document
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                        // Get the master document
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                        // Remove the old Child from the master document
                                        newMasterDoc.RemoveChild(metadataNodeList);

                                        // Update the master document with removed child
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }

                                    // Save writes plain XML to disk, and EncryptFileData is then
                                    // called on the same path. Readers such as
                                    // fnListAllDocumentsCreated decrypt the file, so these two
                                    // calls must stay together and in this order.
                                    xdoc.Save(metadatafilepath);
                                    KHelper.EncryptFileData(metadatafilepath);

                                    // Set only when a matching element was handled. A file without
                                    // a match is left untouched, and false is returned with an
                                    // empty strError.
                                    flag = true;
                                    break;

                                }

                            }
                        }
                    }
                }
                else
                {
                    strError = "Can not delete document , file: " + metadatafilepath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to delete document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            return flag;
        }


        /// <summary>
        /// Applies the owner's delete to each signatory's dds_documents row for strReferenceNo. For
        /// each comma-separated signatory it reads the row, decrypts it, then either keeps the
        /// metadata marked 'Deleted' (if anyone has signed) or removes the metadata element. It
        /// then re-encrypts and updates the row; the row itself is not deleted. The passed
        /// connection must be open and is closed in finally.
        /// </summary>
        public static bool fnDeleteSignatoryDocumnetMetadata(string strReferenceNo, out string strError, MySqlConnection connection, string strSignatoryList)
        {
            // flag reflects only the last signatory whose update ran, and strError keeps the
            // latest message. Example: for the list 'a,b', where a's row updates and b has no row,
            // the method returns true with strError 'Unable to delete document from signatory as
            // no record found'.
            bool flag = false;
            strError = "";
            MySqlDataReader dr = null;

            try
            {

                // RemoveEmptyEntries drops empty items, so 'a,,b,' gives two entries. Entries are
                // not trimmed, though: ' b' keeps its leading space and will not match a stored
                // 'b'.
                List<string> signatories = strSignatoryList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                for (int i = 0; i < signatories.Count; i++)
                {
                    string strSign = signatories[i];
                    // A MySQL connection allows one open reader at a time, so any reader left from
                    // the previous signatory is closed before the next query.
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                    cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strSign;
                    cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferenceNo.ToLower();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // The blob is copied out as text and the reader is closed immediately,
                        // freeing the connection for the UPDATE issued later in the same
                        // iteration.
                        string metadataBytes = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }

                        string strmetaDataContentDecrypted = string.Empty;

                        // Decryption success is judged by LoadXml. Unreadable output throws, and
                        // the catch returns false for the whole batch, leaving later signatories
                        // unprocessed.
                        KSecure.SymmIOS.Decrypt(metadataBytes, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);

                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContentDecrypted);

                        // Each row holds a single document, so the first metadata element is used.
                        // A row without one makes the next line throw.
                        XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");

                        if (metadataNode["docreference"] != null)
                        {
                            string strReferenceNoDecrypted = metadataNode["docreference"].InnerText;

                            // A different reference in the XML skips the update and sets strError,
                            // but the loop goes on to the next signatory.
                            if (strReferenceNoDecrypted.Equals(strReferenceNo, StringComparison.OrdinalIgnoreCase))
                            {
                                //signatories
                                XmlNode signatoriesNode = metadataNode.SelectSingleNode("signatories");
                                XmlNodeList signatoryNodes = signatoriesNode.SelectNodes("signatoryinfo");

                                bool ssigned = false;

                                // Whether anyone has signed is decided from this row's own copy of
                                // the signatory list, which can differ between rows written at
                                // different times.
                                if (signatoryNodes.Count > 0)
                                {
                                    for (int j = 0; j < signatoryNodes.Count; j++)
                                    {
                                        XmlNode signatory = signatoryNodes.Item(j);
                                        string signedstatus = signatory["hassigned"].InnerText;
                                        if (signedstatus.ToLower().Equals("yes"))
                                        {
                                            ssigned = true;
                                            break;
                                        }
                                    }



                                }



                                // Same in-place root handling as the owner-side delete: the
                                // metadata element is detached, and for a signed document it is
                                // re-appended with its status changed.
                                if (ssigned)
                                {
                                    // document already signed need to retain the document,but should block the owner to edit/pause/rcall

                                    // Get the master document
                                    XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    // Get the master document
                                    XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    // Remove the old Child from the master document
                                    newMasterDoc.RemoveChild(metadataNode);

                                    // Update the master document with removed child
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                    XmlNode oldDocStatus = metadataNode.SelectSingleNode("docstatus");
                                    XmlNode newDocStatus = metadataNode.SelectSingleNode("docstatus");

                                    if (oldDocStatus != null)
                                    {
                                        newDocStatus.InnerText = "Deleted";
                                        metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.AppendChild(metadataNode);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }
                                }
                                else
                                {

                                    // Get the master document
                                    XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    // Get the master document
                                    XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    // Remove the old Child from the master document
                                    newMasterDoc.RemoveChild(metadataNode);

                                    // Update the master document with removed child
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }



                                // The whole document, root included, is encrypted as one string
                                // and stored as UTF-8 bytes, the reverse of how it was read.
                                string strData = KSecure.SymmIOS.Encrypt(xdoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                                MySqlCommand command = new MySqlCommand();
                                command.Connection = connection;

                                // The UPDATE matches the same email and reference as the SELECT,
                                // ignoring case, and leaves the hassigned column unchanged.
                                command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";

                                MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                // The size is given as the byte length of the encrypted payload so
                                // the LongBlob parameter carries the full value.
                                MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                                MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);

                                paramId.Value = strSign;
                                // The modified time is taken in UTC, formatted 'yyyy/MM/dd
                                // HH:mm:ss', and passed as text to a DateTime parameter.
                                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                paramMetaData.Value = metadata;
                                paramDocRefId.Value = strReferenceNo;


                                command.Parameters.Add(paramId);
                                command.Parameters.Add(paramDate);
                                command.Parameters.Add(paramMetaData);
                                command.Parameters.Add(paramDocRefId);

                                // A result of 1 or more counts as success, including when
                                // duplicate rows for the same email and reference are all updated.
                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    strError = "No records updated";
                                    flag = false;
                                }

                            }
                            else
                            {
                                strError = "Unable to delete document from signatory as no document reference present in data";
                            }
                        }
                        else
                        {
                            strError = "Unable to delete document from signatory";
                        }


                    }
                    else
                    {
                        // No row for this signatory sets the message but does not change flag, so
                        // an earlier success can still make the method return true.
                        strError = "Unable to delete document from signatory as no record found";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole batch: signatories after the failing one are not
                // touched, and rows already updated stay updated because no transaction is used.
                strError = "Unable to delete document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return flag;
        }

        /// <summary>
        /// Marks the document 'Paused' in each listed signatory's dds_documents row for
        /// strReferenceNo, regardless of whether anyone signed. Rows are read, decrypted, edited,
        /// re-encrypted and updated one by one, outside any transaction. The passed connection is
        /// closed in finally. flag and strError reflect the last signatory processed, as in
        /// fnDeleteSignatoryDocumnetMetadata.
        /// </summary>
        public static bool fnPauseSignatoryDocumnetMetadata(string strReferenceNo, out string strError, MySqlConnection connection, string strSignatoryList)
        {
            bool flag = false;
            strError = "";
            MySqlDataReader dr = null;

            try
            {

                // Split on commas, dropping empty items but not trimming spaces, so the list
                // should be written as 'a,b,c'.
                List<string> signatories = strSignatoryList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                for (int i = 0; i < signatories.Count; i++)
                {
                    string strSign = signatories[i];
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    // The SELECT matches email and reference through Lower() on both sides.
                    MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                    cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strSign;
                    cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferenceNo.ToLower();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // Copy the blob and close the reader before running any further command on
                        // this connection.
                        string metadataBytes = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }

                        string strmetaDataContentDecrypted = string.Empty;

                        // An undecryptable value surfaces as a LoadXml exception, which makes the
                        // whole call return false.
                        KSecure.SymmIOS.Decrypt(metadataBytes, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);

                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContentDecrypted);

                        XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");

                        if (metadataNode["docreference"] != null)
                        {
                            string strReferenceNoDecrypted = metadataNode["docreference"].InnerText;

                            //signatories
                            XmlNode signatoriesNode = metadataNode.SelectSingleNode("signatories");
                            // The signatories element must exist or this line throws into the
                            // catch, even though pausing does not look at individual signatories.
                            XmlNodeList signatoryNodes = signatoriesNode.SelectNodes("signatoryinfo");

                            // Example: a strReferenceNo of 'REF-1' matches a stored 'ref-1'
                            // because the compare ignores case. A different reference sets a
                            // mismatch error and leaves flag false for this signatory.
                            if (strReferenceNoDecrypted.Equals(strReferenceNo, StringComparison.OrdinalIgnoreCase))
                            {
                                // Get the master document
                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                // Get the master document
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                // Remove the old Child from the master document
                                newMasterDoc.RemoveChild(metadataNode);

                                // Update the master document with removed child
                                xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                // Both variables hold the same node, so the status text is set in
                                // place.
                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("docstatus");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("docstatus");


                                if (oldDocStatus != null)
                                {
                                    // The fixed word 'Paused' is what
                                    // fnValidateAndGetDocumentForSigning and
                                    // fnListAllDocumentsNeedToSign compare against, ignoring case.
                                    newDocStatus.InnerText = "Paused";
                                    metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                    // Append the child to the master document with updated metadataNodeList
                                    newMasterDoc.AppendChild(metadataNode);

                                    // Update the master document with new content
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }




                                // Encrypt the full document back into its stored form.
                                string strData = KSecure.SymmIOS.Encrypt(xdoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                                MySqlCommand command = new MySqlCommand();
                                command.Connection = connection;

                                command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";

                                MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                                MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);

                                paramId.Value = strSign;
                                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                paramMetaData.Value = metadata;
                                paramDocRefId.Value = strReferenceNo;


                                command.Parameters.Add(paramId);
                                command.Parameters.Add(paramDate);
                                command.Parameters.Add(paramMetaData);
                                command.Parameters.Add(paramDocRefId);

                                // Succeeds when at least one row changed.
                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    strError = "Unable to pause document as no records updated";
                                    flag = false;
                                }

                            }
                            else
                            {
                                strError = "Unable to pause document as reference no does not match";
                                flag = false;
                            }
                        }
                        else
                        {
                            strError = "Unable to pause document as no reference no present.";
                            flag = false;
                        }


                    }
                    else
                    {
                        // A missing row records an error but leaves flag as it was.
                        strError = "Unable to pause document from signatory";

                    }
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to pause document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return flag;

        }

        /// <summary>
        /// Same procedure as pausing, but writes 'Terminated'. After this,
        /// fnValidateAndGetDocumentForSigning refuses the document. fnListAllDocumentsNeedToSign
        /// still lists it with the filter 'yes' or with no filter, but hides it for any other
        /// non-empty filter.
        /// </summary>
        public static bool fnTerminateSignatoryDocumnetMetadata(string strReferenceNo, out string strError, MySqlConnection connection, string strSignatoryList)
        {
            bool flag = false;
            strError = "";
            MySqlDataReader dr = null;

            try
            {

                // Comma-separated list: empty items are dropped, spaces are kept.
                List<string> signatories = strSignatoryList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                for (int i = 0; i < signatories.Count; i++)
                {
                    string strSign = signatories[i];
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    // One query per signatory; the reader from the previous iteration was closed
                    // above.
                    MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                    cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strSign;
                    cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferenceNo.ToLower();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // Read the blob, then release the reader before the UPDATE.
                        string metadataBytes = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }

                        string strmetaDataContentDecrypted = string.Empty;

                        // LoadXml below fails on undecryptable input, ending the whole call with
                        // false.
                        KSecure.SymmIOS.Decrypt(metadataBytes, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);

                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContentDecrypted);

                        XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");

                        if (metadataNode["docreference"] != null)
                        {
                            string strReferenceNoDecrypted = metadataNode["docreference"].InnerText;

                            //signatories
                            XmlNode signatoriesNode = metadataNode.SelectSingleNode("signatories");
                            XmlNodeList signatoryNodes = signatoriesNode.SelectNodes("signatoryinfo");

                            // Only a matching XML reference is rewritten; otherwise the mismatch
                            // is recorded for this signatory.
                            if (strReferenceNoDecrypted.Equals(strReferenceNo, StringComparison.OrdinalIgnoreCase))
                            {
                                // Get the master document
                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                // Get the master document
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                // Remove the old Child from the master document
                                newMasterDoc.RemoveChild(metadataNode);

                                // Update the master document with removed child
                                xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                // docstatus is edited in place through the same node held in both
                                // variables.
                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("docstatus");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("docstatus");


                                if (oldDocStatus != null)
                                {
                                    // A fixed status word that readers compare ignoring case.
                                    newDocStatus.InnerText = "Terminated";
                                    metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                    // Append the child to the master document with updated metadataNodeList
                                    newMasterDoc.AppendChild(metadataNode);

                                    // Update the master document with new content
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }




                                // The encrypted whole document goes back into the same row.
                                string strData = KSecure.SymmIOS.Encrypt(xdoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                                MySqlCommand command = new MySqlCommand();
                                command.Connection = connection;

                                command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";

                                MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                                MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);

                                paramId.Value = strSign;
                                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                paramMetaData.Value = metadata;
                                paramDocRefId.Value = strReferenceNo;


                                command.Parameters.Add(paramId);
                                command.Parameters.Add(paramDate);
                                command.Parameters.Add(paramMetaData);
                                command.Parameters.Add(paramDocRefId);

                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    strError = "Unable to terminate document as no records updated";
                                    flag = false;
                                }

                            }
                            else
                            {
                                strError = "Unable to terminate document as reference no does not match";
                                flag = false;
                            }
                        }
                        else
                        {
                            strError = "Unable to terminate document as no reference no present.";
                            flag = false;
                        }


                    }
                    else
                    {
                        // A missing row records an error without changing flag.
                        strError = "Unable to terminate document from signatory";

                    }
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to terminate document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return flag;

        }

        /// <summary>
        /// Same procedure as pausing, writing 'Recalled'. After this, fnListAllDocumentsNeedToSign
        /// excludes the document in every filter mode. The owner-file counterpart is
        /// fnRecallDocumentMetaData.
        /// </summary>
        public static bool fnRecallSignatoryDocumnetMetadata(string strReferenceNo, out string strError, MySqlConnection connection, string strSignatoryList)
        {
            bool flag = false;
            strError = "";
            MySqlDataReader dr = null;

            try
            {

                // Empty items are dropped; untrimmed entries must match stored emails exactly
                // apart from letter case.
                List<string> signatories = strSignatoryList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                for (int i = 0; i < signatories.Count; i++)
                {
                    string strSign = signatories[i];
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    // Case-insensitive lookup of this signatory's row for the reference.
                    MySqlCommand cmd = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                    cmd.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strSign;
                    cmd.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferenceNo.ToLower();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // Copy the blob and close the reader so the later UPDATE can run on the
                        // same connection.
                        string metadataBytes = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }

                        string strmetaDataContentDecrypted = string.Empty;

                        // An undecryptable value makes LoadXml throw, returning false for the
                        // whole call.
                        KSecure.SymmIOS.Decrypt(metadataBytes, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);

                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContentDecrypted);

                        XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");

                        if (metadataNode["docreference"] != null)
                        {
                            string strReferenceNoDecrypted = metadataNode["docreference"].InnerText;

                            //signatories
                            XmlNode signatoriesNode = metadataNode.SelectSingleNode("signatories");
                            XmlNodeList signatoryNodes = signatoriesNode.SelectNodes("signatoryinfo");
                            // The stored reference must match, ignoring case; otherwise an error
                            // is recorded for this signatory.
                            if (strReferenceNoDecrypted.Equals(strReferenceNo, StringComparison.OrdinalIgnoreCase))
                            {
                                // Get the master document
                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                // Get the master document
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                // Remove the old Child from the master document
                                newMasterDoc.RemoveChild(metadataNode);

                                // Update the master document with removed child
                                xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                // Same docstatus node in both variables; its text is changed in
                                // place.
                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("docstatus");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("docstatus");


                                if (oldDocStatus != null)
                                {
                                    // The literal 'Recalled' is the value the readers exclude from
                                    // listings and from signing.
                                    newDocStatus.InnerText = "Recalled";
                                    metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                    // Append the child to the master document with updated metadataNodeList
                                    newMasterDoc.AppendChild(metadataNode);

                                    // Update the master document with new content
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }




                                // Re-encrypt the whole document before storing it.
                                string strData = KSecure.SymmIOS.Encrypt(xdoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                                MySqlCommand command = new MySqlCommand();
                                command.Connection = connection;

                                command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";

                                MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                                MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);

                                paramId.Value = strSign;
                                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                paramMetaData.Value = metadata;
                                paramDocRefId.Value = strReferenceNo;


                                command.Parameters.Add(paramId);
                                command.Parameters.Add(paramDate);
                                command.Parameters.Add(paramMetaData);
                                command.Parameters.Add(paramDocRefId);

                                // A result of 1 or more counts as success.
                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    strError = "Unable to recall document as no records updated";
                                    flag = false;
                                }

                            }
                            else
                            {
                                strError = "Unable to recall document as reference no does not match";
                                flag = false;
                            }
                        }
                        else
                        {
                            strError = "Unable to recall document as no reference no present.";
                            flag = false;
                        }


                    }
                    else
                    {
                        // No row for this signatory: the message is set and flag is left
                        // unchanged.
                        strError = "Unable to recall document from signatory";

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception aborts the remaining signatories and reports a generic message.
                strError = "Unable to recall document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return flag;
        }


        /// <summary>
        /// Sets docstatus to 'Recalled' on the owner's element with matching docreference and lid
        /// in Created/metadata.xml and moves that element to the end of the list. Once the file
        /// exists and parses, it is saved, re-encrypted, and true is returned even when no element
        /// matched. A missing file gives false with a message; any exception gives false with
        /// 'Unable to Recall Document'.
        /// </summary>
        public static bool fnRecallDocumentMetaData(string strIndividualFolderPath, string strLoginID, string referenceno, out string strError)
        {
            bool flag = false;
            strError = "";
            try
            {
                string metadatafilepath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");

                if (System.IO.File.Exists(metadatafilepath))
                {
                    string filecontent = System.IO.File.ReadAllText(metadatafilepath);
                    string strmetaDataContent = string.Empty;
                    // Decryption success is judged by the LoadXml call that follows.
                    KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent);
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml(strmetaDataContent);

                    XmlNodeList metadataNodes = xdoc.SelectNodes("/securedocument/metadata");
                    if (metadataNodes.Count > 0)
                    {
                        for (int k = 0; k < metadataNodes.Count; k++)
                        {
                            XmlNode metadataNodeList = metadataNodes.Item(k);

                            if (metadataNodeList["docreference"] != null && metadataNodeList["lid"] != null)
                            {
                                string strReferenceNo = metadataNodeList["docreference"].InnerText;

                                string strId = metadataNodeList["lid"].InnerText;
                                // Reference and owner must both match, ignoring case; only the
                                // first match is changed because of the break below.
                                if (strReferenceNo.Equals(referenceno, StringComparison.OrdinalIgnoreCase) && strId.Equals(strLoginID, StringComparison.OrdinalIgnoreCase))
                                {
                                    //signatories
                                    XmlNode signatories = metadataNodeList.SelectSingleNode("signatories");
                                    // signatories must exist for a matching element, otherwise the
                                    // call fails into the catch.
                                    XmlNodeList signatoryNodes = signatories.SelectNodes("signatoryinfo");

                                    // Get the master document
                                    XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    // Get the master document
                                    XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    // Remove the old Child from the master document
                                    newMasterDoc.RemoveChild(metadataNodeList);

                                    // Update the master document with removed child
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                    // The same node is in both variables, so setting its text
                                    // edits it in place.
                                    XmlNode oldDocStatus = metadataNodeList.SelectSingleNode("docstatus");
                                    XmlNode newDocStatus = metadataNodeList.SelectSingleNode("docstatus");


                                    if (oldDocStatus != null)
                                    {
                                        // After this, fnEditDocumentMetaData allows the owner to
                                        // edit the document even if someone has signed, because it
                                        // accepts a signed document whose status is Recalled.
                                        newDocStatus.InnerText = "Recalled";
                                        metadataNodeList.ReplaceChild(newDocStatus, oldDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.AppendChild(metadataNodeList);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }

                                    break;


                                }
                            }
                        }
                    }

                    // Runs whether or not a match was found, so the file is rewritten and
                    // re-encrypted after every successful parse.
                    xdoc.Save(metadatafilepath);
                    KHelper.EncryptFileData(metadatafilepath);
                    flag = true;
                }
                else
                {
                    strError = "Can not recall document , file: " + metadatafilepath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to Recall Document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            return flag;
        }

        /// <summary>
        /// Appends a new metadata element, with xmlparameter as its inner XML, to the owner's
        /// Created/metadata.xml, creating the folder chain and the file when missing. Exceptions
        /// are logged and rethrown; a failed decryption returns false with 'Unable to save
        /// document'. Nothing checks whether an element with the same reference already exists, so
        /// calling twice adds two elements.
        /// </summary>
        public static bool fnSaveDocumentMetaData(string strIndividualFolderPath, string strLoginID, string xmlparameter, string docRefNo, List<string> signatories, out string strError)
        {

            bool flag = false;
            strError = "";
            try
            {
                // Lowercasing here fixes the on-disk folder name in lowercase. Readers that build
                // the path from the login as passed need a lowercase login to find this file.
                strLoginID = strLoginID.ToLower();
                string strXMLFilePath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");

                // The three checks create the base, login and Created folders in turn, so the Save
                // and WriteAllText calls below have a directory to write into.
                if (!System.IO.Directory.Exists(strIndividualFolderPath))
                {
                    System.IO.Directory.CreateDirectory(strIndividualFolderPath);
                }
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(strIndividualFolderPath, strLoginID)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strIndividualFolderPath, strLoginID));
                }
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created")))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created"));
                }

                // When the file exists, wait until it can be opened exclusively before reading it,
                // since another writer may still hold it.
                if (System.IO.File.Exists(strXMLFilePath))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strXMLFilePath));

                    string filecontent = System.IO.File.ReadAllText(strXMLFilePath);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save document";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        // If the file was empty and Decrypt still succeeded, there is no XML to
                        // load. xdoc then stays empty, SelectNodes finds nothing, and the branch
                        // below writes a fresh document.
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/securedocument/metadata");
                        // With existing documents, the new element is appended after them, so the
                        // file keeps creation order.
                        if (metanodes.Count > 0)
                        {
                            XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                            // InnerXml parses xmlparameter as a fragment in this document's
                            // context. Malformed markup throws XmlException, which is logged and
                            // rethrown.
                            metanode.InnerXml = xmlparameter;
                            XmlNode oldchild = xdoc.SelectSingleNode("/securedocument");
                            XmlNode newchild = xdoc.SelectSingleNode("/securedocument");
                            newchild.AppendChild(metanode);
                            xdoc.ReplaceChild(newchild, oldchild);

                            xdoc.Save(strXMLFilePath);
                            KHelper.EncryptFileData(strXMLFilePath);
                            flag = true;
                        }
                        else
                        {
                            // Empty file: write a fresh root holding one metadata element as plain
                            // text, then encrypt the file through EncryptFileData.
                            if (string.IsNullOrEmpty(filecontent))
                            {
                                string content = "<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>";
                                System.IO.File.WriteAllText(strXMLFilePath, content);
                                KHelper.EncryptFileData(strXMLFilePath);
                                flag = true;
                            }
                            else
                            {
                                // Non-empty file with no metadata children: append the first
                                // element. If the root is not securedocument, SelectSingleNode
                                // returns null and AppendChild throws.
                                XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                                metanode.InnerXml = xmlparameter;
                                XmlNode oldchild = xdoc.SelectSingleNode("/securedocument");
                                XmlNode newchild = xdoc.SelectSingleNode("/securedocument");
                                newchild.AppendChild(metanode);
                                xdoc.ReplaceChild(newchild, oldchild);

                                xdoc.Save(strXMLFilePath);
                                KHelper.EncryptFileData(strXMLFilePath);
                                flag = true;
                            }
                        }
                    }
                }
                else
                {
                    // No file yet: xmlparameter is concatenated without parsing, so malformed
                    // markup is written as is and only fails when the file is read back.
                    string content = "<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>";
                    System.IO.File.WriteAllText(strXMLFilePath, content);
                    KHelper.EncryptFileData(strXMLFilePath);
                    flag = true;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return flag;
        }
        /// <summary>
        /// Returns the company stamps configured for the login id that are not deleted
        /// </summary>
        /// <param name="strLoginID"></param>
        /// <returns></returns>
        public static List<CompanyStampMetaData> GetListOfCompanyStampsConfigured(string strLoginID, out string strError)
        {
            // Stamps live in <DDSConf>/Stamps/stampmetadata.xml under a root named 'stamps'.
            // Exceptions are logged and swallowed here, so the caller receives whatever stamps
            // were read before a failure, with an empty strError.
            List<CompanyStampMetaData> listStamp = new List<CompanyStampMetaData>();
            strError = string.Empty;
            try
            {
                // If GetDDSConfDirectory fails it returns an empty string. Path.Combine then
                // yields the relative path 'Stamps/stampmetadata.xml', resolved against the
                // process's current directory.
                string ddsconfdirectorypath = GetDDSConfDirectory(strLoginID);
                ddsconfdirectorypath = System.IO.Path.Combine(ddsconfdirectorypath, "Stamps");
                strLoginID = strLoginID.ToLower();
                string stampmetadatapath = System.IO.Path.Combine(ddsconfdirectorypath, "stampmetadata.xml");

                if (System.IO.File.Exists(stampmetadatapath))
                {
                    // Poll until the file can be opened exclusively, with no delay between
                    // attempts.
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(stampmetadatapath));
                    string filecontent = System.IO.File.ReadAllText(stampmetadatapath);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to decrypt the file: " + stampmetadatapath;
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContent);
                        // Each metadata child under the stamps root describes one stamp; any other
                        // root yields an empty list without an error.
                        XmlNodeList metadataNodes = xdoc.SelectNodes("/stamps/metadata");
                        if (metadataNodes.Count > 0)
                        {
                            for (int k = 0; k < metadataNodes.Count; k++)
                            {
                                XmlNode metadataNodeList = metadataNodes.Item(k);

                                // Each field defaults to empty when its element is missing, and
                                // empty values leave the matching CompanyStampMetaData property at
                                // its default.
                                string name = string.Empty;
                                if (metadataNodeList["name"] != null)
                                {
                                    name = metadataNodeList["name"].InnerText;
                                }

                                string stampreferenceno = string.Empty;
                                if (metadataNodeList["stampref"] != null)
                                {
                                    stampreferenceno = metadataNodeList["stampref"].InnerText;
                                }

                                string purpose = string.Empty;
                                if (metadataNodeList["purpose"] != null)
                                {
                                    purpose = metadataNodeList["purpose"].InnerText;
                                }



                                string stampPath = string.Empty;
                                if (metadataNodeList["stamppath"] != null)
                                {
                                    stampPath = metadataNodeList["stamppath"].InnerText;
                                }

                                string stampcreationdate = string.Empty;
                                if (metadataNodeList["creationdate"] != null)
                                {
                                    stampcreationdate = metadataNodeList["creationdate"].InnerText;
                                }

                                string stampmodificationdate = string.Empty;
                                if (metadataNodeList["modificationdate"] != null)
                                {
                                    stampmodificationdate = metadataNodeList["modificationdate"].InnerText;
                                }

                                string stampdefault = string.Empty;
                                bool bisdefault = false;
                                if (metadataNodeList["isdefault"] != null)
                                {
                                    stampdefault = metadataNodeList["isdefault"].InnerText;
                                    try
                                    {
                                        // Convert.ToBoolean accepts 'true' or 'false' in any case.
                                        // Other text throws, and the empty catch leaves the stamp
                                        // marked non-default.
                                        bisdefault = Convert.ToBoolean(stampdefault);
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }

                                string isdeleted = string.Empty;
                                bool bisdeleted = false;
                                if (metadataNodeList["isdeleted"] != null)
                                {
                                    isdeleted = metadataNodeList["isdeleted"].InnerText;
                                    try
                                    {
                                        // An unparseable isdeleted also falls back to false, so
                                        // such a stamp is treated as live and listed.
                                        bisdeleted = Convert.ToBoolean(isdeleted);
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }
                                CompanyStampMetaData stampmetadata = new CompanyStampMetaData();

                                if (!string.IsNullOrEmpty(stampreferenceno))
                                {
                                    stampmetadata.stampRefNo = stampreferenceno;
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    stampmetadata.name = name;
                                }
                                if (!string.IsNullOrEmpty(purpose))
                                {
                                    stampmetadata.purpose = purpose;
                                }
                                if (!string.IsNullOrEmpty(stampPath))
                                {
                                    stampmetadata.stampPath = stampPath;
                                }
                                if (!string.IsNullOrEmpty(stampcreationdate))
                                {
                                    // Invariant-culture parse. An unparseable date throws, and
                                    // because the outer catch swallows it, the returned list stops
                                    // at the stamps before this one.
                                    stampmetadata.creationDate = Convert.ToDateTime(stampcreationdate,CultureInfo.InvariantCulture);
                                }
                                if (!string.IsNullOrEmpty(stampmodificationdate))
                                {
                                    stampmetadata.modificationDate = Convert.ToDateTime(stampmodificationdate, CultureInfo.InvariantCulture);
                                }
                                stampmetadata.isDefault = bisdefault;
                                stampmetadata.isDeleted = bisdeleted;

                                // Deleted stamps are filtered out here, so callers see only live
                                // ones; isDeleted on the returned objects is therefore always
                                // false.
                                if (!bisdeleted)
                                {
                                    listStamp.Add(stampmetadata);
                                }                               
                            }
                        }
                    }
                }
                else
                {
                    strError = "Can not list the documents , file: " + stampmetadatapath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return listStamp;
        }


        /// <summary>
        /// Returns the signatures configured for the login id that are not deleted
        /// </summary>
        /// <param name="strLoginID"></param>
        /// <returns></returns>
        public static List<SignatureMetaData> GetListOfSignaturesConfigured(string strLoginID, out string strError)
        {
            // Signatures live in <DDSConf>/Signatures/signaturemetadata.xml under a root named
            // 'signatures'. The flow mirrors the stamp listing, with signpath, initialpath and
            // signaturemethod as extra fields. Errors are logged and swallowed, returning the
            // signatures read so far.
            List<SignatureMetaData> listSignatures = new List<SignatureMetaData>();
            strError = string.Empty;
            try
            {
                // An empty result from GetDDSConfDirectory makes this a relative 'Signatures' path
                // under the current directory.
                string ddsconfdirectorypath = GetDDSConfDirectory(strLoginID);
                ddsconfdirectorypath = System.IO.Path.Combine(ddsconfdirectorypath, "Signatures");
                strLoginID = strLoginID.ToLower();
                string signmetadatapath = System.IO.Path.Combine(ddsconfdirectorypath, "signaturemetadata.xml");

                if (System.IO.File.Exists(signmetadatapath))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(signmetadatapath));
                    string filecontent = System.IO.File.ReadAllText(signmetadatapath);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to decrypt the file: " + signmetadatapath;
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContent);
                        // Only metadata children of a 'signatures' root are read.
                        XmlNodeList metadataNodes = xdoc.SelectNodes("/signatures/metadata");
                        if (metadataNodes.Count > 0)
                        {
                            for (int k = 0; k < metadataNodes.Count; k++)
                            {
                                XmlNode metadataNodeList = metadataNodes.Item(k);

                                string name = string.Empty;
                                if (metadataNodeList["name"] != null)
                                {
                                    name = metadataNodeList["name"].InnerText;
                                }

                                string signRefNo = string.Empty;
                                if (metadataNodeList["signref"] != null)
                                {
                                    signRefNo = metadataNodeList["signref"].InnerText;
                                }

                                string purpose = string.Empty;
                                if (metadataNodeList["purpose"] != null)
                                {
                                    purpose = metadataNodeList["purpose"].InnerText;
                                }

                                string signPath = string.Empty;
                                if (metadataNodeList["signpath"] != null)
                                {
                                    signPath = metadataNodeList["signpath"].InnerText;
                                }

                                string inikalPath = string.Empty;
                                if (metadataNodeList["initialpath"] != null)
                                {
                                    inikalPath = metadataNodeList["initialpath"].InnerText;
                                }
                                
                                string signatureMethod = string.Empty;
                                if (metadataNodeList["signaturemethod"] != null)
                                {
                                    signatureMethod = metadataNodeList["signaturemethod"].InnerText;
                                }

                                string creationDate = string.Empty;
                                if (metadataNodeList["creationdate"] != null)
                                {
                                    creationDate = metadataNodeList["creationdate"].InnerText;
                                }

                                string modificationDate = string.Empty;
                                if (metadataNodeList["modificationdate"] != null)
                                {
                                    modificationDate = metadataNodeList["modificationdate"].InnerText;
                                }


                                string sisDefault = string.Empty;
                                bool bisdefault = false;
                                if (metadataNodeList["isdefault"] != null)
                                {
                                    sisDefault = metadataNodeList["isdefault"].InnerText;
                                    try
                                    {
                                        // Any text other than true/false in some letter case
                                        // leaves the signature non-default.
                                        bisdefault = Convert.ToBoolean(sisDefault);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }

                                string sisDeleted = string.Empty;
                                bool bisdeleted = false;
                                if (metadataNodeList["isdeleted"] != null)
                                {
                                    sisDeleted = metadataNodeList["isdeleted"].InnerText;
                                    try
                                    {
                                        bisdeleted = Convert.ToBoolean(sisDeleted);
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }
                              
                                SignatureMetaData signaturemetadata = new SignatureMetaData();

                                if (!string.IsNullOrEmpty(signRefNo))
                                {
                                    signaturemetadata.signatureRefNo = signRefNo;
                                }
                                if (!string.IsNullOrEmpty(name))
                                {
                                    signaturemetadata.name = name;
                                }
                                if (!string.IsNullOrEmpty(purpose))
                                {
                                    signaturemetadata.purpose = purpose;
                                }
                                if (!string.IsNullOrEmpty(signPath))
                                {
                                    signaturemetadata.signPath = signPath;
                                }

                                if (!string.IsNullOrEmpty(inikalPath))
                                {
                                    signaturemetadata.initialPath = inikalPath;
                                }
                                if (!string.IsNullOrEmpty(signatureMethod))
                                {
                                    signaturemetadata.signatureMethod = signatureMethod;
                                }
                                if (!string.IsNullOrEmpty(creationDate))
                                {
                                    // Dates use the invariant culture; an unparseable value ends
                                    // the listing early through the swallowing catch.
                                    signaturemetadata.creationDate = Convert.ToDateTime(creationDate,CultureInfo.InvariantCulture);
                                }
                                if (!string.IsNullOrEmpty(modificationDate))
                                {
                                    signaturemetadata.modificationDate = Convert.ToDateTime(modificationDate,CultureInfo.InvariantCulture);
                                }
                                signaturemetadata.isDefault = bisdefault;
                                signaturemetadata.isDeleted = bisdeleted;

                                // Deleted signatures are left out, so returned items always have
                                // isDeleted false.
                                if (!bisdeleted)
                                {
                                    listSignatures.Add(signaturemetadata);
                                }
                                
                            }
                        }
                    }
                }
                else
                {
                    strError = "Can not list the documents , file: " + signmetadatapath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return listSignatures;
        }

        /// <summary>
        /// Reads signing-storage settings from a fixed-name configuration XML inside the appliance
        /// folder named in web configuration. It reads the folder path and whether authentication
        /// is enabled and, only when it is, the domain, user name and password. A missing file
        /// returns false without error, leaving every out value at its empty or false default. The
        /// password is decrypted when Decrypt succeeds and otherwise returned as stored.
        /// </summary>
        public static bool fnReadGSSConfigurationFromApplianceConfig(out string strGSSFolderPath, out bool bGSSEnableAuthentication, out string strGSSDomain, out string strGSSUsername, out string strGSSPassword)
        {
            bool flag = false;

            strGSSFolderPath = "";
            bGSSEnableAuthentication = false;
            strGSSDomain = "";
            strGSSUsername = "";
            strGSSPassword = "";

            try
            {

                // Prepare the path for QuatefenConfig.xml
                string strConfigFilePath = string.Empty;
                strConfigFilePath = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");

                // Confirm whether path ends with \
                if (!strConfigFilePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    // The platform separator is appended only when missing, so 'folder' and
                    // 'folder/' both end in a separator before the file name is added.
                    strConfigFilePath += Path.DirectorySeparatorChar;
                }

                // complete path for QuatefenConfig.xml
                string strFilePath = strConfigFilePath = strConfigFilePath + "QuatefenConfig.xml";

                // After the chained assignment above, strFilePath and strConfigFilePath both hold
                // the full file path.
                if (File.Exists(strFilePath))
                {
                    // KConfigMgr reads values by section and key. All five settings come from the
                    // 'gss' section, with an empty string as the third argument.
                    PMManager.KConfigMgr xmlReader = new PMManager.KConfigMgr(strFilePath, true);
                    strGSSFolderPath = xmlReader.fnGetStringValue("gss", "gssfolderpath", "");
                    bGSSEnableAuthentication = xmlReader.fnGetBooleanValue("gss", "gssfolderauthentication", "");
                    if (bGSSEnableAuthentication)
                    {
                        strGSSDomain = xmlReader.fnGetStringValue("gss", "gssdomain", "");
                        strGSSUsername = xmlReader.fnGetStringValue("gss", "gssusername", "");
                        strGSSPassword = xmlReader.fnGetStringValue("gss", "gsspassword", "");
                        if (!string.IsNullOrEmpty(strGSSPassword))
                        {
                            string strDecrytedData = "";
                            // If decryption fails, the stored value is returned unchanged rather
                            // than raising an error.
                            if (KSecure.SymmIOS.Decrypt(strGSSPassword, KSecure.Constants.IOSEXCHANGE, out strDecrytedData))
                            {
                                strGSSPassword = strDecrytedData;
                            }
                        }
                    }
                    flag = true;

                }

            }
            catch (Exception)
            {
                // The catch only rethrows, so any failure reaches the caller with its original
                // stack.
                throw;
            }
            return flag;

        }

        /// <summary>
        /// Builds &lt;gss folder&gt;/MailData/&lt;email&gt;/Created/DDSConf, passing each level to
        /// DaldeRen.Utility.fnCheckDirectory as it goes. The email is used exactly as given; the
        /// stamp and signature methods call this before lowercasing their login, so the folder name
        /// follows the caller's casing. On any exception the error is logged and an empty string is
        /// returned, which callers then combine into a relative path.
        /// </summary>
        public static string GetDDSConfDirectory(string email)
        {
            try
            {
                // <gss folder>\MailData\<email>\Created\DDSConf
                string strIndividualFolder = "";

                string str_GSS_FolderPath = "";
                bool bool_GSS_EnableAuthentication = false;
                string str_GSS_Domain = "";
                string str_GSS_Username = "";
                string str_GSS_Password = "";
                bool Res = SecureSignFunctions.fnReadGSSConfigurationFromApplianceConfig(out str_GSS_FolderPath, out bool_GSS_EnableAuthentication, out str_GSS_Domain, out str_GSS_Username, out str_GSS_Password);

                // When the configuration cannot be read, strIndividualFolder stays empty and the
                // result becomes the relative path '<email>/Created/DDSConf'.
                if (Res)
                {
                    strIndividualFolder = System.IO.Path.Combine(str_GSS_FolderPath, "MailData");

                }
               
                strIndividualFolder = Path.Combine(strIndividualFolder, email);

                // Each level is checked before the next segment is appended, so the parent is
                // handled first.
                DaldeRen.Utility.fnCheckDirectory(strIndividualFolder);
                strIndividualFolder = Path.Combine(strIndividualFolder, "Created");

                DaldeRen.Utility.fnCheckDirectory(strIndividualFolder);

                strIndividualFolder = Path.Combine(strIndividualFolder, "DDSConf");

                DaldeRen.Utility.fnCheckDirectory(strIndividualFolder);

                return strIndividualFolder;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex, ex.Message, "");
            }
            return string.Empty;
        }

        /// <summary>
        /// Appends one stamp entry, with xmlparameter as the inner XML of a new metadata element,
        /// to &lt;DDSConf&gt;/Stamps/stampmetadata.xml under the 'stamps' root, creating the folder
        /// and file when needed. With isDefault true, existing entries that carry isdefault are
        /// first set to 'false'. Exceptions are logged and rethrown; a failed decryption returns
        /// false with 'Unable to save stamp'.
        /// </summary>
        public static bool fnSaveSignatureOrStampMetaData(string strLoginID, string xmlparameter,string strStampOrSignature, out string strError,bool isDefault)
        {

            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                // The DDSConf folder is resolved from the login before it is lowercased, so the
                // folder follows the caller's casing.
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Stamps");
                strLoginID = strLoginID.ToLower();
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "stampmetadata.xml");
                strXmlRootElementStartTag = "stamps";
                
                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }
                

                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    // Wait for exclusive access before reading the stamp list.
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save stamp";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        // The XPath is built from the root tag, giving '/stamps/metadata'.
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {

                            // Example: three existing stamps, each carrying isdefault, with the
                            // second one default. With isDefault true, each is detached, its
                            // isdefault set to 'false', and re-appended in turn. The three keep
                            // their order and none is default when the new entry is added.
                            if (isDefault)
                            {
                                for (int a = 0; a < metanodes.Count; a++)
                                {
                                    XmlNode metadataNodeList = metanodes.Item(a);
                                    XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                    XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                    newMasterDoc.RemoveChild(metadataNodeList);

                                    // Update the master document with removed child
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                    XmlNode oldDocStatus = metadataNodeList.SelectSingleNode("isdefault");
                                    XmlNode newDocStatus = metadataNodeList.SelectSingleNode("isdefault");


                                    if (oldDocStatus != null)
                                    {
                                        // Lowercase 'false' here, whereas
                                        // fnUpdateDefaultForStampMetaData writes 'True' and
                                        // 'False'; readers use Convert.ToBoolean, which accepts
                                        // either case.
                                        newDocStatus.InnerText = "false";
                                        metadataNodeList.ReplaceChild(newDocStatus, oldDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.AppendChild(metadataNodeList);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }
                                }
                                
                            }

                            // The new entry goes after the existing ones; its own isdefault comes
                            // from xmlparameter.
                            XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                            metanode.InnerXml = xmlparameter;
                            XmlNode oldchild = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                            XmlNode newchild = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                            newchild.AppendChild(metanode);
                            xdoc.ReplaceChild(newchild, oldchild);

                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(filecontent))
                            {
                                // Empty decrypted file: a fresh root with the single entry is
                                // written as text and then encrypted in place.
                                string content = "<" + strXmlRootElementStartTag + "><metadata>" + xmlparameter + "</metadata></" + strXmlRootElementStartTag + ">";
                                System.IO.File.WriteAllText(strSignOrStampMetaData, content);
                                KHelper.EncryptFileData(strSignOrStampMetaData);
                                flag = true;
                            }
                            else
                            {
                                XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                                metanode.InnerXml = xmlparameter;
                                XmlNode oldchild = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                XmlNode newchild = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                newchild.AppendChild(metanode);
                                xdoc.ReplaceChild(newchild, oldchild);

                                xdoc.Save(strSignOrStampMetaData);
                                KHelper.EncryptFileData(strSignOrStampMetaData);
                                flag = true;
                            }
                        }
                    }
                }
                else
                {
                    // No file yet: write a new stamps document as plain text, then encrypt it with
                    // EncryptFileData.
                    string content = "<stamps><metadata>" + xmlparameter + "</metadata></stamps>";
                    System.IO.File.WriteAllText(strSignOrStampMetaData, content);
                    KHelper.EncryptFileData(strSignOrStampMetaData);
                    flag = true;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return flag;
        }


        /// <summary>
        /// Sets isdefault on stamp entries that have that element. With isDefault true, the entry
        /// whose name equals stampName (ignoring case) gets 'True' and the others get 'False'; with
        /// isDefault false they all get 'False'. Returns true after saving, or false with a message
        /// when the file is missing. Errors are logged, not rethrown, and return false with the
        /// exception message. A file with no entries returns false with an empty strError.
        /// </summary>
        public static bool fnUpdateDefaultForStampMetaData(string strLoginID, string stampName, bool isDefault, out string strError)
        {
            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                
                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Stamps");
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "stampmetadata.xml");
                strXmlRootElementStartTag = "stamps";
                
                strLoginID = strLoginID.ToLower();

                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }


                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to default for stamp" + stampName;
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            // Each entry is detached, updated and re-appended, which moves it to
                            // the end. Going through them in order leaves the original order
                            // intact.
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metadataNode = metanodes.Item(i);
                                string name = string.Empty;
                                // An entry without a name compares as empty and cannot equal a
                                // non-empty stampName.
                                if (metadataNode["name"] != null)
                                {
                                    name = metadataNode["name"].InnerText;
                                }

                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                newMasterDoc.RemoveChild(metadataNode);

                                // Update the master document with removed child
                                xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("isdefault");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("isdefault");


                                if (oldDocStatus != null)
                                {
                                    if (isDefault)
                                    {
                                        // Example: stamps 'Round' and 'Square'; a stampName of
                                        // 'square' with isDefault true gives Round=False and
                                        // Square=True.
                                        if (stampName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            newDocStatus.InnerText = "True";
                                        }
                                        else
                                        {
                                            newDocStatus.InnerText = "False";
                                        }
                                        
                                    }
                                    else
                                    {
                                        newDocStatus.InnerText = "False";
                                    }
                                    metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                    // Append the child to the master document with updated metadataNodeList
                                    newMasterDoc.AppendChild(metadataNode);

                                    // Update the master document with new content
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }
                            }
                           
                            // Saved and encrypted even when no name matched. An unknown stampName
                            // with isDefault true therefore clears every default and still returns
                            // true.
                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }
                        
                    }
                }
                else
                {
                    flag = false;
                    strError = "File Does Not Exists: " + strSignOrStampMetaData;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = ex.Message;
            }
            return flag;
        }

        /// <summary>
        /// Soft-deletes stamps: each entry whose name equals stampName (ignoring case) gets
        /// isdeleted 'True' and moves to the end, and the listing method then omits it. Matching
        /// entries without an isdeleted element are left unchanged. The file is rewritten and true
        /// returned even when nothing matched; a missing file or an error gives false with a
        /// message.
        /// </summary>
        public static bool fnDeleteStampMetaData(string strLoginID, string stampName, out string strError)
        {
            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);

                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Stamps");
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "stampmetadata.xml");
                strXmlRootElementStartTag = "stamps";

                strLoginID = strLoginID.ToLower();

                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }


                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to default for stamp" + stampName;
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metadataNode = metanodes.Item(i);
                                string name = string.Empty;
                                if (metadataNode["name"] != null)
                                {
                                    name = metadataNode["name"].InnerText;
                                }

                                // Fetched for every entry but used only when the name matches;
                                // both variables hold the same node.
                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("isdeleted");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("isdeleted");
                                // The name comparison ignores case, so 'Seal' also deletes an
                                // entry named 'SEAL', and all entries sharing that name are
                                // deleted.
                                if (stampName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (oldDocStatus != null)
                                    {
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        newMasterDoc.RemoveChild(metadataNode);
                                        // Update the master document with removed child
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);

                                        // 'True' with a capital letter is read back by
                                        // Convert.ToBoolean as true.
                                        newDocStatus.InnerText = "True";
                                        metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.AppendChild(metadataNode);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }
                                }
                               
                            }

                            // Plain save followed by in-place encryption, as for the other
                            // metadata files.
                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }

                    }
                }
                else
                {
                    flag = false;
                    strError = "File Does Not Exists: " + strSignOrStampMetaData;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = ex.Message;
            }
            return flag;
        }

        

        /// <summary>
        /// Soft-deletes signatures by name in &lt;DDSConf&gt;/Signatures/signaturemetadata.xml, the
        /// same way fnDeleteStampMetaData does for stamps: matching entries that have isdeleted get
        /// 'True' and move to the end. Returns true after saving even with no match, and false with
        /// a message when the file is missing or an error occurs.
        /// </summary>
        public static bool fnDeleteSignatureMetaData(string strLoginID, string signame, out string strError)
        {
            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                
                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Signatures");
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "signaturemetadata.xml");
                strXmlRootElementStartTag = "signatures";
                
                strLoginID = strLoginID.ToLower();

                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }

                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save default for signature";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metadataNode = metanodes.Item(i);
                                string name = string.Empty;
                                if (metadataNode["name"] != null)
                                {
                                    name = metadataNode["name"].InnerText;
                                }
                                // Matched ignoring case; every matching entry is updated.
                                if (signame.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    XmlNode oldDocStatus = metadataNode.SelectSingleNode("isdeleted");
                                    XmlNode newDocStatus = metadataNode.SelectSingleNode("isdeleted");
                                    
                                    if (oldDocStatus != null)
                                    {
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        newMasterDoc.RemoveChild(metadataNode);

                                        // Update the master document with removed child
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);

                                        // This value excludes the signature from
                                        // GetListOfSignaturesConfigured.
                                        newDocStatus.InnerText = "True";
                                        metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.AppendChild(metadataNode);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }
                                }
                               
                            }

                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }

                    }
                }
                else
                {
                    flag = false;
                    strError = "File Does Not Exists: " + strSignOrStampMetaData;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = ex.Message;
            }
            return flag;
        }

        /// <summary>
        /// Sets isdefault across signature entries: 'True' for the one named signame when isDefault
        /// is true and 'False' for the rest, or 'False' everywhere when isDefault is false. File
        /// handling, return values and error reporting are the same as in
        /// fnUpdateDefaultForStampMetaData.
        /// </summary>
        public static bool fnUpdateDefaultForSignatureMetaData(string strLoginID, string signame, bool isDefault, out string strError)
        {
            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                
                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Signatures");
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "signaturemetadata.xml");
                strXmlRootElementStartTag = "signatures";
                
                strLoginID = strLoginID.ToLower();

                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }


                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save default for signature";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metadataNode = metanodes.Item(i);
                                string name = string.Empty;
                                if (metadataNode["name"] != null)
                                {
                                    name = metadataNode["name"].InnerText;
                                }

                                // Each entry is detached and later re-appended, which walks the
                                // list to the end in its original order.
                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                newMasterDoc.RemoveChild(metadataNode);

                                // Update the master document with removed child
                                xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("isdefault");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("isdefault");


                                if (oldDocStatus != null)
                                {
                                    if (isDefault)
                                    {
                                        // Example: signatures 'Full' and 'Initials'; a signame of
                                        // 'FULL' with isDefault true gives Full=True and
                                        // Initials=False.
                                        if (signame.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            newDocStatus.InnerText = "True";
                                        }
                                        else
                                        {
                                            newDocStatus.InnerText = "False";
                                        }

                                    }
                                    else
                                    {
                                        newDocStatus.InnerText = "False";
                                    }
                                    metadataNode.ReplaceChild(newDocStatus, oldDocStatus);

                                    // Append the child to the master document with updated metadataNodeList
                                    newMasterDoc.AppendChild(metadataNode);

                                    // Update the master document with new content
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }
                            }

                            // Saved even if nothing matched, so the call still returns true.
                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }

                    }
                }
                else
                {
                    flag = false;
                    strError = "File Does Not Exists: " + strSignOrStampMetaData;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = ex.Message;
            }
            return flag;
        }

        /// <summary>
        /// Records that a stamp was used for a document. For each entry named stampname (ignoring
        /// case) that has a usedfor element, referenceId is appended to its comma-separated list,
        /// which afterwards ends with a comma. The same referenceId can be added more than once.
        /// Returns true after saving, or false with a message when the file is missing or on error.
        /// </summary>
        public static bool fnUpdateUsedForComapnyStampMetaData(string strLoginID, string stampname, string referenceId, out string strError)
        {
            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                
                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Stamps");
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "stampmetadata.xml");
                strXmlRootElementStartTag = "stamps";
                
                strLoginID = strLoginID.ToLower();

                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }


                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save document";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the company stamp metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metadataNode = metanodes.Item(i);
                                XmlNode nameNode = metadataNode.SelectSingleNode("name");
                                string name = "";

                                if (nameNode != null)
                                {
                                    name = nameNode.InnerText;
                                }

                                // Entries with an empty or missing name are skipped.
                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (name.Equals(stampname, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        newMasterDoc.RemoveChild(metadataNode);

                                        // Update the master document with removed child
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                        XmlNode oldDocStatus = metadataNode.SelectSingleNode("usedfor");
                                        XmlNode newDocStatus = metadataNode.SelectSingleNode("usedfor");


                                        if (oldDocStatus != null)
                                        {
                                            // Worked values: 'R1,' becomes 'R1,R2,' and 'R1' also
                                            // becomes 'R1,R2,'. An empty usedfor becomes ',R2,'
                                            // because it does not end with a comma.
                                            if (oldDocStatus.InnerText.EndsWith(","))
                                            {
                                                oldDocStatus.InnerText = (oldDocStatus.InnerText + referenceId) + ",";
                                            }
                                            else
                                            {
                                                // The inner assignment sets 'old,ref' and the outer
                                                // one adds the trailing comma, so the final text is
                                                // old + ',' + referenceId + ','.
                                                oldDocStatus.InnerText = (oldDocStatus.InnerText = oldDocStatus.InnerText + "," + referenceId) + ",";
                                            }

                                            // Both arguments are the same usedfor node, so this
                                            // leaves it in place; the text change above is what
                                            // persists.
                                            metadataNode.ReplaceChild(oldDocStatus, newDocStatus);

                                            // Append the child to the master document with updated metadataNodeList
                                            newMasterDoc.AppendChild(metadataNode);

                                            // Update the master document with new content
                                            xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                        }
                                    }
                                }
                            }

                            // Saved and encrypted once after all matching entries were updated.
                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }

                    }
                }
                else
                {
                    flag = false;
                    strError = "File Does Not Exists: " + strSignOrStampMetaData;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = ex.Message;
            }
            return flag;
        }

        /// <summary>
        /// Same as fnUpdateUsedForComapnyStampMetaData but on signaturemetadata.xml under the
        /// 'signatures' root; the missing-file error is built with fnGetMessageJson instead of
        /// plain text.
        /// </summary>
        public static bool fnUpdateUsedForSignatureMetaData(string strLoginID, string signame, string referenceId, out string strError)
        {
            bool flag = false;
            string strDDSConfDirectoryPath = string.Empty;
            string strSignOrStampDirectoryPath = string.Empty;
            string strSignOrStampMetaData = string.Empty;
            string strXmlRootElementStartTag = string.Empty;
            strError = "";
            try
            {
                strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                
                strSignOrStampDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Signatures");
                strSignOrStampMetaData = System.IO.Path.Combine(strSignOrStampDirectoryPath, "signaturemetadata.xml");
                strXmlRootElementStartTag = "signatures";
                strLoginID = strLoginID.ToLower();

                if (!System.IO.Directory.Exists(strSignOrStampDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignOrStampDirectoryPath);
                }


                if (System.IO.File.Exists(strSignOrStampMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignOrStampMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignOrStampMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save signature";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strXmlRootElementStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metadataNode = metanodes.Item(i);
                                XmlNode nameNode = metadataNode.SelectSingleNode("name");
                                string name = "";

                                if (nameNode != null)
                                {
                                    name = nameNode.InnerText;
                                }

                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (name.Equals(signame, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strXmlRootElementStartTag);
                                        newMasterDoc.RemoveChild(metadataNode);

                                        // Update the master document with removed child
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                        XmlNode oldDocStatus = metadataNode.SelectSingleNode("usedfor");
                                        XmlNode newDocStatus = metadataNode.SelectSingleNode("usedfor");


                                        if (oldDocStatus != null)
                                        {
                                            // Same comma rule as for stamps: the result always
                                            // ends with a comma, and an empty list gains a leading
                                            // one.
                                            if (oldDocStatus.InnerText.EndsWith(","))
                                            {
                                                oldDocStatus.InnerText = (oldDocStatus.InnerText + referenceId) + ",";
                                            }
                                            else
                                            {
                                                oldDocStatus.InnerText = (oldDocStatus.InnerText = oldDocStatus.InnerText + "," + referenceId) + ",";
                                            }

                                            metadataNode.ReplaceChild(oldDocStatus, newDocStatus);

                                            // Append the child to the master document with updated metadataNodeList
                                            newMasterDoc.AppendChild(metadataNode);

                                            // Update the master document with new content
                                            xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                        }
                                    }
                                }
                            }

                            xdoc.Save(strSignOrStampMetaData);
                            KHelper.EncryptFileData(strSignOrStampMetaData);
                            flag = true;
                        }

                    }
                }
                else
                {
                    flag = false;
                    // The file path is passed as its own message part.
                    strError = KHelper.fnGetMessageJson(new MultilingualMessage[] {
                        new MultilingualMessage("File Does Not Exists: ", true),
                        new MultilingualMessage(strSignOrStampMetaData, false)
                    });
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = ex.Message;
            }
            return flag;
        }

        /// <summary>
        /// Appends a signature entry to &lt;DDSConf&gt;/Signatures/signaturemetadata.xml under the
        /// 'signatures' root, mirroring fnSaveSignatureOrStampMetaData. Folders and file are
        /// created when absent, and with isDefault true existing entries with isdefault are set to
        /// 'false' first. Exceptions are logged and rethrown; a failed decryption returns false
        /// with 'Unable to save signature'.
        /// </summary>
        public static bool fnSaveSignatureMetaData(string strLoginID, string xmlparameter, out string strError,bool isDefault)
        {

            bool flag = false;


            strError = "";
            try
            {
                // Resolved from the login before lowercasing, so the folder follows the caller's
                // casing.
                string strDDSConfDirectoryPath = GetDDSConfDirectory(strLoginID);
                
                string strSignatureDirectoryPath = System.IO.Path.Combine(strDDSConfDirectoryPath, "Signatures");
                string strSignatureMetaData = System.IO.Path.Combine(strSignatureDirectoryPath, "signaturemetadata.xml");
                string strSignatureXMLRootStartTag = "signatures";


                strLoginID = strLoginID.ToLower();
                
                if (!System.IO.Directory.Exists(strSignatureDirectoryPath))
                {
                    System.IO.Directory.CreateDirectory(strSignatureDirectoryPath);
                }


                if (System.IO.File.Exists(strSignatureMetaData))
                {
                    do
                    {
                    } while (CheckIfFileIsBeingUsed(strSignatureMetaData));

                    string filecontent = System.IO.File.ReadAllText(strSignatureMetaData);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save signature";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/" + strSignatureXMLRootStartTag + "/" + "metadata");
                        if (metanodes.Count > 0)
                        {
                            // Clearing happens before the new entry is appended, so the new entry
                            // keeps whatever isdefault xmlparameter carries.
                            if (isDefault)
                            {
                                for (int a = 0; a < metanodes.Count; a++)
                                {
                                    XmlNode metadataNodeList = metanodes.Item(a);
                                    XmlNode oldMasterDoc = xdoc.SelectSingleNode("/" + strSignatureXMLRootStartTag);
                                    XmlNode newMasterDoc = xdoc.SelectSingleNode("/" + strSignatureXMLRootStartTag);
                                    newMasterDoc.RemoveChild(metadataNodeList);

                                    // Update the master document with removed child
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);


                                    XmlNode oldDocStatus = metadataNodeList.SelectSingleNode("isdefault");
                                    XmlNode newDocStatus = metadataNodeList.SelectSingleNode("isdefault");


                                    if (oldDocStatus != null)
                                    {
                                        newDocStatus.InnerText = "false";
                                        metadataNodeList.ReplaceChild(newDocStatus, oldDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.AppendChild(metadataNodeList);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }
                                }

                            }

                            // The new entry goes after the existing ones.
                            XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                            metanode.InnerXml = xmlparameter;
                            XmlNode oldchild = xdoc.SelectSingleNode("/" + strSignatureXMLRootStartTag);
                            XmlNode newchild = xdoc.SelectSingleNode("/" + strSignatureXMLRootStartTag);
                            newchild.AppendChild(metanode);
                            xdoc.ReplaceChild(newchild, oldchild);

                            xdoc.Save(strSignatureMetaData);
                            KHelper.EncryptFileData(strSignatureMetaData);
                            flag = true;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(filecontent))
                            {
                                // Empty file with successful decryption: write the root and the
                                // entry fresh.
                                string content = "<" + strSignatureXMLRootStartTag + "><metadata>" + xmlparameter + "</metadata></" + strSignatureXMLRootStartTag + ">";
                                System.IO.File.WriteAllText(strSignatureMetaData, content);
                                KHelper.EncryptFileData(strSignatureMetaData);
                                flag = true;
                            }
                            else
                            {
                                XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                                metanode.InnerXml = xmlparameter;
                                XmlNode oldchild = xdoc.SelectSingleNode("/" + strSignatureXMLRootStartTag);
                                XmlNode newchild = xdoc.SelectSingleNode("/" + strSignatureXMLRootStartTag);
                                newchild.AppendChild(metanode);
                                xdoc.ReplaceChild(newchild, oldchild);

                                xdoc.Save(strSignatureMetaData);
                                KHelper.EncryptFileData(strSignatureMetaData);
                                flag = true;
                            }
                        }
                    }
                }
                else
                {
                    // No file yet: create it as plain text, then encrypt it.
                    string content = "<signatures><metadata>" + xmlparameter + "</metadata></signatures>";
                    System.IO.File.WriteAllText(strSignatureMetaData, content);
                    KHelper.EncryptFileData(strSignatureMetaData);
                    flag = true;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return flag;
        }

        /// <summary>
        /// Writes the same metadata to each listed signatory's dds_documents row for
        /// strReferenceNo. An existing row is overwritten with xmlparameter wrapped in
        /// securedocument and metadata tags, and a missing row is inserted with hassigned 'No'.
        /// flag reflects the last signatory processed, and strError the latest failure. The
        /// caller's connection is closed in finally, and no transaction spans the rows, so a
        /// failure midway leaves earlier rows updated.
        /// </summary>
        public static bool fnEditSignatoriesMetaData(string strLoginID, string xmlparameter, string strReferenceNo, List<string> signatories, out string strError, MySqlConnection connection)
        {
            bool flag = false;
            MySqlCommand command = null;
            MySqlDataReader dr = null;

            strError = "";
            try
            {

                strLoginID = strLoginID.ToLower();

                foreach (string signatory in signatories)
                {
                    // Emails are lowercased before binding because this SELECT compares
                    // Lower(email) directly with the parameter.
                    string signatory1 = signatory.ToLower();
                    bool flag1 = false;
                    command = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=@email_id && Lower(docrefid)=@docrefid", connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = signatory1;
                    command.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferenceNo.ToLower();
                    // The using block disposes the reader before the UPDATE or INSERT on the same
                    // connection, which a MySQL connection needs since it allows one open reader.
                    using (dr = command.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            flag1 = true;
                        }
                    }

                    if (flag1)
                    {
                        //update
                        string strData = KSecure.SymmIOS.Encrypt("<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>", KSecure.Constants.IOSEXCHANGE);
                        // The encrypted text is stored as UTF-8 bytes in the LongBlob column,
                        // matching how readers decode it.
                        byte[] metadata = Encoding.UTF8.GetBytes(strData);
                        command = new MySqlCommand();
                        // The UPDATE replaces metadata and modified only. The hassigned column
                        // keeps its value, so a signatory who already signed stays marked as
                        // signed.
                        command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";
                        command.Connection = connection;
                        MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);

                        MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                        MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                        MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                        paramDocRefId.Value = strReferenceNo;
                        paramId.Value = signatory1;
                        paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                        paramMetaData.Value = metadata;


                        command.Parameters.Add(paramDocRefId);
                        command.Parameters.Add(paramId);
                        command.Parameters.Add(paramDate);
                        command.Parameters.Add(paramMetaData);

                        

                        // Any changed row counts as success.
                        if (command.ExecuteNonQuery() >= 1)
                        {
                            flag = true;
                        }
                        else
                        {
                            strError = "Unable to update signatory for signing.";
                            flag = false;
                        }
                    }
                    else
                    {
                        // No row yet: insert one with hassigned 'No'. The command variable passed
                        // in is replaced inside the helper.
                        flag = fnInsertSignatoryMetadata(xmlparameter, connection, command, signatory1, strReferenceNo, "No");
                        if (!flag)
                        {
                            strError = "Unable to add signatory for signing.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the loop and reports a generic message; flag keeps the value
                // from the last signatory completed before the failure.
                strError = "Failed to save signatory metadata";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return flag;


        }

        /// <summary>
        /// Upserts each signatory's row the same way as fnEditSignatoriesMetaData. Then, when the
        /// last write succeeded and action, machine_name and machine_ip are all non-blank, it adds
        /// an audit row through make_entry_in_transactions_for_optimization on a separate
        /// connection to the transaction database. The corporate id for that row comes from
        /// fnGetCorporateUserIDFromEmail and is -1 when unknown.
        /// </summary>
        public static bool fnSaveSignatoriesMetaData(string strLoginID, string xmlparameter, string strReferenceNo, List<string> signatories, out string strError, MySqlConnection connection, string action, string machine_ip, string machine_name)
        {
            bool flag = false;
            MySqlCommand command = null;
            MySqlDataReader dr = null;

            strError = "";
            try
            {

                strLoginID = strLoginID.ToLower();

                foreach (string signatory in signatories)
                {
                    string signatory1 = signatory.ToLower();
                    bool flag1 = false;
                    // Lowercased email and reference are compared against Lower() of the columns.
                    command = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=@email_id && Lower(docrefid)=@docrefid", connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = signatory1;
                    command.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferenceNo.ToLower();
                    using (dr = command.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            flag1 = true;
                        }
                    }

                    if (flag1)
                    {
                        //update
                        string strData = KSecure.SymmIOS.Encrypt("<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>", KSecure.Constants.IOSEXCHANGE);
                        byte[] metadata = Encoding.UTF8.GetBytes(strData);
                        command = new MySqlCommand();
                        command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";
                        command.Connection = connection;
                        MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);

                        MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                        MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                        MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                        paramDocRefId.Value = strReferenceNo;
                        paramId.Value = signatory1;
                        paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                        paramMetaData.Value = metadata;


                        command.Parameters.Add(paramDocRefId);
                        command.Parameters.Add(paramId);
                        command.Parameters.Add(paramDate);
                        command.Parameters.Add(paramMetaData);

                        

                        if (command.ExecuteNonQuery() >= 1)
                        {
                            flag = true;
                        }
                        else
                        {
                            strError = "Unable to update signatory for signing.";
                            flag = false;
                        }
                    }
                    else
                    {
                        // Insert path for signatories who have no row yet; hassigned starts as
                        // 'No'.
                        flag = fnInsertSignatoryMetadata(xmlparameter, connection, command, signatory1, strReferenceNo, "No");
                        if (!flag)
                        {
                            strError = "Unable to add signatory for signing.";
                        }
                    }
                }
                // The audit entry depends on the final flag only, so earlier failed signatories do
                // not prevent it if the last one succeeded; whitespace-only machine data skips it.
                if (flag && !string.IsNullOrWhiteSpace(action) && !string.IsNullOrWhiteSpace(machine_name) && !string.IsNullOrWhiteSpace(machine_ip))
                {
                    long corp_id = -1;
                    // Looks up the login's corporate id; -1 is stored when none is found.
                    corp_id = fnGetCorporateUserIDFromEmail(strLoginID);

                    MySqlConnection connection_trans = null;
                    // A separate connection is opened from configuration and disposed by using;
                    // the caller's connection is not involved.
                    using (connection_trans = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb")))
                    {
                        connection_trans.Open();
                        // The details column receives xmlparameter as plain text, not encrypted.
                        make_entry_in_transactions_for_optimization(strLoginID, xmlparameter, action, machine_name, machine_ip, connection_trans, corp_id);
                    }

                }
            }
            catch (Exception ex)
            {
                strError = "Failed to save signatory metadata";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return flag;


        }

        /// <summary>
        /// Inserts one dds_documents row for a signatory, with encrypted metadata, the given
        /// hassigned value and equal UTC created and modified times. Returns true when a row was
        /// inserted; any exception is logged, not rethrown, and gives false. The command argument
        /// is overwritten with a new command, so the caller's object is not used.
        /// </summary>
        private static bool fnInsertSignatoryMetadata(string xmlParameter, MySqlConnection connection, MySqlCommand command, string signatory, string docRefId, string hassigned)
        {
            bool flag = false;

            try
            {
                string strData = KSecure.SymmIOS.Encrypt("<securedocument><metadata>" + xmlParameter + "</metadata></securedocument>", KSecure.Constants.IOSEXCHANGE);
                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                command = new MySqlCommand();
                // MySql.Data accepts '?' parameter markers as well as '@'; the parameter names
                // bound below must carry the same prefix.
                command.CommandText = "INSERT INTO dds_documents (email, metadata, modified,docRefId,hassigned,created) VALUES (?email_id, ?metadata, ?modified,?docRefId,?hassigned,?created);";
                command.Connection = connection;
                // The email parameter is declared with a size of 256 characters.
                MySqlParameter paramId = new MySqlParameter("?email_id", MySqlDbType.VarChar, 256);
                MySqlParameter paramdocRefId = new MySqlParameter("?docRefId", MySqlDbType.VarChar);
                MySqlParameter paramhassigned = new MySqlParameter("?hassigned", MySqlDbType.VarChar);
                MySqlParameter paramDate = new MySqlParameter("?modified", MySqlDbType.DateTime);
                MySqlParameter paramCreateDate = new MySqlParameter("?created", MySqlDbType.DateTime);
                MySqlParameter paramMetaData = new MySqlParameter("?metadata", MySqlDbType.LongBlob, metadata.Length);
                paramId.Value = signatory;
                // Both timestamps are UTC text in 'yyyy/MM/dd HH:mm:ss'.
                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                paramCreateDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                paramMetaData.Value = metadata;
                paramdocRefId.Value = docRefId;
                paramhassigned.Value = hassigned;
                command.Parameters.Add(paramId);
                command.Parameters.Add(paramDate);
                command.Parameters.Add(paramCreateDate);
                command.Parameters.Add(paramMetaData);
                command.Parameters.Add(paramdocRefId);
                command.Parameters.Add(paramhassigned);


                if (command.ExecuteNonQuery() > 0)
                {

                    flag = true;
                }
                else
                {

                    flag = false;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// Writes xmlparameter, encrypted with SymmIOS.Encrypt, to
        /// &lt;folder&gt;/&lt;login&gt;/Created/&lt;docRefNo&gt;_stampinfo.xml, creating folders as
        /// needed. It encrypts the text before writing instead of saving plain text and calling
        /// EncryptFileData as the metadata methods do. It returns true on success; every exception,
        /// including an out-of-folder reference, is logged and rethrown.
        /// </summary>
        public static bool fnSaveDocumentStampInfo(string strIndividualFolderPath, string strLoginID, string xmlparameter, string docRefNo, out string strError)
        {
            strError = "";
            try
            {
                strLoginID = strLoginID.ToLower();
                // docRefNo becomes part of a file name, so it is checked before any directory is
                // created.
                string strXMLFilePath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", docRefNo + "_stampinfo.xml");
                // Example: a docRefNo of '../x' resolves to <login>/x_stampinfo.xml, outside
                // Created, so the check fails and ArgumentException is thrown.
                if (!fnIsPathInsideFolder(System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created"), strXMLFilePath))
                {
                    throw new ArgumentException("Invalid document reference number");
                }

                if (!System.IO.Directory.Exists(strIndividualFolderPath))
                {
                    System.IO.Directory.CreateDirectory(strIndividualFolderPath);
                }
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(strIndividualFolderPath, strLoginID)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strIndividualFolderPath, strLoginID));
                }
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created")))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created"));
                }

                // The whole content is replaced on each call; there is one stampinfo file per
                // document reference.
                string strData = KSecure.SymmIOS.Encrypt(xmlparameter, KSecure.Constants.IOSEXCHANGE);
                System.IO.File.WriteAllText(strXMLFilePath, strData);
                return true;
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
        }

        /// <summary>
        /// Edits a document in the owner's metadata file and propagates it to signatories' files.
        /// The owner's element matching referenceno and lid gets strxml as its inner XML, allowed
        /// only when nobody has signed or its status is Recalled. Signatories listed in the new XML
        /// then get the same inner XML in ToBeSigned/metadata.xml (only the first when signtype is
        /// Sequential), and, when nobody had signed, the element is removed from each deleted
        /// signatory's file. Any exception returns false with 'Unable to edit document'.
        /// </summary>
        public static bool fnEditDocumentMetaData(string strIndividualFolderPath, string strxml, string strLoginID, string referenceno, List<string> signatories, List<string> deletedsignatories, out string strError)
        {
            bool flag = false;
            strError = "";
            try
            {
                // The owner folder name is lowercase, matching fnSaveDocumentMetaData.
                strLoginID = strLoginID.ToLower();
                string metadatafilepath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");
                bool bSignedDoc = false;
                string docStatus = string.Empty;

                if (System.IO.File.Exists(metadatafilepath))
                {
                    string filecontent = System.IO.File.ReadAllText(metadatafilepath);

                    string strmetaDataContent = string.Empty;
                    // Decryption success is judged by the LoadXml call that follows.
                    KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent);

                    XmlDocument xdoc = new XmlDocument();

                    xdoc.LoadXml(strmetaDataContent);

                    XmlNodeList metadataNodes = xdoc.SelectNodes("/securedocument/metadata");
                    if (metadataNodes.Count > 0)
                    {
                        for (int k = 0; k < metadataNodes.Count; k++)
                        {
                            XmlNode metadataNodeList = metadataNodes.Item(k);
                            if (metadataNodeList["docreference"] != null && metadataNodeList["lid"] != null)
                            {
                                string strReferenceNo = metadataNodeList["docreference"].InnerText;

                                string strId = metadataNodeList["lid"].InnerText;

                                // docstatus is read for every element scanned, before the match
                                // test, so a missing docstatus on any earlier element throws.
                                // After the loop, docStatus holds the matched element's status, or
                                // the last scanned element's when none matched.
                                docStatus = metadataNodeList["docstatus"].InnerText;

                                // ToLower on both sides gives a culture-sensitive,
                                // case-insensitive compare, unlike the ordinal compares used
                                // elsewhere.
                                if (strReferenceNo.ToLower().Equals(referenceno.ToLower()) && strId.ToLower().Equals(strLoginID.ToLower()))
                                {
                                    //signatories
                                    XmlNode signatories_node = metadataNodeList.SelectSingleNode("signatories");
                                    XmlNodeList signatoryNodes = signatories_node.SelectNodes("signatoryinfo");

                                    if (signatoryNodes.Count > 0)
                                    {
                                        for (int i = 0; i < signatoryNodes.Count; i++)
                                        {
                                            XmlNode signatory = signatoryNodes.Item(i);
                                            // signatoryname and hassigned must exist in each
                                            // signatoryinfo; a missing one throws into the catch.
                                            string strSignatoryName = signatory["signatoryname"].InnerText;
                                            string strSigned = signatory["hassigned"].InnerText;

                                            if (strSigned.ToLower().Equals("yes"))
                                            {
                                                bSignedDoc = true;
                                                break;
                                            }
                                        }

                                    }

                                    // Example: one signatory signed and status 'In Progress' gives
                                    // a refusal with 'Can not edit document as its already
                                    // signed.'; the same signature with status 'Recalled' lets the
                                    // edit go ahead.
                                    if (!bSignedDoc || (bSignedDoc && docStatus.Equals("Recalled", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // Get the master document
                                        XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                        // Get the master document
                                        XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                        // Both names point to the same element, so the edit
                                        // happens in place.
                                        XmlNode newChildDoc = metadataNodeList;
                                        XmlNode oldChildDoc = metadataNodeList;
                                        if (newChildDoc == null)
                                        {
                                            break;
                                        }
                                        // updating with new content
                                        newChildDoc.InnerXml = strxml;

                                        // Update the master document with new content
                                        newMasterDoc.ReplaceChild(newChildDoc, oldChildDoc);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);

                                        // Replacing InnerXml keeps the metadata element itself but
                                        // swaps all its children for those of strxml, which must
                                        // be a well-formed fragment. The file is saved as plain
                                        // XML and then encrypted in place.
                                        xdoc.Save(metadatafilepath);
                                        KHelper.EncryptFileData(metadatafilepath);
                                        flag = true;
                                        break;
                                    }
                                    else
                                    {
                                        strError = "Can not edit document as its already signed.";
                                        // Returns at once, so no signatory file is touched.
                                        return flag;
                                    }


                                }
                            }
                        }
                    }
                    else
                    {
                        // When the owner file has no metadata elements, strxml is added as a new
                        // element without any reference check.
                        XmlNode metanode = xdoc.CreateNode(XmlNodeType.Element, "metadata", null);
                        metanode.InnerXml = strxml;
                        XmlNode oldchild = xdoc.SelectSingleNode("/securedocument");
                        XmlNode newchild = xdoc.SelectSingleNode("/securedocument");
                        newchild.AppendChild(metanode);
                        xdoc.ReplaceChild(newchild, oldchild);

                        xdoc.Save(metadatafilepath);
                        KHelper.EncryptFileData(metadatafilepath);
                        flag = true;
                    }

                    // The propagation pass reuses bSignedDoc and docStatus from the first pass.
                    if (!bSignedDoc || (bSignedDoc && docStatus.Equals("Recalled", StringComparison.OrdinalIgnoreCase)))
                    {

                        // Re-selected from the edited document, so the signatory list now comes
                        // from strxml, not from the version before the edit.
                        metadataNodes = xdoc.SelectNodes("/securedocument/metadata");
                        if (metadataNodes.Count > 0)
                        {
                            for (int k = 0; k < metadataNodes.Count; k++)
                            {
                                XmlNode metadataNodeList = metadataNodes.Item(k);
                                if (metadataNodeList["docreference"] != null && metadataNodeList["lid"] != null)
                                {
                                    string strReferenceNo = metadataNodeList["docreference"].InnerText;

                                    string strId = metadataNodeList["lid"].InnerText;

                                    if (strReferenceNo.ToLower().Equals(referenceno.ToLower()) && strId.ToLower().Equals(strLoginID.ToLower()))
                                    {

                                        // signtype must exist in the edited metadata whenever
                                        // there is at least one signatory, since it is read after
                                        // the first signatory is handled.
                                        XmlNode signtypenode = metadataNodeList.SelectSingleNode("signtype");
                                        //signatories
                                        XmlNode signatories_node = metadataNodeList.SelectSingleNode("signatories");
                                        XmlNodeList signatoryNodes = signatories_node.SelectNodes("signatoryinfo");

                                        // No signatories in the new XML ends propagation; the
                                        // deleted-signatory cleanup below still runs.
                                        if (signatoryNodes.Count <= 0)
                                        {
                                            break;
                                        }
                                        for (int i = 0; i < signatoryNodes.Count; i++)
                                        {
                                            XmlNode signatory = signatoryNodes.Item(i);
                                            string strSignatoryEmail = signatory["signatoryname"].InnerText;

                                            // Lowercasing the email decides the folder name for
                                            // new signatory files.
                                            strSignatoryEmail = strSignatoryEmail.ToLower();
                                            // A signatory name such as '../other' would resolve
                                            // outside the base folder; it throws here, and the
                                            // whole call returns false.
                                            if (!fnIsPathInsideFolder(strIndividualFolderPath, System.IO.Path.Combine(strIndividualFolderPath, strSignatoryEmail, "ToBeSigned", "metadata.xml")))
                                            {
                                                throw new ArgumentException("Invalid signatory");
                                            }
                                            if (!System.IO.Directory.Exists(System.IO.Path.Combine(strIndividualFolderPath, strSignatoryEmail)))
                                            {
                                                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strIndividualFolderPath, strSignatoryEmail));
                                            }
                                            if (!System.IO.Directory.Exists(System.IO.Path.Combine(strIndividualFolderPath, strSignatoryEmail, "ToBeSigned")))
                                            {
                                                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strIndividualFolderPath, strSignatoryEmail, "ToBeSigned"));
                                            }
                                            string signatorymetadatafilepath = System.IO.Path.Combine(strIndividualFolderPath, strSignatoryEmail, "ToBeSigned", "metadata.xml");

                                            // Existing file: replace the element for this
                                            // reference, or append one if none matches.
                                            if (System.IO.File.Exists(signatorymetadatafilepath))
                                            {
                                                string filecontent1 = System.IO.File.ReadAllText(signatorymetadatafilepath);

                                                string strmetaDataContent1 = string.Empty;
                                                KSecure.SymmIOS.Decrypt(filecontent1, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent1);

                                                XmlDocument xdoc1 = new XmlDocument();
                                                xdoc1.LoadXml(strmetaDataContent1);

                                                XmlNodeList metadataNodes1 = xdoc1.SelectNodes("/securedocument/metadata");
                                                if (metadataNodes1.Count > 0)
                                                {
                                                    bool tflag = false;
                                                    for (int k1 = 0; k1 < metadataNodes1.Count; k1++)
                                                    {
                                                        XmlNode metadataNodeList1 = metadataNodes1.Item(k1);

                                                        if (metadataNodeList1["docreference"] != null)
                                                        {
                                                            // Every element with this reference is replaced,
                                                            // since the loop has no break.
                                                            if (metadataNodeList1["docreference"].InnerText.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                // Get the master document
                                                                XmlNode oldMasterDoc1 = xdoc1.SelectSingleNode("/securedocument");

                                                                // Get the master document
                                                                XmlNode newMasterDoc1 = xdoc1.SelectSingleNode("/securedocument");

                                                                XmlNode newChildDoc1 = metadataNodeList1;
                                                                XmlNode oldChildDoc1 = metadataNodeList1;
                                                                if (newChildDoc1 == null)
                                                                {
                                                                    break;
                                                                }
                                                                // updating with new content
                                                                newChildDoc1.InnerXml = strxml;

                                                                // Update the master document with new content
                                                                newMasterDoc1.ReplaceChild(newChildDoc1, oldChildDoc1);

                                                                // Update the master document with new content
                                                                xdoc1.ReplaceChild(newMasterDoc1, oldMasterDoc1);

                                                                // Plain save followed by in-place encryption of the
                                                                // signatory's file.
                                                                xdoc1.Save(signatorymetadatafilepath);
                                                                KHelper.EncryptFileData(signatorymetadatafilepath);

                                                                flag = true;
                                                                tflag = true;
                                                            }
                                                        }

                                                    }

                                                    // No element for this reference in the signatory's
                                                    // file, so one is appended.
                                                    if (!tflag)
                                                    {
                                                        XmlNode metanode = xdoc1.CreateNode(XmlNodeType.Element, "metadata", null);
                                                        metanode.InnerXml = strxml;
                                                        XmlNode oldchild = xdoc1.SelectSingleNode("/securedocument");
                                                        XmlNode newchild = xdoc1.SelectSingleNode("/securedocument");
                                                        newchild.AppendChild(metanode);
                                                        xdoc1.ReplaceChild(newchild, oldchild);

                                                        xdoc1.Save(signatorymetadatafilepath);
                                                        KHelper.EncryptFileData(signatorymetadatafilepath);
                                                        flag = true;
                                                    }
                                                }
                                                else
                                                {
                                                    XmlNode metanode = xdoc1.CreateNode(XmlNodeType.Element, "metadata", null);
                                                    metanode.InnerXml = strxml;
                                                    XmlNode oldchild = xdoc1.SelectSingleNode("/securedocument");
                                                    XmlNode newchild = xdoc1.SelectSingleNode("/securedocument");
                                                    newchild.AppendChild(metanode);
                                                    xdoc1.ReplaceChild(newchild, oldchild);

                                                    xdoc1.Save(signatorymetadatafilepath);
                                                    KHelper.EncryptFileData(signatorymetadatafilepath);
                                                    flag = true;
                                                }



                                            }
                                            else
                                            {

                                                // No file yet: write a fresh document holding the
                                                // single element, then encrypt it.
                                                string metadataToWrite = "<securedocument>" + "<metadata>" + strxml + "</metadata>" + "</securedocument>";
                                                System.IO.File.WriteAllText(signatorymetadatafilepath, metadataToWrite);
                                                KHelper.EncryptFileData(signatorymetadatafilepath);
                                                flag = true;
                                            }

                                            // For sequential signing only the first listed
                                            // signatory receives the document in this pass.
                                            if (signtypenode.InnerText.Equals("Sequential", StringComparison.OrdinalIgnoreCase))
                                            {
                                                break;
                                            }
                                        }

                                        // Only the owner's matching element drives propagation, so
                                        // the outer scan stops after it.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Cleanup runs only when nobody had signed, including when no owner element
                    // matched, and it can set flag true on its own.
                    if (!bSignedDoc)
                    {
                        foreach (string strSign in deletedsignatories)
                        {
                            // Deleted signatory names are used as passed, not lowercased as added
                            // ones are.
                            string metadatasignijatoryfilefile = System.IO.Path.Combine(strIndividualFolderPath, strSign, "ToBeSigned", "metadata.xml");
                            // A name that resolves outside the base folder is skipped without
                            // failing the call.
                            if (!fnIsPathInsideFolder(strIndividualFolderPath, metadatasignijatoryfilefile))
                            {
                                continue;
                            }
                            if (System.IO.File.Exists(metadatasignijatoryfilefile))
                            {
                                string signfilecontent = System.IO.File.ReadAllText(metadatasignijatoryfilefile);

                                string strsignmetaDataContent = string.Empty;
                                KSecure.SymmIOS.Decrypt(signfilecontent, KSecure.Constants.IOSEXCHANGE, out strsignmetaDataContent);

                                XmlDocument singxdoc = new XmlDocument();

                                singxdoc.LoadXml(strsignmetaDataContent);

                                XmlNodeList signmetadataNodes = singxdoc.SelectNodes("/securedocument/metadata");
                                if (signmetadataNodes.Count > 0)
                                {
                                    for (int k = 0; k < signmetadataNodes.Count; k++)
                                    {
                                        XmlNode metadataNodeList = signmetadataNodes.Item(k);
                                        // Only the first element with the reference is removed
                                        // (break), and the file is re-encrypted.
                                        if (metadataNodeList["docreference"] != null && metadataNodeList["docreference"].InnerText.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Get the master document
                                            XmlNode oldMasterDoc = singxdoc.SelectSingleNode("/securedocument");

                                            // Get the master document
                                            XmlNode newMasterDoc = singxdoc.SelectSingleNode("/securedocument");

                                            // Remove the old Child from the master document
                                            newMasterDoc.RemoveChild(metadataNodeList);

                                            // Update the master document with new content
                                            singxdoc.ReplaceChild(newMasterDoc, oldMasterDoc);

                                            singxdoc.Save(metadatasignijatoryfilefile);
                                            KHelper.EncryptFileData(metadatasignijatoryfilefile);
                                            flag = true;
                                            break;

                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                else
                {
                    strError = "Unable to edit document file:" + metadatafilepath + " not fount";
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to edit document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            return flag;
        }
        /// <summary>
        /// Sends one signing-notification mail per signatory through KMailManager, pairing each
        /// signatory with the manager URL at the same position in lstManagerURL. The result is that
        /// of the last send. An exception, for instance from a shorter URL list, is logged and the
        /// method returns the result of the last completed send, and later signatories get no mail.
        /// </summary>
        public static bool fnNotifySignatories(SecureSignDocument secSignDoc, List<SignatoryInfo> signatoriesToNotify, List<string> lstManagerURL, string strSiteName = "")
        {
            bool bResult = false;
            try
            {
                int tkCount = 0;
                foreach (SignatoryInfo info in signatoriesToNotify)
                {
                    // tkCount++ advances in step with the signatory loop, so lstManagerURL needs
                    // at least as many entries as signatoriesToNotify; the third signatory uses
                    // lstManagerURL[2].
                    bResult = KMailManager.sendMail_FileSharedforSigningNotificationNew(secSignDoc.document_owner, secSignDoc.document_Reference, info.SignatoryName, info.SignatoryEmail, secSignDoc.document_file_extension, secSignDoc.document_file_name, secSignDoc.document_message, secSignDoc.sign_method, lstManagerURL[tkCount++], strSiteName, info.strAcceptUrl);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, ex.Message, "");
            }

            return bResult;
        }

        /// <summary>
        /// Tells whether strPath, after normalisation, lies inside strBaseFolder. Both paths are
        /// resolved with Path.GetFullPath, so '..' segments are collapsed first. The base gets a
        /// trailing separator so that '/srv/users' does not accept '/srv/users2/x'. The comparison
        /// ignores case on every platform, and an empty base means the current directory.
        /// </summary>
        private static bool fnIsPathInsideFolder(string strBaseFolder, string strPath)
        {
            string strBaseFull = Path.GetFullPath(string.IsNullOrEmpty(strBaseFolder) ? "." : strBaseFolder);
            if (!strBaseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strBaseFull += Path.DirectorySeparatorChar;
            }
            // Example: base '/data' and path '/data/u/../v/f' give '/data/v/f', which starts with
            // '/data/', so true; '/data/../etc/f' gives '/etc/f', so false.
            return Path.GetFullPath(strPath).StartsWith(strBaseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Undoes four XML entity escapes. '&amp;amp;' is replaced last, so double-escaped text is
        /// decoded one level only: '&amp;amp;lt;' becomes '&amp;lt;', not '&lt;'. '&amp;apos;' and
        /// numeric references such as '&amp;#60;' are left unchanged, and a null argument throws.
        /// </summary>
        public static string fnNormalizeStringToXML(string strXMLString)
        {
            return strXMLString.Replace("&quot;", "\"").Replace(@"&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
        }

        /// <summary>
        /// Links a push-notification ephemeral id to strUserID in user_notification. If a row for
        /// the id has a non-empty email_id, that row's user and modified time are updated;
        /// otherwise a row is inserted. Returns the affected row count, or 0 when anything throws,
        /// because errors are swallowed without logging. The caller's connection is closed in
        /// finally.
        /// </summary>
        public static int update_device_id_for_pushnotification(string strIndividualFolder, string strUserID, string ephemeralid, MySqlConnection connection)
        {
            MySqlDataReader dr = null;
            int flag = 0;
            try
            {
                MySqlCommand check = new MySqlCommand("SELECT * FROM user_notification WHERE ephemeral_id=@ephemeral_id", connection);
                check.Parameters.Add("@ephemeral_id", MySqlDbType.VarChar).Value = ephemeralid;
                dr = check.ExecuteReader();
                string emailId = "";
                if (dr.Read())
                {
                    emailId = dr["email_id"].ToString();
                }
                // The reader is closed before the UPDATE or INSERT because the connection allows
                // one open reader.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }


                if (!string.IsNullOrEmpty(emailId))
                {
                    // The time is UTC text bound with AddWithValue, so the parameter type comes
                    // from the .NET string.
                    MySqlCommand command = new MySqlCommand("UPDATE user_notification SET email_id=@email_id, modified_date=@modified_Date WHERE ephemeral_id=@ephemeral_id", connection);
                    command.Parameters.Add("@ephemeral_id", MySqlDbType.VarChar).Value = ephemeralid;
                    command.Parameters.AddWithValue("@email_id", strUserID);
                    command.Parameters.AddWithValue("@modified_Date", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                    flag = command.ExecuteNonQuery();
                }
                else
                {
                    // Both dates are UTC text in 'yyyy/MM/dd HH:mm:ss', taken from two separate
                    // clock reads.
                    MySqlCommand command = new MySqlCommand("INSERT INTO user_notification (ephemeral_id,email_id,created_date,modified_date) VALUES (@ephemeral_id,@email_id,@created_date,@modified_date)", connection);
                    command.Parameters.Add("@ephemeral_id", MySqlDbType.VarChar).Value = ephemeralid;
                    command.Parameters.AddWithValue("@email_id", strUserID);
                    command.Parameters.AddWithValue("@created_date", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                    command.Parameters.AddWithValue("@modified_date", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                    flag = command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return flag;
        }

        /// <summary>
        /// Returns every ephemeral id registered for strUserID (compared ignoring case) as a run of
        /// &lt;ephemeral_id&gt; elements with no enclosing root, e.g.
        /// '&lt;ephemeral_id&gt;a&lt;/ephemeral_id&gt;&lt;ephemeral_id&gt;b&lt;/ephemeral_id&gt;'.
        /// No rows or any error yields an empty string. The caller's connection is closed in
        /// finally.
        /// </summary>
        public static string get_device_id_for_pushnotification(string strUserID,MySqlConnection connection)
        {
            MySqlDataReader dr = null;
            string strDeviceIds = string.Empty;
            try
            {
                
                MySqlCommand check = new MySqlCommand("SELECT * FROM user_notification WHERE Lower(email_id)=Lower(@email_id)", connection);
                check.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strUserID;
                dr = check.ExecuteReader();
                while (dr.Read())
                {
                    // Ids are concatenated as raw text in the order rows arrive.
                    strDeviceIds = strDeviceIds + "<ephemeral_id>" + dr["ephemeral_id"].ToString() + "</ephemeral_id>";
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return strDeviceIds;
        }

        /// <summary>
        /// Make logging for transactions
        /// </summary>
        /// <param name="machine_name">machine_name</param>
        /// <param name="machine_ip">machine_ip</param>
        /// <returns>Returns bool</returns>
        public static bool make_entry_in_transactions_for_optimization(string strLoginID, string metadata, string action, string machine_name, string machine_ip, MySqlConnection connection, long userMasterID)
        {
            // Inserts one audit row into securesign_transactions with a UTC action time and the
            // given corporate id. Returns true when a row is inserted, and false when none is or
            // an exception occurs, which is logged. The connection is not closed here, so callers
            // wrap it in using.
            bool flag = false;
            string strsql = "";
            try
            {
                strsql = "INSERT INTO securesign_transactions (email, action, action_date, machine_ip, machine_name, details,corporate_id) VALUES (?email, ?action, ?action_date,?machine_ip,?machine_name,?details,?corporate_id);";

                MySqlCommand command = new MySqlCommand();
                command.CommandText = strsql;
                command.Connection = connection;
                // The '?' markers bind by name, and each value below is sent as a typed parameter.
                MySqlParameter paramId = new MySqlParameter("?email", MySqlDbType.VarChar);
                MySqlParameter paramaction = new MySqlParameter("?action", MySqlDbType.VarChar);
                MySqlParameter paramip = new MySqlParameter("?machine_ip", MySqlDbType.VarChar);
                MySqlParameter deviceName = new MySqlParameter("?machine_name", MySqlDbType.VarChar);
                MySqlParameter paramDetails = new MySqlParameter("?details", MySqlDbType.VarChar);
                MySqlParameter paramDate = new MySqlParameter("?action_date", MySqlDbType.DateTime);
                MySqlParameter paramuserMasterId = new MySqlParameter("?corporate_id", MySqlDbType.Int64);
                paramId.Value = strLoginID;
                paramaction.Value = action;
                paramip.Value = machine_ip;
                deviceName.Value = machine_name;
                paramDetails.Value = metadata;
                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                paramuserMasterId.Value = userMasterID;

                command.Parameters.Add(paramId);
                command.Parameters.Add(paramaction);
                command.Parameters.Add(paramip);
                command.Parameters.Add(deviceName);
                command.Parameters.Add(paramDetails);
                command.Parameters.Add(paramDate);
                command.Parameters.Add(paramuserMasterId);

                if (command.ExecuteNonQuery() > 0)
                {

                    flag = true;
                }
                else
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {
                flag = false;
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");

            }
            return flag;
        }
        /// <summary>
        /// Records a signature or decline by strLoginId on strReferanceNo. It reads the signer's
        /// own row to learn the owner (lid, returned in owner), signtype and signatory list. Then,
        /// in one transaction, it rewrites the rows of the signatories up to and including the
        /// signer (all of them for Parallel) via UpdateSignStatusofSignatoriesFromOwnerService, and
        /// for sequential documents seeds the next signatory's row unless the signer declined or
        /// rejected without continuesequenceonreject. It commits or rolls back, can log a
        /// DOCUMENT_SIGNED audit row, and leaves the caller's connection open.
        /// </summary>
        public static bool fnUpdateSignatoriesandNextSignatoryFromOwnerService(MySqlConnection connection, string strReferanceNo, string strLoginId, string strHasDeclined, string strDeclineReason, out string owner, string consentstatus, string signused, string stampused,string machine_name="",string machine_ip="")
        {
            MySqlDataReader dr = null;
            bool flag = false;
            MySqlTransaction transaction = null;
            owner = "";
            try
            {
                MySqlCommand command = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginId;
                command.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferanceNo.ToLower();
                dr = command.ExecuteReader();
                // No row for the signer means nothing is changed and false is returned.
                if (dr.Read())
                {
                    // Copy the blob and free the reader before starting the transaction on this
                    // connection.
                    string strmetaDataContent = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    string strmetaDataContentDecrypted = string.Empty;
                    KSecure.SymmIOS.Decrypt(strmetaDataContent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml(strmetaDataContentDecrypted);
                    XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");
                    List<string> lstSignatory = new List<string>();
                    // The first metadata element must carry docreference and lid; otherwise the
                    // method returns false without touching the database.
                    if (metadataNode != null && metadataNode["docreference"] != null && metadataNode["lid"] != null)
                    {
                        string strReferenceNo = metadataNode["docreference"].InnerText;
                        string strId = metadataNode["lid"].InnerText;
                        // owner is set as soon as lid is read, before the reference check, so it
                        // can be non-empty even when false is returned.
                        owner = strId;
                        // signtype is required; a missing element throws, and the catch returns
                        // false before any transaction exists.
                        string signNodeMethod = metadataNode["signtype"].InnerText;
                        if (!string.IsNullOrEmpty(strId) && !string.IsNullOrEmpty(strReferenceNo) && strReferenceNo.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                        {                           


                            //if variable is null or not present,this document will stop at first user
                            XmlNode continueSequenceOnReject = metadataNode["continuesequenceonreject"];
                            bool bContinueSequenceOnReject = false;
                            // Only the text 'true' in any case enables continuing after a reject;
                            // a missing element or any other value means the sequence stops at a
                            // declining signatory.
                            if (continueSequenceOnReject != null && continueSequenceOnReject.InnerText.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                            {
                                bContinueSequenceOnReject = true;
                            }
                            //find the loop till which signatory the concate needs to run
                            int positionOfSignatory = 0;
                            bool bIsSignatoryFound = false;
                            XmlNode signatories = metadataNode.SelectSingleNode("signatories");
                            XmlNodeList signatoryNodes = signatories.SelectNodes("signatoryinfo");
                            List<SignatoryInfo> signatoriesInfo = new List<SignatoryInfo>();
                            // For Parallel, positionOfSignatory is the signatory count, so the
                            // loop below covers everyone. Item(count), one past the end, returns
                            // null and is skipped by the null check.
                            if (signNodeMethod.Equals("Parallel", StringComparison.OrdinalIgnoreCase))
                            {
                                positionOfSignatory = signatoryNodes.Count;
                            }
                            else if (signatoryNodes.Count > 0)
                            {
                                // For other sign types the position is the signer's index. If the
                                // signer is not listed it stays 0, so only the first signatory's
                                // row is rewritten.
                                for (int i = 0; i < signatoryNodes.Count; i++)
                                {
                                    XmlNode signatory = signatoryNodes.Item(i);
                                    if (signatory["signatoryname"] != null && signatory["signatoryname"].InnerText.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        positionOfSignatory = i;
                                        break;
                                    }
                                }
                            }

                            if (dr != null)
                            {
                                dr.Close();
                                dr = null;
                            }
                            // All row updates from here on share this transaction, so the
                            // signatory rows and the next signatory's seed are committed or rolled
                            // back together.
                            transaction = connection.BeginTransaction();
                            if (signatoryNodes.Count > 0)
                            {
                                int x = 0;
                                string fileToUpdate = "";
                                string strSecDocForAudit = "";
                                // Example, sequential with signatories A, B, C and signer B at
                                // index 1: i runs from 0 to 1, rewriting A's row and B's row with
                                // B's signature. Each call returns x = 2 (B's one-based position),
                                // so C at index 2 becomes the next signatory.
                                for (int i = 0; i <= positionOfSignatory; i++)
                                {

                                    XmlNode signatory = signatoryNodes.Item(i);
                                    string strSignatory = string.Empty;
                                    if (signatory != null && signatory["signatoryname"] != null)
                                    {
                                        strSignatory = signatory["signatoryname"].InnerText;
                                        // signatoryorder must exist and be numeric for every
                                        // signatory processed; otherwise Convert.ToInt32 throws
                                        // and the transaction is rolled back.
                                        string signatoryOrder = signatory["signatoryorder"].InnerText;                                        

                                        signatoriesInfo.Add(new SignatoryInfo()
                                        {
                                            SignatoryName = strSignatory,
                                            SignatoryOrderforNotification=Convert.ToInt32(signatoryOrder)
                                        });
                                        if (dr != null)
                                        {
                                            dr.Close();
                                            dr = null;
                                        }
                                        // x and strSecDocForAudit are overwritten by each call, so
                                        // after the loop they come from the last row rewritten,
                                        // which for sequential documents is the signer's own row.
                                        bIsSignatoryFound = UpdateSignStatusofSignatoriesFromOwnerService(strSignatory, strReferanceNo, strLoginId, strHasDeclined, strDeclineReason, out x, connection, transaction, out fileToUpdate, out strSecDocForAudit,
                                                consentstatus, signused, stampused);

                                        // If the signer's own row could not be updated, the loop
                                        // stops. A failure on an earlier signatory's row does not
                                        // stop it; the result of the last call decides the
                                        // outcome.
                                        if (strSignatory.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (!bIsSignatoryFound)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }

                                //update for next signatory
                                if (bIsSignatoryFound)
                                {

                                    // The next-signatory step runs only for Sequential, with x
                                    // non-zero (document not Completed) and x inside the list.
                                    // Example: last signatory C signs after all others, the
                                    // document is Completed, x is 0, so nothing is seeded and the
                                    // transaction commits.
                                    if (x != 0 && signNodeMethod.Equals("sequential", StringComparison.OrdinalIgnoreCase) && signatoryNodes.Count != x)
                                    {
                                        string nextsignatoryname = "";
                                        // x is used as a zero-based index here because it was
                                        // returned as the signer's one-based position.
                                        XmlNode signatory = signatoryNodes.Item(x);
                                        string strNextSignatory = string.Empty;
                                        if (signatory != null && signatory["signatoryname"] != null)
                                        {
                                            strNextSignatory = signatory["signatoryname"].InnerText;
                                        }

                                        if (dr != null)
                                        {
                                            dr.Close();
                                            dr = null;
                                        }
                                        // Advance when the signer neither declined ('False') nor
                                        // rejected consent, or when they declined or rejected and
                                        // continuesequenceonreject is true. Any other combination
                                        // commits without seeding the next row. Example:
                                        // strHasDeclined '' (neither 'True' nor 'False') with
                                        // consent 'accepted' takes the no-advance path.
                                        if ((strHasDeclined.Equals("False", StringComparison.InvariantCultureIgnoreCase) && !consentstatus.Equals("rejected", StringComparison.InvariantCultureIgnoreCase)) || (((strHasDeclined.Equals("True", StringComparison.InvariantCultureIgnoreCase) || (consentstatus.Equals("rejected", StringComparison.InvariantCultureIgnoreCase)))) && (bContinueSequenceOnReject != false)))
                                        {


                                            // The next signatory's row receives the signer's
                                            // updated metadata. A failure there rolls back every
                                            // row changed in this call.
                                            if (UpdateNextSignatoryFromOwnerService(strReferanceNo, strSecDocForAudit, out nextsignatoryname, connection, strNextSignatory, transaction))
                                            {
                                                transaction.Commit();
                                                transaction = null;
                                                flag = true;
                                            }
                                            else
                                            {
                                                if (transaction != null)
                                                {
                                                    transaction.Rollback();
                                                    KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                                                    transaction = null;
                                                }
                                                flag = false;
                                            }
                                        }
                                        else
                                        {
                                            // Declined without continuation: keep the decline,
                                            // commit, and leave the next signatory's row
                                            // untouched.
                                            transaction.Commit();
                                            transaction = null;
                                            flag = true;
                                        }
                                    }
                                    else
                                    {
                                        transaction.Commit();
                                        transaction = null;
                                        flag = true;
                                    }

                                    // The audit entry is written only after the commit, on a
                                    // separate connection, and only when both machine name and IP
                                    // are non-blank; its failure does not change flag.
                                    if (flag)
                                    {
                                        if (!string.IsNullOrWhiteSpace(machine_name) && !string.IsNullOrWhiteSpace(machine_ip))
                                        {

                                            string strConnectionDB = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");                                            
                                            long corp_id = -1;
                                            // Corporate id for the signer, -1 when unknown.
                                            corp_id = fnGetCorporateUserIDFromEmail(strLoginId);

                                            MySqlConnection connection_trans = null;
                                            using (connection_trans = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb")))
                                            {
                                                connection_trans.Open();
                                                // The audit details are the signer's updated
                                                // metadata XML, in plain text.
                                                make_entry_in_transactions_for_optimization(strLoginId, strSecDocForAudit, "DOCUMENT_SIGNED", machine_name, machine_ip, connection_trans, corp_id);
                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    // The signer's own update failed, so the rows already
                                    // rewritten in this transaction are undone.
                                    if (transaction != null)
                                    {
                                        transaction.Rollback();
                                        KHelper.fnCaptureInfoToLogs("89. rolling back for else", false, "");
                                        transaction = null;
                                    }
                                    flag = false;
                                }

                            }
                            else
                            {
                                // An empty signatory list is logged and the method returns false.
                                KHelper.fnCaptureInfoToLogs("No signatories to update", false, "");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception rolls back the open transaction when one exists; exceptions raised
                // before BeginTransaction are only logged.
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                if (transaction != null)
                {
                    transaction.Rollback();
                    KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                    transaction = null;
                }
                flag = false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                    KHelper.fnCaptureInfoToLogs("91:", false, "");
                }
            }
            KHelper.fnCaptureInfoToLogs("92:" + flag.ToString(), false, "");
            return flag;
        }

        /// <summary>
        /// Rewrites signatory name's dds_documents row for strReferanceNo so its metadata copy
        /// records strLoginId's action. On that signatory's entry it sets hasdeclined,
        /// declinedreason, a UTC signdatetime, consentstatus (when showconsentforeverydoc is true),
        /// signused, stampused and hassigned 'Yes', and it recomputes docstatus. The UPDATE joins
        /// the caller's transaction, and for the signer's own row it also sets the hassigned
        /// column. Returns true when a row changed; exceptions are logged and give false.
        /// </summary>
        private static bool UpdateSignStatusofSignatoriesFromOwnerService(string name, string strReferanceNo, string strLoginId, string strDeclineStatus, string strDeclineReason, out int nextidtobeupdated, MySqlConnection connection, MySqlTransaction transaction, out string nameOfNextSignatory, out string metadatatobeupdated, string consentstatus, string signused, string stampused)
        {
            // Default status when neither the completion rule nor the abandonment rule applies.
            string finalDocStatus = "In Progress";
            bool flag = false;
            MySqlCommand command = null;
            MySqlDataReader dr = null;
            nameOfNextSignatory = "";
            metadatatobeupdated = "";
            nextidtobeupdated = 0;
            try
            {

                command = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                // The reference is not lowercased in C# here, but Lower() on both sides in SQL
                // still makes the match ignore case.
                command.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferanceNo;

                string strmetaDataContentDecrypted = string.Empty;
                dr = command.ExecuteReader();
                if (dr.Read())
                {
                    string strmetaDataContent = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    // An empty blob leaves the method returning false without any update.
                    if (!string.IsNullOrEmpty(strmetaDataContent))
                    {
                        KSecure.SymmIOS.Decrypt(strmetaDataContent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContentDecrypted);
                        XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");
                        if (metadataNode != null)
                        {
                            XmlNode metaDataNodeToChangeFrom = metadataNode;
                            if (metadataNode["docreference"] != null && metadataNode["docreference"].InnerText.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                            {
                                // signtype is required; the next-signatory position at the end
                                // depends on it.
                                string signtype = metadataNode["signtype"].InnerText;
                                XmlNode signatories = metadataNode.SelectSingleNode("signatories");
                                XmlNode signatories1 = metadataNode.SelectSingleNode("signatories");
                                XmlNodeList signatoryNodes = signatories.SelectNodes("signatoryinfo");

                                XmlNode continueSequenceOnReject = metadataNode["continuesequenceonreject"];
                                bool bcontinueSequenceOnReject = false;
                                if (continueSequenceOnReject != null && continueSequenceOnReject.InnerText.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    bcontinueSequenceOnReject = true;
                                }

                                XmlNode showconsentforeverydoc = metadataNode["showconsentforeverydoc"];
                                bool bshowconsentforeverydoc = false;
                                if (showconsentforeverydoc != null && showconsentforeverydoc.InnerText.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    bshowconsentforeverydoc = true;
                                }

                                //all Hassigned
                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");
                                int count = 0;
                                int signatorypositionForNoti = 0;


                                // Counts signatories other than strLoginId already marked 'Yes' in
                                // this row's copy. Each row holds its own copy, so the decision
                                // uses whatever that row last received.
                                foreach (XmlNode sign in signatoryNodes)
                                {
                                    XmlNode signed = sign.SelectSingleNode("hassigned");
                                    // signatoryname and hassigned must exist in every
                                    // signatoryinfo; a missing one throws and the call returns
                                    // false.
                                    if (!sign.SelectSingleNode("signatoryname").InnerText.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (signed.InnerText.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                        {
                                            count++;
                                        }
                                    }
                                }

                                // Example: three signatories with the other two already 'Yes' in
                                // this copy: count 2 equals 3 - 1, so the document becomes
                                // Completed with this action.
                                if (count == signatoryNodes.Count - 1)
                                {
                                    finalDocStatus = "Completed";
                                }

                                // A single signatory completes the document with their action,
                                // whatever it is.
                                if (signatoryNodes.Count == 1)
                                {
                                    finalDocStatus = "Completed";
                                }

                                // Checked after the completion rules, so a sequential decline
                                // without continuation overrides Completed. Example: the last of
                                // three signatories declines after the others signed; the status
                                // is first set to Completed, then to Process Abandoned.
                                if (strDeclineStatus.Equals("True", StringComparison.InvariantCultureIgnoreCase) && signtype.Equals("Sequential", StringComparison.OrdinalIgnoreCase) && !bcontinueSequenceOnReject)
                                {
                                    finalDocStatus = "Process Abandoned";
                                }

                                // One-based position of the matching signatoryinfo, counted over
                                // entries that have a signatoryname.
                                signatorypositionForNoti = 0;
                                foreach (XmlNode signatory in signatoryNodes)
                                {

                                    XmlNode metaDataNodeToChangeFrom2 = signatory;
                                    if (signatory.SelectSingleNode("signatoryname") != null)
                                    {
                                        signatorypositionForNoti++;
                                        string signName = signatory.SelectSingleNode("signatoryname").InnerText;
                                        // nameOfNextSignatory ends up holding the last
                                        // signatoryname visited, which is strLoginId's when the
                                        // loop breaks on it.
                                        nameOfNextSignatory = signName;
                                        // ToLower compare, so the signer is found regardless of
                                        // letter case.
                                        if (!string.IsNullOrEmpty(signName) && signName.ToLower().Equals(strLoginId.ToLower()))
                                        {
                                            // Each target element is updated only if it already
                                            // exists, except consentstatus, signused and
                                            // stampused, which are created when missing.
                                            XmlNode hasDeclined = signatory.SelectSingleNode("hasdeclined");
                                            XmlNode hasDeclined1 = signatory.SelectSingleNode("hasdeclined");
                                            if (hasDeclined != null)
                                            {
                                                hasDeclined.InnerText = strDeclineStatus;
                                                signatory.ReplaceChild(hasDeclined, hasDeclined1);
                                            }
                                            XmlNode declineReason = signatory.SelectSingleNode("declinedreason");
                                            XmlNode declineReason1 = signatory.SelectSingleNode("declinedreason");
                                            if (declineReason != null)
                                            {
                                                declineReason.InnerText = strDeclineReason;
                                                signatory.ReplaceChild(declineReason, declineReason1);
                                            }
                                            XmlNode signDateTime = signatory.SelectSingleNode("signdatetime");
                                            XmlNode signDateTime1 = signatory.SelectSingleNode("signdatetime");
                                            // The sign time is UTC, formatted 'yyyy-MM-dd
                                            // HH:mm:ss'; fnGetListofSecureDocumentsfromXML parses
                                            // it with the invariant culture.
                                            if (signDateTime != null)
                                            {
                                                //UTC
                                                signDateTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                                                signatory.ReplaceChild(signDateTime, signDateTime1);
                                            }

                                            // Consent is only recorded for documents configured to
                                            // ask for it on every document.
                                            if (bshowconsentforeverydoc)
                                            {
                                                XmlNode consent = signatory.SelectSingleNode("consentstatus");
                                                XmlNode consent1 = signatory.SelectSingleNode("consentstatus");
                                                if (consent != null)
                                                {
                                                    // Both variables refer to the same node, so setting
                                                    // InnerText on either updates it.
                                                    consent1.InnerText = consentstatus;
                                                    signatory.ReplaceChild(consent1, consent);
                                                }
                                                else
                                                {
                                                    XmlElement xEleConsent = xdoc.CreateElement("consentstatus");
                                                    xEleConsent.InnerText = consentstatus;
                                                    signatory.AppendChild(xEleConsent);
                                                }
                                            }

                                            // signused receives the value passed by the caller,
                                            // including an empty string.
                                            XmlNode xmlsignusednode = signatory.SelectSingleNode("signused");
                                            XmlNode xmlsignusednode1 = signatory.SelectSingleNode("signused");
                                            if (xmlsignusednode != null)
                                            {
                                                xmlsignusednode.InnerText = signused;
                                                signatory.ReplaceChild(xmlsignusednode1, xmlsignusednode);

                                                signatories1.ReplaceChild(signatory, metaDataNodeToChangeFrom2);
                                                metadataNode.ReplaceChild(signatories1, signatories);
                                            }
                                            else
                                            {
                                                XmlElement xEleConsent = xdoc.CreateElement("signused");
                                                xEleConsent.InnerText = signused;
                                                signatory.AppendChild(xEleConsent);
                                            }

                                            XmlNode xmlstampusednode = signatory.SelectSingleNode("stampused");
                                            XmlNode xmlstampusednode1 = signatory.SelectSingleNode("stampused");
                                            if (xmlstampusednode != null)
                                            {
                                                xmlstampusednode.InnerText = stampused;
                                                signatory.ReplaceChild(xmlstampusednode1, xmlstampusednode);

                                                signatories1.ReplaceChild(signatory, metaDataNodeToChangeFrom2);
                                                metadataNode.ReplaceChild(signatories1, signatories);
                                            }
                                            else
                                            {
                                                XmlElement xEleConsent = xdoc.CreateElement("stampused");
                                                xEleConsent.InnerText = stampused;
                                                signatory.AppendChild(xEleConsent);
                                            }

                                            // hassigned is set to 'Yes' once the signatory has
                                            // acted, including for a decline; the decline itself
                                            // is recorded separately in hasdeclined.
                                            XmlNode hasSigned = signatory.SelectSingleNode("hassigned");
                                            XmlNode hasSigned1 = signatory.SelectSingleNode("hassigned");
                                            if (hasSigned != null)
                                            {
                                                hasSigned.InnerText = "Yes";
                                                signatory.ReplaceChild(hasSigned, hasSigned1);

                                                signatories1.ReplaceChild(signatory, metaDataNodeToChangeFrom2);
                                                metadataNode.ReplaceChild(signatories1, signatories);
                                                // break stops after strLoginId's entry, so later
                                                // signatories are left unchanged.
                                                break;
                                            }
                                        }
                                    }
                                }
                                //update docstatus
                                XmlNode docStatus = metadataNode.SelectSingleNode("docstatus");
                                XmlNode docStatus1 = metadataNode.SelectSingleNode("docstatus");
                                // The recomputed status is written into this row's copy. Without a
                                // docstatus element the status is not stored, but the row is still
                                // updated.
                                if (docStatus != null)
                                {
                                    docStatus.InnerText = finalDocStatus;
                                    metadataNode.ReplaceChild(docStatus, docStatus1);
                                    newMasterDoc.ReplaceChild(metadataNode, metaDataNodeToChangeFrom);
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }

                                // Captured after all edits; the caller passes it to
                                // UpdateNextSignatoryFromOwnerService and to the audit log.
                                metadatatobeupdated = metadataNode.InnerXml;
                                // The whole document is encrypted and stored as UTF-8 bytes.
                                string strData = KSecure.SymmIOS.Encrypt(xdoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                                command = new MySqlCommand();
                                command.Connection = connection;
                                // Bound to the caller's transaction, so this update commits or
                                // rolls back with the rest.
                                command.Transaction = transaction;
                                // Only the signer's own row gets hassigned='Yes' in the column,
                                // which is what fnValidateAndGetDocumentForSigning checks to
                                // refuse a second signing.
                                if (name.ToLower().Equals(strLoginId.ToLower()))
                                {
                                    command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified,hassigned='Yes'where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";
                                }
                                else
                                {
                                    command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";
                                }
                                MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                                MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);


                                paramId.Value = name;
                                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                paramMetaData.Value = metadata;
                                paramDocRefId.Value = strReferanceNo;


                                command.Parameters.Add(paramId);
                                command.Parameters.Add(paramDate);
                                command.Parameters.Add(paramMetaData);
                                command.Parameters.Add(paramDocRefId);


                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    flag = false;
                                }


                                //return the position of the next signatory
                                if (signtype.Equals("sequential", StringComparison.OrdinalIgnoreCase))
                                {
                                    // For sequential documents not yet Completed, the one-based
                                    // position of strLoginId equals the zero-based index of the
                                    // next signatory: a signer second of three gives 2, pointing
                                    // at the third. Completed or Parallel gives 0, which the
                                    // caller reads as no next signatory.
                                    if (finalDocStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nextidtobeupdated = 0;
                                    }
                                    else
                                    {
                                        nextidtobeupdated = signatorypositionForNoti;
                                    }
                                }
                                else
                                {
                                    nextidtobeupdated = 0;
                                }


                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the caller sees false and decides whether to roll back.
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            return flag;



        }

        /// <summary>
        /// Gives the next signatory their copy. An existing row for name and strReferanceNo is
        /// overwritten with metadata wrapped in securedocument and metadata tags, and its hassigned
        /// column reset to 'No'; otherwise a row is inserted with hassigned 'No'. The update joins
        /// the caller's transaction. On an exception the given transaction is rolled back and false
        /// returned; strError stays empty on every path.
        /// </summary>
        public static bool UpdateNextSignatoryFromOwnerService(string strReferanceNo, string metadata, out string strError, MySqlConnection connection, string name, MySqlTransaction transaction)
        {
            MySqlCommand command = null;
            MySqlDataReader dr = null;
            bool flag = false;
            strError = "";
            try
            {
                // name is lowercased before use, so inserted rows store the email in lowercase.
                name = name.ToLower();
                command = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                command.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferanceNo.ToLower();
                dr = command.ExecuteReader();
                if (dr.Read())
                {
                    //update

                    string finalstring = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                    // The reader must be closed before the UPDATE on the same connection.
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }

                    string strData = KSecure.SymmIOS.Encrypt(finalstring, KSecure.Constants.IOSEXCHANGE);
                    byte[] strDataBytes = Encoding.UTF8.GetBytes(strData);
                    command = new MySqlCommand();
                    command.Connection = connection;
                    command.Transaction = transaction;

                    // Resetting hassigned to 'No' lets fnValidateAndGetDocumentForSigning find
                    // this row as the signatory's unsigned document.
                    command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified,hassigned=@hassigned where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";

                    MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                    MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                    MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, strDataBytes.Length);
                    MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);
                    MySqlParameter paramhassigned = new MySqlParameter("@hassigned", MySqlDbType.VarChar);


                    paramId.Value = name;
                    paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    paramMetaData.Value = strDataBytes;
                    paramDocRefId.Value = strReferanceNo;
                    paramhassigned.Value = "No";

                    command.Parameters.Add(paramId);
                    command.Parameters.Add(paramDate);
                    command.Parameters.Add(paramMetaData);
                    command.Parameters.Add(paramDocRefId);
                    command.Parameters.Add(paramhassigned);


                    if (command.ExecuteNonQuery() >= 1)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                }
                else
                {
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    // No existing row: insert through fnInsertSignatoryMetadata, which builds its
                    // own command.
                    if (fnInsertSignatoryMetadata(metadata, connection, command, name, strReferanceNo, "No"))
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }


                }
            }
            catch (Exception ex)
            {
                if (transaction != null)
                {
                    // Rolls back the transaction that was passed in.
                    transaction.Rollback();
                    transaction = null;
                }

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                flag = false;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }//Close                                
            }
            return flag;
        }
        /// <summary>
        /// Returns true when the file exists but cannot be opened for reading with FileShare.None,
        /// meaning another handle has it open. Returns false when the open succeeds or the file
        /// does not exist. Any exception is reported as in use, including a permission error, and
        /// the callers' empty do-while loops keep polling while it returns true.
        /// </summary>
        public static bool CheckIfFileIsBeingUsed(string fileName)
        {
            FileStream inputStream = null;
            try
            {
                if (File.Exists(fileName))
                {
                    // FileShare.None asks for exclusive access; the open fails if any other
                    // handle, reading or writing, is open.
                    inputStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                    inputStream.Flush();
                    inputStream.Close();
                    inputStream = null;
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                if (inputStream != null)
                {
                    inputStream.Flush();
                    inputStream.Close();
                }
            }

        }
        /// <summary>
        /// Sets docexpiry to strExpireDate on the first element of the owner's metadata file whose
        /// docreference matches docRefNo. It returns that element's signatory emails as a
        /// comma-terminated list, e.g. 'a,b,' for two signatories, which
        /// fnUpdateSignatoryDocMetaDataExpiryDate then splits. A missing file gives false with no
        /// message, and a failed decryption gives false with a message. Other exceptions are logged
        /// and rethrown.
        /// </summary>
        public static bool fnUpdateDocumentOwnerMetaDataExpiryDate(string strIndividualFolderPath, string strLoginID, string strExpireDate, string docRefNo, out string signatories, out string strError)
        {
            bool flag = false;
            signatories = string.Empty;
            strError = "";
            try
            {
                // The lowercase login matches the folder created by fnSaveDocumentMetaData.
                strLoginID = strLoginID.ToLower();
                string strXMLFilePath = System.IO.Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");

                if (System.IO.File.Exists(strXMLFilePath))
                {
                    string filecontent = System.IO.File.ReadAllText(strXMLFilePath);
                    string strmetaDataContent = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(filecontent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContent))
                    {
                        strError = "Unable to save document";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        XmlDocument xdoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontent))
                        {
                            xdoc.LoadXml(strmetaDataContent);
                        }
                        XmlNodeList metanodes = xdoc.SelectNodes("/securedocument/metadata");
                        if (metanodes.Count > 0)
                        {
                            for (int i = 0; i < metanodes.Count; i++)
                            {
                                XmlNode metanode = metanodes.Item(i);
                                XmlNode childnode = metanodes.Item(i);
                                // Only docreference is compared, not lid; the first match is
                                // updated and the loop breaks.
                                if (metanode["docreference"] != null && metanode["docreference"].InnerText.Equals(docRefNo, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");
                                    XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                    //get all the signatories for the document
                                    XmlNodeList signatoryNodes = metanode.SelectSingleNode("signatories").SelectNodes("signatoryinfo");
                                    // Requires signatories and a signatoryname in each
                                    // signatoryinfo; each name is appended followed by a comma.
                                    foreach (XmlNode node in signatoryNodes)
                                    {
                                        signatories = signatories + node.SelectSingleNode("signatoryname").InnerText + ",";
                                    }

                                    XmlNode oldDocStatus = metanode.SelectSingleNode("docexpiry");
                                    XmlNode newDocStatus = metanode.SelectSingleNode("docexpiry");

                                    if (oldDocStatus != null)
                                    {
                                        // The date string is stored as given. Readers parse it
                                        // with the invariant culture, so it must be in a form that
                                        // culture accepts.
                                        oldDocStatus.InnerText = strExpireDate;
                                        metanode.ReplaceChild(oldDocStatus, newDocStatus);

                                        // Append the child to the master document with updated metadataNodeList
                                        newMasterDoc.ReplaceChild(metanode, childnode);

                                        // Update the master document with new content
                                        xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                    }
                                    // Saved and encrypted even when the element has no docexpiry,
                                    // so true can be returned without any change.
                                    xdoc.Save(strXMLFilePath);
                                    KHelper.EncryptFileData(strXMLFilePath);

                                    KHelper.fnCaptureInfoToLogs("Owner file updated successfully", false, "");
                                    flag = true;
                                    break;

                                }
                            }
                        }
                    }
                }
                else
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return flag;
        }
        /// <summary>
        /// Applies the new expiry date to each signatory's dds_documents row inside one
        /// transaction, using the comma-separated list from
        /// fnUpdateDocumentOwnerMetaDataExpiryDate. It commits when the last attempted UPDATE
        /// succeeded and rolls back otherwise; a missing row or a mismatched reference does not
        /// change flag. Exceptions are logged and rethrown, and the connection is left open.
        /// </summary>
        public static bool fnUpdateSignatoryDocMetaDataExpiryDate(MySqlConnection connection, string strReferanceNo, string strLoginId, string strExpireDate, string signatories)
        {
            MySqlDataReader dr = null;
            bool flag = false;
            try
            {
                // Empty items are dropped, so the trailing comma from the owner-side method adds
                // no entry.
                List<string> signatoriesl = signatories.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                // Begun before the loop, so all rows change together or not at all.
                MySqlTransaction transaction = connection.BeginTransaction();
                for (int i = 0; i < signatoriesl.Count; i++)
                {
                    MySqlCommand command = new MySqlCommand("SELECT metadata FROM dds_documents WHERE Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)", connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = signatoriesl[i];
                    command.Parameters.Add("@docrefid", MySqlDbType.VarChar).Value = strReferanceNo;
                    // Any reader left from the previous iteration is closed before the next query
                    // on this connection.
                    dr?.Close();
                    dr = command.ExecuteReader();
                    string strmetaDataContentDecrypted = string.Empty;
                    if (dr.Read())
                    {
                        // Copy the blob and release the reader before the UPDATE.
                        string strmetaDataContent = Encoding.UTF8.GetString((byte[])dr["metadata"]).ToString();
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                        KSecure.SymmIOS.Decrypt(strmetaDataContent, KSecure.Constants.IOSEXCHANGE, out strmetaDataContentDecrypted);
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.LoadXml(strmetaDataContentDecrypted);
                        XmlNode metadataNode = xdoc.SelectSingleNode("/securedocument/metadata");
                        if (metadataNode != null)
                        {
                            XmlNode metaDataNodeToChangeFrom = metadataNode;
                            if (metadataNode["docreference"] != null && metadataNode["docreference"].InnerText.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                            {
                                XmlNode oldMasterDoc = xdoc.SelectSingleNode("/securedocument");
                                XmlNode newMasterDoc = xdoc.SelectSingleNode("/securedocument");

                                XmlNode oldDocStatus = metadataNode.SelectSingleNode("docexpiry");
                                XmlNode newDocStatus = metadataNode.SelectSingleNode("docexpiry");

                                if (oldDocStatus != null)
                                {
                                    // The same node is in both variables, so the text is set in
                                    // place.
                                    oldDocStatus.InnerText = strExpireDate;
                                    metadataNode.ReplaceChild(oldDocStatus, newDocStatus);

                                    newMasterDoc.ReplaceChild(metadataNode, metaDataNodeToChangeFrom);
                                    xdoc.ReplaceChild(newMasterDoc, oldMasterDoc);
                                }

                                string strData = KSecure.SymmIOS.Encrypt(xdoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                                byte[] metadata = Encoding.UTF8.GetBytes(strData);
                                command = new MySqlCommand();
                                command.Connection = connection;
                                // The UPDATE joins the transaction opened above.
                                command.Transaction = transaction;
                                command.CommandText = "UPDATE dds_documents SET metadata=@metadata,modified=@modified where Lower(email)=Lower(@email_id) && Lower(docrefid)=Lower(@docrefid)";

                                MySqlParameter paramId = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter paramDate = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                MySqlParameter paramMetaData = new MySqlParameter("@metadata", MySqlDbType.LongBlob, metadata.Length);
                                MySqlParameter paramDocRefId = new MySqlParameter("@docrefid", MySqlDbType.VarChar);


                                paramId.Value = signatoriesl[i];
                                paramDate.Value = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                paramMetaData.Value = metadata;
                                paramDocRefId.Value = strReferanceNo;


                                command.Parameters.Add(paramId);
                                command.Parameters.Add(paramDate);
                                command.Parameters.Add(paramMetaData);
                                command.Parameters.Add(paramDocRefId);


                                if (command.ExecuteNonQuery() >= 1)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    flag = false;
                                }

                            }
                        }
                    }

                }
                dr?.Close();
                // Example: signatories 'a,b,c' where b's update changes no rows and c's succeeds:
                // flag ends true, and the commit keeps every change made, including a's.
                if (flag)
                {
                    transaction.Commit();
                    transaction = null;
                }
                else
                {
                    transaction.Rollback();
                    transaction = null;
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");

                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            return flag;
        }
    }
}
