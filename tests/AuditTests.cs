/*
 * Runs the audit library against a MySQL database on a local port and against temporary folders.
 * It covers the LOG command through BackEndHost, both as a separate mono process and in-process
 * through Program.Main, plus audit files and table rows, audit and syslog task files, syslog sent
 * to local UDP and TCP listeners, and KYC requests kept in a folder. fnAppliance writes the
 * appliance config and points the global "appliancefolder" setting at it, so tests that read audit
 * paths call it first. Fresh addresses from fnNewUser keep rows left by earlier runs from
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AuditLibrary;
using KSecure;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 001 Audit: the audit LOG command through BackEndHost, the portal audit trail, GDPR and support entries, the secure-sign
    /// listing, syslog and KYC requests. Each test points "appliancefolder" at its own QuatefenConfig.xml.
    /// </summary>
    [Collection("ApplianceSettings")]
    public class AuditTests
    {
        /// <summary>
        /// The test database. fnScalar uses it directly, and fnAppliance writes it into the config
        /// in encrypted form, so the library and the checks reach the same database.
        /// </summary>
        private const string DB = "server=127.0.0.1;port=13306;database=quatefendb;uid=quatefen;pwd=quatefen;SslMode=None;AllowPublicKeyRetrieval=true";

        /// <summary>
        /// Encrypts with IOSEXCHANGE. Config values and the LOG parameters are given in this form,
        /// and task files are decrypted with the same constant.
        /// </summary>
        private static string fnEnc(string strText)
        {
            return SymmIOS.Encrypt(strText, Constants.IOSEXCHANGE);
        }

        // an appliance folder (with gss/ inside) whose QuatefenConfig.xml has the audit and syslog sections
        private static string fnAppliance(string strFolder = null, string strDB = DB, string strProtocol = "UDP", int nPort = 514, string strFacility = "Local0", bool bSyslog = false)
        {
            // A given folder is reused so that HostLogWritesTheAuditFile can put "appliance" in
            // the child process's working folder; otherwise a new temporary folder is made.
            strFolder = strFolder ?? TestSupport.fnNewFolder("audit");
            Directory.CreateDirectory(Path.Combine(strFolder, "appliance"));
            // gssfolderpath points at gss inside the folder, which is where the audit, GDPR and
            // syslog_tasks checks later look. bool.ToString gives "True", so it is lowered to
            // "true". Protocol and facility are encrypted; server and port are written plain.
            File.WriteAllText(Path.Combine(strFolder, "appliance", "QuatefenConfig.xml"), "<quatefen_config><gss><gssfolderpath>" + Path.Combine(strFolder, "gss")
                + "</gssfolderpath></gss><audit><dbconnectionstring>" + fnEnc(strDB) + "</dbconnectionstring><dbservertype>0</dbservertype></audit><syslog><syslog_enabled>"
                + bSyslog.ToString().ToLower() + "</syslog_enabled><syslogserver>127.0.0.1</syslogserver><syslogserverport>" + nPort + "</syslogserverport><syslogserverprotocol>"
                + fnEnc(strProtocol) + "</syslogserverprotocol><syslogfacility>" + fnEnc(strFacility) + "</syslogfacility></syslog></quatefen_config>");
            // Set only after the config file exists, so any later read of the setting finds a
            // complete file.
            TestSupport.fnSetSetting("appliancefolder", Path.Combine(strFolder, "appliance"));
            return strFolder;
        }

        /// <summary>
        /// DATETIME is fixed, so an entry written to a file lands in the log named by that date.
        /// LOGTOSQL chooses the database over the file.
        /// </summary>
        private static string fnParams(string strUser, string strAction, bool bToSQL, string strDetails = "x")
        {
            return "<parameters><LOGGEDINUSER>" + strUser + "</LOGGEDINUSER><ACTION>" + strAction + "</ACTION><DETAILS>" + strDetails
                + "</DETAILS><DATETIME>2024-05-06 07:08:09</DATETIME><LOGTOSQL>" + bToSQL.ToString().ToLower() + "</LOGTOSQL></parameters>";
        }

        private static object fnScalar(string strSQL, params object[] aryValues)
        {
            using (MySqlConnection conn = new MySqlConnection(DB))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(strSQL, conn);
                for (int i = 0; i < aryValues.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, aryValues[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, so each call makes a new address.
        /// </summary>
        private static string fnNewUser()
        {
            return "u" + Guid.NewGuid().ToString("N") + "@example.test";
        }

        /// <summary>
        /// Runs BackEndHost.exe from the test output folder under mono, in the given working
        /// folder. The input is written to stdin and stdin is closed so the host sees the end of
        /// its input. All of stdout is read before WaitForExit, so a full output pipe cannot stall
        /// the child.
        /// </summary>
        private static string fnHost(string strFolder, string strArgs, string strInput)
        {
            ProcessStartInfo objStart = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackEndHost.exe") + "\" " + strArgs)
            {
                WorkingDirectory = strFolder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process objProcess = Process.Start(objStart))
            {
                objProcess.StandardInput.Write(strInput);
                objProcess.StandardInput.Close();
                string strOut = objProcess.StandardOutput.ReadToEnd();
                objProcess.WaitForExit();
                return strOut;
            }
        }

        private static string fnAuditFile(string strFolder, string strDate)
        {
            // Audit entries written to a file go into one log per day under gss/audit, named by
            // the date plus ".log".
            return File.ReadAllText(Path.Combine(strFolder, "gss", "audit", strDate + ".log"));
        }

        [Fact]
        public void HostLogWritesTheAuditFile()
        {
            // BackEndHost's App.config takes the "appliance" folder of the current folder
            string strFolder = TestSupport.fnNewFolder("audit-host");
            fnAppliance(strFolder);
            string strUser = fnNewUser();
            // The parameters are passed on stdin, and the host's answer comes back on stdout as
            // XML.
            Assert.Contains("<result>true</result>", fnHost(strFolder, "audit LOG", fnParams(strUser, "HOST_FILE", false)));
            // Also checks the order of the JSON fields as written, with an empty owner identity.
            Assert.Contains("\"strLoggedInUser\":\"" + strUser + "\",\"strOwnerIdentity\":\"\",\"strAction\":\"HOST_FILE\"", fnAuditFile(strFolder, "2024-05-06"));
        }

        [Fact]
        public void HostLogWritesToMySql()
        {
            fnAppliance();
            string strUser = fnNewUser();
            string strFile = Path.Combine(TestSupport.fnNewFolder("audit-req"), "req.xml");
            File.WriteAllText(strFile, fnParams(strUser, "HOST_SQL", true));
            // Main is run in-process with a request file path. The lowercase "log" shows the
            // command name is matched regardless of case; 0 is success.
            Assert.Equal(0, BackEndHost.Program.Main(new[] { "audit", "log", strFile }));
            Assert.Equal("HOST_SQL", fnScalar("SELECT action FROM quatefen_secure_sign_audit WHERE loggedinuser=@p0 AND datetime='2024-05-06 07:08:09'", strUser));
        }

        [Fact]
        public void HostLogGoesToAuditTasksWhenNetworkBasePathIsSet()
        {
            string strFolder = fnAppliance();
            string strFile = Path.Combine(strFolder, "req.xml");
            File.WriteAllText(strFile, fnParams("tasks@example.test", "HOST_TASK", false));
            // With networkbasepath set, LOG writes an encrypted task under net/audit_tasks instead
            // of the gss/audit file. The setting is global, so it is cleared in finally.
            TestSupport.fnSetSetting("networkbasepath", Path.Combine(strFolder, "net"));
            try
            {
                Assert.Equal(0, BackEndHost.Program.Main(new[] { "audit", "LOG", strFile }));
            }
            finally
            {
                TestSupport.fnSetSetting("networkbasepath", "");
            }
            // Single also asserts that exactly one task file was written.
            string strTask = File.ReadAllText(Directory.GetFiles(Path.Combine(strFolder, "net", "audit_tasks")).Single());
            string strPlain;
            // The task wraps ciphertext in parameters tags; stripping the tags leaves text that
            // IOSEXCHANGE decrypts.
            Assert.True(SymmIOS.Decrypt(strTask.Replace("<parameters>", "").Replace("</parameters>", ""), Constants.IOSEXCHANGE, out strPlain));
            Assert.Contains("<ACTION>HOST_TASK</ACTION>", strPlain);
            Assert.False(Directory.Exists(Path.Combine(strFolder, "gss", "audit")));
        }

        [Fact]
        public void HostAnswersAnUnknownCommand()
        {
            string strFolder = TestSupport.fnNewFolder("audit-host");
            // Needs no appliance config, because an unknown command is answered before anything is
            // written.
            Assert.Contains("<result>false</result><message>Command not recognised.</message>", fnHost(strFolder, "audit PURGE", fnParams("a@example.test", "X", false)));
        }

        [Fact]
        public void AuditTrailForAPortalUserTakesTheUsersEmail()
        {
            string strFolder = fnAppliance();
            string strUser = fnNewUser();
            // A random id between 1,000,000 and int.MaxValue - 1, so it is unlikely to clash with
            // rows already in the database.
            long nUserId = new Random().Next(1000000, int.MaxValue);
            // LAST_INSERT_ID in the same command returns the id of the keysdata row just inserted.
            long nKeysId = Convert.ToInt64(fnScalar("INSERT INTO keysdata (email) VALUES (@p0); SELECT LAST_INSERT_ID()", strUser));
            // This link row maps the user id to the keys row, from which fnWriteToAuditTrial takes
            // the user's email.
            fnScalar("INSERT INTO r_retail_users_keys (keys_id, user_master_id) VALUES (@p0, @p1)", nKeysId, nUserId);

            Audit.fnWriteToAuditTrial(nUserId, "owner@example.test", "portal details", "PORTAL_LOGIN");
            // The trail entry is dated when it is written, so the file is looked for under today's
            // UTC date.
            Assert.Contains("{\"strLoggedInUser\":\"" + strUser + "\",\"strOwnerIdentity\":\"owner@example.test\",\"strAction\":\"PORTAL_LOGIN\",\"strAgent\":\"Quatefen Portal\"",
                fnAuditFile(strFolder, DateTime.UtcNow.ToString("yyyy-MM-dd")));
        }

        [Fact]
        public void GdprEntryGoesToTheAffectedIdentitysFolder()
        {
            string strFolder = fnAppliance();
            string strUser = fnNewUser();
            // The tenth argument is the affected identity. Its entry goes under
            // gss/GDPR/<identity>/audit, in the log named by the given date.
            Assert.True(AuditLog.fnGDPRMakeLogEntry("dpo@example.test", "", "GDPR_EXPORT", "", "", "", "", "", "", strUser, "2024-02-03 04:05:06", false));
            Assert.Contains("\"strAction\":\"GDPR_EXPORT\"", File.ReadAllText(Path.Combine(strFolder, "gss", "GDPR", strUser, "audit", "2024-02-03.log")));
        }

        [Fact]
        public void SupportEntryIsARowOfTheSupportAudits()
        {
            string strUser = fnNewUser();
            // The trailing true and 42 send the entry to the support audits table with 42 as
            // user_master_id.
            Assert.True(AuditLog.fnSupportMakeLogEntry(strUser, "", "SUPPORT_VIEW", "support", "", "", "ticket 7", "", "", "", "2024-02-03 04:05:06", true, 42));
            Assert.Equal("ticket 7", fnScalar("SELECT details FROM quatefen_support_audits WHERE loggedinuser=@p0 AND user_master_id=42 AND datetime='2024-02-03 04:05:06'", strUser));
        }

        [Fact]
        public void SecureSignAuditsAreListedBetweenTwoDates()
        {
            fnAppliance();
            string strUser = fnNewUser(), strOther = fnNewUser();
            foreach (string strDate in new[] { "2003-03-01 10:00:00", "2003-03-02 10:00:00", "2003-04-01 10:00:00" })
                Assert.True(AuditLog.fnMakeLogEntry(strUser, "", "SIGN", "", "", "doc.pdf", "", "", "", "", strDate, true));
            Assert.True(AuditLog.fnMakeLogEntry(strOther, "", "SIGN", "", "", "doc.pdf", "", "", "", "", "2003-03-01 11:00:00", true));

            // Three of this user's entries exist, two in March and one in April, so the March
            // range finds 2.
            List<AuditLogV1> lstUser = AuditLog.fnGetAuditLisingForSecureSign(new DateTime(2003, 3, 1), new DateTime(2003, 3, 31), strUser);
            Assert.Equal(2, lstUser.Count);
            Assert.All(lstUser, a => Assert.Equal("doc.pdf", a.strSecuredObject));
            // An empty user lists everyone. The count is limited to the two test users, because
            // the shared table holds other rows: 2 + 1 = 3.
            List<string> lstAll = AuditLog.fnGetAuditLisingForSecureSign(new DateTime(2003, 3, 1), new DateTime(2003, 3, 31), "").Select(a => a.strLoggedInUser).ToList();
            Assert.Equal(3, lstAll.Count(s => s == strUser || s == strOther));
        }

        [Fact]
        public void SyslogInitialiseAndSendOverUdp()
        {
            // Port 0 lets the system choose a free port, which is read back and written into the
            // config. The timeout makes Receive throw after 10 seconds instead of waiting forever.
            using (UdpClient objListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                objListener.Client.ReceiveTimeout = 10000;
                fnAppliance(null, DB, "UDP", ((IPEndPoint)objListener.Client.LocalEndPoint).Port, "Local0", true);
                // fnInitialize reads the syslog settings, so it must come after fnAppliance.
                SecureSysLogger.fnInitialize();
                SecureSysLogger.fnSyslog("audit over udp");
                IPEndPoint objFrom = null;
                string strMessage = Encoding.UTF8.GetString(objListener.Receive(ref objFrom));
                Serilog.Log.CloseAndFlush();
                // RFC3164, Local0 (16) * 8 + Information (6)
                Assert.Matches(@"^<134>[A-Z][a-z]{2} [ \d]\d \d\d:\d\d:\d\d \S+ \S+\[\d+\]: audit over udp$", strMessage);
            }
        }

        [Fact]
        public void SyslogOverTcpIsRfc5424WithOctetCounting()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            try
            {
                fnAppliance(null, DB, "TCP", ((IPEndPoint)objListener.LocalEndpoint).Port, "Local3", true);
                SecureSysLogger.fnInitialize();
                SecureSysLogger.fnSyslog("audit over tcp");
                SecureSysLogger.fnSyslog("second");
                // Flushing before the accept is enough, because the listener's backlog completes
                // the sink's connection. ReadToEnd below needs the sending side to close the
                // stream.
                Serilog.Log.CloseAndFlush();
                System.Threading.Tasks.Task<TcpClient> objAccept = objListener.AcceptTcpClientAsync();
                Assert.True(objAccept.Wait(10000));
                using (TcpClient objClient = objAccept.Result)
                {
                    objClient.ReceiveTimeout = 10000;
                    string strStream = new StreamReader(objClient.GetStream()).ReadToEnd();
                    // Octet counting: the digits before the first space give the frame length. For
                    // "14 <158>1 ..." the first frame is the 14 characters after the space.
                    string strFirst = strStream.Substring(strStream.IndexOf(' ') + 1, int.Parse(strStream.Substring(0, strStream.IndexOf(' '))));
                    // Local3 is facility 19, so the priority is 19 * 8 + 6 = 158.
                    Assert.Matches(@"^<158>1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{6}[+-]\d\d:\d\d \S+ \S+ \d+ - - audit over tcp$", strFirst);
                    Assert.EndsWith("- - second", strStream);
                }
            }
            finally
            {
                objListener.Stop();
            }
        }

        [Fact]
        public void AuditEntryMakesASyslogTaskFile()
        {
            string strFolder = fnAppliance(null, DB, "UDP", 514, "Local0", true);
            // A task is written only with both this setting and syslog_enabled in the config; the
            // setting is reset in finally.
            TestSupport.fnSetSetting("syslogenabled", "true");
            try
            {
                Assert.True(AuditLog.fnMakeLogEntry("sys@example.test", "", "SYSLOG_TASK", "", "", "", "", "", "", "", "2024-05-06 07:08:09", false));
            }
            finally
            {
                TestSupport.fnSetSetting("syslogenabled", "false");
            }
            // Trim removes surrounding whitespace before the tags are stripped for decryption.
            string strTask = File.ReadAllText(Directory.GetFiles(Path.Combine(strFolder, "gss", "syslog_tasks"), "syslog_task_*.xml").Single()).Trim();
            string strPlain;
            Assert.True(SymmIOS.Decrypt(strTask.Replace("<parameters>", "").Replace("</parameters>", ""), Constants.IOSEXCHANGE, out strPlain));
            Assert.Contains("LoggedInUser- sys@example.test, Action- SYSLOG_TASK, DateTime- 2024-05-06 07:08:09", strPlain);
        }

        private static KYCRequest fnKyc(string strBy, string strFor)
        {
            // fnUpdateKYCRequest binds every text field: Microsoft.Data.Sqlite refuses a null value
            return new KYCRequest { request_ref = Guid.NewGuid().ToString("N"), requested_by = strBy, requested_for = strFor, workspace_name = "", workspace_owner = "", yoti_receipt_id = "" };
        }

        [Fact]
        public void KycRequestIsAddedAndGot()
        {
            string strFolder = TestSupport.fnNewFolder("kyc");
            string strBy = fnNewUser();
            // The keysdata row gives the requester corporate_id 77, which comes back on the stored
            // request.
            fnScalar("INSERT INTO keysdata (email, corporate_id) VALUES (@p0, 77)", strBy);
            KYCRequest objRequest = fnKyc(strBy, "client@example.test");
            // 0 means the request was added to the store kept in strFolder.
            Assert.Equal(0, new KYCManager().AddKYCRequest(objRequest, false, strFolder));

            KYCRequest objGot = new KYCManager().fnGetKYCRequest(objRequest.request_ref, strFolder);
            Assert.Equal("client@example.test", objGot.requested_for);
            Assert.Equal("Requested", objGot.status_string);
            Assert.Equal(77, objGot.requester_corporate_id);
            // An unknown reference gives null.
            Assert.Null(new KYCManager().fnGetKYCRequest("no-such-ref", strFolder));
        }

        [Fact]
        public void KycListForEachUserType()
        {
            string strFolder = TestSupport.fnNewFolder("kyc");
            KYCManager objKyc = new KYCManager();
            KYCRequest objMine = fnKyc("me@example.test", "a@example.test"), objOwned = fnKyc("other@example.test", "b@example.test");
            objKyc.AddKYCRequest(objMine, false, strFolder);
            objKyc.AddKYCRequest(objOwned, false, strFolder);
            // The workspace owner is changed after adding, so the list must see updated data.
            objOwned.workspace_owner = "me@example.test";
            objKyc.fnUpdateKYCRequest(objOwned, strFolder);

            // a user sees what he asked for and what was done for his workspaces; a corporate (3) sees the folder's list
            List<KYCRequest> lstMine = objKyc.fnGetKYCList("ME@example.test", 1, strFolder).ToList();
            // Both sides are sorted, so the list order does not matter; the upper-case address
            // shows the match ignores case.
            Assert.Equal(new[] { objMine.request_ref, objOwned.request_ref }.OrderBy(s => s), lstMine.Select(r => r.request_ref).OrderBy(s => s));
            Assert.Equal(KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(lstMine[0].request_ref), lstMine[0].base64_ref);
            // Type 2 for this user gives one request, the one they asked for.
            Assert.Single(objKyc.fnGetKYCList("other@example.test", 2, strFolder));
            // Type 3 gets every request in the folder, whatever the address.
            Assert.Equal(2, objKyc.fnGetKYCList("nobody@example.test", 3, strFolder).Count());
        }

        [Fact]
        public void KycCheckFindsTheRequestForAnIdentity()
        {
            string strFolder = TestSupport.fnNewFolder("kyc");
            KYCManager objKyc = new KYCManager();
            // Null when no request exists for the identity; the later lookup also ignores case.
            Assert.Null(objKyc.fnCheckKYCRequest("c@example.test", strFolder));
            KYCRequest objRequest = fnKyc("me@example.test", "c@example.test");
            objKyc.AddKYCRequest(objRequest, false, strFolder);
            Assert.Equal(objRequest.request_ref, objKyc.fnCheckKYCRequest("C@example.test", strFolder).request_ref);
        }

        [Fact]
        public void KycRequestIsUpdated()
        {
            string strFolder = TestSupport.fnNewFolder("kyc");
            KYCManager objKyc = new KYCManager();
            KYCRequest objRequest = fnKyc("me@example.test", "d@example.test");
            objKyc.AddKYCRequest(objRequest, false, strFolder);
            // Status 1 reads back as "Completed", with the action "Open Workspace".
            objRequest.status = 1;
            objRequest.workspace_name = "Onboarding";
            objRequest.yoti_receipt_id = "receipt-1";
            objRequest.kyc_done_on = new DateTime(2024, 1, 2, 3, 4, 5);
            Assert.True(objKyc.fnUpdateKYCRequest(objRequest, strFolder));

            KYCRequest objGot = objKyc.fnGetKYCRequest(objRequest.request_ref, strFolder);
            Assert.Equal("Completed", objGot.status_string);
            Assert.Equal("Open Workspace", objGot.action_string);
            Assert.Equal("Onboarding", objGot.workspace_name);
            Assert.Equal("receipt-1", objGot.yoti_receipt_id);
            Assert.Equal(objRequest.kyc_done_on, objGot.kyc_done_on);
            // Updating a request that was never added returns false.
            Assert.False(objKyc.fnUpdateKYCRequest(fnKyc("me@example.test", "d@example.test"), strFolder));
        }

        [Fact]
        public void KycAddRefusesASecondActiveRequestUnlessForcedOrCompleted()
        {
            string strFolder = TestSupport.fnNewFolder("kyc");
            KYCManager objKyc = new KYCManager();
            KYCRequest objFirst = fnKyc("me@example.test", "e@example.test");
            Assert.Equal(0, objKyc.AddKYCRequest(objFirst, false, strFolder));
            // 2 means an active request already exists for the same pair. Forcing adds it anyway,
            // so the list then holds the first and the forced request.
            Assert.Equal(2, objKyc.AddKYCRequest(fnKyc("me@example.test", "e@example.test"), false, strFolder));
            Assert.Equal(0, objKyc.AddKYCRequest(fnKyc("me@example.test", "e@example.test"), true, strFolder));
            Assert.Equal(2, objKyc.fnGetKYCList("me@example.test", 1, strFolder).Count());
        }

        [Fact]
        public void LogValuesAreCutTo1024Characters()
        {
            string strFolder = fnAppliance();
            // The command takes the encrypted parameter XML wrapped in parameters tags. The
            // details are 1500 characters long.
            string strReply = new Audit().fnExecuteCommand("LOG", "<parameters>" + fnEnc(fnParams("cut@example.test", "CUT", false, new string('d', 1500))) + "</parameters>");
            Assert.Contains("<result>true</result>", strReply);
            // The comma after exactly 1024 'd' characters shows where the value was cut.
            Assert.Contains("\"strDetails\":\"" + new string('d', 1024) + "\",", fnAuditFile(strFolder, "2024-05-06"));
        }

        [Fact]
        public void LogToSqlFallsBackToTheFileWithoutAnAuditDatabase()
        {
            // With an empty connection string, an entry meant for the database goes to the file,
            // and the listing from the database finds nothing.
            string strFolder = fnAppliance(null, "");
            Assert.True(AuditLog.fnMakeLogEntry("nodb@example.test", "", "NO_DB", "", "", "", "", "", "", "", "2024-05-07 01:02:03", true));
            Assert.Contains("\"strAction\":\"NO_DB\"", fnAuditFile(strFolder, "2024-05-07"));
            Assert.Empty(AuditLog.fnGetAuditLisingForSecureSign(DateTime.MinValue, DateTime.MaxValue, "nodb@example.test"));
        }

        [Fact]
        public void LogAnswersFalseWhenTheEntryCannotBeWritten()
        {
            // no QuatefenConfig.xml: no audit folder
            TestSupport.fnSetSetting("appliancefolder", TestSupport.fnNewFolder("audit-empty"));
            Assert.Contains("<result>false</result>", new Audit().fnExecuteCommand("log", "<parameters>" + fnEnc(fnParams("a@example.test", "NO_CONFIG", false)) + "</parameters>"));
            // an audit database that does not answer
            fnAppliance(null, "server=127.0.0.1;port=1;database=none;uid=none;pwd=none;Connection Timeout=2");
            Assert.False(AuditLog.fnMakeLogEntry("a@example.test", "", "DB_DOWN", "", "", "", "", "", "", "", "2024-05-06 07:08:09", true));
        }

        [Fact]
        public void SyslogTaskIsMadeOnlyWhenTheApplianceEnablesSyslog()
        {
            // With syslog disabled in the config, no task is made and no syslog_tasks folder is
            // created.
            string strFolder = fnAppliance(null, DB, "UDP", 514, "Local0", false);
            Assert.False(SecureSysLogger.CreateSyslogTask("LoggedInUser- a@example.test"));
            Assert.False(Directory.Exists(Path.Combine(strFolder, "gss", "syslog_tasks")));
        }
    }
}
