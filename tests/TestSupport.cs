using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace BackEnd.Tests
{
    /// <summary>
    /// Settings of the tests' own .config file, changed for one test, and temporary folders.
    /// </summary>
    internal static class TestSupport
    {
        private static readonly object m_objLock = new object();

        public static void fnSetSetting(string strKey, string strValue)
        {
            lock (m_objLock)
            {
                Configuration objConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                objConfig.AppSettings.Settings.Remove(strKey);
                objConfig.AppSettings.Settings.Add(strKey, strValue);
                objConfig.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
                // Mono: RefreshSection keeps the configuration it loaded, and the first use of System.Web (HttpUtility) puts in
                // its web configuration system, which has no appSettings outside a web site: put a fresh client one back
                System.Web.HttpUtility.UrlEncode("a b");
                FieldInfo objField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
                Type objType = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
                if (objField != null && objType != null)
                {
                    objField.SetValue(null, Activator.CreateInstance(objType, true));
                }
            }
        }

        public static string fnNewFolder(string strName)
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "backend-tests", strName + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }
    }
}
