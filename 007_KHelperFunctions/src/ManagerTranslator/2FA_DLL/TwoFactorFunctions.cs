/*
 * Keeps each login ID's second-factor registrations in an encrypted per-user XML file and answers
 * pairing, lookup, removal and code-check requests against it. Most methods build the path
 * <folder>/<login ID>_2fa.txt, read it through DBKeyManager, decrypt it with SymmIOS.Decrypt using
 * Constants.IOSEXCHANGE, and walk the /twofactorauthentication/deviceinfo entries whose lid
 * matches the login ID, ignoring case. Methods that change the file re-encrypt the whole document
 * with the same key and write it back to the same path. Phone pairing takes two calls in order:
 * fnSendOTPfor2FAPairing stores a fresh secret in <login ID>_2faMob.txt and texts its current
 * code, then fnValidateOTPfor2FAPairing checks the entered code against that secret. Codes are
 * time-based and come from the Google.Authenticator TwoFactorAuthenticator.
 */
using System;
using KSecure;
using KHelperFunctions;
using System.Xml;
using System.IO;
using Google.Authenticator;
using System.Collections.Generic;
namespace KHelperFunctions
{
    /// <summary>
    /// Holds only static methods and no fields, so no state is kept between calls; each method
    /// reopens the file it needs.
    /// </summary>
    [Serializable]
    public class TwoFactorFunctions
    {
        /// <summary>
        /// Checks a login code against the stored secrets for strLoginID and returns true when the
        /// login may go on, with strError holding the refusal text otherwise. When the user has no
        /// _2fa.txt file the check passes with true. A null or empty strOTP with an existing file
        /// gives false and "OTP Not Valid". Exceptions are logged and rethrown, so a failure
        /// reaches the caller instead of becoming false.
        /// </summary>
        public static bool fnValidDateOTP(string strKeysIndividualFolder,string strOTP,string strLoginID,out string strError)
        {
            bool boolOTPResult = false;
            strError = "";

            try
            {
                TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                // Path example: folder "keys" and login ID "bob" give keys\bob_2fa.txt on Windows,
                // because Path.Combine inserts the separator. The login ID goes into the file name
                // unchanged, so it must match the name used when the file was written.
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                bool boolEnteredOTP = false;
                bool boolDBFileExists = false;
                bool isForThisUser = false;

                // Only null or empty counts as no code. Whitespace is passed to the validator
                // unchanged.
                if (!string.IsNullOrEmpty(strOTP))
                {
                    boolEnteredOTP = true;
                }

                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    boolDBFileExists = true;
                }

                // With no file the user has no second factor registered, so the outer else lets
                // the login through.
                if (boolDBFileExists)
                {
                    if (boolEnteredOTP)
                    {
                        string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);
                        string decryptedData = string.Empty;

                        // A false return from Decrypt is reported as a support error and logged
                        // with the file path, not treated as a wrong code.
                        if (SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData))
                        {

                            XmlDocument xmlKeys = new XmlDocument();
                            if (!string.IsNullOrEmpty(strvalue))
                            {
                                xmlKeys.LoadXml(decryptedData);
                            }

                            // Each deviceinfo element is one registration. An entry is tried only
                            // if it has both secret and lid children and its lid equals
                            // strLoginID, ignoring case.
                            XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                            if (ndlSecrets.Count > 0)
                            {
                                for (int index = 0; index < ndlSecrets.Count; index++)
                                {
                                    XmlNode item = ndlSecrets.Item(index);
                                    if (item.SelectSingleNode("secret") != null && item.SelectSingleNode("lid") != null)
                                    {

                                        var secret = item.SelectSingleNode("secret").InnerText;
                                        if (string.Compare(item.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            isForThisUser = true;
                                            // Matching entries are tried in document order, and
                                            // the loop stops at the first secret that accepts the
                                            // code. A user with two paired authenticators can
                                            // therefore use either one. Example: entries A and B
                                            // for bob and a code from B: A fails, B passes, and
                                            // the result is true.
                                            if (tfa.ValidateTwoFactorPIN(secret, strOTP, false))
                                            {
                                                boolOTPResult = true;
                                                break;
                                            }
                                        }

                                    }
                                }

                                if (!isForThisUser)
                                {
                                    boolOTPResult = true;
                                }

                                // boolOTPResult is still false here only when matching entries
                                // existed and none of their secrets accepted the code.
                                if (!boolOTPResult)
                                {
                                    strError = "Invalid verification code";
                                }
                            }
                            else
                            {
                                boolOTPResult = true;
                            }

                        }
                        else
                        {
                            strError = "Please contact support, Verification code checking failed";
                            // Null goes in the exception slot because no exception was thrown; the
                            // message records which file failed to decrypt.
                            KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                           .GetCurrentMethod().ToString(), null,"OTP file decryption failed for:"
                                           + encryptedSecurityKeysFilePath, "");
                        }
                    }
                    else
                    {
                        strError = "OTP Not Valid";
                    }
                }
                else
                {
                    boolOTPResult = true;
                }
            }
            catch (Exception e)
            {
                // A bare throw after logging keeps the original exception and stack trace for the
                // caller.
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");

                throw;
            }


            return boolOTPResult;
        }

        /// <summary>
        /// Returns three strings in a fixed order. Index 0 is "True" or "False" for whether any
        /// entry matches the login ID. Index 1 is the same for whether a matching entry has
        /// twofatype SMS. Index 2 is that SMS entry's devicename, or empty. Example: one APP entry
        /// and one SMS entry named "Office phone" give ["True", "True", "Office phone"], and no
        /// file gives ["False", "False", ""].
        /// </summary>
        public static List<string> fnCheckIfTheLoginIDHas2FAEnabled(string strKeysIndividualFolder,string strLoginID)
        {
            List<string> lstTwoFAProperties = new List<string>();
            bool boolContains2FA = false;
            bool boolContainsSMS = false;
            string strDeviceName = string.Empty;

            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);

                        string decryptedData = string.Empty;

                        // A failed decrypt is not reported. The result then stays "False",
                        // "False", "", the same as for a user with no file.
                        if (SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData))
                        {
                            XmlDocument xmlKeys = new XmlDocument();
                            xmlKeys.LoadXml(decryptedData);
                        
                            XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                            if (ndlSecrets.Count > 0)
                            {
                                for (int index = 0; index < ndlSecrets.Count; index++)
                                {
                                    XmlNode item = ndlSecrets.Item(index);
                                    if (item.SelectSingleNode("lid") != null 
                                        && string.Compare(item.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // twofatype is compared case-sensitively, so only the
                                        // exact text "SMS" counts. When several SMS entries match,
                                        // the device name of the last one in the document is kept.
                                        if(item.SelectSingleNode("twofatype") != null
                                            && item.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
                                        {
                                            boolContainsSMS = true;
                                            strDeviceName = item.SelectSingleNode("devicename").InnerText;
                                        }
                                    // Any matching entry sets the 2FA flag, whatever its type,
                                    // including entries with no twofatype element.
                                    boolContains2FA = true;                                
                                    }
                                }                              
                            }                           
                        }
                }
            }
            catch (Exception e)
            {            
            // Errors are logged and swallowed. The list is still built from the flags set before
            // the failure, so callers always get three items.
            KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                           .GetCurrentMethod().ToString(), e, "", "");

            }

            // bool.ToString gives "True" or "False" with a capital first letter, which is what
            // callers receive at indexes 0 and 1.
            lstTwoFAProperties.Add(boolContains2FA.ToString());
            lstTwoFAProperties.Add(boolContainsSMS.ToString());
            lstTwoFAProperties.Add(strDeviceName);
            return lstTwoFAProperties;
        }

        /// <summary>
        /// Returns true when the login ID has an APP-type entry whose deviceid equals devidp. The
        /// deviceid and twofatype comparisons are case-sensitive, unlike the lid comparison. A
        /// missing file or a failed decrypt gives false with an empty message. An exception gives
        /// false with its message in strErrorMessage, so only the message separates errors from a
        /// device that is not paired.
        /// </summary>
        public static bool fnCheckIfTheDeviceIsPaired(string strKeysIndividualFolder, string strLoginID, string devidp, out string strErrorMessage)
        {
            strErrorMessage = string.Empty;
            bool deviceIsPaired = false;
            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);

                    string decryptedData = string.Empty;

                    if (SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData))
                    {
                        XmlDocument xmlKeys = new XmlDocument();
                        xmlKeys.LoadXml(decryptedData);

                        XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                        if (ndlSecrets.Count > 0)
                        {
                            for (int index = 0; index < ndlSecrets.Count; index++)
                            {
                                XmlNode item = ndlSecrets.Item(index);
                                // The conditions are joined with &&, so each null check runs
                                // before its InnerText read, and an entry missing any of the three
                                // elements is skipped instead of throwing.
                                if (item.SelectSingleNode("lid") != null
                                    && string.Compare(item.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0
                                    && item.SelectSingleNode("twofatype") != null
                                    && item.SelectSingleNode("twofatype").InnerText.Equals("APP")
                                    && item.SelectSingleNode("deviceid") != null
                                    && item.SelectSingleNode("deviceid").InnerText.Equals(devidp)
                                    )
                                {
                                    deviceIsPaired = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                strErrorMessage = e.Message;
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                           .GetCurrentMethod().ToString(), e, "", "");

            }

            
            return deviceIsPaired;
        }

        /// <summary>
        /// Returns true when the login ID has an SMS-type entry whose devicename equals Phone
        /// exactly. The comparison is ordinal and case-sensitive, so "12 34" and "1234" count as
        /// different numbers. Errors are logged and give false, the same result as a number that is
        /// not paired.
        /// </summary>
        public static bool fnCheckIfTheMobileIsAlreadyPaired(string strKeysIndividualFolder, string strLoginID,string Phone)
        {
            bool mobileIsPaired = false;
            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);

                    string decryptedData = string.Empty;

                    if (SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData))
                    {
                        XmlDocument xmlKeys = new XmlDocument();
                        xmlKeys.LoadXml(decryptedData);

                        XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                        if (ndlSecrets.Count > 0)
                        {
                            for (int index = 0; index < ndlSecrets.Count; index++)
                            {
                                XmlNode item = ndlSecrets.Item(index);
                                // Here the phone number is matched against devicename, while the
                                // login-time senders below read the number to text from deviceid.
                                if (item.SelectSingleNode("lid") != null
                                    && string.Compare(item.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0 
                                    && item.SelectSingleNode("twofatype") != null
                                    && item.SelectSingleNode("twofatype").InnerText.Equals("SMS")
                                    && item.SelectSingleNode("devicename") != null
                                    && item.SelectSingleNode("devicename").InnerText.Equals(Phone))
                                {

                                    mobileIsPaired = true;
                                    break;
                                }
                                 
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {              
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");

            }

            return mobileIsPaired;
        }


        /// <summary>
        /// Deletes the first entry whose deviceid and lid both match, ignoring case, then
        /// re-encrypts and rewrites the whole file. The return value is true whenever the file
        /// existed and was rewritten, including when no entry matched, so it does not show that a
        /// device was removed. A missing file gives false with "This user is not registered for
        /// 2FA", and any exception gives false with "Unable to remove device".
        /// </summary>
        public static bool fnRemoveDevicefor2FA(string strKeysIndividualFolder,string loginid,string deviceid,out string strError)
        {
            bool boolAlreadyPaired = false;
            strError = "";
            try
            {
                DBKeyManager dbkeyManager = new DBKeyManager();
                // loginid is trimmed only for the file name, so " bob " and "bob" name the same
                // file.
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, loginid.Trim() + "_2fa.txt");

                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);

                    string decryptedData = string.Empty;
                    SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData);
                    XmlDocument xmlKeys = new XmlDocument();
                    xmlKeys.LoadXml(decryptedData);
                    XmlNodeList xnlStores = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                    if ( xnlStores.Count > 0)
                    {
                        for (int i = 0; i < (xnlStores.Count); i++)
                        {
                            XmlNode xndevidnode = xnlStores.Item(i);
                            // The element indexer returns the first child with that name, or null
                            // when there is none, so entries lacking deviceid or lid are passed
                            // over.
                            if (xndevidnode["deviceid"] != null && xndevidnode["lid"] != null)
                            {
                                var iosDeviceID = xndevidnode["deviceid"].InnerText;
                                var lid = xndevidnode["lid"].InnerText;

                                // Both comparisons ignore case, so a deviceid stored as "ABC" is
                                // removed by a request for "abc".
                                if (iosDeviceID.Equals(deviceid, StringComparison.OrdinalIgnoreCase) 
                                    && lid.Equals(loginid, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode ndRoot = xmlKeys.SelectSingleNode("/twofactorauthentication");
                                    XmlNode root = xmlKeys.SelectSingleNode("/twofactorauthentication");
                                    // Only the first matching entry is removed because of the
                                    // break; any duplicate entries for the same device stay in the
                                    // file.
                                    root.RemoveChild(xndevidnode);
                                    xmlKeys.ReplaceChild(root, ndRoot);
                                    break;
                                }
                            }
                        }
                    }


                    // The document is re-encrypted and written even when nothing was removed.
                    var enc = SymmIOS.Encrypt(xmlKeys.OuterXml, Constants.IOSEXCHANGE);
                    dbkeyManager.WriteAllText(encryptedSecurityKeysFilePath,enc);
                    boolAlreadyPaired = true;
                }
                else
                {
                    strError = "This user is not registered for 2FA";
                }
            }
            catch(Exception e)
            {
                strError = "Unable to remove device";
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                return false;
            }
            return boolAlreadyPaired;
        }


        /// <summary>
        /// Returns a 20-character string from KHelper.fnRandomString for use as a time-based
        /// secret, or an empty string if that call throws. fnSendOTPfor2FAPairing uses it as the
        /// new pairing secret.
        /// </summary>
        public static string GenerateKey()
        {
            try
            {
                return KHelper.fnRandomString(20, true);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Manager", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), ex, "", "");

                return string.Empty;
            }
        }
        /// <summary>
        /// Writes encryptedSecurityKey as given to &lt;folder&gt;/&lt;login ID&gt;_2fatemp.txt,
        /// creating the folder first if needed, and returns the full path through TwoFAFilePath.
        /// TwoFAFilePath is set before the write, so after a failed write it still holds the path
        /// while the method returns false with "Unable to generate 2FA". No other method here reads
        /// the _2fatemp file.
        /// </summary>
        public static bool fnGenerate2FAKey(string strKeysIndividualFolder,string strLoginID, string encryptedSecurityKey, out string TwoFAFilePath, out string strError)
        {

            TwoFAFilePath = "";
            strError = "";
            bool boolFileGenerationSuccess = false;

            try
            {
                KHelper.fnCaptureInfoToLogs("strKeysIndividualFolder: " + strKeysIndividualFolder, false, "");
                // Directory.CreateDirectory also creates any missing parent folders, so a nested
                // folder path works on first use.
                if (!System.IO.Directory.Exists(strKeysIndividualFolder))
                {
                    System.IO.Directory.CreateDirectory(strKeysIndividualFolder);
                }
                TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fatemp.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                dbkeyManager.WriteAllText(TwoFAFilePath, encryptedSecurityKey);

                boolFileGenerationSuccess = true;
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                strError = "Unable to generate 2FA";
            }

            return boolFileGenerationSuccess;
        }

        /// <summary>
        /// Adds one deviceinfo entry for strLoginID, with twofatype, lid, secret, deviceid,
        /// devicename and service, and creates the file when it is absent. strQRdata is stored as
        /// the secret that fnValidDateOTP and the SMS senders later pass to the authenticator.
        /// TwoFAtype defaults to "APP". Returns false with strError when decryption fails or the
        /// login ID already has an entry with a non-empty deviceid. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public static bool fnPairDevice(string strKeysIndividualFolder,string strLoginID,string deviceId,string deviceName,
            string strQRdata, string strService, out string strError,string TwoFAtype="APP")
        {
            bool boolPairSuccess = false;

            strError = "";
            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();

                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);

                    string decryptedData = string.Empty;
                    // A file that exists but will not decrypt is left untouched, so one unreadable
                    // file cannot be overwritten by a new pairing.
                    if (!SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData))
                    {
                        strError = "Unable to pair device";
                        KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(),null,"Unable to decrypt the 2FA file", "");
                    }
                    else
                    {
                        XmlDocument xmlKeys = new XmlDocument();

                        // An empty file skips loading and leaves xmlKeys empty. The later branch
                        // that tests strvalue again then writes a new document instead of
                        // appending.
                        if (!string.IsNullOrEmpty(strvalue))
                        {
                            xmlKeys.LoadXml(decryptedData);
                        }


                        bool deviceExist = false;
                        XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                        if (ndlSecrets.Count > 0)
                        {
                            for (int index = 0; index < ndlSecrets.Count; index++)
                            {
                                XmlNode item = ndlSecrets.Item(index);
                                if (item.SelectSingleNode("deviceid") != null && item.SelectSingleNode("lid") != null)
                                {
                                    var deviceid = item.SelectSingleNode("deviceid").InnerText;

                                    // Any entry for this login ID with a non-empty deviceid blocks
                                    // pairing, whatever its type or device. A second device for
                                    // the same login ID is refused until the existing entry is
                                    // removed with fnRemoveDevicefor2FA.
                                    if (string.Compare(item.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0
                                        && !String.IsNullOrEmpty(deviceid))
                                    {
                                        deviceExist = true;
                                        break;
                                    }
                                }
                            }

                            if (!deviceExist)
                            {
                                #region Add deviceinfo to existing File
                                // Children are appended in the order twofatype, lid, secret,
                                // deviceid, devicename, service. Readers look them up by name, so
                                // the order is not relied on.
                                XmlNode ndDeviceinfo = xmlKeys.CreateNode(XmlNodeType.Element, "deviceinfo", null);
                                XmlNode ndsecret = xmlKeys.CreateNode(XmlNodeType.Element, "secret", null);
                                ndsecret.InnerText = strQRdata;
                                XmlNode nddeviceid = xmlKeys.CreateNode(XmlNodeType.Element, "deviceid", null);
                                nddeviceid.InnerText = deviceId;
                                XmlNode ndDeviceName = xmlKeys.CreateNode(XmlNodeType.Element, "devicename", null);
                                ndDeviceName.InnerText = deviceName;
                                XmlNode ndService = xmlKeys.CreateNode(XmlNodeType.Element, "service", null);
                                ndService.InnerText = strService;
                                XmlNode ndlid = xmlKeys.CreateNode(XmlNodeType.Element, "lid", null);
                                ndlid.InnerText = strLoginID;
                                XmlNode ndTwoFAtype = xmlKeys.CreateNode(XmlNodeType.Element, "twofatype", null);
                                ndTwoFAtype.InnerText = TwoFAtype;
                                ndDeviceinfo.AppendChild(ndTwoFAtype);
                                ndDeviceinfo.AppendChild(ndlid);
                                ndDeviceinfo.AppendChild(ndsecret);
                                ndDeviceinfo.AppendChild(nddeviceid);
                                ndDeviceinfo.AppendChild(ndDeviceName);
                                ndDeviceinfo.AppendChild(ndService);
                                // The new entry goes under the existing twofactorauthentication
                                // root, after all earlier entries.
                                XmlNode ndRoot = xmlKeys.SelectSingleNode("/twofactorauthentication");
                                XmlNode root = xmlKeys.SelectSingleNode("/twofactorauthentication");
                                root.AppendChild(ndDeviceinfo);
                                xmlKeys.ReplaceChild(root, ndRoot);

                                // The whole document is re-encrypted and written back to the same
                                // path in one call.
                                var enc = SymmIOS.Encrypt(xmlKeys.OuterXml, Constants.IOSEXCHANGE);
                                dbkeyManager.WriteAllText(encryptedSecurityKeysFilePath, enc);
                                #endregion
                                boolPairSuccess = true;
                            }
                            else
                            {
                                strError = "Device Already Paired. If you have deleted the pairing from device, Please delete paring from the web also and pair it again.";
                            }

                        }
                        else if(string.IsNullOrEmpty(strvalue))
                        {
                            KParameterXmlGenerator kpxmlGen = new KParameterXmlGenerator();
                            kpxmlGen.fnAddParameter("twofatype", TwoFAtype, true);
                            kpxmlGen.fnAddParameter("lid", strLoginID, true);
                            kpxmlGen.fnAddParameter("service", strService, true);
                            kpxmlGen.fnAddParameter("secret", strQRdata, true);
                            kpxmlGen.fnAddParameter("deviceid", deviceId, true);
                            kpxmlGen.fnAddParameter("devicename", deviceName, true);
                            // The root and deviceinfo tags are added by hand around the generated
                            // fragment. This gives the /twofactorauthentication/deviceinfo shape
                            // that every reader queries.
                            var enc = SymmIOS.Encrypt("<twofactorauthentication><deviceinfo>"+kpxmlGen.fnGetXml("", false)+ "</deviceinfo></twofactorauthentication>", Constants.IOSEXCHANGE);
                            dbkeyManager.WriteAllText(encryptedSecurityKeysFilePath, enc);
                            boolPairSuccess = true;
                        }
                        else
                        {

                            #region Add deviceinfo to File
                            // Reached when the file decrypted to a document with no deviceinfo
                            // entries. The document needs a twofactorauthentication root here,
                            // because a null root throws, and that exception is logged and
                            // rethrown.
                            XmlNode ndDeviceinfo = xmlKeys.CreateNode(XmlNodeType.Element, "deviceinfo", null);
                            XmlNode ndsecret = xmlKeys.CreateNode(XmlNodeType.Element, "secret", null);
                            ndsecret.InnerText = strQRdata;
                            XmlNode nddeviceid = xmlKeys.CreateNode(XmlNodeType.Element, "deviceid", null);
                            nddeviceid.InnerText = deviceId;
                            XmlNode ndDeviceName = xmlKeys.CreateNode(XmlNodeType.Element, "devicename", null);
                            ndDeviceName.InnerText = deviceName;
                            XmlNode ndService = xmlKeys.CreateNode(XmlNodeType.Element, "service", null);
                            ndService.InnerText = strService;
                            XmlNode ndlid = xmlKeys.CreateNode(XmlNodeType.Element, "lid", null);
                            ndlid.InnerText = strLoginID;
                            XmlNode ndTwoFAtype = xmlKeys.CreateNode(XmlNodeType.Element, "twofatype", null);
                            ndTwoFAtype.InnerText = TwoFAtype;
                            ndDeviceinfo.AppendChild(ndTwoFAtype);
                            ndDeviceinfo.AppendChild(ndlid);
                            ndDeviceinfo.AppendChild(ndsecret);
                            ndDeviceinfo.AppendChild(nddeviceid);
                            ndDeviceinfo.AppendChild(ndDeviceName);
                            ndDeviceinfo.AppendChild(ndService);
                            XmlNode ndRoot = xmlKeys.SelectSingleNode("/twofactorauthentication");
                            XmlNode root = xmlKeys.SelectSingleNode("/twofactorauthentication");
                            root.AppendChild(ndDeviceinfo);
                            xmlKeys.ReplaceChild(root, ndRoot);

                            var enc = SymmIOS.Encrypt(xmlKeys.OuterXml, Constants.IOSEXCHANGE);
                            dbkeyManager.WriteAllText(encryptedSecurityKeysFilePath, enc);
                            boolPairSuccess = true;
                            #endregion

                        }

                    }
                }
                else
                {
                    // With no file yet, the first registration creates it with a single entry. Its
                    // children go in the order twofatype, lid, service, secret, deviceid,
                    // devicename.
                    KParameterXmlGenerator kpxmlGen = new KParameterXmlGenerator();
                    kpxmlGen.fnAddParameter("twofatype", TwoFAtype, true);
                    kpxmlGen.fnAddParameter("lid", strLoginID, true);
                    kpxmlGen.fnAddParameter("service", strService, true);
                    kpxmlGen.fnAddParameter("secret", strQRdata, true);
                    kpxmlGen.fnAddParameter("deviceid", deviceId, true);
                    kpxmlGen.fnAddParameter("devicename", deviceName, true);
                    var enc = SymmIOS.Encrypt("<twofactorauthentication><deviceinfo>" + kpxmlGen.fnGetXml("", false) + "</deviceinfo></twofactorauthentication>", Constants.IOSEXCHANGE);
                    dbkeyManager.WriteAllText(encryptedSecurityKeysFilePath, enc);
                    boolPairSuccess = true;
                }
                
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                throw;
            }

            return boolPairSuccess;

        }

        /// <summary>
        /// Lists each entry for strLoginID as a deviceinfo object, in document order, leaving out
        /// the secret. A missing file returns an empty list. Exceptions, including those from an
        /// entry that lacks devicename or deviceid, are logged and rethrown.
        /// </summary>
        public static List<deviceinfo> fnGetDevicesRegisteredForTwoFA(string strIndividualFolderPath,string strLoginID,out string strError)
        {
            List<deviceinfo> lstStoreInfoModel = new List<deviceinfo>();
            strError = string.Empty;
            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strIndividualFolderPath, strLoginID + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);
                    string decryptedData = string.Empty;
                    SymmIOS.Decrypt(strvalue,Constants.IOSEXCHANGE,out decryptedData);
                    XmlDocument xmlKeys = new XmlDocument();

                    xmlKeys.LoadXml(decryptedData);

                    XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                    if (ndlSecrets.Count > 0)
                    {
                        for (int index = 0; index < ndlSecrets.Count; index++)
                        {
                            XmlNode item = ndlSecrets.Item(index);
                            // The lid null check comes first in the && chain, so entries without
                            // lid are skipped before their InnerText is read.
                            if (item.SelectSingleNode("lid") != null &&
                                string.Compare(item.SelectSingleNode("lid").InnerText, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                deviceinfo obj = new deviceinfo();
                                // These indexers expect each matching entry to have devicename and
                                // deviceid elements. A missing one gives null, and the InnerText
                                // read throws.
                                string strDeviceName = item["devicename"].InnerText;
                                string strDeviceId = item["deviceid"].InnerText;
                                if (item["twofatype"] != null)
                                {
                                    string twofatype = item["twofatype"].InnerText;
                                    obj.twofatype = twofatype;
                                }
                                else
                                {
                                    // Entries without twofatype are reported as "APP", the same
                                    // default fnPairDevice uses when writing.
                                    obj.twofatype = "APP";
                                }
                                obj.deviceId = strDeviceId;
                                obj.deviceName = strDeviceName;
                                lstStoreInfoModel.Add(obj);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                throw;
            }
            return lstStoreInfoModel;
        }

        /// <summary>
        /// First step of phone pairing. It generates a new secret, stores lid, phone and secret
        /// encrypted in &lt;login ID&gt;_2faMob.txt, then texts the current code for that secret to
        /// phone. It returns the SMS sender's result. strError is only ever set to empty here, and
        /// exceptions are logged and rethrown.
        /// </summary>
        public static bool fnSendOTPfor2FAPairing(string strKeysIndividualFolder,string loginid, string phone, out string strError)
        {
            strError = string.Empty;
            bool boolSuccess = false;
            try
            {
                var secret = GenerateKey();
                // The pending secret goes to a _2faMob.txt file, separate from the _2fa.txt
                // registrations, so an unfinished pairing does not appear as a registered device.
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, loginid + "_2faMob.txt");

                KParameterXmlGenerator KParamXML = new KParameterXmlGenerator();
                KParamXML.fnAddParameter("lid", loginid,true);
                KParamXML.fnAddParameter("phone", phone, true);
                KParamXML.fnAddParameter("secret", secret, true);
                // The root element here is twofactorauthenticationsms, and
                // fnValidateOTPfor2FAPairing reads /twofactorauthenticationsms/secret from it.
                string strSaveXML =
                    "<twofactorauthenticationsms>" + KParamXML.fnGetXml("", false) + "</twofactorauthenticationsms>";

                DBKeyManager dbkeyManager = new DBKeyManager();

                var enc = SymmIOS.Encrypt(strSaveXML, Constants.IOSEXCHANGE);
                dbkeyManager.WriteAllText(encryptedSecurityKeysFilePath, enc);


                // The code is computed from the secret that was just saved, so checking it against
                // the stored file succeeds while the authenticator still accepts the current time
                // step.
                string pin = new TwoFactorAuthenticator().GetCurrentPIN(secret,false);


                string strMessage = "OTP for device pairing is " + pin + ". This OTP is valid for 5 minutes. OTP is confidential. Please do not share it with anyone.";

                // Only the phone number is logged, not the code.
                KHelper.fnCaptureInfoToLogs("Sending device pairing OTP message to "+phone,false,"");
                boolSuccess = SendSMS.sendSMS_for2FA(phone, strMessage,loginid);
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                throw;
            }

            return boolSuccess;

        }

       
        /// <summary>
        /// Sends a login code by SMS for each SMS-type entry in the user's _2fa.txt. The code comes
        /// from that entry's secret, and the message goes to the number held in its deviceid. With
        /// several SMS entries each gets a message, and the return value reflects only the last
        /// send. A missing file or no SMS entry gives false, and exceptions are logged and
        /// rethrown.
        /// </summary>
        public static bool fnSendOTPforAuthenticationWhileLogin(string strKeysIndividualFolder,string loginid, out string strError)
        {
            KHelper.fnCaptureInfoToLogs("Entering to send OTP auth while login",false,"");
            strError = string.Empty;
            bool boolSuccess = false;
            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, loginid + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);
                    
                        string strRawData = string.Empty;
                        SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out strRawData);
                        XmlDocument xmlKeys = new XmlDocument();
                        xmlKeys.LoadXml(strRawData);
                        XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                        // No entries leaves boolSuccess false, and the caller gets false with an
                        // empty strError.
                        if (ndlSecrets.Count > 0)
                        {
                            for (int index = 0; index < ndlSecrets.Count; index++)
                            {
                                XmlNode item = ndlSecrets.Item(index);
                                // twofatype must be exactly "SMS", with case compared, for a
                                // message to be sent. APP entries are left to the user's
                                // authenticator app.
                                if (item.SelectSingleNode("lid") != null && item.SelectSingleNode("twofatype") != null
                                    && item.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
                                {
                                   
                                    // SMS entries must carry secret and deviceid elements. If
                                    // either is missing, the InnerText read throws, and the
                                    // exception is logged and rethrown.
                                    var secret = item.SelectSingleNode("secret").InnerText;
                                    var phone = item.SelectSingleNode("deviceid").InnerText;
                                    string pin = new TwoFactorAuthenticator().GetCurrentPIN(secret, false);
                                    string strMessage = "Verification code for Quatefen manager login is " + pin + ". This verification code is valid for 5 minutes. Verification code is confidential. Please do not share it with anyone.";
                                    KHelper.fnCaptureInfoToLogs("Before calling function to send sms for 2fa.",false,"");
                                    boolSuccess = SendSMS.sendSMS_for2FA(phone, strMessage,loginid);
                                    KHelper.fnCaptureInfoToLogs("Return value after calling function to send sms for 2fa: "+ boolSuccess,false,"");
                                }
                            }
                        }
                    
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                throw;
            }

            return boolSuccess;

        }

        /// <summary>
        /// Second step of phone pairing. It reads the pending secret from &lt;login
        /// ID&gt;_2faMob.txt and checks OTP against it. On success it returns true and hands the
        /// secret back through the out parameter. Each refusal, including a failed decrypt, sets
        /// "Invalid verification code", and exceptions are logged and rethrown.
        /// </summary>
        public static bool fnValidateOTPfor2FAPairing(string strKeysIndividualFolder,string loginid, string OTP, out string strError,out string secret)
        {
            bool boolOTPResult = false;
            strError = string.Empty;
            secret = string.Empty;
            try
            {
                var key = GenerateKey();
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, loginid + "_2faMob.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);
                string decryptedData = string.Empty;

                // A decrypt failure gives the same message as a wrong code, so the caller cannot
                // tell the two apart from strError.
                if (SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out decryptedData))
                {
                    XmlDocument xmlKeys = new XmlDocument();
                    xmlKeys.LoadXml(decryptedData);
                    if (xmlKeys.SelectNodes("/twofactorauthenticationsms/secret") != null)
                    {
                        var strSecret = xmlKeys.SelectSingleNode("/twofactorauthenticationsms/secret").InnerText;
                        TwoFactorAuthenticator tfa = new TwoFactorAuthenticator();
                        // The pending file is left in place after a successful check.
                        if (tfa.ValidateTwoFactorPIN(strSecret, OTP, false))
                        {
                            boolOTPResult = true;
                            // secret stays empty unless validation succeeds, so a non-empty value
                            // means the code was accepted.
                            secret = strSecret;
                        }
                        else
                        {
                            strError = "Invalid verification code";
                        }
                    }
                    else
                    {
                        strError = "Invalid verification code";
                    }
                }
                else
                {
                    strError = "Invalid verification code";
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                throw;
            }

            return boolOTPResult;
        }

        /// <summary>
        /// Works like fnSendOTPforAuthenticationWhileLogin, but uses SendSMS.sendSMS_for2FA_2,
        /// which also takes platform and returns a message through strMessage. With several SMS
        /// entries, both the result and strMessage come from the last send. A missing file is
        /// logged as info and gives false with an empty message.
        /// </summary>
        public static bool fnSendOTPforAuthenticationWhileLogin_2(string strKeysIndividualFolder, string userName, string platform, out string strMessage)
        {
            bool boolSuccess = false;
            strMessage = string.Empty;
            try
            {
                string encryptedSecurityKeysFilePath = Path.Combine(strKeysIndividualFolder, userName + "_2fa.txt");
                DBKeyManager dbkeyManager = new DBKeyManager();
                if (dbkeyManager.FileExists(encryptedSecurityKeysFilePath))
                {
                    string strvalue = dbkeyManager.ReadAllText(encryptedSecurityKeysFilePath);

                    string strRawData = string.Empty;
                    SymmIOS.Decrypt(strvalue, Constants.IOSEXCHANGE, out strRawData);
                    XmlDocument xmlKeys = new XmlDocument();
                    xmlKeys.LoadXml(strRawData);
                    XmlNodeList ndlSecrets = xmlKeys.SelectNodes("/twofactorauthentication/deviceinfo");
                    if (ndlSecrets.Count > 0)
                    {
                        for (int index = 0; index < ndlSecrets.Count; index++)
                        {
                            XmlNode item = ndlSecrets.Item(index);
                            // Entries are chosen the same way as in
                            // fnSendOTPforAuthenticationWhileLogin: a lid element must exist and
                            // twofatype must be exactly "SMS".
                            if (item.SelectSingleNode("lid") != null && item.SelectSingleNode("twofatype") != null
                                && item.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
                            {

                                var secret = item.SelectSingleNode("secret").InnerText;
                                var phone = item.SelectSingleNode("deviceid").InnerText;
                                string pin = new TwoFactorAuthenticator().GetCurrentPIN(secret, false);
                                string strMessages = "Verification code for Quatefen manager login is " + pin + ". This verification code is valid for 5 minutes. Verification code is confidential. Please do not share it with anyone.";
                                // The text is built in strMessages so that the out parameter
                                // strMessage stays free for the sender's reply.
                                boolSuccess = SendSMS.sendSMS_for2FA_2(phone, strMessages, platform, out strMessage, userName);
                            }
                        }
                    }                  
                }
                else
                {
                    // The path is logged so a user who reaches this step without a registration
                    // file can be traced.
                    KHelper.fnCaptureInfoToLogs("Failed to get 2FA file, file path : "+ encryptedSecurityKeysFilePath, false, "");
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodInfo
                                               .GetCurrentMethod().ToString(), e, "", "");
                throw;
            }

            return boolSuccess;

        }

    }

    /// <summary>
    /// Data carrier returned by fnGetDevicesRegisteredForTwoFA. Each instance mirrors one XML
    /// deviceinfo entry but copies only its name, id and type, leaving out lid, secret and service.
    /// </summary>
    [Serializable]
    public class deviceinfo
    {
        /// <summary>
        /// Copied from the entry's devicename element.
        /// </summary>
        public string deviceName { get; set; }
        public string deviceId { get; set; }
        /// <summary>
        /// Holds the entry's twofatype text, or "APP" when the element is absent.
        /// </summary>
        public string twofatype { get; set; }
    }
}
