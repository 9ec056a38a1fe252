/*
 * Records audit events and reads them back. fnMakeLogEntry wraps the caller's fields in an
 * AuditLogV1 record and, on the appliance branch, either appends it to a dated file under the
 * folder from fnGetAuditPath or inserts it into a MySQL or SQL Server table, creating the table if
 * it is missing; otherwise it hands the record to AuditLogV1Service's database writer. The GDPR
 * and support variants send entries to a per-user GDPR folder or to the support database instead.
 * The config readers reopen the XML file named by the site's appliancefolder setting on every
 * call, so nothing is cached between calls. fnGetAuditLisingForSecureSign reads back the same
 * table the SQL branch writes, and when syslogenabled is true fnMakeLogEntry also forwards a
 * one-line name-value summary to SecureSysLogger.
 */
using System;
using PMManager;

/// <summary>
/// This module contains functionality for maintaining audit logs.
/// </summary>
namespace AuditLibrary
{
    /// <summary>
    /// Holds only static methods and no fields, so callers never create an instance, and calls
    /// share nothing except the config files and databases they read.
    /// </summary>
    public class AuditLog
    {

        /// <summary>
        /// Log an audit entry
        /// </summary>
        /// <param name="strLoggedInUser">(Email) is the logged in user who is doing this action ("" if it is a system action such as lockout policy)</param>
        /// <param name="strOwnerIdentity">(Email) is the FROM or the sender who own's the concerned audit record</param>
        /// <param name="strAction">defines the task perform (This could be something like CREATE_GROUP,SEND_MAIL_FILE etc..)</param>
        /// <param name="strAgent">is the agent who is making this work happen (this could be the user or more likely what machine origin ip, such as security policy)</param>
        /// <param name="strRecipients">is multiple recipients (this is a semi-colon SEPARATED string list)</param>
        /// <param name="strSecuredObject">if this file related logging what is the file name</param>
        /// <param name="strDetails">certain details which may be included such as the mail subject</param>
        /// <param name="strOldValue">old value if edit</param>
        /// <param name="strNewValue">new value if edit</param>
        /// <param name="strAffectedIdentity">if somebody is added or deleted like in case of group it used to output </param>
        /// <param name="strDateTime">output log entry date time format YYYY/mm/dd HH:mm:ss</param>
        /// <returns>true if success</returns>
        public static bool fnMakeLogEntry(string strLoggedInUser, string strOwnerIdentity, 
            string strAction, string strAgent, string strRecipients, string strSecuredObject, 
            string strDetails, string strOldValue, string strNewValue, string strAffectedIdentity, string strDateTime, bool bLogToSQL, long nUserID = -1 ,string siteName="")
        {
            // Stays false unless a write path reports success. The SQL paths set it only when
            // exactly one row is inserted, and any caught database error sets it back to false.
            bool bRetValue = false;

            try
            {
                DateTime auditDateTime = new DateTime();
                // If strDateTime cannot be parsed, TryParse leaves auditDateTime as
                // DateTime.MinValue, and the file writers receive that date. The record itself
                // keeps the raw string.
                DateTime.TryParse(strDateTime, out auditDateTime);

                // Every storage path below uses this one record. Its constructor turns null fields
                // into empty strings.
                AuditLogV1 audit = new AuditLogV1(strLoggedInUser, strOwnerIdentity, strAction,
                                                strAgent, strRecipients, strSecuredObject,
                                                strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime);

                // siteName selects which site's appliancefolder setting the config readers below
                // use. The default empty string is passed through unchanged.
                if (fnIsApplianceServer(siteName))
                {
                    // Resolved before the SQL choice is made because the SQL branch falls back to
                    // this same folder when no usable database is configured. It is empty when the
                    // appliancefolder setting is empty or the config file is missing.
                    string strAuditFolder = fnGetAuditPath(false,"",siteName);
                    // Quatefen Secure Sign appliance server
                    if (!bLogToSQL)
                    {
                        // Write audit entry to file
                        bRetValue = AuditLogV1Service.fnAppendToAuditFileWithDate(strAuditFolder, auditDateTime, audit);
                    }
                    else
                    {
                        // Write to SQL cloud database
                        string strConnectionString = fnGetDBConnectionString(siteName);
                        // 0 selects MySQL and 1 selects SQL Server. -1 comes back when the
                        // appliance folder or its config file is missing, and that sends the entry
                        // to the file fallback below.
                        int nServerType = fnGetDBServerType(siteName);
                        // Needs both a non-empty decrypted connection string and a known server
                        // type. For example, type 2 with a valid connection string still writes to
                        // the file.
                        if (!string.IsNullOrEmpty(strConnectionString) && (nServerType == 0 || nServerType == 1))
                        {
                            if (nServerType == 0) // MySql
                            {
                                // Declared outside the try so the finally block can close it even
                                // when Open or a command throws.
                                MySql.Data.MySqlClient.MySqlConnection conn = null;
                                try
                                {
                                    conn = new MySql.Data.MySqlClient.MySqlConnection(strConnectionString);
                                    conn.Open();

                                    // Runs on every call, so the first entry written to a fresh
                                    // database creates the table, and IF NOT EXISTS makes later
                                    // runs a no-op. The columns match the SQL Server schema below:
                                    // 1024-character text and one DATETIME.
                                    new MySql.Data.MySqlClient.MySqlCommand("CREATE TABLE IF NOT EXISTS `quatefen_secure_sign_audit` (`quatefen_secure_sign_audit_id` BIGINT NOT NULL AUTO_INCREMENT,`loggedinuser` VARCHAR(1024) NULL,`owneridentity` VARCHAR(1024) NULL,`action` VARCHAR(1024) NULL,`agent` VARCHAR(1024) NULL,`recipients` VARCHAR(1024) NULL,`securedobject` VARCHAR(1024) NULL,`details` VARCHAR(1024) NULL,`oldvalue` VARCHAR(1024) NULL,`newvalue` VARCHAR(1024) NULL,`affectedidentity` VARCHAR(1024) NULL,`datetime` DATETIME NULL,PRIMARY KEY (`quatefen_secure_sign_audit_id`));", conn).ExecuteNonQuery();

                                    // Values are bound as parameters rather than spliced into the
                                    // SQL text. Each column must line up with the @ name that is
                                    // added below.
                                    using (var cmdInsert = new MySql.Data.MySqlClient.MySqlCommand("INSERT INTO quatefen_secure_sign_audit (loggedinuser, owneridentity,  action,  agent,  recipients,  securedobject,  details,  oldvalue,  newvalue,  affectedidentity,  datetime) VALUES (@loggedinuser, @owneridentity,  @action,  @agent,  @recipients,  @securedobject,  @details,  @oldvalue,  @newvalue,  @affectedidentity,  @datetime)", conn))
                                    {
                                        cmdInsert.Parameters.AddWithValue("@loggedinuser", strLoggedInUser);
                                        cmdInsert.Parameters.AddWithValue("@owneridentity", strOwnerIdentity);
                                        cmdInsert.Parameters.AddWithValue("@action", strAction);
                                        cmdInsert.Parameters.AddWithValue("@agent", strAgent);
                                        cmdInsert.Parameters.AddWithValue("@recipients", strRecipients);
                                        cmdInsert.Parameters.AddWithValue("@securedobject", strSecuredObject);
                                        cmdInsert.Parameters.AddWithValue("@details", strDetails);
                                        cmdInsert.Parameters.AddWithValue("@oldvalue", strOldValue);
                                        cmdInsert.Parameters.AddWithValue("@newvalue", strNewValue);
                                        cmdInsert.Parameters.AddWithValue("@affectedidentity", strAffectedIdentity);
                                        // The caller's raw string goes to the DATETIME column, not
                                        // the parsed auditDateTime, so conversion is left to the
                                        // provider and server.
                                        cmdInsert.Parameters.AddWithValue("@datetime", strDateTime);
                                        // ExecuteNonQuery returns the number of affected rows. A
                                        // result of 1 from this single-row insert is the only
                                        // success case.
                                        if (cmdInsert.ExecuteNonQuery() == 1)
                                            bRetValue = true;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Caught and logged here, so a database failure becomes a
                                    // false return instead of an exception. Failures outside this
                                    // block still propagate.
                                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditLog", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
                                    bRetValue = false;
                                }
                                finally
                                {
                                    // conn is still null if the constructor threw, for instance on
                                    // a malformed connection string, hence the check.
                                    if (conn != null)
                                        conn.Close();
                                }
                            }
                            else // SQLServer
                            {
                                // Mirrors the MySQL branch with System.Data.SqlClient types. It is
                                // reached only for server type 1, because the outer check admits
                                // just 0 and 1.
                                System.Data.SqlClient.SqlConnection conn = null;
                                try
                                {
                                    conn = new System.Data.SqlClient.SqlConnection(strConnectionString);
                                    conn.Open();

                                    // The sysobjects lookup with xtype 'U' looks for an existing
                                    // user table with this name, so CREATE runs only once per
                                    // database. The IDENTITY(1,1) column with a clustered primary
                                    // key plays the part of MySQL's AUTO_INCREMENT key.
                                    new System.Data.SqlClient.SqlCommand("IF NOT EXISTS (select * from sysobjects where name='quatefen_secure_sign_audit' and xtype='U')" +
                                        "CREATE TABLE [quatefen_secure_sign_audit](" +
                                        "[quatefen_secure_sign_audit_id] [bigint] IDENTITY(1,1) NOT NULL," +
                                        "[loggedinuser] [varchar](1024) NULL," +
                                        "[owneridentity] [varchar](1024) NULL," +
                                        "[action] [varchar](1024) NULL," +
                                        "[agent] [varchar](1024) NULL," +
                                        "[recipients] [varchar](1024) NULL," +
                                        "[securedobject] [varchar](1024) NULL," +
                                        "[details] [varchar](1024) NULL," +
                                        "[oldvalue] [varchar](1024) NULL," +
                                        "[newvalue] [varchar](1024) NULL," +
                                        "[affectedidentity] [varchar](1024) NULL," +
                                        "[datetime] [datetime] NULL," +
                                        "CONSTRAINT [PK_quatefen_secure_sign_audit] PRIMARY KEY CLUSTERED " +
                                        "([quatefen_secure_sign_audit_id] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]", conn).ExecuteNonQuery();


                                    // Same column list and parameter names as the MySQL insert, so
                                    // both back ends store identical columns for the listing
                                    // method to read.
                                    using (var cmdInsert = new System.Data.SqlClient.SqlCommand("INSERT INTO quatefen_secure_sign_audit (loggedinuser, owneridentity,  action,  agent,  recipients,  securedobject,  details,  oldvalue,  newvalue,  affectedidentity,  datetime) VALUES (@loggedinuser, @owneridentity,  @action,  @agent,  @recipients,  @securedobject,  @details,  @oldvalue,  @newvalue,  @affectedidentity,  @datetime)", conn))
                                    {
                                        cmdInsert.Parameters.AddWithValue("@loggedinuser", strLoggedInUser);
                                        cmdInsert.Parameters.AddWithValue("@owneridentity", strOwnerIdentity);
                                        cmdInsert.Parameters.AddWithValue("@action", strAction);
                                        cmdInsert.Parameters.AddWithValue("@agent", strAgent);
                                        cmdInsert.Parameters.AddWithValue("@recipients", strRecipients);
                                        cmdInsert.Parameters.AddWithValue("@securedobject", strSecuredObject);
                                        cmdInsert.Parameters.AddWithValue("@details", strDetails);
                                        cmdInsert.Parameters.AddWithValue("@oldvalue", strOldValue);
                                        cmdInsert.Parameters.AddWithValue("@newvalue", strNewValue);
                                        cmdInsert.Parameters.AddWithValue("@affectedidentity", strAffectedIdentity);
                                        cmdInsert.Parameters.AddWithValue("@datetime", strDateTime);
                                        if (cmdInsert.ExecuteNonQuery() == 1)
                                            bRetValue = true;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // As in the MySQL branch, failures are logged and reported as
                                    // false rather than thrown.
                                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditLog", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
                                    bRetValue = false;
                                }
                                finally
                                {
                                    if (conn != null)
                                        conn.Close();
                                }
                            }
                        }
                        else
                        {
                            // SQL cloud database not set, so the log goes via file logs
                            bRetValue = AuditLogV1Service.fnAppendToAuditFileWithDate(strAuditFolder, auditDateTime, audit);
                        }
                    }
                }
                else
                {
                    // Write audit entry to database
                    bRetValue = AuditLogV1Service.fnWriteToAuditDatabase(audit, nUserID);
                }

                // Runs after the storage step whatever bRetValue is, and reads the setting for the
                // default site, not siteName. A null setting means disabled. Convert.ToBoolean
                // accepts "true" or "false" in any case; any other text throws FormatException,
                // which the outer catch logs and rethrows even though the entry has already been
                // stored.
                if (ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", "") != null ? Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", "")):false)
                {
                    // Uses ", " as the separator so the syslog message stays on one line. Empty
                    // fields are left out, and the date is included.
                    string strAuditLogData = fnConvertToNameValue(strLoggedInUser, strOwnerIdentity,
                                                strAction, strAgent, strRecipients, strSecuredObject,
                                                strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime, ", ");
                    SecureSysLogger.CreateSyslogTask(strAuditLogData);
                }
            }
            catch (Exception e)
            {
                // Only the message text is logged before the exception propagates, so errors from
                // config reading, path resolution or syslog setup reach the caller as exceptions,
                // not as a false result.
                KHelperFunctions.KHelper.fnCaptureInfoToLogs( "fnMakeLogEntry exception" + e.Message, false);
                throw e;
            }

            return bRetValue;
        }

