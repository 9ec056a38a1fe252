using System;
using System.Configuration;
using System.Web.Hosting;
using KSecure;

namespace ConfigReader
{
    /// <summary>
    /// Settings of the running program's .config file (web.config for the services, App.config for the programs).
    /// A missing key gives null, as ConfigurationManager does. Under Mono a use of System.Web can swap in a configuration
    /// system that has no settings outside a web site: a program then reads its own .config file.
    /// </summary>
    public static class ConfigReader
    {
        public static string fnReadWebConfigData(string strKey, string strSiteName = "")
        {
            string strValue = ConfigurationManager.AppSettings[strKey];
            if (strValue == null && !HostingEnvironment.IsHosted)
            {
                KeyValueConfigurationElement objSetting = fnOpenOwnConfig().AppSettings.Settings[strKey];
                strValue = objSetting == null ? null : objSetting.Value;
            }
            return strValue;
        }

        public static string fnReadConnectionString(string strName)
        {
            ConnectionStringSettings objSettings = ConfigurationManager.ConnectionStrings[strName];
            if (objSettings == null && !HostingEnvironment.IsHosted)
            {
                objSettings = fnOpenOwnConfig().ConnectionStrings.ConnectionStrings[strName];
            }
            return objSettings == null ? null : objSettings.ConnectionString;
        }

        private static Configuration fnOpenOwnConfig()
        {
            ExeConfigurationFileMap objMap = new ExeConfigurationFileMap();
            objMap.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            return ConfigurationManager.OpenMappedExeConfiguration(objMap, ConfigurationUserLevel.None);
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
