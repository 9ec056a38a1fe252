/*
 * Holds one user's login state and a dictionary of identity containers keyed by lower-cased email.
 * The dictionary is filled either from an encrypted local key file or from GWP web-service calls
 * made through KCommunicationsLayer. Most network methods first call fnLoadEndPoints, which writes
 * the per-user service endpoint into serviceEndPoint. They then send the request to that endpoint,
 * to the WSURL value, or to Constants.WS_URL. fnLoadIdentityDetails authenticates, parses the
 * login reply into QuatefenSettings and keeps the username and password that fnGetAWSSettings
 * later sends again. Contact public keys are fetched with GET_ENCRYPTION_KEYS and stored through
 * Asymm by fnUpdatePublicKeys, either for one lookup or in batches of 100 from the contacts
 * folder.
 */
using CommunicationLayer_GWPAuth;
using KHelperFunctions;
using GXK;
using KSecure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace DaldeRen
{
    /// <summary>
    /// Instances keep state between calls: every fnLoadEndPoints call overwrites serviceEndPoint,
    /// and later calls on the same object use whatever endpoint the last lookup left behind,
    /// whichever email it was made for.
    /// </summary>
    public class QuatefenLogin
    {

		#region variables
		private string username;
		/// <summary>
		/// Set only after a successful call in fnLoadIdentityDetails; fnGetAWSSettings sends it
		/// back to the server, so that method needs an earlier login on this same instance.
		/// </summary>
		private string password = "";
		private string basePath;
		/// <summary>
		/// Recomputed by the Username setter from basePath; assigning BasePath later does not
		/// change it, so BasePath must be set before Username for the two to agree.
		/// </summary>
		private string finalPath;
		private string strURL;
		/// <summary>
		/// Written by fnLoadEndPoints from the sp text of the last service_point node in its reply,
		/// or emptied for NOT_REGISTERED; when empty, callers fall back to strURL or
		/// Constants.WS_URL.
		/// </summary>
		private string serviceEndPoint;
		private DateTime lastSuccessfulLogin;
		/// <summary>
		/// Keyed by lower-cased email address; the constructor gives it an ordinal ignore-case
		/// comparer, and every writer in this class also lower-cases the key.
		/// </summary>
		public Dictionary<string, QuatefenIdentityContainer> dictQuatefenIdentityContainers;
		public List<CertData> lstErrCerts = null;
		/// <summary>
		/// Handed to the communications layer as AllowedCertificates only in fnLoadIdentityDetails
		/// and fnUpdatePublicKeysFromThread.
		/// </summary>
		public List<CertData> lstAllowedCerts = null;
		private bool bCertificateError = false;
		/// <summary>
		/// Set to the login id passed to AuthenticateWithOkta or AuthenticateWithAD, and only when
		/// the gp element decrypts to a non-empty username.
		/// </summary>
		private string strAuthUsername = "";

		public string Username
		{
			get { return username; }
			// Path.Combine throws on a null basePath or a null value, so assigning null here
			// raises ArgumentNullException.
			set { username = value; finalPath = Path.Combine(basePath, username); }
		}

		public string BasePath
		{
			get { return basePath; }
			set { basePath = value; }
		}

		public string FinalPath
		{
			get { return finalPath; }
			set { finalPath = value; }
		}

		public string WSURL
		{
			get { return strURL; }
			set { strURL = value; }
		}

		public string ServiceEndPoint
		{
			get { return serviceEndPoint; }
			set { serviceEndPoint = value; }
		}

		public DateTime LastSuccessfulLogin
		{
			get { return lastSuccessfulLogin; }
			set { lastSuccessfulLogin = value; }
		}

		public bool CertificateError
		{
			get { return bCertificateError; }
			set { bCertificateError = value; }
		}

		public string AuthUsername
		{
			get { return strAuthUsername; }
			set { strAuthUsername = value; }
		}
		#endregion

		#region private utility functions
		/// <summary>
		/// Starts with an empty username, the user profile folder as basePath and DateTime.MinValue
		/// as LastSuccessfulLogin, which stays at MinValue until a caller assigns it.
		/// </summary>
		public QuatefenLogin()
		{
            username = "";
			basePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			dictQuatefenIdentityContainers = new Dictionary<string, QuatefenIdentityContainer>(StringComparer.OrdinalIgnoreCase);
			LastSuccessfulLogin = DateTime.MinValue;
		}

		/// <summary>
		/// Reads the layout that fnSaveIdentitiesToDatFile writes: a signature string, a 32-bit
		/// count, and then that many strings, each passed through Symm.Decrypt with Constants.PASS
		/// and handed to QuatefenSettings.fnSetData. Only entries whose Username or EmailId matches
		/// strUsername, ignoring case, are added. An existing entry with the same email is removed
		/// before that match test, so a non-matching entry in the file still evicts it from memory.
		/// A missing file returns true with nothing loaded. A bad signature or any exception
		/// returns false.
		/// </summary>
		public bool fnLoadIdentitiesFromDatFile(string strUsername, string UserPass)
		{
			bool bSuccess = true;
			string strPath = "";
			try
			{
				// The dictionary is a public field, so a caller may have set it to null; it is
				// created again here before any lookup.
				if (dictQuatefenIdentityContainers == null)
                {
					dictQuatefenIdentityContainers = new Dictionary<string, QuatefenIdentityContainer>();
                }

				// The key file is located under the application base path, not under BasePath or
				// FinalPath.
				strPath = Path.Combine(Utility.fnGetAppBasePath(), Constants.MY_KEYS_FOLDER);
				strPath = Path.Combine(strPath, Constants.KEYS_FILE);

				CodeBehind.fnLogToFile("Loading identities from cache", KEventLogger.INFO);
				if (File.Exists(strPath))
				{
					using (FileStream fileStream = new FileStream(strPath, FileMode.Open))
					{
						using (BinaryReader binaryReader = new BinaryReader(fileStream))
						{
							// The first string must decrypt to Constants.KEYS_FILE_SIGN; otherwise
							// no entries are read and the method returns false.
							string strsig = binaryReader.ReadString();
							bSuccess = KSecure.Symm.Decrypt(strsig, Constants.PASS, out strsig);
							if (strsig.Equals(Constants.KEYS_FILE_SIGN))
							{
								int nKeys = binaryReader.ReadInt32();
								for (int nIdx = 0; nIdx < nKeys; nIdx++)
								{
									string strData = binaryReader.ReadString();
									bSuccess = KSecure.Symm.Decrypt(strData, Constants.PASS, out strData);

									QuatefenSettings settings = new QuatefenSettings();
									settings.fnSetData(strData);
									// UserPass is not restored from the stored data; it is taken
									// from the caller on every load.
									settings.UserPass = UserPass;

									if (dictQuatefenIdentityContainers.ContainsKey(settings.EmailId.ToLower()))
									{
										dictQuatefenIdentityContainers.Remove(settings.EmailId.ToLower());
									}

									QuatefenIdentityContainer identityConatiner = new QuatefenIdentityContainer();
									identityConatiner.quatefenSettings = settings;
									identityConatiner.listGroups = new List<GroupInfo>();
									Asymm asymm = new Asymm();
									// The public identity comes from Asymm's local store with no
									// web call, unlike fnLoadIdentityDetails, which goes through
									// fnLoadPublicIdentity.
									identityConatiner.publicIdentity = asymm.fnGetPublicIdentity(settings.EmailId, "");

									if (settings.Username.Equals(strUsername, StringComparison.OrdinalIgnoreCase)
										|| settings.EmailId.Equals(strUsername, StringComparison.OrdinalIgnoreCase))
									{
										dictQuatefenIdentityContainers.Add(settings.EmailId.ToLower(), identityConatiner);
									}
								}
								binaryReader.Close();
							}
							else
							{
								CodeBehind.fnLogToFile("Not a valid quatefen data file, File: " + strPath, KEventLogger.ERROR);
								bSuccess = false;
							}
						}
					}
				}
				else
				{
					CodeBehind.fnLogToFile("File does not exist, no cache found.", KEventLogger.INFO);
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR, ex);
			}

			finally
			{
			}
			return bSuccess;
		}

		/// <summary>
		/// Writes every container currently in the dictionary, in the layout
		/// fnLoadIdentitiesFromDatFile reads. FileMode.Create replaces the existing file, so
		/// identities that are not in memory at save time disappear from disk. Returns false only
		/// when an exception occurs.
		/// </summary>
		public bool fnSaveIdentitiesToDatFile()
		{
			bool bSuccess = true;
			string strPath = "";
			try
			{
				strPath = Path.Combine(Utility.fnGetAppBasePath(), Constants.MY_KEYS_FOLDER);
				Utility.fnCheckDirectory(strPath);

				strPath = Path.Combine(strPath, Constants.KEYS_FILE);
				using (FileStream fileStream = new FileStream(strPath, FileMode.Create))
				{
					using (BinaryWriter binwrite = new BinaryWriter(fileStream))
					{
						string strsig = Symm.Encrypt(Constants.KEYS_FILE_SIGN, Constants.PASS);
						binwrite.Write(strsig);

						// The count goes before the entries and must equal the number of strings
						// that follow, because the loader loops exactly that many times.
						binwrite.Write(dictQuatefenIdentityContainers.Count);

						foreach (var item in dictQuatefenIdentityContainers)
						{
							string strData = item.Value.quatefenSettings.fnGetData();
							strData = KSecure.Symm.Encrypt(strData, Constants.PASS);
							binwrite.Write(strData);
						}
						binwrite.Close();
					}
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR, ex);
			}
			finally
			{
			}
			return bSuccess;
		}

		/// <summary>
		/// Authenticates login_id and rebuilds the identity dictionary from the server's login XML.
		/// Returns 0 on success. Returns -1 when the endpoint lookup fails, when the call fails
		/// with any other message, or when the reply is empty. Returns -2 on any exception. Returns
		/// -3 for an Authentication Failure message or when any identity arrives without keys.
		/// strError is filled for -1 and for the -3 failure case, but not for -2, which only logs.
		/// </summary>
		public int fnLoadIdentityDetails(string login_id, string password, out string strError, string strUserHost = "")
		{
			int bSuccess = 0;
            strError = "";
			try
			{
				// fnLoadEndPoints returns true whenever the GET_SERVICE_POINT call succeeds, even
				// if no endpoint came back, so this mainly reports that the lookup call itself
				// worked.
				bool bHaveEndpoint = fnLoadEndPoints(login_id);

				if (bHaveEndpoint)
				{
					KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
					paraGenerator.fnAddParameter("userid", login_id, true);
					// The password is sent after SymmIOS.Encrypt with the IOSEXCHANGE constant;
					// the plain value is kept on the instance only after a successful call.
					paraGenerator.fnAddParameter("password", SymmIOS.Encrypt(password, KSecure.Constants.IOSEXCHANGE), true);
					if (!String.IsNullOrEmpty(strUserHost))
					{
						paraGenerator.fnAddParameter("ip", strUserHost, true);
					}
					else
					{
						paraGenerator.fnAddParameter("ip", "", true);
					}
					string strRequest = paraGenerator.fnGetXml("parameters");

					KCommunicationsLayer commLayer = new KCommunicationsLayer();
					// Target order: the endpoint just looked up, then WSURL, then
					// Constants.WS_URL. bHaveEndpoint is always true inside this branch, so only
					// the emptiness of serviceEndPoint decides.
					if (bHaveEndpoint && !string.IsNullOrEmpty(serviceEndPoint))
					{
						commLayer.GWPWebServiceURL = serviceEndPoint;
					}
					else if (!string.IsNullOrEmpty(strURL))
					{
						commLayer.GWPWebServiceURL = strURL;
					}
					else
					{
						commLayer.GWPWebServiceURL = Constants.WS_URL;
					}
					commLayer.AllowedCertificates = lstAllowedCerts;

					// Tries the command that skips authentication first; only if that fails is
					// AUTHENTICATE_AND_GET_DETAILS_WITH_CLOUD_SETTINGS sent, and the second result
					// alone decides the outcome.
					KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("CLIENT", "DO_NOT_AUTHENTICATE_AND_GET_DETAILS", strRequest, false, 1);
					if(!commResult.m_bResult)
					{ 
						commResult = commLayer.fnExecuteCommand_Sync_GWP("CLIENT", "AUTHENTICATE_AND_GET_DETAILS_WITH_CLOUD_SETTINGS", strRequest, true, 0);
					}
					if (commResult.m_bResult)
					{
						// Stored before the reply is parsed, so they remain set even if parsing
						// later throws and the method returns -2.
						this.password = password;
						this.username = login_id;

						string strResult = commResult.m_strResultData;
						if (!string.IsNullOrEmpty(strResult))
						{
							XmlDocument doc = new XmlDocument();
							doc.LoadXml(strResult);

							XmlNodeList loginNodeList = doc.SelectNodes("//login");

							if (loginNodeList != null)
							{
								// Drops every cached identity, including any loaded from the key
								// file, before rebuilding from this reply.
								dictQuatefenIdentityContainers.Clear();
								
								// Each login node carries an id, used as the username of its
								// identities, and an emaillist; each email entry becomes one
								// identity keyed by its lower-cased id.
								for (int nIdx = 0; nIdx < loginNodeList.Count; nIdx++)
								{
									XmlNode loginNode = loginNodeList[nIdx];
									if (loginNode != null)
									{
										XmlNode usernameNode = loginNode.SelectSingleNode("id");
										string strUsername = "";
										if (usernameNode != null)
										{
											strUsername = usernameNode.InnerText;
										}

										XmlNode passwordNode = loginNode.SelectSingleNode("password");
										string strPasssword = "";
										if (passwordNode != null)
										{
											strPasssword = passwordNode.InnerText;
										}

										XmlNodeList emailIdsNodeList = loginNode.SelectNodes("emaillist/email");
										if (emailIdsNodeList != null)
										{
											foreach (XmlNode emailNode in emailIdsNodeList)
											{
												XmlNode emailIdNode = emailNode.SelectSingleNode("id");
												string strEmailId = "";
												if (emailIdNode != null)
												{
													strEmailId = emailIdNode.InnerText;
												}

												// Defaults used when the key or quatefen_config
												// children are absent: reseller 1, key type -1 so
												// that KeyType is left alone, auth mode -1 and a
												// cache_valid_for of 720.
												string strDecryptionKey = "";
												string strStatus = "";
												string strMode = "";
												string strValidFrom = "";
												string strValidTo = "";
												string strConfig = "";
												string strCreatedOn = "";
												int nReseller = 1;
												string strResellerLogo = "";
												int nKeyType = -1;
												string allowNotifications = "false";
												int nTimeoutInMins = 0;
												bool bAutoUpdate = true;
												bool bgssSyncEnabled = true;
												int nAuthMode = -1;
												int nCacheValidFor = 720;


												XmlNode keyNode = emailNode.SelectSingleNode("key");
												if (keyNode != null)
												{
													XmlNode decryptionNode = keyNode.SelectSingleNode("decryptionkey");
													if (decryptionNode != null)
													{
														// InnerXml keeps any markup inside decryptionkey,
														// while the other fields are read as plain
														// InnerText.
														strDecryptionKey = decryptionNode.InnerXml;
													}

													XmlNode statusode = keyNode.SelectSingleNode("status");
													if (statusode != null)
													{
														strStatus = statusode.InnerText;
													}

													XmlNode modeNode = keyNode.SelectSingleNode("mode");
													if (modeNode != null)
													{
														strMode = modeNode.InnerText;
													}

													XmlNode keyTypeNode = keyNode.SelectSingleNode("key_type");
													if (keyTypeNode != null)
													{
														try
														{
															// A non-numeric key_type is swallowed and leaves
															// nKeyType at -1.
															nKeyType = Convert.ToInt32(keyTypeNode.InnerText);
														}
														catch (Exception)
														{

														}
													}

													XmlNode validFromNode = keyNode.SelectSingleNode("validfrom");
													if (validFromNode != null)
													{
														strValidFrom = validFromNode.InnerText;
													}

													XmlNode validToNode = keyNode.SelectSingleNode("validto");
													if (validToNode != null)
													{
														strValidTo = validToNode.InnerText;
													}

													XmlNode modifiedNode = keyNode.SelectSingleNode("modified");
													if (modifiedNode != null)
													{
														strCreatedOn = modifiedNode.InnerText;
													}

													XmlNode resellerId = keyNode.SelectSingleNode("reseller_id");
													if (resellerId != null)
													{
														string strResellId = resellerId.InnerText;
														// An empty reseller_id keeps the default of 1;
														// non-numeric text throws out to the outer catch,
														// and the whole call returns -2.
														if (strResellId.Length > 0)
														{
															nReseller = Convert.ToInt32(resellerId.InnerText);
														}
													}

													XmlNode resellerLogoNode = keyNode.SelectSingleNode("reseller_addin_logo");
													if (resellerLogoNode != null)
													{
														strResellerLogo = resellerLogoNode.InnerText;
													}

													XmlNode allowNotificationsNode = keyNode.SelectSingleNode("addons_allow_notifications");
													if(allowNotificationsNode != null)
													{
														allowNotifications = allowNotificationsNode.InnerText;
													}
												}

												nTimeoutInMins = 0;
												bAutoUpdate = true;
												bgssSyncEnabled = true;
												XmlNode quatefenConfigNode = emailNode.SelectSingleNode("quatefen_config");
												if (quatefenConfigNode != null)
												{
													// The whole quatefen_config element, tags included,
													// is later passed to fnSetConfig; the fields below
													// are also pulled out of it directly.
													strConfig = quatefenConfigNode.OuterXml;
													XmlNode timeoutNode = quatefenConfigNode.SelectSingleNode("login_timeout_on_clients_in_mins");
													if (timeoutNode != null)
													{
														string TimeoutInMinsStr = timeoutNode.InnerText;
														if (!string.IsNullOrEmpty(TimeoutInMinsStr))
														{
															// An empty timeout leaves 0; non-numeric text is not
															// caught here and ends the method with -2.
															nTimeoutInMins = Convert.ToInt32(TimeoutInMinsStr);
														}
													}

													XmlNode autoUpdateNode = quatefenConfigNode.SelectSingleNode("allow_auto_update_on_windows");
													if (autoUpdateNode != null)
													{
														string autoUpdateNodeStr = autoUpdateNode.InnerText;
														if (!string.IsNullOrEmpty(autoUpdateNodeStr))
														{
															// Only the literal text false, in any case, turns
															// auto update off; any other non-empty text, such as
															// 0 or no, leaves it on. gss_sync_enabled below
															// follows the same rule.
															if (autoUpdateNodeStr.Equals("false", StringComparison.CurrentCultureIgnoreCase))
															{
																bAutoUpdate = false;
															}
														}
													}

													XmlNode gssSyncNode = quatefenConfigNode.SelectSingleNode("gss_sync_enabled");
													if (gssSyncNode != null)
													{
														string gssSyncNodeStr = gssSyncNode.InnerText;
														if (!string.IsNullOrEmpty(gssSyncNodeStr))
														{
															if (gssSyncNodeStr.Equals("false", StringComparison.CurrentCultureIgnoreCase))
															{
																bgssSyncEnabled = false;
															}
														}
													}

													XmlNode authModeNode = quatefenConfigNode.SelectSingleNode("auth_mode");
													if (authModeNode != null)
													{
														string authModeStr = authModeNode.InnerText;
														try
														{
															// Non-numeric auth_mode and cache_valid_for values
															// are swallowed, keeping -1 and 720.
															nAuthMode = Convert.ToInt32(authModeStr);
														}
														catch (Exception)
														{

														}
													}

													XmlNode cacheValidForNode = quatefenConfigNode.SelectSingleNode("cache_valid_for");
													if (cacheValidForNode != null)
													{
														string cacheValidForStr = cacheValidForNode.InnerText;
														try
														{
															nCacheValidFor = Convert.ToInt32(cacheValidForStr);
														}
														catch (Exception)
														{

														}
													}
												}

												// Cloud details are taken from the email entry first
												// and then from quatefen_config. When neither has
												// them, total space 10 and the built-in region and
												// bucket are used, and the cloud id and secret stay
												// empty.
												XmlNode CloudDetailsNode = emailNode.SelectSingleNode("clouddetails");
												if (CloudDetailsNode == null && quatefenConfigNode != null)
												{
													CloudDetailsNode = quatefenConfigNode.SelectSingleNode("clouddetails");
												}
												string total_space = "10";
												string regionStr = "EUWest1";
												string bucketStr = "quatefeneu";
												string awslid = "";
												string awspwd = "";
												if (CloudDetailsNode != null)
												{
													if (CloudDetailsNode.SelectSingleNode("total_space") != null)
													{
														total_space = CloudDetailsNode.SelectSingleNode("total_space").InnerText;
													}
													if (CloudDetailsNode.SelectSingleNode("region") != null)
													{
														regionStr = CloudDetailsNode.SelectSingleNode("region").InnerText;
													}
													if (CloudDetailsNode.SelectSingleNode("bucket") != null)
													{
														bucketStr = CloudDetailsNode.SelectSingleNode("bucket").InnerText;
													}
													if (CloudDetailsNode.SelectSingleNode("awslid") != null)
													{
														awslid = CloudDetailsNode.SelectSingleNode("awslid").InnerText;
													}
													if (CloudDetailsNode.SelectSingleNode("awsp") != null)
													{
														awspwd = CloudDetailsNode.SelectSingleNode("awsp").InnerText;
													}
												}

												if (strEmailId.Length > 0)
												{
													if (strEmailId.ToLower().Contains(".revoked."))
													{
														string realEmail = strEmailId.Substring(0, strEmailId.LastIndexOf(".revoked"));
														string strSuffix = strEmailId.Substring(strEmailId.LastIndexOf(".") + 1);
														int nSuffix = 0;
														bool bflag = false;
														try
														{
															bflag = int.TryParse(strSuffix, out nSuffix);
														}
														catch (Exception)
														{
															bflag = false;
														}

														if (bflag)
														{
															string strOldKey = strDecryptionKey;
															QuatefenIdentityContainer identity = null;
															if (dictQuatefenIdentityContainers.ContainsKey(realEmail.ToLower()))
															{
																identity = dictQuatefenIdentityContainers[realEmail.ToLower()];
																identity.quatefenSettings.fnAddOldKey(strOldKey);
															}
															else
															{
																//just hope that atleast one of the non revoked emailids are read before revoked ones, if not
																//the keys would be lost and would result in a decryption error
																CodeBehind.fnLogToFile("The revoked identity: " + strEmailId + " cannot get a base email", 4);
															}
														}
													}
													else
													{
														// Non-revoked entries become a full QuatefenSettings
														// built from the values gathered above; UserPass is
														// the password passed into this method.
														QuatefenSettings setting = new QuatefenSettings();
														setting = new QuatefenSettings();
														setting.EmailId = strEmailId;
														setting.Keys = strDecryptionKey;
														setting.Username = strUsername;
														setting.UserPass = password;
														setting.Status = strStatus;
														setting.Mode = strMode;
														setting.ValidFrom = strValidFrom;
														setting.ValidTo = strValidTo;
														setting.CreatedOn = strCreatedOn;
														setting.ResellerId = nReseller;
														setting.ResellerImage = strResellerLogo;
														
														setting.fnSetConfig(strConfig);
														// Only the text True, in any case, enables
														// notifications; the default false and any other
														// text disable them.
														setting.AllowNotifications = allowNotifications.Equals("True", StringComparison.CurrentCultureIgnoreCase) ? true : false;
														setting.TimeoutInMins = nTimeoutInMins;
														// total_space must parse as a 64-bit integer;
														// non-numeric text throws and the method returns -2.
														setting.total_space = Convert.ToInt64(total_space);
														setting.region = regionStr;
														setting.bucket = bucketStr;
														setting.awslid = awslid;
														setting.awsp = awspwd;
														setting.autoUpdate = bAutoUpdate;
														setting.gssSyncEnabled = bgssSyncEnabled;
														// nKeyType is still -1 when key_type was missing or
														// unreadable, and then the settings keep their own
														// KeyType.
														if (nKeyType != -1)
														{
															setting.KeyType = nKeyType;
														}
														setting.auth_mode = nAuthMode;
														setting.cache_valid_for = nCacheValidFor;
														// Stamped in UTC at parse time, so every identity
														// built from one reply gets nearly the same value.
														setting.id_refreshed_on = DateTime.UtcNow;
														
														QuatefenIdentityContainer identity = new QuatefenIdentityContainer();
														identity.quatefenSettings = setting;
														identity.listGroups = new List<GroupInfo>();
														// fnLoadPublicIdentity makes a GET_ENCRYPTION_KEYS
														// call for this address, so each identity costs one
														// more round trip.
														identity.publicIdentity = fnLoadPublicIdentity(strEmailId);
														// A later email entry for the same address, in any
														// letter case, replaces the earlier one.
														if (dictQuatefenIdentityContainers.ContainsKey(strEmailId.ToLower()))
														{
															dictQuatefenIdentityContainers[strEmailId.ToLower()] = identity;
														}
														else
														{
															dictQuatefenIdentityContainers.Add(strEmailId.ToLower(), identity);
														}

														// A missing key sets -3, but the loop goes on, so
														// the remaining identities still load and nothing
														// resets the code back to 0.
														if (string.IsNullOrEmpty(setting.Keys))
														{
															bSuccess = -3; //no keys send error code as -3
														}
													}
												}
											}
										}
									}
								}
							}
						}
						else
						{
							//send error Code as -1
							strError = "could not load the identities for login : " + login_id + " message from server : " + commResult.m_strMessage;
							bSuccess = -1;
						}
					}
					else
					{
						//send error code as -1
						strError = commResult.m_strMessage;
						// A message starting with Authentication Failure maps to -3, the same code
						// used for an identity without keys; every other call failure maps to -1.
						if (strError.StartsWith("Authentication Failure", StringComparison.OrdinalIgnoreCase))
						{
							bSuccess = -3;
						}
						else
						{
							bSuccess = -1;
						}
					}
				}
                else
                {
					strError = "Failed to get end points for login id " + login_id;
					bSuccess = -1;
                }
			}
			catch (Exception ex)
			{
				//send error code -2
				bSuccess = -2;
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR, ex);
			}

			finally
			{
			}
			return bSuccess;
		}

		/// <summary>
		/// Sends the whole string as loginid to GET_SERVICE_POINT, commas included. It stores the
		/// sp text of each service_point node in serviceEndPoint in turn, so with several nodes the
		/// last one wins, and NOT_REGISTERED becomes empty. Returns false only when the call fails
		/// or throws. A successful reply with no service_point nodes returns true and leaves
		/// serviceEndPoint unchanged.
		/// </summary>
		public bool fnLoadEndPoints(string strEmailList)
		{
			bool bSuccess = true;
			XmlDocument doc = null;
			try
			{
				string[] strEmails = strEmailList.Split(',');

				KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
				paraGenerator.fnAddParameter("loginid", strEmailList, true);
				string strRequest = paraGenerator.fnGetXml("parameters");

				KCommunicationsLayer commLayer = new KCommunicationsLayer();
				
				// When WSURL is empty, no URL is assigned to the layer for this lookup.
				if (!string.IsNullOrEmpty(strURL))
				{
					commLayer.GWPWebServiceURL = strURL;
				}

				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("CLIENT", "GET_SERVICE_POINT", strRequest, false, 0);
				if (commResult.m_bResult)
				{
					string strResult = commResult.m_strResultData;
					if (strResult.Length > 0)
					{
						doc = new XmlDocument();
						doc.LoadXml(commResult.m_strResultData);

						XmlNodeList loginNodeList = doc.SelectNodes("//service_point");

						if (loginNodeList != null)
						{
							for (int nIdx = 0; nIdx < loginNodeList.Count; nIdx++)
							{
								XmlNode servicPointNode = loginNodeList[nIdx];
								XmlNode loginidNode = servicPointNode.SelectSingleNode("loginid");
								XmlNode servicePoint = servicPointNode.SelectSingleNode("sp");
								string servicePointStr = "";
								if (servicePoint != null)
								{
									servicePointStr = servicePoint.InnerText;
									// Exact, case-sensitive match: only the text NOT_REGISTERED is
									// blanked.
									if(servicePointStr.Equals("NOT_REGISTERED"))
                                    {
										servicePointStr = "";
                                    }
								}
								string loginidNodeStr = "";
								if(loginidNode != null)
                                {
									loginidNodeStr = loginidNode.InnerText;
                                }
								this.serviceEndPoint = servicePointStr;
							}
						}
					}
				}
				else
				{
					bSuccess = false;
				}
			}
			catch (Exception ex)
			{
				bSuccess = false;
				CodeBehind.fnLogToFile("Exception in fnLoadEndPoints, Exception = " + ex.Message, CodeBehind.ERROR);
			}
			return bSuccess;
		}

		/// <summary>
		/// Sends QUATEFEN_SHARE_NOTIFICATION_BACKEND, with each field passed through
		/// SymmIOS.Encrypt. The endpoint is looked up for the current Username, so Username should
		/// be set first. Returns the call's result flag, or false on an exception.
		/// </summary>
		public bool fnSendSharingNotification(string strFiles, string strRecipients, string strFrom, string strAction = "", string strMsg = "")
		{
			bool bSuccess = true;
			try 
			{
				bool bHaveEndpoint = fnLoadEndPoints(this.Username);

				KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
				paraGenerator.fnAddParameter("to", SymmIOS.Encrypt(strRecipients, KSecure.Constants.IOSEXCHANGE), true);
				paraGenerator.fnAddParameter("from", SymmIOS.Encrypt(strFrom, KSecure.Constants.IOSEXCHANGE), true);
				paraGenerator.fnAddParameter("message", SymmIOS.Encrypt(strMsg, KSecure.Constants.IOSEXCHANGE), true);
				paraGenerator.fnAddParameter("filenames", SymmIOS.Encrypt(strFiles, KSecure.Constants.IOSEXCHANGE), true);
				// action is added only when given, while message is always sent, even when empty.
				if(!String.IsNullOrEmpty(strAction))
                {
					paraGenerator.fnAddParameter("action", SymmIOS.Encrypt(strAction, KSecure.Constants.IOSEXCHANGE), true);
                }
				string strRequest = paraGenerator.fnGetXml("parameters");

				KCommunicationsLayer commLayer = new KCommunicationsLayer();
				// Same endpoint order as in fnLoadIdentityDetails: the looked-up endpoint, then
				// WSURL, then Constants.WS_URL.
				if (bHaveEndpoint && !string.IsNullOrEmpty(serviceEndPoint))
				{
					commLayer.GWPWebServiceURL = serviceEndPoint;
				}
				else if (!string.IsNullOrEmpty(strURL))
				{
					commLayer.GWPWebServiceURL = strURL;
				}
				else
				{
					commLayer.GWPWebServiceURL = Constants.WS_URL;
				}
				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("CLIENT", "QUATEFEN_SHARE_NOTIFICATION_BACKEND", strRequest, true, 0);
				bSuccess = commResult.m_bResult;
			}
			catch (Exception ex)
			{
				bSuccess = false;
				CodeBehind.fnLogToFile("Exception in fnSendSharingNotification, Exception = " + ex.Message, CodeBehind.ERROR);
			}
			return bSuccess;
		}

		public PublicIdentity fnLoadPublicIdentity(string emailId)
		{
			PublicIdentity pub = null;
			
			try
			{
				if (pub == null)
				{
					pub = new PublicIdentity();
				}
				string strTimeStamp = "null";
				string strEmailAddressDatePair = "";
				string[] emailIdCollection = emailId.Split(';');
				for (int nIdx = 0; nIdx < emailIdCollection.Length; nIdx++)
				{
					string strEmail = emailIdCollection[nIdx];
					if (!string.IsNullOrEmpty(strEmail))
					{
						Asymm s = new Asymm();
						PublicIdentity pi = s.fnGetPublicIdentity(strEmail, "");
						if (pi != null)
						{
							strTimeStamp = pi.m_strTimeStamp;
						}

						strEmailAddressDatePair = strEmailAddressDatePair + strEmail + "," + strTimeStamp;
						strEmailAddressDatePair += ";";
						s = null;
					}
				}
				strEmailAddressDatePair = strEmailAddressDatePair.TrimEnd(new char[] { ';' });

				KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
				paraGenerator.fnAddParameter("strEmailAddressDatePair", strEmailAddressDatePair, true);
				string strError = "";
				string strResult = callWS("KEYS", "GET_ENCRYPTION_KEYS", paraGenerator.fnGetXml("gwp"), ref strError);

				// An empty reply means callWS failed or the server sent nothing; strError then
				// goes into m_strKeyStatus and the email is cleared.
				if (strResult.Length > 0)
				{
					//save the public keys resultset in key
					string strRegistered = "";
					string strNonRegistered = "";

					bool bSuccess = fnUpdatePublicKeys(strResult, ref strRegistered, ref strNonRegistered);
					
					// The registered and unregistered lists are matched by prefix, so this check
					// is only made for a single address; for several addresses the returned object
					// stays mostly empty.
					if (emailIdCollection.Length == 1)
					{
						Asymm a = new Asymm();
						// A registered address is read back from Asymm's local store, which
						// fnUpdatePublicKeys has just updated.
						if (strRegistered.StartsWith(emailId,StringComparison.OrdinalIgnoreCase))
						{
							pub = a.fnGetPublicIdentity(emailIdCollection[0], "");
						}
						else if (strNonRegistered.StartsWith(emailId, StringComparison.OrdinalIgnoreCase))
						{
							pub.m_strEmailId = emailId;
							pub.m_strKeyStatus = "unregistered";
						}
					}
					// When parsing failed, the raw server reply goes into m_strKeyStatus and
					// replaces any status set above.
					if (!bSuccess)
					{
						pub.m_strKeyStatus = strResult;
					}

				}
				else
				{
					pub.m_strEmailId = "";
					pub.m_strKeyStatus = strError;
				}
			}
			catch (Exception ex)
			{
				pub.m_strEmailId = "";
				pub.m_strKeyStatus = ex.Message;
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR, ex);
			}
			finally
			{
			}
			return pub;
		}

		/// <summary>
		/// Walks every key element of a GET_ENCRYPTION_KEYS reply; each key lists one or more email
		/// elements and a status. Status nokey appends the emails to strNonRegistered and deletes
		/// the local key file of the last one. Any other status appends them to strRegistered;
		/// changed updates the stored contact key, and new adds a fresh key with the modified date,
		/// mode and gwa/url merged in. Any exception, such as a missing keydata or type element,
		/// stops the walk and returns false.
		/// </summary>
		private bool fnUpdatePublicKeys(string strKeysXML, ref string strRegistered, ref string strNonRegistered)
		{
			bool bSuccess = true;
			XmlDocument doc = null;
			Asymm s = new Asymm();

			try
			{
				doc = new XmlDocument();
				doc.LoadXml(strKeysXML);

				XmlNodeList keyNodeList = doc.SelectNodes("//key");
				if (keyNodeList != null)
				{
					for (int nIdx = 0; nIdx < keyNodeList.Count; nIdx++)
					{
						XmlNode keyNode = keyNodeList[nIdx];
						if (keyNode != null)
						{
							string statusStr = "";
							XmlNode statusNode = keyNode.SelectSingleNode("status");
							if (statusNode != null)
							{
								statusStr = statusNode.InnerText;

								string strEmailList = "";
								string keyEmail = "";
								XmlNodeList emailNodeList = keyNode.SelectNodes("email");
								if (emailNodeList != null)
								{
									int nEmails = emailNodeList.Count;
									for (int nEmail = 0; nEmail < nEmails; nEmail++)
									{
										strEmailList += emailNodeList[nEmail].InnerText;
										keyEmail = emailNodeList[nEmail].InnerText;
										if (nEmail < (nEmails - 1))
										{
											strEmailList += ";";
										}
										else
                                        {
											if (!statusStr.Equals("nokey", StringComparison.CurrentCultureIgnoreCase))
											{
												strEmailList += ";";
											}
											else
                                            {
												//remove key if it already exists
												//so that if the user decides to register himself then the new key
												//can be obtained
												s.fnDeletePublicKeyFile(emailNodeList[nEmail].InnerText);
											}
                                        }
									}

									if (statusStr.Equals("nokey", StringComparison.CurrentCultureIgnoreCase))
									{
										strNonRegistered += strEmailList;
									}
									else
									{
										strRegistered += strEmailList;

										string modeStr = "";
										XmlNode modeNode = keyNode.SelectSingleNode("mode");
										if (modeNode != null)
										{
											modeStr = modeNode.InnerXml;

											// Case-sensitive; a Trial key lands in both lists, and
											// fnLoadPublicIdentity checks the registered list
											// first, so it still treats the address as registered.
											if (modeStr.Equals("Trial"))
											{
												strNonRegistered += strEmailList;
											}
										}

										XmlNode keyDataNode = keyNode.SelectSingleNode("keydata");
										string keyData = keyDataNode.InnerXml;

										string modifiedDateStr = "";
										XmlNode modifiedNode = keyNode.SelectSingleNode("modifieddate");
										if (modifiedNode != null)
										{
											modifiedDateStr = modifiedNode.InnerText;
										}

										XmlNode typeNode = keyNode.SelectSingleNode("type");
										string typeNodeString = typeNode.InnerText;

										string strGetKeyUrl = "";
										XmlNode gwaURLNode = keyNode.SelectSingleNode("gwa/url");
										if (gwaURLNode != null)
										{
											strGetKeyUrl = gwaURLNode.InnerText;
										}

										if (typeNodeString.Equals("domain"))
										{
											strEmailList = keyEmail.Substring(keyEmail.IndexOf('@') + 1);
										}

										if (statusStr.Equals("changed", StringComparison.CurrentCultureIgnoreCase))
										{
											// Apart from domain keys, the list passed here still
											// ends with a semicolon, whereas new keys have it
											// trimmed first.
											s.fnUpdateContactKey(strEmailList, keyData, modifiedDateStr, strGetKeyUrl);
										}

										if (statusStr.Equals("new", StringComparison.CurrentCultureIgnoreCase))
										{
											strEmailList = strEmailList.TrimEnd(new char[] { ';' });
											// The timestamp, mode and key URL are merged into the
											// key XML before it is saved.
											keyData = s.fnAddTimeStamptToKeyXML(keyData, modifiedDateStr, modeStr, strGetKeyUrl);
											s.fnAddPublicKey(strEmailList, keyData);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR, ex);
				bSuccess = false;
			}
			finally
			{
				doc = null;
			}
			return bSuccess;
		}

		/// <summary>
		/// Uses an admin login to fetch the decryption keys of another email. The first keydata
		/// element becomes the current key and every later one is added as an old key. On success,
		/// the resulting identity replaces any cached one for that email, with its public key
		/// extracted from the current key. On a failed call it returns null and fills strMessage;
		/// on success strMessage is left untouched.
		/// </summary>
		public QuatefenSettings fnGetSecureKeyUsingAdmin(string strAdminUID, string strAdminPWD, string strEmailId, ref string strMessage)
		{
			QuatefenSettings galSettings = null;
			XmlDocument doc = null;
			KCommunicationsLayer commLayer = null;
			try
			{
				bool bHaveEndpoint = fnLoadEndPoints(strEmailId);

				if (commLayer == null)
				{
					commLayer = new KCommunicationsLayer();
					// Uses the looked-up endpoint and falls back to WSURL when it is empty;
					// Constants.WS_URL is not tried here.
					commLayer.GWPWebServiceURL = this.serviceEndPoint;
					if (string.IsNullOrEmpty(this.serviceEndPoint))
					{
						commLayer.GWPWebServiceURL = strURL;
					}
				}
				KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
				string pwdCypher = SymmIOS.Encrypt(strAdminPWD, KSecure.Constants.IOSEXCHANGE);
				paraGenerator.fnAddParameter("admin_login_id", strAdminUID, true);
				paraGenerator.fnAddParameter("admin_login_password", pwdCypher, true);
				paraGenerator.fnAddParameter("strEmailAddress", strEmailId, true);
				
				string strRequest = paraGenerator.fnGetXml("parameters");
				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("KEYS", "GET_ADMIN_USER_DECRYPTION_KEYS", strRequest, false, 0);

				if (commResult.m_bResult)
				{
					doc = new XmlDocument();
					doc.LoadXml(commResult.m_strResultData);

					XmlNodeList nodes = doc.SelectNodes("//keydata");
					if (nodes != null)
					{
						galSettings = new QuatefenSettings();

						for (int nIdx = 0; nIdx < nodes.Count; nIdx++)
						{
							XmlNode keyNode = nodes[nIdx];

							if (nIdx == 0)
							{
								galSettings.Keys = keyNode.InnerText;
								galSettings.EmailId = strEmailId;
							}
							else
							{
								string strOldKey = keyNode.InnerText;
								galSettings.fnAddOldKey(strOldKey);
							}
						}
					}

					// UserPass holds the admin password, not a password of the target email.
					galSettings.UserPass = strAdminPWD;
					Asymm asymm = new Asymm();
					QuatefenIdentityContainer identity = new QuatefenIdentityContainer();
					identity.quatefenSettings = galSettings;
					identity.publicIdentity = new PublicIdentity();
					identity.publicIdentity.m_strKey = asymm.fnExtractPublicKey(galSettings.Keys);
					identity.publicIdentity.m_strEmailId = galSettings.EmailId;
					identity.listGroups = new List<GroupInfo>();

					if (dictQuatefenIdentityContainers.ContainsKey(strEmailId.ToLower()))
					{
						dictQuatefenIdentityContainers[strEmailId.ToLower()] = identity;
					}
					else
					{
						dictQuatefenIdentityContainers.Add(strEmailId.ToLower(), identity);
					}
				}
				else
                {
					strMessage = commResult.m_strMessage;
                }
			}
			catch (Exception ex)
			{
				galSettings = null;
				CodeBehind.fnLogToFile("Exception in fnGetSecureKeyUsingAdmin, Exception = " + ex.Message, CodeBehind.ERROR);
				strMessage = ex.Message;
			}
			finally
			{
				doc = null;
				commLayer = null;
			}
			return galSettings;
		}

		/// <summary>
		/// Returns the smallest TimeoutInMins among cached identities, or 30 when there are none.
		/// fnLoadIdentityDetails stores 0 when no timeout came back, so one such identity makes the
		/// result 0. Timeouts 45 and 20 give 20.
		/// </summary>
		public int getLeastTimeoutforLogin()
		{
			int nTimeout = 30;
			try
			{
				int nExpInMins = int.MaxValue;
				for (int Idx = 0; Idx < dictQuatefenIdentityContainers.Count; Idx++)
				{
					QuatefenIdentityContainer cont = dictQuatefenIdentityContainers.Values.ElementAt(Idx);
					if (cont.quatefenSettings.TimeoutInMins < nExpInMins)
					{
						nExpInMins = cont.quatefenSettings.TimeoutInMins;
					}
				}
				// int.MaxValue survives only when the dictionary is empty, and the default of 30
				// is then kept.
				if (nExpInMins != int.MaxValue)
				{
					nTimeout = nExpInMins;
				}
			}
			catch (Exception)
			{
			}
			return nTimeout;
		}

		/// <summary>
		/// Sends one command to WSURL, or to Constants.WS_URL when WSURL is empty, and ignores
		/// serviceEndPoint. Returns the result data, or an empty string on failure, with the server
		/// message or exception text written into strError.
		/// </summary>
		private string callWS(string destObject, string command, string commandParams, ref string strError)
		{
			string strRetVal = "";
			try
			{
				KCommunicationsLayer commLayer = new KCommunicationsLayer();

				if (string.IsNullOrEmpty(strURL))
				{
					commLayer.GWPWebServiceURL = Constants.WS_URL;
				}
				else
				{
					commLayer.GWPWebServiceURL = strURL;
				}
				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP(destObject, command, commandParams, false, 0);
				
				if (commResult.m_bResult)
				{
					strRetVal = commResult.m_strResultData;
				}
				else
				{
					strError = commResult.m_strMessage;
				}
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR);
			}
			return strRetVal;
		}

		public awsSettings fnGetAWSSettings(string email, List<awsSettings> lstSettings,string strUserHost = "")
        {
			awsSettings setting = null;
            try
            {
				for (int nIdx = 0; nIdx < lstSettings.Count; nIdx++)
				{
					awsSettings config = lstSettings[nIdx];
					if ((";" + config.emailId.ToLower()).Contains(";" + email.ToLower() + ";"))
					{
						setting = config;
						break;
					}
				}

				if (setting == null)
                {
					KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
					// Before any successful fnLoadIdentityDetails, username and password are still
					// empty strings here.
					paraGenerator.fnAddParameter("userid", this.username, true);
					paraGenerator.fnAddParameter("password", SymmIOS.Encrypt(password, KSecure.Constants.IOSEXCHANGE), true);
					if (!String.IsNullOrEmpty(strUserHost))
                    {
						paraGenerator.fnAddParameter("ip", strUserHost, true);
					}
                    else
                    {
						paraGenerator.fnAddParameter("ip", "", true);
					}
					paraGenerator.fnAddParameter("email", SymmIOS.Encrypt(email, KSecure.Constants.IOSEXCHANGE), true);

					string strRequest = paraGenerator.fnGetXml("parameters");

					KCommunicationsLayer commLayer = new KCommunicationsLayer();
					// Target order: serviceEndPoint, then WSURL, then Constants.WS_URL, with no
					// new endpoint lookup.
					if (!string.IsNullOrEmpty(serviceEndPoint))
					{
						commLayer.GWPWebServiceURL = serviceEndPoint;
					}
					else if (!string.IsNullOrEmpty(strURL))
					{
						commLayer.GWPWebServiceURL = strURL;
					}
					else
					{
						commLayer.GWPWebServiceURL = Constants.WS_URL;
					}

					KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("CLIENT", "AUTHENTICATE_USER_ACCOUNT_AND_GET_AWS_DETAILS", strRequest, true, 0);
					if (commResult.m_bResult)
					{
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(commResult.m_strResultData);

						XmlNode nodes = doc.SelectSingleNode("//clouddetails");
						if (nodes != null)
						{
							awsSettings sett = new awsSettings();
							XmlNode node = nodes.SelectSingleNode("region");
							if (node != null)
							{
								sett.region = node.InnerText;
							}

							XmlNode nodeBucket = nodes.SelectSingleNode("bucket");
							if (nodeBucket != null)
							{
								sett.bucket = nodeBucket.InnerText;
							}

							XmlNode cloudIDNode = nodes.SelectSingleNode("awslid");
							if (cloudIDNode != null)
							{
								string cipher = "";
								// The cloud id and secret arrive encrypted with the IOSEXCHANGE
								// constant and are stored in their decrypted form.
								KSecure.SymmIOS.Decrypt(cloudIDNode.InnerText, KSecure.Constants.IOSEXCHANGE, out cipher);
								sett.awslid = cipher;
							}

							XmlNode awspNode = nodes.SelectSingleNode("awsp");
							if (awspNode != null)
							{
								string cipher = "";
								KSecure.SymmIOS.Decrypt(awspNode.InnerText, KSecure.Constants.IOSEXCHANGE, out cipher);
								sett.awspassword = cipher;
							}

							for (int nIdx = 0; nIdx < lstSettings.Count; nIdx++)
							{
								awsSettings config = lstSettings[nIdx];
								// An existing entry with identical id, secret, bucket and region
								// takes this email instead of a second entry being added.
								if (config.awslid.Equals(sett.awslid) && config.awspassword.Equals(sett.awspassword) && config.bucket.Equals(sett.bucket) && config.region.Equals(sett.region))
								{
									setting = config;
									setting.emailId = setting.emailId + email + ";";
									break;
								}
							}

							if (setting == null)
							{
								setting = sett;
								// Appending the email with a trailing semicolon lets the next
								// lookup for this address match in the first loop, with no web
								// call.
								setting.emailId = setting.emailId + email + ";";
								lstSettings.Add(setting);
							}
						}
					}
				}
            }
            catch (Exception ex)
            {
				setting = null;
				KEventLogger.LogEventStatic("Exception in fnGetAWSSettings, Exception = " + ex.Message, KEventLogger.ERROR);
			}
			return setting;
        }

		/// <summary>
		/// Sends REGISTER_ME with the current culture name and the escaped email. These are placed
		/// in a hand-built gwp document that is passed through SymmIOS.Encrypt inside a parameters
		/// element. Returns an empty string on success, or the error text.
		/// </summary>
		public string fnSignup(string strEmail)
        {
			string strError = "";
            try
            {
				string language = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
				// CultureInfo.Name is empty for the invariant culture, which is the case this
				// fallback covers.
				if (string.IsNullOrEmpty(language))
				{
					//Assuming en-GB as default language
					language = "en_GB";
				}
				// SecurityElement.Escape turns XML special characters in the email into entities
				// so they cannot alter the hand-built markup; the language name is inserted as it
				// is.
				string cmdString = "<gwp><parameters><language>" + language + "</language><identity_email>" + System.Security.SecurityElement.Escape(strEmail) + "</identity_email></parameters></gwp>";
				cmdString = "<parameters>" + SymmIOS.Encrypt(cmdString, KSecure.Constants.IOSEXCHANGE) + "</parameters>";

				KCommunicationsLayer commLayer = new KCommunicationsLayer();

				if (!string.IsNullOrEmpty(strURL))
				{
					commLayer.GWPWebServiceURL = strURL;
				}
				else
				{
					commLayer.GWPWebServiceURL = Constants.WS_URL;
				}

				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("CLIENT", "REGISTER_ME", cmdString, false, 0);
				if (!commResult.m_bResult)
				{
					strError = commResult.m_strMessage;
				}
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR);
			}
			return strError;
		}

		/// <summary>
		/// Asks the GSS REVOKE_GET_STATUS command about one file id, sending the id and the file
		/// owner through SymmIOS.Encrypt. Returns the raw result data, or an empty string on a
		/// failed call or any exception, which is swallowed without logging.
		/// </summary>
		public string getRevocationStatus(GXKFile gxkFile, string strGXKId)
		{
			string revocationStatus = "";
			try
			{
				string strDestObject = "GSS";
				string strCommand = "REVOKE_GET_STATUS";
				string cmdString = "<parameters>";
				cmdString = cmdString + "<g>" + SymmIOS.Encrypt(strGXKId, KSecure.Constants.IOSEXCHANGE) + "</g>";
				cmdString = cmdString + "<e>" + SymmIOS.Encrypt(gxkFile.Owner, KSecure.Constants.IOSEXCHANGE) + "</e>";
				cmdString += "</parameters>";

				KCommunicationsLayer commLayer = null;
				string strGWPUrl = "";
				
				commLayer = new KCommunicationsLayer();
				// Looks up the owner's endpoint, which also overwrites serviceEndPoint for later
				// calls on this instance. The lookup's return value is ignored, and an empty
				// endpoint leaves the layer's URL unassigned.
				this.fnLoadEndPoints(gxkFile.Owner);
				strGWPUrl = this.ServiceEndPoint;
				if (strGWPUrl.Length > 0)
				{
					commLayer.GWPWebServiceURL = strGWPUrl;
				}
				
				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP(strDestObject, strCommand, cmdString, false, 0);
				if (commResult.m_bResult)
				{
					revocationStatus = commResult.m_strResultData;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
			}
			return revocationStatus;
		}

		/// <summary>
		/// Sends the login id and password, each passed through SymmIOS.Encrypt with ADPASSKEY,
		/// inside a parameters block that is itself encrypted with IOSEXCHANGE, to the OKTA AUTH
		/// command. In the reply's child elements, email is decrypted into strEmailId, and gp is
		/// decrypted into the returned username. The gp key is the email's cipher followed by its
		/// SHA512 hash. Returns an empty string on failure, with strError set from the server
		/// message or the exception.
		/// </summary>
		public string AuthenticateWithOkta(string strUsersEmail, string strOktaLoginId, string strPassword, string strURL, ref string strEmailId, ref string strError)
		{
			string strUsername = "";
			strError = "";
			try
			{
				string strDestObject = "OKTA";
				string strCommand = "AUTH";

				string strlidCipher = SymmIOS.Encrypt(strOktaLoginId, KSecure.Constants.ADPASSKEY);
				string strpwdCipher = SymmIOS.Encrypt(strPassword, KSecure.Constants.ADPASSKEY);
				
				string strEmailHash = SymmIOS.Encrypt(strOktaLoginId, KSecure.Constants.IOSEXCHANGE);
				string strHShKey = "";
				strHShKey = SimpleHash.ComputeHash(strEmailHash, "SHA512");

				string keyCipher = SymmIOS.Encrypt(KSecure.Constants.PMKEYKEY, strEmailHash + strHShKey);

				string strCommandParams = "<parameters><l>" + strlidCipher + "</l><p>" + strpwdCipher + "</p></parameters>";

				strCommandParams = "<parameters>" + SymmIOS.Encrypt(strCommandParams, KSecure.Constants.IOSEXCHANGE) + "</parameters>";

				KCommunicationsLayer commLayer = new KCommunicationsLayer();
				// Reuses an endpoint already known to this instance; only when none is known is
				// one looked up for strUsersEmail, and the result is used even if empty.
				if (!string.IsNullOrEmpty(serviceEndPoint))
				{
					commLayer.GWPWebServiceURL = serviceEndPoint;
				}
				else
				{
					this.fnLoadEndPoints(strUsersEmail);
					commLayer.GWPWebServiceURL = this.serviceEndPoint;
				}
				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP(strDestObject, strCommand, strCommandParams, false, 0);
				if (commResult.m_bResult)
				{
					CodeBehind.fnLogToFile("Got sucess from Okta Auth.", CodeBehind.INFO);
					strPassword = "";
					string strResultData = commResult.m_strResultData;
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(strResultData);
					XmlNode root = doc.DocumentElement;

					string fName = "";
					string lName = "";
					string email = "";

					// Children are handled by name in document order, so each recognised element
					// is decrypted as soon as it is reached.
					if (root.ChildNodes != null && root.ChildNodes.Count > 0)
					{
						for (int nIdx = 0; nIdx < root.ChildNodes.Count; nIdx++)
						{
							XmlNode node = root.ChildNodes[nIdx];
							if (node != null)
							{
								string name = node.Name;
								string innerText = node.InnerText;
								if (name.Equals("email", StringComparison.OrdinalIgnoreCase))
								{
									KSecure.SymmIOS.Decrypt(innerText, KSecure.Constants.IOSEXCHANGE, out email);
									strEmailId = email;
									CodeBehind.fnLogToFile("Got email from Okta Auth : " + strEmailId, CodeBehind.INFO);
								}
								if (name.Equals("firstname", StringComparison.OrdinalIgnoreCase))
								{
									KSecure.SymmIOS.Decrypt(innerText, KSecure.Constants.IOSEXCHANGE, out fName);
								}
								if (name.Equals("lastname", StringComparison.OrdinalIgnoreCase))
								{
									KSecure.SymmIOS.Decrypt(innerText, KSecure.Constants.IOSEXCHANGE, out lName);
								}
								// The gp key is built from strEmailId, so the email element must
								// come before gp in the reply; if gp comes first, the key uses
								// whatever value the caller passed in strEmailId.
								if (name.Equals("gp", StringComparison.OrdinalIgnoreCase))
								{
									string telg = SymmIOS.Encrypt(strEmailId, KSecure.Constants.IOSEXCHANGE);
									string hbg = "";
									hbg = SimpleHash.ComputeHash(telg, "SHA512");
									KSecure.SymmIOS.Decrypt(innerText, telg + hbg, out strUsername);
									if(!string.IsNullOrEmpty(strUsername))
                                    {
										// AuthUsername records the login id only when a non-empty
										// username was recovered.
										this.strAuthUsername = strOktaLoginId;
										CodeBehind.fnLogToFile("Got Quatefen Info from Okta Auth.", CodeBehind.INFO);
									}
									else
                                    {
										CodeBehind.fnLogToFile("Failed to get Quatefen Info from Okta Auth.", CodeBehind.ERROR);
									}
								}
							}
						}
					}
				}
				else
				{
					strError = commResult.m_strMessage;
				}
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				strUsername = "";
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR);
			}
			return strUsername;
		}

		/// <summary>
		/// Same exchange as AuthenticateWithOkta, but sent to the AD AUTH command. The endpoint is
		/// serviceEndPoint or, failing that, the strURL argument, with no endpoint lookup.
		/// </summary>
		public string AuthenticateWithAD(string strOktaLoginId, string strPassword, string strURL, ref string strEmailId, ref string strError)
		{
			string strUsername = "";
			strError = "";
			try
			{
				string strDestObject = "AD";
				string strCommand = "AUTH";

				string strlidCipher = SymmIOS.Encrypt(strOktaLoginId, KSecure.Constants.ADPASSKEY);
				string strpwdCipher = SymmIOS.Encrypt(strPassword, KSecure.Constants.ADPASSKEY);

				string strEmailHash = SymmIOS.Encrypt(strOktaLoginId, KSecure.Constants.IOSEXCHANGE);
				string strHShKey = "";
				strHShKey = SimpleHash.ComputeHash(strEmailHash, "SHA512");

				string keyCipher = SymmIOS.Encrypt(KSecure.Constants.PMKEYKEY, strEmailHash + strHShKey);

				string strCommandParams = "<parameters><l>" + strlidCipher + "</l><p>" + strpwdCipher + "</p></parameters>";

				strCommandParams = "<parameters>" + SymmIOS.Encrypt(strCommandParams, KSecure.Constants.IOSEXCHANGE) + "</parameters>";
				KCommunicationsLayer commLayer = new KCommunicationsLayer();
				
				if (!string.IsNullOrEmpty(serviceEndPoint))
				{
					commLayer.GWPWebServiceURL = serviceEndPoint;
				}
				else
				{
					// strURL here is the parameter, not the WSURL field; a null argument throws
					// and comes back in strError.
					if (strURL.Length > 0)
					{
						commLayer.GWPWebServiceURL = strURL;
					}
				}
				KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP(strDestObject, strCommand, strCommandParams, false, 0);
				if (commResult.m_bResult)
				{
					CodeBehind.fnLogToFile("Got sucess from AD Auth.", CodeBehind.INFO);
					strPassword = "";
					string strResultData = commResult.m_strResultData;
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(strResultData);
					XmlNode root = doc.DocumentElement;

					string fName = "";
					string lName = "";
					string email = "";

					if (root.ChildNodes != null && root.ChildNodes.Count > 0)
					{
						for (int nIdx = 0; nIdx < root.ChildNodes.Count; nIdx++)
						{
							XmlNode node = root.ChildNodes[nIdx];
							if (node != null)
							{
								string name = node.Name;
								string innerText = node.InnerText;
								if (name.Equals("email", StringComparison.OrdinalIgnoreCase))
								{
									KSecure.SymmIOS.Decrypt(innerText, KSecure.Constants.IOSEXCHANGE, out email);
									strEmailId = email;
									CodeBehind.fnLogToFile("Got email from AD Auth : " + strEmailId, CodeBehind.INFO);
								}
								if (name.Equals("firstname", StringComparison.OrdinalIgnoreCase))
								{
									KSecure.SymmIOS.Decrypt(innerText, KSecure.Constants.IOSEXCHANGE, out fName);
								}
								if (name.Equals("lastname", StringComparison.OrdinalIgnoreCase))
								{
									KSecure.SymmIOS.Decrypt(innerText, KSecure.Constants.IOSEXCHANGE, out lName);
								}
								// As in the Okta path, gp is decrypted with a key derived from
								// strEmailId, which relies on the email element appearing earlier
								// in the reply.
								if (name.Equals("gp", StringComparison.OrdinalIgnoreCase))
								{
									string telg = SymmIOS.Encrypt(strEmailId, KSecure.Constants.IOSEXCHANGE);
									string hbg = "";
									hbg = SimpleHash.ComputeHash(telg, "SHA512");
									KSecure.SymmIOS.Decrypt(innerText, telg + hbg, out strUsername);
									if (!string.IsNullOrEmpty(strUsername))
									{
										strAuthUsername = strOktaLoginId;
										CodeBehind.fnLogToFile("Got Quatefen Info from AD Auth.", CodeBehind.INFO);
									}
									else
									{
										CodeBehind.fnLogToFile("Failed to get Quatefen Info from AD Auth.", CodeBehind.ERROR);
									}
								}
							}
						}
					}
				}
				else
				{
					strError = commResult.m_strMessage;
				}
			}
			catch (Exception ex)
			{
				strError = ex.Message;
				strUsername = "";
				CodeBehind.fnLogToFile(ex.Message, CodeBehind.ERROR);
			}
			return strUsername;
		}

		/// <summary>
		/// Refreshes every locally stored contact key. It lists the .gpk files in the contacts
		/// folder, turns each file name into an email and sends GET_ENCRYPTION_KEYS in batches of
		/// 100. Each reply is passed to fnUpdatePublicKeys. A failed batch is logged and the next
		/// batch still runs; the method returns nothing.
		/// </summary>
		public void fnUpdatePublicKeysFromThread()
        {
			string strSourcePath = Path.Combine(Utility.fnGetAppBasePath(), Constants.CONTACTS);
			
			if (Directory.Exists(strSourcePath))
			{
				string strList = "";

				string[] files = Directory.GetFiles(strSourcePath, "*.gpk");
				int nBatch = 100;
				int nTotal = files.Length;
				// 250 files give 2 full batches and a remainder of 50, so nBatches becomes 3 and
				// the last batch holds 50 entries; 200 files give exactly 2 batches of 100, and 0
				// files give no batches.
				int nBatches = nTotal / nBatch;
				int nMod = nTotal % nBatch;
				
				if (nMod > 0)
				{
					nBatches++;
				}

				Asymm s = new Asymm();
				for (int i1 = 0; i1 < nBatches; i1++)
				{
					int nCount = nBatch;
					if ((i1 == (nBatches - 1)) && nMod > 0)
					{
						nCount = nMod;
					}
					strList = "";
					for (int i = 0; i < nCount; i++)
					{
						int nIdx = i + (i1 * nBatch);

						files[nIdx] = Path.GetFileName(files[nIdx]);
						string emailId = files[nIdx].Substring(0, files[nIdx].Length - 4);
						string strTimeStamp = "null";
						bool bReg = false;
						string strMode = "";
						string strGetKeyUrl = "";
						string keyData = s.fnGetPublicKey(emailId, ref strTimeStamp, ref bReg, ref strMode, ref strGetKeyUrl);

						strList += emailId;

						// Registered contacts are sent with the text null instead of their stored
						// timestamp.
						if (bReg)
						{
							strTimeStamp = "null";
						}

						strList = strList + "," + strTimeStamp;
						strList += ";";
					}
					if (strList.Length > 0)
					{
						string strRegistered = "";
						string strNonRegistered = "";
						strList = strList.TrimEnd(new char[] { ';' });
						CodeBehind.fnLogToFile("Calling web service from update public key thread.", KEventLogger.INFORMATION);

						KParameterXmlGenerator paraGenerator = new KParameterXmlGenerator();
						paraGenerator.fnAddParameter("strEmailAddressDatePair", strList, true);
						KCommunicationsLayer commLayer = new KCommunicationsLayer();
						// Only WSURL is applied here; the per-user endpoint is not consulted.
						if (!string.IsNullOrEmpty(strURL))
						{
							commLayer.GWPWebServiceURL = strURL;
						}
						commLayer.AllowedCertificates = lstAllowedCerts;
						KCommEventArgs commResult = commLayer.fnExecuteCommand_Sync_GWP("KEYS", "GET_ENCRYPTION_KEYS", paraGenerator.fnGetXml("gwp"), false, 0);

						if (commResult.m_bResult)
						{
							string strResult = commResult.m_strResultData;
							if (strResult.Length > 0)
							{
								bool bSuccess = fnUpdatePublicKeys(strResult, ref strRegistered, ref strNonRegistered);
							}
						}
						else
						{
							CodeBehind.fnLogToFile("Failed to get encryption key for query:" + strList, KEventLogger.ERROR);
							CodeBehind.fnLogToFile("Error:" + commResult.m_strMessage, KEventLogger.ERROR);
						}
					}
				}
				s = null;
			}
		}
		#endregion
	}
}
