/*
 * Represents a named group with a folder name and a list of member identifiers, and round-trips it
 * through XML. getXML writes a group root with name, foldername and a members element holding one
 * member with an id child per list entry. setXML reads that same shape back into the fields. Both
 * methods log exceptions through CodeBehind.fnLogToFile instead of throwing, and setXML returns
 * nothing, so a caller gets no failure signal from it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;

namespace DaldeRen
{
    public class GroupInfo
    {
        /// <summary>
        /// The properties below return and assign these fields directly, so a caller that reads
        /// GroupMembers shares the same list instance with this object.
        /// </summary>
        private string strGroupName = null;
        private string strFolderName = null;
        private List<string> lstGroupMembers = null; // quatefen ids

        public string GroupName
        {
            get
            {
                return this.strGroupName;
            }
            set
            {
                this.strGroupName = value;
            }
        }

        public string FolderName
        {
            get
            {
                return this.strFolderName;
            }
            set
            {
                this.strFolderName = value;
            }
        }

        public List<string> GroupMembers
        {
            get
            {
                return this.lstGroupMembers;
            }
            set
            {
                this.lstGroupMembers = value;
            }
        }


        /// <summary>
        /// Writes name and foldername, then one member element per list entry in list order,
        /// inserting the values as they are. Example: members A and B give two member elements
        /// whose id children hold A and then B. On an exception the error is logged and the text
        /// built so far is returned.
        /// </summary>
        public string getXML()
        {
            string strXMLData = "";
            try
            {
                strXMLData = strXMLData + "<group><name>" + this.GroupName + "</name><foldername>" + this.strFolderName + "</foldername><members>";

                // The null check sits in the loop condition, so a null member list still yields an
                // empty members element instead of throwing.
                for (int iCounter = 0; this.lstGroupMembers != null && iCounter < this.lstGroupMembers.Count; iCounter++)
                {
                    strXMLData = strXMLData + "<member><id>" + this.lstGroupMembers[iCounter] + "</id></member>";
                }
                strXMLData = strXMLData + "</members></group>";
            }
            catch (Exception ex)
            {
                CodeBehind.fnLogToFile("Exception in getXML, exception = " + ex.Message,
                    CodeBehind.ERROR, ex, false);
            }
            return strXMLData;
        }

        /// <summary>
        /// Entries are appended to the existing member list, which is not cleared here, so loading
        /// twice into the same instance repeats members. Name and foldername are overwritten only
        /// when their tags are present.
        /// </summary>
        public void setXML(string strXML)
        {
            System.Xml.XmlDocument objXmlDocument = null;
            try
            {
                if (this.lstGroupMembers == null)
                {
                    this.lstGroupMembers = new List<string>();
                }
                objXmlDocument = new System.Xml.XmlDocument();
                objXmlDocument.LoadXml(strXML);

                System.Xml.XmlNodeList xmlNodeList = objXmlDocument.DocumentElement.ChildNodes;

                if (xmlNodeList != null)
                {
                    foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
                    {
                        string strNodeType = xmlNode.Name;

                        switch (strNodeType)
                        {
                            case "name":
                                this.strGroupName = xmlNode.InnerText;
                                break;
                            case "foldername":
                                this.strFolderName = xmlNode.InnerText;
                                break;
                            case "members":

                                //parse for individual members
                                System.Xml.XmlNodeList xmlNodeListMember = xmlNode.ChildNodes;

                                // Each child of members counts as one member, and its element name
                                // is not checked.
                                if (xmlNodeListMember != null && xmlNodeListMember.Count > 0)
                                {
                                    for (int iCounter = 0; iCounter < xmlNodeListMember.Count; iCounter++)
                                    {
                                        System.Xml.XmlNode xmlNodeMember = (System.Xml.XmlNode)(xmlNodeListMember[iCounter]);

                                        if (xmlNodeMember != null)
                                        {
                                            System.Xml.XmlNodeList xmlNodeListMemberDetails = xmlNodeMember.ChildNodes;
                                            // Members without child nodes are skipped, and the
                                            // first child's tag is not checked before its text is
                                            // taken as the id.
                                            if (xmlNodeListMemberDetails != null && xmlNodeListMemberDetails.Count > 0)
                                            {
                                                System.Xml.XmlNode xmlNodeMemberDetails = (System.Xml.XmlNode)(xmlNodeListMemberDetails[0]); // only the first detail node of a member is read
                                                string strMemberValue = xmlNodeMemberDetails.InnerText;

                                                if (this.lstGroupMembers == null)
                                                {
                                                    this.lstGroupMembers = new List<string>();
                                                }
                                                this.lstGroupMembers.Add(strMemberValue);
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After logging, whatever was parsed before the exception stays on the object.
                CodeBehind.fnLogToFile("Exception in setXML, exception = " + ex.Message,
                    CodeBehind.ERROR, ex, false);
            }
        }
    }

}
