/*
 * Gathers the LockChat folder names and the helpers the other LockChat code shares: building MySQL
 * commands from a name-to-value dictionary, opening the database connection, writing log lines,
 * reading settings from the appliance's QuatefenConfig.xml, formatting phone numbers and purging
 * folders. fnGetQuatefenConfigFilePath supplies the path that fnReadValueFromApplianceConfig
 * reads. The log, config-read and purge helpers catch their own exceptions and report them through
 * KHelper instead of throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using PhoneNumbers;
using PMManager;

namespace KHelperFunctions
{
    /// <summary>
    /// Folder names of LockChat under the GSS folder of the appliance
    /// </summary>
    public static class LockChatConstants
    {
        public const string LOCKCHAT_BASE_PATH = "lockchat";
        public const string LOCKCHAT_MEDIA_PATH = "media";
        public const string LOCKCHAT_TEMP_FILE_UPLOAD_PATH = "tempupload";
        public const string LOCKCHAT_TEMP_MESSAGES_PATH = "tempmessages";
    }

    /// <summary>
    /// Database, appliance configuration and file helpers shared by the other pieces
    /// </summary>
    public sealed partial class LockChatFunctions
    {
        public const string DB_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Any of these four characters ends an item when a list is split, so "a, b" split without
        /// removing empties gives "a", an empty item between ',' and ' ', then "b".
        /// </summary>
        public static readonly char[] ListSplitCharacters = { ',', ';', ' ', '|' };
        /// <summary>
        /// UTF-8 without a byte-order mark and without indentation, so written XML starts with no
        /// BOM bytes and gains no whitespace.
        /// </summary>
        public static readonly XmlWriterSettings XmlWriterSettings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };

        /// <summary>Command with every key of the dictionary as a parameter</summary>
        public static MySqlCommand fnGetCommand(string strSQL, MySqlConnection connection, Dictionary<string, object> dictParams, bool bPrepare = false)
        {
            MySqlCommand command = new MySqlCommand(strSQL, connection);
            // Each key becomes the parameter name as is, so keys must match the placeholders in
            // strSQL (for example "@id"). AddWithValue infers the MySQL type from the value's .NET
            // type. An empty dictionary gives a command with no parameters, and a null one throws
            // here.
            foreach (KeyValuePair<string, object> kvParam in dictParams)
            {
                command.Parameters.AddWithValue(kvParam.Key, kvParam.Value);
            }
            if (bPrepare)
            {
                command.Prepare();
            }
            return command;
        }

        /// <summary>Appends the message to the LockChat log file; also to the main logs when asked</summary>
        public static void fnLog(LockChatLogMessage lockChatLogMessage, string strLogFile, bool bCaptureToLogs = true)
        {
            try
            {
                // An empty log path skips the file write, but the main-log capture still runs.
                if (!string.IsNullOrEmpty(strLogFile))
                {
                    File.AppendAllText(strLogFile, lockChatLogMessage + Environment.NewLine);
                }
                if (bCaptureToLogs)
                {
                    KHelper.fnCaptureInfoToLogs(lockChatLogMessage.ToString());
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
        }

        /// <summary>Open connection to the appliance's database (connection string quatefendb)</summary>
        public static MySqlConnection fnConnectToDatabase(string strApplianceFolder)
        {
            MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
            // The connection is handed back already open, and the caller must close or dispose it.
            connection.Open();
            return connection;
        }

        public static string fnGetQuatefenConfigFilePath(string strApplianceFolder)
        {
            // With no folder given, the appliancefolder setting is used. If that is missing too,
            // Path.Combine with "" yields just "QuatefenConfig.xml", which is relative to the
            // current directory.
            if (string.IsNullOrEmpty(strApplianceFolder))
            {
                strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "") ?? "";
            }
            return Path.Combine(strApplianceFolder, "QuatefenConfig.xml");
        }

        /// <summary>Value of section/key in the appliance's QuatefenConfig.xml; false (and the default) when not set</summary>
        public static bool fnReadValueFromApplianceConfig(string strSection, string strKey, string strDefault, string strApplianceFolder, out string strValue)
        {
            strValue = strDefault;
            try
            {
                string strConfigFile = fnGetQuatefenConfigFilePath(strApplianceFolder);
                if (File.Exists(strConfigFile))
                {
                    string strRead = new KConfigMgr(strConfigFile, true).fnGetStringValue(strSection, strKey);
                    // A stored empty value counts as not set. The default stays and false is
                    // returned, just as for a missing file, a missing key or a read that throws.
                    if (!string.IsNullOrEmpty(strRead))
                    {
                        strValue = strRead;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return false;
        }

        /// <summary>Name of a group: the room name of its JID</summary>
        public static string fnGetGroupName(string strGroupJid, string strApplianceFolder)
        {
            // The JID is parsed and its local part taken, so "room1@chat/xyz" gives "room1".
            return ((LockChatJid)strGroupJid).Local;
        }

        /// <summary>E.164 number in international format, as given when it can't be parsed</summary>
        public static string fnGetFormattedPhoneNumberForDisplay(string strE164Number)
        {
            try
            {
                // Parsing with a null region only succeeds for numbers that start with '+'. A
                // national number without a country code falls into the catch and comes back
                // unchanged, while "+14155550100" becomes "+1 415-555-0100".
                PhoneNumberUtil phoneNumberUtil = PhoneNumberUtil.GetInstance();
                return phoneNumberUtil.Format(phoneNumberUtil.Parse(strE164Number, null), PhoneNumberFormat.INTERNATIONAL);
            }
            catch (Exception)
            {
                return strE164Number;
            }
        }

        /// <summary>Deletes the files (trying each up to nRetryCount times), then the sub folders, then the folder itself when asked</summary>
        public static bool fnPurgeDirectory(string strPath, int nRetryCount, SearchOption searchOption, bool bDeleteFolder, bool bDeleteSubFolders)
        {
            bool bPurged = true;
            try
            {
                if (!Directory.Exists(strPath))
                {
                    return true;
                }
                foreach (string strFile in Directory.GetFiles(strPath, "*", searchOption))
                {
                    // A failed delete is retried at once while nTry is below nRetryCount. The last
                    // failure passes the filter to the outer catch, which stops the whole purge
                    // and returns false. With nRetryCount 3, tries 1 and 2 swallow their errors
                    // and try 3 throws; with 0 or 1, the first failure throws.
                    for (int nTry = 1; ; nTry++)
                    {
                        try { File.Delete(strFile); break; }
                        catch (Exception) when (nTry < nRetryCount) { }
                    }
                }
                if (bDeleteSubFolders)
                {
                    // Only top-level sub folders are listed, and each is deleted recursively.
                    // Files that a TopDirectoryOnly search skipped are still removed here.
                    foreach (string strFolder in Directory.GetDirectories(strPath))
                    {
                        Directory.Delete(strFolder, true);
                    }
                }
                if (bDeleteFolder)
                {
                    Directory.Delete(strPath, true);
                }
            }
            catch (Exception ex)
            {
                bPurged = false;
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return bPurged;
        }
    }
}
