/*
 * Saves one corporate lockchat setting as an insert-or-update on the quatefen_settings table,
 * keyed by corporate id and settings key, and reports the outcome as XML built by
 * KHelper.fnGenerateReturnXML. A select first decides whether a row exists, and that flag then
 * picks the SQL text and which timestamp parameters are bound. The caller supplies an open
 * MySqlConnection, which this code neither opens nor closes.
 */
using KHelperFunctions;
using MySql.Data.MySqlClient;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace KHelperFunctions
{
    /// <summary>
    /// Class is responsible for handling lockchat corporate settings saving
    /// </summary>
    public class LockChatCorporateHandler
    {
        /// <summary>
        /// Save corporate lockchat settings.
        /// </summary>
        /// <param name="connection">Open database connection</param>
        /// <param name="strCorpId">Corporate id</param>
        /// <param name="strSettingsKey">Settings key</param>
        /// <param name="strSettingsData">Settings value</param>
        /// <returns>Result XML</returns>
        public static string fnSaveLockchatCorporateSettings(MySqlConnection connection, string strCorpId, string strSettingsKey, string strSettingsData)
        {
            // Stays empty if an exception is caught, so on a database failure callers get an empty
            // string rather than XML.
            string g_strReturn = "";
            string strSQL = "";
            string strErr = "";
            Boolean bFound = false;
            try
            {
                // A null or empty corporate id skips all database work and yields a "false"
                // result.
                if (!string.IsNullOrEmpty(strCorpId))
                {
                    strSQL = "select * from quatefen_settings where settings_key=@settingsKey and user_master_id=@corpid";
                    using (MySqlCommand command = new MySqlCommand(strSQL, connection))
                    {
                        command.Parameters.AddWithValue("@corpid", strCorpId);
                        command.Parameters.AddWithValue("@settingsKey", strSettingsKey);
                        using (MySqlDataReader myReader = command.ExecuteReader())
                        {
                            if (myReader.Read())
                            {
                                // Reads back the stored id, which matched the parameter; only the
                                // first row is considered since Read is called once.
                                strCorpId = myReader["user_master_id"].ToString();
                                bFound = true;
                            }
                        }
                    }

                    // No existing row means an insert that sets both created and modified;
                    // otherwise only the value and modified are updated.
                    if (!bFound) //insert
                    {
                        strSQL = "INSERT INTO quatefen_settings (settings_value,settings_key,user_master_id,created,modified) VALUES (@settings_value,@settings_key,@user_master_id,@created,@modified)";
                    }
                    else { //update
                        strSQL = @"update quatefen_settings set settings_value=@settings_value, modified=@modified where user_master_id=@user_master_id and settings_key=@settings_key";
                    }
                    using (MySqlCommand command2 = new MySqlCommand(strSQL, connection))
                    {
                        command2.Parameters.AddWithValue("@settings_key", strSettingsKey);
                        command2.Parameters.AddWithValue("@settings_value", strSettingsData);
                        command2.Parameters.AddWithValue("@user_master_id", strCorpId);

                        // The update statement has no @created placeholder, so created is bound
                        // only for inserts and an existing row keeps its creation time.
                        if (!bFound)
                        {
                            command2.Parameters.AddWithValue("@created", DateTime.UtcNow);
                        }
                        command2.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                        command2.ExecuteNonQuery();
                        g_strReturn = KHelper.fnGenerateReturnXML("gwp", "true", strErr, "");
                    }
                }
                else
                {
                    // strErr is still empty here, so the message begins with " OR unable to get
                    // corporate Id.".
                    strErr = strErr + " OR unable to get corporate Id.";
                    g_strReturn = KHelper.fnGenerateReturnXML("gwp", "false", strErr, "");
                }
            }
            catch (Exception ex)
            {
                // The failure is logged twice, as an info line with the message and as a full
                // exception record, and then swallowed.
                KHelper.fnCaptureInfoToLogs("fnSaveLockchatCorporateSettings: Failed to insert or update lockchat corporate chat settings. " + ex.Message, false, "");
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return g_strReturn;
        }
    }
}
