/*
 * Invitation record that holds an ID, two identifiers, the invited user, a retry count and
 * timestamps as plain get/set properties.
 */
using System;
using Newtonsoft.Json;

namespace KHelperFunctions
{
	public class LockChatUserInvitation
	{
		private long m_nUserInvitationID;
		private string m_strIdentifier;
		private string m_strLoginIdentifier;
		private LockChatUser m_objLockChatUser;
		private int m_nRetries;
		private DateTime m_dtLastRetriedAt;
		private DateTime m_dtCreated;
		private DateTime m_dtModified;

		public long UserInvitationID { get => m_nUserInvitationID; set => m_nUserInvitationID = value; }
		public string Identifier { get => m_strIdentifier; set => m_strIdentifier = value; }
		public string LoginIdentifier { get => m_strLoginIdentifier; set => m_strLoginIdentifier = value; }
		public LockChatUser LockChatUser { get => m_objLockChatUser; set => m_objLockChatUser = value; }
		public int Retries { get => m_nRetries; set => m_nRetries = value; }
		public DateTime LastRetriedAt { get => m_dtLastRetriedAt; set => m_dtLastRetriedAt = value; }
		public DateTime Created { get => m_dtCreated; set => m_dtCreated = value; }
		public DateTime Modified { get => m_dtModified; set => m_dtModified = value; }

		public LockChatUserInvitation()
		{
			// Identifier starts as an empty string and the user starts as a new instance, so both
			// can be read right after construction without a null check.
			m_strIdentifier = "";
			m_objLockChatUser = new LockChatUser();
		}
	}
}
