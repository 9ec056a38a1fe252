/*
 * Serves audit and usage reports over per-domain MongoDB databases, and records audit entries. Two
 * dispatchers route commands: fnExecuteCommand decrypts its parameters and returns JSON text,
 * while fnExecuteCommandEx takes plain parameters and returns a ReturnObject. Workspace statistics
 * read an XML request and resolve a list of domains, either through a remote GWP service or from a
 * user login. They then query each domain's Audits, Files and Groups collections and build an XML
 * report. A domain maps to its database by replacing dots with underscores, so a.b is read from
 * database a_b.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace CollabService
{
    /// <summary>
    /// Has no fields, so an instance keeps no state between calls; the database methods build their
    /// own MongoClient on each call.
    /// </summary>
    public class AuditContext
    {
        /// <summary>
        /// Returns JSON text of a ReturnObject on every path, with a failure object when decryption
        /// fails or the command is unknown. The command name is matched case-insensitively.
        /// </summary>
        internal string fnExecuteCommand(string strCommand, string strParameters)
        {
            string strResult = "";
            string plainParameters = string.Empty;
            // Decryption with the IOS exchange key runs before any dispatch, and plainParameters
            // is passed on only when it succeeds.
            if (KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE, out plainParameters))
            {
                switch (strCommand.ToLower())
                {
                    // Both command names are answered by fnGetLastActivity, which already
                    // serializes its own result.
                    case "get_audits":
                    case "get_la":
                        strResult = fnGetLastActivity(plainParameters);
                        break;
                    default:
                        strResult = JsonConvert.SerializeObject(new ReturnObject(false, "Invalid command", null));
                        break;
                }
            }
            else
            {
                strResult = JsonConvert.SerializeObject(new ReturnObject(false, "Failed to read input", null));
            }
            return strResult;
        }
        /// <summary>
        /// Dispatches plain, unencrypted parameters and returns the ReturnObject itself rather than
        /// JSON. A command not listed here yields null, so callers must check for it.
        /// </summary>
        internal ReturnObject fnExecuteCommandEx(string strCommand, string strParameters, MongoClientSettings settings = null)
        {
            ReturnObject result = null;
            string plainParameters = string.Empty;
            string outputPlainParameter = string.Empty;
                switch (strCommand.ToLower())
                {
                case "get_audits":
                        result = fnGetAudits(strParameters);
                        break;
                    case "get_workspace_statistics":
                        result = fnGetWorkspaceStatistics(strParameters);
                        break;
                }
            return result;
        }
        /// <summary>
        /// Builds the workspace statistics XML report from gwp/parameters holding corporatelogin or
        /// userlogin, plus startdate and enddate. Status becomes true only after at least one
        /// domain is resolved. Otherwise the preset failure object is returned with its localized
        /// error and empty data.
        /// </summary>
        private ReturnObject fnGetWorkspaceStatistics(string plainParameters)
        {
            ReturnObject robj = new ReturnObject(false, LocalString.DllLocalization.Error_getting_WS_statistics, string.Empty);
            string strOutput = "";
            string strDomainName = string.Empty;
            string strCorporateLogin = string.Empty;
            string strUserLogin = string.Empty;
            string strStartDate = string.Empty;
            string strEndDate = string.Empty;
            bool isCorporate = true;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(plainParameters);
                // Only one login is read: userlogin is looked at only when corporatelogin is
                // absent, so corporatelogin wins when both are present.
                if (xDoc.SelectSingleNode("gwp/parameters/corporatelogin") != null)
                {
                    strCorporateLogin = xDoc.SelectSingleNode("gwp/parameters/corporatelogin").InnerText;
                }
                else if (xDoc.SelectSingleNode("gwp/parameters/userlogin") != null)
                {
                    strUserLogin = xDoc.SelectSingleNode("gwp/parameters/userlogin").InnerText;
                }
                if (xDoc.SelectSingleNode("gwp/parameters/startdate") != null)
                {
                    strStartDate = xDoc.SelectSingleNode("gwp/parameters/startdate").InnerText;
                }
                if (xDoc.SelectSingleNode("gwp/parameters/enddate") != null)
                {
                    strEndDate = xDoc.SelectSingleNode("gwp/parameters/enddate").InnerText;
                }
                List<string> domains = new List<string>();
                // A corporate login asks the remote GWP REPORT service for the corporate's
                // domains, returned as one comma-separated string. A failed call or an empty
                // result leaves the list empty, and the method then ends with the failure object.
                if (!string.IsNullOrEmpty(strCorporateLogin))
                {
                    CommunicationLayer_GWPAuth.KCommunicationsLayer objKComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                    string strGWPWebServiceURL = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");
                    objKComm.GWPWebServiceURL = strGWPWebServiceURL;
                    // Wrapping the login in CDATA keeps characters such as < or & in it from being
                    // parsed as XML markup.
                    string strXMLInput = "<gwp><parameters><corporatelogin><![CDATA[" + strCorporateLogin + "]]></corporatelogin></parameters></gwp>";
                    CommunicationLayer_GWPAuth.KCommEventArgs cArgs = objKComm.fnExecuteCommand_Sync_GWP("REPORT", "GET_DOMAINS_FOR_CORPORATE",
                        strXMLInput, false, 0);
                    if (cArgs.m_bResult)
                    {
                        if (!String.IsNullOrEmpty(cArgs.m_strResultData))
                        {
                            // Entries are split on commas as they stand, without trimming; each
                            // one later becomes a database name after dot replacement.
                            domains = cArgs.m_strResultData.Split(',').ToList();
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(strUserLogin))
                {
                    domains = new List<string>();
                    int iDomainPos = strUserLogin.IndexOf('@') + 1;
                    string strDomain = strUserLogin.Substring(iDomainPos);
                    domains.Add(strDomain);
                    // Clearing isCorporate switches every later branch to per-user counting.
                    isCorporate = false;
                }
                else
                {
                    return robj; // error parsing
                }
                DateTime dtStart = DateTime.Now;
                DateTime dtEnd = DateTime.Now;
                // TryParse writes DateTime.MinValue to its out value on failure, so a missing or
                // unparseable date becomes MinValue rather than the DateTime.Now set just above.
                DateTime.TryParse(strStartDate, out dtStart);
                DateTime.TryParse(strEndDate, out dtEnd);
                string strDomainResult = "";
                string strCummulativedomainResult = "";
                long lTotalFilesUploaded = 0;
                long lTotalFilesOpened = 0;
                // For a user, upload and open totals are gathered once, across every domain the
                // remote service lists for the login. The same totals are then reported under each
                // domain in the loop below.
                if ((!isCorporate))
                {
                    fnGetUserUsageDataFromAllDomainsOfCorporate(strUserLogin, dtStart, dtEnd, out lTotalFilesUploaded, out lTotalFilesOpened);
                }
                // With no domains, strOutput stays empty and the preset failure object is
                // returned.
                if (domains != null && domains.Count > 0)
                {
                    int iCounter = 0;
                    // Running totals across domains; only the corporate report prints them, in the
                    // cumulative block after the loop.
                    long lTotalNumOfWorkSpacesCreated = 0;
                    long TotalFilesOpenedInAllDomains = 0;
                    long TotalNumFilesUploadedInAllDomains = 0;
                    long TotalFilesPurgedInAllDomains = 0;
                    long TotalSizeInBytesInAllDomains = 0;
                    strOutput = "<workspace><domains>";
                    foreach(var domain in domains)
                    {
                        string strDomainTemp = "";
                        // Database names use underscores in place of dots, while the report shows
                        // the domain as given.
                        strDomainName = domain.Replace('.', '_');
                        iCounter++;
                        strDomainTemp = $"<domain><key>Domain Name</key><value>{domain}</value>";
                        MongoClientSettings _setting = CollabConstants.fnGetClientSettings(strDomainName);
                        // Each domain gets its own client and database, built from settings
                        // derived from the underscored name.
                        IMongoDatabase _database = (new MongoClient(_setting).GetDatabase(strDomainName));
                        IMongoCollection<AuditDoc> _audits = _database.GetCollection<AuditDoc>("Audits");
                        IMongoCollection<FileDoc> _files = _database.GetCollection<FileDoc>("Files");
                        IMongoCollection<GroupDoc> _groups = _database.GetCollection<GroupDoc>("Groups");
                        if (_audits != null)
                        {
                            long lNumOfFileUploaded = 0;
                            long lNumOfFileOpened = 0;
                            long lNumOfWorkSpacesCreated = 0;
                            long lNumOfFileDeleted = 0;
                            long lTotalSpaceInBytesUsed = 0;
                            strDomainTemp += "<key>Workspaces Created </key><value>";
                            if (isCorporate)
                            {
                                // Workspace creation is counted from add_group audits whose
                                // ActionOn lies within the inclusive start-to-end range. The user
                                // branch also requires ActionBy to equal the login exactly.
                                lNumOfWorkSpacesCreated = _audits.Find(a => a.Action == "add_group" && a.ActionOn >= dtStart && a.ActionOn <= dtEnd).CountDocuments();
                                lTotalNumOfWorkSpacesCreated = lTotalNumOfWorkSpacesCreated + lNumOfWorkSpacesCreated;
                            }
                            else
                            {
                                lNumOfWorkSpacesCreated = _audits.Find(a => a.Action == "add_group" && a.ActionBy == strUserLogin && a.ActionOn >= dtStart && a.ActionOn <= dtEnd).CountDocuments();
                                lTotalNumOfWorkSpacesCreated = lTotalNumOfWorkSpacesCreated + lNumOfWorkSpacesCreated;
                            }
                            strDomainTemp += lNumOfWorkSpacesCreated.ToString() + "</value>";
                            if (isCorporate)
                            {
                                // Uploads are the add_file audits in range, minus those whose new
                                // data mentions the unzip function. Files extracted from an
                                // archive therefore are not counted as uploads;
                                // fnGetFilesOpenCount counts unzip-added transactions as opens
                                // instead.
                                var auditAddFile = _audits.Find(a => a.Action == "add_file" && a.ActionOn >= dtStart && a.ActionOn <= dtEnd).ToList();
                                foreach (var adf in auditAddFile)
                                {
                                    if (!adf.NewDataJson.ToLower().Contains("file added by unzip functionality"))
                                    {
                                        lNumOfFileUploaded++;
                                    }

                                }
                                TotalNumFilesUploadedInAllDomains = TotalNumFilesUploadedInAllDomains + lNumOfFileUploaded;
                            }
                            else
                            {
                                // For a user, the cross-domain total from
                                // fnGetUserUsageDataFromAllDomainsOfCorporate is written in place
                                // of a per-domain count.
                                lNumOfFileUploaded = lTotalFilesUploaded;
                            }
                            strDomainTemp = strDomainTemp + $"<key>Files Uploaded</key><value>" + lNumOfFileUploaded.ToString() + "</value>";

                            // The Files Purged key appears only in corporate output, counted from
                            // retention-policy purge audits in range.
                            if (isCorporate)
                            {
                                strDomainTemp = strDomainTemp + "<key>Files Purged</key><value>";
                                lNumOfFileDeleted = _audits.Find(a => a.Action == "file_purge_by_retention_policy" && a.ActionOn >= dtStart && a.ActionOn <= dtEnd).CountDocuments();
                                TotalFilesPurgedInAllDomains = TotalFilesPurgedInAllDomains + lNumOfFileDeleted;

                                strDomainTemp = strDomainTemp + lNumOfFileDeleted.ToString() + "</value>";
                            }

                            // The space figure covers files in the groups the user owns, or in
                            // every group for a corporate, and is not limited by the date range.
                            List<string> groupids = new List<string>();
                            if (!isCorporate)
                            {
                                var groupsObj = _groups.Find(a => a.Owner == strUserLogin).ToList();
                                groupids = groupsObj.Select(g => g.Id).ToList();
                            }
                            else
                            {
                                var groupsObj = _groups.Find(_ => true).ToList();
                                groupids = groupsObj.Select(s => s.Id).ToList();
                            }
                            // Files are kept only when their GroupId is among the collected group
                            // ids.
                            var filesObj = _files.AsQueryable().Where(f => groupids.Contains(f.GroupId)).ToList();
                            foreach(var filehaveTrans in filesObj)
                            {
                                foreach(var trans in filehaveTrans.Transactions)
                                {
                                    // Space sums the Size of transactions with Action 1 or 2;
                                    // other actions add nothing. For example, sizes 100 (Action
                                    // 1), 50 (Action 2) and 70 (Action 6) give 150 bytes.
                                    if (trans.Action == 1 || trans.Action == 2)
                                        lTotalSpaceInBytesUsed = lTotalSpaceInBytesUsed + trans.Size;
                                }
                            }
                            strDomainTemp = strDomainTemp + $"<key>Files Opened</key><value>";
                            if (isCorporate)
                            {
                                // Corporate opens are counted over the group files loaded above,
                                // by any user.
                                lNumOfFileOpened = fnGetFilesOpenCount(filesObj, dtStart, dtEnd);
                                TotalFilesOpenedInAllDomains = TotalFilesOpenedInAllDomains + lNumOfFileOpened;
                            }
                            else
                            {
                                lNumOfFileOpened = lTotalFilesOpened;
                            }
                            strDomainTemp = strDomainTemp + lNumOfFileOpened.ToString() + "</value>";
                            // The domain is placed inside the key text, and the byte total is
                            // shown through FormatBytes, so 1536 bytes appears as 1.5 KB.
                            strDomainTemp = strDomainTemp + $"<key>Total Space Used (" + domain + ")*</key><value>";
                            string strDomainFormatBytes = FormatBytes(lTotalSpaceInBytesUsed);
                            TotalSizeInBytesInAllDomains = TotalSizeInBytesInAllDomains + lTotalSpaceInBytesUsed;
                            strDomainTemp = strDomainTemp + strDomainFormatBytes + "</value></domain>";

                            strOutput = strOutput + strDomainTemp;
                        }
                    }
                    // The cumulative block has no Domain Name key. For a user,
                    // strCummulativedomainResult stays empty, so only the per-domain blocks are
                    // emitted.
                    if (isCorporate)
                    {
                        string strTotalDomainFormatBytes = FormatBytes(TotalSizeInBytesInAllDomains);
                        strCummulativedomainResult = "<domain><key>Workspaces Created </key><value>" +
                            lTotalNumOfWorkSpacesCreated.ToString() + "</value><key>Files Uploaded</key><value>" +
                            TotalNumFilesUploadedInAllDomains.ToString() + "</value><key>Files Opened</key><value>" +
                            TotalFilesOpenedInAllDomains.ToString() + "</value><key>Files Purged</key><value>" +
                            TotalFilesPurgedInAllDomains.ToString() + "</value><key>Total Space Used (All Domains)*</key><value>" +
                            strTotalDomainFormatBytes + "</value></domain>";
                    }
                    // Closing tags are appended once, after all domain blocks and the cumulative
                    // block.
                    strOutput = strOutput + strCummulativedomainResult + "</domains></workspace>";
                    robj.Data = strOutput;
                    robj.Status = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the raw parameters, and the preset failure object
                // is returned.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, plainParameters);
            }
            return robj;
        }
        /// <summary>
        /// Asks the remote GWP REPORT service for the domains tied to a user login, using the same
        /// GET_DOMAINS_FOR_CORPORATE command but with a userlogin element. Returns the comma-split
        /// list, or an empty list when the call fails, returns nothing or throws.
        /// </summary>
        private List<string> fnGetDomainsFromEmail(string strEmail)
        {
            List<string> result = new List<string>();
            try
            {
                CommunicationLayer_GWPAuth.KCommunicationsLayer objKComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                string strGWPWebServiceURL = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");
                objKComm.GWPWebServiceURL = strGWPWebServiceURL;
                string strXMLInput = "<gwp><parameters><userlogin><![CDATA[" + strEmail + "]]></userlogin></parameters></gwp>";
                CommunicationLayer_GWPAuth.KCommEventArgs cArgs = objKComm.fnExecuteCommand_Sync_GWP("REPORT", "GET_DOMAINS_FOR_CORPORATE",
                    strXMLInput, false, 0);
                if (cArgs.m_bResult)
                {
                    if (!String.IsNullOrEmpty(cArgs.m_strResultData))
                    {
                        result = cArgs.m_strResultData.Split(',').ToList();
                    }
                }
            }
            catch(Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "");
            }
            return result;
        }
        /// <summary>
        /// Totals one user's uploads and opens over every domain linked to the login. Uploads come
        /// from the user's add_file audits, excluding unzip-added files; opens come from
        /// fnGetFilesOpenCount, filtered by the login. Both outs start at zero, so after an
        /// exception they hold the sums reached before it.
        /// </summary>
        private void fnGetUserUsageDataFromAllDomainsOfCorporate(string strUserLogin, DateTime dtStart, DateTime dtEnd, out long lTotalNumFilesUploaded, out long lTotalNumFilesOpened)
        {
            lTotalNumFilesUploaded = 0;
            lTotalNumFilesOpened = 0;
            try
            {
                List<string> domains = fnGetDomainsFromEmail(strUserLogin);
                int iCounter = 0;
                foreach (var domain in domains)
                {
                    string strDomainName = domain.Replace('.', '_');
                    iCounter++;
                    MongoClientSettings _setting = CollabConstants.fnGetClientSettings(strDomainName);
                    IMongoDatabase _database = (new MongoClient(_setting).GetDatabase(strDomainName));
                    IMongoCollection<AuditDoc> _audits = _database.GetCollection<AuditDoc>("Audits");
                    IMongoCollection<FileDoc> _files = _database.GetCollection<FileDoc>("Files");
                    IMongoCollection<GroupDoc> _groups = _database.GetCollection<GroupDoc>("Groups");
                    if (_audits != null)
                    {
                        long lNumOfFileUploaded = 0;
                        long lNumOfFileOpened = 0;
                        var auditAddFile = _audits.Find(a => a.Action == "add_file" && a.ActionBy == strUserLogin && a.ActionOn >= dtStart && a.ActionOn <= dtEnd).ToList();
                        foreach (var adf in auditAddFile)
                        {
                            if (!adf.NewDataJson.ToLower().Contains("file added by unzip functionality"))
                            {
                                lNumOfFileUploaded++;
                            }

                        }
                        lTotalNumFilesUploaded = lTotalNumFilesUploaded + lNumOfFileUploaded;
                        // Every file in the domain is loaded, not just those in the user's groups,
                        // so the user's opens anywhere in the domain are counted.
                        List<FileDoc> files = _files.AsQueryable().ToList();
                        lNumOfFileOpened = fnGetFilesOpenCount(files, dtStart, dtEnd, strUserLogin);
                        lTotalNumFilesOpened = lTotalNumFilesOpened + lNumOfFileOpened;
                        // Logs running totals, so each line shows the sums up to and including
                        // that domain.
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("fnGetUserUsageDataFromAllDomainsOfCorporate domain=" + strDomainName +
                            " lTotalNumFilesOpened=" + lTotalNumFilesOpened.ToString() + " lTotalNumFilesUploaded=" + lTotalNumFilesUploaded.ToString());
                    }
                }
            }
            catch(Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "");
            }
        }
        /// <summary>
        /// Counts open-like transactions across the given files whose Time lies in the half-open
        /// range (dtStart, dtEnd], unlike the inclusive audit queries. When strUserLogin is
        /// non-empty, only transactions whose ActionBy equals it exactly, case-sensitively, are
        /// counted. Any exception ends counting, and the count reached so far is returned.
        /// </summary>
        private long fnGetFilesOpenCount(List<FileDoc> files, DateTime dtStart, DateTime dtEnd, string strUserLogin = "")
        {
            long lResult = 0;
            List<TransactionDoc> transactsFiltered;
            try
            {
                foreach (FileDoc file in files)
                {
                    // Action 6 transactions count when their lower-cased comment contains one of
                    // the view, download, open or edit phrases. For example, comments Viewed
                    // online, Renamed and Download action give 2.
                    transactsFiltered = file.Transactions.Where(t => t.Time > dtStart && t.Time <= dtEnd && t.Action == 6).ToList();
                    foreach (TransactionDoc transact in transactsFiltered)
                    {

                        if (transact.Comment.ToLower().Contains("view action") || transact.Comment.ToLower().Contains("download action") || transact.Comment.ToLower().Contains("opened action")
                            || transact.Comment.ToLower().Contains("downloaded file") || transact.Comment.ToLower().Contains("opened to edit")
                            || transact.Comment.ToLower().Contains("viewed online"))
                        {
                            if (!string.IsNullOrEmpty(strUserLogin))
                            {
                                if (transact.ActionBy == strUserLogin)
                                {
                                    lResult++;
                                }
                            }
                            else
                            {
                                lResult++;
                            }
                        }
                    }

                    // Action 1 transactions count only when the file was added by unzipping, so
                    // each extracted file counts as one open.
                    transactsFiltered = file.Transactions.Where(t => t.Time > dtStart && t.Time <= dtEnd && t.Action == 1).ToList();
                    foreach (TransactionDoc transact in transactsFiltered)
                    {
                        if (transact.Comment.ToLower().Contains("file added by unzip functionality"))
                        {
                            if (!string.IsNullOrEmpty(strUserLogin))
                            {
                                if (transact.ActionBy == strUserLogin)
                                {
                                    lResult++;
                                }
                            }
                            else
                            {
                                lResult++;
                            }
                        }
                    }
                }

            }
            catch
            {
            }

            return lResult;
        }
        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the suffixes run out, keeping up to two
        /// decimals. For 1,572,864 bytes the loop gives 1536, then 1.5 with i at 2, so the result
        /// is 1.5 MB; 500 gives 500 B. Integer division drops fractions at each step, so only the
        /// last division carries one. A negative value skips the loop and is shown in B.
        /// </summary>
        static string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            int i;
            double dblBytes = bytes;

            for (i = 0; i < Suffix.Length && bytes >= 1024; i++, bytes /= 1024)
            {
                dblBytes = bytes / 1024.0;
            }

            return String.Format("{0:0.##} {1}", dblBytes, Suffix[i]);
        }
        /// <summary>
        /// Inserts one audit document into the Audits collection of strDbName, building client
        /// settings from that same name. Failures are logged with the document's text and not
        /// rethrown, so callers cannot tell whether the entry was stored.
        /// </summary>
        internal static void fnAddAuditEntry(AuditDoc objData, string strDbName)
        {
            try
            {
                MongoClientSettings _setting = CollabConstants.fnGetClientSettings(strDbName);
                var client = new MongoClient(_setting);
                var database = client.GetDatabase(strDbName);
                var _files = database.GetCollection<AuditDoc>("Audits");
                _files.InsertOne(objData);
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, objData.ToString());
            }
        }
        /// <summary>
        /// Performs the same insert as fnAddAuditEntry, but with the settings the caller passes
        /// rather than settings derived from the database name.
        /// </summary>
        internal static void fnAddAuditEntryV2(AuditDoc objData, string strDbName, MongoClientSettings setting)
        {
            try
            {                
                var client = new MongoClient(setting);
                var database = client.GetDatabase(strDbName);
                var _files = database.GetCollection<AuditDoc>("Audits");
                _files.InsertOne(objData);
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, objData.ToString());
            }
        }
        /// <summary>
        /// Returns a page of audits for one domain from JSON holding DomainId, SearchFor, Limit and
        /// Skip. Domain settings must exist and the domain must be non-empty before any query runs;
        /// each failure path returns a localized failure and logs the reason. On success, Data
        /// holds an AuditCountDoc with the page and two counts used for paging.
        /// </summary>
        private ReturnObject fnGetAudits(string parameters)
        {
            ReturnObject robj;
            try
            {
                dynamic parms = JsonConvert.DeserializeObject(parameters);
                string strDomainName = parms.DomainId;
                string strSearchKeyword = parms.SearchFor;
                // A Limit of -1 returns every matching audit, without paging.
                int iState = parms.Limit;
                int iSkip = parms.Skip;
                if (SettingContext.fnIsSettingAvailable(strDomainName))
                {
                    bool bEmpty = string.IsNullOrEmpty(strDomainName);
                    if (!bEmpty)
                    {
                        string strDomainNameTemp = string.Empty;

                        strDomainNameTemp = strDomainName.Replace('.', '_');

                        MongoClientSettings _setting = CollabConstants.fnGetClientSettings(strDomainNameTemp);
                        IMongoDatabase _database = (new MongoClient(_setting).GetDatabase(strDomainNameTemp));
                        IMongoCollection<AuditDoc> _audits = _database.GetCollection<AuditDoc>("Audits");

                        if (_audits != null)
                        {
                            var builder = Builders<AuditDoc>.Filter;
                            // The base filter drops every audit whose action contains add_trans,
                            // in any case. Both counts and the results apply it.
                            var filter = builder.And(
                                builder.Where(p => p.Action.ToLower().Contains("add_trans") == false)
                            );
                            FilterDefinition<AuditDoc> filterSearch = builder.Empty;
                            // A SearchFor of 1MONTHS, in any case, selects audits from the last 30
                            // days by UTC time. Any other value is a case-insensitive substring
                            // match on Action, ActionBy, OldDataJson or NewDataJson.
                            if (strSearchKeyword.Equals("1MONTHS", StringComparison.OrdinalIgnoreCase) == false)
                            {
                                filterSearch = builder.Or(builder.Where(p => p.Action.ToLower().Contains(strSearchKeyword.ToLower()) ), builder.Where(p => p.ActionBy.ToLower().Contains(strSearchKeyword.ToLower())), builder.Where(p => p.OldDataJson.ToLower().Contains(strSearchKeyword.ToLower())), builder.Where(p => p.NewDataJson.ToLower().Contains(strSearchKeyword.ToLower())));
                            }
                            else
                            { 
                                filterSearch = builder.Or(builder.Where(p => p.ActionOn > DateTime.UtcNow.Subtract(new TimeSpan(30, 0, 0, 0)))                            );
                            }

                            FilterDefinition<AuditDoc> filterTotal = builder.And(filter, filterSearch);

                            List<AuditDoc> audits = new List<AuditDoc>();

                            if (iState != -1)
                            {
                                // Results are sorted newest first, by ActionOn.
                                audits = _audits.Find(filterTotal).SortByDescending(x => x.ActionOn).Limit(iState).Skip(iSkip).ToList();
                            }
                            else
                            {
                                audits = _audits.Find(filterTotal).SortByDescending(x => x.ActionOn).ToList();
                            }

                            if (audits != null)
                            {
                                AuditCountDoc objAuditCountDoc = new AuditCountDoc();
                                // TotalRowsInTable counts the base filter alone, while
                                // TotalDisplayRecords adds the search, so a caller can show the
                                // filtered count against the total.
                                objAuditCountDoc.TotalRowsInTable = _audits.Find(filter).CountDocuments();
                                objAuditCountDoc.TotalDisplayRecords = _audits.Find(filterTotal).CountDocuments();
                                objAuditCountDoc.AuditResult = audits;
                                robj = new ReturnObject(true, null, objAuditCountDoc);
                            }
                            else
                            {
                                robj = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_list_of_audits, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : Could not get list of audits"
                            );
                            }
                            
                        }
                        else
                        {
                            robj = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_audits, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Could not get the collection"
                                 + System.Environment.NewLine + parameters);

                        }
                    }
                    else
                    {
                        robj = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_audits, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Missing domain id");
                    }
                }
                else
                {
                    robj = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_audits + " " + LocalString.DllLocalization.Settings_not_available_for_this_domain + strDomainName, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                        System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Settings not available for this domain");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including malformed JSON, yields the generic audit failure, and
                // the raw parameters are logged.
                robj = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_audits, null);
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, parameters);
            };
            return robj;

        }
        /// <summary>
        /// Finds the latest activity for an identity and returns it as JSON text. Reads DomainId,
        /// IdentityType and Identity from JSON: type 1 reads the shared individual_users_db
        /// database, and types 0 and 2 read the domain's own database. The result maps key 2 to the
        /// latest group LastActivity and key 1 to the latest file ModifiedOn.
        /// </summary>
        private string fnGetLastActivity(string parameters)
        {
            ReturnObject robj;
            try
            {
                dynamic parms = JsonConvert.DeserializeObject(parameters);
                string strDomainName = parms.DomainId;
                int iIdentityType = parms.IdentityType;
                string strIden = parms.Identity;

                if (SettingContext.fnIsSettingAvailable(strDomainName, iIdentityType))
                {
                    bool bEmpty = string.IsNullOrEmpty(strDomainName);
                    if (!bEmpty)
                    {
                        string strDomainNameTemp = string.Empty;
                        if (iIdentityType == 1)
                            strDomainNameTemp = "individual_users_db";
                        else if (iIdentityType == 0 || iIdentityType == 2)
                            strDomainNameTemp = strDomainName.Replace('.', '_');
                       
                        MongoClientSettings _setting = CollabConstants.fnGetClientSettings(strDomainNameTemp);
                        IMongoDatabase _database = (new MongoClient(_setting).GetDatabase(strDomainNameTemp));
                        IMongoCollection<GroupDoc> _groups = _database.GetCollection<GroupDoc>("Groups");
                        IMongoCollection<FileDoc> _files = _database.GetCollection<FileDoc>("Files");

                        if (_files != null && _groups != null)
                        {
                            // Both start at DateTime.MinValue, which is what is returned when no
                            // group or file matches.
                            DateTime dtLatestActivityDateInGroup = DateTime.MinValue;
                            DateTime dtLatestActivityDateInFiles = DateTime.MinValue;

                            // A group counts when the identity owns it or appears in its member
                            // rights, compared case-insensitively, and the group is not in
                            // declined status.
                            var gfilterObj = _groups.AsQueryable().Where(grp => (
                            grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) || grp.Owner.ToLower() == strIden.ToLower()) && grp.Status != (int)ACCEPTANCE_STATUSES.ACCEPTANCE_STATUS_DECLINED).ToList();

                            foreach (var g in gfilterObj)
                            {
                                // CompareTo returns below zero when the candidate is later, so
                                // this keeps the maximum date.
                                if (dtLatestActivityDateInGroup.CompareTo(g.LastActivity) < 0)
                                    dtLatestActivityDateInGroup = g.LastActivity;
                            }

                            // The file date covers every file with FileType 1 in the database,
                            // whatever the identity.
                            var filterObj = _files.AsQueryable().Where(file => file.FileType == 1).ToList();

                            foreach (var f in filterObj)
                            {
                                if (dtLatestActivityDateInFiles.CompareTo(f.ModifiedOn) < 0)
                                    dtLatestActivityDateInFiles = f.ModifiedOn;
                            }

                            Dictionary<int, DateTime> strFinalResult = new Dictionary<int, DateTime>();
                            strFinalResult.Add(2, dtLatestActivityDateInGroup);
                            strFinalResult.Add(1, dtLatestActivityDateInFiles);

                            robj = new ReturnObject(true, null, strFinalResult);
                        }
                        else
                        {
                            robj = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_collection, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Could not get the collection"
                                + System.Environment.NewLine + parameters);
                        }
                    }
                    else
                    {
                        robj = new ReturnObject(false, LocalString.DllLocalization.Something_is_empty, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Something is empty"
                            + System.Environment.NewLine + parameters);
                    }
                }
                else
                {
                    robj = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Settings not available for this domain"
                            + System.Environment.NewLine + parameters);
                }
            }
            catch (Exception ex)
            {
                // The exception message itself goes back to the caller as the error text.
                robj = new ReturnObject(false, ex.Message, null);
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditContext", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, parameters);
            }
            // Every path, failures included, reaches this serialization, so the caller always
            // receives JSON.
            string strResult = JsonConvert.SerializeObject(robj);
            return strResult;
        }
    }
}
