/*
 * Reads, upserts and soft-deletes rows of the es_lead_signatories table in a SQLite database
 * opened through DDSHandler, turning each row into an ESLeadSignatory. The single-row reader finds
 * a signatory by email whether or not it is marked deleted. The insert method uses that lookup to
 * choose between an UPDATE keyed on email and a fresh INSERT. The list reader returns only rows
 * whose is_deleted is 0, and the delete method marks a row deleted by its lead_signatory_id
 * instead of removing it. Each method opens and disposes its own connection, logs any exception
 * through KHelper.fnCaptureExceptionToLogs, and returns instead of rethrowing.
 */
#region Imports: Std imports
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
#endregion

#region Imports: Quatefen-SecureSign imports
using DaldeRen.CommonClasses;
#endregion

namespace KHelperFunctions
{
	/// <summary>
	/// Holds no state of its own, so the static methods share nothing but the database they open on
	/// each call.
	/// </summary>
	public class ESLeadSignatoryFunctions
	{
        /// <summary>
        /// Returns the first row whose email equals strEmail, soft-deleted rows included, with
        /// isDeleted then reading true. When no row matches, the result is a new ESLeadSignatory
        /// with no database fields filled in, never null. Callers test its email for emptiness to
        /// detect a miss, as fnInsertESLeadSignatory does.
        /// </summary>
        public static ESLeadSignatory fnGetLeadSignatoryConfigured(long corporateId, out string strError, string strDBBaseFolder = "", string strEmail = "")
        {
            // Created before the query so the same instance is returned on a miss and after a
            // logged exception.
            ESLeadSignatory eSLeadSignatory = new ESLeadSignatory();
            strError = string.Empty;
            try
            {

                string strquery = string.Empty;
                string strDBFilename = string.Empty;

                SqliteCommand dbCommand = null;
                SqliteDataReader dataReader = null;
                // Unlike the list query there is no is_deleted filter, so a soft-deleted signatory
                // is still found by email.
                strquery = "SELECT * FROM es_lead_signatories WHERE email=@strEmail";

                using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                {
                    using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                    {
                        if (!string.IsNullOrEmpty(strEmail))
                        {
                            dbCommand.Parameters.AddWithValue("@strEmail", strEmail);
                        }

                        using (dataReader = dbCommand.ExecuteReader())
                        {
                            // Only the first matching row is read; further rows with the same
                            // email are ignored.
                            if (dataReader.Read())
                            {
                                string leadSignatoryId = dataReader["lead_signatory_id"].ToString();
                                string email = dataReader["email"].ToString();
                                string name = dataReader["name"].ToString();
                                string reviewers = dataReader["reviewers"].ToString();
                                string mandatoryReviewerCount = dataReader["mandatory_reviewer_count"].ToString();
                                string createdBy = dataReader["created_by"].ToString();
                                string modifiedBy = dataReader["modified_by"].ToString();
                                string is_deleted = dataReader["is_deleted"].ToString();
                                // Both dates parse with the invariant culture, which reads the
                                // yyyy/MM/dd HH:mm:ss text the insert method writes. A value that
                                // fails to parse throws into the outer catch before any field of
                                // the result is assigned, so the caller gets an empty object.
                                DateTime created = Convert.ToDateTime(dataReader["created"], System.Globalization.CultureInfo.InvariantCulture);
                                DateTime modified = Convert.ToDateTime(dataReader["modified"], System.Globalization.CultureInfo.InvariantCulture);
                                bool is_deleted_flag = false;
                                eSLeadSignatory.leadSignatoryId = leadSignatoryId;
                                // Only the exact text "1" gives true; "0", any other text or an
                                // empty column leaves the flag false.
                                if (!string.IsNullOrEmpty(is_deleted))
                                {
                                    if (is_deleted == "1")
                                    {
                                        is_deleted_flag = true;
                                    }
                                    else
                                    {
                                        is_deleted_flag = false;
                                    }
                                }
                                eSLeadSignatory.isDeleted = is_deleted_flag;
                                eSLeadSignatory.email = email;
                                eSLeadSignatory.lsname = name;
                                List<ESReviewer> reviewersList = new List<ESReviewer>();
                                // Reviewers are stored as a JSON array of ESReviewer. An empty
                                // column, or JSON that fails to deserialize, leaves reviewers at
                                // whatever ESLeadSignatory starts with, and the rest of the row
                                // still loads. A null list written by the insert is stored as the
                                // text null and reads back as null.
                                if (!string.IsNullOrEmpty(reviewers))
                                {
                                    try
                                    {
                                        reviewersList = JsonConvert.DeserializeObject<List<ESReviewer>>(reviewers);
                                        eSLeadSignatory.reviewers = reviewersList;
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                eSLeadSignatory.created = created;
                                eSLeadSignatory.modified = modified;
                                int mandatoryReviewerCount_count = 0;
                                // TryParse leaves 0 when the column is empty or not an integer: ""
                                // and "two" both give 0, while "3" gives 3.
                                int.TryParse(mandatoryReviewerCount, out mandatoryReviewerCount_count);
                                eSLeadSignatory.mandatoryReviewerCount = mandatoryReviewerCount_count;
                                eSLeadSignatory.createdBy = createdBy;
                                eSLeadSignatory.modifiedBy = modifiedBy;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged, not rethrown, and strError is not set here, so the caller
                // sees the same empty object it would get on a miss.
                KHelper.fnCaptureExceptionToLogs(
                    strProjectName: "SecureSignServiceFunctions",
                    strBlockName: "Application",
                    strFunctionName: MethodBase.GetCurrentMethod().ToString(),
                    ex: e,
                    strUserComputer: "",
                    strUserSessionId: ""
                    );
            }
            return eSLeadSignatory;
        }

        /// <summary>
        /// Returns one ESLeadSignatory per row, in reader order. It returns every signatory whose
        /// is_deleted is 0, or only those whose email is strEmail when that is non-empty. An empty
        /// list means either no match or a failure logged before the first row. A failure partway
        /// through returns the rows already added.
        /// </summary>
        public static List<ESLeadSignatory> fnGetAllLeadSignatorysConfigured(long corporateId, out string strError, string strDBBaseFolder = "", string strEmail = "")
        {
            List<ESLeadSignatory> eSLeadSignatoryLists = new List<ESLeadSignatory>();
            strError = string.Empty;
            try
            {


                string strquery = string.Empty;
                string strDBFilename = string.Empty;

                SqliteCommand dbCommand = null;
                SqliteDataReader dataReader = null;
                // Both query shapes exclude soft-deleted rows. A signatory removed through
                // fnDeleteESLeadSignatory therefore drops out of this list but is still returned
                // by fnGetLeadSignatoryConfigured.
                if (!string.IsNullOrEmpty(strEmail))
                {
                    strquery = "SELECT * FROM es_lead_signatories WHERE email=@strEmail and is_deleted=0";
                }
                else
                {
                    strquery = "SELECT * FROM es_lead_signatories where is_deleted=0";
                }
                using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                {
                    using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                    {
                        // The parameter is bound only when the email query was chosen above,
                        // matching its placeholder.
                        if (!string.IsNullOrEmpty(strEmail))
                        {
                            dbCommand.Parameters.AddWithValue("@strEmail", strEmail);
                        }

                        using (dataReader = dbCommand.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                string leadSignatoryId = dataReader["lead_signatory_id"].ToString();
                                string email = dataReader["email"].ToString();
                                string name = dataReader["name"].ToString();
                                string reviewers = dataReader["reviewers"].ToString();
                                string mandatoryReviewerCount = dataReader["mandatory_reviewer_count"].ToString();
                                string createdBy = dataReader["created_by"].ToString();
                                string modifiedBy = dataReader["modified_by"].ToString();
                                string is_deleted = dataReader["is_deleted"].ToString();
                                DateTime created = Convert.ToDateTime(dataReader["created"], System.Globalization.CultureInfo.InvariantCulture);
                                DateTime modified = Convert.ToDateTime(dataReader["modified"], System.Globalization.CultureInfo.InvariantCulture);
                                bool is_deleted_flag = false;
                                // A fresh object per row keeps each list entry independent of the
                                // others.
                                ESLeadSignatory eSLeadSignatory = new ESLeadSignatory();
                                eSLeadSignatory.leadSignatoryId = leadSignatoryId;
                                if (!string.IsNullOrEmpty(is_deleted))
                                {
                                    if (is_deleted == "1")
                                    {
                                        is_deleted_flag = true;
                                    }
                                    else
                                    {
                                        is_deleted_flag = false;
                                    }
                                }
                                eSLeadSignatory.isDeleted = is_deleted_flag;
                                eSLeadSignatory.email = email;
                                eSLeadSignatory.lsname = name;
                                List<ESReviewer> reviewersList = new List<ESReviewer>();
                                // Same JSON handling as the single-row reader: a column that fails
                                // to parse affects only this row's reviewers.
                                if (!string.IsNullOrEmpty(reviewers))
                                {
                                    try
                                    {
                                        reviewersList = JsonConvert.DeserializeObject<List<ESReviewer>>(reviewers);
                                        eSLeadSignatory.reviewers = reviewersList;
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                eSLeadSignatory.created = created;
                                eSLeadSignatory.modified = modified;
                                int mandatoryReviewerCount_count = 0;
                                int.TryParse(mandatoryReviewerCount, out mandatoryReviewerCount_count);
                                eSLeadSignatory.mandatoryReviewerCount = mandatoryReviewerCount_count;
                                eSLeadSignatory.createdBy = createdBy;
                                eSLeadSignatory.modifiedBy = modifiedBy;
                                // A row is added only after all its columns have been read. A bad
                                // date in one row therefore ends the loop without adding that row.
                                eSLeadSignatoryLists.Add(eSLeadSignatory);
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
            return eSLeadSignatoryLists;
        }


        /// <summary>
        /// Adds a signatory, or overwrites the row that already has the same email. An overwrite
        /// replaces its name, reviewers, mandatory count, deleted flag, modified stamp and
        /// modified_by. Returns true when the statement affects at least one row and false
        /// otherwise, including after a logged exception.
        /// </summary>
        public static bool fnInsertESLeadSignatory(ESLeadSignatory eSLeadSignatory, long userMasterId, string strDBBaseFolder = "")
        {

            string error = "";
            bool isSuccess = false;
		try
		{
                SqliteCommand dbCommand = null;
                string strquery = string.Empty;
                // The lookup ignores is_deleted, so re-adding an email that was soft-deleted takes
                // the UPDATE path instead of inserting a second row with that email. The row comes
                // back live when eSLeadSignatory.isDeleted is false.
                ESLeadSignatory alreadyExists = fnGetLeadSignatoryConfigured(userMasterId,out error,strDBBaseFolder, eSLeadSignatory.email);
                if (alreadyExists != null && !string.IsNullOrEmpty(alreadyExists.email))
                {
                    // The UPDATE leaves created and created_by as they were. Neither statement
                    // writes lead_signatory_id.
                    strquery = "update es_lead_signatories set name=@name,reviewers=@reviewers,mandatory_reviewer_count=@mandatory_reviewer_count,is_deleted=@is_deleted,modified=@modified,modified_by=@modified_by where email=@email;";
                }
                else
                {
                    strquery = "INSERT INTO es_lead_signatories (email,name,reviewers,mandatory_reviewer_count,is_deleted,created,modified,created_by,modified_by) VALUES (@email, @name,@reviewers,@mandatory_reviewer_count,@is_deleted,@created,@modified,@created_by,@modified_by);";
                }

                using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                {
                    using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                    {
                        dbCommand.Parameters.AddWithValue("@email", eSLeadSignatory.email);
                        dbCommand.Parameters.AddWithValue("@name", eSLeadSignatory.lsname);
                        // Timestamps are written as UTC text in yyyy/MM/dd HH:mm:ss form, which
                        // the readers parse back. created and modified come from two separate
                        // UtcNow calls, so on a new row they can differ by one second if the calls
                        // straddle a second boundary.
                        dbCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                        dbCommand.Parameters.AddWithValue("@created", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                        dbCommand.Parameters.AddWithValue("@mandatory_reviewer_count", eSLeadSignatory.mandatoryReviewerCount);
                        // The reviewers list is stored as JSON so the readers can deserialize it
                        // back into ESReviewer objects.
                        string reviewers = JsonConvert.SerializeObject(eSLeadSignatory.reviewers);
                        dbCommand.Parameters.AddWithValue("@reviewers", reviewers);
                        dbCommand.Parameters.AddWithValue("@is_deleted", eSLeadSignatory.isDeleted);
                        dbCommand.Parameters.AddWithValue("@created_by", eSLeadSignatory.createdBy);
                        dbCommand.Parameters.AddWithValue("@modified_by", eSLeadSignatory.modifiedBy);

                        // Zero affected rows counts as failure, for example an UPDATE whose email
                        // no longer matches any row when the statement runs.
                        if (dbCommand.ExecuteNonQuery() <= 0)
                        {
                            isSuccess = false;
                            error = "unable to add lead signatory";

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
			// Any exception, such as a failed connection or a constraint error, is logged and
			// reported as false.
			KHelper.fnCaptureExceptionToLogs(
			strProjectName:"SecureSignServiceFunctions",
			strBlockName:"Application",
			strFunctionName:MethodBase.GetCurrentMethod().ToString(),
			ex:ex,
			strUserComputer:"",
			strUserSessionId:""
			);

            isSuccess = false;
            error = "unable to add lead signatory due to internal server error";
		}

		return isSuccess;

	}


        /// <summary>
        /// Soft-deletes one signatory by lead_signatory_id: it sets is_deleted to true and stamps
        /// modified. The row stays in the table and is still found by email. Returns true when a
        /// row was updated, otherwise false.
        /// </summary>
        public static bool fnDeleteESLeadSignatory(string LeadSignatoryId, out string strError, string strDBBaseFolder = "", long nUserMasterId = -1)
        {
            bool blnSuccessful = false;
            strError = string.Empty;

            string strquery = string.Empty;

            try
            {
                SqliteCommand dbCommand = null;

                if (string.IsNullOrEmpty(strError))
                {
                    strquery = "update es_lead_signatories set is_deleted=@is_deleted,modified=@modified where lead_signatory_id=@es_lead_signatories_id";

                    using (var dbConnection = (SqliteConnection)DDSHandler.fnConnectToDatabase(strDBBaseFolder))
                    {

                        using (dbCommand = DDSHandler.fnCreateCommandObjectWithoutTransaction(strquery, dbConnection))
                        {

                            dbCommand.Parameters.AddWithValue("@es_lead_signatories_id", LeadSignatoryId);
                            dbCommand.Parameters.AddWithValue("@is_deleted", true);
                            dbCommand.Parameters.AddWithValue("@modified", DateTime.UtcNow);

                            // An unknown id matches no row, so the method returns false with
                            // strError naming the id instead of throwing.
                            if (dbCommand.ExecuteNonQuery() > 0)
                            {
                                blnSuccessful = true;
                            }
                            else
                            {
                                strError = "Unable to delete the es lead signatory: " + LeadSignatoryId;
                            }

                        }

                    }
                }
            }
            catch (Exception e)
            {
                // After a logged exception strError stays empty and the result stays false.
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
    }
}
