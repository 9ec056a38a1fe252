/*
 * Lists the file and folder entries of one group stored in MongoDB, driven by a JSON parameter
 * string. The method parses the parameters, checks that settings exist for the domain, picks a
 * database by identity type, loads the group and can index its top-level folders first. What comes
 * back depends on the caller: reviewers get files with review_status 1 plus their parent folders,
 * other members get every entry not in status 4, and identity type 2 gets every entry, with
 * same-path duplicates pruned. Each failure is logged and returned as a ReturnObject with a false
 * flag and no list.
 */
namespace CollabService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MongoDB.Driver;


    /// <summary>
    /// Summary description for GroupContext
    /// </summary>
    public partial class GroupContext
    {
        /// <summary>
        /// Builds a ReturnObject whose payload is a list of FileDoc on success; when setting is
        /// passed in, it is used instead of the client settings looked up from the database name.
        /// </summary>
        private ReturnObject get_group_files(string strParameters, MongoDB.Driver.MongoClientSettings setting = null)
        {
            // Every branch below, the outer catch included, assigns ro before the single return.
            ReturnObject ro = null;
            try
            {
                // Parameters are read dynamically from the JSON; a null result here falls through
                // to the last else branch, which logs the raw string.
                dynamic parameters = Newtonsoft.Json.JsonConvert.DeserializeObject(strParameters);
                if (parameters != null)
                {
                    string strIden = parameters.Identity;
                    int nIdenType = parameters.IdentityType;
                    string strDomain = parameters.DomainId;
                    string strGroupId = parameters.GroupId;
                    bool bProcessTopLevelFolders = false;
                    // Index is optional; only when it is present is it read as the flag that asks
                    // for top-level folder indexing.
                    if (parameters.Index != null)
                    {
                        bProcessTopLevelFolders = parameters.Index;
                    }
                    string strFileId = "";
                    // fileId is read in its own try so a failure leaves strFileId empty, which the
                    // queries below treat as all files of the group rather than one file.
                    try
                    {
                        strFileId = parameters.fileId;
                    }
                    catch (System.Exception)
                    {
                    }
                    // Dots become underscores, so "corp.example" gives "corp_example"; this form
                    // is used for the settings lookup and, for identity types 0 and 2, as the
                    // database name.
                    strDomain = strDomain.Replace('.', '_');
                    if (SettingContext.fnIsSettingAvailable(strDomain, nIdenType))
                    {
                        if (!string.IsNullOrEmpty(strDomain))
                        {

                            // Identity type 1 uses the shared individual_users_db database, types
                            // 0 and 2 use the domain's own, and any other type leaves the name
                            // empty.
                            string strDBname = string.Empty;
                            if (nIdenType == 1)
                            {
                                strDBname = "individual_users_db";
                            }
                            else if (nIdenType == 0 || nIdenType == 2)
                            {
                                strDBname = strDomain.Replace('.', '_');
                            }

                            // Settings are only built here when the caller did not supply them.
                            if (setting == null)
                            {
                                setting = CollabConstants.fnGetClientSettings(strDBname);
                            }
                            var client = new MongoDB.Driver.MongoClient(setting);
                            var database = client.GetDatabase(strDBname);
                            var collection = database.GetCollection<GroupDoc>("Groups");

                            var Filecollection = database.GetCollection<FileDoc>("Files");

                            // First throws when no group has this id; the outer catch then turns
                            // it into a failed ReturnObject carrying the exception message.
                            GroupDoc group = collection.AsQueryable().Where(grp => grp.Id == strGroupId).First();

                            // Indexing runs before any file query, so the queries below read
                            // whatever it has written.
                            if (bProcessTopLevelFolders)
                            {
                                fnIndexGroupForTopLevelfolders(strDomain, nIdenType, group);
                            }
                            //mode-2 indicates non-collab mode, from workspace explorer web app.
                            //in this case, we should fetch all the files and folders irrespective of the reviewer rights
                            if (nIdenType != 2)
                            {
                                // The reviewer flag comes from the first member right whose
                                // identity matches the caller case-insensitively; with no match
                                // the caller is treated as a non-reviewer.
                                bool bIsReviewer = false;
                                var membersList = group.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIden.ToLower()).ToList();
                                if (membersList != null)
                                {
                                    if (membersList.Count > 0)
                                    {
                                        var memberRight = membersList[0];
                                        bIsReviewer = memberRight.Reviewer;
                                    }
                                }
                                if (bIsReviewer)
                                {
                                    List<FileDoc> listDistinctFiles = new List<FileDoc>();
                                    // Reviewers only see entries with review_status 1 that are not
                                    // in status 4, narrowed to one id when fileId was given.
                                    if (string.IsNullOrEmpty(strFileId))
                                    {
                                        listDistinctFiles = Filecollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == 2 && file.review_status == 1 && file.CurrentStatus != 4).ToList();
                                    }
                                    else
                                    {
                                        listDistinctFiles = Filecollection.AsQueryable().Where(file => file.GroupId == group.Id && file.Id == strFileId && file.FileType == 2 && file.review_status == 1 && file.CurrentStatus != 4).ToList();
                                    }
                                    // The list grows inside this loop and Count is re-read each
                                    // pass, so added folders are walked too; their parents are
                                    // already present and add nothing new.
                                    for (int i = 0; i < listDistinctFiles.Count; i++)
                                    {
                                        FileDoc newSelectedFile = listDistinctFiles[i];
                                        // For "\A\B\doc.txt" the split gives ["A","B","doc.txt"];
                                        // the inner loop skips the last element and builds "\A\"
                                        // then "\A\B\", so folder entries are matched by paths
                                        // that end in a backslash.
                                        string[] folders = newSelectedFile.FullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                                        string strPathElement = "\\";
                                        for (int j = 0; j < folders.Length - 1; j++)
                                        {
                                            strPathElement += folders[j] + '\\';
                                            // The database is only queried when the folder is not
                                            // already in the list, which keeps this step from
                                            // adding the same folder twice.
                                            if (listDistinctFiles.Find(x => x.FullPath.Equals(strPathElement,StringComparison.OrdinalIgnoreCase)) == null)
                                            {
                                                // The parent folder is fetched without any
                                                // review_status condition, so the result holds the
                                                // full chain of parent folders for each reviewable
                                                // file.
                                                FileDoc fileToAdd = Filecollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == 2 && file.FullPath.ToLower() == strPathElement.ToLower() && file.CurrentStatus != 4).FirstOrDefault();
                                                if (fileToAdd != null)
                                                {
                                                    listDistinctFiles.Add(fileToAdd);
                                                }
                                            }
                                        }
                                    }
                                    ro = new ReturnObject(true, "", listDistinctFiles);
                                }
                                else
                                {
                                    // Non-reviewers get every entry not in status 4, with the same
                                    // optional narrowing to one file id.
                                    List<FileDoc> listDistinctFiles = new List<FileDoc>();
                                    if (string.IsNullOrEmpty(strFileId))
                                    {
                                        listDistinctFiles = Filecollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == 2 && file.CurrentStatus != 4).ToList();
                                    }
                                    else
                                    {
                                        listDistinctFiles = Filecollection.AsQueryable().Where(file => file.GroupId == group.Id && file.Id == strFileId && file.FileType == 2 && file.CurrentStatus != 4).ToList();
                                    }
                                    ro = new ReturnObject(true, "", listDistinctFiles);
                                }
                            }
                            else
                            {
                                // Here status 4 entries are included and fileId is not applied,
                                // which is why same-path duplicates can appear and are pruned
                                // below.
                                List<FileDoc> listDistinctFiles = Filecollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == 2).ToList();
                                //Temporary code to fix duplicate issue 
                                try
                                {
                                    //Grouping the duplicate file paths into a new collection

                                    var duplicatesQuery = from x in listDistinctFiles
                                                          group x by x.FullPath into g
                                                          where g.Count() > 1
                                                          select g.Key;
                                    // Grouping uses the exact FullPath, so paths that differ only
                                    // in case are not grouped, but the lookups below compare
                                    // lowercased paths and pick up every case variant of a grouped
                                    // path.
                                    List<string> duplicateFilePaths = duplicatesQuery.ToList();


                                    //Working on filtered collection of duplicates
                                    if (duplicateFilePaths != null)
                                    {
                                        if (duplicateFilePaths.Count > 0)
                                        {
                                            for (int listCounter = 0; listCounter < duplicateFilePaths.Count; listCounter++)
                                            {
                                                bool fileDigit0Found = false;
                                                string strDuplicatePath = duplicateFilePaths[listCounter];
                                                // Only folder-style paths, ending in a backslash,
                                                // are checked for an entry not in status 4; for
                                                // other paths fileDigit0Found stays false.
                                                if (strDuplicatePath.EndsWith("\\"))
                                                {
                                                    var oSameFiles = listDistinctFiles.AsQueryable().Where(@file => file.FullPath.ToLower() == strDuplicatePath.ToLower() && @file.CurrentStatus != 4).ToList();
                                                    if (oSameFiles.Count > 0)
                                                    {
                                                        fileDigit0Found = true;
                                                    }
                                                }
                                                var oTempDups = listDistinctFiles.AsQueryable().Where(@file => file.FullPath.ToLower() == strDuplicatePath.ToLower() && @file.CurrentStatus == 4).ToList();
                                                //Checking if fileDigit0found if so just delete the documents who's status is 4
                                                if (oTempDups != null)
                                                {
                                                    if (oTempDups.Count > 0)
                                                    {
                                                        // The status 4 copies are ordered newest first by
                                                        // ModifiedOn, so index 0 is the most recently
                                                        // modified one.
                                                        var orderedOFiles = oTempDups.OrderByDescending(@file => @file.ModifiedOn).ToList();
                                                        // With no live folder entry, the newest status 4
                                                        // copy stays and the rest are removed; for copies
                                                        // modified at t1 < t2 < t3, only the t3 copy is
                                                        // kept.
                                                        if (!fileDigit0Found)
                                                        {
                                                            if (orderedOFiles.Count > 1)
                                                            {
                                                                for (int nextFilesCounter = 1; nextFilesCounter < orderedOFiles.Count; nextFilesCounter++)
                                                                {

                                                                    listDistinctFiles.Remove(orderedOFiles[nextFilesCounter]);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            //remove all the deleted files
                                                            if (orderedOFiles.Count > 0)
                                                            {
                                                                // When a folder entry not in status 4 exists, every
                                                                // status 4 copy of that path is removed, leaving
                                                                // only the live entries; duplicates not in status 4
                                                                // are never removed.
                                                                for (int nextFilesCounter = 0; nextFilesCounter < orderedOFiles.Count; nextFilesCounter++)
                                                                {

                                                                    listDistinctFiles.Remove(orderedOFiles[nextFilesCounter]);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Errors during pruning are only logged, and the list,
                                    // possibly partly pruned, is still returned as a success.
                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error :" + e.Message, false);
                                }
                                //Temporary code end
                                ro = new ReturnObject(true, "", listDistinctFiles);
                            }
                        }
                        else
                        {
                            // This branch runs when the domain is empty after the settings check
                            // passed; the specific reason goes to the log and the caller gets the
                            // generic failure text.
                            string strError = "";
                            if (string.IsNullOrEmpty(strDomain))
                            {
                                strError = "Error: Domain name is empty.";
                            }
                            ro = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + strError, false);
                        }
                    }
                    else
                    {
                        // The failure message names the domain in its underscored form, since the
                        // replacement above has already run.
                        ro = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_workspace_file_list + LocalString.DllLocalization.Domain + strDomain, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error : Settings not available for this domain " + strDomain, false);
                    }
                }
                else
                {
                    ro = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_workspace_file_list, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod() + Environment.NewLine + "Error : Could not parse parameters" + Environment.NewLine + strParameters, false);
                }
            }
            catch (Exception exce)
            {
                // Any exception, including those from the MongoDB queries and from reading the
                // parameters, becomes a failure that carries the exception message and is logged
                // with the method name.
                ro = new ReturnObject(false, exce.Message, null);
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), exce, "");
            }
            return ro;
        }
    }
}
