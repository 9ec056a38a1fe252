/*
 * Keeps one user's account settings in memory and persists them as an XML string with an email
 * root. fnGetData writes the stored fields, encrypting the password with fixed KSecure constants.
 * fnSetData reads the same tags back, decrypts the password and hands the embedded config element
 * to fnSetConfig, which turns its entries into boolean flags. The key and old keys are decrypted
 * on read with UserPass, which is itself held encrypted under Symm.fnGetDynamicPassword and is not
 * written to the XML. The file also defines DRMClassification, with its own XML round trip, and
 * the plain awsSettings holder.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using KSecure;
using System.Globalization;
using System.Net.NetworkInformation;
using KHelperFunctions;
using PMManager;

namespace DaldeRen
{
	public class QuatefenSettings
	{
        private string m_strEmailID = null;
        private string m_strUsername = null;
        private string m_strPassword = null;
		
		/// <summary>
		/// Stored exactly as received from the key tag or the Keys setter, and decrypted only when
		/// the Keys getter is read.
		/// </summary>
		private string m_strPrivatePublicKey = null;
        private string m_strValidFrom = null;
        private string m_strValidTo = null;
        private string m_strMode = null;
        private string m_strStatus = null;
        private string m_strCreatedOn = null;
        /// <summary>
        /// Holds UserPass only in encrypted form. fnGetData does not output it, so the value lasts
        /// only as long as this object.
        /// </summary>
        private string m_strRawPass = null;
        private string m_strConfigXML = null;
        /// <summary>
        /// Previous keys in their stored form, one entry per old_key tag, in the order they were
        /// added or read. fnGetOldKeyAt decrypts them on demand.
        /// </summary>
        private ArrayList m_arrOldKeys = null;
        private string m_strPublicKey = null;
        private bool m_bEnabled = true;
        private bool m_bShowSecureConfirmDialog = true;
        /// <summary>
        /// New instances end up false here, because the constructor assigns false after this
        /// initializer runs. fnSetConfig later sets it from the config.
        /// </summary>
        private bool m_bSaveAuthenticationForSession = true;
        private bool m_bAddQuatefenText = true;
        private bool m_bInviteChecked = true;
        private bool m_bAuthenticated = false;
        private bool m_bAuthenticatedForCurrentList = false;
        //Reseller
        private int m_iResellerId = 1;
        private string m_strResellerImage = "";

        private bool m_bAllowNotifications = false;
        private string m_strAccountName = "";
        /// <summary>
        /// Starts at -1. It is not written by fnGetData or read by fnSetData, so it holds only what
        /// a caller assigns in memory.
        /// </summary>
        private int m_nReasonForNotRegistered = -1;
        private int m_nTimeoutInMins = 10;
        /// <summary>
        /// Not part of the persisted XML.
        /// </summary>
        public string authUsername = "";
        /// <summary>
        /// Like authUsername, not written by fnGetData, so it survives only in memory.
        /// </summary>
        private DateTime m_lastLoginTime;
        /// <summary>
        /// autoUpdate, gssSyncEnabled, total_space, region, bucket, awslid, awsp and auth_mode are
        /// persisted by fnGetData and fnSetData under tags of the same or nearly the same names.
        /// </summary>
        public bool autoUpdate { get; set; }
        public bool gssSyncEnabled { get; set; }
        public long total_space { get; set; }
        /// <summary>
        /// Round-tripped as an integer through the key_type tag; this file gives its values no
        /// meaning.
        /// </summary>
        private int m_nKeyType = 0;
        public string region { get; set; }
        public string bucket { get; set; }
        public string awslid { get; set; }
        public string awsp { get; set; }
        public int auth_mode { get; set; }
        /// <summary>
        /// Starts as the construction time in UTC. fnSetData replaces it only when last_refresh
        /// parses, and fnGetData writes it at minute precision.
        /// </summary>
        public DateTime id_refreshed_on = DateTime.UtcNow;
        /// <summary>
        /// The constructor overwrites this with 720, which is the value a new instance actually
        /// starts with.
        /// </summary>
        public int cache_valid_for = 0;
        /// <summary>
        /// The program list and the DRM fields below are neither written by fnGetData nor read by
        /// fnSetData.
        /// </summary>
        public List<CorpProgram> lstCorporatePrograms = new List<CorpProgram>();
        public bool bDRMEnabled = false;
        public eDRMMode enDRMMode = eDRMMode.NONE;
        public string strClassificationAttribute = "";
        public string strScreenWaterMarkSettings = "";
        public string strProgramLabel = "";
        /// <summary>
        /// Gives every string field an empty string instead of null and creates the old-key list,
        /// which fnGetData and fnSetData index into without their own null checks. auth_mode starts
        /// at -1 and cache_valid_for at 720, replacing their initializer values.
        /// </summary>
        public QuatefenSettings()
		{
			m_strEmailID = "";
			m_strUsername = "";
			m_strPassword = "";			
			m_strPrivatePublicKey = "";
			m_strValidFrom = "";
			m_strValidTo = "";
			m_strMode = "";
			m_strStatus = "";
			m_strCreatedOn = "";
			m_arrOldKeys = new ArrayList();
            m_strPublicKey = "";
            m_strConfigXML = "";
            m_bAddQuatefenText = true;
            m_bAuthenticated = false;
            m_bShowSecureConfirmDialog = true;
            m_bAuthenticatedForCurrentList = false;
            m_bSaveAuthenticationForSession = false;
            m_bEnabled = true;
            m_iResellerId = 1;
            m_strResellerImage = "";
            m_bAllowNotifications = false;
            m_strAccountName = "";
            autoUpdate = true;
            gssSyncEnabled = true;
            auth_mode =-1;
            cache_valid_for = 720;
        }
				
		public string EmailId
		{
			get
			{
				return m_strEmailID;
			}
			set
			{
				m_strEmailID = value;
			}
		}

		public string Username
		{
			get
			{
				return m_strUsername;
			}
			set
			{
				m_strUsername = value;
			}
		}

		public string Password
		{
			get
			{
				return m_strPassword;
			}
			set
			{
				m_strPassword = value;
			}

		}

		/// <summary>
		/// The getter returns the stored key decrypted with the current UserPass, or an empty
		/// string when no UserPass is set. The bool from Symm.Decrypt is not checked, so the result
		/// is whatever Decrypt placed in its out parameter. The setter stores the value unchanged,
		/// so it must be given the encrypted form that the getter decrypts.
		/// </summary>
		public string Keys
		{
			get
			{
                string strPrivatePublicKeys = "";// we need to decrypt the Keys for use
                string strPassword = UserPass;
                if (!String.IsNullOrEmpty(strPassword))
                {
                    bool bDecrypted = Symm.Decrypt(m_strPrivatePublicKey, strPassword, out strPrivatePublicKeys);
                }
                return strPrivatePublicKeys;
            }
			set
			{
                m_strPrivatePublicKey = value;
			}
		}

		public string ValidFrom
		{
			get
			{
				return m_strValidFrom;
			}
			set
			{
                m_strValidFrom = value;
			}
		}

		public string ValidTo
		{
			get
			{
				return m_strValidTo;
			}
			set
			{
                m_strValidTo = value;
			}
		}

		public string Mode
		{
			get
			{
				return m_strMode;
			}
			set
			{
                m_strMode = value;
			}
		}

		public string Status
		{
			get
			{
				return m_strStatus;
			}
			set
			{
                m_strStatus = value;
			}
		}

		
		public string CreatedOn
		{
			get
			{
				return m_strCreatedOn;
			}
			set
			{
                m_strCreatedOn = value;
			}
		}
		
		/// <summary>
		/// Stores the key as given and recreates the list if it is null. fnGetOldKeyAt later
		/// decrypts the entry with UserPass, so callers pass the encrypted form. Duplicate keys are
		/// kept.
		/// </summary>
		public void fnAddOldKey(string strKey)
		{
			if(m_arrOldKeys == null)
			{
				m_arrOldKeys = new ArrayList();
			}

			m_arrOldKeys.Add(strKey);
		}

        /// <summary>
        /// Enabled, ShowSecureConfirmDialog, SaveAuthenticationForSession, AddQuatefenText and
        /// InviteChecked are filled by fnSetConfig from the config XML. Setting them here does not
        /// change ConfigXML, so fnGetData saves the values last held in the config text, not these
        /// properties.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return m_bEnabled;
            }
            set
            {
                m_bEnabled = value;
            }
        }

        public bool ShowSecureConfirmDialog
        {
            get
            {
                return m_bShowSecureConfirmDialog;
            }
            set
            {
                m_bShowSecureConfirmDialog = value;
            }
        }

        public bool SaveAuthenticationForSession
        {
            get
            {
                return m_bSaveAuthenticationForSession;
            }
            set
            {
                m_bSaveAuthenticationForSession = value;
            }
        }

        public bool AddQuatefenText
        {
            get
            {
                return m_bAddQuatefenText;
            }
            set
            {
                m_bAddQuatefenText = value;
            }
        }

        /// <summary>
        /// The setter only stores the text; unlike fnSetConfig it does not re-read the flags, so
        /// call fnSetConfig when the flags must follow the new config.
        /// </summary>
        public string ConfigXML
        {
            get
            {
                return m_strConfigXML;
            }
            set
            {
                m_strConfigXML = value;                
            }
        }

        public bool InviteChecked
        {
            get
            {
                return m_bInviteChecked;
            }
            set
            {
                m_bInviteChecked = value;
            }
        }

        /// <summary>
        /// The getter decrypts the stored value with the key from Symm.fnGetDynamicPassword and
        /// returns an empty string when nothing is stored. The setter encrypts with that same key,
        /// so a value reads back only while both calls see the same dynamic password.
        /// </summary>
        public string UserPass
        {
            get
            {
                string strRawPass = "";
                if(!String.IsNullOrEmpty(m_strRawPass))
                {
                    string strKey = Symm.fnGetDynamicPassword();
                    bool bDecrypted = Symm.Decrypt(m_strRawPass, strKey, out strRawPass);
                }
                return strRawPass;
            }
            set
            {
                // An empty string leaves the previously stored password in place rather than
                // clearing it, and a null value throws at value.Length.
                if (value.Length > 0)
                {
                    string strKey = Symm.fnGetDynamicPassword();
                    m_strRawPass = Symm.Encrypt(value, strKey);
                    value = m_strRawPass;
                }
            }
        }


        /// <summary>
        /// Authenticated and AuthenticatedForCurrentList are session-only state. Neither is written
        /// by fnGetData, so an object loaded through fnSetData starts unauthenticated.
        /// </summary>
        public bool Authenticated
        {
            get
            {
                return m_bAuthenticated;
            }
            set
            {
                m_bAuthenticated = value;
            }
        }

        /// <summary>
        /// Returns an empty string for an index outside 0 to count minus one. When UserPass is set,
        /// the stored entry is decrypted with it; without one, the stored form is returned as is.
        /// Example: with three old keys, index 3 returns an empty string and index 0 returns the
        /// first key decrypted.
        /// </summary>
        public string fnGetOldKeyAt(int iIndex)
        {
            string strRes = "";
            if (m_arrOldKeys != null)
            {
                if (iIndex < m_arrOldKeys.Count && iIndex >= 0)
                {
                    strRes = (string)m_arrOldKeys[iIndex];
                    string strPlainKey = "";
                    string strPlainPass = "";
                    strPlainPass = this.UserPass;
                    if (strPlainPass.Length > 0)
                    {
                        bool bRes = Symm.Decrypt(strRes, strPlainPass, out strPlainKey);
                        strRes = strPlainKey;
                    }
                }
            }
            return strRes;
            
        }

        /// <summary>
        /// Zero when the list is null, otherwise the number of stored old keys, which gives the
        /// upper bound for fnGetOldKeyAt.
        /// </summary>
        public int fnGetOldKeyCount()
        {
            int iRes = 0;
            if(m_arrOldKeys != null)
            {
                iRes = m_arrOldKeys.Count;
            }

            return iRes;
        }

        public string PublicKey
        {
            get
            {
                return m_strPublicKey;
            }
            set
            {
                m_strPublicKey = value;
            }
        }

        public bool AuthenticatedForCurrentList
        {
            get
            {
                return m_bAuthenticatedForCurrentList; 
            }
            set
            {
                m_bAuthenticatedForCurrentList = value;
            }
        }


       //Reseller
        public int ResellerId
        {
            get
            {
                return this.m_iResellerId;
            }
            set
            {
                this.m_iResellerId = value;
            }
        }

        public string ResellerImage
        {
            get
            {
                return this.m_strResellerImage;
            }
            set
            {
                this.m_strResellerImage = value;
            }
        }
        public bool AllowNotifications
        {
            get
            {
                return this.m_bAllowNotifications;
            }
            set
            {
                this.m_bAllowNotifications = value;
            }
        }
        public string AccountName
        {
            get
            {
                return this.m_strAccountName;
            }
            set
            {
                this.m_strAccountName = value;
            }
        }
        
        public int ReasonForNotRegistered
        {
            get
            {
                return m_nReasonForNotRegistered;
            }
            set
            {
                m_nReasonForNotRegistered = value;
            }
        }

        public int TimeoutInMins
        {
            get
            {
                return m_nTimeoutInMins;
            }
            set
            {
                m_nTimeoutInMins = value;
            }
        }

        public DateTime LastLoginTime
        {
            get { return m_lastLoginTime; }
            set { m_lastLoginTime = value; }
        }

        public int KeyType
        {
            get { return m_nKeyType; }
            set { m_nKeyType = value; }
        }
        #region QuatefenXML

        /// <summary>
        /// Writes one email element whose children match the tags that fnSetData reads, so a tag
        /// renamed here must be renamed there too. Values are concatenated as they are, and config
        /// is inserted as raw markup that fnSetData reads back through InnerXml and passes to
        /// fnSetConfig. The password is the only value transformed on the way out.
        /// </summary>
        public string fnGetData()
        {
            string strXMLData = "";

            // encrypt the password again before saving.
            
                string strEncPass = KSecure.Symm.Encrypt(m_strPassword, KSecure.Constants.PASS, KSecure.Constants.SALT, KSecure.Constants.ALGO, 2, KSecure.Constants.OTHER, 256);

            strXMLData = strXMLData + "<email><id>" + m_strEmailID + "</id><username>" + m_strUsername + "</username><password>" + strEncPass + "</password>";
            // The key goes out in its stored form, the one the Keys getter decrypts, not as plain
            // text.
            strXMLData = strXMLData + "<key>" + m_strPrivatePublicKey + "</key><publickey>" + m_strPublicKey + "</publickey><validfrom>" + m_strValidFrom + "</validfrom><validto>" + m_strValidTo + "</validto>";
            // reseller_id and timeout are written with ToString as plain digits, which fnSetData
            // parses back with Convert.ToInt32.
            strXMLData = strXMLData + "<mode>" + m_strMode + "</mode><status>" + m_strStatus + "</status><keydate>" + m_strCreatedOn + "</keydate><config>" + m_strConfigXML + "</config><reseller_id>" + m_iResellerId.ToString() + "</reseller_id>";
            strXMLData = strXMLData + "<reseller_image_name>" + m_strResellerImage + "</reseller_image_name>";
            // Booleans are written as lowercase true or false, and fnSetData compares them
            // ignoring case.
            string strAddonsAllowNotifications = m_bAllowNotifications ? "true" : "false";
            strXMLData = strXMLData + "<addons_allow_notifications>" + strAddonsAllowNotifications + "</addons_allow_notifications>";
            strXMLData = strXMLData + "<account_name>" + m_strAccountName + "</account_name>";
            strXMLData = strXMLData + "<timeout>" + m_nTimeoutInMins.ToString() + "</timeout>";
            string strKeyType = m_nKeyType.ToString();
            strXMLData = strXMLData + "<key_type>" + strKeyType + "</key_type>";
            strXMLData = strXMLData + "<total_space>" + this.total_space.ToString() + "</total_space>";
            strXMLData = strXMLData + "<region>" + region + "</region>";
            strXMLData = strXMLData + "<bucket>" + bucket + "</bucket>";
            strXMLData = strXMLData + "<awslid>" + awslid + "</awslid>";
            strXMLData = strXMLData + "<awsp>" + awsp + "</awsp>";
            string strAutoUpdate = autoUpdate ? "true" : "false";
            strXMLData = strXMLData + "<auto_update>" + strAutoUpdate + "</auto_update>";
            string strGssSyncEnabled = gssSyncEnabled ? "true" : "false";
            strXMLData = strXMLData + "<gss_sync_enabled>" + strGssSyncEnabled + "</gss_sync_enabled>";
            string strAuthMode = auth_mode.ToString();
            strXMLData = strXMLData + "<auth_mode>" + strAuthMode + "</auth_mode>";
            string strCachedIDValidFor = cache_valid_for.ToString();
            strXMLData = strXMLData + "<cache_valid_for>" + strCachedIDValidFor + "</cache_valid_for>";
            // With the constructor's UtcNow default this check passes unless a caller assigned
            // MinValue. The format keeps only day, month, year, hour and minute, so seconds are
            // dropped: a time of 14:07:59 comes back as 14:07.
            if (this.id_refreshed_on != System.DateTime.MinValue)
            {
                strXMLData = strXMLData + "<last_refresh>" + this.id_refreshed_on.ToString("dd-MM-yyyy HH:mm") + "</last_refresh>";
            }

            // Each old key becomes its own old_key element in list order, in the stored form kept
            // by fnAddOldKey.
            for (int iCounter = 0; iCounter < m_arrOldKeys.Count; iCounter++)
            {
                string strOldKey = (string)m_arrOldKeys[iCounter];
                strXMLData = strXMLData + "<old_key>" + strOldKey + "</old_key>";
            }
            strXMLData = strXMLData + "</email>";

            return strXMLData;
        }
		
		/// <summary>
		/// Reads the children of the root element, whatever the root is named, and updates only the
		/// fields whose tags appear, so absent tags keep their current values. Returns false and
		/// logs when loading fails or any step throws, and fields assigned before the throw keep
		/// their new values.
		/// </summary>
		public bool fnSetData(string strDataXML)
		{
			bool bRes = true;
			XmlDocument objXmlDocument = null;
			try
			{
				// load the xml and fill the details
				objXmlDocument = new XmlDocument();
				objXmlDocument.LoadXml(strDataXML);

				XmlNodeList xmlNodeList = objXmlDocument.DocumentElement.ChildNodes;

				if(xmlNodeList != null)
				{
					foreach(XmlNode xmlNode in xmlNodeList)
					{
						string strNodeType = xmlNode.Name;

						switch(strNodeType)
						{
							case "id":
								m_strEmailID = xmlNode.InnerText;
                                break;
							case "username":
								m_strUsername = xmlNode.InnerText;
								break;
							case "password":
                                // decrypt the password here
                                m_strPassword = KSecure.Symm.Decrypt(xmlNode.InnerText, KSecure.Constants.PASS, KSecure.Constants.SALT, KSecure.Constants.ALGO, 2, KSecure.Constants.OTHER, 256);
								break;
							case "key":
								// InnerXml keeps any markup inside the key, in the same form
								// fnGetData writes it.
								m_strPrivatePublicKey = xmlNode.InnerXml;
                                break;
                            case "publickey":
                                m_strPublicKey = xmlNode.InnerXml;
                                break;
                            case "validfrom":
								m_strValidFrom = xmlNode.InnerText;
								break;
							case "validto":
								m_strValidTo = xmlNode.InnerText;
								break;
							case "mode":
								m_strMode = xmlNode.InnerText;
								break;
							case "status":
								m_strStatus = xmlNode.InnerText;
								break;
							case "keydate":
								m_strCreatedOn = xmlNode.InnerText;
								break;
							case "old_key":
                                // Appends without clearing, so loading into an object that already
                                // holds old keys adds to them. The constructor ensures the list
                                // exists.
                                m_arrOldKeys.Add(xmlNode.InnerText);
								break;
							case "config":
								m_strConfigXML = xmlNode.InnerXml;
                                // Handing config on applies its flags as soon as the tag is read;
                                // fnSetConfig stores the same string again.
                                fnSetConfig(m_strConfigXML);
								break;

                            case "reseller_id":
                                // An empty value keeps the current id, but non-numeric text makes
                                // Convert.ToInt32 throw. That ends the whole load through the
                                // outer catch and returns false.
                                if (xmlNode.InnerText.Length > 0)
                                {
                                    m_iResellerId = Convert.ToInt32(xmlNode.InnerText);
                                }
                                break;
                            case "reseller_image_name":
                                m_strResellerImage = xmlNode.InnerText;
                                break;
                            case "addons_allow_notifications":
                                // Only a case-insensitive true sets the flag; empty or any other
                                // text clears it.
                                string strAddonsAllowNotifications = xmlNode.InnerText;
                                if (strAddonsAllowNotifications.Length > 0)
                                {
                                    if (strAddonsAllowNotifications.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        m_bAllowNotifications = true;
                                    }
                                    else
                                    {
                                        m_bAllowNotifications = false;
                                    }
                                }
                                else
                                {
                                    m_bAllowNotifications = false;
                                }
                                break;
                            case "account_name":
                                m_strAccountName = xmlNode.InnerText;
                                break;
                            case "timeout":
                                if (xmlNode.InnerText.Length > 0)
                                {
                                    m_nTimeoutInMins = Convert.ToInt32(xmlNode.InnerText);
                                }
                                break;
                            // As with reseller_id, text that is not a number throws here and stops
                            // the remaining load.
                            case "total_space":
                                if(!String.IsNullOrEmpty(xmlNode.InnerText))
                                {
                                    this.total_space = Convert.ToInt64(xmlNode.InnerText);
                                }
                                break;
                            case "region":
                                this.region = xmlNode.InnerText;
                                break;
                            case "bucket":
                                this.bucket = xmlNode.InnerText;
                                break;
                            case "awslid":
                                this.awslid = xmlNode.InnerText;
                                break;
                            case "awsp":
                                this.awsp = xmlNode.InnerText;
                                break;
                            case "auto_update":
                                string strAutoUpdate = xmlNode.InnerText;
                                // Defaults to true and turns false only for the word false,
                                // ignoring case, so an empty or misspelled value enables it.
                                // gss_sync_enabled below follows the same rule.
                                autoUpdate = true;
                                if (strAutoUpdate.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    autoUpdate = false;
                                }
                                break;
                            case "gss_sync_enabled":
                                string strGssSyncEnabled = xmlNode.InnerText;
                                gssSyncEnabled = true;
                                if (strGssSyncEnabled.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    gssSyncEnabled = false;
                                }
                                break;
                            // A non-numeric key_type also aborts the rest of the load through the
                            // outer catch.
                            case "key_type":
                                string strKeyType = xmlNode.InnerText;
                                if (!String.IsNullOrEmpty(strKeyType))
                                {
                                    m_nKeyType = Convert.ToInt32(strKeyType);
                                }
                                break;
                            case "auth_mode":
                                string strAuthMode =  xmlNode.InnerText;
                                if (!String.IsNullOrEmpty(xmlNode.InnerText))
                                {
                                    // Unlike reseller_id, timeout and key_type, a bad number here
                                    // is swallowed and the previous auth_mode is kept, so the rest
                                    // of the load continues.
                                    try
                                    {
                                        this.auth_mode = Convert.ToInt32(strAuthMode);
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                                break;
                            case "cache_valid_for":
                                string strCachedIdValidFor = xmlNode.InnerText;
                                if (!String.IsNullOrEmpty(xmlNode.InnerText))
                                {
                                    // Same local guard as auth_mode, so the constructor's 720
                                    // stays when the text is not a number.
                                    try
                                    {
                                        this.cache_valid_for = Convert.ToInt32(strCachedIdValidFor);
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                                break;
                            case "last_refresh":
                                // This initial value only fills the out parameter. TryParseExact
                                // overwrites it, and on failure id_refreshed_on is left untouched.
                                DateTime dtLastRefreshTime = System.DateTime.Now;
                                string strIdRefreshedOn = xmlNode.InnerText;
                                // Parses with the current culture and the exact format fnGetData
                                // writes. The result is marked UTC without conversion, consistent
                                // with the UtcNow default.
                                if (DateTime.TryParseExact(strIdRefreshedOn, "dd-MM-yyyy HH:mm", null, DateTimeStyles.None, out dtLastRefreshTime))
                                {
                                    dtLastRefreshTime = DateTime.SpecifyKind(dtLastRefreshTime, DateTimeKind.Utc);
                                    this.id_refreshed_on = dtLastRefreshTime;
                                }
                                break;
						}
					}
				}
			}
			catch(Exception ex)
			{
				bRes = false;
				KEventLogger.LogEventStatic("Exception in fnSetData, exception = " + ex.Message, 
						KEventLogger.ERROR);
			}
			finally
			{
				objXmlDocument = null;
			}
			return bRes;
		}

        /// <summary>
        /// Loads the config XML into KConfigMgr and derives five flags from string entries in one
        /// config section. Each entry counts as true only when it equals TRUE ignoring case. An
        /// empty result falls back to false for saved credentials and to true for the other four.
        /// Exceptions are logged, and flags set before the failure keep their new values.
        /// </summary>
        public void fnSetConfig(string strConfigXML)
        {
            KConfigMgr objKConfigMgr = null;
            try
            {
                m_strConfigXML = strConfigXML;
                objKConfigMgr = new KConfigMgr(strConfigXML, false);

                string strSaveCredentials = "FALSE";
                strSaveCredentials = objKConfigMgr.fnGetStringValue(Constants.QUATEFEN_CONFIG, Constants.SAVE_CREDENTIALS, "");
                // An empty result selects the fallback in the else branch.
                if (strSaveCredentials.Length > 0)
                {
                    if (strSaveCredentials.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_bSaveAuthenticationForSession = true;
                    }
                    else
                    {
                        m_bSaveAuthenticationForSession = false;
                    }
                }
                else
                {
                    // Unlike the other four flags, a missing value here turns saving off.
                    m_bSaveAuthenticationForSession = false;
                }

                string strShowSecureConfirmDialog = "TRUE";
                strShowSecureConfirmDialog = objKConfigMgr.fnGetStringValue(Constants.QUATEFEN_CONFIG, Constants.SHOW_SECURE_DIALOG, "");
                if (strShowSecureConfirmDialog.Length > 0)
                {
                    if (strShowSecureConfirmDialog.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_bShowSecureConfirmDialog = true;
                    }
                    else
                    {
                        m_bShowSecureConfirmDialog = false;
                    }
                }
                else
                {
                    m_bShowSecureConfirmDialog = true;
                }

                string strSendQuatefenText = "TRUE";
                strSendQuatefenText = objKConfigMgr.fnGetStringValue(Constants.QUATEFEN_CONFIG, Constants.SEND_QUATEFEN_TEXT, "");
                if (strSendQuatefenText.Length > 0)
                {
                    if (strSendQuatefenText.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_bAddQuatefenText = true;
                    }
                    else
                    {
                        m_bAddQuatefenText = false;
                    }
                }
                else
                {
                    m_bAddQuatefenText = true;
                }

                string strEnabled = "TRUE";
                strEnabled = objKConfigMgr.fnGetStringValue(Constants.QUATEFEN_CONFIG, Constants.ENABLED, "");
                if (strEnabled.Length > 0)
                {
                    if (strEnabled.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_bEnabled = true;
                    }
                    else
                    {
                        m_bEnabled = false;
                    }
                }
                else
                {
                    m_bEnabled = true;
                }

                string strInviteChecked = "TRUE";
                strInviteChecked = objKConfigMgr.fnGetStringValue(Constants.QUATEFEN_CONFIG, Constants.INVITE_CHECKED, "");
                if (strInviteChecked.Length > 0)
                {
                    if (strInviteChecked.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_bInviteChecked = true;
                    }
                    else
                    {
                        m_bInviteChecked = false;
                    }
                }
                else
                {
                    m_bInviteChecked = true;
                }
            }
            catch (Exception ex)
            {
                KEventLogger.LogEventStatic("Exception in fnSetConfig, exception = " + ex.Message, KEventLogger.ERROR);
            }
            finally
            {
                objKConfigMgr = null;
            }

        }
        #endregion
    }
}


namespace DaldeRen
{
	//DRM Settings
	public class DRMClassification
    {
        /// <summary>
        /// Fields from here down are written by getXML and read back by setXML under short tag
        /// names, for example bAllowEditing as ae and nOfflineAccess as oa. strDecryptedForUser is
        /// not exchanged either.
        /// </summary>
        public string strName;
        public bool bDefault = false;
        public bool bInternal = false;
        public bool bAddToSubject = true;
        public bool bAddToBody = true;
        public string strHtmlTemplate;
        public string strTextTemplate;
        public int nSequenceNumber = 0;
        public bool bForceEncryption = false;
        public string strHeaderTag;
        public int nPosition = 0;
        public bool bAllowDowngrade = false;
        public string strDescription;

        public string strID = "";
        public string strPubKey = "";
        public string strDKey = "";
        public string strGeoRegions = "";
        public bool bAllowEditing = true;
        public bool bAllowPrinting = true;
        public bool bAllowSharing = true;
        public string strDecryptedForUser = ""; //this is required for policy menu where we 
        public int nTimeValidty = 0;            //need to decrypt the access key for the user whose policy settings are being edited (as the logged in user might not have the access key)
        public bool bRevocable = false;
        public string strIPAllowed = "";
        public string strCountriesAllowed = "";
        public int nOfflineAccess = 0;
        
        //This flag is not included in getXML and setXML, because this is not to be shared with anyone
        public bool bAllowCopying = true;

        /// <summary>
        /// Free-text fields go inside CDATA, while booleans use bool.ToString, which gives True or
        /// False; setXML's case-insensitive comparison with TRUE reads these back. Any exception
        /// yields an empty string.
        /// </summary>
        public string getXML()
        {
            string strXML = "";
            try
            {
                strXML = strXML + "<classification><name><![CDATA[" + this.strName + "]]></name><default>" + this.bDefault.ToString() + "</default>";
                strXML = strXML + "<templateh><![CDATA[" + this.strHtmlTemplate + "]]></templateh><internal>" + this.bInternal.ToString() + "</internal>";
                strXML = strXML + "<templatet><![CDATA[" + this.strTextTemplate + "]]></templatet><sequence>" + this.nSequenceNumber.ToString() + "</sequence>";
                strXML = strXML + "<headertag><![CDATA[" + this.strHeaderTag + "]]></headertag><fe>" + this.bForceEncryption.ToString() + "</fe>";
                strXML = strXML + "<desc><![CDATA[" + this.strDescription + "]]></desc>";
                strXML = strXML + "<position>" + this.nPosition.ToString() + "</position><allow_down>" + this.bAllowDowngrade.ToString() + "</allow_down>";
                strXML = strXML + "<id><![CDATA["+this.strID+"]]></id>";
                strXML = strXML + "<pk><![CDATA["+this.strPubKey+"]]></pk>";
                strXML = strXML + "<dk><![CDATA["+this.strDKey+"]]></dk>";
                strXML = strXML + "<gr><![CDATA["+this.strGeoRegions+"]]></gr>";
                strXML = strXML + "<ae>" + this.bAllowEditing.ToString() + "</ae>";
                strXML = strXML + "<ap>" + this.bAllowPrinting.ToString() + "</ap>";
                strXML = strXML + "<as>" + this.bAllowSharing.ToString() + "</as>";
                strXML = strXML + "<tv>" + this.nTimeValidty.ToString() + "</tv>";
                strXML = strXML + "<re>" + this.bRevocable.ToString() + "</re>";
                strXML = strXML + "<ip>" + this.strIPAllowed + "</ip>";
                strXML = strXML + "<countries>" + this.strCountriesAllowed + "</countries>";
                strXML = strXML + "<oa>" + this.nOfflineAccess.ToString() + "</oa>";
		        strXML = strXML + "<add_subject>" + this.bAddToSubject.ToString() + "</add_subject><add_body>" + this.bAddToBody.ToString() + "</add_body></classification>";
			}
            catch (Exception ex)
            {
                strXML = "";
            }
            return strXML;
        }

        /// <summary>
        /// Uses the same tag-driven loop as the other setXML methods: missing tags leave fields
        /// unchanged and unknown tags are ignored. Returns false when the XML cannot be loaded or a
        /// numeric tag holds non-numeric text, and fields read before the failing tag are already
        /// updated.
        /// </summary>
        public bool setXML(string strXML)
        {
            bool bRes = true;
            System.Xml.XmlDocument xmlDoc = null;
            try
            {
                xmlDoc = new System.Xml.XmlDocument();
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
                            case "templateh":
                                this.strHtmlTemplate = xmlNode.InnerText;
                                break;
                            case "templatet":
                                this.strTextTemplate = xmlNode.InnerText;
                                break;
                            case "headertag":
                                this.strHeaderTag = xmlNode.InnerText;
                                break;
                            case "desc":
                                this.strDescription = xmlNode.InnerText;
                                break;
                            case "default":
                                string strDefault = xmlNode.InnerText;
                                // An empty default tag is read as false. The other boolean tags
                                // reach the same result without this branch, because an empty
                                // string never equals TRUE.
                                if (strDefault.Length > 0)
                                {
                                    if (strDefault.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        this.bDefault = true;
                                    }
                                    else
                                    {
                                        this.bDefault = false;
                                    }
                                }
                                else
                                {
                                    this.bDefault = false;
                                }
                                break;
                            case "internal":
                                string strInternal = xmlNode.InnerText;

                                if (strInternal.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bInternal = true;
                                }
                                else
                                {
                                    this.bInternal = false;
                                }
                                break;
                            case "fe":
                                string strForceEncryption = xmlNode.InnerText;
                                if (strForceEncryption.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bForceEncryption = true;
                                }
                                else
                                {
                                    this.bForceEncryption = false;
                                }
                                break;
                            case "allow_down":
                                string strAllowDowngrade = xmlNode.InnerText;
                                if (strAllowDowngrade.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bAllowDowngrade = true;
                                }
                                else
                                {
                                    this.bAllowDowngrade = false;
                                }
                                break;
                            case "sequence":
                                // Empty text keeps the current number, and the same holds for
                                // position, tv and oa. Text that is not an integer throws and ends
                                // the parse with false.
                                if (xmlNode.InnerText.Length > 0)
                                {
                                    this.nSequenceNumber = Convert.ToInt32(xmlNode.InnerText);
                                }
                                break;
                            case "position":
                                if (xmlNode.InnerText.Length > 0)
                                {
                                    this.nPosition = Convert.ToInt32(xmlNode.InnerText);
                                }
                                break;
                            case "add_subject":
                                string strAddToSubject = xmlNode.InnerText;
                                if (strAddToSubject.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bAddToSubject = true;
                                }
                                else
                                {
                                    this.bAddToSubject = false;
                                }
                                break;
                            case "add_body":
                                string strAddToBody = xmlNode.InnerText;
                                if (strAddToBody.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bAddToBody = true;
                                }
                                else
                                {
                                    this.bAddToBody = false;
                                }
                                break;
                            case "id":
                                this.strID = xmlNode.InnerText;
                                break;
                            case "pk":
                                this.strPubKey=xmlNode.InnerText;
                                break;
                            case "dk":
                                this.strDKey=xmlNode.InnerText;
                                break;
                            case "gr":
                                this.strGeoRegions=xmlNode.InnerText;
                                break;
                            case "ae":
                                string strAllowEditing = xmlNode.InnerText;
                                if (strAllowEditing.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bAllowEditing = true;
                                }
                                else
                                {
                                    this.bAllowEditing = false;
                                }
                                break;
                            case "ap":
                                string strAllowPrinting = xmlNode.InnerText;
                                if (strAllowPrinting.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bAllowPrinting = true;
                                }
                                else
                                {
                                    this.bAllowPrinting = false;
                                }
                                break;
                            case "as":
                                string strAllowSharing=xmlNode.InnerText;
                                if(strAllowSharing.Equals("TRUE",StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bAllowSharing=true;
                                }
                                else
                                {
                                    this.bAllowSharing=false;
                                }
                                break;
                            case "tv":
                                if(xmlNode.InnerText.Length > 0)
                                {
                                    this.nTimeValidty=Convert.ToInt32(xmlNode.InnerText);
                                }
                                break;
                            case "re":
                                string strRevocable=xmlNode.InnerText;
                                if(strRevocable.Equals("TRUE",StringComparison.CurrentCultureIgnoreCase))
                                {
                                    this.bRevocable=true;
                                }
                                else
                                {
                                    this.bRevocable=false;
                                }
                                break;
                            // An empty ip value keeps the existing strIPAllowed, whereas an empty
                            // countries value overwrites strCountriesAllowed with an empty string.
                            case "ip":
                                if(xmlNode.InnerText.Length > 0)
                                {
                                    this.strIPAllowed=xmlNode.InnerText;
                                }
                                break;
                            case "countries":
                                this.strCountriesAllowed=xmlNode.InnerText;                    
                                break;
                            case "oa":
                                if(xmlNode.InnerText.Length > 0)
                                {
                                    this.nOfflineAccess=Convert.ToInt32(xmlNode.InnerText);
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
    /// Plain holder with no behaviour of its own. Its property names resemble the region, bucket
    /// and awslid values that QuatefenSettings persists, but nothing in this file converts between
    /// the two.
    /// </summary>
    public class awsSettings
    {
        public string bucket { get; set; }
        public string awslid { get; set; }
        public string awspassword { get; set; }
        public string emailId { get; set; }
        public string region { get; set; }
    }
}
