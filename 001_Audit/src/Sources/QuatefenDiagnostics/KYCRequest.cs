/*
 * Carries one KYC request row between KYCManager and its callers, with display text derived from
 * the numeric status.
 */
using System;

namespace AuditLibrary
{
    [Serializable]
    public class KYCRequest
    {
        public string requested_for { get; set; }
        public string request_ref { get; set; }
        private int m_nStatus;
        /// <summary>
        /// Setting status also fills the display strings: 0 gives Requested and Resend Request, 1
        /// gives Completed and Open Workspace, and -1 sets only status_string to Error. Other
        /// values leave both strings unchanged, and both stay null until the setter first runs.
        /// </summary>
        public int status
        {
            get { return m_nStatus; }
            set 
            {
                m_nStatus = value;
                if (m_nStatus == 0)
                {
                    status_string = "Requested";
                    action_string = "Resend Request";
                }
                if (m_nStatus == 1)
                {
                    status_string = "Completed";
                    action_string = "Open Workspace";
                }
                if (m_nStatus == -1)
                {
                    status_string = "Error";
                }
                
            }
        }

        public DateTime requested_on { get; set; }
        public string requested_by { get; set; }
        public string workspace_name { get; set; }
        public string workspace_owner { get; set; }
        public string yoti_receipt_id { get; set; }
        public DateTime kyc_done_on { get; set; }
        public long requester_corporate_id { get; set; }
        /// <summary>
        /// kyc_files, the two public keys and workspace_url have no column in kyc_requests, so
        /// KYCManager never fills them.
        /// </summary>
        public string kyc_files { get; set; }
        public string owner_publickey { get; set; }
        public string requester_publickey { get; set; }
        public string workspace_url { get; set; }
        public string status_string { get; set; }
        public string action_string { get; set; }
        public string base64_ref { get; set; }
        public DateTime created { get; set; }
        public DateTime modified { get; set; }
    }
}
