/*
 * Keeps request records as XML and provides create, look-up, list and status-change operations
 * against two stores. One store is a file holding a single rms root with one request element per
 * record; the other is a MySQL table named rms where each row keeps one request fragment in
 * xmldata, next to gxkid, requestid, sender and date columns. Each file operation decrypts the
 * whole file with SymmIOS.Decrypt, works on an XmlDocument, then saves plain XML and passes the
 * path to KHelper.EncryptFileData. The cloud methods decrypt per row and re-encrypt with
 * SymmIOS.Encrypt before writing. Each cloud method closes the connection it was given in its
 * finally block, so callers must reopen it before the next call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using KSecure;

namespace KHelperFunctions {
    /// <summary>
    /// Holds only static methods and no fields, so nothing is kept between calls; the file and
    /// table layouts are the only state shared by the methods.
    /// </summary>
    public class RMSFunctions {
        /// <summary>
        ///     Function which adds a request to the file
        /// </summary>
        /// <param name="sender">
        ///     No one 
        /// </param>
        /// <param name="RMSFilePath">
        ///     where the rms file will be saved
        /// </param>
        /// <param name="strRequester">
        ///     requester of the file
        /// </param>
        /// <param name="gxkid">
        ///     gxkid which is requested
        /// </param>
        /// <param name="reasonforrequest">
        ///     reason for request
        /// </param>
        /// <param name="emails">
        ///     emails which need to be emailed
        /// </param>
        /// <param name="requestid">
        ///     requestid for the request created
        /// </param>
        /// <param name="strerror">
        ///     error which has occured
        /// </param>
        /// <returns>
        ///     True-if request added successfully.
        ///     False-if unable to add request
        /// </returns>
        public static bool fnAddRMSRequest(string sender, string RMSFilePath, string strRequester, string gxkid, string reasonforrequest, string emails, string strsubject, string senton, out string requestid, out string strerror) {
            // The result stays false unless one of the write paths finishes; exceptions are caught
            // at the end and reported through strerror, not thrown.
            var blnReturn = false;
            requestid = string.Empty;
            strerror = string.Empty;
            try {
                // A fresh GUID is made before any lookup and returned as requestid. If an existing
                // matching record is found, requestid is overwritten with that record's id, so the
                // caller gets either the reused id or the new one.
                var strid = Guid.NewGuid().ToString();
                requestid = strid;
                // d starts as the current time and is replaced by the parsed senton when one is
                // given. It is written into a record only when senton is non-empty, so the default
                // never reaches the file. A senton string the invariant culture cannot parse
                // throws here and ends the call in the catch.
                var d = DateTime.Now;
                if (!string.IsNullOrEmpty(senton)) {
                    d = Convert.ToDateTime(senton, CultureInfo.InvariantCulture);
                }
                // Three cases follow: the file exists and decrypts (merge into it), the file
                // exists but is empty (write a new document), or the file is missing (write a new
                // document).
                if (File.Exists(RMSFilePath)) {
                    var filecontents = File.ReadAllText(RMSFilePath);
                    var decrytedxml = string.Empty;
                    // On a decryption failure the method only logs: blnReturn stays false and
                    // strerror stays empty, so the caller sees a failure with no message.
                    if (!SymmIOS.Decrypt(filecontents, Constants.IOSEXCHANGE, out decrytedxml)) {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file");
                    } else {
                        var doc = new XmlDocument();
                        // The load is guarded by the raw file text. When that text is empty
                        // nothing is loaded, doc has no root, nds below is empty, and control
                        // reaches the empty-file branch.
                        if (!string.IsNullOrEmpty(filecontents)) {
                            doc.LoadXml(decrytedxml);
                        }
                        // Every record is expected directly under the rms root; records placed
                        // anywhere else are not seen by any of the file methods.
                        var nds = doc.SelectNodes("/rms/request");

                        // When records exist, a duplicate is searched for first, and a new record
                        // is appended only if none matches.
                        if (nds.Count > 0) {
                            #region

                            var isfound = false;
                            // The new email list is split on ';' with no trimming, so "a;b" and
                            // "a; b" produce different entries and do not match each other.
                            var lstemails = emails.Split(';').ToList();

                            #region

                            // A record counts as the same request when its gxkid and requester
                            // equal the new ones ignoring case, its status is anything other than
                            // Denied, and its stored email list holds the same addresses with the
                            // same count. The first such record wins.
                            foreach (XmlNode nd1 in nds) {
                                var childNode = nd1;
                                var ndgxkid = nd1.SelectSingleNode("gxkid");
                                var ndstatus = nd1.SelectSingleNode("status");
                                var gxkidlocation = string.Empty;
                                if (ndgxkid != null) {
                                    gxkidlocation = ndgxkid.InnerText;
                                }
                                var ndemailss = nd1.SelectSingleNode("emails");
                                var ememailss = string.Empty;
                                if (ndemailss != null) {
                                    ememailss = ndemailss.InnerText;
                                }
                                // Every record reached here needs a status child. A record without
                                // one makes InnerText throw, which ends the whole call in the
                                // catch.
                                var strstatus = ndstatus.InnerText;
                                var ndrequester = nd1.SelectSingleNode("requester");
                                var nodRequeserColleged = string.Empty;
                                if (ndrequester != null) {
                                    nodRequeserColleged = ndrequester.InnerText;
                                }
                                if (gxkidlocation.Equals(gxkid, StringComparison.OrdinalIgnoreCase) &&
                                    !strstatus.Equals("Denied", StringComparison.OrdinalIgnoreCase)&&
                                    nodRequeserColleged.Equals(strRequester, StringComparison.OrdinalIgnoreCase)) {
                                        
                                    // Each new address found in the stored list adds one, but only
                                    // when both lists have the same length. Stored "a;b" with new
                                    // "b;a" gives 2 == 2, a match. Stored "a;b;c" with new "a;b"
                                    // gives 0, no match. New "a;a" against stored "a;b" also gives
                                    // 2 == 2. An empty stored list leaves the count at 0, and
                                    // Split always returns at least one entry, so that record
                                    // never matches.
                                    var emailsfound = 0;
                                    if (!string.IsNullOrEmpty(ememailss)) {
                                        var lstprestentemails = ememailss.Split(';').ToList();
                                        foreach (var sin in lstemails) {
                                            if (lstprestentemails.Contains(sin, StringComparer.OrdinalIgnoreCase) && lstprestentemails.Count == lstemails.Count) {
                                                emailsfound = emailsfound + 1;
                                            }
                                        }
                                    }
                                    // On a match the existing record is reused. Its requestid
                                    // replaces the fresh GUID, modified is stamped with the
                                    // current time, and reasonforrequest is overwritten only when
                                    // a new reason is supplied.
                                    if (emailsfound == lstemails.Count) {
                                        blnReturn = true;
                                        requestid = nd1.SelectSingleNode("requestid").InnerText;
                                        // fn and rn both select the same rms root element.
                                        var fn = doc.SelectSingleNode("/rms");
                                        var rn = doc.SelectSingleNode("/rms");
                                        #region For modified date updation

                                        var modifiedNode = nd1.SelectSingleNode("modified");
                                        var modifiedNodeOld = nd1.SelectSingleNode("modified");
                                        if (modifiedNode != null) {
                                            // Times are local and use the "yyyy/MM/dd HH:mm:ss"
                                            // pattern, the same format used for created, modified
                                            // and senton throughout this class.
                                            modifiedNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                            // Both SelectSingleNode calls return the same element,
                                            // so each ReplaceChild here swaps a node for itself.
                                            // The change that matters is the InnerText assignment
                                            // before it.
                                            nd1.ReplaceChild(modifiedNode, modifiedNodeOld);
                                            rn.ReplaceChild(nd1, childNode);
                                            doc.ReplaceChild(rn, fn);
                                        }

                                        #endregion

                                        #region For the reason for updation

                                        var reasonforrequest1 = nd1.SelectSingleNode("reasonforrequest");
                                        var reasonforrequest2 = nd1.SelectSingleNode("reasonforrequest");
                                        // An empty reason keeps the stored one, so repeating a
                                        // request without a reason only refreshes the modified
                                        // time.
                                        if (!string.IsNullOrEmpty(reasonforrequest)) {
                                            reasonforrequest1.InnerText = reasonforrequest;
                                            nd1.ReplaceChild(reasonforrequest1, reasonforrequest2);
                                            rn.ReplaceChild(nd1, childNode);
                                            doc.ReplaceChild(rn, fn);
                                        }

                                        #endregion

                                        isfound = true;
                                        // Save writes plain XML to the path, and EncryptFileData
                                        // is then called on it. The break stops the search at the
                                        // first match.
                                        doc.Save(RMSFilePath);
                                        KHelper.EncryptFileData(RMSFilePath);
                                        break;
                                    }
                                }
                            }

                            #endregion

                            // With no match, a new record is built with status Requested and an
                            // empty reasonfordeny. Children are appended in a fixed order, and
                            // senton comes last, only when supplied.
                            if (!isfound) {
                                // A null namespace gives unqualified elements, matching the plain
                                // names used by every SelectSingleNode in this class.
                                var rms = doc.CreateNode(XmlNodeType.Element, "request", null);
                                var requestel = doc.CreateNode(XmlNodeType.Element, "requester", null);
                                requestel.InnerText = strRequester;
                                var reqsuuid = doc.CreateNode(XmlNodeType.Element, "requestid", null);
                                reqsuuid.InnerText = strid;
                                var gxkidel = doc.CreateNode(XmlNodeType.Element, "gxkid", null);
                                gxkidel.InnerText = gxkid;
                                var emailsel = doc.CreateNode(XmlNodeType.Element, "emails", null);
                                emailsel.InnerText = emails;
                                var reasonforrequestel = doc.CreateNode(XmlNodeType.Element, "reasonforrequest", null);
                                reasonforrequestel.InnerText = reasonforrequest;
                                var statusel = doc.CreateNode(XmlNodeType.Element, "status", null);
                                statusel.InnerText = "Requested";
                                var reasonfordenyel = doc.CreateNode(XmlNodeType.Element, "reasonfordeny", null);
                                reasonfordenyel.InnerText = "";
                                var createdate = doc.CreateNode(XmlNodeType.Element, "created", null);
                                // created and modified come from separate DateTime.Now calls, so
                                // they can differ when the clock crosses a second between the two
                                // calls.
                                createdate.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                var modifieddate = doc.CreateNode(XmlNodeType.Element, "modified", null);
                                modifieddate.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                var senderele = doc.CreateNode(XmlNodeType.Element, "sender", null);
                                senderele.InnerText = sender;
                                var subject = doc.CreateNode(XmlNodeType.Element, "subject", null);
                                subject.InnerText = strsubject;
                                rms.AppendChild(requestel);
                                rms.AppendChild(reqsuuid);
                                rms.AppendChild(gxkidel);
                                rms.AppendChild(emailsel);
                                rms.AppendChild(reasonforrequestel);
                                rms.AppendChild(statusel);
                                rms.AppendChild(reasonfordenyel);
                                rms.AppendChild(createdate);
                                rms.AppendChild(modifieddate);
                                rms.AppendChild(senderele);
                                rms.AppendChild(subject);
                                if (!string.IsNullOrEmpty(senton)) {
                                    var annualexpire = doc.CreateNode(XmlNodeType.Element, "senton", null);
                                    // senton is stored reformatted through d rather than as the
                                    // caller passed it.
                                    annualexpire.InnerText = d.ToString("yyyy/MM/dd HH:mm:ss");
                                    rms.AppendChild(annualexpire);
                                }
                                var fn = doc.SelectSingleNode("/rms");
                                var rn = doc.SelectSingleNode("/rms");
                                // The new record is appended after all existing ones under the
                                // root.
                                rn.AppendChild(rms);
                                doc.ReplaceChild(rn, fn);
                                doc.Save(RMSFilePath);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnReturn = true;
                            }

                            #endregion
                        } else if (string.IsNullOrEmpty(filecontents)) {
                            #region

                            // With an empty file there is nothing to compare against, so a whole
                            // document with one request is built as text and overwrites the file.
                            var strxml = new KParameterXmlGenerator();
                            strxml.fnAddParameter("requester", strRequester);
                            strxml.fnAddParameter("requestid", strid);
                            strxml.fnAddParameter("gxkid", gxkid);
                            strxml.fnAddParameter("emails", emails);
                            strxml.fnAddParameter("reasonforrequest", reasonforrequest);
                            strxml.fnAddParameter("status", "Requested");
                            strxml.fnAddParameter("reasonfordeny", "");
                            strxml.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            strxml.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            strxml.fnAddParameter("sender", sender);
                            strxml.fnAddParameter("subject", strsubject);
                            if (!string.IsNullOrEmpty(senton)) {
                                strxml.fnAddParameter("senton", d.ToString("yyyy/MM/dd HH:mm:ss"));
                            }
                            // The generator output is wrapped in rms and request tags so the file
                            // has the /rms/request shape the readers select.
                            var encrypteddata = "<rms><request>" + strxml.fnGetXml("",false) + "</request></rms>";
                            // WriteAllText replaces the file's whole content, and EncryptFileData
                            // is called on the result just as after doc.Save.
                            File.WriteAllText(RMSFilePath, encrypteddata);
                            KHelper.EncryptFileData(RMSFilePath);
                            blnReturn = true;

                            #endregion
                        } else {
                            #region

                            // This branch runs when the decrypted document loaded but has no
                            // /rms/request nodes. It needs the root to be rms: otherwise rn is
                            // null, AppendChild throws, and the catch returns false.
                            var rms = doc.CreateNode(XmlNodeType.Element, "request", null);
                            var requestel = doc.CreateNode(XmlNodeType.Element, "requester", null);
                            requestel.InnerText = strRequester;
                            var reqsuuid = doc.CreateNode(XmlNodeType.Element, "requestid", null);
                            reqsuuid.InnerText = strid;
                            var gxkidel = doc.CreateNode(XmlNodeType.Element, "gxkid", null);
                            gxkidel.InnerText = gxkid;
                            var emailsel = doc.CreateNode(XmlNodeType.Element, "emails", null);
                            emailsel.InnerText = emails;
                            var reasonforrequestel = doc.CreateNode(XmlNodeType.Element, "reasonforrequest", null);
                            reasonforrequestel.InnerText = reasonforrequest;
                            var statusel = doc.CreateNode(XmlNodeType.Element, "status", null);
                            statusel.InnerText = "Requested";
                            var reasonfordenyel = doc.CreateNode(XmlNodeType.Element, "reasonfordeny", null);
                            reasonfordenyel.InnerText = "";
                            var createdate = doc.CreateNode(XmlNodeType.Element, "created", null);
                            createdate.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            var modifieddate = doc.CreateNode(XmlNodeType.Element, "modified", null);
                            modifieddate.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            var senderele = doc.CreateNode(XmlNodeType.Element, "sender", null);
                            senderele.InnerText = sender;
                            var subject = doc.CreateNode(XmlNodeType.Element, "subject", null);
                            subject.InnerText = strsubject;
                            rms.AppendChild(requestel);
                            rms.AppendChild(reqsuuid);
                            rms.AppendChild(gxkidel);
                            rms.AppendChild(emailsel);
                            rms.AppendChild(reasonforrequestel);
                            rms.AppendChild(statusel);
                            rms.AppendChild(reasonfordenyel);
                            rms.AppendChild(createdate);
                            rms.AppendChild(modifieddate);
                            rms.AppendChild(senderele);
                            rms.AppendChild(subject);
                            if (!string.IsNullOrEmpty(senton)) {
                                var annualexpire = doc.CreateNode(XmlNodeType.Element, "senton", null);
                                annualexpire.InnerText = d.ToString("yyyy/MM/dd HH:mm:ss");
                                rms.AppendChild(annualexpire);
                            }
                            var fn = doc.SelectSingleNode("/rms");
                            var rn = doc.SelectSingleNode("/rms");
                            rn.AppendChild(rms);
                            doc.ReplaceChild(rn, fn);
                            doc.Save(RMSFilePath);
                            KHelper.EncryptFileData(RMSFilePath);
                            blnReturn = true;

                            #endregion
                        }
                    }
                } else {
                    #region

                    // A missing file gets the same single-request document as the empty-file
                    // branch. WriteAllText creates the file, but its folder must already exist.
                    var strxml = new KParameterXmlGenerator();
                    strxml.fnAddParameter("requester", strRequester);
                    strxml.fnAddParameter("requestid", strid);
                    strxml.fnAddParameter("gxkid", gxkid);
                    strxml.fnAddParameter("emails", emails);
                    strxml.fnAddParameter("reasonforrequest", reasonforrequest);
                    strxml.fnAddParameter("status", "Requested");
                    strxml.fnAddParameter("reasonfordeny", "");
                    strxml.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    strxml.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    strxml.fnAddParameter("sender", sender);
                    strxml.fnAddParameter("subject", strsubject);
                    if (!string.IsNullOrEmpty(senton)) {
                        strxml.fnAddParameter("senton", d.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    var encrypteddata = "<rms><request>" + strxml.fnGetXml("",false) + "</request></rms>";
                    File.WriteAllText(RMSFilePath, encrypteddata);
                    KHelper.EncryptFileData(RMSFilePath);
                    blnReturn = true;

                    #endregion
                }
            } catch (Exception ex) {
                // blnReturn is not reset here, so it keeps whatever value was set before the
                // throw; only the message is passed back.
                strerror = ex.Message;
            }
            return blnReturn;
        }

        /// <summary>
        ///     Function which adds a request to the cloud database
        /// </summary>
        /// <param name="connection">
        ///     connection to the cloud database
        /// </param>
        /// <param name="sender">
        ///     user who is sending the request which is usually login email
        /// </param>
        /// <param name="strRequester">
        ///     requester
        /// </param>
        /// <param name="gxkid">
        ///     gxkid which is being shared
        /// </param>
        /// <param name="reasonforrequest">
        ///     reason for request
        /// </param>
        /// <param name="emails">
        ///     emails to which the request has to be sent
        /// </param>
        /// <param name="requestid">
        ///     requestid of the exisiting request/ or else creation of a new request
        /// </param>
        /// <param name="strsubject">
        ///     email subject which has to be sent
        /// </param>
        /// <param name="senton">
        ///     Day at which the request has to be sent for the summary
        /// </param>
        /// <param name="strerror">
        ///     error which has occured while sending the details
        /// </param>
        /// <returns>
        ///     True-if the request has been created succusfully
        ///     False-if the request creation fails.
        /// </returns>
        public static bool fnAddRMSRequest_Cloud(MySql.Data.MySqlClient.MySqlConnection connection, string sender, string strRequester, string gxkid, string reasonforrequest, string emails, out string requestid, string strsubject, string senton, out string strerror) {
            // The work runs in phases. First, every row for the gxkid is scanned for a matching
            // request. If one is found, its reason and modified time are updated. If none is
            // found, or the update changes no row, a new row is inserted.
            var blnReturn = false;
            MySql.Data.MySqlClient.MySqlDataReader mysqlreader = null;
            strerror = string.Empty;
            requestid = string.Empty;
            strerror = string.Empty;
            try {
                // Lower on both sides makes the gxkid match ignore case in SQL, and the value is
                // passed as a parameter rather than joined into the text.
                var strSqlQuery = "select requestid,xmldata from rms where Lower(gxkid)=Lower(@gxkid)";
                var cmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                cmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid;
                mysqlreader = cmd.ExecuteReader();
                while (mysqlreader.Read()) {
                    // Each xmldata value is one encrypted request fragment with no outer element.
                    // Wrapping the decrypted text in request tags gives LoadXml the single root it
                    // needs.
                    var strencryptedxml = mysqlreader["xmldata"].ToString();
                    var filecontents = string.Empty;
                    // The bool from Decrypt is not checked, so a row that fails to decrypt still
                    // goes on to LoadXml.
                    SymmIOS.Decrypt(strencryptedxml, Constants.IOSEXCHANGE, out filecontents);
                    // With an empty requester every row is skipped, so nothing can match and a new
                    // request is inserted.
                    if (!string.IsNullOrEmpty(strRequester)) {
                        filecontents = "<request>" + filecontents + "</request>";
                        var doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontents)) {
                            doc.LoadXml(filecontents);
                        }
                        // The wrapper is the root, so each row yields exactly one node. The loop
                        // runs once per row, and the Count test inside it holds whenever the body
                        // runs.
                        var nds = doc.SelectNodes("/request");
                        foreach (XmlNode nd in nds) {
                            if (nds.Count > 0) {
                                var lstemails = emails.Split(';').ToList();
                                var requester = nd.SelectSingleNode("requester");
                                var ndgxkid = nd.SelectSingleNode("gxkid");
                                var ndemails = nd.SelectSingleNode("emails");
                                var ndstatus = nd.SelectSingleNode("status");
                                // requester, gxkid and emails must all be present for a row to be
                                // considered. status is read without a check, so such a row must
                                // also have one.
                                if (requester != null && ndgxkid != null && ndemails != null) {
                                    var strrequester = requester.InnerText;
                                    var strgxkid = ndgxkid.InnerText;
                                    var stremails = ndemails.InnerText;
                                    var strstatus = ndstatus.InnerText;
                                    var nodrequester = nd.SelectSingleNode("requester");
                                    var nodRequester = string.Empty;
                                    if (nodrequester != null) {
                                        nodRequester = nodrequester.InnerText;
                                    }
                                    // This applies the same duplicate rule as the file version:
                                    // requester and gxkid equal ignoring case, status not Denied,
                                    // and the same address set with the same count. The requester
                                    // element is fetched twice and compared twice.
                                    if (strrequester.Equals(strRequester, StringComparison.OrdinalIgnoreCase) &&
                                        gxkid.Equals(strgxkid, StringComparison.OrdinalIgnoreCase) &&!strstatus.Equals("Denied", StringComparison.OrdinalIgnoreCase)&&
                                        nodRequester.Equals(strRequester, StringComparison.OrdinalIgnoreCase)) {
                                        var emailsfoundcount = 0;
                                        if (!string.IsNullOrEmpty(stremails)) {
                                            var lstpresentemails = stremails.Split(';').ToList();
                                            foreach (var sin in lstemails) {
                                                if (lstpresentemails.Contains(sin, StringComparer.OrdinalIgnoreCase) && lstpresentemails.Count == lstemails.Count) {
                                                    emailsfoundcount = emailsfoundcount + 1;
                                                }
                                            }
                                        }
                                        // break leaves only the foreach, and the while keeps
                                        // reading rows. A later matching row overwrites requestid,
                                        // so the last match wins.
                                        if (emailsfoundcount == lstemails.Count) {
                                            blnReturn = true;
                                            requestid = mysqlreader["requestid"].ToString();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The reader is closed before the next command because a MySQL connection allows
                // one open reader at a time.
                if (mysqlreader != null) {
                    mysqlreader.Close();
                    mysqlreader = null;
                }
                // This phase runs only when the scan found a match. It reloads that row by gxkid
                // and requestid.
                if (!string.IsNullOrEmpty(requestid)) {
                    strSqlQuery = "select xmldata from rms where Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)";
                    cmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                    cmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid;
                    cmd.Parameters.Add("@requestid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = requestid;
                    mysqlreader = cmd.ExecuteReader();
                    var strencryptedxml = string.Empty;
                    // If several rows share this gxkid and requestid, only the last one read is
                    // kept in strencryptedxml.
                    while (mysqlreader.Read()) {
                        SymmIOS.Decrypt(mysqlreader["xmldata"].ToString(), Constants.IOSEXCHANGE, out strencryptedxml);
                        strencryptedxml = "<request>" + strencryptedxml + "</request>";
                    }
                    if (mysqlreader != null) {
                        mysqlreader.Close();
                        mysqlreader = null;
                    }
                    var doc = new XmlDocument();
                    if (!string.IsNullOrEmpty(strencryptedxml)) {
                        doc.LoadXml(strencryptedxml);
                    }
                    // The body runs at most once, because every path through it ends in break.
                    var nds = doc.SelectNodes("/request");
                    foreach (XmlNode nd in nds) {
                        if (nds.Count > 0) {
                            var modifiedNode = nd.SelectSingleNode("modified");
                            var modifiedNodeOld = nd.SelectSingleNode("modified");
                            #region For the reason for updation

                            var reasonforrequest1 = nd.SelectSingleNode("reasonforrequest");
                            var reasonforrequest2 = nd.SelectSingleNode("reasonforrequest");
                            // With no new reason the update is skipped, including the modified
                            // time. blnReturn is already true from the scan, so the method returns
                            // true with the existing requestid and inserts nothing.
                            if (string.IsNullOrEmpty(reasonforrequest)) {
                                break;
                            }
                            reasonforrequest1.InnerText = reasonforrequest;
                            nd.ReplaceChild(reasonforrequest1, reasonforrequest2);
                            if (modifiedNode != null) {
                                modifiedNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                nd.ReplaceChild(modifiedNode, modifiedNodeOld);
                            }

                            #endregion
                            // InnerXml drops the request wrapper, so the stored value stays a bare
                            // fragment, the same shape it had when read.
                            var rms = nd.InnerXml;
                            rms = SymmIOS.Encrypt(rms, Constants.IOSEXCHANGE);
                            // This WHERE lowers only the columns. The parameters are lowered in C#
                            // with ToLower, which uses the current culture.
                            strSqlQuery = "UPDATE rms SET xmldata=@xmldata, modification_date=@modification_date where Lower(gxkid)=@gxkid AND Lower(requestid)=@requestid";
                            var mysqlupdatecmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                            mysqlupdatecmd.Parameters.Add("@xmldata", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = rms;
                            mysqlupdatecmd.Parameters.Add("@modification_date", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            mysqlupdatecmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid.ToLower();
                            mysqlupdatecmd.Parameters.Add("@requestid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = requestid.ToLower();
                            // ExecuteNonQuery returns the number of affected rows. Zero sets
                            // blnReturn to false, and the method then falls through to inserting a
                            // new request under a fresh id.
                            var icount = mysqlupdatecmd.ExecuteNonQuery();
                            if (icount >= 1) {
                                blnReturn = true;
                                break;
                            }
                            blnReturn = false;
                            break;
                        }
                    }
                }
                // Insert path, reached when no match was found or the update changed no row. A new
                // GUID replaces any requestid found earlier, and the XML fields are added with
                // senton before created and modified.
                if (!blnReturn) {
                    var strid = Guid.NewGuid().ToString();
                    requestid = strid;
                    var strxml = new KParameterXmlGenerator();
                    strxml.fnAddParameter("requester", strRequester);
                    strxml.fnAddParameter("requestid", strid);
                    strxml.fnAddParameter("gxkid", gxkid);
                    strxml.fnAddParameter("emails", emails);
                    strxml.fnAddParameter("reasonforrequest", reasonforrequest);
                    strxml.fnAddParameter("status", "Requested");
                    strxml.fnAddParameter("sender", sender);
                    strxml.fnAddParameter("reasonfordeny", "");
                    strxml.fnAddParameter("subject", strsubject);
                    if (!string.IsNullOrEmpty(senton)) {
                        // senton is parsed only on this path. A value the invariant culture cannot
                        // parse throws, and the catch below rethrows it.
                        var d = Convert.ToDateTime(senton, CultureInfo.InvariantCulture);
                        strxml.fnAddParameter("senton", d.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    strxml.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    strxml.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    var strencrbive = strxml.fnGetXml("",false);
                    strencrbive = SymmIOS.Encrypt(strencrbive, Constants.IOSEXCHANGE);
                    strSqlQuery = "INSERT INTO rms (creation_date,modification_date,gxkid,requestid,sender,xmldata) VALUES (@creation_date,@modification_date,@gxkid,@requestid,@sender,@xmldata)";
                    var newcmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                    // The date columns are stored as VarChar text in the same pattern as the XML
                    // fields, so ordering them as text follows time order.
                    newcmd.Parameters.Add("@creation_date", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    newcmd.Parameters.Add("@modification_date", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    // A null gxkid or sender is stored as an empty string in its column.
                    newcmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid ?? string.Empty;
                    newcmd.Parameters.Add("@requestid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = requestid;
                    newcmd.Parameters.Add("@sender", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = sender ?? string.Empty;
                    newcmd.Parameters.Add("@xmldata", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strencrbive;
                    newcmd.ExecuteNonQuery();
                    blnReturn = true;
                }
            } catch (Exception ex) {
                // The message is recorded and the exception is rethrown, so callers of this method
                // receive the exception rather than a false result.
                blnReturn = false;
                strerror = ex.Message;
                throw;
            } finally {
                if (mysqlreader != null) {
                    mysqlreader.Close();
                    mysqlreader = null;
                }
                // The caller's connection is closed on every exit, whether the call succeeded or
                // failed.
                if (connection != null) {
                    connection.Close();
                }
            }
            return blnReturn;
        }

        /// <summary>
        ///     function which checks the status of the request and bring back all the request
        /// </summary>
        /// <param name="connection">
        ///     connection to the database
        /// </param>
        /// <param name="gxkid">
        ///     gxkid which has been shared
        /// </param>
        /// <param name="requestid">
        ///     requestid which has been created with respect to the sharing
        /// </param>
        /// <param name="requster">
        ///     requester who wants the details of sharer
        /// </param>
        /// <param name="strerror">
        ///     string describes the error while performing the action
        /// </param>
        /// <param name="requestxml">
        ///     string returns the request xml
        /// </param>
        /// <returns>
        ///     True-if the status is fetched successfully.
        ///     False-if unable to fetch the status.
        /// </returns>
        public static bool fnCheckRMSStatus_Cloud(MySql.Data.MySqlClient.MySqlConnection connection, string gxkid, string requestid, string requster, out string strerror, out string requestxml) {
            // Runs in two modes. With a requestid it returns the matching row's XML. Otherwise,
            // with a requester, it concatenates every row for the gxkid whose XML names that
            // requester.
            var blnReturn = false;
            MySql.Data.MySqlClient.MySqlDataReader mysqlreader = null;
            MySql.Data.MySqlClient.MySqlCommand cmd = null;
            strerror = string.Empty;
            requestxml = string.Empty;
            try {
                // requestid takes precedence when both are given. If both are empty, cmd stays
                // null, the ExecuteReader call below throws, and the catch rethrows.
                if (!string.IsNullOrEmpty(requestid)) {
                    var strSqlQuery = "select xmldata from rms where Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)";
                    cmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                    cmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid;
                    cmd.Parameters.Add("@requestid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = requestid;
                } else if (!string.IsNullOrEmpty(requster)) {
                    var strSqlQuery = "select xmldata from rms where Lower(gxkid)=Lower(@gxkid)";
                    cmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                    cmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid;
                }
                mysqlreader = cmd.ExecuteReader();
                while (mysqlreader.Read()) {
                    var strencryptedxml1 = mysqlreader["xmldata"].ToString();
                    var decrytedxml = string.Empty;
                    SymmIOS.Decrypt(strencryptedxml1, Constants.IOSEXCHANGE, out decrytedxml);
                    // In requestid mode the first row read is returned wrapped in request tags,
                    // and its content is not inspected.
                    if (!string.IsNullOrEmpty(requestid)) {
                        blnReturn = true;
                        requestxml = "<request>" + decrytedxml + "</request>";
                        break;
                    }
                    if (!string.IsNullOrEmpty(requster)) {
                        // The wrapper gives each fragment a single root for LoadXml, and the same
                        // wrapped text is what gets appended to the result.
                        decrytedxml = "<request>" + decrytedxml + "</request>";
                        var doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(decrytedxml)) {
                            doc.LoadXml(decrytedxml);
                        }
                        var nds = doc.SelectNodes("/request");
                        foreach (XmlNode nd in nds) {
                            if (nds.Count > 0) {
                                var ndrequester = nd.SelectSingleNode("requester");
                                var ndgxkid = nd.SelectSingleNode("gxkid");
                                if (ndrequester != null && ndgxkid != null) {
                                    var strrequester = ndrequester.InnerText;
                                    var strgxkid = ndgxkid.InnerText;
                                    // Only requester and gxkid are compared. Status is ignored, so
                                    // Denied requests are returned too.
                                    if (strrequester.Equals(requster, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(strgxkid, StringComparison.OrdinalIgnoreCase)) {
                                        var strrequestxml = decrytedxml;
                                        // Matches are appended one after another with no common
                                        // root. Two matches give
                                        // "<request>…</request><request>…</request>".
                                        requestxml = requestxml + strrequestxml;
                                        blnReturn = true;
                                    }
                                }
                            }
                        }
                    }
                }
                // When nothing is found, requestid mode fails with a message built by
                // fnGetMessageJson, while requester mode succeeds with empty XML.
                if (!blnReturn) {
                    if (!string.IsNullOrEmpty(requestid)) {
                        strerror = KHelper.fnGetMessageJson(new MultilingualMessage[] {new MultilingualMessage("There is no request present with the id:", true), new MultilingualMessage(requestid, false)});
                    } else {
                        requestxml = string.Empty;
                        blnReturn = true;
                    }
                }
            } catch (Exception ex) {
                requestxml = string.Empty;
                blnReturn = false;
                strerror = ex.Message;
                // The message is recorded and the exception is rethrown; the finally block still
                // closes the reader and the connection.
                throw;
            } finally {
                if (mysqlreader != null) {
                    mysqlreader.Close();
                    mysqlreader = null;
                }
                if (connection != null) {
                    connection.Close();
                }
            }
            return blnReturn;
        }

        /// <summary>
        ///     Function which checks the status of a particular request
        /// </summary>
        /// <param name="RMSFilePath">
        ///     Where the file exists
        /// </param>
        /// <param name="gxkid">
        ///     gxkid which has been shared
        /// </param>
        /// <param name="requestid">
        ///     requestid which has been created in association with the sharing
        /// </param>
        /// <param name="requester">
        ///     rquester of the sharing
        /// </param>
        /// <param name="strerror">
        ///     string describes the error while performing the action
        /// </param>
        /// <param name="requestxml">
        ///     string returns the request xml
        /// </param>
        /// <returns>
        ///     True-if the action is performed sucessfully
        ///     False-if the action fails
        /// </returns>
        public static bool fnCheckRMSStatus(string RMSFilePath, string gxkid, string requestid, string requester, out string strerror, out string requestxml) {
            // Reads from the file with the same two modes as the cloud version: match by
            // requestid, or collect every record of a requester for the gxkid.
            var blnReturn = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try {
                if (File.Exists(RMSFilePath)) {
                    var filecontents = File.ReadAllText(RMSFilePath);
                    var decryptedxml = string.Empty;
                    if (!SymmIOS.Decrypt(filecontents, Constants.IOSEXCHANGE, out decryptedxml)) {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file");
                        // A decryption failure returns false with a fixed message and logs the
                        // event.
                        strerror = "Unable to get the status of file";
                    } else {
                        var doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontents)) {
                            doc.LoadXml(decryptedxml);
                        }
                        var nds = doc.SelectNodes("/rms/request");
                        if (nds.Count > 0) {
                            for (var j = 0; j < nds.Count; j++) {
                                var nd = nds.Item(j);
                                // Records missing requestid or gxkid are skipped. requester is
                                // read without a check, so a record that has both but lacks
                                // requester throws, and the catch returns false.
                                if (nd.SelectSingleNode("requestid") != null && nd.SelectSingleNode("gxkid") != null) {
                                    var strrequestid = nd.SelectSingleNode("requestid").InnerText;
                                    var strgxkid = nd.SelectSingleNode("gxkid").InnerText;
                                    var strrequester = nd.SelectSingleNode("requester").InnerText;
                                    // requestid mode stops at the first match; requester mode
                                    // keeps collecting every match.
                                    if (!string.IsNullOrEmpty(requestid)) {
                                        if (string.Compare(strrequestid, requestid, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(gxkid, strgxkid, StringComparison.OrdinalIgnoreCase) == 0) {
                                            requestxml = "<request>" + nd.InnerXml + "</request>";
                                            blnReturn = true;
                                            break;
                                        }
                                    } else if (!string.IsNullOrEmpty(requester)) {
                                        // As in the cloud version, status is not compared, so
                                        // records of every status are returned.
                                        if (requester.Equals(strrequester, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(strgxkid, StringComparison.OrdinalIgnoreCase)) {
                                            requestxml = requestxml + "<request>" + nd.InnerXml + "</request>";
                                            blnReturn = true;
                                        }
                                    }
                                }
                            }
                        }
                        // When nothing matches, a requestid lookup is an error, while a requester
                        // lookup succeeds with empty XML.
                        if (!blnReturn) {
                            if (!string.IsNullOrEmpty(requestid)) {
                                strerror = "There is no request present with the id:" + requestid;
                            } else {
                                requestxml = string.Empty;
                                blnReturn = true;
                            }
                        }
                    }
                } else {
                    // A missing file counts as success with no requests, in both modes.
                    requestxml = string.Empty;
                    blnReturn = true;
                }
            } catch (Exception ex) {
                strerror = ex.Message;
                requestxml = string.Empty;
                blnReturn = false;
            }
            return blnReturn;
        }

        /// <summary>
        ///     function which will give all the requets present w.r.t to sender
        /// </summary>
        /// <param name="connection">
        ///     connection where ever the database is present
        /// </param>
        /// <param name="email">
        ///     email of the sender
        /// </param>
        /// <param name="strerror">
        ///     string describes the error while performing the action
        /// </param>
        /// <param name="requestxml">
        ///     string returns the request xml
        /// </param>
        /// <returns>
        ///     True if the action is performed sucessfully
        ///     False if the action fails
        /// </returns>
        public static bool fnAllRequestforSender_Cloud(MySql.Data.MySqlClient.MySqlConnection connection, string email, out string strerror, out string requestxml) {
            // Returns every row whose sender column equals email ignoring case, each decrypted and
            // wrapped in request tags, joined with no common root.
            var blnReturn = false;
            MySql.Data.MySqlClient.MySqlDataReader mysqlreader = null;
            MySql.Data.MySqlClient.MySqlCommand cmd = null;
            strerror = string.Empty;
            requestxml = string.Empty;
            try {
                // With an empty email no command is built, so cmd stays null, ExecuteReader
                // throws, and the catch rethrows.
                if (!string.IsNullOrEmpty(email)) {
                    var strSqlQuery = "select xmldata from rms where Lower(sender)=Lower(@sender)";
                    cmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                    cmd.Parameters.Add("@sender", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = email;
                }
                mysqlreader = cmd.ExecuteReader();
                while (mysqlreader.Read()) {
                    var strencryptedxml1 = mysqlreader["xmldata"].ToString();
                    var decrytedxml = string.Empty;
                    // The bool from Decrypt is not checked, so a failed row still adds a request
                    // wrapper to the result.
                    SymmIOS.Decrypt(strencryptedxml1, Constants.IOSEXCHANGE, out decrytedxml);
                    // The result turns true at the first row. A sender with no rows gets false
                    // with an empty strerror.
                    blnReturn = true;
                    requestxml = requestxml + "<request>" + decrytedxml + "</request>";
                }
            } catch (Exception ex) {
                requestxml = string.Empty;
                blnReturn = false;
                strerror = ex.Message;
                throw;
            } finally {
                if (mysqlreader != null) {
                    mysqlreader.Close();
                    mysqlreader = null;
                }
                if (connection != null) {
                    connection.Close();
                }
            }
            return blnReturn;
        }

        /// <summary>
        ///     function which will give all the requets present w.r.t to sender
        /// </summary>
        /// <param name="RMSFolderPath">
        ///     Folder where the files are present
        /// </param>
        /// <param name="strerror">
        ///     string describes the error while performing the action
        /// </param>
        /// <param name="requestxml">
        ///     string returns the request xml
        /// </param>
        /// <returns>
        ///     True if the action is performed sucessfully
        ///     False if the action fails
        /// </returns>
        public static bool fnAllRequestforSender(string RMSFolderPath, out string strerror, out string requestxml) {
            // No sender filter is applied here: every record in every .rms file of the folder is
            // returned, each wrapped in request tags and joined.
            var blnReturn = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try {
                if (Directory.Exists(RMSFolderPath)) {
                    var files = Directory.GetFiles(RMSFolderPath);
                    foreach (var filepath in files) {
                        // The extension test ignores case, so ".RMS" files are included as well.
                        if (filepath.EndsWith(".rms", StringComparison.OrdinalIgnoreCase)) {
                            var filecontents = File.ReadAllText(Path.Combine(RMSFolderPath, filepath));
                            var decryptedxml = string.Empty;
                            // A file that fails to decrypt is logged and skipped. Its message
                            // stays in strerror even when other files succeed.
                            if (!SymmIOS.Decrypt(filecontents, Constants.IOSEXCHANGE, out decryptedxml)) {
                                KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file");
                                strerror = "Unable to get the status of file";
                            } else {
                                var doc = new XmlDocument();
                                if (!string.IsNullOrEmpty(filecontents)) {
                                    doc.LoadXml(decryptedxml);
                                }
                                var nds = doc.SelectNodes("/rms/request");
                                if (nds.Count > 0) {
                                    foreach (XmlNode nd in nds) {
                                        var strrequestxml = "<request>" + nd.InnerXml + "</request>";
                                        requestxml = requestxml + strrequestxml;
                                        // The result is true if any file held at least one record.
                                        // A folder with no records returns false, with strerror
                                        // empty unless a decryption failed.
                                        blnReturn = true;
                                    }
                                }
                            }
                        }
                    }
                } else {
                    // A missing folder is a failure, unlike a missing file in fnCheckRMSStatus,
                    // which returns success.
                    strerror = "No request for the logged in user";
                    blnReturn = false;
                }
            } catch (Exception ex) {
                strerror = ex.Message;
                requestxml = string.Empty;
                blnReturn = false;
            }
            return blnReturn;
        }

        /// <summary>
        ///     function which changes the status of request
        /// </summary>
        /// <param name="RMSFilePath">
        ///     Folder where the file exists
        /// </param>
        /// <param name="gxkid">
        ///     gxkid which has been shared
        /// </param>
        /// <param name="status">
        ///     The status of request is there
        /// </param>
        /// <param name="requestid">
        ///     requestid which has been created in association with the sharing
        /// </param>
        /// <param name="reasonfordeny">
        ///     reason why the request has been denied
        /// </param>
        /// <param name="strerror">
        ///     string describes the error while performing the action
        /// </param>
        /// <returns>
        ///     True if the action is performed sucessfully
        ///     False if the action fails
        /// </returns>
        public static bool fnChangeRMSStatus(string RMSFilePath, string gxkid, string status, string requestid, string reasonfordeny, out string strerror) {
            // Finds the record by requestid and gxkid ignoring case, sets its status, stamps
            // modified, replaces reasonfordeny only when one is given, then saves and calls
            // EncryptFileData.
            var blnReturn = false;
            strerror = string.Empty;
            try {
                if (File.Exists(RMSFilePath)) {
                    var filecontents = File.ReadAllText(RMSFilePath);
                    var decryptedxml = string.Empty;
                    if (!SymmIOS.Decrypt(filecontents, Constants.IOSEXCHANGE, out decryptedxml)) {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file");
                        strerror = "Unable to change the status of file";
                    } else {
                        var doc = new XmlDocument();
                        if (!string.IsNullOrEmpty(filecontents)) {
                            doc.LoadXml(decryptedxml);
                        }
                        var nds = doc.SelectNodes("/rms/request");
                        if (nds.Count > 0) {
                            var isfound = false;
                            for (var j = 0; j < nds.Count; j++) {
                                // nd and rn are the same record; fn and childNode below are the
                                // same rms root.
                                var nd = nds.Item(j);
                                var rn = nds.Item(j);
                                if (nd.SelectSingleNode("requestid") != null && nd.SelectSingleNode("gxkid") != null) {
                                    var fn = doc.SelectSingleNode("/rms");
                                    var childNode = doc.SelectSingleNode("/rms");
                                    var strrequestid = nd.SelectSingleNode("requestid").InnerText;
                                    var strgxkid = nd.SelectSingleNode("gxkid").InnerText;
                                    // Only the first record matching both keys is changed.
                                    if (string.Compare(strrequestid, requestid, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(gxkid, strgxkid, StringComparison.OrdinalIgnoreCase) == 0) {
                                        isfound = true;
                                        var nodestatus = nd.SelectSingleNode("status");
                                        var nodestatusold = nd.SelectSingleNode("status");
                                        #region For modified date updation

                                        var modifiedNode = nd.SelectSingleNode("modified");
                                        var modifiedNodeOld = nd.SelectSingleNode("modified");
                                        #endregion
                                        #region For rejecting the reason

                                        var nodereasonfordeny = nd.SelectSingleNode("reasonfordeny");
                                        var nodereasonfordenyold = nd.SelectSingleNode("reasonfordeny");
                                        #endregion
                                        // A match with no status element records an error and the
                                        // scan goes on. isfound stays true, so that message
                                        // remains unless a later record with the same keys has a
                                        // status.
                                        if (nodestatus != null) {
                                            nodestatus.InnerText = status;
                                            nd.ReplaceChild(nodestatus, nodestatusold);
                                            if (modifiedNode != null) {
                                                modifiedNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                                nd.ReplaceChild(modifiedNode, modifiedNodeOld);
                                            }
                                            // An empty reasonfordeny leaves the stored reason in
                                            // place, so this call cannot clear a reason once set.
                                            if (!string.IsNullOrEmpty(reasonfordeny)) {
                                                nodereasonfordeny.InnerText = reasonfordeny;
                                                nd.ReplaceChild(nodereasonfordeny, nodereasonfordenyold);
                                            }
                                            // These ReplaceChild calls put each node back in its
                                            // own place; the edits come from the InnerText
                                            // assignments above.
                                            childNode.ReplaceChild(nd, rn);
                                            doc.ReplaceChild(childNode, fn);
                                            blnReturn = true;
                                            doc.Save(RMSFilePath);
                                            KHelper.EncryptFileData(RMSFilePath);
                                            break;
                                        }
                                        blnReturn = false;
                                        strerror = "Unable to change the status of the request: " + requestid;
                                    }
                                }
                            }
                            // Separate messages distinguish no matching record, no records in the
                            // file, and no file at all.
                            if (!isfound) {
                                blnReturn = false;
                                strerror = "Unable to change the status of the request: " + requestid + " as no such request present";
                            }
                        } else {
                            blnReturn = false;
                            strerror = "Unable to change the status of the request: " + requestid + " as no such request present in the file";
                        }
                    }
                } else {
                    blnReturn = false;
                    strerror = "Unable to change the status of the request: " + requestid + " as file is not present";
                }
            } catch (Exception ex) {
                strerror = ex.Message;
                blnReturn = false;
            }
            return blnReturn;
        }

        /// <summary>
        ///     function which changes the status of request
        /// </summary>
        /// <param name="connection">
        ///     connection where ever the database is present
        /// </param>
        /// <param name="gxkid">
        ///     gxkid which has been shared
        /// </param>
        /// <param name="status">
        ///     status of the request
        /// </param>
        /// <param name="requestid">
        ///     requestid which has been created in association with the sharing
        /// </param>
        /// <param name="reasonfordeny">
        ///     reason why the request has been denied
        /// </param>
        /// <param name="strerror">
        ///     string describes the error while performing the action
        /// </param>
        /// <returns>
        ///     True if the action is performed sucessfully
        ///     False if the action fails
        /// </returns>
        public static bool fnChangeRMSStatus_cloud(MySql.Data.MySqlClient.MySqlConnection connection, string gxkid, string status, string requestid, string reasonfordeny, out string strerror) {
            // Loads the row by gxkid and requestid, sets status, stamps modified, replaces
            // reasonfordeny when given, re-encrypts the fragment and writes it back with a new
            // modification_date.
            var blnReturn = false;
            strerror = string.Empty;
            try {
                // The inner try closes the reader and the connection and rethrows. The outer catch
                // then turns the error into false with strerror set, so this method does not throw
                // for database errors.
                MySql.Data.MySqlClient.MySqlDataReader mysqlreader = null;
                MySql.Data.MySqlClient.MySqlCommand cmd = null;
                strerror = string.Empty;
                strerror = string.Empty;
                try {
                    var strSqlQuery = "SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)";
                    cmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                    cmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid;
                    cmd.Parameters.Add("@requestid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = requestid;
                    mysqlreader = cmd.ExecuteReader();
                    var strencryptedxml1 = string.Empty;
                    // If several rows share these keys, the last one read is edited and written to
                    // all of them by the UPDATE below.
                    while (mysqlreader.Read()) {
                        SymmIOS.Decrypt(mysqlreader["xmldata"].ToString(), Constants.IOSEXCHANGE, out strencryptedxml1);
                        strencryptedxml1 = "<request>" + strencryptedxml1 + "</request>";
                    }
                    if (mysqlreader != null) {
                        mysqlreader.Close();
                        mysqlreader = null;
                    }
                    var doc = new XmlDocument();
                    // When no row is found the document stays empty, the loop never runs, and the
                    // method returns false with an empty strerror.
                    if (!string.IsNullOrEmpty(strencryptedxml1)) {
                        doc.LoadXml(strencryptedxml1);
                    }
                    var nds = doc.SelectNodes("/request");
                    foreach (XmlNode nd in nds) {
                        if (nds.Count > 0) {
                            var nodestatus = nd.SelectSingleNode("status");
                            var nodestatusold = nd.SelectSingleNode("status");
                            #region For modified date updation

                            var modifiedNode = nd.SelectSingleNode("modified");
                            var modifiedNodeOld = nd.SelectSingleNode("modified");
                            #endregion
                            #region For rejecting the reason

                            var nodereasonfordeny = nd.SelectSingleNode("reasonfordeny");
                            var nodereasonfordenyold = nd.SelectSingleNode("reasonfordeny");
                            #endregion
                            // A row whose XML has no status element returns false without writing
                            // anything.
                            if (nodestatus == null) {
                                break;
                            }
                            nodestatus.InnerText = status;
                            nd.ReplaceChild(nodestatus, nodestatusold);
                            if (modifiedNode != null) {
                                modifiedNode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                nd.ReplaceChild(modifiedNode, modifiedNodeOld);
                            }
                            // As in the file version, an empty reasonfordeny keeps the stored
                            // reason.
                            if (!string.IsNullOrEmpty(reasonfordeny)) {
                                nodereasonfordeny.InnerText = reasonfordeny;
                                nd.ReplaceChild(nodereasonfordeny, nodereasonfordenyold);
                            }
                            // InnerXml drops the wrapper added on read, so the stored value keeps
                            // its bare-fragment shape.
                            var rms = nd.InnerXml;
                            rms = SymmIOS.Encrypt(rms, Constants.IOSEXCHANGE);
                            // Only the columns are lowered in SQL; the parameters below are
                            // lowered with ToLower in the current culture.
                            strSqlQuery = "UPDATE rms SET xmldata=@xmldata, modification_date=@modification_date where Lower(gxkid)=@gxkid AND Lower(requestid)=@requestid";
                            var mysqlupdatecmd = new MySql.Data.MySqlClient.MySqlCommand(strSqlQuery, connection);
                            mysqlupdatecmd.Parameters.Add("@xmldata", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = rms;
                            mysqlupdatecmd.Parameters.Add("@modification_date", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            mysqlupdatecmd.Parameters.Add("@gxkid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = gxkid.ToLower();
                            mysqlupdatecmd.Parameters.Add("@requestid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = requestid.ToLower();
                            // Zero affected rows returns false with no message.
                            var icount = mysqlupdatecmd.ExecuteNonQuery();
                            if (icount >= 1) {
                                blnReturn = true;
                                break;
                            }
                            blnReturn = false;
                            break;
                        }
                    }
                } catch (Exception ex) {
                    blnReturn = false;
                    strerror = ex.Message;
                    throw;
                } finally {
                    if (mysqlreader != null) {
                        mysqlreader.Close();
                        mysqlreader = null;
                    }
                    // The caller's connection is closed on every exit from the inner try.
                    if (connection != null) {
                        connection.Close();
                    }
                }
                return blnReturn;
            } catch (Exception ex) {
                strerror = ex.Message;
                blnReturn = false;
            }
            return blnReturn;
        }
    }
}
