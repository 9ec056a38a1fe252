using System.Net;

namespace KHelperFunctions
{
    public static class CommonFunction
    {
        /// <summary>
        /// The TLS versions the mail and web clients may use (added to ServicePointManager.SecurityProtocol).
        /// </summary>
        public static SecurityProtocolType fnGetSupportedTLSSettings()
        {
            return SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
        }
    }
}
