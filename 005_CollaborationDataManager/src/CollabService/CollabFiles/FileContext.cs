/*
 * Answers a JSON request for the folders a caller may see under a path, grouped by collaboration
 * group, and returns the answer as a JSON-serialized ReturnObject. The request is parsed first.
 * Domain settings are checked next, then the required fields, then the path. After that a MongoDB
 * database is chosen from the identity type, and the caller's groups are read from "Groups" and
 * each group's folder documents from "Files". Agents, reviewers and other members each get a
 * different filter and different de-duplication. Each failure branch sets a false ReturnObject
 * with a localized message and writes a detailed log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using MongoDB.Driver;
using MongoDB.Bson;
using LocalString;
using KHelperFunctions;

namespace CollabService
{
    public partial class FileContext
    {
        #region Collab File list
        /// <summary>
        /// The input must be JSON with Identity, DomainId, IdentityType and Path. On success the
        /// result data is a List&lt;GroupFilesDoc&gt;; on any failure the data is null.
        /// </summary>
        private string fnGetCollabFileList(string strParameters)
        {
            // Each branch below assigns this before the final serialization, including the outer
            // catch.
            ReturnObject objResult = null;
            try
            {
                // Malformed JSON throws here and ends in the outer catch, which returns the
                // generic failure result.
                dynamic objParameters = JsonConvert.DeserializeObject(strParameters);

                if (objParameters != null)
                {
                    string strIden, strDomainName, strPath;
                    int iIdentityType;
                    strIden = objParameters.Identity;
                    strDomainName = objParameters.DomainId;
                    iIdentityType = objParameters.IdentityType;
                    strPath = objParameters.Path;
                    // Settings are checked before the fields, so a domain without settings fails
                    // with the domain-specific message even when other fields are empty.
                    if (SettingContext.fnIsSettingAvailable(strDomainName, iIdentityType) == true)
                    {
                        bool blnError = true;
                        // For identity type 2 only the domain and path are required, so an empty
                        // Identity is accepted.
                        if (iIdentityType == 2) //if the request is received from QA
                        {
                            blnError = string.IsNullOrEmpty(strDomainName) || string.IsNullOrEmpty(strPath);
                        }
                        else
                        {
                            // This expression is equivalent to: identity empty, or domain empty,
                            // or path empty.
                            blnError = !(!string.IsNullOrEmpty(strIden) && !string.IsNullOrEmpty(strDomainName)) || string.IsNullOrEmpty(strPath);
                        }

                        if (!blnError)
                        {
                            // The path must start with a backslash and also pass fnIsPathValid;
                            // "\Projects\" passes the prefix test and "Projects" fails it.
                            if (strPath.StartsWith("\\") && fnIsPathValid(strPath))
                            {
                                // DOMAINUSER reads the shared individual_users_db, while REDUSER
                                // and AGENT read a per-domain database whose name is the domain
                                // with dots turned into underscores, e.g. "example.com" becomes
                                // "example_com". Any other type leaves the name empty, and the
                                // empty name is still passed on.
                                string strDatabaseName = string.Empty;
                                if (iIdentityType == (int)enumUserTypes.DOMAINUSER) strDatabaseName = "individual_users_db";
                                else if (iIdentityType == (int)enumUserTypes.REDUSER || iIdentityType == (int)enumUserTypes.AGENT) strDatabaseName = strDomainName.Replace('.', '_');

                                // A new client is built on every call from the settings returned
                                // for this database name.
                                MongoClientSettings objClientSettings = CollabConstants.fnGetClientSettings(strDatabaseName);
                                MongoClient objMongoClient = new MongoClient(objClientSettings);
                                IMongoDatabase objMongoDatabase = objMongoClient.GetDatabase(strDatabaseName);
                                IMongoCollection<GroupDoc> objMongoGroupCollection = objMongoDatabase.GetCollection<GroupDoc>("Groups");
                                if (objMongoGroupCollection != null)
                                {
                                    // Holds the result list, and a group can contribute zero, one
                                    // or several entries to it.
                                    List<GroupFilesDoc> lstGroupFiles = new List<GroupFilesDoc>();
                                    List<GroupDoc> lstGroups = null;
                                    // Non-agents get groups where they are a member or the owner,
                                    // compared case-insensitively, excluding disabled groups.
                                    if (iIdentityType != (int)enumUserTypes.AGENT)
                                        lstGroups = objMongoGroupCollection.AsQueryable().Where(grp => (grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) || grp.Owner.ToLower() == strIden.ToLower()) && grp.Status != (int)enumGroupStatus.DISABLED).ToList();
                                    else
                                    {
                                        //agents get all groups, including approved groups that were deleted later
                                        lstGroups = objMongoGroupCollection.AsQueryable().ToList();

                                        //Removing duplicate groups and taking only the latest groups. Since here we have approved and deleted groups. There can be a scenario where an approved group will be deleted then we should not take the approved group details.
                                        try
                                        {
                                            // Finds group names that occur more than once in the
                                            // full list. GroupBy compares names exactly, while the
                                            // database re-query below compares them in lower case.
                                            List<string> lstDuplicateGroupNames = lstGroups.GroupBy(x => x.Name).Where(g => g.Count() > 1).Select(y => y.Key).ToList<string>();
                                            if (lstDuplicateGroupNames != null && lstDuplicateGroupNames.Count > 0)
                                            {
                                                for (int i = 0; i < lstDuplicateGroupNames.Count; i++)
                                                {
                                                    string strDuplicateName = lstDuplicateGroupNames[i];
                                                    // Re-queries the database for only the disabled
                                                    // groups with this name, so active copies of the
                                                    // name are never removed by this loop.
                                                    List<GroupDoc> objListDuplicateGroups = objMongoGroupCollection.AsQueryable().Where(grp => grp.Name.ToLower() == strDuplicateName.ToLower() && grp.Status == (int)enumGroupStatus.DISABLED).ToList();
                                                    if (objListDuplicateGroups != null && objListDuplicateGroups.Count > 0)
                                                    {
                                                        // Newest first by ModifiedOn; index 0 is kept and
                                                        // the rest are dropped. Example: three disabled
                                                        // copies modified at t1<t2<t3 leave only the t3 copy
                                                        // in lstGroups.
                                                        List<GroupDoc> objListOrder = objListDuplicateGroups.OrderByDescending(grp => grp.ModifiedOn).ToList<GroupDoc>();

                                                        if (objListOrder.Count > 1)//Removing other duplicate groups and taking the latest group for approval.
                                                        {
                                                            for (int j = 1; j < objListOrder.Count; j++)
                                                            {
                                                                // The re-queried documents are different instances
                                                                // from those in lstGroups, so the match is done by
                                                                // Id before Remove, which compares references.
                                                                GroupDoc objGroup = lstGroups.Find(x => x.Id == objListOrder[j].Id);
                                                                if (objGroup != null)
                                                                {
                                                                    lstGroups.Remove(objGroup);
                                                                }
                                                            }
                                                        }
                                                    }//Duplicate groups
                                                }//Duplicate names for loop.
                                            }//Duplicate group names association null
                                        }
                                        catch(Exception)
                                        {
                                            //Do nothing. next code will react.    
                                        }
                                        //Removing duplicate groups and taking only the latest groups.
                                    }
                                    // Files are queried separately for each group in the loop
                                    // below.
                                    IMongoCollection<FileDoc> objMongoFileCollection = objMongoDatabase.GetCollection<FileDoc>("Files");
                                    foreach (GroupDoc group in lstGroups)
                                    {
                                        if (iIdentityType != (int)enumUserTypes.AGENT)
                                        {
                                            // Only the caller's first MemberRights entry decides
                                            // reviewer status. An owner with no MemberRights entry
                                            // is treated as a non-reviewer.
                                            bool blnIsReviewer = false;
                                            List<MemberRightDoc> lstMembers = group.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIden.ToLower()).ToList<MemberRightDoc>();
                                            if (lstMembers != null && lstMembers.Count > 0)
                                            {
                                                MemberRightDoc objMember = lstMembers[0];
                                                blnIsReviewer = objMember.Reviewer;
                                            }

                                            if (blnIsReviewer)
                                            {
                                                // Reviewers see only approved, non-deleted folders
                                                // under the requested path.
                                                List<FileDoc> lstFiles1 = objMongoFileCollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == (int)enumFileTypes.FOLDER && file.FullPath.StartsWith(strPath) && file.review_status == (int)enumGroupFilesReviewStatus.APPROVED && file.CurrentStatus != (int)enumFileStatus.DELETED).ToList();

                                                // When a reviewer has no approved folder in a group,
                                                // that group adds nothing, unlike the non-reviewer
                                                // branch, which adds an entry even when it is empty.
                                                if (lstFiles1.Count > 0)
                                                {
                                                    GroupFilesDoc g = new GroupFilesDoc() { FilesInGroup = lstFiles1, GroupInfo = group };
                                                    lstGroupFiles.Add(g);
                                                    for (int i = 0; i < lstFiles1.Count; i++)
                                                    {
                                                        string strFullPath = lstFiles1[i].FullPath;
                                                        // Both slash kinds split the path, and empty
                                                        // segments from leading or trailing separators are
                                                        // dropped.
                                                        string[] strFoldersArray = strFullPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (strFoldersArray.Length > 0)
                                                        {
                                                            // Rebuilds each ancestor path and adds every
                                                            // non-deleted folder found at it, without a
                                                            // review-status filter. Example: "\A\B\" queries
                                                            // "\A\" and then "\A\B\", and each hit becomes its
                                                            // own GroupFilesDoc for the same group. The approved
                                                            // folder itself can therefore appear a second time.
                                                            string strPartialPath = @"\";
                                                            for (int j = 0; j < strFoldersArray.Length; j++)
                                                            {
                                                                strPartialPath = strPartialPath + strFoldersArray[j] + @"\";
                                                                // The rebuilt prefix always uses backslashes and
                                                                // ends with one, so only stored paths in that form
                                                                // match, compared case-insensitively.
                                                                List<FileDoc> lstPartialPathFile = objMongoFileCollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == (int)enumFileTypes.FOLDER && file.FullPath.ToLower() == strPartialPath.ToLower() && file.CurrentStatus != (int)enumFileStatus.DELETED).ToList();
                                                                if (lstPartialPathFile.Count > 0)
                                                                {
                                                                    GroupFilesDoc g1 = new GroupFilesDoc() { FilesInGroup = lstPartialPathFile, GroupInfo = group };
                                                                    lstGroupFiles.Add(g1);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Non-reviewer members see all non-deleted folders
                                                // under the path, whatever their review status.
                                                List<FileDoc> lstFiles1 = objMongoFileCollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == (int)enumFileTypes.FOLDER && file.FullPath.StartsWith(strPath) && file.CurrentStatus != (int)enumFileStatus.DELETED).ToList();
                                                GroupFilesDoc g = new GroupFilesDoc() { FilesInGroup = lstFiles1, GroupInfo = group };
                                                lstGroupFiles.Add(g);
                                            }
                                        }
                                        else
                                        {
                                            // Agents get every folder under the path, including
                                            // deleted ones, and these are then thinned by the
                                            // de-duplication below.
                                            List<FileDoc> objListFilesInGroup = objMongoFileCollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == (int)enumFileTypes.FOLDER && file.FullPath.StartsWith(strPath)).ToList();
                                            
                                            //Code to reject files/folders with the same path/name. This should be solved in the back end as there may be files with the same name/path.
                                            try
                                            {
                                                // Finds FullPath values that occur more than once
                                                // within this group, compared exactly.
                                                List<string> lstDuplicateFilePaths = objListFilesInGroup.GroupBy(x => x.FullPath).Where(g => g.Count() > 1).Select(y => y.Key).ToList<string>();
                                                if (lstDuplicateFilePaths != null && lstDuplicateFilePaths.Count > 0)
                                                {
                                                    for (int i = 0; i < lstDuplicateFilePaths.Count; i++)
                                                    {
                                                        bool blnIsActiveAdded = false;
                                                        string strDuplicatePath = lstDuplicateFilePaths[i];
                                                        // The check for an active copy runs only for paths
                                                        // ending in a backslash. For other duplicated paths
                                                        // the active copies stay and the newest deleted copy
                                                        // stays alongside them.
                                                        if (strDuplicatePath.EndsWith(@"\"))
                                                        {
                                                            List<FileDoc> objListActiveDuplicateFilesFolders = objListFilesInGroup.AsQueryable().Where(file => file.FullPath.ToLower() == strDuplicatePath.ToLower() && file.CurrentStatus != (int)enumFileStatus.DELETED).ToList();
                                                            if (objListActiveDuplicateFilesFolders.Count > 0)
                                                            {
                                                                blnIsActiveAdded = true;
                                                            }
                                                        }
                                                        // The deleted copies of this path, from the
                                                        // in-memory list rather than the database, so Remove
                                                        // below finds the same instances.
                                                        List<FileDoc> objListDeletedDuplicate = objListFilesInGroup.AsQueryable().Where(file => file.FullPath.ToLower() == strDuplicatePath.ToLower() && file.CurrentStatus == (int)enumFileStatus.DELETED).ToList();
                                                        if (objListDeletedDuplicate != null && objListDeletedDuplicate.Count > 0)
                                                        {
                                                            List<FileDoc> objListOrder = objListDeletedDuplicate.OrderByDescending(file => file.ModifiedOn).ToList<FileDoc>();
                                                            // With no active copy, the newest deleted copy is
                                                            // kept and older ones are removed. Example: deleted
                                                            // d1 (older) and d2 (newer) leave only d2.
                                                            if (!blnIsActiveAdded)
                                                            {
                                                                if (objListOrder.Count > 1)//Removing other duplicate items and taking the latest for approval.
                                                                {
                                                                    for (int j = 1; j < objListOrder.Count; j++)
                                                                    {
                                                                        objListFilesInGroup.Remove(objListOrder[j]);
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // With an active copy present, every deleted copy of
                                                                // the path is removed, so only the active ones
                                                                // remain.
                                                                if (objListOrder.Count > 0)//Removing all duplicate items if there is an active item available
                                                                {
                                                                    for (int j = 0; j < objListOrder.Count; j++)
                                                                    {
                                                                        objListFilesInGroup.Remove(objListOrder[j]);
                                                                    }
                                                                }
                                                            }
                                                        }//Duplicate deleted items
                                                    }
                                                }//Duplicate file association null
                                            }
                                            catch(Exception ex)
                                            {
                                                //Capture error and do nothing, next code will react.
                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error :" + ex.Message, false, "");
                                            }
                                            //Code to reject files/folders with the same path/name

                                            GroupFilesDoc g = new GroupFilesDoc() { FilesInGroup = objListFilesInGroup, GroupInfo = group };
                                            // Each agent group gets an entry even when no folder
                                            // remains.
                                            lstGroupFiles.Add(g);
                                        }
                                    }//Loop groups
                                    // Success even when the list is empty, e.g. when the caller
                                    // belongs to no group.
                                    objResult = new ReturnObject(true, null, lstGroupFiles);
                                }
                                else
                                {
                                    // The null check guards GetCollection, and this branch reports
                                    // its failure.
                                    objResult = new ReturnObject(false, DllLocalization.Could_not_get_group_collection, null);
                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not get group collection", false, "");
                                }
                            }//if path starts with \ and is a valid path with proper characters
                            else
                            {
                                // Reached when the path lacks the leading backslash or
                                // fnIsPathValid rejects it; the log records the rejected path.
                                objResult = new ReturnObject(false, DllLocalization.Failed_to_get_Collab_file_list, null);
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Invalid path provided, Path " + strPath, false, "");
                            }
                        }
                        else
                        {
                            // Later checks overwrite earlier ones, so only the last empty field is
                            // logged. Example: identity and path both empty logs "Error: Path is
                            // empty."
                            string strError = "";
                            if (string.IsNullOrEmpty(strIden))
                            {
                                strError = "Error: Identity is empty.";
                            }
                            if (string.IsNullOrEmpty(strDomainName))
                            {
                                strError = "Error: Domain name is empty.";
                            }
                            if (string.IsNullOrEmpty(strPath))
                            {
                                strError = "Error: Path is empty.";
                            }
                            // The caller gets the same generic message whichever field was
                            // missing, and the specific reason goes only to the log.
                            objResult = new ReturnObject(false, DllLocalization.Failed_to_get_Collab_file_list, null);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + strError, false, "");
                        }
                    }//if settings available for domain
                    else
                    {
                        // The domain name is appended to the localized message so the caller can
                        // see which domain lacked settings.
                        objResult = new ReturnObject(false, DllLocalization.Failed_to_get_Collab_file_list + " " + DllLocalization.Domain + strDomainName, null);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain " + strDomainName, false, "");
                    }
                }//if input parameters != null.
                else
                {
                    // Reached when deserialization yields null, e.g. for an empty string, and the
                    // raw input is logged.
                    objResult = new ReturnObject(false, DllLocalization.Failed_to_get_Collab_file_list, null);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not parse parameters" + Environment.NewLine + strParameters, false, "");
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown above, including database and query errors, and logs the
                // full exception.
                objResult = new ReturnObject(false, DllLocalization.Failed_to_get_Collab_file_list, null);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            // Serialization is outside the try, so it runs for both success and failure results.
            string strReturn = JsonConvert.SerializeObject(objResult);
            return strReturn;
        }
        #endregion
    }
}
