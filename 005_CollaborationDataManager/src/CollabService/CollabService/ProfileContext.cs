/*
 * Reads and stores a per-identity ShowAllWorkspaces profile setting in MongoDB, driven by a
 * command name and an encrypted parameter string. fnExecuteCommand decrypts the parameters, picks
 * a handler by the lower-cased command name and returns the JSON text that handler builds. Both
 * handlers parse the decrypted text as JSON and check that settings exist for the domain and
 * account type. They then pick the database from the account type and find the Profile document by
 * case-insensitive identity. The handlers turn their failures and exceptions into a serialized
 * ReturnObject rather than returning null or throwing.
 */
using System;
using System.Linq;
using System.Web;
using MongoDB.Driver;
using Newtonsoft.Json;
using CollabService;

namespace CollaborationDataManager.CollabService
{
    /// <summary>
    /// Holds no fields; each handler call builds its own MongoClient, so calls share no state.
    /// </summary>
    class ProfileContext
    {
        /// <summary>
        /// Commands match case-insensitively, so "GET_Profile_Settings" reaches the read handler;
        /// strParameters carries the JSON text the handlers parse, in encrypted form.
        /// </summary>
        internal string fnExecuteCommand(string strCommand, string strParameters)
        {
            /*
             * This function will read the data based on
             * type of command passed and returns the value accordingly.
             * Doesn't return null value if any error happens. Returns false flag and the corresponding error message.
             * */

            string strCommandExecutionResult = string.Empty;

            string strParameter = string.Empty;
            // A failed decryption stops here with "Failed to read input", before the command is
            // examined, so a bad command with bad input reports only the input error.
            if (KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE, out strParameter))
            {
                // ToLower is called outside any try block, so strCommand must not be null or the
                // call throws out of this method.
                switch (strCommand.ToLower())
                {
                    case "get_profile_settings":
                        strCommandExecutionResult = fnGetProfileSettings(strParameter);
                        break;

                    case "set_profile_settings":
                        strCommandExecutionResult = fnSetProfileSettings(strParameter);
                        break;
                    
                    default:
                        // Unknown commands still come back as a serialized ReturnObject with the
                        // flag false, so callers get the same result shape as from the handlers.
                        strCommandExecutionResult = Newtonsoft.Json.JsonConvert.SerializeObject(new ReturnObject(false, "Invalid command", null));
                        break;
                }
            }
            else
            {
                strCommandExecutionResult = Newtonsoft.Json.JsonConvert.SerializeObject(new ReturnObject(false, "Failed to read input", null));
            }

            return strCommandExecutionResult;
        }          
               
