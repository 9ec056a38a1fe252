using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using KHelperFunctions;

namespace KSecure
{
    /// <summary>
    /// A contact's public key as kept on this machine.
    /// </summary>
    public class PublicIdentity
    {
        public string m_strEmailId = "";
        public string m_strKey = "";
        public string m_strTimeStamp = "null";
        public string m_strKeyStatus = "";
    }

    /// <summary>
    /// RSA keys and the local store of contacts' public keys: one file "e-mail.gpk" (or "domain.gpk" for a domain's key)
    /// in the add-in's Contacts folder, holding &lt;contactkey&gt;&lt;key&gt;RSA public key XML&lt;/key&gt;&lt;timestamp/&gt;&lt;mode/&gt;&lt;url/&gt;&lt;/contactkey&gt;.
    /// </summary>
    public class Asymm
    {
        private static string fnGetKeyFile(string strEmail, string strFolder = "")
        {
            if (string.IsNullOrEmpty(strFolder))
            {
                strFolder = Path.Combine(DaldeRen.Utility.fnGetAppBasePath(), DaldeRen.Constants.CONTACTS);
            }
            return Path.Combine(strFolder, strEmail.Trim().ToLowerInvariant() + ".gpk");
        }

        private static XmlDocument fnReadKeyFile(string strPath)
        {
            if (!File.Exists(strPath))
            {
                return null;
            }
            XmlDocument objDoc = new XmlDocument();
            objDoc.Load(strPath);
            return objDoc;
        }

        private static string fnValue(XmlDocument objDoc, string strName)
        {
            XmlNode objNode = objDoc == null ? null : objDoc.DocumentElement.SelectSingleNode(strName);
            return objNode == null ? "" : objNode.InnerText;
        }

        /// <summary>The stored key of the address, else of its domain; null when there is none.</summary>
        public PublicIdentity fnGetPublicIdentity(string strEmail, string strFolder)
        {
            try
            {
                XmlDocument objDoc = fnReadKeyFile(fnGetKeyFile(strEmail, strFolder))
                    ?? fnReadKeyFile(fnGetKeyFile(strEmail.Substring(strEmail.IndexOf('@') + 1), strFolder));
                if (objDoc == null)
                {
                    return null;
                }
                PublicIdentity objIdentity = new PublicIdentity();
                objIdentity.m_strEmailId = strEmail;
                objIdentity.m_strKey = objDoc.DocumentElement.SelectSingleNode("key").InnerXml;
                objIdentity.m_strTimeStamp = fnValue(objDoc, "timestamp");
                objIdentity.m_strKeyStatus = fnValue(objDoc, "mode") == "Trial" ? "unregistered" : "registered";
                return objIdentity;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strEmail, "");
                return null;
            }
        }

        /// <summary>The public part of an RSA key pair (XML); "" when it is not one.</summary>
        public string fnExtractPublicKey(string strKeys)
        {
            try
            {
                using (RSACryptoServiceProvider objRSA = new RSACryptoServiceProvider())
                {
                    objRSA.FromXmlString(strKeys);
                    return objRSA.ToXmlString(false);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return "";
            }
        }

        public void fnDeletePublicKeyFile(string strEmail)
        {
            try
            {
                File.Delete(fnGetKeyFile(strEmail));
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strEmail, "");
            }
        }

        /// <summary>The key record of a key: the key with its timestamp, mode and the address it is fetched from.</summary>
        public string fnAddTimeStamptToKeyXML(string strKeyData, string strModified, string strMode, string strURL)
        {
            return "<contactkey><key>" + strKeyData + "</key><timestamp>" + System.Security.SecurityElement.Escape(strModified)
                + "</timestamp><mode>" + System.Security.SecurityElement.Escape(strMode) + "</mode><url>" + System.Security.SecurityElement.Escape(strURL) + "</url></contactkey>";
        }

        /// <summary>Stores the key record for each address of the ';'-separated list.</summary>
        public void fnAddPublicKey(string strEmails, string strKeyData)
        {
            try
            {
                foreach (string strEmail in strEmails.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string strPath = fnGetKeyFile(strEmail);
                    Directory.CreateDirectory(Path.GetDirectoryName(strPath));
                    File.WriteAllText(strPath, strKeyData);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strEmails, "");
            }
        }

        /// <summary>A changed key: each address keeps its mode, gets the new key, timestamp and address.</summary>
        public void fnUpdateContactKey(string strEmails, string strKeyData, string strModified, string strURL)
        {
            try
            {
                foreach (string strEmail in strEmails.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string strMode = fnValue(fnReadKeyFile(fnGetKeyFile(strEmail)), "mode");
                    fnAddPublicKey(strEmail, fnAddTimeStamptToKeyXML(strKeyData, strModified, strMode, strURL));
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strEmails, "");
            }
        }

        /// <summary>
        /// The stored key of the address ("" when none) with its timestamp, mode and address; bReg is true for a key kept
        /// while its owner was not registered (Trial), which is asked for again as new.
        /// </summary>
        public string fnGetPublicKey(string strEmail, ref string strTimeStamp, ref bool bReg, ref string strMode, ref string strURL)
        {
            try
            {
                XmlDocument objDoc = fnReadKeyFile(fnGetKeyFile(strEmail));
                if (objDoc == null)
                {
                    return "";
                }
                strTimeStamp = fnValue(objDoc, "timestamp");
                strMode = fnValue(objDoc, "mode");
                strURL = fnValue(objDoc, "url");
                bReg = strMode == "Trial";
                return objDoc.DocumentElement.SelectSingleNode("key").InnerXml;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strEmail, "");
                return "";
            }
        }
    }
}
