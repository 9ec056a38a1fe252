using System;
using System.Configuration;
using KSecure;

namespace ConfigReader
{
    /// <summary>
    /// Settings of the running program's .config file (web.config for the services, App.config for the programs).
    /// A missing key gives null, as ConfigurationManager does.
    /// </summary>
    public static class ConfigReader
    {
        public static string fnReadWebConfigData(string strKey, string strSiteName = "")
        {
            return ConfigurationManager.AppSettings[strKey];
        }

        public static string fnReadConnectionString(string strName)
        {
            ConnectionStringSettings objSettings = ConfigurationManager.ConnectionStrings[strName];
            return objSettings == null ? null : objSettings.ConnectionString;
        }

        /// <summary>
        /// Decrypts a text kept encrypted with the given key (the IOS exchange key when none is given); "" when it can't.
        /// </summary>
        public static string DecryptText(string strText, string strKey)
        {
            string strPlain = "";
            SymmIOS.Decrypt(strText, string.IsNullOrEmpty(strKey) ? Constants.IOSEXCHANGE : strKey, out strPlain);
            return strPlain;
        }

        public static string DecryptTextForConfigFile(string strText, string strKey)
        {
            return DecryptText(strText, strKey);
        }
    }
}
