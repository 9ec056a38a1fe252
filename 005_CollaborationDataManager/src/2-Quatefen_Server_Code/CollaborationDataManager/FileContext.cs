/*
 * Propagates a change to one file up through its ancestor folders and its group in MongoDB. It
 * picks a database from the identity type, then derives the file's parent path. A root-level item
 * only stamps the group's content_modified_date. Otherwise, when bUpdate is set, it walks each
 * ancestor folder from the top down, recomputes its size and child count from its descendants, and
 * stamps one shared UTC time on each folder and on the group. Exceptions are logged and swallowed.
 */
using KHelperFunctions;
using MongoDB.Driver;
using System;
 
using System.Data;
using System.Linq;
using System.Reflection;
using static KHelperFunctions.KHelper;

namespace CollabService
{
    public partial class FileContext
    {

        #region Block 15: Utilities
        private FileDoc adjustFolderChangeTime(FileDoc objFile, string strDomain, int nIdenType, bool bUpdate = true,MongoClientSettings setting=null)
        {
            FileDoc folder = null;
            try
            {
                // Nothing is read or written unless a setting is available for this domain and
                // identity type; otherwise null is returned.
                if (SettingContext.fnIsSettingAvailable(strDomain, nIdenType))
                {
                    string strFilePath = objFile.FullPath;
                    string strDBName = string.Empty;
                    // Type 1 uses one shared database, while 0 or 2 derive it from the domain,
                    // e.g. "a.b.com" becomes "a_b_com". Any other type leaves the name empty.
                    if (nIdenType == 1)
                        strDBName = "individual_users_db";
                    else if (nIdenType == 0 || nIdenType == 2)
                        strDBName = strDomain.Replace('.', '_');
                    
                    // Client settings are looked up only when the caller did not pass them in.
                    if (setting == null)
                    {
                        setting = CollabConstants.fnGetClientSettings(strDBName);
                    }
                    var db = new MongoClient(setting).GetDatabase(strDBName);
                    // A folder path ends in a backslash; trimming it lets the next step yield the
                    // folder's parent rather than the folder itself, e.g. "\A\B\" becomes "\A\B".
                    if (strFilePath.EndsWith("\\"))
                    {
                        strFilePath = strFilePath.TrimEnd('\\');
                    }
                    // The +1 keeps the trailing separator, so "\A\B" gives "\A\" and "\f.txt"
                    // gives "\".
                    var strParentPath = strFilePath.Substring(0, strFilePath.LastIndexOf("\\") + 1);
                    if (strParentPath.Equals("\\"))
                    {
                        var strGroupID = objFile.GroupId;
                        var groupCollectionG = db.GetCollection<GroupDoc>("Groups");
                        GroupDoc groupRetG = null;
                        // First throws when no group with Status other than 2 matches, which sends
                        // control to the catch and skips the update.
                        groupRetG = groupCollectionG.AsQueryable().Where(group => group.Id == strGroupID && group.Status != 2).First();
                        if (groupRetG != null)
                        {
                            groupRetG.content_modified_date = DateTime.UtcNow;
                            var UpdateG = Builders<GroupDoc>.Update
                            .Set(group => group.content_modified_date, groupRetG.content_modified_date);
                            groupCollectionG.UpdateOne(group => group.Id == strGroupID, UpdateG);
                        }
                        return folder;
                    }
                    if (bUpdate)
                    {
                        // One timestamp is taken so every ancestor and the group receive the same
                        // modification time.
                        DateTime utcTime = DateTime.UtcNow;
                        // For "\A\B\" this yields ["A","B"], and the loop queries "\A\" and then
                        // "\A\B\", top-down.
                        string[] strPathArr = strParentPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        string strPathSearch = @"\";
                        var fileCollection = db.GetCollection<FileDoc>("Files");
                        foreach (string str in strPathArr)
                        {
                            strPathSearch += (str + "\\");
                            // The folder match ignores case and skips documents with CurrentStatus
                            // 4.
                            var resFile = fileCollection.AsQueryable().Where(file => file.FullPath.ToLower() == strPathSearch.ToLower()
                                                                           && file.GroupId == objFile.GroupId
                                                                           && file.CurrentStatus != 4).ToList();
                            // Every document whose path starts with the prefix counts, at any
                            // depth below the folder.
                            var resChildren = fileCollection.AsQueryable().Where(file => file.FullPath.StartsWith(strPathSearch) && file.GroupId == objFile.GroupId).ToList();
                            long nSize = 0;
                            long nChildren = 0;
                            foreach (FileDoc f in resChildren)
                            {
                                if(f.CurrentStatus != 4)
                                {
                                    // Only entries without a trailing backslash add to the size,
                                    // so folder documents add to the child count but not to the
                                    // size.
                                    if (!f.FullPath.EndsWith("\\"))
                                    {
                                        nSize = nSize + f.Size;
                                    }
                                    nChildren = nChildren + 1;
                                }
                                
                            }
                            // An ancestor with no matching document is skipped, and folder keeps
                            // the previous match.
                            if (resFile.Count() != 0)
                            {
                                folder = resFile.First();
                                if (folder != null)
                                {
                                    folder.content_modified_date = utcTime;
                                    var Update = Builders<FileDoc>.Update
                                    .Set(file => file.content_modified_date, folder.content_modified_date)
                                    .Set(file => file.Size, nSize)
                                    .Set(file => file.Children, nChildren);
                                    fileCollection.UpdateOne(file => file.Id == folder.Id, Update);
                                }
                            }                            
                        }

                        // Also update group
                        var strGroupID = objFile.GroupId;
                        var groupCollection = db.GetCollection<GroupDoc>("Groups");
                        GroupDoc groupRet = null;
                        groupRet = groupCollection.AsQueryable().Where(group => group.Id == strGroupID && group.Status != 2).First();
                        if (groupRet != null)
                        {
                            groupRet.content_modified_date = utcTime;
                            var Update = Builders<GroupDoc>.Update
                            .Set(group => group.content_modified_date, groupRet.content_modified_date);
                            groupCollection.UpdateOne(group => group.Id == strGroupID, Update);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged but not rethrown, so callers get whatever folder holds at
                // that point.
                fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            // Holds the deepest ancestor that was updated. It is null for root-level items, when
            // bUpdate is false, when no setting is available, or when no ancestor matched.
            return folder;
        }

        

        #endregion

    }
}
