/*
 * Creates the database record for a new normal file in a domain's or individual user's MongoDB
 * database. It starts from a JSON parameter string and returns the outcome as a serialized
 * ReturnObject. fnAddNormalFileInit checks in turn that the JSON parses, that settings exist, that
 * DomainId is present and that the path starts with a backslash. It then maps the path onto a
 * folder under the configured root and uses fnIsPathInside to keep it inside that folder. It
 * inserts the FileDoc only when nothing exists on disk at that location. Each failed check, and
 * any exception raised in the try block, yields a false ReturnObject and a log entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MongoDB.Bson;
using KHelperFunctions;
using MongoDB.Driver;
using Newtonsoft.Json;
using CommunicationLayer_GWPAuth;
using System.Reflection;

namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Returns the serialized ReturnObject; on success its payload is the inserted FileDoc,
        /// including the newly generated Id.
        /// </summary>
        private string fnAddNormalFileInit(string parameters)
        {
            ReturnObject retobj;
            try
            {
                dynamic obj = JsonConvert.DeserializeObject(parameters);
                if (obj != null)
                {
                    int IdentityType = obj.IdentityType;
                    string Identity = obj.Identity;
                    string DomainId = obj.DomainId;
                    // The nested File object is mapped onto FileDoc, and most of its fields are
                    // overwritten before insertion; FullPath is kept as sent.
                    FileDoc file = obj.File.ToObject<FileDoc>();

                    if (SettingContext.fnIsSettingAvailable(DomainId, IdentityType))
                    {
                        if (!string.IsNullOrEmpty(DomainId))
                        {
                            string actualPath = string.Empty;
                            if (file.FullPath.StartsWith("\\"))
                            {
                                // Individual users (IdentityType 1) share one database, while a
                                // domain (IdentityType 0) gets a database named from DomainId with
                                // dots replaced, so "a.b" becomes "a_b".
                                string DBName = string.Empty; if (IdentityType == 1) DBName = "individual_users_db"; else if (IdentityType == 0) DBName = DomainId.Replace('.', '_');
                                MongoClientSettings settings = CollabConstants.fnGetClientSettings(DBName);
                                var client = new MongoClient(settings);
                                var database = client.GetDatabase(DBName);
                                string FilePath = fnDiskPath(file.FullPath.TrimStart('\\'));
                                string rootfolderpath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);
                                string userFolder = string.Empty;
                                // An individual's files resolve to root\DomainId\MyFolder\path,
                                // while a domain member's files resolve to
                                // root\DomainId\Identity\MyFolder\path.
                                if (IdentityType == 1) { userFolder = System.IO.Path.Combine(rootfolderpath, DomainId, "MyFolder"); actualPath = System.IO.Path.Combine(userFolder, FilePath); } else if (IdentityType == 0) { userFolder = System.IO.Path.Combine(rootfolderpath, DomainId, Identity, "MyFolder"); actualPath = System.IO.Path.Combine(userFolder, FilePath); }
                                // Both links of the chain are checked, so that DomainId or
                                // Identity cannot climb out of the root and a path containing ".."
                                // segments cannot climb out of the user's folder.
                                if (!string.IsNullOrEmpty(userFolder) && (!fnIsPathInside(rootfolderpath, userFolder) || !fnIsPathInside(userFolder, actualPath)))
                                {
                                    retobj = new ReturnObject(false, "Invalid file path", null); KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Invalid file path" + Environment.NewLine + parameters, false);
                                }
                                else if (!File.Exists(actualPath))
                                {
                                    // The Id is generated here, not by the server, so the FileDoc
                                    // returned to the caller already carries it.
                                    file.Id = ObjectId.GenerateNewId().ToString();
                                    file.CreatedOn = DateTime.UtcNow;
                                    file.ModifiedOn = DateTime.UtcNow;
                                    // A new record starts at version 1 with status Update, no
                                    // transactions, no hash and zero size; no bytes are written to
                                    // disk by this method.
                                    file.CurrentVersion = 1;
                                    file.CurrentStatus = (int)FileStatus.Update;
                                    file.GroupId = null;
                                    file.Transactions = new List<TransactionDoc>();
                                    file.Hash = null;
                                    file.Size = 0;
                                    file.FileType = (int)FileType.Normal;
                                    file.Owner = Identity;
                                    var collection = database.GetCollection<FileDoc>("Files");
                                    // Only the metadata document is stored; the on-disk check
                                    // above is the only duplicate test made before insertion.
                                    collection.InsertOne(file);
                                    retobj = new ReturnObject(true, null, file);
                                }
                                else
                                {
                                    // The failure is returned either way, but it is logged only
                                    // when FullPath does not end with a backslash.
                                    retobj = new ReturnObject(false, LocalString.DllLocalization.File_already_exists_at_this_location, null); if (!file.FullPath.EndsWith(@"\")) { KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "File already exists at this location" + Environment.NewLine + parameters, false); }
                                }
                            }
                            else
                            {
                                retobj = new ReturnObject(false, LocalString.DllLocalization.Path_should_start_with_backslash, null); KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Path should start with a backslash" + Environment.NewLine + parameters, false);
                            }
                        }
                        else
                        {
                            retobj = new ReturnObject(false, LocalString.DllLocalization.DomainId_cannot_be_empty, null); KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "DomainId cannot be empty" + Environment.NewLine + parameters, false);
                        }
                    }
                    else
                    {
                        retobj = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain, null); KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Settings not available for this domain" + Environment.NewLine + parameters, false);
                    }
                }
                else
                {
                    retobj = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters, null); KHelper.fnCaptureInfoToLogs(this.GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod().ToString() + Environment.NewLine + "Could not parse the parameters" + Environment.NewLine + parameters, false);
                }
            }
            catch (Exception exp)
            {
                // The caller receives the exception message together with its full text, including
                // the stack trace.
                retobj = new ReturnObject(false, exp.Message, exp.ToString());
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), exp, parameters);
            }
            return JsonConvert.SerializeObject(retobj);
        }

        /// <summary>
        /// Returns true when path is basePath itself or lies beneath it, after both are resolved to
        /// absolute form and stripped of trailing separators; an empty basePath counts as the
        /// current directory.
        /// </summary>
        private static bool fnIsPathInside(string basePath, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator after the base blocks sibling prefixes, so with base C:\root the path
            // C:\rootX\a is rejected; the comparison ignores case.
            return string.Equals(fullPath, fullBase, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
