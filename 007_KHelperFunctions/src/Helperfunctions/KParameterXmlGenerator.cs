using System;
using System.Collections.Generic;
using System.Globalization;

// This class is used in the QuateFen API Portal client to generate parameters for the QuatefenAdminWS.wsdl calls. You can use this in your application to generate XML for the WSDL calls instead of using the QuateFen API Portal client.
namespace KHelperFunctions
{
    public class KParameterXmlGenerator
    {
        /// <summary>
        /// Add a new XML parameter to be processed. The data is normalized when it is added. ("<",">","&","\"" are replaced.)
        /// </summary>
        /// <param name="strParamKey">The XML tag</param>
        /// <param name="strParamValue">The value for the XML tag</param>
        public void fnAddParameter(string strParamKey, string strParamValue, bool bNormalize = true)
        {
            try
            {
                if (bNormalize)
                {
                    strParamValue = fnNormaliseXML(strParamValue);
                }
                m_dirParameters.Add(strParamKey, strParamValue);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Generate the XML output
        /// </summary>
        /// <param name="strRootTag">If the output needs a root tag, send that in this, else "" (If "language" is not a parameter, it is automatically added to the PRE data in the current culture).</param>
        /// <returns></returns>
        public string fnGetXml(string strRootTag = "", bool bAddCDATA = false)
        {
            strRootTag = strRootTag.Trim();
            string strXMLString = "";
            if (strRootTag != "")
            {
                strXMLString += "<" + strRootTag + ">";
            }
            try
            {
                foreach (string strKey in m_dirParameters.Keys)
                {
                    string strOutput = "";
                    if (m_dirParameters.TryGetValue(strKey, out strOutput))
                    {
                        if (!bAddCDATA)
                        {
                            strXMLString += "<" + strKey + ">" + strOutput + "</" + strKey + ">";
                        }
                        else
                        {
                            // add CDATA for XML tags
                            strXMLString += "<" + strKey + "><![CDATA[" + strOutput + "]]></" + strKey + ">";
                        }
                    }
                }
                // In old installers, if language was not sent, we could see the language. For backward compatibility, we add it.
                string strLanguage = "";
                if (!String.IsNullOrEmpty(strRootTag) && !m_dirParameters.TryGetValue("language", out strLanguage))
                {
                    string strCurrentCulture = CultureInfo.CurrentUICulture.Name;
                    strXMLString += "<language>" + strCurrentCulture + "</language>";
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            if (strRootTag != "")
            {
                strXMLString += "</" + strRootTag + ">";
            }
            return strXMLString;
        }

        /// <summary>
        /// Clear all the parameters, typically used on loads where the instance is not changing.
        /// </summary>
        public void fnClearParams()
        {
            m_dirParameters.Clear();
        }

        public static string fnNormaliseXML(string strXMLString)
        {
            // cannot use CDATA for SOAP calls, or for XML tags.
            return strXMLString.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        private Dictionary<string, string> m_dirParameters = new Dictionary<string, string>();
    }
}
