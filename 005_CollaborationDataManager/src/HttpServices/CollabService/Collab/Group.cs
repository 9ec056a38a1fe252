/*
 * Given a JSON parameter string, this code picks a MongoDB database from the identity type and
 * domain, loads one group, and returns that group's FileType 2 documents wrapped in a
 * ReturnObject. Identity type 2 gets every file of the group, soft-deleted ones included, and then
 * duplicate paths are collapsed. Other identity types are split by the member's Reviewer flag.
 * Reviewers get only files with review_status 1 plus the folders above them. Everyone else gets
 * all files that are not soft-deleted. Every failure is logged and returned as a failed
 * ReturnObject instead of being thrown.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using MongoDB.Driver;
using MongoDB.Bson;
using KHelperFunctions;
using Newtonsoft.Json;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// Expects JSON with Identity, IdentityType, DomainId and GroupId, plus optional Index and
        /// fileId; the setting argument, when given, replaces the client settings derived from the
        /// database name.
        /// </summary>
        private ReturnObject get_group_files_for_api(string strParameters, MongoClientSettings setting = null)
        {
            ReturnObject objRet = null;

            try
            {
                dynamic param = JsonConvert.DeserializeObject(strParameters);

                if (param != null)
                {
                    string strIden = param.Identity;
                    int intIdenType = param.IdentityType;
                    string strDomainID = param.DomainId;
                    string strGroupId = param.GroupId;
                    bool IsTopLevelFolderCall = false;
                    // Index is optional, so top-level folder indexing runs only when the caller
                    // sends it as true.
                    if (param.Index != null)
                    {
                        IsTopLevelFolderCall = param.Index;
                    }
                    string strFileId = param.fileId;
                    strFileId = param.fileId;
                    // For example "corp.example.com" becomes "corp_example_com"; this underscored
                    // form feeds the settings check, the database name and the indexing call. A
                    // null DomainId throws here and reaches the outer catch, so the emptiness
                    // check below only ever sees an empty string.
                    strDomainID = strDomainID.Replace('.', '_');

                    if (SettingContext.fnIsSettingAvailable(strDomainID, intIdenType))
                    {
                        if (!string.IsNullOrEmpty(strDomainID))
                        {
                            //Get the files
                            string strDomainNameWithUnderscore = string.Empty;
                            // Type 1 uses the shared "individual_users_db" database, types 0 and 2
                            // use the underscored domain, and any other type leaves the name
                            // empty.
                            if (intIdenType == 1)
                                strDomainNameWithUnderscore = "individual_users_db";
                            else if (intIdenType == 2 || intIdenType == 0)
                                strDomainNameWithUnderscore = strDomainID.Replace('.', '_');

                            // Settings passed in by the caller take precedence over the ones
                            // looked up by database name.
                            if (setting == null)
                            {
                                setting = CollabConstants.fnGetClientSettings(strDomainNameWithUnderscore);
                            }

                            var client = new MongoClient(setting);
                            var database = client.GetDatabase(strDomainNameWithUnderscore);

                            var GroupCollection = database.GetCollection<GroupDoc>("Groups");
                            var FileCollection = database.GetCollection<FileDoc>("Files");


                            // First throws when no group has this id, which ends in the outer
                            // catch and returns the exception message as a failure.
                            GroupDoc group = GroupCollection.AsQueryable().Where(grp => grp.Id == strGroupId).First();


                            //get top level folder

                            if (IsTopLevelFolderCall)
                            {
                                // Indexing runs before the file query, using the underscored
                                // domain id.
                                fnIndexGroupForTopLevelfolders(strDomainID, intIdenType, group);
                            }

                            // Type 2 identities skip the membership lookup entirely and use the
                            // duplicate-collapsing branch below.
                            if (intIdenType != 2)
                            {
                                bool IsMemberReviewer = false;

                                // Identity is matched case-insensitively and only the first
                                // matching member's Reviewer flag counts; a non-member is treated
                                // as a non-reviewer.
                                var mRL = group.MemberRights.Where(member => member.Identity.ToLower() == strIden.ToLower()).ToList();
                                if (mRL != null && mRL.Count > 0)
                                {
                                    var member = mRL[0];
                                    IsMemberReviewer = member.Reviewer;
                                }

                                if (IsMemberReviewer)
                                {
                                    List<FileDoc> objRetFiles = new List<FileDoc>();
                                    // Reviewers see only files with review_status 1; when fileId
                                    // is set, at most that single file.
                                    objRetFiles = FileCollection.AsQueryable().Where(file => file.GroupId == group.Id && (string.IsNullOrEmpty(strFileId) || file.Id == strFileId) && file.FileType == 2 && file.review_status == 1 && file.CurrentStatus != (int)eCurrentStatus.SoftDeleted).ToList();

                                    // Count is re-read on every pass, so folders appended below
                                    // are walked as well.
                                    for (int i = 0; i < objRetFiles.Count; i++)
                                    {
                                        var item = objRetFiles[i];
                                        //get all paths
                                        string[] files = item.FullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                                        string strPathElement = "\\";

                                        // The last segment is skipped because it is the entry
                                        // itself. For "\docs\spec\a.txt" the segments are docs,
                                        // spec, a.txt, and the loop builds "\docs\" and then
                                        // "\docs\spec\".
                                        for (int ii = 0; ii < files.Length - 1; ii++)
                                        {
                                            strPathElement += files[ii] + "\\";

                                            // The in-memory list is checked first
                                            // (case-insensitive), so a folder already present is
                                            // not queried or added again.
                                            var FolderRetFilesQuery = objRetFiles.Find(x => x.FullPath.Equals(strPathElement, StringComparison.OrdinalIgnoreCase));
                                            if (FolderRetFilesQuery == null)
                                            {
                                                // Ancestor folders are added without the
                                                // review_status or fileId filter, but soft-deleted
                                                // folders are still left out.
                                                var items2 = FileCollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == 2 && file.FullPath.ToLower() == strPathElement.ToLower() && file.CurrentStatus != (int)eCurrentStatus.SoftDeleted).FirstOrDefault();
                                                if (items2 != null)
                                                {
                                                    objRetFiles.Add(items2);
                                                }
                                            }
                                        }
                                    }

                                    objRet = new ReturnObject(true, "", objRetFiles);
                                }
                                else
                                {
                                    // Non-reviewers get every non-soft-deleted file of the group,
                                    // with no review filter and no folder expansion.
                                    List<FileDoc> objRetFiles = new List<FileDoc>();
                                    objRetFiles = FileCollection.AsQueryable().Where(file => file.GroupId == group.Id && (string.IsNullOrEmpty(strFileId) || file.Id == strFileId) && file.FileType == 2 && file.CurrentStatus != (int)eCurrentStatus.SoftDeleted).ToList();
                                    objRet = new ReturnObject(true, "", objRetFiles);
                                }
                            }
                            else
                            {
                                // Unlike the other branches, this one keeps soft-deleted entries
                                // and ignores fileId, which is why duplicate paths can appear.
                                var objRetFilesList = FileCollection.AsQueryable().Where(file => file.GroupId == group.Id && file.FileType == 2).ToList();
                                //fix for #4360
                                //check for any duplicate entries where there could be two files to one path remove the softdeleted one
                                try
                                {
                                    // Grouping is on the exact FullPath string, while the filters
                                    // below compare lower-cased paths.
                                    var duplictelist = objRetFilesList.GroupBy(x => x.FullPath).Where(g => g.Count() > 1).Select(y => y.Key).ToList();
                                    if (duplictelist != null && duplictelist.Count > 0)
                                    {
                                        for (int ij = 0; ij < duplictelist.Count; ij++)
                                        {
                                            bool IsNonSoftDeleted = false;
                                            var strDuplicatePath = duplictelist[ij];
                                            // Only folder paths, those ending in a backslash, can
                                            // set IsNonSoftDeleted. For a duplicated file path the
                                            // flag stays false, so a live copy stays and only the
                                            // older soft-deleted copies are trimmed.
                                            if (strDuplicatePath.EndsWith("\\"))
                                            {
                                                //if path is a folder we need to check to see if there is a file under it. Because we aren't deleting folders in GIT

                                                var retList = objRetFilesList.Where(file => file.FullPath.ToLower() == strDuplicatePath.ToLower() && file.CurrentStatus != (int)eCurrentStatus.SoftDeleted).ToList();
                                                if (retList.Count > 0)
                                                {
                                                    IsNonSoftDeleted = true;
                                                }
                                            }

                                            var retSDList = objRetFilesList.Where(file => file.FullPath.ToLower() == strDuplicatePath.ToLower() && file.CurrentStatus == (int)eCurrentStatus.SoftDeleted).ToList();
                                            if (retSDList != null && retSDList.Count > 0)
                                            {
                                                // Newest first by ModifiedOn, so index 0 is the copy
                                                // that survives in the branch below.
                                                var ordersDesc = retSDList.OrderByDescending(file => file.ModifiedOn).ToList();
                                                if (IsNonSoftDeleted == false)
                                                {
                                                    //Since the status is softdeleted we want to return the latest soft deleted file which means we need to remove all oher files {Greedy approach}
                                                    if (ordersDesc.Count > 1)
                                                    {
                                                        // Starting at 1 keeps the newest. Three soft-deleted
                                                        // copies modified at t1<t2<t3 are ordered t3, t2,
                                                        // t1, and removing indices 1 and 2 leaves only t3.
                                                        for (int remI = 1; remI < ordersDesc.Count; remI++)
                                                        {
                                                            //remove all the rest of the files except the last one
                                                            objRetFilesList.Remove(ordersDesc[remI]);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    //Since there is a non softdeleted file of the same path we want to remove all soft deleted file from the list
                                                    if (ordersDesc.Count > 0)
                                                    {
                                                        // With a live folder at the same path, every
                                                        // soft-deleted copy is removed, the newest included.
                                                        for (int remI = 0; remI < ordersDesc.Count; remI++)
                                                        {
                                                            objRetFilesList.Remove(ordersDesc[remI]);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure during duplicate removal is only logged; the list
                                    // is still returned in whatever state the loop left it.
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                            + Environment.NewLine + "Error :" + e.Message);
                                }

                                objRet = new ReturnObject(true, "", objRetFilesList);
                            }
                        }
                        else
                        {
                            // strError is filled only when the domain is empty, which is the only
                            // way this branch is reached, so the log line always carries that
                            // text.
                            string strError = "";
                            if (string.IsNullOrEmpty(strDomainID))
                            {
                                strError = "Error: Domain name is empty.";
                            }
                            // The caller gets the generic localized message; the specific reason
                            // goes only to the log.
                            objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                + Environment.NewLine + strError);
                        }
                    }
                    else
                    {
                        // A missing settings entry reports the underscored domain id both to the
                        // caller and in the log.
                        objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_workspace_file_list + LocalString.DllLocalization.Domain + strDomainID, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                + Environment.NewLine + "Error : Settings not available for this domain " + strDomainID);
                    }
                }
                else
                {
                    // Reached when the parameter string deserializes to null; the raw string is
                    // written to the log.
                    objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_workspace_file_list, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                                + Environment.NewLine + "Error : Could not parse parameters" + Environment.NewLine + strParameters);
                }
            }
            catch (Exception ex)
            {
                // The exception message is passed back to the caller, and the full exception is
                // logged.
                objRet = new ReturnObject(false, ex.Message, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }

            // Every branch above assigns objRet, so a ReturnObject is always returned, never an
            // exception.
            return objRet;
        }
    }
}
