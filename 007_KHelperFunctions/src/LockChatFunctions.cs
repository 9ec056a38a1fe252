/*
 * Static helpers for a chat service. They register and soft-delete push-notification device keys
 * in MySQL, read a configured identity filter list, and parse connection strings and Unix times.
 * They also write to and look up an offline message table, validate an enterprise settings JSON
 * object, and find active session folders on disk. Other helpers build a secured buffer for a
 * user's public key and handle XML serialization, header reading and response building for the
 * HTTP API. Most database helpers use a connection the caller passes in. Most methods catch
 * exceptions, log them or drop them, and return a default such as false, "" or an empty list, so
 * callers must check results rather than expect throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConfigReader;
using KSecure;
using MySql.Data.MySqlClient;
using PhoneNumbers;
using GXK;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Security.Claims;
using System.Net.NetworkInformation;

namespace KHelperFunctions
{
    public sealed partial class LockChatFunctions
    {
        /// <summary>
        /// Registers Device key for notification service.
        /// </summary>
        /// <param name="strDeviceKey"> Key to register </param>
        /// <param name="strEmailAddress"> Email address to register the key for</param>
        /// <param name="objDeviceType"> Device type - Android: 1/ iOS: 2 </param>
        /// <param name="connection"> Active connection to Database for the Appliance. </param>
        /// <returns>True / False</returns>
        public static bool fnRegisterDeviceKeyForNotification(string strDeviceKey, string strEmailAddress, LockChatDevice objDeviceType, MySqlConnection connection)
        {
            // Wraps the single address in a one-element list so the list overload runs its lookup,
            // then update or insert, exactly once; its result is returned unchanged.
            return fnRegisterDeviceKeyForNotification(strDeviceKey, new List<string> { strEmailAddress }, objDeviceType, connection);
        }
        
        /// <summary>
        /// Registers Device key for notification service.
        /// </summary>
        /// <param name="strDeviceKey"> Key to register </param>
        /// <param name="lstEmailAddresses"> Email addresses to register the key for</param>
        /// <param name="objDeviceType"> Device type - Android: 1/ iOS: 2 </param>
        /// <param name="connection"> Active connection to Database for the Appliance. </param>
        /// <returns>True / False</returns>
        public static bool fnRegisterDeviceKeyForNotification(string strDeviceKey, List<string> lstEmailAddresses, LockChatDevice objDeviceType, MySqlConnection connection)
        {
            // Starts true so an empty-list call that inserts without error reports success; inside
            // the loop it is reset per address, and any caught exception forces it to false.
            bool bReturn = true;
            try
            {
                // One timestamp is captured up front, so created_on and updated_on hold the same
                // value on every row written by this call.
                DateTime dtCurrentTime = DateTime.UtcNow;
                // The lookup is keyed by the device_key and email_id pair, so one device key can
                // have a row per address. It does not filter on is_deleted, so a soft-deleted row
                // is found and revived by the update, which resets is_deleted to 0, instead of
                // getting a second row.
                string strCheckKeyQuery = "SELECT push_notification_device_keys_id FROM push_notification_device_keys WHERE device_key=@device_key AND email_id=@email;";
                string strUpdateQuery = "UPDATE push_notification_device_keys SET email_id=@email_id, updated_on=@updated_on, last_status_error=@last_status_error, device_type=@device_type, is_deleted=0 WHERE push_notification_device_keys_id=@push_notification_device_keys_id;";
                string strInsertQuery = "INSERT INTO push_notification_device_keys (`device_key`, `email_id`, `created_on`, `updated_on`, `is_deleted`, `device_type`) VALUES (@device_key, @email_id, @created_on, @updated_on, 0, @device_type);";
                // The empty strings are placeholders so each command can be built once and reused;
                // the per-address values are written into the Parameters collection by name inside
                // the loop.
                Dictionary<string, object> dictCheckKeyParams = new Dictionary<string, object>
                {
                    { "@device_key", strDeviceKey },
                    { "@email", "" },
                };
                // Only @email_id and @push_notification_device_keys_id change per address;
                // updated_on and device_type are fixed for the whole call, and last_status_error
                // is reset to an empty string on every update.
                Dictionary<string, object> dictUpdateParams = new Dictionary<string, object>
                {
                    { "@email_id", "" },
                    { "@updated_on", dtCurrentTime.ToString(DB_DATE_FORMAT) },
                    { "@last_status_error", "" },
                    { "@device_type", (int)objDeviceType },
                    { "@push_notification_device_keys_id", "" }
                };
                // The insert shares the call's device key, type and timestamp; only @email_id is
                // replaced per address, and in the empty-list branch it stays the empty
                // placeholder.
                Dictionary<string, object> dictInsertParams = new Dictionary<string, object>
                {
                    { "@device_key", strDeviceKey },
                    { "@email_id", "" },
                    { "@created_on", dtCurrentTime.ToString(DB_DATE_FORMAT) },
                    { "@updated_on", dtCurrentTime.ToString(DB_DATE_FORMAT) },
                    { "@device_type", (int)objDeviceType },
                };

                // A non-empty list takes the per-address check-then-write path; an empty list
                // skips the check entirely and goes straight to a single insert.
                if (lstEmailAddresses.Any())
                {
                    // All three commands are prepared once and reused for every address, then
                    // disposed together when the using blocks end.
                    using (MySqlCommand commandCheckKey = fnGetCommand(strCheckKeyQuery, connection, dictCheckKeyParams, true))
                    using (MySqlCommand commandUpdatePushToken = fnGetCommand(strUpdateQuery, connection, dictUpdateParams, true))
                    using (MySqlCommand commandInsertPushToken = fnGetCommand(strInsertQuery, connection, dictInsertParams, true))
                    {
                        foreach (string strEmailAddress in lstEmailAddresses)
                        {
                            commandCheckKey.Parameters["@email"].Value = strEmailAddress;
                            // -1 marks "no existing row"; any other value read from the table is
                            // treated as the primary key to update.
                            long nID = -1;
                            bReturn = false;
                            // The reader is closed before the update or insert runs, because the
                            // MySQL connection cannot execute another command while a data reader
                            // is still open on it.
                            using (MySqlDataReader reader = commandCheckKey.ExecuteReader())
                            {
                                // Only the first matching row is read, so if several rows share
                                // the same key and address, only that one is updated.
                                if (reader.Read())
                                {
                                    nID = fnGetValueFromReader<Int64>(reader, "push_notification_device_keys_id");
                                }
                            }

                            if (nID != -1)
                            {
                                //Update
                                commandUpdatePushToken.Parameters["@email_id"].Value = strEmailAddress;
                                commandUpdatePushToken.Parameters["@push_notification_device_keys_id"].Value = nID;
                                commandUpdatePushToken.ExecuteNonQuery();
                                bReturn = true;
                            }
                            else
                            {
                                //Create
                                commandInsertPushToken.Parameters["@email_id"].Value = strEmailAddress;
                                commandInsertPushToken.ExecuteNonQuery();
                                bReturn = true;
                            }

                            if (!bReturn)
                            {
                                KHelper.fnCaptureInfoToLogs($"Failed to update push token for email: {strEmailAddress}. All: {string.Join(",", lstEmailAddresses)}");
                                break;
                            }
                            else
                            {
                                KHelper.fnCaptureInfoToLogs($"Successfully updated push token for email: {strEmailAddress}");
                            }
                        }
                    }
                }
                else
                {
                    // With no addresses, a row with an empty email_id is inserted without any
                    // existence check, so repeated calls each add another row.
                    using (MySqlCommand commandInsertPushToken = fnGetCommand(strInsertQuery, connection, dictInsertParams, true))
                    {
                        commandInsertPushToken.ExecuteNonQuery();
                        bReturn = true;
                    }
                }
            }
            catch (Exception excep)
            {
                // An exception part way through the loop returns false, but rows already written
                // for earlier addresses stay, because the loop is not wrapped in a transaction.
                bReturn = false;
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), excep);
            }

            return bReturn;
        }

        /// <summary>
        /// Removes push notification token for a specific user for a specific device/app
        /// </summary>
        /// <param name="strIdentity"></param>
        /// <param name="strPushNotificationToken"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static bool fnRemovePushNotificationToken(string strIdentity, string strPushNotificationToken, MySqlConnection connection)
        {
            bool bReturn = false;
            try
            {
                // The row is only flagged is_deleted=1, not removed; registering the same key and
                // address later finds this row and clears the flag.
                string strRemovePushNotificationTokenQuery = "UPDATE push_notification_device_keys SET is_deleted=1 WHERE device_key=@device_key AND email_id=@email_id;";

                using (MySqlCommand commandRemovePushNotificationToken = new MySqlCommand(strRemovePushNotificationTokenQuery, connection))
                {
                    commandRemovePushNotificationToken.Parameters.AddWithValue("@device_key", strPushNotificationToken);
                    commandRemovePushNotificationToken.Parameters.AddWithValue("@email_id", strIdentity);
                    commandRemovePushNotificationToken.ExecuteNonQuery();
                    // True means the statement ran without error, even if no row matched the key
                    // and address.
                    bReturn = true;
                }
            }
            catch (Exception excep)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), excep);
            }
            return bReturn;
        }

        /// <summary>
        /// Fetches a list of user identity from the configuration setting.
        /// </summary>
        /// <returns>List of user identity.</returns>
        private static List<string> fnGetFilterList()
        {
            List<string> lstFilter = new List<string>();
            try
            {
                // The setting is read fresh on every call, split on ListSplitCharacters with empty
                // entries dropped, then trimmed. Entries are not lowercased.
                lstFilter = ConfigReader.ConfigReader.fnReadWebConfigData("lc_api_token_filter", "").Split(ListSplitCharacters, StringSplitOptions.RemoveEmptyEntries).ToList();
                lstFilter = lstFilter.Select(identity => identity.Trim()).ToList();
            }
            catch (Exception exception)
            {
                // If reading or splitting fails, the error is logged and whatever list was built
                // so far is returned, usually the empty initial list.
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), exception);
            }
            return lstFilter;
        }

        /// <summary>
        /// Checks if the user identity is present in the filter list.
        /// </summary>
        /// <param name="strIdentity">User identity.</param>
        /// <returns>True or False</returns>
        public static bool fnIsInFilterList(string strIdentity)
        {
            bool bReturn = false;

            try
            {
                // A null identity is treated as empty text, so it matches only if the filter list
                // contains an empty entry, which the split never produces.
                if (strIdentity == null)
                {
                    strIdentity = "";
                }
                string strTempIdentity = new string(strIdentity.ToCharArray());
                strTempIdentity = strTempIdentity.Trim().ToLower();
                bReturn = fnGetFilterList().Contains(strTempIdentity);
            }
            catch (Exception exception)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), exception);
            }

            return bReturn;
        }

        /// <summary>
        /// Gets schema name from Connection string
        /// </summary>
        /// <param name="strConnectionString">Connection String</param>
        public static string fnGetSchemaNameFromConnectionString(string strConnectionString)
        {
            string strSchemaName = "";

            try
            {
                // Splits on ';' and returns the text after the first segment starting with
                // "database=", ignoring case. Example: "server=h;Database=chat;uid=u" gives
                // "chat". A segment with a leading space or spaces around '=' does not match, and
                // "" is returned.
                string[] arrConnectionString = strConnectionString.Split(';');
                foreach(string strSubConnectionString in arrConnectionString)
                {
                    if(strSubConnectionString.StartsWith("database=", StringComparison.OrdinalIgnoreCase))
                    {
                        strSchemaName = strSubConnectionString.Substring("database=".Length);
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                // A null connection string throws on Split, is logged, and yields "".
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), exception);
            }

            return strSchemaName;
        }

        /// <summary>
        /// Gets date time from Unix epoch in UTC.
        /// </summary>
        public static DateTime fnGetDateTimeFromUnixEpoch(long unixTime)
        {
            // The epoch is built as UTC so the result has Kind Utc. Example: 86400 gives
            // 1970-01-02 00:00:00 UTC; negative values give times before 1970.
            DateTime dtEpoch = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
            return dtEpoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Gets Unix epoch in Seconds from the date time.
        /// </summary>
        public static string fnGetDateTimeEpoch(DateTime dtTimestamp)
        {
            // DateTime subtraction ignores Kind, so a local time is measured as if it were UTC.
            // The seconds are rounded with Math.Round's default banker's rounding and formatted
            // with the current culture. Example: 00:01:30.6 gives "91", while exactly 90.5 seconds
            // gives "90".
            return Math.Round((dtTimestamp - new DateTime(1970, 1, 1)).TotalSeconds, 0).ToString();
        }

        /// <summary>
        /// Inserts packet into offline table.
        /// </summary>
        /// <param name="lockChatPacket">LockChat packet.</param>
        /// <param name="connectionLC">LC database connection.</param>
        /// <param name="strLogFile">LC Log file.</param>
        /// <returns></returns>
        public static bool fnInsertIntoOfflineLC(LockChatPacket lockChatPacket, MySqlConnection connectionLC, string strLogFile)
        {
            bool bReturn = false;
            try
            {
                // Logs before the insert, so the log shows the attempt even if the insert then
                // fails.
                fnLog(LockChatLogMessage.InfoWithMessage($"Inserting message to offline table before sending via rest", ""), strLogFile, false);
                // Each packet becomes one row; the sender is stored through JidFrom.Bare, while
                // JidTo is stored as given.
                string strInsertQuery = $"INSERT INTO offline_lc (jid_to, jid_from, message_size, stanza, message_id) VALUES (@jid_to, @jid_from, @message_size, @stanza, @message_id);";
                Dictionary<string, object> insertParam = new Dictionary<string, object>{
                    { "@jid_to", lockChatPacket.JidTo },
                    { "@jid_from", lockChatPacket.JidFrom.Bare },
                    { "@message_size", lockChatPacket.MessageSize },
                    { "@stanza", lockChatPacket.Stanza },
                    { "@message_id", lockChatPacket.MessageId }
                };
                using (MySqlCommand insertCommand = fnGetCommand(strInsertQuery, connectionLC, insertParam, false))
                {
                    insertCommand.ExecuteNonQuery();
                    bReturn = true;
                }
            }
            catch (MySqlException mySqlException) when (mySqlException.Number == 1062)
            {
                //Duplicate key, do nothing
                bReturn = true;
                // MySQL error 1062 is a duplicate entry on a unique key. It is treated as success,
                // so writing the same message twice is not reported as a failure.
                fnLog(LockChatLogMessage.InfoWithMessage($"Message already exists in offline table", ""), strLogFile, false);
            }
            catch (Exception excep)
            {
                // Any other failure is logged and returns false, so the caller can tell an insert
                // that did not happen from a duplicate.
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), excep);
            }
            return bReturn;
        }

        /// <summary>
        /// Gets the folder for offline storage.
        /// </summary>
        public static string fnGetMailQueueFolder()
        {
            // The appliance folder comes from configuration; the method returns its parent folder,
            // not the folder itself.
            string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
            // Trailing separators are stripped first so LastIndexOf finds the separator before the
            // last folder name, not a trailing one.
            strApplianceFolder = strApplianceFolder.TrimEnd(Path.DirectorySeparatorChar);
            // Keeps everything up to and including the last separator. Example: "/srv/app/site1/"
            // becomes "/srv/app/site1", then "/srv/app/". With no separator at all, the result is
            // "" and the CreateDirectory call below throws ArgumentException, which is not caught
            // here.
            strApplianceFolder = strApplianceFolder.Substring(0, strApplianceFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            if (!Directory.Exists(strApplianceFolder))
            {
                Directory.CreateDirectory(strApplianceFolder);
            }

            return strApplianceFolder;
        }

        /// <summary>
        /// Validates that the JToken for LockChat Enterprise is valid.
        /// </summary>
        /// <returns>True or False</returns>
        public static bool fnValidateLockChatEnterpriseConfiguration(JToken jTokenL33, out string strError)
        {
            // Each known key is checked only if present; a value of "undefined", in any case,
            // skips that check. The first failing key sets strError and returns false. Keys not
            // listed here are not examined.
            bool bReturn = false;
            strError = "";
            try
            {
                string strTempVal;
                if (jTokenL33["L33F1"] != null)
                {
                    //Create groups
                    strTempVal = jTokenL33["L33F1"].ToString();
                    // Boolean.TryParse accepts "true" or "false" in any case, with surrounding
                    // whitespace, so "TRUE" passes and "1" or "yes" fails.
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Create groups' must be either true or false";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F2"] != null)
                {
                    //Record
                    strTempVal = jTokenL33["L33F2"].ToString();
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Record' must be either true or false";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F3"] != null)
                {
                    //Stealth Messages
                    strTempVal = jTokenL33["L33F3"].ToString();
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Stealth Messages' must be either true or false";
                        return bReturn;
                    }
                }

                int nTempIntVal;
                if (jTokenL33["L33F4"] != null)
                {
                    //File size
                    strTempVal = jTokenL33["L33F4"].ToString();
                    // File size arrives encoded and is passed through
                    // KHelper.fnConvertFromBase64ForUTF8 before the "undefined" and number checks,
                    // so those checks apply to the decoded text.
                    strTempVal = KHelper.fnConvertFromBase64ForUTF8(strTempVal);
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase))
                    {
                        // Accepts 0 up to Int32.MaxValue. Example: decoded "1048576" passes, "-5"
                        // or "10MB" fails.
                        if (!Int32.TryParse(strTempVal, out nTempIntVal) || nTempIntVal < 0)
                        {
                            strError = $"Value of 'File size' should be a number greater than zero and less than {Int32.MaxValue}";
                            return bReturn;
                        }
                    }
                }

                if (jTokenL33["L33F5"] != null)
                {
                    //File extension
                    strTempVal = jTokenL33["L33F5"].ToString();
                    strTempVal = KHelper.fnConvertFromBase64ForUTF8(strTempVal);
                    // An empty decoded value also enters this block, but splitting it yields no
                    // entries, so it passes; only non-empty lists are checked entry by entry.
                    if (string.IsNullOrEmpty(strTempVal) || !strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] arrExtensions = strTempVal.Split(ListSplitCharacters, StringSplitOptions.RemoveEmptyEntries);
                        foreach(string strExt in arrExtensions)
                        {
                            // Each entry is trimmed before the check. Example: ".pdf, .docx"
                            // passes, while ".pdf,docx" fails on "docx".
                            if(!strExt.Trim().StartsWith("."))
                            {
                                strError = "'File extension' must start with a '.'";
                                return bReturn;
                            }
                        }
                    }
                }

                if (jTokenL33["L33F6"] != null)
                {
                    //Change of Avatar
                    strTempVal = jTokenL33["L33F6"].ToString();
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Change of Avatar' must be either true or false";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F7"] != null)
                {
                    //Change of Group Admin
                    strTempVal = jTokenL33["L33F7"].ToString();
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Change of Group Admin' must be either true or false";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F9"] != null)
                {
                    //Session timeout
                    strTempVal = jTokenL33["L33F9"].ToString();
                    // Session timeout is not decoded and must be an integer from 1 to 4 inclusive.
                    // "0", "5" or "2.5" fail.
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && (!Int32.TryParse(strTempVal, out nTempIntVal) || nTempIntVal < 1 || nTempIntVal > 4))
                    {
                        strError = $"Value of 'Session timeout' must be valid";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F10"] != null)
                {
                    //Whitelisted domains
                    strTempVal = jTokenL33["L33F10"].ToString();
                    strTempVal = KHelper.fnConvertFromBase64ForUTF8(strTempVal);
                    // Fails only for a non-empty, non-"undefined" decoded value made up entirely
                    // of separator characters, which splits to no entries. An empty value passes.
                    if (!string.IsNullOrEmpty(strTempVal) && !strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && strTempVal.Split(ListSplitCharacters, StringSplitOptions.RemoveEmptyEntries).Length == 0)
                    {
                        strError = $"'Whitelisted domains' should have at least 1 valid domain";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F11"] != null)
                {
                    //Allow file sharing
                    strTempVal = jTokenL33["L33F11"].ToString();
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Allow file sharing' must be either true or false";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F12"] != null)
                {
                    //Allow forwarding
                    strTempVal = jTokenL33["L33F12"].ToString();
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase) && !Boolean.TryParse(strTempVal, out bool bTempFlag))
                    {
                        strError = $"Value of 'Allow forwarding' must be either true or false";
                        return bReturn;
                    }
                }

                if (jTokenL33["L33F13"] != null)
                {
                    //Email Reminder
                    strTempVal = jTokenL33["L33F13"].ToString();
                    strTempVal = KHelper.fnConvertFromBase64ForUTF8(strTempVal);
                    if (!strTempVal.Equals("undefined", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same rule as file size: the decoded value must parse as an integer of
                        // zero or more.
                        if (!Int32.TryParse(strTempVal, out nTempIntVal) || nTempIntVal < 0)
                        {
                            strError = $"Value of 'Email reminder' should be a number greater than zero and less than {Int32.MaxValue}";
                            return bReturn;
                        }
                    }
                }

                // Reached only when every key that is present has passed its check.
                bReturn = true;
            }
            catch (Exception excep)
            {
                // The generic message ends in an HTML line break; the real exception goes only to
                // the log.
                strError = "The service has encountered an error while processing request. Please try again.<br/>";
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), excep);
            }

            return bReturn;
        }

        /// <summary>
        /// Gets a dictionary of Session IDs and whether they are active or not.
        /// </summary>
        /// <param name="lstSessionIDs">List of Session IDs to check.</param>
        /// <param name="strLogFile">Log file for current appliance.</param>
        /// <returns></returns>
        public static Dictionary<string, bool> fnAreSessionsStillActive(IEnumerable<string> lstSessionIDs, string strApplianceFolder, string strLogFile)
        {
            // Stays null if the input is null or holds IDs that differ only in case, because
            // ToDictionary with the ignore-case comparer throws on duplicate keys and the
            // exception is caught before the assignment.
            Dictionary<string, bool> dictSessions = null;

            try
            {
                //Prepare the output
                dictSessions = lstSessionIDs.ToDictionary(key => key, value => false, StringComparer.OrdinalIgnoreCase);

                //Get platform's session folder
                //We will rely on gxkconfig file in case sessions folder is not at the folder we think it is at.

                //Get session folder
                string strBasePlatformSessionFolder = "";
                DirectoryInfo directoryInfo = new DirectoryInfo(strApplianceFolder);
                // The platform config file is looked up in the parent of the appliance folder, the
                // same parent used by the fallback path below.
                string strPlatformGxkConfigPath = Path.Combine(directoryInfo.Parent.FullName, "hybrid.gxkconfig");
                if(File.Exists(strPlatformGxkConfigPath))
                {
                    //Try to find temporaryworkfolder from gxkconfig
                    string strContent = File.ReadAllText(strPlatformGxkConfigPath, Encoding.UTF8);
                    // The file contents are encrypted and are decrypted through ConfigReader
                    // before being parsed as XML.
                    strContent = ConfigReader.ConfigReader.DecryptTextForConfigFile(strContent, "<config-file-key>");

                    //Create an XmlDocument object
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(strContent);

                    //Select the <temporaryworkfolder> element within the <common> section
                    string strFolder = xmlDoc.SelectSingleNode("/configurations/common/temporaryworkfolder")?.InnerText;
                    //Decrypt the folder
                    strFolder = ConfigReader.ConfigReader.DecryptText(strFolder, "");
                    // The work folder value is decrypted as well. If the decrypted path does not
                    // exist, the session folder stays empty and the fallback below is used.
                    if (System.IO.Directory.Exists(strFolder))
                    {
                        strBasePlatformSessionFolder = Path.Combine(strFolder, "session");
                        fnLog(LockChatLogMessage.InfoWithMessage("Got session folder from platform's gxkconfig file: " + strBasePlatformSessionFolder, directoryInfo.Name), strLogFile, false);
                    }
                    else
                    {
                        fnLog(LockChatLogMessage.InfoWithMessage("Temporaryworkfolder from gxkconfig doesn't exist", directoryInfo.Name), strLogFile, false);
                    }
                }
                else
                {
                    fnLog(LockChatLogMessage.InfoWithMessage("No gxkconfig file in site's base folder: " + strPlatformGxkConfigPath, directoryInfo.Name), strLogFile, false);
                }

                // Fallback when the config file is missing, lacks the element, or names a folder
                // that does not exist: <parent>/temporaryworkfolder/session.
                if(string.IsNullOrEmpty(strBasePlatformSessionFolder) || !Directory.Exists(strBasePlatformSessionFolder))
                {
                    fnLog(LockChatLogMessage.InfoWithMessage("Couldn't get session folder from gxkconfig file, falling back on assumption", directoryInfo.Name), strLogFile, false);
                    strBasePlatformSessionFolder = Path.Combine(directoryInfo.Parent.FullName, "temporaryworkfolder", "session");
                }

                // Each subdirectory of the session folder stands for one live session, named by
                // its ID.
                DirectoryInfo directoryInfoSession = new DirectoryInfo(strBasePlatformSessionFolder);
                if (directoryInfoSession.Exists)
                {
                    //Preload the session directories
                    foreach (DirectoryInfo di in directoryInfoSession.EnumerateDirectories())
                    {
                        // The indexer both updates requested IDs and adds any other folder names.
                        // The result can therefore hold extra keys set to true, and matching
                        // ignores case, so a folder "ABC" marks a requested "abc".
                        dictSessions[di.Name] = true;
                    }
                }
                else
                {
                    // When no session folder exists at all, every requested ID stays false.
                    fnLog(LockChatLogMessage.WarningWithMessage("Couldn't get session folder at all", directoryInfo.Name), strLogFile, false);
                }
            }
            catch (Exception exception)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), exception);
            }

            return dictSessions;
        }

        /// <summary>
        /// Gets GXK with given data for given user.
        /// </summary>
        /// <param name="strData">Data for GXK</param>
        /// <param name="strIdentity">Identity of the user</param>
        /// <param name="strPublicKeyForSecureFor">Public key of the user</param>
        /// <param name="strLogFile">Log file of the appliance</param>
        /// <returns>Base64 encoded GXK, or empty string on failure</returns>
        public static string fnGetGXKForUserWithGivenData(string strData, string strIdentity, string strPublicKeyForSecureFor, string strLogFile)
        {
            string strReturn = "";
            try
            {
                // Without a public key, nothing is built; a warning is logged and "" is returned.
                if(!string.IsNullOrEmpty(strPublicKeyForSecureFor))
                {
                    GXKFile gxkFile = new GXKFile();
                    // The text is secured as its UTF-8 bytes, so the recipient must decode with
                    // UTF-8 to recover it.
                    gxkFile.InputData = Encoding.UTF8.GetBytes(strData);

                    GalaxkeyUser gxkUser = new GalaxkeyUser();
                    gxkUser.EmailId = strIdentity;
                    gxkUser.AsymmKey = strPublicKeyForSecureFor;
                    // The single user added is marked as owner and is given the supplied public
                    // key.
                    gxkUser.Owner = true;
                    gxkFile.fnAddUser(gxkUser);

                    SecuredDocument securedDocument = new SecuredDocument();
                    // The document is a buffer, not a file, and is named after the identity.
                    securedDocument.Type = GXKFILETYPE.BUFFER;
                    securedDocument.Name = strIdentity;

                    gxkFile.fnAddDocument(securedDocument);
                    // The code treats a return of 0 as success and only then Base64-encodes
                    // OutputData; otherwise the library's Error text is logged and "" is returned.
                    if (gxkFile.fnSecureBuffer() == 0)
                    {
                        //Encode the result to Base64
                        strReturn = Convert.ToBase64String(gxkFile.OutputData);
                    }
                    else
                    {
                        fnLog(LockChatLogMessage.WarningWithMessage("Failed to create GXK for User, " + strIdentity + ": " + gxkFile.Error, ""), strLogFile, false);
                    }
                }
                else
                {
                    fnLog(LockChatLogMessage.WarningWithMessage("Failed to get public key for User, " + strIdentity, ""), strLogFile, false);
                }
            }
            catch (Exception excep)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), excep);
            }
            return strReturn;
        }

        /// <summary>
        /// Gets site name in current context
        /// </summary>
        public static string fnGetCurrentSiteName(string strApplianceFolder)
        {
            try
            {
                // An empty argument falls back to the configured appliance folder.
                if (string.IsNullOrEmpty(strApplianceFolder))
                {
                    strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
                }
                // Returns the last path segment. Example: "/srv/app/site1" gives "site1". Any
                // exception is swallowed and "" is returned.
                return new DirectoryInfo(strApplianceFolder).Name;
            }
            catch (Exception exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Computes MD5 hash and returns the result as Base64 string.
        /// </summary>
        /// <param name="strPlainText">Input.</param>
        /// <returns>Hashed input with Base64 encoding</returns>
        public static string ComputeHashUsingMD5(string strPlainText)
        {
            string strReturn = "";
            try
            {
                // The 16-byte MD5 digest always encodes to a 24-character Base64 string ending in
                // "==".
                using (var md5 = MD5.Create())
                {
                    // A null input throws here and is silently turned into "".
                    byte[] firstData = Encoding.UTF8.GetBytes(strPlainText);
                    strReturn = Convert.ToBase64String(md5.ComputeHash(firstData));
                }
            }
            catch (Exception exception)
            {
            }

            return strReturn;
        }

        /// <summary>
        /// Converts time ticks for displaying.
        /// </summary>
        /// <param name="nTimeTicks">Time ticks</param>
        /// <returns>Converted string</returns>
        public static string ConvertTicksForDisplay(long nTimeTicks)
        {
            string strReturn = "";
            try
            {
                List<string> lstReturn = new List<string>();

                // Units are checked largest first. A "Month" here is exactly 28 days and a "Week"
                // 7 days; each entry is 10,000,000 ticks per second times the unit's seconds.
                List<(long time_in_ticks, string time_in_words)> lstTimes = new List<(long time_in_ticks, string time_in_words)>
                {
                    (24192000000000, "Month"),
                    (6048000000000, "Week"),
                    (864000000000,   "Day"),
                    (36000000000,    "Hour"),
                    (600000000,      "Minute"),
                    (10000000,       "Second"),
                };

                double dRemainingTimeTicks = nTimeTicks;
                foreach (var (time_in_ticks, time_in_words) in lstTimes)
                {
                    // Each unit takes as many whole units as fit and passes the remainder on.
                    // Units with zero count are skipped, and sub-second leftovers are dropped.
                    if (dRemainingTimeTicks >= time_in_ticks)
                    {
                        long nWordValue = (long)dRemainingTimeTicks / time_in_ticks;
                        // Example: 54,000,000,000 ticks give "1 Hour, 30 Minutes"; 40 days give "1
                        // Month, 1 Week, 5 Days". The "s" is added only for counts above 1.
                        lstReturn.Add($"{nWordValue} {time_in_words}{(nWordValue > 1 ? "s" : "")}");
                        dRemainingTimeTicks = dRemainingTimeTicks - (nWordValue * time_in_ticks);
                    }
                }

                if (lstReturn.Count > 0)
                {
                    strReturn = string.Join(", ", lstReturn);
                }
                else
                {
                    // Zero, negative values and anything under one second produce no parts and
                    // display as "Never".
                    strReturn = "Never";
                }
            }
            catch (Exception exception)
            {
            }

            return strReturn;
        }

        /// <summary>
        /// Fetches the value from Request Headers for given key and returns its value in given type.
        /// </summary>
        /// <typeparam name="T">Required type</typeparam>
        /// <param name="headers">HttpRequestHeader</param>
        /// <param name="strHeaderName">Name of the header</param>
        /// <param name="strKeyToDecrypt">Key to decrypt with</param>
        /// <param name="bTrim">Should the text be trimmed</param>
        /// <param name="objDefaultValue">Default value to return if no value is found. Ensure that its of name required type</param>
        /// <returns>Return the found result in : If found - HeaderValue as Type T, If not found - Default value as Type T</returns>
        public static T GetValueFromHeaders<T>(HttpRequestHeaders headers, string strHeaderName, string strKeyToDecrypt = "", bool bTrim = true, object objDefaultValue = null)
        {
            //Set the default Value:
            T returnResult = (T)default;
            try 
            {
                // The caller's default is converted to T first; if that conversion fails,
                // default(T) is kept silently.
                if (objDefaultValue != null)
                {
                    returnResult = (T)Convert.ChangeType(objDefaultValue, typeof(T));
                }
            }catch (Exception exception)
            {
                //If Default Value is not set properly
            }

            try
            {
                // A null header collection, empty name or missing header leaves the default as the
                // result.
                if (headers != null && !string.IsNullOrEmpty(strHeaderName) && headers.Contains(strHeaderName))
                {
                    // Only the first value of a repeated header is used.
                    string strTempValue = headers.GetValues(strHeaderName).FirstOrDefault();
                    if (bTrim)
                    {
                        strTempValue = strTempValue?.Trim();
                    }

                    // With a key given, the value is replaced by SymmIOS.Decrypt's output and then
                    // trimmed again if bTrim is set.
                    if (!string.IsNullOrEmpty(strKeyToDecrypt))
                    {
                        //If key is not empty decrypt it else continue.
                        SymmIOS.Decrypt(strTempValue, strKeyToDecrypt, out strTempValue);
                        if (bTrim)
                        {
                            strTempValue = strTempValue?.Trim();
                        }
                    }

                    // After removing scripts, the value is always lowercased, so string results
                    // lose their original case.
                    strTempValue = LockChatFunctions.fnSecureInputByRemovingScripts(strTempValue);
                    strTempValue = strTempValue.ToLower();
                    // Example: a header "  42 " with T of int gives 42. A value that cannot
                    // convert, or a null value hitting ToLower, throws and falls back to the
                    // default.
                    returnResult = (T)Convert.ChangeType(strTempValue, typeof(T));
                }
            }
            catch (Exception exception)
            {
                //Do nothing rest of the code is taken care. If unable to find the value then it will anyway return the default value.
            }

            return returnResult;
        }

        /// <summary>
        /// Generated API response from given inputs.
        /// </summary>
        /// <param name="bResult">Bool result.</param>
        /// <param name="strMessage">Message</param>
        /// <param name="strData">Data to be included</param>
        /// <param name="httpStatusCode">HttpStatusCode</param>
        /// <returns>Final response.</returns>
        public static HttpResponseMessage GetApiResponse(bool bResult, string strMessage, string strData, HttpStatusCode httpStatusCode)
        {
            // The full unencoded data is written to the log before the response is built.
            KHelper.fnCaptureInfoToLogs($"Api Response --- Result: {bResult}, Message: {strMessage}, Data: {strData}");
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(httpStatusCode);
            // The result is sent as "true" or "false", and the data is Base64-encoded through
            // KHelper before being placed in the generated XML.
            string strReturnString = KHelper.fnGenerateReturnXML("api", bResult.ToString().ToLower(), strMessage, KHelper.fnConvertToBase64ForUTF8(strData));
            // The body is sent as UTF-8 with a text/html content type.
            httpResponseMessage.Content = new StringContent(strReturnString, Encoding.UTF8, "text/html");
            return httpResponseMessage;
        }

        /// <summary>
        /// Checks if message with given id exists in offline:
        /// </summary>
        /// <param name="strMessageID">Message identifier</param>
        /// <returns>True: Found/ False: Not found or error</returns>
        public static bool fnMessageExistsInOffline(string strMessageID)
        {
            bool bReturn = false;
            try 
            {
                string strQuery = $"SELECT offline_lc_id FROM offline_lc WHERE message_id=@message_id;";
                // Opens its own connection through fnConnectToDatabase instead of taking one from
                // the caller, and disposes it when done.
                using (MySqlConnection connection = fnConnectToDatabase(""))
                {
                    using (MySqlCommand command = new MySqlCommand(strQuery, connection))
                    {
                        command.Parameters.AddWithValue("@message_id", strMessageID);
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            // Any matching row means true. A query error also returns false, so a
                            // failure cannot be told apart from "not found".
                            if (reader.Read())
                            {
                                bReturn = true;
                            }
                        }
                    }
                }
            }
            catch(Exception excep)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), excep);
            }
            return bReturn;
        }

        /// <summary>
        /// Gets a list in format required by MySql for list of parameters
        /// </summary>
        /// <typeparam name="T">Type of list</typeparam>
        /// <param name="lstParameters">List of parameters</param>
        /// <returns>Escaped string</returns>
        public static string fnGetEscapedStringForListOfParameters<T>(IEnumerable<T> lstParameters)
        {
            string strReturn = "";
            foreach(T parameter in lstParameters)
            {
                // Each item is converted with ToString, escaped by MySqlHelper.EscapeString and
                // wrapped in single quotes. Example: a and O'Brien give 'a','O\'Brien'. A null
                // item throws, and nothing here catches it.
                strReturn += "'" + MySqlHelper.EscapeString(parameter.ToString()) + "',";
            }
            // Only the one trailing comma is removed, since the character before it is always a
            // quote. An empty input returns "".
            strReturn = strReturn.TrimEnd(',');

            return strReturn;
        }

        /// <summary>
        /// Serialize a object into XML string
        /// </summary>
        /// <typeparam name="T"> Any object </typeparam>
        /// <param name="objToSerialize"> Object to Seriailise </param>
        /// <returns></returns>
        public static string fnSerializeToXML<T>(T objToSerialize)
        {
            string strReturn = "";
            try
            {
                // A null object returns "" without serializing.
                if (objToSerialize != null)
                {
                    // StreamWriter's default encoding is UTF-8, matching the UTF-8 decode below.
                    // The buffer is read inside the using blocks, so it holds only what the
                    // writers have flushed by then.
                    using (MemoryStream stream = new MemoryStream())
                    using (StreamWriter streamWriter = new StreamWriter(stream))
                    using (XmlWriter writer = System.Xml.XmlWriter.Create(streamWriter, XmlWriterSettings))
                    {
                        // The serializer is built from the object's runtime type, not T, so a
                        // derived instance is written with its own members.
                        XmlSerializer serializer = new XmlSerializer(objToSerialize.GetType());
                        serializer.Serialize(writer, objToSerialize);
                        byte[] buffer = stream.ToArray();
                        strReturn = Encoding.UTF8.GetString(buffer);
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }

            return strReturn;
        }

        /// <summary>
        /// Serializes list of objects to XML
        /// </summary>
        /// <typeparam name="T">Type of Object</typeparam>
        /// <param name="lstObjects">List of Object</param>
        /// <param name="strRootTag">Root XML tag for xml for objects</param>
        public static string fnSerializeListToXML<T>(IEnumerable<T> lstObjects, string strRootTag)
        {
            if (lstObjects == null)
            {
                // A null list throws to the caller, unlike every other failure here, which is
                // logged and turned into "".
                throw new ArgumentNullException(nameof(lstObjects));
            }

            string strReturn = "";
            try
            {
                // A blank root tag returns "" without serializing.
                if (!string.IsNullOrWhiteSpace(strRootTag))
                {
                    using (MemoryStream stream = new MemoryStream())
                    using (StreamWriter streamWriter = new StreamWriter(stream))
                    using (XmlWriter writer = System.Xml.XmlWriter.Create(streamWriter, XmlWriterSettings))
                    {
                        // The root element is renamed to strRootTag, so fnDeserializeToList must
                        // be given the same tag to read the text back.
                        XmlSerializer serializer = new XmlSerializer(lstObjects.GetType(), new XmlRootAttribute(strRootTag));
                        serializer.Serialize(writer, lstObjects);
                        byte[] buffer = stream.ToArray();
                        strReturn = Encoding.UTF8.GetString(buffer);
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }

            return strReturn;
        }

        /// <summary>
        /// Deserializes given serialized string to an object
        /// </summary>
        /// <typeparam name="T">Type of Object</typeparam>
        /// <param name="strSerializedString">String Serialized from an Object.</param>
        /// <returns>An object of type T.</returns>
        public static T fnDeserialize<T>(string strSerializedString)
        {
            T objReturn = default;
            try
            {
                if (!string.IsNullOrWhiteSpace(strSerializedString))
                {
                    using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(strSerializedString)))
                    {
                        // Built from typeof(T), so the XML's root element must match T's expected
                        // root, or Deserialize throws and default(T) is returned.
                        XmlSerializer serializer = new XmlSerializer(typeof(T));
                        objReturn = (T)serializer.Deserialize(memoryStream);
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }

            return objReturn;
        }

        /// <summary>
        /// Deserializes given serialized string to List of objects for type T.
        /// </summary>
        /// <typeparam name="T">Type of Object</typeparam>
        /// <param name="strSerializedString">String Serialized from a List Of Objects of Type T.</param>
        /// <param name="strRootTag">Root Tag Name for the list.</param>
        /// <returns>A List of Object of type T.</returns>
        public static List<T> fnDeserializeToList<T>(string strSerializedString, string strRootTag)
        {
            // Starts as an empty list, so every failure or blank input returns an empty list
            // rather than null.
            List<T> lstReturn = new List<T>();
            try
            {
                if (!StringsAreNullOrEmpty(strSerializedString, strRootTag))
                {
                    using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(strSerializedString)))
                    {
                        // Expects the layout fnSerializeListToXML writes for a List<T>: a root
                        // named strRootTag with one child element per item.
                        XmlSerializer serializer = new XmlSerializer(typeof(List<T>), new XmlRootAttribute(strRootTag));
                        lstReturn = (List<T>)serializer.Deserialize(memoryStream);
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }

            return lstReturn;
        }

        /// <summary>
        /// Gets country dial code for current region
        /// </summary>
        public static string fnGetCountryCodeForCurrentRegion()
        {
            string strCountryCode = "";
            try
            {
                PhoneNumberUtil phoneNumberUtil = PhoneNumberUtil.GetInstance();
                // Uses the two-letter code of RegionInfo.CurrentRegion. Example: region "GB" gives
                // "+44", and "US" gives "+1".
                strCountryCode = "+" + (phoneNumberUtil.GetCountryCodeForRegion(RegionInfo.CurrentRegion.TwoLetterISORegionName)).ToString();
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("Galaxkey LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }

            // "+44" is used only when an exception left the code empty.
            if (string.IsNullOrEmpty(strCountryCode))
            {
                strCountryCode = "+44";
            }

            return strCountryCode;
        }
    }
}
