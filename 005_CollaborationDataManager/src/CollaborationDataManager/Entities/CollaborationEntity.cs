/*
 * Holds one collaboration entity's settings and converts them to and from a flat JSON object. The
 * settings are identity, URLs, allowed formats and domains, size and version limits, feature
 * switches, Yoti settings, classification and email templates. setJson reads a JSON text key by
 * key into the backing fields and leaves any field whose key is absent untouched. getJSON writes
 * every key setJson reads, with the template keys only on request, so getJSON(true) output can be
 * passed back to setJson. Groups, file lists, the document server and the public policy fields are
 * reached only through direct property or field access.
 */
using KHelperFunctions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CollaborationDataManager
{
    /// <summary>
    /// Marked for runtime serialization, which works on the fields directly; the JSON form produced
    /// by getJSON is separate and covers only part of this state.
    /// </summary>
    [Serializable]
    public class CollaborationEntity
    {
        private bool m_bIsSelfEntity = false;
        private string m_strName;
        private CollabobrationEntityType entityType;
        private string m_strEntityUrl;
        private string m_strOoUrl;
        private string m_strEntityID;
        private List<CollaborationGroup> lstGroups;
        private List<CollaborationFile> m_lstNormalFiles;

        private string m_strAllowedFileFormats;
        private string m_strAllowedDomainList;

        private int nVersionFileCount;
        private string m_strIcon;
        private int nMaxSize;
        private bool bEnableWorkspaceTimeLimits;
        private bool bEnableNotifications;
        private bool bForce2FAForThirdParties;
        private bool bEnableReviewFeature;
        private bool bEnableMemberManagementFeature;
        private bool bEnableMemberNotificationFeature;
        private bool bYotiEnabledForSite;
        private string strYotiSDK;
        private string strScenarioIDforSignup;
        private string strYotiCertificate;
        private bool bEnableFileTagging;
        private bool bEnableClassification;
        private string strClassification;

        /// <summary>
        /// Read from and written to the "DomainId" key; a null value here is written as a JSON null
        /// and comes back from setJson as an empty string.
        /// </summary>
        private string m_strDomain;

        /// <summary>
        /// These public fields, like the GDPR values and the corporate-domain text, are not read by
        /// setJson or written by getJSON, so they keep whatever a caller assigns.
        /// </summary>
        public int nFileRetentionPolicyDays;
        public int nWorkSpaceRetentionPolicyDays;
        public string strFileRetentionPolicyMode;
        public bool bSecureAllEmailNotifications;

        public bool bBCCToSender;
        public string strGeofenceAccess;
        public string strNotificationTemplates;
        public string strGDPRPolicy;
        private double gDPRPolicyVersion;
        public bool bLicensingEnabledForEditing;
        public DateTime GDPRPolicyDate;

        public bool bLicensingEnabledForSecureEmail;


        public bool bHideCorporateDomainMemberEmails;

        public string strCorporateDomainsB64;
        

        public string Name { get => m_strName; set => m_strName = value; }
        public CollabobrationEntityType EntityType { get => entityType; set => entityType = value; }
        public string EntityUrl { get => m_strEntityUrl; set => m_strEntityUrl = value; }
        public string OOUrl { get => m_strOoUrl; set => m_strOoUrl = value; }
        public string EntityID { get => m_strEntityID; set => m_strEntityID = value; }
        public List<CollaborationGroup> Groups { get => lstGroups; set => lstGroups = value; }
        public bool IsSelfEntity { get => m_bIsSelfEntity; set => m_bIsSelfEntity = value; }
        public List<CollaborationFile> NormalFiles { get => m_lstNormalFiles; set => m_lstNormalFiles = value; }
        public string AllowedFileFormats { get => m_strAllowedFileFormats; set => m_strAllowedFileFormats = value; }
        public string AllowedDomainList { get => m_strAllowedDomainList; set => m_strAllowedDomainList = value; }
        public int VersionFileCount { get => nVersionFileCount; set => nVersionFileCount = value; }
        public string Icon { get => m_strIcon; set => m_strIcon = value; }
        public int MaxSize { get => nMaxSize; set => nMaxSize = value; }
        public bool EnableWorkspaceTimeLimits { get => bEnableWorkspaceTimeLimits; set => bEnableWorkspaceTimeLimits = value; }
        public bool EnableNotifications { get => bEnableNotifications; set => bEnableNotifications = value; }
        public bool Force2FAForThirdParties { get => bForce2FAForThirdParties; set => bForce2FAForThirdParties = value; }
        public bool EnableReviewFeature { get => bEnableReviewFeature; set => bEnableReviewFeature = value; }
        public bool EnableMemberManagementFeature { get => bEnableMemberManagementFeature; set => bEnableMemberManagementFeature = value; }
        public bool EnableMemberNotificationFeature { get => bEnableMemberNotificationFeature; set => bEnableMemberNotificationFeature = value; }
        public bool YotiEnabledForSite { get => bYotiEnabledForSite; set => bYotiEnabledForSite = value; }
        public string YotiSDK { get => strYotiSDK; set => strYotiSDK = value; }
        public string ScenarioIDforSignup { get => strScenarioIDforSignup; set => strScenarioIDforSignup = value; }
        public string YotiCertificate { get => strYotiCertificate; set => strYotiCertificate = value; }
        public bool EnableFileTagging { get => bEnableFileTagging; set => bEnableFileTagging = value; }
        public bool EnableClassification { get => bEnableClassification; set => bEnableClassification = value; }
        public string Classification { get => strClassification; set => strClassification = value; }
        /// <summary>
        /// EnableSaveButton is not part of the JSON form, while EnableSecureDownload is read and
        /// written under its own key.
        /// </summary>
        public bool EnableSaveButton { get; set; }
        public bool EnableSecureDownload { get; set; }

        /// <summary>
        /// Stays null until a caller assigns it or setJson finds a non-empty "EmailTemplates"
        /// value.
        /// </summary>
        public List<MinimalEmailTemplate> lstEmailTemplates
        {
            get;
            set;
        }
        /// <summary>
        /// A null or empty string returns at once with no change. JObject.Parse sits outside the
        /// try, so malformed text or a root that is not an object throws to the caller. Any later
        /// exception is swallowed, and the fields already assigned before it stay assigned.
        /// </summary>
        public void setJson(string strJson)
        {
            if (!string.IsNullOrEmpty(strJson))
            {
                JObject objPageSetup = JObject.Parse(strJson);
                try
                {

                    if (objPageSetup.ContainsKey("DomainId"))
                    {
                        m_strDomain = objPageSetup["DomainId"].ToString();

                    }

                    if (objPageSetup.ContainsKey("Id"))
                    {
                        m_strEntityID = objPageSetup["Id"].ToString();

                    }

                    // Any integer is cast to the enum without a range check. "2" gives enum value
                    // 2, while "x" makes TryParse fail and yields 0.
                    if (objPageSetup.ContainsKey("EntityType"))
                    {
                        int nTempEntityTYpe;
                        Int32.TryParse(objPageSetup["EntityType"].ToString(), out nTempEntityTYpe);
                        entityType = (CollabobrationEntityType)nTempEntityTYpe;

                    }

                    if (objPageSetup.ContainsKey("EntityURL"))
                    {
                        m_strEntityUrl = objPageSetup["EntityURL"].ToString();

                    }

                    // Boolean.TryParse ignores case, so a JSON true token, whose text is "True",
                    // and the string "true" both give true. A value such as "yes" or "1" fails and
                    // sets false rather than keeping the old value.
                    if (objPageSetup.ContainsKey("IsSelfEntity"))
                    {
                        bool bTempSelfEntity;
                        Boolean.TryParse(objPageSetup["IsSelfEntity"].ToString(), out bTempSelfEntity);
                        m_bIsSelfEntity = bTempSelfEntity;

                    }

                    if (objPageSetup.ContainsKey("Name"))
                    {
                        m_strName = objPageSetup["Name"].ToString();

                    }

                    if (objPageSetup.ContainsKey("AllowedDomains"))
                    {
                        m_strAllowedDomainList = objPageSetup["AllowedDomains"].ToString();

                    }

                    if (objPageSetup.ContainsKey("AllowedFormats"))
                    {
                        m_strAllowedFileFormats = objPageSetup["AllowedFormats"].ToString();

                    }

                    if (objPageSetup.ContainsKey("Icon"))
                    {
                        m_strIcon = objPageSetup["Icon"].ToString();

                    }

                    // Like every numeric key here, a value that does not parse stores 0 and
                    // replaces the earlier count.
                    if (objPageSetup.ContainsKey("VersionCount"))
                    {
                        int nVersionCountT;
                        Int32.TryParse(objPageSetup["VersionCount"].ToString(), out nVersionCountT);
                        nVersionFileCount = nVersionCountT;
                    }

                    // Parsed as a 32-bit int before going into the long property, so a value
                    // outside int range fails TryParse and stores 0.
                    if (objPageSetup.ContainsKey("nCorporateID"))
                    {
                        int nCorporateIDt;
                        Int32.TryParse(objPageSetup["nCorporateID"].ToString(), out nCorporateIDt);
                        nCorporateID = nCorporateIDt;
                    }

                    if (objPageSetup.ContainsKey("MaxSize"))
                    {
                        int nMaxSizeT;
                        Int32.TryParse(objPageSetup["MaxSize"].ToString(), out nMaxSizeT);
                        nMaxSize = nMaxSizeT;
                    }

                    if (objPageSetup.ContainsKey("EnableWorkspaceTimeLimits"))
                    {
                        bool bEnableWorkspaceTimeLimitsT;
                        Boolean.TryParse(objPageSetup["EnableWorkspaceTimeLimits"].ToString(), out bEnableWorkspaceTimeLimitsT);
                        bEnableWorkspaceTimeLimits = bEnableWorkspaceTimeLimitsT;
                    }

                    if (objPageSetup.ContainsKey("EnableNotifications"))
                    {
                        bool bEnableNotificationsT;
                        Boolean.TryParse(objPageSetup["EnableNotifications"].ToString(), out bEnableNotificationsT);
                        bEnableNotifications = bEnableNotificationsT;
                    }

                    if (objPageSetup.ContainsKey("Force2FAForThirdParties"))
                    {
                        bool Force2FAForThirdPartiesT;
                        Boolean.TryParse(objPageSetup["Force2FAForThirdParties"].ToString(), out Force2FAForThirdPartiesT);
                        bForce2FAForThirdParties = Force2FAForThirdPartiesT;
                    }

                    if (objPageSetup.ContainsKey("EnableReviewFeature"))
                    {
                        bool bEnableReviewFeatureT;
                        Boolean.TryParse(objPageSetup["EnableReviewFeature"].ToString(), out bEnableReviewFeatureT);
                        bEnableReviewFeature = bEnableReviewFeatureT;
                    }

                    if (objPageSetup.ContainsKey("EnableMemberManagementFeature"))
                    {
                        bool bEnableMemberManagementFeatureT;
                        Boolean.TryParse(objPageSetup["EnableMemberManagementFeature"].ToString(), out bEnableMemberManagementFeatureT);
                        bEnableMemberManagementFeature = bEnableMemberManagementFeatureT;
                    }

                    if (objPageSetup.ContainsKey("EnableMemberNotificationFeature"))
                    {
                        bool bEnableMemberNotificationFeatureT;
                        Boolean.TryParse(objPageSetup["EnableMemberNotificationFeature"].ToString(), out bEnableMemberNotificationFeatureT);
                        bEnableMemberNotificationFeature = bEnableMemberNotificationFeatureT;
                    }

                    if (objPageSetup.ContainsKey("YotiEnabledForSite"))
                    {
                        bool bYotiEnabledForSiteT;
                        Boolean.TryParse(objPageSetup["YotiEnabledForSite"].ToString(), out bYotiEnabledForSiteT);
                        bYotiEnabledForSite = bYotiEnabledForSiteT;
                    }

                    if (objPageSetup.ContainsKey("YotiSDK"))
                    {
                        strYotiSDK = objPageSetup["YotiSDK"].ToString();
                    }

                    if (objPageSetup.ContainsKey("ScenarioIDforSignup"))
                    {
                        strScenarioIDforSignup = objPageSetup["ScenarioIDforSignup"].ToString();
                    }

                    if (objPageSetup.ContainsKey("YotiCertificate"))
                    {
                        strYotiCertificate = objPageSetup["YotiCertificate"].ToString();
                    }

                    if (objPageSetup.ContainsKey("EnableClassification"))
                    {
                        bool bEnableClassificationT = false;
                        Boolean.TryParse(objPageSetup["EnableClassification"].ToString(), out bEnableClassificationT);
                        bEnableClassification = bEnableClassificationT;
                    }

                    if (objPageSetup.ContainsKey("Classification"))
                    {
                        strClassification = objPageSetup["Classification"].ToString();
                    }


                    if (objPageSetup.ContainsKey("EnableSecureDownload"))
                    {
                        bool bEnableSecureDownloadT = false;
                        Boolean.TryParse(objPageSetup["EnableSecureDownload"].ToString(), out bEnableSecureDownloadT);
                        EnableSecureDownload = bEnableSecureDownloadT;
                    }


                    if (objPageSetup.ContainsKey("EnableFileTagging"))
                    {
                        bool bEnableFileTaggingT = false;
                        Boolean.TryParse(objPageSetup["EnableFileTagging"].ToString(), out bEnableFileTaggingT);
                        bEnableFileTagging = bEnableFileTaggingT;
                    }


                    // Template errors are logged here instead of reaching the outer catch. Because
                    // the notification key is read after the deserialization in the same block, a
                    // bad "EmailTemplates" value also leaves strNotificationTemplates unread.
                    try
                    {
                        if (objPageSetup.ContainsKey("EmailTemplates"))
                        {
                            string strMailTemplates = objPageSetup["EmailTemplates"].ToString();
                            if (!string.IsNullOrEmpty(strMailTemplates))
                            {
                                // The token's text must be a JSON array. getJSON stores the array
                                // as a JSON string value, and that value's text is the inner array
                                // text. A stored "null" yields a null list.
                                this.lstEmailTemplates = JsonConvert.DeserializeObject<List<MinimalEmailTemplate>>(strMailTemplates);
                            }
                        }

                        if (objPageSetup.ContainsKey("strNotificationTemplates"))
                        {
                            strNotificationTemplates = objPageSetup["strNotificationTemplates"].ToString();
                        }
                    }
                    catch(Exception ex)
                    {
                        KHelper.fnCaptureInfoToLogs("Exception caught while deserializing email templates" + ex.Message);
                    }



                }
                catch (Exception)
                {

                }


            }
        }


        /// <summary>
        /// Builds a JObject with a fixed key order and returns its text. The template keys are
        /// added only when bAddEmailTemplates is true. Any exception outside the inner try blocks
        /// makes the result an empty string, which setJson treats as a no-op. Groups, NormalFiles,
        /// OOUrl, EnableSaveButton and Server are not written.
        /// </summary>
        public string getJSON(bool bAddEmailTemplates = false)
        {
            string ret = "";

            try
            {
                JObject tempObject = new JObject();

                tempObject.Add("DomainId", m_strDomain);
                tempObject.Add("Id", m_strEntityID);

                // Written as the integer's text, for example value 3 becomes "3", which setJson's
                // TryParse reads back.
                tempObject.Add("EntityType", ((int)entityType).ToString());

        
                tempObject.Add("EntityURL", m_strEntityUrl);

                // Stored as a JSON boolean, whose text "True" or "False" is what setJson parses.
                tempObject.Add("IsSelfEntity", m_bIsSelfEntity);

                tempObject.Add("Name", Name);

                tempObject.Add("AllowedDomains", m_strAllowedDomainList);

                tempObject.Add("AllowedFormats", m_strAllowedFileFormats);
                tempObject.Add("Icon",m_strIcon);
                tempObject.Add("VersionCount",nVersionFileCount);
                tempObject.Add("MaxSize", nMaxSize);
                tempObject.Add("EnableWorkspaceTimeLimits", bEnableWorkspaceTimeLimits);
                tempObject.Add("EnableNotifications", bEnableNotifications);
                tempObject.Add("Force2FAForThirdParties", bForce2FAForThirdParties);
                tempObject.Add("EnableReviewFeature", bEnableReviewFeature);
                tempObject.Add("EnableMemberManagementFeature", bEnableMemberManagementFeature);
                tempObject.Add("EnableMemberNotificationFeature", bEnableMemberNotificationFeature);
                tempObject.Add("YotiEnabledForSite", bYotiEnabledForSite);
                tempObject.Add("YotiSDK", strYotiSDK);
                tempObject.Add("ScenarioIDforSignup", strScenarioIDforSignup);
                tempObject.Add("YotiCertificate", strYotiCertificate);

                // Written as a JSON number; setJson reads it back through an int parse.
                tempObject.Add("nCorporateID", nCorporateID);

                // This hand-built text is used only if the serializer call below throws; otherwise
                // strTemp is replaced by the serializer output.
                string strMailTemplates = "[";
                if (lstEmailTemplates != null)
                {
                    foreach (MinimalEmailTemplate temp in lstEmailTemplates)
                    {
                        strMailTemplates += "{";

                        strMailTemplates += temp.getJson();
                        strMailTemplates += "},";
                    }
                }
                strMailTemplates += "]";
                string strTemp = strMailTemplates;
                try
                {
                    // A null list serializes to the text "null", which setJson turns back into a
                    // null list.
                    strTemp = JsonConvert.SerializeObject(this.lstEmailTemplates);
                }
                catch(Exception ex)
                {
                    KHelper.fnCaptureInfoToLogs("exception caught while searlising mail template" + ex.Message);
                }
                if (bAddEmailTemplates)
                {
                    // Added as a string holding JSON, not as a nested array, which matches how
                    // setJson reads it back through ToString.
                    tempObject.Add("EmailTemplates", strTemp);
                    tempObject.Add("strNotificationTemplates", strNotificationTemplates);
                }

                // An exception here is swallowed, which skips the remaining Add in this block but
                // keeps the object and the keys added so far.
                try
                {
                    tempObject.Add("EnableClassification", bEnableClassification);
                    tempObject.Add("Classification", strClassification);
                }
                catch (Exception)
                {

                }

                try
                {
                    tempObject.Add("EnableSecureDownload", EnableSecureDownload);
                    tempObject.Add("EnableFileTagging", EnableFileTagging);
                }
                catch (Exception)
                {

                }
                // JObject.ToString produces indented JSON.
                ret = tempObject.ToString();
            }
            catch (Exception)
            {
                ret = "";
            }

            return ret;
        }

        public string Domain { get => m_strDomain; set => m_strDomain = value; }
        public double GDPRPolicyVersion { get => gDPRPolicyVersion; set => gDPRPolicyVersion = value; }

        /// <summary>
        /// Both this property and BEnableMemberManagementFeature1 end at the same field as
        /// EnableMemberManagementFeature, so all three read and write one value.
        /// </summary>
        public bool BEnableMemberManagementFeature { get => BEnableMemberManagementFeature1; set => BEnableMemberManagementFeature1 = value; }
        public bool BEnableMemberManagementFeature1 { get => bEnableMemberManagementFeature; set => bEnableMemberManagementFeature = value; }
        /// <summary>
        /// The setter is internal, so code outside this assembly can change the value only through
        /// setJson.
        /// </summary>
        public long nCorporateID
        {
            get;
            internal set;
        }

        /// <summary>
        /// Not included in the JSON form, so it must be set directly after setJson.
        /// </summary>
        private DocumentServer document_server;
        public DocumentServer Server { get=> document_server; set => document_server=value; }
    }
}
