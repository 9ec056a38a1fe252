/*
 * Renames a file or folder record in a per-domain or individual-user MongoDB database, then
 * carries the rename over to disk. It first checks that the identity owns the record's group or
 * has write rights in it. The request arrives as a JSON string and the outcome is returned as a
 * serialized ReturnObject. The database record is renamed first and the physical move follows; if
 * moving a file throws, FullPath is reset. For a folder, the directory is moved and then every
 * document in the same group under the old path prefix whose status is not 4 gets its path
 * rewritten. Successful renames adjust folder change times and write an audit entry holding the
 * old and new documents.
 */
using CollaborationDataManager.CollabService;
using KHelperFunctions;
using MongoDB.Bson;

using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;

namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Expects JSON with FileId, DomainId, Identity, IdentityType and NewPath. Paths use
        /// backslashes with a leading backslash, and folder paths end in one. Any exception is
        /// caught at the end and becomes a failure result, including First finding no file or
        /// group.
        /// </summary>
        private string fnRenameFileFolder(string parameters)
        {
            ReturnObject objReturn = null;
            try
            {
                // Deserializes to a dynamic token, so missing properties read as null; an
                // IdentityType that cannot convert to int throws and is caught below.
                dynamic parametersObj = JsonConvert.DeserializeObject(parameters);
                // A null result, as for empty input, goes to the parse-failure branch, which logs
                // the raw parameters.
                if (parametersObj != null)

                {
                    string strFileId = parametersObj.FileId;
                    string strDomainId = parametersObj.DomainId;
                    string strIdentity = parametersObj.Identity;
                    int intIdentityType = parametersObj.IdentityType;
                    string strNewPath = parametersObj.NewPath;

                    // Work only proceeds when settings exist for this domain and identity type;
                    // otherwise a localized failure naming the domain is returned.
                    if (SettingContext.fnIsSettingAvailable(strDomainId, intIdentityType))
                    {
                        string strSettingCollectionName = string.Empty;
                        // Identity type 1 uses the shared individual users database, and type 0
                        // uses one database per domain with dots turned into underscores, e.g.
                        // a.b.c gives a_b_c. Any other type leaves the name empty.
                        if (intIdentityType == 1)
                            strSettingCollectionName = "individual_users_db";
                        else if (intIdentityType == 0)
                            strSettingCollectionName = strDomainId.Replace('.', '_');

                        // The same name picks both the connection settings and the database opened
                        // on that connection.
                        MongoClientSettings clientSettings = CollabConstants.fnGetClientSettings(strSettingCollectionName);

                        MongoClient mongoClient = new MongoClient(clientSettings);
                        IMongoDatabase dbSettings = mongoClient.GetDatabase(strSettingCollectionName);
                        IMongoCollection<FileDoc> fileCollection = dbSettings.GetCollection<FileDoc>("Files");

                        // First throws when no document has this id, and the outer catch turns
                        // that into a failure.
                        FileDoc objOldFile = (from file in fileCollection.AsQueryable()
                                              where file.Id == strFileId
                                              select file).First();

                        IMongoCollection<GroupDoc> groupCollection = dbSettings.GetCollection<GroupDoc>("Groups");
                        // The file's group decides who may write; it is read again after the
                        // update to get its Name.
                        GroupDoc objGroup = (from grp in groupCollection.AsQueryable()
                                             where grp.Id == objOldFile.GroupId
                                             select grp).First();

                        
                        bool blnHasAccess = true;
                        string strDenialReason = "";
                        // The group owner always passes, compared without regard to case; anyone
                        // else needs a MemberRights entry with HasWrite set, matched on
                        // lower-cased identity.
                        if (!strIdentity.Equals(objGroup.Owner, StringComparison.OrdinalIgnoreCase))
                        {
                            var member = (from currentMember in objGroup.MemberRights.AsQueryable()
                                          where currentMember.Identity.ToLower() == strIdentity.ToLower()
                                          select currentMember).FirstOrDefault();
                            if (member == null || member.HasWrite == false)
                            {
                                blnHasAccess = false;
                                strDenialReason = strIdentity + " does not have write access.";
                            }
                            
                        }

                        if (blnHasAccess)
                        {
                            
                            // Folders are told apart from files only by a trailing backslash in
                            // FullPath, e.g. \Docs\ is a folder and \Docs\a.txt is a file.
                            bool blnIsFolderSelected = false;
                            if (objOldFile.FullPath.EndsWith(@"\"))
                            {
                                blnIsFolderSelected = true;
                            }

                            // Kept so the catch below can restore the record's path if the
                            // physical file move throws.
                            string strOldFullPath = objOldFile.FullPath;

                            bool blnIsPhysicalFileRenameSuccess = false;

                            var updateBuilder = Builders<FileDoc>.Update;

                            // One update sets the new path, stamps ModifiedOn and appends a
                            // transaction with action 5 recording old and new paths, the current
                            // version and size. It applies to folder records as well as files.
                            var builder = updateBuilder
                                         .Set(file => file.FullPath, strNewPath)
                                         .Set(file => file.ModifiedOn,DateTime.UtcNow)
                                         .Push(file => file.Transactions,
                                                new TransactionDoc() { Action = 5, Time = DateTime.UtcNow, Version = objOldFile.CurrentVersion, Comment = "Renamed from " + objOldFile.FullPath + " to " + strNewPath, ActionBy = strIdentity, Size = objOldFile.Size, FileCopyPath="" });

                            // The record is renamed in the database before anything moves on disk.
                            // IsAcknowledged reports that the server accepted the write, not that
                            // a document matched.
                            var DBResult = fileCollection.UpdateOne(file => file.Id == strFileId, builder);
                            if (DBResult.IsAcknowledged == true)
                            {
                                #region Group Indexing                                    
                                string FullPath = objOldFile.FullPath;
                                // A top-level folder path has exactly two backslashes and ends in
                                // one, e.g. \Docs\. Renaming one reindexes the group's top-level
                                // folders, and the test uses the old path.
                                int intCount = FullPath.Where(x => x == '\\').Count();

                                if (intCount == 2 && FullPath.EndsWith(@"\"))
                                {
                                    GroupContext objGroupContext = new GroupContext();
                                    objGroupContext.fnIndexGroupForTopLevelfolders(strDomainId, intIdentityType, objGroup);
                                    
                                }
                                #endregion

                                
                                // Re-read after the update to get the group's Name and its
                                // physical folder.
                                GroupDoc currentGroup = (from grp in groupCollection.AsQueryable()
                                                         where grp.Id == objOldFile.GroupId
                                                         select grp).First();

                                string strGroupName = currentGroup.Name;
                                // Drops the leading backslash before conversion by fnDiskPath,
                                // e.g. \Docs\a.txt becomes Docs\a.txt.
                                String FilePath = fnDiskPath(objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1));

                                // The storage root depends on the database name chosen above.
                                string rootpath = CollabConstants.fnGetRootFolderPathFor(dbSettings.DatabaseNamespace.DatabaseName);
                                string strOldPath = string.Empty;
                                string strNewPhysicalPath = string.Empty;
                                                                
                                // One fixed group name keeps its files under
                                // root\DomainId\IndividualFiles. Every other group lives under
                                // root\DomainId\Collaboration plus the folder returned by
                                // Common.fnGetPhysicalFolderPath.
                                if (strGroupName == "084c762f9bd04bc68ce56b2d344d2a99")
                                {
                                    strOldPath = Path.Combine(rootpath, strDomainId, @"IndividualFiles", FilePath);
                                    // Leading backslashes are trimmed from the new path because
                                    // Path.Combine treats a rooted argument as a fresh start and
                                    // would drop the root and domain parts.
                                    strNewPhysicalPath = Path.Combine(rootpath, strDomainId, @"IndividualFiles", fnDiskPath(strNewPath.TrimStart(new char[] { '\\' })));
                                }
                                else//Collaboration
                                {
                                    strOldPath = Path.Combine(rootpath, strDomainId, @"Collaboration", Common.fnGetPhysicalFolderPath(currentGroup), FilePath);
                                    strNewPhysicalPath = Path.Combine(rootpath, strDomainId, @"Collaboration", Common.fnGetPhysicalFolderPath(currentGroup), fnDiskPath(strNewPath.TrimStart(new char[] { '\\' })));
                                }

                                    try
                                    {
                                        // A file is moved right away and counts as renamed only if
                                        // it existed at the old location. A folder is marked
                                        // successful here and is moved as a directory further
                                        // down.
                                        if (blnIsFolderSelected == false )
                                        {
                                            if (File.Exists(strOldPath))
                                            {
                                                // File.Move throws if the destination exists or the
                                                // source cannot be moved, which lands in the catch.
                                                File.Move(strOldPath, strNewPhysicalPath);
                                                blnIsPhysicalFileRenameSuccess = true;
                                            }
                                        }
                                        else
                                        {
                                            blnIsPhysicalFileRenameSuccess = true;
                                        }

                                    }
                                    catch (Exception)
                                    {
                                        //Rollback here
                                        var builderrollback = updateBuilder.Set(file => file.FullPath, strOldFullPath);
                                        // Only FullPath is reverted; ModifiedOn and the appended
                                        // transaction keep their new values.
                                        var DBresultrollback = fileCollection.UpdateOne(file => file.Id == strFileId, builderrollback);

                                    }
                                

                                // Folder branch: move the directory, then rewrite the paths of
                                // everything under it.
                                if (blnIsFolderSelected && blnIsPhysicalFileRenameSuccess)
                                {
                                    // Matches documents in the same group whose path starts with
                                    // the old folder path, compared in lower case, skipping status
                                    // 4. The folder's own document already holds the new path, so
                                    // it matches only if the new path starts with the old one.
                                    List<FileDoc> currentFiles = (from file in fileCollection.AsQueryable()
                                                                  where file.FullPath.ToLower().StartsWith(objOldFile.FullPath.ToLower()) && file.GroupId == objOldFile.GroupId && file.CurrentStatus != 4
                                                                  select file).ToList();


                                    bool blnIsPhysicalDirectoryRenameSuccess = false;
                                    // Rebuilds the same old and new disk paths as above; none of
                                    // their inputs have changed.
                                    FilePath = fnDiskPath(objOldFile.FullPath.Substring(1, objOldFile.FullPath.Length - 1));
                                    strOldPath = string.Empty;
                                    strNewPhysicalPath = string.Empty;

                                    if (strGroupName == "084c762f9bd04bc68ce56b2d344d2a99")
                                    {
                                        strOldPath = Path.Combine(rootpath, strDomainId, @"IndividualFiles", FilePath);
                                        strNewPhysicalPath = Path.Combine(rootpath, strDomainId, @"IndividualFiles", fnDiskPath(strNewPath.TrimStart(new char[] { '\\' })));
                                    }
                                    else//Collaboration
                                    {                                        
                                        strOldPath = Path.Combine(rootpath, strDomainId, @"Collaboration", Common.fnGetPhysicalFolderPath(currentGroup), FilePath);
                                        strNewPhysicalPath = Path.Combine(rootpath, strDomainId, @"Collaboration", Common.fnGetPhysicalFolderPath(currentGroup), fnDiskPath(strNewPath.TrimStart(new char[] { '\\' })));
                                    }

                                    // If the old directory is absent, nothing moves and the child
                                    // records keep their paths. A failed Directory.Move, e.g.
                                    // because the target exists, leaves its message in
                                    // strDenialReason.
                                    if (Directory.Exists(strOldPath))
                                    {
                                        try
                                        {
                                            Directory.Move(strOldPath, strNewPhysicalPath);
                                            blnIsPhysicalDirectoryRenameSuccess = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            strDenialReason = ex.Message;
                                        }
                                    }



                                    if (blnIsPhysicalDirectoryRenameSuccess)
                                    {
                                        //Lets update the database
                                        foreach (FileDoc renameFile in currentFiles)
                                        {
                                            string newFullPath = renameFile.FullPath;
                                            // Replace swaps every occurrence of the old folder
                                            // path, e.g. \Docs\sub\a.txt becomes \Papers\sub\a.txt
                                            // when \Docs\ is renamed to \Papers\.
                                            newFullPath = newFullPath.Replace(objOldFile.FullPath, strNewPath);

                                            //Update the database
                                            var builder1 = updateBuilder.Set(currentFile => currentFile.FullPath, newFullPath)
                                                .Set(currentFile => currentFile.ModifiedOn, DateTime.UtcNow);

                                            // Children get only a new path and ModifiedOn; unlike
                                            // the renamed record itself, no transaction is
                                            // appended to them.
                                            var DBResult1 = fileCollection.UpdateOne(file => file.Id == renameFile.Id, builder1);

                                            #region Group Indexing
                                            // Applies the same top-level folder test to the
                                            // child's path as it was before the rename.
                                            string folderpath = renameFile.FullPath;
                                            int intfolderCount = folderpath.Where(x => x == '\\').Count();

                                            if (intfolderCount == 2 && folderpath.EndsWith(@"\"))
                                            {
                                                GroupContext objGroupContext = new GroupContext();
                                                objGroupContext.fnIndexGroupForTopLevelfolders(strDomainId, intIdentityType, objGroup);
                                                
                                            }
                                            #endregion

                                        }


                                        //update folder change time
                                        if (blnIsFolderSelected && blnIsPhysicalFileRenameSuccess)
                                        {
                                            // Lists what now sits under the new prefix in the same
                                            // group with status other than 4. This includes the
                                            // renamed folder, whose path equals the prefix.
                                            List<FileDoc> newFiles = (from file in fileCollection.AsQueryable()
                                                                      where file.FullPath.ToLower().StartsWith(strNewPath.ToLower()) && file.GroupId == objOldFile.GroupId && file.CurrentStatus != 4
                                                                      select file).ToList();

                                            // Reloads the folder document so the change-time
                                            // adjustment and the audit see its updated values.
                                            var updatedFile = (from file in fileCollection.AsQueryable()
                                                               where file.Id == strFileId
                                                               select file).First();
                                            // Hands the renamed record to adjustFolderChangeTime
                                            // with the same domain, identity type and client
                                            // settings.
                                            adjustFolderChangeTime(updatedFile, strDomainId, intIdentityType, true, clientSettings);


                                            // A folder rename returns the listing under the new
                                            // path rather than a single record.
                                            objReturn = new ReturnObject(true, null, newFiles);


                                            //AuditEntry in db
                                            string strAuditAction = "rename_file";
                                            // Always true in this branch, so folder renames are
                                            // audited as rename_folder.
                                            if (blnIsFolderSelected)
                                            {
                                                strAuditAction = "rename_folder";
                                            }
                                            // The audit keeps full JSON copies of the document
                                            // before and after the rename.
                                            AuditDoc objAuditEntry = new AuditDoc
                                            {
                                                Action = strAuditAction,
                                                ActionOn = DateTime.UtcNow,
                                                NewDataJson = updatedFile.ToJson(),
                                                OldDataJson = objOldFile.ToJson(),
                                                ActionBy = strIdentity
                                            };
                                            // The audit entry goes to the same database as the
                                            // files.
                                            AuditContext.fnAddAuditEntryV2(objAuditEntry, dbSettings.DatabaseNamespace.DatabaseName, clientSettings);
                                        }

                                    }


                                }
                                else
                                {
                                    //this is for file
                                    if (blnIsFolderSelected == false && blnIsPhysicalFileRenameSuccess)
                                    {
                                        // Reloads the file so the response and audit carry the new
                                        // path and ModifiedOn.
                                        var updatedFile = (from file in fileCollection.AsQueryable()
                                                           where file.Id == strFileId
                                                           select file).First();
                                        // A file rename returns just the updated file document.
                                        objReturn = new ReturnObject(true, null, updatedFile);
                                        adjustFolderChangeTime(updatedFile, strDomainId, intIdentityType, true, clientSettings);


                                        //AuditEntry in db
                                        string strAuditAction = "rename_file";
                                        // Never true in the file branch, so file renames are
                                        // audited as rename_file.
                                        if (blnIsFolderSelected)
                                        {
                                            strAuditAction = "rename_folder";
                                        }
                                        AuditDoc objAuditEntry = new AuditDoc
                                        {
                                            Action = strAuditAction,
                                            ActionOn = DateTime.UtcNow,
                                            NewDataJson = updatedFile.ToJson(),
                                            OldDataJson = objOldFile.ToJson(),
                                            ActionBy = strIdentity
                                        };
                                        AuditContext.fnAddAuditEntryV2(objAuditEntry, dbSettings.DatabaseNamespace.DatabaseName, clientSettings);

                                    }
                                    else
                                    {
                                        // Reached when the file did not exist at the old disk
                                        // location or File.Move threw and the path was reset.
                                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_rename_WS_file, null);
                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                            + Environment.NewLine + "Error : Delete operation was not acknowledged", false, "");

                                    }
                                }




                            }
                            else
                            {
                                // The database write was not acknowledged, so nothing on disk was
                                // touched.
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_rename_WS_file, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                    + Environment.NewLine + "Error : Delete operation was not acknowledged", false, "");
                            }

                        }
                        else
                        {
                            // The denial reason, naming the identity that lacks write access, is
                            // returned to the caller and logged.
                            objReturn = new ReturnObject(false, strDenialReason, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                + Environment.NewLine + "Error : "+strDenialReason, false, "");
                        }
                    }
                    else
                    {
                        // Settings are missing for this domain and identity type, so nothing is
                        // read or changed.
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_rename + ". " + LocalString.DllLocalization.Settings_not_available_for_this_domain + strDomainId, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                            + Environment.NewLine + "Error : Settings not available for this domain" + strDomainId, false, "");
                    }
                }
                else
                {
                    // The parameters could not be parsed, so nothing is read or changed.
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_rename_WS_file, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                        + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false, "");
                }
            }
            catch (Exception ex)
            {

                // Any exception above, such as a missing file or group, becomes a generic
                // localized failure and is logged.
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_rename_WS_file, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            //Serialize
            string strOutput = JsonConvert.SerializeObject(objReturn);
            // The result is handed back as JSON text rather than thrown.
            return strOutput;
        }
    }
}
