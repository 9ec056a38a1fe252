/*
 * Turns JSON or BSON snapshots of an audit record's new and old data into HTML change-detail text,
 * with one formatter each for file actions, workspace (group) actions, tag updates and a
 * JSON-based path for downloads and content detection. As a side effect these formatters write
 * back into the AuditRecord: they set FullPath and Owner, and some rewrite NewData and OldData
 * with backslashes turned into forward slashes, so callers should read those fields only after
 * formatting. Every value placed into the HTML passes through fnHtmlEncode, and member rights are
 * rendered by getUserAccess. Failures are swallowed or logged through KHelper, and the method
 * returns whatever text was built up to that point. A separate public method asks a remote service
 * to reset a workspace's empty-time marker.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using KSecure;
using KHelperFunctions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MongoDB.Bson.Serialization;

namespace CollaborationDataManager
{
    public partial class LocalWrapper
    {

        /// <summary>
        ///  As Audit trail follows JSON ;
        ///  If there is any change in the json then we send full Data in New Data . 
        ///  For create we have entire new data and for delete we have the 
        ///  To make it more understable we have to remove un necessary details from getting printed
        /// </summary>
        /// <param name="newDataObject"></param>
        /// <param name="action"></param>
        /// <param name="auditRecord"></param>
        private string GetFormatedString(JObject newDataObject, string action, AuditRecord auditRecord)
        {
            // Builds the text by appending "<br />"-prefixed lines for each known key in
            // newDataObject, so a result that lacks a workspace_name line starts with a break. A
            // null newDataObject returns an empty string. Key lookups are case-sensitive JObject
            // lookups.
            string strAuditChanges = "";
            try
            {
                if (newDataObject != null)
                {
                    // JToken values reach fnHtmlEncode directly, and their ToString gives the raw
                    // text for string values and formatted JSON for objects or arrays.
                    if (newDataObject.ContainsKey("workspace_name"))
                    {
                        strAuditChanges = strAuditChanges + @"Workspace name : " + fnHtmlEncode(newDataObject["workspace_name"]);

                    }
                    if (newDataObject.ContainsKey("full_file_path"))
                    {
                        strAuditChanges = strAuditChanges + @"<br />Full file path : " + fnHtmlEncode(newDataObject["full_file_path"]);

                        // The record's FullPath is overwritten here and may be overwritten again
                        // below by FolderPath or FilePath, so the last matching branch decides its
                        // final value.
                        auditRecord.FullPath = newDataObject["full_file_path"].ToString();
                    }
                    if (newDataObject.ContainsKey("modified"))
                    {
                        strAuditChanges = strAuditChanges + @"<br />Modified : " + fnHtmlEncode(newDataObject["modified"]);

                    }

                    // A null action throws at this ToLower call. The outer catch then returns only
                    // the workspace, path and modified lines built so far.
                    if (action.ToLower().Trim() == "explicit_content_detected")
                    {
                        if (newDataObject.ContainsKey("IAScore"))
                        {
                            // The IAScore value is handed over as a string, and
                            // fnGetIAScoreDetails decodes and summarises it. Its output already
                            // starts with "<br/>".
                            strAuditChanges += fnGetIAScoreDetails(newDataObject["IAScore"].ToString());
                        }
                    }
                    if (action.ToLower().Trim() == "download_folder")
                    {
                        if (newDataObject.ContainsKey("FolderPath"))
                        {
                            strAuditChanges = strAuditChanges + @"<br />Downloaded folder: " + fnHtmlEncode(newDataObject["FolderPath"]);

                            auditRecord.FullPath = newDataObject["FolderPath"].ToString();

                            // Owner is the text before the first backslash of FolderPath. For
                            // example, "TeamA\Reports\Q1" gives "TeamA". A path with no backslash
                            // makes the whole path the owner, and a path starting with a backslash
                            // gives an empty owner.
                            auditRecord.Owner = auditRecord.FullPath.Split('\\').First();

                            strAuditChanges = strAuditChanges + @"<br />Owner: " + fnHtmlEncode(auditRecord.Owner);
                        }
                        if (newDataObject.ContainsKey("ActionBy"))
                        {
                            strAuditChanges = strAuditChanges + @"<br />Downloaded By: " + fnHtmlEncode(newDataObject["ActionBy"]);
                        }
                        // This inner try keeps the REST-API details separate. The FileName, ws,
                        // FilePath and downloaded_by keys are read without ContainsKey checks, so
                        // a missing key makes ToString throw. The catch then keeps the lines
                        // appended before the failure and goes on to the classification step.
                        try
                        {
                            // The flag is compared as trimmed text, so only a value whose string
                            // form is exactly "1" turns on this branch. Both the number 1 and the
                            // string "1" match.
                            if (newDataObject.ContainsKey("FromRestApi") && newDataObject["FromRestApi"].ToString().Trim() == "1")
                            {
                                //File Details
                                strAuditChanges = strAuditChanges + @"<br />Downloaded file: " + fnHtmlEncode(newDataObject["FileName"].ToString());
                                strAuditChanges = strAuditChanges + @"<br />Workspace: " + fnHtmlEncode(newDataObject["ws"].ToString());
                                auditRecord.FullPath = newDataObject["FilePath"].ToString();
                                // The FilePath here replaces any FolderPath-derived FullPath and
                                // Owner set just above.
                                auditRecord.Owner = auditRecord.FullPath.Split('\\').First();
                                // An empty first segment happens when FilePath is empty or starts
                                // with a backslash, for example "\share\x". In that case the
                                // optional "owner" key supplies the owner instead.
                                if (string.IsNullOrEmpty(auditRecord.Owner))
                                {
                                    //Add respective member
                                    if (newDataObject.ContainsKey("owner"))
                                    {
                                        auditRecord.Owner = newDataObject["owner"].ToString();
                                    }
                                }
                                strAuditChanges = strAuditChanges + @"<br />Owner: " + fnHtmlEncode(auditRecord.Owner);
                                strAuditChanges = strAuditChanges + @"<br />Downloaded by: " + fnHtmlEncode(newDataObject["downloaded_by"].ToString());
                            }
                        }

                        catch(Exception)
                        {

                        }
                    }
                    // Repeats the REST-API file details of the download_folder branch, but without
                    // the FolderPath lines.
                    if (action.ToLower().Trim() == "download_file_by_api")
                    {
                        if (newDataObject.ContainsKey("ActionBy"))
                        {
                            strAuditChanges = strAuditChanges + @"<br />Downloaded By: " + fnHtmlEncode(newDataObject["ActionBy"]);
                        }
                        try
                        {
                            if (newDataObject.ContainsKey("FromRestApi") && newDataObject["FromRestApi"].ToString().Trim() == "1")
                            {
                                //File Details
                                strAuditChanges = strAuditChanges + @"<br />Downloaded file: " + fnHtmlEncode(newDataObject["FileName"].ToString());
                                strAuditChanges = strAuditChanges + @"<br />Workspace: " + fnHtmlEncode(newDataObject["ws"].ToString());
                                auditRecord.FullPath = newDataObject["FilePath"].ToString();
                                auditRecord.Owner = auditRecord.FullPath.Split('\\').First();
                                if (string.IsNullOrEmpty(auditRecord.Owner))
                                {
                                    //Add respective member
                                    if (newDataObject.ContainsKey("owner"))
                                    {
                                        auditRecord.Owner = newDataObject["owner"].ToString();
                                    }
                                }
                                strAuditChanges = strAuditChanges + @"<br />Owner: " + fnHtmlEncode(auditRecord.Owner);
                                strAuditChanges = strAuditChanges + @"<br />Downloaded by: " + fnHtmlEncode(newDataObject["downloaded_by"].ToString());
                            }
                        }

                        catch (Exception)
                        {

                        }
                    }
                    //Add classification details 
                    try
                    {
                        if (newDataObject.ContainsKey("classification"))

                        {
                            if (!string.IsNullOrEmpty(newDataObject["classification"].ToString()))
                            {
                                strAuditChanges = strAuditChanges + @"<br/> Classification: " + fnHtmlEncode(newDataObject["classification"].ToString());
                            }
                        }

                        if (newDataObject.ContainsKey("Classification"))

                        {
                           if(!string.IsNullOrEmpty(newDataObject["Classification"].ToString()))
                           {
                            strAuditChanges = strAuditChanges + @"<br/> Classification: " + fnHtmlEncode(newDataObject["Classification"].ToString());
                           }
                        }
                    }
                    catch(Exception)
                    {

                    }
                                     
                }
         
            }
            catch (Exception)
            {

            }
            return strAuditChanges;
        }

        /// <summary>
        /// Passes strData through KHelper.fnConvertFromBase64ForUTF8 and parses the result as JSON.
        /// It reports only the scan_result entry with the highest numeric "value". Any failure,
        /// such as a missing scan_result array or a parse error, returns the text built so far,
        /// which may be just the "IA Result" header or an empty string.
        /// </summary>
        private string fnGetIAScoreDetails(string strData)
        {
            string strComment = "";

            try
            {
                if (!string.IsNullOrEmpty(strData))
                {
                    strData = KHelper.fnConvertFromBase64ForUTF8(strData);

                    if (!string.IsNullOrEmpty(strData))
                    {
                        strComment += "<br/><b>IA Result</b>";

                        JObject objIA = JObject.Parse(strData);

                        JToken[] scanResults = objIA["scan_result"].ToArray();

                        string strName = "";

                        float flValue = 0f;

                        // Keeps a running maximum that starts at 0 and only replaces it on a
                        // strictly greater value. With values "0.2", "0.9", "0.9" the first 0.9
                        // entry wins. Zero, negative and unparsable values are never chosen, and
                        // float.TryParse follows the current culture.
                        foreach (JToken item in scanResults)
                        {
                            float flTempValue;
                            if (float.TryParse(item["value"].ToString(), out flTempValue))
                            {
                                if (flTempValue > flValue)
                                {
                                    flValue = flTempValue;

                                    strName = item["Name"].ToString();

                                }
                            }
                        }

                        // When no entry rose above 0, only the "IA Result" header is returned
                        // without a name/value line. The value itself is appended through the
                        // float's default ToString and is not HTML-encoded.
                        if (!flValue.Equals(0f))
                        {
                            //Add best value
                            strComment += "<br/><b>" + fnHtmlEncode(strName) + "</b>:"+ flValue;
                        }

                    }
                }
            }
            catch (Exception)
            {


            }

            return strComment;
        }

        /// <summary>
        /// Returning  single Comment but we will have mupltiple comments from multiple files and groups . Need to draw attention to generate multiple comments in one field
        /// </summary>
        /// <param name="auditRecord"></param>
        /// <returns> Changes Details which are then inserted into field change Details in table Audit Records </returns>
        private string getAuditChangesForFileAction(AuditRecord auditRecord)
        {
            // Chooses which snapshot describes the file, parses it as BSON and appends labelled
            // lines for path, version, last transaction comment, owner, classification and
            // move/copy/rename details. FullPath and Owner on auditRecord are set along the way,
            // and NewData and OldData are rewritten in place.
            StringBuilder stringBuilder = new StringBuilder();
            
            try
            {
                if (!string.IsNullOrEmpty(auditRecord.NewData))
                {
                    auditRecord.NewData = auditRecord.NewData.Replace("\\\\", "/");
                    auditRecord.NewData = auditRecord.NewData.Replace("\\", "/");
                }
                string strData = auditRecord.NewData;

                // OldData is left untouched for add_file, because that action reads group_owner
                // from OldData below and does not use it as the file snapshot.
                if (!string.IsNullOrEmpty(auditRecord.OldData) && auditRecord.Action != "add_file")
                {
                    auditRecord.OldData = auditRecord.OldData.Replace("\\\\", "/");
                    auditRecord.OldData = auditRecord.OldData.Replace("\\", "/");
                }
                // For delete and copy actions the old snapshot describes the file, so it replaces
                // NewData as the source. That only happens when OldData is non-empty.
                if ((auditRecord.Action == "delete_file" || auditRecord.Action == "copy_file" || auditRecord.Action == "copy_folder")
                    && !string.IsNullOrEmpty(auditRecord.OldData))
                {
                    if (!string.IsNullOrEmpty(auditRecord.OldData))
                    {
                        strData = auditRecord.OldData;
                    }
                }

                //Get Owner Name
                if (auditRecord.Action == "add_file" && !string.IsNullOrEmpty(auditRecord.OldData))
                {
                    // Sets Owner from the old snapshot's group_owner. Parse failures are ignored.
                    // A later "Owner" field in the file snapshot overwrites this value.
                    try
                    {
                        JObject strDoc = JObject.Parse(auditRecord.OldData);

                        if (strDoc != null)
                        {
                            if (strDoc["group_owner"] != null)
                            {
                                auditRecord.Owner = strDoc["group_owner"].ToString();
                            }
                        }
                        ;
                    }
                    catch (Exception)
                    {

                    }

                }

                //Add api
                if (auditRecord.Action == "add_file_from_api" && !string.IsNullOrEmpty(auditRecord.OldData))
                {
                    try
                    {
                        JObject strDoc = JObject.Parse(auditRecord.OldData);

                        if (strDoc != null)
                        {
                            if (strDoc["group_owner"] != null)
                            {
                                auditRecord.Owner = strDoc["group_owner"].ToString();
                            }
                        }
                        ;
                    }
                    catch (Exception)
                    {

                    }
                }
                // BsonSerializer.Deserialize parses the JSON text. An empty or invalid strData
                // throws here, and the outer catch logs the error and returns an empty string.
                BsonDocument bsonDocument = BsonSerializer.Deserialize<BsonDocument>(strData);

                if (bsonDocument != null)
                {

                    stringBuilder = new StringBuilder("");
                    if (bsonDocument.Contains("FullPath"))
                    {
                        stringBuilder.Append("File Name: : ");
                        // AsString throws on a non-string FullPath, and the outer catch then ends
                        // the whole method with the text built so far.
                        stringBuilder.Append(fnHtmlEncode((bsonDocument["FullPath"].AsString == null) ? "" : bsonDocument["FullPath"].AsString));
                        auditRecord.FullPath = bsonDocument["FullPath"].AsString == null ? "" : bsonDocument["FullPath"].AsString;
                    }
                    if (bsonDocument.Contains("CurrentVersion"))
                    {
                        stringBuilder.Append("<br/>  Version Number : ");
                        stringBuilder.Append(fnHtmlEncode(bsonDocument["CurrentVersion"] == null ? "" : bsonDocument["CurrentVersion"]));
                    }
                    // Only update_file actions produce a Comment line. The comment is taken from
                    // the last element of Transactions (index count - 1).
                    if (bsonDocument.Contains("Transactions") && bsonDocument["Transactions"].AsBsonArray != null
                        && !string.IsNullOrEmpty(auditRecord.Action))
                    {
                        int count = bsonDocument["Transactions"].AsBsonArray.Count;
                        if (auditRecord.Action.Equals("update_file", StringComparison.OrdinalIgnoreCase))
                        {
                            stringBuilder.Append("<br/> Comment: ");
                            if (bsonDocument.Contains("Comment"))
                            {
                                stringBuilder.Append(fnHtmlEncode(bsonDocument["Transactions"][count - 1]["Comment"] == null ? "" : bsonDocument["Transactions"][count - 1]["Comment"]));
                            }
                        }

                    }
                    if (bsonDocument.Contains("Owner"))
                    {
                        stringBuilder.Append("<br/>  Owner : ");
                        stringBuilder.Append(fnHtmlEncode(bsonDocument["Owner"] == null ? "" : bsonDocument["Owner"]));
                        // This overrides any Owner taken from group_owner above, because the file
                        // snapshot's own Owner field is read later.
                        auditRecord.Owner = bsonDocument["Owner"] == null ? "" : bsonDocument["Owner"].AsString;
                    }
                 
                    //Log for classification
                    try
                    {
                        // The classification line has its own try, so a non-string value only
                        // drops this line and the move/copy text after it is still built.
                        if (bsonDocument.Contains("Classification"))
                        {
                            if (!string.IsNullOrEmpty(bsonDocument["Classification"].AsString))
                            {
                                stringBuilder.Append(@"<br/>Classified as:  ");
                                stringBuilder.Append(fnHtmlEncode(bsonDocument["Classification"].AsString));
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }



                    //For Move and rename
                    string strTemp = "";
                    // Picks a label for move, copy and rename actions. Move_file, move_folder and
                    // rename_folder then read OldData as a second document, while the copy actions
                    // use the raw NewData text.
                    if (!string.IsNullOrEmpty(auditRecord.Action) && (auditRecord.Action == ("copy_file")
                        || auditRecord.Action == ("move_folder") || auditRecord.Action == ("copy_folder") || auditRecord.Action == ("move_file")) || auditRecord.Action == ("rename_folder"))
                    {
                        switch (auditRecord.Action)
                        {
                            case "copy_file":
                                strTemp = ("File copied") + " :";
                                break;
                            case "move_folder":
                                strTemp = ("Folder moved");
                                break;
                            case "copy_folder":
                                strTemp = ("Folder copied");
                                break;
                            case "move_file":
                                strTemp = ("File moved");
                                break;
                            case "rename_folder":
                                strTemp = ("Folder renamed");
                                break;
                        }
                        if ("move_file"== auditRecord.Action || auditRecord.Action == ("move_folder") || "rename_folder"== auditRecord.Action)
                        {
                            if (!string.IsNullOrEmpty(auditRecord.OldData))
                            {
                                // OldData is normalised again here with a single-backslash replace
                                // only. For these actions it was already normalised above, so this
                                // mainly guards the raw text.
                                strData = auditRecord.OldData.Replace("\\", "/");

                                BsonDocument bsonDocument1 = BsonSerializer.Deserialize<BsonDocument>(strData);

                                if (bsonDocument1 != null)
                                {
                                    //Add from value
                                    if (bsonDocument.Contains("FullPath"))
                                    {
                                        // Writes the label, then the parsed document's FullPath,
                                        // then "=>" and the OldData document's FullPath. If the
                                        // second document has no FullPath, only the first path is
                                        // written.
                                        stringBuilder.Append("<br/>" + strTemp);
                                        stringBuilder.Append((": <br/>&nbsp&nbsp&nbsp "));
                                        stringBuilder.Append(fnHtmlEncode(bsonDocument["FullPath"] == null ? "" : bsonDocument["FullPath"]));
                                        if (bsonDocument1.Contains("FullPath"))
                                        {
                                            stringBuilder.Append("  =>  ").Append(fnHtmlEncode(bsonDocument1["FullPath"] == null ? "" : bsonDocument1["FullPath"]));

                                        }

                                        //Get classification level for source doccument

                                        if (bsonDocument1 != null && bsonDocument1.Contains("Classification") && !string.IsNullOrEmpty(bsonDocument1["Classification"].ToString()))
                                        {
                                            stringBuilder.Append("<br/>Source classification  =>  ").Append(fnHtmlEncode(bsonDocument1["Classification"]));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For copy_file and copy_folder the parsed document came from OldData.
                            // The line therefore shows that FullPath followed by the whole
                            // normalised NewData text, HTML-encoded.
                            if (bsonDocument.Contains("FullPath"))
                            {
                                stringBuilder.Append(@"<br/>");
                                stringBuilder.Append(strTemp);
                                stringBuilder.Append(": <br/>&nbsp&nbsp&nbsp ");
                                stringBuilder.Append(fnHtmlEncode(bsonDocument["FullPath"] == null ? "" : bsonDocument["FullPath"]));
                                stringBuilder.Append("  =>  ");
                                stringBuilder.Append(fnHtmlEncode(auditRecord.NewData == null ? "" : auditRecord.NewData));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged through KHelper with this method's signature. The caller
                // then gets the partial text instead of an error.
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return stringBuilder.ToString();
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returning  single Comment but we will have mupltiple comments from multiple files and groups . Need to draw attention to generate multiple comments in one field
        /// </summary>
        /// <param name="auditRecord"></param>
        /// <returns> Changes Details which are then inserted into field change Details in table Audit Records </returns>
        private string getAuditChangesForWorkSpaceAction(AuditRecord auditRecord)
        {

            // Handles add_group and edit_group. For add_group it lists the workspace name, every
            // member's rights and an optional classification. For edit_group it compares NewData
            // with OldData and reports name changes, removed, modified and added members, tag and
            // tagging-flag changes, and classification changes.
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                string strData = "";
                if (!string.IsNullOrEmpty(auditRecord.NewData))
                {
                    auditRecord.NewData = auditRecord.NewData.Replace("\\\\", "/");
                    auditRecord.NewData = auditRecord.NewData.Replace("\\", "/");
                    strData = auditRecord.NewData;
                }
                // Only delete_file and copy_file switch the source to OldData. Workspace actions
                // such as edit_group keep NewData as the document that fills dicUserBeforeChange.
                if (!string.IsNullOrEmpty(auditRecord.Action) && (auditRecord.Action == ("delete_file") || auditRecord.Action == ("copy_file")))
                {
                    if (!string.IsNullOrEmpty(auditRecord.OldData))
                    {
                        auditRecord.OldData = auditRecord.OldData.Replace("\\\\", "/");
                        auditRecord.OldData = auditRecord.OldData.Replace("\\", "/");
                        strData = auditRecord.OldData;
                    }
                }


                // An empty strData, for example when NewData is empty and the action is not a
                // delete or copy, makes this throw. The method then logs the error and returns an
                // empty string.
                BsonDocument bsonDocument = BsonSerializer.Deserialize<BsonDocument>(strData);

                if (bsonDocument != null)
                {
                    //Users dic List
                    Dictionary<string, string> dicUserBeforeChange = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, string> dicUserAfterChange = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    if ( !string.IsNullOrEmpty(auditRecord.Action) && ("add_group" == auditRecord.Action || "edit_group" == auditRecord.Action))
                    {
                        if ("add_group" == auditRecord.Action && bsonDocument.Contains("Name"))
                        {
                            stringBuilder.Append(("Workspace added") + ":<br/>");
                            stringBuilder.Append(fnHtmlEncode(bsonDocument["Name"].AsString));
                            stringBuilder.Append("<br/>" + ("Members") + ": <br/>");
                            try
                            {
                                // Owner is read from NewData for add_group. A missing or
                                // non-string Owner is ignored, leaving the record's Owner
                                // unchanged.
                                auditRecord.Owner = bsonDocument["Owner"].AsString;
                            }
                            catch (Exception)
                            {

                            }
                        }

                        if (bsonDocument.Contains("MemberRights"))
                        {
                            for (int i = 0; i < bsonDocument["MemberRights"].AsBsonArray.Count; i++)
                            {
                                // For add_group each member's rights string is appended directly,
                                // with no separator between members. For edit_group only the first
                                // entry per identity is kept in the map.
                                string strTemp = getUserAccess(bsonDocument, i);

                                if ("add_group" == auditRecord.Action)
                                {
                                    stringBuilder.Append(fnHtmlEncode(strTemp));
                                }
                                else
                                {
                                    if (!dicUserBeforeChange.Keys.Contains(bsonDocument["MemberRights"][i]["Identity"].AsString))
                                    {
                                        dicUserBeforeChange.Add(bsonDocument["MemberRights"][i]["Identity"].AsString, strTemp.ToString());
                                    }
                                }
                                strTemp = "";
                            }
                        }

                        //Add Classification Detail if present
                        if ("add_group" == auditRecord.Action && bsonDocument.Contains("Name"))
                        {
                            string strClassification = "";
                            // Classification uses the lower-case key here, unlike the capitalised
                            // key in the file formatter.
                            if (bsonDocument.Names.Contains("classification"))
                            {
                                if (!string.IsNullOrEmpty(bsonDocument["classification"].ToString()))
                                {
                                    strClassification = bsonDocument["classification"].ToString();
                                    stringBuilder.Append("<br/>Classified: " + fnHtmlEncode(strClassification) + "<br/>");
                                }
                            }

                        }
                    }
                    if ("edit_group" == auditRecord.Action)
                    {
                        // OldData is parsed without the slash normalisation applied to NewData. An
                        // empty or invalid OldData throws and ends the method through the outer
                        // catch.
                        BsonDocument oldDoc = BsonSerializer.Deserialize<BsonDocument>(auditRecord.OldData);
                        if (oldDoc != null)
                        {

                            try
                            {
                                // For edit_group the Owner comes from the old snapshot, and a
                                // failure to read it is ignored.
                                auditRecord.Owner = oldDoc["Owner"].AsString;
                            }
                            catch (Exception)
                            {

                            }
                            if (oldDoc.Contains("Name") && bsonDocument.Contains("Name")
                                && !oldDoc["Name"].AsString.Equals(bsonDocument["Name"].AsString))
                            {
                                stringBuilder.Append("Workspace modified:<br/>" + (" Name changed") + ":   " + fnHtmlEncode(oldDoc["Name"].AsString) + " => " + fnHtmlEncode(bsonDocument["Name"].AsString) + "<br/>");
                            }

                            bool isFirst = false;

                            //Load Member Change details
                            if (oldDoc.Contains("MemberRights"))
                            {
                                for (int i = 0; i < oldDoc["MemberRights"].AsBsonArray.Count; i++)
                                {
                                    bool isDeleted = false;
                                    // An OldData member that is missing from NewData is reported
                                    // as removed and gets no rights comparison.
                                    if (!dicUserBeforeChange.Keys.Contains(oldDoc["MemberRights"][i]["Identity"].AsString))
                                    {
                                        stringBuilder.Append("<br/>Member Removed:<br/>");
                                        stringBuilder.Append(fnHtmlEncode(oldDoc["MemberRights"][i]["Identity"].AsString) + "<br/>");
                                        isDeleted = true;
                                    }
                                    if (!isDeleted)
                                    {
                                        string strTemp = "";

                                        strTemp = getUserAccess(oldDoc, i);

                                        if (!dicUserAfterChange.Keys.Contains(oldDoc["MemberRights"][i]["Identity"].AsString))
                                        {
                                            dicUserAfterChange.Add(oldDoc["MemberRights"][i]["Identity"].AsString, strTemp.ToString());
                                        }
                                        //Check access modified
                                        if (dicUserBeforeChange.Keys.Contains(oldDoc["MemberRights"][i]["Identity"].AsString)
                                            && strTemp.ToString() != dicUserBeforeChange[oldDoc["MemberRights"][i]["Identity"].AsString])
                                        {
                                            // The "Access modified" header is written once. Later
                                            // members skip it because the text built so far
                                            // already contains that phrase.
                                            if (!stringBuilder.ToString().Contains("Access modified"))
                                            {
                                                stringBuilder.Append(("Access modified") + ":<br/>");
                                            }
                                            stringBuilder.Append(fnHtmlEncode(dicUserBeforeChange[oldDoc["MemberRights"][i]["Identity"].AsString]));
                                            stringBuilder.Append("<br/> =>");
                                            // The OldData rights string is printed after "=>" with
                                            // its identity and every colon removed. For example,
                                            // "team-user- Write, " becomes "- Write, ".
                                            stringBuilder.Append(fnHtmlEncode(strTemp.Replace(oldDoc["MemberRights"][i]["Identity"].AsString, "").Replace(":", "")));
                                        }


                                    }
                                }
                            }

                            isFirst = false;
                            // Members found in NewData whose identity never reached
                            // dicUserAfterChange, meaning they were absent from OldData, are
                            // listed under a one-time "Members added" header. Each entry is
                            // prefixed with ":".
                            foreach (KeyValuePair<string, string> keyValue in dicUserBeforeChange)
                            {                                //Check for added

                                if (!dicUserAfterChange.Keys.Contains(keyValue.Key))
                                {
                                    if (!isFirst)
                                    {
                                        stringBuilder.Append(("Members added") + ":<br/>");
                                        isFirst = true;
                                    }
                                    stringBuilder.Append(":");
                                    stringBuilder.Append(fnHtmlEncode(keyValue.Value)).Append("<br/>");
                                }
                            }


                            //Check  for other changes
                            bool isAdditionalFlag = false;
                            // Tags are compared by the string form of the whole BSON value, so a
                            // reordered array counts as a change.
                            if (bsonDocument.Names.Contains("tags") && !((object)bsonDocument["tags"]).ToString().Equals(((object)oldDoc["tags"]).ToString()))
                            {

                                stringBuilder.Append("<br/> Tags changed:="+fnHtmlEncode(((object)bsonDocument["tags"]).ToString()));

                                isAdditionalFlag = true;
                            }

                            // The old side falls back to BsonNull when allow_file_tagging is
                            // absent. Both sides are lower-cased and trimmed first, so "True" and
                            // "true" compare equal.
                            if (!((object)bsonDocument["allow_file_tagging"]).ToString().ToLower().Trim().Equals(((object)oldDoc.GetValue("allow_file_tagging", BsonNull.Value)).ToString().ToLower().Trim()))
                            {

                                stringBuilder.Append("<br/> Allow File tagging changed:=" + fnHtmlEncode(((object)bsonDocument["allow_file_tagging"]).ToString()));

                                isAdditionalFlag = true;
                            }


                            //Add classification level changes


                            try
                            {
                                // A level counts as present only when the key exists, its string
                                // form is non-empty and it is not BsonNull. The three checks below
                                // then cover changed, removed and added. For example, old
                                // "Internal" with no new level gives "Internal removed". Whenever
                                // both levels are non-empty, the changed line is written.
                                string strOldLevel = "";
                                if (oldDoc.Names.Contains("classification"))
                                {
                                    if (!string.IsNullOrEmpty(((object)oldDoc["classification"]).ToString()) && oldDoc["classification"]!= BsonNull.Value)
                                    {
                                        strOldLevel = ((object)oldDoc["classification"]).ToString();
                                    }
                                }

                                string strNewLevel = "";
                                if (bsonDocument.Names.Contains("classification"))
                                {
                                    if (!string.IsNullOrEmpty(((object)bsonDocument["classification"]).ToString()) && bsonDocument["classification"] != BsonNull.Value)
                                    {
                                        strNewLevel = ((object)bsonDocument["classification"]).ToString();
                                    }
                                }
                                if (!string.IsNullOrEmpty(strOldLevel) && !string.IsNullOrEmpty(strNewLevel))
                                {
                                    stringBuilder.Append("<br/> Classification: changed from " + fnHtmlEncode(strOldLevel) + " To " + fnHtmlEncode(strNewLevel));
                                }
                                if (!string.IsNullOrEmpty(strOldLevel) && string.IsNullOrEmpty(strNewLevel))
                                {
                                    stringBuilder.Append("<br/> Classification:  " + fnHtmlEncode(strOldLevel) + " removed");
                                }
                                if (string.IsNullOrEmpty(strOldLevel) && !string.IsNullOrEmpty(strNewLevel))
                                {
                                    stringBuilder.Append("<br/> Classification:  " + fnHtmlEncode(strNewLevel) + " added to the workspace.");
                                }
                            }
                            catch (Exception)
                            {

                            }


                            // The workspace name is appended only when a tags or tagging-flag line
                            // was written above.
                            if (isAdditionalFlag)
                                stringBuilder.Append(@"<br/> Workspace Name:=" + fnHtmlEncode(bsonDocument["Name"].AsString));

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return stringBuilder.ToString();
            }


            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returning  single Comment but we will have mupltiple comments from multiple files and groups . Need to draw attention to generate multiple comments in one field
        /// </summary>
        /// <param name="auditRecord"></param>
        /// <returns> Changes Details which are then inserted into field change Details in table Audit Records </returns>
        private string getAuditChangesForWorkSpaceUpdateTagAction(AuditRecord auditRecord)
        {

            // Formats the update_tag payload from NewData. It appends the Workspace,
            // AffectedFiles, Folders and Tags fields in that order, each using the string form of
            // its BSON value. Any other action returns an empty string, and each line starts with
            // "<br/>".
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                string strData = "";
                if (!string.IsNullOrEmpty(auditRecord.NewData))
                {
                    auditRecord.NewData = auditRecord.NewData.Replace("\\\\", "/");
                    auditRecord.NewData = auditRecord.NewData.Replace("\\", "/");
                    strData = auditRecord.NewData;
                }


                // An empty NewData leaves strData empty, so deserialising throws and the method
                // returns an empty string after logging.
                BsonDocument bsonDocument = BsonSerializer.Deserialize<BsonDocument>(strData);

                if (bsonDocument != null)
                {
                    if ("update_tag" == auditRecord.Action)
                    {
                        if (bsonDocument != null)
                        {
                            if (bsonDocument.Names.Contains("Workspace"))
                            {
                           
                                stringBuilder.Append("<br/> Workspace:=" + fnHtmlEncode(((object)bsonDocument["Workspace"]).ToString()));
                            }
                            if (bsonDocument.Names.Contains("AffectedFiles"))
                            {
                               
                                stringBuilder.Append("<br/> Files Affected:=" + fnHtmlEncode(((object)bsonDocument["AffectedFiles"]).ToString()));
                            }
                            if (bsonDocument.Names.Contains("Folders"))
                            {
                              
                                stringBuilder.Append("<br/> Folders:=" + fnHtmlEncode(((object)bsonDocument["Folders"]).ToString()));
                            }
                            if (bsonDocument.Names.Contains("Tags"))
                            {
                              
                                stringBuilder.Append("<br/> Updated Tags:=" + fnHtmlEncode(((object)bsonDocument["Tags"]).ToString()));
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return stringBuilder.ToString();
            }


            return stringBuilder.ToString();
        }

        /// <summary>
        /// This is the funciton to get the access details
        /// </summary>
        /// <param name="bsonDocument"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private string getUserAccess(BsonDocument bsonDocument, int index)
        {
            // Renders one MemberRights entry as the identity, a hyphen and the labels of its true
            // flags. For example, Identity "team-user" with HasWrite, HasDownload and Reviewer set
            // gives "team-user- Write,  Download, Reviewer.". An out-of-range index or a
            // non-boolean flag throws, is logged and returns the partial string.
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                if (bsonDocument != null && bsonDocument.Contains("MemberRights"))
                {
                    BsonDocument bsonDocMemAccess = bsonDocument["MemberRights"].AsBsonArray[index].AsBsonDocument;
                    stringBuilder.Append(bsonDocument["MemberRights"][index]["Identity"].AsString);
                    stringBuilder.Append("-");
                    // Each flag is checked for presence first, so an absent flag adds nothing
                    // instead of throwing. Only a present, non-boolean value reaches the catch.
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("HasWrite")) ? (bsonDocument["MemberRights"][index]["HasWrite"].AsBoolean ? (" Write, ") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("HasDelete")) ? (bsonDocument["MemberRights"][index]["HasDelete"].AsBoolean ? (" Delete, ") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("HasDownload")) ? (bsonDocument["MemberRights"][index]["HasDownload"].AsBoolean ? (" Download, ") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("HasAddFile")) ? (bsonDocument["MemberRights"][index]["HasAddFile"].AsBoolean ? (" Add file, ") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("CanSeeOtherMembers")) ? (bsonDocument["MemberRights"][index]["CanSeeOtherMembers"].AsBoolean ? ("Can see other members.") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("Reviewer")) ? (bsonDocument["MemberRights"][index]["Reviewer"].AsBoolean ? ("Reviewer.") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("ManageMembers")) ? (bsonDocument["MemberRights"][index]["ManageMembers"].AsBoolean ? ("ManageMembers.") : "") : "");
                    stringBuilder.Append((bsonDocMemAccess.Names.Contains("MemberNotifications")) ? (bsonDocument["MemberRights"][index]["MemberNotifications"].AsBoolean ? ("MemberNotifications.") : "") : "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return stringBuilder.ToString();
            }
            return stringBuilder.ToString();
        }

        private static string fnHtmlEncode(object value)
        {
            // Returns an empty string for C# null and otherwise HTML-encodes the value's ToString,
            // which is how JTokens and BsonValues turn into display text.
            return value == null ? "" : System.Net.WebUtility.HtmlEncode(value.ToString());
        }

        public bool fnResetEmptyWorkspaceTime(string strGroupID, CollaborationEntity entity)
        {
            // Sends GroupID, DomainId and the numeric IdentityType as JSON, passed through
            // SymmIOS.Encrypt with Constants.IOSEXCHANGE, to the
            // "group"/"reset_empty_workspace_time" call at entity.EntityUrl through m_strProxyURL.
            // It returns false only when the response carries Status false, and then stores its
            // Message in m_strError.
            bool bRetVal = true;
            try
            {
                JObject jOb = new JObject();
                jOb.Add("GroupID", strGroupID);
                jOb.Add("DomainId", entity.Domain);
                jOb.Add("IdentityType", (int)entity.EntityType);

                string strData = jOb.ToString();
                // The JSON is encrypted before sending, and the response is parsed as plain JSON
                // below.
                strData = SymmIOS.Encrypt(strData, Constants.IOSEXCHANGE);
               
                string strResult = WSCaller.call(entity.EntityUrl, "group", "reset_empty_workspace_time", strData, this.m_strProxyURL);

                string strMessage = strResult;
                if (!(String.IsNullOrEmpty(strMessage)))
                {
                    JObject oMessage1 = JObject.Parse(strMessage);

                    bool bStatus = false;
                    Newtonsoft.Json.Linq.JToken oToken;



                    // A response without a Status field leaves the result true. The cast to bool
                    // throws on a non-boolean Status, and that exception is swallowed below.
                    oToken = oMessage1["Status"];
                    if (oToken != null)
                    {

                        bStatus = (bool)(oMessage1["Status"]);
                        if (bStatus == false)
                        {

                            this.m_strError = (string)oMessage1["Message"];
                            bRetVal = false;
                        }


                    }
                }
                else
                {
                    // An empty response sets m_strError to the localized message while the return
                    // value stays true.
                    this.m_strError = LocalString.DllLocalization.Failed_to_set_empty_WS_time;

                }
            }
            catch (Exception ex)
            {
            }
            // Any exception from encryption, the call or parsing is swallowed, and the method
            // returns bRetVal as it stood at that point.
            return bRetVal;
        }

    }
}
