using System;
using System.IO;
using System.Reflection;
using KHelperFunctions;

namespace DaldeRen
{
    /// <summary>
    /// Small shared helpers of the DaldeRen code.
    /// </summary>
    public static class Utility
    {
        /// <summary>Creates the folder when it is absent; true when it exists afterwards.</summary>
        public static bool fnCheckDirectory(string strPath)
        {
            try
            {
                if (!Directory.Exists(strPath))
                    Directory.CreateDirectory(strPath);
                return true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DaldeRen", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
        }

        /// <summary>
        /// The add-in's own folder (key cache, contacts' keys): the setting appbasepath, else Quatefen in the user's application data.
        /// </summary>
        public static string fnGetAppBasePath()
        {
            string strPath = ConfigReader.ConfigReader.fnReadWebConfigData("appbasepath");
            return string.IsNullOrEmpty(strPath) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatefen") : strPath;
        }

        public static bool IsValidEmailAddress(string strEmail)
        {
            return KValidation.ValidateEmail(strEmail == null ? null : strEmail.Trim());
        }
    }
}
