/*
 * Soft-deletes a stored file for a user or a domain. The JSON parameters choose the database, and
 * the matching FileDoc is marked Deleted with a new ModifiedOn. Any copy of the file on disk is
 * then removed. Every outcome comes back as a serialized ReturnObject, and failures are also
 * logged. After a successful update the document is read again and an audit entry records its JSON
 * before and after.
 */
using System;
using System.Linq;

using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;

using System.IO;


namespace CollabService
{
    public partial class FileContext
    {
        #region DELETE
        
        /// <summary>
        /// Expects a JSON object with FileId, DomainId, Identity, Comment and IdentityType. The
        /// outer catch turns any exception into a failed result holding the message and the
        /// exception text, so callers always get JSON back.
        /// </summary>
        private string fnDeleteNormalFile(string parameters)
        {
            ReturnObject r;
            try
            {
                dynamic d = JsonConvert.DeserializeObject(parameters);
                if (d != null)
                {
                    string strFileId = d.FileId,
                        strDomainId = d.DomainId,
                        strIdentity = d.Identity,
                        strComment = d.Comment;
                    // Converting the dynamic value to int throws if IdentityType is missing or not
                    // numeric, and that lands in the outer catch.
                    int intIdentityType = d.IdentityType;

                    //Do Settings Checking Here
                    bool blnSettingsAvailable = SettingContext.fnIsSettingAvailable(strDomainId, intIdentityType);
                    if (blnSettingsAvailable == true)
                    {
                        string strDatabaseName = string.Empty;
                        // All users share one database, while each domain gets its own, named
                        // after the domain with dots replaced by underscores, so "example.com"
                        // becomes "example_com". Any other identity type leaves the name empty.
                        if (intIdentityType == (int)KToken.Application_Access_Type.User)
                            strDatabaseName = "individual_users_db";
                        else if (intIdentityType == (int)KToken.Application_Access_Type.Domain)
                            strDatabaseName = strDomainId.Replace('.', '_');

                        MongoClientSettings mcsClient = CollabConstants.fnGetClientSettings(strDatabaseName);
                        IMongoDatabase mdDatabase = new MongoClient(mcsClient).GetDatabase(strDatabaseName);

                        IMongoCollection<FileDoc> colFiles = mdDatabase.GetCollection<FileDoc>(nameof(Files));

                        // First throws when no document has this id, so an unknown FileId ends in
                        // the outer catch rather than the not-acknowledged branch. The document is
                        // read before the update so the audit keeps its old state.
                        FileDoc fileReal = colFiles.AsQueryable().Where(file => file.Id == strFileId).First();

                        UpdateDefinitionBuilder<FileDoc> updateBuilder = new UpdateDefinitionBuilder<FileDoc>();
                        UpdateDefinition<FileDoc> updateDefinition = updateBuilder.Set(file => file.CurrentStatus,
                            (int)Files.File_Status.Deleted).Set(file => file.ModifiedOn, DateTime.UtcNow);

                        // Only the status and ModifiedOn change, and the document stays in the
                        // collection. Acknowledged means the server accepted the write, not that a
                        // document matched.
                        UpdateResult updateResult = colFiles.UpdateOne(file => file.Id == strFileId, updateDefinition);

                        if (updateResult.IsAcknowledged == true)
                        {
                            // Delete the file from the disk if it exists on the disk
                            string strFileFullPath = fnDiskPath(fileReal.FullPath.Substring(1, fileReal.FullPath.Length - 1));
                            string strRootFolderLocation = CollabConstants.fnGetRootFolderPathFor(mdDatabase.DatabaseNamespace.DatabaseName);
                            string strAbsolutePath = String.Empty;
                            // User files sit directly under the domain folder, while domain files
                            // add an Identity folder before "MyFolder".
                            if (intIdentityType == (int)KToken.Application_Access_Type.User)
                                strAbsolutePath = Path.Combine(strRootFolderLocation, strDomainId, "MyFolder", strFileFullPath);
                            else if (intIdentityType == (int)KToken.Application_Access_Type.Domain)
                                strAbsolutePath = Path.Combine(strRootFolderLocation, strDomainId,
                                    strIdentity, "MyFolder", strFileFullPath);

                            // Blind pass to try to delete if there is a file
                            try
                            {
                                // Disk errors are swallowed, so a file that cannot be removed
                                // still leaves the record Deleted and the call reports success.
                                if (File.Exists(strAbsolutePath))
                                {
                                    File.Delete(strAbsolutePath);
                                }
                            }
                            catch (Exception)
                            {

                            }

                            // Reading the document again makes the response and the audit show
                            // what is actually stored after the update.
                            FileDoc newFile = colFiles.AsQueryable().Where(file => file.Id == strFileId).First();

                            r = new ReturnObject(true, null, newFile);

                            AuditDoc adAudit = new AuditDoc
                            {
                                Action = "delete_file",
                                ActionOn = DateTime.UtcNow,
                                NewDataJson = newFile.ToJson(),
                                OldDataJson = fileReal.ToJson(),
                                ActionBy = strIdentity
                            };

                            // The audit is written after the success result is set, so if it
                            // throws, the outer catch replaces that result with a failure even
                            // though the delete has been applied.
                            AuditContext.fnAddAuditEntryV2(adAudit, mdDatabase.DatabaseNamespace.DatabaseName, mcsClient);

                        }
                        else
                        {
                            r = new ReturnObject(false, LocalString.DllLocalization.Delete_operation_was_not_acknowledged, null);

                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                                "Delete operation was not acknowledged" + Environment.NewLine +
                                parameters, false, string.Empty);
                        }
                    }
                    else
                    {
                        // The settings check runs before any database access, so nothing changes
                        // when it fails.
                        r = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain, null);

                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                            "Settings not available for this domain" + Environment.NewLine +
                            parameters, false, string.Empty);
                    }
                }
                else
                {
                    r = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters, null);

                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                        System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                        "Could not parse the parameters" + Environment.NewLine +
                        parameters, false, string.Empty);
                }

            }
            catch (Exception ex)
            {
                r = new ReturnObject(false, ex.Message, ex.ToString());
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, parameters, string.Empty);
            }

            return JsonConvert.SerializeObject(r);
        }
        #endregion
    }
}
