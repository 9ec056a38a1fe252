/*
 * Holds one program's settings and converts them to and from a small XML fragment. Scalar fields
 * become CDATA child elements of a program element. The key and level lists are written as JSON
 * text inside CDATA, so JsonConvert handles the nested data and XmlDocument only sees flat
 * children. setXML walks the root's children by tag name, so tags may come in any order, and
 * fields whose tags are absent keep their current values.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;


namespace DaldeRen
{
    public class CorpProgram
    {
        public string strID { get; set; }
        public string strName { get; set; }
        public string strPubKey { get; set; }
        public string strDKey { get; set; }
        public string strClassificationsAllowed { get; set; }
        public string strDecryptedForUser { get; set; } //this is required for policy menu where we 
        //need to decrypt the access key for the user whose policy settings are being edited (as the logged in user might not have the access key)
        public string strProgramManager { get; set; }

        /// <summary>
        /// Both lists start empty, but setXML can replace either with null when the JSON text is
        /// null, which is why getXML checks them before serialising.
        /// </summary>
        public List<PCKeys> lstPCKeys = new List<PCKeys>();
        public List<ProgramLevel> lstLevels = new List<ProgramLevel>();

        /// <summary>
        /// Builds the fragment by string concatenation, and a null string field produces an empty
        /// CDATA section. The pk, dk and cl tags are not written here, although setXML reads them.
        /// Any exception yields an empty string rather than partial XML.
        /// </summary>
        public string getXML()
        {
            string strXML = "";
            try
            {
                strXML = strXML + "<program><name><![CDATA[" + this.strName + "]]></name>";
                strXML = strXML + "<id><![CDATA[" + this.strID + "]]></id>";
                strXML = strXML + "<mgr><![CDATA[" + this.strProgramManager + "]]></mgr>";

                if (lstPCKeys != null)
                {
                    strXML = strXML + "<drm_keys><![CDATA[" + Newtonsoft.Json.JsonConvert.SerializeObject(lstPCKeys) + "]]></drm_keys>";
                }

                if (lstLevels != null)
                {
                    strXML = strXML + "<levels><![CDATA[" + Newtonsoft.Json.JsonConvert.SerializeObject(lstLevels) + "]]></levels>";
                }

                strXML = strXML + "</program>";
            }
            catch (Exception ex)
            {
                strXML = "";
            }
            return strXML;
        }

        /// <summary>
        /// Returns false when the text cannot be loaded as XML, for example an empty string, and
        /// fields read before a later failure stay assigned. Tags not listed in the switch are
        /// ignored.
        /// </summary>
        public bool setXML(string strXML)
        {
            bool bRes = true;
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(strXML);
                System.Xml.XmlNodeList portalNodeList = xmlDoc.DocumentElement.ChildNodes;

                if (portalNodeList != null)
                {
                    foreach (System.Xml.XmlNode xmlNode in portalNodeList)
                    {
                        string strNameTag = xmlNode.Name;
                        switch (strNameTag)
                        {
                            case "name":
                                this.strName = xmlNode.InnerText;
                                break;
                            case "id":
                                this.strID = xmlNode.InnerText;
                                break;
                            case "pk":
                                this.strPubKey = xmlNode.InnerText;
                                break;
                            case "dk":
                                this.strDKey = xmlNode.InnerText;
                                break;
                            case "cl":
                                this.strClassificationsAllowed = xmlNode.InnerText;
                                break;
                            case "mgr":
                                this.strProgramManager = xmlNode.InnerText;
                                break;
                            case "drm_keys":
                                // A JSON error here is swallowed so the remaining tags still load,
                                // and the list keeps whatever it held before.
                                try
                                {
                                    this.lstPCKeys = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PCKeys>>(xmlNode.InnerText);
                                }
                                catch (Exception ex)
                                {
                                }
                                break;
                            case "levels":
                                try
                                {
                                    this.lstLevels = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ProgramLevel>>(xmlNode.InnerText);
                                }
                                catch (Exception ex)
                                {
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bRes = false;
            }
            return bRes;
        }
    }

    /// <summary>
    /// Plain data holder that JsonConvert serialises with these property names as the JSON keys.
    /// Renaming a property therefore changes the stored format and stops existing JSON from filling
    /// it.
    /// </summary>
    public class PCKeys//PC individual key settings
    {
        public string cls_id { get; set; }
        public string cls_name { get; set; }
        public string prg_id { get; set; }
        public string prg_name { get; set; }
        public string enkey { get; set; }
        public string dekey { get; set; }
        public string enkey_ready { get; set; }
        public string dekey_ready { get; set; }
    }
    /// <summary>
    /// Serialised as JSON inside the levels element, so the same property-name rule as PCKeys
    /// applies.
    /// </summary>
    public class ProgramLevel
    {
        public string strLevelName { get; set; }
        public string strDefaultClassificationID { get; set; }
        public string strAllClassificaitons { get; set; }
        public string strLevelPath { get; set; }
    }
}
