/*
 * Decrypts command parameters and sends them, by command name, to the matching group handler, then
 * returns that handler's result. There are two dispatchers. The first returns a JSON string, while
 * the Ex variant returns a ReturnObject and has its own set of commands. The tag handler shown
 * here reads the decrypted JSON and picks a database from the identity type. It sets a tag on a
 * group's files, chosen by id list, by folder prefix or as the whole group, writes an audit entry
 * when files changed, and serializes the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using KHelperFunctions;
using Newtonsoft.Json;
using System.Reflection;
using MongoDB.Driver;
using MongoDB.Driver.Core;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using MongoDB.Bson;
using CollabService;
using KSecure;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// strCommand must not be null, because ToLower is called on it before matching. Every
        /// result is a serialized ReturnObject, including both failure paths, so callers always get
        /// JSON back.
        /// </summary>
        internal string fnExecuteCommand(string strCommand, string strParameters, MongoClientSettings settings = null)
        {
            string strResult;
            string strOutVal = string.Empty;
            // The handlers receive only the decrypted text in strOutVal. If decryption fails, no
            // handler runs and the caller gets "Failed to read input".
            if (KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE, out strOutVal))
            {
                // Matching ignores case, so "Update_Tags" and "update_tags" select the same
                // handler.
                switch (strCommand.ToLower())
                {
                    case "update_tags":
                        strResult = fnUpdateTags(strOutVal);
                        break;
                    case "get_groups":
                        // Only some handlers receive the optional MongoClientSettings; the rest
                        // are called without it.
                        strResult = fnGetGroups(strOutVal, settings);
                        break;
                    case "add_group":
                        strResult = fnAddGroup(strOutVal);
                        break;
                    case "edit_group":
                        strResult = fnEditGroup(strOutVal);
                        break;
                    case "edit_group_from_import":
                        strResult = fnEditGroupFromImport(strOutVal, settings);
                        break;
                    case "update_email_attribute_for_group":
                        strResult = update_email_attribute_for_group(strOutVal);
                        break;
                    case "delete_group":
                        strResult = fnDeleteGroup(strOutVal);
                        break;
                    case "get_group_details":
                        strResult = fnGetGroupDetails(strOutVal);
                        break;
                    case "reset_empty_workspace_time":
                        strResult = fnResetEmptyWorkspaceTime(strOutVal);
                        break;
                    case "undelete_group":
                        strResult = fnUnDeleteGroup(strOutVal);
                        break;
                    default:
                        // An unknown command is reported as a failed ReturnObject rather than an
                        // exception.
                        strResult = JsonConvert.SerializeObject(new ReturnObject(false, "Invalid command", null));
                        break;
                }
            }
            else
            {
                strResult = JsonConvert.SerializeObject(new ReturnObject(false, "Failed to read input", null));
            }
            return strResult;
        }

        /// <summary>
        /// Uses the same decryption and matching as fnExecuteCommand but returns the ReturnObject
        /// without serializing it. The command "get_groups" here goes to fnGetGroups2, not
        /// fnGetGroups, so the same name reaches a different handler depending on which dispatcher
        /// is called.
        /// </summary>
        internal ReturnObject fnExecuteCommandEx(string strCommand, string strParameters, MongoClientSettings settings = null)
        {
            ReturnObject objReturn = null;
            string strOutVal = string.Empty;
            if (KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE, out strOutVal))
            {
                switch (strCommand.ToLower())
                {
                    case "get_group_files_for_api":
                        objReturn = get_group_files_for_api(strOutVal, settings);
                        break;
                    case "get_groups_for_api":
                        objReturn = fnGetGroupsForApi(strOutVal, settings);
                        break;
                    case "get_groups":
                        objReturn = fnGetGroups2(strOutVal, settings);
                        break;
                    case "get_group_files":
                        objReturn = get_group_files(strOutVal, settings);
                        break;
                    case "search_text":
                        objReturn = search_text(strOutVal);
                        break;
                    case "get_groups_deleted":
                        objReturn = fnGetDeletedGroups(strOutVal, settings);
                        break;
                    default:
                        objReturn = new ReturnObject(false, "Invalid command", null);
                        break;
                }
            }
            else
            {
                objReturn = new ReturnObject(false, "Failed to read input", null);
            }
            return objReturn;
        }
        /// <summary>
        /// Expects JSON with GroupId, DomainId, Identity, IdentityType and Tags, plus optional
        /// Base64 fields updateids and lstfolders. Any exception from parsing, the database or the
        /// audit write is caught at the end, and the method returns a serialized failure.
        /// </summary>
        private string fnUpdateTags(string parameters)
        {
            ReturnObject objRet = null;
            try
            {
                // Reading GroupId, DomainId, Identity, IdentityType and Tags happens outside the
                // inner try, so a failed conversion there goes to the outer catch.
                dynamic objParameters = JsonConvert.DeserializeObject(parameters);
                if (objParameters!=null)
                {
                    string strGrpId = objParameters.GroupId;
                    string strDomain = objParameters.DomainId;
                    string strIdentity = objParameters.Identity;

                    int nIdentityType = objParameters.IdentityType;
                     string new_tags = objParameters.Tags;
                    string folder_path = "";
                    bool bUpdateAll = false;
                    List<string> ids = new List<string>();
                    List<string> lstfolder = new List<string>();
                    // Optional fields are read inside their own try, and a failure there is
                    // ignored. Values already assigned before the failure are kept, and the rest
                    // keep their defaults, such as empty id and folder lists.
                    try
                    {
                        bUpdateAll = objParameters.update_all_files ?? false;
                        folder_path = objParameters.folder_path ?? "";
                        folder_path = KHelper.fnConvertFromBase64ForUTF8(folder_path);
                        string updateids = objParameters.updateids;
                        if (!string.IsNullOrEmpty(updateids))
                        {
                            updateids = KHelper.fnConvertFromBase64ForUTF8(updateids);
                            // The decoded id text is split on '|'. For example, "a1|b2" gives
                            // ["a1","b2"]. An empty segment, as in "a1||b2", adds an empty string
                            // to the list.
                            ids = updateids.Split('|').ToList();
                        }

                        string lstFolders = objParameters.lstfolders;
                        if (!string.IsNullOrEmpty(lstFolders))
                        {
                            lstFolders = KHelper.fnConvertFromBase64ForUTF8(lstFolders);
                            lstfolder = lstFolders.Split('|').ToList();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    CloudContext objCtx = new CloudContext();
                    // The settings check runs before any input validation or database access. When
                    // it fails, the message names the domain.
                    if (SettingContext.fnIsSettingAvailable(strDomain, nIdentityType))
                    {
                        bool bCondition = true;
                        // bCondition is true when required input is missing. For identity type 2,
                        // only the domain is required. For other types, domain, identity and tags
                        // must all be non-empty.
                        if (nIdentityType == 2)
                        {
                            bCondition = String.IsNullOrEmpty(strDomain);
                        }
                        else
                        {
                            bCondition = (String.IsNullOrEmpty(strDomain) || String.IsNullOrEmpty(strIdentity) || String.IsNullOrEmpty(new_tags));
                        }

                        if (!bCondition)
                        {

                            string strDbname = string.Empty;
                            // Type 1 uses the shared individual_users_db. Types 0 and 2 use the
                            // domain with dots replaced by underscores, so "example.com" becomes
                            // "example_com". Any other type leaves the name empty.
                            if (nIdentityType == 1)
                                strDbname = "individual_users_db";
                            else if (nIdentityType == 0 || nIdentityType == 2)
                                strDbname = strDomain.Replace('.', '_');
                            MongoClientSettings objSettings = CollabConstants.fnGetClientSettings(strDbname);
                            IMongoDatabase db = new MongoClient(objSettings).GetDatabase(strDbname);
                            var files = db.GetCollection<FileDoc>("Files");
                            var builder = Builders<FileDoc>.Update;
                            UpdateDefinition<FileDoc> updatefile = null;
                            // One update definition is reused for every UpdateMany below. It sets
                            // Tag and stamps ModifiedOn with a single UtcNow taken here.
                            updatefile = builder.Set(file => file.Tag, new_tags).Set(file => file.ModifiedOn, DateTime.UtcNow);
                            UpdateResult result = null;
                            long UpdatedFileCount = 0;
                            // With no ids and no folders, every file in the group is retagged.
                            if (ids.Count <= 0 && lstfolder.Count <= 0)
                            {
                                result = files.UpdateMany(file => file.GroupId == strGrpId, updatefile);
                                UpdatedFileCount = result.ModifiedCount;
                            }
                            if (ids.Count > 0)
                            {
                                // The count is assigned here, not added. The folder loop below
                                // then adds its counts on top.
                                result = files.UpdateMany(file => file.GroupId == strGrpId && ids.Contains(file.Id), updatefile);
                                UpdatedFileCount = result.ModifiedCount;
                            }

                            if (lstfolder.Count > 0)
                            {
                                foreach (var fPath in lstfolder)
                                {
                                    // Folders match by path prefix. For example, "/docs" matches
                                    // "/docs/a.txt" and also "/docs2/b.txt". Each folder runs its
                                    // own UpdateMany, and the modified counts are summed.
                                    result = files.UpdateMany(file => file.GroupId == strGrpId && file.FullPath.StartsWith(fPath), updatefile);
                                    UpdatedFileCount = UpdatedFileCount + result.ModifiedCount;
                                }

                            }

                            // The group name is used only for the audit record. It stays empty if
                            // the group is not found.
                            string strGroupName = "";
                            var repository = db.GetCollection<GroupDoc>("Groups");
                            if (repository != null)
                            {
                                var objGroup = repository.Find(g => g.Id == strGrpId).FirstOrDefault();
                                if (objGroup != null)
                                {
                                    strGroupName = objGroup.Name;
                                }
                            }


                            // An audit entry is written only when at least one file was actually
                            // modified. A call that matches nothing, or only files that already
                            // have these values, is not audited.
                            if (UpdatedFileCount > 0)
                            {
                                JObject parentSet = new JObject();
                                parentSet["GroupId"] = strGrpId;
                                parentSet["AffectedFiles"] = UpdatedFileCount;
                                parentSet["Folders"] = "";
                                parentSet["Workspace"] = strGroupName;
                                parentSet["Tags"] = new_tags;
                                if (lstfolder.Count > 0)
                                {
                                    // Folders are recorded in the audit as a '|'-joined list, the
                                    // same format used in the input.
                                    parentSet["Folders"] = string.Join("|", lstfolder);
                                }
                                AuditDoc audit = new AuditDoc
                                {
                                    Action = "update_tag",
                                    ActionOn = DateTime.UtcNow,
                                    NewDataJson = parentSet.ToString(),
                                    OldDataJson = "",
                                    ActionBy = strIdentity
                                };
                                // The audit is written to the same database, using the same client
                                // settings that were used for the file updates.
                                AuditContext.fnAddAuditEntryV2(audit, db.DatabaseNamespace.DatabaseName, objSettings);

                            }
                            // result is never null here, because at least one of the branches
                            // above ran an update. Only the last update's acknowledgement is
                            // checked.
                            if (result.IsAcknowledged)
                            {
                                objRet = new ReturnObject(true, "", null);


                            }
                            else
                            {
                                objRet = new ReturnObject(false, LocalString.DllLocalization.operation_failed_please_try_again_later, null);

                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodInfo.GetCurrentMethod() + Environment.NewLine + "Error : The operation was not acknowledged", false, "");

                            }
                        }
                        else
                        {
                            // Each check overwrites strLog, so only the last missing value is
                            // logged. For example, with both domain and identity empty, the log
                            // reads "Identity is empty;". GroupId is logged here but is not part
                            // of bCondition.
                            string strLog = "";
                            if (String.IsNullOrEmpty(strGrpId))
                            {
                                strLog = "Group ID is empty;";
                            }
                            if (String.IsNullOrEmpty(strDomain))
                            {
                                strLog = "Domain name is empty;";
                            }
                            if (String.IsNullOrEmpty(strIdentity))
                            {
                                strLog = "Identity is empty;";
                            }
                            objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, null);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodInfo.GetCurrentMethod() + Environment.NewLine + "Error : " + strLog, false, "");
                        }
                    }
                    else
                    {
                        objRet = new ReturnObject(false, "Failed to edit group, settings not available for this domain " + strDomain, null);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodInfo.GetCurrentMethod() + Environment.NewLine + "Error : Settings not available for this domain " + strDomain, false, "");
                    }

                }
                else
                {
                    // This is reached when the parameters deserialize to null, for example when
                    // the decrypted text is empty.
                    objRet = new ReturnObject(false, "Failed to update file tag attributes.", null);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodInfo.GetCurrentMethod() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception yields the localized failure with an empty string as data, and the
                // exception is written to the logs.
                objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_file_tag_attributes, "");
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            // Every path has set objRet by this point, so the serialized result is always a
            // ReturnObject.
            string strResult = JsonConvert.SerializeObject(objRet);
            return strResult;
        }
    }
}
