/*
 * Turns an XML string of template metadata into a list of DDSDocTemplate objects.
 * GetListFromTemplateXML selects each metadata element under the ddsdoctemplates root. For each
 * one it reads child elements by name, converts the flag, count and date texts, and copies only
 * non-empty values onto a new DDSDocTemplate. Missing or empty elements leave a property at its
 * type default: null for strings, false, zero or DateTime.MinValue. Exceptions during the parse
 * are logged, not thrown, and the list built so far is returned; the validation attributes on
 * DDSDocTemplate are not checked here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds only the static parser and keeps no state of its own.
    /// </summary>
    public class DDSDocTemplateFunctions
    {
        /// <summary>
        /// Returns an empty list for null, empty or malformed input; if a row throws partway, the
        /// loop stops, so earlier rows are kept and later ones are lost.
        /// </summary>
        public static List<DDSDocTemplate> GetListFromTemplateXML(string ddsdoctemplateMetadata)
        {
            List<DDSDocTemplate> retValue = new List<DDSDocTemplate>();

            try
            {
                if (!string.IsNullOrEmpty(ddsdoctemplateMetadata))
                {
                    XmlDocument xldatatable = new XmlDocument();
                    // LoadXml throws on malformed text, which jumps to the outer catch and yields
                    // an empty list.
                    xldatatable.LoadXml(ddsdoctemplateMetadata);

                    // The absolute path matches only metadata elements directly under a
                    // ddsdoctemplates root; any other root name gives zero rows and an empty list,
                    // not an error.
                    XmlNodeList xmllistrow = xldatatable.SelectNodes("/ddsdoctemplates/metadata");

                    if (xmllistrow.Count > 0)
                    {
                        for (Int32 i = 0; i < xmllistrow.Count; i++)
                        {
                            XmlNode xmlrow = xmllistrow.Item(i);

                            string sztemplatesubject = string.Empty;
                            // The indexer returns the first child element with exactly this
                            // case-sensitive name, or null when there is none, so each field is
                            // checked before InnerText is read.
                            if (xmlrow["templatesubject"] != null)
                            {
                                // InnerText joins all text inside the element, including text of
                                // any nested elements.
                                sztemplatesubject = xmlrow["templatesubject"].InnerText;
                            }

                            string sztemplateId = string.Empty;
                            if (xmlrow["templateid"] != null)
                            {
                                sztemplateId = xmlrow["templateid"].InnerText;
                            }

                            string sztemplatemessage = string.Empty;
                            if (xmlrow["templatemessage"] != null)
                            {
                                sztemplatemessage = xmlrow["templatemessage"].InnerText;
                            }

                            string sztemplatepath = string.Empty;
                            if (xmlrow["templatepath"] != null)
                            {
                                // The path and file name are kept as separate texts; nothing here
                                // joins them or checks that the file exists.
                                sztemplatepath = xmlrow["templatepath"].InnerText;
                            }
                            string sztempatefilename = string.Empty;
                            if (xmlrow["templatefilename"] != null)
                            {
                                sztempatefilename = xmlrow["templatefilename"].InnerText;
                            }


                            // Custom field texts are taken as they are, without the 20-character
                            // limit declared on DDSDocTemplate.
                            string szcustomfield1 = string.Empty;
                            if (xmlrow["customfield1"] != null)
                            {
                                szcustomfield1 = xmlrow["customfield1"].InnerText;
                            }

                            string szcustomfield2 = string.Empty;
                            if (xmlrow["customfield2"] != null)
                            {
                                szcustomfield2 = xmlrow["customfield2"].InnerText;
                            }

                            string szcustomfield3 = string.Empty;
                            if (xmlrow["customfield3"] != null)
                            {
                                szcustomfield3 = xmlrow["customfield3"].InnerText;
                            }

                            string szcustomfield4 = string.Empty;
                            if (xmlrow["customfield4"] != null)
                            {
                                szcustomfield4 = xmlrow["customfield4"].InnerText;
                            }

                            string szcustomfield5 = string.Empty;
                            if (xmlrow["customfield5"] != null)
                            {
                                szcustomfield5 = xmlrow["customfield5"].InnerText;
                            }

                            string szcustomfield1mandatory = string.Empty;
                            // Stays false unless the element holds a value Convert.ToBoolean
                            // accepts.
                            Boolean biscustomfield1mandatory = false;
                            if (xmlrow["iscustomfield1mandatory"] != null)
                            {
                                szcustomfield1mandatory = xmlrow["iscustomfield1mandatory"].InnerText;
                                // Convert.ToBoolean accepts true or false in any letter case, with
                                // surrounding whitespace; other text such as 1 or yes throws, and
                                // the empty catch leaves the flag false.
                                try { biscustomfield1mandatory = Convert.ToBoolean(szcustomfield1mandatory); } catch (Exception) { }

                            }

                            string szcustomfield2mandatory = string.Empty;
                            Boolean biscustomfield2mandatory = false;
                            if (xmlrow["iscustomfield2mandatory"] != null)
                            {
                                szcustomfield2mandatory = xmlrow["iscustomfield2mandatory"].InnerText;
                                try { biscustomfield2mandatory = Convert.ToBoolean(szcustomfield2mandatory); } catch (Exception) { }

                            }

                            string szcustomfield3mandatory = string.Empty;
                            Boolean biscustomfield3mandatory = false;
                            if (xmlrow["iscustomfield3mandatory"] != null)
                            {
                                szcustomfield3mandatory = xmlrow["iscustomfield3mandatory"].InnerText;
                                try { biscustomfield3mandatory = Convert.ToBoolean(szcustomfield3mandatory); } catch (Exception) { }

                            }

                            string szcustomfield4mandatory = string.Empty;
                            Boolean biscustomfield4mandatory = false;
                            if (xmlrow["iscustomfield4mandatory"] != null)
                            {
                                szcustomfield4mandatory = xmlrow["iscustomfield4mandatory"].InnerText;
                                try { biscustomfield4mandatory = Convert.ToBoolean(szcustomfield4mandatory); } catch (Exception) { }

                            }

                            string szcustomfield5mandatory = string.Empty;
                            Boolean biscustomfield5mandatory = false;
                            if (xmlrow["iscustomfield5mandatory"] != null)
                            {
                                szcustomfield5mandatory = xmlrow["iscustomfield5mandatory"].InnerText;
                                try { biscustomfield5mandatory = Convert.ToBoolean(szcustomfield5mandatory); } catch (Exception) { }

                            }

                            string szstampinfojson = string.Empty;
                            // The element name stampinfojsn is read as spelled, so an element
                            // named stampinfojson would be ignored.
                            if (xmlrow["stampinfojsn"] != null)
                            {
                                szstampinfojson = xmlrow["stampinfojsn"].InnerText;
                            }

                            string szpredefinedsignatoryjson = string.Empty;
                            if (xmlrow["predefinedsignatoryjson"] != null)
                            {
                                szpredefinedsignatoryjson = xmlrow["predefinedsignatoryjson"].InnerText;
                            }

                            string szsignatoryCount = string.Empty;
                            Int32 nsignatoryCount = 0;
                            if (xmlrow["signatorycount"] != null)
                            {
                                szsignatoryCount = xmlrow["signatorycount"].InnerText;

                                if (!string.IsNullOrEmpty(szsignatoryCount))
                                {
                                    // Non-numeric or out-of-range text is swallowed and leaves
                                    // zero; a leading sign is accepted, so -2 is kept as -2.
                                    try { nsignatoryCount = Convert.ToInt32(szsignatoryCount); } catch (Exception) { }

                                }
                            }




                            string szcreationdate = string.Empty;
                            if (xmlrow["creationdate"] != null)
                            {
                                // Dates stay as raw text here and are converted only after all
                                // other fields are read.
                                szcreationdate = xmlrow["creationdate"].InnerText;
                           }

                            string szmodificationdate = string.Empty;
                            if (xmlrow["modificationdate"] != null)
                            {
                                szmodificationdate = xmlrow["modificationdate"].InnerText;
                           }


                            string szisdeleted = string.Empty;
                            Boolean isdeleted = false;
                            if (xmlrow["isdeleted"] != null)
                            {
                                szisdeleted = xmlrow["isdeleted"].InnerText;
                                // Uses the same rule as the mandatory flags: anything other than
                                // true or false text leaves it false.
                                try { isdeleted = Convert.ToBoolean(szisdeleted); } catch (Exception) { }

                            }

                            DDSDocTemplate ddsdocdatatable = new DDSDocTemplate();

                            // Empty strings are never assigned, so a present but empty element
                            // leaves the property null, the same as a missing one.
                            if (!String.IsNullOrEmpty(sztemplateId))
                            {
                                ddsdocdatatable.templateId = sztemplateId;
                            }

                            if (!string.IsNullOrEmpty(sztemplatesubject))
                            {
                                ddsdocdatatable.templateSubject = sztemplatesubject;
                            }

                            if (!string.IsNullOrEmpty(sztemplatemessage))
                            {
                                ddsdocdatatable.templateMessage = sztemplatemessage;
                            }

                            if (!string.IsNullOrEmpty(sztemplatepath))
                            {
                                ddsdocdatatable.templateFilePath = sztemplatepath;
                            }

                            if (!string.IsNullOrEmpty(sztempatefilename))
                            {
                                ddsdocdatatable.templateFileName = sztempatefilename;
                            }
                            if (!string.IsNullOrEmpty(szcustomfield1))
                            {
                                ddsdocdatatable.customField1 = szcustomfield1;
                            }
                            if (!string.IsNullOrEmpty(szcustomfield2))
                            {
                                ddsdocdatatable.customField2 = szcustomfield2;
                            }
                            if (!string.IsNullOrEmpty(szcustomfield3))
                            {
                                ddsdocdatatable.customField3 = szcustomfield3;
                            }
                            if (!string.IsNullOrEmpty(szcustomfield4))
                            {
                                ddsdocdatatable.customField4 = szcustomfield4;
                            }
                            if (!string.IsNullOrEmpty(szcustomfield5))
                            {
                                ddsdocdatatable.customField5 = szcustomfield5;
                            }
                            // The flags are assigned directly because false is also their default.
                            ddsdocdatatable.isMandatorycustomField1 = biscustomfield1mandatory;
                            ddsdocdatatable.isMandatorycustomField2 = biscustomfield2mandatory;
                            ddsdocdatatable.isMandatorycustomField3 = biscustomfield3mandatory;
                            ddsdocdatatable.isMandatorycustomField4 = biscustomfield4mandatory;
                            ddsdocdatatable.isMandatorycustomField5 = biscustomfield5mandatory;


                            if (!string.IsNullOrEmpty(szstampinfojson))
                            {
                                ddsdocdatatable.stampInfoJsn = szstampinfojson;
                            }
                            if (!string.IsNullOrEmpty(szpredefinedsignatoryjson))
                            {
                                ddsdocdatatable.predefinedsignatoryjson = szpredefinedsignatoryjson;
                            }
                            // Zero is skipped, which changes nothing because zero is also the
                            // property's default.
                            if (nsignatoryCount != 0)
                            {
                                ddsdocdatatable.signatoryCount = nsignatoryCount;
                            }
                            if (!string.IsNullOrEmpty(szcreationdate))
                            {
                                // Unlike the flags and count, this conversion has no inner try, so
                                // an unparsable date throws to the outer catch and ends the whole
                                // parse with only the earlier rows kept; the invariant culture
                                // keeps month and day order independent of the server's culture.
                                ddsdocdatatable.creationDate = Convert.ToDateTime(szcreationdate,CultureInfo.InvariantCulture);
                            }
                            if (!string.IsNullOrEmpty(szmodificationdate))
                            {
                                ddsdocdatatable.modificationDate = Convert.ToDateTime(szmodificationdate,CultureInfo.InvariantCulture);
                            }

                            ddsdocdatatable.isDeleted = isdeleted;

                            // Each metadata element yields one template, even when none of its
                            // child elements were recognised.
                            retValue.Add(ddsdocdatatable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged with the current method's signature; retValue still holds the rows added
                // before the failure.
                KHelper.fnCaptureExceptionToLogs("DDSDocTemplateFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return retValue;
        }
    }

    /// <summary>
    /// One template record; the attribute marks it for the runtime's serialization, and the
    /// data-annotation attributes below take effect only when a validator runs.
    /// </summary>
    [Serializable]
    public class DDSDocTemplate
    {
        
        
        public string templateFileName
        {
            get;
            set;
        }
        public string templateId
        {
            get; set;
        }

        /// <summary>
        /// The setters accept any length, so the parser stores a 200-character subject as given;
        /// only validation would reject it for passing 150.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(150, ErrorMessage = "Template subject must not be more than 150 char")]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Please enter template subject")]
        public string templateSubject { get; set; }

        /// <summary>
        /// By default Required treats null, empty and whitespace-only strings as missing.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Please enter template message")]
        public string templateMessage { get; set; }
        
        public string templateFilePath { get; set; }
        
        /// <summary>
        /// Filled from the isdeleted element; false when absent or not valid boolean text.
        /// </summary>
        public bool isDeleted { get; set; }
        /// <summary>
        /// Left at DateTime.MinValue when the XML has no creationdate, or an empty one.
        /// </summary>
        public DateTime creationDate { get; set; }
        
        public DateTime modificationDate { get; set; }


        /// <summary>
        /// A 21-character value fails validation, while 20 passes; a null value passes because
        /// StringLength does not check null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(20, ErrorMessage = "Custom field must not exceed 20 characters")]
        public string customField1
        {
            get;
            set;
        }
        [System.ComponentModel.DataAnnotations.StringLength(20, ErrorMessage = "Custom field must not exceed 20 characters")]
        public string customField2
        {
            get;
            set;
        }
        [System.ComponentModel.DataAnnotations.StringLength(20, ErrorMessage = "Custom field must not exceed 20 characters")]
        public string customField3
        {
            get;
            set;
        }
        [System.ComponentModel.DataAnnotations.StringLength(20, ErrorMessage = "Custom field must not exceed 20 characters")]
        public string customField4
        {
            get;
            set;
        }
        [System.ComponentModel.DataAnnotations.StringLength(20, ErrorMessage = "Custom field must not exceed 20 characters")]
        public string customField5
        {
            get;
            set;
        }
        /// <summary>
        /// Each flag pairs with the custom field of the same number and is filled from
        /// iscustomfieldNmandatory, defaulting to false.
        /// </summary>
        public bool isMandatorycustomField1 { get; set; }
        public bool isMandatorycustomField2 { get; set; }
        public bool isMandatorycustomField3 { get; set; }
        public bool isMandatorycustomField4 { get; set; }
        public bool isMandatorycustomField5 { get; set; }
        /// <summary>
        /// Raw JSON text from the stampinfojsn element; nothing in this class parses it.
        /// </summary>
        public string stampInfoJsn { get; set; }
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Atleast one signatory is required")]

        public int signatoryCount { get; set; }
        /// <summary>
        /// Raw JSON text from the predefinedsignatoryjson element, stored without parsing.
        /// </summary>
        public string predefinedsignatoryjson { get; set; }
    }
}
