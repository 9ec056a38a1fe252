/*
 * Models a LockChat group and converts it to and from two XML shapes. GetXML and SetXML form a
 * pair for storing the group's metadata. Each field goes into a CDATA element under <group>;
 * member and admin lists are stored as comma-joined text, and the public key and join requests are
 * Base64-encoded. GetXMLForAPI builds a <chatRoom> document with fixed room settings plus owner,
 * admins and members as nested elements. SetXMLFromAPI reads back only part of that shape, plus
 * creation and modification dates. Both setters overwrite fields in place and report failure only
 * through their bool result and the log.
 */
namespace KHelperFunctions
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    #region Class LockChatGroup
    public sealed class LockChatGroup
    {
        #region Private Members

        private string m_strCreatorJID;
        /// <summary>
        /// Set to UtcNow on construction and replaced only by SetXML or SetXMLFromAPI; CreatedOn
        /// exposes it read-only.
        /// </summary>
        private DateTime m_dtCreatedOn;
        /// <summary>
        /// Written only by SetXMLFromAPI; otherwise it stays DateTime.MinValue.
        /// </summary>
        private DateTime m_dtModifiedOn;
        private string m_strModifiedByJID;
        /// <summary>
        /// Neither written by GetXML nor read by SetXML, so transactions are not part of the stored
        /// XML.
        /// </summary>
        private List<LockChatGroupTransaction> m_lstGroupTransactions;

        /// <summary>
        /// Held decoded in memory; GetXML encodes it when writing and SetXML decodes it when
        /// reading.
        /// </summary>
        private string m_strGroupPublicKey;
        private string m_strGroupAvatar;
        private string m_strGroupAvatarGXK;
        private Int64 m_nMessageDisappearTicks;
        private string m_strInvitationURL;

        /// <summary>
        /// Stored by GetXML as the Base64 form of its JSON serialization.
        /// </summary>
        private List<LockChatGroupJoinRequest> m_lstJoinRequests;
        #endregion

        #region Properties
        public string GroupID { get; set; }
        public string GroupIDWithChatServer { get; set; }
        public string GroupName { get; set; }
        public string GroupDescription { get; set; }

        public string CreatorJID
        {
            get { return (this.m_strCreatorJID); }
            set { this.m_strCreatorJID = value; }
        }

        public string Owner { get; set; }
        public List<string> Administrators { get; set; }
        public List<string> Members { get; set; }
        public string GroupKeyGXK { get; set; }
        public DateTime CreatedOn { get { return m_dtCreatedOn; } }
        public DateTime ModifiedOn { get { return m_dtModifiedOn; } }
        public string ModifiedBy
        {
            get { return this.m_strModifiedByJID; }
            set { this.m_strModifiedByJID = value; }
        }
        public List<LockChatGroupTransaction> GroupTransactions
        {
            get { return (this.m_lstGroupTransactions); }
            set { this.m_lstGroupTransactions = value; }
        }

        /// <summary>
        /// Group Public Key
        /// </summary>
        [JsonIgnore]
        public string GroupPublicKey
        {
            get { return (this.m_strGroupPublicKey); }
            set { (this.m_strGroupPublicKey) = value; }
        }

        /// <summary>
        /// Left out of JSON serialization, yet GetXML still writes it to the &lt;a&gt; element.
        /// </summary>
        [JsonIgnore]
        public string GroupAvatar
        {
            get { return (this.m_strGroupAvatar); }
            set { this.m_strGroupAvatar = value; }
        }

        public string GroupAvatarGXK
        {
            get { return (this.m_strGroupAvatarGXK); }
            set { this.m_strGroupAvatarGXK = value; }
        }

        public Int64 MessageDisappearTicks
        {
            get { return (this.m_nMessageDisappearTicks); }
            set { this.m_nMessageDisappearTicks = value; }
        }

        public string InvitationURL
        {
            get { return (this.m_strInvitationURL); }
            set { m_strInvitationURL = value; }
        }

        public List<LockChatGroupJoinRequest> JoinRequests
        {
            get { return this.m_lstJoinRequests; }
            set { this.m_lstJoinRequests = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public LockChatGroup()
        {
            // Lists start empty so that string.Join in GetXML and the foreach loops in the helpers
            // have something to work on before any data is loaded.
            this.Administrators = new List<string>();
            this.Members = new List<string>();
            this.m_dtCreatedOn = DateTime.UtcNow;
            this.m_lstGroupTransactions = new List<LockChatGroupTransaction>();
            this.m_strInvitationURL = "";
            this.m_lstJoinRequests = new List<LockChatGroupJoinRequest>();
        }
        #endregion

        #region XML Handling Methods

        /// <summary>
        /// This method gets the XML to store the lockchat group meta data
        /// </summary>
        /// <returns></returns>
        public string GetXML()
        {
            string strRetVal = "";

            // Each value sits in its own CDATA section; a null property concatenates as an empty
            // section.
            strRetVal += "<group>";
            {
                strRetVal += "<id><![CDATA[" + this.GroupID + "]]></id>";
                strRetVal += "<idcs><![CDATA[" + this.GroupIDWithChatServer + "]]></idcs>";
                strRetVal += "<name><![CDATA[" + this.GroupName + "]]></name>";
                strRetVal += "<desc><![CDATA[" + this.GroupDescription + "]]></desc>";
                strRetVal += "<owner><![CDATA[" + this.Owner + "]]></owner>";
                // Lists are comma-joined, so members ["a","b"] become "a,b"; SetXML splits on the
                // same comma.
                strRetVal += "<admins><![CDATA[" + string.Join(",", this.Administrators) + "]]></admins>";
                strRetVal += "<members><![CDATA[" + string.Join(",", this.Members) + "]]></members>";
                // The hundredths follow a colon rather than a dot, so 14:05:09.37 is written as
                // 14:05:09:37; SetXML parses this exact pattern.
                strRetVal += "<created_on><![CDATA[" + m_dtCreatedOn.ToString("yyyy-MM-dd HH:mm:ss:ff") + "]]></created_on>";
                strRetVal += "<key><![CDATA[" + this.GroupKeyGXK + "]]></key>";

                // A null or empty key writes an empty element instead of being encoded.
                strRetVal += "<pub_key><![CDATA[" + (string.IsNullOrEmpty(GroupPublicKey) ? "" : KHelper.fnConvertToBase64ForUTF8(GroupPublicKey)) + "]]></pub_key>";
                strRetVal += "<a><![CDATA[" + GroupAvatar + "]]></a>";
                strRetVal += "<ag><![CDATA[" + GroupAvatarGXK + "]]></ag>";
                strRetVal += "<mdt><![CDATA[" + MessageDisappearTicks + "]]></mdt>";
                strRetVal += "<invrl><![CDATA[" + m_strInvitationURL + "]]></invrl>";
                // Join requests are serialized to JSON with Newtonsoft and then encoded, so the
                // element holds a single opaque string.
                strRetVal += "<joinreqs><![CDATA[" + KHelper.fnConvertToBase64ForUTF8(JsonConvert.SerializeObject(JoinRequests)) + "]]></joinreqs>";
            }
            strRetVal += "</group>";

            return strRetVal;
        }

        /// <summary>
        /// This method sets all the parameters for group sent in the XML. This method is vice versa of above method.
        /// </summary>
        /// <param name="strXML"></param>
        /// <returns></returns>
        public bool SetXML(string strXML)
        {
            // Stays false unless every read below completes. On an exception, fields assigned
            // before it keep their new values, so the object can be left partly updated.
            bool bRetVal = false;

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(strXML);

                this.GroupID = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/id");
                this.GroupIDWithChatServer = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/idcs");
                this.GroupName = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/name");
                this.GroupDescription = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/desc");
                this.Owner = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/owner");

                string strGroupMembers = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/members");

                // Empty text leaves Members as it was, which is an empty list on a new object;
                // "a,b" becomes ["a","b"]. This check is IsNullOrEmpty, while the admins check
                // below is IsNullOrWhiteSpace, so whitespace-only member text still yields a
                // one-item list.
                if (!string.IsNullOrEmpty(strGroupMembers))
                {
                    this.Members = strGroupMembers.Split(',').ToList();
                }

                string strGroupAdmins = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/admins");
                if (!string.IsNullOrWhiteSpace(strGroupAdmins))
                {
                    this.Administrators = strGroupAdmins.Split(',').ToList();
                }

                // The format string must match the one GetXML writes. If the text does not match,
                // TryParseExact stores DateTime.MinValue in the field instead of keeping the
                // earlier value.
                DateTime.TryParseExact(LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/created_on"), "yyyy-MM-dd HH:mm:ss:ff", null, System.Globalization.DateTimeStyles.AssumeUniversal, out this.m_dtCreatedOn);
                this.GroupKeyGXK = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/key");

                // The raw element text is assigned first and then decoded in place when it is not
                // blank, so a blank element stays blank.
                this.GroupPublicKey = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/pub_key");
                if (!string.IsNullOrWhiteSpace(this.GroupPublicKey))
                {
                    this.GroupPublicKey = KHelperFunctions.KHelper.fnConvertFromBase64(GroupPublicKey);
                }
                this.GroupAvatar = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/a");
                this.GroupAvatarGXK = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/ag");
                this.MessageDisappearTicks = LockChatFunctions.fnGetParameterSingleValue<Int64>(xmlDocument, "group/mdt");
                this.InvitationURL = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/invrl");
                string strJoinRequests = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "group/joinreqs");
                // A blank element keeps the existing JoinRequests list. Otherwise the text is
                // decoded and deserialized into a new list that replaces the old one.
                if (!string.IsNullOrWhiteSpace(strJoinRequests))
                {
                    strJoinRequests = KHelperFunctions.KHelper.fnConvertFromBase64ForUTF8(strJoinRequests);
                    this.JoinRequests = JsonConvert.DeserializeObject<List<LockChatGroupJoinRequest>>(strJoinRequests);
                }
                bRetVal = true;
            }
            catch (Exception exc)
            {
                // The exception is logged and swallowed; callers learn of it only through the
                // false result.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), exc);
            }

            return (bRetVal);
        }

        /// <summary>
        /// This method prepares XML for group which can be used to send it over api
        /// </summary>
        /// <returns></returns>
        public string GetXMLForAPI()
        {
            // The fixed settings pass true as the third argument, while the nested-element values
            // built by the helpers pass false.
            KParameterXmlGenerator xmlGenerator = new KParameterXmlGenerator();
            xmlGenerator.fnAddParameter("roomName", GroupID, true);
            xmlGenerator.fnAddParameter("naturalName", GroupName, true);
            xmlGenerator.fnAddParameter("description", GroupDescription, true);
            xmlGenerator.fnAddParameter("maxUsers", "0", true);
            // true.ToString() gives "True", so ToLower is needed to produce the "true" text
            // written here; the same applies to each boolean below.
            xmlGenerator.fnAddParameter("persistent", true.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("publicRoom", true.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("registrationEnabled", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("canAnyoneDiscoverJID", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("canOccupantsChangeSubject", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("canOccupantsInvite", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("canChangeNickname", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("logEnabled", true.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("loginRestrictedToNickname", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("membersOnly", true.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("moderated", false.ToString().ToLower(), true);
            xmlGenerator.fnAddParameter("broadcastPresenceRoles", this.GetBroadcastPresenceRolesXML(), false);
            // Owner is wrapped in a single <owner> element, while admins and members come from the
            // helpers as repeated child elements.
            xmlGenerator.fnAddParameter("owners", "<owner>" + this.Owner + "</owner>", false);
            xmlGenerator.fnAddParameter("admins", this.GetAdministratorsXML(), false);
            xmlGenerator.fnAddParameter("members", this.GetMembersXML(), false);

            return xmlGenerator.fnGetXml("chatRoom", false);
        }
        /// <summary>
        /// This method sets the same XML that is prepared in the above method for API
        /// </summary>
        /// <param name="strXML"></param>
        /// <returns></returns>
        public bool SetXMLFromAPI(string strXML)
        {
            // Only the name, description, both dates and the admin and member lists are read.
            // Owner, key, avatar and the other fields keep their current values.
            bool isSuccess = false;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(strXML);

                this.GroupID = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "chatRoom/roomName");
                this.GroupName = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "chatRoom/naturalName");
                this.GroupDescription = LockChatFunctions.fnGetParameterSingleValue<string>(xmlDocument, "chatRoom/description");
                // ToUniversalTime brings these in line with the UTC value set by the constructor;
                // a value of unspecified kind is treated as local time by that conversion.
                this.m_dtCreatedOn = LockChatFunctions.fnGetParameterSingleValue<DateTime>(xmlDocument, "chatRoom/creationDate").ToUniversalTime();
                this.m_dtModifiedOn = LockChatFunctions.fnGetParameterSingleValue<DateTime>(xmlDocument, "chatRoom/modificationDate").ToUniversalTime();
                // Both lists are replaced outright by whatever fnGetParameterListValue returns.
                this.Administrators = LockChatFunctions.fnGetParameterListValue<string>(xmlDocument, "chatRoom/admins");
                this.Members = LockChatFunctions.fnGetParameterListValue<string>(xmlDocument, "chatRoom/members");
                isSuccess = true;
            }
            catch (Exception exc)
            {
                // Unlike in SetXML, the input XML is passed to the log together with the
                // exception.
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), exc, strXML);
            }
            return (isSuccess);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Produces one &lt;admin&gt; element per entry, so ["a","b"] gives
        /// "&lt;admin&gt;a&lt;/admin&gt;&lt;admin&gt;b&lt;/admin&gt;"; an empty list gives an empty
        /// string.
        /// </summary>
        private string GetAdministratorsXML()
        {
            StringBuilder administratorsXML = new StringBuilder();
            foreach (string administrator in this.Administrators)
            {
                administratorsXML.Append("<admin>" + administrator + "</admin>");
            }

            return administratorsXML.ToString();
        }

        /// <summary>
        /// Same pattern as the admins helper, using &lt;member&gt; elements.
        /// </summary>
        private string GetMembersXML()
        {
            StringBuilder membersXML = new StringBuilder();
            foreach (string member in this.Members)
            {
                membersXML.Append("<member>" + member + "</member>");
            }

            return membersXML.ToString();
        }

        /// <summary>
        /// Always returns the same two roles, moderator and participant.
        /// </summary>
        private string GetBroadcastPresenceRolesXML()
        {
            return "<broadcastPresenceRole>moderator</broadcastPresenceRole>" + "<broadcastPresenceRole>participant</broadcastPresenceRole>";
        }

        /// <summary>
        /// Returns the group name alone, which is null if the name was never set.
        /// </summary>
        public override string ToString()
        {
            return this.GroupName;
        }
        #endregion
    }
    #endregion
}
