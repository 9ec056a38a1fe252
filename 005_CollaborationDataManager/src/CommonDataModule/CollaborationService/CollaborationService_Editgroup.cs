/*
 * Handles an edit-group request: it reads a JSON payload, runs permission and domain checks, and
 * writes the changed group document back to a per-domain MongoDB database. The checks run in a
 * fixed order, and each one may clear the shared blnIsGroupSharingAllowed flag and set strError.
 * Any later stage runs only while that flag is still set. For signed-in (non-corporate)
 * identities, the cloud configuration decides who may edit and which member domains are allowed.
 * Membership changes are pushed to the cloud before the database update, and that update parks the
 * group in the Updating status and then sets it back to 1. Every outcome, including exceptions, is
 * returned as a serialized ReturnObject.
 */
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using System.IO.Compression;
using System.Web;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// Expects a JSON object with Group, GroupId, DomainId, Identity, IdentityType and an
        /// optional GxkInfos. It returns a JSON-serialized ReturnObject: success carries the
        /// reloaded group, and failure carries a localized message.
        /// </summary>
        private string fnEditGroup(string parameters)
        {
            // Assigned on every exit path and serialized once at the end of the method.
            ReturnObject objReturn = null;
            try
            {
                // A dynamic Json.NET parse: the reads below throw when a member is missing or has
                // the wrong type, for example a null IdentityType cast to int, and the catch block
                // reports that as a generic edit failure.
                dynamic objRecievedData = JsonConvert.DeserializeObject(parameters);
                if (objRecievedData != null)
                {
                    GroupDoc objGroup = objRecievedData.Group.ToObject<GroupDoc>();
                    string strGrpId = (string)objRecievedData.GroupId;
                    string strDomainId = (string)objRecievedData.DomainId;
                    string strIdentity = (string)objRecievedData.Identity;
                    int intIdentityType = (int)objRecievedData.IdentityType;

                    // Only marks the incoming time as UTC; the clock value is not converted. A
                    // valid_till of 10:00 stays 10:00, but is now stored as 10:00 UTC.
                    objGroup.valid_till = DateTime.SpecifyKind(objGroup.valid_till, DateTimeKind.Utc);
                    Dictionary<string, string> FileVsGxkInfoDict = new Dictionary<string, string>();
                    // The flag and strError carry the result of each check into the next stage; a
                    // later check may overwrite an earlier error message.
                    bool blnIsGroupSharingAllowed = true;
                    string strError = "";

                    // check cloud for membership if signed in user
                    CloudContext cloudContext = new CloudContext();
                    // Corporate identities skip the cloud configuration, edit-rights and domain
                    // whitelist checks entirely.
                    if (intIdentityType != (int)IdentityType.CorporateIdentity)
                    {
                        // A null configuration stops the edit with a configuration error before
                        // any rights are checked.
                        IdentityConfigurations objIdentityConfiguration = cloudContext.GetConfiguredAccessRights(strIdentity, strDomainId);
                        if (objIdentityConfiguration == null)
                        {
                            blnIsGroupSharingAllowed = false;
                            strError = LocalString.DllLocalization.Failed_to_get_the_configuration_for_identity;
                        }
                        else
                        {
                            if (blnIsGroupSharingAllowed)
                            {
                                // The owner may always edit, compared case-insensitively. Anyone
                                // else needs an entry in the incoming MemberRights whose
                                // ManageMembers is true; only the first matching entry is looked
                                // at.
                                if (!strIdentity.Equals(objGroup.Owner, StringComparison.OrdinalIgnoreCase))
                                {
                                    List<MemberRightDoc> objMembers = objGroup.MemberRights.AsQueryable().Where(mem => mem.Identity.Equals(strIdentity, StringComparison.OrdinalIgnoreCase) == true).ToList();
                                    if (objMembers != null && objMembers.Count > 0)
                                    {
                                        if (objMembers[0].ManageMembers == false)
                                        {
                                            blnIsGroupSharingAllowed = false;
                                            strError = LocalString.DllLocalization.Group_can_be_edited_by_its_owner_only;
                                        }
                                    }
                                    else
                                    {
                                        // The caller does not appear in the incoming member list,
                                        // so they are treated as a non-owner with no rights.
                                        blnIsGroupSharingAllowed = false;
                                        strError = LocalString.DllLocalization.Group_can_be_edited_by_its_owner_only;
                                    }
                                }
                            }

                            if (blnIsGroupSharingAllowed)
                            {
                                // An empty whitelist or the exact value "*" means every member
                                // domain is allowed.
                                if (!string.IsNullOrEmpty(objIdentityConfiguration.strWhiteList))
                                {
                                    if (!objIdentityConfiguration.strWhiteList.Equals("*"))
                                    {
                                        string strDomains = "";
                                        // Entries are used exactly as split on commas and are not
                                        // trimmed, so each one must match the "@domain" suffix
                                        // text that is built below.
                                        List<string> objList = new List<string>(objIdentityConfiguration.strWhiteList.Split(','));
                                        for (int intMembCounter = 0; intMembCounter < objGroup.MemberRights.Length; intMembCounter++)
                                        {
                                            string strIdentityname = objGroup.MemberRights[intMembCounter].Identity;
                                            strIdentityname = strIdentityname.Substring(strIdentityname.LastIndexOf("@"));
                                            blnIsGroupSharingAllowed = objList.Contains(strIdentityname, StringComparer.OrdinalIgnoreCase);
                                            if (!blnIsGroupSharingAllowed)
                                            {
                                                strDomains += strIdentityname + ",";
                                            }
                                        }


                                        if (!string.IsNullOrEmpty(strDomains))
                                        {
                                            // After trimming, the list of rejected domains is put
                                            // into the prohibition message. A domain shared by two
                                            // rejected members appears twice.
                                            strDomains = strDomains.TrimEnd(',');
                                            blnIsGroupSharingAllowed = false;
                                            strError = string.Format(LocalString.DllLocalization.Sharing_doc_with_domains_prohibited_statement, strDomains);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (blnIsGroupSharingAllowed)
                    {
                        // A group without a KeyGXK cannot be updated. This is logged through the
                        // exception logger with no exception object.
                        if (string.IsNullOrEmpty(objGroup.KeyGXK))
                        {
                            blnIsGroupSharingAllowed = false;
                            strError = LocalString.DllLocalization.Unable_to_update_Workspace;
                            KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "In the fnEditGroup the KeyGXK is not present for the workspace:" + objGroup.Name + " with id:" + objGroup.Id, "");
                        }
                    }
                    if (blnIsGroupSharingAllowed)
                    {
                        // Groups whose name equals this fixed value (in any case) are refused with
                        // Cannot_edit_group_with_this_name.
                        if (!objGroup.Name.Equals("084c762f9bd04bc68ce56b2d344d2a99", StringComparison.OrdinalIgnoreCase))
                        {
                            // When the domain has no settings, the method returns
                            // Failed_to_edit_group plus the settings message and the domain id.
                            if (SettingContext.fnIsSettingAvailable(strDomainId, intIdentityType))
                            {
                                // GxkInfos is base64 of compressed UTF-8 JSON: an array of objects
                                // with FileId and GxkInfo. It is decoded here into
                                // FileVsGxkInfoDict.
                                string strJsonGxkInfo = objRecievedData.GxkInfos;
                                if (!string.IsNullOrEmpty(strJsonGxkInfo))
                                {
                                    Byte[] bytArray = Convert.FromBase64String(strJsonGxkInfo);
                                    string strFileGxkInfoVsArray = Encoding.UTF8.GetString(CollabConstants.fnDecompress(bytArray));
                                    JArray jFileVsGxkArray = JArray.Parse(strFileGxkInfoVsArray);

                                    if (jFileVsGxkArray != null)
                                    {
                                        for (int intFileCounter = 0; intFileCounter < jFileVsGxkArray.Count; intFileCounter++)
                                        {
                                            var objFileVsGxk = (JObject)jFileVsGxkArray[intFileCounter];
                                            // Dictionary.Add throws on a repeated FileId, and that
                                            // exception ends in the generic failure from the catch
                                            // block.
                                            FileVsGxkInfoDict.Add((string)objFileVsGxk["FileId"], (string)objFileVsGxk["GxkInfo"]);
                                        }
                                    }

                                }

                                // The flag is true when required details are missing. Corporate
                                // callers need only a domain id; other callers also need an
                                // identity. The database work runs only when the flag is false.
                                bool blnValidUserDetails = true;
                                if (intIdentityType == (int)IdentityType.CorporateIdentity)
                                {
                                    blnValidUserDetails = string.IsNullOrEmpty(strDomainId);
                                }
                                else
                                {
                                    blnValidUserDetails = string.IsNullOrEmpty(strDomainId) || string.IsNullOrEmpty(strIdentity);
                                }
                                if (!blnValidUserDetails)
                                {
                                    string strCollectionName = string.Empty;
                                    // Individual identities share "individual_users_db". Cloud and
                                    // corporate identities use the domain id with dots replaced,
                                    // so "example.com" becomes "example_com". Any other type
                                    // leaves the name empty.
                                    if (intIdentityType == (int)IdentityType.IndividualIdentity)
                                        strCollectionName = "individual_users_db";
                                    else if (intIdentityType == (int)IdentityType.CloudIdentity || intIdentityType == (int)IdentityType.CorporateIdentity)
                                        strCollectionName = strDomainId.Replace('.', '_');

                                    // A new client is built on each call from the settings that
                                    // CollabConstants returns for this database name. The same
                                    // settings are reused later for the audit entry.
                                    MongoClientSettings DatabaseClientSettings = CollabConstants.fnGetClientSettings(strCollectionName);
                                    IMongoClient _client = new MongoClient(DatabaseClientSettings);
                                    IMongoDatabase DataBase_Name = _client.GetDatabase(strCollectionName);
                                    IMongoCollection<GroupDoc> collection = DataBase_Name.GetCollection<GroupDoc>("Groups");

                                    // The duplicate-name check is case-insensitive and limited to
                                    // the same owner (trimmed). It ignores this group and deleted
                                    // groups. Renaming to "Sales" fails if the same owner already
                                    // has a live "sales" group with another id.
                                    bool blnGroupWithSameNameAlreadyExist = collection.AsQueryable().Where(g => g.Name.ToLower() == objGroup.Name.ToLower() && g.Id != strGrpId && g.Status != (int)GroupStatus.Deleted && g.Owner.ToLower() == objGroup.Owner.Trim().ToLower()).Count() > 0;

                                    if (!blnGroupWithSameNameAlreadyExist)
                                    {
                                        string newListAdded = "";
                                        string removedListAdded = "";
                                        // First throws when no group has this id, and the catch
                                        // block turns that into Failed_to_edit_group.
                                        GroupDoc objGroupDetails = collection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                        if (objGroupDetails != null)
                                        {
                                            // Stored members missing from the incoming list are
                                            // collected as removed, compared case-insensitively.
                                            for (int intMemberCounter = 0; intMemberCounter < objGroupDetails.MemberRights.Length; intMemberCounter++)
                                            {
                                                MemberRightDoc member = objGroupDetails.MemberRights[intMemberCounter];
                                                List<MemberRightDoc> objFoundMembers = objGroup.MemberRights.AsQueryable().Where(mem => mem.Identity.Equals(member.Identity, StringComparison.OrdinalIgnoreCase) == true).ToList();
                                                if (objFoundMembers == null || objFoundMembers.Count == 0)
                                                {
                                                    removedListAdded = removedListAdded + member.Identity + ",";
                                                }
                                            }

                                            // Incoming members missing from the stored list are
                                            // collected as new. For example, stored {a,b} and
                                            // incoming {b,c} give removed "a" and new "c".
                                            for (int intMemberCounter = 0; intMemberCounter < objGroup.MemberRights.Length; intMemberCounter++)
                                            {
                                                MemberRightDoc member = objGroup.MemberRights[intMemberCounter];
                                                List<MemberRightDoc> objFoundMembers = objGroupDetails.MemberRights.AsQueryable().Where(mem => mem.Identity.Equals(member.Identity, StringComparison.OrdinalIgnoreCase) == true).ToList();
                                                if (objFoundMembers == null || objFoundMembers.Count == 0)
                                                {
                                                    newListAdded = newListAdded + member.Identity + ",";
                                                }
                                            }

                                            // The cloud is contacted only when membership actually
                                            // changed; edits that only change names or attributes
                                            // skip it.
                                            if (!string.IsNullOrEmpty(newListAdded) || !string.IsNullOrEmpty(removedListAdded))
                                            {

                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + "Updating group on cloud, Group name: " + objGroup.Name, false, "");
                                                removedListAdded = removedListAdded.TrimEnd(',');
                                                newListAdded = newListAdded.TrimEnd(',');
                                                // The stored document is sent along with the
                                                // comma-joined lists. A false result blocks the
                                                // database update below and selects the
                                                // cloud-failure log in the else branch.
                                                blnIsGroupSharingAllowed = cloudContext.EditGroupCloud(objGroupDetails, newListAdded, removedListAdded);
                                                if (!blnIsGroupSharingAllowed)
                                                {
                                                    KHelper.fnCaptureInfoToLogs("Error: Failed to update group on cloud, Group name: " + objGroup.Name + ", Error : " + cloudContext.Error, false, "");
                                                }
                                            }
                                        }

                                        // Writes only when the stored group is Active; a group
                                        // that is Deleted or already Updating is rejected.
                                        if ((objGroupDetails.Status == (int)GroupStatus.Active) && blnIsGroupSharingAllowed)
                                        {

                                            // An empty incoming owner or KeyGXK falls back to the
                                            // stored value, so those fields are never cleared by
                                            // an edit.
                                            var owner_on_processing = !string.IsNullOrEmpty(objGroup.Owner) ? objGroup.Owner : objGroupDetails.Owner;
                                            var keyGXK_on_processing = !string.IsNullOrEmpty(objGroup.KeyGXK) ? objGroup.KeyGXK : objGroupDetails.KeyGXK;

                                            // Replaces the editable fields and all three
                                            // timestamps, and sets Status to Updating for the time
                                            // of the edit.
                                            var update = new UpdateDefinitionBuilder<GroupDoc>()
                                                .Set(group => group.Comment, objGroup.Comment)
                                                .Set(group => group.Name, objGroup.Name)
                                                .Set(group => group.Description, objGroup.Description)
                                                .Set(group => group.MemberRights, objGroup.MemberRights)
                                                .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                .Set(group => group.content_modified_date, DateTime.UtcNow)
                                                .Set(group => group.Owner, owner_on_processing)
                                                .Set(group => group.LastActivity, DateTime.UtcNow)
                                                .Set(group => group.KeyGXK, keyGXK_on_processing)
                                                .Set(group => group.valid_till, objGroup.valid_till)
                                                .Set(group => group.notification_attributes, objGroup.notification_attributes)
                                                .Set(group => group.email_attributes, objGroup.email_attributes)
                                                .Set(group => group.email_attributes, objGroup.email_attributes)
                                                .Set(group => group.Status, (int)GroupStatus.Updating)
                                                .Set(group => group.yoti_verification, objGroup.yoti_verification)
                                                .Set(group => group.allow_file_tagging, objGroup.allow_file_tagging)
                                                .Set(group => group.tags, objGroup.tags)
                                                .Set(group => group.classification, objGroup.classification);

                                            // The stored EncryptionKey is only replaced when the
                                            // caller sends a non-empty one. Otherwise the first
                                            // definition, which does not touch the key, is used.
                                            if (!string.IsNullOrEmpty(objGroup.EncryptionKey))
                                            {
                                                update = new UpdateDefinitionBuilder<GroupDoc>()
                                                .Set(group => group.Comment, objGroup.Comment)
                                                .Set(group => group.Name, objGroup.Name)
                                                .Set(group => group.Description, objGroup.Description)
                                                .Set(group => group.MemberRights, objGroup.MemberRights)
                                                .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                .Set(group => group.content_modified_date, DateTime.UtcNow)
                                                .Set(group => group.Owner, owner_on_processing)
                                                .Set(group => group.LastActivity, DateTime.UtcNow)
                                                .Set(group => group.KeyGXK, keyGXK_on_processing)
                                                .Set(group => group.valid_till, objGroup.valid_till)
                                                .Set(group => group.notification_attributes, objGroup.notification_attributes)
                                                .Set(group => group.email_attributes, objGroup.email_attributes)
                                                .Set(group => group.EncryptionKey, objGroup.EncryptionKey)
                                                .Set(group => group.Status, (int)GroupStatus.Updating)
                                                .Set(group => group.yoti_verification, objGroup.yoti_verification)
                                                .Set(group => group.allow_file_tagging, objGroup.allow_file_tagging)
                                                .Set(group => group.tags, objGroup.tags)
                                                .Set(group => group.classification, objGroup.classification);

                                            }

                                            // IsAcknowledged only reports that the server accepted
                                            // the write; it does not say whether a document
                                            // matched the id.
                                            var result = collection.UpdateOne(group => group.Id == strGrpId, update);
                                            if (result.IsAcknowledged)
                                            {
                                                var FileCollection = DataBase_Name.GetCollection<FileDoc>("Files");
                                                string strOldGroupPath = string.Empty;
                                                string strNewGroupPath = string.Empty;
                                                // The old path comes from the stored document and
                                                // the new path from the incoming one. Both sit under
                                                // root/domain/Collaboration, so a rename yields two
                                                // different paths.
                                                string strRootPath = CollabConstants.fnGetRootFolderPathFor(DataBase_Name.DatabaseNamespace.DatabaseName);
                                                strOldGroupPath = Path.Combine(strRootPath, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(objGroupDetails));
                                                strNewGroupPath = Path.Combine(strRootPath, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(objGroup));


                                                // Success is reported only when the folder for the
                                                // old group path exists on disk. Otherwise the edit
                                                // is reported as a failed rename, even though the
                                                // document was already updated.
                                                if (!string.IsNullOrEmpty(strOldGroupPath) && !string.IsNullOrEmpty(strNewGroupPath) && Directory.Exists(strOldGroupPath))
                                                {
                                                    blnIsGroupSharingAllowed = true;
                                                    strError = "";

                                                    if (blnIsGroupSharingAllowed)
                                                    {
                                                        // Sets status 1 before reloading, so the returned
                                                        // group and the audit entry show the post-edit
                                                        // state.
                                                        update = new UpdateDefinitionBuilder<GroupDoc>().Set(group => group.Status, 1);
                                                        collection.UpdateOne(group => group.Id == strGrpId, update);
                                                        var objResult = collection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                                        objReturn = new ReturnObject(true, null, objResult);

                                                        // The audit keeps the document before the edit and
                                                        // the reloaded document after it, with the caller as
                                                        // the actor.
                                                        AuditDoc objAudit = new AuditDoc()
                                                        {
                                                            Action = "edit_group",
                                                            ActionOn = DateTime.UtcNow,
                                                            NewDataJson = objResult.ToJson(),
                                                            OldDataJson = objGroupDetails.ToJson(),
                                                            ActionBy = strIdentity
                                                        };
                                                        if (intIdentityType == (int)IdentityType.CorporateIdentity)
                                                        {
                                                            // Corporate edits made without an identity are
                                                            // attributed to "corporate admin" in the audit.
                                                            if (string.IsNullOrEmpty(objAudit.ActionBy))
                                                            {
                                                                objAudit.ActionBy = "corporate admin";
                                                            }

                                                        }
                                                        // The audit entry goes into the same per-domain
                                                        // database, using the same client settings.
                                                        AuditContext.fnAddAuditEntryV2(objAudit, DataBase_Name.DatabaseNamespace.DatabaseName, DatabaseClientSettings);


                                                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "The group updated successfully, Group name: " + objGroup.Name, false, "");
                                                    }
                                                    else
                                                    {
                                                        objReturn = new ReturnObject(true, strError, null);
                                                    }
                                                }
                                                else
                                                {
                                                    // The database still holds the edited fields; only
                                                    // the status is reset below.
                                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.group_folder_not_found_Failed_to_rename, null);
                                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : The group folder was not found. Failed to rename. Group name: " + objGroup.Name, false, "");
                                                }
                                            }
                                            else
                                            {
                                                // The write was not acknowledged; the status reset
                                                // below still runs.
                                                objReturn = new ReturnObject(false, LocalString.DllLocalization.operation_failed_please_try_again_later, null);
                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : The operation was not acknowledged", false, "");
                                            }

                                            //In case of folder rename not happening... still need to change the status to active again
                                            update = new UpdateDefinitionBuilder<GroupDoc>().Set(group => group.Status, 1);
                                            // This reset runs after every path that attempted the
                                            // write, whether it succeeded or failed, so a group is
                                            // not left in Updating.
                                            collection.UpdateOne(group => group.Id == strGrpId, update);

                                        }
                                        else
                                        {
                                            // Both cases return the same message. The log tells
                                            // apart a group that was not Active from a failed
                                            // cloud update.
                                            if (blnIsGroupSharingAllowed)
                                            {
                                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_group, null);
                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Group is either deleted or updating, Group Name : " + objGroup.Name, false, "");
                                            }
                                            else
                                            {
                                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_group, null);
                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Failed to update group on cloud. Error :" + cloudContext.Error + ", Group Name : " + objGroup.Name, false, "");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The owner's identity is appended directly to the
                                        // localized duplicate message.
                                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Group_already_exists + objGroup.Owner, null);
                                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Group with same name already exists, Group : " + objGroup.Name + " for " + objGroup.Owner, false, "");
                                    }
                                }
                                else
                                {
                                    // Names each empty input for the log; the caller only receives
                                    // the generic Failed_to_edit_group message.
                                    string strNullErrorMsg = "";
                                    if(string.IsNullOrEmpty(strGrpId))
                                    {
                                        strNullErrorMsg += "Group ID is empty;";
                                    }
                                    if(string.IsNullOrEmpty(strDomainId))
                                    {
                                        strNullErrorMsg += "Domain name is empty;";
                                    }
                                    if(string.IsNullOrEmpty(strIdentity))
                                    {
                                        strNullErrorMsg += "Identity is empty;";
                                    }
                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, null);
                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : "+ strNullErrorMsg, false, "");
                                }


                            }
                            else
                            {
                                // The settings message follows the generic one with no separator,
                                // and the domain id is added after a space.
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomainId, null);
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain " + strDomainId, false, "");
                            }
                        }
                        else
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Cannot_edit_group_with_this_name, null);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Cannot edit group with this name, Name : " + objGroup.Name, false, "");
                        }
                    }
                    else
                    {
                        // Returns the message from the first failed permission, whitelist or key
                        // check.
                        objReturn = new ReturnObject(false, strError, null);
                    }
                }
                else
                {
                    // The raw parameters are written to the log when the payload parsed to null.
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, null);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false, "");
                }
            }
            catch (Exception ex)
            {

                // Any exception, such as a bad base64 string, a malformed array, a duplicate
                // FileId or a missing group, becomes the generic failure and is logged in full.
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, "");
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");

            }

            // The result is serialized with Json.NET, so callers always get a JSON string rather
            // than an exception.
            return JsonConvert.SerializeObject(objReturn);
        }
    }
}
