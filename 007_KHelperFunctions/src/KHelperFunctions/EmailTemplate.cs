/*
 * Looks up a mail template either in MySQL or in an appliance folder on disk; both lookups log and
 * return null when nothing is found or something fails. The database lookup tries the corporate's
 * own row first and then the shared default. The file lookup resolves the folder from settings,
 * decrypts the file text, Base64-decodes it and deserializes the bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using MySql.Data.MySqlClient;

namespace KHelperFunctions
{
    /// <summary>
    /// A mail template, from the MySQL table mail_templates (the corporate's own, else the default row of user_master_id -1),
    /// or from the template store of an appliance: &lt;appliance&gt;/Mail Templates/&lt;id&gt;, kept as KMailManager.fnGetTemplateString reads it.
    /// </summary>
    public class EmailTemplate : EmailTemplates
    {
        public static EmailTemplate fnGetEmailTemplate(long nCorporateID, int nTemplateID, MySqlConnection connection)
        {
            try
            {
                // Corporate first, then -1; the first row found wins. When nCorporateID is -1, the
                // same query runs twice.
                foreach (long nUserMasterID in new[] { nCorporateID, -1 })
                {
                    using (MySqlCommand myCommand = new MySqlCommand("SELECT subject, template FROM mail_templates WHERE template_id=@template_id AND user_master_id=@user_master_id", connection))
                    {
                        myCommand.Parameters.AddWithValue("@template_id", nTemplateID);
                        myCommand.Parameters.AddWithValue("@user_master_id", nUserMasterID);
                        // The reader is disposed before the next query, because a MySqlConnection
                        // allows only one open reader at a time.
                        using (MySqlDataReader myReader = myCommand.ExecuteReader())
                        {
                            if (myReader.Read())
                            {
                                // nCorporateID is set to the id that matched, so -1 shows that the
                                // default row was used.
                                return new EmailTemplate { template_id = nTemplateID, nCorporateID = nUserMasterID, subject = myReader["subject"].ToString(), template = myReader["template"].ToString() };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller's connection is left open and in the caller's hands.
                KHelper.fnCaptureExceptionToLogs("EmailTemplate", "Application", "fnGetEmailTemplate", ex, nTemplateID.ToString());
            }
            return null;
        }

        /// <summary>
        /// The template of the site's appliance folder (the "appliancefolder" setting, else &lt;applianceRootfolder&gt;/&lt;site&gt;/appliance); null when there is none.
        /// </summary>
        public static EmailTemplates fnGetEmailTemplate(string strSiteName, int nTemplateID)
        {
            try
            {
                string strFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", strSiteName);
                // With no setting, the path is built from the root (or the fixed drive folder):
                // for root "D:\apps" and site "alpha" it gives D:\apps\alpha\appliance.
                if (string.IsNullOrEmpty(strFolder))
                {
                    string strRoot = ConfigReader.ConfigReader.fnReadWebConfigData("applianceRootfolder", "");
                    strFolder = Path.Combine(string.IsNullOrEmpty(strRoot) ? "C:\\appliancefolder\\" : strRoot, strSiteName, "appliance");
                }
                string strFile = Path.Combine(strFolder, "Mail Templates", nTemplateID.ToString());
                // A missing file logs an info line and falls through to null.
                if (File.Exists(strFile))
                {
                    // Text that does not decrypt or decode makes a later step throw; the catch
                    // below logs it and returns null.
                    string strData = ConfigReader.ConfigReader.DecryptText(File.ReadAllText(strFile), "<TEMPLATE_ENCRYPTION_KEY>");
                    using (MemoryStream objStream = new MemoryStream(Convert.FromBase64String(strData)))
                    {
                        // KMailManager's binder is used for deserializing, and the result is cast
                        // to EmailTemplates; a different stored type makes the cast throw into the
                        // catch.
                        BinaryFormatter objFormatter = new BinaryFormatter { Binder = new KMailManager.EmailTemplatesBinder() };
                        return (EmailTemplates)objFormatter.Deserialize(objStream);
                    }
                }
                KHelper.fnCaptureInfoToLogs("No mail template " + strFile);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("EmailTemplate", "Application", "fnGetEmailTemplate", ex, nTemplateID.ToString());
            }
            return null;
        }

    }
}
