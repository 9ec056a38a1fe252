/*
 * Defines the ESMetadata record and static helpers that read, insert and soft-delete rows of the
 * es_metadata table in the SQLite database opened through DDSHandler. The reader picks one of
 * three queries from a label and an is_deleted filter, and maps each row's flag columns to
 * booleans. The insert method always adds a new row, and the delete method flips is_deleted on one
 * row chosen by es_metadata_id. Each static helper opens and disposes its own connection, logs
 * exceptions through KHelper.fnCaptureExceptionToLogs, and returns its default or partial result
 * instead of rethrowing.
 */
#region Imports: Std imports
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Microsoft.Data.Sqlite;
#endregion

#region Imports: Quatefen-SecureSign imports
using DaldeRen.CommonClasses;
#endregion

namespace KHelperFunctions
{
    /// <summary>
    /// One metadata field definition. The reader fills metadataId, label, value, the three flags
    /// and both dates. createdBy is only written by the insert, and corporateID is set by neither
    /// helper here.
    /// </summary>
    public class ESMetadata
    {
        public string metadataId { get; set; }
        public string label { get; set; }
        public bool isOptional { get; set; }
        public bool showOnDashboard { get; set; }
        /// <summary>
        /// Maps to the default_value column in both the reader and the insert.
        /// </summary>
        public string value { get; set; }
        public string createdBy { get; set; }
        public long corporateID { get; set; }

        public bool isDeleted { get; set; }
        public DateTime creationDate { get; set; }
        public DateTime modificationDate { get; set; }
    }
	public class ESMetadataFunctions
	{

