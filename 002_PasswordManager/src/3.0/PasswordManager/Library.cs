using ConfigReader;
using KHelperFunctions;
using KSecure;
using System;
using System.IO;
using System.Xml;

namespace PMManager
{
    /// <summary>
    /// Static helpers only; no state is kept between calls, so each call reads the config file
    /// again from disk.
    /// </summary>
    public class PM
    {
        /// <summary>
        /// Returns true only when the config file exists, even if sections or keys are missing
        /// (those come back as ""). When the file is absent it returns false with every out value
        /// left as "". Any exception, including one from reading the appliance folder setting,
        /// reaches the caller, because the catch only rethrows.
        /// </summary>
        public static bool fnReadConfigurationFromApplianceConfig(out string strGSSFolderPath, out bool bGSSEnableAuthentication, out string strGSSDomain, out string strGSSUsername, out string strGSSPassword, out string privategss_key, out string privategss_value, out string pmkey)
        {
            bool bResult = false;
            strGSSFolderPath = "";
            bGSSEnableAuthentication = false;
            strGSSDomain = "";
            strGSSUsername = "";
            strGSSPassword = "";

            privategss_key = "";
            privategss_value = "";

            pmkey = "";

            try
            {
                // The appliance folder comes from the web config, and every method in this class
                // locates the XML file this way.
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder");
                // Adds a trailing separator so plain concatenation yields a valid path, e.g.
                // "/opt/app" becomes "/opt/app/" and then "/opt/app/QuatefenConfig.xml" where the
                // separator is '/'.
                if (!strApplianceFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    strApplianceFolder += Path.DirectorySeparatorChar;

                string strConfigData = strApplianceFolder + "QuatefenConfig.xml";
                if(File.Exists(strConfigData))
                {
                    KConfigMgr objConfig = new KConfigMgr(strConfigData);
                    // An empty result here makes later Path.Combine calls produce relative paths
                    // such as "pm/<user>".
                    strGSSFolderPath = objConfig.fnGetStringValue("gss", "gssfolderpath", "");

                    string encprivategss_key = objConfig.fnGetStringValue("gss", "privategss_key", "");
                    if(!string.IsNullOrEmpty(encprivategss_key))
                    {
                        // Unlike the GSS password below, these three values take whatever Decrypt
                        // writes to its out value, without checking Decrypt's return.
                        SymmIOS.Decrypt(encprivategss_key, Constants.IOSEXCHANGE, out privategss_key);
                    }

                    string encprivategss_value = objConfig.fnGetStringValue("gss", "privategss_value", "");
                    if(!string.IsNullOrEmpty(encprivategss_value))
                    {
                        SymmIOS.Decrypt(encprivategss_value, Constants.IOSEXCHANGE, out privategss_value);
                    }

                    string encpmkey = objConfig.fnGetStringValue("pm", "key", "");
                    if(!string.IsNullOrEmpty(encpmkey))
                    {
                        // The pm key uses a different constant from the gss values. Every method
                        // that encrypts with strKey + pmkey depends on this value staying the same
                        // between store and read.
                        SymmIOS.Decrypt(encpmkey, Constants.PMAPPLIANCEKEY, out pmkey);
                    }

                    // Domain, user name and password are read only when this flag is true;
                    // otherwise they stay "".
                    bGSSEnableAuthentication = objConfig.fnGetBooleanValue("gss", "gssfolderauthentication", "");
                    if (bGSSEnableAuthentication)
                    {
                        strGSSDomain = objConfig.fnGetStringValue("gss", "gssdomain", "");
                        strGSSUsername = objConfig.fnGetStringValue("gss", "gssusername", "");
                        strGSSPassword = objConfig.fnGetStringValue("gss", "gsspassword", "");

                        if (!string.IsNullOrEmpty(strGSSPassword))
                        {
                            string strDecPassword = "";
                            // If decryption fails, the stored string is kept unchanged, so callers
                            // may receive the encrypted form.
                            if (SymmIOS.Decrypt(strGSSPassword, Constants.IOSEXCHANGE, out strDecPassword))
                            {
                                strGSSPassword = strDecPassword;
                            }
                        }
                    }
                    bResult = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        
        /// <summary>
        /// Returns true whenever the config file exists, even when "adenabled" is false. In that
        /// case all three out values are "", so callers must check the strings as well as the
        /// result. Exceptions are logged and produce false rather than propagating.
        /// </summary>
        public static bool fnReadADConfiguration(out string strADLDAPURL, out string strEmailAttribute, out string strADPrompt)
        {
            bool bResult = false;
            strADLDAPURL = "";
            strEmailAttribute = "";
            strADPrompt = "";
            try
            {
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder");
                if (!strApplianceFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    strApplianceFolder += Path.DirectorySeparatorChar;

                string strConfigData = strApplianceFolder + "QuatefenConfig.xml";
                if(File.Exists(strConfigData))
                {
                    KConfigMgr objConfig = new KConfigMgr(strConfigData);
                    // The three AD values below are read only when this flag is set.
                    bool bAD = objConfig.fnGetBooleanValue("ad", "adenabled", "");
                    if(bAD)
                    {
                        strADLDAPURL = objConfig.fnGetStringValue("ad", "adurl", "");
                        strEmailAttribute = objConfig.fnGetStringValue("ad", "ademail", "");
                        strADPrompt = objConfig.fnGetStringValue("ad", "adprompt", "");
                    }
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GWPServiceHybrid", "GWPHybrid", "fnReadADConfiguration", ex, "", "");
            }
            return bResult;
        }

        /// <summary>
        /// Reads the JSON URL and its API token from the "okta" section. It returns true when the
        /// file exists, whether or not the keys are present. Exceptions are logged and produce
        /// false.
        /// </summary>
        public static bool fnReadOktaConfiguration(out string strOktaJsonURL, out string strOktaJsonURLAPITOken)
        {
            bool bResult = false;
            strOktaJsonURL = "";
            strOktaJsonURLAPITOken = "";
            try
            {
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder");
                if (!strApplianceFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    strApplianceFolder += Path.DirectorySeparatorChar;

                string strConfigData = strApplianceFolder + "QuatefenConfig.xml";
                if (File.Exists(strConfigData))
                {
                    KConfigMgr objConfig = new KConfigMgr(strConfigData);
                    strOktaJsonURL = objConfig.fnGetStringValue("okta", "jsonurl", "");
                    // The key name is case-sensitive as written here, so the config file must use
                    // exactly this spelling.
                    strOktaJsonURLAPITOken = objConfig.fnGetStringValue("okta", "strOKTAJSONAPITOken", "");
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GWPServiceHybrid", "GWPHybrid", "fnReadOktaConfiguration", ex, "", "");
            }
            return bResult;
        }

        //Azure AD Authentication Properties
        public static bool fnReadAzureConfigurationForDevices(out string strAzureClientId, out string strRedirectURI_Desktop, out string strRedirectURI_iOS, out string strRedirectURI_MAC, out string strRedirectURI_Android)
        {
            // Returns a client id plus one redirect URI per client platform from the "azuread"
            // section. It is true only when the file exists. A missing file is logged as info, and
            // any exception is logged and yields false.
            bool bResult = false;
            strAzureClientId = "";
            strRedirectURI_Desktop = "";
            strRedirectURI_iOS = "";
            strRedirectURI_MAC = "";
            strRedirectURI_Android = "";
            try
            {
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder");
                if (!strApplianceFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    strApplianceFolder += Path.DirectorySeparatorChar;

                string strConfigData = strApplianceFolder + "QuatefenConfig.xml";
                if (File.Exists(strConfigData))
                {
                    KConfigMgr objConfig = new KConfigMgr(strConfigData);
                    strAzureClientId = objConfig.fnGetStringValue("azuread", "clientid", "");
                    strRedirectURI_Desktop = objConfig.fnGetStringValue("azuread", "redirecturi_desktop", "");
                    strRedirectURI_iOS = objConfig.fnGetStringValue("azuread", "redirecturi_ios", "");
                    strRedirectURI_MAC = objConfig.fnGetStringValue("azuread", "redirecturi_mac", "");
                    strRedirectURI_Android = objConfig.fnGetStringValue("azuread", "redirecturi_android", "");

                    bResult = true;
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("QuatefenConfig file does not exist while readind Azure AD configuration for clients", false);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GWPServiceHybrid", "GWPHybrid", "fnReadAzureConfigurationForDevices", ex, "", "");
            }
            return bResult;
        }

        

        #region "Save password"

        /// <summary>
        /// Writes strPassword encrypted with strKey concatenated with the pm key, e.g. strKey "abc"
        /// and pmkey "xyz" give the key "abcxyz". fnGetData must be called with the same strKey to
        /// read it back. It returns false with strError set when the config file is missing, and
        /// rethrows any I/O or encryption exception.
        /// </summary>
        public static bool fnStore(string strUserName, string strPassword, string strKey, string strFileName, out string strError)
        {
            bool bResult = false;
            strError = "";
            try
            {
                // Normalising first means the folder name written here matches the folder every
                // read method builds for the same user.
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    // An empty folder path from config makes these paths relative to the process
                    // working directory.
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    string strTargetFile = Path.Combine(strUserFolder, strFileName);

                    // The pm folder is created before the user folder. CreateDirectory also builds
                    // missing parents, so the order only matters for readability.
                    if (!Directory.Exists(strPMFolder))
                    {
                        Directory.CreateDirectory(strPMFolder);
                    }
                    if (!Directory.Exists(strUserFolder))
                    {
                        Directory.CreateDirectory(strUserFolder);
                    }

                    string strSecKey = SymmIOS.Encrypt(strPassword, strKey + pmkey);

                    // StreamWriter on an existing path overwrites the file, so a second store for
                    // the same user and file replaces the earlier secret.
                    using (StreamWriter objWriter = new StreamWriter(strTargetFile))
                    {
                        objWriter.Write(strSecKey);

                        bResult = true;
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configudations";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Same layout as fnStore, but the encryption key is the caller's object identifier alone,
        /// and the pm key is read but not used. fnGetSecuredDataForAzureMode returns this file's
        /// encrypted text without decrypting it, so the caller must decrypt with the same
        /// identifier.
        /// </summary>
        public static bool fnStoreSecuredForAzure(string strUserName, string strPassword, string strFileName, string strObjectIdentifier, out string strError)
        {
            bool bResult = false;
            strError = "";
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    string strTargetFile = Path.Combine(strUserFolder, strFileName);

                    if (!Directory.Exists(strPMFolder))
                    {
                        Directory.CreateDirectory(strPMFolder);
                    }
                    if (!Directory.Exists(strUserFolder))
                    {
                        Directory.CreateDirectory(strUserFolder);
                    }

                    // Because the key is only the identifier, the file can be decrypted without
                    // the appliance pm key.
                    string strSecKey = SymmIOS.Encrypt(strPassword, strObjectIdentifier);

                    using (StreamWriter objWriter = new StreamWriter(strTargetFile))
                    {
                        objWriter.Write(strSecKey);

                        bResult = true;
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configudations";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Same as fnStoreSecuredForAzure except the key is the account SID. The matching reader is
        /// fnGetSecuredDataForADMode, which also returns the encrypted text unchanged.
        /// </summary>
        public static bool fnStoreSecuredForAD(string strUserName, string strPassword, string strFileName, string strSID, out string strError)
        {
            bool bResult = false;
            strError = "";
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    string strTargetFile = Path.Combine(strUserFolder, strFileName);

                    if (!Directory.Exists(strPMFolder))
                    {
                        Directory.CreateDirectory(strPMFolder);
                    }
                    if (!Directory.Exists(strUserFolder))
                    {
                        Directory.CreateDirectory(strUserFolder);
                    }

                    string strSecKey = SymmIOS.Encrypt(strPassword, strSID);

                    using (StreamWriter objWriter = new StreamWriter(strTargetFile))
                    {
                        objWriter.Write(strSecKey);

                        bResult = true;
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configudations";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }


        /// <summary>
        /// True only when the user's folder exists. The read and store methods create that folder
        /// even when no file is written, and fnRemovePMForUser leaves it in place. So this can
        /// return true for a user with no stored file. All exceptions, including a null user name
        /// or config failure, are swallowed and give false.
        /// </summary>
        public static bool fnIsPMPresentForUser(string strUserName)
        {
            bool bResult = false;
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    if (Directory.Exists(strPMFolder))
                    {
                        // Only the folder is checked; no file inside it is opened.
                        bResult = Directory.Exists(strUserFolder);
                    }
                }
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        /// <summary>
        /// Deletes only gp.txt in the user's folder; sp.txt and the folder itself remain. It
        /// returns true whenever the folder exists, even if gp.txt was already absent, since
        /// File.Delete does not throw for a missing file. Exceptions are swallowed and give false.
        /// </summary>
        public static bool fnRemovePMForUser(string strUserName)
        {
            bool bResult = false;
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    if (Directory.Exists(strPMFolder))
                    {
                        if (Directory.Exists(strUserFolder))
                        {
                            // The file name is fixed here, while the store methods take the file
                            // name as a parameter. Removal therefore only affects files stored
                            // under this name.
                            File.Delete(Path.Combine(strUserFolder, "gp.txt"));
                            bResult = true;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        /// <summary>
        /// Reads a file written by fnStore and decrypts it with strKey + pmkey. The result is true
        /// whenever the file existed and was read. Decrypt's own return is not consulted, so a
        /// wrong strKey can still yield true with whatever strData Decrypt produced. A missing file
        /// gives false with strError set.
        /// </summary>
        public static bool fnGetData(string strUserName, string strKey, string strFileName, out string strData, out string strError)
        {
            bool bResult = false;
            strError = "";
            strData = "";
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    string strTargetFile = Path.Combine(strUserFolder, strFileName);

                    // The user folder is created even on this read path, which is why
                    // fnIsPMPresentForUser can turn true after a read of a non-existent file.
                    if (!Directory.Exists(strPMFolder))
                    {
                        Directory.CreateDirectory(strPMFolder);
                    }
                    if (!Directory.Exists(strUserFolder))
                    {
                        Directory.CreateDirectory(strUserFolder);
                    }

                    // The logged message includes the full target path, including the normalised
                    // user name.
                    KHelper.fnCaptureInfoToLogs("Checking if the GP file exists:" + strTargetFile);

                    if (File.Exists(strTargetFile))
                    {
                        string strSecData = "";
                        using (StreamReader objReader = new StreamReader(strTargetFile))
                        {
                            strSecData = objReader.ReadToEnd();
                        }
                        
                        // The key must be built in the same order as in fnStore, caller key first
                        // and pm key second.
                        SymmIOS.Decrypt(strSecData, strKey + pmkey, out strData);
                        bResult = true;
                    }
                    else
                    {
                        strError = "File not present!";
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configudations";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Returns the stored file content exactly as written by fnStoreSecuredForAzure, still
        /// encrypted with the object identifier. strObjectIdentifier is not used for decryption
        /// here, so decrypting is the caller's job.
        /// </summary>
        public static bool fnGetSecuredDataForAzureMode(string strUserName, string strObjectIdentifier, string strFileName, out string strData, out string strError)
        {
            bool bResult = false;
            strError = "";
            strData = "";
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    string strTargetFile = Path.Combine(strUserFolder, strFileName);

                    if (!Directory.Exists(strPMFolder))
                    {
                        Directory.CreateDirectory(strPMFolder);
                    }
                    if (!Directory.Exists(strUserFolder))
                    {
                        Directory.CreateDirectory(strUserFolder);
                    }

                    KHelper.fnCaptureInfoToLogs("Checking if the GP file exists:" + strTargetFile);

                    if (File.Exists(strTargetFile))
                    {
                        string strSecData = "";
                        using (StreamReader objReader = new StreamReader(strTargetFile))
                        {
                            strSecData = objReader.ReadToEnd();
                        }

                        // No decryption is applied, so strData holds the encrypted text.
                        strData = strSecData;
                        bResult = true;
                    }
                    else
                    {
                        strError = "gp File not present!";
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configurations";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// AD counterpart of fnGetSecuredDataForAzureMode. It returns the file encrypted with the
        /// SID unchanged, and strSID is not used inside this method.
        /// </summary>
        public static bool fnGetSecuredDataForADMode(string strUserName, string strSID, string strFileName, out string strData, out string strError)
        {
            bool bResult = false;
            strError = "";
            strData = "";
            try
            {
                strUserName = fnNormalise(strUserName);

                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                    string strUserFolder = Path.Combine(strPMFolder, strUserName);

                    string strTargetFile = Path.Combine(strUserFolder, strFileName);

                    if (!Directory.Exists(strPMFolder))
                    {
                        Directory.CreateDirectory(strPMFolder);
                    }
                    if (!Directory.Exists(strUserFolder))
                    {
                        Directory.CreateDirectory(strUserFolder);
                    }

                    KHelper.fnCaptureInfoToLogs("Checking if the GP file exists:" + strTargetFile);

                    if (File.Exists(strTargetFile))
                    {
                        string strSecData = "";
                        using (StreamReader objReader = new StreamReader(strTargetFile))
                        {
                            strSecData = objReader.ReadToEnd();
                        }

                        strData = strSecData;
                        bResult = true;
                    }
                    else
                    {
                        strError = "gp File not present!";
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configurations";
                }
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        

        /// <summary>
        /// Maps a user name to a folder name by replacing space, backslash, slash, double quote,
        /// colon, question mark, angle brackets and pipe with underscores. For example "john doe/x"
        /// becomes "john_doe_x". Different names can collide, since "a b" and "a_b" both become
        /// "a_b" and share one folder. A null argument throws NullReferenceException, which callers
        /// either rethrow or swallow.
        /// </summary>
        public static string fnNormalise(string strFolder)
        {
            return strFolder.Replace(" ", "_").Replace("\\", "_")
                .Replace("/", "_").Replace("\"", "_").Replace(":", "_")
                .Replace("?", "_").Replace("<", "_").Replace(">", "_").Replace("|", "_");
        }

        /// <summary>
        /// Builds an XML string of the form
        /// &lt;data&gt;&lt;email&gt;&lt;address&gt;user&lt;/address&gt;...secondary
        /// XML...&lt;/email&gt;...&lt;/data&gt; for each listed user, creating or extending each
        /// user's sp.txt. If the config cannot be read, it still returns true, with strData
        /// "&lt;data&gt;&lt;/data&gt;" and strError set and logged. Exceptions propagate, and the
        /// XML is built by string concatenation, so the caller receives it as text.
        /// </summary>
        public static bool fnGetSecondaryPasswordData(string strUserNameMultiple, string strKey, out string strData, bool bRegenerate, out string strError)
        {
            bool bResult = false;
            strError = "";
            try
            {
                // strData is assigned inside the try. The out parameter is only definitely set on
                // the non-throwing path, which is why the catch must rethrow.
                strData = "<data>";


                string strGSSFolderPath;
                bool bGSSEnableAuthentication;
                string strGSSDomain;
                string strGSSUsername;
                string strGSSPassword;
                string privategss_key;
                string privategss_value;
                string pmkey;

                if (fnReadConfigurationFromApplianceConfig(out strGSSFolderPath, out bGSSEnableAuthentication, out strGSSDomain, out strGSSUsername, out strGSSPassword, out privategss_key, out privategss_value, out pmkey))
                {
                    string[] strUsers = strUserNameMultiple.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

                    if (strUsers.Length > 0)
                    {
                        for (int i = 0; i < strUsers.Length; i++)
                        {
                            string strUserName = strUsers[i];
                            strUserName = fnNormalise(strUserName);

                            strData += "<email>";
                            // The address written to the output is the normalised name, not the
                            // name the caller passed.
                            strData += "<address>" + strUserName + "</address>";

                            string strPMFolder = Path.Combine(strGSSFolderPath, "pm");
                            string strUserFolder = Path.Combine(strPMFolder, strUserName);
                            // sp.txt is encrypted with strKey alone, without the pm key, unlike
                            // the files written by fnStore.
                            string strTargetFile = Path.Combine(strUserFolder, "sp.txt");

                            if (!Directory.Exists(strPMFolder))
                            {
                                Directory.CreateDirectory(strPMFolder);
                            }
                            if (!Directory.Exists(strUserFolder))
                            {
                                Directory.CreateDirectory(strUserFolder);
                            }

                            if(File.Exists(strTargetFile))
                            {
                                string strSecData = "";
                                using (StreamReader objReader = new StreamReader(strTargetFile))
                                {
                                    strSecData = objReader.ReadToEnd();
                                }

                                string strClearText = "";
                                // Regeneration below runs only when decryption produced non-empty
                                // text. Otherwise nothing is rewritten and an empty string is
                                // appended inside the <email> element.
                                SymmIOS.Decrypt(strSecData, strKey, out strClearText);

                                if (!string.IsNullOrEmpty(strClearText))
                                {
                                    if (bRegenerate)
                                    {
                                        XmlDocument xmlnew = new XmlDocument();
                                        xmlnew.LoadXml(strClearText);

                                        // The decrypted document must have <secondary> as its
                                        // root. Otherwise root is null, AppendChild throws, and
                                        // the exception reaches the caller.
                                        XmlNode root = xmlnew.SelectSingleNode("/secondary");

                                        //first child
                                        XmlElement couPasswordnode = xmlnew.CreateElement("password");
                                        // Each regeneration appends a new password element with an
                                        // 8-character token and a UTC timestamp, and never removes
                                        // old ones. After two regenerations the file holds three
                                        // password elements.
                                        string strTokenNew = KHelper.fnRandomString(8);
                                        string strxml = "<token>" + strTokenNew + "</token><date>" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "</date>";
                                        couPasswordnode.InnerXml = strxml;
                                        root.AppendChild(couPasswordnode);

                                        //Write resultant file
                                        strClearText = xmlnew.OuterXml;
                                        // The whole updated document is re-encrypted with the same
                                        // strKey and overwrites sp.txt, so the next read sees the
                                        // appended entry.
                                        string strNewXMLProtected = SymmIOS.Encrypt(strClearText, strKey);
                                        using (StreamWriter objWriter = new StreamWriter(strTargetFile))
                                        {
                                            objWriter.Write(strNewXMLProtected);
                                        }
                                    }
                                }
                                // When bRegenerate is false, the existing decrypted XML is
                                // returned as-is and the file is left untouched.
                                strData += strClearText;
                            }
                            else
                            {
                                // A user with no sp.txt always gets a new file with one token,
                                // whatever bRegenerate is.
                                string strTokenNew = KHelper.fnRandomString(8);
                                string strResponseXML = "<secondary><password><token>" + strTokenNew + "</token><date>" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "</date></password></secondary>";

                                string strNewXMLProtected = SymmIOS.Encrypt(strResponseXML, strKey);
                                using (StreamWriter objWriter = new StreamWriter(strTargetFile))
                                {
                                    objWriter.Write(strNewXMLProtected);
                                }

                                // The plain XML just encrypted to disk is also appended to the
                                // result, so the caller sees the new token immediately.
                                strData += strResponseXML;
                            }

                            strData += "</email>";
                        }
                    }
                }
                else
                {
                    strError = "Unable to get hybrid configurations";
                    KHelper.fnCaptureInfoToLogs(strError);
                }

                // The closing tag is added on both the success and the config-failure paths, so
                // strData is always a complete <data> element when the method returns.
                strData += "</data>";
                bResult = true;
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }
        #endregion
    }
}
