/*
 * Turns the XML reply of the web services into a success flag, a message and a data payload that
 * callers read directly from public fields. Each parser first sets m_bResult to false and swallows
 * every exception, so a malformed or incomplete reply ends as a false result with message and data
 * left as they were. The variants differ in the root element, in how the data element is extracted
 * and in whether the payload is decrypted through KSecure.SymmIOS.
 */
using System;
using System.Xml;

namespace CommunicationLayer_GWPAuth
{
    /// <summary>
    /// Fields are filled by one of the parse methods or, when a call throws, directly by
    /// KCommunicationsLayer.
    /// </summary>
    public class KCommEventArgs : EventArgs
    {
        public string m_strResultData = "";
        public bool m_bResult = true;
        public string m_strMessage = "";

        /// <summary>
        /// Expects a gwp root with result, message and data children; a missing one throws
        /// NullReferenceException, which is swallowed.
        /// </summary>
        public void fnParseResult(string strResult)
        {
            m_bResult = false;
            try
            {
                XmlDocument docResult = new XmlDocument();
                docResult.LoadXml(strResult);

                string strfnResult = docResult.SelectSingleNode("/gwp/result").InnerText;
                string strfnMesage = docResult.SelectSingleNode("/gwp/message").InnerText;
                string strfnData = docResult.SelectSingleNode("/gwp/data").InnerXml.ToString();
                // Unwraps a payload sent as CDATA: for a data element holding CDATA "abc",
                // InnerXml starts with the CDATA marker and InnerText gives "abc"; any other
                // payload is kept as raw inner XML.
                if (strfnData.StartsWith("<![CDATA[", StringComparison.OrdinalIgnoreCase))
                {
                    strfnData = docResult.SelectSingleNode("/gwp/data").InnerText;
                }
                // Only the text "false", in any letter case, counts as failure; "true", "0" or an
                // empty element all give true.
                if (strfnResult.ToLower() == "false")
                {
                    m_bResult = false;
                }
                else
                {
                    m_bResult = true;
                }

                m_strMessage = strfnMesage;
                m_strResultData = strfnData;

            }
            catch
            {
            }
        }

        public void fnParseResultIOS(string strResult)
        {
            m_bResult = false;
            try
            {
                XmlDocument docResult = new XmlDocument();
                docResult.LoadXml(strResult);

                string strfnResult = docResult.SelectSingleNode("/gwp/result").InnerText;
                string strfnMesage = docResult.SelectSingleNode("/gwp/message").InnerText;
                string strfnData = "";

                // The relative path is evaluated from the document node, so it finds the same
                // element as /gwp/data/gwp/response; when absent, the data ends up empty.
                if (docResult.SelectSingleNode("gwp/data/gwp/response") != null)
                {
                    strfnData = docResult.SelectSingleNode("gwp/data/gwp/response").InnerXml.ToString();
                }

                if (strfnResult.ToLower() == "false")
                {
                    m_bResult = false;
                }
                else
                {
                    m_bResult = true;
                }

                m_strMessage = strfnMesage;

                string strresponse = "";
                if (!string.IsNullOrEmpty(strfnData))
                {
                    // Decrypted with fixed KSecure constants as its parameters; the plain text
                    // becomes the result data, and an empty payload leaves the data empty.
                    KSecure.SymmIOS.Decrypt(strfnData, KSecure.Constants.IOSEXCHANGE_XOR, KSecure.Constants.IOSEXCHANGE, ref strresponse);
                }
                m_strResultData = strresponse;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the reply reports success and both decryption stages give
        /// non-empty text; on any failure m_strResultData keeps its previous value.
        /// </summary>
        public bool fnParseResultForClients(string strResult)
        {
            bool bDone = false;
            m_bResult = false;
            try
            {
                XmlDocument docResult = new XmlDocument();
                docResult.LoadXml(strResult);

                string strfnResult = docResult.SelectSingleNode("/gwp/result").InnerText;
                string strfnMesage = docResult.SelectSingleNode("/gwp/message").InnerText;
                string strfnData = docResult.SelectSingleNode("/gwp/data").InnerXml.ToString();

                if (strfnResult.ToLower() == "false")
                {
                    m_bResult = false;
                }
                else
                {
                    m_bResult =true;
                }

                m_strMessage = strfnMesage;

                if (m_bResult == true)
                {

                    XmlDocument docData = new XmlDocument();
                    // The data payload is itself an XML document with a gwp root holding name,
                    // token and response; text that is not valid XML throws and the method returns
                    // false.
                    docData.LoadXml(strfnData);

                    XmlNode xmlName = docData.SelectSingleNode("/gwp/name");
                    string strName = "";
                    if (xmlName != null)
                    {
                        strName = xmlName.InnerText.ToString();

                    }

                    string strToken="";
                    XmlNode xmlToken = docData.SelectSingleNode("/gwp/token");
                    if (xmlToken != null)
                    {
                        strToken = xmlToken.InnerText.ToString();
                    }

                    string strAppResponse="";
                    XmlNode xmlAppResponse = docData.SelectSingleNode("/gwp/response");
                    if (xmlAppResponse != null)
                    {
                        strAppResponse = xmlAppResponse.InnerText.ToString();
                    }

                    if (!string.IsNullOrEmpty(strName) && !string.IsNullOrEmpty(strAppResponse) && !string.IsNullOrEmpty(strToken))
                    {
                        string strExKey = "";
                        // Stage one decrypts the token with name as the key, giving the exchange
                        // key used in stage two.
                        KSecure.SymmIOS.Decrypt(strToken, KSecure.Constants.ENCRYPTION_TYPE, strName, ref strExKey);

                        if (strExKey != null && strExKey.Length > 0)
                        {
                            string strResponse = "";
                            // Stage two decrypts the response with that exchange key; a null or
                            // empty result counts as failure.
                            KSecure.SymmIOS.Decrypt(strAppResponse, (uint)KSecure.Constants.ENCRYPTION_TYPE, strExKey, ref strResponse);

                            if (strResponse != null && strResponse.Length > 0)
                            {
                                m_strResultData = strResponse;
                                bDone = true;
                            }
                            else
                            {
                                bDone = false;
                            }

                        }
                        else
                        {
                            bDone = false;
                        }
                    }
                    else
                    {
                        bDone = false;
                    }

                }
            }
            catch
            {
                bDone = false;
            }
            return bDone;
        }

        /// <summary>
        /// Same as fnParseResult but under a gms root, and the data is always kept as raw inner XML
        /// with no CDATA unwrapping.
        /// </summary>
        public void fnParseResultGMS(string strResult)
        {
            m_bResult = false;
            try
            {
                XmlDocument docResult = new XmlDocument();
                docResult.LoadXml(strResult);

                string strfnResult = docResult.SelectSingleNode("/gms/result").InnerText;
                string strfnMesage = docResult.SelectSingleNode("/gms/message").InnerText;
                string strfnData = docResult.SelectSingleNode("/gms/data").InnerXml.ToString();

                if (strfnResult.ToLower() == "false")
                {
                    m_bResult = false;
                }
                else
                {
                    m_bResult = true;
                }

                m_strMessage = strfnMesage;
                m_strResultData = strfnData;

            }
            catch
            {
            }
        }


    }
}