        /// <summary>
        /// Returns metadata rows in reader order. A non-empty strLabel restricts results to that
        /// label with the given is_deleted. Without a label, is_deleted of -1 returns every row,
        /// and any other value filters on is_deleted. For example, an empty label with 0 gives live
        /// rows, and an empty label with 1 gives soft-deleted ones.
        /// </summary>
        public static List<ESMetadata> fnGetAllMetadatasConfigured(long corporateId, out string strError, string strDBBaseFolder = "", string strLabel = "",int is_deleted = 0)
        {
            List<ESMetadata> eSMetadatas = new List<ESMetadata>();
            strError = string.Empty;
            try
            {

                
                string strquery = string.Empty;
                string strDBFilename = string.Empty;

                SqliteCommand dbCommand = null;
                SqliteDataReader dataReader = null;
                if (!string.IsNullOrEmpty(strLabel))
                {
                    strquery = "SELECT * FROM es_metadata WHERE label=@strLabel and is_deleted=@is_deleted";
                }else if(is_deleted == -1)
                {
                    strquery = "SELECT * FROM es_metadata";
                }
                else
                {
                    strquery = "SELECT * FROM es_metadata where is_deleted=@is_deleted";
                }
                using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                {
                    using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                    {
                        if (!string.IsNullOrEmpty(strLabel))
                        {
                            dbCommand.Parameters.AddWithValue("@strLabel", strLabel);
                        }
                        // Bound whenever is_deleted is not -1, which covers both filtered query
                        // shapes above.
                        if (is_deleted != -1)
                        {
                            dbCommand.Parameters.AddWithValue("@is_deleted", is_deleted);
                        }

                        using (dataReader = dbCommand.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                string metadataId = dataReader["es_metadata_id"].ToString();
                                string label = dataReader["label"].ToString();
                                string value = dataReader["default_value"].ToString();
                                string isOptional = dataReader["is_optional"].ToString();
                                string showOnDashboard = dataReader["show_on_dashboard"].ToString();
                                string is_deleted_str = dataReader["is_deleted"].ToString();
                                // Dates parse with the invariant culture. A value that fails to
                                // parse throws into the outer catch, which ends the loop and
                                // returns the rows already added.
                                DateTime created = Convert.ToDateTime(dataReader["created"], System.Globalization.CultureInfo.InvariantCulture);
                                DateTime modified = Convert.ToDateTime(dataReader["modified"], System.Globalization.CultureInfo.InvariantCulture);
                                bool isOptionalFlag = false;
                                bool showOnDashboardFlag = false;
                                bool is_deleted_flag = false;
                                ESMetadata eSMetadata = new ESMetadata();
                                eSMetadata.metadataId = metadataId;
                                // Each flag becomes true only for the exact text "1"; an empty
                                // column or any other text gives false.
                                if (!string.IsNullOrEmpty(isOptional))
                                {
                                    if (isOptional == "1")
                                    {
                                        isOptionalFlag = true;
                                    }
                                    else
                                    {
                                        isOptionalFlag = false;
                                    }
                                }
                                if (!string.IsNullOrEmpty(showOnDashboard))
                                {
                                    if (showOnDashboard == "1")
                                    {
                                        showOnDashboardFlag = true;
                                    }
                                    else
                                    {
                                        showOnDashboardFlag = false;
                                    }
                                }
                                if (!string.IsNullOrEmpty(is_deleted_str))
                                {
                                    if (is_deleted_str == "1")
                                    {
                                        is_deleted_flag = true;
                                    }
                                    else
                                    {
                                        is_deleted_flag = false;
                                    }
                                }
                                eSMetadata.showOnDashboard = showOnDashboardFlag;
                                eSMetadata.isDeleted = is_deleted_flag;
                                eSMetadata.isOptional = isOptionalFlag;
                                eSMetadata.label = label;
                                eSMetadata.value = value;
                                eSMetadata.creationDate = created;
                                eSMetadata.modificationDate = modified;
                                eSMetadatas.Add(eSMetadata);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs(
                    strProjectName: "SecureSignServiceFunctions",
                    strBlockName: "Application",
                    strFunctionName: MethodBase.GetCurrentMethod().ToString(),
                    ex: e,
                    strUserComputer: "",
                    strUserSessionId: ""
                    );
            }
            return eSMetadatas;
        }

        /// <summary>
        /// Inserts a new row on every call, with no check for an existing label, so two calls with
        /// the same label leave two rows. Returns true unless ExecuteNonQuery reports a negative
        /// count or an exception is logged.
        /// </summary>
        public static bool fnInsertESMetadata(ESMetadata eSMetadata, long userMasterId, string strDBBaseFolder = "")
        {

           bool isSuccess = false;
		try
		{
                string strquery = string.Empty;
                SqliteCommand dbCommand = null;
                
                strquery = "INSERT INTO es_metadata (label,default_value,is_optional,show_on_dashboard,is_deleted,created,modified,created_by) VALUES (@label, @default_value,@is_optional,@show_on_dashboard,@is_deleted,@created,@modified,@created_by);";

                using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                {
                    using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                    {
                        dbCommand.Parameters.AddWithValue("@label", eSMetadata.label);
                        // Stamps are UTC text in yyyy/MM/dd HH:mm:ss form, matching what the
                        // reader parses with the invariant culture.
                        dbCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                        dbCommand.Parameters.AddWithValue("@created", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                        dbCommand.Parameters.AddWithValue("@default_value", eSMetadata.value);
                        // The reader later counts each of these flags as true only when its stored
                        // value reads back as "1".
                        dbCommand.Parameters.AddWithValue("@is_optional", eSMetadata.isOptional);
                        dbCommand.Parameters.AddWithValue("@is_deleted", eSMetadata.isDeleted);
                        dbCommand.Parameters.AddWithValue("@show_on_dashboard", eSMetadata.showOnDashboard);
                        dbCommand.Parameters.AddWithValue("@created_by", eSMetadata.createdBy);
                        if (dbCommand.ExecuteNonQuery() < 0)
                        {
                            isSuccess = false;
                        }
                        else
                        {
                            isSuccess = true;
                        }
                    }

                }
		}
		catch(Exception ex)
		{
			KHelper.fnCaptureExceptionToLogs(
			strProjectName:"SecureSignServiceFunctions",
			strBlockName:"Application",
			strFunctionName:MethodBase.GetCurrentMethod().ToString(),
			ex:ex,
			strUserComputer:"",
			strUserSessionId:""
			);

            isSuccess = false;
		}

		return isSuccess;

	}

        /// <summary>
        /// Soft-deletes one metadata row by es_metadata_id, setting is_deleted to true without
        /// changing modified. Returns true when a row was updated. An unknown id gives false with
        /// strError set, and a logged exception gives false with strError empty.
        /// </summary>
        public static bool fnDeleteESMetadata(string metadataId, out string strError, string strDBBaseFolder = "")
        {
            bool blnSuccessful = false;
            strError = string.Empty;

            string strquery = string.Empty;

            try
            {
                SqliteCommand dbCommand = null;

                if (string.IsNullOrEmpty(strError))
                {
                    strquery = "update es_metadata set is_deleted=@is_deleted where es_metadata_id=@es_metadata_id";

                    using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                    {

                        using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                        {

                            dbCommand.Parameters.AddWithValue("@es_metadata_id", metadataId);
                            dbCommand.Parameters.AddWithValue("@is_deleted", true);

                            if (dbCommand.ExecuteNonQuery() > 0)
                            {
                                blnSuccessful = true;
                            }
                            else
                            {
                                strError = "Unable to update the document status for the document reference: " + metadataId;
                            }

                        }

                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs(
                    strProjectName: "SecureSignServiceFunctions",
                    strBlockName: "Application",
                    strFunctionName: MethodBase.GetCurrentMethod().ToString(),
                    ex: e,
                    strUserComputer: "",
                    strUserSessionId: ""
                    );
            }

            return blnSuccessful;
        }



        public bool fnUpdateEsMetadata(ESMetadata eSMetadata)
        {
            
            return false;
        }

        

        

    }
}
