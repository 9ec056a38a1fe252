/*
 * Marks a collaboration file or folder entry as removed in the MongoDB Files collection and
 * renames its copy on disk. It is driven by a JSON request and answers with a serialized
 * ReturnObject. The identity type picks the database, and the file's group decides whether the
 * caller may remove it: the group owner, or a member whose rights entry has HasDelete. A single
 * file is updated in the database first and renamed on disk afterwards, with its old status put
 * back if the rename throws. A folder walks the entries under its path whose status is not 4,
 * handling files first and then folders deepest-first. On success, the folder change time is
 * adjusted and an audit entry records the before and after documents.
 */
using ConfigReader;
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CommunicationLayer_GWPAuth;
using System.Security.Policy;
using Newtonsoft.Json.Linq;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;
using CollaborationDataManager.CollabService;

namespace CollabService
{
    public partial class FileContext
    {
             /// <summary>
             /// Parses the request, resolves the database, checks rights and performs the removal,
             /// then returns the outcome as JSON. Exceptions inside the body are caught by the
             /// outer handler and turned into a failure result instead of propagating. A non-null
             /// setting skips the per-database client settings lookup and is passed on to the later
             /// helper calls.
             /// </summary>
             private string fnDeleteCollabFileFromAPI(string parameters, MongoClientSettings setting = null)
        {
            // Assigned in each branch below, so the serialization at the end of the method always
            // has a value.
            ReturnObject objReturn;
            try
            {
                // Deserialized as dynamic. If IdentityType cannot be converted to int, the
                // assignment throws, and the outer catch reports that as a generic delete failure.
                dynamic jsonObject = JsonConvert.DeserializeObject(parameters);
                // A null result, such as from a literal "null" request, goes to the parse-failure
                // branch at the end, which logs the raw parameters.
                if (jsonObject != null)
                {
                    string strFileId = jsonObject.FileId;
                    string strDomainId = jsonObject.DomainId;
                    string strIdentity = jsonObject.Identity;
                    string strComment = jsonObject.Comment;
                    int nIdentityType = jsonObject.IdentityType;
                    if (SettingContext.fnIsSettingAvailable(strDomainId, nIdentityType))
                    {
                        //Get Client Settings
                        string strDatabaseName = string.Empty;
                        // User identities share one fixed database. Organization identities get a
                        // database named after the domain with dots replaced, e.g. "example.com"
                        // becomes "example_com". Any other identity type leaves the name empty.
                        if (nIdentityType == (int)Common.IdentityType.user)
                            strDatabaseName = "individual_users_db";
                        else if (nIdentityType == (int)Common.IdentityType.organization)
                            strDatabaseName = strDomainId.Replace('.', '_');

                        if (setting == null)
                        {
                            setting = CollabConstants.fnGetClientSettings(strDatabaseName);
                        }
                        //initialize mongo client  
                        MongoClient mongoClient = new MongoClient(setting);
                        IMongoDatabase database = mongoClient.GetDatabase(strDatabaseName);
                        var files = database.GetCollection<FileDoc>("Files");


                        #region Delete Logic

                        // First throws when no entry has this id, and the same holds for the group
                        // lookup. Both cases end in the outer catch with the generic failure
                        // message.
                        var objFile = files.AsQueryable().First(file => file.Id == strFileId);
                        var group = database.GetCollection<GroupDoc>("Groups").AsQueryable().Where(grp => grp.Id == objFile.GroupId).First();

                        bool bIdentityHasAccess = true;
                        string strErr = "";

                        // The owner passes on a case-insensitive match with no rights entry
                        // needed. Anyone else needs a MemberRights entry, matched on lower-cased
                        // identity, with HasDelete set.
                        if (!strIdentity.Equals(group.Owner, StringComparison.OrdinalIgnoreCase))
                        {

                            var objFileIdentity = group.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIdentity.ToLower()).FirstOrDefault();
                            if (objFileIdentity == null || objFileIdentity.HasDelete == false)
                            {
                                bIdentityHasAccess = false;
                                strErr = strIdentity + " does not have write access to the file.";
                            }
                        }


                        if (bIdentityHasAccess)
                        {
                            bool objIsFolder = false;
                            // A trailing backslash in FullPath marks a folder entry. This chooses
                            // between the single-file branch and the recursive branch, and it also
                            // picks the audit action name.
                            if (objFile.FullPath.EndsWith(@"\"))
                            {
                                objIsFolder = true;
                            }
                            // Kept so the single-file branch can restore the status if the disk
                            // rename throws after the database update.
                            var oldStatus = objFile.CurrentStatus;
                            // Drops the leading character of FullPath before mapping it to a disk
                            // path, e.g. "\docs\a.txt" becomes "docs\a.txt".
                            var filePath = fnDiskPath(objFile.FullPath.Substring(1, objFile.FullPath.Length - 1));

                            string strGroupDocId = group.Name;

                            string rootfolderpath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);

                            var strPath = string.Empty;
                            var bDone = false;

                            // Single file: the database update comes first, and the disk rename is
                            // only attempted once that update is acknowledged.
                            if (!objIsFolder)
                            {
                                var filter = Builders<FileDoc>.Filter.Eq(file => file.Id, strFileId);

                                var filterUpdate = Builders<FileDoc>.Update
                                   .Set(file => file.CurrentStatus, 4)
                                   .Set(file => file.ModifiedOn, DateTime.UtcNow);

                                var updateResult = files.UpdateOne(filter, filterUpdate);

                                // When the update is not acknowledged, bDone stays false, nothing
                                // on disk is touched, and the caller gets the still-empty strErr.
                                if (updateResult.IsAcknowledged == true)
                                {
                                    // Entries of the group with this fixed name live under
                                    // "IndividualFiles". Every other group lives under
                                    // "Collaboration" plus the group's physical folder path, e.g.
                                    // root\domain\Collaboration\<group folder>\docs\a.txt.
                                    if (strGroupDocId == "084c762f9bd04bc68ce56b2d344d2a99")
                                        strPath = Path.Combine(rootfolderpath, strDomainId, "IndividualFiles", filePath);
                                    else
                                        strPath = Path.Combine(rootfolderpath, strDomainId, "Collaboration", Common.fnGetPhysicalFolderPath(group), filePath);


                                    try
                                    {
                                        // A file with no copy on disk still counts as done,
                                        // because its status has already been updated.
                                        if (File.Exists(strPath))
                                        {
                                            // The entry id is appended to the name, e.g. "a.txt"
                                            // becomes "a.txt_<id>", which keeps renamed copies of
                                            // different entries at the same path apart.
                                            var newPath = strPath + "_" + objFile.Id;
                                            File.Move(strPath, newPath);
                                            bDone = true;
                                        }
                                        else
                                        {
                                            bDone = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only CurrentStatus is put back; the ModifiedOn written
                                        // by the earlier update stays as it is.
                                        bDone = false;
                                        var filterupdateage = Builders<FileDoc>.Filter.Eq(file => file.Id, strFileId);
                                        var updateage = Builders<FileDoc>.Update
                                           .Set(file => file.CurrentStatus, oldStatus);
                                        var updateageres = files.UpdateOne(filterupdateage, updateage);
                                        strErr = ex.Message;
                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                   + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message);
                                    }
                                }

                            }
                            else
                            {
                                // Folder branch: bDone starts true, and any failure below sets it
                                // false. The loops still continue, so entries handled before or
                                // after a failure keep their changes.
                                bDone = true;
                                filePath = fnDiskPath(objFile.FullPath.Substring(1, objFile.FullPath.Length - 1));
                                // Case-insensitive prefix match within the same group, skipping
                                // entries whose status is already 4. "\docs\" matches
                                // "\docs\a.txt", "\docs\sub\" and itself. Because the prefix ends
                                // in a backslash, it does not match "\docsx\".
                                var deleteFiles = files.AsQueryable().Where(file => file.FullPath.ToLower().StartsWith(objFile.FullPath.ToLower()) && file.GroupId == objFile.GroupId && file.CurrentStatus != 4).ToList();
                                var deleteFolders = new List<FileDoc>();


                                foreach (var deleteFile in deleteFiles)
                                {

                                    // Files are renamed and updated in this loop. Folder entries
                                    // are set aside so they can be handled after all of their
                                    // contents.
                                    if (!deleteFile.FullPath.EndsWith(@"\"))
                                    {
                                        filePath = fnDiskPath(deleteFile.FullPath.Substring(1, deleteFile.FullPath.Length - 1));
                                        strPath = string.Empty;
                                        if (strGroupDocId == "084c762f9bd04bc68ce56b2d344d2a99")
                                            strPath = Path.Combine(rootfolderpath, strDomainId, "IndividualFiles", filePath);
                                        else
                                            strPath = Path.Combine(rootfolderpath, strDomainId, "Collaboration", Common.fnGetPhysicalFolderPath(group), filePath);



                                        // A file that is missing on disk is skipped here, so its
                                        // database entry is not updated in this loop.
                                        if (File.Exists(strPath))
                                        {

                                            var newPath = strPath + "_" + deleteFile.Id;

                                            try
                                            {
                                                // When the suffixed name already exists, the move is
                                                // skipped, but the entry is still updated in the
                                                // database.
                                                if (!File.Exists(newPath))
                                                {
                                                    File.Move(strPath, newPath);
                                                }

                                                var filter = Builders<FileDoc>.Filter.Eq(file => file.Id, deleteFile.Id);

                                                var filterUpdate = Builders<FileDoc>.Update
                                               .Set(currentFile => currentFile.CurrentStatus, 4)
                                               .Set(currentFile => currentFile.ModifiedOn, DateTime.UtcNow);

                                                var updateResult = files.UpdateOne(filter, filterUpdate);

                                                // An unacknowledged update marks the whole operation
                                                // as failed but does not stop the loop.
                                                if (updateResult.IsAcknowledged == false)
                                                {
                                                    bDone = false;
                                                    strErr = "Failed to delete at least one file in folder.";
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                bDone = false;
                                                strErr = ex.Message;
                                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                   + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message);
                                            }
                                        }

                                    }
                                    else
                                    {
                                        deleteFolders.Add(deleteFile);
                                    }
                                }

                                if (deleteFolders.Count > 0)
                                {
                                    // Longest path first puts children before parents, e.g.
                                    // "\docs\sub\" (10 characters) before "\docs\" (6). If a
                                    // parent were renamed first, the child's computed disk path
                                    // would no longer exist, and Directory.Exists would skip it.
                                    List<FileDoc> sortedFolders = deleteFolders.OrderByDescending(folder => folder.FullPath.Length).ToList();

                                    for (int nIndex = 0; nIndex < sortedFolders.Count; nIndex++)
                                    {
                                        var deletedFolder = sortedFolders[nIndex];
                                        filePath = fnDiskPath(deletedFolder.FullPath.Substring(1, deletedFolder.FullPath.Length - 1));
                                        strPath = string.Empty;
                                        if (strGroupDocId == "084c762f9bd04bc68ce56b2d344d2a99")
                                            strPath = Path.Combine(rootfolderpath, strDomainId, "IndividualFiles", filePath);
                                        else
                                            strPath = Path.Combine(rootfolderpath, strDomainId, "Collaboration", Common.fnGetPhysicalFolderPath(group), filePath);



                                        // As with files, a folder that is missing on disk gets no
                                        // database update here.
                                        if (Directory.Exists(strPath))
                                        {

                                            // The trailing separator is trimmed so the suffix
                                            // joins the folder name itself, e.g. "...\sub\"
                                            // becomes "...\sub_<id>" rather than a path ending in
                                            // "\_<id>".
                                            var newPath = strPath.TrimEnd('\\', '/') + "_" + deletedFolder.Id;

                                            try
                                            {
                                                if (!Directory.Exists(newPath))
                                                {
                                                    Directory.Move(strPath, newPath);
                                                }

                                                var filter = Builders<FileDoc>.Filter.Eq(file => file.Id, deletedFolder.Id);

                                                var filterUpdate = Builders<FileDoc>.Update
                                               .Set(currentFile => currentFile.CurrentStatus, 4)
                                               .Set(currentFile => currentFile.ModifiedOn, DateTime.UtcNow);

                                                var updateResult = files.UpdateOne(filter, filterUpdate);

                                                if (updateResult.IsAcknowledged == false)
                                                {
                                                    bDone = false;
                                                    strErr = "Failed to delete at least one folder in folder.";
                                                }

                                                // Counts backslashes in the entry path to find its
                                                // depth.
                                                var fullPath = deletedFolder.FullPath;
                                                var count = 0;
                                                foreach (var x in fullPath)
                                                {
                                                    if (x == '\\')
                                                    {
                                                        count++;
                                                    }
                                                }

                                                // Exactly two backslashes plus a trailing one means
                                                // a folder directly under the root, e.g. "\docs\"
                                                // has 2 while "\docs\sub\" has 3. Only such folders
                                                // trigger the group's top-level folder indexing.
                                                if (count == 2 && fullPath.EndsWith("\\"))
                                                {
                                                    var obj_GroupContext = new GroupContext();
                                                    obj_GroupContext.fnIndexGroupForTopLevelfolders(strDomainId, nIdentityType, group);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                bDone = false;
                                                strErr = ex.Message;
                                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                   + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message);
                                            }
                                        }

                                    }
                                }


                            }
                            // False after an unacknowledged single-file update, a failed rename,
                            // or any failure inside the folder loops.
                            if (bDone)
                            {
                                // Re-read so the result and audit carry the updated document,
                                // while objFile remains the snapshot from before the change and is
                                // used for OldDataJson.
                                var deletedFile = files.AsQueryable().First(file => file.Id == strFileId);

                                objReturn = new ReturnObject(true, null, deletedFile);
                                adjustFolderChangeTime(deletedFile, strDomainId, nIdentityType, true, setting);
                                var action = "delete_file";
                                if (objIsFolder)
                                {
                                    action = "delete_folder";
                                }

                                AuditDoc auditDelete = new AuditDoc
                                {
                                    Action = action,
                                    ActionOn = DateTime.UtcNow,
                                    NewDataJson = deletedFile.ToJson(),
                                    OldDataJson = objFile.ToJson(),
                                    ActionBy = strIdentity,

                                };

                                // The audit entry goes to the same database the entry came from,
                                // using the same client settings.
                                AuditContext.fnAddAuditEntryV2(auditDelete, database.DatabaseNamespace.DatabaseName, setting);
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, strErr, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                   + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strErr);
                            }
                        }
                        else
                        {
                            // Access denied: strErr holds the identity-specific message built
                            // during the rights check.
                            objReturn = new ReturnObject(false, strErr, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                   + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strErr);
                        }

                        #endregion
                    }
                    else
                    {
                        // Missing domain settings stop the request before any database is touched.
                        // Only the log records which domain it was.
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Delete_failed + ". " + LocalString.DllLocalization.Settings_not_available_for_this_domain, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                 + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain" + strDomainId);
                    }
                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                                                     + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters);
                }
            }

            catch (Exception ex)
            {
                // Callers get only a generic localized message; the exception details go to the
                // logs.
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete_collab_file, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            // Every path ends here, so the caller always receives a ReturnObject as JSON, whether
            // it reports success or failure.
            string strReturn = JsonConvert.SerializeObject(objReturn);
            return strReturn;
        }
    }
}
