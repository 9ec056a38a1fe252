using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using KSecure;
using Newtonsoft.Json;

namespace KHelperFunctions
{
    /// <summary>
    /// Helpers shared by every part: logs, base64, random strings, encrypted files and the return XML of the services.
    /// Logs go to the folder of the "logfilepath" setting (the temporary folder when it is not set).
    /// </summary>
    public static class KHelper
    {
        private static readonly object m_objLock = new object();

        public static void fnCaptureInfoToLogs(string strMessage, bool bAuditable = false, string strSiteName = "")
        {
            fnCaptureLogsToModuleFile(strMessage, "Info");
        }

        public static void fnCaptureExceptionToLogs(string strProjectName, string strBlockName, string strFunctionName, Exception ex, string strUserComputer = "", string strUserSessionId = "")
        {
            string strMessage = strProjectName + " | " + strBlockName + " | " + strFunctionName + " | " + strUserComputer + " | " + strUserSessionId
                + " | " + (ex == null ? "" : ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
            fnCaptureLogsToModuleFile(strMessage, "Exception");
        }

        public static void fnCaptureLogsToModuleFile(string strMessage, string strModule)
        {
            try
            {
                string strFolder = ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", "");
                if (string.IsNullOrEmpty(strFolder))
                {
                    strFolder = Path.Combine(Path.GetTempPath(), "quatefen_logs");
                }
                Directory.CreateDirectory(strFolder);
                string strLine = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strMessage + Environment.NewLine;
                lock (m_objLock)
                {
                    File.AppendAllText(Path.Combine(strFolder, strModule + "_" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log"), strLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static string fnConvertToBase64ForUTF8(string strData)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(strData));
        }

        public static string fnConvertFromBase64ForUTF8(this string strData)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(strData));
        }

        public static string fnConvertToBase64(this byte[] bData)
        {
            return Convert.ToBase64String(bData);
        }

        public static string fnConvertFromBase64(string strData)
        {
            return KZip.fnConvertFromBase64(strData);
        }

        /// <summary>
        /// A random string of letters and digits; lower case when bLowerCase.
        /// </summary>
        public static string fnRandomString(int nLength, bool bLowerCase = false)
        {
            const string strChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            byte[] bRandom = new byte[nLength];
            using (RandomNumberGenerator objRandom = RandomNumberGenerator.Create())
            {
                objRandom.GetBytes(bRandom);
            }
            StringBuilder objBuilder = new StringBuilder(nLength);
            foreach (byte b in bRandom)
            {
                objBuilder.Append(strChars[b % strChars.Length]);
            }
            return bLowerCase ? objBuilder.ToString().ToLowerInvariant() : objBuilder.ToString();
        }

        /// <summary>
        /// Encrypts a file in place with the IOS exchange key, the way its readers decrypt it.
        /// </summary>
        public static bool EncryptFileData(string strPath)
        {
            try
            {
                File.WriteAllText(strPath, SymmIOS.Encrypt(File.ReadAllText(strPath), Constants.IOSEXCHANGE));
                return true;
            }
            catch (Exception ex)
            {
                fnCaptureExceptionToLogs("KHelper", "Application", "EncryptFileData", ex, strPath);
                return false;
            }
        }

        /// <summary>
        /// Decrypts a stored secret (the IOS exchange key when none is given); "" when it can't.
        /// </summary>
        public static string Decrypt(string strCipher, string strKey)
        {
            return ConfigReader.ConfigReader.DecryptText(strCipher, strKey);
        }

        /// <summary>
        /// The reply of a service: &lt;root&gt;&lt;result/&gt;&lt;message/&gt;&lt;data/&gt;&lt;/root&gt;; data is put in as it is (XML or text).
        /// </summary>
        public static string fnGenerateReturnXML(string strRoot, string strResult, string strMessage, string strData)
        {
            return "<" + strRoot + "><result>" + strResult + "</result><message>" + SecurityElement.Escape(strMessage ?? "")
                + "</message><data>" + strData + "</data></" + strRoot + ">";
        }

        public static string fnGetMessageJson(MultilingualMessage[] arrMessages)
        {
            return JsonConvert.SerializeObject(arrMessages);
        }
    }
}
