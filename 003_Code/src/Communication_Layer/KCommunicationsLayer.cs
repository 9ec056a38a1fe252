/*
 * Sends an object name, command and XML parameter string to one of three SOAP endpoints (secure,
 * GWP, GMS) and turns each reply into a KCommEventArgs result. Synchronous calls build a fresh
 * client, set its proxy, timeout and TLS 1.2/1.3, call fnExecuteCommand and parse the reply.
 * Asynchronous calls store the request in fields and run the same work on a BackgroundWorker,
 * whose completion hands the shared m_objEventArgs to the registered callback. Proxy setup either
 * follows the system proxy with the logged-on user's credentials or, on the sync GWP path when
 * ProxyUrl is set, a configured proxy with a bypass list. ServicePointManager settings changed
 * here are process-wide, and MyPolicy supplies the server certificate check used by the sync GWP
 * call.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Collections.Generic;
using CommunicationLayer_GWPAuth.GWPSecureService;
using CommunicationLayer_GWPAuth.GWPService;
using CommunicationLayer_GWPAuth.GMSService;
using KSecure;
using KHelperFunctions;
using System.Net.Security;
using System.Xml;
using System.Security.Authentication;

namespace CommunicationLayer_GWPAuth
{
	/// <summary>
	/// Holds endpoint URLs, timeout, proxy settings and the state of one pending async request; an
	/// instance runs at most one async command at a time because it owns a single BackgroundWorker.
	/// </summary>
	public class KCommunicationsLayer
	{
		/// <summary>
		/// Shared by both async entry points; starting either while a previous command is still
		/// running makes RunWorkerAsync throw InvalidOperationException to the caller.
		/// </summary>
		private BackgroundWorker m_objBackgroundWorker = new BackgroundWorker();
		/// <summary>
		/// The request fields from here down to m_bAsyncGWP are written by the async entry points
		/// on the caller's thread and read by DoWork on the worker thread.
		/// </summary>
		private string m_strObjectName = "";
		private string m_strCommand = "";
		private string m_strXMLParameters = "";
		private string m_strSecureWebServiceURL = "https://secure.service.example/GWPSecureService.asmx";
		private string m_strGWPWebServiceURL = "https://gwp.service.example/GWPService.asmx";
		private string m_strGMSWebServiceURL = "https://gms.service.example/GMService.asmx";
		private string m_strServiceURL = "";
		private bool m_bAsyncGWP = false;
		/// <summary>
		/// Milliseconds, passed unchanged to each client's Timeout; 30000 means a call gives up
		/// after 30 seconds.
		/// </summary>
		private int m_nTimeOut = 30000;  //default value is 30 seconds        
		/// <summary>
		/// One instance reused for every async call: DoWork resets and refills it, and the same
		/// object reaches the callback, so a caller that keeps a reference sees it overwritten by
		/// the next async command.
		/// </summary>
		private KCommEventArgs m_objEventArgs = new KCommEventArgs();
		private EventHandler m_CallbackFunction;

		////////////////Proxy settings///////////////////////////
		private string m_strProxyUrl = "";
		private string m_strProxyUsername = "";
		private string m_strProxyPassword = "";
		private string m_strProxyDomain = "";
        /// <summary>
        /// Host names separated by comma, semicolon, space or pipe; only consulted by
        /// fnSetGivenProxy, which runs on the sync GWP path when ProxyUrl is set.
        /// </summary>
        private string m_strProxyBypassList;

        //added 06 March 2012, using secured socket transfer layer
        private bool m_bUseTLS12=true;

        private string m_strLogPath;

        KEventLogger eventLogger;

        /// <summary>
        /// Filled only when fnExecuteCommand_Sync_GWP catches an SSL/TLS failure; read it together
        /// with CertificateError.
        /// </summary>
        private CertData errorCert;
        List<CertData> lstAllowedCertificates;
		/// <summary>
		/// Reset to false at the start of each fnExecuteCommand_Sync_GWP call, so it reflects only
		/// the latest call.
		/// </summary>
		private bool m_bCertificateError;
        #region Properties

        public string GWPWebServiceURL
		{
            get
            {
                return m_strGWPWebServiceURL;
            }
            set
            {
                m_strGWPWebServiceURL = value;
            }
        }

        public string GWPSecureWebServiceURL
        {
            get
            {
                return m_strSecureWebServiceURL;
            }
            set
            {
                m_strSecureWebServiceURL = value;
            }
        }
        /// <summary>
        /// Must be set before an async command completes: the completion handler invokes it without
        /// a null check, passing this layer and the shared result.
        /// </summary>
        public EventHandler CommunicationCompletionCallbackFunctionName
        {
            get
            {
                return m_CallbackFunction;
            }
            set
            {
                m_CallbackFunction = value;
            }
        }
        /// <summary>
        /// Read when each call starts, so a change affects only calls made afterwards.
        /// </summary>
        public int NTimeOut
        {
            get
            {
                return m_nTimeOut;
            }
            set
            {
                m_nTimeOut = value;
            }
        }
        public string ProxyUrl
        {
            get
            {
                return m_strProxyUrl;
            }
            set
            {
                m_strProxyUrl = value;
            }
        }
        /// <summary>
        /// Explicit proxy credentials are built only when both username and password are non-empty;
        /// otherwise the logged-on user's network credentials go to the proxy.
        /// </summary>
        public string ProxyUsername
        {
            get
            {
                return m_strProxyUsername;
            }
            set
            {
                m_strProxyUsername = value;
            }
        }
        public string ProxyPassword
        {
            get
            {
                return m_strProxyPassword;
            }
            set
            {
                m_strProxyPassword = value;
            }
        }
        public string ProxyDomain
        {
            get
            {
                return m_strProxyDomain;
            }
            set
            {
                m_strProxyDomain = value;
            }
        }
        public string ProxyBypassList
        {
            get
            {
                return m_strProxyBypassList;
            }
            set
            {
                m_strProxyBypassList = value;
            }
        }

        public bool UseTLS12
        {
            get
            {
                return m_bUseTLS12;
            }
            set
            {
                m_bUseTLS12 = value;
            }
        }

        // added 23 /feb/2012

        public string LogPath
        {
            get
            {
                return m_strLogPath;
            }
            set
            {
                m_strLogPath = value;
            }
        }

        public KEventLogger EventLogger
        {
            get
            {
                return eventLogger;
            }
            set
            {
                eventLogger = value;
            }
        }

        public CertData ErrorCertificate
        {
            get
            {
                return errorCert;
            }
            set
            {
                errorCert = value;
            }
        }

        public List<CertData> AllowedCertificates
        {
            get
            {
                return lstAllowedCertificates;
            }
            set
            {
                lstAllowedCertificates = value;
            }
        }

        public bool CertificateError
        {
            get
            {
                return m_bCertificateError;
            }
            set
            {
                m_bCertificateError = value;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Wires the worker events once; enabling cancellation lets fnCancelCurrentCommand call
        /// CancelAsync without it throwing InvalidOperationException.
        /// </summary>
        public KCommunicationsLayer()
		{
			m_objBackgroundWorker.WorkerReportsProgress = true;
			m_objBackgroundWorker.WorkerSupportsCancellation = true;

			m_objBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(m_objBackgroundWorker_DoWork);
			m_objBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(m_objBackgroundWorker_ProgressChanged);
			m_objBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_objBackgroundWorker_RunWorkerCompleted);
		}

		#endregion
		#region Internal flow

		/// <summary>
		/// Runs on a thread-pool thread and never checks CancellationPending, so a cancelled
		/// command still finishes its web call and only the callback is suppressed.
		/// </summary>
		private void m_objBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// The secure client is built and given the stored URL even on the GWP path, where only
			// the GWP client below is actually called.
			GWPSecureService.GWPSecureService objService = new GWPSecureService.GWPSecureService();
			objService.Url = m_strServiceURL;
			fnSetCredentialsAndProxy(objService); //For proxy 
			// Resetting the shared result first means a failure yields false with the new
			// exception message and empty data rather than leftovers from the previous call.
			m_objEventArgs.m_bResult = true;
			m_objEventArgs.m_strMessage = "";
			m_objEventArgs.m_strResultData = "";
			try
			{
				// Process-wide setting; it applies to every later HTTP request in the application,
				// not only to this client.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
				objService.Timeout = m_nTimeOut; //Timeout       

				string strfnResult;
				// Set by the entry point: true routes the call to the GWP service with its own
				// proxy setup, false to the secure service.
				if (m_bAsyncGWP)
				{
					GWPService.GWPService objGWPService = new GWPService.GWPService();
					objGWPService.Url = m_strServiceURL;
					fnSetCredentialsAndProxyGWP(objGWPService);
					objGWPService.Timeout = m_nTimeOut;
					strfnResult = objGWPService.fnExecuteCommand(m_strObjectName, m_strCommand, m_strXMLParameters);
				}
				else
					strfnResult = objService.fnExecuteCommand(m_strObjectName, m_strCommand, m_strXMLParameters);

				// Parse errors are swallowed inside fnParseResult, which leaves m_bResult false
				// with the empty message and data set above.
				m_objEventArgs.fnParseResult(strfnResult);
			}
			catch (Exception exp)
			{
				// Timeouts, SOAP faults and TLS failures all end here as a false result that
				// carries only the exception message.
				m_objEventArgs.m_strMessage = exp.Message;
				m_objEventArgs.m_strResultData = "";
				m_objEventArgs.m_bResult = false;
			}
		}

		private void m_objBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		/// <summary>
		/// The callback is skipped when fnCancelCurrentCommand requested cancellation, even though
		/// the web call has already finished.
		/// </summary>
		private void m_objBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (m_objBackgroundWorker.CancellationPending == false)
			{
				m_CallbackFunction(this, m_objEventArgs);
			}
		}
		#endregion

		#region Internal Methods

		/// <summary>
		/// Executes Web Service command Async on Secure server.
		/// </summary>
		public void fnExecuteCommand_Async_Secure(string strObjectName, string strCommand, string strXMLParameters)
		{
			try
			{
				// Stored in fields because DoWork receives nothing from this method; the worker
				// reads them after RunWorkerAsync starts.
				m_strObjectName = strObjectName;
				m_strCommand = strCommand;
				m_strXMLParameters = strXMLParameters;
				m_strServiceURL = m_strSecureWebServiceURL;
				m_bAsyncGWP = false;

				// If a command is still running this throws InvalidOperationException, which the
				// catch below passes on unchanged.
				m_objBackgroundWorker.RunWorkerAsync();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Executes Web Service command Async on GWP server.
		/// </summary>
		public void fnExecuteCommand_Async_GWP(string strObjectName, string strCommand, string strXMLParameters)
		{
			try
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
				m_strObjectName = strObjectName;
				m_strCommand = strCommand;
				m_strXMLParameters = strXMLParameters;
				// Unlike the sync GWP call, this path ignores ProxyUrl; DoWork configures the GWP
				// client from the system proxy only.
				m_strServiceURL = m_strGWPWebServiceURL;
				m_bAsyncGWP = true;

				m_objBackgroundWorker.RunWorkerAsync();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Executes Web Service command Sync on Secure server.
		/// </summary>
		public KCommEventArgs fnExecuteCommand_Sync_Secure(string strObjectName, string strCommand, string strXMLParameters)
		{
			// Each sync call owns its result and client, so it does not touch the shared async
			// state and can run while an async command is in flight.
			KCommEventArgs objEventArgs = new KCommEventArgs();
			GWPSecureService.GWPSecureService objService = new GWPSecureService.GWPSecureService();
			objService.Url = m_strSecureWebServiceURL;

			// The return code is ignored; if proxy setup throws, the call is still made without
			// the proxy settings from that method.
			fnSetCredentialsAndProxy(objService); //For proxy 

			objEventArgs.m_bResult = true;
			objEventArgs.m_strMessage = "";
			objEventArgs.m_strResultData = "";
			try
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
				objService.Timeout = m_nTimeOut; //Timeout       
				string strfnResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);
				objEventArgs.fnParseResult(strfnResult);
			}
			catch (Exception exp)
			{
				objEventArgs.m_strMessage = exp.Message;
				objEventArgs.m_strResultData = "";
				objEventArgs.m_bResult = false;
			}
			return objEventArgs;
		}

        /// <summary>
        /// Executes Web Service command Sync on GWP server.
        /// </summary>
        public KCommEventArgs fnExecuteCommand_Sync_GWP(string strObjectName, string strCommand, string strXMLParameters, bool parseSecured = false, int nParseType = 0)
        {
            // Unlike the other sync calls, this one can decrypt the reply, installs a certificate
            // validation callback and records certificate failures.
            KCommEventArgs objEventArgs = new KCommEventArgs();
            GWPService.GWPService objService = new GWPService.GWPService();
            objService.Url = m_strGWPWebServiceURL;

            string strError = "";

            // An explicit ProxyUrl selects the configured proxy and bypass list; otherwise the
            // system proxy is used as in the other calls.
            if (string.IsNullOrEmpty(m_strProxyUrl))
            {
                if (fnSetCredentialsAndProxyGWP(objService) != 0)
                {
                    // A non-zero code means the proxy step threw; the service is then not called
                    // and this text becomes the result message.
                    strError = "Failed to set credentials and proxy for web service client"; //For proxy 
                }
            }
            else
            {
                if (fnSetGivenProxy(objService) != 0)
                {
                    strError = "Failed to set given proxy and credentials for web service client";
                }
            }

            objEventArgs.m_bResult = true;
            objEventArgs.m_strMessage = "";
            objEventArgs.m_strResultData = "";
            m_bCertificateError = false;

            // A new policy per call; its callback rejects any server certificate for which the
            // platform reported policy errors.
            MyPolicy policyCert = new MyPolicy();

            // The validation callback assigned below is process-wide and stays in force for later
            // HTTPS requests from any caller until it is replaced.
            try
            {
                objService.Timeout = m_nTimeOut;

                //Adding server cert validation code
                ServicePointManager.ServerCertificateValidationCallback = policyCert.ValidateServerCertificate;

                if (string.IsNullOrEmpty(strError))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                    string strfnResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);

                    // parseSecured takes precedence over nParseType; for example parseSecured
                    // false with nParseType 1 selects fnParseResultIOS, and any other nParseType
                    // selects fnParseResult.
                    if (parseSecured)
                    {
                        // The bool returned here is ignored; success shows only through m_bResult
                        // and m_strResultData.
                        objEventArgs.fnParseResultForClients(strfnResult);
                    }
                    else
                    {
                        if (nParseType == 1)
                        {
                            objEventArgs.fnParseResultIOS(strfnResult);
                        }

                        else
                        {
                            objEventArgs.fnParseResult(strfnResult);
                        }
                    }
                }
                else
                {
                    objEventArgs.m_strMessage = strError;
                    objEventArgs.m_strResultData = "";
                    objEventArgs.m_bResult = false;
                }
            }
            catch (Exception exp)
            {
                // Prefixing the exception type, as in "System.Net.WebException" then a line break
                // and the message, lets callers tell transport errors from other failures.
                objEventArgs.m_strMessage = exp.GetType().ToString() + "\r\n" + exp.Message;
                objEventArgs.m_strResultData = "";
                objEventArgs.m_bResult = false;

                // A TLS failure is recognised by the message text together with an inner
                // exception; only then are CertificateError and ErrorCertificate updated.
                if (exp.Message.Contains("SSL/TLS") && exp.InnerException != null)
                {
                    ErrorCertificate = policyCert.errCert;
                    m_bCertificateError = true;
                }
            }
            return objEventArgs;
        }

		/// <summary>
		/// Cancel the current asycn command
		/// </summary>
		public void fnCancelCurrentCommand()
		{
			// CancelAsync only sets CancellationPending; the running web call is not interrupted,
			// and the completion handler then skips the callback. When the worker is idle nothing
			// happens.
			if (m_objBackgroundWorker.IsBusy)
			{
				m_objBackgroundWorker.CancelAsync();
			}
		}
		#endregion

		#region Private functions
		/// <summary>
		/// Sets the client credentials throug default credentials which will inherit
		/// username and password which is used to loggin on windows
		/// </summary>
		public int fnSetCredentialsAndProxy(GWPSecureService.GWPSecureService objService)
		{
			// Returns 0 on success and -1 if anything throws, for example when objService.Url is
			// null or not an absolute URI so new Uri fails.
			int nResult = 0;
			try
			{
				//If no proxy settings are there, use the default credentials
				//otherwise let proxy go thru default credentails
				IWebProxy sysProxy = default(IWebProxy);
				sysProxy = WebRequest.GetSystemWebProxy();
              
                Uri testURI = new Uri(objService.Url);
				Uri targettURI = default(Uri);
				// GetProxy returns the target URI itself when no proxy applies to it, so a
				// different URI means requests will go through the system proxy.
				targettURI = sysProxy.GetProxy(testURI);
				//proxy is not used
				if ((testURI != targettURI))
				{
					// The proxy receives the logged-on user's network credentials so an
					// authenticating proxy can be passed without asking for a password.
					sysProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
					objService.Proxy = sysProxy;
					System.Net.ServicePointManager.Expect100Continue = false;
				}
				else
				{
					try
					{
					}
					finally
					{
						objService.Proxy = null; //This is to eliminate VS warning for empty try-catch
					}
				}
				// Process-wide; disabling it makes requests send their SOAP body at once instead
				// of waiting for a 100 Continue reply.
				System.Net.ServicePointManager.Expect100Continue = false;
			}
			catch (Exception exc)
			{
				nResult = -1;
			}
			return nResult;

		}

		/// <summary>
		/// Sets the client credentials throug default credentials which will inherit
		/// username and password which is used to loggin on windows
		/// </summary>
		public int fnSetCredentialsAndProxyGWP(GWPService.GWPService objService)
		{
			// Same system-proxy logic as fnSetCredentialsAndProxy for the GWP client type; a
			// change to one should be made in all three variants.
			int nResult = 0;
			try
			{
				//If no proxy settings are there, use the default credentials
				//otherwise let proxy go thru default credentails
				IWebProxy sysProxy = default(IWebProxy);
				sysProxy = WebRequest.GetSystemWebProxy();

				Uri testURI = new Uri(objService.Url);
				Uri targettURI = default(Uri);
				targettURI = sysProxy.GetProxy(testURI);
				//proxy is not used
				if ((testURI != targettURI))
				{
					sysProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
					objService.Proxy = sysProxy;
					System.Net.ServicePointManager.Expect100Continue = false;
				}
				else
				{
					try
					{
					}
					finally
					{
						objService.Proxy = null; //This is to eliminate VS warning for empty try-catch
					}
				}
				System.Net.ServicePointManager.Expect100Continue = false;
			}
			catch (System.Exception exc)
			{
				nResult = -1;
			}
			return nResult;

		}


		/// <summary>
		/// Sets the configured proxy and its credentials on the client,
		/// unless the service host is in the bypass list
		/// </summary>
		private int fnSetGivenProxy(GWPService.GWPService objService)
		{
			// Returns -1 if ProxyUrl is not a valid URI or anything else throws before assignment,
			// in which case the client's proxy is left as it was.
			int nResult = 0;
			try
			{
				WebProxy prox = new WebProxy(new Uri(m_strProxyUrl));
				// A username without a password, or the reverse, falls back to the logged-on
				// user's credentials.
				if (!string.IsNullOrEmpty(m_strProxyUsername) && !string.IsNullOrEmpty(m_strProxyPassword))
				{
					NetworkCredential nwCredential = new NetworkCredential(m_strProxyUsername, m_strProxyPassword);
					if (!string.IsNullOrEmpty(m_strProxyDomain))
					{
						nwCredential.Domain = m_strProxyDomain;
					}
					prox.Credentials = nwCredential;
				}
				else
				{
					prox.Credentials = CredentialCache.DefaultNetworkCredentials;
				}

				bool bbypass = false;
                if (!string.IsNullOrEmpty(m_strProxyBypassList))
                {
                    //Bypass the domain
                    try
                    {
                        if (!string.IsNullOrEmpty(m_strProxyBypassList))
                        {
                            Uri testURI = new Uri(objService.Url);

                            // Example: the list "hostA; hostB" splits into "hostA" and "hostB",
                            // and a service URL whose host is HOSTB matches, so no proxy is used;
                            // matching is whole-host only, with no wildcard or suffix rule.
                            char[] delimiters = new char[] { ',', ';', ' ', '|' };
                            string[] words = m_strProxyBypassList.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                            string strhost = testURI.Host;
                            foreach (string strDomain in words)
                            {
                                if (strDomain.Equals(strhost, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    bbypass = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A failure while reading the bypass list returns -1, while bbypass stays
                        // false, so the configured proxy is still assigned below.
                        nResult = -1;
                    }


                }
				if (!bbypass)
				{
                    objService.Proxy = prox;
				}
				else
				{
					// The host matched the bypass list, so any proxy on the client is cleared.
					objService.Proxy = null;
				}
                System.Net.ServicePointManager.Expect100Continue = false;
			}
			catch
			{
				nResult = -1;
			}
			return nResult;

		}



		/// <summary>
		/// Executes Web Service command Sync on GMS server.
		/// </summary>
		public KCommEventArgs fnExecuteCommand_Sync_GMS(string strObjectName, string strCommand, string strXMLParameters, bool parseSecured = false)
		{
			// Mirrors fnExecuteCommand_Sync_Secure against the GMS endpoint, parsing the
			// gms-rooted reply unless parseSecured asks for the decrypting parser.
			KCommEventArgs objEventArgs = new KCommEventArgs();
			GMSService.GMService objService = new GMSService.GMService();
			objService.Url = m_strGMSWebServiceURL;

			// The return code is ignored, as in the secure sync call.
			fnSetCredentialsAndProxyGMS(objService); //For proxy 

			objEventArgs.m_bResult = true;
			objEventArgs.m_strMessage = "";
			objEventArgs.m_strResultData = "";
			try
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
				objService.Timeout = m_nTimeOut; //Timeout
				string strfnResult = objService.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);
				if (parseSecured)
				{
					objEventArgs.fnParseResultForClients(strfnResult);
				}
				else
				{
					objEventArgs.fnParseResultGMS(strfnResult);
				}
			}
			catch (Exception exp)
			{
				objEventArgs.m_strMessage = exp.Message;
				objEventArgs.m_strResultData = "";
				objEventArgs.m_bResult = false;
			}
			return objEventArgs;
		}




		/// <summary>
		/// Sets the client credentials throug default credentials which will inherit
		/// username and password which is used to loggin on windows
		/// </summary>
		private int fnSetCredentialsAndProxyGMS(GMSService.GMService objService)
		{
			// Same system-proxy logic as fnSetCredentialsAndProxy for the GMS client type.
			int nResult = 0;
			try
			{
				//If no proxy settings are there, use the default credentials
				//otherwise let proxy go thru default credentails
				IWebProxy sysProxy = default(IWebProxy);
				sysProxy = WebRequest.GetSystemWebProxy();
				Uri testURI = new Uri(objService.Url);
				Uri targettURI = default(Uri);
				targettURI = sysProxy.GetProxy(testURI);
				//proxy is not used
				if ((testURI != targettURI))
				{
					sysProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
					objService.Proxy = sysProxy;
					System.Net.ServicePointManager.Expect100Continue = false;
				}
				else
				{
					try
					{
					}
					finally
					{
						objService.Proxy = null; //This is to eliminate VS warning for empty try-catch
					}
				}
				System.Net.ServicePointManager.Expect100Continue = false;
			}
			catch (Exception exc)
			{
				nResult = -1;
			}
			return nResult;

		}

		#endregion
	}

	//Added code for certificate validation 23 FEB 2012
	public class MyPolicy : System.Net.ICertificatePolicy
	{
		List<CertData> lstAllowedCerts;

		public CertData errCert;

		public List<CertData> AllowedCerts
		{
			get
			{
				return lstAllowedCerts;
			}
			set
			{
				lstAllowedCerts = value;
			}
		}

		public MyPolicy() : base()
		{

		}

		/// <summary>
		/// Accepts a certificate only when the platform reported no policy errors; a name mismatch,
		/// an untrusted chain or a missing certificate all return false and make the request fail
		/// with a TLS error.
		/// </summary>
		public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
            bool bValidate = true;

            try
            {
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    bValidate = false;
                }
                else
                {
                    bValidate = true;
                }
            }
            catch(Exception exp)
            {

            }

			return bValidate;

		}


		/// <summary>
		/// The ICertificatePolicy form of the same rule: only problem code 0 is accepted.
		/// </summary>
		public bool CheckValidationResult(ServicePoint srvPoint, System.Security.Cryptography.X509Certificates.X509Certificate certificate, WebRequest request, int certificateProblem)
		{
			return certificateProblem == 0;
		}
	}

	/// <summary>
	/// Certificate details kept as strings; GetXML and setXML convert them to and from a cert
	/// fragment.
	/// </summary>
	public class CertData
	{
		public string strSerialNumberString;

		public string strIssuedBy;
		public string strName;
		public string strDateTime;

		public string GetXML()
		{
			// Output shape is cert containing sn, issuer, cn and dt, each value wrapped in CDATA
			// so characters such as < and & need no escaping; a null field becomes an empty
			// element.
			string strCertXML = "<cert>";

			try
			{
				strCertXML += "<sn><![CDATA[" + strSerialNumberString + "]]></sn>";
				strCertXML += "<issuer><![CDATA[" + strIssuedBy + "]]></issuer>";
				strCertXML += "<cn><![CDATA[" + strName + "]]></cn>";
				strCertXML += "<dt><![CDATA[" + strDateTime + "]]></dt>";

				strCertXML += "</cert>";
			}
			catch(Exception exp)
			{

			}
			return strCertXML;
		}

		/// <summary>
		/// Reads each child of the root by name, so element order does not matter and unknown or
		/// empty elements are skipped, leaving those fields unchanged; the result is true in every
		/// case, including XML that fails to load.
		/// </summary>
		public bool setXML(string strXML)
		{
			bool bResult = true;
			try
			{
				XmlDocument dom = new XmlDocument();
				dom.LoadXml(strXML);

				if (dom.DocumentElement.ChildNodes != null)
				{
					for ( int i = 0; i < dom.DocumentElement.ChildNodes.Count; ++i )
					{
						XmlNode nd = dom.DocumentElement.ChildNodes[i];
						// CDATA content counts as InnerText, so a value written by GetXML comes
						// back as it was.
						if (!string.IsNullOrEmpty(nd.InnerText))
						{
							switch (nd.Name)
							{
								case "sn":
									strSerialNumberString = nd.InnerText;
									break;

								case "issuer":
									strIssuedBy = nd.InnerText;
									break;

								case "cn":
									strName = nd.InnerText;
									break;

								case "dt":
									strDateTime = nd.InnerText;
									break;

								default:
									break;
							}
						}
						
					}
				}
			}
			catch (Exception exp)
			{

			}
			
			return bResult;
		}
	}
}
