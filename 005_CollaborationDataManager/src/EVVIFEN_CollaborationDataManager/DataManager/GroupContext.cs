/*
 * Applies an edited group, passed in as a JSON parameter string, to the group document stored in
 * MongoDB and returns the outcome as a serialized ReturnObject. fnEditGroupFromImport reads the
 * incoming group and optional flags. For identity types other than 2, it checks that the caller
 * may manage members and that every member's domain is on a whitelist. It then picks a database
 * from the identity type and compares the stored and incoming member lists, so that added and
 * removed identities can go to the cloud context. Finally it writes the new member rights and
 * keys, records an audit entry, and resets the group's Status to 1.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Text;
using MongoDB.Driver;
using KHelperFunctions;
using System.IO.Compression;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Reflection;

using System.Net.Mail;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace CollabService
{
    public partial class GroupContext
    {
        private string fnEditGroupFromImport(string parameters, MongoClientSettings setting = null)
        {
            // Stays null until a branch assigns it; whatever it holds at the end is serialized as
            // the method's JSON result.
            ReturnObject oReturn = null;
            try
            {
                // Newtonsoft returns a dynamic JObject here, so each later oParams.X access is
                // resolved at runtime, and a missing or mistyped property surfaces as an exception
                // or a null.
                dynamic oParams = JsonConvert.DeserializeObject(parameters);
                if (oParams != null)
                {
                    //Get Objects
                    GroupDoc oIncGroupDoc = oParams.Group.ToObject<GroupDoc>();

                    // GroupId, DomainId, Identity and IdentityType are required; a missing
                    // IdentityType cannot be converted to int and throws, which the outer catch
                    // turns into Failed_to_edit_group.
                    string strGrpId = oParams.GroupId;
                    string strDomainId = oParams.DomainId;
                    string strIdentity = oParams.Identity;
                    int iIdentityType = oParams.IdentityType;

                    // Each optional flag below keeps its default when the property is absent or
                    // cannot be converted, because the exception from the dynamic conversion is
                    // swallowed.
                    bool fUpdateCloud = true;
                    try
                    {
                        fUpdateCloud = oParams.UpdateCloud;
                    }
                    catch (Exception ex)
                    {
                    }

                    // An absent whitelist comes back as null, which String.IsNullOrEmpty treats
                    // the same as empty, so the configured access rights are used instead.
                    string strWhiteList = "";
                    try
                    {
                        strWhiteList = oParams.whitelist;
                    }
                    catch (Exception ex)
                    {
                    }

                    // When true, only the member rights and timestamps are written, and KeyGXK and
                    // EncryptionKey are left as stored.
                    bool fOnlyMemberUpdate = false;
                    try
                    {
                        fOnlyMemberUpdate = oParams.OnlyMemberUpdate;
                    }
                    catch (Exception ex)
                    {
                    }


                    // SpecifyKind only relabels the value as UTC and does not shift its ticks, so
                    // the sender must already supply a UTC time.
                    oIncGroupDoc.valid_till = DateTime.SpecifyKind(oIncGroupDoc.valid_till, DateTimeKind.Utc);

                    // Keyed by FileId; filled from the compressed GxkInfos parameter further down.
                    Dictionary<string, string> GxkInfos = new Dictionary<string, string>();

                    
                    // noError gates each later stage, and errMsg carries the localized reason that
                    // is returned when an early check fails.
                    bool noError = true;
                    string errMsg = "";

                    //Create cloud context
                    CloudContext oCC = new CloudContext();

                    #region Check Whitelist

                    // Identity type 2 skips both the edit-permission check and the domain
                    // whitelist check.
                    if (iIdentityType != 2)//Not for corporate admin
                    {
                        IdentityConfigurations oAccess = null;
                        // A whitelist passed in the parameters takes precedence over the one
                        // configured for the identity and domain, so no configuration lookup
                        // happens in that case.
                        if (String.IsNullOrEmpty(strWhiteList))
                        {
                            oAccess = oCC.GetConfiguredAccessRights(strIdentity, strDomainId);
                        }
                        else
                        {
                            oAccess = new IdentityConfigurations();
                            oAccess.strWhiteList=strWhiteList;
                        }

                        // A null configuration stops the edit before any permission or whitelist
                        // check runs.
                        if (oAccess == null)
                        {
                            noError = false;
                            errMsg = LocalString.DllLocalization.Failed_to_get_the_configuration_for_identity;
                        }
                        else
                        {
                            // CHeck whether group can be edited or not.
                            if (noError)
                            {
                                //  Only owner or a member who manages members can edit the group.
                                if (!strIdentity.Equals(oIncGroupDoc.Owner, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Edit rights are looked up in the incoming document's
                                    // MemberRights, not the stored one, and only the first
                                    // case-insensitive match for the caller is consulted.
                                    List<MemberRightDoc> oMembers = oIncGroupDoc.MemberRights.AsQueryable().Where(mem => mem.Identity.Equals(strIdentity, StringComparison.OrdinalIgnoreCase) == true).ToList();
                                    if ((oMembers != null) && oMembers.Count > 0)
                                    {
                                        if (!oMembers[0].ManageMembers)
                                        {
                                            noError = false;
                                            errMsg = LocalString.DllLocalization.Group_can_be_edited_by_its_owner_only;
                                        }

                                    }
                                    else
                                    {
                                        noError = false;
                                        errMsg = LocalString.DllLocalization.Group_can_be_edited_by_its_owner_only;
                                    }
                                }
                            }

                            //Check for whitelist
                            if (noError)
                            {
                                // An empty whitelist allows every domain, and the value "*" also
                                // allows every domain.
                                if (!String.IsNullOrEmpty(oAccess.strWhiteList))//Not for corporate admin
                                {
                                    if (!oAccess.strWhiteList.Equals("*"))
                                    {
                                        string strProhibitedDomains = "";
                                        // Entries are split on commas with no trimming, so a
                                        // whitelist such as "@a.com, @b.com" holds " @b.com" with
                                        // a leading space, which never matches.
                                        List<string> oWhitelist = new List<string>(oAccess.strWhiteList.Split(','));

                                        //Checking for each member if domain exists in whitelist
                                        for (int retCnt = 0; retCnt < oIncGroupDoc.MemberRights.Length; retCnt++)
                                        {
                                            string strAddedIdentity = oIncGroupDoc.MemberRights[retCnt].Identity;
                                            strAddedIdentity = strAddedIdentity.Substring(strAddedIdentity.LastIndexOf("@"));

                                            // noError is overwritten for each member, so the
                                            // verdict rests on whether strProhibitedDomains
                                            // collected anything after the loop.
                                            noError = oWhitelist.Contains(strAddedIdentity, StringComparer.OrdinalIgnoreCase);
                                            if(!noError)
                                            {
                                                strProhibitedDomains += strAddedIdentity + ",";
                                            }
                                        }
                                        // Every rejected domain is listed, for example
                                        // "@x.com,@y.com" when two members fall outside the
                                        // whitelist, with the trailing comma trimmed before
                                        // formatting.
                                        if (!string.IsNullOrEmpty(strProhibitedDomains))
                                        {
                                            strProhibitedDomains = strProhibitedDomains.TrimEnd(',');
                                            noError = false;
                                            errMsg = string.Format(LocalString.DllLocalization.Sharing_doc_with_domains_prohibited_statement, strProhibitedDomains);
                                        }
                                    }
                                }
                            }
                        }

                    }


                    #endregion

                    if (noError)
                    {
                        // The incoming document must carry a KeyGXK; without one the edit is
                        // refused and the group's name and id are written to the exception log.
                        if (string.IsNullOrEmpty(oIncGroupDoc.KeyGXK))
                        {
                            noError = false;
                            errMsg = LocalString.DllLocalization.Unable_to_update_Workspace;
                            KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), null, "In the fnEditGroup the KeyGXK is not present for the workspace:"+oIncGroupDoc.Name+" with id:"+oIncGroupDoc.Id, "");
                        }
                    }
                        if (noError)
                    {
                        // A group whose name equals this fixed value, compared case-insensitively,
                        // cannot be edited through this path.
                        if (!oIncGroupDoc.Name.Equals("084c762f9bd04bc68ce56b2d344d2a99", StringComparison.OrdinalIgnoreCase))
                        {
                            // Domain settings must exist for this domain and identity type;
                            // otherwise the edit fails with a message that names the domain.
                            if (SettingContext.fnIsSettingAvailable(strDomainId, iIdentityType))
                            {
                                string strGxkInfos = oParams.GxkInfos;
                                if(!string.IsNullOrEmpty(strGxkInfos))
                                {

                                    // GxkInfos arrives as Base64 text of compressed UTF-8 JSON,
                                    // which is decoded, decompressed and parsed as an array of
                                    // objects with FileId and GxkInfo properties.
                                    byte[] gxkInfoBytes = CollabConstants.fnDecompress(Convert.FromBase64String(strGxkInfos));
                                    string strGroup = Encoding.UTF8.GetString(gxkInfoBytes);
                                    JArray arrGxk = JArray.Parse(strGroup);

                                    if (arrGxk != null)
                                    {
            
                                        for (int cnt = 0; cnt < arrGxk.Count; cnt++)
                                        {
                                            JObject gxkInfo=(JObject)arrGxk[cnt];
                                            // Dictionary.Add throws on a repeated FileId, so a
                                            // duplicate in the array fails the whole edit through
                                            // the outer catch.
                                            GxkInfos.Add((string)gxkInfo["FileId"],(string)gxkInfo["GxkInfo"]);
                                        }
                                    }


                                }
                                
                                bool fIsDBNameAvailable = true;
                                // Type 2 needs only a domain to locate its database, while the
                                // other types need both a domain and an identity.
                                if (iIdentityType == 2)//Corporate
                                {
                                    fIsDBNameAvailable = !string.IsNullOrEmpty(strDomainId);
                                }
                                else
                                {
                                    fIsDBNameAvailable = !string.IsNullOrEmpty(strDomainId) && !string.IsNullOrEmpty(strIdentity);
                                }

                                if (fIsDBNameAvailable)
                                {
                                    //Connect to mongodb
                                    string strDBName = string.Empty;
                                    // Type 1 shares one fixed database. Types 0 and 2 use the
                                    // domain with dots replaced, for example "corp.example.com"
                                    // becomes "corp_example_com". Any other type leaves the name
                                    // empty.
                                    if (iIdentityType == 1)
                                        strDBName = "individual_users_db";
                                    else if (iIdentityType == 0 || iIdentityType == 2)
                                        strDBName = strDomainId.Replace('.', '_');

                                    // Caller-supplied client settings are reused as given, and the
                                    // same settings object is passed on to the audit write.
                                    if (setting == null)
                                    {
                                        setting = CollabConstants.fnGetClientSettings(strDBName);
                                    }

                                    var client = new MongoClient(setting);

                                    var oDB = client.GetDatabase(strDBName);
                                    var oMyCollection = oDB.GetCollection<GroupDoc>("Groups");

                                    // Held at false, so the member diff and update below always
                                    // run once the database is chosen.
                                    bool fIsGroupUpdating = false;

                                    if (!fIsGroupUpdating)
                                    {
                                        string strAddedDomainNames = "";
                                        string strRemovedDomainNames = "";
                                        // First throws when no group has this id, which ends in
                                        // the outer catch with Failed_to_edit_group rather than
                                        // reaching the null check.
                                        GroupDoc oGroupDB = oMyCollection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                        if (oGroupDB != null)
                                        {
                                            // Removed identities are those in the stored group
                                            // that have no case-insensitive match in the incoming
                                            // list.
                                            for (int cnt = 0; cnt < oGroupDB.MemberRights.Length; cnt++)
                                            {
                                                MemberRightDoc oMemberRight = oGroupDB.MemberRights[cnt];

                                                List<MemberRightDoc> oMembers = oIncGroupDoc.MemberRights.AsQueryable().Where(mem => mem.Identity.Equals(oMemberRight.Identity, StringComparison.OrdinalIgnoreCase) == true).ToList();
                                                if ((oMembers == null) || (oMembers).Count == 0)
                                                {
                                                    strRemovedDomainNames += oMemberRight.Identity + ",";
                                                }
                                            }


                                            // Added identities are the reverse. For example,
                                            // stored {a, b} and incoming {b, c} give added "c" and
                                            // removed "a".
                                            for (int cnt = 0; cnt < oIncGroupDoc.MemberRights.Length; cnt++)
                                            {
                                                MemberRightDoc oMemberRight = oIncGroupDoc.MemberRights[cnt];

                                                List<MemberRightDoc> oMembers = oGroupDB.MemberRights.AsQueryable().Where(mem => mem.Identity.Equals(oMemberRight.Identity, StringComparison.OrdinalIgnoreCase) == true).ToList();
                                                if ((oMembers == null) || (oMembers).Count == 0)
                                                {
                                                    strAddedDomainNames += oMemberRight.Identity + ",";
                                                }
                                            }

                                            // The cloud is contacted only when membership actually
                                            // changed; with no change, noError stays as it was and
                                            // the local update goes ahead.
                                            if (!string.IsNullOrEmpty(strAddedDomainNames) || !string.IsNullOrEmpty(strRemovedDomainNames))
                                            {
                                                strAddedDomainNames = strAddedDomainNames.TrimEnd(',');
                                                strRemovedDomainNames = strRemovedDomainNames.TrimEnd(',');
                                                //Call cloud server for edit op
                                                if (fUpdateCloud)
                                                {
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + "Updating group on cloud, Group name: " + oIncGroupDoc.Name, false);
                                                    // Passes the stored group, not the incoming one,
                                                    // along with the comma-joined added and removed
                                                    // identities; a false result blocks the local update
                                                    // and logs oCC.Error.
                                                    noError = oCC.EditGroupCloud(oGroupDB, strAddedDomainNames, strRemovedDomainNames);
                                                }
                                                else
                                                {
                                                    // With UpdateCloud false, the membership change is
                                                    // treated as successful without any cloud call.
                                                    noError = true;
                                                }
                                                if (!noError)
                                                {
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Error: Failed to update group on cloud, Group name: " + oIncGroupDoc.Name + ", Error : " + oCC.Error, false);
                                                }
                                            }
                                        }
                                        // Only a group whose stored Status is 1 is updated; any
                                        // other status, or a cloud failure, leads to the
                                        // Failed_to_update_group branch.
                                        if (oGroupDB.Status == 1 && noError)
                                        {
                                            // Owner is computed but not included in any of the
                                            // update definitions below.
                                            string Owner = string.IsNullOrEmpty(oIncGroupDoc.Owner) ? oGroupDB.Owner : oIncGroupDoc.Owner;
                                            string KeyGXK = string.IsNullOrEmpty(oIncGroupDoc.KeyGXK) ? oGroupDB.KeyGXK : oIncGroupDoc.KeyGXK;
                                            var update = new UpdateDefinitionBuilder<GroupDoc>();                                        
                                            UpdateDefinition<GroupDoc> oGroupUpdateDef = null;
                                            // All three variants replace MemberRights wholesale
                                            // with the incoming array and stamp ModifiedOn,
                                            // content_modified_date and LastActivity with the
                                            // current UTC time.
                                            if (fOnlyMemberUpdate)
                                            {
                                                oGroupUpdateDef = update.Set(group => group.MemberRights, oIncGroupDoc.MemberRights)
                                                .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                    .Set(group => group.content_modified_date, DateTime.UtcNow)
                                                    .Set(group => group.LastActivity, DateTime.UtcNow);
                                            }
                                            else
                                            {
                                                // EncryptionKey is written only when the incoming
                                                // one is non-empty, so an empty value leaves the
                                                // stored key in place.
                                                if (!string.IsNullOrEmpty(oIncGroupDoc.EncryptionKey))
                                                {
                                                    oGroupUpdateDef = update.Set(group => group.MemberRights, oIncGroupDoc.MemberRights)
                                                    .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                        .Set(group => group.content_modified_date, DateTime.UtcNow)
                                                        .Set(group => group.LastActivity, DateTime.UtcNow)
                                                        .Set(group => group.KeyGXK, KeyGXK)
                                                        .Set(group => group.EncryptionKey, oIncGroupDoc.EncryptionKey);
                                                }
                                                else
                                                {
                                                    oGroupUpdateDef = update.Set(group => group.MemberRights, oIncGroupDoc.MemberRights)
                                                    .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                        .Set(group => group.content_modified_date, DateTime.UtcNow)
                                                        .Set(group => group.LastActivity, DateTime.UtcNow)
                                                        .Set(group => group.KeyGXK, KeyGXK);
                                                }
                                            }
                                            // Filters on the id from the parameters, not on
                                            // oIncGroupDoc.Id, so the stored document that was
                                            // diffed above is the one changed.
                                            var updateResult = oMyCollection.UpdateOne(group => group.Id == strGrpId, oGroupUpdateDef);
                                            // IsAcknowledged only confirms that the server
                                            // accepted the write, not that a document matched the
                                            // filter.
                                            if (updateResult.IsAcknowledged)
                                            {
                                                //below goes for the file
                                                var oFilesCollection = oDB.GetCollection<FileDoc>("Files");

                                                string strPath = string.Empty;
                                                string strNewPath = string.Empty;
                                                // The root folder is resolved from the database
                                                // name, and both the old and new folder paths are
                                                // built from the stored and incoming groups under
                                                // <root>/<domain>/Collaboration.
                                                string strBasePathTemp = CollabConstants.fnGetRootFolderPathFor(oDB.DatabaseNamespace.DatabaseName);
                                                strPath = Path.Combine(strBasePathTemp, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(oGroupDB));
                                                strNewPath = Path.Combine(strBasePathTemp, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(oIncGroupDoc));
                                                // Success requires the group's existing folder on
                                                // disk. If it is missing, a failure is returned even
                                                // though the database update above has already been
                                                // written.
                                                if (!string.IsNullOrEmpty(strPath) && !string.IsNullOrEmpty(strNewPath) && Directory.Exists(strPath))
                                                {
                                                    // Set to true, so the success branch below is the
                                                    // one that runs.
                                                    bool dirRename = true;
                                                    errMsg = "";
                                                    if (dirRename)
                                                    {
                                                        // Writes Status 1 before the group is re-read, so
                                                        // the returned document and the audit's new data
                                                        // show the settled state.
                                                        var stateUpdate = new UpdateDefinitionBuilder<GroupDoc>()
                                                            .Set(group => group.Status, 1);
                                                        oMyCollection.UpdateOne(group => group.Id == strGrpId, stateUpdate);

                                                        // Re-reads the group after both writes so the result
                                                        // carries what is actually stored, including
                                                        // server-side values.
                                                        var oGroup = oMyCollection.AsQueryable().Where(grp => grp.Id == strGrpId).First();

                                                        oReturn = new ReturnObject(true, null, oGroup);

                                                        // The audit entry keeps full JSON snapshots of the
                                                        // group before the edit (oGroupDB) and after it
                                                        // (oGroup).
                                                        AuditDoc oAudit = new AuditDoc() { Action = "edit_group", ActionOn = DateTime.UtcNow, NewDataJson = oGroup.ToJson(), OldDataJson = oGroupDB.ToJson(), ActionBy = strIdentity };

                                                        //additional check to make sure that corporate admin's change is getting recorded in audit trail
                                                        if (iIdentityType == 2)
                                                        {
                                                            // Type 2 callers may send no identity, so the audit
                                                            // falls back to a fixed label rather than recording
                                                            // an empty actor.
                                                            if (string.IsNullOrEmpty(oAudit.ActionBy))
                                                            {
                                                                oAudit.ActionBy = "corporate admin";
                                                            }
                                                        }

                                                        // Uses the same database name and client settings as
                                                        // the group update, so the audit lands beside the
                                                        // Groups collection.
                                                        AuditContext.fnAddAuditEntryV2(oAudit, oDB.DatabaseNamespace.DatabaseName, setting);

                                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "The group updated successfully, Group name: " + oIncGroupDoc.Name);
                                                    }
                                                    else
                                                    {
                                                        oReturn = new ReturnObject(true, errMsg, null);
                                                    }
                                                }
                                                else
                                                {
                                                    // The folder check failed, so the caller gets a
                                                    // folder-not-found error while the member and key
                                                    // changes stay stored.
                                                    oReturn = new ReturnObject(false, LocalString.DllLocalization.group_folder_not_found_Failed_to_rename, null);
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : The group folder was not found. Failed to rename. Group name: " + oIncGroupDoc.Name);
                                                }
                                            }
                                            else
                                            {
                                                // An unacknowledged write returns a generic
                                                // try-again message and logs the reason.
                                                oReturn = new ReturnObject(false, LocalString.DllLocalization.operation_failed_please_try_again_later, null);
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : The operation was not acknowledged");
                                            }
                                            // Status is set back to 1 on every path through this
                                            // branch, whether or not the update and folder check
                                            // succeeded.
                                            var stateReset = new UpdateDefinitionBuilder<GroupDoc>()
                                            .Set(group => group.Status, 1);
                                            oMyCollection.UpdateOne(group => group.Id == strGrpId, stateReset);
                                        }
                                        else
                                        {
                                            // noError separates a group in a status other than 1
                                            // from a failed cloud update, so the log shows which
                                            // one applied; both return the same message to the
                                            // caller.
                                            if (noError)
                                            {
                                                oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_group, null);
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : Group is either deleted or updating, Group Name : " + oIncGroupDoc.Name);
                                            }
                                            else
                                            {
                                                oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_group, null);
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : Failed to update group on cloud. Error :"+ oCC.Error+", Group Name : " + oIncGroupDoc.Name);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Logs the group name and owner along with the error.
                                        oReturn = new ReturnObject(false, LocalString.DllLocalization.Group_already_exists + oIncGroupDoc.Owner, null);
                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : Group with same name already exists, Group : " + oIncGroupDoc.Name + " for " + oIncGroupDoc.Owner);
                                    }
                                }
                                else
                                {
                                    // The log lists every empty field among group id, domain and
                                    // identity, for example "Domain name is empty;Identity is
                                    // empty;", while the caller gets only the generic edit
                                    // failure.
                                    string strError = "";
                                    if (string.IsNullOrEmpty(strGrpId)) strError += "Group ID is empty;";
                                    if (string.IsNullOrEmpty(strDomainId)) strError += "Domain name is empty;";
                                    if (string.IsNullOrEmpty(strIdentity)) strError += "Identity is empty;";
                                    oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, null);
                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : " + strError);
                                }
                            }
                            else
                            {
                                // The missing-settings message is appended to the generic failure
                                // text, followed by the domain id.
                                oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomainId, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : Settings not available for this domain " + strDomainId);
                            }
                        }
                        else
                        {
                            // The reserved group name was used, so the request is refused and the
                            // name is logged.
                            oReturn = new ReturnObject(false, LocalString.DllLocalization.Cannot_edit_group_with_this_name, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Error : Cannot edit group with this name, Name : " + oIncGroupDoc.Name);
                        }
                    }
                    else
                    {
                        // An early check failed, such as configuration lookup, edit rights,
                        // whitelist or missing KeyGXK, and errMsg holds the localized reason.
                        oReturn = new ReturnObject(false, errMsg, null);
                    }
                }
                else
                {
                    // Deserialization gave null, for example for the input "null", and the raw
                    // parameter string is written to the log.
                    oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + (MethodBase.GetCurrentMethod().ToString()) + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters);
                }
            }
            catch (Exception ee)
            {
                // Any exception, including those from the dynamic parameter reads, Base64 and JSON
                // decoding, First or the MongoDB calls, becomes a generic failure with an
                // empty-string data field.
                oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_edit_group, "");
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ee, "", "");
            }
            // The result is always returned as a JSON string, so the caller gets the success flag,
            // message and data in serialized form.
            string toReturn = JsonConvert.SerializeObject(oReturn);
            return toReturn;
        }
    }
}
