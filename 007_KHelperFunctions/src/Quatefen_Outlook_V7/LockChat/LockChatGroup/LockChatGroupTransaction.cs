/*
 * Records one change made to a group: the task type, who made it (name and JID), whose identity it
 * affected (name and JID), when, and any extra data as a JSON object. The class only holds these
 * values and formats a one-line summary of them.
 */
namespace KHelperFunctions
{
    using Newtonsoft.Json.Linq;
    using System;

    [Serializable]
    public sealed class LockChatGroupTransaction
    {
        private LockChatTaskType m_objGroupTransactionType;
        private string m_strTransactionBy;
        private string m_strTransactionByJID;
        private string m_strAffectedIdentity;
        private string m_strAffectedIdentityJID;
        private DateTime m_dtTimestamp;
        /// <summary>
        /// Free-form payload; this class does not fix its shape.
        /// </summary>
        private JObject m_objData;

        public LockChatTaskType GroupTransactionType
        {
            get { return (this.m_objGroupTransactionType); }
            set { (this.m_objGroupTransactionType) = value; }
        }
        public string TransactionBy
        {
            get { return (this.m_strTransactionBy); }
            set { (this.m_strTransactionBy) = value; }
        }
        public string TransactionByJID
        {
            get { return (this.m_strTransactionByJID); }
            set { (this.m_strTransactionByJID) = value; }
        }
        public string AffectedIdentity
        {
            get { return (this.m_strAffectedIdentity); }
            set { (this.m_strAffectedIdentity) = value; }
        }
        public string AffectedIdentityJID
        {
            get { return (this.m_strAffectedIdentityJID); }
            set { (this.m_strAffectedIdentityJID) = value; }
        }
        public DateTime Timestamp
        {
            get { return (this.m_dtTimestamp); }
            set { (this.m_dtTimestamp) = value; }
        }
        public JObject Data
        {
            get { return (this.m_objData); }
            set { (this.m_objData) = value; }
        }

        public override string ToString()
        {
            try
            {
                // Uses the names, not the JIDs, in the order type, actor, affected identity,
                // timestamp, joined by "by", "for" and "on".
                return string.Format("{0} by {1} for {2} on {3}", m_objGroupTransactionType, m_strTransactionBy, m_strAffectedIdentity, m_dtTimestamp);
            }
            catch (Exception)
            {
                return (base.ToString());
            }
        }
    }
}
