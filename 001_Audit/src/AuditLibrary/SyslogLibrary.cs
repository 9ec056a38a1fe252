/*
 * Sets up a process-wide Serilog syslog logger from a per-site XML configuration, and separately
 * queues single log entries as encrypted task files. fnInitialize finds the site's appliance
 * folder and reads the enabled flag, server, port, protocol and facility, decrypting the protocol
 * and facility. It then flushes the current static Log.Logger and builds a new one with a sink
 * chosen by protocol. fnSyslog writes through that shared static logger, so its messages go
 * wherever the last fnInitialize call pointed it. CreateSyslogTask does not use the logger; it
 * writes one encrypted file per message and reports whether it did.
 */
using KHelperFunctions;
using KSecure;
using PMManager;
using Serilog;
using Serilog.Sinks.Syslog;
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;


namespace AuditLibrary
{
    /// <summary>
    /// Every member is static, and the only state shared between calls is Serilog's static
    /// Log.Logger.
    /// </summary>
    public class SecureSysLogger
    {
        public static void fnInitialize(string strSiteName = "")
        {
            // These defaults are kept when the config file is missing or a read throws part way
            // through; with syslogEnabled false the second block only closes the logger.
            string serverProtocol = "UDP";
            string serverIpAddress = "127.0.0.1";
            string facility = "Local0";
            bool syslogEnabled = false;
            int serverPort = 514;

            // A failure while reading is logged and swallowed, so any values read before the
            // exception stay and the rest keep their defaults, and the logger block below still
            // runs.
            try
            {
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", strSiteName);
                if (!string.IsNullOrEmpty(strApplianceFolder))
                {
                    // Empty entries are dropped, so a trailing backslash adds no empty segment:
                    // "C:\appliancefolder\siteA\appliance\" splits into four parts, and the
                    // second-to-last, "siteA", is taken.
                    string[] strLogPathParts = strApplianceFolder.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (strLogPathParts.Count() > 2)
                    {
                        strSiteName = strLogPathParts[strLogPathParts.Count() - 2];
                    }
                }
                else
                {
                    // With no site-specific folder, the path is built from the root: "D:\roots"
                    // gains a backslash and, with site "siteA", becomes
                    // "D:\roots\siteA\appliance"; an empty site name is skipped by Path.Combine,
                    // giving "D:\roots\appliance".
                    string strApplianceRootFolder = ConfigReader.ConfigReader.fnReadWebConfigData("applianceRootfolder", "");
                    if (string.IsNullOrEmpty(strApplianceRootFolder))
                        strApplianceRootFolder = @"C:\appliancefolder\";
                    if (!strApplianceRootFolder.EndsWith(@"\"))
                        strApplianceRootFolder += @"\";
                    strApplianceFolder = Path.Combine(strApplianceRootFolder, strSiteName, "appliance");
                }
                string fileGssConfig;
                // From here both variables hold the full path of the config file, not the folder.
                fileGssConfig = strApplianceFolder = Path.Combine(strApplianceFolder, "QuatefenConfig.xml");

                if (File.Exists(fileGssConfig))
                {
                    KConfigMgr objConfigMgr = new KConfigMgr(fileGssConfig, true);
                    syslogEnabled = objConfigMgr.fnGetBooleanValue("syslog", "syslog_enabled", "");
                    serverIpAddress = objConfigMgr.fnGetStringValue("syslog", "syslogserver", "");
                    serverPort = objConfigMgr.fnGetIntValue("syslog", "syslogserverport", "");
                    string encryptedProtocol = objConfigMgr.fnGetStringValue("syslog", "syslogserverprotocol", "");
                    // An empty stored value keeps the "UDP" default; otherwise the decrypted text
                    // must be exactly "TCP", "TLS" or "UDP" to match the switch below, and any
                    // other text, such as "tcp", falls to the UDP default.
                    if (!string.IsNullOrEmpty(encryptedProtocol))
                    {
                        string protocol;
                        SymmIOS.Decrypt(encryptedProtocol, Constants.IOSEXCHANGE, out protocol);
                        serverProtocol = protocol;
                    }

                    string encryptedFacility = objConfigMgr.fnGetStringValue("syslog", "syslogfacility", "");
                    // The decrypted facility name is matched case-sensitively by fnSelectFacility,
                    // and unknown names end up as Local0.
                    if (!string.IsNullOrEmpty(encryptedFacility))
                    {
                        string decryptedFacility;
                        SymmIOS.Decrypt(encryptedFacility, Constants.IOSEXCHANGE, out decryptedFacility);
                        facility = decryptedFacility;
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs("Exception in syslog fnInitialize: " + e.Message);
                KHelper.fnCaptureExceptionToLogs("Quatefen Hybrid Service", "Exception", MethodInfo.GetCurrentMethod().ToString(), e, e.Message);
            }

            try
            {
                // The previous logger is flushed and closed before replacement, so repeated calls
                // do not leave the old sink holding queued events; when syslog is disabled,
                // closing also leaves Serilog's silent logger in place.
                if (Log.Logger != null)
                    Log.CloseAndFlush();
                if (syslogEnabled)
                {
                    LoggerConfiguration serilogSyslogLogger = new LoggerConfiguration();

                    Facility syslogFacility = fnSelectFacility(facility);
                    switch (serverProtocol)
                    {
                        case "TCP":
                            // RFC-5424  MESSAGE FORMAT
                            // OCTET COUNTING FRAMING
                            serilogSyslogLogger.WriteTo.TcpSyslog(serverIpAddress, serverPort, null, FramingType.OCTET_COUNTING, SyslogFormat.RFC5424, syslogFacility);
                            break;
                        // TLS uses the same RFC 5424 and octet-counting framing as TCP but through
                        // a config object, so that certificate validation can be hooked in.
                        case "TLS":
                            try
                            {
                                var config = new Serilog.Sinks.Syslog.SyslogTcpConfig
                                {
                                    Host = serverIpAddress,
                                    Port = serverPort,
                                    Formatter = new Rfc5424Formatter(syslogFacility),
                                    Framer = new MessageFramer(FramingType.OCTET_COUNTING),
                                    UseTls = true,
                                    CertValidationCallback = ValidationCallback
                                };
                                serilogSyslogLogger.WriteTo.TcpSyslog(config);
                            }
                            catch (Exception ex)
                            {
                                // If building the TLS sink throws, the error is logged and the
                                // configuration has no sink, so the logger created below accepts
                                // events but sends them nowhere.
                                KHelper.fnCaptureExceptionToLogs("AuditLibrary", "Syslog", "fnInitialize", ex, ex.Message);
                            }
                            break;
                        case "UDP":
                        // The default case catches any protocol text not matched above, so an
                        // unreadable or misspelled protocol still sends over UDP.
                        default:
                            serilogSyslogLogger.WriteTo.UdpSyslog(serverIpAddress, serverPort, null, SyslogFormat.RFC3164, syslogFacility); // RFC-5424 FORMAT NOT SUPPORTED BY SOME WINDOWNS MACHINE & REASON NOT CONFIRMED
                            break;
                    }
                    // Replaces the global logger for every caller in the process, including later
                    // fnSyslog calls.
                    Log.Logger = serilogSyslogLogger.CreateLogger();
                }
                else
                    Log.CloseAndFlush();
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen Hybrid Service", "Exception", MethodInfo.GetCurrentMethod().ToString(), e, e.Message);
            }
        }

        /// <summary>
        /// Accepts the server certificate only when no policy error is reported; any name mismatch,
        /// chain problem or missing certificate rejects the TLS connection.
        /// </summary>
        private static bool ValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends the message at Information level through whatever logger fnInitialize last
        /// installed; exceptions are logged and never reach the caller.
        /// </summary>
        public static void fnSyslog(string strSyslogMessage)
        {
            try
            {
                Log.Information(strSyslogMessage);
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs("Exception while sending log from syslog: " + e.Message);
                KHelper.fnCaptureExceptionToLogs("Quatefen Hybrid Service", "Exception", MethodInfo.GetCurrentMethod().ToString(), e, e.Message);
            }
        }

        /// <summary>
        /// Matches exact, case-sensitive names; "Local0", empty text and null all reach the default
        /// and give Local0.
        /// </summary>
        public static Facility fnSelectFacility(string strFacility)
        {
            switch (strFacility)
            {
                case "Kernel":
                    return Facility.Kernel;
                case "User":
                    return Facility.User;
                case "Mail":
                    return Facility.Mail;
                case "Daemons":
                    return Facility.Daemons;
                case "Auth":
                    return Facility.Auth;
                case "Syslog":
                    return Facility.Syslog;
                case "LPR":
                    return Facility.LPR;
                case "News":
                    return Facility.News;
                case "UUCP":
                    return Facility.UUCP;
                case "Cron":
                    return Facility.Cron;
                case "Auth2":
                    return Facility.Auth2;
                case "FTP":
                    return Facility.FTP;
                case "NTP":
                    return Facility.NTP;
                case "LogAudit":
                    return Facility.LogAudit;
                case "LogAlert":
                    return Facility.LogAlert;
                case "Cron2":
                    return Facility.Cron2;
                case "Local1":
                    return Facility.Local1;
                case "Local2":
                    return Facility.Local2;
                case "Local3":
                    return Facility.Local3;
                case "Local4":
                    return Facility.Local4;
                case "Local5":
                    return Facility.Local5;
                case "Local6":
                    return Facility.Local6;
                case "Local7":
                    return Facility.Local7;
                default:
                    return Facility.Local0;
            }
        }

        /// <summary>
        /// Returns true only when the config file exists, syslog is enabled there, and the task
        /// file was written; a missing file, a disabled flag or any exception gives false.
        /// </summary>
        public static bool CreateSyslogTask(string strlog)
        {
            bool bIsSuccess = false;
            try
            {
                string strSyslogTaskFolder = "";
                // Unlike fnInitialize, no site name is passed here and no fallback path is built,
                // so the config file is looked up directly under the configured appliance folder.
                string strApplianceFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");
                string fileGssConfig;
                fileGssConfig = strApplianceFolder = Path.Combine(strApplianceFolder, "QuatefenConfig.xml");

                if (File.Exists(fileGssConfig))
                {
                    KConfigMgr objConfigMgr = new KConfigMgr(fileGssConfig, true);
                    string strGssTransactionPath = objConfigMgr.fnGetStringValue("gss", "gssfolderpath", "");
                    bool enableSyslog = objConfigMgr.fnGetBooleanValue("syslog", "syslog_enabled", "");

                    // The folder is a subfolder of the configured gss path; an empty gssfolderpath
                    // gives the relative path "syslog_tasks".
                    strSyslogTaskFolder = Path.Combine(strGssTransactionPath, "syslog_tasks");
                    if (enableSyslog)
                    {
                        if (!string.IsNullOrEmpty(strSyslogTaskFolder))
                        {
                            if (!Directory.Exists(strSyslogTaskFolder))
                            {
                                Directory.CreateDirectory(strSyslogTaskFolder);
                            }
                            // A new GUID per call gives each message its own file, so concurrent
                            // calls never append to the same file even though the writer opens in
                            // append mode.
                            Guid ServerId = Guid.NewGuid();
                            string fileSyslogTask = Path.Combine(strSyslogTaskFolder, "syslog_task_" + ServerId.ToString() + ".xml");
                            string strXMLParams;
                            KParameterXmlGenerator objKParameterXmlGenerator = new KParameterXmlGenerator();
                            objKParameterXmlGenerator.fnAddParameter("LOGDATA", strlog, true);
                            strXMLParams = objKParameterXmlGenerator.fnGetXml("parameters", false);
                            // The parameter XML is encrypted with the same shared key used for the
                            // config values and wrapped in an outer parameters element, so each
                            // file holds one line: the element around the ciphertext.
                            strXMLParams = @"<parameters>" + SymmIOS.Encrypt(strXMLParams, Constants.IOSEXCHANGE) + @"</parameters>";
                            using (StreamWriter w = new StreamWriter(fileSyslogTask, true))
                            {
                                w.WriteLine(strXMLParams);
                            };
                            // The success flag is set only after the writer has been disposed, so
                            // true means the line was flushed to the file.
                            bIsSuccess = true;
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("In CreateSyslogTask() strSyslogTaskFolder path is empty.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureInfoToLogs("Exception while creating syslog task: " + e.Message);
                KHelper.fnCaptureExceptionToLogs("Quatefen Hybrid Service", "Exception", MethodInfo.GetCurrentMethod().ToString(), e, e.Message);
            }
            return bIsSuccess;
        }
    }
}
