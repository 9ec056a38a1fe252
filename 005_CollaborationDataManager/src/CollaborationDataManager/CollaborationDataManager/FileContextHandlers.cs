/*
 * Implements the file-command handlers of the partial FileContext class, working on a MongoDB
 * database per domain (collections Files, Groups and PacketStore) and on a folder tree under the
 * root that CollabConstants.fnGetRootFolderPathFor gives. Each handler parses its JSON, passes the
 * SettingContext gate, and gets the database through fnGetDatabase; workspace handlers then load
 * the file, its workspace and the caller's right through fnOpenCollabFile. Each handler then
 * changes the disk and the Files documents, writes an AuditContext entry, and answers with a
 * serialized ReturnObject through fnReturn, which logs failures. FullPath always uses "\" and ends
 * with "\" for a folder; fnDiskPath and the two physical-path helpers map it onto the disk.
 * CurrentStatus 4 marks a deleted document: queries by path or owner skip it, while lookups by
 * FileId do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CollaborationDataManager.CollabService;
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CollabService
{
    // The file commands the dispatcher (FileContext.fnExecuteCommand) names, each modelled on its twin for the other FileType.
    public partial class FileContext
    {
        #region add_file / update_file (FileType 1)
        /// <summary>
        /// add_file: bUpdate is false, so the file must not exist on disk yet and the version
        /// starts at 1.
        /// </summary>
        private string fnAddNormalFile(string strParameters) { return fnWriteNormalFile(strParameters, false); }

        /// <summary>
        /// update_file: the file must already exist on disk, and only this path honours AutoSave.
        /// </summary>
        private string fnUpdateNormalFile(string strParameters) { return fnWriteNormalFile(strParameters, true); }

        // Packets (base64 gzip, 1-based SequenceNumber) or SourcePath written to the owner's MyFolder; then hash, size, version and a transaction.
        private string fnWriteNormalFile(string strParameters, bool bUpdate)
        {
            ReturnObject objReturn;
            // bWriting marks that disk writing has started, and bDone that every step finished;
            // the finally block reads both to roll back a failed add.
            bool bWriting = false, bDone = false;
            IMongoDatabase db = null;
            string strFileId = null;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity, strSourcePath = objParams.SourcePath;
                int nIdenType = objParams.IdentityType;
                // A missing VersionCount gives -1. Pruning below runs only for values above 0, so
                // no copy is ever removed, yet a history copy is still made because the value is
                // not 0. A value of 0 makes no copy at all.
                int nVersionCount = objParams.VersionCount ?? -1;
                // AutoSave is read as text and parsed, so a value that does not parse to true
                // leaves it false; an add never auto-saves.
                bool bAutoSave = bUpdate && bool.TryParse((string)objParams.AutoSave, out bool bValue) && bValue;
                // The same JSON is read again as a PacketDoc for FileId, SequenceNumber,
                // TotalPackets, Data and Comment, and in packet mode this whole object is what
                // gets stored.
                PacketDoc objPacket = JsonConvert.DeserializeObject<PacketDoc>(strParameters);
                strFileId = objPacket.FileId;
                MongoClientSettings setting = null;
                if (!SettingContext.fnIsSettingAvailable(strDomainId, nIdenType))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain));
                db = fnGetDatabase(strDomainId, nIdenType, ref setting);
                var colFiles = db.GetCollection<FileDoc>("Files");
                var colPackets = db.GetCollection<PacketDoc>("PacketStore");
                // This method never creates the FileDoc; it fills in an existing one, and an empty
                // FileId skips the query and fails as not found.
                FileDoc objFile = string.IsNullOrEmpty(strFileId) ? null : colFiles.AsQueryable().Where(f => f.Id == strFileId).FirstOrDefault();
                // A missing document, a workspace file (FileType other than 1) and a caller who is
                // not the owner (compared case-insensitively) all get the same not-found reply.
                if (objFile == null || objFile.FileType != 1 || !string.Equals(objFile.Owner, strIdentity, StringComparison.OrdinalIgnoreCase))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.No_such_file_exists));
                string strRoot = CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName);
                string strTarget = fnGetNormalPhysicalPath(strRoot, strDomainId, nIdenType, strIdentity, objFile.FullPath);
                // The disk must match the mode: an add fails when the target already exists, and
                // an update fails when it is missing.
                if (bUpdate != File.Exists(strTarget))
                    return fnReturn(new ReturnObject(false, bUpdate ? LocalString.DllLocalization.File_does_not_exist_at_specified_path : LocalString.DllLocalization.File_already_exists_at_specified_location));
                string strComment = objPacket.Comment;
                if (string.IsNullOrEmpty(strSourcePath))
                {
                    // A packet whose SequenceNumber is already stored is acknowledged as success
                    // without being stored again, so a client retry does not duplicate data.
                    if (colPackets.AsQueryable().Where(x => x.FileId == strFileId && x.SequenceNumber == objPacket.SequenceNumber).Count() > 0)
                        return fnReturn(new ReturnObject(true, LocalString.DllLocalization.Packet_already_exists));
                    colPackets.InsertOne(objPacket);
                    // The count, not the order of arrival, decides completion. For example, with
                    // TotalPackets 3 the first two calls store their packet and return, and the
                    // third call falls through to assemble the file.
                    if (colPackets.AsQueryable().Where(x => x.FileId == strFileId).Count() < objPacket.TotalPackets)
                        return fnReturn(new ReturnObject(true));
                }
                // From this point on, a failure of an add deletes the FileDoc in the finally
                // block.
                bWriting = true;
                Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
                // With SourcePath set, a file the server can reach is copied over the target,
                // overwriting it, and no packets are involved.
                if (!string.IsNullOrEmpty(strSourcePath))
                    File.Copy(strSourcePath, strTarget, true);
                else
                {
                    // All packets are read in SequenceNumber order and deleted before the write,
                    // so a write that fails afterwards leaves no packets and the client has to
                    // send them all again.
                    var lstPackets = colPackets.AsQueryable().Where(x => x.FileId == strFileId).OrderBy(x => x.SequenceNumber).ToList();
                    colPackets.DeleteMany(x => x.FileId == strFileId);
                    // FileMode.Create truncates an existing file, so an update replaces the whole
                    // content.
                    using (var fs = new FileStream(strTarget, FileMode.Create))
                        foreach (PacketDoc objPart in lstPackets)
                        {
                            // Each packet's Data is base64 text of a compressed block; the blocks
                            // are decompressed one by one and concatenated.
                            byte[] aData = CollabConstants.fnDecompress(Convert.FromBase64String(objPart.Data));
                            fs.Write(aData, 0, aData.Length);
                            // The request's own Comment wins; otherwise the first packet in
                            // sequence order that has a non-empty Comment supplies it.
                            if (string.IsNullOrEmpty(strComment)) strComment = objPart.Comment;
                        }
                }
                long nSize = new FileInfo(strTarget).Length;
                // CurrentStatus, hash, size and time are set on every write, auto-save included.
                var update = Builders<FileDoc>.Update.Set(f => f.CurrentStatus, 1).Set(f => f.Hash, fnGetHash(strTarget)).Set(f => f.Size, nSize).Set(f => f.ModifiedOn, DateTime.UtcNow);
                // An auto-save changes only the fields above: it adds no version, transaction,
                // history copy or audit entry.
                if (!bAutoSave)
                {
                    // For example, an update of a file at CurrentVersion 4 becomes version 5; an
                    // add always gives version 1.
                    int nVersion = bUpdate ? objFile.CurrentVersion + 1 : 1;
                    // History copies of versions up to nVersion − nVersionCount are deleted from
                    // disk. For example, version 5 with count 3 removes the copies of versions 1
                    // and 2, leaving 3, 4 and the new 5. The transactions themselves stay in the
                    // document. The stored copy path starts with a separator and is trimmed before
                    // joining, because Path.Combine would otherwise drop the root.
                    if (nVersionCount > 0 && objFile.Transactions != null)
                        foreach (TransactionDoc objOld in objFile.Transactions.Where(t => t.Version <= nVersion - nVersionCount && !string.IsNullOrEmpty(t.FileCopyPath)))
                            File.Delete(Path.Combine(strRoot, fnDiskPath(objOld.FileCopyPath.TrimStart('\\', '/'))));
                    // The new transaction records the add or update, and its FileCopyPath points
                    // to the history copy, or is empty when VersionCount is 0, so pruning later
                    // skips it.
                    update = update.Set(f => f.CurrentVersion, nVersion).Push(f => f.Transactions, new TransactionDoc
                    {
                        Action = bUpdate ? CollabConstants.ACTION_UPDATE : CollabConstants.ACTION_ADD, Time = DateTime.UtcNow, Version = nVersion, Comment = strComment,
                        ActionBy = strIdentity, Size = nSize, FileCopyPath = nVersionCount != 0 ? fnCopyToHistory(strRoot, strDomainId, strTarget) : ""
                    });
                }
                colFiles.UpdateOne(f => f.Id == strFileId, update);
                // The document is read again so the reply and the audit show the stored state
                // after the update.
                FileDoc objNew = colFiles.AsQueryable().Where(f => f.Id == strFileId).First();
                if (!bAutoSave)
                    fnAudit(db, setting, bUpdate ? "update_file" : "add_file", objNew.ToJson(), bUpdate ? objFile.ToJson() : "", strIdentity);
                bDone = true;
                objReturn = new ReturnObject(true, null, objNew);
            }
            catch (Exception ex)
            {
                // The message tells an add from an update; the exception itself goes only to the
                // log.
                objReturn = new ReturnObject(false, bUpdate ? LocalString.DllLocalization.Failed_to_update_file : LocalString.DllLocalization.Failed_to_add_file_packet, null);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                // Only an add that reached the writing stage and did not finish is rolled back, by
                // deleting its whole FileDoc; the empty catch keeps the failure reply from the
                // catch above.
                if (!bUpdate && bWriting && !bDone)
                    try { db.GetCollection<FileDoc>("Files").DeleteMany(f => f.Id == strFileId); } catch (Exception) { }
            }
            return fnReturn(objReturn);
        }
        #endregion

        #region update_file_hash / update_file_status / toggle_review
        // Hash and size of a workspace file taken again from the disk (after the file was changed there).
        private string fnUpdateCollabFileHash(string strParameters, MongoClientSettings setting)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity;
                int nIdenType = objParams.IdentityType;
                // Needs HasWrite or ownership. setting is passed by ref, so the client settings
                // built here are reused later in this call.
                FileDoc objFile = fnOpenCollabFile(strDomainId, nIdenType, (string)objParams.FileId, strIdentity, m => m.HasWrite, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError);
                // The path is computed only when the file was found, since db and objGroup are
                // null otherwise.
                string strPath = objFile == null ? null : fnGetCollabPhysicalPath(CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName), strDomainId, objGroup, objFile.FullPath);
                if (objFile == null)
                    objReturn = new ReturnObject(false, strError);
                else if (!File.Exists(strPath))
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.File_doesnt_exist_on_server);
                else
                {
                    var colFiles = db.GetCollection<FileDoc>("Files");
                    // Only the hash, size and time from the disk are updated; the version and the
                    // transactions are left as they are.
                    colFiles.UpdateOne(f => f.Id == objFile.Id, Builders<FileDoc>.Update.Set(f => f.Hash, fnGetHash(strPath)).Set(f => f.Size, new FileInfo(strPath).Length).Set(f => f.ModifiedOn, DateTime.UtcNow));
                    FileDoc objNew = colFiles.AsQueryable().Where(f => f.Id == objFile.Id).First();
                    // adjustFolderChangeTime gets the updated document, with the same flag as the
                    // other handlers pass.
                    adjustFolderChangeTime(objNew, strDomainId, nIdenType, true, setting);
                    objReturn = new ReturnObject(true, null, objNew);
                }
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_collab_file);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }

        // fnSetFileStatus for a workspace file, by its owner or a member with write access; parent folders adjusted unless told otherwise.
        private string fnUpdateCollabFileStatus(string strParameters)
        {
            try
            {
                JObject joParams = JObject.Parse(strParameters);
                MongoClientSettings setting = null;
                // fnOpenCollabFile serves here only as the access check; the status change itself
                // is left to fnSetFileStatus, which receives the caller's whole JSON.
                if (fnOpenCollabFile((string)joParams["DomainId"], (int)joParams["IdentityType"], (string)joParams["FileId"], (string)joParams["Identity"], m => m.HasWrite, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError) == null)
                    return fnReturn(new ReturnObject(false, strError));
                // An explicit value from the caller, false included, is kept; only a missing key
                // defaults to true.
                if (joParams["AdjustFolderChangeTime"] == null)
                    joParams["AdjustFolderChangeTime"] = true;
                return fnSetFileStatus(joParams.ToString());
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return fnReturn(new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_collab_file));
            }
        }

        // Approves (review_status 1) or withdraws a workspace file, or a folder with everything under it; owner or reviewer only.
        private string fnToggleReviewCollabFile(string strParameters)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                // The member's Reviewer flag decides, and the owner always passes through
                // fnHasRight.
                FileDoc objFile = fnOpenCollabFile(strDomainId, nIdenType, (string)objParams.FileId, strIdentity, m => m.Reviewer, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError);
                if (objFile == null)
                    objReturn = new ReturnObject(false, strError);
                else
                {
                    var colFiles = db.GetCollection<FileDoc>("Files");
                    // The new value comes from the chosen item alone and is written to every item
                    // changed. For example, a folder at 1 sets 0 on itself and on all its
                    // children, whatever each child's status was.
                    var update = Builders<FileDoc>.Update.Set(f => f.review_status, objFile.review_status == 1 ? 0 : 1).Set(f => f.ModifiedOn, DateTime.UtcNow);
                    string strPath = objFile.FullPath.ToLower(), strGroupId = objFile.GroupId;
                    // A path ending with "\" is a folder: every non-deleted item of the same
                    // workspace whose lower-cased path starts with it, the folder itself included,
                    // gets the value.
                    if (strPath.EndsWith("\\"))
                        colFiles.UpdateMany(f => f.GroupId == strGroupId && f.FullPath.ToLower().StartsWith(strPath) && f.CurrentStatus != 4, update);
                    else
                        colFiles.UpdateOne(f => f.Id == objFile.Id, update);
                    FileDoc objNew = colFiles.AsQueryable().Where(f => f.Id == objFile.Id).First();
                    fnAudit(db, setting, "toggle_review", objNew.ToJson(), objFile.ToJson(), strIdentity);
                    objReturn = new ReturnObject(true, null, objNew);
                }
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_collab_file);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }
        #endregion

        #region get_list (FileType 1) / get_root_folder_path_for_file / get_consumed_storage_size
        // The identity's personal files under Path (not deleted).
        private string fnGetNormalFileList(string strParameters)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity, strPath = objParams.Path;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                // Path must start with "\" and pass fnIsPathValid; for example, "\" lists all of
                // the identity's personal files.
                if (!SettingContext.fnIsSettingAvailable(strDomainId, nIdenType))
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain);
                else if (string.IsNullOrEmpty(strIdentity) || string.IsNullOrEmpty(strPath) || !strPath.StartsWith("\\") || !fnIsPathValid(strPath))
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Invalid_path_provided);
                else
                {
                    // The owner is compared lower-cased, but the path prefix is matched exactly as
                    // given, so case matters for Path.
                    string strOwner = strIdentity.ToLower();
                    objReturn = new ReturnObject(true, null, fnGetDatabase(strDomainId, nIdenType, ref setting).GetCollection<FileDoc>("Files").AsQueryable()
                        .Where(f => f.FileType == 1 && f.Owner.ToLower() == strOwner && f.FullPath.StartsWith(strPath) && f.CurrentStatus != 4).ToList());
                }
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_file_details);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }

        // The storage root folder (Meta.Settings StorageSettings.RootFolder) of the caller's database.
        private string fnGetRootPathForFiles(string strParameters)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                // A missing settings entry and an empty root give the same "settings not
                // available" reply.
                string strRoot = SettingContext.fnIsSettingAvailable(strDomainId, nIdenType) ? CollabConstants.fnGetRootFolderPathFor(fnGetDatabase(strDomainId, nIdenType, ref setting).DatabaseNamespace.DatabaseName) : null;
                objReturn = string.IsNullOrEmpty(strRoot) ? new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain) : new ReturnObject(true, null, strRoot);
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Could_not_find_settings_for);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }

        // Bytes used by the identity: its personal files and the files of the workspaces it owns (not deleted, folders not counted).
        private string fnGetConsumedSize(string strParameters)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                if (!SettingContext.fnIsSettingAvailable(strDomainId, nIdenType) || string.IsNullOrEmpty(strIdentity))
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_storage_size_details);
                else
                {
                    IMongoDatabase db = fnGetDatabase(strDomainId, nIdenType, ref setting);
                    string strOwner = strIdentity.ToLower();
                    // Only workspaces the identity owns and whose Status is not 2 are counted.
                    List<string> lstGroupIds = db.GetCollection<GroupDoc>("Groups").AsQueryable().Where(g => g.Owner.ToLower() == strOwner && g.Status != 2).Select(g => g.Id).ToList();
                    // Paths ending with "\" are folders and add nothing. Workspace files count by
                    // GroupId, whoever uploaded them. The sizes are fetched and then summed in
                    // memory; for example, 100 bytes of personal files and 250 in owned workspaces
                    // give 350.
                    objReturn = new ReturnObject(true, null, db.GetCollection<FileDoc>("Files").AsQueryable()
                        .Where(f => f.CurrentStatus != 4 && !f.FullPath.EndsWith("\\") && ((f.FileType == 1 && f.Owner.ToLower() == strOwner) || lstGroupIds.Contains(f.GroupId)))
                        .Select(f => f.Size).ToList().Sum());
                }
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_get_storage_size_details);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }
        #endregion

        #region download_file (FileType 2) / delete_normal_file_by_path
        // One chunk (1-based SequenceNumber, ChunkSize bytes) of a workspace file as base64 gzip, or a copy of it at DestPath.
        private string fnDownloadCollabFile(string strParameters)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                // StrAction, when given, replaces "download_file" as the audit action name.
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity, strDestPath = objParams.DestPath, strAction = objParams.StrAction;
                // A missing SequenceNumber or ChunkSize becomes 0, which is accepted only when
                // DestPath is given.
                int nIdenType = objParams.IdentityType, nSequence = objParams.SequenceNumber ?? 0, nChunkSize = objParams.ChunkSize ?? 0;
                MongoClientSettings setting = null;
                // Needs HasDownload or ownership of the workspace.
                FileDoc objFile = fnOpenCollabFile(strDomainId, nIdenType, (string)objParams.FileId, strIdentity, m => m.HasDownload, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError);
                string strSource = objFile == null ? null : fnGetCollabPhysicalPath(CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName), strDomainId, objGroup, objFile.FullPath);
                if (objFile == null)
                    objReturn = new ReturnObject(false, strError);
                else if (!File.Exists(strSource))
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.File_doesnt_exist_on_server);
                else if (!string.IsNullOrEmpty(strDestPath))
                {
                    // With DestPath set, the whole file is copied there, overwriting any file at
                    // that path, and the chunk values are not used.
                    File.Copy(strSource, strDestPath, true);
                    objReturn = new ReturnObject(true, null, strDestPath);
                }
                else if (nSequence < 1 || nChunkSize < 1)
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Something_is_empty_or_having_default_value);
                else
                {
                    byte[] aData;
                    using (var fs = File.OpenRead(strSource))
                    {
                        // The offset is computed as a long so a large file cannot overflow int;
                        // for example, sequence 3 with a chunk size of 1048576 starts at byte
                        // 2097152.
                        long nOffset = (long)(nSequence - 1) * nChunkSize;
                        // The last chunk is shorter, and a chunk past the end is empty but still a
                        // success. For example, a 2500-byte file with a chunk size of 1000 gives
                        // 500 bytes for sequence 3 and 0 bytes for sequence 4.
                        aData = new byte[Math.Max(0, Math.Min(nChunkSize, fs.Length - nOffset))];
                        // The seek is capped at the file length so a sequence past the end does
                        // not move beyond it.
                        fs.Seek(Math.Min(nOffset, fs.Length), SeekOrigin.Begin);
                        // Read may return fewer bytes than asked for, so the loop repeats until
                        // the buffer is full or the stream ends.
                        for (int nRead = 0, n; nRead < aData.Length && (n = fs.Read(aData, nRead, aData.Length - nRead)) > 0; nRead += n) { }
                    }
                    objReturn = new ReturnObject(true, null, Convert.ToBase64String(CollabConstants.fnCompress(aData)));
                }
                // The audit is written once per download: on the first chunk, or for a DestPath
                // copy, where the sequence is 0; failures are never audited.
                if (objReturn.Status && nSequence <= 1)
                    fnAudit(db, setting, string.IsNullOrEmpty(strAction) ? "download_file" : strAction, objFile.ToJson(), "", strIdentity);
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_download_file);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }

        // fnDeleteNormalFile for the identity's personal file found by FullPath.
        private string fnDeleteNormalFileByPath(string strParameters)
        {
            try
            {
                JObject joParams = JObject.Parse(strParameters);
                // A missing FullPath or Identity becomes an empty string; both values are
                // lower-cased so the match below is case-insensitive.
                string strDomainId = (string)joParams["DomainId"], strPath = ((string)joParams["FullPath"] ?? "").ToLower(), strOwner = ((string)joParams["Identity"] ?? "").ToLower();
                int nIdenType = (int)joParams["IdentityType"];
                MongoClientSettings setting = null;
                if (!SettingContext.fnIsSettingAvailable(strDomainId, nIdenType))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.Settings_not_available_for_this_domain));
                // Only a live personal file (FileType 1) of that owner at exactly that path
                // matches.
                FileDoc objFile = fnGetDatabase(strDomainId, nIdenType, ref setting).GetCollection<FileDoc>("Files").AsQueryable()
                    .Where(f => f.FileType == 1 && f.FullPath.ToLower() == strPath && f.Owner.ToLower() == strOwner && f.CurrentStatus != 4).FirstOrDefault();
                if (objFile == null)
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.No_such_file_exists));
                // FileId is added to the caller's JSON, so fnDeleteNormalFile receives every
                // original field plus the id it found.
                joParams["FileId"] = objFile.Id;
                return fnDeleteNormalFile(joParams.ToString());
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return fnReturn(new ReturnObject(false, LocalString.DllLocalization.Failed_to_delete));
            }
        }
        #endregion

        #region move_file / copy_file
        private string fnMoveFileFolder(string strParameters) { return fnMoveOrCopyFileFolder(strParameters, false); }

        private string fnCopyFileFolder(string strParameters) { return fnMoveOrCopyFileFolder(strParameters, true); }

        // A workspace file or folder (with everything under it) moved or copied to NewPath, in its workspace or in GroupId's.
        private string fnMoveOrCopyFileFolder(string strParameters, bool bCopy)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity, strNewPath = objParams.NewPath, strGroupId = objParams.GroupId;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                // A copy needs HasDownload on the source and a move needs HasWrite; the owner
                // passes both.
                FileDoc objFile = fnOpenCollabFile(strDomainId, nIdenType, (string)objParams.FileId, strIdentity, m => bCopy ? m.HasDownload : m.HasWrite, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError);
                if (objFile == null)
                    return fnReturn(new ReturnObject(false, strError));
                var colFiles = db.GetCollection<FileDoc>("Files");
                // objGroup is set here, because fnOpenCollabFile returns a file only together with
                // its workspace.
                string strOldPath = objFile.FullPath, strSourceGroupId = objGroup.Id;
                bool bFolder = strOldPath.EndsWith("\\");
                // A folder's NewPath gets a trailing "\" so the prefix checks and the child-path
                // arithmetic below work; for example, "\A\B" becomes "\A\B\".
                if (bFolder && !string.IsNullOrEmpty(strNewPath) && !strNewPath.EndsWith("\\"))
                    strNewPath += "\\";
                // An empty or identical GroupId keeps the source workspace object itself, so the
                // reference comparisons below mean "same workspace". Otherwise the destination
                // workspace is loaded, skipping Status 2, and a workspace that is not found leaves
                // it null.
                GroupDoc objDest = string.IsNullOrEmpty(strGroupId) || strGroupId == objGroup.Id ? objGroup
                    : db.GetCollection<GroupDoc>("Groups").AsQueryable().Where(g => g.Id == strGroupId && g.Status != 2).FirstOrDefault();
                // The parent is NewPath up to its last separator before the final name: "\A\B\"
                // gives "\A\", "\A\f.txt" gives "\A\" and "\f.txt" gives "\". A name with no "\"
                // gives "", which is rejected below.
                string strParent = string.IsNullOrEmpty(strNewPath) ? "" : strNewPath.Substring(0, strNewPath.TrimEnd('\\').LastIndexOf('\\') + 1);
                string strRoot = CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName);
                string strFrom = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, strOldPath);
                // strTo stays null without a parent or a destination; File.Exists and
                // Directory.Exists return false for null, so the checks below stay valid.
                string strTo = string.IsNullOrEmpty(strParent) || objDest == null ? null : fnGetCollabPhysicalPath(strRoot, strDomainId, objDest, strNewPath);
                // Besides the path rules, a folder cannot go under itself in the same workspace;
                // for example, "\A\" to "\A\B\" is rejected, compared case-insensitively.
                if (string.IsNullOrEmpty(strParent) || !strNewPath.StartsWith("\\") || !fnIsPathValid(strNewPath)
                    || (bFolder && objDest == objGroup && strNewPath.StartsWith(strOldPath, StringComparison.OrdinalIgnoreCase)))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.Invalid_path_provided));
                // A move inside the same workspace needs only the right checked above; a copy, or
                // a move to another workspace, also needs HasAddFile on the destination.
                if (objDest == null || ((bCopy || objDest != objGroup) && !fnHasRight(objDest, strIdentity, m => m.HasAddFile)))
                    return fnReturn(new ReturnObject(false, strIdentity + " does not have 'Add file' permission."));
                // The parent folder must exist as a live document in the destination, except for
                // the root "\".
                if (strParent != "\\" && !fnPathInUse(colFiles, objDest.Id, strParent))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.No_such_file_exists));
                // The new name must be free both in the documents and on disk.
                if (fnPathInUse(colFiles, objDest.Id, strNewPath) || File.Exists(strTo) || Directory.Exists(strTo))
                    return fnReturn(new ReturnObject(false, string.Format(LocalString.DllLocalization.X_already_exists_in_folder, strNewPath)));
                if (!(bFolder ? Directory.Exists(strFrom) : File.Exists(strFrom)))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.File_does_not_exist_at_specified_path));

                string strOldLower = strOldPath.ToLower();
                // For a folder, every live item under it, the folder itself included, is collected
                // and sorted by path length, so parents come before children and the folder is
                // first.
                List<FileDoc> lstItems = !bFolder ? new List<FileDoc> { objFile } : colFiles.AsQueryable()
                    .Where(f => f.GroupId == strSourceGroupId && f.FullPath.ToLower().StartsWith(strOldLower) && f.CurrentStatus != 4).ToList().OrderBy(f => f.FullPath.Length).ToList();
                FileDoc objTop = null;
                // A move renames on disk once, a whole folder at a time, before the loop; the loop
                // then only rewrites the documents.
                if (!bCopy)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strTo));
                    if (bFolder) Directory.Move(strFrom, strTo); else File.Move(strFrom, strTo);
                }
                foreach (FileDoc objItem in lstItems)
                {
                    // The new path is NewPath plus whatever follows the old prefix; for example,
                    // old "\A\", item "\A\x\y.txt" and new "\B\" give "\B\x\y.txt".
                    string strItemPath = strNewPath + objItem.FullPath.Substring(strOldPath.Length), strItemId = objItem.Id;
                    if (!bCopy)
                    {
                        // A moved document keeps its id, version and history, gains an Action 5
                        // transaction, and changes GroupId when the workspace changes.
                        colFiles.UpdateOne(f => f.Id == strItemId, Builders<FileDoc>.Update.Set(f => f.FullPath, strItemPath).Set(f => f.GroupId, objDest.Id).Set(f => f.ModifiedOn, DateTime.UtcNow)
                            .Push(f => f.Transactions, new TransactionDoc { Action = 5, Time = DateTime.UtcNow, Version = objItem.CurrentVersion, Comment = "Moved from " + objItem.FullPath + " to " + strItemPath, ActionBy = strIdentity, Size = objItem.Size, FileCopyPath = "" }));
                        continue;
                    }
                    // A copy works item by item; folders sort first, and each file still creates
                    // its parent directory itself.
                    string strItemFrom = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, objItem.FullPath), strItemTo = fnGetCollabPhysicalPath(strRoot, strDomainId, objDest, strItemPath);
                    // A folder gets its directory, a file is copied, and a file document whose
                    // disk file is missing is skipped without a new document.
                    if (strItemPath.EndsWith("\\"))
                        Directory.CreateDirectory(strItemTo);
                    else if (File.Exists(strItemFrom))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(strItemTo));
                        File.Copy(strItemFrom, strItemTo);
                    }
                    else
                        continue;
                    // Copies start as new documents at version 1, owned by the copier and without
                    // the source's history; only Tag and Classification are carried over.
                    FileDoc objNew = fnNewCollabDoc(strItemPath, objDest.Id, strIdentity, strItemTo, "Copied from " + objItem.FullPath);
                    objNew.Tag = objItem.Tag;
                    objNew.Classification = objItem.Classification;
                    colFiles.InsertOne(objNew);
                    // objTop keeps the first copy inserted, which for a folder is the copied
                    // folder itself.
                    objTop = objTop ?? objNew;
                }
                // For a move, the source document is read again, now at its new path.
                objTop = bCopy ? objTop : colFiles.AsQueryable().Where(f => f.Id == objFile.Id).First();
                if (bFolder)
                {
                    // Top-level folders are indexed again for the destination, and for the source
                    // as well after a move between workspaces.
                    new GroupContext().fnIndexGroupForTopLevelfolders(strDomainId, nIdenType, objDest);
                    if (!bCopy && objDest != objGroup) new GroupContext().fnIndexGroupForTopLevelfolders(strDomainId, nIdenType, objGroup);
                }
                // objFile still holds the old path, so after a move the folder times are adjusted
                // at both the old and the new location.
                if (!bCopy) adjustFolderChangeTime(objFile, strDomainId, nIdenType, true, setting);
                adjustFolderChangeTime(objTop, strDomainId, nIdenType, true, setting);
                // A copy is audited with the new path as text; a move is audited with the moved
                // document.
                fnAudit(db, setting, (bCopy ? "copy_" : "move_") + (bFolder ? "folder" : "file"), bCopy ? strNewPath : objTop.ToJson(), objFile.ToJson(), strIdentity);
                objReturn = new ReturnObject(true, null, objTop);
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, bCopy ? LocalString.DllLocalization.Failed_to_copy_file_folder : LocalString.DllLocalization.Failed_to_move_collab_file_folder);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }
        #endregion

        #region unzip_file
        // A workspace .zip extracted into a new folder beside it (named after it); every entry gets its FileDoc and the files an add_file audit.
        private string fnSetFileToUnzip(string strParameters)
        {
            ReturnObject objReturn;
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(strParameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                // Needs HasAddFile on the zip's workspace, or ownership of it.
                FileDoc objFile = fnOpenCollabFile(strDomainId, nIdenType, (string)objParams.FileId, strIdentity, m => m.HasAddFile, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError);
                if (objFile == null)
                    return fnReturn(new ReturnObject(false, strError));
                var colFiles = db.GetCollection<FileDoc>("Files");
                string strRoot = CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName);
                string strZip = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, objFile.FullPath);
                // The folder is FullPath without its extension, plus "\"; for example,
                // "\Docs\a.zip" gives "\Docs\a\". fnDiskPath lets GetExtension see the platform's
                // separators.
                string strFolder = objFile.FullPath.Substring(0, objFile.FullPath.Length - Path.GetExtension(fnDiskPath(objFile.FullPath)).Length) + "\\";
                string strTo = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, strFolder);
                // A folder, or a zip missing on disk, is rejected.
                if (objFile.FullPath.EndsWith("\\") || !File.Exists(strZip))
                    return fnReturn(new ReturnObject(false, LocalString.DllLocalization.File_does_not_exist_at_specified_path));
                // The new folder's name must be free in the documents and on disk.
                if (fnPathInUse(colFiles, objGroup.Id, strFolder) || File.Exists(strTo) || Directory.Exists(strTo))
                    return fnReturn(new ReturnObject(false, string.Format(LocalString.DllLocalization.X_already_exists_in_folder, strFolder)));
                var lstNew = new List<FileDoc>();
                using (var zip = new ZipArchive(File.OpenRead(strZip), ZipArchiveMode.Read))
                {
                    // Zip entry names use "/"; they are converted to "\", stripped of a leading
                    // one and put under the folder. For example, "x/y.txt" becomes
                    // "\Docs\a\x\y.txt", and a directory entry keeps its trailing "\".
                    var lstEntries = zip.Entries.Select(e => new { Entry = e, Path = strFolder + e.FullName.Replace('/', '\\').TrimStart('\\') }).ToList();
                    // Every entry is checked before anything is written, so one invalid path, or
                    // one that fnIsPathInside finds outside the new folder, rejects the whole
                    // archive.
                    if (lstEntries.Any(e => !fnIsPathValid(e.Path) || !fnIsPathInside(strTo, fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, e.Path))))
                        return fnReturn(new ReturnObject(false, LocalString.DllLocalization.Invalid_path_provided));
                    // The set ignores case, so folders differing only in case become one. Sorting
                    // puts strFolder, a prefix of all the others, first, so lstNew[0] is the new
                    // top folder.
                    var setFolders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { strFolder };
                    // Each "\" after the folder prefix ends an ancestor folder; for example,
                    // "\Docs\a\x\y\z.txt" adds "\Docs\a\x\" and "\Docs\a\x\y\". The search starts
                    // past the prefix's own trailing "\".
                    foreach (var e in lstEntries)
                        for (int i = e.Path.IndexOf('\\', strFolder.Length); i >= 0; i = e.Path.IndexOf('\\', i + 1))
                            setFolders.Add(e.Path.Substring(0, i + 1));
                    foreach (string strPath in setFolders)
                    {
                        string strDir = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, strPath);
                        Directory.CreateDirectory(strDir);
                        // Each folder gets one document, whether it came from a directory entry or
                        // only from a file's path.
                        lstNew.Add(fnNewCollabDoc(strPath, objGroup.Id, strIdentity, strDir, null));
                    }
                    // Folders were created above, so each file's directory already exists.
                    foreach (var e in lstEntries.Where(x => !x.Path.EndsWith("\\")))
                    {
                        string strTarget = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, e.Path);
                        using (Stream sIn = e.Entry.Open())
                        using (FileStream fs = File.Create(strTarget))
                            sIn.CopyTo(fs);
                        lstNew.Add(fnNewCollabDoc(e.Path, objGroup.Id, strIdentity, strTarget, "file added by unzip functionality"));
                    }
                }
                // All documents are inserted in one call after extraction, so an exception during
                // extraction inserts none.
                colFiles.InsertMany(lstNew);
                new GroupContext().fnIndexGroupForTopLevelfolders(strDomainId, nIdenType, objGroup);
                foreach (FileDoc objNew in lstNew.Where(f => !f.FullPath.EndsWith("\\")))
                    fnAudit(db, setting, "add_file", objNew.ToJson(), "", strIdentity);
                // Folder times are adjusted once for each directory that received files, using the
                // first file there, or once with the top folder when the archive held only
                // folders.
                foreach (FileDoc objNew in lstNew.Where(f => !f.FullPath.EndsWith("\\")).GroupBy(f => Path.GetDirectoryName(fnDiskPath(f.FullPath))).Select(g => g.First()).DefaultIfEmpty(lstNew[0]))
                    adjustFolderChangeTime(objNew, strDomainId, nIdenType, true, setting);
                objReturn = new ReturnObject(true, null, lstNew);
            }
            catch (Exception ex)
            {
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder);
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return fnReturn(objReturn);
        }
        #endregion

        #region undelete helper
        // Before an undelete: the deleted folders above the item are brought back (renamed from <folder>_<id>, status 1), shallowest first.
        private bool fnUndeletepath(string parameters, out string strError)
        {
            strError = "";
            try
            {
                dynamic objParams = JsonConvert.DeserializeObject(parameters);
                string strDomainId = objParams.DomainId, strIdentity = objParams.Identity;
                int nIdenType = objParams.IdentityType;
                MongoClientSettings setting = null;
                // A null right means only existence is checked here, not access.
                FileDoc objFile = fnOpenCollabFile(strDomainId, nIdenType, (string)objParams.FileId, strIdentity, null, ref setting, out IMongoDatabase db, out GroupDoc objGroup, out strError);
                if (objFile == null)
                    return false;
                var colFiles = db.GetCollection<FileDoc>("Files");
                string strRoot = CollabConstants.fnGetRootFolderPathFor(db.DatabaseNamespace.DatabaseName), strGroupId = objGroup.Id;
                // The trailing "\" is trimmed so a folder is not treated as its own parent;
                // "\A\B\f.txt" yields the ancestors "\A\" and "\A\B\".
                string strItem = objFile.FullPath.TrimEnd('\\');
                // The search starts at index 1, so the leading "\" (the root) is never handled.
                for (int i = strItem.IndexOf('\\', 1); i > 0; i = strItem.IndexOf('\\', i + 1))
                {
                    string strFolder = strItem.Substring(0, i + 1), strLower = strFolder.ToLower();
                    // An ancestor that is already live is left alone.
                    if (fnPathInUse(colFiles, strGroupId, strFolder))
                        continue;
                    // The most recently modified deleted document for that path is taken; the
                    // sorting happens in memory.
                    FileDoc objFolder = colFiles.AsQueryable().Where(f => f.GroupId == strGroupId && f.FullPath.ToLower() == strLower && f.CurrentStatus == 4).ToList().OrderByDescending(f => f.ModifiedOn).FirstOrDefault();
                    string strPhysical = fnGetCollabPhysicalPath(strRoot, strDomainId, objGroup, strFolder);
                    // The directory of a deleted folder is kept renamed with the suffix "_<id>";
                    // it is moved back only when the original name is free.
                    if (objFolder != null && !Directory.Exists(strPhysical) && Directory.Exists(strPhysical + "_" + objFolder.Id))
                        Directory.Move(strPhysical + "_" + objFolder.Id, strPhysical);
                    // The method stops at the first ancestor it cannot restore, and the ancestors
                    // already restored stay live.
                    if (objFolder == null || !Directory.Exists(strPhysical))
                    {
                        strError = "Parent folder " + strFolder + " does not exist.";
                        return false;
                    }
                    colFiles.UpdateOne(f => f.Id == objFolder.Id, Builders<FileDoc>.Update.Set(f => f.CurrentStatus, 1).Set(f => f.ModifiedOn, DateTime.UtcNow));
                    // A path with two separators, such as "\A\", is a top-level folder, so the
                    // workspace's top-level index is rebuilt.
                    if (strFolder.Count(c => c == '\\') == 2)
                        new GroupContext().fnIndexGroupForTopLevelfolders(strDomainId, nIdenType, objGroup);
                }
                return true;
            }
            catch (Exception ex)
            {
                strError = LocalString.DllLocalization.Failed_to_undelete;
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return false;
            }
        }
        #endregion

        #region Helpers of the handlers above
        // The settings gate, the database (IdentityType 1: individual_users_db, 0 or 2: the domain's), the file by FileId, its workspace,
        // and the caller's right on it (owner, or member with fnRight; none asked when null); null and strError when one of them fails.
        private FileDoc fnOpenCollabFile(string strDomainId, int nIdenType, string strFileId, string strIdentity, Func<MemberRightDoc, bool> fnRight,
            ref MongoClientSettings setting, out IMongoDatabase db, out GroupDoc objGroup, out string strError)
        {
            db = null; objGroup = null; strError = null;
            if (!SettingContext.fnIsSettingAvailable(strDomainId, nIdenType))
            {
                strError = LocalString.DllLocalization.Settings_not_available_for_this_domain;
                return null;
            }
            db = fnGetDatabase(strDomainId, nIdenType, ref setting);
            FileDoc objFile = string.IsNullOrEmpty(strFileId) ? null : db.GetCollection<FileDoc>("Files").AsQueryable().Where(f => f.Id == strFileId).FirstOrDefault();
            // A file without a GroupId has no workspace and so ends with the not-found error.
            string strGroupId = objFile?.GroupId;
            objGroup = string.IsNullOrEmpty(strGroupId) ? null : db.GetCollection<GroupDoc>("Groups").AsQueryable().Where(g => g.Id == strGroupId).FirstOrDefault();
            // The right is checked only when fnRight is given; an empty identity is then denied.
            if (objFile == null || objGroup == null)
                strError = LocalString.DllLocalization.No_such_file_exists;
            else if (fnRight != null && (string.IsNullOrEmpty(strIdentity) || !fnHasRight(objGroup, strIdentity, fnRight)))
                strError = strIdentity + " does not have access to the file.";
            return strError == null ? objFile : null;
        }

        private static IMongoDatabase fnGetDatabase(string strDomainId, int nIdenType, ref MongoClientSettings setting)
        {
            // IdentityType 1 uses the shared individual database; 0 or 2 use the domain with dots
            // turned into underscores, so "example.com" becomes "example_com".
            string strDbName = nIdenType == 1 ? CollabConstants.INDIVIDUAL_DB_NAME : (nIdenType == 0 || nIdenType == 2) ? strDomainId.Replace('.', '_') : string.Empty;
            // Settings passed in by the caller are reused, so every database access during one
            // handler call uses the same client settings.
            setting = setting ?? CollabConstants.fnGetClientSettings(strDbName);
            return new MongoClient(setting).GetDatabase(strDbName);
        }

        private static bool fnHasRight(GroupDoc objGroup, string strIdentity, Func<MemberRightDoc, bool> fnRight)
        {
            // The owner passes every right; anyone else must be listed in MemberRights and have
            // the requested right.
            if (strIdentity.Equals(objGroup.Owner, StringComparison.OrdinalIgnoreCase))
                return true;
            MemberRightDoc objMember = objGroup.MemberRights?.FirstOrDefault(m => strIdentity.Equals(m.Identity, StringComparison.OrdinalIgnoreCase));
            return objMember != null && fnRight(objMember);
        }

        private static bool fnPathInUse(IMongoCollection<FileDoc> colFiles, string strGroupId, string strFullPath)
        {
            // Exact path match, case-insensitive, within one workspace, and deleted documents are
            // ignored.
            string strLower = strFullPath.ToLower();
            return colFiles.AsQueryable().Where(f => f.GroupId == strGroupId && f.FullPath.ToLower() == strLower && f.CurrentStatus != 4).Count() > 0;
        }

        // FullPath keeps "\" (data); the disk gets the platform's separator.
        private static string fnDiskPath(string strPath)
        {
            return strPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static string fnGetCollabPhysicalPath(string strRoot, string strDomainId, GroupDoc objGroup, string strFullPath)
        {
            // The personal workspace maps to the domain's INDIVIDUAL_FILES folder; any other
            // workspace maps to its own folder under COLLABORATION.
            string strBase = objGroup.Name == CollabConstants.INDIVIDUAL_GROUP_NAME ? Path.Combine(strRoot, strDomainId, CollabConstants.INDIVIDUAL_FILES)
                : Path.Combine(strRoot, strDomainId, CollabConstants.COLLABORATION, Common.fnGetPhysicalFolderPath(objGroup));
            // Trimming both ends of "\" keeps Path.Combine from treating the path as rooted, and a
            // folder maps to a directory path without a trailing separator.
            return Path.Combine(strBase, fnDiskPath(strFullPath.Trim('\\')));
        }

        private static string fnGetNormalPhysicalPath(string strRoot, string strDomainId, int nIdenType, string strIdentity, string strFullPath)
        {
            // IdentityType 1 has no identity segment; other types nest MyFolder under the
            // identity.
            string strBase = nIdenType == 1 ? Path.Combine(strRoot, strDomainId, CollabConstants.MY_FOLDER) : Path.Combine(strRoot, strDomainId, strIdentity, CollabConstants.MY_FOLDER);
            return Path.Combine(strBase, fnDiskPath(strFullPath.Trim('\\')));
        }

        // A version copy under <root>/<domain>/History; the path kept in TransactionDoc.FileCopyPath has the root cut off.
        private static string fnCopyToHistory(string strRoot, string strDomainId, string strFile)
        {
            // A new GUID name means copies never collide, even for the same file.
            string strCopy = Path.Combine(strRoot, strDomainId, CollabConstants.HISTORY, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(strCopy));
            File.Copy(strFile, strCopy);
            // The root is removed and the leading separator stays; fnWriteNormalFile trims that
            // separator before joining the root again.
            return strCopy.Replace(strRoot, string.Empty);
        }

        // A new workspace FileDoc (folder when the path ends with "\"); a file gets hash, size and an add transaction.
        private FileDoc fnNewCollabDoc(string strFullPath, string strGroupId, string strIdentity, string strPhysical, string strComment)
        {
            bool bFolder = strFullPath.EndsWith("\\");
            // For a file, the disk file must already exist, since its size and hash are read from
            // it.
            long nSize = bFolder ? 0 : new FileInfo(strPhysical).Length;
            var lstTrans = new List<TransactionDoc>();
            // Folders get no transaction, and a file starts with a single add transaction at
            // version 1.
            if (!bFolder)
                lstTrans.Add(new TransactionDoc { Action = CollabConstants.ACTION_ADD, Time = DateTime.UtcNow, Version = 1, Comment = strComment, ActionBy = strIdentity, Size = nSize, FileCopyPath = "" });
            return new FileDoc
            {
                Id = ObjectId.GenerateNewId().ToString(), FullPath = strFullPath, GroupId = strGroupId, Owner = strIdentity, FileType = CollabConstants.FILE_TYPE_COLLAB,
                CurrentStatus = CollabConstants.FILE_STATUS_CHECKIN, CurrentVersion = 1, CreatedOn = DateTime.UtcNow, ModifiedOn = DateTime.UtcNow,
                Hash = bFolder ? null : fnGetHash(strPhysical), Size = nSize, FileKey = CollabConstants.CreateShortUniqueString(), CheckOuts = new List<ChecOutDoc>(), Transactions = lstTrans
            };
        }

        private static void fnAudit(IMongoDatabase db, MongoClientSettings setting, string strAction, string strNew, string strOld, string strIdentity)
        {
            // The caller's client settings are passed on, so the audit goes to the same database
            // as the change.
            AuditContext.fnAddAuditEntryV2(new AuditDoc { Action = strAction, ActionOn = DateTime.UtcNow, NewDataJson = strNew, OldDataJson = strOld, ActionBy = strIdentity }, db.DatabaseNamespace.DatabaseName, setting);
        }

        // The reply as the other handlers give it; a failure is logged with the handler's name.
        private string fnReturn(ReturnObject objReturn, [CallerMemberName] string strMethod = "")
        {
            // CallerMemberName fills in the handler that called, so the log names that handler
            // rather than fnReturn; successful replies are not logged.
            if (!objReturn.Status)
                KHelper.fnCaptureInfoToLogs(GetType().FullName + Environment.NewLine + strMethod + Environment.NewLine + "Error : " + objReturn.Message, false);
            return JsonConvert.SerializeObject(objReturn);
        }
        #endregion
    }
}
