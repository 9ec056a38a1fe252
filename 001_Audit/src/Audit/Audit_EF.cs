/*
 * Holds one audit row as a serializable entity. Its properties map to database columns through
 * Column attributes, and each is backed by a private field with plain get and set. The constructor
 * sets the text fields to empty strings, so readers and ToString see "" rather than null. ToString
 * joins the main text fields into one line separated by " - ".
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace AuditLibrary
{
    [Serializable]
    public class Audit_EF
    {
        /// <summary>
        /// a_AuditId holds the row key and starts at -1 from the constructor until it is assigned.
        /// </summary>
        private long a_AuditId;
        /// <summary>
        /// The user and corporate IDs are kept as strings. They are the only text fields the
        /// constructor leaves null.
        /// </summary>
        private String m_userID;
        private String m_strCorporateID;		
        private String m_loggedInUser;
        private String m_ownerIdentity;
        private String m_action;
        private String m_agent;
        /// <summary>
        /// m_dtTime starts at DateTime.MinValue until a value is set.
        /// </summary>
        private DateTime m_dtTime;
        private String m_recipients;
        private String m_securedobject;
        private String m_oldValue;
        private String m_newValue;
        private String m_affectedIdentity;
        private String m_strDetails;

        /// <summary>
        /// The names in the Column attributes decide the mapping, not the property names, so they
        /// must match the table's columns exactly.
        /// </summary>
        [Column("quatefen_audits_id")]
        public long audit_Id
        {
            get { return a_AuditId; }
            set { a_AuditId = value; }
        }

        [Column("user_master_id")]
        public string user_ID
        {
            get { return m_userID; }
            set { m_userID = value; }
        }

        [Column("corporate_id")]
        public string corporate_ID
        {
            get { return m_strCorporateID; }
            set { m_strCorporateID = value; }
        }

        [Column("loggedinuser")]
        public String logged_In_User
        {
            get { return m_loggedInUser; }
            set { m_loggedInUser = value; }
        }

        [Column("owneridentity")]
        public String owner_Identity
        {
            get { return m_ownerIdentity; }
            set { m_ownerIdentity = value; }
        }

        [Column("action")]
        public String action
        {
            get { return m_action; }
            set { m_action = value; }
        }

        [Column("agent")]
        public String agent
        {
            get { return m_agent; }
            set { m_agent = value; }
        }

        /// <summary>
        /// The timestamp is typed as DateTime here, while Audit passes timestamps around as text.
        /// </summary>
        [Column("datetime")]
        public DateTime date_Time
        {
            get { return m_dtTime; }
            set { m_dtTime = value; }
        }

        [Column("recipients")]
        public String recipients
        {
            get { return m_recipients; }
            set { m_recipients = value; }
        }

        [Column("securedobject")]
        public String secured_Object
        {
            get { return m_securedobject; }
            set { m_securedobject = value; }
        }

        [Column("oldvalue")]
        public String old_Value
        {
            get { return m_oldValue; }
            set { m_oldValue = value; }
        }
        [Column("newvalue")]
        public String new_Value
        {
            get { return m_newValue; }
            set { m_newValue = value; }
        }

        [Column("affectedidentity")]
        public String affected_Identity
        {
            get { return m_affectedIdentity; }
            set { m_affectedIdentity = value; }
        }

        [Column("details")]
        public String details
        {
            get { return m_strDetails; }
            set { m_strDetails = value; }
        }

        /// <summary>
        /// Every field except the user and corporate IDs gets a default, so those two are null on a
        /// new instance.
        /// </summary>
        public Audit_EF()
        {
            a_AuditId = -1;
            m_loggedInUser = "";
            m_ownerIdentity = "";
            m_recipients = "";
            m_dtTime = DateTime.MinValue;
            m_action = "";
            m_agent = "";
            m_oldValue = "";
            m_newValue = "";
            m_affectedIdentity = "";
            m_securedobject = "";
            m_strDetails = "";
        }

        /// <summary>
        /// Joins ten text fields in a fixed order and leaves out the IDs and the timestamp. On a
        /// freshly constructed instance, the result is nine " - " separators with empty text
        /// between them.
        /// </summary>
        public override String ToString()
        {
            try
            {
                return m_loggedInUser
                    + " - " +
                    m_ownerIdentity
                    + " - " +
                    m_recipients
                    + " - " +
                    m_action
                    + " - " +
                    m_agent
                    + " - " +
                    m_affectedIdentity
                    + " - " +
                    m_oldValue
                    + " - " +
                    m_newValue
                    + " - " +
                    m_securedobject
                    + " - " +
                    m_strDetails;
            }
            catch (Exception)
            {
                // If building the string throws, this falls back to object.ToString, which returns
                // the type name.
                return base.ToString();
            }
        }
    }
}
