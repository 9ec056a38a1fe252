/*
 * Opens the SecureSign SQLite file in a base folder and makes sure both tables exist before
 * handing the connection out. fnConnectToDatabase creates the folder, opens the file and runs the
 * create script in one step, so a caller gets either a ready connection or the logged exception.
 * Commands are built on that connection outside any transaction.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using KHelperFunctions;
using Microsoft.Data.Sqlite;

namespace DaldeRen.CommonClasses
{
    /// <summary>
    /// SecureSign's SQLite store in a base folder: eSign lead signatories and document-metadata fields.
    /// </summary>
    public static class DDSHandler
    {
        private const string m_strDBFileName = "securesign.db";
        /// <summary>
        /// CREATE TABLE IF NOT EXISTS lets this run on every connect without touching existing
        /// tables or rows; both statements go in one command text.
        /// </summary>
        private const string m_strCreateTables =
            "CREATE TABLE IF NOT EXISTS es_lead_signatories (lead_signatory_id INTEGER PRIMARY KEY AUTOINCREMENT, email TEXT, name TEXT, reviewers TEXT, " +
            "mandatory_reviewer_count INTEGER, is_deleted INTEGER DEFAULT 0, created TEXT, modified TEXT, created_by TEXT, modified_by TEXT);" +
            "CREATE TABLE IF NOT EXISTS es_metadata (es_metadata_id INTEGER PRIMARY KEY AUTOINCREMENT, label TEXT, default_value TEXT, " +
            "is_optional INTEGER, show_on_dashboard INTEGER, is_deleted INTEGER DEFAULT 0, created TEXT, modified TEXT, created_by TEXT);";

        /// <summary>Opens (creating if needed) the database file of the base folder; the caller disposes it.</summary>
        public static DbConnection fnConnectToDatabase(string strDBBaseFolder)
        {
            // Declared outside the try so the catch can dispose a connection that was created but
            // failed to open or initialise.
            SqliteConnection objConnection = null;
            try
            {
                // A null or empty folder skips creation, and the file then resolves to
                // securesign.db relative to the current directory; an existing folder is left as
                // it is.
                if (!string.IsNullOrEmpty(strDBBaseFolder))
                    Directory.CreateDirectory(strDBBaseFolder);
                objConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(strDBBaseFolder ?? "", m_strDBFileName) }.ToString());
                objConnection.Open();
                // Only the create command is disposed here; the open connection goes to the
                // caller.
                using (SqliteCommand objCommand = fnCreateCommandObjectWithoutTransaction(m_strCreateTables, objConnection))
                    objCommand.ExecuteNonQuery();
                return objConnection;
            }
            catch (Exception ex)
            {
                // On any failure the half-made connection is closed, the error is logged, and the
                // same exception is rethrown with its stack trace.
                objConnection?.Dispose();
                KHelper.fnCaptureExceptionToLogs("DDSHandler", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
        }

        /// <summary>
        /// The caller disposes the command; it takes no transaction, so each statement commits on
        /// its own.
        /// </summary>
        public static SqliteCommand fnCreateCommandObjectWithoutTransaction(string strQuery, SqliteConnection objConnection)
        {
            return new SqliteCommand(strQuery, objConnection);
        }
    }
}
