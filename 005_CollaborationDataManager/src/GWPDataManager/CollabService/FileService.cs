/*
 * Sets a stored file's status from JSON parameters and returns the outcome as a serialized
 * ReturnObject. It picks a MongoDB database from the identity type and domain, loads the file from
 * the "Files" collection, and sets its status and modified time. When the update is acknowledged,
 * or no update was needed, it reloads the file, records last activity for its group, optionally
 * adjusts parent folder change times, and writes an audit entry with the old and new JSON. Any
 * exception leaves the initial failure result.
 */
using System;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using CommunicationLayer_GWPAuth;
namespace CollabService
{
    public partial class FileContext
    {
        private String fnSetFileStatus(string parameters)
        {

            // Default result, returned when parsing yields null, settings are unavailable, or any
            // step throws.
            ReturnObject ret = new ReturnObject(false, null, null);

            try
            {
                dynamic detail = JsonConvert.DeserializeObject(parameters);
                if (detail != null)
                {


                    String strFileId = (String)detail.FileId;
                    String strDomainId = (String)detail.DomainId;
                    String strIdentity = (String)detail.Identity;
                    // These explicit casts throw if a field is missing or not convertible; the
                    // catch below then returns the default result.
                    int intIdentityType = (int)detail.IdentityType;
                    int intFileStatus = (int)detail.FileStatus;
                    bool blnAdjustFolderChangeTime = (bool)detail.AdjustFolderChangeTime;

                    if (SettingContext.fnIsSettingAvailable(strDomainId, intIdentityType))
                    {
                        String strDbName = String.Empty;
                        if (intIdentityType == 1)
                        {
                            strDbName = "individual_users_db";
                        }
                        else if (intIdentityType == 0 || intIdentityType == 2)
                        {
                            // Domain-scoped databases are named after the domain with dots
                            // replaced, e.g. "a.b.com" becomes "a_b_com".
                            strDbName = strDomainId.Replace('.', '_');
                        }

                        MongoClientSettings client = CollabConstants.fnGetClientSettings(strDbName);
                        var database = new MongoClient(client).GetDatabase(strDbName);
                        var collFile = database.GetCollection<FileDoc>("Files");
                        // First throws when no document has this id, which ends in the failure
                        // result; this snapshot becomes the audit's old data.
                        var prevFile = collFile.AsQueryable().Where(file => file.Id == strFileId).First();

                        var updFile = Builders<FileDoc>.Update;
                        UpdateDefinition<FileDoc> update = null;

                        // Paths ending in a backslash get no update, so update stays null for
                        // them.
                        if (!prevFile.FullPath.EndsWith("\\"))
                        {
                            update = updFile.Set((file => file.CurrentStatus), intFileStatus).Set((file => file.ModifiedOn), DateTime.UtcNow);
                        }


                        // Starts true so that when no update was built, the reload, activity,
                        // folder and audit steps still run.
                        bool blnFlag = true;
                        if (update != null)
                        {
                            var resFile = collFile.UpdateOne(file => file.Id == strFileId, update);
                            blnFlag = resFile.IsAcknowledged;
                        }

                        if (blnFlag)
                        {
                            // Re-read after the update so the returned result and the audit carry
                            // the stored values.
                            var changedFile = collFile.AsQueryable().Where(file => file.Id == strFileId).First();
                            ret = new ReturnObject(true, null, changedFile);

                            // Updating LastActivityOn...
                            fnUpdateLastActivityDate(database.DatabaseNamespace.DatabaseName, changedFile.GroupId);
                            // Updating LastActivityOn...

                            // Update parent folders
                            if (blnAdjustFolderChangeTime)
                            {
                                adjustFolderChangeTime(changedFile, strDomainId, intIdentityType, true, client);
                            }
                            // Update parent folders

                            String strAction = "file_setstatus";
                            AuditDoc adData = new AuditDoc
                            {
                                Action = strAction,
                                ActionOn = DateTime.UtcNow,
                                NewDataJson = changedFile.ToJson(),
                                OldDataJson = prevFile.ToJson(),
                                ActionBy = strIdentity
                            };
                            // The audit pairs the before and after JSON with the caller's identity
                            // as the actor.
                            AuditContext.fnAddAuditEntryV2(adData, database.DatabaseNamespace.DatabaseName, client);
                        }
                    }

                }

            }
            catch (Exception)
            {
            }

            // Serialized on both success and failure, so callers always get a ReturnObject JSON
            // string.
            String output = JsonConvert.SerializeObject(ret);
            return output;
        }
    }
}
