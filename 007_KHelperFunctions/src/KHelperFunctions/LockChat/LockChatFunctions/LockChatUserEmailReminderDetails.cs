/*
 * Reminder record whose JSON form carries only email, status, delay and message, under the short
 * names e, s, ea and m. The serializer skips the keys ID, corporate ID and group name.
 */
using Newtonsoft.Json;

namespace KHelperFunctions
{
	public class LockChatUserEmailReminderDetails
	{
		private long m_nKeysID;
		private string m_strEmail;
		private string m_strStatus;

		private long m_nCorporateID;
		private string m_strGroupName;
		private int m_nEmailAfter;
		
		private string m_strMessage;

		[JsonIgnore]
		public long KeysID { get => m_nKeysID; set => m_nKeysID = value; }
		[JsonProperty(PropertyName = "e")]
		public string Email { get => m_strEmail; set => m_strEmail = value; }
		[JsonProperty(PropertyName = "s")]
		public string Status { get => m_strStatus; set => m_strStatus = value; }
		[JsonIgnore]
		public long CorporateID { get => m_nCorporateID; set => m_nCorporateID = value; }
		[JsonIgnore]
		public string GroupName { get => m_strGroupName; set => m_strGroupName = value; }
		[JsonProperty(PropertyName = "ea")]
		public int EmailAfter { get => m_nEmailAfter; set => m_nEmailAfter = value; }
		[JsonProperty(PropertyName = "m")]
		public string Message { get => m_strMessage; set => m_strMessage = value; }

		public LockChatUserEmailReminderDetails()
		{
			// Corporate ID starts at -1 rather than 0, so an unset value can be told apart from a
			// real zero ID.
			m_nCorporateID = -1;
			m_nEmailAfter = 0;
		}
	}
}
