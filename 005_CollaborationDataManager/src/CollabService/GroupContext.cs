/*
 * Rebuilds a group's list of top-level folders from its file records and saves it on the group.
 * The per-domain MongoDB database is chosen from the identity type. The group's folder paths are
 * filtered to those directly under the root, and deleted ones are marked. They are joined with '|'
 * and written to the group document in "Groups". The in-memory group is updated only after that
 * write is acknowledged. Any exception is logged and yields false.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;

using CommunicationLayer_GWPAuth;
using KHelperFunctions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConfigReader;
using MongoDB.Driver;
using MongoDB.Bson;

namespace CollabService
{
    public partial class GroupContext
    {
        public bool fnIndexGroupForTopLevelfolders(string strDomainId, int nIdenType, GroupDoc forGroup)
        {
            bool blnMethodStatus = false;

            try
            {
                // Nothing is read or written unless this setting check passes; the method then
                // returns false.
                bool isSettingAvailable = SettingContext.fnIsSettingAvailable(strDomainId, nIdenType);
                if (isSettingAvailable)
                {
                    string strTopLvlGroupFolder = "";

                    if (!string.IsNullOrEmpty(strDomainId))
                    {
                        string Idforcollab = string.Empty;

                        // Type 1 shares one database for individual users, while types 0 and 2 use
                        // a database named from the domain with dots replaced, e.g. "a.b.com"
                        // becomes "a_b_com".
                        if (nIdenType == 1)
                        {
                            Idforcollab = "individual_users_db";
                        }
                        else if(nIdenType == 0 || nIdenType==2)
                        {
                            Idforcollab = strDomainId.Replace('.', '_');
                        }

                        MongoClientSettings settings = CollabConstants.fnGetClientSettings(Idforcollab);
                        MongoClient dbClient = new MongoClient(settings);

                        IMongoDatabase database;
                        database = dbClient.GetDatabase(Idforcollab);

                        var GroupCollection = database.GetCollection<GroupDoc>("Groups");
                        var FileCollection = database.GetCollection<FileDoc>("Files");

                        // A trailing backslash is what marks a record as a folder here, so files
                        // are excluded.
                        var GetGroupTopLevelFolders = FileCollection.AsQueryable().Where(fl => fl.FullPath.EndsWith("\\") && fl.GroupId == forGroup.Id).ToList();
                        if (GetGroupTopLevelFolders != null && GetGroupTopLevelFolders.Count > 0)
                        {
                            for (int itemcnt = 0; itemcnt < GetGroupTopLevelFolders.Count; itemcnt++)
                            {
                                string strCollabFolder = GetGroupTopLevelFolders[itemcnt].FullPath;
                                int itemstrCnt = strCollabFolder.Where(x => x == '\\').Count();
                                // Exactly two backslashes means a root-level folder: "\Reports\"
                                // is kept, "\Reports\Q1\" has three and is skipped.
                                if (itemstrCnt == 2)
                                {
                                    // Status 4 entries stay listed but labelled, so "\Reports\"
                                    // becomes "\[DELETED] Reports\".
                                    if(GetGroupTopLevelFolders[itemcnt].CurrentStatus == 4)
                                    {
                                        strCollabFolder = strCollabFolder.TrimStart('\\');
                                        strCollabFolder = "\\[DELETED] " + strCollabFolder;
                                    }
                                    strTopLvlGroupFolder = strTopLvlGroupFolder + strCollabFolder + "|";
                                }
                            }
                        }
                        // Drops the separator left after the last entry; with no matching folders
                        // the stored value is an empty string, clearing any earlier list.
                        strTopLvlGroupFolder = strTopLvlGroupFolder.TrimEnd('|');

                        var filter = Builders<GroupDoc>.Filter.Eq(grp => grp.Id, forGroup.Id);
                        var TopFolderUpdate = Builders<GroupDoc>.Update.Set(grp => grp.top_level_folders, strTopLvlGroupFolder);

                        var resultforUpdateTopLvlFolders = GroupCollection.UpdateOne(filter, TopFolderUpdate);
                        if (resultforUpdateTopLvlFolders.IsAcknowledged)
                        {
                            blnMethodStatus = true;
                            // Keeps the caller's object in step with the stored document only when
                            // the write succeeded.
                            forGroup.top_level_folders = strTopLvlGroupFolder;
                        }
                        else
                        {
                            // Logged with no exception object, since the update returned normally
                            // but was not acknowledged.
                            KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), null, "Failed to add root folder list fo group", "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");

                blnMethodStatus = false;
            }

            return blnMethodStatus;
        }
    }
}
