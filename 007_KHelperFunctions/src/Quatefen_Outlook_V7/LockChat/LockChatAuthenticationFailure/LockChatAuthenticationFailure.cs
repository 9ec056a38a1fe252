/*
 * Tracks how many authentication attempts have failed and the time before which further attempts
 * may be refused.
 */
namespace KHelperFunctions
{
    using System;

    public sealed class LockChatAuthenticationFailure
    {
        private Int16 m_nAuthenticationFailureCount;
        private DateTime m_dtNextAuthentication;

        public Int16 AuthenticationFailureCount
        {
            get { return (this.m_nAuthenticationFailureCount); }
            set { this.m_nAuthenticationFailureCount = value; }
        }

        public DateTime NextAuthentication
        {
            get { return (this.m_dtNextAuthentication); }
            set { (this.m_dtNextAuthentication) = value; }
        }

        public LockChatAuthenticationFailure()
        {
            this.m_nAuthenticationFailureCount = 0;
            this.m_dtNextAuthentication = DateTime.MinValue;
        }

        public LockChatAuthenticationFailure(Int16 nAuthenticationFailureCount, DateTime dtNextAuthentication) : this()
        {
            this.m_nAuthenticationFailureCount = nAuthenticationFailureCount;
            this.m_dtNextAuthentication = dtNextAuthentication;
        }

        public bool CanAuthenticate(int nAuthenticationRetryCount)
        {
            // Refuses only while both conditions hold: the count has reached the limit, and
            // NextAuthentication has not yet passed. With a limit of 3 and a count of 3, attempts
            // are refused until NextAuthentication, then allowed again even though the count is
            // unchanged. The comparison uses DateTime.UtcNow, so NextAuthentication is expected in
            // UTC.
            if ((this.m_nAuthenticationFailureCount >= nAuthenticationRetryCount) && (this.m_dtNextAuthentication >= DateTime.UtcNow))
            {
                return false;
            }

            return true;
        }
    }
}
