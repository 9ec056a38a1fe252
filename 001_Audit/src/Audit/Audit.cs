/*
 * Records audit events. fnExecuteCommand dispatches a text command, and only "LOG" is handled, by
 * passing its XML payload to log. When a network base path is configured, log writes the raw
 * payload to a file and returns at once. Otherwise it unwraps, decrypts and parses the payload,
 * trims each field and hands the values to AuditLog.fnMakeLogEntry. fnWriteToAuditTrial is a
 * static route to the same AuditLog call: it looks up the user's email in MySQL first, and any
 * failure goes only to the exception log.
 */
using System;
using System.Xml;
using System.IO;
using KHelperFunctions;
using ConfigReader;
using MySql.Data.MySqlClient;

namespace AuditLibrary
{
    public class Audit
    {
        /// <summary>
        /// Matching is case-insensitive through ToUpper, so "log" and "Log" both reach log. Any
        /// other command yields a false result XML with the GWP_ERROR_EXCEPTION code instead of
        /// throwing. A null strCommand throws from ToUpper, and that exception reaches the caller.
        /// </summary>
        public String fnExecuteCommand(String strCommand, string strXMLParameters)
        {
            String strReturn = "";

            try
            {
                if (strCommand.ToUpper() == "LOG")
                    strReturn = log(strXMLParameters);
                else
                {
                    strReturn = KHelper.fnGenerateReturnXML("gwp", "false", "Command not recognised.", KReturnCodes.GWP_ERROR_EXCEPTION);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return strReturn;
        }

        /// <summary>
        /// The networkbasepath setting chooses one of two exclusive paths. bTaskNext starts true
        /// and is cleared only after the file write succeeds, so the parse-and-log path below runs
        /// only when no base path is configured. Errors while parsing or converting the boolean are
        /// absorbed; other exceptions reach the caller.
        /// </summary>
        private String log(String strXMLParametersE)
        {
            String strReturn = "";

            try
            {
                bool bTaskNext = true;

                // If the setting is missing or empty, the file path is skipped entirely.
                String strAuditTaskFolder = ConfigReader.ConfigReader.fnReadWebConfigData("networkbasepath", "");
                if (!String.IsNullOrEmpty(strAuditTaskFolder))
                {
                    try
                    {
                        // Files go into an audit_tasks subfolder under the base path, which is
                        // created on first use.
                        strAuditTaskFolder = System.IO.Path.Combine(strAuditTaskFolder,"audit_tasks");

                        if (!System.IO.Directory.Exists(strAuditTaskFolder))
                        {
                            System.IO.Directory.CreateDirectory(strAuditTaskFolder);
                        }

                        //Generate guid as the filename
                        String filename = System.Guid.NewGuid().ToString();

                        // The payload is stored exactly as received, still wrapped and encrypted,
                        // in a file with no extension. A fresh GUID name keeps concurrent requests
                        // from overwriting each other's files.
                        File.WriteAllText(System.IO.Path.Combine(strAuditTaskFolder, filename), strXMLParametersE);
                        // A failed write throws before this line and leaves the method, rather
                        // than falling back to the database path.
                        bTaskNext = false;
                        strReturn = KHelper.fnGenerateReturnXML("gwp", "true", "", "");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (bTaskNext)
                {
                    XmlDocument xmlParameterRequest = new XmlDocument();

                    XmlDocument xmlParameter = null;
                    String strXMLParameters = "";

                    String strLoggedInUser = "";
                    String strOwnerIdentity = "";
                    String strAction = "";
                    String strAgent = "";
                    String strRecipients = "";
                    String strSecureObject = "";
                    String strDetails = "";
                    String strOldValue = "";
                    String strNewValue = "";
                    String strAffectedIdentity = "";
                    String strDateTime = "";
                    String strLogToSQL = "false";
                    bool bLogToSQL = false;

                    // Any failure in this block is swallowed, such as a missing parameters node, a
                    // decryption error or bad XML. If it happens before xmlParameter is created,
                    // xmlParameter stays null and every field stays empty. If only the final
                    // LoadXml fails, xmlParameter is an empty document, every lookup below returns
                    // null, and the result is the same. In both cases an entry is still written.
                    try
                    {
                        // A gwp root is wrapped around the payload so that a bare parameters
                        // element parses. Its text is decrypted in place through the out argument.
                        xmlParameterRequest.LoadXml("<gwp>" + strXMLParametersE + "</gwp>");
                        strXMLParameters = xmlParameterRequest.SelectSingleNode("/gwp/parameters").InnerText;
                        KSecure.SymmIOS.Decrypt(strXMLParameters, KSecure.Constants.IOSEXCHANGE, out strXMLParameters);
                        xmlParameter = new XmlDocument();
                        xmlParameter.LoadXml(strXMLParameters);
                    }
                    catch (Exception)
                    {

                    }

                    if (xmlParameter != null)
                    {
                        // Each element under /parameters is optional. A missing one keeps its
                        // empty default, and LOGTOSQL defaults to "false".
                        if (xmlParameter.SelectSingleNode("/parameters/LOGGEDINUSER") != null)
                            strLoggedInUser = xmlParameter.SelectSingleNode("/parameters/LOGGEDINUSER").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/OWNERIDENTITY") != null)
                            strOwnerIdentity = xmlParameter.SelectSingleNode("/parameters/OWNERIDENTITY").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/ACTION") != null)
                            strAction = xmlParameter.SelectSingleNode("/parameters/ACTION").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/AGENT") != null)
                            strAgent = xmlParameter.SelectSingleNode("/parameters/AGENT").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/RECIPIENTS") != null)
                            strRecipients = xmlParameter.SelectSingleNode("/parameters/RECIPIENTS").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/SECUREDOBJECT") != null)
                            strSecureObject = xmlParameter.SelectSingleNode("/parameters/SECUREDOBJECT").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/DETAILS") != null)
                            strDetails = xmlParameter.SelectSingleNode("/parameters/DETAILS").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/OLDVALUE") != null)
                            strOldValue = xmlParameter.SelectSingleNode("/parameters/OLDVALUE").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/NEWVALUE") != null)
                            strNewValue = xmlParameter.SelectSingleNode("/parameters/NEWVALUE").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/AFFECTEDIDENTITY") != null)
                            strAffectedIdentity = xmlParameter.SelectSingleNode("/parameters/AFFECTEDIDENTITY").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/DATETIME") != null)
                            strDateTime = xmlParameter.SelectSingleNode("/parameters/DATETIME").InnerText;

                        if (xmlParameter.SelectSingleNode("/parameters/LOGTOSQL") != null)
                            strLogToSQL = xmlParameter.SelectSingleNode("/parameters/LOGTOSQL").InnerText;

                        // Ten text fields are cut to their first 1024 characters; for example, a
                        // 1500-character DETAILS keeps characters 0 to 1023. DATETIME and LOGTOSQL
                        // pass through untrimmed.
                        if (!String.IsNullOrEmpty(strLoggedInUser) && strLoggedInUser.Length > 1024)
                        {
                            strLoggedInUser = strLoggedInUser.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strOwnerIdentity) && strOwnerIdentity.Length > 1024)
                        {
                            strOwnerIdentity = strOwnerIdentity.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strAction) && strAction.Length > 1024)
                        {
                            strAction = strAction.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strAgent) && strAgent.Length > 1024)
                        {
                            strAgent = strAgent.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strRecipients) && strRecipients.Length > 1024)
                        {
                            strRecipients = strRecipients.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strSecureObject) && strSecureObject.Length > 1024)
                        {
                            strSecureObject = strSecureObject.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strDetails) && strDetails.Length > 1024)
                        {
                            strDetails = strDetails.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strOldValue) && strOldValue.Length > 1024)
                        {
                            strOldValue = strOldValue.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strNewValue) && strNewValue.Length > 1024)
                        {
                            strNewValue = strNewValue.Substring(0, 1024);
                        }

