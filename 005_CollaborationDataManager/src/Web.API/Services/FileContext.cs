/*
 * Stores an uploaded file for a domain or an individual user and records it in MongoDB. It works
 * either by assembling base64 packets that arrive one per call, or by copying a file from a given
 * source path. The method reads its JSON parameters and picks a database from IdentityType and
 * DomainId. In packet mode it saves each packet to PacketStore until all TotalPackets are present,
 * then rebuilds the file on disk in sequence order and removes the packets. Both modes then may
 * keep a History copy, hash and size the file, mark the Files record as checked-in version 1 and
 * write audit entries. A local success flag threads through the steps, and when it ends false the
 * finally block deletes the Files record for the file id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CollaborationDataManager.CollabService;

namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Takes the raw JSON parameter string and optional Mongo settings. When setting is null it
        /// is built from the chosen database name, and that same instance is then passed to
        /// adjustFolderChangeTime, the audit writes and the cleanup. Exceptions from the main body
        /// are caught and turned into a failed ReturnObject, so callers receive a JSON result
        /// string rather than an exception.
        /// </summary>
        private string fnAddCollabFile(string strParameters, MongoClientSettings setting = null)
        {
            // Set by whichever branch finishes the work and serialized as the return value; the
            // success branches put the reloaded FileDoc in it.
            ReturnObject objReturn = null;
            // Starts true and is cleared by failing steps. If it is still false when the finally
            // block runs, that block deletes the Files record whose Id equals fileId.
            var blnIsSuccess = true;
            string strError = "";
            string domainId = "";
            int identityType = 0;
            string clientRootFolderPath = "";
            string addTag = "";
            string addIAScore = "";
            bool isAddFromAPI = false;
            // Stays -1 when VersionCount is missing or cannot be converted. Because the History
            // copy is skipped only for an explicit 0, the default of -1 still produces a History
            // copy.
            int versionCount = -1;
            // Written into the file record's Type in both modes. Only the values 0 and 1 trigger
            // the extra explicit_content_detected audit entry.
            int type = -1;
            // Remains empty until a packet has been inserted or the file record has been looked
            // up. The finally cleanup deletes by this value.
            string fileId = "";
            try
            {
                // Parsed dynamically so that each optional field can be probed on its own. The
                // same string is deserialized again later into a PacketDoc.
                dynamic jsonParams = JsonConvert.DeserializeObject(strParameters);

                // IdentityType and DomainId are not wrapped in their own try blocks. A value that
                // cannot be read here goes straight to the outer catch, which returns
                // Failed_to_add_file_packet.
                identityType = jsonParams.IdentityType;

                domainId = jsonParams.DomainId;

                // Each optional field sits in its own try block. A missing or mistyped value
                // therefore leaves only that local at its default, and the remaining fields still
                // load.
                try
                {
                    // SourcePath chooses the mode. When it is empty, the parameters carry a packet
                    // of the file. When it is set, the file is copied from that path.
                    clientRootFolderPath = jsonParams.SourcePath;
                }
                catch (Exception ex)
                {

                }
                // A missing VersionCount yields a null dynamic value that cannot convert to int,
                // so the catch leaves versionCount at -1.
                try
                {
                    versionCount = jsonParams.VersionCount;
                }
                catch (Exception ex)
                {

                }
                try
                {
                    type = jsonParams.Type;
                }
                catch (Exception ex)
                {

                }
                try
                {
                    addTag = jsonParams.Tag;
                }
                catch (Exception e)
                {

                }
                try
                {
                    addIAScore = jsonParams.IAScore;
                }
                catch (Exception e)
                {

                }

                try
                {
                    // Only the string "1" sets isAddFromAPI. That flag switches the audit action
                    // to add_file_from_api and adds req_from to the group details.
                    if ((jsonParams.from_rest_api) == "1")
                    {
                        isAddFromAPI = true;
                    }
                }
                catch (Exception ex)
                {

                }

                // The settings check comes before the domain check. When no settings exist, the
                // failure message appends the Domain label and the domainId to
                // Failed_to_add_file_to_WS_folder.
                if (SettingContext.fnIsSettingAvailable(domainId, identityType))
                {
                    if (!String.IsNullOrEmpty(domainId))
                    {
                        // An empty SourcePath means packet upload: each call stores one packet,
                        // and the file is written only when the last missing packet arrives.
                        if (String.IsNullOrEmpty(clientRootFolderPath))
                        {
                            // The same JSON supplies FileId, SequenceNumber, TotalPackets, Data,
                            // Comment and Identity for the packet.
                            PacketDoc objPacketDoc = JsonConvert.DeserializeObject<PacketDoc>(strParameters);

                            // A null PacketDoc falls to the else branch near the end of this
                            // block, which clears the success flag and logs the raw parameters.
                            if (objPacketDoc != null)
                            {
                                string strDBName = String.Empty;
                                // IdentityType 1 maps to the shared individual_users_db.
                                // IdentityType 0 maps to the domain with dots replaced, so
                                // "acme.com" becomes "acme_com". Any other value leaves the name
                                // empty.
                                if (identityType == 1)
                                    strDBName = "individual_users_db";
                                else if (identityType == 0)
                                    strDBName = domainId.Replace('.', '_');

                                // A caller-supplied setting is kept. Otherwise one is built for
                                // this database and reused by every later call in this method.
                                if (setting == null)
                                {
                                    setting = CollabConstants.fnGetClientSettings(strDBName);
                                }
                                var objMongoClient = new MongoClient(setting);

                                var database = objMongoClient.GetDatabase(strDBName);
                                //get the collection
                                var PacketCollection = database.GetCollection<PacketDoc>("PacketStore");



                                // Resending a packet with the same FileId and SequenceNumber is
                                // detected here. The packet is then not inserted again, and the
                                // call answers success with Packet_already_exists.
                                int count = PacketCollection.AsQueryable().Where(packet => packet.FileId == objPacketDoc.FileId && packet.SequenceNumber == objPacketDoc.SequenceNumber).Count();

                                if (count == 0)
                                {

                                    //Save packet to database
                                    PacketCollection.InsertOne(objPacketDoc);
                                    // fileId is assigned only after a new packet is stored. A
                                    // later failure then lets the finally block remove this file's
                                    // record, while a duplicate packet leaves fileId empty.
                                    fileId = objPacketDoc.FileId;

                                    // Counts every stored packet for the file, whatever the
                                    // arrival order. With TotalPackets 3 and arrivals 2, 1, 3, the
                                    // counts are 1, 2 and 3, and assembly starts on the third
                                    // call.
                                    count = PacketCollection.AsQueryable().Where(packet => packet.FileId == objPacketDoc.FileId).Count();

                                    if (count == objPacketDoc.TotalPackets)
                                    {


                                        //Generating the packets in WS folder as a file
                                        var FileCollection = database.GetCollection<FileDoc>("Files");
                                        // Queryable.First throws when no Files record has this id.
                                        // The outer catch then reports failure, and because fileId
                                        // is already set, the finally block deletes by it. The
                                        // packet delete further down is skipped in that case.
                                        var objFile = Queryable.First(FileCollection.AsQueryable().Where(file => file.Id == objPacketDoc.FileId));
                                        // The storage root is looked up per database name, so
                                        // tenants can live under different roots.
                                        var rootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);

                                        var groupsCollection = database.GetCollection<GroupDoc>("Groups");
                                        // The parent group decides which physical folder under the
                                        // domain receives the file.
                                        var parentGrp = Queryable.First(groupsCollection.AsQueryable().Where(grp => grp.Id == objFile.GroupId));

                                        // Leading backslashes are trimmed because Path.Combine
                                        // treats a segment that starts with a backslash as rooted
                                        // and would discard the root, domain and folder parts
                                        // before it.
                                        var cleanedPathOfTheGivenFile = fnDiskPath(objFile.FullPath.TrimStart('\\'));
                                        var targetPhysicalPathOfTheUploadedFile = string.Empty;
                                        // A group with this exact name is stored under
                                        // IndividualFiles for the domain. Any other group goes
                                        // under Collaboration in the folder
                                        // Common.fnGetPhysicalFolderPath gives for it. For
                                        // example, root, acme.com, IndividualFiles and docs\a.txt
                                        // combine to root\acme.com\IndividualFiles\docs\a.txt.
                                        if (parentGrp.Name == "084c762f9bd04bc68ce56b2d344d2a99")
                                        {
                                            targetPhysicalPathOfTheUploadedFile = Path.Combine(rootFolderPath, domainId, "IndividualFiles", cleanedPathOfTheGivenFile);
                                        }
                                        else
                                        {
                                            targetPhysicalPathOfTheUploadedFile = Path.Combine(rootFolderPath, domainId, "Collaboration", Common.fnGetPhysicalFolderPath(parentGrp), cleanedPathOfTheGivenFile);


                                        }
                                        // A directory failure is recorded rather than thrown. The
                                        // write below is then skipped, and the else branch reports
                                        // strError.
                                        try
                                        {
                                            //Create the destination path in WS folder
                                            Directory.CreateDirectory(Path.GetDirectoryName(targetPhysicalPathOfTheUploadedFile));
                                        }
                                        catch (Exception ex)
                                        {
                                            blnIsSuccess = false;
                                            strError = ex.Message;
                                        }
                                        var commentForUploadedVersion = string.Empty;
                                        // An existing file at the target is not overwritten. The
                                        // call goes to the else branch, which reports
                                        // File_already_exists_at_specified_location.
                                        if (!File.Exists(targetPhysicalPathOfTheUploadedFile) && blnIsSuccess)
                                        {
                                            try
                                            {

                                                // An empty file is created and its handle closed
                                                // straight away so that each append below can open
                                                // the same path.
                                                var stream = File.Create(targetPhysicalPathOfTheUploadedFile);
                                                if (stream != null)
                                                {
                                                    stream.Close();
                                                }

                                                // Sequence numbers are expected to run from 1 to
                                                // TotalPackets. If any number in that range has no
                                                // stored packet, First throws and the catch marks
                                                // the whole assembly as failed.
                                                for (var i = 1; i <= objPacketDoc.TotalPackets; ++i)
                                                {
                                                    var objPacket = Queryable.First(PacketCollection.AsQueryable().Where(packet => packet.FileId == objPacketDoc.FileId && packet.SequenceNumber == i));

                                                    // Each packet's Data is base64 text. It is decoded
                                                    // to bytes and passed through fnDecompress before
                                                    // being appended.
                                                    var data = Convert.FromBase64String(objPacket.Data);

                                                    var uncompressedData = CollabConstants.fnDecompress(data);

                                                    // The version comment comes from the lowest-numbered
                                                    // packet that carries a non-empty Comment.
                                                    if (string.IsNullOrEmpty(commentForUploadedVersion))
                                                    {
                                                        commentForUploadedVersion = objPacket.Comment;
                                                    }

                                                    // The stream is reopened in Append mode for every
                                                    // packet and disposed by using. Bytes land in
                                                    // sequence order, and no handle stays open after the
                                                    // loop.
                                                    using (var fs = new FileStream(targetPhysicalPathOfTheUploadedFile,
                                                        FileMode.Append))
                                                    {
                                                        //Write the uncompressed data to the file
                                                        fs.Write(uncompressedData, 0, uncompressedData.Length);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any failure while decoding, decompressing or
                                                // writing leaves a partially written file. It also
                                                // routes the result to the failure branch below.
                                                blnIsSuccess = false;
                                                strError = ex.Message;
                                            }

                                            // Reached only when the directory existed or was
                                            // created and every packet was written.
                                            if (blnIsSuccess)
                                            {
                                                var fileCopyPath = "";
                                                // Any versionCount other than 0, including the
                                                // default of -1, keeps a History copy.
                                                if (versionCount != 0)
                                                {
                                                    fileCopyPath = Path.Combine(rootFolderPath, domainId, "History");
                                                    try
                                                    {
                                                        Directory.CreateDirectory(fileCopyPath);
                                                        // A new Guid names each History copy, so File.Copy,
                                                        // which does not overwrite, is given a fresh file
                                                        // name. Errors in this block are swallowed and the
                                                        // upload continues.
                                                        fileCopyPath = Path.Combine(fileCopyPath, Guid.NewGuid().ToString());
                                                        File.Copy(targetPhysicalPathOfTheUploadedFile, fileCopyPath);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }
                                                }
                                                // Hash and size are taken from the assembled file on
                                                // disk, after all appends.
                                                var fileHash = fnGetHash(targetPhysicalPathOfTheUploadedFile);
                                                var fileSize = new System.IO.FileInfo(targetPhysicalPathOfTheUploadedFile).Length;
                                                MemberRightDoc[] memberRights = null;
                                                List<TransactionDoc> transactions = new List<TransactionDoc>();
                                                // The record's Transactions list is replaced with a
                                                // single CheckedIn entry for version 1. FileCopyPath
                                                // stores the History path with the root removed, so
                                                // root D:\Store and copy
                                                // D:\Store\acme.com\History\<guid> give
                                                // \acme.com\History\<guid>. With versionCount 0 it
                                                // stays empty.
                                                transactions.Add(new TransactionDoc
                                                {
                                                    Action = (int)Common.E_FileStatus.CheckedIn,
                                                    Time = DateTime.UtcNow,
                                                    Version = 1,
                                                    Comment = commentForUploadedVersion,
                                                    ActionBy = objPacketDoc.Identity,
                                                    Size = fileSize,
                                                    FileCopyPath = fileCopyPath.Replace(rootFolderPath, string.Empty)
                                                });

                                                var builder = Builders<FileDoc>.Update;

                                                // Sets status 1 and version 1, writes MemberRights
                                                // as null, and copies Type, Tag and IAScore from the
                                                // parameters. Tag and IAScore default to empty
                                                // strings.
                                                var update = builder.Set(file => file.CurrentStatus, 1)
                                                .Set(file => file.CurrentVersion, 1)
                                                .Set(file => file.Transactions, transactions)
                                                .Set(file => file.Hash, fileHash)
                                                .Set(file => file.Size, fileSize)
                                                .Set(file => file.ModifiedOn, DateTime.UtcNow)
                                                .Set(file => file.MemberRights, memberRights)
                                                .Set(file => file.Type, type)
                                                .Set(file => file.Tag, addTag)
                                                .Set(file => file.IAScore, addIAScore);

                                                // Updates the single record whose Id matches the
                                                // packet's FileId. Only acknowledgement is checked,
                                                // not how many records matched.
                                                UpdateResult UpdateResult = FileCollection.UpdateOne(file => file.Id == objPacketDoc.FileId, update);
                                                if (UpdateResult.IsAcknowledged)
                                                {
                                                    // The record is read back so that the returned
                                                    // object and the audit JSON reflect the values just
                                                    // written.
                                                    objFile = Queryable.First(FileCollection.AsQueryable().Where(file => file.Id == objPacketDoc.FileId));
                                                    objReturn = new ReturnObject(true, null, objFile);
                                                    // The group's last activity date and the folder
                                                    // change times are refreshed only after the record
                                                    // update is acknowledged.
                                                    fnUpdateLastActivityDate(database.DatabaseNamespace.DatabaseName, objFile.GroupId);

                                                    adjustFolderChangeTime(objFile, domainId, identityType, true, setting);

                                                    // The group owner and name are stored in the audit's
                                                    // OldDataJson field so the entry shows which group
                                                    // received the file.
                                                    var grpDetails = new JObject();
                                                    grpDetails["group_owner"] = parentGrp.Owner;
                                                    grpDetails["group_name"] = parentGrp.Name;

                                                    AuditDoc auditObj = new AuditDoc
                                                    {
                                                        Action = "add_file",
                                                        ActionOn = DateTime.UtcNow,
                                                        NewDataJson = objFile.ToJson(),
                                                        OldDataJson = grpDetails.ToString(),
                                                        ActionBy = objPacketDoc.Identity
                                                    };

                                                    // For API uploads the audit entry is rebuilt with
                                                    // the add_file_from_api action. req_from is added to
                                                    // grpDetails, so the later explicit-content entry
                                                    // carries it too.
                                                    if (isAddFromAPI)
                                                    {
                                                        grpDetails["req_from"] = "File uploaded from API";
                                                        auditObj = new AuditDoc
                                                        {
                                                            Action = "add_file_from_api",
                                                            ActionOn = DateTime.UtcNow,
                                                            NewDataJson = objFile.ToJson(),
                                                            OldDataJson = grpDetails.ToString(),
                                                            ActionBy = objPacketDoc.Identity
                                                        };
                                                    }

                                                    // Exactly one add_file or add_file_from_api entry is
                                                    // written per completed upload.
                                                    AuditContext.fnAddAuditEntryV2(auditObj, database.DatabaseNamespace.DatabaseName, setting);

                                                    try
                                                    {
                                                        // Type 0 or 1 writes a second audit entry,
                                                        // explicit_content_detected, after the normal one.
                                                        if (type == 0 || type == 1)
                                                        {
                                                            var _NewDataJson = objFile.ToJson();

                                                            try
                                                            {
                                                                BsonDocument doc = null;
                                                                // The file JSON is parsed back into a BsonDocument
                                                                // so an Abs_path field can be added. If parsing
                                                                // fails, the plain file JSON is used.
                                                                if (BsonDocument.TryParse(objFile.ToJson(), out doc))
                                                                {
                                                                    // The group name and the untrimmed FullPath are
                                                                    // joined with a backslash. Group "Team" with
                                                                    // FullPath "\docs\a.txt" gives "Team\\docs\a.txt".
                                                                    doc["Abs_path"] = parentGrp.Name + "\\" + objFile.FullPath;
                                                                    _NewDataJson = doc.ToJson();
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }

                                                            auditObj = new AuditDoc
                                                            {
                                                                Action = "explicit_content_detected",
                                                                ActionOn = DateTime.UtcNow,
                                                                NewDataJson = _NewDataJson,
                                                                OldDataJson = grpDetails.ToString(),
                                                                ActionBy = objPacketDoc.Identity
                                                            };

                                                            AuditContext.fnAddAuditEntryV2(auditObj, database.DatabaseNamespace.DatabaseName, setting);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Errors in the extra audit are only logged. The
                                                        // upload has already been stored, and the result
                                                        // stays successful.
                                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("Exception caught in ," + System.Reflection.MethodBase.GetCurrentMethod().ToString() + " ex: " + ex.Message, false, "");
                                                    }
                                                }
                                                else
                                                {
                                                    // blnIsSuccess is left true on this path, so the
                                                    // finally block keeps the Files record, and the
                                                    // written file remains on disk.
                                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                                                                "Error : Created the file physically but update to DB was not acknowledged", false, "");
                                                }
                                            }
                                            else
                                            {
                                                // Reached when appending the packets failed;
                                                // strError holds the exception message.
                                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                            "Error : " + strError, false, "");
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the target file already existed or the
                                            // directory could not be created. The flag tells the
                                            // two cases apart.
                                            if (blnIsSuccess)
                                            {
                                                objReturn = new ReturnObject(false, LocalString.DllLocalization.File_already_exists_at_specified_location, null);
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                            "Error : File already exists at specified location", false, "");

                                                // The flag is cleared after the message is set, so
                                                // the finally block still deletes the Files record
                                                // for this file id.
                                                blnIsSuccess = false;
                                            }
                                            else
                                            {
                                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                            "Error : " + strError, false, "");
                                            }
                                        }

                                        //Remove the partial packets
                                        PacketCollection.DeleteMany(packet => packet.FileId == objPacketDoc.FileId);
                                    }
                                    else
                                    {
                                        // The packet is stored but the file is incomplete. Success
                                        // with no data tells the sender to continue with the next
                                        // packet.
                                        objReturn = new ReturnObject(true, null, null);
                                    }
                                }
                                else
                                {
                                    // The success flag stays true, so nothing is deleted. The
                                    // packet stored earlier is kept as is.
                                    objReturn = new ReturnObject(true, LocalString.DllLocalization.Packet_already_exists, null);
                                }
                            }
                            else
                            {
                                // Clearing the flag here has no cleanup effect beyond a delete by
                                // the still-empty fileId.
                                blnIsSuccess = false;
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine + "Could not parse the parameters" + System.Environment.NewLine + strParameters, false, "");
                            }
                        }
                        else
                        {
                            // Copy mode: the file already exists at SourcePath and is copied
                            // rather than assembled. PacketDoc still supplies FileId, Comment and
                            // Identity.
                            PacketDoc objPacketDoc = JsonConvert.DeserializeObject<PacketDoc>(strParameters);

                            string strDBName = String.Empty;
                            if (identityType == 1)
                                strDBName = "individual_users_db";
                            else if (identityType == 0)
                                strDBName = domainId.Replace('.', '_');

                            if (setting == null)
                            {
                                setting = CollabConstants.fnGetClientSettings(strDBName);
                            }
                            var objMongoClient = new MongoClient(setting);
                            var database = objMongoClient.GetDatabase(strDBName);
                            // Same root lookup as packet mode; the database name chooses the
                            // tenant root folder.
                            var dbTenantRootFolderPath = CollabConstants.fnGetRootFolderPathFor(database.DatabaseNamespace.DatabaseName);

                            var FileCollection = database.GetCollection<FileDoc>("Files");
                            var objFile = Queryable.First(FileCollection.AsQueryable().Where(file => file.Id == objPacketDoc.FileId));
                            // fileId is set only after the record is found, so a failure after
                            // this line lets the finally block delete that record.
                            fileId = objPacketDoc.FileId;

                            var groupsCollection = database.GetCollection<GroupDoc>("Groups");
                            var parentGrp = Queryable.First(groupsCollection.AsQueryable().Where(grp => grp.Id == objFile.GroupId));

                            var cleanedPathOfTheGivenFile = fnDiskPath(objFile.FullPath.TrimStart('\\'));

                            string destinationPath = string.Empty;
                            // Same folder rule as packet mode: this group name goes to
                            // IndividualFiles, and other groups go to Collaboration in their
                            // physical folder.
                            if (parentGrp.Name == "084c762f9bd04bc68ce56b2d344d2a99")
                            {
                                destinationPath = Path.Combine(dbTenantRootFolderPath, domainId, "IndividualFiles", cleanedPathOfTheGivenFile);
                            }
                            else
                            {
                                destinationPath = Path.Combine(dbTenantRootFolderPath, domainId, "Collaboration", Common.fnGetPhysicalFolderPath(parentGrp), cleanedPathOfTheGivenFile);
                            }

                            try
                            {
                                //Create the destination path in WS folder
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            }
                            catch (Exception ex)
                            {
                                // Unlike packet mode, this failure is also logged with the
                                // destination path.
                                blnIsSuccess = false;
                                strError = ex.Message;
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                        System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                            "Failed to create destination path." + destinationPath, false, "");
                            }

                            if (blnIsSuccess)
                            {

                                try
                                {
                                    // File.Copy is called without overwrite, so an existing
                                    // destination is checked first and reported by name instead.
                                    if (!File.Exists(destinationPath))
                                    {
                                        File.Copy(clientRootFolderPath, destinationPath);
                                    }
                                    else
                                    {
                                        var fileAlreadyExist = Path.GetFileName(destinationPath);
                                        // The existing file's name is put into the
                                        // X_already_exists_in_folder message. That message is kept
                                        // later because objReturn is then no longer null.
                                        objReturn = new ReturnObject(false, string.Format(LocalString.DllLocalization.X_already_exists_in_folder, fileAlreadyExist), null);
                                        blnIsSuccess = false;
                                    }


                                }
                                catch (Exception exp)
                                {
                                    // A copy failure, for example a missing or unreadable
                                    // SourcePath, gives the generic failure and clears the flag
                                    // for cleanup.
                                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                                "Error : Failed to copy the file to destination folder." + exp.Message, false, "");
                                    blnIsSuccess = false;
                                }

                                if (blnIsSuccess)
                                {
                                    var fileCopyPath = "";
                                    // As in packet mode, only an explicit VersionCount of 0 skips
                                    // the History copy.
                                    if (versionCount != 0)
                                    {
                                        fileCopyPath = Path.Combine(dbTenantRootFolderPath, domainId, "History");
                                        try
                                        {
                                            Directory.CreateDirectory(fileCopyPath);
                                            fileCopyPath = Path.Combine(fileCopyPath, Guid.NewGuid().ToString());
                                            File.Copy(destinationPath, fileCopyPath);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A History copy failure is logged but does not stop
                                            // the upload; fileCopyPath keeps the Guid path.
                                            KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                                "Error : Failed to copy the History file.." + ex.Message, false, "");
                                        }
                                    }
                                    var fileHash = fnGetHash(destinationPath);
                                    var fileSize = new System.IO.FileInfo(destinationPath).Length;
                                    MemberRightDoc[] memberRights = null;
                                    List<TransactionDoc> transactions = new List<TransactionDoc>();
                                    // The comment comes straight from the parameters, since copy
                                    // mode has no packets. FileCopyPath again has the tenant root
                                    // stripped.
                                    transactions.Add(new TransactionDoc
                                    {
                                        Action = (int)Common.E_FileStatus.CheckedIn,
                                        Time = DateTime.UtcNow,
                                        Version = 1,
                                        Comment = objPacketDoc.Comment,
                                        ActionBy = objPacketDoc.Identity,
                                        Size = fileSize,
                                        FileCopyPath = fileCopyPath.Replace(dbTenantRootFolderPath, string.Empty)
                                    });
                                    var builder = Builders<FileDoc>.Update;

                                    // Same field set as packet mode: checked-in status 1, version
                                    // 1, cleared MemberRights, and Type, Tag and IAScore from the
                                    // parameters.
                                    var update = builder.Set(file => file.CurrentStatus, 1)
                                    .Set(file => file.CurrentVersion, 1)
                                    .Set(file => file.Transactions, transactions)
                                    .Set(file => file.Hash, fileHash)
                                    .Set(file => file.Size, fileSize)
                                    .Set(file => file.ModifiedOn, DateTime.UtcNow)
                                    .Set(file => file.MemberRights, memberRights)
                                    .Set(file => file.Type, type)
                                    .Set(file => file.Tag, addTag)
                                    .Set(file => file.IAScore, addIAScore);

                                    // Matched by FileId; only the acknowledgement is checked.
                                    UpdateResult UpdateResult = FileCollection.UpdateOne(file => file.Id == objPacketDoc.FileId, update);
                                    if (UpdateResult.IsAcknowledged)
                                    {
                                        objFile = Queryable.First(FileCollection.AsQueryable().Where(file => file.Id == objPacketDoc.FileId));
                                        objReturn = new ReturnObject(true, null, objFile);
                                        fnUpdateLastActivityDate(database.DatabaseNamespace.DatabaseName, objFile.GroupId);

                                        adjustFolderChangeTime(objFile, domainId, identityType, true, setting);

                                        // In this mode the plain add_file entry has an empty
                                        // OldDataJson. Group details are attached only for API
                                        // uploads.
                                        AuditDoc auditObj = new AuditDoc
                                        {
                                            Action = "add_file",
                                            ActionOn = DateTime.UtcNow,
                                            NewDataJson = objFile.ToJson(),
                                            OldDataJson = "",
                                            ActionBy = objPacketDoc.Identity
                                        };

                                        // API uploads get a fresh AuditDoc with group owner, name
                                        // and req_from in OldDataJson.
                                        if (isAddFromAPI)
                                        {
                                            var grpDetails = new JObject();
                                            grpDetails["group_owner"] = parentGrp.Owner;
                                            grpDetails["group_name"] = parentGrp.Name;
                                            grpDetails["req_from"] = "File uploaded from API";

                                            auditObj = new AuditDoc
                                            {
                                                Action = "add_file_from_api",
                                                ActionOn = DateTime.UtcNow,
                                                NewDataJson = objFile.ToJson(),
                                                OldDataJson = grpDetails.ToString(),
                                                ActionBy = objPacketDoc.Identity
                                            };
                                        }

                                        AuditContext.fnAddAuditEntryV2(auditObj, database.DatabaseNamespace.DatabaseName, setting);
                                        try
                                        {
                                            // Same extra audit as packet mode for type 0 or 1,
                                            // except that OldDataJson is empty here.
                                            if (type == 0 || type == 1)
                                            {

                                                var _NewDataJson = objFile.ToJson();

                                                try
                                                {
                                                    BsonDocument doc = null;
                                                    if (BsonDocument.TryParse(objFile.ToJson(), out doc))
                                                    {
                                                        // Abs_path joins the group name and the untrimmed
                                                        // FullPath with a backslash.
                                                        doc["Abs_path"] = parentGrp.Name + "\\" + objFile.FullPath;
                                                        _NewDataJson = doc.ToJson();
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                }

                                                auditObj = new AuditDoc
                                                {
                                                    Action = "explicit_content_detected",
                                                    ActionOn = DateTime.UtcNow,
                                                    NewDataJson = _NewDataJson,
                                                    OldDataJson = "",
                                                    ActionBy = objPacketDoc.Identity
                                                };

                                                AuditContext.fnAddAuditEntryV2(auditObj, database.DatabaseNamespace.DatabaseName, setting);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed extra audit is logged only, and the
                                            // successful result is returned.
                                            KHelperFunctions.KHelper.fnCaptureInfoToLogs("Exception caught in ," + System.Reflection.MethodBase.GetCurrentMethod().ToString() + " ex: " + ex.Message, false, "");
                                        }
                                    }
                                    else
                                    {
                                        // The flag stays true here too, so the copied file and its
                                        // record are kept.
                                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                    System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                                    "Error : Created the file physically but update to DB was not acknowledged", false, "");
                                    }
                                }
                                else
                                {
                                    // A message already set for an existing destination is
                                    // preserved, and only otherwise is the generic failure used.
                                    if (objReturn == null)
                                    {
                                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                    }
                                }
                            }
                            else
                            {
                                // The directory could not be created; the earlier catch already
                                // cleared the flag and logged the path.
                                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                                KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                           System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                            "Failed to create destination path.", false, "");
                            }
                        }
                    }
                    else
                    {
                        // An empty DomainId cannot name a tenant database or folder, so the call
                        // fails before any database access.
                        blnIsSuccess = false;
                        objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder, null);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                            "DomainId cannot be empty", false, "");
                    }
                }
                else
                {
                    // The message names the domain whose settings were not found.
                    blnIsSuccess = false;
                    objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_to_WS_folder + " " + LocalString.DllLocalization.Domain + domainId, null);
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                            System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                        "Settings not available for this domain", false, "");
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown above, including failed First lookups, parse errors and
                // database errors, and turns it into Failed_to_add_file_packet with the parameters
                // logged.
                blnIsSuccess = false;
                objReturn = new ReturnObject(false, LocalString.DllLocalization.Failed_to_add_file_packet, null);
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, strParameters, "");
            }
            finally
            {
                // Runs after both success and failure. Only a cleared flag triggers the removal of
                // the Files record.
                if (!blnIsSuccess)
                {
                    try
                    {
                        // The database name is rebuilt here because the locals from the try body
                        // are out of scope. It follows the same IdentityType mapping.
                        string strDBName = String.Empty;
                        if (identityType == 1)
                        {
                            strDBName = "individual_users_db";

                        }
                        else if (identityType == 0)
                        {
                            strDBName = domainId.Replace('.', '_');
                        }

                        if (setting == null)
                        {
                            setting = CollabConstants.fnGetClientSettings(strDBName);
                        }
                        var objMongoClient = new MongoClient(setting);

                        var database = objMongoClient.GetDatabase(strDBName);
                        var FileCollection = database.GetCollection<FileDoc>("Files");
                        // Removes the Files record for this upload. Any error during cleanup is
                        // swallowed, so the failure result already chosen is still returned.
                        FileCollection.DeleteMany(file => file.Id == fileId);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs(GetType().FullName + System.Environment.NewLine +
                                                                                System.Reflection.MethodBase.GetCurrentMethod().ToString() + System.Environment.NewLine +
                                                                             "Deleting file now " + fileId, false, "");
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            // Every branch above assigns objReturn, and that object is returned as JSON.
            return JsonConvert.SerializeObject(objReturn);
        }

    }
}
