/*
 * Deletes a collaboration file or folder named in a JSON request. It picks the domain's or the
 * individual users' MongoDB database, loads the file record and its group, and checks that the
 * caller owns the group or holds a delete right. A file's record gets status 4 and its copy on
 * disk is renamed with the record id appended. A folder marks the entries under its path: files
 * first, then subfolders from the deepest up. On success the updated record is returned, the
 * group's activity date and folder change time are adjusted, and an audit entry is written; every
 * path ends by serializing a ReturnObject to JSON.
 */
using CollabService;
using CollaborationDataManager.CollabService;
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Reads FileId, DomainId, Identity, Comment and IdentityType from the JSON string and
        /// returns a serialized ReturnObject. Errors thrown in the try block, such as a missing
        /// file or group, do not propagate; they come back as a false result with a localized
        /// message.
        /// </summary>
        private string fnDeleteCollabFile(string parameters)
        {
            // Every branch below assigns this before it is serialized at the end of the method.
            ReturnObject resObj;
            try
            {
                dynamic parsedPara = JsonConvert.DeserializeObject(parameters);
                if (parsedPara != null)
                {
                    string strFileId = parsedPara.FileId;
                    string strDomainId = parsedPara.DomainId;
                    string strIdentity = parsedPara.Identity;
                    string strComment = parsedPara.Comment;
                    int intIdentityType = parsedPara.IdentityType;
                    
                    // Nothing is read or changed unless settings exist for this domain and
                    // identity type.
                    if(SettingContext.fnIsSettingAvailable(strDomainId, intIdentityType))
                    {
                        // The prefix is both the key for the client settings and the database
                        // name. For example, type 1 uses "individual_users_db", and type 0 with
                        // domain "example.com" uses "example_com".
                        string strPrefix = string.Empty;
                        if (intIdentityType == 1)
                            strPrefix = "individual_users_db";
                        else if (intIdentityType == 0)
                            strPrefix = strDomainId.Replace('.', '_');
                        MongoClientSettings mongoSettings = CollabConstants.fnGetClientSettings(strPrefix);
                        var dbClient = new MongoClient(mongoSettings);
                        var database = dbClient.GetDatabase(strPrefix);
                        var fileCollection = database.GetCollection<FileDoc>("Files");
                        // First throws when no record has this id, which lands in the outer catch
                        // as a generic failure.
                        var objOldFile = fileCollection.AsQueryable().Where(file => file.Id == strFileId).First();

                        var objFileGroup = database.GetCollection<GroupDoc>("Groups").AsQueryable().Where(grp => grp.Id == objOldFile.GroupId).First();
                        var isValidDelete = true;
                        var strValidMsg = string.Empty;
                        // The group owner may always delete; the comparison ignores case.
                        if (!strIdentity.Equals(objFileGroup.Owner, StringComparison.OrdinalIgnoreCase))
                        {
                            // Non-owners need a member-rights entry for their identity, matched
                            // case-insensitively, whose HasDelete is set.
                            var objMemberRight = objFileGroup.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIdentity.ToLower()).FirstOrDefault();
                            if (objMemberRight == null || !objMemberRight.HasDelete)
                            {
                                isValidDelete = false;
                                strValidMsg = strIdentity + " does not have write access to the file.";
                            }
                        }
                        if (isValidDelete)
                        {
                            bool isFolder = false;
                            // A FullPath ending in a backslash marks a folder record; anything
                            // else is treated as a single file.
                            if (objOldFile.FullPath.EndsWith(@"\"))
                            {
                                isFolder = true;
                            }
                            // Kept so the status can be restored if the rename on disk fails.
                            var intCurrentStatus = objOldFile.CurrentStatus;
                            // Drops the first character of the stored path before fnDiskPath, so
                            // "\Docs\a.txt" becomes "Docs\a.txt" and can be combined under the
                            // root folder.
                            var fileFullPath = fnDiskPath(objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1));
                            var groupName = objFileGroup.Name;                            
                            // The physical root is looked up by the database name, so both
                            // identity types resolve their own root.
                            var rootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                            var phyWholePath = string.Empty;
                            bool isFileDeleted = false;
                            if (!isFolder)
                            {
                                // The record is marked first and the file renamed afterwards; the
                                // catch below undoes the status change if the rename throws.
                                var fileUpdate = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, 4).Set(file => file.ModifiedOn, DateTime.UtcNow);
                                var updStatus = fileCollection.UpdateOne(file => file.Id == strFileId, fileUpdate);
                                if (updStatus.IsAcknowledged)
                                {
                                    // A group with this fixed name keeps its files under
                                    // IndividualFiles; every other group sits under Collaboration
                                    // inside the folder Common derives from the group.
                                    if (groupName == "084c762f9bd04bc68ce56b2d344d2a99")
                                        phyWholePath = System.IO.Path.Combine(rootFolderPath, strDomainId, "IndividualFiles", fileFullPath);
                                    else
                                        phyWholePath = System.IO.Path.Combine(rootFolderPath, strDomainId, "Collaboration", Common.fnGetPhysicalFolderPath(objFileGroup), fileFullPath);

                                    try
                                    {
                                        if (System.IO.File.Exists(phyWholePath))
                                        {
                                            // The content is kept under the old name plus "_" and
                                            // the record id, for example "a.txt" becomes
                                            // "a.txt_<id>". The id keeps the new name distinct per
                                            // record.
                                            var strNewPath = phyWholePath + "_" + objOldFile.Id;
                                            System.IO.File.Move(phyWholePath, strNewPath);
                                            isFileDeleted = true;
                                        }
                                        else
                                        {
                                            //When it does not exist it is probably that the user has not pushed the files yet.
                                            //so it is in the pull queue. Mark the status as deleted so the files queue will    take care of deleting it.
                                            isFileDeleted = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        isFileDeleted = false;
                                        //revert the status of the file to original
                                        var updateRevert = Builders<FileDoc>.Update.Set(file => file.CurrentStatus, intCurrentStatus);
                                        // Restores only CurrentStatus to the saved value so the
                                        // record no longer claims a deletion that did not happen
                                        // on disk.
                                        fileCollection.UpdateOne(file => file.Id == strFileId, updateRevert);
                                        strValidMsg = ex.Message;
                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message, false, "");
                                    }
                                }
                            }
                            else
                            {
                               
                                //Its a folder mark it as deleted
                                isFileDeleted = true;
                                //get all files and folders inside the folder
                                //and mark them as deleted too.
                                fileFullPath = fnDiskPath(objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1));
                                // Case-insensitive prefix match within the same group, skipping
                                // entries already at status 4. For "\Docs\" it returns
                                // "\Docs\a.txt", "\Docs\Sub\" and the "\Docs\" record itself,
                                // since a path starts with itself.
                                var objExistingFiles = fileCollection.AsQueryable()
                                            .Where(file => file.FullPath.ToLower().StartsWith(objOldFile.FullPath.ToLower())
                                            && file.GroupId == objOldFile.GroupId && file.CurrentStatus != 4).ToList();
                                // Folders are gathered here and handled after all files, so no
                                // directory is moved while files inside it still have to be found
                                // by their old paths.
                                List<FileDoc> listFolderPathDelete = new List<FileDoc>();
                                foreach (var deleteFile in objExistingFiles)
                                {
                                    // Only files that exist on disk are renamed and marked in this
                                    // loop; a missing file leaves its record unchanged.
                                    if (!deleteFile.FullPath.EndsWith(@"\"))
                                    {
                                        fileFullPath = fnDiskPath(deleteFile.FullPath.Substring(1, deleteFile.FullPath.Length - 1));
                                        phyWholePath = string.Empty;
                                        if (groupName == "084c762f9bd04bc68ce56b2d344d2a99")
                                            phyWholePath = System.IO.Path.Combine(rootFolderPath, strDomainId, "IndividualFiles", fileFullPath);
                                        else
                                            phyWholePath = System.IO.Path.Combine(rootFolderPath, strDomainId, "Collaboration", Common.fnGetPhysicalFolderPath(objFileGroup), fileFullPath);
                                        if (System.IO.File.Exists(phyWholePath))
                                        {
                                            var strNewPath = phyWholePath + "_" + deleteFile.Id;
                                            try
                                            {
                                                // When the suffixed name already exists the move is
                                                // skipped, but the record is still marked.
                                                if (!System.IO.File.Exists(strNewPath))
                                                {
                                                    System.IO.File.Move(phyWholePath, strNewPath);
                                                }
                                                var fileDelUpdate = Builders<FileDoc>.Update.Set(currentFile => currentFile.CurrentStatus, 4).Set(currentFile => currentFile.ModifiedOn, DateTime.UtcNow);
                                                var updDelStatus = fileCollection.UpdateOne(file => file.Id == deleteFile.Id, fileDelUpdate);
                                                // A failure clears the overall success flag but the
                                                // loop goes on with the remaining entries.
                                                if (!updDelStatus.IsAcknowledged)
                                                {
                                                    isFileDeleted = false;
                                                    strValidMsg = "Failed to delete at least one file in folder.";
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                isFileDeleted = false;
                                                strValidMsg = ex.Message;
                                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message, false, "");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        listFolderPathDelete.Add(deleteFile);
                                    }
                                }

                                if (listFolderPathDelete.Count > 0)
                                {
                                    // Longest path first means children come before parents. For
                                    // example, "\Docs\Sub\" (10 characters) is moved before
                                    // "\Docs\" (6). Moving the parent first would leave the
                                    // child's old path missing, so Directory.Exists would skip it.
                                    var folderPathDelete = listFolderPathDelete.OrderByDescending(folder=>folder.FullPath.Length).ToList();

                                    for(int i = 0; i < folderPathDelete.Count; i++)
                                    {
                                        var deletedFolder = folderPathDelete[i];
                                        fileFullPath = fnDiskPath(deletedFolder.FullPath.Substring(1, deletedFolder.FullPath.Length - 1));
                                        phyWholePath = string.Empty;
                                        if (groupName == "084c762f9bd04bc68ce56b2d344d2a99")
                                            phyWholePath = System.IO.Path.Combine(rootFolderPath, strDomainId, "IndividualFiles", fileFullPath);
                                        else
                                            phyWholePath = System.IO.Path.Combine(rootFolderPath, strDomainId, "Collaboration", Common.fnGetPhysicalFolderPath(objFileGroup), fileFullPath);
                                        if (System.IO.Directory.Exists(phyWholePath))
                                        {
                                            // Trailing separators are trimmed so the suffix lands
                                            // on the folder name. Otherwise "...\Sub\" would
                                            // become "...\Sub\_<id>", a path inside the folder.
                                            var strNewPath = phyWholePath.TrimEnd('\\', '/') + "_" + deletedFolder.Id;
                                            try
                                            {
                                                // As with files, an existing target skips the move
                                                // but the record is still marked.
                                                if (!System.IO.Directory.Exists(strNewPath))
                                                {
                                                    System.IO.Directory.Move(phyWholePath, strNewPath);
                                                }
                                                var fileDelUpdate = Builders<FileDoc>.Update.Set(currentFile => currentFile.CurrentStatus, 4).Set(currentFile => currentFile.ModifiedOn, DateTime.UtcNow);
                                                var updDelStatus = fileCollection.UpdateOne(file => file.Id == deletedFolder.Id, fileDelUpdate);
                                                if (!updDelStatus.IsAcknowledged)
                                                {
                                                    isFileDeleted = false;
                                                    strValidMsg = "Failed to delete at least one folder in folder.";
                                                }

                                                var folderPath = deletedFolder.FullPath;
                                                // Two backslashes plus a trailing one means a
                                                // top-level folder: "\Docs\" qualifies and
                                                // "\Docs\Sub\" has three. Only then are the group's
                                                // top-level folders indexed again through
                                                // GroupContext.
                                                var slashCount = folderPath.Where(x => x == '\\').Count();
                                                if (slashCount == 2 && folderPath.EndsWith(@"\"))
                                                {
                                                    GroupContext objGroupContext = new GroupContext();
                                                    objGroupContext.fnIndexGroupForTopLevelfolders(strDomainId, intIdentityType, objFileGroup);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                isFileDeleted = false;
                                                strValidMsg = ex.Message;
                                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message, false, "");
                                            }
                                        }
                                    }
                                   
                                }
                            }
                            // Reached by a single file that was renamed or was absent on disk, or
                            // by a folder whose entries raised no error.
                            if (isFileDeleted)
                            {
                                // Read again so the response and the audit carry the record as it
                                // stands after the update.
                                var updFile = fileCollection.AsQueryable<FileDoc>().Where(file => file.Id == strFileId).First();
                                resObj = new ReturnObject(true, null, updFile);
                                // Both follow-up calls run only after a successful delete and use
                                // the same database and client settings as the delete itself.
                                fnUpdateLastActivityDate(database.DatabaseNamespace.DatabaseName, updFile.GroupId);
                                adjustFolderChangeTime(updFile, strDomainId, intIdentityType, true, mongoSettings);
                                var strAction = "delete_file";
                                if (isFolder)
                                {
                                    strAction = "delete_folder";
                                }
                                //audit it
                                var objAudit = new AuditDoc() { Action = strAction, ActionOn = DateTime.UtcNow, NewDataJson = updFile.ToJson(), OldDataJson = objOldFile.ToJson(), ActionBy = strIdentity };
                                AuditContext.fnAddAuditEntryV2(objAudit, database.DatabaseNamespace.DatabaseName, mongoSettings);

                            }
                            else
                            {
                                // Carries the last message set during the disk or database steps.
                                resObj = new ReturnObject(false, strValidMsg, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strValidMsg, false, "");
                            }
                        }
                        else
                        {
                            // Permission was refused; the message names the identity.
                            resObj = new ReturnObject(false, strValidMsg, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strValidMsg, false, "");
                        }
                    }
                    else
                    {
                        // Settings are missing for the domain, so nothing was read or changed.
                        resObj = new ReturnObject(false, LocalString.DllLocalization.Delete_failed +". "+LocalString.DllLocalization.Settings_not_available_for_this_domain, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain" + strDomainId, false, "");
                    }
                }
                else
                {
                    // Reached when the parameters deserialize to null.
                    resObj = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try block, for example from First on a missing record, ends
                // here with a generic localized message.
                resObj = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete_collab_file, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodInfo.GetCurrentMethod().ToString(), ex);
            }
            
            
            
            
            // The caller receives the ReturnObject as a JSON string, whatever the outcome.
            var info = JsonConvert.SerializeObject(resObj);
            return info;
        }
    }
}
