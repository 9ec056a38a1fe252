/*
 * Uploads, downloads and deletes collaboration files on a remote entity by sending JSON requests
 * to the entity's "file" service, each one encrypted with KSecure.SymmIOS before WSCaller sends
 * it. Uploads and downloads split content into chunks of up to 2048000 bytes, which are
 * gzip-compressed and Base64-encoded on the wire, and fnCompress and fnDecompress handle each
 * chunk. Every server reply is a JSON object whose "Status" flag decides success, with "Message"
 * used as the error text on failure and "Data" carrying the payload. The public methods report
 * through a bool or numeric return value and leave the latest error text in the shared m_strError
 * field, which most of them clear on entry. The calls also share m_strIdentity or a
 * caller-supplied identity, m_strProxyURL and, for some endpoints, mongoSetting.
 */
using CommunicationLayer_GWPAuth;
using KHelperFunctions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;
using MongoDB.Driver;

namespace CollaborationDataManager
{
    public partial class LocalWrapper
    {
        /// <summary>
        /// Adds a file in two stages: add_file_init registers the file and returns its server Id,
        /// then add_file sends the content against that Id, either as compressed chunks or, when
        /// bCopyLocally is set, as a single request that passes the local path instead of the data.
        /// Any failure sets bRet to false and m_strError, and the outer catch turns exceptions into
        /// a false result. collabFile is refreshed from the server's Data after init and again
        /// after the last successful packet.
        /// </summary>
        public bool addFile(string strSecuredFile, CollaborationFile collabFile, CollaborationGroup collabGroup, CollaborationEntity entity, bool bCopyLocally = false, bool bUpdateAction = false)
        {
            bool bRet = true;
            m_strError = "";

            try
            {
                // FileType is "2" when the file belongs to a group and "1" when collabGroup is
                // null, and the same value is sent in every request for this file.
                string strType = "2";
                if (collabGroup == null)
                {
                    strType = "1";
                }

                // bFromMember is true only when the group's Name matches this fixed value, and
                // only then is the member list sent with the first packet.
                bool bFromMember = false;
                if (collabGroup != null)
                    bFromMember = collabGroup.Name == "084c762f9bd04bc68ce56b2d344d2a99";

                // For an update, the file's existing Type and IAScore are captured here and added
                // to every add_file packet. For a new file they stay -1 and "" and are never sent.
                int nTargetType = -1;
                string IAScore = "";
                if (bUpdateAction)
                {
                    nTargetType = collabFile.Type;
                    IAScore = collabFile.IAScore;
                }

                // Init request: the entity fields at the top level and the file metadata nested
                // under "File".
                JObject jobjFileFileReq = new JObject();
                jobjFileFileReq.Add("IdentityType", (int)entity.EntityType);
                jobjFileFileReq.Add("Identity", m_strIdentity);
                jobjFileFileReq.Add("DomainId", entity.Domain);
                jobjFileFileReq.Add("FileType", strType);

                // The flag is added only when it is true, so the key is absent rather than false
                // otherwise.
                if (FromSecureDeliveryService) {
                    jobjFileFileReq.Add("FromSecureDeliveryService", FromSecureDeliveryService);
                }

                JObject jobjFile = new JObject();
                jobjFile.Add("FullPath", collabFile.Path);

                if (collabGroup != null)
                {
                    jobjFile.Add("GroupId", collabGroup.GroupID);
                }
                jobjFile.Add("Comment", collabFile.Comment);
                jobjFile.Add("FileType", strType);
                // The Tag is Base64 text holding UTF-8. If decoding throws, the catch leaves the
                // Tag key out and the request goes ahead.
                try
                {
                    string strTag = KHelper.fnConvertFromBase64ForUTF8(collabFile.Tag);
                    jobjFile.Add("Tag", strTag);
                }
                catch (Exception ex) { }
                // Classification is added inside its own try, so a failure here only drops this
                // key and does not abort the upload.
                try
                {
                    jobjFile.Add("Classification", collabFile.Classification);
                }
                catch (Exception ex) { }

                jobjFileFileReq.Add("File", jobjFile);
                string strPacket = jobjFileFileReq.ToString();
                strPacket = KSecure.SymmIOS.Encrypt(strPacket, KSecure.Constants.IOSEXCHANGE);
                // An empty or null reply skips to the failure branch at the end. A non-empty reply
                // must parse as JSON, otherwise the outer catch reports the parse error.
                string strAddFileInit = WSCaller.call(entity.EntityUrl, "file", "add_file_init", strPacket, m_strProxyURL, null);
                string strJSON = strAddFileInit;

                if (!string.IsNullOrEmpty(strJSON))
                {
                    JObject jsonResult = JObject.Parse(strJSON);
                    bool bStatus = false;
                    if (jsonResult["Status"] != null)
                    {
                        bStatus = (bool)jsonResult["Status"];
                    }
                    if (bStatus)
                    {
                        string strFileId = "";
                        if (jsonResult["Data"] != null)
                        {
                            if (jsonResult["Data"]["Id"] != null)
                                strFileId = (string)jsonResult["Data"]["Id"];
                            // setJSON fills collabFile from the server's Data. Only when that
                            // succeeds is the file added to the group's Files list, and this
                            // happens before any content packet is sent.
                            bool bRes = collabFile.setJSON(jsonResult["Data"].ToString(), entity.Domain, true);
                            if (bRes)
                            {
                                if (collabGroup != null)
                                {
                                    if (collabGroup.Files == null)
                                    {
                                        collabGroup.Files = new List<CollaborationFile>();
                                    }
                                    collabGroup.Files.Add(collabFile);
                                }
                            }
                            else
                            {
                                m_strError = LocalString.DllLocalization.Unable_to_parse_result_from_server_Result + jsonResult["Data"].ToString();
                                bRet = false;
                            }
                        }
                        else
                        {
                            // With no Data node, strFileId stays empty, so the content upload
                            // below is skipped and the method returns false.
                            m_strError = LocalString.DllLocalization.Failed_to_get_initialisation_details_from_server;
                            bRet = false;
                        }

                        // Content is sent only when the server returned an Id and the path does
                        // not end in a backslash. A path ending in a backslash gets only the init
                        // call.
                        if (!string.IsNullOrEmpty(strFileId) && !collabFile.Path.EndsWith("\\"))
                        {
                            // The chunk count is the whole number of 2048000-byte chunks, and the
                            // loop below runs one packet more than that. For example, a
                            // 5,000,000-byte file gives lTotalPacket = 2, so three packets are
                            // sent: two of 2,048,000 bytes and a last one of 904,000.
                            long lChunkSize = 2048000;
                            FileInfo fInfo = new FileInfo(strSecuredFile);
                            fInfo.Refresh();
                            long lFileSize = fInfo.Length;
                            long lTotalPacket = lFileSize / lChunkSize;
                            // For a file smaller than one chunk (e.g. 500,000 bytes), lTotalPacket
                            // is 0 and the chunk size shrinks to the file size, so one packet
                            // carries the whole file. A zero-length file sends one packet holding
                            // a compressed empty buffer.
                            if (lTotalPacket == 0)
                            {
                                lChunkSize = lFileSize;
                            }

                            if (System.IO.File.Exists(strSecuredFile))
                            {
                                // Streaming mode: the file's bytes are read, compressed and sent
                                // packet by packet.
                                if (!bCopyLocally)
                                {
                                    // The loop is inclusive (<=), so it sends lTotalPacket + 1
                                    // packets. That matches the TotalPackets value sent to the
                                    // server.
                                    for (int nPacketCounter = 0; nPacketCounter <= lTotalPacket; nPacketCounter++)
                                    {
                                        // The file is reopened for every packet and positioned by
                                        // seeking, so no stream stays open between server calls.
                                        using (System.IO.FileStream fs = System.IO.File.OpenRead(strSecuredFile))
                                        {
                                            if (fs.CanSeek)
                                            {
                                                byte[] buff = new byte[lChunkSize];

                                                // The packet's byte offset is chunk size times
                                                // packet index. For example, packet index 2 starts
                                                // at 4,096,000.
                                                long lOffset = lChunkSize * nPacketCounter;
                                                if (fs.Length <= lOffset)
                                                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                                                else
                                                    fs.Seek(lOffset, System.IO.SeekOrigin.Begin);

                                                // n is the number of bytes actually read, which can
                                                // be less than lChunkSize on the last packet. Only
                                                // those n bytes are copied and compressed.
                                                int n = fs.Read(buff, 0, (int)lChunkSize);

                                                byte[] buffData = new byte[n];

                                                Array.Copy(buff, 0, buffData, 0, n);
                                                // Each chunk is gzip-compressed on its own and
                                                // Base64-encoded, so the server receives independent
                                                // compressed pieces.
                                                byte[] buffCompressed = fnCompress(buffData);
                                                string strData = System.Convert.ToBase64String(buffCompressed);

                                                string strFileAdd = "";

                                                JObject jobjFileFile = new JObject();
                                                jobjFileFile.Add("DomainId", entity.Domain);
                                                jobjFileFile.Add("IdentityType", (int)entity.EntityType);
                                                jobjFileFile.Add("FileType", strType);
                                                jobjFileFile.Add("FileId", strFileId);
                                                // SequenceNumber is 1-based, while the loop counter
                                                // starts at 0.
                                                jobjFileFile.Add("SequenceNumber", (nPacketCounter + 1).ToString());
                                                jobjFileFile.Add("TotalPackets", (lTotalPacket + 1).ToString());
                                                jobjFileFile.Add("Data", strData);
                                                jobjFileFile.Add("Identity", m_strIdentity);
                                                jobjFileFile.Add("Comment", collabFile.Comment);
                                                jobjFileFile.Add("VersionCount", entity.VersionFileCount);

                                                if (bUpdateAction)
                                                {
                                                    jobjFileFile.Add("Type", nTargetType);
                                                    jobjFileFile.Add("IAScore", IAScore);
                                                }

                                                // The group's member list goes out only with the
                                                // first packet and only for the group matched above.
                                                if (bFromMember)
                                                {
                                                    if (nPacketCounter == 0)
                                                        jobjFileFile.Add("MemberRights", JArray.FromObject(collabGroup.Members));
                                                }

                                                strFileAdd = jobjFileFile.ToString();
                                                strFileAdd = KSecure.SymmIOS.Encrypt(strFileAdd, KSecure.Constants.IOSEXCHANGE);
                                                // Each packet is encrypted and sent as its own
                                                // add_file call carrying the FileId from init.
                                                string strAddFile = WSCaller.call(entity.EntityUrl, "file", "add_file", strFileAdd, m_strProxyURL, null);

                                                strJSON = strAddFile;
                                                if (!string.IsNullOrEmpty(strJSON))
                                                {
                                                    JObject jsonResult1 = JObject.Parse(strJSON);
                                                    if (jsonResult1["Status"] != null)
                                                    {
                                                        bStatus = (bool)jsonResult1["Status"];
                                                        if (!bStatus)
                                                        {
                                                            m_strError = (string)jsonResult1["Message"];
                                                            bRet = false;
                                                            // A packet the server rejects stops the upload.
                                                            // Later packets are not sent, and the server's
                                                            // Message becomes the error.
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            // Only the reply to the last packet updates
                                                            // collabFile from Data. Replies to earlier packets
                                                            // are checked only for Status.
                                                            if (nPacketCounter == lTotalPacket)
                                                            {
                                                                if (jsonResult1["Data"] != null)
                                                                {
                                                                    bool bRes = collabFile.setJSON(jsonResult1["Data"].ToString(), entity.Domain, true);
                                                                    if (bRes)
                                                                    {
                                                                    }
                                                                    else
                                                                    {
                                                                        bRet = false;
                                                                        m_strError = LocalString.DllLocalization.Failed_to_add_file + " " + collabFile.Path + ". " + LocalString.DllLocalization.Could_not_parse_json;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    bRet = false;
                                                    // An empty reply to a packet marks failure but does
                                                    // not break, so the remaining packets are still
                                                    // sent.
                                                    m_strError = LocalString.DllLocalization.Failed_to_add_file + " " + collabFile.Path + ". " + LocalString.DllLocalization.Empty_json_returned_by_server;
                                                }
                                            }
                                            else
                                            {
                                                // If the stream cannot seek, that packet is skipped
                                                // with an error and the loop goes on to the next
                                                // index.
                                                bRet = false;
                                                m_strError = LocalString.DllLocalization.Failed_to_seek_stream_of_source_file_path + strSecuredFile;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Copy-locally mode: one packet, numbered 1 of 1, with empty
                                    // Data and the local file's path in SourcePath. No member
                                    // rights are sent on this path.
                                    string strFileAdd = "";
                                    JObject jobjFileFile = new JObject();
                                    jobjFileFile.Add("DomainId", entity.Domain);
                                    jobjFileFile.Add("IdentityType", (int)entity.EntityType);
                                    jobjFileFile.Add("FileType", strType);
                                    jobjFileFile.Add("FileId", strFileId);
                                    jobjFileFile.Add("SequenceNumber", "1");
                                    jobjFileFile.Add("TotalPackets", "1");
                                    jobjFileFile.Add("Data", "");
                                    jobjFileFile.Add("Identity", m_strIdentity);
                                    jobjFileFile.Add("Comment", collabFile.Comment);
                                    jobjFileFile.Add("SourcePath", strSecuredFile);
                                    jobjFileFile.Add("VersionCount", entity.VersionFileCount);
                                    if (bUpdateAction)
                                    {
                                        jobjFileFile.Add("Type", nTargetType);
                                        jobjFileFile.Add("IAScore", IAScore);
                                    }
                                    strFileAdd = jobjFileFile.ToString();
                                    strFileAdd = KSecure.SymmIOS.Encrypt(strFileAdd, KSecure.Constants.IOSEXCHANGE);
                                    string strAddFile = WSCaller.call(entity.EntityUrl, "file", "add_file", strFileAdd, m_strProxyURL, null);
                                    strJSON = strAddFile;
                                    if (!string.IsNullOrEmpty(strJSON))
                                    {
                                        JObject jsonResult1 = JObject.Parse(strJSON);
                                        if (jsonResult1["Status"] != null)
                                        {
                                            bStatus = (bool)jsonResult1["Status"];
                                            if (!bStatus)
                                            {
                                                m_strError = (string)jsonResult1["Message"];
                                                bRet = false;
                                            }
                                            else
                                            {
                                                if (jsonResult1["Data"] != null)
                                                {
                                                    // On success the server's Data refreshes collabFile,
                                                    // just as after the last streamed packet.
                                                    bool bRes = collabFile.setJSON(jsonResult1["Data"].ToString(), entity.Domain, true);
                                                    if (bRes)
                                                    {
                                                    }
                                                    else
                                                    {
                                                        bRet = false;
                                                        m_strError = LocalString.DllLocalization.Failed_to_add_file + " " + collabFile.Path + ". " + LocalString.DllLocalization.Could_not_parse_json;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        bRet = false;
                                        m_strError = LocalString.DllLocalization.Failed_to_add_file + " " + collabFile.Path + ". " + LocalString.DllLocalization.Empty_json_returned_by_server;
                                    }
                                }
                            }
                            else
                            {
                                bRet = false;
                                // This branch is taken when the local file does not exist at the
                                // time of the existence check.
                                m_strError = LocalString.DllLocalization.Failed_to_update_file_source_file_does_not_exist_path + strSecuredFile;
                            }
                        }
                    }
                    else
                    {
                        // The init call was rejected, and the server's Message becomes the error
                        // text.
                        m_strError = (string)jsonResult["Message"];
                        bRet = false;
                    }
                }
                else
                {
                    bRet = false;
                    m_strError = LocalString.DllLocalization.Failed_to_initiate_add_file + " " + collabFile.Path + ". " + LocalString.DllLocalization.Empty_json_returned_by_server;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a JSON parse error, a missing file or a null from
                // fnCompress reaching ToBase64String, ends the whole add with its message in
                // m_strError.
                bRet = false;
                m_strError = ex.Message;
            }

            return bRet;
        }

        /// <summary>
        /// Gzip-compresses a byte array in memory and returns the compressed bytes, or null if
        /// compression throws.
        /// </summary>
        private byte[] fnCompress(byte[] raw)
        {
            try
            {
                using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
                {
                    // leaveOpen is true, and the GZipStream is disposed before ToArray runs, so
                    // the gzip trailer has been written to the MemoryStream by the time its bytes
                    // are taken.
                    using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(memory,
                    System.IO.Compression.CompressionMode.Compress, true))
                    {
                        gzip.Write(raw, 0, raw.Length);
                    }
                    return memory.ToArray();
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Reverses fnCompress. It inflates a gzip byte array fully into memory, and it has no
        /// catch, so corrupt input throws to the caller.
        /// </summary>
        private byte[] fnDecompress(byte[] gzip)
        {
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip),
                CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        // Reads in blocks of up to 4096 bytes until Read returns 0, which marks
                        // the end of the decompressed data.
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Asks the server how much storage the given identity uses in the domain. It returns 0
        /// when the call fails, the reply is empty, Status is false or Data is not a valid long,
        /// and it sets m_strError only on a false Status or an exception. m_strError is not cleared
        /// at the start.
        /// </summary>
        public long getConsumedStorageSize(string entityurl, string domain, string strIdentity, int entityType)
        {
            long numConsumedSize = 0;

            try
            {
                JObject jobjGroupIdReq = new JObject();
                jobjGroupIdReq.Add("DomainId", domain);
                jobjGroupIdReq.Add("IdentityType", entityType);
                jobjGroupIdReq.Add("Identity", strIdentity);
                string strPacket = jobjGroupIdReq.ToString();
                strPacket = KSecure.SymmIOS.Encrypt(strPacket, KSecure.Constants.IOSEXCHANGE);

                string strAddFileResult = WSCaller.call(entityurl, "file", "get_consumed_storage_size", strPacket, m_strProxyURL, null);
                if (!string.IsNullOrEmpty(strAddFileResult))
                {
                    JObject jsonResult = JObject.Parse(strAddFileResult);

                    if (jsonResult["Status"] != null)
                    {
                        bool bStatus = (bool)jsonResult["Status"];
                        if (!bStatus)
                        {
                            m_strError = (string)jsonResult["Message"];
                        }
                        else
                        {
                            // Data is read as text and parsed with TryParse, so a non-numeric
                            // value leaves the result at 0 rather than throwing.
                            string consumedspace = jsonResult["Data"].ToString();
                            long.TryParse(consumedspace,out numConsumedSize);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
            }
            return numConsumedSize;
        }

        /// <summary>
        /// Sends a download_folder request that carries the caller's JSON string unchanged as
        /// "StrJson". It returns true only when the server replies with Status true.
        /// </summary>
        public bool getFolder(string entityurl, string domain, string strIdentity, int entityType, string json)
        {
            bool bRet = false;

            // Exceptions are caught and ignored here, so an exception returns false without
            // setting m_strError, as does an empty reply or one without Status.
            try
            {
                JObject jobjGroupIdReq = new JObject();
                jobjGroupIdReq.Add("DomainId", domain);
                jobjGroupIdReq.Add("IdentityType", entityType);
                jobjGroupIdReq.Add("Identity", strIdentity);
               
                jobjGroupIdReq.Add("StrJson", json);
                // The REST API marker is sent as the string "1" and only when FromRestApi is set.
                if (FromRestApi)
                {
                    jobjGroupIdReq.Add("FromRestApi", "1");
                }

                string strPacket = jobjGroupIdReq.ToString();
                strPacket = KSecure.SymmIOS.Encrypt(strPacket, KSecure.Constants.IOSEXCHANGE);

                // Unlike the upload and download calls, this call passes mongoSetting to WSCaller.
                string strAddFileResult = WSCaller.call(entityurl, "file", "download_folder", strPacket, m_strProxyURL, mongoSetting);
                if (!string.IsNullOrEmpty(strAddFileResult))
                {
                    JObject jsonResult = JObject.Parse(strAddFileResult);

                    if (jsonResult["Status"] != null)
                    {
                        bool bStatus = (bool)jsonResult["Status"];
                        if (!bStatus)
                        {
                            m_strError = (string)jsonResult["Message"];
                            bRet = false;
                        }
                        else
                        {
                            bRet = true;                            
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {               
            }
            return bRet;
        }

        /// <summary>
        /// Downloads a file chunk by chunk with download_file, decompressing each chunk and
        /// appending it to strDestPath. With bCopyLocally, it sends the destination path instead
        /// and stops after the first successful reply. It returns false with m_strError set on a
        /// failure, and exceptions are caught.
        /// </summary>
        public bool getFile(CollaborationFile cFile, CollaborationEntity entity, string strDestPath, bool bCopyLocally = false, string strAction = "")
        {
            bool bRet = true;
            m_strError = "";

            try
            {
                string strType = Convert.ToString(cFile.FileType);

                long lChunkSize = 2048000;
                // The server-side size, when present, takes precedence over the local record's
                // size in working out the chunk count.
                long lFileSize = cFile.Size;
                if (cFile.ServerFile != null)
                {
                    lFileSize = cFile.ServerFile.Size;
                }
                // Same chunk arithmetic as the upload. For example, 5,000,000 bytes gives three
                // requests with SequenceNumber 1 to 3. Below one chunk, a single request asks for
                // the exact file size.
                long lTotalPacket = lFileSize / lChunkSize;
                if (lTotalPacket == 0)
                {
                    lChunkSize = lFileSize;
                }

                // The destination is deleted first because chunks are appended below, so an old
                // file would otherwise end up at the front of the new content.
                if (System.IO.File.Exists(strDestPath))
                {
                    System.IO.File.Delete(strDestPath);
                }

                for (int nCounter = 0; nCounter <= lTotalPacket; nCounter++)
                {
                    string strGetFile = "";
                    JObject jobjFileGetReq = new JObject();
                    jobjFileGetReq.Add("DomainId", entity.Domain);
                    jobjFileGetReq.Add("FileId", cFile.FileID);
                    jobjFileGetReq.Add("SequenceNumber", (nCounter + 1).ToString());
                    // ChunkSize is sent with each request, and the position of each chunk comes
                    // from its 1-based SequenceNumber.
                    jobjFileGetReq.Add("ChunkSize", lChunkSize);
                    jobjFileGetReq.Add("IdentityType", (int)entity.EntityType);
                    jobjFileGetReq.Add("Identity", m_strIdentity);
                    jobjFileGetReq.Add("FileType", strType);
                    if (!string.IsNullOrEmpty(strAction))
                    {
                        jobjFileGetReq.Add("StrAction", strAction);
                    }

                    // DestPath is filled in only in copy-locally mode. Otherwise it is sent as an
                    // empty string and the data comes back in the reply.
                    if (bCopyLocally)
                    {
                        jobjFileGetReq.Add("DestPath", strDestPath);
                    }
                    else
                    {
                        jobjFileGetReq.Add("DestPath", "");
                    }
                    strGetFile = jobjFileGetReq.ToString();
                    strGetFile = KSecure.SymmIOS.Encrypt(strGetFile, KSecure.Constants.IOSEXCHANGE);
                    string strResponse = WSCaller.call(entity.EntityUrl, "file", "download_file", strGetFile, m_strProxyURL, null);

                    string result = strResponse;
                    if (!string.IsNullOrEmpty(result))
                    {
                        JObject jsonResult = JObject.Parse(result);


                        if (jsonResult["Status"] != null)
                        {
                            bool bStatus = (bool)jsonResult["Status"];
                            // A rejected request ends the download with the server's Message. Any
                            // chunks already appended remain in the destination file.
                            if (!bStatus)
                            {
                                m_strError = (string)jsonResult["Message"];
                                bRet = false;
                                break;
                            }
                            else
                            {
                                if (jsonResult["Data"] != null)
                                {
                                    // Each Data value is Base64 of one gzip-compressed chunk. It
                                    // is decoded and inflated before writing.
                                    if (!bCopyLocally)
                                    {
                                        string strData = jsonResult["Data"].ToString();
                                        byte[] buffCompressed = System.Convert.FromBase64String(strData);
                                        byte[] buffData = fnDecompress(buffCompressed);
                                        string dirName = Path.GetDirectoryName(strDestPath);

                                        // The destination folder is created on demand before the
                                        // first write.
                                        if (!System.IO.Directory.Exists(dirName))
                                        {
                                            System.IO.Directory.CreateDirectory(dirName);
                                        }

                                        // Append mode adds each chunk after the previous one, so
                                        // the file is built in request order.
                                        using (FileStream fs = new FileStream(strDestPath, FileMode.Append, System.IO.FileAccess.Write, FileShare.Read))
                                        {
                                            fs.Write(buffData, 0, buffData.Length);
                                        }
                                    }
                                    else
                                    {
                                        // In copy-locally mode one successful reply ends the loop
                                        // and nothing is written here.
                                        break;
                                    }
                                }
                                else
                                {
                                    bRet = false;
                                    // A missing Data node marks failure but the loop continues
                                    // with the next sequence number.
                                    m_strError = LocalString.DllLocalization.Empty_data_node_returned_by_server;
                                }
                            }
                        }
                    }
                    else
                    {
                        bRet = false;
                        // An empty reply also marks failure without stopping the loop.
                        m_strError = LocalString.DllLocalization.Failed_to_get_file + " " + cFile.Path + ". " + LocalString.DllLocalization.Empty_json_returned_by_server;
                    }
                }
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Deletes each listed file on the server in turn. A failure for one file does not stop the
        /// others. bRet ends false if any deletion fails or an exception occurs, and m_strError
        /// keeps the last error.
        /// </summary>
        public bool deleteFile(List<CollaborationFile> cFiles, CollaborationEntity entity, CollaborationGroup collabGroup, string strIdentity, string strComment, int nFileType = 2)
        {
            bool bRet = true;
            m_strError = "";

            try
            {
                // The file type defaults to 2, the same value addFile uses for files in a group.
                string strType = Convert.ToString(nFileType);

                for (int nCounter = 0; nCounter < cFiles.Count; nCounter++)
                {

                    CollaborationFile cFile = cFiles[nCounter];

                    JObject jobjFileDeleteReq = new JObject();
                    jobjFileDeleteReq.Add("DomainId", entity.Domain);
                    jobjFileDeleteReq.Add("FileId", cFile.FileID);
                    // The identity comes from the strIdentity parameter, not from m_strIdentity.
                    jobjFileDeleteReq.Add("Identity", strIdentity);
                    jobjFileDeleteReq.Add("Comment", strComment);
                    jobjFileDeleteReq.Add("IdentityType", (int)entity.EntityType);
                    jobjFileDeleteReq.Add("FileType", strType);

                    string strRequest = jobjFileDeleteReq.ToString();
                    strRequest = KSecure.SymmIOS.Encrypt(strRequest, KSecure.Constants.IOSEXCHANGE);
                    string strResponse = WSCaller.call(entity.EntityUrl, "file", "delete_file", strRequest, m_strProxyURL, null);
                    string result = strResponse;

                    if (!string.IsNullOrEmpty(result))
                    {
                        JObject jsonResult = JObject.Parse(result);
                        bool bStatus = false;

                        if (jsonResult["Status"] != null)
                        {
                            bStatus = (bool)jsonResult["Status"];

                            // A rejected deletion records the server's Message and moves on, and
                            // the file stays in the group's list.
                            if (!bStatus)
                            {
                                m_strError = (string)jsonResult["Message"];
                                bRet = false;
                            }
                            else
                            {
                                // Only a confirmed deletion removes the file from the group's
                                // Files list. This needs collabGroup and its Files to be non-null,
                                // otherwise the exception ends the loop through the catch below.
                                collabGroup.Files.Remove(cFile);
                            }
                        }
                    }
                    else
                    {
                        bRet = false;
                        m_strError = LocalString.DllLocalization.Failed_to_delete_file_Server_returned_empty_json;
                    }
                }
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Deletes files by Id through delete_file_from_api, taking the Ids as one '|'-separated
        /// string. Per-Id messages go into _jobjError, keyed by Id. It returns false if any Id
        /// fails, a reply is empty or an exception occurs.
        /// </summary>
        public bool deleteFileFromApi(string strFileIds, CollaborationEntity entity, string strIdentity, string strComment, out JObject _jobjError, int nFileType = 2)
        {
            bool bRet = true;
            m_strError = "";

            // _jobjError is always assigned, even if the method later throws and returns false.
            _jobjError = new JObject();

            try {
                string strType = Convert.ToString(nFileType);

                List<string> lstFileId = null;

                // For example, "a|b||c" becomes ["a", "b", "c"] because empty entries are removed.
                // A string with no '|' is used whole as a single Id.
                if (strFileIds.Contains('|')) {
                    lstFileId = strFileIds.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                } else {
                    lstFileId = new List<string>();
                    lstFileId.Add(strFileIds);
                }

                for (int nCounter = 0; nCounter < lstFileId.Count; nCounter++) {

                    // An empty Id, for example from an empty input string without '|', is skipped
                    // without a request.
                    if (!string.IsNullOrEmpty(lstFileId[nCounter])) {
                        JObject jobjFileDeleteReq = new JObject();
                        jobjFileDeleteReq.Add("DomainId", entity.Domain);
                        jobjFileDeleteReq.Add("FileId", lstFileId[nCounter]);
                        jobjFileDeleteReq.Add("Identity", strIdentity);
                        jobjFileDeleteReq.Add("Comment", strComment);
                        jobjFileDeleteReq.Add("IdentityType", (int)entity.EntityType);
                        jobjFileDeleteReq.Add("FileType", strType);

                        string strRequest = jobjFileDeleteReq.ToString();
                        strRequest = KSecure.SymmIOS.Encrypt(strRequest, KSecure.Constants.IOSEXCHANGE);
                        // This endpoint is delete_file_from_api and, unlike deleteFile, passes
                        // mongoSetting. No group list is touched here.
                        string strResponse = WSCaller.call(entity.EntityUrl, "file", "delete_file_from_api", strRequest, m_strProxyURL, mongoSetting);
                        string result = strResponse;
                        if (!string.IsNullOrEmpty(result)) {
                            JObject jsonResult = JObject.Parse(result);
                            bool bStatus = false;

                            if (jsonResult["Status"] != null) {
                                bStatus = (bool)jsonResult["Status"];

                                if (!bStatus) {
                                    m_strError = (string)jsonResult["Message"];
                                    bRet = false;
                                }
                            }

                            // Each Id with a non-empty reply gets an entry holding m_strError as
                            // it stands at this point. That value is empty unless this Id or an
                            // earlier one failed, since the field is cleared only at the start of
                            // the method.
                            _jobjError[lstFileId[nCounter]] = m_strError;

                        } else {
                            // An empty reply sets the error but adds no entry for this Id to
                            // _jobjError.
                            bRet = false;
                            m_strError = LocalString.DllLocalization.Failed_to_delete_file_Server_returned_empty_json;
                        }
                    }
                }
            } catch (Exception ex) {
                m_strError = ex.Message;
                bRet = false;
            }

            return bRet;
        }
    }
}
