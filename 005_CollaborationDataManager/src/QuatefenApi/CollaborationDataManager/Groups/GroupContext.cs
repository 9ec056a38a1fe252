/*
 * Reads group documents from MongoDB for the collaboration service. fnGetDeletedGroups returns the
 * deleted groups an identity owns or belongs to. fnGetGroupsForApi returns one live group by id
 * for ordinary users, or every group for a super admin, with older deleted duplicates of a name
 * pruned. Both parse a JSON parameter string, turn dots in the domain id into underscores, check
 * through SettingContext that settings exist, choose a database from the account type and open its
 * Groups collection. The outcome is wrapped in a ReturnObject holding a success flag, a message
 * and the list, and each failure is logged.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using KHelperFunctions;
using ConfigReader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MongoDB.Driver;
using MongoDB.Bson;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        ///  Function to get deleted Group list by account id/domain id
        /// </summary>
        /// <param name="strParameters"></param>
        /// 
        /// <returns></returns>
        private ReturnObject fnGetDeletedGroups(string strParameters, MongoClientSettings setting = null)
        {
            // Every branch below, the catch included, assigns this, so the method never returns
            // null.
            ReturnObject objReturn = null;
            
            try
            {
                // Untyped deserialisation gives a dynamic JSON object; a null result, such as for
                // the JSON literal null, goes to the failure branch at the end.
                dynamic objParameters = JsonConvert.DeserializeObject(strParameters);

                if (objParameters != null)
                {
                    string strIden = objParameters.Identity;
                    // If IdentityType is missing, converting the null value to int throws, and the
                    // catch below turns that into a failed result.
                    int nAccountType = objParameters.IdentityType;
                    string strDomain = objParameters.DomainId;

                    // Dots become underscores, so a domain id of a.b.com becomes a_b_com. A
                    // missing DomainId makes this call throw into the catch, so the empty check
                    // further down only ever sees an empty string.
                    strDomain = strDomain.Replace('.', '_');
                    bool blnValidated = true;
                    string strValidationError = "";
                    if (blnValidated)
                    {
                        // The settings lookup uses the normalised domain and the account type, and
                        // a false answer fails the call before any database work.
                        var isSettingAvailable = SettingContext.fnIsSettingAvailable(strDomain, nAccountType);
                        if (isSettingAvailable)
                        {
                            if (!string.IsNullOrEmpty(strDomain))
                            {
                                string strSaveTo = string.Empty;
                                // Individual users share one fixed database, while domain users
                                // and super admins use a database named after the normalised
                                // domain; any other account type leaves the name empty.
                                if (nAccountType == (int)EnumCollaboration.Account_type.IndividualUser)
                                    strSaveTo = "individual_users_db";
                                else if (nAccountType == (int)EnumCollaboration.Account_type.DomainUser || nAccountType == (int)EnumCollaboration.Account_type.SupperAdmin)
                                    strSaveTo = strDomain.Replace('.', '_');

                                // Client settings passed in by the caller take priority, and they
                                // are built for the chosen database name only when none are given.
                                if (setting == null)
                                {
                                    setting = CollabConstants.fnGetClientSettings(strSaveTo);
                                }
                            
                                IMongoDatabase objDB = new MongoClient(setting).GetDatabase(strSaveTo);
                                IMongoCollection<GroupDoc> objGroup = objDB.GetCollection<GroupDoc>("Groups");
                                if (objGroup != null)
                                {
                                    List<GroupDoc> objGroupDocList = null;
                                    // The query runs only for a non-empty identity that is not a
                                    // super admin; in every other case the list stays null and the
                                    // failure branch below is taken.
                                    if (!string.IsNullOrEmpty(strIden) && nAccountType != (int)EnumCollaboration.Account_type.SupperAdmin)
                                    {
                                        // Both sides are lower-cased, so identity matching ignores
                                        // case. A group qualifies when the identity is its owner
                                        // or appears in its member rights and its status is
                                        // MARK_DELETED; the filter is built through the driver's
                                        // queryable and materialised by ToList.
                                        objGroupDocList = objGroup.AsQueryable().Where(grp => (grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) || grp.Owner.ToLower() == strIden.ToLower()) && grp.Status == (int)Doc_Status.MARK_DELETED).ToList();
                                    }

                                    // An empty list still counts as success; only a null list,
                                    // meaning no query ran, is reported as an error.
                                    if (objGroupDocList != null)
                                    {
                                        objReturn = new ReturnObject(true, null, objGroupDocList);
                                    }
                                    else
                                    {
                                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_list_of_groups, null);
                                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not get list of groups", false);
                                    }
                                }
                                else
                                {
                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Failed to get group collection", false);
                                }
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Domain specified is empty" + Environment.NewLine + strDomain, false);
                            }
                        }
                        else
                        {
                            // The caller gets two localized messages joined together, followed by
                            // the normalised domain name.
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomain, null);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain" + Environment.NewLine + strDomain, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, strValidationError, null);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strValidationError, false);
                    }
                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse parameters" + Environment.NewLine + strParameters, false);
                }
            }
            catch (Exception ex)
            {
                // Failures from parsing, dynamic conversion, the settings lookup or the database
                // all end here, returning only the message while the full exception is logged.
                objReturn = new ReturnObject(false, ex.Message, null);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
            }

            return objReturn;
        }

        /// <summary>
        ///  Function to get group list by account id/domain id
        /// </summary>
        /// <param name="strParameters"></param>
        /// 
        /// <returns></returns>
        private ReturnObject fnGetGroupsForApi(string strParameters, MongoClientSettings setting = null)
        {
            ReturnObject objReturn = null;
            try
            {
                dynamic objParameters = JsonConvert.DeserializeObject(strParameters);

                if (objParameters != null)
                {
                    string strIden = objParameters.Identity;
                    int nAccountType = objParameters.IdentityType;
                    string strDomain = objParameters.DomainId;
                    // The group id is read from a lower-case key, unlike the other parameters, and
                    // is used only on the non-super-admin path.
                    string strGroupId = objParameters.groupid;

                    // As in fnGetDeletedGroups, a missing DomainId throws here and is caught, and
                    // a.b.com becomes a_b_com.
                    strDomain = strDomain.Replace('.', '_'); //Replacing special Characters
                    bool blnValidated = true;
                    string strValidationError = "";
                    if (blnValidated)
                    {
                        var isSettingAvailable = SettingContext.fnIsSettingAvailable(strDomain, nAccountType);
                        if (isSettingAvailable)
                        {
                            if (!string.IsNullOrEmpty(strDomain))
                            {
                                string strSaveTo = string.Empty;
                                if (nAccountType == (int)EnumCollaboration.Account_type.IndividualUser)
                                    strSaveTo = "individual_users_db";
                                else if (nAccountType == (int)EnumCollaboration.Account_type.DomainUser || nAccountType == (int)EnumCollaboration.Account_type.SupperAdmin)
                                    strSaveTo = strDomain.Replace('.', '_');

                                // Settings passed in by the caller are reused; otherwise they are
                                // built for the chosen database.
                                if (setting == null)
                                {
                                    setting = CollabConstants.fnGetClientSettings(strSaveTo);
                                }

                                IMongoDatabase objDB = new MongoClient(setting).GetDatabase(strSaveTo);
                                IMongoCollection<GroupDoc> objGroup = objDB.GetCollection<GroupDoc>("Groups");
                                if (objGroup != null)
                                {
                                    List<GroupDoc> objGroupDocList = null;
                                    // For an ordinary identity, the identity only decides whether
                                    // the query runs. The filter itself matches the group id and
                                    // excludes MARK_DELETED documents, so the list is empty when
                                    // that id is absent or deleted.
                                    if (!string.IsNullOrEmpty(strIden) && nAccountType != (int)EnumCollaboration.Account_type.SupperAdmin)
                                    {
                                        objGroupDocList = objGroup.AsQueryable().Where(grp => grp.Id == strGroupId && grp.Status != (int)Doc_Status.MARK_DELETED).ToList();
                                    }
                                    else if (nAccountType == (int)EnumCollaboration.Account_type.SupperAdmin)
                                    {
                                        // A super admin receives every document in the collection,
                                        // deleted ones included, before duplicate pruning.
                                        objGroupDocList = objGroup.AsQueryable().ToList();
                                        // Names shared by more than one document are collected
                                        // here, compared exactly, so Sales and sales count as
                                        // different names.
                                        List<string> lstDuplicateNames = objGroupDocList.GroupBy(x => x.Name).Where(g => g.Count() > 1).Select(y => y.Key).ToList();
                                        if (lstDuplicateNames != null && lstDuplicateNames.Count > 0)
                                        {
                                            for (int i = 0; i < lstDuplicateNames.Count; i++)
                                            {
                                                string strDuplicateName = lstDuplicateNames[i];
                                                // This query matches names ignoring case and returns
                                                // deleted documents only. Live groups are therefore
                                                // never pruned, but differently cased deleted names
                                                // are caught as well.
                                                var objDuplicateGroups = objGroup.AsQueryable().Where(grp => grp.Name.ToLower() == strDuplicateName.ToLower() && grp.Status == (int)Doc_Status.MARK_DELETED).ToList();
                                                if (objDuplicateGroups != null && objDuplicateGroups.Count > 0)
                                                {
                                                    // Newest first, so index 0 is the deleted copy that
                                                    // is kept. For example, Sales might appear as one
                                                    // live group plus deleted copies modified at T1 and
                                                    // T2, with T1 earlier. The order is then T2, T1, and
                                                    // the loop below removes only the T1 copy, leaving
                                                    // the live group and the T2 copy.
                                                    var objListOrder = objDuplicateGroups.OrderByDescending(grp => grp.ModifiedOn).ToList();
                                                    if (objListOrder.Count > 1)
                                                    {
                                                        for (int j = 1; j < objListOrder.Count; j++)
                                                        {
                                                            // Removal goes by Id against the in-memory list, and
                                                            // ids not present in it are skipped.
                                                            var itemToRemove = objGroupDocList.Find(x => x.Id == objListOrder[j].Id);
                                                            if (itemToRemove != null)
                                                            {
                                                                objGroupDocList.Remove(itemToRemove);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // A null list comes only from a non-super-admin call with an
                                    // empty identity; an empty list is still a success.
                                    if (objGroupDocList != null)
                                    {
                                        objReturn = new ReturnObject(true, null, objGroupDocList);
                                    }
                                    else
                                    {
                                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_list_of_groups, null);
                                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not get list of groups", false);
                                    }
                                }
                                else
                                {
                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Failed to get group collection", false);
                                }
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Domain specified is empty" + Environment.NewLine + strDomain, false);
                            }
                        }
                        else
                        {
                            // The caller gets two localized messages joined together, followed by
                            // the normalised domain name.
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomain, null);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain" + Environment.NewLine + strDomain, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, strValidationError, null);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strValidationError, false);
                    }
                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse parameters" + Environment.NewLine + strParameters, false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including those from the per-name duplicate queries, is returned
                // as its message and logged in full.
                objReturn = new ReturnObject(false, ex.Message, null);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
            }
            return objReturn;
        }
    }
}
