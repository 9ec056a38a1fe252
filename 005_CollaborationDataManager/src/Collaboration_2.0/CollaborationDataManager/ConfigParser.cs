using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;
using KHelperFunctions;

namespace CollabService
{
    /// <summary>
    /// class for configparser
    /// </summary>
    class ConfigParser
    {
        /// <summary>
        /// variable for store domain name
        /// </summary>
        internal string DomainName { get; set; }
        /// <summary>
        /// variable for store ssl port
        /// </summary>
        internal string SSLPort { get; set; }
        /// <summary>
        /// variable for store ssl certificate
        /// </summary>
        internal string SSLCertificate { get; set; }
        /// <summary>
        /// variable for store cert password
        /// </summary>
        internal string CertificatePassword { get; set; }

        /// <summary>
        /// variable for store count of files
        /// </summary>
        internal string CountOfFiles { get; set; }

        /// <summary>
        /// variable for check history
        /// </summary>
        internal bool History { get; set; }
        /// <summary>
        /// variable for enable email notification
        /// </summary>
        internal bool EmailNotifications { get; set; }

        /// <summary>
        /// variable for smptserver
        /// </summary>
        internal string SMTPServer { get; set; }
        /// <summary>
        /// variable for port
        /// </summary>
        internal string Port { get; set; }
        /// <summary>
        /// variable for enable ssl
        /// </summary>
        internal bool SSL { get; set; }
        /// <summary>
        /// variable for user id
        /// </summary>
        internal string UserId { get; set; }
        /// <summary>
        /// variable for password
        /// </summary>
        internal string Password { get; set; }
        /// <summary>
        /// variable for form
        /// </summary>
        internal string From { get; set; }
        /// <summary>
        /// variable for quatefen login id
        /// </summary>
        internal string QuatefenLoginId { get; set; }
        /// <summary>
        /// variable for quatefen password
        /// </summary>
        internal string QuatefenPass { get; set; }
        /// <summary>
        /// variable for region
        /// </summary>
        internal string Region { get; set; }
        /// <summary>
        /// variable for bucket
        /// </summary>
        internal string Bucket { get; set; }
        /// <summary>
        /// variable for id
        /// </summary>
        internal string ID { get; set; }
        /// <summary>
        /// variable for key
        /// </summary>
        internal string Key { get; set; }
        /// <summary>
        /// variable for enable secured acces
        /// </summary>
        internal bool SecuredAccess { get; set; }
        /// <summary>
        /// variable for user name
        /// </summary>
        internal string UserName { get; set; }
        /// <summary>
        /// variable for enable active directory
        /// </summary>
        internal bool ActiveDirectory { get; set; }
        /// <summary>
        /// variable for user password
        /// </summary>
        internal string UserPassword { get; set; }
        /// <summary>
        /// variable for domain
        /// </summary>
        internal string Domain { get; set; }
        /// <summary>
        /// variable for admin login
        /// </summary>
        internal string AdminLogin { get; set; }
        /// <summary>
        /// variable for admin password
        /// </summary>
        internal string AdminPass { get; set; }
        /// <summary>
        /// variable for root folder
        /// </summary>
        public string RootFolder { get; set; }
        /// <summary>
        /// variable for log file path
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// Method for config parser
        /// </summary>
        internal ConfigParser fnGetInstance()
        {
            string jsonData = String.Empty;
            try
            {
                String strDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quatefen", "Collaboration.config");
                jsonData = File.ReadAllText(strDir);
                JObject jsonObject = JObject.Parse(jsonData);
                DomainName = (string)jsonObject["domain_name"];
                SSLPort = (string)jsonObject["ssl_port"];
                SSLCertificate = (string)jsonObject["ssl_cert"];
                CertificatePassword = (string)jsonObject["ssl_cert_password"];
                History = (bool)jsonObject["enable_history"];
                CountOfFiles = (string)jsonObject["count_of_files"];
                EmailNotifications = (bool)jsonObject["enable_email_notifications"];
                SMTPServer = (string)jsonObject["smpt_server"];
                Port = (string)jsonObject["port"];
                SSL = (bool)jsonObject["enable_ssl_tls"];
                UserId = (string)jsonObject["userId"];
                Password = (string)jsonObject["password"];
                From = (string)jsonObject["from"];
                QuatefenLoginId = (string)jsonObject["quatefen_loginid"];
                QuatefenPass = (string)jsonObject["quatefen_password"];
                LogFilePath = (string)jsonObject["log_file_path"];
                Region = (string)jsonObject["region"];
                Bucket = (string)jsonObject["bucket"];
                ID = (string)jsonObject["id"];
                Key = (string)jsonObject["key"];
                RootFolder = (string)jsonObject["root_folder"];
                SecuredAccess = (bool)jsonObject["enable_secured_access"];
                UserName = (string)jsonObject["username"];
                UserPassword = (string)jsonObject["userpassword"];
                ActiveDirectory = (bool)jsonObject["enable_active_directory"];
                Domain = (string)jsonObject["domain"];
                AdminLogin = (string)jsonObject["admin_loginid"];
                AdminPass = (string)jsonObject["admin_password"];
                return this;
            }
            catch (Exception exception)
            {
                KHelper.fnCaptureExceptionToLogs(GetType().FullName, "Application", MethodBase.GetCurrentMethod().ToString(), exception, String.Empty);
                return null;
            }
        }
    }
}
