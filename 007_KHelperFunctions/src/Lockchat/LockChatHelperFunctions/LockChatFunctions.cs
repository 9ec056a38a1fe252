/*
 * Static helpers for the chat service: recording and clearing login-failure rows, storing abuse
 * reports, reading and cleaning values from XML request parameters, checking group key files for
 * member emails, building media and temp folder paths, and assembling audit text. The database
 * methods all take a MySqlConnection from the caller, build parameterised commands through
 * fnGetCommand, and report success as a bool rather than throwing. The XML readers share one
 * pipeline: select a node, take its text or inner XML, trim it, optionally decrypt it with
 * SymmIOS, strip script blocks and event-handler attributes, then turn the five basic XML entities
 * back into characters. Most methods catch every exception, log it through
 * KHelper.fnCaptureExceptionToLogs or swallow it, and return a neutral default.
 */
using KSecure;
using MySql.Data.MySqlClient;
using PhoneNumbers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using static KHelperFunctions.LockChatConstants;

namespace KHelperFunctions
{
    /// <summary>
    /// This a helper class and we cannot have Public constructor
    /// </summary>
    public sealed partial class LockChatFunctions
    {
        #region LockChat DB

        /// <summary>
        /// fnDeleteAuthenticateFailuresForUser
        /// This function is used to delete the stored authentication failure attemp for the user
        /// </summary>
        /// <param name="strLoginID">login id</param>
        /// <param name="connection">DB connection object</param>
        /// <returns></returns>
        public static bool fnDeleteAuthenticateFailuresForUser(string strLoginID, MySqlConnection connection)
        {
            // Becomes true once the DELETE runs without throwing, even when no row matched, so a
            // user with no stored failures still counts as cleared.
            bool bIsSuccessful = false;
            try
            {
                string strQuery = "DELETE FROM authenticate_failures WHERE loginid=@loginid;";
                Dictionary<string, object> dictParamtersForCommand = new Dictionary<string, object>()
                {
                    {"@loginid", strLoginID }
                };
                // Only the command is disposed here; the connection stays open and remains with
                // the caller.
                using (MySqlCommand command = fnGetCommand(strQuery, connection, dictParamtersForCommand))
                {
                    command.ExecuteNonQuery();
                    bIsSuccessful = true;
                }
            }
            catch (Exception Ex)
            {
                // Any database error is logged and turns into a false result instead of reaching
                // the caller.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return bIsSuccessful;
        }

        /// <summary>
        /// fnInsertOrUpdateAuthenticationFailureAttempt
        /// This function is used to insert or update the authentication failure attempt to DB
        /// </summary>
        /// <param name="strLoginID">login id</param>
        /// <param name="nLockingPeriod">locking period</param>
        /// <param name="connection">DB connection object</param>
        /// <returns></returns>
        public static bool fnInsertOrUpdateAuthenticationFailureAttempt(string strLoginID, int nLockingPeriod, MySqlConnection connection)
        {
            // Becomes true only when the chosen INSERT or UPDATE reports exactly one affected row.
            bool bIsSuccessful = false;
            // -1 marks that no authenticate_failures row exists for the login yet, and it selects
            // the insert branch further down.
            long nAuthenticateFailuresID = -1;
            try
            {
                string strQueryCheckResult = "SELECT authenticate_failures_id FROM authenticate_failures WHERE loginid=@loginid;";
                // A user's first failure stores failure_count 1 together with the next permitted
                // retry time.
                string strQueryInsert = "INSERT INTO authenticate_failures (loginid, failure_count, next_retry_time, last_login_attempt_time) VALUES (@loginid, @failure_count, @next_retry_time, @last_login_attempt_time);";
                // Later failures raise failure_count inside SQL and push next_retry_time forward,
                // so the count persists across calls.
                string strQueryUpdate = "UPDATE authenticate_failures SET failure_count=failure_count+1, next_retry_time=@next_retry_time, last_login_attempt_time=@last_login_attempt_time WHERE authenticate_failures_id=@authenticate_failures_id;";

                Dictionary<string, object> dictParamtersForCheckCommand = new Dictionary<string, object>()
                {
                    { "@loginid", strLoginID}
                };
                // Both timestamps come from DateTime.UtcNow; with nLockingPeriod 15 and a failure
                // at 10:00 UTC, next_retry_time becomes 10:15 UTC.
                Dictionary<string, object> dictParamtersForInsertCommand = new Dictionary<string, object>()
                {
                    { "@loginid", strLoginID},
                    { "@failure_count", 1 },
                    { "@next_retry_time", DateTime.UtcNow.AddMinutes(nLockingPeriod) },
                    { "@last_login_attempt_time", DateTime.UtcNow }
                };
                // The id entry starts at -1 and is overwritten before use once the SELECT has
                // supplied the real row id.
                Dictionary<string, object> dictParamtersForUpdateCommand = new Dictionary<string, object>()
                {
                    { "@authenticate_failures_id",nAuthenticateFailuresID },
                    { "@next_retry_time", DateTime.UtcNow.AddMinutes(nLockingPeriod) },
                    { "@last_login_attempt_time", DateTime.UtcNow }
                };
                // The reader is closed at the end of this block, before the INSERT or UPDATE runs
                // on the same connection.
                using (MySqlCommand commandForCheck = fnGetCommand(strQueryCheckResult, connection, dictParamtersForCheckCommand))
                {
                    using (MySqlDataReader reader = commandForCheck.ExecuteReader())
                    {
                        // Only the first matching row is read, so a single row per loginid is
                        // assumed.
                        if (reader.Read())
                        {
                            long.TryParse(reader["authenticate_failures_id"].ToString(), out nAuthenticateFailuresID);
                        }
                    }
                }
                // No row found for the login, so a new record is created instead of an existing
                // one being incremented.
                if (nAuthenticateFailuresID == -1)
                {
                    using (MySqlCommand commandForInsert = fnGetCommand(strQueryInsert, connection, dictParamtersForInsertCommand))
                    {
                        bIsSuccessful = commandForInsert.ExecuteNonQuery() == 1;
                    }
                }
                else
                {
                    // Overwrites the -1 placeholder with the id just read, so the UPDATE targets
                    // that exact row.
                    dictParamtersForUpdateCommand["@authenticate_failures_id"] = nAuthenticateFailuresID;
                    using (MySqlCommand commandForUpdate = fnGetCommand(strQueryUpdate, connection, dictParamtersForUpdateCommand))
                    {
                        bIsSuccessful = commandForUpdate.ExecuteNonQuery() == 1;
                    }
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return bIsSuccessful;
        }
        #endregion LockChat DB

        #region LockChat Report
        /// <summary>
        /// fnAddReport
        /// This function is used to add the report in DB
        /// </summary>
        /// <param name="strReportedBy">jid of the reporter</param>
        /// <param name="dtTimestamp">report time</param>
        /// <param name="strChatReported">jid of the group or buddy</param>
        /// <param name="strIdentityReported">reported id</param>
        /// <param name="strDeviceIP">device ip</param>
        /// <param name="strDeviceResource">device resource</param>
        /// <param name="strMessages">base64 encoded messages</param>
        /// <param name="connection">DB connection object</param>
        /// <returns></returns>
        public static bool fnAddReport(string strReportedBy, DateTime dtTimestamp, string strChatReported, string strIdentityReported, string strDeviceIP, string strDeviceResource, string strMessages, MySqlConnection connection)
        {
            bool bIsSuccessful = false;
            try
            {
                // Inserts one report row; the strMessages value is stored exactly as passed.
                string strQueryCheckResult = "INSERT INTO `reports`(`reported_by`, `reported_on`, `chat_reported`, `reported_id`, `device_ip`, `device_resource`, `messages`) VALUES (@reported_by, @reported_on, @chat_reported, @reported_id, @device_ip, @device_resource, @messages);";

                // The report time is formatted with DB_DATE_FORMAT and bound as text, not as a
                // DateTime parameter.
                Dictionary<string, object> dictParamtersForluginCommand = new Dictionary<string, object>()
                {
                    { "@reported_by", strReportedBy},
                    { "@reported_on", dtTimestamp.ToString(DB_DATE_FORMAT) },
                    { "@chat_reported", strChatReported },
                    { "@reported_id", strIdentityReported },
                    { "@device_ip", strDeviceIP },
                    { "@device_resource", strDeviceResource },
                    { "@messages", strMessages }
                };
                using (MySqlCommand commandForCheck = fnGetCommand(strQueryCheckResult, connection, dictParamtersForluginCommand))
                {
                    // Success means exactly one row was inserted; a database exception is logged
                    // below and gives false.
                    bIsSuccessful = commandForCheck.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return bIsSuccessful;
        }
        #endregion LockChat Report

        /// <summary>
        /// A private constructor with every member static means the class is never instantiated;
        /// callers use LockChatFunctions.Method directly.
        /// </summary>
        private LockChatFunctions() { }

        /// <summary>
        /// fnGenerateJidFromEmail
        /// Generate the JID from email
        /// </summary>
        /// <param name="strEmail">email</param>
        /// <returns>JID</returns>
        public static string fnGenerateJidFromEmail(string strEmail)
        {
            // Lower-casing first means two emails that differ only in letter case produce the same
            // JID.
            strEmail = strEmail.ToLower();
            return strEmail.Replace("\\", "\\5c").Replace("@", "_").Replace(" ", "\\20").Replace("\"", "\\22").Replace("&", "\\26").Replace("'", "\\27").Replace("/", "\\2f").Replace(":", "\\3a").Replace("<", "\\3c").Replace(">", "\\3e");
        }

        /// <summary>
        /// fnGetParameterSingleValue
        /// Gets the parameter single value
        /// </summary>
        /// <param name="xmlNodeOriginal">XML file node</param>
        /// <param name="strXPath">XPath</param>
        /// <param name="strKeyToDecrypt">key to decrypt</param>
        /// <param name="bIsValueXML">boolean value indicating whether it's a XML value</param>
        /// <param name="bTrim">whether to trim it</param>
        /// <param name="nUnnormalise">whether to unnormalise it</param>
        /// <returns>parameter single value</returns>
        public static string fnGetParameterSingleValue(XmlNode xmlNodeOriginal, string strXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true, bool nUnnormalise = true)
        {
            // Stays empty whenever the node is missing, the arguments are null or empty, or any
            // step throws.
            string strParameterValue = "";
            try
            {
                if (xmlNodeOriginal != null && !string.IsNullOrEmpty(strXPath))
                {
                    // The XPath is evaluated relative to xmlNodeOriginal, with no namespace
                    // manager, so prefixed names are not resolved here.
                    XmlNode xmlResultNode = xmlNodeOriginal.SelectSingleNode(strXPath);
                    if (xmlResultNode != null)
                    {
                        string strResult = "";
                        // InnerXml keeps child markup, which fnGetParameterListValue needs;
                        // InnerText flattens the node to its text only.
                        if (bIsValueXML)
                        {
                            strResult = xmlResultNode.InnerXml;
                        }
                        else
                        {
                            strResult = xmlResultNode.InnerText;
                        }

                        if (bTrim)
                        {
                            strResult = strResult?.Trim();
                        }

                        // Decryption runs after the first trim and before script removal, so the
                        // stripping works on the decrypted plain text.
                        if (!string.IsNullOrEmpty(strKeyToDecrypt))
                        {
                            SymmIOS.Decrypt(strResult, strKeyToDecrypt, out strResult);
                            if (bTrim)
                            {
                                strResult = strResult?.Trim();
                            }
                        }

                        // remove scripts from result
                        strResult = fnSecureInputByRemovingScripts(strResult);
                        // end of remove scripts from result
                        strParameterValue = strResult;
                        // Entities are turned back into characters after script removal; "&amp;"
                        // is handled last, so "&amp;lt;" becomes "&lt;" and not "<".
                        if (nUnnormalise)
                        {
                            StringBuilder strBObj = new StringBuilder(strParameterValue);
                            strBObj.Replace("&quot;", "\"");
                            strBObj.Replace("&apos;", "'");
                            strBObj.Replace("&lt;", "<");
                            strBObj.Replace("&gt;", ">");
                            strBObj.Replace("&amp;", "&");
                            strParameterValue = strBObj.ToString();
                        }
                    }
                }
            }
            catch (Exception) { }
            // An exception at any step falls through the empty catch and returns the empty string.
            return strParameterValue;
        }

        /// <summary>
        /// fnGetParameterSingleValue
        /// Gets the parameter single value and converts it to the given type
        /// </summary>
        /// <typeparam name="T">type to convert to</typeparam>
        /// <param name="xmlNodeOriginal">XML file node</param>
        /// <param name="strXPath">XPath</param>
        /// <param name="strKeyToDecrypt">key to decrypt</param>
        /// <param name="bIsValueXML">boolean value indicating whether it's a XML value</param>
        /// <param name="bTrim">whether to trim or not</param>
        /// <param name="objDefaultValue">default value</param>
        /// <returns>parameter single value</returns>
        public static T fnGetParameterSingleValue<T>(XmlNode xmlNodeOriginal, string strXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true, object objDefaultValue = null)
        {
            // Starts as default(T) and is replaced by objDefaultValue when that converts to T, so
            // the caller's default survives a failed conversion later.
            T tReturnValue = default(T);
            try
            {
                if (objDefaultValue != null)
                {
                    tReturnValue = (T)Convert.ChangeType(objDefaultValue, typeof(T));
                }
            }
            catch (Exception) { }
            // Reuses the string pipeline with unnormalising left at its default of true.
            string strResultValue = fnGetParameterSingleValue(xmlNodeOriginal, strXPath, strKeyToDecrypt, bIsValueXML, bTrim);
            try
            {
                // When the text does not convert, for example "" or "abc" with T int, ChangeType
                // throws, the catch swallows it, and the default chosen above is returned.
                tReturnValue = (T)Convert.ChangeType(strResultValue, typeof(T));
            }
            catch (Exception) { }

            return tReturnValue;
        }

        /// <summary>
        /// fnGetParameterListValue
        /// Gets the parameter list value
        /// </summary>
        /// <typeparam name="T">type to convert all the list elements to</typeparam>
        /// <param name="xmlNodeOriginal">XML file node</param>
        /// <param name="strXPath">XPath</param>
        /// <param name="strKeyToDecrypt">key to decrypt</param>
        /// <param name="bIsValueXML">boolean value indicating whether it is a XML value</param>
        /// <param name="bTrim">whether to trim or not</param>        
        /// <returns>parameter list value</returns>
        public static List<T> fnGetParameterListValue<T>(XmlNode xmlNodeOriginal, string strXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true)
        {
            List<T> lstReturnValue = new List<T>();
            try
            {
                // Always asks for InnerXml regardless of bIsValueXML, so the child elements
                // survive and can be split into list items.
                string strResultFromXPath = fnGetParameterSingleValue(xmlNodeOriginal, strXPath, strKeyToDecrypt, true, bTrim, true);
                if (!string.IsNullOrEmpty(strResultFromXPath))
                {
                    // The last XPath step becomes a wrapper tag; "parameters/items" with inner XML
                    // "<i>1</i><i>2</i>" is parsed as "<items><i>1</i><i>2</i></items>".
                    string strTagName = strXPath.Split('/').Last();
                    string strXMLToParse = "<" + strTagName + ">" + strResultFromXPath + "</" + strTagName + ">";
                    XmlDocument xmlDocForXPath = new XmlDocument();
                    xmlDocForXPath.LoadXml(strXMLToParse);
                    // Each child of the wrapper gives one list element; with T int, the example
                    // above yields [1, 2].
                    foreach (XmlNode xmlChildNode in xmlDocForXPath.FirstChild.ChildNodes)
                    {
                        string strContentForChildNode = "";
                        // bIsValueXML applies here per child, choosing each item's inner markup or
                        // its plain text.
                        if (bIsValueXML)
                        {
                            strContentForChildNode = xmlChildNode.InnerXml;
                        }
                        else
                        {
                            strContentForChildNode = xmlChildNode.InnerText;
                        }
                        if (bTrim)
                        {
                            strContentForChildNode = strContentForChildNode.Trim();
                        }

                        // A child that does not convert throws out of the loop, and the items
                        // already added are still returned.
                        T t = (T)Convert.ChangeType(strContentForChildNode, typeof(T));
                        lstReturnValue.Add(t);
                    }
                }
            }
            catch (Exception) { }
            // Returns an empty list when the node is missing or empty, or when the wrapped XML
            // fails to parse.
            return lstReturnValue;
        }

        /// <summary>
        /// fnGetValueFromReader
        /// Gets the value from reader given the type and key
        /// </summary>
        /// <typeparam name="T">type of to convert the value to</typeparam>
        /// <param name="reader">sql db reader object</param>
        /// <param name="strKey">key</param>
        /// <returns>value from the reader of the provided type</returns>
        public static T fnGetValueFromReader<T>(MySqlDataReader reader, string strKey)
        {
            // Returned unchanged for DBNull, an empty string, a missing column or a failed
            // conversion.
            T tReturnValue = default(T);
            try
            {
                string strResult = "";
                // The column is read through its string form, so conversion to T follows
                // Convert.ChangeType rules on that text.
                if (!DBNull.Value.Equals(reader[strKey]))
                {
                    strResult = reader[strKey].ToString();
                    if (!string.IsNullOrEmpty(strResult))
                    {
                        tReturnValue = (T)Convert.ChangeType(strResult, typeof(T));
                    }
                }
            }
            catch (Exception) { }
            return tReturnValue;
        }

        /// <summary>
        /// Removes whole &lt;script ...&gt;...&lt;/script&gt; blocks one pair at a time, matching
        /// case-insensitively, then passes the rest to fnXSSProtect; null or empty input is
        /// returned unchanged without either step.
        /// </summary>
        public static string fnSecureInputByRemovingScripts(string strInput)
        {
            string strReturn = strInput;
            if (!string.IsNullOrEmpty(strInput))
            {
                bool flag = false;
                while (!flag)
                {
                    // The loop continues only while both an opening and a closing tag are still
                    // present; otherwise the flag ends it.
                    if (strInput.ToLower().Contains("<script") && strInput.ToLower().Contains("</script>"))
                    {
                        int index = strInput.IndexOf("<script", 0, StringComparison.OrdinalIgnoreCase);
                        if (index >= 0)
                        {
                            // The closing tag is searched only from the opening tag onward, so a
                            // "</script>" that appears before any "<script" does not pair with it.
                            int remindVarBegin = strInput.IndexOf("</script>", index, StringComparison.OrdinalIgnoreCase);
                            if (remindVarBegin > 0)
                            {
                                string str1 = strInput.Substring(0, index);
                                // Everything from the opening tag through the closing tag is
                                // dropped; "a<script>x</script>b" becomes "ab", and the next pass
                                // looks for another pair.
                                string str2 = strInput.Substring(remindVarBegin + 9); //9 is length of </script>
                                strInput = str1 + str2;
                            }
                            else
                            {
                                flag = true;
                            }
                        }
                        else
                        {
                            flag = true;
                        }
                    }
                    else
                    {
                        flag = true;
                    }
                }
                // Attribute filtering runs on the text left after script removal.
                strReturn = fnXSSProtect(strInput);
            }
            return strReturn;
        }

        /// <summary>
        /// Strips event-handler attributes from tags and returns an empty string for null input.
        /// </summary>
        private static string fnXSSProtect(string input)
        {
            string result = input ?? "";
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
            // Group 1 is the tag up to the attribute, group 2 is the opening quote, and group 3
            // runs from after the matching closing quote to the ">"; joining groups 1 and 3 drops
            // the attribute, so <img src="a" onerror='x'> becomes <img src="a">.
            while (Regex.IsMatch(result, "(<[\\s\\S]*?) on.*?\\=(['\"])[\\s\\S]*?\\2([\\s\\S]*?>)", options))
            {
                // Replacing and then re-testing repeats until no quoted " on...=" attribute is
                // left inside a tag.
                result = Regex.Replace(result, "(<[\\s\\S]*?) on.*?\\=(['\"])[\\s\\S]*?\\2([\\s\\S]*?>)", match => match.Groups[1].Value + match.Groups[3].Value, options);
            }
            while (Regex.IsMatch(result, "<.* on.*=.*>", options))
            {
                result = Regex.Replace(result, "<.* on.*=.*>", match => match.Groups[1].Value + match.Groups[3].Value, options);
            }
            return result;
        }

        public static T fnGetParameterSingleValueUsingNamespaceManager<T>(XmlNode xmlNodeOriginal, string strXPath, XmlNamespaceManager namespaceManager, string strNamespaceXPath, string strKeyToDecrypt = "", bool bIsValueXML = false, bool bTrim = true, bool nUnnormalise = true)
        {
            // Stays default(T) when the arguments are null or empty or any step throws.
            T tReturnValue = default(T);
            try
            {
                if (xmlNodeOriginal != null && !string.IsNullOrEmpty(strXPath))
                {
                    // The plain XPath is tried first; the namespace-qualified XPath with
                    // namespaceManager is used only when that finds nothing.
                    XmlNode xmlResultNode = xmlNodeOriginal.SelectSingleNode(strXPath);
                    if (xmlResultNode == null)
                    {
                        xmlResultNode = xmlNodeOriginal.SelectSingleNode(strNamespaceXPath, namespaceManager);
                    }

                    // If neither lookup found a node, the member access below throws, and the
                    // catch returns default(T).
                    string strResult = "";
                    if (bIsValueXML)
                    {
                        strResult = xmlResultNode.InnerXml;
                    }
                    else
                    {
                        strResult = xmlResultNode.InnerText;
                    }

                    if (bTrim)
                    {
                        strResult = strResult?.Trim();
                    }

                    // After this point the steps match fnGetParameterSingleValue: decrypt, trim
                    // again, strip scripts, then unnormalise entities with "&amp;" last.
                    if (!string.IsNullOrEmpty(strKeyToDecrypt))
                    {
                        SymmIOS.Decrypt(strResult, strKeyToDecrypt, out strResult);
                        if (bTrim)
                        {
                            strResult = strResult?.Trim();
                        }
                    }

                    // remove scripts from result
                    strResult = fnSecureInputByRemovingScripts(strResult);
                    // end of remove scripts from result

                    string strResultValue = strResult;
                    if (nUnnormalise)
                    {
                        StringBuilder strBObj = new StringBuilder(strResultValue);
                        strBObj.Replace("&quot;", "\"");
                        strBObj.Replace("&apos;", "'");
                        strBObj.Replace("&lt;", "<");
                        strBObj.Replace("&gt;", ">");
                        strBObj.Replace("&amp;", "&");
                        strResultValue = strBObj.ToString();
                    }

                    // Unlike the generic fnGetParameterSingleValue<T>, there is no caller-supplied
                    // default; a failed conversion leaves default(T).
                    tReturnValue = (T)Convert.ChangeType(strResultValue, typeof(T));
                }
            }
            catch (Exception) { }
            return tReturnValue;
        }


        /// <summary>
        /// fnCheckWhiteListForLockChatRequest
        /// Function to handle the white list of lockchat commands to be checked into the master db to verify the secure token
        /// </summary>
        /// <param name="strCommand">command name</param>
        /// <returns>boolean</returns>
        public static bool fnCheckWhiteListForLockChatRequest(string strCommand)
        {
            // Any command not in the list below, or a null command, gives false.
            bool bIsCommandWhiteListed = false;
            try
            {
                // ToUpper and Trim make the match ignore case and surrounding spaces, so "
                // send_logs " matches SEND_LOGS; a null command throws, is logged, and returns
                // false.
                switch (strCommand.ToUpper().Trim())
                {
                    case "GET_SERVICE_POINT_AND_LOGO":
                    case "GET_FREE_USER_PHONE_DOMAIN":
                    case "GET_SERVICE_POINT_AND_COMPANY_DETAILS":
                    case "GET_ENCRYPTION_KEYS_PHONE_EMAIL_LC_V3":
                    case "GET_SERVICE_POINTS_AND_BRANDING":
                    case "VERIFY_OTP_VIA_LOGIN_IDENTIFIER":
                    case "GET_UPDATED_GROUP_CONFIGURATION":
                    case "SEND_OTP_IDENTITY":
                    case "NOTIFY_CHAT_USERS":
                    case "SEND_NOTIFICATION":
                    case "VERIFY_OTP_IDENTITY":
                    case "FORGOT_PASSWORD_OTP":
                    case "GET_EMAILS_FOR_JIDS":
                    case "GET_JIDS_FOR_EMAILS":
                    case "GET_VERSION_DETAILS":
                    case "SEND_OTP_VIA_IDENTIFIER":
                    case "VERIFY_OTP_VIA_IDENTIFIER":
                    case "DELETE_GROUP_JOIN_REQUEST":
                    case "GET_LOGIN_DETAILS_VIA_IDENTIFIER":
                    case "GET_BEAUTIFUL_IDENTITY_USING_JID":
                    case "LOGIN_VIA_IDENTIFIER":
                    case "REGISTER_MY_DEVICE_TOKEN":
                    case "MAKE_ENTRY_IN_MEMBERSHIP":
                    case "SEND_LOGS":
                    case "AUDIT_LOG":
                    case "FORGOT_PASSWORD_OTP_VIA_IDENTIFIER":
                    case "CHANGE_PASSWORD":
                    case "CHANGE_PASSWORD_VIA_IDENTIFIER":
                    case "REMOVE_ENTRIES_FROM_MEMBERSHIP":
                    case "DELETE_ENTRIES_FROM_MEMBERSHIP":
                    case "GET_LIC_INFO_FOR_IDENTITIES":
                    case "GET_LOCKCHAT_CORPORATE_USER":
                    case "GET_RETENTION_DETAILS_FOR_CORPORATE":
                    case "GET_EMAIL_REMINDER_DETAILS_FOR_USER":
                    case "VERIFY_API_TOKEN":
                    case "INTERNAL_CHANGE_MESSAGE_DISAPPEAR_TIME":
                    case "INTERNAL_USER_IS_GROUP_ADMIN":
                    case "INTERNAL_SEND_MESSAGE_TO_GROUP_ADMINS_AND_ADD_AUDIT":
                        // Every case above falls through to this single assignment.
                        bIsCommandWhiteListed = true;
                        break;
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return bIsCommandWhiteListed;
        }

        #region Misc Functions

        /// <summary>
        /// fnAddFromChatNode
        /// Function to add fromlockchat node with value 1
        /// </summary>
        /// <param name="xmlDocument">XML Document object</param>
        /// <returns>outer XML with added node</returns>
        public static string fnAddFromChatNode(XmlDocument xmlDocument)
        {
            // A null document leaves this null; the dereference below then throws, and the catch
            // returns null.
            string strOuterXMLWithNode = xmlDocument?.OuterXml;
            try
            {
                // A plain text replace, so every "</parameters>" in the serialized XML gets the
                // marker element in front of it, and text without that closing tag comes back
                // unchanged.
                string strNode = "</parameters>";
                string strReplaceNode = "<fromlockchat>1</fromlockchat></parameters>";
                strOuterXMLWithNode = xmlDocument.OuterXml.Replace(strNode, strReplaceNode);
            }
            catch (Exception) { }
            return strOuterXMLWithNode;
        }

        /// <summary>
        /// ObjectsAreNull
        /// If any of the object passed is null then it returns true
        /// </summary>
        /// <param name="arrObjects">Parameters to be checked for empty or null</param>
        /// <returns>Boolean value indicating empty or null</returns>
        public static bool ObjectsAreNull(params Object[] arrObjects)
        {
            // An empty argument list gives false, and so does a null array, because the exception
            // it raises is swallowed.
            bool bIsAnyParameterNull = false;
            try
            {
                for (int nObject = 0; nObject < arrObjects.Length; nObject++)
                {
                    if (arrObjects[nObject] == null)
                    {
                        bIsAnyParameterNull = true;
                        break;
                    }
                }
            }
            catch (Exception) { }
            return bIsAnyParameterNull;
        }

        /// <summary>
        /// StringsAreNullOrEmpty
        /// If any of the string passed is null or empty then it returns true
        /// </summary>
        /// <param name="arrParams">Parameters to be checked for empty or null</param>
        /// <returns>Boolean value indicating empty or null</returns>
        public static bool StringsAreNullOrEmpty(params string[] arrParams)
        {
            // An empty string counts the same as null; a null array raises an exception that is
            // swallowed, giving false.
            bool bIsAnyParameterNull = false;
            try
            {
                for (int nParam = 0; nParam < arrParams.Length; nParam++)
                {
                    if (string.IsNullOrEmpty(arrParams[nParam]))
                    {
                        bIsAnyParameterNull = true;
                        break;
                    }
                }
            }
            catch (Exception) { }
            return bIsAnyParameterNull;
        }

        /// <summary>
        /// AreAllUsersPresentInGXK
        /// </summary>
        /// <param name="strGXKDataInBase64">GXK in base64</param>
        /// <param name="lstUsers">User list</param>
        /// <param name="strOwner">owner email</param>
        /// <param name="strLogFile">log file path</param>
        /// <returns>TRUE if the owner and all lstUsers are in the GXK</returns>
        public static bool AreAllUsersPresentInGXK(string strGXKDataInBase64, List<string> lstUsers, string strOwner, string strLogFile)
        {
            // Starts true, is cleared by the owner check or any missing user, and becomes false on
            // a load failure or an exception.
            bool bResult = true;
            try
            {
                GXK.GXKFile fileGXK = new GXK.GXKFile();
                fileGXK.InputData = Convert.FromBase64String(strGXKDataInBase64);
                // fnLoadGXKFromBuffer returning 0 is treated as a successful load; any other value
                // takes the invalid branch that logs fileGXK.Error.
                if (fileGXK.fnLoadGXKFromBuffer() == 0)
                {
                    HashSet<string> hsUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int nIndex = 0; nIndex < fileGXK.Users.Count; ++nIndex)
                    {
                        hsUsers.Add(fileGXK.fnGetUserAt(nIndex).EmailId);
                    }

                    // The owner must be in the file; once it is missing, lstUsers is not checked
                    // at all.
                    if (!hsUsers.Contains(strOwner))
                    {
                        bResult = false;
                    }

                    if (bResult)
                    {
                        // With an empty lstUsers, only the owner check decides the result.
                        foreach (string strUser in lstUsers)
                        {
                            if (!hsUsers.Contains(strUser))
                            {
                                bResult = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    fnLog(LockChatLogMessage.InfoWithMessage("Invalid GXK, AreAllUsersPresentInGXK: " + fileGXK.Error), strLogFile);
                    // An unreadable file means the users cannot be confirmed, so the check fails.
                    bResult = false;
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
                // Bad base64 or a null list end up here and also give false.
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// AreAnyUsersPresentInGXK
        /// </summary>
        /// <param name="strGXKDataInBase64">GXK in base64</param>
        /// <param name="lstUsers">User list</param>
        /// <param name="strLogFile">log file path</param>
        /// <returns>TRUE if atleast 1 user is in the list</returns>
        public static bool AreAnyUsersPresentInGXK(string strGXKDataInBase64, List<string> lstUsers, string strLogFile)
        {
            // Starts false and becomes true on the first listed user found in the file.
            bool bResult = false;
            try
            {
                GXK.GXKFile fileGXK = new GXK.GXKFile();
                fileGXK.InputData = Convert.FromBase64String(strGXKDataInBase64);
                if (fileGXK.fnLoadGXKFromBuffer() == 0)
                {
                    HashSet<string> hsUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int nIndex = 0; nIndex < fileGXK.Users.Count; ++nIndex)
                    {
                        hsUsers.Add(fileGXK.fnGetUserAt(nIndex).EmailId);
                    }

                    // An empty lstUsers leaves the result false when the file loads.
                    foreach (string strUser in lstUsers)
                    {
                        if (hsUsers.Contains(strUser))
                        {
                            bResult = true;
                            break;
                        }
                    }
                }
                else
                {
                    fnLog(LockChatLogMessage.InfoWithMessage("Invalid GXK, AreAnyUsersPresentInGXK: " + fileGXK.Error), strLogFile);
                    // Unlike AreAllUsersPresentInGXK, an invalid file makes this method answer
                    // true.
                    bResult = true;
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
                // An exception, including bad base64, also gives true here.
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// GetMediaBasePath
        /// get the base path for lockchat media file
        /// </summary>
        /// <param name="strApplianceFolder">given appliance folder</param>
        /// <returns>complete path</returns>
        public static string GetMediaBasePath(string strApplianceFolder)
        {
            // Stays empty when the config value cannot be read, and then no directory is created.
            string strCompleteLockChatMediaBasePath = "";
            try
            {
                string strGSSMessageBasePath;
                // The media root is built only when fnReadValueFromApplianceConfig reports success
                // for section "gss", key "gssfolderpath".
                if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strGSSMessageBasePath))
                {
                    // get the complete path for media folder
                    strCompleteLockChatMediaBasePath = Path.Combine(strGSSMessageBasePath, LOCKCHAT_BASE_PATH, LOCKCHAT_MEDIA_PATH);
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            finally
            {
                // The directory is created in finally, so the returned path exists on return; an
                // exception from CreateDirectory is not caught and reaches the caller.
                if (strCompleteLockChatMediaBasePath != "" && !Directory.Exists(strCompleteLockChatMediaBasePath))
                {
                    Directory.CreateDirectory(strCompleteLockChatMediaBasePath);
                }
            }
            return strCompleteLockChatMediaBasePath;
        }

        /// <summary>
        /// GetMediaPathForIdentity
        /// Function which get the media path for a given identity
        /// </summary>
        /// <param name="strIdentity">identity</param>
        /// <param name="strApplianceFolder">given appliance folder</param>
        /// <returns>path for identity in media folder</returns>
        public static string GetMediaPathForIdentity(string strIdentity, string strApplianceFolder = "")
        {
            string strCompleteLockChatMediaPath = "";
            try
            {
                // GetMediaBasePath has already created the base folder; this adds one subfolder
                // named after the identity.
                strCompleteLockChatMediaPath = Path.Combine(GetMediaBasePath(strApplianceFolder), strIdentity);
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            finally
            {
                // The identity folder is created on first request, so later calls find it already
                // in place.
                if (strCompleteLockChatMediaPath != "" && !Directory.Exists(strCompleteLockChatMediaPath))
                {
                    Directory.CreateDirectory(strCompleteLockChatMediaPath);
                }
            }
            return strCompleteLockChatMediaPath;
        }

        /// <summary>
        /// GetTempPathForFileUpload
        /// get the temp path for lockchat file uploads
        /// </summary>
        /// <param name="strApplianceFolder">given appliance folder</param>
        /// <returns>complete path</returns>
        public static string GetTempPathForFileUpload(string strApplianceFolder = "")
        {
            // Stays empty when the config read fails.
            string strCompleteLockChatFileUploadTempPath = "";
            try
            {
                string strGSSMessageBasePath;
                // Uses the same config base as the media path and differs only in the last
                // constant folder.
                if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strGSSMessageBasePath))
                {
                    // get the complete path for temp upload folder
                    strCompleteLockChatFileUploadTempPath = Path.Combine(strGSSMessageBasePath, LOCKCHAT_BASE_PATH, LOCKCHAT_TEMP_FILE_UPLOAD_PATH);
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            finally
            {
                // As with the media path, the folder is created on first use and a CreateDirectory
                // error reaches the caller.
                if (strCompleteLockChatFileUploadTempPath != "" && !Directory.Exists(strCompleteLockChatFileUploadTempPath))
                {
                    Directory.CreateDirectory(strCompleteLockChatFileUploadTempPath);
                }
            }
            return strCompleteLockChatFileUploadTempPath;
        }

        /// <summary>
        /// GetBasePathForTempMessages
        /// get the base path for lockchat temp messages
        /// </summary>
        /// <param name="strApplianceFolder">given appliance folder</param>
        /// <returns>complete path</returns>
        public static string GetBasePathForTempMessages(string strApplianceFolder = "")
        {
            // Stays empty when the config read fails.
            string strCompleteLockChatMessageBasePath = "";
            try
            {
                string strGSSMessageBasePath;
                // Same base folder lookup as the media and upload paths, ending in the
                // temp-messages constant instead.
                if (fnReadValueFromApplianceConfig("gss", "gssfolderpath", "", strApplianceFolder, out strGSSMessageBasePath))
                {
                    // get the complete path for temp messages folder
                    strCompleteLockChatMessageBasePath = Path.Combine(strGSSMessageBasePath, LOCKCHAT_BASE_PATH, LOCKCHAT_TEMP_MESSAGES_PATH);
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            finally
            {
                // Creates the temp-messages folder when missing; the finally runs after a logged
                // exception too.
                if (strCompleteLockChatMessageBasePath != "" && !Directory.Exists(strCompleteLockChatMessageBasePath))
                {
                    Directory.CreateDirectory(strCompleteLockChatMessageBasePath);
                }
            }
            return strCompleteLockChatMessageBasePath;
        }

        /// <summary>
        /// GetPublicKeyUsingPrivateKey
        /// Function to get public key from private key
        /// </summary>
        /// <param name="strPrivateKey">private key to extract the public key from</param>
        /// <returns>Public key in xml format</returns>
        public static string GetPublicKeyUsingPrivateKey(string strPrivateKey)
        {
            // An empty or null key, or one that fails to import, gives an empty string.
            string strPublicKey = "";
            try
            {
                if (!string.IsNullOrEmpty(strPrivateKey))
                {
                    // The 2048 passed to the constructor is replaced by the size of the key
                    // imported from the XML.
                    using (RSACryptoServiceProvider cryptoServiceProvider = new RSACryptoServiceProvider(2048))
                    {
                        cryptoServiceProvider.FromXmlString(strPrivateKey);
                        // Passing false exports only the public parameters, modulus and exponent,
                        // in the same XML format.
                        strPublicKey = cryptoServiceProvider.ToXmlString(false);
                    }
                }
            }
            catch (Exception) { }
            return strPublicKey;
        }

        /// <summary>
        /// GetXMLDocumentWithRequestorDeviceID
        /// Function to load the parameters XML document and add the device id
        /// </summary>
        /// <param name="strXMLParameters">XML parameter to load into XML Document object</param>
        /// <param name="strDeviceID">device id (OS type)</param>
        /// <returns>complete document with device id</returns>
        public static XmlDocument GetXMLDocumentWithRequestorDeviceID(string strXMLParameters, string strDeviceID)
        {
            XmlDocument xmlDocComplete;
            try
            {
                xmlDocComplete = new XmlDocument();
                // Parse errors land in the catch, which logs them and returns null instead of a
                // partly built document.
                xmlDocComplete.LoadXml(strXMLParameters);
                if (!string.IsNullOrEmpty(strDeviceID))
                {
                    // The device id element is added only when a non-empty id is given; otherwise
                    // the parsed document is returned as it was.
                    XmlNode xmlDeviceIDNode = xmlDocComplete.CreateNode(XmlNodeType.Element, "requestor_device_id", null);
                    xmlDeviceIDNode.InnerText = strDeviceID;
                    // Appends under FirstChild, the root element when the text starts with that
                    // element.
                    xmlDocComplete.FirstChild.AppendChild(xmlDeviceIDNode);
                }
            }
            catch (Exception Ex)
            {
                xmlDocComplete = null;
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return xmlDocComplete;
        }

        /// <summary>
        /// fnValidateChatDetails
        /// Checks that the chat details hold the REST API URL and the admin credentials
        /// </summary>
        /// <param name="chatDetails">chat details</param>
        /// <returns>boolean</returns>
        public static bool fnValidateChatDetails(KHelperFunctions.KChatDetails chatDetails)
        {
            // Only RestAPIURL, AdminUsername and AdminChatPassword are required; ChatServerURL is
            // not checked.
            if (chatDetails != null && !StringsAreNullOrEmpty(chatDetails.RestAPIURL, chatDetails.AdminUsername, chatDetails.AdminChatPassword))
                return true;

            return false;
        }

        public static string fnGetUserPublicIP()
        {
            string ipAddress = "";
            try
            {
                // A forwarded-for header, when present, is preferred and returned exactly as sent,
                // which may hold a comma-separated list of addresses.
                ipAddress = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                // A missing, empty or "unknown" header falls back to the address of the direct
                // connection.
                if (string.IsNullOrEmpty(ipAddress) || ipAddress.Equals("unknown", StringComparison.OrdinalIgnoreCase))
                {
                    ipAddress = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                }
            }
            catch (Exception Ex)
            {
                // Outside a web request HttpContext.Current throws before any assignment, so the
                // empty string is returned.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return ipAddress;
        }
        public static string fnGetUserPublicIPForManager()
        {
            string ipAddress = "";
            try
            {
                // Uses only the direct connection address and ignores forwarding headers.
                ipAddress = HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return ipAddress;
        }

        public static string fnGetGeoLocationDetailsForIP(string strPublicIP)
        {
            string strResult = "";
            return strResult;
        }

        public static string fnGetCloudURL()
        {
            // The web config value "service_url" overrides the built-in default service address
            // below.
            string strCloudURL = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");
            if (string.IsNullOrEmpty(strCloudURL))
                strCloudURL = "https://service.example/gwpservice.asmx";
            return strCloudURL;
        }

        public static string fnGetAuditDetailsForGroupAction(LockChatGroup lockChatGroup, LockChatAuditAction lockChatAuditAction, params string[] arrAdditionalData)
        {
            // Stays empty for the three actions that add no details, for any action not listed,
            // and when an index below is out of range.
            string strAuditDetails = "";
            try
            {
                switch (lockChatAuditAction)
                {
                    case LockChatAuditAction.CreateGroup:
                    case LockChatAuditAction.AddMembers:
                    case LockChatAuditAction.RemoveMembers:
                        // Members are joined with ";"; members "a" and "b" in group 7 named "G"
                        // give "ID: 7, Group Name: G, Members: a;b".
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", Members: " + string.Join(";", lockChatGroup.Members);
                        break;
                    case LockChatAuditAction.AppointAdmin:
                        // Requires at least one member; the first member is reported as the new
                        // admin.
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", New Admin: " + lockChatGroup.Members[0];
                        break;
                    case LockChatAuditAction.DismissAdmin:
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", Old Admin: " + lockChatGroup.Members[0];
                        break;
                    case LockChatAuditAction.ExitGroup:
                    case LockChatAuditAction.DeleteGroup:
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName;
                        break;
                    case LockChatAuditAction.ChangeGroupName:
                        // arrAdditionalData[0] holds the previous name; old "A" and new "B" in
                        // group 7 give "ID: 7, Old Group Name: A, New Group Name: B".
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Old Group Name: " + arrAdditionalData[0] + ", New Group Name: " + lockChatGroup.GroupName;
                        break;
                    case LockChatAuditAction.ChangeGroupAvatar:
                        strAuditDetails = "ID: " + lockChatGroup.GroupID;
                        break;
                    case LockChatAuditAction.MessageDisappearTimeChanged:
                        // The stored ticks are formatted by ConvertTicksForDisplay instead of
                        // being written as a raw number.
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Disappear Time: " + ConvertTicksForDisplay(lockChatGroup.MessageDisappearTicks);
                        break;
                    case LockChatAuditAction.GroupInvitationURLEnabled:
                        // These three invitation-link cases and the join cases below need at least
                        // one additional data item; without one, the index throws and an empty
                        // string is returned.
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group invitation url has been enabled, New Id: " + arrAdditionalData[0];
                        break;
                    case LockChatAuditAction.GroupInvitationURLRegenerated:
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group invitation url has been regenerated, New Id: " + arrAdditionalData[0];
                        break;
                    case LockChatAuditAction.GroupInvitationURLDisabled:
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group invitation url has been disabled. Deleted Id: " + arrAdditionalData[0];
                        break;
                    case LockChatAuditAction.AcceptGroupJoinRequest:
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Group Name: " + lockChatGroup.GroupName + ", Members: " + string.Join(";", lockChatGroup.Members);
                        break;
                    case LockChatAuditAction.GroupJoinRequest:
                    case LockChatAuditAction.GroupJoinRevocation:
                        // Join requests and revocations report the requester passed in
                        // arrAdditionalData[0].
                        strAuditDetails = "ID: " + lockChatGroup.GroupID + ", Join Requestor: " + arrAdditionalData[0];
                        break;
                    // These three actions fall through and leave the details empty.
                    case LockChatAuditAction.ChangeGroupDescription:
                        // Not required. Audit attribut not needed here
                        break;
                    case LockChatAuditAction.GroupMessageDisappearTimeChanged:
                        // Not required. Audit attribut not needed here
                        break;
                    case LockChatAuditAction.RejectGroupJoinRequest:
                        // Not required. Audit attribut not needed here
                        break;
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return strAuditDetails;
        }

        public static KChatDetails fnGetChatDetailsForGivenSite(string strApplianceFolder = "")
        {
            // Stays null when the config file is missing.
            KChatDetails chatDetails = null;
            try
            {
                string strClusterConfigFile = fnGetQuatefenConfigFilePath(strApplianceFolder);
                if (File.Exists(strClusterConfigFile))
                {
                    // chatDetails is created before the reads below, so an exception part-way
                    // returns a partly filled object; fnValidateChatDetails checks the required
                    // fields.
                    PMManager.KConfigMgr objCfgMgr = new PMManager.KConfigMgr(strClusterConfigFile, true);
                    chatDetails = new KChatDetails();
                    // Server, username and REST URL are stored base64-encoded in the "lockchat"
                    // section and decoded as UTF-8.
                    chatDetails.ChatServerURL = KHelper.fnConvertFromBase64ForUTF8(objCfgMgr.fnGetStringValue("lockchat", "chat_server", ""));
                    chatDetails.AdminUsername = KHelper.fnConvertFromBase64ForUTF8(objCfgMgr.fnGetStringValue("lockchat", "chat_username", ""));
                    // The password alone is stored encrypted and is decrypted with
                    // Constants.IOSEXCHANGE.
                    SymmIOS.Decrypt(objCfgMgr.fnGetStringValue("lockchat", "chat_password", ""), Constants.IOSEXCHANGE, out string strPassword);
                    chatDetails.AdminChatPassword = strPassword;
                    chatDetails.RestAPIURL = KHelper.fnConvertFromBase64ForUTF8(objCfgMgr.fnGetStringValue("lockchat", "resturl", ""));
                }
            }
            catch (Exception Ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), Ex);
            }
            return chatDetails;
        }
        #endregion

    }
}
