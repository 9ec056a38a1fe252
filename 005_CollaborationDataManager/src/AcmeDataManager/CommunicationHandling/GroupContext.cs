/*
 * Two GroupContext members take a JSON parameter string, choose a MongoDB database from the
 * identity type and domain id, and work on its "Groups" collection, returning a serialized
 * ReturnObject. One stamps an existing group's workspace_empty_on with the current UTC time. The
 * other inserts a new group, creates an "IndividualFiles" folder for the domain under the
 * database's root folder, and records an audit entry. Both run the same checks in order: the
 * parameters parse, settings exist for the domain, and the DomainId is not empty. A failed check
 * or a caught exception yields a false ReturnObject plus a log entry instead of an exception.
 */
using System;
using System.IO;
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// Resets the workspace_empty_on field of the group to the current UTC time
        /// </summary>
        /// <param name="parameters">Parameters identifying the domain and the group</param>
        /// <returns>Returns the status of the operation</returns>
        internal string fnResetEmptyWorkspaceTime(string parameters)
        {
            ReturnObject objReturn = null;

            try
            {
                dynamic dynParam = JsonConvert.DeserializeObject(parameters);
                if (dynParam != null)
                {
                    string strDomainId = dynParam.DomainId;
                    string strGroupID = dynParam.GroupID;
                    // A missing or non-numeric IdentityType fails this conversion and ends in the
                    // catch block.
                    int iIdentityType = dynParam.IdentityType;
                    // The settings lookup runs before the empty-DomainId test, so an empty
                    // DomainId still reaches fnIsSettingAvailable.
                    if (SettingContext.fnIsSettingAvailable(strDomainId, iIdentityType))
                    {
                        if (!string.IsNullOrEmpty(strDomainId))
                        {
                            string strDBName = string.Empty;
                            // Identity type 1 uses the shared "individual_users_db". Types 0 and 2
                            // use the domain with dots replaced, so "example.com" becomes
                            // "example_com". Any other value leaves the name empty.
                            if (iIdentityType == 1)
                                strDBName = "individual_users_db";
                            else if (iIdentityType == 0 || iIdentityType == 2)
                                strDBName = strDomainId.Replace('.', '_');

                            var settings = CollabConstants.fnGetClientSettings(strDBName);
                            // A new client is built on each call from the settings for this
                            // database name.
                            var client = new MongoClient(settings);
                            var database = client.GetDatabase(strDBName);
                            var collection = database.GetCollection<GroupDoc>("Groups");


                            var builder = new UpdateDefinitionBuilder<GroupDoc>();

                            var update = builder.Set(group => group.workspace_empty_on, DateTime.UtcNow);
                            // The filter compares Id with the GroupID string, and Set replaces any
                            // earlier workspace_empty_on value.
                            var result = collection.UpdateOne(group => group.Id == strGroupID, update);
                            // IsAcknowledged reflects the write concern, not how many documents
                            // matched or changed.
                            if (result.IsAcknowledged)
                            {
                                objReturn = new ReturnObject(true);
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.failed_to_set_time);
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error :The operation was not acknowledged", false);
                            }
                        }
                        else
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.DomainId_cannot_be_empty);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "DomainId cannot be empty" + Environment.NewLine + parameters, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Settings not available for this domain" + Environment.NewLine + parameters, false);
                    }
                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false);
                }
            }
            catch (Exception e)
            {
                // The third argument carries the full exception text, including the stack trace.
                objReturn = new ReturnObject(false, e.Message, e.ToString());
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e, parameters);
            }

            
            return JsonConvert.SerializeObject(objReturn);
        }

        /// <summary>
        /// Adds a dummy group for upload of individual files
        /// </summary>
        /// <param name="parameters">Parameters required for adding the group</param>
        /// <returns>Returns the status of the operation</returns>
        internal string fnAddDummyGroup(string parameters)
        {
            ReturnObject objReturn;

            try
            {
                dynamic dynParam = JsonConvert.DeserializeObject(parameters);

                if (dynParam != null)
                {
                    // The Group payload becomes a GroupDoc. If it is absent, this call fails and
                    // control passes to the catch block.
                    GroupDoc objGroup = dynParam.Group.ToObject<GroupDoc>();
                    int iIdentityType = dynParam.IdentityType;
                    string strDomainId = dynParam.DomainId;

                    if (SettingContext.fnIsSettingAvailable(strDomainId, iIdentityType))
                    {
                        if (!string.IsNullOrEmpty(strDomainId))
                        {
                            string strDBName = string.Empty;
                            if (iIdentityType == 1)
                                strDBName = "individual_users_db";
                            else if (iIdentityType == 0 || iIdentityType == 2)
                                strDBName = strDomainId.Replace('.', '_');

                            var settings = CollabConstants.fnGetClientSettings(strDBName);
                            var client = new MongoClient(settings);
                            var database = client.GetDatabase(strDBName);
                            #region Creating the group folder
                            string strNewGroupFolderPath = string.Empty;

                            // The root folder is resolved from the database name actually chosen
                            // above, not from the raw DomainId.
                            var strRootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                            // For root "D:\data" and domain "example.com" this gives
                            // "D:\data\example.com\IndividualFiles". A DomainId containing ".." or
                            // a rooted path could otherwise point outside the root.
                            strNewGroupFolderPath = Path.Combine(strRootFolderPath, strDomainId, "IndividualFiles");
                            // The ArgumentException is caught below and returned as a false
                            // ReturnObject with its message.
                            if (!fnIsPathInsideFolder(strRootFolderPath, strNewGroupFolderPath))
                                throw new ArgumentException("Invalid DomainId: " + strDomainId);
                            #endregion

                            // An existing folder counts as an existing group. In that case nothing
                            // is inserted and the "already exists" result is returned.
                            if (!string.IsNullOrEmpty(strNewGroupFolderPath) && !Directory.Exists(strNewGroupFolderPath))
                            {
                                // Server-side values replace whatever the caller sent for the
                                // timestamps, Id and Status.
                                objGroup.CreatedOn = DateTime.UtcNow;
                                objGroup.ModifiedOn = DateTime.UtcNow;
                                objGroup.LastActivity = DateTime.UtcNow;
                                objGroup.Id = ObjectId.GenerateNewId().ToString();
                                objGroup.Status = 1;
                                var collection = database.GetCollection<GroupDoc>("Groups");
                                // The document is stored before the directory is created. If
                                // CreateDirectory throws, the caller gets a failure even though
                                // the group document already exists.
                                collection.InsertOne(objGroup);

                                //Create the directory
                                Directory.CreateDirectory(strNewGroupFolderPath);
                                // The returned group includes the newly generated Id.
                                objReturn = new ReturnObject(true, null, objGroup);

                                // The audit entry is written after the success result is set. If
                                // auditing throws, the catch block overwrites that result with a
                                // failure while the group and folder remain.
                                AuditDoc objAudit = new AuditDoc();
                                objAudit.Action = "add_group";
                                objAudit.ActionOn = DateTime.UtcNow;
                                // ToJson here is the MongoDB BSON serializer, so the audit stores
                                // the group as inserted.
                                objAudit.NewDataJson = objGroup.ToJson();
                                objAudit.OldDataJson = null;
                                objAudit.ActionBy = objGroup.Owner;
                                AuditContext.fnAddAuditEntryV2(objAudit, database.DatabaseNamespace.DatabaseName, settings);
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Group_folder_already_exists);
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Group folder already exists" + Environment.NewLine + parameters, false);
                            }
                        }
                        else
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.DomainId_cannot_be_empty);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "DomainId cannot be empty" + Environment.NewLine + parameters, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Settings not available for this domain" + Environment.NewLine + parameters, false);
                    }
                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +  "Could not parse the parameters" + Environment.NewLine + parameters, false);
                }
            }
            catch (Exception e)
            {
                objReturn = new ReturnObject(false, e.Message, e.ToString());
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e, parameters);
            }

            return JsonConvert.SerializeObject(objReturn);
        }

        /// <summary>
        /// Decides whether strPath resolves inside strBaseFolder. Both paths are normalized with
        /// GetFullPath, so "..", "." and relative parts are resolved before the comparison. A null
        /// or empty base is treated as the current directory.
        /// </summary>
        private static bool fnIsPathInsideFolder(string strBaseFolder, string strPath)
        {
            // The trailing separator is trimmed and then re-added exactly once. Without it, base
            // "C:\root" would accept "C:\root2\x". With it, only "C:\root\..." matches.
            string strFullBase = Path.GetFullPath(string.IsNullOrEmpty(strBaseFolder) ? "." : strBaseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(strPath);
            // The comparison ignores case, so "C:\Root\x" counts as inside "C:\root". The base
            // folder itself, without a trailing separator, does not count as inside.
            return strFullPath.StartsWith(strFullBase, StringComparison.OrdinalIgnoreCase);
        }

    }
}
