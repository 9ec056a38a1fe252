/*
 * Applies an update to a stored file. A JSON parameter string is parsed, the caller's write access
 * and the file's status are checked, and new content goes to disk. The content either comes from
 * base64, compressed packets staged in the PacketStore collection or is copied from a source path
 * given in the parameters. After writing, it may trim and add history copies, pushes a versioned
 * transaction with hash and size onto the file's MongoDB document, and records audit entries. The
 * database is chosen from the identity type and domain. Each outcome, including thrown exceptions,
 * becomes a ReturnObject serialized to JSON.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.UI;
using KHelperFunctions;
using MongoDB.Bson;
using Newtonsoft.Json;
using System.Linq;
using System.Security.Cryptography;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
#pragma warning disable 612


namespace CollabService
{
    public partial class FileContext
    {
          /// <summary>
          /// Reads strParameters twice: once as a dynamic object for the optional fields, and once
          /// as a PacketDoc that supplies FileId, Identity, SequenceNumber, TotalPackets, Data,
          /// Comment and MemberRights. When setting is null, it is built from the chosen database
          /// name. The same settings object then goes to adjustFolderChangeTime and to every audit
          /// write, so one connection configuration serves the whole call.
          /// </summary>
          private string fnUpdateCollabFile(string strParameters, MongoClientSettings setting = null)
        {
            // Every branch below assigns this before the final serialization, and the outer catch
            // assigns it for any exception, so the method always returns a JSON ReturnObject and
            // never throws.
            ReturnObject objReturnObject;
            try
            {
                // Holds the message returned to the caller when the access or in-use checks fail;
                // blnValidation records whether either check failed.
                var strInvalidParameter = "";
                var blnValidation = true;

                // Parsing into a dynamic object lets missing optional properties be read as null.
                // DomainId, IdentityType and SequenceNumber are cast outside any inner try, so a
                // missing or non-numeric IdentityType or SequenceNumber throws here and ends in
                // the outer catch with the generic collab-file failure.
                dynamic objParameters = JsonConvert.DeserializeObject(strParameters);
                var strServer = (string) objParameters.DomainId;
                int identityType = (int) objParameters.IdentityType;
                var strIdentity = (string) objParameters.Identity;
                var nSequenceNumber = (int) objParameters.SequenceNumber;
                // An empty SourcePath selects the packet-assembly branch further down; a non-empty
                // one selects the direct copy from that path.
                var strTempFilePath = "";
                // The string and bool pair for AutoSave is only consulted in the source-path
                // branch, where true skips versioning and history entirely.
                var blnAutoSave = "false";
                var blnAutoSave1 = false;
                // -1 means VersionCount was absent: history copies are still made but none are
                // trimmed. 0 turns history copies off, and a positive value keeps roughly that
                // many versions on disk.
                int fileVersionCount = -1;
                // -1 stays when Type is missing; it is still written to the file document's Type
                // field and, being neither 0 nor 1, never triggers the explicit-content audit.
                int fileType = -1;
                string tag = "";
                string iasCore = "";
                var attachRest = false;
                // Server type 1 is the default. Type 3 skips the non-owner in-use check and leaves
                // the file with status 3 after the update instead of 1.
                var nServerType = 1;
                try
                {
                    // Any conversion failure is swallowed and the default of 1 is kept.
                    if (objParameters.strServerType != null)
                        nServerType = (int) objParameters.strServerType;
                }
                catch (Exception)
                {
                    ;
                }
               
                // inFileEdit only matters for .pdf files. Together with the extension, it decides
                // whether the packet branch and the non-autosave copy branch leave the file at
                // status 3.
                string isAutoSave = "false";
                var blnIsAutoSave1 = false;
                if (objParameters.inFileEdit != null){
                    // Convert.ToBoolean accepts only "true" or "false" in any letter case. Any
                    // other text throws, is ignored, and leaves the flag false.
                    isAutoSave = (string) objParameters.inFileEdit;
                    try
                    {
                        blnIsAutoSave1 = Convert.ToBoolean(isAutoSave);
                    }
                    catch (Exception)
                    {
                        ;
                    }

                }

                // AutoSave uses the same string-to-bool conversion; an unparsable value leaves
                // blnAutoSave1 false.
                if (objParameters.AutoSave != null)
                {
                    blnAutoSave = (string)objParameters.AutoSave;

                    try
                    {
                        blnAutoSave1 = Convert.ToBoolean(blnAutoSave);
                    }
                    catch (Exception exp) { }
                }


                // A missing SourcePath casts to null, which string.IsNullOrEmpty later treats the
                // same as an empty string.
                try
                {
                    strTempFilePath = (string) objParameters.SourcePath;
                }
                catch (Exception)
                {
                    ;
                }

                try
                {
                    // VersionCount must be numeric; otherwise the -1 default remains.
                    fileVersionCount = (int) objParameters.VersionCount;
                }
                catch (Exception)
                {

                }

                try
                {
                    
                    // Type is copied onto the file document on every successful update; the values
                    // 0 and 1 also cause a second audit entry.
                    fileType = (int) objParameters.Type;
                }
                catch
                {

                }
                try
                {

                    // A missing Tag casts to null rather than keeping the empty default, and that
                    // value is written to the document's Tag field.
                    tag = (string)objParameters.Tag;
                }
                catch
                {

                }
                try
                {

                    // IAScore is read the same way as Tag and written to the document's IAScore
                    // field.
                    iasCore = (string)objParameters.IAScore;
                }
                catch
                {

                }
                // Classification is applied only in the non-autosave source-path update, and only
                // when it is non-empty; otherwise the stored classification is left untouched.
                var classification = "";
                try
                {

                    classification = (string)objParameters.Classification;
                }
                catch
                {

                }
                try
                {

                    // When this comparison holds, the audit entry for a successful update is
                    // recorded as "update_file_from_api" instead of "update_file". Any exception
                    // from the comparison leaves the flag false.
                    if (objParameters.from_rest_api == "1")
                    {
                        attachRest = true;
                    }
                    
                }
                catch
                {

                }



                // The settings lookup runs before the empty-domain check, so an empty DomainId is
                // first passed to fnIsSettingAvailable. Only if settings exist does the "Received
                // empty domain name" branch become reachable.
                if (SettingContext.fnIsSettingAvailable(strServer,identityType))
                {
                    if (!string.IsNullOrEmpty(strServer))
                    {
                        // The second parse binds the same JSON to the PacketDoc shape. Only this
                        // object's FileId, Identity and SequenceNumber drive the packet logic; the
                        // dynamic SequenceNumber read earlier does not.
                        PacketDoc objPacketDoc = JsonConvert.DeserializeObject<PacketDoc>(strParameters);
                        if (objPacketDoc != null)
                        {
                            var dbString = string.Empty;


                            // Identity type 1 uses the shared "individual_users_db" database. Type
                            // 0 uses the domain with dots replaced, e.g. "example.com" becomes
                            // "example_com". Any other value leaves dbString empty.
                            if(identityType == 1)
                                dbString = "individual_users_db";
                            else if (identityType == 0)
                                dbString = strServer.Replace('.', '_');

                                // Settings come from the database name only when the caller
                                // supplied none.
                                if (setting == null)
                            {
                                setting = CollabConstants.fnGetClientSettings(dbString);
                            }
                            

                            // A new MongoClient is built on every call from the resolved settings.
                            var objDatabase = new MongoClient(setting).GetDatabase(dbString);

                            var filesCollection = objDatabase.GetCollection<FileDoc>("Files");
                            // First throws when no file has this id, and likewise for the group
                            // below. Either case ends in the outer catch with the generic
                            // collab-file failure.
                            var objFile = filesCollection.AsQueryable().Where(@file => @file.Id == objPacketDoc.FileId)
                                .First();
                            var objGroup = (objDatabase.GetCollection<GroupDoc>("Groups").AsQueryable()
                                .Where(grp => grp.Id == objFile.GroupId).First());


                            blnValidation = true;
                            // The group owner, matched case-insensitively, bypasses both the
                            // write-right and in-use checks. Every other identity must appear in
                            // MemberRights; if it does not, First throws and the outer catch
                            // handles it.
                            if (!strIdentity.Equals(objGroup.Owner, StringComparison.OrdinalIgnoreCase))
                            {
                                var objMemberRight = objGroup.MemberRights.AsQueryable()
                                    .Where(member => @member.Identity.ToLower() == strIdentity.ToLower()).First();
                                // A member entry without HasWrite fails validation, and the in-use
                                // check below is then skipped.
                                if (!objMemberRight.HasWrite)
                                {
                                    blnValidation = false;
                                    strInvalidParameter = strIdentity + " does not have write access to the file.";
                                }

                                if (blnValidation)
                                {
                                    // The in-use check applies unless the server type is 3 or the
                                    // stored path ends in exactly ".pdf", which is a
                                    // case-sensitive comparison. In all other cases the file must
                                    // be at status 1. Successful updates normally set status 1
                                    // again, which is what lets the next non-owner update pass.
                                    if(nServerType!=3 && Path.GetExtension(objFile.FullPath) != ".pdf")
                                    {
                                        if (objFile.CurrentStatus != 1)
                                        {
                                            blnValidation = false;
                                            strInvalidParameter =
                                                "File is in use,can not be update right now, please try again later.";
                                        }
                                    }
                                    
                                }
                            }


                            if (blnValidation)
                            {
                                // With no source path, content arrives as a series of packets that
                                // are staged in PacketStore until all of them are present.
                                if (string.IsNullOrEmpty(strTempFilePath))
                                {
                                    var packetsCollection = objDatabase.GetCollection<PacketDoc>("PacketStore");
                                    // The flag starts true, so a file with no staged packets
                                    // accepts any sender.
                                    var blnFirstPacket = true;
                                    var blnAlreadyExists = packetsCollection.AsQueryable()
                                                               .Where(packet => packet.FileId == objPacketDoc.FileId)
                                                               .Count() > 0;
                                    // Once packets exist for the file, the flag stays true only if
                                    // at least one of them came from the same identity. Packets
                                    // from another identity mean that identity holds the file, and
                                    // the File_is_locked branch below is taken.
                                    if (blnAlreadyExists)
                                        blnFirstPacket = packetsCollection.AsQueryable()
                                                             .Where(packet => packet.FileId == objPacketDoc.FileId &&
                                                                              packet.Identity ==
                                                                              objPacketDoc.Identity).Count() > 0;
                                  
                                    if (blnFirstPacket)
                                    {
                                        // Duplicate detection is by FileId and SequenceNumber
                                        // across all identities. A repeated sequence number is
                                        // answered with success and Packet_already_exists, and
                                        // nothing is inserted.
                                        var nPacketsCount = packetsCollection.AsQueryable()
                                            .Where(packet => packet.FileId == objPacketDoc.FileId &&
                                                             packet.SequenceNumber == objPacketDoc.SequenceNumber)
                                            .Count();
                                        if (nPacketsCount == 0)
                                        {
                                            packetsCollection.InsertOne(objPacketDoc);
                                        
                                            // After each insert, all staged packets for the file
                                            // are reloaded in SequenceNumber order. Assembly
                                            // starts only when their count equals TotalPackets of
                                            // the packet just received. For example, with
                                            // TotalPackets 3, the second insert finds 2 and
                                            // returns plain success; the third finds 3 and writes
                                            // the file.
                                            var listPackets = packetsCollection.AsQueryable()
                                                .Where(packet => packet.FileId == objPacketDoc.FileId)
                                                .OrderBy(packet => packet.SequenceNumber).ToList();
                                            if (listPackets.Count == objPacketDoc.TotalPackets)
                                            {
                                                // The file document is read again here; its
                                                // CurrentVersion and Transactions drive versioning
                                                // and history, and its JSON becomes OldDataJson in
                                                // the audit.
                                                var filesColl = objDatabase.GetCollection<FileDoc>("Files");
                                                var objCurrentFile = filesColl.AsQueryable()
                                                    .Where(@file => @file.Id == objPacketDoc.FileId).First();
                                                // The root folder is resolved from the database
                                                // name, so both layouts below are built under that
                                                // root.
                                                var root = CollabConstants.fnGetRootFolderPathFor(objDatabase.DatabaseNamespace.DatabaseName);
                                                var strgrp = objGroup.Name;
                                                // Drops the first character of FullPath before
                                                // mapping it to a disk path, e.g. "/docs/a.txt"
                                                // becomes "docs/a.txt". An empty FullPath makes
                                                // Substring throw into the outer catch.
                                                var path = fnDiskPath(objCurrentFile.FullPath.Substring(1, objCurrentFile.FullPath.Length - 1));
                                                string filepath;
                                                // A group with exactly this fixed name stores its
                                                // files under the domain's IndividualFiles folder;
                                                // every other group stores them under Collaboration
                                                // plus the group's physical folder.
                                                if(strgrp == "084c762f9bd04bc68ce56b2d344d2a99")
                                                    filepath = Path.Combine(root,strServer,"IndividualFiles", path);
                                                else
                                                    filepath = Path.Combine(
                                                        root,
                                                        strServer,
                                                        "Collaboration",
                                                        CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(objGroup),path);
                                                // Failure to create the parent folder is ignored;
                                                // the File.Exists check that follows then reports
                                                // the missing file.
                                                try
                                                {
                                                    Directory.CreateDirectory(
                                                        Path
                                                            .GetDirectoryName(filepath));
                                                }
                                                catch (Exception exp)
                                                {
                                                }

                                                // Only files that already exist on disk are updated;
                                                // a missing file produces
                                                // File_does_not_exist_at_specified_path instead of
                                                // creating one.
                                                if (File.Exists(filepath))
                                                {
                                                    // Opening with Truncate empties the file so the
                                                    // packets can be appended from the start.
                                                    using (FileStream fs = new FileStream(filepath, FileMode.Truncate))
                                                    {
                                                        fs.SetLength(0);
                                                    }

                                                    // Each packet is base64-decoded, decompressed with
                                                    // fnDecompress and appended in SequenceNumber order,
                                                    // opening a new append stream per packet. An
                                                    // exception here skips the PacketStore cleanup, so
                                                    // the staged packets remain.
                                                    foreach (PacketDoc objPacket in listPackets)
                                                    {
                                                        byte[] bData = Convert.FromBase64String(objPacket.Data);
                                                        byte[] bOriginalData = CollabConstants.fnDecompress(bData);
                                                        using (FileStream fs = new FileStream(filepath,
                                                            FileMode.Append))
                                                        {
                                                            fs.Write(bOriginalData, 0, bOriginalData.Length);
                                                        }
                                                    }

                                                    var fileCopyForHistory = "";


                                                    // A VersionCount of 0 records no history copy, so
                                                    // the transaction's FileCopyPath stays an empty
                                                    // string.
                                                    if (fileVersionCount != 0)
                                                    {
                                                        if (fileVersionCount > 0)
                                                        {
                                                            //  clean history 
                                                            var cutOffVersion = (objCurrentFile.CurrentVersion + 1) -
                                                                                fileVersionCount;
                                                            if (cutOffVersion > 0)
                                                            {
                                                                // Only the disk copies are removed; the transaction
                                                                // entries themselves remain in the document, since
                                                                // the update below only pushes.
                                                                var versionsToDelete = objCurrentFile.Transactions
                                                                    .FindAll(x => x.Version <= cutOffVersion);
                                                                if (versionsToDelete != null &&
                                                                    versionsToDelete.Count > 0)
                                                                {
                                                                    for (int versionToDeleteIndex = 0;
                                                                        versionToDeleteIndex < versionsToDelete.Count;
                                                                        versionToDeleteIndex++)
                                                                    {
                                                                        var versionToDelete =
                                                                            versionsToDelete[versionToDeleteIndex];
                                                                        // Only transactions with Action 1 or 2 have their
                                                                        // copies deleted, and this update records its own
                                                                        // transaction as Action 2.
                                                                        if (versionToDelete != null &&
                                                                            (versionToDelete.Action == 2 ||
                                                                             versionToDelete.Action == 1))
                                                                        {
                                                                            var filePathToDelete = "";
                                                                            // Stored FileCopyPath values are relative to root.
                                                                            // Leading separators are trimmed so that
                                                                            // Path.Combine does not treat the path as rooted and
                                                                            // discard root.
                                                                            filePathToDelete = Path.Combine(root,
                                                                                fnDiskPath(versionToDelete.FileCopyPath.TrimStart('\\', '/')));
                                                                            if (!string.IsNullOrEmpty(filePathToDelete))
                                                                            {
                                                                                if (File.Exists(filePathToDelete))
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        // A copy that cannot be deleted is skipped silently,
                                                                                        // and the loop moves on to the next one.
                                                                                        File.Delete(filePathToDelete);
                                                                                    }
                                                                                    catch (Exception exp)
                                                                                    {
                                                                                        ;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // Each history copy is a snapshot of the newly
                                                        // written file, stored under root/domain/History
                                                        // with a fresh GUID as its file name.
                                                        fileCopyForHistory =
                                                            Path.Combine(root, strServer, "History");
                                                        try
                                                        {
                                                            Directory.CreateDirectory(fileCopyForHistory);
                                                            fileCopyForHistory =
                                                                Path.Combine(fileCopyForHistory,
                                                                    Guid.NewGuid().ToString());
                                                            // Copy failures are swallowed; the value
                                                            // fileCopyForHistory holds at that moment is still
                                                            // stored in the transaction.
                                                            File.Copy(filepath, fileCopyForHistory);
                                                        }
                                                        catch (Exception exp)
                                                        {
                                                            ;
                                                        }
                                                    }

                                                    // The new version is always one more than the
                                                    // version read just before the write.
                                                    var nVersion = objCurrentFile.CurrentVersion + 1;


                                                    // Hash and size are taken from the file now on disk,
                                                    // after all packets have been written.
                                                    var strHash = fnGetHash(filepath);
                                                    var nSize = new FileInfo(filepath).Length;
                                                    var strComment = "";
                                                    // The transaction comment is the first non-empty
                                                    // Comment found in sequence order, or an empty
                                                    // string if none is set.
                                                    foreach (var packet in listPackets)
                                                    {
                                                        if (!string.IsNullOrEmpty(packet.Comment))
                                                        {
                                                            strComment = packet.Comment;
                                                            break;
                                                        }
                                                    }

                                                    // MemberRights is replaced on every packet update.
                                                    // For the fixed-name group it takes the MemberRights
                                                    // of the first packet that carries them; if no
                                                    // packet does, First throws, is caught, and the
                                                    // field is set to null. Every other group gets null.
                                                    MemberRightDoc[] newPermission = null;
                                                    if (strgrp == "084c762f9bd04bc68ce56b2d344d2a99")
                                                    {
                                                        try
                                                        {
                                                            newPermission = listPackets.Where(packet =>
                                                                    packet.MemberRights != null)
                                                                .Select(packet => packet.MemberRights).First();
                                                        }
                                                        catch
                                                        {

                                                        }
                                                    }
                                                    // A new FileKey is generated on each versioned
                                                    // update.
                                                    var fileKey = CollabConstants.CreateShortUniqueString();
                                                    var updateDefinitionBuilder = new UpdateDefinitionBuilder<FileDoc>();
                                                    int nFileStatus = 1;
                                                    var extension = Path.GetExtension(filepath);
                                                    // Status 3 is set for server type 3, or for a .pdf
                                                    // sent with inFileEdit true; every other case resets
                                                    // the file to status 1.
                                                    if (nServerType == 3 || (extension == ".pdf" && blnIsAutoSave1))
                                                    {
                                                        nFileStatus = 3;
                                                    }
                                                    // A single UpdateOne sets status, version, time,
                                                    // hash, size, key and rights, pushes an Action 2
                                                    // transaction, and overwrites Type, Tag and IAScore
                                                    // with the parsed values, including their defaults.
                                                    // The history path is stored with root removed, so
                                                    // it can later be recombined with root during
                                                    // cleanup.
                                                    var updateDefinition = updateDefinitionBuilder
                                                        .Set(@file => @file.CurrentStatus, nFileStatus)
                                                        .Set<FileDoc, int>(@file => @file.CurrentVersion, nVersion)
                                                        .Set<FileDoc, DateTime>(@file => @file.ModifiedOn, DateTime.UtcNow)
                                                        .Set<FileDoc, string>(@file => @file.Hash, strHash)
                                                        .Set<FileDoc, long>(@file => @file.Size, nSize)
                                                        .Set<FileDoc, string>(@file => @file.FileKey, fileKey)
                                                        .Set<FileDoc, MemberRightDoc[]>(@file => @file.MemberRights,
                                                            newPermission)
                                                        .Push<FileDoc, TransactionDoc>(@file => @file.Transactions,
                                                            new TransactionDoc
                                                            {
                                                                Action = 2,
                                                                Time = DateTime.UtcNow,
                                                                Version = nVersion,
                                                                Comment = strComment,
                                                                ActionBy = objPacketDoc.Identity,
                                                                Size = nSize,
                                                                FileCopyPath = fileCopyForHistory.Replace(root,
                                                                    string.Empty)
                                                            })
                                                        .Set<FileDoc, int>(@file => @file.Type, fileType)
                                                        .Set<FileDoc, string>(@file => @file.Tag, tag)
                                                        .Set<FileDoc, string>(@file => @file.IAScore, iasCore);


                                                    // Success is judged by IsAcknowledged, not by how
                                                    // many documents matched.
                                                    var result = filesColl.UpdateOne(@file => @file.Id == objPacketDoc.FileId,
                                                        updateDefinition);
                                                    if (result.IsAcknowledged)
                                                    {
                                                        // The document is re-read after the update so the
                                                        // caller receives the stored state.
                                                        var objFileDocUpdated = filesColl.AsQueryable()
                                                            .Where(@file => @file.Id == objPacketDoc.FileId).First();

                                                        objReturnObject = new ReturnObject(true, null, objFileDocUpdated);
                                                        // Only after a successful write are the group's
                                                        // last-activity date and the folder change times
                                                        // updated.
                                                        fnUpdateLastActivityDate(strServer, objFileDocUpdated.GroupId);
                                                        adjustFolderChangeTime(objFileDocUpdated, strServer,
                                                            identityType, true, setting);
                                                        // The audit entry keeps the pre-update document as
                                                        // old data and the re-read one as new data; the API
                                                        // flag only swaps the action name.
                                                        AuditDoc auditEntry = new AuditDoc
                                                        {
                                                            Action = "update_file",
                                                            ActionOn = DateTime.UtcNow,
                                                            NewDataJson = objFileDocUpdated.ToJson(),
                                                            OldDataJson = objCurrentFile.ToJson(),
                                                            ActionBy = objPacketDoc.Identity
                                                        };
                                                        
                                                        if (attachRest)
                                                        {
                                                             auditEntry = new AuditDoc
                                                            {
                                                                Action = "update_file_from_api",
                                                                ActionOn = DateTime.UtcNow,
                                                                NewDataJson = objFileDocUpdated.ToJson(),
                                                                OldDataJson = objCurrentFile.ToJson(),
                                                                ActionBy = objPacketDoc.Identity
                                                            };
                                                        }
                                                        
                                                        
                                                        AuditContext.fnAddAuditEntryV2(auditEntry, objDatabase.DatabaseNamespace.DatabaseName, setting);


                                                        try
                                                        {

                                                            // Incoming Type 0 or 1 adds a second audit entry
                                                            // named "explicit_content_detected" after the normal
                                                            // one.
                                                            if (fileType == 0 || fileType == 1)
                                                            {
                                                                var jsonString = objFileDocUpdated.ToJson();
                                                                try
                                                                {
                                                                    BsonDocument doc = null;


                                                                    // Builds a JSON copy with an Abs_path field made of
                                                                    // the group name, a backslash and FullPath. A parse
                                                                    // failure is ignored.
                                                                    if (BsonDocument.TryParse(objFileDocUpdated.ToJson(), out doc))
                                                                    {
                                                                        doc["Abs_path"] = objGroup.Name + "\\" + objFileDocUpdated.FullPath;
                                                                        jsonString = doc.ToJson();
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    ;
                                                                }


                                                                auditEntry = new AuditDoc
                                                                {
                                                                    Action = "explicit_content_detected",
                                                                    ActionOn = DateTime.UtcNow,
                                                                    NewDataJson = objFileDocUpdated.ToJson(),
                                                                    OldDataJson =objCurrentFile.ToJson(),
                                                                    ActionBy = objPacketDoc.Identity
                                                                };

                                                                AuditContext.fnAddAuditEntryV2(auditEntry, objDatabase.DatabaseNamespace.DatabaseName, setting);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Failures in this extra auditing are logged and do
                                                            // not change the success result already set.
                                                            KHelper.fnCaptureInfoToLogs("Exception caught in ," + MethodBase.GetCurrentMethod().ToString() + " ex: " + ex.Message, false, "");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Reaching this point means the disk file has
                                                        // changed but the document has not; the caller gets
                                                        // Failed_to_update_file and the mismatch is logged.
                                                        objReturnObject = new ReturnObject(false,
                                                            LocalString.DllLocalization.Failed_to_update_file, null);
                                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                                     System.Environment
                                                                                                         .NewLine +
                                                                                                     MethodBase
                                                                                                         .GetCurrentMethod()
                                                                                                         .ToString() +
                                                                                                     System.Environment
                                                                                                         .NewLine +
                                                                                                     "Error : Changed the file physically but failed to update the info");
                                                    }
                                                }
                                                else
                                                {
                                                    objReturnObject = new ReturnObject(false,
                                                        LocalString.DllLocalization
                                                            .File_does_not_exist_at_specified_path, null);
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                                 System.Environment
                                                                                                     .NewLine +
                                                                                                 MethodBase
                                                                                                     .GetCurrentMethod()
                                                                                                     .ToString() +
                                                                                                 System.Environment.NewLine +
                                                                                                 "Error : File does not exist at the specified path, Path: " +
                                                                                                 filepath);
                                                }

                                                // The staged packets are cleared once assembly has
                                                // been attempted, whether the file was missing or
                                                // the document update failed, so the next upload
                                                // starts from an empty store.
                                                packetsCollection.DeleteMany(packet =>
                                                    packet.FileId == objPacketDoc.FileId);
                                            }

                                            else
                                            {
                                                // Packets are still missing, so the result is
                                                // success with no payload and the caller keeps
                                                // sending.
                                                objReturnObject = new ReturnObject(true, null, null);
                                            }
                                        }
                                        else
                                        {
                                            // The duplicate is reported as success, so a resent
                                            // packet is not treated as an error.
                                            objReturnObject = new ReturnObject(true,
                                                LocalString.DllLocalization.Packet_already_exists, null);
                                        }
                                    }
                                    else
                                    {
                                        // The identity returned is the sender of the first staged
                                        // packet found for the file; the caller gets
                                        // File_is_locked with that identity as the payload.
                                        var strIdentityAlreadyEditing = packetsCollection.AsQueryable()
                                            .Where(packet => packet.FileId == objPacketDoc.FileId).First().Identity;

                                        objReturnObject = new ReturnObject(false,
                                            LocalString.DllLocalization.File_is_locked, strIdentityAlreadyEditing);
                                    }
                                }
                                else
                                {
                                    // The source-path branch resolves the target path exactly as
                                    // the packet branch does, using the same fixed group name
                                    // rule.
                                    var filesColl = objDatabase.GetCollection<FileDoc>("Files");
                                    var objCurrentFile = filesColl.AsQueryable()
                                        .Where(@file => @file.Id == objPacketDoc.FileId).First();
                                    var root = CollabConstants.fnGetRootFolderPathFor(objDatabase.DatabaseNamespace.DatabaseName);
                                    var strgrp = objGroup.Name;
                                    var path = fnDiskPath(objCurrentFile.FullPath.Substring(1, objCurrentFile.FullPath.Length - 1));
                                    string filepath;
                                    if (strgrp == "084c762f9bd04bc68ce56b2d344d2a99")
                                        filepath = Path.Combine(root,strServer,"IndividualFiles", path);
                                    else
                                        filepath = Path.Combine(
                                            root,
                                            strServer,
                                            "Collaboration",
                                            CollaborationDataManager.CollabService.Common.fnGetPhysicalFolderPath(objGroup), path);
                                    try
                                    {
                                        Directory.CreateDirectory(
                                            Path.GetDirectoryName(filepath));
                                    }
                                    catch (Exception exp)
                                    {
                                    }

                                    if (File.Exists(filepath))
                                    {
                                        // The target is emptied before the copy. If the copy
                                        // fails, it stays empty while the document keeps its old
                                        // hash and size.
                                        using (FileStream fs = new FileStream(filepath, FileMode.Truncate))
                                        {
                                            fs.SetLength(0);
                                        }

                                        bool blnCopyStatus = true;
                                        try
                                        {
                                            // The copy overwrites the target with the file at
                                            // SourcePath, replacing the packet data used in the
                                            // other branch.
                                            File.Copy(strTempFilePath, filepath, true);
                                          }
                                        catch (Exception exp)
                                        {
                                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                         System.Environment.NewLine +
                                                                                         MethodBase.GetCurrentMethod()
                                                                                             .ToString() +
                                                                                         System.Environment.NewLine +
                                                                                         "Error : Failed to copy file " +
                                                                                         filepath +
                                                                                         ", Error : " + exp.Message);
                                            blnCopyStatus = false;
                                        }

                                        if (blnCopyStatus)
                                        {
                                            var fileCopyForHistory = "";


                                            // Autosaves neither trim nor add history copies;
                                            // otherwise the rules are the same as in the packet
                                            // branch: VersionCount 0 means no copy, and a positive
                                            // value trims by cut-off.
                                            if (fileVersionCount != 0 && !blnAutoSave1)
                                            {
                                                if (fileVersionCount > 0)
                                                {
                                                    //  clean history 
                                                    var cutOffVersion = (objCurrentFile.CurrentVersion + 1) -
                                                                        fileVersionCount;
                                                    if (cutOffVersion > 0)
                                                    {
                                                        var versionsToDelete = objCurrentFile.Transactions
                                                            .FindAll(x => x.Version <= cutOffVersion);
                                                        if (versionsToDelete != null && versionsToDelete.Count > 0)
                                                        {
                                                            for (int versionToDeleteIndex = 0;
                                                                versionToDeleteIndex < versionsToDelete.Count;
                                                                versionToDeleteIndex++)
                                                            {
                                                                var versionToDelete =
                                                                    versionsToDelete[versionToDeleteIndex];
                                                                if (versionToDelete != null &&
                                                                    (versionToDelete.Action == 2 ||
                                                                     versionToDelete.Action == 1))
                                                                {
                                                                    var filePathToDelete = "";
                                                                    filePathToDelete = Path.Combine(root,
                                                                        fnDiskPath(versionToDelete.FileCopyPath.TrimStart('\\', '/')));
                                                                    if (!string.IsNullOrEmpty(filePathToDelete))
                                                                    {
                                                                        if (File.Exists(filePathToDelete))
                                                                        {
                                                                            try
                                                                            {
                                                                                File.Delete(filePathToDelete);
                                                                            }
                                                                            catch (Exception exp)
                                                                            {
                                                                                ;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // The history snapshot is taken from the target
                                                // after the copy, so it matches the new content.
                                                fileCopyForHistory = Path.Combine(root, strServer, "History");
                                                try
                                                {
                                                    Directory.CreateDirectory(fileCopyForHistory);
                                                    fileCopyForHistory =
                                                        Path.Combine(fileCopyForHistory,
                                                            Guid.NewGuid().ToString());
                                                    File.Copy(filepath, fileCopyForHistory);
                                                }
                                                catch (Exception exp)
                                                {
                                                    ;
                                                }
                                            }

                                            // Only non-autosave copies create a new version,
                                            // FileKey and transaction; an autosave only refreshes
                                            // status, time, hash and size.
                                            if (!blnAutoSave1)
                                            {
                                            
                                                var nVersion = objCurrentFile.CurrentVersion + 1;
                                                var strHash = fnGetHash(filepath);
                                                var nSize = new FileInfo(filepath).Length;
                                                var fileKey = CollabConstants.CreateShortUniqueString();
                                                var comment = "";
                                                // The suffix depends on the Type stored before this
                                                // update, not on the incoming Type. For example,
                                                // Comment "edit" with a stored Type 0 is recorded as
                                                // "edit|BLOCK", and with Type 1 as "edit|WARN".
                                                if (objCurrentFile.Type == 0)
                                                {
                                                    comment = "|BLOCK";
                                                }

                                                 
                                                if (objCurrentFile.Type == 1)
                                                {
                                                    comment = "|WARN";
                                                }
                                                int nFileStatus = 1;
                                                var extension = Path.GetExtension(filepath);
                                                // The status rule is the same as in the packet
                                                // branch: 3 for server type 3 or a .pdf with
                                                // inFileEdit true, otherwise 1.
                                                if (nServerType == 3 || (extension == ".pdf" && blnIsAutoSave1))
                                                {
                                                    nFileStatus = 3;
                                                }
                                                var updateDefinitionBuilder = new UpdateDefinitionBuilder<FileDoc>();



                                                // Unlike the packet branch, MemberRights is always
                                                // cleared here, and the comment comes from the
                                                // request's own Comment plus the suffix.
                                                var updateDefinition = updateDefinitionBuilder
                                                    .Set(@file => @file.CurrentStatus, nFileStatus)
                                                    .Set<FileDoc, int>(@file => @file.CurrentVersion, nVersion)
                                                    .Set<FileDoc, DateTime>(@file => @file.ModifiedOn, DateTime.UtcNow)
                                                    .Set<FileDoc, string>(@file => @file.Hash, strHash)
                                                    .Set<FileDoc, long>(@file => @file.Size, nSize)
                                                    .Set<FileDoc, string>(@file => @file.FileKey, fileKey)
                                                    .Set<FileDoc, MemberRightDoc[]>(@file => @file.MemberRights, null)
                                                    .Push<FileDoc, TransactionDoc>(@file => @file.Transactions,
                                                        new TransactionDoc
                                                        {
                                                            Action = 2,
                                                            Time = DateTime.UtcNow,
                                                            Version = nVersion,
                                                            Comment = objPacketDoc.Comment + comment,
                                                            ActionBy = objPacketDoc.Identity,
                                                            Size = nSize,
                                                            FileCopyPath = fileCopyForHistory.Replace(root,
                                                                string.Empty)
                                                        })
                                                    .Set<FileDoc, int>(@file => @file.Type, fileType)
                                                    .Set<FileDoc, string>(@file => @file.Tag, tag)
                                                    .Set<FileDoc, string>(@file => @file.IAScore, iasCore);
                                                // A non-empty Classification replaces the whole
                                                // definition with one that also sets Classification;
                                                // every other field and the pushed transaction are
                                                // the same.
                                                if(!string.IsNullOrEmpty(classification))
                                                updateDefinition = updateDefinitionBuilder
                                                      .Set(@file => @file.CurrentStatus, nFileStatus)
                                                      .Set<FileDoc, int>(@file => @file.CurrentVersion, nVersion)
                                                      .Set<FileDoc, DateTime>(@file => @file.ModifiedOn, DateTime.UtcNow)
                                                      .Set<FileDoc, string>(@file => @file.Hash, strHash)
                                                      .Set<FileDoc, long>(@file => @file.Size, nSize)
                                                      .Set<FileDoc, string>(@file => @file.FileKey, fileKey)
                                                      .Set<FileDoc, MemberRightDoc[]>(@file => @file.MemberRights, null)
                                                      .Set<FileDoc, string>(@file => @file.Classification, classification)
                                                      .Push<FileDoc, TransactionDoc>(@file => @file.Transactions,
                                                          new TransactionDoc
                                                          {
                                                              Action = 2,
                                                              Time = DateTime.UtcNow,
                                                              Version = nVersion,
                                                              Comment = objPacketDoc.Comment + comment,
                                                              ActionBy = objPacketDoc.Identity,
                                                              Size = nSize,
                                                              FileCopyPath = fileCopyForHistory.Replace(root,
                                                                  string.Empty)
                                                          })
                                                      .Set<FileDoc, int>(@file => @file.Type, fileType)
                                                      .Set<FileDoc, string>(@file => @file.Tag, tag)
                                                      .Set<FileDoc, string>(@file => @file.IAScore, iasCore);

                                                // The update targets the document by FileId;
                                                // acknowledgement alone decides between success and
                                                // the failure branch below.
                                                var result = filesColl.UpdateOne(@file => @file.Id == objPacketDoc.FileId,
                                                    updateDefinition);
                                                if (result.IsAcknowledged)
                                                {
                                                    var objFileDocUpdated = filesColl.AsQueryable()
                                                        .Where(@file => @file.Id == objPacketDoc.FileId).First();

                                                    objReturnObject = new ReturnObject(true, null, objFileDocUpdated);
                                                    // Activity date and folder times are refreshed only
                                                    // after an acknowledged versioned update; the
                                                    // autosave path below skips both.
                                                    fnUpdateLastActivityDate(strServer, objFileDocUpdated.GroupId);
                                                    adjustFolderChangeTime(objFileDocUpdated, strServer,
                                                        identityType, true, setting);

                                                    // The audit entry uses the same rule as the packet
                                                    // branch: "update_file" by default, or the API name
                                                    // when from_rest_api matched.
                                                    AuditDoc auditEntry = new AuditDoc
                                                    {
                                                        Action = "update_file",
                                                        ActionOn = DateTime.UtcNow,
                                                        NewDataJson = objFileDocUpdated.ToJson(),
                                                        OldDataJson = objCurrentFile.ToJson(),
                                                        ActionBy = objPacketDoc.Identity
                                                    };
                                                    
                                                    if (attachRest)
                                                    {
                                                         auditEntry = new AuditDoc
                                                        {
                                                            Action = "update_file_from_api",
                                                            ActionOn = DateTime.UtcNow,
                                                            NewDataJson = objFileDocUpdated.ToJson(),
                                                            OldDataJson = objCurrentFile.ToJson(),
                                                            ActionBy = objPacketDoc.Identity
                                                        };
                                                    }
                                                    AuditContext.fnAddAuditEntryV2(auditEntry, objDatabase.DatabaseNamespace.DatabaseName, setting);


                                                    try
                                                    {

                                                        // The extra explicit-content audit entry is keyed on
                                                        // the incoming Type 0 or 1, while the comment suffix
                                                        // was keyed on the stored Type.
                                                        if (fileType == 0 || fileType == 1)
                                                        {
                                                            var jsonString = objFileDocUpdated.ToJson();
                                                            try
                                                            {
                                                                BsonDocument doc = null;

                                                                if (BsonDocument.TryParse(objFileDocUpdated.ToJson(), out doc))
                                                                {
                                                                    doc["Abs_path"] = objGroup.Name + "\\" + objFileDocUpdated.FullPath;
                                                                    jsonString = doc.ToJson();
                                                                }
                                                            }
                                                            catch(Exception ex)
                                                            {
                                                                ;
                                                            }


                                                            auditEntry = new AuditDoc
                                                            {
                                                                Action = "explicit_content_detected",
                                                                ActionOn = DateTime.UtcNow,
                                                                NewDataJson = objFileDocUpdated.ToJson(),
                                                                OldDataJson = objCurrentFile.ToJson(),
                                                                ActionBy = objPacketDoc.Identity
                                                            };

                                                            AuditContext.fnAddAuditEntryV2(auditEntry, objDatabase.DatabaseNamespace.DatabaseName, setting);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Errors here are logged only; the successful result
                                                        // already set is kept.
                                                        KHelper.fnCaptureInfoToLogs("Exception caught in ," + MethodBase.GetCurrentMethod().ToString() + " ex: " + ex.Message, false, "");
                                                    }
                                                }
                                                else
                                                {
                                                    // The file on disk has already been replaced, but
                                                    // the document still describes the previous content.
                                                    objReturnObject = new ReturnObject(false,
                                                        LocalString.DllLocalization.Failed_to_update_file, null);
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                                 System.Environment
                                                                                                     .NewLine +
                                                                                                 MethodBase
                                                                                                     .GetCurrentMethod()
                                                                                                     .ToString() +
                                                                                                 System.Environment
                                                                                                     .NewLine +
                                                                                                 "Error : Changed the file physically but failed to update the info");
                                                }
                                            }
                                            else
                                            {
                                                // The autosave update writes no transaction, leaves
                                                // CurrentVersion and FileKey unchanged, and adds no
                                                // audit or activity update.
                                                var strHash = fnGetHash(filepath);
                                                var nSize = new FileInfo(filepath).Length;

                                                int nFileStatus = 1;
                                                var extension = Path.GetExtension(filepath);
                                                // Autosaves set status 3 for every .pdf, without
                                                // needing inFileEdit, and for server type 3.
                                                if (nServerType == 3 || extension == ".pdf")
                                                {
                                                    nFileStatus = 3;
                                                }
                                                var updateDefinitionBuilder = new UpdateDefinitionBuilder<FileDoc>();

                                                var updateDefinition = updateDefinitionBuilder
                                                    .Set(@file => @file.CurrentStatus, nFileStatus)
                                                    .Set<FileDoc, DateTime>(@file => @file.ModifiedOn, DateTime.UtcNow)
                                                    .Set<FileDoc, string>(@file => @file.Hash, strHash)
                                                    .Set<FileDoc, long>(@file => @file.Size, nSize)
                                                    .Set<FileDoc, MemberRightDoc[]>(@file => @file.MemberRights,
                                                        null);

                                                var result = filesColl.UpdateOne(
                                                    @file => @file.Id == objPacketDoc.FileId, updateDefinition);
                                                if (result.IsAcknowledged)
                                                {
                                                    var objFileDocUpdated = filesColl.AsQueryable()
                                                        .Where(@file => @file.Id == objPacketDoc.FileId).First();

                                                    // The re-read document is returned so the caller
                                                    // sees the refreshed hash and size.
                                                    objReturnObject = new ReturnObject(true, null, objFileDocUpdated);
                                                }
                                                else
                                                {
                                                    objReturnObject = new ReturnObject(false,
                                                        LocalString.DllLocalization.Failed_to_update_file, null);
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                                 System.Environment
                                                                                                     .NewLine +
                                                                                                 MethodBase
                                                                                                     .GetCurrentMethod()
                                                                                                     .ToString() +
                                                                                                 System.Environment
                                                                                                     .NewLine +
                                                                                                 "Error : Changed the file physically but failed to update the info");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The copy error itself was logged with its message
                                            // above; this result only reports a generic failure.
                                            objReturnObject = new ReturnObject(false,
                                                LocalString.DllLocalization.Failed_to_update_file, null);
                                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                         System.Environment.NewLine +
                                                                                         MethodBase.GetCurrentMethod()
                                                                                             .ToString() +
                                                                                         System.Environment.NewLine +
                                                                                         "Error : Failed to copy the file.");
                                        }
                                    }
                                    else
                                    {
                                        // As in the packet branch, a target that does not already
                                        // exist is reported rather than created.
                                        objReturnObject = new ReturnObject(false,
                                            LocalString.DllLocalization.File_does_not_exist_at_specified_path,
                                            null);
                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                                     System.Environment.NewLine +
                                                                                     MethodBase
                                                                                         .GetCurrentMethod().ToString() +
                                                                                     System.Environment.NewLine +
                                                                                     "Error : File does not exist at the specified path, Path: " +
                                                                                     filepath);
                                    }
                                }
                            }
                            else
                            {
                                // The caller receives the specific access or in-use message
                                // collected during validation.
                                objReturnObject = new ReturnObject(false, strInvalidParameter, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName +
                                                                             System.Environment.NewLine +
                                                                             MethodBase.GetCurrentMethod().ToString() +
                                                                             System.Environment.NewLine +
                                                                             "Error: " + strInvalidParameter);
                            }
                        }
                        else
                        {
                            // Reached when the parameters parse as JSON but do not form a
                            // PacketDoc.
                            objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_file,
                                null);
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                         MethodBase.GetCurrentMethod().ToString() +
                                                                         System.Environment.NewLine +
                                                                         "Could not parse the parameters" +
                                                                         System.Environment.NewLine + strParameters);
                        }
                    }
                    else
                    {
                        // Reached only after settings were found for the empty domain value.
                        objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_file,
                            null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                     MethodBase.GetCurrentMethod().ToString() +
                                                                     System.Environment.NewLine +
                                                                     "Received empty domain name");
                    }
                }
                else
                {
                    // Settings must be available for the domain and identity type before any
                    // database access happens.
                    objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_file, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                 MethodBase.GetCurrentMethod().ToString() +
                                                                 System.Environment.NewLine +
                                                                 "Settings not available for this domain" + strServer);
                }
            }
            catch (Exception exp)
            {
                // Any exception lands here and yields the generic collab-file failure: a missing
                // file, group or membership, bad required parameters, or disk errors during
                // assembly.
                objReturnObject = new ReturnObject(false, LocalString.DllLocalization.Failed_to_update_collab_file,
                    null);
                KHelper.fnCaptureExceptionToLogs(this.GetType().FullName, "Application",
                    MethodBase.GetCurrentMethod().ToString(), exp, "", "");
            }

            // The ReturnObject is serialized to JSON so every branch returns the same shape of
            // string.
            string strResult = JsonConvert.SerializeObject(objReturnObject);
            return strResult;
        }

    }
}
