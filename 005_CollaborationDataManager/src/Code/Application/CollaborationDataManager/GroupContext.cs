/*
 * Searches a client's MongoDB data for files and groups whose names or tags contain a filter text,
 * on behalf of one identity. The JSON parameters are parsed, a database is picked from the
 * identity type and domain, and a set of groups is chosen by group id, by owner, or by the
 * caller's membership. Each usable group's Files collection is then queried with filters that
 * depend on whether the caller is an admin (type 2), a reviewer or a plain member, and on whether
 * a path prefix was given. Each match becomes a SearchResult whose path joins owner, group name
 * and file path. Failures come back as an unsuccessful ReturnObject and are logged.
 */
using CollaborationDataManager;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CollabService
{
    public partial class GroupContext
    {
        #region Search File

        /// <summary>
        /// Reads Identity, DomainId, GroupId, FilterOn, Owner, Path and IdentityType from the JSON
        /// string; on success the ReturnObject carries a List&lt;SearchResult&gt;, possibly empty.
        /// </summary>
        private ReturnObject search_text(string strParameters)
        {
            ReturnObject retObj = null;
            try
            {
                // Deserialized as dynamic, so each property is resolved at run time; JSON that
                // parses to null takes the else branch at the bottom, and a value that can't
                // convert to its declared type throws into the catch block.
                dynamic parameters = JsonConvert.DeserializeObject(strParameters);
                if (parameters != null)
                {
                    #region  Parse Inputs

                    string strIden = parameters.Identity, strDomain = parameters.DomainId, strGroupId = parameters.GroupId, strSearchText = parameters.FilterOn, strOwner = parameters.Owner, strPath = parameters.Path;
                    int iIdenType = parameters.IdentityType;
                    List<SearchResult> lstResults = new List<SearchResult>();
                    // Dots become underscores, so "example.com" turns into "example_com"; this
                    // form is used both for the settings lookup and as the per-domain database
                    // name.
                    strDomain = strDomain.Replace('.', '_');
                    #endregion
                    // Search runs only when settings exist for this domain and identity type;
                    // otherwise the failure message names the underscored domain.
                    if (SettingContext.fnIsSettingAvailable(strDomain, iIdenType))
                    {
                        if (!string.IsNullOrEmpty(strDomain))
                        {

                            string strClientDBName = string.Empty;
                            // Identity type 1 uses one shared database, types 0 and 2 use the
                            // per-domain database, and any other type leaves the name empty.
                            if (iIdenType == 1)
                                strClientDBName = "individual_users_db";

                            else if (iIdenType == 0 || iIdenType == 2)

                                strClientDBName = strDomain.Replace('.', '_');

                            // Client settings are looked up by database name and a new MongoClient
                            // is built on every call.
                            MongoClientSettings msClientSettings = CollabConstants.fnGetClientSettings(strClientDBName);

                            IMongoDatabase clientDB = new MongoClient(msClientSettings).GetDatabase(strClientDBName);


                            IMongoCollection<GroupDoc> groupsCollection = clientDB.GetCollection<GroupDoc>("Groups");
                            IMongoCollection<FileDoc> filesCollection = clientDB.GetCollection<FileDoc>("Files");
                            List<GroupDoc> grpDocs = new List<GroupDoc>();
                            // Group selection order: an explicit GroupId wins, then Owner, and
                            // only when both are empty are all groups visible to the caller
                            // gathered.
                            if (!string.IsNullOrEmpty(strGroupId))
                            {
                                // Takes the single group with this id as is, with no membership,
                                // status or owner check at this step.
                                GroupDoc tempDoc = groupsCollection.AsQueryable().Where(grp => grp.Id == strGroupId).First();
                                if (tempDoc != null)
                                {
                                    grpDocs.Add(tempDoc);
                                }
                            }
                            else if (!string.IsNullOrEmpty(strOwner))
                            {
                                // restrict for only group owner, but dont restrict for admins
                                if (iIdenType != 2)
                                {
                                    // exclude restricted groups
                                    if (!strIden.Equals(strOwner, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A caller who is not the owner sees only the owner's
                                        // groups that list the caller in MemberRights, compared
                                        // case-insensitively, and never groups with Status 2; the
                                        // owner sees all own groups except Status 2, and an admin
                                        // sees all of them.
                                        grpDocs = groupsCollection.AsQueryable().Where(grp => grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) && grp.Owner.ToLower() == strOwner.ToLower() && grp.Status != 2).ToList(); ;
                                    }
                                    else
                                        // get all the groups of the owner
                                        grpDocs = groupsCollection.AsQueryable().Where(grp => grp.Owner.ToLower() == strOwner.ToLower() && grp.Status != 2).ToList(); ;
                                }
                                else
                                    // get all the groups of the owner
                                    grpDocs = groupsCollection.AsQueryable().Where(grp => grp.Owner.ToLower() == strOwner.ToLower()).ToList();
                            }
                            else
                            {
                                // non-admin restriction
                                if (iIdenType != 2)
                                {
                                    // exclude restricted groups
                                    grpDocs = groupsCollection.AsQueryable().Where(grp => (grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) || grp.Owner.ToLower() == strIden.ToLower()) && grp.Status != 2).ToList();
                                }
                                else
                                    // get all the groups associated with the domain
                                    grpDocs = groupsCollection.AsQueryable().ToList();
                            }
                            // The loop below filters each group by expiry and then collects its
                            // matching files and, when fitting, the group itself.
                            if (grpDocs != null)
                            {
                                for (int iDocCount = 0; iDocCount < grpDocs.Count; iDocCount++)
                                {
                                    // A group is searched if valid_till is DateTime.MinValue (no
                                    // limit) or still in the future; an expired one is searched
                                    // only for its owner or an admin. Example: valid_till a day
                                    // ago and the caller is a plain member, so the group is
                                    // skipped; the same group searched by its owner is processed.
                                    bool bToProcess = true;
                                    // process the group for seach only if it is an perpetual (DateTime.MinValue) group  or group is time limited and active
                                    if (grpDocs[iDocCount].valid_till != DateTime.MinValue && grpDocs[iDocCount].valid_till < DateTime.UtcNow)
                                    {
                                        bToProcess = false;
                                    }
                                    if (!bToProcess)
                                    {
                                        if (grpDocs[iDocCount].Owner.Equals(strIden, StringComparison.OrdinalIgnoreCase) || iIdenType == 2)
                                        {
                                            bToProcess = true;
                                        }
                                    }
                                    // Checking for validity of group
                                    if (bToProcess)
                                    {
                                        // Only non-admins get the reviewer flag, set when any
                                        // MemberRights entry matching the caller's identity has
                                        // Reviewer true.
                                        bool bIsUserReviewer = false;
                                        GroupDoc grpDoc = grpDocs[iDocCount];
                                        if (iIdenType != 2)
                                        {
                                            foreach (MemberRightDoc tempMRDoc in grpDoc.MemberRights)
                                            {
                                                if (tempMRDoc.Identity.Equals(strIden, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    if (tempMRDoc.Reviewer)
                                                    {
                                                        // Make this flag true so that all the files with marked as any review status should be displayed to reviewer
                                                        bIsUserReviewer = true;
                                                    }
                                                }
                                            }
                                        }
                                        // Six query variants follow, path prefix or not times
                                        // admin, reviewer or member; each matches the text in
                                        // FullPath or Tag case-insensitively and drops entries
                                        // whose FullPath ends in a backslash.
                                        List<FileDoc> lstFiles = null;
                                        // With a Path, only files whose FullPath starts with it,
                                        // ignoring case, are considered.
                                        if (!string.IsNullOrEmpty(strPath))
                                        {
                                            if (iIdenType != 2)
                                            {
                                                // for reviewer dont add the filter for review status
                                                if (!bIsUserReviewer)
                                                {
                                                    // Plain members: files of this group with
                                                    // CurrentStatus 4 are excluded, and review_status is
                                                    // not filtered.
                                                    lstFiles = filesCollection.AsQueryable().Where(file => file.FullPath.ToLower().StartsWith(strPath.ToLower()) && file.GroupId == grpDoc.Id && (file.FullPath.ToLower().Contains(strSearchText.ToLower()) || file.Tag.ToLower().Contains(strSearchText.ToLower())) && file.FullPath.EndsWith("\\") == false && file.CurrentStatus != 4).ToList();

                                                }
                                                else
                                                {
                                                    // The query in this branch keeps only files with
                                                    // review_status 1, and still excludes CurrentStatus
                                                    // 4.
                                                    lstFiles = filesCollection.AsQueryable().Where(file => file.FullPath.ToLower().StartsWith(strPath.ToLower()) && file.GroupId == grpDoc.Id && file.review_status == 1 && (file.FullPath.ToLower().Contains(strSearchText.ToLower()) || file.Tag.ToLower().Contains(strSearchText.ToLower())) && file.FullPath.EndsWith("\\") == false && file.CurrentStatus != 4).ToList();

                                                }
                                            }
                                            else
                                            {
                                                // Admins: no CurrentStatus or review_status filter
                                                // is applied, so status-4 files are returned too.
                                                lstFiles = filesCollection.AsQueryable().Where(file => file.FullPath.ToLower().StartsWith(strPath.ToLower()) && file.GroupId == grpDoc.Id && file.FullPath.EndsWith("\\") == false && (file.FullPath.ToLower().Contains(strSearchText.ToLower()) || file.Tag.ToLower().Contains(strSearchText.ToLower()))).ToList();
                                            }
                                        }
                                        else
                                        {
                                            if (iIdenType != 2)
                                            {
                                                // for reviewer dont add the filter for review status
                                                if (!bIsUserReviewer)
                                                {
                                                    // Same member query as above without the path prefix
                                                    // condition.
                                                    lstFiles = filesCollection.AsQueryable().Where(file => file.GroupId == grpDoc.Id && (file.FullPath.ToLower().Contains(strSearchText.ToLower()) || file.Tag.ToLower().Contains(strSearchText.ToLower())) && file.FullPath.EndsWith("\\") == false && file.CurrentStatus != 4).ToList();

                                                }
                                                else
                                                {
                                                    // Same reviewer query as above, keeping
                                                    // review_status 1, without the path prefix
                                                    // condition.
                                                    lstFiles = filesCollection.AsQueryable().Where(file => file.GroupId == grpDoc.Id && file.review_status == 1 && (file.FullPath.ToLower().Contains(strSearchText.ToLower()) || file.Tag.ToLower().Contains(strSearchText.ToLower())) && file.FullPath.EndsWith("\\") == false && file.CurrentStatus != 4).ToList();

                                                }
                                            }
                                            else
                                                lstFiles = filesCollection.AsQueryable().Where(file => file.GroupId == grpDoc.Id && file.FullPath.EndsWith("\\") == false && (file.FullPath.ToLower().Contains(strSearchText.ToLower()) || file.Tag.ToLower().Contains(strSearchText.ToLower()))).ToList();
                                        }

                                        // Every returned file is mapped to one result; an empty or
                                        // null list adds nothing for this group.
                                        if (lstFiles != null && lstFiles.Count > 0)
                                        {
                                            for (int iFileCount = 0; iFileCount < lstFiles.Count; iFileCount++)
                                            {
                                                // Because the queries drop paths ending in a
                                                // backslash, bIsFolder comes out false for these
                                                // rows.
                                                string strTruePath = lstFiles[iFileCount].FullPath;
                                                // FullPath is appended with no separator, so owner
                                                // o, group g and FullPath "\x.txt" give "o\g\x.txt".
                                                SearchResult searchResults = new SearchResult
                                                {
                                                    bIsFolder = strTruePath.EndsWith("\\"),
                                                    strPath = grpDoc.Owner + "\\" + grpDoc.Name + strTruePath,
                                                    dtModified = lstFiles[iFileCount].ModifiedOn,
                                                    lSize = lstFiles[iFileCount].Size
                                                };
                                                lstResults.Add(searchResults);

                                            }
                                        }
                                        // The group itself is listed as a folder when its name
                                        // contains the filter text, ignoring case, and no Path was
                                        // given; with a Path only files under it are returned.
                                        if (grpDoc.Name.IndexOf(strSearchText, StringComparison.OrdinalIgnoreCase) != -1 && string.IsNullOrEmpty(strPath))
                                        {
                                            // The folder entry gets a trailing backslash, size 0
                                            // and the group's ModifiedOn time.
                                            SearchResult searchResults = new SearchResult
                                            {
                                                bIsFolder = true,
                                                strPath = grpDoc.Owner + "\\" + grpDoc.Name + "\\",
                                                dtModified = grpDocs[iDocCount].ModifiedOn,
                                                lSize = 0,
                                            };
                                            lstResults.Add(searchResults);

                                        }
                                    }
                                }
                                // Success is reported even when no group or file matched, with an
                                // empty list.
                                retObj = new ReturnObject(true, "", lstResults);
                            }
                        }
                        else
                        {
                            // Reached only when settings exist for the domain yet the domain
                            // string is empty; the log then records that reason.
                            string strLogs = "";
                            if (string.IsNullOrEmpty(strDomain))
                            {
                                strLogs = "Error: Domain name is empty.";
                            }
                            // The caller gets a generic localized failure message; the detail goes
                            // only to the log.
                            retObj = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_search_result, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + strLogs);
                        }
                    }
                    else
                    {
                        // The failure text joins the localized message, a localized domain label
                        // and the underscored domain name.
                        retObj = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_search_result + LocalString.DllLocalization.Domain + strDomain, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain " + strDomain);
                    }
                }
                else
                {
                    // The raw parameter string is logged so the unparseable input can be seen
                    // later.
                    retObj = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_search_result, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not parse parameters" + Environment.NewLine + strParameters);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing group for a given GroupId, becomes a failed
                // ReturnObject carrying the exception message, and is logged with its type and
                // method.
                retObj = new ReturnObject(false, ex.Message, null);
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }

            // The single exit point returns whichever ReturnObject the branches above set.
            return retObj;
        }
        #endregion
    }
}
