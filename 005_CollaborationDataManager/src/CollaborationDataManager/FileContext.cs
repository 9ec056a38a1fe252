/*
 * Adds a file or folder entry to a group's collaboration area and returns the outcome as a
 * serialized ReturnObject JSON string. The single method parses the JSON parameters and checks
 * domain settings, path shape and the caller's group rights. It then inserts "Files" records for
 * any missing ancestor folders and reconciles what is already on disk with the database. A disk
 * item that has no live record is renamed aside, and stale records for it are marked with status
 * 4. When no live record exists it inserts the new FileDoc, refreshes group indexing for top-level
 * folders and updates activity data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Expects parameters to hold IdentityType, Identity, DomainId and a File object, and
        /// optionally FromSecureDeliveryService and file_status. A caller-supplied setting is
        /// reused for the database connection and passed on to adjustFolderChangeTime. Otherwise it
        /// is looked up for the resolved database name. Failures come back as a serialized
        /// ReturnObject rather than as an exception.
        /// </summary>
        private string fnAddCollabFileInit(string parameters, MongoClientSettings setting = null)
        {
            // Every branch below assigns this before the final serialization, including the outer
            // catch, so the caller always receives a ReturnObject in JSON form.
            ReturnObject objReturn = null;
            try
            {
                // Malformed JSON throws here and lands in the outer catch. Input that deserializes
                // to null, such as the literal null, takes the "could not parse" branch at the
                // bottom instead.
                dynamic jsonParameters = JsonConvert.DeserializeObject(parameters);
                if (jsonParameters != null)
                {
                    int identityType = jsonParameters.IdentityType;
                    string strIdentity = jsonParameters.Identity;
                    string strDomainId = jsonParameters.DomainId;
                    // The File payload becomes the FileDoc that is finally inserted. Its
                    // caller-supplied fields such as GroupId, FullPath and Tag are kept, and the
                    // server-side fields are overwritten later.
                    FileDoc objFile = jsonParameters.File.ToObject<FileDoc>();
                    bool fromSecureDelivery = false;
                    // The secure-delivery flag is optional. If the property is missing or cannot
                    // convert to bool, the exception is swallowed and the flag stays false.
                    try
                    {
                        // This flag only changes how an ancestor folder that already has records
                        // is handled in the loop further down.
                        fromSecureDelivery = jsonParameters.FromSecureDeliveryService;
                    }
                    catch (Exception)
                    {

                    }
                    bool goAhead = true;
                    string returnMessage = "";
                    bool isDirectory = false;
                    bool isFromZyncro = false;
                    // Like the flag above, file_status is optional and errors reading it are
                    // ignored. Only the exact string "1" sets the flag, and the flag only affects
                    // the status given to a new non-directory record.
                    try
                    {
                        if (jsonParameters.file_status != null && jsonParameters.file_status == "1")
                        {
                            isFromZyncro = true;
                        }
                    }
                    catch (Exception)
                    {

                    }
                    // A trailing backslash marks the entry as a folder. For example, "\Docs\" is a
                    // directory and "\Docs\a.txt" is a file. The flag decides between Directory
                    // and File checks on disk and between the initial statuses.
                    if (objFile.FullPath.EndsWith("\\"))
                    {
                        isDirectory = true;
                    }

                    if (goAhead)
                    {
                        // The settings check runs before the empty-domain check below, so an empty
                        // DomainId is first passed to SettingContext.
                        if (SettingContext.fnIsSettingAvailable(strDomainId, identityType))
                        {
                            if (!String.IsNullOrEmpty(strDomainId))
                            {
                                string physicalPath = string.Empty;
                                // The path must be rooted with a leading backslash and must pass
                                // fnIsPathValid. Otherwise nothing is touched and the invalid-path
                                // result is returned.
                                if (objFile.FullPath.StartsWith("\\") && fnIsPathValid(objFile.FullPath))
                                {
                                    // An IdentityType of 1 uses the shared "individual_users_db".
                                    // An IdentityType of 0 uses the domain with dots replaced, so
                                    // "example.com" becomes "example_com". Any other value leaves
                                    // the name empty.
                                    string databaseName = string.Empty;
                                    if (identityType == 1) databaseName = "individual_users_db";
                                    else if (identityType == 0) databaseName = strDomainId.Replace('.', '_');
                                    if (setting == null)
                                    {
                                        // The lookup result is written back into the parameter, so
                                        // the same settings object reaches adjustFolderChangeTime
                                        // at the end of the success path.
                                        setting = CollabConstants.fnGetClientSettings(databaseName);
                                    }
                                    var client = new MongoClient(setting);
                                    var database = client.GetDatabase(databaseName);
                                    var groups = database.GetCollection<GroupDoc>("Groups");
                                    // First() throws when no group has the file's GroupId. That
                                    // exception is caught by the outer catch and yields the
                                    // generic failed-to-start result.
                                    var grp = groups.AsQueryable().Where(grp1 => grp1.Id == objFile.GroupId).First();
                                    string strFullPath = objFile.FullPath.TrimStart('\\');
                                    string strRootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                                    string strGroupName = grp.Name;
                                    // The owner is compared without regard to case and skips the
                                    // rights check entirely. Every other caller needs a
                                    // MemberRights entry.
                                    if (!grp.Owner.Equals(strIdentity, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Identities are matched case-insensitively through
                                        // ToLower. If several entries match, only the first one's
                                        // HasAddFile value is used.
                                        var membersRights = grp.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIdentity.ToLower()).ToList();
                                        if (membersRights != null && membersRights.Count > 0)
                                        {
                                            MemberRightDoc memberRight = membersRights[0];
                                            if (!memberRight.HasAddFile)
                                            {
                                                goAhead = false;
                                                returnMessage = strIdentity + " does not have 'Add file' permission.";
                                            }
                                        }
                                        else
                                        {
                                            goAhead = false;
                                            returnMessage = strIdentity + "Is not a member of group " + grp.Name;
                                        }
                                    }

                                    // Everything below, including ancestor creation and disk
                                    // changes, runs only when the caller passed the ownership or
                                    // permission check.
                                    if (goAhead)
                                    {
                                        // Any exception while creating ancestor folder records is
                                        // swallowed here, and processing continues with the disk
                                        // reconciliation step.
                                        try
                                        {
                                            // RemoveEmptyEntries drops the empty pieces from the
                                            // leading and trailing backslashes. "\A\B\c.txt" gives
                                            // ["A","B","c.txt"], and "\A\B\" gives ["A","B"].
                                            string[] splitArray = objFile.FullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                                            if (splitArray.Length > 1)
                                            {
                                                var fileColl = database.GetCollection<FileDoc>("Files");
                                                string strParentFolderId = string.Empty;
                                                string strPhysicalPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                                                string strCurrentPath = @"\";
                                                // The loop stops before the last segment because
                                                // that segment is the entry itself, which is
                                                // inserted later. For "\A\B\c.txt" it checks "\A\"
                                                // and then "\A\B\".
                                                for (int i = 0; i < splitArray.Length - 1; i++)
                                                {
                                                    strCurrentPath = strCurrentPath + splitArray[i] + @"\";
                                                    // Paths are matched case-insensitively within the
                                                    // same group, and any CurrentStatus counts. A record
                                                    // with status 4 therefore still counts as existing
                                                    // unless the secure-delivery branch applies.
                                                    var files = fileColl.AsQueryable().Where(file => file.FullPath.ToLower() == strCurrentPath.ToLower() && file.GroupId == objFile.GroupId);
                                                    // When no record exists for this ancestor path, a
                                                    // folder record is created with the caller as owner.
                                                    // It inherits the new entry's GroupId and Tag so the
                                                    // hierarchy stays inside one group.
                                                    if (files == null || files.Count() == 0)
                                                    {
                                                        FileDoc objFileFolder = new FileDoc();
                                                        objFileFolder.Id = ObjectId.GenerateNewId().ToString();
                                                        objFileFolder.CreatedOn = DateTime.UtcNow;
                                                        objFileFolder.ModifiedOn = DateTime.UtcNow;
                                                        objFileFolder.FullPath = strCurrentPath;
                                                        objFileFolder.CurrentVersion = 1;
                                                        objFileFolder.CurrentStatus = 1;
                                                        objFileFolder.Transactions = new List<TransactionDoc>();
                                                        objFileFolder.CheckOuts = new List<ChecOutDoc>();
                                                        objFileFolder.Hash = null;
                                                        objFileFolder.Size = 0;
                                                        objFileFolder.FileType = 2;
                                                        objFileFolder.Owner = strIdentity;
                                                        objFileFolder.GroupId = objFile.GroupId;
                                                        // Each folder record gets its own short key from
                                                        // CollabConstants, separate from the key generated
                                                        // for the final entry.
                                                        string strFileKeyFolder = CollabConstants.CreateShortUniqueString();
                                                        objFileFolder.FileKey = strFileKeyFolder;
                                                        objFileFolder.Tag = objFile.Tag;
                                                        var filesColFolder = database.GetCollection<FileDoc>("Files");
                                                        filesColFolder.InsertOne(objFileFolder);

                                                        // A path with exactly two backslashes that ends in
                                                        // one, such as "\A\", is a folder directly under the
                                                        // group root. Creating one triggers group
                                                        // reindexing, while "\A\B\" with three backslashes
                                                        // does not.
                                                        int countOfSlashes = strCurrentPath.Where(x => x == '\\').Count();
                                                        if (countOfSlashes == 2 && strCurrentPath.EndsWith(@"\"))
                                                        {
                                                            GroupContext objGroupContext = new GroupContext();
                                                            objGroupContext.fnIndexGroupForTopLevelfolders(strDomainId, identityType, grp);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // For secure-delivery requests only, an existing
                                                        // ancestor path gets a fresh folder record when none
                                                        // of its matching records has CurrentStatus 1.
                                                        // Otherwise existing ancestors are left as they are.
                                                        if (fromSecureDelivery)
                                                        {
                                                            try
                                                            {
                                                                bool goAheadToAddFolder = true;
                                                                // The query is enumerated again here, after the
                                                                // Count above, so the database is read a second time
                                                                // for the same match.
                                                                foreach (var eachFile in files)
                                                                {
                                                                    if (eachFile.CurrentStatus == 1)
                                                                    {
                                                                        goAheadToAddFolder = false;
                                                                    }
                                                                }
                                                                // This builds the same folder record as the creation
                                                                // branch above, including the top-level reindex
                                                                // check. Errors are swallowed by the surrounding
                                                                // try.
                                                                if (goAheadToAddFolder)
                                                                {
                                                                    FileDoc objFileFolder = new FileDoc();
                                                                    objFileFolder.Id = ObjectId.GenerateNewId().ToString();
                                                                    objFileFolder.CreatedOn = DateTime.UtcNow;
                                                                    objFileFolder.ModifiedOn = DateTime.UtcNow;
                                                                    objFileFolder.FullPath = strCurrentPath;
                                                                    objFileFolder.CurrentVersion = 1;
                                                                    objFileFolder.CurrentStatus = 1;
                                                                    objFileFolder.Transactions = new List<TransactionDoc>();
                                                                    objFileFolder.CheckOuts = new List<ChecOutDoc>();
                                                                    objFileFolder.Hash = null;
                                                                    objFileFolder.Size = 0;
                                                                    objFileFolder.FileType = 2;
                                                                    objFileFolder.Owner = strIdentity;
                                                                    objFileFolder.GroupId = objFile.GroupId;
                                                                    string strFileKeyFolder = CollabConstants.CreateShortUniqueString();
                                                                    objFileFolder.FileKey = strFileKeyFolder;
                                                                    objFileFolder.Tag = objFile.Tag;
                                                                    var filesColFolder = database.GetCollection<FileDoc>("Files");
                                                                    filesColFolder.InsertOne(objFileFolder);

                                                                    int countOfSlashes = strCurrentPath.Where(x => x == '\\').Count();
                                                                    if (countOfSlashes == 2 && strCurrentPath.EndsWith(@"\"))
                                                                    {
                                                                        GroupContext objGroupContext = new GroupContext();
                                                                        objGroupContext.fnIndexGroupForTopLevelfolders(strDomainId, identityType, grp);
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception)
                                                            {

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {

                                        }

                                        // The database path is mapped to its location on disk
                                        // using the root folder, the domain and the group. Both
                                        // the existence checks and the rename targets below are
                                        // derived from this value.
                                        physicalPath = fnGetCollabPhysicalPath(strRootFolderPath, strDomainId, grp, objFile.FullPath);
                                        bool isAlreadyExist = false;
                                        if (isDirectory)
                                        {
                                            // A folder already on disk is treated as existing only
                                            // if a live record (CurrentStatus other than 4) backs
                                            // it. Otherwise the disk contents are renamed aside
                                            // and a new record is allowed.
                                            if (Directory.Exists(physicalPath))
                                            {
                                                isAlreadyExist = true;
                                                //verify db
                                                var files = database.GetCollection<FileDoc>("Files");
                                                // Live means any status except 4. A folder whose
                                                // records all have status 4 is not considered
                                                // present, even though it exists on disk.
                                                var list = files.AsQueryable().Where(file => file.FullPath.ToLower() == objFile.FullPath.ToLower() && file.GroupId == objFile.GroupId && file.CurrentStatus != 4).ToList();
                                                if (list != null && list.Count > 0)
                                                {
                                                    isAlreadyExist = true;
                                                }
                                                else
                                                {
                                                    string strRootPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                                                    // Records with status 4 for this exact path decide
                                                    // how the leftover folder is renamed. If there are
                                                    // any, items are suffixed with record ids. If there
                                                    // are none, the folder gets a timestamped suffix.
                                                    list = files.AsQueryable().Where(file => file.FullPath.ToLower() == objFile.FullPath.ToLower() && file.GroupId == objFile.GroupId && file.CurrentStatus == 4).ToList();
                                                    if (list != null && list.Count > 0)
                                                    {
                                                        // The newest record by CreatedOn supplies the id
                                                        // appended to the top folder's name in the final
                                                        // rename step.
                                                        var sortedList = list.OrderByDescending(x => x.CreatedOn).ToList();
                                                        var latestCreated = sortedList[0];
                                                        string createdFileId = latestCreated.Id;
                                                        //move folder
                                                        string[] files2 = Directory.GetFiles(physicalPath, "*.*", SearchOption.AllDirectories);
                                                        for (int i = 0; i < files2.Length; i++)
                                                        {
                                                            // The group's physical root is rebuilt for each
                                                            // file. Files whose path does not contain it are
                                                            // skipped, and for the rest the text after the root
                                                            // is used as the stored FullPath to look up.
                                                            string strPhysicalPath = Path.Combine(strRootPath, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(grp));
                                                            string strPathInDB = files2[i];
                                                            if (strPathInDB.IndexOf(strPhysicalPath) >= 0)
                                                            {
                                                                strPathInDB = strPathInDB.Substring(strPhysicalPath.Length);
                                                                if (list != null)
                                                                    list.Clear();
                                                                // This lookup ignores status, so the newest record
                                                                // for that path is used whether or not it is live.
                                                                list = files.AsQueryable().Where(file => file.FullPath.ToLower() == strPathInDB.ToLower() && file.GroupId == objFile.GroupId).ToList();
                                                                if (list != null && list.Count > 0)
                                                                {
                                                                    var sortedList1 = list.OrderByDescending(x => x.CreatedOn).ToList();
                                                                    if (sortedList1.Count > 0)
                                                                    {
                                                                        var latestCreated1 = sortedList1[0];
                                                                        try
                                                                        {
                                                                            // The file is renamed in place by appending "_" and
                                                                            // the record id, for example "x.txt" becomes
                                                                            // "x.txt_<id>". The record is then marked with
                                                                            // status 4 and a new ModifiedOn if it was not
                                                                            // already status 4.
                                                                            string strPathToMove = files2[i] + "_" + latestCreated1.Id;
                                                                            File.Move(files2[i], strPathToMove);

                                                                            if (latestCreated1.CurrentStatus != 4)
                                                                            {
                                                                                var builder = new UpdateDefinitionBuilder<FileDoc>();
                                                                                var update = builder.Set(file => file.CurrentStatus, 4).Set(file => file.ModifiedOn, DateTime.UtcNow);
                                                                                // Each stale record is updated by its own Id with a
                                                                                // single UpdateOne. A failed move skips this update
                                                                                // because both steps sit in the same try.
                                                                                var result = files.UpdateOne(file => file.Id == latestCreated1.Id, update);
                                                                            }
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // Subfolders are handled after the files. They are
                                                        // looked up the same way and renamed with their
                                                        // newest record's id.
                                                        string[] directories = Directory.GetDirectories(physicalPath, "*.*", SearchOption.AllDirectories);
                                                        if (directories != null && directories.Length > 0)
                                                        {
                                                            List<string> directoryList = new List<string>(directories);
                                                            // Sorting by path length puts the deepest folders
                                                            // first. For example, "...\A\B" is renamed before
                                                            // "...\A", so a child's path is still valid when its
                                                            // turn comes. If the parent were renamed first, the
                                                            // child move would throw and be skipped.
                                                            var sortedDirectories = directoryList.OrderByDescending(x => x.Length).ToList();
                                                            for (int i = 0; i < sortedDirectories.Count; i++)
                                                            {
                                                                string strPhysicalPath = Path.Combine(strRootPath, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(grp));
                                                                string strPathInDB = sortedDirectories[i];
                                                                if (strPathInDB.IndexOf(strPhysicalPath) >= 0)
                                                                {
                                                                    strPathInDB = strPathInDB.Substring(strPhysicalPath.Length);
                                                                    if (list != null)
                                                                        list.Clear();
                                                                    list = files.AsQueryable().Where(file => file.FullPath.ToLower() == strPathInDB.ToLower() && file.GroupId == objFile.GroupId).ToList();
                                                                    if (list != null && list.Count > 0)
                                                                    {
                                                                        var sortedList1 = list.OrderByDescending(x => x.CreatedOn).ToList();
                                                                        if (sortedList1.Count > 0)
                                                                        {
                                                                            var latestCreated1 = sortedList1[0];
                                                                            try
                                                                            {
                                                                                string strP1 = sortedDirectories[i];
                                                                                // The trailing backslash is trimmed so the suffix
                                                                                // becomes "X_<id>" rather than a new path segment
                                                                                // under X.
                                                                                if (strP1.EndsWith(@"\"))
                                                                                {
                                                                                    strP1 = strP1.TrimEnd('\\');
                                                                                }
                                                                                string strPathToMove = strP1 + "_" + latestCreated1.Id;
                                                                                Directory.Move(strP1, strPathToMove);

                                                                                if (latestCreated1.CurrentStatus != 4)
                                                                                {
                                                                                    var builder = new UpdateDefinitionBuilder<FileDoc>();
                                                                                    var update = builder.Set(file => file.CurrentStatus, 4).Set(file => file.ModifiedOn, DateTime.UtcNow);
                                                                                    var result = files.UpdateOne(file => file.Id == latestCreated1.Id, update);
                                                                                }
                                                                            }
                                                                            catch (Exception)
                                                                            {
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        //move physical folder
                                                        try
                                                        {
                                                            // Last, the requested folder itself is renamed with
                                                            // the newest status-4 record's id. Any failure is
                                                            // ignored.
                                                            string strPath = physicalPath;
                                                            if (strPath.EndsWith(@"\"))
                                                            {
                                                                strPath = strPath.TrimEnd('\\');
                                                            }
                                                            string strPathToMove = strPath + "_" + createdFileId;
                                                            Directory.Move(physicalPath, strPathToMove);
                                                        }
                                                        catch (Exception)
                                                        {

                                                        }
                                                    }
                                                    else
                                                    {
                                                        //move physical folder
                                                        string strPathToMove = physicalPath + "_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + "_UNHANDELED";
                                                        Directory.Move(physicalPath, strPathToMove);
                                                    }
                                                    // After the disk contents are renamed aside, the
                                                    // folder counts as new and a fresh record is
                                                    // inserted below.
                                                    isAlreadyExist = false;
                                                }
                                            }
                                            else
                                            {
                                                //create directory
                                                System.IO.Directory.CreateDirectory(physicalPath);
                                            }
                                        }
                                        else
                                        {
                                            // A file on disk counts as existing when a live record
                                            // backs it. If only status-4 records exist, the disk
                                            // file is renamed with the newest record's id
                                            // appended.
                                            if (File.Exists(physicalPath))
                                            {
                                                isAlreadyExist = true;
                                                //verify db
                                                var files = database.GetCollection<FileDoc>("Files");
                                                var list = files.AsQueryable().Where(file => file.FullPath.ToLower() == objFile.FullPath.ToLower() && file.GroupId == objFile.GroupId && file.CurrentStatus != 4).ToList();
                                                if (list != null && list.Count > 0)
                                                {
                                                    isAlreadyExist = true;
                                                }
                                                else
                                                {
                                                    string strRootPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                                                    if (list != null)
                                                        list.Clear();
                                                    list = files.AsQueryable().Where(file => file.FullPath.ToLower() == objFile.FullPath.ToLower() && file.GroupId == objFile.GroupId && file.CurrentStatus == 4).ToList();
                                                    if (list != null && list.Count > 0)
                                                    {
                                                        string strPhysicalPath = Path.Combine(strRootPath, strDomainId, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(grp));

                                                        var sortedList = list.OrderByDescending(x => x.CreatedOn).ToList();
                                                        if (sortedList.Count > 0)
                                                        {
                                                            var latestCreated = sortedList[0];

                                                            try
                                                            {
                                                                // This follows the same "_<id>" naming as the files
                                                                // moved during folder reconciliation. Unlike that
                                                                // path, no record status is changed here.
                                                                string strPathToMove = physicalPath + "_" + latestCreated.Id;
                                                                File.Move(physicalPath, strPathToMove);
                                                            }
                                                            catch (Exception)
                                                            {

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Server-controlled fields overwrite the caller's values,
                                        // including a new ObjectId, UTC timestamps, version 1, an
                                        // empty history, a null hash, size 0 and a fresh FileKey.
                                        if (isAlreadyExist == false)
                                        {
                                            objFile.Id = ObjectId.GenerateNewId().ToString();
                                            objFile.CreatedOn = DateTime.UtcNow;
                                            objFile.ModifiedOn = DateTime.UtcNow;
                                            objFile.CurrentVersion = 1;
                                            // Directories start with status 1 and files with
                                            // status 3. Files flagged by file_status "1" get
                                            // status 6 instead.
                                            if (isDirectory)
                                            {
                                                objFile.CurrentStatus = 1;
                                            }
                                            else
                                            {
                                                objFile.CurrentStatus = 3;
                                                if (isFromZyncro)
                                                {
                                                    objFile.CurrentStatus = 6;
                                                }
                                            }
                                            objFile.Transactions = new List<TransactionDoc>();
                                            objFile.CheckOuts = new List<ChecOutDoc>();
                                            objFile.Hash = null;
                                            objFile.Size = 0;
                                            objFile.FileType = 2;
                                            objFile.Owner = strIdentity;
                                            string strFileKey = CollabConstants.CreateShortUniqueString();
                                            objFile.FileKey = strFileKey;
                                            var filesCol = database.GetCollection<FileDoc>("Files");
                                            filesCol.InsertOne(objFile);

                                            // The same top-level rule applies to the new entry.
                                            // "\Reports\" triggers group reindexing, while
                                            // "\Reports\x.txt" and "\A\B\" do not.
                                            int countOfSlashesInNewFolder = objFile.FullPath.Where(x => x == '\\').Count();
                                            if (countOfSlashesInNewFolder == 2 && objFile.FullPath.EndsWith(@"\"))
                                            {
                                                GroupContext objGroupContext = new GroupContext();
                                                objGroupContext.fnIndexGroupForTopLevelfolders(strDomainId, identityType, grp);
                                            }
                                            // The success result carries the inserted FileDoc. If
                                            // a later call throws, the outer catch replaces this
                                            // result with a failure even though the record is
                                            // already stored.
                                            objReturn = new ReturnObject(true, null, objFile);
                                            // The group's last-activity date is updated in the
                                            // database that received the record.
                                            fnUpdateLastActivityDate(database.DatabaseNamespace.DatabaseName, objFile.GroupId);
                                            if (isDirectory)
                                            {
                                                // Only folders get this change-time adjustment,
                                                // which runs with the same connection settings used
                                                // for the insert.
                                                adjustFolderChangeTime(objFile, strDomainId, identityType, false, setting);
                                            }
                                        }
                                        else
                                        {
                                            // Only file paths are logged here, so a duplicate
                                            // folder returns the same failure without a log entry.
                                            objReturn = new ReturnObject(false, LocalString.DllLocalization.File_already_exists_at_this_location, null);
                                            if (!objFile.FullPath.EndsWith("\\"))
                                            {
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error : File already exists at this location, Path " + physicalPath, false);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The message built during the permission check, either a
                                        // missing 'Add file' right or no membership, is both
                                        // returned and logged.
                                        objReturn = new ReturnObject(false, returnMessage, null);
                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + returnMessage, false);
                                    }
                                }
                                else
                                {
                                    // Paths that are not rooted with a backslash or that fail
                                    // fnIsPathValid end here, before any database or disk access.
                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Invalid_path_provided, null);
                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error : Invalid path provided, Path : " + physicalPath, false);
                                }
                            }
                            else
                            {
                                // An empty DomainId that passed the settings check is rejected
                                // here.
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error: DomainId cannot be empty", false);
                            }
                        }
                        else
                        {
                            // The domain is appended to the localized failure text so the caller
                            // can see which domain lacked settings.
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder + " " + LocalString.DllLocalization.Domain + strDomainId, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error: Settings not available for this domain " + strDomainId, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, returnMessage, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error: " + returnMessage, false);
                    }
                }
                else
                {
                    // The raw parameters are written to the log to help diagnose input that parsed
                    // to null.
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false);
                }
            }
            catch (Exception er)
            {
                // Unexpected errors are logged in full, and the message is also logged on its own.
                // An empty string is returned as the data of the failure result.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), er);
                KHelperFunctions.KHelper.fnCaptureInfoToLogs(er.Message, false);
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_start_adding_file_to_collab, "");
            }
            // Every outcome is serialized the same way, so callers parse one JSON shape for both
            // success and failure.
            string strReturn = JsonConvert.SerializeObject(objReturn);
            return strReturn;
        }
    }
}
