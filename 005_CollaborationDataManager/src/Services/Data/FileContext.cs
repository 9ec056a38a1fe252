/*
 * Appends a transaction entry to a file document stored in MongoDB and returns the updated file,
 * and supplies small helpers for hashing a file's contents and checking a path string.
 * fnAddTransaction parses a JSON parameter string and checks in turn that the parsed object is not
 * null, that domain settings exist, that the domain and file id are present, and that the action
 * is allowed. It then picks the database from the identity type, pushes an entry stamped with
 * server UTC time and the file's current version, and re-reads the file. Each outcome, including
 * exceptions, comes back as a serialized ReturnObject rather than being thrown.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using MongoDB.Bson;
using KHelperFunctions;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Newtonsoft.Json;
using System.Security.Cryptography;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Driver.Linq;
using static MongoDB.Driver.WriteConcern;

namespace CollabService
{
    public partial class FileContext
    {
        #region Transactions
        private string fnAddTransaction(string parameters, MongoClientSettings setting = null)
        {
            ReturnObject objReturnObject;
            
            try
            {
                // Untyped deserialization yields a dynamic JSON object. A null result goes to the
                // Could_not_parse_parameters branch, while malformed JSON throws into the catch
                // block.
                dynamic objParameters = JsonConvert.DeserializeObject(parameters);

                if (objParameters != null)
                {
                    String strDbName = objParameters.DomainId;
                    int intFileState = objParameters.IdentityType;
                    String strFileId = objParameters.FileId;
                    // If the parameters have no Trans member, calling ToObject on the missing
                    // value throws, and the catch reports a generic failure.
                    TransactionDoc objToPush = objParameters.Trans.ToObject<TransactionDoc>();
                    // The settings lookup runs before the emptiness checks below, so an empty
                    // domain is first tested against the settings.
                    if (SettingContext.fnIsSettingAvailable(strDbName, intFileState))
                    {
                        // Despite its name, this is true when either value is missing, so the
                        // negated test passes only when both are present.
                        Boolean strParamsAvlb = String.IsNullOrEmpty(strDbName) || String.IsNullOrEmpty(strFileId);

                        if(!strParamsAvlb)

                        {
                            // Create, Update and CreateVersion are rejected here; every other
                            // action is accepted.
                            if (objToPush.Action != FileConstants.ActionType.Create &&
                                objToPush.Action != FileConstants.ActionType.Update &&
                                objToPush.Action != FileConstants.ActionType.CreateVersion)
                            {
                                String strCollectionName = string.Empty;
                                // Identity type 1 uses one shared database. Type 0 derives the
                                // database name from the domain with dots replaced, for example
                                // "a.b.com" becomes "a_b_com". Any other value leaves the name
                                // empty.
                                if (intFileState == 1)
                                    strCollectionName = "individual_users_db";
                                else if (intFileState == 0)
                                    strCollectionName = strDbName.Replace('.', '_');

                                // Settings passed in by the caller take precedence over the
                                // per-database lookup.
                                if(setting == null)
                                {
                                    setting = CollabConstants.fnGetClientSettings(strCollectionName);
                                }

                                var client = new MongoClient(setting);
                                var db = client.GetDatabase(strCollectionName);

                                var col = db.GetCollection<FileDoc>("Files");
                                // First throws when no file has this id, which ends in the catch
                                // block's generic failure.
                                var objFoundFile = (from file in col.AsQueryable() where file.Id == strFileId select file).First();

                                // Push appends to the Transactions array without replacing it.
                                // Only Action, Comment and ActionBy come from the request; Time
                                // uses the server clock and Version is copied from the file read
                                // above.
                                var tranMod = new UpdateDefinitionBuilder<FileDoc>();
                                //when pushing transaction, use server time
                                UpdateDefinition<FileDoc> modification = tranMod.Push(file => file.Transactions, new TransactionDoc
                                {
                                    Action = objToPush.Action,
                                    Time = System.DateTime.UtcNow,
                                    Version = objFoundFile.CurrentVersion,
                                    Comment = objToPush.Comment,
                                    ActionBy = objToPush.ActionBy
                                });

                                var updatedFile = col.UpdateOne((file => file.Id == strFileId), modification);
                                if (updatedFile.IsAcknowledged)
                                {
                                    // Re-reading after the update makes the returned file include
                                    // the newly pushed transaction.
                                    var objFoundFile1 = (from file in col.AsQueryable() where file.Id == strFileId select file).First();
                                    objReturnObject = new ReturnObject(true, null, objFoundFile1);
                                }
                                else
                                {
                                    objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_transaction, null);
                                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error : The operation was not acknowledged", false, "");
                                }
                            }
                            else
                            {
                                objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Cant_add_transaction_with_this_action, null);
                                KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Cant add transaction with this action, Action : " + objToPush.Action.ToString(), false, "");
                            }
                        }
                        else
                        {
                            // When both values are missing, the second check overwrites the first
                            // message, so only the missing file id is logged.
                            String strFailureReason = "";
                            if(String.IsNullOrEmpty(strDbName))
                            {
                                strFailureReason = "Empty domain specified.";
                            }
                            if (String.IsNullOrEmpty(strFileId))
                            {
                                strFailureReason= "File id not specified.";
                            }

                            objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_transaction, null);
                            KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Error: "+ strFailureReason, false, "");
                        }
                    }
                    else
                    {
                        // The localized text is joined directly to the domain name with no
                        // separator.
                        objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_transaction + " " + LocalString.DllLocalization.Settings_not_available_for_this_domain + strDbName, null);
                        KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Settings not available for this domain: " + strDbName, false, "");
                    }
                }
                else
                {
                    objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters, null);
                    KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse parameters" + Environment.NewLine + parameters, false, "");
                }
                
            }
            catch (Exception ex)
            {
                objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_transaction, null);
                // Exceptions from parsing, the lookup, the database or the update are logged and
                // turned into a failure result, so the caller never sees a throw.
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", ""); ;
            }
            // Every branch assigns objReturnObject, so serialization always has a value to write.
            return JsonConvert.SerializeObject(objReturnObject);
        }
        #endregion
        #region Utility Functions
        /// <summary>
        /// Reads the whole file through a stream and returns its SHA-1 digest as Base64; the
        /// 20-byte hash becomes 28 characters. Errors from opening the file are not caught here.
        /// </summary>
        private String fnGetHash(String strFilePath)
        {
            byte[] retVal;
            using (var file = File.OpenRead(strFilePath))
            {
                var SHA1 = new System.Security.Cryptography.SHA1Managed();
                retVal = SHA1.ComputeHash(file);
            }
            string base64Value = System.Convert.ToBase64String(retVal);
            return base64Value;
        }
        /// <summary>
        /// Only tests whether the string can be resolved to a full path; the file or folder does
        /// not have to exist. Any exception from GetFullPath yields false.
        /// </summary>
        private Boolean fnIsPathValid(string path)
        {
            try
            {
                Path.GetFullPath(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        private void fnUpdateLastActivityDate(string strDbName, string strGrpId)
        {
            return;
        }
    }
}
