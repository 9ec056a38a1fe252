/*
 * Sends encrypted XML requests to a remote web service through KCommunicationsLayer, either to
 * fetch the collaboration settings for an identity and domain or to add or change a sharing group.
 * Every method reads the service URL and proxy settings from web config, builds its own
 * communications object, encrypts an inner <gwp> document with SymmIOS and Constants.IOSEXCHANGE,
 * wraps the ciphertext in an outer <parameters> element and makes a synchronous call under the
 * SECURE_COLLAB module. GetConfiguredAccessRights peels the same layers off the reply and fills an
 * IdentityConfigurations, whose fields keep their initial values for any setting the reply omits.
 * The only shared state is the error text, which each method clears on entry and sets on a failed
 * call or a caught exception, so Error describes only the most recent call.
 */
using CommunicationLayer_GWPAuth;
using ConfigReader;
using System;
using System.Text;
using System.Xml;
using KSecure;
using Newtonsoft.Json.Linq;

namespace CollabService
{
    /// <summary>
    /// Instances hold nothing but the error text, so one instance can serve many calls in turn, as
    /// long as Error is read right after the call it should report on.
    /// </summary>
    public class CloudContext
    {
        /// <summary>
        /// Starts empty and is cleared at the start of every request method, so an empty value
        /// after a call means that call finished without a service failure or exception.
        /// </summary>
        private string m_strError = "";

        /// <summary>
        ///This is to configure the error

        /// </summary>
        public string Error
        {
            get
            {
                return m_strError;
            }

            // A value set from outside lasts only until the next request method runs, because each
            // one clears it first.
            set
            {
                m_strError = value;
            }
        }

        /// <summary>
        /// This is to get access of the identity for configure the domain
        /// </summary>
        /// <param name="strIdentity"></param>
        /// <param name="strDomainId"></param>
        /// <returns></returns>