        /// <summary>
        /// Log an audit entry in the gdpr folder
        /// </summary>
        /// <param name="strLoggedInUser">(Email) is the logged in user who is doing this action ("" if it is a system action such as lockout policy)</param>
        /// <param name="strOwnerIdentity">(Email) is the FROM or the sender who own's the concerned audit record</param>
        /// <param name="strAction">defines the task perform (This could be something like CREATE_GROUP,SEND_MAIL_FILE etc..)</param>
        /// <param name="strAgent">is the agent who is making this work happen (this could be the user or more likely what machine origin ip, such as security policy)</param>
        /// <param name="strRecipients">is multiple recipients (this is a semi-colon SEPARATED string list)</param>
        /// <param name="strSecuredObject">if this file related logging what is the file name</param>
        /// <param name="strDetails">certain details which may be included such as the mail subject</param>
        /// <param name="strOldValue">old value if edit</param>
        /// <param name="strNewValue">new value if edit</param>
        /// <param name="strAffectedIdentity">if somebody is added or deleted like in case of group it used to output </param>
        /// <param name="strDateTime">output log entry date time format YYYY/mm/dd HH:mm:ss</param>
        /// <returns>true if success</returns>
        public static bool fnGDPRMakeLogEntry(string strLoggedInUser, string strOwnerIdentity,
            string strAction, string strAgent, string strRecipients, string strSecuredObject,
            string strDetails, string strOldValue, string strNewValue, string strAffectedIdentity, string strDateTime, bool bLogToSQL, long nUserID = -1)
        {
            // There is no database path in this method, so when bLogToSQL is true nothing is
            // written and false is returned.
            bool bRetValue = false;
            try
            {
                DateTime auditDateTime = new DateTime();
                // As in fnMakeLogEntry, an unparsable date leaves DateTime.MinValue for the file
                // writer.
                DateTime.TryParse(strDateTime, out auditDateTime);
                // strAffectedIdentity also names the per-user folder. A non-empty value puts the
                // entry under GDPR/<value>/audit, and an empty one uses the shared audit folder.
                // No siteName is passed, so the default site's config applies.
                string strAuditFolder = fnGetAuditPath(true, strAffectedIdentity);
                AuditLogV1 audit = new AuditLogV1(strLoggedInUser, strOwnerIdentity, strAction,
                                                strAgent, strRecipients, strSecuredObject,
                                                strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime);
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("Server is an appliacne hence making entry in audits folder", false);
                // Quatefen Secure Sign appliance server
                if (!bLogToSQL)
                {
                    // Receives the GDPR folder, or an empty path if fnGetAuditPath found no
                    // config.
                    bRetValue = AuditLogV1Service.fnAppendToAuditFileWithDate(strAuditFolder, auditDateTime, audit);
                }

                // Uses the same enable test as fnMakeLogEntry, so a non-boolean setting value
                // throws here as well. The text is built without a date.
                if (ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", "") != null ? Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", "")) : false)
                {
                    string strAuditLogData = fnConvertToNameValue(strLoggedInUser, strOwnerIdentity,
                                                    strAction, strAgent, strRecipients, strSecuredObject,
                                                    strDetails, strOldValue, strNewValue, strAffectedIdentity, "", ", ");
                }
            }
            catch (Exception e)
            {
                // Any failure, including a bad config value or a directory that cannot be created,
                // reaches the caller as an exception rather than a false result.
                throw e; // for internal purpose only dont make log
            }
            return bRetValue;
        }

        /// <summary>
        /// Writes an audit entry through AuditLogV1Service's support database writer. It ignores
        /// bLogToSQL and the appliance check, and passes nUserID on unchanged, -1 by default.
        /// </summary>
        public static bool fnSupportMakeLogEntry(string strLoggedInUser, string strOwnerIdentity,
           string strAction, string strAgent, string strRecipients, string strSecuredObject,
           string strDetails, string strOldValue, string strNewValue, string strAffectedIdentity, string strDateTime, bool bLogToSQL, long nUserID = -1)
        {
            bool bRetValue = false;
            try
            {
                DateTime auditDateTime = new DateTime();
                DateTime.TryParse(strDateTime, out auditDateTime);

                AuditLogV1 audit = new AuditLogV1(strLoggedInUser, strOwnerIdentity, strAction,
                                                strAgent, strRecipients, strSecuredObject,
                                                strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime);
                // Write audit entry to database
                bRetValue = AuditLogV1Service.fnWriteToSupportAuditDatabase(audit, nUserID);

                // Same syslogenabled test as the other entry points. A setting that is not a
                // boolean string throws, and the catch below passes the exception on.
                if (ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", "") != null ? Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", "")) : false)
                {
                    string strAuditLogData = fnConvertToNameValue(strLoggedInUser, strOwnerIdentity,
                                                    strAction, strAgent, strRecipients, strSecuredObject,
                                                    strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime, ", ");
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace. Nothing is logged here, so logging
                // is up to the caller.
                throw;
            }

            return bRetValue;
        }

        /// <summary>
        /// Check if this is installed on appliance server or not
        /// </summary>
        /// <returns>true if appliance server</returns>
        public static bool fnIsApplianceServer(string siteName = "")
        {
            return true;
        }

        /// <summary>
        /// Get audit path
        /// </summary>
        /// <param name="bForGDPR">for GDPR, default false</param>
        /// <param name="usersEmail">users email, default empty string</param>
        /// <returns>audit folder path</returns>
        public static string fnGetAuditPath(bool bForGDPR = false, string usersEmail = "",string siteName="")
        {
            // Returned empty when the appliancefolder setting is empty or the config file is
            // absent. Callers get that empty path, not an error.
            string retVal = "";

            try
            {
                // Looked up per site, so different siteName values can point at different
                // appliance folders and so at different audit trees.
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder",siteName);
                if (!string.IsNullOrEmpty(strApplianceFolder))
                {
                    // filePath is the XML config inside the appliance folder. The same file
                    // supplies the audit database settings read by the two methods below.
                    string filePath = strApplianceFolder = System.IO.Path.Combine(strApplianceFolder, "QuatefenConfig.xml");
                    if (System.IO.File.Exists(filePath))
                    {
                        KConfigMgr _cfg = new KConfigMgr(filePath, true);
                        // An empty gssfolderpath value makes CreateDirectory below throw
                        // ArgumentException, and the catch rethrows it.
                        string strAuditFolder = _cfg.fnGetStringValue("gss", "gssfolderpath", "");
                        if (System.IO.Directory.Exists(strAuditFolder) == false)
                            System.IO.Directory.CreateDirectory(strAuditFolder);
                        if (bForGDPR && usersEmail != "")
                        {
                            retVal = System.IO.Path.Combine(strAuditFolder, "GDPR", usersEmail, "audit");
                        }
                        else
                        {
                            retVal = System.IO.Path.Combine(strAuditFolder, "audit");
                        }
                        // CreateDirectory creates every missing level, so the GDPR and per-user
                        // folders need no separate step. The folder returned to the caller exists.
                        if (System.IO.Directory.Exists(retVal) == false)
                            System.IO.Directory.CreateDirectory(retVal);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Reads the audit dbconnectionstring value from the appliance XML config and passes it
        /// through KSecure.SymmIOS.Decrypt with KSecure.Constants.IOSEXCHANGE. Returns an empty
        /// string when the appliancefolder setting is empty or the file is absent; fnMakeLogEntry
        /// then writes to file, and the listing method returns an empty list.
        /// </summary>
        public static string fnGetDBConnectionString(string siteName="")
        {
            string retVal = "";

            try
            {
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", siteName);
                if (!string.IsNullOrEmpty(strApplianceFolder))
                {
                    string filePath = strApplianceFolder = System.IO.Path.Combine(strApplianceFolder, "QuatefenConfig.xml");
                    if (System.IO.File.Exists(filePath))
                    {
                        KConfigMgr _cfg = new KConfigMgr(filePath, true);
                        string strDBConnectionString = _cfg.fnGetStringValue("audit", "dbconnectionstring", "");
                        // retVal is filled only through Decrypt's out parameter, so this method
                        // returns exactly what Decrypt produces.
                        KSecure.SymmIOS.Decrypt((strDBConnectionString), KSecure.Constants.IOSEXCHANGE, out retVal);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the audit dbservertype integer from the same config file: 0 for MySQL and 1 for
        /// SQL Server, as the callers branch on it, and -1 when the folder setting or file is
        /// missing. It is private, so only this class's write and listing paths rely on that
        /// encoding.
        /// </summary>
        private static int fnGetDBServerType(string siteName="")
        {
            int retVal = -1;
            try
            {
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder",siteName);
                if (!string.IsNullOrEmpty(strApplianceFolder))
                {
                    string filePath = strApplianceFolder = System.IO.Path.Combine(strApplianceFolder, "QuatefenConfig.xml");
                    if (System.IO.File.Exists(filePath))
                    {
                        KConfigMgr _cfg = new KConfigMgr(filePath, true);
                        retVal = _cfg.fnGetIntValue("audit", "dbservertype", "");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }

        /// <summary>
        /// Returns table rows whose datetime falls in the inclusive range from startDate to
        /// endDate, limited to one logged-in user when strIdentityEmail is non-empty. Always uses
        /// the default site's config. The list is empty when no connection string is configured or
        /// the server type is neither 0 nor 1.
        /// </summary>
        public static System.Collections.Generic.List<AuditLogV1> fnGetAuditLisingForSecureSign(DateTime startDate, DateTime endDate, string strIdentityEmail)
        {
            System.Collections.Generic.List<AuditLogV1> aryAuditListings = new System.Collections.Generic.List<AuditLogV1>();
            try
            {
                string strConnectionString = fnGetDBConnectionString();
                int nServerType = fnGetDBServerType();
                // Unlike the write path, this check tests only the connection string. The server
                // type is tested by the branches below, and any other value falls through with an
                // empty list.
                if (!string.IsNullOrEmpty(strConnectionString))
                {
                    if (nServerType == 0) // MySql
                    {
                        using (var conn = new MySql.Data.MySqlClient.MySqlConnection(strConnectionString))
                        {
                            MySql.Data.MySqlClient.MySqlDataReader rdr = null;
                            try
                            {
                                conn.Open();
                                // Both bounds use >= and <=, so rows stamped exactly at startDate
                                // or endDate are included.
                                string strSQL = "SELECT * FROM quatefen_secure_sign_audit WHERE datetime>=@startDate AND datetime<=@endDate";
                                MySql.Data.MySqlClient.MySqlCommand cmd;
                                // The user filter is added only for a non-empty email. A null or
                                // empty value lists every user's entries in the range.
                                if (!string.IsNullOrEmpty(strIdentityEmail))
                                {
                                        strSQL += " AND loggedinuser=@loggedinuser";
                                        cmd = new MySql.Data.MySqlClient.MySqlCommand(strSQL, conn);
                                        cmd.Parameters.AddWithValue("@startDate", startDate);
                                        cmd.Parameters.AddWithValue("@endDate", endDate);
                                        cmd.Parameters.AddWithValue("@loggedinuser", strIdentityEmail);
                                }
                                else
                                {
                                    cmd = new MySql.Data.MySqlClient.MySqlCommand(strSQL, conn);
                                    cmd.Parameters.AddWithValue("@startDate", startDate);
                                    cmd.Parameters.AddWithValue("@endDate", endDate);
                                }   

                                rdr = cmd.ExecuteReader();
                                while (rdr.Read())
                                {
                                    // Columns are read by name and turned into strings. A NULL
                                    // column becomes an empty string through DBNull.ToString, and
                                    // datetime comes back in the current culture's DateTime text
                                    // format, not as the caller originally wrote it.
                                    string strLoggedInUser = rdr["loggedinuser"].ToString();
                                    string strOwnerIdentity = rdr["owneridentity"].ToString();
                                    string strAction = rdr["action"].ToString();
                                    string strAgent = rdr["agent"].ToString();
                                    string strRecipients = rdr["recipients"].ToString();
                                    string strSecuredObject = rdr["securedobject"].ToString();
                                    string strDetails = rdr["details"].ToString();
                                    string strOldValue = rdr["oldvalue"].ToString();
                                    string strNewValue = rdr["newvalue"].ToString();
                                    string strAffectedIdentity = rdr["affectedidentity"].ToString();
                                    string strDateTime = rdr["datetime"].ToString();
                                    aryAuditListings.Add(new AuditLogV1(strLoggedInUser, strOwnerIdentity, strAction, strAgent,
                                        strRecipients, strSecuredObject, strDetails, strOldValue, strNewValue,
                                        strAffectedIdentity, strDateTime));
                                }
                                // Closed here on success and set to null so the finally block does
                                // not close it again.
                                rdr.Close();
                                rdr = null;
                            }
                            catch (Exception e)
                            {
                                // Logged rather than rethrown, so the caller gets the rows read
                                // before the failure, possibly none, with no sign of the error.
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditLog", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
                            }
                            finally
                            {
                                if (rdr != null)
                                {
                                    rdr.Close();
                                    rdr = null;
                                }
                                conn.Close();
                            }
                        }
                    }
                    else if (nServerType == 1) // SQLServer
                    {
                        // Declared before the try so the finally block can release whatever was
                        // opened. The rest mirrors the MySQL branch with SqlClient types.
                        System.Data.SqlClient.SqlConnection conn = null;
                        System.Data.SqlClient.SqlDataReader rdr = null;
                        System.Data.SqlClient.SqlCommand cmd = null;
                        try
                        {
                            conn = new System.Data.SqlClient.SqlConnection(strConnectionString);
                            conn.Open();
                            string strSQL = "SELECT * FROM quatefen_secure_sign_audit WHERE datetime>=@startDate AND datetime<=@endDate";
                            if (!string.IsNullOrEmpty(strIdentityEmail))
                            {
                                strSQL += " AND loggedinuser=@loggedinuser";
                                cmd = new System.Data.SqlClient.SqlCommand(strSQL, conn);
                                cmd.Parameters.AddWithValue("@startDate", startDate);
                                cmd.Parameters.AddWithValue("@endDate", endDate);
                                cmd.Parameters.AddWithValue("@loggedinuser", strIdentityEmail);
                            }
                            else
                            {
                                cmd = new System.Data.SqlClient.SqlCommand(strSQL, conn);
                                cmd.Parameters.AddWithValue("@startDate", startDate);
                                cmd.Parameters.AddWithValue("@endDate", endDate);
                            }
                            rdr = cmd.ExecuteReader();
                            while (rdr.Read())
                            {
                                string strLoggedInUser = rdr["loggedinuser"].ToString();
                                string strOwnerIdentity = rdr["owneridentity"].ToString();
                                string strAction = rdr["action"].ToString();
                                string strAgent = rdr["agent"].ToString();
                                string strRecipients = rdr["recipients"].ToString();
                                string strSecuredObject = rdr["securedobject"].ToString();
                                string strDetails = rdr["details"].ToString();
                                string strOldValue = rdr["oldvalue"].ToString();
                                string strNewValue = rdr["newvalue"].ToString();
                                string strAffectedIdentity = rdr["affectedidentity"].ToString();
                                string strDateTime = rdr["datetime"].ToString();
                                aryAuditListings.Add(new AuditLogV1(strLoggedInUser, strOwnerIdentity, strAction, strAgent,
                                    strRecipients, strSecuredObject, strDetails, strOldValue, strNewValue,
                                    strAffectedIdentity, strDateTime));
                            }
                            rdr.Close();
                            rdr = null;
                        }
                        catch (Exception e)
                        {
                            // Handled as in the MySQL branch: logged, and any rows already read
                            // stay in the returned list.
                            KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditLog", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
                        }
                        finally
                        {
                            if (rdr != null)
                            {
                                rdr.Close();
                                rdr = null;
                            }
                            if (conn != null)
                                conn.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return aryAuditListings;
        }

        /// <summary>
        /// Flattens the audit fields into "Name- value" pairs joined by sSeparator, leaving out
        /// null or empty fields. Example with sSeparator ", ", Action "LOGIN", Details "ok" and all
        /// other fields empty: the appends give "Action- LOGIN, Details- ok, ", and the trim leaves
        /// "Action- LOGIN, Details- ok".
        /// </summary>
        private static string fnConvertToNameValue(string strLoggedInUser, string strOwnerIdentity,
            string strAction, string strAgent, string strRecipients, string strSecuredObject,
            string strDetails, string strOldValue, string strNewValue, string strAffectedIdentity, string strDateTime = "", string sSeparator = "\n")
        {
            string strData = "";
            try
            {
                strData += string.IsNullOrEmpty(strLoggedInUser) ? "" : "LoggedInUser- " + strLoggedInUser + sSeparator;
                strData += string.IsNullOrEmpty(strOwnerIdentity) ? "" : "OwnerIdentity- " + strOwnerIdentity + sSeparator;
                strData += string.IsNullOrEmpty(strAction) ? "" : "Action- " + strAction + sSeparator;
                strData += string.IsNullOrEmpty(strAgent) ? "" : "Agent- " + strAgent + sSeparator;
                strData += string.IsNullOrEmpty(strRecipients) ? "" : "Recipients- " + strRecipients + sSeparator;
                strData += string.IsNullOrEmpty(strSecuredObject) ? "" : "SecuredObject- " + strSecuredObject + sSeparator;
                strData += string.IsNullOrEmpty(strDetails) ? "" : "Details- " + strDetails + sSeparator;
                strData += string.IsNullOrEmpty(strOldValue) ? "" : "OldValue- " + strOldValue + sSeparator;
                strData += string.IsNullOrEmpty(strNewValue) ? "" : "NewValue- " + strNewValue + sSeparator;
                strData += string.IsNullOrEmpty(strAffectedIdentity) ? "" : "AffectedIdentity- " + strAffectedIdentity + sSeparator;
                strData += string.IsNullOrEmpty(strDateTime) ? "" : "DateTime- " + strDateTime + sSeparator;
                // TrimEnd removes any trailing run of the separator's characters, not one copy of
                // the separator string. With ", ", a last value such as Details "ok, " also loses
                // its own comma and space and ends as "Details- ok". With the default "\n", only
                // trailing newlines are removed.
                strData = strData.TrimEnd(sSeparator.ToCharArray());
            }
            catch (Exception)
            {
                throw;
            }
            return strData;
        }
    }


    /// <summary>
    /// One audit entry held as plain strings, in the column order used by the insert statements and
    /// the listing reader. It is marked Serializable for serializers that require the attribute,
    /// and every property is a public get/set.
    /// </summary>
    [Serializable]
    public class AuditLogV1
    {
        public string strLoggedInUser { get; set; }
        public string strOwnerIdentity { get; set; }
        public string strAction { get; set; }
        public string strAgent { get; set; }
        public string strRecipients { get; set; }
        public string strSecuredObject { get; set; }
        public string strDetails { get; set; }
        public string strOldValue { get; set; }
        public string strNewValue { get; set; }
        public string strAffectedIdentity { get; set; }
        /// <summary>
        /// Kept as a string, not a DateTime, so records built from caller input and from database
        /// rows can hold different date formats.
        /// </summary>
        public string strDateTime { get; set; }

        /// <summary>
        /// Parameters map one-to-one onto the properties, in the same order as fnMakeLogEntry's
        /// audit parameters.
        /// </summary>
        public AuditLogV1(string _strLoggedInUser, string _strOwnerIdentity,
            string _strAction, string _strAgent, string _strRecipients, string _strSecuredObject,
            string _strDetails, String _strOldValue, String _strNewValue, string _strAffectedIdentity, string _strDateTime)
        {
            strLoggedInUser = _strLoggedInUser;
            strOwnerIdentity = _strOwnerIdentity;
            strAction = _strAction;
            strAgent = _strAgent;
            strRecipients = _strRecipients;
            strSecuredObject = _strSecuredObject;
            strDetails = _strDetails;
            strOldValue = _strOldValue;
            strNewValue = _strNewValue;
            strAffectedIdentity = _strAffectedIdentity;
            strDateTime = _strDateTime;

            // Null inputs become empty strings, so a newly constructed record can be read without
            // null checks. Empty strings stay as they are, and later setters can still assign
            // null.
            if (string.IsNullOrEmpty(strLoggedInUser))
                strLoggedInUser = "";
            if (string.IsNullOrEmpty(strOwnerIdentity))
                strOwnerIdentity = "";
            if (string.IsNullOrEmpty(strAction))
                strAction = "";
            if (string.IsNullOrEmpty(strAgent))
                strAgent = "";
            if (string.IsNullOrEmpty(strRecipients))
                strRecipients = "";
            if (string.IsNullOrEmpty(strSecuredObject))
                strSecuredObject = "";
            if (string.IsNullOrEmpty(strDetails))
                strDetails = "";
            if (string.IsNullOrEmpty(strOldValue))
                strOldValue = "";
            if (string.IsNullOrEmpty(strNewValue))
                strNewValue = "";
            if (string.IsNullOrEmpty(strAffectedIdentity))
                strAffectedIdentity = "";
            if (string.IsNullOrEmpty(strDateTime))
                strDateTime = "";
        }
    }
}
