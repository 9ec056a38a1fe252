/*
 * Restores soft-deleted collaboration groups (status 2) named in a JSON request. For each
 * comma-separated group id it loads the group from the "Groups" collection of the domain's MongoDB
 * database and builds the group's live folder path under the data root. It then moves the folder
 * that carries an "_<id>" suffix back to that path, sets the status to 1, and writes an audit
 * entry holding the old and new documents. Errors are collected per id and joined into one failure
 * message. The result is always returned as a serialized ReturnObject.
 */
using CommunicationLayer_GWPAuth;
using KHelperFunctions;
using LocalString;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// Checks whether candidatePath resolves to a location inside basePath. Both paths are made
        /// absolute, so ".." segments are resolved first. The base is given exactly one trailing
        /// separator before the prefix test, so a base of "D:\data" matches "D:\data\x" but not
        /// "D:\database\x". An empty or null base stands for the current directory. The comparison
        /// ignores case.
        /// </summary>
        private static bool fnIsWithinFolder(string basePath, string candidatePath)
        {
            string fullBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullCandidate = System.IO.Path.GetFullPath(candidatePath);
            return fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects JSON with GroupId (comma-separated ids), DomainId, Identity and IdentityType.
        /// Returns a serialized ReturnObject: success only when every listed id is restored,
        /// otherwise failure with the collected messages.
        /// </summary>
        private string fnUnDeleteGroup(string parameters)
        {
            ReturnObject res;
            try
            {
                // Parsing into a dynamic object means a missing property reads as null rather than
                // failing here.
                dynamic objParams = JsonConvert.DeserializeObject(parameters);
                if (objParams != null)
                {
                    string strGroupIds = objParams.GroupId, strDomainName = objParams.DomainId, strIdentity = objParams.Identity;
                    int serviceProvider = objParams.IdentityType;

                    bool isSettingAvailable = true;
                    string strErrMsg = "";
                    if (isSettingAvailable)
                    {
                        // Stops the whole request before any database access when the domain has
                        // no settings for this identity type.
                        if (SettingContext.fnIsSettingAvailable(strDomainName, serviceProvider))
                        {
                            if (!string.IsNullOrEmpty(strGroupIds) && !string.IsNullOrEmpty(strDomainName))
                            {
                                // Empty entries are dropped, so "a,,b," yields ["a","b"] and ",,,"
                                // yields an empty list, which takes the "No group id found"
                                // branch.
                                List<string> lstGroupIds = strGroupIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                if (lstGroupIds.Count > 0)
                                {
                                    string strCompanyName = "";
                                    // Picks the database name from the identity type. Type 1
                                    // shares one database, while types 0 and 2 use the domain with
                                    // dots turned to underscores, so "corp.example.com" becomes
                                    // "corp_example_com". Any other type leaves the name empty.
                                    if (serviceProvider == 1)
                                        strCompanyName = "individual_users_db";
                                    else if (serviceProvider == 0 || serviceProvider == 2)
                                        strCompanyName = strDomainName.Replace('.', '_');
                                    MongoClientSettings clientSettings = CollabConstants.fnGetClientSettings(strCompanyName);
                                    var client = new MongoClient(clientSettings);
                                    var database = client.GetDatabase(strCompanyName);
                                    var collection = database.GetCollection<GroupDoc>("Groups");

                                    // Holds one error message per group id, so a failing id does
                                    // not stop the remaining ids from being processed.
                                    Dictionary<string, string> dicErrCol = new Dictionary<string, string>();
                                    foreach (string strGrpId in lstGroupIds)
                                    {
                                        // The pre-change document is kept as the audit's old data.
                                        // If no group has this id, First throws, and the outer
                                        // catch turns the whole request into the generic failure.
                                        GroupDoc oldGroup = collection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                        // A group with this fixed name is refused and skipped
                                        // before its status is looked at.
                                        if (oldGroup.Name.Equals("084c762f9bd04bc68ce56b2d344d2a99", StringComparison.OrdinalIgnoreCase))
                                        {
                                            dicErrCol.Add(strGrpId, "Cannot undelete workspace with this name");
                                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Cannot undelete workspace with this name", false);
                                            continue;
                                        }
                                        // Only status 2 is restorable. Any other status falls to
                                        // the "not deleted or updating" error below.
                                        if (oldGroup.Status == 2)// only for deleted object, i.e. status == 2
                                        {
                                            string groupPath = string.Empty;
                                            string strDataDbLocation = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                                            // The live folder is the data root for this database,
                                            // then the domain, the Collaboration tree, and the
                                            // group's own physical folder path.
                                            groupPath = System.IO.Path.Combine(strDataDbLocation, strDomainName, GroupTreeStructure.Collaboration.ToString(), CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(oldGroup));
                                            // The deleted folder sits beside the live one with
                                            // "_<id>" appended, so "...\Collaboration\Team\" with
                                            // id "abc" gives "...\Collaboration\Team_abc".
                                            string strUndeletedPath = groupPath.TrimEnd(new char[] { '\\' }) + "_" + strGrpId;
                                            // Both the live path and the suffixed path must
                                            // resolve inside the data root before any directory is
                                            // touched.
                                            if (!fnIsWithinFolder(strDataDbLocation, groupPath) || !fnIsWithinFolder(strDataDbLocation, strUndeletedPath))
                                            {
                                                dicErrCol.Add(strGrpId, "Failed to undelete group.");
                                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : workspace path is outside the data folder", false);
                                                continue;
                                            }
                                            if (!string.IsNullOrEmpty(strUndeletedPath) && System.IO.Directory.Exists(strUndeletedPath))
                                            {
                                                // The move is refused if a folder already occupies
                                                // the live path, so existing content is never
                                                // overwritten.
                                                if (!System.IO.Directory.Exists(groupPath))
                                                {
                                                    try
                                                    {
                                                        // The folder is moved back before the database
                                                        // update. The status change is therefore only
                                                        // attempted once the files are in place, and a
                                                        // failed move reaches the catch with the status
                                                        // still 2.
                                                        System.IO.Directory.Move(strUndeletedPath, groupPath);
                                                        // Status 1 marks the group as active again, and both
                                                        // timestamps are set to the current UTC time.
                                                        var update = new UpdateDefinitionBuilder<GroupDoc>().Set(group => group.Status, 1)
                                                            .Set(group => group.ModifiedOn, DateTime.UtcNow)
                                                            .Set(group => group.LastActivity, DateTime.UtcNow);
                                                        // The update is matched by id only, so it applies
                                                        // whatever the status is at that moment.
                                                        var updateResult = collection.UpdateOne(group => group.Id == strGrpId, update);
                                                        if (updateResult.IsAcknowledged)
                                                        {
                                                            // add audit log
                                                            GroupDoc newGroup = collection.AsQueryable().Where(grp => grp.Id == strGrpId).First();
                                                            // The group is read again after the update, so the
                                                            // audit's new data shows the stored status and
                                                            // timestamps rather than a locally built copy.
                                                            AuditDoc objAudit = new AuditDoc()
                                                            {
                                                                Action = AuditTrail.undelete_group.ToString(),
                                                                ActionOn = DateTime.UtcNow,
                                                                NewDataJson = newGroup.ToJson(),
                                                                OldDataJson = oldGroup.ToJson(),
                                                                ActionBy = strIdentity
                                                            };
                                                            // Writes the audit entry to the same database, using
                                                            // the same client settings as the group update.
                                                            AuditContext.fnAddAuditEntryV2(objAudit, database.DatabaseNamespace.DatabaseName, clientSettings);
                                                        }
                                                        else
                                                        {
                                                            dicErrCol.Add(strGrpId, "The undelete operation failed, please try again later.");
                                                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error :The undelete operation failed, please try again later", false);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Errors from the move, update or audit write are
                                                        // recorded for this id only, and the loop goes on to
                                                        // the next id.
                                                        dicErrCol.Add(strGrpId, ex.Message);
                                                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + ex.Message, false);
                                                    }
                                                }
                                                else
                                                {
                                                    dicErrCol.Add(strGrpId, "The undelete operation failed, the workspace with same name already exists.");
                                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error :The undelete operation failed, the workspace with same name already exists.", false);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            dicErrCol.Add(strGrpId, "Failed to undelete group.");
                                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : workspace is either not deleted or updating", false);
                                        }
                                    }
                                    // Messages are joined without their ids, each followed by ".
                                    // ". Two "Failed to undelete group." entries give "Failed to
                                    // undelete group.. Failed to undelete group.. ".
                                    if (dicErrCol.Count > 0)
                                    {
                                        string strInfo = "";
                                        foreach (KeyValuePair<string, string> entry in dicErrCol)
                                        {
                                            strInfo += entry.Value + ". ";
                                        }
                                        res = new ReturnObject(false, strInfo);
                                    }
                                    else
                                    {
                                        // Reached only when no id recorded an error.
                                        res = new ReturnObject(true);
                                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "All groups undeleted successfully.", false);
                                    }
                                }
                                else
                                {
                                    res = new ReturnObject(false, "Failed to undelete workspace.");
                                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : No group id found in parameters", false);
                                }
                            }
                            else
                            {
                                // Lists every empty input in the log, while the caller gets only a
                                // generic message. Identity is reported here, but the check above
                                // does not require it.
                                string strErrParam = "";
                                if (string.IsNullOrEmpty(strGroupIds))
                                {
                                    strErrParam += "Groups to be undeleted is empty;";
                                }
                                if (string.IsNullOrEmpty(strDomainName))
                                {
                                    strErrParam += "Domain name is empty;";
                                }
                                if (string.IsNullOrEmpty(strIdentity))
                                {
                                    strErrParam += "Identity is empty;";
                                }
                                res = new ReturnObject(false, "Failed to undelete group.");
                                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + strErrParam, false);
                            }
                        }
                        else
                        {
                            // The caller's message combines two localized strings with the domain
                            // name appended.
                            res = new ReturnObject(false, DllLocalization.Failed_to_undelete_group + DllLocalization.Settings_not_available_for_this_domain + " " + strDomainName);
                            KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain, domain : " + strDomainName, false);
                        }
                    }
                    else
                    {
                        res = new ReturnObject(false, strErrMsg);
                        KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strErrMsg, false);
                    }
                }
                else
                {
                    // The raw parameters are written to the log to help diagnose what could not be
                    // parsed.
                    res = new ReturnObject(false, DllLocalization.Could_not_parse_parameters);
                    KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Could not parse the parameters"+Environment.NewLine+parameters, false);
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-id handling, including a failed lookup or a failed
                // database connection, ends the whole request with one generic failure, and the
                // details go only to the exception log.
                res = new ReturnObject(false, "Failed to undelete group.");
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            // Every branch assigns res before this point, so the caller always receives a JSON
            // ReturnObject and never an exception from inside the try block.
            return JsonConvert.SerializeObject(res);
        }
    }
}
