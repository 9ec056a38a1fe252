/*
 * Shapes review data for display in three forms: a contact row in the review's chat list, a
 * recorded message row for that list, and a single message during playback. The classes are plain
 * holders whose constructors set most strings to empty and dates to MinValue. The one piece of
 * logic is LockChatReviewContact.SetLastMessageTimestamp. It shifts LastMessageDate by a minute
 * offset and stores a short label, which the read-only LastMessageDateAsString exposes. The label
 * stays empty until that method is called.
 */
using System;

using Newtonsoft.Json;

namespace KHelperFunctions
{
	public sealed class LockChatReviewContact
	{
		private string m_strReviewID;
		private string m_strContactID;
		private string m_strContactName;
		private DateTime m_dtLastMessageDate;
		private string m_strLastMessage;
		private string m_strLastMessageSender;
		private bool m_bIsGroup;
		private string m_strLastMessageDateAsString;

		public string ReviewID { get { return m_strReviewID; } set { m_strReviewID = value; } }
		public string ContactID { get { return m_strContactID; } set { m_strContactID = value; } }
		public string ContactName { get { return m_strContactName; } set { m_strContactName = value; } }
		public DateTime LastMessageDate { get { return m_dtLastMessageDate; } set { m_dtLastMessageDate = value; } }

		public string LastMessage { get { return m_strLastMessage; } set { m_strLastMessage = value; } }
		public string LastMessageSender { get { return m_strLastMessageSender; } set { m_strLastMessageSender = value; } }

		public bool IsGroup { get { return m_bIsGroup; } set { m_bIsGroup = value; } }
		/// <summary>
		/// Read-only; only SetLastMessageTimestamp writes it.
		/// </summary>
		public string LastMessageDateAsString { get { return m_strLastMessageDateAsString; } }

		public LockChatReviewContact()
		{
			m_strReviewID = "";
			m_strContactID = "";
			m_strContactName = "";
			m_dtLastMessageDate = DateTime.MinValue;
			m_strLastMessage = "";
			m_strLastMessageSender = "";
			m_bIsGroup = false;
			m_strLastMessageDateAsString = "";
		}

		/// <summary>
		/// Parses the offset as minutes and subtracts it, so an offset of -330 moves the message
		/// time forward by 330 minutes. An offset that is not an integer parses to zero, and the
		/// date is then used unshifted. The shifted date is compared with the local calendar day.
		/// The same day shows the short time, the previous day shows Yesterday, and any other day
		/// shows the short date, all in the current culture's formats.
		/// </summary>
		public void SetLastMessageTimestamp(string strTimezoneOffset)
		{
			try
			{
				int.TryParse(strTimezoneOffset, out int nUserTimezoneOffset);
				DateTime dtLastMessageTimestampInUserTimezone = this.LastMessageDate.AddMinutes(-1 * nUserTimezoneOffset);
				if (dtLastMessageTimestampInUserTimezone.Date.Equals(DateTime.Now.Date))
				{
					//Same day  message
					m_strLastMessageDateAsString = dtLastMessageTimestampInUserTimezone.ToShortTimeString();
				}
				else if (dtLastMessageTimestampInUserTimezone.Date.Equals(DateTime.Now.Date.AddDays(-1)))
				{
					//Yesterday message
					m_strLastMessageDateAsString = "Yesterday";
				}
				else
				{
					m_strLastMessageDateAsString = dtLastMessageTimestampInUserTimezone.ToShortDateString();
				}
			}
			catch (Exception ex)
			{
				// Failures are logged rather than thrown, which leaves the previous label in
				// place.
				KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex);
			}
		}
	}

	public sealed class LockChatPlaybackMessageForChatList
	{
		private long m_nRecordedMessageID;
		private string m_strMessageID;
		private string m_strMessageFrom;
		private string m_strMessageTo;
		private string m_strMessage;
		private string m_strAttachment;
		private DateTime m_dtCreated;
		private string m_strReviewID;
		private string m_strSessionID;
		private bool m_bIsGroup;

		public long RecordedMessageID { get { return m_nRecordedMessageID; } set { m_nRecordedMessageID = value; } }
		public string MessageID { get { return m_strMessageID; } set { m_strMessageID = value; } }
		public string MessageFrom { get { return m_strMessageFrom; } set { m_strMessageFrom = value; } }
		public string MessageTo { get { return m_strMessageTo; } set { m_strMessageTo = value; } }
		public string Message { get { return m_strMessage; } set { m_strMessage = value; } }
		public string Attachment { get { return m_strAttachment; } set { m_strAttachment = value; } }
		public DateTime Created { get { return m_dtCreated; } set { m_dtCreated = value; } }
		public string ReviewID { get { return m_strReviewID; } set { m_strReviewID = value; } }
		public string SessionID { get { return m_strSessionID; } set { m_strSessionID = value; } }
		public bool IsGroup { get { return m_bIsGroup; } set { m_bIsGroup = value; } }

		public LockChatPlaybackMessageForChatList()
		{
			// RecordedMessageID starts at -1. MessageID is the one string left unset, so it starts
			// as null.
			m_nRecordedMessageID = -1;
			m_strMessageFrom = "";
			m_strMessageTo = "";
			m_strMessage = "";
			m_dtCreated = DateTime.MinValue;
			m_strReviewID = "";
			m_strSessionID = "";
			m_bIsGroup = false;
			m_strAttachment = "";
		}
	}

	public sealed class LockChatPlaybackMessage
	{
		private string m_strContactID;
		private string m_strFrom;
		private string m_strTo;
		private string m_strMessage;
		private LockChatTaskType m_objMessageStatus;
		private DateTime m_dtStatusTimestamp;
		private DateTime m_dtTimestamp;
		private string m_strAttachment;

		public string ContactID { get { return m_strContactID; } set { m_strContactID = value; } }
		public string From { get { return m_strFrom; } set { m_strFrom = value; } }
		public string To { get { return m_strTo; } set { m_strTo = value; } }
		public string Message { get { return m_strMessage; } set { m_strMessage = value; } }
		public LockChatTaskType MessageStatus { get { return m_objMessageStatus; } set { m_objMessageStatus = value; } }
		public DateTime StatusTimestamp { get { return m_dtStatusTimestamp; } set { m_dtStatusTimestamp = value; } }
		public DateTime Timestamp { get { return m_dtTimestamp; } set { m_dtTimestamp = value; } }

		public string Attachment { get { return m_strAttachment; } set { m_strAttachment = value; } }

		public LockChatPlaybackMessage()
		{
			m_strContactID = "";
			m_strFrom = "";
			m_strTo = "";
			m_strMessage = "";
			// The status defaults to DELIVERY_STATUS. StatusTimestamp keeps its default value,
			// which equals DateTime.MinValue.
			m_objMessageStatus = LockChatTaskType.DELIVERY_STATUS;
			m_dtTimestamp = DateTime.MinValue;
			m_strAttachment = "";
		}
	}
}
