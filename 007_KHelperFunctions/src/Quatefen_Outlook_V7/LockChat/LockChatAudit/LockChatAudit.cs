/*
 * Holds one audit record of a LockChat action: the user's email and optional corporate ID, the
 * action, the device, the public IP, when it happened, an IP location and free-text details. The
 * Column attributes map properties to database columns by name. The enum-typed AuditAction is
 * marked NotMapped and reaches the action column only as text, through the string property
 * AuditActionMap, which writes and reads the enum name with a fixed prefix. The full constructors
 * fill everything except location and details and reject a null email, device or IP. The default
 * constructor leaves ID -1 and empty strings.
 */
namespace KHelperFunctions
{
    using MySql.Data.MySqlClient;
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    #region Class LockChatAudit
    [Serializable]
    public sealed class LockChatAudit
    {
        #region Private Members
        /// <summary>
        /// -1 after any constructor; within this class only the property setter assigns another
        /// value.
        /// </summary>
        private Int64 m_nLockChatAuditId;
        private string m_strCorporateID;
        private string m_strEmail;
        /// <summary>
        /// Kept as the enum; the action column sees it only as text through AuditActionMap.
        /// </summary>
        private LockChatAuditAction m_objAuditAction;
        private string m_strDevice;
        private DateTime m_dtTimestamp;
        private string m_strPublicIP;
        private string m_strIPLocation;
        private string m_strDetails;
        #endregion

        #region Properties
        [Column("audit_id")]
        public Int64 LockChatAuditId
        {
            get { return (this.m_nLockChatAuditId); }
            set { this.m_nLockChatAuditId = value; }
        }

        [Column("corporate_id")]
        [NotMapped]
        public string CorporateID
        {
            get { return (this.m_strCorporateID); }
            set { (this.m_strCorporateID) = value; }
        }

        [Column("email")]
        public string Email
        {
            get { return (this.m_strEmail); }
            set { this.m_strEmail = value; }
        }

        [NotMapped]
        public LockChatAuditAction AuditAction
        {
            get { return (this.m_objAuditAction); }
            set { (this.m_objAuditAction) = value; }
        }

        [Column("action")]
        [Display(Name = "Action")]
        public string AuditActionMap
        {
            // Prefixes the enum name, so an action member named X is written as "LockChat.X".
            get { return string.Format("LockChat.{0}", AuditAction.ToString()); }
            set 
            {
                // Strips the prefix when present, so both "LockChat.X" and a bare "X" parse to the
                // same member.
                if (value != null && value.StartsWith("LockChat."))
                {
                    value = value.Substring("LockChat.".Length);
                }
                // This Enum.TryParse overload is case-sensitive and also accepts numeric text. On
                // null or unrecognised text the setter does nothing, leaving the previous
                // AuditAction, which is the enum's zero value on a fresh object.
                if (Enum.TryParse(value, out LockChatAuditAction auditAction) == true)
                {
                    AuditAction = auditAction;
                }
            }
        }

        [Column("device")]
        public string Device
        {
            get { return (this.m_strDevice); }
            set { (this.m_strDevice) = value; }
        }

        [Column("timestamp")]
        public DateTime Timestamp
        {
            get { return (this.m_dtTimestamp); }
            set { (this.m_dtTimestamp) = value; }
        }

        [Column("public_ip")]
        public string PublicIP
        {
            get { return (this.m_strPublicIP); }
            set { (this.m_strPublicIP) = value; }
        }

        [Column("ip_location")]
        public string IPLocation
        {
            get { return (this.m_strIPLocation); }
            set { (this.m_strIPLocation) = value; }
        }

        [Column("details")]
        public string Details
        {
            get { return (this.m_strDetails); }
            set { (this.m_strDetails) = value; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public LockChatAudit()
        {
            // Every string except CorporateID starts empty; CorporateID stays null and AuditAction
            // keeps the enum's zero value.
            this.m_nLockChatAuditId = -1;
            this.m_strEmail = "";
            this.m_strDevice = "";
            this.m_dtTimestamp = DateTime.MinValue;
            this.m_strPublicIP = "";
            this.m_strIPLocation = "";
            this.m_strDetails = "";
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strEmail">End User Email</param>
        /// <param name="objAuditAction">LockChat Audit Action</param>
        /// <param name="strDevice">End User Device</param>
        /// <param name="dtTimestamp">DateTime Timestamp of the audit</param>
        /// <param name="strPublicIP">Public IP of the user</param>
        public LockChatAudit(string strEmail, LockChatAuditAction objAuditAction, string strDevice, DateTime dtTimestamp, string strPublicIP)
            : this()
        {
            // A null email, device or IP throws ArgumentNullException, while empty strings are
            // accepted; IPLocation and Details keep the empty defaults from the chained default
            // constructor.
            m_strEmail = strEmail ?? throw new ArgumentNullException(nameof(strEmail));
            m_objAuditAction = objAuditAction;
            m_strDevice = strDevice ?? throw new ArgumentNullException(nameof(strDevice));
            m_dtTimestamp = dtTimestamp;
            m_strPublicIP = strPublicIP ?? throw new ArgumentNullException(nameof(strPublicIP));
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strCorporateID">Corporate Id of the user</param>
        /// <param name="strEmail">End User Email</param>
        /// <param name="objAuditAction">LockChat Audit Action</param>
        /// <param name="strDevice">End User Device</param>
        /// <param name="dtTimestamp">DateTime Timestamp of the audit</param>
        /// <param name="strPublicIP">Public IP of the user</param>
        public LockChatAudit(string strCorporateID, string strEmail, LockChatAuditAction objAuditAction, string strDevice, DateTime dtTimestamp, string strPublicIP)
            : this()
        {
            // Unlike email, device and IP, a null corporate ID is stored as is without a check.
            m_strCorporateID = strCorporateID;
            m_strEmail = strEmail ?? throw new ArgumentNullException(nameof(strEmail));
            m_objAuditAction = objAuditAction;
            m_strDevice = strDevice ?? throw new ArgumentNullException(nameof(strDevice));
            m_dtTimestamp = dtTimestamp;
            m_strPublicIP = strPublicIP ?? throw new ArgumentNullException(nameof(strPublicIP));
        }
        #endregion

        #region Overrides
        public override string ToString()
        {
            try
            {
                // The action goes through AuditActionMap, so it prints with its "LockChat."
                // prefix; CorporateID is not part of the text.
                return string.Format("{0} - {1} - {2} - {3} - {4} - {5} - {6}", this.m_strEmail, this.AuditActionMap, this.m_strDevice, this.m_dtTimestamp, this.m_strPublicIP, this.m_strIPLocation, this.m_strDetails);
            }
            catch (Exception)
            {
                return (base.ToString());
            }
        }
        #endregion
    }
    #endregion
}
