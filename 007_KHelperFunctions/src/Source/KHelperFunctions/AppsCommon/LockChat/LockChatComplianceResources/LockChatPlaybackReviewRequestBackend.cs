/*
 * Holds the state of a compliance review request for recorded chat playback, the parties who must
 * authorise it, and a corporate's retention settings. LockChatPlaybackReviewRequestBackend owns a
 * list of LockChatAuthoriserForReview entries. Its review window starts at the latest acceptance
 * time in that list and lasts Duration minutes, and TimeRemainingString turns the remaining span
 * into display text. LockChatRetentionDetailsForCorporate pairs a lookup key and policy settings
 * with a corporate ID and domain list that are kept out of JSON. Every constructor fills its
 * fields with empty strings, INVALID enum values or fresh objects, so a new instance has no null
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace KHelperFunctions
{
	public sealed class LockChatRetentionDetailsForCorporate
	{
		private long m_nCorporateID;
		private string m_strLookupKey;
		private List<string> m_lstDomains;
		private LockChatRetentionPolicySettings m_objRetentionPolicy;

		/// <summary>
		/// CorporateID and Domains are excluded from JSON, so only LookupKey and RetentionPolicy
		/// are written.
		/// </summary>
		[JsonIgnore]
		public long CorporateID { get { return m_nCorporateID; } set { m_nCorporateID = value; } }
		public string LookupKey { get { return m_strLookupKey; } set { m_strLookupKey = value; } }
		[JsonIgnore]
		public List<string> Domains { get { return m_lstDomains; } set { m_lstDomains = value; } }
		public LockChatRetentionPolicySettings RetentionPolicy { get { return m_objRetentionPolicy; } set { m_objRetentionPolicy = value; } }

		/// <summary>
		/// Only the corporate ID comes from the caller. The domain list and policy start as empty
		/// objects rather than null.
		/// </summary>
		public LockChatRetentionDetailsForCorporate(long nCorporateID)
		{
			m_nCorporateID = nCorporateID;

			m_strLookupKey = "";
			m_lstDomains = new List<string>();
			m_objRetentionPolicy = new LockChatRetentionPolicySettings();
		}
	}

	/// <summary>
	/// One approver of a review request. Its AuthoriserAcceptTime feeds the timeout that the
	/// backend request computes in TimeRemaining.
	/// </summary>
	public sealed class LockChatAuthoriserForReview
	{
		private string m_strEmail;
		private LockChatAuthoriserForReviewStatus m_objAuthoriserStatus;
		private LockChatReviewerType m_objAuthoriserType;
		private DateTime m_dtAuthoriserAcceptTime;
		private string m_strLockChatkey;
		private string m_strReasonForRejection;

		public string Email { get { return m_strEmail; } set { m_strEmail = value; } }
		public LockChatAuthoriserForReviewStatus AuthoriserStatus { get { return m_objAuthoriserStatus; } set { m_objAuthoriserStatus = value; } }
		public LockChatReviewerType AuthoriserType { get { return m_objAuthoriserType; } set { m_objAuthoriserType = value; } }
		public DateTime AuthoriserAcceptTime { get { return m_dtAuthoriserAcceptTime; } set { m_dtAuthoriserAcceptTime = value; } }
		public string LockChatKey { get { return m_strLockChatkey; } set { m_strLockChatkey = value; } }
		public string ReasonForRejection { get { return m_strReasonForRejection; } set { m_strReasonForRejection = value; } }

		public LockChatAuthoriserForReview()
		{
			m_strEmail = "";
			m_objAuthoriserStatus = LockChatAuthoriserForReviewStatus.INVALID;
			m_objAuthoriserType = LockChatReviewerType.INVALID;
			// If every authoriser still holds MinValue, TimeRemaining counts from MinValue.
			// MinValue plus Duration minutes is long past, so it reports zero.
			m_dtAuthoriserAcceptTime = DateTime.MinValue;
			m_strLockChatkey = "";
			m_strReasonForRejection = "";
		}
	}

	public sealed class LockChatPlaybackReviewRequestBackend
	{
		private string m_strFrom;
		private string m_strTo;
		private DateTime m_dtStartDate;
		private DateTime m_dtEndDate;
		private string m_strReason;
		/// <summary>
		/// Length of the review window in minutes, counted from the latest authoriser acceptance;
		/// it defaults to 30.
		/// </summary>
		private int m_nDuration;

		private string m_strRequestID;
		private bool m_bAllowAttachmentAccess;

		private List<LockChatAuthoriserForReview> m_lstLockChatAuthorisers;

		private LockChatRequestForReviewStatus m_objReviewStatus;
		private LockChatRequestForReviewProcessingStatus m_objReviewReadStatus;

		private string m_strSessionID;
		private string m_strReviewer;
		private string m_strDecryptionKeyFirstPart;
		private string m_strDecryptionKeySecondPart;
		private string m_strRecordingPrivateKey;
		private string m_strActiveReviewFilePath;
		private DateTime m_dtRequestResponseExpiresAt;

		private string m_strUserDecryptionKey;

		public string From { get { return m_strFrom; } set { m_strFrom = value; } }
		public string To { get { return m_strTo; } set { m_strTo = value; } }
		public DateTime StartDate { get { return m_dtStartDate; } set { m_dtStartDate = value; } }
		public DateTime EndDate { get { return m_dtEndDate; } set { m_dtEndDate = value; } }
		public string Reason { get { return m_strReason; } set { m_strReason = value; } }
		public int Duration { get { return m_nDuration; } set { m_nDuration = value; } }


		public string RequestID { get { return m_strRequestID; } set { m_strRequestID = value; } }
		public bool AllowAttachmentAccess { get { return m_bAllowAttachmentAccess; } set { m_bAllowAttachmentAccess = value; } }

		public List<LockChatAuthoriserForReview> LockChatAuthorisers { get { return m_lstLockChatAuthorisers; } set { m_lstLockChatAuthorisers = value; } }

		public LockChatRequestForReviewStatus ReviewStatus { get { return m_objReviewStatus; } set { m_objReviewStatus = value; } }
		public LockChatRequestForReviewProcessingStatus ReviewReadStatus { get { return m_objReviewReadStatus; } set { m_objReviewReadStatus = value; } }

		public string SessionID { get { return m_strSessionID; } set { m_strSessionID = value; } }
		public string Reviewer { get { return m_strReviewer; } set { m_strReviewer = value; } }
		public string DecryptionkeyFirstPart { get { return m_strDecryptionKeyFirstPart; } set { m_strDecryptionKeyFirstPart = value; } }
		public string DecryptionkeySecondPart { get { return m_strDecryptionKeySecondPart; } set { m_strDecryptionKeySecondPart = value; } }
		public string RecordingPrivateKey { get { return m_strRecordingPrivateKey; } set { m_strRecordingPrivateKey = value; } }

		/// <summary>
		/// Kept out of JSON, unlike every other property of this class.
		/// </summary>
		[JsonIgnore]
		public string ActiveReviewFilePath { get { return m_strActiveReviewFilePath; } set { m_strActiveReviewFilePath = value; } }

		public DateTime RequestResponseExpiresAt { get { return m_dtRequestResponseExpiresAt; } set { m_dtRequestResponseExpiresAt = value; } }

		public string UserDecryptionKey { get { return m_strUserDecryptionKey; } set { m_strUserDecryptionKey = value; } }

		/// <summary>
		/// Takes the latest AuthoriserAcceptTime, adds Duration minutes, and subtracts UtcNow, so
		/// accept times are compared as UTC. For example, a latest acceptance at 10:00 with
		/// Duration 30 and the time now 10:12 gives 18 minutes. A deadline that has passed gives
		/// zero. An empty authoriser list also gives zero, because Max throws and the catch returns
		/// zero.
		/// </summary>
		public TimeSpan TimeRemaining
		{
			get
			{
				try
				{
					DateTime dtNow = DateTime.UtcNow;

					DateTime dtLastRespondingAuthorizerTime = m_lstLockChatAuthorisers.Max(a => a.AuthoriserAcceptTime);
					DateTime dtTimeoutAt = dtLastRespondingAuthorizerTime.AddMinutes(m_nDuration);
					if (dtNow > dtTimeoutAt)
					{
						return TimeSpan.FromSeconds(0);
					}
					else
					{
						return (dtTimeoutAt - dtNow);
					}
				}
				catch (Exception) { return TimeSpan.FromSeconds(0); }
			}
		}

		/// <summary>
		/// Any span under one second reads Expired. Otherwise, hours and minutes are added only
		/// when they are non-zero, and seconds are always added. For example, 1 h 5 min 3 s gives
		/// "Time Remaining: 1 hours 5 minutes 3 seconds".
		/// </summary>
		public string TimeRemainingString
		{
			get
			{
				TimeSpan objDuration = TimeRemaining;

				if (objDuration.TotalSeconds < 1) return "Expired";
				else
				{
					string strTime = "Time Remaining: ";
					if (objDuration.Hours > 0) strTime += string.Format("{0} hours", objDuration.Hours);
					if (objDuration.Minutes > 0) strTime += string.Format(" {0} minutes", objDuration.Minutes);
					strTime += string.Format(" {0} seconds", objDuration.Seconds);

					return strTime;
				}
			}
		}

		/// <summary>
		/// Duration starts at 30 minutes and both statuses start at INVALID. The authoriser list
		/// starts empty, so TimeRemaining returns zero until entries are added.
		/// </summary>
		public LockChatPlaybackReviewRequestBackend()
		{
			m_strFrom = "";
			m_strTo = "";
			m_dtStartDate = DateTime.Now;
			m_dtEndDate = DateTime.Now;
			m_strReason = "";
			m_nDuration = 30;

			m_strRequestID = "";
			m_bAllowAttachmentAccess = false;
			m_lstLockChatAuthorisers = new List<LockChatAuthoriserForReview>();

			m_objReviewStatus = LockChatRequestForReviewStatus.INVALID;
			m_objReviewReadStatus = LockChatRequestForReviewProcessingStatus.INVALID;

			m_strSessionID = "";
			m_strReviewer = "";
			m_strDecryptionKeyFirstPart = "";
			m_strDecryptionKeySecondPart = "";
			m_strRecordingPrivateKey = "";
			m_strActiveReviewFilePath = "";
			m_dtRequestResponseExpiresAt = DateTime.Now; 

			m_strUserDecryptionKey = "";
		}
	}
}
