/*
 * Holds one collaboration group's settings, members and files, and converts the group to and from
 * JSON with Newtonsoft's JObject. getGroupJson builds the full object, with optional key fields
 * and a caller time-zone offset, and is the format that setGroupJson reads back.
 * getGroupJsonForAPI writes a variant with different key names, a raw content date and key fields
 * under other names. Both writers get each member's JSON from
 * CollaborationGroupMember.getMembersJson and join the results into a MemberRights array, while
 * the reader rebuilds members flag by flag. The reader fills fields in order and stops at the
 * first conversion failure it doesn't catch locally, so fields after a bad value keep their
 * earlier contents.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CollaborationDataManager{
    [Serializable]
    public class CollaborationGroup
    {
        /// <summary>
        /// Gives every field a defined starting value so that both writers work on a fresh object.
        /// Text fields start empty, both dates start at DateTime.MinValue, status starts at 1, and
        /// the folder list starts null, which getGroupJson then omits. ModifiedOn starts as the
        /// current UTC time in yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public CollaborationGroup()
        {
            m_strDescription = "";
            m_strEncryptionKey = "";
            m_strKeyGXK = "";
            m_strModifiedOn = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            m_strComment = "";
            lstFiles = new List<CollaborationFile>();
            lstMembers = new List<CollaborationGroupMember>();
            m_strGroupID = "";
            m_strOwner = "";
            m_strName = "";
            m_content_modified_date = DateTime.MinValue;
            m_valid_till = DateTime.MinValue;
            notification_attributes = 0;
            m_nstatus = 1;
            yoti_verification = 0;
            m_nFileCount = 0;
            m_bLoaded = false;
            m_strTopLevelFolders = null;
            email_attributes = "";
            workspace_created_from_api = 0;
            m_bAllowFileTagging = false;
            m_strTags = "";
            m_strClassfication = "";
        }

        /// <summary>
        /// Builds the JSON that setGroupJson reads back: names, dates, flags and the members array,
        /// plus KeyGXK and EncryptionKey only when bKeyDetails is true. Comment is always written
        /// empty, so a round trip through setGroupJson clears it. If any step throws, the exception
        /// is swallowed and the caller gets the template string assigned before the object is
        /// built.
        /// </summary>
        public string getGroupJson(bool bKeyDetails = true,string strTimeZoneOffset = "")
        {
            String strjson = "";
            try
            {
                strjson = "{\"Name\" : \"{0}\",\"Comment\" : \"{1}\",\"Owner\" : \"{2}\",\"MemberRights\" : [{3}]}";
                JObject objData = new JObject();
                objData.Add("Name", m_strName);
                objData.Add("Comment", "");
                objData.Add("Owner", m_strOwner);
                if (bKeyDetails)
                {
                    objData.Add("KeyGXK", m_strKeyGXK);
                    objData.Add("EncryptionKey", m_strEncryptionKey);
                }
                objData.Add("Description", m_strDescription);
                // ModifiedOn and content_modified_date go through the UtilityHelper time-zone
                // helpers with the caller's offset, and the content date is then formatted as
                // dd-MMM-yyyy HH:mm:ss.
                objData.Add("ModifiedOn", UtilityHelper.fnProcessTimeZone(m_strModifiedOn, strTimeZoneOffset));
                objData.Add("content_modified_date", UtilityHelper.fnProessTimeZone(m_content_modified_date, strTimeZoneOffset).ToString("dd-MMM-yyyy HH:mm:ss"));
                // Id is left out when GroupID is null or empty, and setGroupJson then reads a null
                // GroupID from this output.
                if (!String.IsNullOrEmpty(m_strGroupID))
                {
                    objData.Add("Id", m_strGroupID);
                }
                // DateTime.MinValue marks an unset valid_till and is written as the formatted
                // minimum date. A set value goes through fnProcessTimeZone with an empty offset,
                // so strTimeZoneOffset does not apply here, and it is then parsed again and cut to
                // minutes.
                if (m_valid_till != DateTime.MinValue)
                {
                    var trans_date = UtilityHelper.fnProcessTimeZone(m_valid_till.ToString("yyyy-MM-dd HH:mm:ss"), "");
                    objData.Add("valid_till", Convert.ToDateTime(trans_date).ToString("yyyy-MM-dd HH:mm"));
                }
                else
                {
                    objData.Add("valid_till", DateTime.MinValue.ToString("yyyy-MM-dd HH:mm"));
                }
                objData.Add("email_attributes", email_attributes);
                // These numeric fields are written as strings, and the int conversions in
                // setGroupJson accept the numeric strings back.
                objData.Add("workspace_created_from_api", workspace_created_from_api.ToString());
                objData.Add("Status", m_nstatus.ToString());
                objData.Add("notification_attributes", m_nnotification_attributes.ToString());
                objData.Add("yoti_verification", yoti_verification.ToString());
                // file_count and allow_file_tagging stay a native JSON number and boolean, unlike
                // the string-valued status fields around them.
                objData.Add("file_count", m_nFileCount);
                objData.Add("loaded", m_bLoaded.ToString());
                // top_level_folders appears only when it is non-empty, and setGroupJson also
                // ignores blank values for it.
                if (!String.IsNullOrEmpty(m_strTopLevelFolders))
                {
                    objData.Add("top_level_folders", m_strTopLevelFolders);
                }
                objData.Add("allow_file_tagging", m_bAllowFileTagging);
                objData.Add("tags", m_strTags);
                objData.Add("classification", m_strClassfication);
                JArray objMembersJson = new JArray();
                String strMembers = "";
                if (this.lstMembers != null && this.lstMembers.Count > 0)
                {

                    // With two members whose getMembersJson returns A and B, strMembers becomes
                    // "A,B,", and after TrimEnd and the brackets it becomes "[A,B]". With no
                    // members it becomes "[]". JArray.Parse throws if a member string is not valid
                    // JSON, and the whole method then returns the template string.
                    for (int nindex = 0; nindex < this.lstMembers.Count; nindex++)
                    {
                        string strMemberJson = this.lstMembers[nindex].getMembersJson();
                        strMembers += strMemberJson + ",";
                    }

                }
                strMembers = strMembers.TrimEnd(',');
                strMembers = "[" + strMembers + "]";
                objMembersJson = JArray.Parse(strMembers);
                objData.Add("MemberRights", objMembersJson);
                string strMainJson = objData.ToString();
                strjson = strMainJson;
            }
            catch (Exception)
            {
            }
            return strjson;
        }

        /// <summary>
        /// This variant always writes Id, never writes Comment, and names the tagging fields
        /// AllowFileTagging and Tags. It adds the keys only when bFromRestApi is true, as keygxk
        /// and enc_keygxk. setGroupJson reads none of those four names, which are case-sensitive,
        /// so key and tagging values from this output are not loaded back.
        /// </summary>
        public string getGroupJsonForAPI(bool bFromRestApi = false)
        {
            String strjson = "";
            try
            {
                strjson = "{\"Name\" : \"{0}\",\"Comment\" : \"{1}\",\"Owner\" : \"{2}\",\"MemberRights\" : [{3}]}";
                JObject objData = new JObject();
                objData.Add("Id", this.GroupID);
                objData.Add("Name", m_strName);
                objData.Add("Owner", m_strOwner);
                objData.Add("Description", m_strDescription);
                objData.Add("ModifiedOn", UtilityHelper.fnProcessTimeZone(m_strModifiedOn, ""));
                objData.Add("email_attributes", email_attributes);
                objData.Add("workspace_created_from_api", workspace_created_from_api.ToString());
                if (m_valid_till != DateTime.MinValue)
                {
                    var trans_date = UtilityHelper.fnProcessTimeZone(m_valid_till.ToString("yyyy-MM-dd HH:mm:ss"), "");
                    objData.Add("valid_till", Convert.ToDateTime(trans_date).ToString("yyyy-MM-dd HH:mm"));
                }
                else
                {
                    objData.Add("valid_till", DateTime.MinValue.ToString("yyyy-MM-dd HH:mm"));
                }
                objData.Add("Status", m_nstatus.ToString());
                objData.Add("notification_attributes", m_nnotification_attributes.ToString());
                objData.Add("yoti_verification", yoti_verification.ToString());
                objData.Add("AllowFileTagging", m_bAllowFileTagging);
                objData.Add("Tags", m_strTags);
                // content_modified_date is added as a DateTime token with no time-zone processing
                // or formatting, unlike in getGroupJson.
                objData.Add("content_modified_date", m_content_modified_date);
                objData.Add("classification", m_strClassfication);
                if (bFromRestApi)
                {
                    objData.Add("keygxk",this.m_strKeyGXK);
                    objData.Add("enc_keygxk",this.m_strEncryptionKey);
                }
                // Written even when the folder list is null, whereas getGroupJson skips an empty
                // folder list.
                objData.Add("top_level_folders", Top_Level_folders);
                JArray objMembersJson = new JArray();
                String strMembers = "";
                // Same member joining as in getGroupJson: a null or empty list gives an empty
                // MemberRights array.
                if (this.lstMembers != null && this.lstMembers.Count > 0)
                {

                    for (int nindex = 0; nindex < this.lstMembers.Count; nindex++)
                    {
                        string strMemberJson = this.lstMembers[nindex].getMembersJson();
                        strMembers += strMemberJson + ",";
                    }

                }
                strMembers = strMembers.TrimEnd(',');
                strMembers = "[" + strMembers + "]";
                objMembersJson = JArray.Parse(strMembers);
                objData.Add("MemberRights", objMembersJson);
                string strMainJson = objData.ToString();
                strjson = strMainJson;
            }
            catch (Exception )
            {
                
            }
            return strjson;
        }

        /// <summary>
        /// Loads fields from JSON in the getGroupJson format. It returns true on every path, so the
        /// result doesn't show whether loading succeeded. A parse error or a failed required
        /// conversion is caught at the end and leaves every field after that point unchanged.
        /// </summary>
        public bool setGroupJson(String strJson)
        {
            bool bFlag = true;
            try
            {
                JObject json = JObject.Parse(strJson);
                    if (json != null)
                    {
                    // String casts give null for absent keys, so a missing Id, Name or Owner
                    // overwrites the current value with null rather than failing.
                    GroupID = (string)json["Id"];
                    Name = (string)json["Name"];
                    Owner = (string)json["Owner"];
                    m_strEncryptionKey = (string)json["EncryptionKey"];
                    m_strKeyGXK = (string)json["KeyGXK"];
                    m_strDescription = (string)json["Description"];
                    Comment = (string)json["Comment"];
                    // Status and notification_attributes have no presence check. An absent or
                    // non-numeric value throws and ends the load here, before the dates, counts
                    // and members are read.
                    Status = (int)json["Status"];
                    notification_attributes = (int)json["notification_attributes"];
                    if (json["email_attributes"] != null)
                    {
                        email_attributes = json["email_attributes"].Value<string>();
                    }
                    // A workspace_created_from_api that cannot be read as an int is reset to 0
                    // instead of ending the load.
                    if (json["workspace_created_from_api"] != null)
                    {
                        try
                        {
                            workspace_created_from_api = json["workspace_created_from_api"].Value<int>();
                        }
                        catch (Exception)
                        {
                            workspace_created_from_api = 0;
                        }
                    }

                    // ModifiedOn is stored again as dd-MMM-yyyy hh:mm:ss tt, a 12-hour format that
                    // differs from the constructor's yyyy-MM-dd HH:mm:ss. Its string format
                    // therefore depends on how the object was filled.
                    if (json["ModifiedOn"] != null && json["ModifiedOn"].Value<DateTime>() != null)
                    {
                        try
                        {
                            m_strModifiedOn = json["ModifiedOn"].ToObject<DateTime>().ToString("dd-MMM-yyyy hh:mm:ss tt");
                        }
                        catch (Exception)
                        {

                        }
                    }
                    // An absent valid_till resets to the DateTime.MinValue value that both writers
                    // treat as unset.
                    if (json["valid_till"] != null)
                    {
                        Newtonsoft.Json.Linq.JToken val_token = json["valid_till"];
                        var x = val_token.Value<DateTime>();
                        try
                        {
                            m_valid_till = val_token.ToObject<DateTime>();
                        }
                        catch (Exception)
                        {

                        }
                    }
                    else
                    {
                        m_valid_till = DateTime.MinValue;
                    }
                    if (json["content_modified_date"] != null && json["content_modified_date"].Value<DateTime>() != null)
                    {
                        try
                        {
                            m_content_modified_date = json["content_modified_date"].ToObject<DateTime>();
                        }
                        catch (Exception)
                        {

                        }
                    }
                    // An absent yoti_verification or file_count defaults to 0, while an absent
                    // loaded keeps the current Loaded value.
                    if (json["yoti_verification"] != null)
                        {
                            yoti_verification = json["yoti_verification"].ToObject<int>();                       
                    }
                    else
                    {
                        yoti_verification = 0;
                    }
                    if (json["file_count"] != null)
                    {
                        m_nFileCount = json["file_count"].ToObject<int>();
                    }
                    else
                    {
                        m_nFileCount = 0;
                    }
                    if (json["loaded"] != null)
                    {
                        m_bLoaded = json["loaded"].ToObject<bool>();
                    }
                    // The optional fields below each sit in their own try, so a bad value there is
                    // skipped without stopping the member load. top_level_folders is overwritten
                    // only by a non-blank string.
                    try
                    {
                        Newtonsoft.Json.Linq.JToken top_folder = json["top_level_folders"];
                        if (top_folder != null)
                        {
                            var strfolders = top_folder.Value<String>();
                            if (!string.IsNullOrWhiteSpace(strfolders))
                            {
                                m_strTopLevelFolders = strfolders;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // allow_file_tagging and tags share one try, so if the tagging flag cannot be
                    // read as a boolean, tags is not read either.
                    try
                    {
                        var allow_tagging = json["allow_file_tagging"];
                        if (allow_tagging != null)
                        {
                            var bAllow_tag = allow_tagging.Value<Boolean>();
                            m_bAllowFileTagging = bAllow_tag;
                        }
                        var tags = json["tags"];
                        if (tags != null)
                        {
                            m_strTags = tags.Value<String>();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    try
                    {
                        var classification = json["classification"];
                        if (classification != null)
                        {
                            m_strClassfication = classification.Value<String>();
                        }
                    }
                    catch (Exception)
                    {

                    }
                      // A non-empty MemberRights replaces Members with a new list, while a missing
                      // or empty one clears the current list in place. Each entry needs all eight
                      // boolean flags, and a missing flag throws at its cast, leaving Members with
                      // only the members read so far. Identity may be absent and then becomes
                      // null.
                      JArray jsonMemberRights = (JArray)json["MemberRights"];
                        if (jsonMemberRights != null && jsonMemberRights.Count > 0)
                        {
                            Members = new List<CollaborationGroupMember>();
                            for (int nindex = 0; nindex < jsonMemberRights.Count; nindex++)
                            {
                                CollaborationGroupMember member = new CollaborationGroupMember();
                                JObject objData = (JObject)jsonMemberRights[nindex];
                                member.Identity = (string)objData["Identity"];
                                member.DeleteAccess = (Boolean)objData["HasDelete"];
                                member.WriteAccess = (Boolean)objData["HasWrite"];
                                member.Download = (Boolean)objData["HasDownload"];
                                member.CanAddFiles = (Boolean)objData["HasAddFile"];
                                member.CanSeeOtherMembers = (Boolean)objData["CanSeeOtherMembers"];
                                member.Reviewer = (Boolean)objData["Reviewer"];
                                member.ManageMembers = (Boolean)objData["ManageMembers"];
                                member.MemberNotifications = (Boolean)objData["MemberNotifications"];
                                Members.Add(member);

                            }
                        }
                        else
                        {
                            Members.Clear();
                        }
                    }
            }
            catch (Exception )
            {
            }
            return bFlag;
        }

        private string m_strName;

        public string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        private string m_strOwner;

        public string Owner
        {
            get { return m_strOwner; }
            set { m_strOwner = value; }
        }

        private string m_strGroupID;

        public string GroupID
        {
            get { return m_strGroupID; }
            set { m_strGroupID = value; }
        }


        /// <summary>
        /// Written by both JSON writers through each member's getMembersJson and rebuilt by
        /// setGroupJson.
        /// </summary>
        private List<CollaborationGroupMember> lstMembers = new List<CollaborationGroupMember>();

        public List<CollaborationGroupMember> Members
        {
            get { return lstMembers; }
            set { lstMembers = value; }
        }

        /// <summary>
        /// Not included in any of the JSON forms here; only FileCount is carried, by getGroupJson.
        /// </summary>
        private List<CollaborationFile> lstFiles = new List<CollaborationFile>();

        public List<CollaborationFile> Files
        {
            get { return lstFiles; }
            set { lstFiles = value; }
        }

        private string m_strComment = "";

        public string Comment
        {
            get { return m_strComment; }
            set { m_strComment = value; }
        }

        /// <summary>
        /// Not read or written by any of the JSON methods in this class.
        /// </summary>
        private string m_strCreatedOn = "";

        public string CreatedOn
        {
            get { return m_strCreatedOn; }
            set { m_strCreatedOn = value; }
        }

        private string m_strModifiedOn = "";

        public string ModifiedOn
        {
            get { return m_strModifiedOn; }
            set { m_strModifiedOn = value; }
        }

        private string m_strKeyGXK = "";

        public string KeyGXK
        {
            get { return m_strKeyGXK; }
            set { m_strKeyGXK = value; }
        }

        private string m_strEncryptionKey = "";

        public string EncryptionKey
        {
            get { return m_strEncryptionKey; }
            set { m_strEncryptionKey = value; }
        }

        private string m_strDescription = "";

        public string Description
        {
            get { return m_strDescription; }
            set { m_strDescription = value; }
        }

        /// <summary>
        /// Stays at DateTime.MinValue until set; getGroupJson formats it after time-zone
        /// processing.
        /// </summary>
        private DateTime m_content_modified_date;

        public DateTime content_modified_date
        {
            get { return m_content_modified_date; }
            set { m_content_modified_date = value; }
        }

        /// <summary>
        /// DateTime.MinValue marks an unset value for both writers and for an absent key in
        /// setGroupJson.
        /// </summary>
        private DateTime m_valid_till;

        public DateTime valid_till
        {
            get { return m_valid_till; }
            set { m_valid_till = value; }
        }

        private int m_nnotification_attributes;

        public int notification_attributes
        {
            get { return m_nnotification_attributes; }
            set { m_nnotification_attributes = value; }
        }

        /// <summary>
        /// Defaults to 1 in the constructor, and setGroupJson requires a numeric value for it in
        /// its input.
        /// </summary>
        private int m_nstatus;

        public int Status
        {
            get { return m_nstatus; }
            set { m_nstatus = value; }
        }

        private int m_yoti_verification;

        public int yoti_verification
        {
            get { return m_yoti_verification; }
            set { m_yoti_verification = value; }
        }

        private int m_nFileCount;

        public int FileCount
        {
            get { return m_nFileCount; }
            set { m_nFileCount = value; }
        }

        /// <summary>
        /// Public fields rather than properties; setGroupJson overwrites them only when their keys
        /// are present.
        /// </summary>
        public string email_attributes;
        public int workspace_created_from_api;

        /// <summary>
        /// getGroupJson writes this as the string form of the boolean.
        /// </summary>
        private bool m_bLoaded = false;

       public bool Loaded
        {
            get { return m_bLoaded; }
            set { m_bLoaded = value; }
        }

        /// <summary>
        /// null means no folder list: getGroupJson omits it, and setGroupJson keeps the current
        /// value when the input is blank.
        /// </summary>
        private string m_strTopLevelFolders = null;
        public string Top_Level_folders
        {
            get { return m_strTopLevelFolders; }
            set { m_strTopLevelFolders = value; }
        }
        /// <summary>
        /// Written as allow_file_tagging by getGroupJson but as AllowFileTagging by
        /// getGroupJsonForAPI, and only the first name is read back.
        /// </summary>
        private Boolean m_bAllowFileTagging = false;
        public bool AllowFileTagging
        {
            get { return m_bAllowFileTagging; }
            set { m_bAllowFileTagging = value; }
        }
        private String m_strTags = "";
        public String Tags
        {
            get { return m_strTags; }
            set { m_strTags = value; }
        }
        /// <summary>
        /// Written and read under the key classification, and setGroupJson catches a failure
        /// reading it separately from the other fields.
        /// </summary>
        private String m_strClassfication = "";
        public String Classification
        {
            get { return m_strClassfication; }
            set { m_strClassfication = value; }
        }
    }
}
