/*
 * Reads one chunk of a stored file and returns it as compressed Base64 text inside a
 * JSON-serialized ReturnObject. A JSON parameter string supplies the domain, file id, 1-based
 * sequence number, chunk size and identity, and the identity type picks both the Mongo database
 * and the folder layout on disk. The file's record is looked up in the "Files" collection, and its
 * stored path is mapped under a root folder. The requested slice is then read, compressed, encoded
 * and recorded in the audit log. Each failure branch, and any exception, produces a false
 * ReturnObject plus a log entry instead of propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace CollabService
{
    public partial class FileContext
    {
        private string fnDownloadNormalFile(string strParameters)
        {
            // Every branch below assigns this before the serialization at the end.
            ReturnObject returnObject;
            try
            {
                // Parsed as dynamic, so each field is read by name. A conversion failure on any of
                // these reads lands in the outer catch.
                dynamic jnParameters = JsonConvert.DeserializeObject(strParameters);
                // A null result, for example from the JSON text null, means there is nothing to
                // read.
                if (jnParameters != null)
                {
                    string strDomainId = jnParameters.DomainId;
                    string strFileId = jnParameters.FileId;
                    int iSequenceNumber = jnParameters.SequenceNumber;
                    int iChunkSize = jnParameters.ChunkSize;
                    int iIdentityType = jnParameters.IdentityType;
                    string strIdentity = jnParameters.Identity;

                    // The default action is replaced only when StrAction is present and non-empty.
                    // Its read has its own try, so a failed conversion keeps the default.
                    var strAction = "download_file";
                    try
                    {
                        string strRequestedAction = jnParameters.StrAction;
                        if (!string.IsNullOrEmpty(strRequestedAction))
                        {
                            strAction = strRequestedAction;
                        }
                    }
                    catch (Exception)
                    {
                        // The action is optional.
                    }

                    // Settings are checked before the field validation below, so an empty domain
                    // first reaches this lookup.
                    if (SettingContext.fnIsSettingAvailable(strDomainId, iIdentityType))
                    {
                        // Sequence numbers are 1-based, so zero or negative values are rejected
                        // here along with a non-positive chunk size.
                        if (!string.IsNullOrEmpty(strDomainId) && !string.IsNullOrEmpty(strIdentity) &&
                            !string.IsNullOrEmpty(strFileId) && iSequenceNumber > 0 && iChunkSize > 0)
                        {
                            // Type 1 uses a shared database; type 0 derives one from the domain,
                            // so "a.b.com" becomes "a_b_com".
                            var strDatabaseName = string.Empty;
                            if (iIdentityType == 1)
                                strDatabaseName = "individual_users_db";
                            else if (iIdentityType == 0)
                                strDatabaseName = strDomainId.Replace('.', '_');

                            var oClientSettings = CollabConstants.fnGetClientSettings(strDatabaseName);
                            // A new client is built for every call from the settings returned for
                            // this database.
                            var oDatabase = new MongoClient(oClientSettings).GetDatabase(strDatabaseName);
                            var oFilesCollection = oDatabase.GetCollection<FileDoc>("Files");
                            // First throws when no document has this id. The outer catch turns
                            // that into a false result carrying the exception message.
                            var oFileDoc = oFilesCollection.AsQueryable().Where(file => file.Id == strFileId).First();

                            var strRootFolder =
                                CollabConstants.fnGetRootFolderPathFor(oDatabase.DatabaseNamespace.DatabaseName);
                            // Leading backslashes are trimmed so Path.Combine does not treat the
                            // stored path as rooted and discard the root and folder parts.
                            var strRelativePath = fnDiskPath(oFileDoc.FullPath.TrimStart('\\'));

                            var strFileLocation = string.Empty;
                            // Type 1 resolves to root/domain/MyFolder/path, while type 0 inserts
                            // the identity: root/domain/identity/MyFolder/path.
                            if (iIdentityType == 1)
                            {
                                strFileLocation = Path.Combine(strRootFolder, strDomainId, "MyFolder", strRelativePath);
                            }
                            else if (iIdentityType == 0)
                            {
                                strFileLocation = Path.Combine(strRootFolder, strDomainId, strIdentity, "MyFolder",
                                    strRelativePath);
                            }

                            if (File.Exists(strFileLocation))
                            {
                                using (var oFileStream = File.OpenRead(strFileLocation))
                                {
                                    if (oFileStream.CanSeek)
                                    {
                                        var aBuffer = new byte[iChunkSize];
                                        // The multiplication is done in long so large files cannot
                                        // overflow int. For example, chunk 4096 with sequence 3
                                        // gives offset 8192, while chunk 1048576 with sequence
                                        // 3000 gives 3145728000.
                                        var iCalculatedOffset = (long)iChunkSize * (iSequenceNumber - 1);
                                        // An offset at or past the end restarts at byte 0, so an
                                        // out-of-range sequence returns the first chunk rather
                                        // than an empty one. For a 10000-byte file with chunk
                                        // 4096, sequence 4 gives 12288 and reads from 0.
                                        if (oFileStream.Length > iCalculatedOffset)
                                            oFileStream.Seek(iCalculatedOffset, SeekOrigin.Begin);
                                        else
                                            oFileStream.Seek(0, SeekOrigin.Begin);

                                        // A single Read can return fewer bytes than requested. In
                                        // the 10000-byte example, sequence 3 yields 1808 bytes.
                                        var iBytesRead = oFileStream.Read(aBuffer, 0, iChunkSize);
                                        // Only the bytes actually read are copied out, so the
                                        // unused tail of the buffer is not compressed.
                                        var aData = new byte[iBytesRead];

                                        Array.Copy(aBuffer, 0, aData, 0, iBytesRead);

                                        var aCompressedData = CollabConstants.fnCompress(aData);
                                        var strData = Convert.ToBase64String(aCompressedData);

                                        // The success result is set before auditing, so an audit
                                        // failure cannot change what the caller receives.
                                        returnObject = new ReturnObject(true, null, strData);

                                        try
                                        {
                                            // The file document is recorded as the new data; the
                                            // old data is left empty because the download changes
                                            // nothing.
                                            var oAuditDoc = new AuditDoc
                                            {
                                                Action = strAction,
                                                ActionOn = DateTime.UtcNow,
                                                NewDataJson = oFileDoc.ToJson(),
                                                OldDataJson = "",
                                                ActionBy = strIdentity
                                            };
                                            // The audit entry goes to the same database and client
                                            // settings used for the lookup.
                                            AuditContext.fnAddAuditEntryV2(oAuditDoc,
                                                oDatabase.DatabaseNamespace.DatabaseName, oClientSettings);
                                        }
                                        catch (Exception)
                                        {
                                            // Auditing must not fail the download.
                                        }
                                    }
                                    else
                                    {
                                        // Chunked reads depend on Seek, so a stream that cannot
                                        // seek is reported as a failure.
                                        returnObject = new ReturnObject(false,
                                            LocalString.DllLocalization.File_doesnt_support_seeking, null);
                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(
                                            GetType().FullName + Environment.NewLine +
                                            MethodBase.GetCurrentMethod() + Environment.NewLine +
                                            "File doesn't support seeking" + Environment.NewLine +
                                            strParameters);
                                    }
                                }
                            }
                            else
                            {
                                returnObject = new ReturnObject(false,
                                    LocalString.DllLocalization.File_doesnt_exist_on_server, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(
                                    GetType().FullName + Environment.NewLine +
                                    MethodBase.GetCurrentMethod() + Environment.NewLine +
                                    "File doesn't exist at server" + Environment.NewLine + strParameters);
                            }
                        }
                        else
                        {
                            returnObject = new ReturnObject(false,
                                LocalString.DllLocalization.Something_is_empty_or_having_default_value, null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(
                                GetType().FullName + Environment.NewLine +
                                MethodBase.GetCurrentMethod() + Environment.NewLine +
                                "Something is empty or having default value" + Environment.NewLine +
                                strParameters);
                        }
                    }
                    else
                    {
                        returnObject = new ReturnObject(false,
                            LocalString.DllLocalization.Settings_not_available_for_this_domain, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(
                            GetType().FullName + Environment.NewLine + MethodBase.GetCurrentMethod() + Environment.NewLine +
                            "Settings not available for this domain" + Environment.NewLine + strParameters);
                    }
                }
                else
                {
                    returnObject = new ReturnObject(false, LocalString.DllLocalization.Could_not_parse_parameters, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine +
                                                                 MethodBase.GetCurrentMethod() + Environment.NewLine +
                                                                 "Could not parse the parameters" + Environment.NewLine +
                                                                 strParameters);
                }
            }
            catch (Exception exc)
            {
                // The caller receives the exception message and its full text; the log also gets
                // the raw parameters.
                returnObject = new ReturnObject(false, exc.Message, exc.ToString());
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application",
                    MethodBase.GetCurrentMethod().ToString(), exc, strParameters);
            }

            // Serialization sits outside the try, so every branch's result, success or failure, is
            // returned in the same JSON shape.
            var strRetun = JsonConvert.SerializeObject(returnObject);

            return strRetun;
        }
    }
}
