using System;
using System.Collections.Generic;
using System.Xml;

namespace MailboxManager
{
    public class GWAComparer : IEqualityComparer<GWAEntry>
    {
        public bool Equals(GWAEntry x, GWAEntry y)
        {
            return x.gxkid.Equals(y.gxkid, StringComparison.OrdinalIgnoreCase);
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(GWAEntry obj)
        {
            return obj.gxkid.GetHashCode();
        }
    }

    [Serializable]
    public class GWAEntry
    {
        public string From { get; set; }
        public string Recipients { get; set; }
        public DateTime DateCreated { get; set; }
        public string Subject { get; set; }
        public string gxkid { get; set; }
        public string strPath { get; set; }
        public string strType { get; set; }
        public bool bRead { get; set; }
        public bool bRevoked { get; set; }
        public string sBCCs { get; set; }
        public string strReceiptID { get; set; }
        public bool bYotiVerificationNeeded { get; set; }
        public GWAEntry()
        {
            bRead = false;
            bRevoked = false;
            strReceiptID = "";
            bYotiVerificationNeeded = false;
        }

        public string getXML()
        {
            string returnVal = "";
            try
            {
                returnVal = "<gwaentry>";
                returnVal += "<from><![CDATA[" + From + "]]></from>";
                returnVal += "<recpts><![CDATA[" + Recipients + "]]></recpts>";
                returnVal += "<bccs><![CDATA[" + sBCCs + "]]></bccs>";
                returnVal += "<dt>" + DateCreated.ToString("dd/MM/yyyy HH:mm") + "</dt>";
                returnVal += "<sub><![CDATA[" + Subject + "]]></sub>";
                returnVal += "<gxkid>" + gxkid + "</gxkid>";
                returnVal += "<path>" + strPath + "</path>";
                returnVal += "<type>" + strType + "</type>";
                returnVal += "<revoked>" + bRevoked.ToString() + "</revoked>";
                returnVal += "<yreceipt>" + strReceiptID + "</yreceipt>";
                returnVal += "<yoti_ver>" + bYotiVerificationNeeded.ToString() + "</yoti_ver>";
                returnVal += "<read>" + bRead.ToString() + "</read>";
                returnVal += "</gwaentry>";
            }
            catch (Exception)
            {

            }
            return returnVal;
        }
        public bool setXML(string strXML)
        {
            bool bSuccess = true;
            try
            {
                XmlDocument xMD = new XmlDocument();
                xMD.LoadXml(strXML);

                XmlNode xNA_Root = xMD.DocumentElement;
                if (xNA_Root != null || xNA_Root != null)
                {
                    XmlNode xN1 = null;

                    for (int xNX = 0; xNX < xNA_Root.ChildNodes.Count; xNX++)
                    {
                        xN1 = xNA_Root.ChildNodes[xNX];
                        if (xN1 != null)
                        {
                            if (xN1.Name == "from")
                            {
                                From = xN1.InnerText;
                            }
                            if (xN1.Name == "recpts")
                            {
                                if (xN1.InnerText.Length > 0)
                                {
                                    Recipients = xN1.InnerText;
                                }
                            }
                            if (xN1.Name == "bccs")
                            {
                                if (xN1.InnerText.Length > 0)
                                {
                                    sBCCs = xN1.InnerText;
                                }
                            }
                            if (xN1.Name == "dt")
                            {
                                if (xN1.InnerText.Length > 0)
                                {
                                    string dtToParse = xN1.InnerText;
                                    DateTime dtConv = DateTime.MinValue;

                                    if (DateTime.TryParseExact(dtToParse, "dd/MM/yyyy HH:mm", null, System.Globalization.DateTimeStyles.None, out dtConv))
                                    {
                                        DateCreated = dtConv;
                                    }
                                }
                            }
                            if (xN1.Name == "gxkid")
                            {
                                gxkid = xN1.InnerText;
                            }
                            if (xN1.Name == "sub")
                            {
                                Subject = xN1.InnerText;
                            }
                            if (xN1.Name == "path")
                            {
                                strPath = xN1.InnerText;
                            }
                            if (xN1.Name == "type")
                            {
                                strType = xN1.InnerText;
                            }
                            if (xN1.Name == "revoked")
                            {
                                if (!string.IsNullOrEmpty(xN1.InnerText))
                                {
                                    try
                                    {
                                        bRevoked = Convert.ToBoolean(xN1.InnerText);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                            if (xN1.Name == "yreceipt")
                            {
                                strReceiptID = xN1.InnerText;
                            }
                            if (xN1.Name.Equals("yoti_ver", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(xN1.InnerText))
                                {
                                    try
                                    {
                                        bYotiVerificationNeeded = Convert.ToBoolean(xN1.InnerText);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                            if (xN1.Name == "read")
                            {
                                if (!string.IsNullOrEmpty(xN1.InnerText))
                                {
                                    try
                                    {
                                        bRead = Convert.ToBoolean(xN1.InnerText);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return bSuccess;
        }
    }

    public enum FOLDERTYPE
    {
        INBOX = 0,
        SENTITEMS = 1,
        DELETED = 2,
        ARCHIVED = 3
    }

    [Serializable]
    public class Statistics
    {
        public int nTotalInboxEmails { get; set; }
        public int nTotalSentItemsEmails { get; set; }
        public int nNewInboxEmails { get; set; }
        public List<GWAEntry> lstTop5NewEmails { get; set; }
        public List<string> lstReadGXK { get; set; }
        public List<string> lstNotifiedGXK { get; set; }

        public Statistics()
        {
            nTotalInboxEmails = 0;
            nNewInboxEmails = 0;
            nTotalSentItemsEmails = 0;
            lstReadGXK = new List<string>();
            lstTop5NewEmails = new List<GWAEntry>();
            lstNotifiedGXK = new List<string>();
        }
    }
    [Serializable]
    public class UnReadCountData
    {
        public int unreadinboxcount { get; set; }
        public int unreadsentitems { get; set; }
        public int unreaddeleteitems { get; set; }
        public int unreadarchiveitems { get; set; }
        public UnReadCountData()
        {
            unreadinboxcount = 0;
            unreadsentitems = 0;
            unreaddeleteitems = 0;
            unreadarchiveitems = 0;
        }
    }

    [Serializable]
    public class ADDEntry
    {
        public string gxkid { get; set; }
        public DateTime DateCreated;
        public int isForwardBlocked { get; set; }
        public string originalOwner { get; set; }
        public DateTime validfrom { get; set; }
        public DateTime validtill { get; set; }

        public string getXML()
        {
            string returnVal = "";
            try
            {
                returnVal = "<addentry>";
                returnVal += "<gxkid>" + gxkid + "</gxkid>";
                returnVal += "<isforwardblocked>" + isForwardBlocked.ToString() + "</isforwardblocked>";
                returnVal += "<originalowner>" + originalOwner + "</originalowner>";
                returnVal += "<dt>" + DateCreated.ToString("dd/MM/yyyy HH:mm") + "</dt>";
                returnVal += "<validfrom>" + validfrom.ToString("dd/MM/yyyy HH:mm") + "</validfrom>";
                returnVal += "<validtill>" + validtill.ToString("dd/MM/yyyy HH:mm") + "</validtill>";
                returnVal += "</addentry>";
            }
            catch (Exception)
            {

            }
            return returnVal;
        }
        public bool setXML(string strXML)
        {
            bool bSuccess = true;
            try
            {
                XmlDocument xMD = new XmlDocument();
                xMD.LoadXml(strXML);

                XmlNode xNA_Root = xMD.DocumentElement;
                if (xNA_Root != null || xNA_Root != null)
                {
                    XmlNode xN1 = null;

                    for (int xNX = 0; xNX < xNA_Root.ChildNodes.Count; xNX++)
                    {
                        xN1 = xNA_Root.ChildNodes[xNX];
                        if (xN1 != null)
                        {
                            if (xN1.Name == "gxkid")
                            {
                                gxkid = xN1.InnerText;
                            }
                            if (xN1.Name == "isforwardblocked")
                            {
                                try
                                {
                                    isForwardBlocked = Convert.ToInt16(xN1.InnerText);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            if (xN1.Name == "originalowner")
                            {
                                originalOwner = xN1.InnerText;
                            }
                            if (xN1.Name == "dt")
                            {
                                if (xN1.InnerText.Length > 0)
                                {
                                    string dtToParse = xN1.InnerText;
                                    DateTime dtConv = DateTime.MinValue;

                                    if (DateTime.TryParseExact(dtToParse, "dd/MM/yyyy HH:mm", null, System.Globalization.DateTimeStyles.None, out dtConv))
                                    {
                                        DateCreated = dtConv;
                                    }
                                }
                            }
                            if (xN1.Name == "validfrom")
                            {
                                if (xN1.InnerText.Length > 0)
                                {
                                    string dtToParse = xN1.InnerText;
                                    DateTime dtConv = DateTime.MinValue;

                                    if (DateTime.TryParseExact(dtToParse, "dd/MM/yyyy HH:mm", null, System.Globalization.DateTimeStyles.None, out dtConv))
                                    {
                                        validfrom = dtConv;
                                    }
                                }
                            }
                            if (xN1.Name == "validtill")
                            {
                                if (xN1.InnerText.Length > 0)
                                {
                                    string dtToParse = xN1.InnerText;
                                    DateTime dtConv = DateTime.MinValue;

                                    if (DateTime.TryParseExact(dtToParse, "dd/MM/yyyy HH:mm", null, System.Globalization.DateTimeStyles.None, out dtConv))
                                    {
                                        validtill = dtConv;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return bSuccess;
        }
    }

    [Serializable]
    public class Contact
    {
        public string strName { get; set; }
        public string strEmail { get; set; }
        public string strDesignation { get; set; }
        public bool bSyncedFromAD { get; set; }
    }
}
