/*
 * Deletes one or more groups named in a JSON parameter string. It is a soft delete: files and
 * folders are renamed on disk, and records are marked deleted rather than removed. The identity's
 * access rights and the domain settings are checked before any group is touched. The database is
 * chosen from the identity type. Each group then passes owner, name and status checks, and its
 * files, its folders (deepest first) and finally its group folder are renamed. After that the
 * group is marked with status 2, audited and reindexed. Every outcome is returned as a
 * JSON-serialized ReturnObject.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using MongoDB.Driver;
using MongoDB.Bson;
using KHelperFunctions;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// Expects JSON with GroupId (comma-separated ids), DomainId, Identity and IdentityType,
        /// and always returns a serialized ReturnObject. Groups are processed one by one, so a
        /// group handled earlier in the loop stays deleted even when a later one fails.
        /// </summary>
        private string fnDeleteGroup(string parameters)
        {
            ReturnObject oReturn;
            try
            {
                // Malformed JSON throws and is handled by the outer catch. JSON that deserializes
                // to null, such as the literal null, takes the parse-failure branch at the end
                // instead.
                dynamic oParam = JsonConvert.DeserializeObject(parameters);
                if (oParam != null)
                {
                    string strGroupId, strDomainName, strIdentity;
                    int iIdentityType;
                    strGroupId = oParam.GroupId;
                    strDomainName = oParam.DomainId;
                    strIdentity = oParam.Identity;
                    // The value comes through a dynamic conversion, so a missing or non-numeric
                    // IdentityType throws here and falls to the outer catch with the generic
                    // failure message.
                    iIdentityType = oParam.IdentityType;
                    bool bSuccess = true;
                    // Holds the last failure text, used for both the rights check and later
                    // per-file and per-folder errors. It is not reset between groups.
                    string strmessage = "";

                    CloudContext cloudContext = new CloudContext();
                    // Access rights are checked before the empty-parameter check further down, so
                    // an empty identity or domain is first passed to this lookup.
                    IdentityConfigurations oIdConfig = cloudContext.GetConfiguredAccessRights(strIdentity, strDomainName);
                    if (oIdConfig == null)
                    {
                        bSuccess = false;
                        strmessage = "Failed to get the configuration for identity, please try again later.";
                    }
                    else
                    {
                        if (bSuccess)
                        {
                            // The identity's configuration must explicitly allow group deletion;
                            // otherwise the whole call fails with a message naming the identity.
                            if (!oIdConfig.bAllowGroupDelete)
                            {
                                bSuccess = false;
                                strmessage = "Deleting group is disabled for the identity " + strIdentity;
                            }
                        }
                    }

                    if (bSuccess)
                    {

                        // Deletion also needs domain settings for this identity type; without them
                        // the call fails and names the domain in the result.
                        if (SettingContext.fnIsSettingAvailable(strDomainName, iIdentityType))
                        {
                            // All three strings must be non-empty before the group id list is
                            // split and any database is opened.
                            bool bProceed = !(string.IsNullOrEmpty(strGroupId) || string.IsNullOrEmpty(strDomainName) || string.IsNullOrEmpty(strIdentity));
                            if (bProceed)
                            {
                                // Empty entries are dropped but values are not trimmed. For
                                // example, "a,,b," gives ["a","b"], ",," gives an empty list and
                                // the "no group id" failure, and "a, b" gives "a" and " b".
                                List<string> lsGroups = strGroupId.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                if (lsGroups.Count > 0)
                                {
                                    // Maps each failed group id to its reason. Add throws on a
                                    // repeated key, so an id listed twice that fails twice ends in
                                    // the outer catch. The reasons are only logged and never
                                    // returned.
                                    Dictionary<string, string> dicFailedGroup = new Dictionary<string, string>();
                                    string strDBName = string.Empty;
                                    // Type 1 uses one shared database. Types 0 and 2 use the
                                    // domain name with dots turned into underscores, so
                                    // "example.com" becomes "example_com". Any other type leaves
                                    // the name empty.
                                    if (iIdentityType == 1)
                                        strDBName = "individual_users_db";
                                    else if (iIdentityType == 0 || iIdentityType == 2)
                                        strDBName = strDomainName.Replace('.', '_');
                                    MongoClientSettings clientSettings = CollabConstants.fnGetClientSettings(strDBName);
                                    IMongoDatabase oMongoDatabase = new MongoClient(clientSettings).GetDatabase(strDBName);
                                    IMongoCollection<GroupDoc> grpCollection = oMongoDatabase.GetCollection<GroupDoc>("Groups");
                                    foreach (var strGrpId in lsGroups)
                                    {
                                        // Reset for each group so a file or folder failure in one
                                        // group does not block the next. The message text from an
                                        // earlier group is not reset.
                                        bProceed = true;
                                        // First throws when no group has this id. The outer catch
                                        // then fails the whole call, and ids after this one are
                                        // not processed.
                                        GroupDoc groupDoc = grpCollection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                        // Only the owner may delete, compared case-insensitively;
                                        // a group with a null owner would throw here and reach the
                                        // outer catch.
                                        if (groupDoc.Owner.Equals(strIdentity, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // A group carrying this reserved name is never deleted
                                            // and is recorded as failed.
                                            if (!groupDoc.Name.Equals("084c762f9bd04bc68ce56b2d344d2a99", StringComparison.OrdinalIgnoreCase))
                                            {
                                                //Change the status of group level folders to deleted
                                                //Change the status of file index to deleted
                                                if (groupDoc.Status == 1)
                                                {
                                                    // Status 1 is the only state in which the group is
                                                    // deleted; any other status is recorded as "deleted
                                                    // or updating" in the log.
                                                    var collFiles = oMongoDatabase.GetCollection<FileDoc>("Files");
                                                    // Loads every file and folder record of the group at
                                                    // once; entries ending in a backslash are folders,
                                                    // all others are files.
                                                    List<FileDoc> lstFiles = collFiles.AsQueryable().Where(file => file.GroupId == strGrpId).ToList();
                                                    List<FileDoc> foldersLst = new List<FileDoc>();
                                                    //delete all files
                                                    for (int i = 0; i < lstFiles.Count; i++)
                                                    {
                                                        FileDoc fd = lstFiles[i];
                                                        // Plain files not already at status 4 are handled
                                                        // now. Folders are collected for a second pass so
                                                        // files are renamed before their containing folders
                                                        // move.
                                                        if (!fd.FullPath.EndsWith("\\") && fd.CurrentStatus != 4)
                                                        {
                                                            // Drops the leading separator and converts to the
                                                            // platform separator. For example, "\docs\a.txt"
                                                            // becomes "docs\a.txt" on Windows and "docs/a.txt"
                                                            // elsewhere, relative to the base path below.
                                                            string strFileName = fd.FullPath.Substring(1, fd.FullPath.Length - 1).Replace('\\', Path.DirectorySeparatorChar);
                                                            string strRootFolder = CollabConstants.fnGetRootFolderPathFor(oMongoDatabase.DatabaseNamespace.DatabaseName);
                                                            string strFilePath = string.Empty;
                                                            // The disk base depends on the group name: the
                                                            // reserved name maps under IndividualFiles, and any
                                                            // other group under Collaboration plus the group's
                                                            // physical folder path.
                                                            if (groupDoc.Name == "084c762f9bd04bc68ce56b2d344d2a99")
                                                                strFilePath = Path.Combine(strRootFolder, strDomainName, "IndividualFiles", strFileName);
                                                            else
                                                                strFilePath = Path.Combine(strRootFolder, strDomainName, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(groupDoc), strFileName);
                                                            // A file missing on disk is skipped without updating
                                                            // its record, so its status stays as it was and it
                                                            // is not counted as a failure.
                                                            if (File.Exists(strFilePath))
                                                            {
                                                                // Soft delete: the file stays on disk with the
                                                                // record id appended, so "a.txt" with id "abc"
                                                                // becomes "a.txt_abc" and cannot clash with a new
                                                                // file of the same name.
                                                                string strRenameFile = strFilePath + "_" + fd.Id;
                                                                try
                                                                {
                                                                    // The file is moved before the record is updated, so
                                                                    // an unacknowledged update leaves a renamed file
                                                                    // whose record still shows the old status.
                                                                    File.Move(strFilePath, strRenameFile);
                                                                    var update = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, 4)
                                                                    .Set(file => file.ModifiedOn, DateTime.UtcNow);
                                                                    // Status 4 marks the record as deleted, and later
                                                                    // passes skip any entry already at 4.
                                                                    var res = collFiles.UpdateOne(file => file.Id == fd.Id, update);
                                                                    if (!res.IsAcknowledged)
                                                                    {
                                                                        // The loop keeps going after a failure; only the
                                                                        // flag is cleared, and it blocks the folder and
                                                                        // group steps for this group.
                                                                        bProceed = false;
                                                                        strmessage = "Failed to delete file record.";
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    bProceed = false;
                                                                    strmessage = ex.Message;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Only folders not already at status 4 are kept for
                                                            // the folder pass.
                                                            if (fd.FullPath.EndsWith("\\") && fd.CurrentStatus != 4)
                                                            {
                                                                foldersLst.Add(fd);
                                                            }
                                                        }
                                                    }
                                                    //delete all folders
                                                    if (bProceed)
                                                    {
                                                        // Longest path first means children are renamed
                                                        // before parents. If a parent moved first, its
                                                        // children's paths would no longer exist, and the
                                                        // existence check below would silently skip them.
                                                        List<FileDoc> finalFolders = foldersLst.OrderByDescending(folder => folder.FullPath.Length).ToList();
                                                        for (int i = 0; i < finalFolders.Count; i++)
                                                        {
                                                            FileDoc fd = finalFolders[i];
                                                            if (fd.FullPath.EndsWith("\\") && fd.CurrentStatus != 4)
                                                            {
                                                                // Drops both the leading and trailing separator. For
                                                                // example, "\docs\sub\" becomes "docs\sub" before
                                                                // the platform separator is applied.
                                                                string strFolderName = fd.FullPath.Substring(1, fd.FullPath.Length - 2).Replace('\\', Path.DirectorySeparatorChar);
                                                                string strRootFolder = CollabConstants.fnGetRootFolderPathFor(oMongoDatabase.DatabaseNamespace.DatabaseName);
                                                                string strFolderPath = string.Empty;
                                                                if (groupDoc.Name == "084c762f9bd04bc68ce56b2d344d2a99")
                                                                    strFolderPath = Path.Combine(strRootFolder, strDomainName, "IndividualFiles", strFolderName);
                                                                else
                                                                    strFolderPath = Path.Combine(strRootFolder, strDomainName, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(groupDoc), strFolderName);
                                                                // As with files, a folder missing on disk is
                                                                // skipped, with no record update and no failure.
                                                                if (Directory.Exists(strFolderPath))
                                                                {
                                                                    // The folder keeps its place with the record id
                                                                    // appended. For example, "...\sub" with id "f1"
                                                                    // becomes "...\sub_f1".
                                                                    string strRenameFile = strFolderPath.TrimEnd('\\') + "_" + fd.Id;
                                                                    try
                                                                    {
                                                                        // Directory.Move also carries the contents already
                                                                        // renamed in the file pass.
                                                                        Directory.Move(strFolderPath, strRenameFile);
                                                                        var update = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, 4)
                                                                        .Set(file => file.ModifiedOn, DateTime.UtcNow);
                                                                        var res = collFiles.UpdateOne(file => file.Id == fd.Id, update);
                                                                        if (!res.IsAcknowledged)
                                                                        {
                                                                            bProceed = false;
                                                                            strmessage = "Failed to delete file record.";
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        bProceed = false;
                                                                        strmessage = ex.Message;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // The group folder and group record are only touched
                                                        // when every file and folder step for this group
                                                        // succeeded.
                                                        if (bProceed)
                                                        {
                                                            string strGroupFolderPath = string.Empty;
                                                            //delete group based folder
                                                            string strRootFolder = CollabConstants.fnGetRootFolderPathFor(oMongoDatabase.DatabaseNamespace.DatabaseName);
                                                            // The group folder always lies under Collaboration
                                                            // using the group's physical folder path.
                                                            strGroupFolderPath = Path.Combine(strRootFolder, strDomainName, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(groupDoc));

                                                            // When the group folder is not on disk, nothing more
                                                            // happens: the group keeps its status, gets no audit
                                                            // entry, and is not added to the failures. It
                                                            // therefore counts as a success.
                                                            if (!string.IsNullOrEmpty(strGroupFolderPath) && Directory.Exists(strGroupFolderPath))
                                                            {
                                                                // Renamed with the group id appended, in the same
                                                                // way as files and folders.
                                                                string strRenameFile = strGroupFolderPath.TrimEnd('\\') + "_" + strGrpId;
                                                                try
                                                                {
                                                                    Directory.Move(strGroupFolderPath, strRenameFile);
                                                                    // Status 2 marks the group as deleted; the modified
                                                                    // and last-activity times are set to now in UTC.
                                                                    var updateGroup = Builders<GroupDoc>.Update
                                                                    .Set(group => group.Status, 2)
                                                                    .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                                    .Set(group => group.LastActivity, DateTime.UtcNow);
                                                                    var resd = grpCollection.UpdateOne(group => group.Id == strGrpId, updateGroup);

                                                                    if (resd.IsAcknowledged)
                                                                    {
                                                                        // The group is read again after the update so the
                                                                        // audit entry holds both the old and the new state
                                                                        // of the record.
                                                                        GroupDoc updatedGroupDoc = grpCollection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                                                        AuditDoc auditDoc = new AuditDoc()
                                                                        {
                                                                            Action = "delete_group",
                                                                            ActionOn = DateTime.UtcNow,
                                                                            NewDataJson = updatedGroupDoc.ToJson(),
                                                                            OldDataJson = groupDoc.ToJson(),
                                                                            ActionBy = strIdentity
                                                                        };
                                                                        // The audit entry goes to the same database and uses
                                                                        // the same client settings as the group.
                                                                        AuditContext.fnAddAuditEntryV2(auditDoc, oMongoDatabase.DatabaseNamespace.DatabaseName, clientSettings);
                                                                        // The top-level folder index is refreshed from the
                                                                        // updated record, so it reflects the deleted status.
                                                                        this.fnIndexGroupForTopLevelfolders(strDomainName, iIdentityType, updatedGroupDoc);
                                                                    }
                                                                    else
                                                                    {
                                                                        // The folder is already renamed at this point, but
                                                                        // the group record keeps its old status.
                                                                        dicFailedGroup.Add(strGrpId, "The delete operation failed, please try again later.");
                                                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                                                        + Environment.NewLine + "Error :The operation was not acknowledged");
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    dicFailedGroup.Add(strGrpId, ex.Message);
                                                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                                                    + Environment.NewLine + "Error : " + ex.Message);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Reached when a folder step failed; the last error
                                                            // text is recorded for this group.
                                                            dicFailedGroup.Add(strGrpId, strmessage);
                                                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                                            + Environment.NewLine + "Error : " + strmessage);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Reached when a file step failed; the group is
                                                        // recorded as failed, and its folders and group
                                                        // record are left untouched.
                                                        dicFailedGroup.Add(strGrpId, "Cannot delete group with this name");
                                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                                        + Environment.NewLine + "Error : Cannot delete group with this name");
                                                    }
                                                }
                                                else
                                                {
                                                    dicFailedGroup.Add(strGrpId, "Failed to delete group.");
                                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                                    + Environment.NewLine + "Error : Group is either deleted or updating");
                                                }
                                            }
                                            else
                                            {
                                                dicFailedGroup.Add(strGrpId, "Cannot delete group with this name");
                                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                                + Environment.NewLine + "Error : Cannot delete group with this name");
                                            }
                                        }
                                        else
                                        {
                                            dicFailedGroup.Add(strGrpId, strIdentity + " is not the owner of the group.");
                                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                            + Environment.NewLine + "Error : " + strIdentity + " is not the owner of the group.");
                                        }
                                    }
                                    // Any single failure turns the whole call into a failure with
                                    // one generic message, even when other groups in the list were
                                    // deleted.
                                    if (dicFailedGroup.Count > 0)
                                    {
                                        oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete_some_groups);
                                    }
                                    else
                                    {
                                        oReturn = new ReturnObject(true, null);
                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                            + Environment.NewLine + "All groups deleted successfully.");
                                    }
                                }
                                else
                                {
                                    // Reached when the id string held only commas, so nothing was
                                    // split out.
                                    oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete_group);
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                        + Environment.NewLine + "Error : No group id found in parameters");
                                }
                            }
                            else
                            {
                                // Each check overwrites the previous text, so only the last empty
                                // field is logged. For example, with both group id and identity
                                // empty, only "Identity is empty;" appears.
                                string strResult = "";
                                if (string.IsNullOrEmpty(strGroupId))
                                {
                                    strResult = "Groups to be deleted is empty;";
                                }
                                if (string.IsNullOrEmpty(strDomainName))
                                {
                                    strResult = "Domain name is empty;";
                                }
                                if (string.IsNullOrEmpty(strIdentity))
                                {
                                    strResult = "Identity is empty;";
                                }
                                oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete_group);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                        + Environment.NewLine + strResult);
                            }
                        }
                        else
                        {
                            // The localized failure text and the settings text are joined with a
                            // period, and the domain name is appended.
                            oReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete_group + "." + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomainName);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                        + Environment.NewLine + "Error : Settings not available for this domain, domain : " + strDomainName);
                        }
                    }
                    else
                    {
                        // The rights-check failure is returned with its own message, not a
                        // localized one.
                        oReturn = new ReturnObject(false, strmessage);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                        + Environment.NewLine + "Error : " + strmessage);
                    }
                }
                else
                {
                    oReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                        + Environment.NewLine + "Error : Could not parse the parameters" + Environment.NewLine + parameters);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown anywhere above, including a missing group or a bad
                // IdentityType, ends here with a generic message, and details go to the exception
                // log.
                oReturn = new ReturnObject(false, "Failed to delete group.");
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application",
                        MethodBase.GetCurrentMethod().ToString(), ex);
            }
            // Every path assigns oReturn before this point, so the caller always receives a JSON
            // ReturnObject and never an exception.
            string strReturnMessage = JsonConvert.SerializeObject(oReturn);
            return strReturnMessage;
        }
    }
}
