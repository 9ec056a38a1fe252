/*
 * Holds chat server and REST addresses, admin credentials and a corporate ID, and can strip a port
 * suffix from the chat server address.
 */
using System;

namespace KHelperFunctions
{
    public sealed class KChatDetails
    {
        #region public properties

        public string ChatServerURL { get; set; }
        public string AdminUsername { get; set; }
        public string AdminChatPassword { get; set; }
        public long CorporateID { get; set; }
        public string RestAPIURL { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// Keeps everything before the first colon, so "host:5222" yields "host"; a null, empty or
        /// colon-free value is returned unchanged.
        /// </summary>
        public string fnGetChatServerWithoutPort()
        {
            string strChatServerURLWithoutPort = ChatServerURL;
            try
            {
                if (string.IsNullOrEmpty(ChatServerURL) == false && ChatServerURL.Contains(":"))
                {
                    strChatServerURLWithoutPort = ChatServerURL.Split(':')[0];
                }
            }
            catch (Exception) { }
            return strChatServerURLWithoutPort;
        }

        public override string ToString()
        {
            try
            {
                // The password is masked with asterisks unless it is null or empty, in which case
                // that value is printed as is.
                return string.Format("Chat URL: {0}, Rest URL: {1}, Username: {2}, Password: {3}, Corp ID: {4}, W/o Port: {5}", ChatServerURL, RestAPIURL, AdminUsername, string.IsNullOrEmpty(AdminChatPassword) ? AdminChatPassword : "********", CorporateID, fnGetChatServerWithoutPort());
            }
            catch (Exception)
            {
                return base.ToString();
            }
        }

        #endregion
    }
}
