/*
 * Keeps KYC request rows in a SQLite file inside a given folder, and looks up the requester's
 * corporate account in a MySQL database. Each public method opens its own SQLite connection
 * through fnConnectToDatabase. That call runs fnGetSqliteFilePath, which creates the folder, the
 * kyclist.sqlite file and the kyc_requests table on first use; commands are then built with
 * fnCreateCommandObjectWithoutTransaction. AddKYCRequest resolves the corporate id with
 * fnGetCorporateId and asks fnCheckKYCRequest for an existing request before it inserts, and
 * fnUpdateKYCRequest later rewrites a row found by its request_ref. Every public method catches
 * its exceptions, logs them through KHelper and reports the outcome through its return value.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ConfigReader;
using KHelperFunctions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using System.Linq.Expressions;
namespace AuditLibrary
{
    /// <summary>
    /// Holds no fields; each method opens and disposes its own connections, so an instance carries
    /// nothing between calls.
    /// </summary>
    public class KYCManager
    {
        /// <summary>
        /// Returns 0 when a row was inserted, 2 when requested_for already has a request with
        /// status 0, and -1 when the insert affected no rows or any step threw.
        /// </summary>
        public int AddKYCRequest(
            KYCRequest kycRequest,
            bool bForce = false,
            string strKYCFolder = "")
        {
            int nReturn = 0;
            try
            {
                // fnGetCorporateId returns 0 instead of throwing when the login is unknown or
                // MySQL fails, so in those cases the row is still inserted with
                // requester_corporate_id 0.
                long nCorporateId = fnGetCorporateId(kycRequest.requested_by);
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strKYCFolder))
                {
                    SqliteCommand sqlcmd = null;
                    try
                    {
                        bool bAdd = false;
                        if (!bForce)
                        {
                            // fnCheckKYCRequest opens a second connection to the same file while
                            // this one is open. It matches request_for under the column's NOCASE
                            // collation and returns the last matching row it reads.
                            KYCRequest request = fnCheckKYCRequest(kycRequest.requested_for, strKYCFolder);
                            // A missing request or a completed one (status 1) allows a new row.
                            // Any other status, for example -1, matches neither branch, so nothing
                            // is inserted and the method still returns 0.
                            if (request == null || request.status == 1)
                            {
                                bAdd = true;
                            }
                            else if (request.status == 0)
                            {
                                nReturn = 2;//Already an active request
                            }
                        }
                        else
                        {
                            // With bForce the lookup is skipped, so a new row is added even when
                            // an active request for the same requested_for exists.
                            bAdd = true;
                        }
                        if (bAdd)
                        {
                            // status is written as the literal 0 and @dtnow is bound once, so
                            // requested_on, created and modified all get the same UTC time.
                            // kyc_request_id is left to AUTOINCREMENT, and the requested_for
                            // property goes into the request_for column.
                            using (sqlcmd = fnCreateCommandObjectWithoutTransaction
                             ("INSERT INTO kyc_requests (" +
                              "request_ref, requested_by, request_for, status, requested_on,requester_corporate_id, created,modified" +
                              ")" +
                              "VALUES" +
                              "(" +
                              "@ref, @requested_by, @requested_for,0, @dtnow,@corporate_id, @dtnow, @dtnow" +
                              ")", connection))
                            {
                                sqlcmd.Parameters.AddWithValue("@ref", kycRequest.request_ref);
                                sqlcmd.Parameters.AddWithValue("@requested_by", kycRequest.requested_by);
                                sqlcmd.Parameters.AddWithValue("@requested_for", kycRequest.requested_for);
                                sqlcmd.Parameters.AddWithValue("@dtnow", DateTime.UtcNow);
                                sqlcmd.Parameters.AddWithValue("@corporate_id", nCorporateId);
                                // ExecuteNonQuery returns the number of affected rows; a
                                // single-row insert that reports 0 or less is treated as a
                                // failure.
                                if (sqlcmd.ExecuteNonQuery() <= 0)
                                {
                                    nReturn = -1;
                                    KHelper.fnCaptureInfoToLogs("Error creating a new Request", false, "");
                                }
                            }
                        }
                    }
                    catch (Exception exSql)
                    {
                        // This inner catch covers command creation, binding and execution on the
                        // open connection. The outer catch covers the corporate lookup and opening
                        // the connection; both map to -1.
                        KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exSql, "", "");
                        nReturn = -1;
                    }
                    
                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
                nReturn = -1;
            }
            return nReturn;
        }

        /// <summary>
        /// Returns the connection typed as object, so every caller casts it back to
        /// SqliteConnection. If Open throws, the error is logged and the unopened connection is
        /// still returned; the result is null only if the constructor itself throws.
        /// </summary>
        private static object fnConnectToDatabase(string strKYCFolder="")
        {
            object connection = null;
            try
            {
                string filepath = fnGetSqliteFilePath(strKYCFolder);
                connection = new SqliteConnection("Data Source=" + filepath);
                ((SqliteConnection)connection).Open();
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            return connection;
        }
        /// <summary>
        /// Ties the SQL text to the connection with no transaction attached, so each statement
        /// commits on its own. On failure it logs and returns null; callers own the returned
        /// command and dispose it with using.
        /// </summary>
        private static SqliteCommand fnCreateCommandObjectWithoutTransaction(string strSQL, SqliteConnection connection)
        {
            SqliteCommand sqlcmd = null;
            try
            {
                sqlcmd = new SqliteCommand(strSQL, connection);
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            return sqlcmd;
        }
        /// <summary>
        /// Makes sure the folder exists, then returns the folder joined with kyclist.sqlite using
        /// the platform separator; for example, folder data gives data, the separator, then
        /// kyclist.sqlite. If an exception occurs before Path.Combine runs, it is logged and the
        /// empty string is returned.
        /// </summary>
        private static string fnGetSqliteFilePath(string kyc_folder)
        {
            string strReturn = "";
            try
            {
                // Directory.CreateDirectory also creates any missing parent folders along the
                // path.
                if (!Directory.Exists(kyc_folder))
                {
                   Directory.CreateDirectory(kyc_folder);
                }
                strReturn = Path.Combine(kyc_folder, "kyclist.sqlite");
                // Table setup runs only when the file is absent; an existing file is used as it
                // is, without checking its tables.
                if (!File.Exists(strReturn))
                {

                    //Directory or file is missing.
                    //Create the sqlite file and create requisite tables
                    using (SqliteConnection connection = new SqliteConnection("Data Source=" + strReturn) as SqliteConnection)
                    {
                        connection.Open();
                        fnCreateTablesIfMissing(connection);

                    }
                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs(
                        "Quatefen Collaboration Portal",
                        "Application",
                        MethodBase.GetCurrentMethod().ToString(),
                        exc, "", "");
            }
            return strReturn;
        }

        /// <summary>
        /// Looks for a row named kyc_requests in sqlite_master and runs CREATE TABLE only when no
        /// such row is returned. Errors are logged, not rethrown, so the caller carries on with
        /// whatever the file holds.
        /// </summary>
        private static void fnCreateTablesIfMissing(SqliteConnection dbConnection)
        {
            SqliteDataReader sqlreader = null;
            try
            {
                bool bTableExists = false;

                using (var command = new SqliteCommand("SELECT name FROM Sqlite_master WHERE type='table' AND name='kyc_requests';", dbConnection))
                {
                    sqlreader = command.ExecuteReader();
                    if (sqlreader.Read())
                    {
                        bTableExists = true;
                    }
                    // The reader is closed before CREATE TABLE runs on the same connection. The
                    // finally block closes it as well if an exception skipped this step.
                    if (sqlreader != null)
                    {
                        sqlreader.Close();
                        sqlreader = null;
                    }
                }
                if (!bTableExists)
                {
                    // The TEXT columns use COLLATE NOCASE, so comparisons on request_ref,
                    // requested_by, request_for and workspace_owner ignore ASCII case: a stored
                    // ref ABC matches a lookup for abc. kyc_request_id is an AUTOINCREMENT primary
                    // key, so ids are not reused after rows are deleted.
                    using (SqliteCommand command = new SqliteCommand(""
                            + "CREATE TABLE 'kyc_requests'("
                            + "    'kyc_request_id' INTEGER,"
                            + "    'request_ref' TEXT COLLATE NOCASE,"
                            + "    'requested_by' TEXT COLLATE NOCASE,"
                            + "    'request_for' TEXT COLLATE NOCASE,"
                            + "    'status' INTEGER,"
                            + "    'requested_on' DateTime,"
                            + "    'workspace_name' TEXT COLLATE NOCASE,"
                            + "    'workspace_owner' TEXT COLLATE NOCASE,"
                            + "    'yoti_receipt_id' TEXT,"
                            + "    'kyc_done_on' DateTime,"
                            + "    'requester_corporate_id' INTEGER,"
                            + "    'created' DateTime,"
                            + "    'modified' DateTime,"
                            + "    PRIMARY KEY('kyc_request_id' AUTOINCREMENT)"
                            + ");", dbConnection))
                    {
                        command.ExecuteNonQuery();

                    }

                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs(
                    "Quatefen Collaboration Portal",
                "Application",
                    MethodBase.GetCurrentMethod().ToString(),
                    exc, "", "");
            }
            finally
            {
                if (sqlreader != null)
                {
                    sqlreader.Close();
                    sqlreader = null;
                }
            }

        }
        /// <summary>
        /// Returns the requests visible to strRequestBy, newest created first; on an error, the
        /// rows read so far are returned instead of an exception. Only user type 3 uses the
        /// corporate branch; every other type matches rows the user requested or whose
        /// workspace_owner is the user.
        /// </summary>
        public IEnumerable<KYCRequest> fnGetKYCList(
            string strRequestBy,
            int nUserType, 
            string strKYCFolder="")
        {
            List<KYCRequest> lstRequests = new List<KYCRequest>();
            try
            {
                string strSQL = "";
                long nCorporateId = 0;
                // For type 3, an empty folder filters rows by the requester's corporate id,
                // resolved through MySQL. A non-empty folder lists every row in that folder's
                // file.
                if (nUserType == 3) //if corporate user. fetch the corporates's account id. 
                {
                    if (string.IsNullOrEmpty(strKYCFolder))
                    {
                        nCorporateId = fnGetCorporateId(strRequestBy);
                        strSQL = "SELECT * FROM kyc_requests WHERE requester_corporate_id=@corporate_id order by created desc";
                    }
                    else
                    {
                        strSQL = "SELECT * FROM kyc_requests order by created desc";
                    }
                }
                else
                {
                    strSQL = "SELECT * FROM kyc_requests WHERE requested_by=@request_by OR workspace_owner=@request_by order by created desc";
                }
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strKYCFolder))
                {
                    SqliteCommand sqlcmd = null;
                    using (sqlcmd = fnCreateCommandObjectWithoutTransaction(strSQL, connection))
                    {
                        // @corporate_id is bound only when a positive id was resolved. In every
                        // other case @request_by is bound; the non-corporate query needs it, and
                        // the unfiltered query ignores it.
                        if (nCorporateId > 0)
                        {
                            sqlcmd.Parameters.AddWithValue("@corporate_id", nCorporateId);
                        }
                        else
                        {
                            sqlcmd.Parameters.AddWithValue("@request_by", strRequestBy);
                        }
                        using (SqliteDataReader reader = sqlcmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL column is skipped, leaving the property at its default:
                                // null for strings, 0 for numbers and DateTime.MinValue for dates.
                                // Assigning status also sets status_string and action_string
                                // through the KYCRequest setter.
                                KYCRequest request = new KYCRequest();
                                if (!System.DBNull.Value.Equals(reader["request_for"]))
                                {
                                    request.requested_for = Convert.ToString(reader["request_for"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["request_ref"]))
                                {
                                    request.request_ref = Convert.ToString(reader["request_ref"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["workspace_name"]))
                                {
                                    request.workspace_name = Convert.ToString(reader["workspace_name"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["status"]))
                                {
                                    request.status = Convert.ToInt32(reader["status"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requested_on"]))
                                {
                                    request.requested_on = Convert.ToDateTime(reader["requested_on"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requested_by"]))
                                {
                                    request.requested_by = Convert.ToString(reader["requested_by"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["workspace_owner"]))
                                {
                                    request.workspace_owner = Convert.ToString(reader["workspace_owner"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["yoti_receipt_id"]))
                                {
                                    request.yoti_receipt_id = Convert.ToString(reader["yoti_receipt_id"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["kyc_done_on"]))
                                {
                                    request.kyc_done_on = Convert.ToDateTime(reader["kyc_done_on"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requester_corporate_id"]))
                                {
                                    request.requester_corporate_id = Convert.ToInt64(reader["requester_corporate_id"]);
                                }
                                
                                if (!System.DBNull.Value.Equals(reader["created"]))
                                {
                                    request.created = Convert.ToDateTime(reader["created"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["modified"]))
                                {
                                    request.modified = Convert.ToDateTime(reader["modified"]);
                                }
                                // base64_ref is filled only in this list method; fnGetKYCRequest
                                // and fnCheckKYCRequest leave it null.
                                request.base64_ref = KHelper.fnConvertToBase64ForUTF8(request.request_ref);
                                lstRequests.Add(request);
                            }
                        }
                    }
                   
                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            return lstRequests;

        }
        /// <summary>
        /// Looks a request up by request_ref and returns null when no row matches or an error was
        /// logged. Each step writes an info log entry, the first one including the folder and the
        /// reference.
        /// </summary>
        public KYCRequest fnGetKYCRequest(string strRequestReference, string strKYCFolder = "")
        {
            KYCRequest request = null;
            try
            {
                string strSQL = "SELECT * FROM kyc_requests where request_ref=@request_ref";
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strKYCFolder))
                {
                    KHelper.fnCaptureInfoToLogs("Got the connection object for SQlite, folder "+ strKYCFolder + ", reference : "+strRequestReference, false, "");
                    SqliteCommand sqlcmd = null;
                    using (sqlcmd = fnCreateCommandObjectWithoutTransaction(strSQL, connection))
                    {
                        KHelper.fnCaptureInfoToLogs("Got the command object for SQlite", false, "");
                        sqlcmd.Parameters.AddWithValue("@request_ref", strRequestReference);
                        using (SqliteDataReader reader = sqlcmd.ExecuteReader())
                        {
                            KHelper.fnCaptureInfoToLogs("Executed the command", false, "");
                            // If several rows share the reference, each pass builds a new object,
                            // so the last row read is the one returned.
                            while (reader.Read())
                            {
                                KHelper.fnCaptureInfoToLogs("Got the record.", false, "");
                                request = new KYCRequest();
                                if (!System.DBNull.Value.Equals(reader["request_for"]))
                                {
                                    request.requested_for = Convert.ToString(reader["request_for"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["request_ref"]))
                                {
                                    request.request_ref = Convert.ToString(reader["request_ref"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["workspace_name"]))
                                {
                                    request.workspace_name = Convert.ToString(reader["workspace_name"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["status"]))
                                {
                                    request.status = Convert.ToInt32(reader["status"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requested_on"]))
                                {
                                    request.requested_on = Convert.ToDateTime(reader["requested_on"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requested_by"]))
                                {
                                    request.requested_by = Convert.ToString(reader["requested_by"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["workspace_owner"]))
                                {
                                    request.workspace_owner = Convert.ToString(reader["workspace_owner"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["yoti_receipt_id"]))
                                {
                                    request.yoti_receipt_id = Convert.ToString(reader["yoti_receipt_id"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["kyc_done_on"]))
                                {
                                    request.kyc_done_on = Convert.ToDateTime(reader["kyc_done_on"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requester_corporate_id"]))
                                {
                                    request.requester_corporate_id = Convert.ToInt64(reader["requester_corporate_id"]);
                                }
                                
                                if (!System.DBNull.Value.Equals(reader["created"]))
                                {
                                    request.created = Convert.ToDateTime(reader["created"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["modified"]))
                                {
                                    request.modified = Convert.ToDateTime(reader["modified"]);
                                }
                            }
                        }
                    }
                    
                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            return request;
        }
        /// <summary>
        /// Finds a request by its request_for value; AddKYCRequest uses it to spot an active
        /// request. Returns null when nothing matches or on error, and the last matching row read
        /// when several exist. Unlike the other methods, strKYCFolder has no default here.
        /// </summary>
        public KYCRequest fnCheckKYCRequest(string strRequestFor, string strKYCFolder)
        {
            KYCRequest request = null;
            try
            {
                string strSQL = "SELECT * FROM kyc_requests where request_for=@request_for";
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strKYCFolder))
                {
                    SqliteCommand sqlcmd = null;
                    using (sqlcmd = fnCreateCommandObjectWithoutTransaction(strSQL, connection))
                    {
                        sqlcmd.Parameters.AddWithValue("@request_for", strRequestFor);
                        using (SqliteDataReader reader = sqlcmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                request = new KYCRequest();
                                if (!System.DBNull.Value.Equals(reader["request_for"]))
                                {
                                    request.requested_for = Convert.ToString(reader["request_for"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["request_ref"]))
                                {
                                    request.request_ref = Convert.ToString(reader["request_ref"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["workspace_name"]))
                                {
                                    request.workspace_name = Convert.ToString(reader["workspace_name"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["status"]))
                                {
                                    request.status = Convert.ToInt32(reader["status"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requested_on"]))
                                {
                                    request.requested_on = Convert.ToDateTime(reader["requested_on"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requested_by"]))
                                {
                                    request.requested_by = Convert.ToString(reader["requested_by"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["workspace_owner"]))
                                {
                                    request.workspace_owner = Convert.ToString(reader["workspace_owner"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["yoti_receipt_id"]))
                                {
                                    request.yoti_receipt_id = Convert.ToString(reader["yoti_receipt_id"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["kyc_done_on"]))
                                {
                                    request.kyc_done_on = Convert.ToDateTime(reader["kyc_done_on"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["requester_corporate_id"]))
                                {
                                    request.requester_corporate_id = Convert.ToInt64(reader["requester_corporate_id"]);
                                }
                                
                                if (!System.DBNull.Value.Equals(reader["created"]))
                                {
                                    request.created = Convert.ToDateTime(reader["created"]);
                                }
                                if (!System.DBNull.Value.Equals(reader["modified"]))
                                {
                                    request.modified = Convert.ToDateTime(reader["modified"]);
                                }
                            }
                        }
                    }
                   
                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            return request;
        }
        /// <summary>
        /// Rewrites status, workspace_name, workspace_owner, the receipt id, kyc_done_on and
        /// modified on rows whose request_ref matches. requested_by, request_for,
        /// requester_corporate_id and created keep their stored values. Returns true when at least
        /// one row changed, and false when none matched or an error was logged.
        /// </summary>
        public bool fnUpdateKYCRequest(KYCRequest updateObject, string strKYCFolder)
        {
            bool bReturn = false;
            try
            {
                
                using (SqliteConnection connection = (SqliteConnection)fnConnectToDatabase(strKYCFolder))
                {
                    SqliteCommand sqlcmd = null;
                    try
                    {
                        // request_ref is matched under NOCASE, so a reference that differs only in
                        // letter case updates the same row.
                        using (sqlcmd = fnCreateCommandObjectWithoutTransaction(
                                "UPDATE kyc_requests SET " +
                                "status=@status, workspace_name=@workspace_name, workspace_owner=@workspace_owner, yoti_receipt_id=@yoti_receipt_id, kyc_done_on=@kyc_done_on," +
                                "modified=@dtnow " +
                                "where request_ref=@request_ref", connection))
                        {
                            sqlcmd.Parameters.AddWithValue("@status", updateObject.status);
                            sqlcmd.Parameters.AddWithValue("@workspace_name", updateObject.workspace_name);
                            sqlcmd.Parameters.AddWithValue("@workspace_owner", updateObject.workspace_owner);
                            // kyc_done_on is a non-nullable DateTime, so an unset value is written
                            // as DateTime.MinValue rather than NULL.
                            sqlcmd.Parameters.AddWithValue("@kyc_done_on", updateObject.kyc_done_on);
                            sqlcmd.Parameters.AddWithValue("@dtnow", DateTime.UtcNow);
                            sqlcmd.Parameters.AddWithValue("@yoti_receipt_id", updateObject.yoti_receipt_id);
                            sqlcmd.Parameters.AddWithValue("@request_ref", updateObject.request_ref);

                            // More than one affected row also counts as success.
                            if (sqlcmd.ExecuteNonQuery() > 0)
                            {
                                bReturn = true;
                            }
                            else
                            {
                                bReturn = false;
                                KHelper.fnCaptureInfoToLogs("Error updating record.", false, "");

                            }
                        }
                    }
                    catch (Exception exSql)
                    {
                        KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exSql, "", "");
                        bReturn = false;
                    }
                    
                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
                bReturn = false;
            }
            return bReturn;
        }


        /// <summary>
        /// Resolves a login to an account id in MySQL, using the connection string ConfigReader
        /// returns for the quatefendb key. Returns 0 when neither lookup finds the login or when an
        /// error is logged.
        /// </summary>
        public long fnGetCorporateId(string strLogin)
        {
            long nCorporateId = 0;
            try
            {
                using (MySqlConnection mysqlconnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    mysqlconnection.Open();
                    MySqlCommand mysqlcommand = null;
                    try
                    {
                        bool bIsCorporateUser = false;
                        using (mysqlcommand = new MySqlCommand("select corporate_id from keysdata where email=@loginid", mysqlconnection))
                        {
                            mysqlcommand.Parameters.AddWithValue("@loginid", strLogin);

                            using (MySqlDataReader reader = mysqlcommand.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    // Convert.ToInt64 converts whichever numeric type the driver
                                    // returns for the column; a NULL value leaves the id at 0.
                                    if (!System.DBNull.Value.Equals(reader["corporate_id"])) { nCorporateId = Convert.ToInt64(reader["corporate_id"]); };
                                    bIsCorporateUser = true;
                                }
                            }

                        }
                        // The user_master lookup runs only when keysdata had no row at all,
                        // because bIsCorporateUser is set whenever a row was read. A keysdata row
                        // with NULL corporate_id therefore ends the search with 0.
                        if (!bIsCorporateUser)
                        {
                            using (mysqlcommand = new MySqlCommand("select user_master_id from user_master where loginid=@loginid", mysqlconnection))
                            {
                                mysqlcommand.Parameters.AddWithValue("@loginid", strLogin);
                                using (MySqlDataReader reader = mysqlcommand.ExecuteReader())
                                {
                                    if (reader.Read())
                                    {
                                        if (!System.DBNull.Value.Equals(reader["user_master_id"])) { nCorporateId = Convert.ToInt64(reader["user_master_id"]); };
                                        bIsCorporateUser = true;
                                    }
                                }

                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                    }


                }
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen KYC Manager", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            return nCorporateId;
        }
    }

}
