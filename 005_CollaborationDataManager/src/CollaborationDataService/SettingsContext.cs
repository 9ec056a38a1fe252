/*
 * Handles commands that read, create or update one settings document in the "Settings" collection
 * of the "Meta" database. fnExecuteCommand decrypts the parameter string, routes on the
 * lower-cased command name and returns a JSON-serialized ReturnObject in every case. Each worker
 * method opens its own MongoClient from CollabConstants.fnGetClientSettings("Meta"). They all
 * derive the lookup key the same way: identity type 1 maps to the shared "individual_users_db",
 * and types 0 or 2 map to the domain id with dots replaced by underscores. Create/update first
 * makes sure a document exists, inserting a default one if needed, and then replaces only its
 * StorageSetting.
 */
using Newtonsoft.Json;
using KHelperFunctions;
using System;
using System.Linq;
using MongoDB.Driver;
using System.Reflection;

namespace CollabService
{
    class SettingContext  
    {
        /// <summary>
        /// Returns JSON text on every path; if decryption fails, the command name is never
        /// examined.
        /// </summary>
        internal string fnExecuteCommand(string strCommand, string strParameters)
        {
            string strResponse = null;
            string strDecryptedParameter = string.Empty;
            if (KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE,
                               out strDecryptedParameter))
            {
                // Lower-casing makes command matching case-insensitive, so "GET_SETTINGS" routes
                // the same way as "get_settings".
                switch (strCommand.ToLower())
                {
                    case "get_settings":
                        // fnGetSettings returns a ReturnObject, while fnCreateOrUpdateSettings
                        // already returns JSON, so only this branch serializes here.
                        ReturnObject docs = fnGetSettings(strDecryptedParameter);
                        strResponse = JsonConvert.SerializeObject(docs);
                        break;

                    case "create_update_settings":
                        strResponse = fnCreateOrUpdateSettings(strDecryptedParameter);
                        break;

                    default:
                        strResponse = JsonConvert.SerializeObject(new ReturnObject(false, "Invalid command", null));
                        break;
                }
            }
            else
            {
                strResponse = JsonConvert.SerializeObject(new ReturnObject(false, "Failed to read input", null));
            }
            return strResponse;
        }

