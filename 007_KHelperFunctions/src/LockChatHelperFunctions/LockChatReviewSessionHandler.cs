/*
 * Declares plain data holders for lockchat review sessions with no behaviour of their own: contact
 * summaries, recorded messages, a playback review session and its authorisers. The session type
 * links to the authoriser type through its lstLockchatAuthorisers list.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using KHelperFunctions;

namespace KHelperFunctions
{
    /// <summary>
    /// One contact entry in a review, carrying the latest message text, its sender and its date.
    /// </summary>
    public class ReviewContacts
    {
        public string strReviewId { get; set; }
        public string strContactName { get; set; }
        public string strContactId { get; set; }
        public DateTime lastMessageDate { get; set; }
        public string strLastMsg { get; set; }
        public string strLastMsgSender { get; set; }
        public Boolean bGroup { get; set; }
    }

    /// <summary>
    /// One recorded message in a review, tied to a session through strSessionId.
    /// </summary>
    public class ReviewRecordedMessages
    {
        public string strReviewId { get; set; }
        public string strMessageFrom { get; set; }
        public string strMessageTo { get; set; }
        public string strMessage { get; set; }
        public string strMessageId { get; set; }
        public string strSessionId { get; set; }
        public DateTime created { get; set; }
        public Boolean bGroup { get; set; }
    }

    /// <summary>
    /// A review session between two identities over a start and end date window, with status,
    /// reviewer, expiration and decryption key fields.
    /// </summary>
    public class LockChatPlaybackReviewSessionService
    {
        public string firstIdentity { get; set; }
        public string secondIdentity { get; set; }
        public DateTime startDate { get; set; }
        public string description { get; set; }
        public DateTime endDate { get; set; }
        public bool bAllowAttachmentAccess { get; set; }
        public List<LockChatAuthorisersForReviewService> lstLockchatAuthorisers { get; set; }
        public string revieweId { get; set; }
        public string reviewStatus { get; set; }
        public string sessionId { get; set; }
        public string strReviewer { get; set; }
        /// <summary>
        /// The decryption key is held as two separate parts, alongside lcDecryptionKey and
        /// lcDecryptionUserKey.
        /// </summary>
        public string strDecryptionkeyFirstPart { get; set; }
        public string strDecryptionkeySecondPart { get; set; }
        public string strReviewReadStatus { get; set; }
        public string lcDecryptionKey { get; set; }
        public int iOffsetExpiration { get; set; }
        public DateTime dtExpiration { get; set; }
        public string lcDecryptionUserKey { get; set; }
    }

    /// <summary>
    /// One authoriser of a review session, with status, type, acceptance time and keys.
    /// </summary>
    public class LockChatAuthorisersForReviewService
    {
        public string email { get; set; }
        public string authoriserStatus { get; set; }
        public string authoriserType { get; set; }  
        public DateTime authoriserAcceptTime { get; set; }
        public string lockchatKey { get; set; }
        public string publicKey { get; set; }
    }
}
