/*
 * Decrypts an encoded parameter string and routes a named command to the matching file or folder
 * handler in FileContext. Each handler takes the decrypted JSON text and returns its own result
 * string, which is passed back unchanged. For commands that serve both file kinds, the JSON
 * FileType field picks the path: 2 goes to the collab handler and 1 to the normal one. Optional
 * MongoClientSettings are passed only to the handlers whose signatures take them. Decryption
 * failures and unknown commands come back as a serialized ReturnObject with success set to false.
 */
using System;
using MongoDB.Driver;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;
using System.Security.Cryptography;
using ConfigReader;

namespace CollabService
{
    public partial class FileContext
    {
        /// <summary>
        /// Nothing here catches exceptions, so bad JSON, a FileType that cannot convert to int, or
        /// a null strCommand throws to the caller rather than producing a ReturnObject.
        /// </summary>
        internal string fnExecuteCommand(string strCommand, string strParameters, MongoDB.Driver.MongoClientSettings settings = null)
        {
            // Stays empty when a type-dependent command gets a FileType other than 1 or 2, so
            // callers then receive "" rather than an error object.
            string strResult = string.Empty;
            string strParam = string.Empty;

            // Every handler runs on strParam, the decrypted output, never on the raw
            // strParameters; if Decrypt returns false, no command runs.
            if (true == KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE, out strParam))
            {
                // Lower-casing makes command names case-insensitive, so "Add_File" and "add_file"
                // reach the same case.
                switch (strCommand.ToLower())
                {
                    case "update_file_hash":
                        strResult = fnUpdateCollabFileHash(strParam, settings);
                        break;
                    case "get_root_folder_path_for_file":
                        strResult = fnGetRootPathForFiles(strParam);
                        break;
                    case "update_file_status":
                        // Only FileType 2 is handled here; a FileType 1 request falls through with
                        // an empty result.
                        if (2 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                            strResult = fnUpdateCollabFileStatus(strParam);
                        break;
                    case "get_consumed_storage_size":
                        strResult = fnGetConsumedSize(strParam);
                        break;
                    case "get_list":
                        // The JSON is parsed again for each FileType check, and the two checks are
                        // separate ifs; since one value cannot be both 1 and 2, at most one
                        // handler runs.
                        if (2 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                            strResult = fnGetCollabFileList(strParam);

                        if (1 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                            strResult = fnGetNormalFileList(strParam);

                        break;
                    case "add_file_init":
                        if (2 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                            strResult = fnAddCollabFileInit(strParam, settings);

                        if (1 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                            strResult = fnAddNormalFileInit(strParam);

                        break;
                    case "add_file":
                        // C# gives all switch sections one shared scope, so this ddQuery
                        // declaration is reused by download_file, update_file and delete_file.
                        // Each of those assigns it before reading it.
                        dynamic ddQuery = JsonConvert.DeserializeObject(strParam);
                        if (2 == (int)ddQuery.FileType)
                            strResult = fnAddCollabFile(strParam, settings);

                        if (1 == (int)ddQuery.FileType)
                            strResult = fnAddNormalFile(strParam);

                        break;
                    case "download_file":
                        // Reassigning the shared ddQuery here is required; without it, the
                        // compiler rejects the read of an unassigned local on this path.
                        ddQuery = JsonConvert.DeserializeObject(strParam);
                        if (2 == (int)ddQuery.FileType)
                            strResult = fnDownloadCollabFile(strParam);

                        if (1 == (int)ddQuery.FileType)
                            strResult = fnDownloadNormalFile(strParam);

                        break;
                    case "download_folder":
                        strResult = fnDownloadFolder(strParam, settings);
                        break;
                    case "update_file":
                        ddQuery = JsonConvert.DeserializeObject(strParam);
                        if (2 == (int)ddQuery.FileType)
                            strResult = fnUpdateCollabFile(strParam, settings);

                        if (1 == (int)ddQuery.FileType)
                            strResult = fnUpdateNormalFile(strParam);

                        break;
                    case "delete_file_from_api":
                        // As with update_file_status, only collab files (FileType 2) are handled,
                        // and other types return an empty string.
                        if (2 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                            strResult = fnDeleteCollabFileFromAPI(strParam, settings);

                        break;
                    case "delete_file":
                        ddQuery = JsonConvert.DeserializeObject(strParam);
                        if (2 == (int)ddQuery.FileType)
                            strResult = fnDeleteCollabFile(strParam);

                        if (1 == (int)ddQuery.FileType)
                            strResult = fnDeleteNormalFile(strParam);

                        break;
                    // Routed without a FileType check, as are the remaining commands below; each
                    // handler reads whatever fields it needs from strParam.
                    case "delete_normal_file_by_path":
                        strResult = fnDeleteNormalFileByPath(strParam);
                        break;
                    case "add_trans":
                        strResult = fnAddTransaction(strParam, settings);
                        break;
                    case "get_file_details":
                        strResult = fnGetFileDetails(strParam);
                        break;
                    case "get_folder_details":
                        strResult = fnGetFolderDetails(strParam);
                        break;
                    case "rename_file":
                        strResult = fnRenameFileFolder(strParam);
                        break;
                    case "move_file":
                        strResult = fnMoveFileFolder(strParam);
                        break;
                    case "copy_file":
                        strResult = fnCopyFileFolder(strParam);
                        break;
                    case "undelete_file":
                        strResult = fnUnDeleteCollabFile(strParam);
                        break;
                    case "toggle_review":
                        strResult = fnToggleReviewCollabFile(strParam);
                        break;
                    case "unzip_file":
                        strResult = fnSetFileToUnzip(strParam);
                        break;
                    case "set_status":
                        strResult = fnSetFileStatus(strParam);
                        break;
                    case "make_temp_copy":
                        strResult = fnMakeTemporaryCopy(strParam, settings);
                        break;
                    default:
                        // Unrecognised command names give a failure object with a null payload
                        // instead of throwing, so callers can tell a bad command from a bad
                        // payload.
                        strResult = JsonConvert.SerializeObject(new ReturnObject(false, "Invalid command", null));
                        break;
                }
            }
            else
            {
                // This message is returned only when decryption fails; no command is attempted.
                strResult = JsonConvert.SerializeObject(new ReturnObject(false, "Failed to read input", null));
            }
            // Whatever string the chosen branch produced is returned as is, with no further
            // wrapping or encryption.
            return strResult;
        }
    }
}
