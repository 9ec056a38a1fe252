/*
 * Writes an AuditLogV1 entry either as a JSON line appended to a per-day log file or as a row in
 * one of two MySQL tables. All three writers catch every exception, log it through
 * KHelper.fnCaptureExceptionToLogs and return false, so a caller sees failure only in the bool.
 * The two database writers differ only in the table name they pass to fnInsertAudit. fnInsertAudit
 * opens a new connection for each call from the "quatefendb" connection string and binds every
 * column as a parameter.
 */
using System;
using System.IO;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace AuditLibrary
{
    /// <summary>
    /// Where an AuditLogV1 entry is kept: a file per day in an audit folder (one JSON entry a line, named yyyy-MM-dd.log),
    /// or a row of quatefen_audits / quatefen_support_audits (the columns of Audit_EF) in the quatefendb database.
    /// </summary>
    public static class AuditLogV1Service
    {
        /// <summary>
        /// Held only around the append; it orders writers inside this process, not other processes
        /// appending to the same file.
        /// </summary>
        private static readonly object m_objLock = new object();

        /// <summary>
        /// Returns true only after the append succeeds; a null or empty folder gives false, with
        /// nothing written or logged.
        /// </summary>
        public static bool fnAppendToAuditFileWithDate(string strAuditFolder, DateTime dtAudit, AuditLogV1 objAudit)
        {
            bool bReturn = false;
            try
            {
                if (!string.IsNullOrEmpty(strAuditFolder))
                {
                    // DateTime.MinValue, the default value, means no date was given, so the entry
                    // goes to the file named after the current UTC day.
                    if (dtAudit == DateTime.MinValue)
                        dtAudit = DateTime.UtcNow;
                    Directory.CreateDirectory(strAuditFolder);
                    lock (m_objLock)
                    {
                        // Only the date part of dtAudit picks the file, and it is used as given,
                        // not converted to UTC. AppendAllText creates the file when it is missing,
                        // and the appended newline keeps one JSON entry per line.
                        File.AppendAllText(Path.Combine(strAuditFolder, dtAudit.ToString("yyyy-MM-dd") + ".log"), JsonConvert.SerializeObject(objAudit) + Environment.NewLine);
                    }
                    bReturn = true;
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("AuditLog", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
            }
            return bReturn;
        }

        public static bool fnWriteToAuditDatabase(AuditLogV1 objAudit, long nUserID)
        {
            return fnInsertAudit("quatefen_audits", objAudit, nUserID);
        }

        public static bool fnWriteToSupportAuditDatabase(AuditLogV1 objAudit, long nUserID)
        {
            return fnInsertAudit("quatefen_support_audits", objAudit, nUserID);
        }

        /// <summary>
        /// strTable is joined into the SQL text; only the two wrappers above call this method, each
        /// with a fixed table name, and every entry value goes in as a parameter.
        /// </summary>
        private static bool fnInsertAudit(string strTable, AuditLogV1 objAudit, long nUserID)
        {
            bool bReturn = false;
            try
            {
                DateTime dtAudit;
                // strDateTime is parsed with the current culture; a null or unreadable value falls
                // back to the time of the insert in UTC.
                if (!DateTime.TryParse(objAudit.strDateTime, out dtAudit))
                    dtAudit = DateTime.UtcNow;
                using (MySqlConnection conn = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    conn.Open();
                    using (MySqlCommand cmd = new MySqlCommand("INSERT INTO " + strTable + " (user_master_id, loggedinuser, owneridentity, action, agent, recipients, securedobject, details, oldvalue, newvalue, affectedidentity, datetime) VALUES (@user_master_id, @loggedinuser, @owneridentity, @action, @agent, @recipients, @securedobject, @details, @oldvalue, @newvalue, @affectedidentity, @datetime)", conn))
                    {
                        cmd.Parameters.AddWithValue("@user_master_id", nUserID);
                        cmd.Parameters.AddWithValue("@loggedinuser", objAudit.strLoggedInUser);
                        cmd.Parameters.AddWithValue("@owneridentity", objAudit.strOwnerIdentity);
                        cmd.Parameters.AddWithValue("@action", objAudit.strAction);
                        cmd.Parameters.AddWithValue("@agent", objAudit.strAgent);
                        cmd.Parameters.AddWithValue("@recipients", objAudit.strRecipients);
                        cmd.Parameters.AddWithValue("@securedobject", objAudit.strSecuredObject);
                        cmd.Parameters.AddWithValue("@details", objAudit.strDetails);
                        cmd.Parameters.AddWithValue("@oldvalue", objAudit.strOldValue);
                        cmd.Parameters.AddWithValue("@newvalue", objAudit.strNewValue);
                        cmd.Parameters.AddWithValue("@affectedidentity", objAudit.strAffectedIdentity);
                        cmd.Parameters.AddWithValue("@datetime", dtAudit);
                        // Success means exactly one row was inserted; any exception, including a
                        // failed connection, is logged below and yields false.
                        bReturn = cmd.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("AuditLog", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
            }
            return bReturn;
        }
    }
}
