/*
 * Defines the plain records the LockChat code passes around, plus LockChatJid, the only type with
 * logic. LockChatJid turns local@domain/resource text into parts through an explicit cast, and
 * ToString or a cast to string rebuilds the text. fnGetGroupName relies on that parse to take a
 * group's room name.
 */
using System;

namespace KHelperFunctions
{
    /// <summary>
    /// A chat address: local@domain/resource
    /// </summary>
    public sealed class LockChatJid
    {
        public string Local { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Resource { get; set; } = "";
        /// <summary>
        /// Without a domain the '@' is dropped, so a Jid parsed from "room" has Bare "room".
        /// </summary>
        public string Bare { get { return Domain == "" ? Local : Local + "@" + Domain; } }

        /// <summary>
        /// The first '/' splits off the resource before '@' is searched, so "a@b/c@d" gives Local
        /// "a", Domain "b" and Resource "c@d". Null or "" leaves all three parts as "", never null.
        /// </summary>
        public static explicit operator LockChatJid(string strJid)
        {
            LockChatJid lockChatJid = new LockChatJid();
            string strRest = strJid ?? "";
            int nSlash = strRest.IndexOf('/');
            if (nSlash >= 0)
            {
                lockChatJid.Resource = strRest.Substring(nSlash + 1);
                strRest = strRest.Substring(0, nSlash);
            }
            int nAt = strRest.IndexOf('@');
            lockChatJid.Local = nAt >= 0 ? strRest.Substring(0, nAt) : strRest;
            lockChatJid.Domain = nAt >= 0 ? strRest.Substring(nAt + 1) : "";
            return lockChatJid;
        }

        /// <summary>
        /// A null Jid casts to a null string instead of throwing.
        /// </summary>
        public static explicit operator string(LockChatJid lockChatJid)
        {
            return lockChatJid?.ToString();
        }

        public override string ToString()
        {
            // An empty resource is left out together with its '/', so "a@b/" parses and rebuilds
            // as "a@b".
            return Resource == "" ? Bare : Bare + "/" + Resource;
        }
    }

    public sealed class LockChatPacket
    {
        public long PacketId { get; set; }
        public string JidTo { get; set; }
        /// <summary>
        /// JidFrom is held parsed, while JidTo stays as raw text.
        /// </summary>
        public LockChatJid JidFrom { get; set; }
        public DateTime CreationDate { get; set; }
        public int MessageSize { get; set; }
        public string Stanza { get; set; }
        public string SessionId { get; set; }
        public string MessageId { get; set; }
        public DateTime ModificationDate { get; set; }
        public long GhostID { get; set; }
        public bool AlertSent { get; set; }
        public DateTime MovementDate { get; set; }
    }

    public sealed class LockChatCorporateUser
    {
        public string Email { get; set; }
        public LockChatJid Jid { get; set; }
        public string PublicKey { get; set; }
        public bool RecordingEnabled { get; set; }
    }

    public sealed class LockChatReviewer
    {
        public string Email { get; set; }
        public string Jid { get; set; }
        public string PublicKey { get; set; }
        public LockChatReviewerStatus LockChatReviewerStatus { get; set; }
        public LockChatReviewerType LockChatReviewerType { get; set; }
    }

    public sealed class LockChatOtpTransaction
    {
        public long TransactionID { get; set; }
        public string Identity { get; set; }
        public string Otp { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime LastRetryAt { get; set; }
        public int RetryCount { get; set; }
        public DateTime LastVerificationAttemptAt { get; set; }
        public int VerificationCount { get; set; }
        public string TemporaryToken { get; set; }
        public string DeviceID { get; set; }
        public string PublicIP { get; set; }
        public bool IsDeleted { get; set; }
    }

    public sealed class LockChatAuthoriserInvitation
    {
        public long LockChatAuthoriserInvitationID { get; set; }
        public long KeysID { get; set; }
        public string RequestID { get; set; }
        public string Email { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Expiration { get; set; }
    }

    public sealed class LockChatTokenTransaction
    {
        public long UserMasterID { get; set; }
        public int UserType { get; set; }
        public long RoleAccessUserMasterID { get; set; }
        public int RoleAccessUserType { get; set; }
        public string AdditionalData { get; set; }
    }

    /// <summary>
    /// Retention policy of a corporate (kept as JSON in its retention details)
    /// </summary>
    public sealed class LockChatRetentionPolicySettings
    {
    }
}
