/*
 * Loads an XML configuration either from a file path or from raw XML text. It reads and writes
 * values addressed by two or three element names, each searched as a descendant anywhere in the
 * document. A read that misses a key creates it, saves the file and reloads it from disk, so the
 * key normally exists on the next call. Saving through fnUpdate writes the document back to its
 * path. It also regenerates a log4net file beside it from the syslog keys in the same document.
 * Most failures are swallowed and leave defaults such as an empty string, -1 or false.
 */
using KHelperFunctions;
using System;
using System.IO;
using System.Xml;

namespace PMManager
{
    public class KConfigMgr
    {
        /// <summary>
        /// Stays null if construction fails or the text is empty; each accessor checks for null and
        /// then falls back to its default.
        /// </summary>
        private XmlDocument m_objXML;
        /// <summary>
        /// Empty when the object was built from XML text; fnReload then returns at once, and
        /// fnUpdate's Save on an empty path throws and is swallowed.
        /// </summary>
        private string m_strPath = "";

        /// <summary>
        /// When bPath is true, strPath is a file path; when it is false, strPath is the XML text
        /// itself.
        /// </summary>
        public KConfigMgr(string strPath, bool bPath = true)
        {
            // A read or parse failure is silently caught, leaving m_objXML null.
            try
            {
                //Establish an instance of XmlDocument and populate it from the location given.
                string strContent = "";
                if (bPath)
                {
                    m_strPath = strPath;
                    if (File.Exists(strPath))
                    {
                        strContent = File.ReadAllText(strPath);
                    }
                    else
                    {
                        // A missing file starts from an empty quatefen_config root; fnSetValue
                        // needs that root as the parent for new top-level nodes, and nothing is
                        // written to disk until fnUpdate runs.
                        strContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?><quatefen_config></quatefen_config>";
                    }
                }
                else
                {
                    strContent = strPath;
                }

                // In text mode an empty string skips loading, so the document stays null.
                if (strContent.Length > 0)
                {
                    m_objXML = new XmlDocument();
                    m_objXML.LoadXml(strContent);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the in-memory document with the file's current contents. There is no try here,
        /// so a parse error reaches the caller; calls from the getters run inside their own try
        /// blocks.
        /// </summary>
        public void fnReload()
        {
            if (m_strPath.Length == 0) return; // an XML given as text has no file to reload from
            string strContent = "";
            if (File.Exists(m_strPath))
            {
                strContent = File.ReadAllText(m_strPath);
            }
            else
            {
                strContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?><quatefen_config></quatefen_config>";
            }
            if (!string.IsNullOrEmpty(strContent))
            {
                m_objXML = new XmlDocument();
                m_objXML.LoadXml(strContent);
            }
        }


        public int fnGetIntValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {
            // Stays -1 when the value is missing, empty or not an Int32. For example, "42" gives
            // 42, while "abc" or "99999999999" (overflow) gives -1, the same as a stored "-1".
            int ret = -1;
            string strValue = fnGetStringValue(strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    ret = Convert.ToInt32(strValue);
                }
                catch (Exception)
                {

                }
            }
            return ret;
        }
        /// <summary>
        /// Builds "//top//first" or "//top//first//second" and returns the first match in document
        /// order. The keys go into the XPath as-is, so each must be a valid XPath name.
        /// </summary>
        public string fnGetStringValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {
            string ret = "";
            try
            {
                //Check the object exists.
                if (m_objXML != null)
                {
                    //Create an xpath search string.
                    string search_string = "//" + strTopLevelKey + "//" + strFirstLevelKey;

                    if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
                    {
                        search_string += "//" + strSecondLevelKey;
                    }

                    //Find a node with the value given and above string.
                    XmlNode xn = m_objXML.SelectSingleNode(search_string);
                    //Check the node has been found and return it's value if it is.
                    if (xn != null)
                    {
                        ret = xn.InnerText;
                    }
                    else
                    {
                        // Creates the missing element empty, saves and reloads, so this call
                        // returns "" and later calls find the node. fnUpdate itself reads the
                        // syslog keys through this method, which can land back here. The recursion
                        // ends because each key is set before fnUpdate runs, so the nested lookup
                        // finds it.
                        fnSetValue("", strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
                        fnUpdate();
                        fnReload();
                    }
                }
            }
            catch (Exception ex)
            {
               // Only the top-level key is passed to the log along with the exception.
               KHelper.fnCaptureExceptionToLogs("HybridTools", "Application", "fnGetStringValue", ex, strTopLevelKey, "");
            }

            return ret;
        }

        /// <summary>
        /// bSet starts true and becomes false only when an exception is thrown.
        /// </summary>
        public bool fnSetValue(string strValue, string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {
            bool bSet = true;
            try
            {
                //Check the object exists.
                if (m_objXML != null)
                {
                    // Used only when a top-level node must be created; if the document has no
                    // quatefen_config element, root is null and AppendChild throws, so the method
                    // returns false.
                    XmlNode root = m_objXML.SelectSingleNode("//quatefen_config");

                    //Create an xpath search string.
                    string search_string = "//" + strTopLevelKey + "//" + strFirstLevelKey;

                    if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
                    {
                        search_string += "//" + strSecondLevelKey;
                    }

                    //Find the xml node.
                    XmlNode xn = m_objXML.SelectSingleNode(search_string);

                    //Check it has been found.
                    if (xn != null)
                    {
                        //Set it's inner text.
                        xn.InnerText = strValue;
                    }
                    else
                    {
                        // Builds the missing path one level at a time and reuses levels that
                        // already exist. For example, setting "5" for a, b, c on an empty root
                        // yields <a><b><c>5</c></b></a> under quatefen_config.
                        search_string = "//" + strTopLevelKey;
                        XmlNode setNode = null;

                        //First look for the top level node.
                        XmlNode top_level_node = m_objXML.SelectSingleNode(search_string);

                        //Create if it doesn't exist.
                        if (top_level_node == null)
                        {
                            top_level_node = m_objXML.CreateNode(XmlNodeType.Element, strTopLevelKey, null);
                            root.AppendChild(top_level_node);
                        }

                        //Look for the first level node.
                        search_string = "//" + strTopLevelKey + "//" + strFirstLevelKey;
                        XmlNode first_level_node = m_objXML.SelectSingleNode(search_string);

                        //Create if it doesn't exist.
                        if (first_level_node == null)
                        {
                            first_level_node = m_objXML.CreateNode(XmlNodeType.Element, strFirstLevelKey, null);
                            top_level_node.AppendChild(first_level_node);
                        }

                        //Check if we have children.
                        if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
                        {
                            //Now look for the second level key.
                            search_string += "//" + strSecondLevelKey;
                            XmlNode second_level_node = m_objXML.SelectSingleNode(search_string);

                            //If we haven't found the node however...
                            if (second_level_node == null)
                            {
                                //Create a new node.
                                second_level_node = m_objXML.CreateNode(XmlNodeType.Element, strSecondLevelKey, null);

                                //Assign it to the first level node.
                                first_level_node.AppendChild(second_level_node);
                            }

                            //Assign a value
                            setNode = second_level_node;
                        }
                        else
                        {
                            //Assign a value
                            setNode = first_level_node;
                        }

                        //Set the result
                        setNode.InnerText = strValue;

                        //Free up the references (may be unnecessary).
                        top_level_node = null;
                        first_level_node = null;
                        setNode = null;
                    }
                }
            }
            catch (Exception)
            {
                bSet = false;
            }
            return bSet;
        }

        //Save the changes made to our instance of the configuration.
        public void fnUpdate()
        {
            try
            {
                //Check the object exists.
                if (m_objXML != null)
                {
                    // The config is saved before the syslog values are read; a missing syslog key
                    // is created by that read, which saves again through a nested fnUpdate.
                    m_objXML.Save(m_strPath);

                    string strSyslogServerIP = this.fnGetStringValue("syslog", "syslogserver", "");
                    string strSyslogPort = this.fnGetStringValue("syslog", "syslogserverport", "");

                    // The server and port text is inserted as-is into the attribute values; keys
                    // that were just created give empty attributes.
                    string strLog4NetXML = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><log4net>" +
                        "<appender name=\"QuatefenSyslogAppender\" type=\"log4net.Appender.RemoteSyslogAppender\">" +
                        "<facility value=\"Local7\" /><identity value=\"Quatefen\" />" +
                        "<layout type=\"log4net.Layout.PatternLayout\" value=\"%level %message%newline\" />" +
                        "<remoteAddress value=\"" + strSyslogServerIP + "\" />" +
                        "<remotePort value=\"" + strSyslogPort + "\" /></appender><root>" +
                        "<priority value=\"DEBUG\" /><appender-ref ref=\"QuatefenSyslogAppender\" />" +
                        "</root></log4net>";

                    // Writes Log4Net.config.xml into the config file's directory, replacing any
                    // existing file there.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(m_strPath), "Log4Net.config.xml"), strLog4NetXML);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any letter case, with surrounding
        /// whitespace allowed. Other text such as "1" or "" throws, and the exception is swallowed,
        /// so the method returns false.
        /// </summary>
        public bool fnGetBooleanValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {

            bool ret = false;
            try
            {
                //Check the object exists.
                if (m_objXML != null)
                {
                    //Create an xpath search string.
                    string search_string = "//" + strTopLevelKey + "//" + strFirstLevelKey;

                    if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
                    {
                        search_string += "//" + strSecondLevelKey;
                    }

                    //Find a node with the value given and above string.
                    XmlNode xn = m_objXML.SelectSingleNode(search_string);
                    //Check the node has been found and return it's value if it is.
                    if (xn != null)
                    {
                        ret = Convert.ToBoolean(xn.InnerText);
                    }
                    else
                    {
                        // A missing flag is stored as "false", then saved and reloaded, matching
                        // the false this call returns.
                        fnSetValue("false", strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
                        fnUpdate();
                        fnReload();
                    }
                }
            }
            catch (Exception)
            {

            }

            return ret;
        }
    }
}
