/*
 * Looks up a single file record in MongoDB from a JSON parameter string and returns the result as
 * a serialized ReturnObject. Both methods deserialize the parameters, confirm settings exist for
 * the domain and identity type, and then check the required fields. They then choose a database
 * from the identity type and query its "Files" collection for FileDoc entries whose CurrentStatus
 * is not 4. The folder lookup matches on FullPath and GroupId, and the file lookup matches on Id.
 * Every failure branch, including exceptions, logs details and returns a failed ReturnObject
 * carrying a localized message.
 */
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CollabService
{

    public partial class FileContext
    {

        /// <summary>
        /// Finds the first non-status-4 file whose FullPath equals the given path and whose GroupId
        /// equals the given group, and returns it as JSON. If the parameters deserialize to null,
        /// no branch sets rtnOb and the serialized null is returned.
        /// </summary>
        private string fnGetFolderDetails(string strParameters)
        {
            ReturnObject rtnOb = null;
            try
            {
                // Parsed dynamically, so missing properties are read as null rather than failing
                // here.
                dynamic aItem = JsonConvert.DeserializeObject(strParameters);
                if (aItem != null)
                {
                    string strIdentity = aItem.Identity;
                    string strDomainId = aItem.DomainId;
                    // IdentityType is converted to int through the dynamic binder, so a missing or
                    // non-numeric value throws and ends in the catch block's generic failure.
                    int intIdentityType = aItem.IdentityType;
                    string strFullPath = aItem.FullPath;
                    string strGroupId = aItem.GroupId;
                    // The settings check runs before the empty-field checks, so an empty DomainId
                    // is first passed to fnIsSettingAvailable and reported as a settings failure
                    // if that returns false.
                    if (SettingContext.fnIsSettingAvailable(strDomainId,intIdentityType))
                    {
                        if (!string.IsNullOrEmpty(strIdentity) && !string.IsNullOrEmpty(strDomainId) && !string.IsNullOrEmpty(strFullPath))
                        {
                            string strDataBaseKey = string.Empty;
                            // Identity type 1 uses one shared database, and type 0 uses a
                            // per-domain database. Any other value leaves the key empty, and that
                            // empty key is then used for both the client settings and the database
                            // name.
                            if (intIdentityType == 1)
                            {
                                strDataBaseKey = "individual_users_db";
                            }
                            else if (intIdentityType == 0)
                            {
                                // Dots become underscores, so a domain id of "a.b.com" yields the
                                // database name "a_b_com".
                                strDataBaseKey = strDomainId.Replace('.', '_');
                            }
                            // A new client is built from settings looked up by the same key that
                            // names the database.
                            MongoClientSettings objClientSettings = CollabConstants.fnGetClientSettings(strDataBaseKey);
                            IMongoDatabase objDatabase = new MongoClient(objClientSettings).GetDatabase(strDataBaseKey);
                            var objCollectionFiles = objDatabase.GetCollection<FileDoc>("Files");
                            // GroupId is compared with ==, so a null GroupId in the parameters
                            // matches only documents whose GroupId is null. All matches are loaded
                            // into memory even though only one is used.
                            List<FileDoc> objListFiles = objCollectionFiles.AsQueryable().Where(file => file.FullPath.Equals(strFullPath) && file.CurrentStatus != 4 && file.GroupId == strGroupId).ToList();

                            if (objListFiles.Count > 0)
                            {
                                // The query has no ordering, so when several documents match,
                                // which one is returned depends on the server's result order.
                                var objFile = objListFiles[0];
                                rtnOb = new ReturnObject(true, null, objFile);
                            }
                            else
                            {
                                // A missing file is reported with a success flag of false and no
                                // data. The log line labels the path as an id.
                                rtnOb = new ReturnObject(false, LocalString.DllLocalization.Could_not_find_file_specified, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine
                                + "Error : Could not get file with id :" + strFullPath, false);
                            }
                        }
                        else
                        {
                            // Each check below overwrites the previous message, so only the last
                            // empty field is logged. For example, if both Identity and FullPath
                            // are empty, only "Error: Path is empty." is written.
                            string strErrorInfo = "";
                            if(string.IsNullOrEmpty(strIdentity))
                            {
                                strErrorInfo = "Error: Identity is empty.";
                            }
                            if (string.IsNullOrEmpty(strDomainId))
                            {
                                strErrorInfo = "Error: Domain name is empty.";
                            }
                            if (string.IsNullOrEmpty(strFullPath))
                            {
                                strErrorInfo = "Error: Path is empty.";
                            }
                            rtnOb = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                            + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine
                                + strErrorInfo, false);
                        }
                    }
                    else
                    {
                        // The domain id is appended directly to the localized message, and the
                        // domain id may be empty or null here.
                        rtnOb = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details_for_domain + strDomainId, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine
                                + "Error : Settings not available for this domain " + strDomainId, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including ones from deserialization, type conversion or the
                // database call, is reduced to the generic failure message. The exception itself
                // goes only to the log.
                rtnOb = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            // The returned string is the plain JSON serialization of rtnOb, despite the variable
            // name.
            string strEncryptToReturn = JsonConvert.SerializeObject(rtnOb);
            return strEncryptToReturn;
        }

        /// <summary>
        /// Same flow as fnGetFolderDetails, but it identifies the file by its FileId instead of by
        /// path and group. Results are still restricted to documents whose CurrentStatus is not 4.
        /// </summary>
        private string fnGetFileDetails(string strParameters)
        {
            ReturnObject rtnOb = null;
            try
            {
                dynamic aItem = JsonConvert.DeserializeObject(strParameters);
                if (aItem != null)
                {
                    string strIdentity = aItem.Identity;
                    string strDomainId = aItem.DomainId;
                    // As above, a missing or non-numeric IdentityType throws during conversion and
                    // is handled by the catch block.
                    int intIdentityType = aItem.IdentityType;
                    string strFileID = aItem.FileId;

                    // Settings availability is checked before FileId is validated, so an unknown
                    // domain is reported even when FileId is empty.
                    if (SettingContext.fnIsSettingAvailable(strDomainId,intIdentityType))
                    {
                        if (!string.IsNullOrEmpty(strIdentity) && !string.IsNullOrEmpty(strDomainId) && !string.IsNullOrEmpty(strFileID))
                        {
                            string strDataBaseKey = string.Empty;
                            if (intIdentityType == 1)
                            {
                                strDataBaseKey = "individual_users_db";
                            }
                            else if (intIdentityType == 0)
                            {
                                // Database names for type 0 follow the same dot-to-underscore rule
                                // as the folder lookup, so both methods reach the same database
                                // for a given domain.
                                strDataBaseKey = strDomainId.Replace('.', '_');
                            }
                            MongoClientSettings objClientSettings = CollabConstants.fnGetClientSettings(strDataBaseKey);
                            IMongoDatabase objDatabase = new MongoClient(objClientSettings).GetDatabase(strDataBaseKey);
                            var objCollectionFiles = objDatabase.GetCollection<FileDoc>("Files");
                            // The Id comparison is on the string value supplied by the caller.
                            // Documents with status 4 are excluded even when the id matches
                            // exactly.
                            List<FileDoc> objListFiles = objCollectionFiles.AsQueryable().Where(file => file.Id == strFileID && file.CurrentStatus != 4).ToList();

                            if (objListFiles.Count > 0)
                            {
                                var objFile = objListFiles[0];
                                rtnOb = new ReturnObject(true, null, objFile);
                            }
                            else
                            {
                                rtnOb = new ReturnObject(false, LocalString.DllLocalization.Could_not_find_file_specified, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine
                                + "Error : Could not get file with id :" + strFileID, false);
                            }
                        }
                        else
                        {
                            // As in the folder lookup, only the last empty field's message is
                            // kept. The FileId case reuses the path wording.
                            string strErrorInfo = "";
                            if (string.IsNullOrEmpty(strIdentity))
                            {
                                strErrorInfo = "Error: Identity is empty.";
                            }
                            if (string.IsNullOrEmpty(strDomainId))
                            {
                                strErrorInfo = "Error: Domain name is empty.";
                            }
                            if (string.IsNullOrEmpty(strFileID))
                            {
                                strErrorInfo = "Error: Path is empty.";
                            }
                            rtnOb = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                            + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine
                                + strErrorInfo, false);
                        }
                    }
                    else
                    {
                        // This branch logs the domain that lacks settings, so unknown domains can
                        // be traced without enabling exception logging.
                        rtnOb = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details_for_domain + strDomainId, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine
                                + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine
                                + "Error : Settings not available for this domain " + strDomainId, false);
                    }
                }
            }
            catch (Exception ex)
            {
                rtnOb = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details, null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            // A null rtnOb, which occurs when the parameters parse to null, serializes to the JSON
            // literal null.
            string strEncryptToReturn = JsonConvert.SerializeObject(rtnOb);
            return strEncryptToReturn;
        }
    }

}
