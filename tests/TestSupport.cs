using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using MySql.Data.MySqlClient;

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

        // the maildir of the SMTP receiver (scripts/start-smtp.sh)
        public static readonly string MailDir = Path.Combine(Environment.GetEnvironmentVariable("BACKEND_RUN")
            ?? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".run")), "mail", "new");

        public static MySqlConnection fnOpenDb(string strName = "quatefendb")
        {
            MySqlConnection objConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString(strName));
            objConnection.Open();
            return objConnection;
        }

        // inserts a row (values as @p0, @p1, ...) and gives its id
        public static long fnInsert(string strSql, params object[] arrValues)
        {
            using (MySqlConnection objConnection = fnOpenDb())
            using (MySqlCommand objCommand = new MySqlCommand(strSql + ";SELECT LAST_INSERT_ID();", objConnection))
            {
                for (int n = 0; n < arrValues.Length; n++)
                {
                    objCommand.Parameters.AddWithValue("@p" + n, arrValues[n]);
                }
                return Convert.ToInt64(objCommand.ExecuteScalar());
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
