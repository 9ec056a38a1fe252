/*
 * Serializable holder pairing an identity with its Jid, a hybrid flag, a corporate ID and a public
 * key, with no logic of its own.
 */
using System;
using Newtonsoft.Json;

namespace KHelperFunctions
{
	[Serializable]
	public sealed class LockChatIdentityForChatServerDetails
	{

		public string Identity { get; set; }
		public string Jid { get; set; }
		public bool IsHybrid { get; set; }
		public long CorporateID { get; set; }
		public string PublicKey { get; set; }

		public LockChatIdentityForChatServerDetails()
		{
		}
	}
}
