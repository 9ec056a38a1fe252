/*
 * Copies a stored collaboration file to a caller-given destination, or hands back the file's
 * physical path instead. A JSON parameter string names the file, domain, identity and a base64
 * destination. The method picks the database from the identity type, loads the file and its group,
 * and checks that the caller is the group owner or a member with the download right. Outcomes are
 * reported as a serialized ReturnObject instead of being thrown, and failures are written to the
 * logs.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace CollabService
{
    /// <summary>
    /// This class contains both business and data access logic.
    /// </summary>
    public partial class FileContext
    {
        #region Local Methods

        /// <summary>
        /// When no client settings are passed in, they are built from the database name chosen
        /// below.
        /// </summary>
        private string fnMakeTemporaryCopy(string parameters, MongoClientSettings setting = null)
        {
            ReturnObject oReturn = null;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(parameters);
                if (objParams != null)
                {
                    string strFileId = objParams.FileId;
                    string strDomain = objParams.DomainId;
                    string strIdentity = objParams.Identity;
                    int identityType = objParams.IdentityType;
                    string strDestPath = objParams.Destination;
                    // The destination arrives as base64-encoded UTF-8 and must be decoded before
                    // it can be used as a file path.
                    strDestPath = KHelperFunctions.KHelper.fnConvertFromBase64ForUTF8(strDestPath);
                    bool sendPath = false;
                    // SendPathOnly is optional; if it is missing or cannot convert to bool, the
                    // exception is swallowed and a real copy is made.
                    try { sendPath = objParams.SendPathOnly; } catch (Exception) { }
                    if (SettingContext.fnIsSettingAvailable(strDomain, identityType))
                    {
                        string strDbName = string.Empty;
                        // Users share one fixed database, while a user group uses its domain with
                        // dots replaced, so "a.b.com" becomes "a_b_com"; any other identity type
                        // leaves the name empty.
                        if (identityType == (int)IDENTITY_TYPE.USER)
                            strDbName = "individual_users_db";
                        else if (identityType == (int)IDENTITY_TYPE.USERGROUP)
                            strDbName = strDomain.Replace('.', '_');
                        if (setting == null)
                        {
                            setting = CollabConstants.fnGetClientSettings(strDbName);
                        }
                        var client = new MongoClient(setting);
                        var database = client.GetDatabase(strDbName);
                        var files = database.GetCollection<FileDoc>("Files");

                        // First throws when no file or group matches, which lands in the outer
                        // catch and yields the generic copy failure.
                        var objOldFile = files.AsQueryable().Where(file => file.Id == strFileId).First();
                        var objGroup = database.GetCollection<GroupDoc>("Groups").AsQueryable().Where(grp => grp.Id == objOldFile.GroupId).First();
                        bool isAllowed = true;
                        string message = "";
                        // The owner is matched case-insensitively and needs no rights entry;
                        // anyone else needs a member entry, matched after lowercasing both sides,
                        // with HasDownload set.
                        if (!strIdentity.Equals(objGroup.Owner, StringComparison.OrdinalIgnoreCase))
                        {
                            var objRight = objGroup.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIdentity.ToLower()).FirstOrDefault();
                            if (objRight == null || !objRight.HasDownload)
                            {
                                isAllowed = false;
                                message = strIdentity + " does not have access to download a file.";
                            }
                        }
                        if (isAllowed)
                        {
                            string strFileName = objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1);
                            string strRootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                            string strSourceFilePath = string.Empty;

                            #region fnGetPhysicalFolderPath

                            // The source location is resolved from the database's root folder, the
                            // domain, the group and the file's stored full path.
                            strSourceFilePath = fnGetCollabPhysicalPath(strRootFolderPath, strDomain, objGroup, objOldFile.FullPath);

                            #endregion

                            try
                            {
                                if (!sendPath)
                                {
                                    // Overwrite is enabled, so an existing file at the destination
                                    // is replaced.
                                    File.Copy(strSourceFilePath, strDestPath, true);
                                    oReturn = new ReturnObject(true, "", null);
                                }
                                else
                                {
                                    // In path-only mode nothing is copied, and the source path
                                    // travels back in the message field of a successful result.
                                    oReturn = new ReturnObject(true, strSourceFilePath, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                //unable to do temp copy
                                message = "Unable to get a copy of the source file";
                                // Copy errors are caught here so the caller gets a specific
                                // message, while the exception text goes only to the logs.
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : " + ex.Message, false);
                                oReturn = new ReturnObject(false, message, null);
                            }
                        }
                        else
                        {
                            oReturn = new ReturnObject(false, message, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : " + message, false);
                        }
                    }
                    else
                    {
                        // Without settings for this domain and identity type, nothing is looked up
                        // and the domain is appended to the message.
                        oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_copy + ". " + LocalString.DllLocalization.Settings_not_available_for_this_domain + strDomain, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : Settings not available for this domain" + strDomain, false);
                    }
                }
                else
                {
                    // Deserialization returned null, for example when the input is the JSON
                    // literal null, so the raw parameters are logged.
                    oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_copy_collab_file, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Could not parse the parameters" + System.Environment.NewLine + parameters, false);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing field or a failed lookup, ends here with
                // the generic message and the full exception logged.
                oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_copy_collab_file, null);
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex);
            }

            // Callers receive JSON text rather than the object itself.
            return JsonConvert.SerializeObject(oReturn);
        }


        #endregion
    }
}