                        if (!String.IsNullOrEmpty(strAffectedIdentity) && strAffectedIdentity.Length > 1024)
                        {
                            strAffectedIdentity = strAffectedIdentity.Substring(0, 1024);
                        }

                    }

                    try
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any case, with
                        // surrounding whitespace. Anything else, such as "1" or "yes", throws, is
                        // caught, and leaves bLogToSQL false.
                        bLogToSQL = Convert.ToBoolean(strLogToSQL);
                    }
                    catch (Exception)
                    {

                    }

                    // This call passes -1 and "" as the last two arguments, where
                    // fnWriteToAuditTrial passes the real user ID. The boolean result chooses
                    // between true and false result XML, and neither carries error text.
                    if (AuditLog.fnMakeLogEntry(strLoggedInUser, strOwnerIdentity, strAction, strAgent, strRecipients, strSecureObject, strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime, bLogToSQL, -1, ""))
                    {
                        strReturn = KHelper.fnGenerateReturnXML("gwp", "true", "", "");
                    }
                    else
                    {
                        strReturn = KHelper.fnGenerateReturnXML("gwp", "false", "", "");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }


            return strReturn;
        }

        /// <summary>
        /// Only the user ID, owner and details are required; every other parameter has a default.
        /// The user ID drives an email lookup whose result becomes the logged-in user, and it is
        /// also passed to fnMakeLogEntry. Nothing is returned and no exception escapes. Any
        /// failure, including a failure to connect, is written only to the exception log, and the
        /// result of fnMakeLogEntry is ignored.
        /// </summary>
        public static void fnWriteToAuditTrial(long nUserID, String strOwnerIdentity, String strDetails, String strAction = "", String strAgent = "Quatefen Portal", String strRecipients = "", String strSecuredObject = "", String strOldValue = "", String strNewValue = "", String strAffectedIdentity = "", string strDateTime = "", bool bLogToSQL=false)
        {
            MySqlConnection conn = null;
            MySqlDataReader reader = null;
            try
            {


                //Get Current DateTime
                if (String.IsNullOrEmpty(strDateTime))
                {
                    // An empty timestamp is replaced with the current UTC time as year-month-day
                    // hours:minutes:seconds on a 24-hour clock. A supplied value is passed on
                    // unchanged.
                    strDateTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                }

                String strLoggedInUser = "";

                //Now, Also fetch the User email and use it against the logged in User.
                conn = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                conn.Open();


                // The two tables are joined on keys_id and filtered by the user ID through a
                // parameter. Only the first matching row is read, so with no match the logged-in
                // user stays empty.
                String strEmailSQL = "SELECT email FROM keysdata, r_retail_users_keys WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=@user_master_id";
                MySqlCommand strEmailCmd = new MySqlCommand(strEmailSQL, conn);
                strEmailCmd.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nUserID;
                reader = strEmailCmd.ExecuteReader();
                if (reader.Read())
                {
                    strLoggedInUser = reader["email"].ToString();
                }
                // The reader is closed and nulled here so the finally block does not close it
                // again. The connection stays open until finally.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }



                AuditLog.fnMakeLogEntry(strLoggedInUser, strOwnerIdentity, strAction, strAgent, strRecipients, strSecuredObject, strDetails, strOldValue, strNewValue, strAffectedIdentity, strDateTime, bLogToSQL, nUserID, "");
            }
            catch (Exception e)
            {
                // Errors are recorded under the KHelperFunctions source with the current method's
                // signature and are not rethrown.
                KHelper.fnCaptureExceptionToLogs("KHelperFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e, "", "");
            }
            finally
            {
                // This runs on success and on failure alike, so the reader and connection are
                // released even when the query or the log call throws.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (conn != null)
                {
                    conn.Close();
                }

            }
        }
    }
}
