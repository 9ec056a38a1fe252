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
                // Mono keeps the first configuration it read and ignores RefreshSection: drop it so the file is read again
                object objSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                objSystem?.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(objSystem, null);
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