        /// <summary>
        /// Create or Update settings
        /// </summary>
        private String fnCreateOrUpdateSettings(string parameters)
        {
            ReturnObject objReturn = null;
            try
            {
                // Expects JSON with DomainId, IdentityType and a Settings object that converts to
                // SettingDoc. A missing IdentityType or Settings throws, and the catch turns that
                // into the generic failure result.
                dynamic objParameters = JsonConvert.DeserializeObject(parameters);
                string strDomainId     = (string)objParameters.DomainId;
                int nIdentityType      = (int)objParameters.IdentityType;
                SettingDoc objSettings = objParameters.Settings.ToObject<SettingDoc>();
                // Read before the domain check because a default document created for a new domain
                // takes its RootFolder from the request.
                string strRootFolder = objSettings.StorageSetting.RootFolder;

                if (!String.IsNullOrEmpty(strDomainId))
                {
                    // Lower-cases the id before the key is derived, so "Example.COM" becomes the
                    // key "example_com".
                    strDomainId = strDomainId.ToLower();
                    var clientSettingFiles = CollabConstants.fnGetClientSettings("Meta");
                    var clientFile = new MongoClient(clientSettingFiles);
                    var files = clientFile.GetDatabase("Meta").GetCollection<SettingDoc>("Settings");

                    // fnIsSettingAvailable is true only for exactly one match; zero matches,
                    // several matches or a query error all return false, and each of those leads
                    // to a default insert.
                    if (!fnIsSettingAvailable(strDomainId, nIdentityType))
                    {
                        // Example: identity type 2 with "example.com" gives "example_com";
                        // identity type 1 gives "individual_users_db" whatever the domain is.
                        string strActaulDbName = string.Empty;
                        if (nIdentityType == 1)
                            strActaulDbName = "individual_users_db";
                        else if(nIdentityType == 0 || nIdentityType == 2)
                            strActaulDbName = strDomainId.Replace('.', '_');

                        // Only DomainName and StorageSetting.RootFolder are set here; every other
                        // field keeps what the SettingDoc constructor gives it.
                        SettingDoc newSettingDoc = fnGetNewSettingWithDefaultValue(strActaulDbName, strRootFolder);
                        files.InsertOne(newSettingDoc);
                    }

                    // Recomputes the same key used for the insert; the two must match or a freshly
                    // inserted document would not be found below.
                    string strDomainName = string.Empty;
                    if (nIdentityType == 1)
                        strDomainName = "individual_users_db";
                    else if (nIdentityType == 0 || nIdentityType == 2)
                        strDomainName = strDomainId.Replace('.', '_');


                    string strSettingsID = "";
                    // The update runs only when exactly one document matches; with none or
                    // several, strSettingsID stays empty and the failure branch runs.
                    var foundDomainUrl = files.AsQueryable().Where(setting => setting.DomainName == strDomainName );
                    if (foundDomainUrl.Count() == 1)
                    {
                        var singeleDomain = foundDomainUrl.First();
                        strSettingsID = singeleDomain.Id;
                    }

                    if (!string.IsNullOrEmpty(strSettingsID))
                    {
                        // Only StorageSetting is replaced; any other settings in the request are
                        // ignored, and other stored fields are left as they were.
                        var updateDefinition = new UpdateDefinitionBuilder<SettingDoc>()
                                                .Set(item => item.StorageSetting, objSettings.StorageSetting);                                                

                        // updateResult is not checked; the document is read again by Id, so the
                        // response carries what is stored after the update.
                        var updateResult = files.UpdateOne(setting => (setting.Id == strSettingsID), updateDefinition);
                        var updatedFileData = files.AsQueryable().Where(updatedSetting => updatedSetting.Id == strSettingsID).First();
                        objReturn = new ReturnObject(true, null, updatedFileData);
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_find_settings_for + strDomainId, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                           + Environment.NewLine + "Error : Could not find the settings for " + strDomainId, false, "");
                    }
                    
                }
                else
                {
                    // Reached when DomainId is null or empty; the raw parameters are logged to
                    // help trace the request.
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_create_or_update_settings, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                       + Environment.NewLine + "Received empty domain name" + Environment.NewLine + parameters, false, "");
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as bad JSON, missing members or a database error, produces
                // this same generic failure message.
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_create_or_update_settings, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex, parameters, "");
            }
            string strJsonString = JsonConvert.SerializeObject(objReturn);
            return strJsonString;
        }

        /// <summary>
        /// Get settings for a domain by it's domainId
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private ReturnObject fnGetSettings(string parameters)
        {
            ReturnObject objReturn;
            try
            {
                // Expects the same DomainId and IdentityType members as create/update, but no
                // Settings.
                dynamic objParameters = JsonConvert.DeserializeObject(parameters);
                string strDomainId = (string)objParameters.DomainId;
                int nIdentityType  = (int)objParameters.IdentityType;
                if (!String.IsNullOrEmpty(strDomainId))
                {
                    var clientSettingFiles = CollabConstants.fnGetClientSettings("Meta");
                    var clientFile = new MongoClient(clientSettingFiles);
                    var dbSettings = clientFile.GetDatabase("Meta").GetCollection<SettingDoc>("Settings");

                    string strActaulDbName = string.Empty;
                    if (nIdentityType == 1)
                        strActaulDbName = "individual_users_db";
                    else if (nIdentityType == 0 || nIdentityType == 2)
                        strActaulDbName = strDomainId.Replace('.', '_');

                    // An identity type other than 0, 1 or 2 leaves the key empty, and the code
                    // reports an invalid identity type instead of querying.
                    if (!string.IsNullOrEmpty(strActaulDbName))
                    {
                        var foundSettings = dbSettings.AsQueryable().Where(setting => setting.DomainName == strActaulDbName);
                        // Count runs against the database; for example, two documents with the key
                        // "example_com" fall through to the "more than one" result.
                        if (foundSettings.Count() == 1)
                        {
                            var settingObject = foundSettings.First();
                            objReturn = new ReturnObject(true, null, settingObject);
                        }
                        else if (foundSettings.Count() == 0)
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain + ", " + LocalString.DllLocalization.Domain + strDomainId, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                               + Environment.NewLine + "Settings not available for this domain" + Environment.NewLine + parameters, false, "");
                        }
                        else
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.More_than_one_settings_found_for_domain, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                               + Environment.NewLine + "More than one settings found for a domain" + Environment.NewLine + parameters, false, "");
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Invalid_identity_type, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                           + Environment.NewLine + "Inavlid identity type" + Environment.NewLine + parameters, false, "");
                    }
                }
                else
                {
                    // A null or empty DomainId ends here, and the message appends whatever id was
                    // received.
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_settings_for_domain + " " + LocalString.DllLocalization.Domain + strDomainId, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString()
                       + Environment.NewLine + "Something is empty" + Environment.NewLine + parameters, false, "");
                }
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_settings, null);
                KHelper.fnCaptureExceptionToLogs("SettingsContext", "Application", MethodBase.GetCurrentMethod().ToString(), ex, parameters, "");
            }
            return objReturn;

        }

        /// <summary>
        /// Check whether settings available for a particular Domain Id
        /// </summary>
        /// <param name="strDomainId"></param>
        /// <returns></returns>
        internal static Boolean fnIsSettingAvailable(string strDomainId, int nIdentityType = 0)
        {
            try
            {
                var clientSettingFiles = CollabConstants.fnGetClientSettings("Meta");
                var clientFile = new MongoClient(clientSettingFiles);
                var dbSettings = clientFile.GetDatabase("Meta").GetCollection<SettingDoc>("Settings");

                string strActaulDbName = string.Empty;
                if (nIdentityType == 1)
                    strActaulDbName = "individual_users_db";
                else if (nIdentityType == 0 || nIdentityType == 2)
                    strActaulDbName = strDomainId.Replace('.', '_');

                if (!string.IsNullOrEmpty(strActaulDbName))
                {
                    var foundSettings = dbSettings.AsQueryable().Where(setting => setting.DomainName == strActaulDbName);
                    var iCount = foundSettings.Count();

                    // Exactly one match counts as available; duplicates are treated the same as
                    // absence.
                    if (iCount == 1)
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an unsaved document keyed by strActaulDbName with the given root folder; any
        /// exception while building it returns null instead of propagating.
        /// </summary>
        private SettingDoc fnGetNewSettingWithDefaultValue(string strActaulDbName, string strPath)
        {
            try
            {
                SettingDoc objSettingDoc = new SettingDoc();
                objSettingDoc.DomainName = strActaulDbName;
                objSettingDoc.StorageSetting.RootFolder = strPath;
                return objSettingDoc;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
