/*
 * Reads group documents from MongoDB for the collaboration service. One method fetches a single
 * group by id, and the other lists the groups an identity owns or belongs to. Both parse a JSON
 * request string and map the identity type to a database name: type 1 uses a shared
 * individual-users database, and types 0 and 2 use the domain id with dots turned into
 * underscores. They then query that database's "Groups" collection and return a ReturnObject
 * serialized to JSON. Parse failures and exceptions are logged through KHelper and returned as an
 * unsuccessful ReturnObject rather than thrown.
 */
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CollabService
{
    /// <summary>
    /// This context contains all the collaboration functions like creating group, members, invitation etc.
    /// </summary>
    public partial class GroupContext
    {
        /// <summary>
        /// This function allows user to get details of a group. 
        /// It reads the group with the given id from the groups collection of the domain's database.
        /// </summary>
        /// <param name="strParameters">
        /// Request string sent by client.
        /// Json string should be in following format:
        /// {
        /// "GroupId":"1",
        /// "IdentityType":0,
        /// "DomainId":"domain.example"
        /// }
        /// </param>
        /// <returns> Json string  containing group info or failed error.</returns>
        private string fnGetGroupDetails(string strParameters)
        {
            ReturnObject roReturn = null;
            try
            {
                // Invalid JSON throws here and ends in the catch block. A missing DomainId leaves
                // a null string, so the Replace below throws and also lands in the catch.
                dynamic dynParameters = JsonConvert.DeserializeObject(strParameters);
                if (dynParameters != null)
                {
                    string strGroupID = dynParameters.GroupId;
                    int nIdentityType = dynParameters.IdentityType;
                    string strDomainId = dynParameters.DomainId;
                    // For example, "domain.example" becomes "domain_example", which is the
                    // database name for identity types 0 and 2.
                    strDomainId = strDomainId.Replace('.', '_');
                    // An identity type other than 0, 1 or 2 leaves this name empty.
                    string databaseName = string.Empty;
                    if (nIdentityType == 1)
                        databaseName = "individual_users_db";
                    else if (nIdentityType == 0 || nIdentityType == 2)
                    {
                        // Dots were already replaced above, so this yields the same value as
                        // strDomainId.
                        databaseName = strDomainId.Replace('.', '_');
                    }
                    // A new client is built from per-database settings on every call.
                    MongoClientSettings initClientSetting = CollabConstants.fnGetClientSettings(databaseName);
                    var client = new MongoClient(initClientSetting);
                    var iTeamDBDatabase = client.GetDatabase(databaseName);
                    var Grpcoll = iTeamDBDatabase.GetCollection<GroupDoc>("Groups");
                    // First throws when no group has this id. That exception is caught below, so
                    // an unknown id produces a failure result rather than null data.
                    GroupDoc grpDoc = Grpcoll.AsQueryable().Where(grp => (grp.Id == strGroupID)).First();
                    // The arguments are the success flag, the message and the payload. The group
                    // document itself becomes the data serialized back to the caller.
                    roReturn = new ReturnObject(true, null, grpDoc);
                }
                else
                {
                    // Reached when deserialization yields null, for example for an empty string or
                    // the JSON literal null.
                    roReturn = new ReturnObject(false, "Failed to get group list.", null);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine +
                                MethodBase.GetCurrentMethod() + Environment.NewLine +
                                "Could not parse parameters" + Environment.NewLine +
                                strParameters, false, "");
                }
            }
            catch (Exception e)
            {
                // The caller only gets a localized message; the exception details go to the logs.
                roReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group, null);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application",
                    MethodBase.GetCurrentMethod().ToString(), e);
            }
            // Every path above assigns roReturn, so a JSON result is always returned, whether it
            // reports success or failure.
            string strGetGroupResult = JsonConvert.SerializeObject(roReturn);
            return strGetGroupResult;
        }

        /// <summary>
        /// Returns every group whose Status is not 2. When Identity is given, only groups that list
        /// it in MemberRights or have it as Owner are returned. A non-null setting replaces the
        /// client settings that CollabConstants would supply for the database.
        /// </summary>
        private string fnGetGroups(string strParameters, MongoClientSettings setting = null)
        {
            ReturnObject roReturn = null;
            try
            {
                dynamic dynParameters = JsonConvert.DeserializeObject(strParameters);
                if (dynParameters != null)
                {
                    string strIden = dynParameters.Identity;
                    int nIdentityType = dynParameters.IdentityType;
                    string strDomainId = dynParameters.DomainId;
                    strDomainId = strDomainId.Replace('.', '_');
                    // The settings check runs on the underscored domain id and comes before the
                    // empty-domain check. An empty domain therefore fails here first if
                    // SettingContext reports no settings for it.
                    if (SettingContext.fnIsSettingAvailable(strDomainId, nIdentityType))
                    {
                        if (!string.IsNullOrEmpty(strDomainId))
                        {
                            MongoClientSettings initClientSetting = null;
                            string databaseName = string.Empty;
                            if (nIdentityType == 1)
                                databaseName = "individual_users_db";
                            else if (nIdentityType == 0 || nIdentityType == 2)
                            {
                                databaseName = strDomainId.Replace('.', '_');
                            }
                            // Caller-supplied settings win; otherwise settings are looked up by
                            // database name, as in fnGetGroupDetails.
                            if (setting == null)
                            {
                                initClientSetting = CollabConstants.fnGetClientSettings(databaseName);
                            }
                            else
                            {
                                initClientSetting = setting;
                            }

                            var client = new MongoClient(initClientSetting);
                            var iTeamDBDatabase = client.GetDatabase(databaseName);
                            var Grpcoll = iTeamDBDatabase.GetCollection<GroupDoc>("Groups");

                            if (Grpcoll != null)
                            {
                                List<GroupDoc> lstGroupv1;
                                if (!string.IsNullOrEmpty(strIden))
                                {
                                    // Both sides are lowercased, so "User@Domain" matches
                                    // "user@domain". A group counts when the identity is its owner
                                    // or appears in any of its MemberRights entries, and groups
                                    // with Status 2 are left out.
                                    lstGroupv1 = Grpcoll.AsQueryable().Where(grp => (grp.MemberRights.Any(mr => mr.Identity.ToLower() == strIden.ToLower()) || grp.Owner.ToLower() == strIden.ToLower()) && grp.Status != 2).ToList();
                                }
                                else
                                {
                                    // Without an identity, every group in the database except
                                    // those with Status 2 is returned.
                                    lstGroupv1 = Grpcoll.AsQueryable().Where(grp => grp.Status != 2).ToList();
                                }

                                // ToList yields an empty list, not null, when nothing matches. In
                                // that case the result is success with an empty list.
                                if (lstGroupv1 != null)
                                {
                                    roReturn = new ReturnObject(true, null, lstGroupv1);
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                                    MethodBase.GetCurrentMethod() + Environment.NewLine +
                                                    "Successfully returnd group list.", false, "");
                                }
                                else
                                {
                                    roReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_get_list_of_groups, null);
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                                    MethodBase.GetCurrentMethod() + Environment.NewLine +
                                                    "Error : Could not get list of groups", false, "");
                                }
                            }

                            else
                            {
                                roReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                                MethodBase.GetCurrentMethod() + Environment.NewLine +
                                                "Error : Failed to get group collection", false, "");
                            }
                        }

                        else
                        {
                            // Reached when the domain id is empty but SettingContext still
                            // reported settings for it.
                            roReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                            MethodBase.GetCurrentMethod() + Environment.NewLine +
                                            "Error : Domain specified is empty" + Environment.NewLine +
                                            strDomainId, false, "");
                        }
                    }

                    else
                    {
                        // The domain id is appended directly after the localized text, so the
                        // caller can see which domain lacked settings.
                        roReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list + " " + LocalString.DllLocalization.Settings_not_available_for_this_domain + strDomainId, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                        MethodBase.GetCurrentMethod() + Environment.NewLine +
                                        "Error : Settings not available for this domain" + Environment.NewLine +
                                        strDomainId, false, "");
                    }
                }
                else
                {
                    // Reached when deserialization yields null, for example for an empty string or
                    // the JSON literal null.
                    roReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_group_list, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine +
                                    MethodBase.GetCurrentMethod() + Environment.NewLine +
                                    "Could not parse parameters" + Environment.NewLine +
                                    strParameters, false, "");
                }
            }
            catch (Exception e)
            {
                // Unlike fnGetGroupDetails, this returns the raw exception message to the caller,
                // as well as logging it.
                roReturn = new ReturnObject(false, e.Message, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application",
                    MethodBase.GetCurrentMethod().ToString(), e);
            }
            // The ReturnObject is serialized the same way on every path, so callers always parse a
            // single response shape.
            string strGetGroupResult = JsonConvert.SerializeObject(roReturn);
            return strGetGroupResult;
        }
    }
}