        /// <summary>
        /// This method returns user's collaboration settings
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private string fnGetProfileSettings(string parameters)
        {
            // Each branch below, the catch included, assigns objReturn, so the single
            // serialization at the end always has a value.
            ReturnObject objReturn;

            try
            {
                // Untyped parse: the request is expected to carry IdentityType, DomainId and
                // Identity. A missing IdentityType gives null, and turning that into an int
                // throws, which ends in the catch result.
                dynamic data = JsonConvert.DeserializeObject(parameters);

                if (data != null)
                {
                    int identityType = data.IdentityType;
                    // The cast does not check the range, so any integer gets through; the raw
                    // identityType is kept because the database choice below also tests the value
                    // 2 directly.
                    AccountType accountType = (AccountType)identityType;
                    string domain = data.DomainId;
                    string identity = data.Identity;
                    
                    bool blnSuccess = true;
                    string strMessage = "";

                    if (blnSuccess)
                    {
                        // The settings check runs before the empty-domain test, so it receives
                        // DomainId as sent, even when that is null or empty.
                        if (SettingContext.fnIsSettingAvailable(domain, (int)accountType))
                        {
                            if (!string.IsNullOrEmpty(domain))
                            {
                                //Here: In this connection string, just passing "individual_users_db" as the database name
                                //When accountType is 1 (AccountType = PublicAcount) DB name is individual_users_db
                                //AccountType 0 (AccountType = CorporateAccount) DB name is domain name

                                string strDBNames = string.Empty;
                                // Public accounts share one database, while corporate accounts and
                                // raw type 2 use the domain with dots changed to underscores, e.g.
                                // "example.com" becomes "example_com". Any other value leaves
                                // strDBNames empty.
                                if (accountType == AccountType.PublicAccount)
                                    strDBNames = "individual_users_db";
                                else if (accountType == AccountType.CorporateAccount || identityType == 2)
                                    strDBNames = domain.Replace('.', '_');
                                
                                // A new client is built from the settings for this database name
                                // on every call; the client, database and collection are not kept
                                // afterwards.
                                var mongoClientSetting = CollabConstants.fnGetClientSettings(strDBNames);
                                var client = new MongoClient(mongoClientSetting);
                                var strDBName = client.GetDatabase(strDBNames);
                                var collection = strDBName.GetCollection<Profile>("Profile");

                                // Both sides are lower-cased, so "User@X" and "user@x" find the
                                // same profile; FirstOrDefault takes the first of any duplicates
                                // and gives null when none match.
                                var objProfileToBeRead = collection.AsQueryable().Where(pr=>pr.Identity.ToLower() == identity.ToLower()).FirstOrDefault();
                                
                                // A missing profile counts as failure with an empty message;
                                // reading never creates a profile.
                                if (objProfileToBeRead == null)
                                {
                                    blnSuccess = false;
                                }

                                if(blnSuccess == true)
                                {
                                    // Only identity and showallworkspaces are returned, and they
                                    // go to ReturnObject as a JSON string rather than as an
                                    // object.
                                    dynamic obj = new Newtonsoft.Json.Linq.JObject();
                                    obj.identity = objProfileToBeRead.Identity;
                                    obj.showallworkspaces = objProfileToBeRead.ShowAllWorkspaces;

                                    objReturn = new ReturnObject(true, null, obj.ToString());
                                }
                                else
                                {
                                    objReturn = new ReturnObject(false, strMessage, null);
                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + strMessage, false);
                                }
                            }
                            else
                            {
                                // Reached when DomainId is null or empty; the log names the cause,
                                // while the caller gets the shared localized failure text.
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error: DomainId cannot be empty", false);
                            }
                        }
                        else
                        {
                            // Settings are missing for this domain and account type; the domain
                            // text is appended to the returned message so the caller can see which
                            // one failed.
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder + " " + LocalString.DllLocalization.Domain + domain, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error: Settings not available for this domain " + domain, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, strMessage, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error: " + strMessage, false);
                    }
                }
                else
                {
                    // Reached when the parse yields null, e.g. for empty input or the text "null";
                    // the raw parameters are written to the log.
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false);
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing, conversion or the database is logged twice, once in
                // full and once as its message, and becomes a failure whose data is an empty
                // string instead of null.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
                KHelperFunctions.KHelper.fnCaptureInfoToLogs(ex.Message, false);
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_start_adding_file_to_collab, "");
            }

            // Serializing once here lets every branch above just set objReturn.
            string result = Newtonsoft.Json.JsonConvert.SerializeObject(objReturn);
            return result;
        }

        /// <summary>
        /// This method will store user's collaboration settings
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private string fnSetProfileSettings(string parameters)
        {
            // Same assignment rule as the read handler: every branch and the catch set objReturn
            // before the shared serialization.
            ReturnObject objReturn;

            try
            {
                dynamic data = JsonConvert.DeserializeObject(parameters);

                if (data != null)
                {
                    int identityType = data.IdentityType;
                    AccountType accountType = (AccountType)identityType;
                    string domain = data.DomainId;
                    string identity = data.Identity;
                    // The new setting is read from the field named value and must convert to bool;
                    // a missing or non-boolean value throws into the catch.
                    bool showAllWorkspaces = data.value;
                    
                    bool blnSuccess = true;
                    string strMessage = "";

                    if (blnSuccess)
                    {
                        if (SettingContext.fnIsSettingAvailable(domain, (int)accountType))
                        {
                            if (!string.IsNullOrEmpty(domain))
                            {
                                //Here: In this connection string, just passing "individual_users_db" as the database name
                                //When accountType is 1 (AccountType = PublicAcount) DB name is individual_users_db
                                //AccountType 0 (AccountType = CorporateAccount) DB name is domain name

                                string strDBNames = string.Empty;
                                // Same database choice as in fnGetProfileSettings; the two copies
                                // must change together or reads and writes would reach different
                                // databases.
                                if (accountType == AccountType.PublicAccount)                                       strDBNames = "individual_users_db";
                                else if (accountType == AccountType.CorporateAccount || identityType == 2)
                                    strDBNames = domain.Replace('.', '_');

                                var mongoClientSetting = CollabConstants.fnGetClientSettings(strDBNames);
                                var client = new MongoClient(mongoClientSetting);
                                var strDBName = client.GetDatabase(strDBNames);
                                var collection = strDBName.GetCollection<Profile>("Profile");

                                // Whether a matching profile exists decides between updating it
                                // and inserting a new one.
                                var objProfileToBeRead = collection.AsQueryable().Where(pr=>pr.Identity.ToLower() == identity.ToLower()).FirstOrDefault();
                                
                                if (objProfileToBeRead != null)
                                {
                                    // Sets ShowAllWorkspaces and stamps ModifiedOn with the
                                    // current UTC time; the matching condition goes to UpdateOne
                                    // separately.
                                    var filter = Builders<Profile>.Update.Set(@file => @file.ShowAllWorkspaces, showAllWorkspaces).Set(@file => @file.ModifiedOn, DateTime.UtcNow);
                                    // UpdateOne changes at most one document, using the same
                                    // case-insensitive identity test as the lookup above.
                                    var updateResult = collection.UpdateOne(@file => @file.Identity.ToLower() == identity.ToLower(), filter);
                                    
                                    // ModifiedCount counts only documents that actually changed.
                                    // Because ModifiedOn gets a fresh time, sending the same
                                    // setting again still normally counts as a change.
                                    if (updateResult.ModifiedCount > 0)
                                    {
                                        blnSuccess = true;
                                    }
                                    else
                                    {
                                        blnSuccess = false;
                                    }
                                }
                                else
                                {
                                    // The identity is stored as sent, not lower-cased, and
                                    // matching stays correct because lookups lower-case both
                                    // sides; CreatedOn and ModifiedOn come from two separate
                                    // UtcNow reads and can differ slightly.
                                    Profile profile = new Profile();
                                    profile.Identity = identity;
                                    profile.ShowAllWorkspaces = showAllWorkspaces;
                                    profile.CreatedOn = DateTime.UtcNow;
                                    profile.ModifiedOn = DateTime.UtcNow;

                                    // InsertOne reports failure by throwing, so reaching the next
                                    // line is treated as success.
                                    collection.InsertOne(profile);
                                    blnSuccess = true;
                                }
                                // False here only when the update matched but changed nothing; the
                                // message is then empty.
                                if (blnSuccess)
                                {
                                    dynamic obj = new Newtonsoft.Json.Linq.JObject();
                                    // After an update the stored spelling of the identity is
                                    // returned; after an insert the request's spelling, which is
                                    // also what was stored.
                                    obj.identity = objProfileToBeRead != null ? objProfileToBeRead.Identity : identity;
                                    // The returned setting is the requested value, not one read
                                    // back from the database.
                                    obj.showallworkspaces = showAllWorkspaces;

                                    objReturn = new ReturnObject(true, null, obj.ToString());
                                }
                                else
                                {
                                    objReturn = new ReturnObject(false, strMessage, null);
                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + strMessage, false);
                                }
                            }
                            else
                            {
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error: DomainId cannot be empty", false);
                            }
                        }
                        else
                        {
                            objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder + " " + LocalString.DllLocalization.Domain + domain, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error: Settings not available for this domain " + domain, false);
                        }
                    }
                    else
                    {
                        objReturn = new ReturnObject(false, strMessage, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Error: " + strMessage, false);
                    }
                }
                else
                {
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodInfo.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false);
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
                KHelperFunctions.KHelper.fnCaptureInfoToLogs(ex.Message, false);
                // As in the read handler, any exception is logged in full and as its message, and
                // the caller gets a failure whose data is an empty string.
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_start_adding_file_to_collab, "");
            }

            // One serialization point for all outcomes, so a new branch only has to assign
            // objReturn.
            string result = Newtonsoft.Json.JsonConvert.SerializeObject(objReturn);
            return result;
        }
    }
}
