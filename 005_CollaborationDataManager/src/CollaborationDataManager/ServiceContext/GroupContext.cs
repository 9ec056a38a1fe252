/*
 * Updates the email attributes stored on one group document and returns the outcome as a
 * JSON-serialized ReturnObject. The JSON parameter string is parsed dynamically, the domain's
 * settings are confirmed through SettingContext, required values are checked by identity type, and
 * the identity type then selects the Mongo database before a single UpdateOne on the "Groups"
 * collection. Each path, including parse failures and exceptions, assigns a ReturnObject and logs
 * any failure through KHelper, so callers get a JSON string rather than an exception.
 */
using System;
using KHelperFunctions;
using LocalString;
using MongoDB.Driver;
using Newtonsoft.Json;
using System.Reflection;

namespace CollabService
{
    public partial class GroupContext
    {
        /// <summary>
        /// Expects JSON with GroupId, DomainId, Identity, IdentityType and strEmailAttributes; the
        /// result carries a success flag, a localized message on failure, and null data.
        /// </summary>
        private string update_email_attribute_for_group(string parameters)
        {
            ReturnObject obj_ret_ojb = null;
            try
            {
                // Dynamic deserialization reads fields by name, so a misspelled key yields null
                // for strings instead of an error.
                dynamic parameterObj = JsonConvert.DeserializeObject(parameters);
                if (parameterObj != null)
                {
                    string strGrpId = parameterObj.GroupId;
                    string strDomain = parameterObj.DomainId;
                    string strIdentity = parameterObj.Identity;
                    // Bound straight to int from the dynamic value, so a missing or non-numeric
                    // IdentityType throws and ends in the catch block below.
                    int strIdentityType = parameterObj.IdentityType;
                    string strEmailAttributes = parameterObj.strEmailAttributes;
                    CloudContext cloudContextObj = new CloudContext();
                    // The settings check runs before any field validation, so an unknown domain
                    // fails here even when other fields are empty.
                    if (SettingContext.fnIsSettingAvailable(strDomain, strIdentityType)) 
                    {
                        bool bIsMandatoryFieldsProvided = true;
                        // Identity type 2 needs only the domain, while other types also need the
                        // identity and the attributes string.
                        if (strIdentityType == 2)
                        {
                            bIsMandatoryFieldsProvided = string.IsNullOrEmpty(strDomain);
                        }
                        else {
                            bIsMandatoryFieldsProvided = string.IsNullOrEmpty(strDomain) || string.IsNullOrEmpty(strIdentity) || string.IsNullOrEmpty(strEmailAttributes);
                        }
                        // The flag is true when a checked value is empty, so the update runs only
                        // when it stays false.
                        if (!bIsMandatoryFieldsProvided)
                        {
                            string strDatabaseName = string.Empty;
                            // Type 1 uses a shared database; types 0 and 2 derive the name from
                            // the domain, e.g. "example.com" becomes "example_com". Any other type
                            // leaves the name empty.
                            if (strIdentityType == 1) strDatabaseName = "individual_users_db";
                            else if (strIdentityType == 0 || strIdentityType == 2)
                                strDatabaseName = strDomain.Replace('.', '_');
                            MongoClientSettings settings = CollabConstants.fnGetClientSettings(strDatabaseName);
                            IMongoDatabase database = new MongoClient(settings).GetDatabase(strDatabaseName);
                            IMongoCollection<GroupDoc> collection = database.GetCollection<GroupDoc>("Groups");
                            // Matches the single group whose Id equals the supplied GroupId.
                            var groupFilter = Builders<GroupDoc>.Filter.Eq(group => group.Id, strGrpId);
                            var updateBuilder = new UpdateDefinitionBuilder<GroupDoc>();
                            UpdateDefinition<GroupDoc> updateDefinition = null;
                            // Both fields are set in one update, so ModifiedOn (UTC) changes
                            // together with the attributes.
                            updateDefinition = updateBuilder.Set(group => group.email_attributes, strEmailAttributes).Set(group => group.ModifiedOn, System.DateTime.UtcNow);
                            var updateObj = collection.UpdateOne(groupFilter, updateDefinition);
                            // IsAcknowledged reports whether the server acknowledged the write
                            // under its write concern, not how many documents matched.
                            if (updateObj.IsAcknowledged)
                            {
                                obj_ret_ojb = new ReturnObject(true, "", null);
                            }
                            else
                            {
                                obj_ret_ojb = new ReturnObject(false, DllLocalization.operation_failed_please_try_again_later, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : The operation was not acknowledged", false, "");
                            }
                        }
                        else {
                            // Builds a semicolon-separated list of the empty values for the log
                            // only; the caller receives just the generic localized message.
                            string strError = "";
                            if (string.IsNullOrEmpty(strGrpId)) {
                                strError += "Group ID is empty;";
                            }
                            if (string.IsNullOrEmpty(strDomain)) {
                                strError += "Domain name is empty;";
                            }
                            if (string.IsNullOrEmpty(strIdentity)) {
                                strError += "Identity is empty;";
                            }
                            obj_ret_ojb = new ReturnObject(false, DllLocalization.Failed_to_edit_group, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : " + strError, false, "");
                        }
                    }
                    else
                    {
                        // The caller's message appends the domain after the localized texts, so
                        // the domain is visible to the caller as well as in the log.
                        obj_ret_ojb = new ReturnObject(false, DllLocalization.Failed_to_edit_group + DllLocalization.Settings_not_available_for_this_domain + " " + strDomain, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : Settings not available for this domain " + strDomain, false, "");
                    }
                }
                else
                {
                    obj_ret_ojb = new ReturnObject(false, DllLocalization.Failed_to_update_group_email_attributes, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false, "");
                }
            }
            catch (Exception ex)
            {
                // Unlike the other failure paths, this one passes an empty string as the data
                // argument rather than null.
                obj_ret_ojb = new ReturnObject(false, DllLocalization.Failed_to_update_group_email_attributes, "");
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            string strReturn = JsonConvert.SerializeObject(obj_ret_ojb);
            return strReturn;
        }
    }
}
