/*
 * Builds a flat XML fragment from key/value pairs: fnAddParameter stores each value, escaping it
 * by default through fnNormaliseXML, and fnGetXml emits one element per stored pair, optionally
 * wrapped in a root element. Stored pairs persist across fnGetXml calls until fnClearParams
 * empties them.
 */
using System;
using System.Collections.Generic;

namespace SelsaLin
{
    public class KParameterXmlGenerator
    {
        private Dictionary<String, String> m_dirParameters = new Dictionary<string, string>();

        public KParameterXmlGenerator()
        {

        }

        public void fnAddParameter(String strParamKey, String strParamValue, Boolean bNormalize = true)
        {
            try
            {
                if (bNormalize == true)
                {
                    strParamValue = KParameterXmlGenerator.fnNormaliseXML(strParamValue);
                }
                // Add throws on a duplicate key, so a key can be added only once until
                // fnClearParams runs.
                m_dirParameters.Add(strParamKey, strParamValue);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string fnGetXml(string strRootTag = "")
        {
            // An empty or whitespace-only root tag trims to empty and gives no wrapper; root "p"
            // with pair k=v yields "<p><k>v</k></p>".
            strRootTag = strRootTag.Trim();
            String strReturn = "";
            if (strRootTag != "")
            {
                strReturn = strReturn + "<" + strRootTag + ">";
            }
            try
            {
                foreach (String strKey in m_dirParameters.Keys)
                {
                    String strValue = "";
                    if (m_dirParameters.TryGetValue(strKey, out strValue))
                    {
                        strReturn = strReturn + "<" + strKey + ">" + strValue + "</" + strKey + ">";
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            if (strRootTag != "")
            {
                strReturn = strReturn + "</" + strRootTag + ">";
            }
            return strReturn;
        }

        public void fnClearParams()
        {
            m_dirParameters.Clear();
        }

        public static string fnNormaliseXML(String strXMLString)
        {
            String strReturn = strXMLString;
            // Ampersands are escaped first so those introduced by later entities are not escaped
            // again; "a<b" becomes "a&lt;b".
            strReturn = strReturn.Replace("&", "&amp;");
            strReturn = strReturn.Replace("\"", "&quot;");
            strReturn = strReturn.Replace("<", "&lt;");
            strReturn = strReturn.Replace(">", "&gt;");
            return strReturn;
        }

    }
}
