/*
 * Reads group documents for a domain from MongoDB, using a JSON parameter string, and wraps the
 * result in a ReturnObject. The parameters choose the database (a shared individual-users database
 * or one named after the domain) and whether to return one identity's groups or all groups. In the
 * all-groups case, same-named groups with Status 2 are cut down to the most recently modified one.
 * Each failure, including exceptions, gives a ReturnObject with false and a message, and writes a
 * log entry instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunicationLayer_GWPAuth;
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using System.Reflection;

namespace CollabService
{
    public partial class GroupContext
    {
        #region FunctionsRelatedToPermission

        /// <summary>
        /// Expects JSON with Identity, IdentityType and DomainId. A non-null setting overrides the
        /// client settings derived from the database name. Every branch assigns objReturn, so a
        /// ReturnObject always comes back.
        /// </summary>
        private ReturnObject fnGetGroups2(string strParameters, MongoClientSettings setting = null)
        {
            ReturnObject objReturn = null;
            try
            {
                // JSON text that parses to null takes the parse-failure branch at the end. A
                // missing or non-numeric IdentityType throws during conversion and ends in the
                // catch block.
                dynamic objParameters = JsonConvert.DeserializeObject(strParameters);
                if (objParameters != null)
                {
                    string strIden = objParameters.Identity;
                    int intIdenType = objParameters.IdentityType;
                    string strDomain = objParameters.DomainId;

                    // Dots become underscores so the domain can name a database, e.g.
                    // "corp.example.com" becomes "corp_example_com". A missing DomainId makes this
                    // call throw, so the empty check below only sees empty strings.
                    strDomain = strDomain.Replace('.', '_');
                    // The settings check runs before the empty-domain check. An empty domain
                    // reaches that test only if settings are reported for it.
                    if (SettingContext.fnIsSettingAvailable(strDomain, intIdenType))
                    {
                        if (!string.IsNullOrEmpty(strDomain))
                        {
                            string strServerName = string.Empty;
                            // Individual identities share one fixed database, while user and all
                            // types use the domain's database. Any other type leaves the name
                            // empty.
                            if (intIdenType == CollabProcessMember.IDENTITYTYPE_INDIVIDUAL)
                                strServerName = "individual_users_db";
                            else if (intIdenType == CollabProcessMember.IDENTITYTYPE_USER || intIdenType == CollabProcessMember.IDENTITYTYPE_ALL)
                                strServerName = strDomain.Replace('.', '_');

                            if (setting == null)
                            {
                                // Client settings are looked up by database name only when the
                                // caller passed none.
                                setting = CollabConstants.fnGetClientSettings(strServerName);
                            }
                            var client = new MongoClient(setting);
                            IMongoDatabase database = client.GetDatabase(strServerName);
                            IMongoCollection<GroupDoc> objCollection = database.GetCollection<GroupDoc>("Groups");
                            if (objCollection != null)
                            {
                                List<GroupDoc> objList = null;
                                // Identity is matched case-insensitively against any member-rights
                                // identity or the owner, and Status 2 groups are excluded. An
                                // empty Identity with a non-ALL type matches neither branch and
                                // leaves objList null, which is reported as failure below.
                                if (!string.IsNullOrEmpty(strIden) && intIdenType != CollabProcessMember.IDENTITYTYPE_ALL)
                                    objList = objCollection.AsQueryable().Where(grp => (grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) || grp.Owner.ToLower() == strIden.ToLower()) && grp.Status != 2).ToList();
                                else if (intIdenType == CollabProcessMember.IDENTITYTYPE_ALL)
                                {
                                    // The ALL case starts from every group, whatever its status or
                                    // identity.
                                    objList = objCollection.AsQueryable().ToList();

                                    //to remove duplicate
                                    //https://stackoverflow.com/questions/19412386/removing-duplicate-from-list
                                    // based on name

                                    List<string> lstNames = objList.GroupBy(x => x.Name) //group by name
                                    .Where(g => g.Count() > 1)//check which is duplicate
                                    .Select(y => y.Key).ToList();//get distinct duplicate members

                                    // Duplicates are found by exact Name here, but the follow-up
                                    // query compares names case-insensitively.
                                    if (lstNames != null && lstNames.Count > 0)//duplicate found
                                    {
                                        for (int idx = 0; idx < lstNames.Count; idx++)
                                        {
                                            // Only Status 2 groups are fetched for each duplicated
                                            // name, so duplicates with any other status are never
                                            // removed.
                                            string strDuplicateName = lstNames[idx];
                                            //gets list of duplicates
                                            List<GroupDoc> lstGrpDocs = objCollection.AsQueryable().Where(grp => grp.Name.ToLower() == strDuplicateName.ToLower()
                                        && grp.Status == 2).ToList();
                                            if (lstGrpDocs != null && lstGrpDocs.Count > 0)
                                            {
                                                // Newest ModifiedOn comes first, so index 0 is kept.
                                                // Example: "Sales" groups A (Status 2, older), B
                                                // (Status 2, newer) and C (Status 1) order as B, A.
                                                // A is dropped, and B and C are returned.
                                                List<GroupDoc> objListOrder = lstGrpDocs.OrderByDescending(grp => grp.ModifiedOn).ToList();
                                                //if count > 1, keep the latest modified group and remove the others from the list
                                                if (objListOrder.Count > 1)
                                                {
                                                    // Removal is by Id from the in-memory list, and
                                                    // documents not found there are skipped.
                                                    for (int i = 1; i < objListOrder.Count; i++)
                                                    {
                                                        var objDuplicateDoc = objList.Find(x => x.Id == objListOrder[i].Id);
                                                        if (objDuplicateDoc != null)
                                                        {
                                                            objList.Remove(objDuplicateDoc);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // An empty list still counts as success; only a null list, from
                                // the unmatched identity case, reports failure.
                                if (objList != null)
                                {
                                    objReturn = new ReturnObject(true, null, objList);

                                }
                                else
                                {
                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_list_of_groups, null);
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                                      "Error : Could not get list of groups");
                                }
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                                  "Error : Failed to get group collection");
                            }
                        }
                        else
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                              "Error : Domain specified is empty" + Environment.NewLine + strDomain);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list
                                + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomain, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                        "Error : Settings not available for this domain" + Environment.NewLine + strDomain);
                    }

                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                                                "Could not parse parameters" + Environment.NewLine + strParameters);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, the settings lookup or MongoDB return their raw message
                // rather than a localized one.
                objReturn = new ReturnObject(false, ex.Message, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return objReturn;
        }
        #endregion

    }
}