        public IdentityConfigurations GetConfiguredAccessRights(string strIdentity, string strDomainId)
        {
            // Starts from the IdentityConfigurations defaults, and only settings found in the
            // reply overwrite them; any failure replaces the whole object with null, so callers
            // get either a filled result or null, never a partly filled one.
            IdentityConfigurations config = new IdentityConfigurations();
            // Cleared here so that a message left by an earlier call cannot be mistaken for a
            // failure of this one.
            m_strError = "";                                    

            try
            {
                // Each setting falls back to an empty string when it is not in web config, and all
                // five are read again on every call instead of being stored in the instance.
                string strServiceUrl = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");

                string strProxyUser = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_user_name", "");

                string strProxyPassword = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_password", "");

                string strProxyUrl = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");

                string strBypassProxyList = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host_bypass_list", "");
                // A new communications object is made for each request and given the URL and proxy
                // values before anything is sent; the other three request methods repeat exactly
                // this setup.
                KCommunicationsLayer objKQuatefenAuthWebServiceHelper = new KCommunicationsLayer();
                objKQuatefenAuthWebServiceHelper.GWPWebServiceURL = strServiceUrl;
                objKQuatefenAuthWebServiceHelper.ProxyUsername = strProxyUser;
                objKQuatefenAuthWebServiceHelper.ProxyPassword = strProxyPassword;
                objKQuatefenAuthWebServiceHelper.ProxyUrl = strProxyUrl;
                objKQuatefenAuthWebServiceHelper.ProxyBypassList = strBypassProxyList;
                // Two layers: the inner <gwp> document carries the identity, a fixed site value
                // and the domain in CDATA sections and is encrypted with the IOSEXCHANGE constant,
                // and only that ciphertext goes inside the outer <parameters> element the service
                // receives.
                string strDocInput = "<parameters>" + SymmIOS.Encrypt("<gwp>" +
                 "<parameters>" +
                 "<identity><![CDATA[" + strIdentity + "]]></identity>" +
                 "<site><![CDATA[HOME SERVER]]></site><domain><![CDATA[" + strDomainId + "]]></domain>" +
                 "</parameters>" +
                 "</gwp>", Constants.IOSEXCHANGE) + "</parameters>";
                // m_bResult tells whether the call succeeded; on success m_strResultData holds the
                // reply, and on failure m_strMessage is copied into Error below.
                KCommEventArgs objKAuthConditionalUPNingEventArgs = objKQuatefenAuthWebServiceHelper.fnExecuteCommand_Sync_GWP("SECURE_COLLAB", "SECURE_COLLAB_GET_CONFIG_FOR_IDENTITY_AND_ENTITY_DOMAIN", strDocInput, false, 0);
                if (objKAuthConditionalUPNingEventArgs.m_bResult)
                {
                    // The reply is unwrapped in the reverse order of the request: Base64 text to
                    // bytes, bytes to a UTF-8 string, then SymmIOS decryption into XML rooted at
                    // sc_configurations.
                    var base64EncodedBytes = System.Convert.FromBase64String(objKAuthConditionalUPNingEventArgs.m_strResultData);
                    String decoded = Encoding.UTF8.GetString(base64EncodedBytes);
                    string decrypted_doc_service_data00 = "";
                    SymmIOS.Decrypt(decoded, Constants.IOSEXCHANGE, out decrypted_doc_service_data00);
                    XmlDocument approvalDoc = new XmlDocument();
                    approvalDoc.LoadXml(decrypted_doc_service_data00);
                    // Two independent sections are read: lm supplies the collaboration and group
                    // flags, lmcsc the version, retention and list settings; a missing node only
                    // skips its own part, so a reply with neither returns the default
                    // configuration.
                    XmlNode configDoc = approvalDoc.SelectSingleNode("/sc_configurations/lm");
                    if (configDoc != null)
                    {
                        string strConfig = configDoc.InnerText;
                        string decrypt_configData = "";
                        // The lm text is encrypted again inside the document, so it is decrypted
                        // first and then Base64-decoded into JSON text.
                        SymmIOS.Decrypt(strConfig, Constants.IOSEXCHANGE, out decrypt_configData);
                        byte[] decode_configData = System.Convert.FromBase64String(decrypt_configData);
                        string base64Decoded_configData = System.Text.Encoding.UTF8.GetString(decode_configData);
                        JObject mcjsonObj = JObject.Parse(base64Decoded_configData);

                        if (mcjsonObj != null)
                        {
                            // Only the first entry of products is examined, and its features array
                            // is scanned for the entry whose code is L11.
                            if (mcjsonObj["products"] != null)
                            {
                                JToken productArray = mcjsonObj["products"];
                                if (productArray is JArray)
                                {
                                    if (productArray[0] != null)
                                    {
                                        JToken entryPointConstStateUPNToken = productArray[0]["features"];
                                        if (entryPointConstStateUPNToken != null)
                                        {
                                            if (entryPointConstStateUPNToken is JArray)
                                            {
                                                foreach (JToken gwpFeature in entryPointConstStateUPNToken)
                                                {
                                                    if (gwpFeature["code"] != null)
                                                    {
                                                        string strEPcode = gwpFeature["code"].ToString();
                                                        // The loop breaks at the first L11 entry, so a
                                                        // second L11 entry later in the array is never read.
                                                        if (strEPcode.Equals("L11"))
                                                        {
                                                            bool bCollaborationAllowed = false;
                                                            bool bCollaborationAllowedForIdentity = false;
                                                            // Each flag is copied only when present, so an L11
                                                            // entry without bEnabledForTheGroup leaves
                                                            // bCollaborationAllowedForIdentity false;
                                                            // ToObject<bool> throws on a token it cannot
                                                            // convert, which ends in the null result from the
                                                            // catch block.
                                                            if (gwpFeature["bEnabledForTheGroup"] != null)
                                                            {
                                                                bCollaborationAllowedForIdentity = gwpFeature["bEnabledForTheGroup"].ToObject<bool>();
                                                                config.bCollaborationAllowedForIdentity = bCollaborationAllowedForIdentity;
                                                            }
                                                            if (gwpFeature["bEnabledForCorporate"] != null)
                                                            {
                                                                bCollaborationAllowed = gwpFeature["bEnabledForCorporate"].ToObject<bool>();
                                                                config.bCollaborationAllowed = bCollaborationAllowed;
                                                            }
                                                            break;
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Read from the same top-level object as products, whether or not an
                            // L11 feature was found; its value is Base64-encoded JSON.
                            string configgdata = mcjsonObj["feature_extended_conf_data"].ToString();
                            // An empty value skips the group permissions, leaving
                            // bAllowGroupCreate and bAllowGroupDelete false.
                            if (!String.IsNullOrEmpty(configgdata))
                            {
                                byte[] decode_configdata = System.Convert.FromBase64String(configgdata);
                                string base64Decoded_configdata = System.Text.Encoding.UTF8.GetString(decode_configdata);
                                JObject scjsonObj = JObject.Parse(base64Decoded_configdata);

                                if (scjsonObj != null)
                                {
                                    // Inside the L11 object, L11F6 feeds bAllowGroupCreate and
                                    // L11F7 feeds bAllowGroupDelete as plain booleans; either may
                                    // be missing without affecting the other.
                                    if (scjsonObj["L11"] != null)
                                    {
                                        if (scjsonObj["L11"]["L11F6"] != null)
                                        {
                                            config.bAllowGroupCreate = scjsonObj["L11"]["L11F6"].ToObject<bool>();
                                        }
                                        if (scjsonObj["L11"]["L11F7"] != null)
                                        {
                                            config.bAllowGroupDelete = scjsonObj["L11"]["L11F7"].ToObject<bool>();
                                        }

                                    }
                                }
                            }
                        }
                    }
                    // Read even when the lm node was missing or had no L11 feature, since the two
                    // sections do not depend on each other.
                    XmlNode configDocSc = approvalDoc.SelectSingleNode("/sc_configurations/lmcsc");
                    if (configDocSc != null)
                    {
                        string configSc = configDocSc.InnerText;
                        string decrypt_configDataSc = "";
                        // Same decrypt-then-Base64 order as the lm section.
                        SymmIOS.Decrypt(configSc, Constants.IOSEXCHANGE, out decrypt_configDataSc);
                        byte[] decode_configDataSc = System.Convert.FromBase64String(decrypt_configDataSc);
                        string base64Decoded_configDataSc = System.Text.Encoding.UTF8.GetString(decode_configDataSc);
                        // An empty payload skips the whole section, so nVersionCount stays 10,
                        // nRetainForYears stays 0 and both strings stay empty.
                        if (!String.IsNullOrEmpty(base64Decoded_configDataSc))
                        {
                            JObject scjsonObj = JObject.Parse(base64Decoded_configDataSc);

                            if (scjsonObj != null)
                            {
                                if (scjsonObj["L11"] != null)
                                {
                                    // Unlike the lm booleans, each L11 value here is itself Base64
                                    // text decoded before use; for example a value holding the
                                    // Base64 form of "5" decodes to "5" and Convert.ToInt32 makes
                                    // nVersionCount 5, while non-numeric text throws
                                    // FormatException and the whole result becomes null.
                                    if (scjsonObj["L11"]["L11F1"] != null)
                                    {
                                        string configdata = scjsonObj["L11"]["L11F1"].ToString();
                                        byte[] decode_data = System.Convert.FromBase64String(configdata);
                                        string base64decode_data = System.Text.Encoding.UTF8.GetString(decode_data);
                                        config.nVersionCount = Convert.ToInt32(base64decode_data);
                                    }
                                    // Same decoding path as L11F1, into nRetainForYears, which
                                    // stays 0 when the key is absent.
                                    if (scjsonObj["L11"]["L11F2"] != null)
                                    {
                                        string configdata = scjsonObj["L11"]["L11F2"].ToString();
                                        byte[] decode_data = System.Convert.FromBase64String(configdata);
                                        string base64decode_data = System.Text.Encoding.UTF8.GetString(decode_data);
                                        config.nRetainForYears = Convert.ToInt32(base64decode_data);
                                    }
                                    // L11F3 and L11F4 are kept as decoded text, with no splitting
                                    // or checking here, in strWhiteList and stAllowedFileFormats.
                                    if (scjsonObj["L11"]["L11F3"] != null)
                                    {
                                        string configdata = scjsonObj["L11"]["L11F3"].ToString();
                                        byte[] decode_data = System.Convert.FromBase64String(configdata);
                                        string base64decode_data = System.Text.Encoding.UTF8.GetString(decode_data);
                                        config.strWhiteList = base64decode_data;
                                    }
                                    if (scjsonObj["L11"]["L11F4"] != null)
                                    {
                                        string decodestring = scjsonObj["L11"]["L11F4"].ToString();
                                        byte[] decode_data = System.Convert.FromBase64String(decodestring);
                                        string base64decode_data = System.Text.Encoding.UTF8.GetString(decode_data);
                                        config.stAllowedFileFormats = base64decode_data;
                                    }

                                }
                            }
                        }
                    }
                }
                else
                {
                    // A failed service call returns null rather than the defaults, with the
                    // service message in Error, so callers must test for null before reading any
                    // field.
                    config = null;
                    m_strError = objKAuthConditionalUPNingEventArgs.m_strMessage;
                }
            }
            catch (Exception exc)
            {
                // Any exception on the way, such as malformed Base64, XML or JSON, discards
                // whatever had already been filled in and leaves the exception message in Error.
                config = null;
                m_strError = exc.Message;
            }

            return config;
        }

        /// <summary>
        /// This is to add the group into the cloud
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>

        internal bool AddGroupToCloud(GroupDoc group)
        {
            // Stays true unless the service reports failure or an exception is caught; the reply
            // data is never read on success.
            bool bResult = true;                   //variable to keep track of status

            m_strError = "";

            try
            {
                string strServiceUrl = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");

                string strProxyUser = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_user_name", "");

                string strProxyPassword = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_password", "");

                string strProxyUrl = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");

                string strBypassProxyList = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host_bypass_list", "");
                KCommunicationsLayer objKQuatefenAuthWebServiceHelper = new KCommunicationsLayer();
                objKQuatefenAuthWebServiceHelper.GWPWebServiceURL = strServiceUrl;
                objKQuatefenAuthWebServiceHelper.ProxyUsername = strProxyUser;
                objKQuatefenAuthWebServiceHelper.ProxyPassword = strProxyPassword;
                objKQuatefenAuthWebServiceHelper.ProxyUrl = strProxyUrl;
                objKQuatefenAuthWebServiceHelper.ProxyBypassList = strBypassProxyList;
                // Member identities are joined with commas: members a and b give "a,b," and
                // TrimEnd turns that into "a,b"; an empty MemberRights array sends an empty list.
                string strIdList = "";
                for (int nIndex = 0; nIndex < group.MemberRights.Length; nIndex++)
                {
                    strIdList = strIdList + group.MemberRights[nIndex].Identity + ",";
                }
                strIdList = strIdList.TrimEnd(',');
                // The group's whole membership goes into the add list and the remove list is sent
                // empty, through the same command that the first EditGroupCloud overload uses.
                string strDocInput = "<gwp><parameters><group_name><![CDATA[" + group.Name + "]]></group_name><owner_identity><![CDATA[" + group.Owner + "]]></owner_identity><shared_with_identities_to_add><![CDATA[" + strIdList + "]]></shared_with_identities_to_add><shared_with_identities_to_remove><![CDATA[]]></shared_with_identities_to_remove></parameters></gwp>";
                // Encrypted and then wrapped in the outer element, the same layering as the
                // configuration request.
                strDocInput = SymmIOS.Encrypt(strDocInput, Constants.IOSEXCHANGE);
                strDocInput = "<parameters>" + strDocInput + "</parameters>";

                KCommEventArgs objKAuthConditionalUPNingEventArgs = objKQuatefenAuthWebServiceHelper.fnExecuteCommand_Sync_GWP("SECURE_COLLAB", "SECURE_COLLAB_GROUP_ACTION", strDocInput, false, 0);

                // Nothing is needed on success: bResult is already true and Error already empty.
                if (objKAuthConditionalUPNingEventArgs.m_bResult)
                {
                }
                else
                {
                    bResult = false;
                    m_strError = objKAuthConditionalUPNingEventArgs.m_strMessage;
                }
            }
            catch (Exception exc)
            {
                // Any exception, including one from a null group or a null MemberRights array, is
                // reported as false with its message in Error.
                m_strError = exc.Message;
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// This is to edit and update the group list to cloud
        /// </summary>
        /// <param name="group"></param>
        /// <param name="strAddIdentityList"></param>
        /// <param name="strDeleteIdentityList"></param>
        /// <returns></returns>

        internal bool EditGroupCloud(GroupDoc group, string strAddIdentityList = "", string strDeleteIdentityList = "")
        {
            // Unlike AddGroupToCloud, both identity lists are inserted exactly as given, with no
            // joining or trimming here; either may be empty, and both default to empty when
            // omitted.
            bool bResult = true;                   //variable to keep track of status

            m_strError = "";

            try
            {
                string strServiceUrl = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");

                string strProxyUser = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_user_name", "");

                string strProxyPassword = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_password", "");

                string strProxyUrl = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");

                string strBypassProxyList = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host_bypass_list", "");
                KCommunicationsLayer objKQuatefenAuthWebServiceHelper = new KCommunicationsLayer();
                objKQuatefenAuthWebServiceHelper.GWPWebServiceURL = strServiceUrl;
                objKQuatefenAuthWebServiceHelper.ProxyUsername = strProxyUser;
                objKQuatefenAuthWebServiceHelper.ProxyPassword = strProxyPassword;
                objKQuatefenAuthWebServiceHelper.ProxyUrl = strProxyUrl;
                objKQuatefenAuthWebServiceHelper.ProxyBypassList = strBypassProxyList;

                // Name and owner are sent as in AddGroupToCloud; only the contents of the two
                // lists differ between the two methods.
                string strDocInput = "<gwp><parameters><group_name><![CDATA[" + group.Name + "]]></group_name><owner_identity><![CDATA[" + group.Owner + "]]></owner_identity><shared_with_identities_to_add><![CDATA[" + strAddIdentityList + "]]></shared_with_identities_to_add><shared_with_identities_to_remove><![CDATA[" + strDeleteIdentityList + "]]></shared_with_identities_to_remove></parameters></gwp>";
                strDocInput = SymmIOS.Encrypt(strDocInput, Constants.IOSEXCHANGE);
                strDocInput = "<parameters>" + strDocInput + "</parameters>";

                // The same SECURE_COLLAB_GROUP_ACTION command as AddGroupToCloud, so the service
                // tells the two apart only by the lists it receives.
                KCommEventArgs objKAuthConditionalUPNingEventArgs = objKQuatefenAuthWebServiceHelper.fnExecuteCommand_Sync_GWP("SECURE_COLLAB", "SECURE_COLLAB_GROUP_ACTION", strDocInput, false, 0);

                if (objKAuthConditionalUPNingEventArgs.m_bResult)
                {
                }
                else
                {
                    bResult = false;
                    m_strError = objKAuthConditionalUPNingEventArgs.m_strMessage;
                }
            }
            catch (Exception exc)
            {
                // Failure handling matches the other request methods: false, with the exception
                // message in Error.
                bResult = false;
                m_strError = exc.Message;
            }

            return bResult;
        }

        /// <summary>
        /// This is used to EditGroupCloud
        /// </summary>
        /// <param name="strDetails"></param>
        /// <returns></returns>
        public bool EditGroupCloud(string strDetails)
        {
            // This overload sends one details string in place of name, owner and lists, to the
            // separate SECURE_COLLAB_GROUP_ACTION_V2 command; the string's content is not
            // inspected or checked here.
            bool bResult = true;//variable to keep track of status
            m_strError = "";
            try
            {
                string strServiceUrl = ConfigReader.ConfigReader.fnReadWebConfigData("service_url", "");

                string strProxyUser = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_user_name", "");

                string strProxyPassword = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_password", "");

                string strProxyUrl = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");

                string strBypassProxyList = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host_bypass_list", "");
                KCommunicationsLayer objKQuatefenAuthWebServiceHelper = new KCommunicationsLayer();
                objKQuatefenAuthWebServiceHelper.GWPWebServiceURL = strServiceUrl;
                objKQuatefenAuthWebServiceHelper.ProxyUsername = strProxyUser;
                objKQuatefenAuthWebServiceHelper.ProxyPassword = strProxyPassword;
                objKQuatefenAuthWebServiceHelper.ProxyUrl = strProxyUrl;
                objKQuatefenAuthWebServiceHelper.ProxyBypassList = strBypassProxyList;

                // The details string goes into a CDATA section, then gets the same
                // encrypt-and-wrap steps as the other requests.
                string strDocInput = "<gwp><parameters><details><![CDATA[" + strDetails + "]]></details></parameters></gwp>";
                strDocInput = SymmIOS.Encrypt(strDocInput, Constants.IOSEXCHANGE);
                strDocInput = "<parameters>" + strDocInput + "</parameters>";

                KCommEventArgs objKAuthConditionalUPNingEventArgs = objKQuatefenAuthWebServiceHelper.fnExecuteCommand_Sync_GWP("SECURE_COLLAB", "SECURE_COLLAB_GROUP_ACTION_V2", strDocInput, false, 0);

                // Only m_bResult is checked; on success the reply data is ignored and true is
                // returned.
                if (objKAuthConditionalUPNingEventArgs.m_bResult)
                {
                }
                else
                {
                    bResult = false;
                    m_strError = objKAuthConditionalUPNingEventArgs.m_strMessage;
                }
            }
            catch (Exception exc)
            {
                bResult = false;
                m_strError = exc.Message;
            }
            return bResult;
        }





    }


    /// <summary>
    /// public class for identityconfiguration
    /// </summary>
    public class IdentityConfigurations
    {
        /// <summary>
        /// bcollaborationallowed
        /// </summary>
        public bool bCollaborationAllowed = false;

        /// <summary>
        /// bcollaborationallowedforidentity
        /// </summary>
        public bool bCollaborationAllowedForIdentity = false;

        /// <summary>

        /// This is for variable nversioncount
        /// </summary>
        public int nVersionCount = 10;

        /// <summary>
        /// This is for variable nretainforyears

        /// </summary>
        public int nRetainForYears = 0;

        /// <summary>
        /// This is for variable ballowmultiplecheckout
        /// </summary>
        public bool bAllowMultipleCheckout = true;

        /// <summary>
        /// This is for variable strwhitelist
        /// </summary>
        public string strWhiteList = "";

        /// <summary>
        /// This is for variable sallowedfileformats
        /// </summary>
        public string stAllowedFileFormats = "";

        /// <summary>
        /// This is for varibale ballowgroupcreate
        /// </summary>
        public bool bAllowGroupCreate = false;

        /// <summary>
        /// This is for varibale ballowgroupdelete

        /// </summary>
        public bool bAllowGroupDelete = false;

        /// <summary>
        /// This is for varibale ballowfiledownload
        /// </summary>
        public bool bAllowFileDownload = true;

        /// <summary>
        /// This is for variable baddfiles
        /// </summary>
        public bool bAddFiles = false;

        /// <summary>
        /// This is for variable bdeletefiles
        /// </summary>
        public bool bDeleteFiles = false;

        /// <summary>
        /// This is for var baccesstohistoryfiles
        /// </summary>
        public bool bAccessToHistoryFiles = false;

        /// <summary>
        /// This is for var ballowauditview
        /// </summary>
        public bool bAllowAuditView = false;
    }
}
