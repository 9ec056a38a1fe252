/*
 * Returns the files and folders under a requested path, grouped by the collaboration group they
 * belong to, read from a MongoDB database that is chosen by identity type. The JSON parameters are
 * parsed first. The domain's settings are checked, then the required fields and the path. After
 * that the database is opened and the groups the caller may see are collected. Each group's
 * entries from the Files collection are then queried. Identity type 2 sees every group and gets a
 * pass that drops duplicate groups and files. Other types see only groups they belong to, with
 * reviewer-specific filtering. Failures return a false ReturnObject with a localized message and
 * are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;


using KHelperFunctions;

using MongoDB.Driver;

using Newtonsoft.Json;
using LocalString;

namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Takes a JSON string with Identity, DomainId, IdentityType and Path. On success it
        /// returns a ReturnObject whose payload is a List&lt;GroupFilesDoc&gt;, one entry per group
        /// or per matched folder. Every failure branch below sets a false result, and the outer
        /// catch turns any thrown exception into the same failure.
        /// </summary>
        private ReturnObject fnGetCollabFileListEx(string strParameters)
        {
            ReturnObject objRet = null;
            try
            {
                // The parsed object is used dynamically. If IdentityType is missing or not
                // numeric, the int conversion fails, and the outer catch reports it as a generic
                // failure.
                dynamic objParameters = JsonConvert.DeserializeObject(strParameters);
                // A null result (for example the JSON literal null) takes the "Could not parse
                // parameters" branch, which also logs the raw input.
                if (objParameters != null)
                {
                    string strIdentity = objParameters.Identity;
                    string strDomainName = objParameters.DomainId;
                    int iIdenType = objParameters.IdentityType;
                    string strPath = objParameters.Path;

                    // The settings check runs before the empty-field checks, so an empty DomainId
                    // is still passed here. A false result produces the message that names the
                    // domain.
                    bool bAllSettings = SettingContext.fnIsSettingAvailable(strDomainName,iIdenType);
                    if (bAllSettings == true)
                    {
                        bool bFlag = true;
                        // Identity type 2 does not need Identity, because its group and file
                        // queries never filter by identity. Every other type needs all three
                        // fields.
                        if (iIdenType == 2)
                        {
                            if (string.IsNullOrEmpty(strDomainName) || string.IsNullOrEmpty(strPath))
                                bFlag = false;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(strIdentity) || string.IsNullOrEmpty(strDomainName) || string.IsNullOrEmpty(strPath))
                                bFlag = false;
                        }
                        if (bFlag == true)
                        {
                            // Because of short-circuiting, fnIsPathValid is only consulted for
                            // paths that begin with a backslash. Relative or empty-rooted paths
                            // fail without calling it.
                            if (strPath.StartsWith("\\") && fnIsPathValid(strPath))
                            {
                                string strConnecttionSTR = string.Empty;

                                // Type 1 shares a single fixed database, while types 0 and 2 use
                                // one database per domain with the dots replaced. For example,
                                // DomainId "corp.example.com" gives "corp_example_com". Any other
                                // type leaves the name empty.
                                if (iIdenType == 1)
                                    strConnecttionSTR = "individual_users_db";
                                else if (iIdenType == 0 || iIdenType == 2)
                                    strConnecttionSTR = strDomainName.Replace('.', '_');

                                MongoClientSettings client_settings = CollabConstants.fnGetClientSettings(strConnecttionSTR);

                                // A new MongoClient is built on each call from the settings
                                // returned for the same database name.
                                IMongoDatabase database = new MongoClient(client_settings).GetDatabase(strConnecttionSTR);

                                IMongoCollection<GroupDoc> objGroupCollection = database.GetCollection<GroupDoc>("Groups");

                                if (objGroupCollection != null)
                                {
                                    List<GroupFilesDoc> lstObjGroupFiles = new List<GroupFilesDoc>();

                                    //Get the list of groups that the user can see

                                    List<GroupDoc> lstGroupDocs = null;

                                    // For non-type-2 callers, a group is visible if the identity
                                    // appears in MemberRights or is the Owner, compared
                                    // case-insensitively, and the group's Status is not 2.
                                    if (iIdenType != 2)
                                        lstGroupDocs = objGroupCollection.AsQueryable().Where(grp => ((grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIdentity.ToLower()) || grp.Owner.ToLower() == strIdentity.ToLower()) && grp.Status != 2)).ToList();
                                    else
                                    {
                                        // Type 2 loads every group, including those with Status 2.
                                        // The block below then trims duplicate names among them.
                                        lstGroupDocs = objGroupCollection.AsQueryable().ToList();

                                        try
                                        {
                                            // Names are grouped here with exact, case-sensitive
                                            // matching. If this throws, for instance on missing
                                            // data, the catch leaves lstGroupDocs as loaded.
                                            List<string> lstDuplicateNames = lstGroupDocs.GroupBy(x => x.Name).Where(g => g.Count() > 1).Select(y => y.Key).ToList();
                                            //validating lstDuplicateNames != null
                                            if (lstDuplicateNames != null && lstDuplicateNames.Count > 0)
                                            {
                                                for (int i = 0; i < lstDuplicateNames.Count; i++)
                                                {
                                                    string strDuplicateName = lstDuplicateNames[i];
                                                    // This goes back to the database for Status 2 groups
                                                    // whose name matches case-insensitively, so it can
                                                    // also pick up groups whose names differ only in
                                                    // letter case.
                                                    List<GroupDoc> lstDeletedFiles = objGroupCollection.AsQueryable().Where(grp => grp.Name.ToLower() == strDuplicateName.ToLower() && grp.Status == 2).ToList();
                                                    if (lstDeletedFiles != null && lstDeletedFiles.Count > 0)
                                                    {
                                                        // This keeps the most recently modified Status 2
                                                        // group and removes the older ones. Example: three
                                                        // Status 2 groups named "Sales" sorted newest first;
                                                        // indexes 1 and 2 are dropped. Groups with any other
                                                        // status are never removed here.
                                                        List<GroupDoc> objListOrder = lstDeletedFiles.OrderByDescending(grp => grp.ModifiedOn).ToList();
                                                        if (objListOrder.Count > 1)
                                                        {
                                                            for (int rIndex = 1; rIndex < objListOrder.Count; rIndex++)
                                                            {
                                                                // The re-queried documents are separate objects from
                                                                // those in lstGroupDocs, so a match is found by Id
                                                                // rather than by reference.
                                                                GroupDoc objGrp = lstGroupDocs.Find(x => x.Id == objListOrder[rIndex].Id);
                                                                if (objGrp != null)
                                                                {
                                                                    lstGroupDocs.Remove(objGrp);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    
                                                }
                                            }
                                        }
                                        catch(Exception)
                                        {
                                            //need not log as exception is there due to 
                                            //no record/records in db
                                        }

                                    }
                                    // All file queries below are scoped by GroupId to the current
                                    // group. They only consider entries with FileType 2 and a
                                    // FullPath that starts with the requested path.
                                    IMongoCollection<FileDoc> objFileCollection = database.GetCollection<FileDoc>("Files");
                                    //Based on groups list go to each group and read file for review status approved

                                   
                                    foreach (GroupDoc group in lstGroupDocs)
                                    {
                                        if (iIdenType != 2)
                                        {
                                            #region Other Domain




                                            bool bIsReviwer = false;
                                            // Only the first MemberRights entry for the identity
                                            // decides reviewer status. An Owner with no
                                            // MemberRights entry is treated as a non-reviewer.
                                            List<MemberRightDoc> lstMemberDocs = group.MemberRights.AsQueryable().Where(member => member.Identity.ToLower() == strIdentity.ToLower()).ToList();

                                            if (lstMemberDocs != null && lstMemberDocs.Count > 0)
                                            {
                                                MemberRightDoc objMemberRight = lstMemberDocs[0];
                                                bIsReviwer = objMemberRight.Reviewer;
                                            }

                                            // Reviewers see only entries with review_status 1 that
                                            // are not CurrentStatus 4. A group with no such
                                            // entries is left out of the result entirely, unlike
                                            // the non-reviewer branch.
                                            if (bIsReviwer == true)
                                            {
                                                //retive files which are only in approved status

                                                List<FileDoc> lstReviewFiles = objFileCollection.AsQueryable().Where(file => (file.GroupId == group.Id && file.FileType == 2 && file.FullPath.StartsWith(strPath) && file.review_status == 1 && file.CurrentStatus != 4)).ToList();
                                                // For each approved file, every ancestor path is
                                                // checked for an entry of its own. Each match is
                                                // added as a separate GroupFilesDoc, so a shared
                                                // folder can appear once per file beneath it.
                                                if (lstReviewFiles.Count > 0)
                                                {
                                                    GroupFilesDoc objGroupFilesDoc = new GroupFilesDoc() { FilesInGroup = lstReviewFiles, GroupInfo = group };
                                                    lstObjGroupFiles.Add(objGroupFilesDoc);
                                                    //fetch abstract files - files which is as wall as a folder
                                                    for (int i = 0; i < lstReviewFiles.Count; i++)
                                                    {
                                                        string strFilePath = lstReviewFiles[i].FullPath;
                                                        //split the strfilepath based on '\\' and '/'
                                                        string[] fileSplitResult = strFilePath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (fileSplitResult.Length > 0)
                                                        {
                                                            // Paths are rebuilt in backslash form with a
                                                            // trailing backslash. For the example above the
                                                            // lookups are "\A\", "\A\B\" and "\A\B\c.txt\".
                                                            // These lookups ignore case, ignore review_status
                                                            // and are not limited to the requested path.
                                                            string strPartialPath = "\\";
                                                            for (int j = 0; j < fileSplitResult.Length; j++)
                                                            {
                                                                strPartialPath = strPartialPath + fileSplitResult[j] + "\\";
                                                                List<FileDoc> lstAbstractFiles = objFileCollection.AsQueryable().Where(file => (file.GroupId == group.Id && file.FileType == 2 && file.FullPath.ToLower() == strPartialPath.ToLower() && file.CurrentStatus != 4)).ToList();
                                                                if (lstAbstractFiles.Count > 0)
                                                                {
                                                                    GroupFilesDoc objAbstractFilesDoc = new GroupFilesDoc() { FilesInGroup = lstAbstractFiles, GroupInfo = group };
                                                                    lstObjGroupFiles.Add(objAbstractFilesDoc);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //Should only read files -don't use recursion take file directory list
                                                List<FileDoc> lstReviewFiles = objFileCollection.AsQueryable().Where(file => (file.GroupId == group.Id && file.FileType == 2 && file.FullPath.StartsWith(strPath) && file.CurrentStatus != 4)).ToList();
                                                // Non-reviewers get every non-CurrentStatus-4 entry
                                                // under the path, with no review filter. The group
                                                // is added even when the list is empty.
                                                GroupFilesDoc objGroupFilesDoc = new GroupFilesDoc() { FilesInGroup = lstReviewFiles, GroupInfo = group };
                                                lstObjGroupFiles.Add(objGroupFilesDoc);
                                            }


                                            #endregion
                                        }
                                        else
                                        {
                                            #region SSO Domain
                                            // The SSO query does not filter on CurrentStatus, so
                                            // CurrentStatus 4 entries are included here. The
                                            // duplicate pass below decides which of them remain.
                                            List<FileDoc> lstReviewFiles = objFileCollection.AsQueryable().Where(file => (file.GroupId == group.Id && file.FileType == 2 && file.FullPath.StartsWith(strPath))).ToList();
                                            try
                                            {
                                                // FullPath values are grouped case-sensitively. Only
                                                // the paths that occur more than once are processed.
                                                List<string> lstDuplicateFileList = lstReviewFiles.GroupBy(x => x.FullPath).Where(g => g.Count() > 1).Select(y => y.Key).ToList();
                                                //validating lstDuplicateFiles != null
                                                if (lstDuplicateFileList != null && lstDuplicateFileList.Count > 0)
                                                {
                                                    for (int i = 0; i < lstDuplicateFileList.Count; i++)
                                                    {
                                                        bool bIsFilePath = false;
                                                        string strDuplicatePath = lstDuplicateFileList[i];
                                                        // A trailing backslash marks a folder path. The
                                                        // folder counts as live if any copy of it does not
                                                        // have CurrentStatus 4.
                                                        if (strDuplicatePath.EndsWith("\\"))
                                                        {
                                                            // This filters the in-memory list, not the database,
                                                            // so the matched objects are the same instances held
                                                            // in lstReviewFiles.
                                                            List<FileDoc> lstDuplicateFiles = lstReviewFiles.AsQueryable().Where(file => (file.FullPath.ToLower() == strDuplicatePath.ToLower() && file.CurrentStatus != 4)).ToList();
                                                            if (lstDuplicateFiles.Count > 0)
                                                            {
                                                                bIsFilePath = true;

                                                            }
                                                        }
                                                        
                                                        List<FileDoc> lstDeletedFiles = lstReviewFiles.AsQueryable().Where(file => (file.FullPath.ToLower() == strDuplicatePath.ToLower() && file.CurrentStatus == 4)).ToList();
                                                        if(lstDeletedFiles != null && lstDeletedFiles.Count > 0)
                                                        {
                                                            // The CurrentStatus 4 copies are ordered newest
                                                            // first by ModifiedOn. What is removed depends on
                                                            // whether a live folder copy was found.
                                                            List<FileDoc> objListDelOrder = lstDeletedFiles.OrderByDescending(file => file.ModifiedOn).ToList();
                                                            // With no live folder copy, only the newest
                                                            // CurrentStatus 4 copy stays. Example: "\a.txt" with
                                                            // three such copies keeps the newest one. For
                                                            // non-folder paths this also happens when a live
                                                            // copy exists, so the live copy and one status-4
                                                            // copy both remain.
                                                            if(!bIsFilePath)
                                                            {
                                                                if (objListDelOrder.Count > 1)
                                                                {
                                                                    for (int rIndex = 1; rIndex < objListDelOrder.Count; rIndex++)
                                                                    {
                                                                        // Removal by reference works here because these
                                                                        // objects were taken from lstReviewFiles itself.
                                                                        lstReviewFiles.Remove(objListDelOrder[rIndex]);
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // When a live folder copy exists, every
                                                                // CurrentStatus 4 copy is removed. Example: "\Docs\"
                                                                // with one live and two status-4 copies leaves only
                                                                // the live one.
                                                                if (objListDelOrder.Count > 0)
                                                                {
                                                                    for (int rIndex = 0; rIndex < objListDelOrder.Count; rIndex++)
                                                                    {
                                                                        lstReviewFiles.Remove(objListDelOrder[rIndex]);
                                                                    }
                                                                }
                                                            }
                                                            
                                                        }
                                                    }
                                                }
                                            }
                                            catch(Exception objEx)
                                            {
                                                // Errors in the duplicate pass are logged but not
                                                // raised. The group is still added with the list in
                                                // whatever state it reached.
                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error :" + objEx.Message, false, "");
                                            }
                                            GroupFilesDoc objGroupFilesDoc = new GroupFilesDoc() { FilesInGroup = lstReviewFiles, GroupInfo = group };
                                            lstObjGroupFiles.Add(objGroupFilesDoc);
                                            #endregion
                                        }
                                    }


                                    // The result succeeds even when no groups or files were found;
                                    // in that case the payload is an empty list.
                                    objRet = new ReturnObject(true, null, lstObjGroupFiles);
                                }
                                else
                                {
                                    objRet = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_group_collection, null);
                                    // The caller receives a localized message, and the log records
                                    // the type and method name.
                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : Could not get group collection", false, "");
                                }
                            }
                            else
                            {
                                objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list, null);
                                // The log records the rejected path alongside the type and method
                                // name.
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : Invalid path provided, Path " + strPath, false, "");
                            }
                        }
                        else
                        {
                            // Each later check overwrites the earlier one, so only the last empty
                            // field is reported. For example, if both Identity and Path are empty,
                            // the log says "Path is empty". For type 2 an empty Identity alone
                            // never reaches here.
                            string strRsMsg = "";
                            if (string.IsNullOrEmpty(strIdentity))
                            {
                                strRsMsg = "Error: Identity is empty.";
                            }
                            if (string.IsNullOrEmpty(strDomainName))
                            {
                                strRsMsg = "Error: Domain name is empty.";
                            }
                            if (string.IsNullOrEmpty(strPath))
                            {
                                strRsMsg = "Error: Path is empty.";
                            }
                            objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list, null);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + strRsMsg, false, "");
                        }
                    }
                    else
                    {
                        // Unlike the other failures, the message returned to the caller includes
                        // the domain name.
                        objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list + " " + LocalString.DllLocalization.Domain + strDomainName, null);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Error : Settings not available for this domain " + strDomainName, false, "");
                    }
                }
                else
                {
                    objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not parse parameters" + Environment.NewLine + strParameters, false, "");
                }
            }
            catch (Exception ex)
            {
                objRet = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_Collab_file_list, null);

                // Any exception, such as a database or mapping error, is logged with its details.
                // The caller only receives the generic localized failure.
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex);
            }

            return objRet;
        }
    }
}
