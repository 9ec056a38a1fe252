/*
 * Creates a workspace (group) from a JSON request and returns a serialized ReturnObject reporting
 * success or the reason for refusal. fnAddGroup checks the owner's configured access rights and
 * member whitelist, requires a KeyGXK, and registers the group through CloudContext. It then
 * resolves a per-domain Mongo database, settles the folder name against existing groups, and
 * creates the folder on disk. Finally it optionally encrypts the email attributes, inserts the
 * document and writes an audit entry. fnIsPathInside guards the folder path so it cannot leave the
 * domain's Collaboration folder.
 */
namespace CollabService
{
    using GXK;
    using KHelperFunctions;
    using MongoDB.Bson;
    using MongoDB.Driver;
    using MongoDB.Driver.Core.Configuration;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Contains logic for CRUD operations on workspace
    /// </summary>
    public partial class GroupContext
    {
        /// <summary>
        /// Function to add a workspace and store its details in the domain's mongo database
        /// </summary>
        private string fnAddGroup(string parameters)
        {
            // Every branch below assigns this, including the outer catch, so the serialized result
            // at the end always carries a success flag and either a message or the stored group.
            ReturnObject objReturnObject = null;
            try
            {
                // The request is expected to be a JSON object with Group, IdentityType and
                // DomainId members; the Group member is bound onto a GroupDoc.
                dynamic parsedParams = JsonConvert.DeserializeObject(parameters);
                if (parsedParams != null)
                {
                    GroupDoc objGroup = parsedParams.Group.ToObject<GroupDoc>();
                    int iIdentityType = parsedParams.IdentityType;
                    string strDomain = parsedParams.DomainId;

                    // Only relabels the kind as UTC; the clock value itself is not shifted.
                    objGroup.valid_till = DateTime.SpecifyKind(objGroup.valid_till, DateTimeKind.Utc);
                    // bProceed and strError carry the first failing check forward, so each later
                    // check runs only while no earlier one has failed, and strError becomes the
                    // reply message at the else near the end.
                    bool bProceed = true;
                    string strError = "";
                    string strIden = objGroup.Owner;
                    CloudContext objCloudContext = new CloudContext();

                    // Rights are looked up for the group's Owner within the request's domain; a
                    // null result fails the request with the configuration error further down.
                    var config = objCloudContext.GetConfiguredAccessRights(strIden, strDomain);

                    if (config != null)
                    {
                        // Always true at this point; the nesting keeps each check in the same
                        // guarded form.
                        if (bProceed)
                        {
                            if (!config.bAllowGroupCreate)
                            {
                                bProceed = false;
                                strError = LocalString.DllLocalization.Adding_group_is_disabled_for_the_identity + strIden;
                            }
                        }

                        if (bProceed)
                        {
                            // An empty whitelist or the single value "*" lets members from any
                            // domain through; otherwise every member must match an entry.
                            if (!string.IsNullOrEmpty(config.strWhiteList))
                            {
                                if (!config.strWhiteList.Equals("*"))
                                {
                                    string error = "";
                                    // Entries are split on commas as they are, with no trimming,
                                    // so a space after a comma becomes part of the next entry and
                                    // will not match.
                                    List<string> WhiteList = new List<string>(config.strWhiteList.Split(','));

                                    // bProceed is overwritten on each pass, so after the loop it
                                    // reflects only the last member; the outcome is decided by
                                    // whether any identity was collected into error.
                                    for (int i = 0; i < objGroup.MemberRights.Length; i++)
                                    {
                                        string identity = objGroup.MemberRights[i].Identity;
                                        // Keeps the part from the last "@" onward, including the
                                        // "@", so whitelist entries must also start with "@" to
                                        // match. An identity with no "@" makes Substring get -1
                                        // and throw, which ends in the outer catch with
                                        // Failed_to_add_group.
                                        identity = identity.Substring(identity.LastIndexOf("@"));
                                        bProceed = WhiteList.Contains(identity, System.StringComparer.OrdinalIgnoreCase);
                                        if (!bProceed)
							            {
                                            error = error + identity + ",";
                                        }

                                    }

                                    if (!string.IsNullOrEmpty(error))
                                    {

                                        // With two rejected members, error is "@x,@y," here and
                                        // "@x,@y" after trimming, and that list is formatted into
                                        // the prohibition message.
                                        error = error.TrimEnd(',');
                                        bProceed = false;
                                        strError = string.Format(LocalString.DllLocalization.Sharing_doc_with_domains_prohibited_statement, error);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        bProceed = false;
                        strError = LocalString.DllLocalization.Failed_to_get_the_configuration_for_identity;
                    }

                    //-------------------Check for group

                    if (bProceed)
                    {
                        // A group without KeyGXK is refused before anything is registered or
                        // written; the log records the group's name and id.
                        if(string.IsNullOrEmpty(objGroup.KeyGXK))
                        {
                            bProceed = false;
                            strError = LocalString.DllLocalization.Unable_to_update_Workspace;
                            KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), null, "In the fnEditGroup the KeyGXK is not present for the workspace:" + objGroup.Name + " with id:" + objGroup.Id, "");
                        }
                    }

                    if (bProceed)
                    {
                        // The folder name starts equal to the group name and is changed below only
                        // when another owner already has a group of that name.
                        objGroup.foldername = objGroup.Name; // Name while adding group is also the folder name for that group.

                        // Registration in the cloud happens before the reserved-name, settings and
                        // duplicate checks below, so a false result stops the request with the
                        // cloud's own error logged.
                        bool bResult = objCloudContext.AddGroupToCloud(objGroup);

                        if (bResult)
                        {
                            bool bSuccessfullyStoredInDB = false;

                            // Non default domain creation permissions
                            if (!objGroup.Name.Equals("084c762f9bd04bc68ce56b2d344d2a99", StringComparison.OrdinalIgnoreCase))
                            {
                                // Domain settings must exist for this domain and identity type;
                                // otherwise the request fails with the settings message naming the
                                // domain.
                                bool bIsSettingAvailable = SettingContext.fnIsSettingAvailable(strDomain, iIdentityType);
                                if (bIsSettingAvailable)
                                {
                                    if (!string.IsNullOrEmpty(strDomain))
                                    {
                                        // Type 1 maps to the shared individual users database;
                                        // types 0 and 2 map to the domain with dots replaced, so
                                        // "a.b" becomes "a_b". Any other type leaves the name
                                        // empty.
                                        string strCompanyName = string.Empty;

                                        // Individual Users
                                        if (iIdentityType == 1)
                                            strCompanyName = "individual_users_db";
                                        else if (iIdentityType == 0 || iIdentityType == 2) // Company - Host/Delegate
                                            strCompanyName = strDomain.Replace('.', '_');

                                        MongoClientSettings mcs = CollabConstants.fnGetClientSettings(strCompanyName);
                                        // The same client settings are reused later for the audit
                                        // entry, so the group and its audit record go to the same
                                        // server and database.
                                        IMongoDatabase db = new MongoClient(mcs).GetDatabase(strCompanyName);
                                        bool bDuplicateFolder = false;

                                        var groups = db.GetCollection<GroupDoc>("Groups");

                                        if (groups != null)
                                        {
                                            // Folder Name conflicts by owner
                                            var groupByOwner = groups.AsQueryable().Where(grp => grp.Name.ToLower() == objGroup.Name.ToLower() && grp.Status != 2).ToList();
                                            // Only groups whose Status is not 2 count, and names
                                            // compare without case, so "Docs" and "docs" collide.
                                            bDuplicateFolder = (groupByOwner.Count != 0);

                                            // Duplicate folder
                                            if (bDuplicateFolder)
                                            {
                                                // A same-name group owned by the requester
                                                // (case-insensitive) is a real duplicate and is
                                                // refused. A same-name group owned only by others is
                                                // allowed, but gets a distinct folder.
                                                GroupDoc grp = groupByOwner.Find(x => x.Owner.Equals(strIden, StringComparison.OrdinalIgnoreCase));
                                                if (grp == null)
                                                {
                                                    // The folder becomes name, underscore, ten random
                                                    // characters, underscore, current UTC ticks, for
                                                    // example "Docs_<10 chars>_<ticks>", while Name
                                                    // itself stays unchanged for display and lookups.
                                                    objGroup.foldername = objGroup.Name + "_" + KHelper.fnRandomString(10, false) + "_" + DateTime.UtcNow.Ticks.ToString();
                                                    bDuplicateFolder = false;
                                                }
                                                else
                                                {
                                                    bDuplicateFolder = true;
                                                }
                                            }
                                        }

                                        if (!bDuplicateFolder)
                                        {
                                            string strPath = string.Empty;
                                            string strRootFolderName = CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName);
                                            // The physical folder is resolved under root, domain
                                            // and "Collaboration"; because the domain and folder
                                            // names come from the request, the result is checked
                                            // before any directory is created.
                                            strPath = Path.Combine(strRootFolderName, strDomain, "Collaboration", CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(objGroup));
                                            string strCollabFolder = Path.Combine(strRootFolderName, strDomain, "Collaboration");
                                            // Both checks must pass: the Collaboration folder must
                                            // sit below the root, and the group folder strictly
                                            // below the Collaboration folder. A path resolving to
                                            // the Collaboration folder itself, or escaping it
                                            // through "..", is rejected and nothing is written.
                                            if (!fnIsPathInside(strRootFolderName, strCollabFolder) || !fnIsPathInside(strCollabFolder, strPath))
                                            {
                                                strPath = string.Empty;
                                                objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group, null);
                                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Invalid folder path for group " + objGroup.Name + " in domain " + strDomain, false, "");
                                            }
                                            if (!string.IsNullOrEmpty(strPath))
                                            {
                                                try
                                                {
                                                    // The directory is created before the database
                                                    // insert; any exception from here to the audit call
                                                    // is caught below and reported as
                                                    // Failed_to_add_group.
                                                    Directory.CreateDirectory(strPath);

                                                    objGroup.CreatedOn = DateTime.UtcNow;
                                                    objGroup.ModifiedOn = DateTime.UtcNow;
                                                    objGroup.LastActivity = DateTime.UtcNow;
                                                    objGroup.content_modified_date = DateTime.UtcNow;
                                                    // The new id must be generated before the encryption
                                                    // step, which uses it as the owning user's
                                                    // identifier.
                                                    objGroup.Id = ObjectId.GenerateNewId().ToString();
                                                    // Status 1 is set on insert; the duplicate query
                                                    // above ignores only Status 2, so new groups take
                                                    // part in later name checks.
                                                    objGroup.Status = 1;

                                                    // Encryption runs only when both the attributes and
                                                    // a key are present; otherwise the attributes are
                                                    // stored as received.
                                                    if (!string.IsNullOrEmpty(objGroup.email_attributes) && !string.IsNullOrEmpty(objGroup.EncryptionKey))
                                                    {
                                                        try
                                                        {
                                                            GXK.GXKFile objGXKFile = new GXK.GXKFile();
                                                            objGXKFile.InputData = Encoding.UTF8.GetBytes(objGroup.email_attributes);

                                                            GXK.GalaxkeyUser objGalaxkeyuser = new GXK.GalaxkeyUser();
                                                            objGalaxkeyuser.EmailId = objGroup.Id;
                                                            // The stored key is base64, decoded here into the
                                                            // asymmetric key of the single owner user added to
                                                            // the secured file.
                                                            objGalaxkeyuser.AsymmKey = objGroup.EncryptionKey.fnConvertFromBase64ForUTF8();
                                                            objGalaxkeyuser.Owner = true;
                                                            objGXKFile.fnAddUser(objGalaxkeyuser);

                                                            SecuredDocument sd = new SecuredDocument();
                                                            sd.Name = Guid.NewGuid().ToString();
                                                            sd.Type = GXK.GXKFILETYPE.PLAINTEXT;
                                                            objGXKFile.fnAddDocument(sd);

                                                            // On success the secured output replaces the
                                                            // attributes as base64. On a non-success code or an
                                                            // exception, the attributes keep their prior value
                                                            // and the insert below still runs.
                                                            int result = objGXKFile.fnSecureBuffer();
                                                            if (result == (int)RETURNCODE.SUCCESS)
                                                            {
                                                                objGroup.email_attributes = objGXKFile.OutputData.fnConvertToBase64();
                                                            }
                                                            else
                                                            {
                                                                KHelper.fnCaptureExceptionToLogs("Vaultline Collaboration Portal", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to encrypt email attributes", "");
                                                            }
                                                        }
                                                        catch (Exception exp)
                                                        {
                                                            KHelper.fnCaptureExceptionToLogs("Vaultline Collaboration Portal", "Application", MethodBase.GetCurrentMethod().ToString(), exp, "Unable to encrypt email attributes", "");
                                                        }
                                                    }
                                                    // The inserted document is the same object returned
                                                    // to the caller, so the reply contains the new id,
                                                    // timestamps, folder name and any encrypted
                                                    // attributes.
                                                    groups.InsertOne(objGroup);

                                                    objReturnObject = new ReturnObject(true, null, objGroup);

                                                    string strActivityLog = this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine +
                                                    "Group added successfully." + Environment.NewLine + "Group Name: " + objGroup.Name;

                                                    AuditDoc objAuditDoc = new AuditDoc()
                                                    {
                                                        Action = "add_group",
                                                        ActionOn = DateTime.UtcNow,
                                                        NewDataJson = objGroup.ToJson(),
                                                        OldDataJson = "",
                                                        ActionBy = objGroup.Owner
                                                    };

                                                    // The audit entry snapshots the group as stored,
                                                    // with an empty old value since this is a creation,
                                                    // and is written to the group's own database.
                                                    AuditContext.fnAddAuditEntryV2(objAuditDoc, db.DatabaseNamespace.DatabaseName, mcs);

                                                    KHelper.fnCaptureInfoToLogs(strActivityLog, false, "");
                                                }
                                                catch (Exception exp)
                                                {
                                                    objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group, null);
                                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + exp.Message, false, "");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached only when the requester already owns a live
                                            // group with this name; the message names the group
                                            // and owner.
                                            objReturnObject = new ReturnObject(false, "Group " + objGroup.Name + " already exists for " + objGroup.Owner, null);
                                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Group " + objGroup.Name + " already exists for " + objGroup.Owner, false, "");
                                        }
                                    }
                                    else
                                    {
                                        // Domain Empty
                                        objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group, null);
                                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : DomainId cannot be empty", false, "");
                                    }
                                }
                                else
                                {
                                    // The settings message is appended directly to the failure
                                    // text, followed by the domain.
                                    objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group + LocalString.DllLocalization.Settings_not_available_for_this_domain + " " + strDomain, null);
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain. Domain " + strDomain, false, "");
                                }
                            }
                            else
                            {
                                // You cannot create group with this name.
                                objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Cannot_create_group_with_this_name + objGroup.Name, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Cannot create group with this name, Group name : " + objGroup.Name, false, "");
                            }
                        }
                        else
                        {
                            // The cloud context's Error text goes to the log only; the caller
                            // receives the generic localized message.
                            objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group_info_to_Galaxkey_server, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Failed to add group info to Vaultline server. : " + objGroup.Name + ", Error : " + objCloudContext.Error, false, "");
                        }
                    }
                    else
                    {
                        // strError holds whichever access, whitelist, configuration or KeyGXK
                        // check failed first.
                        objReturnObject = new ReturnObject(false, strError, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error " + strError, false, "");
                    }
                }
                else
                {
                    objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group, null);
                    // A null parse result logs the raw parameters so the malformed request can be
                    // inspected.
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false, "");
                }

            }
            catch (Exception exp)
            {
                // Any exception not handled in the inner blocks, including bad member identities
                // or type conversion failures, ends here with the generic failure.
                objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_group, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), exp, "", "");
            }
            // The ReturnObject is serialized to JSON for the caller.
            return JsonConvert.SerializeObject(objReturnObject);
        }

        /// <summary>
        /// Returns true when the given path lies below the given base folder
        /// </summary>
        private static bool fnIsPathInside(string strBase, string strPath)
        {
            // Both paths are made absolute, which resolves "." and ".." segments, then trailing
            // separators are trimmed and exactly one is added. This stops "/r/ab" from counting as
            // inside "/r/a". An empty base stands for the current directory.
            string strFullBase = Path.GetFullPath(string.IsNullOrEmpty(strBase) ? "." : strBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(strPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Strictly longer is required, so a path equal to the base returns false. For example,
            // base "/r/d" and path "/r/d/../x" become "/r/d/" and "/r/x/", and the result is
            // false. Case is ignored in the prefix match.
            return strFullPath.Length > strFullBase.Length && strFullPath.StartsWith(strFullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
