/*
 * Runs the add-in's login and settings layer against a local web service and against a second
 * address where no service answers. The tests cover service-point lookup, loading identities with
 * their keys and settings, the encrypted identity cache on disk, contacts' public keys, fetching
 * keys with administrator credentials, notifications, cloud settings, sign-up, revocation status,
 * and the XML round trips of the settings, program and group objects. The constructor gives each
 * test a new temporary folder as the "appbasepath" setting. Every key-cache and Contacts path the
 * tests check is resolved inside that folder. fnLogin is the common precondition for tests that
 * need identities already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DaldeRen;
using GXK;
using KSecure;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 006: the add-in's login and settings layer (QuatefenLogin, QuatefenSettings, CorpProgram, GroupInfo) against the GWP
    /// stand-in (stubs/gwp, 127.0.0.1:18080). Its folder (key cache, contacts' keys) is the setting appbasepath, a temp folder.
    /// Accounts of stubs/gwp/gwp-data.xml: alice (one identity, a revoked key, Okta/AD login "alice"), erin (two identities and
    /// a revoked key, given only by the authenticated login), admin (administrator of both domains).
    /// </summary>
    public class AddinLoginTests
    {
        /// <summary>
        /// Used as WSURL by every test that needs the service. LoadsTheServicePointOfALogin expects
        /// ServiceEndPoint to come back equal to this exact string, so the stub's endpoint reply
        /// has to match it character for character.
        /// </summary>
        private const string GWP = "http://127.0.0.1:18080/GWPService.asmx";
        /// <summary>
        /// Same path on a port where nothing answers. Setting WSURL to it drives the failure
        /// branches: fnLoadEndPoints returns false, fnLoadIdentityDetails returns -1, and
        /// fnLoadPublicIdentity puts an exception name in the key status.
        /// </summary>
        private const string DEAD = "http://127.0.0.1:18099/GWPService.asmx";
        /// <summary>
        /// The temporary folder made for the current test. xUnit builds a new instance of the class
        /// for each test, so no two tests share one.
        /// </summary>
        private readonly string m_strFolder;

        /// <summary>
        /// Runs before each test body. Setting "appbasepath" here, before any QuatefenLogin exists,
        /// is what places MY_KEYS_FOLDER/KEYS_FILE and the Contacts folder under m_strFolder.
        /// </summary>
        public AddinLoginTests()
        {
            m_strFolder = TestSupport.fnNewFolder("addin");
            TestSupport.fnSetSetting("appbasepath", m_strFolder);
        }

        /// <summary>
        /// Sets WSURL first, because fnLoadIdentityDetails takes no address of its own. It then
        /// fails the test unless the result is 0. The other codes seen in these tests are -3 for a
        /// wrong password and -1 when no service point is found. strError is not used on success.
        /// </summary>
        private static QuatefenLogin fnLogin(string strUser, string strPassword)
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            string strError;
            Assert.Equal(0, objLogin.fnLoadIdentityDetails(strUser, strPassword, out strError));
            return objLogin;
        }

        /// <summary>
        /// Reduces a full RSA key XML to its public part. Tests compare that result with the key
        /// kept in publicIdentity or in the contacts' store.
        /// </summary>
        private static string fnPublicKeyOf(string strKeys)
        {
            return new Asymm().fnExtractPublicKey(strKeys);
        }

        [Fact]
        public void LoadsTheServicePointOfALogin()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            // fnLoadEndPoints answers true whenever the service replies, even for an unregistered
            // login (see the next call). So true only means the service was reached, and
            // ServiceEndPoint is what tells whether the login is known.
            Assert.True(objLogin.fnLoadEndPoints("alice@quatefen.test"));
            Assert.Equal(GWP, objLogin.ServiceEndPoint);
            // an unregistered login has no service point
            Assert.True(objLogin.fnLoadEndPoints("nobody@elsewhere.test"));
            // An unregistered login leaves ServiceEndPoint as an empty string, not null.
            Assert.Equal("", objLogin.ServiceEndPoint);
            objLogin.WSURL = DEAD;
            Assert.False(objLogin.fnLoadEndPoints("alice@quatefen.test"));
        }

        [Fact]
        public void LogsInAndLoadsEveryIdentityWithItsKeysAndSettings()
        {
            // This account has two identities, so the login must fill two entries keyed by
            // identity address.
            QuatefenLogin objLogin = fnLogin("erin@quatefen.test", "Erin#2024");
            Assert.Equal(2, objLogin.dictQuatefenIdentityContainers.Count);
            QuatefenSettings objErin = objLogin.dictQuatefenIdentityContainers["erin@quatefen.test"].quatefenSettings;
            Assert.StartsWith("<RSAKeyValue>", objErin.Keys);
            // the revoked key is an old key of its identity
            Assert.Equal(1, objErin.fnGetOldKeyCount());
            Assert.StartsWith("<RSAKeyValue>", objErin.fnGetOldKeyAt(0));
            Assert.NotEqual(objErin.Keys, objErin.fnGetOldKeyAt(0));
            // Comparing two object arrays checks eleven fields in one assertion. The values are
            // matched by position, so both arrays must list the fields in the same order.
            Assert.Equal(new object[] { "erin@quatefen.test", "active", "Licensed", "2024-07-01 09:00", 3, "erin.png", true, 45, false, 1, 360 },
                new object[] { objErin.Username, objErin.Status, objErin.Mode, objErin.CreatedOn, objErin.ResellerId, objErin.ResellerImage,
                    objErin.AllowNotifications, objErin.TimeoutInMins, objErin.autoUpdate, objErin.auth_mode, objErin.cache_valid_for });
            // cloud details of the authenticated login, the secrets kept encrypted
            Assert.Equal(new object[] { 25L, "EUWest2", "quatefenuk" }, new object[] { objErin.total_space, objErin.region, objErin.bucket });
            string strSecret;
            // awsp holds the cloud secret still encrypted. Decrypting it with the IOSEXCHANGE
            // constant gives back the plain secret.
            Assert.True(SymmIOS.Decrypt(objErin.awsp, KSecure.Constants.IOSEXCHANGE, out strSecret));
            Assert.Equal("qf-erin-secret", strSecret);
            // quatefen_config: keys given, and defaults for keys not given
            Assert.False(objErin.ShowSecureConfirmDialog);
            // These values come from the first identity's configuration. The second identity,
            // checked below, has the opposite values, so each identity reads its own config.
            Assert.False(objErin.AddQuatefenText);
            Assert.False(objErin.SaveAuthenticationForSession);
            Assert.True(objErin.InviteChecked);
            QuatefenIdentityContainer objSales = objLogin.dictQuatefenIdentityContainers["erin.sales@quatefen.test"];
            Assert.True(objSales.quatefenSettings.SaveAuthenticationForSession);
            Assert.True(objSales.quatefenSettings.ShowSecureConfirmDialog);
            // each identity's public key is fetched into the contacts' store
            Assert.Equal(fnPublicKeyOf(objSales.quatefenSettings.Keys), objSales.publicIdentity.m_strKey);
            // The contacts' key file is named after the identity's address plus ".gpk", inside the
            // Contacts folder under appbasepath.
            Assert.True(File.Exists(Path.Combine(m_strFolder, "Contacts", "erin.sales@quatefen.test.gpk")));
            // The result is 15 while the first identity's TimeoutInMins is 45. So the smallest
            // timeout is taken across all loaded identities, not from the first one.
            Assert.Equal(15, objLogin.getLeastTimeoutforLogin());
        }

        [Fact]
        public void ALoginGivenWithoutAuthenticationIsReadFromTheIOSReply()
        {
            QuatefenLogin objLogin = fnLogin("alice@quatefen.test", "Alice#2024");
            // Assert.Single checks that the dictionary has exactly one entry and returns it for
            // the next checks.
            QuatefenSettings objAlice = Assert.Single(objLogin.dictQuatefenIdentityContainers).Value.quatefenSettings;
            Assert.StartsWith("<RSAKeyValue>", objAlice.Keys);
            Assert.Equal(30, objAlice.TimeoutInMins);
            // no cloud details in this reply: the defaults
            Assert.Equal(new object[] { 10L, "EUWest1", "" }, new object[] { objAlice.total_space, objAlice.region, objAlice.awslid });
        }

        [Fact]
        public void AFailedLoginGivesMinus3AndNoIdentity()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            string strError;
            // A wrong password gives -3, and the dictionary stays empty, so a failed login leaves
            // no partial identities.
            Assert.Equal(-3, objLogin.fnLoadIdentityDetails("erin@quatefen.test", "wrong", out strError));
            Assert.StartsWith("Authentication Failure", strError);
            Assert.Empty(objLogin.dictQuatefenIdentityContainers);
            // no service point: -1
            objLogin.WSURL = DEAD;
            // -1 comes from the service-point lookup failing before any authentication is tried;
            // the error text says so.
            Assert.Equal(-1, objLogin.fnLoadIdentityDetails("erin@quatefen.test", "Erin#2024", out strError));
            Assert.StartsWith("Failed to get end points", strError);
        }

        [Fact]
        public void CachesTheIdentitiesOnDiskAndReadsThemBack()
        {
            QuatefenLogin objLogin = fnLogin("erin@quatefen.test", "Erin#2024");
            // Writes the cache file under MY_KEYS_FOLDER in appbasepath, from the identities the
            // login loaded.
            Assert.True(objLogin.fnSaveIdentitiesToDatFile());
            Assert.True(File.Exists(Path.Combine(m_strFolder, DaldeRen.Constants.MY_KEYS_FOLDER, DaldeRen.Constants.KEYS_FILE)));

            // A new object with no WSURL reads the cache back, so loading from the file needs only
            // the address and password.
            QuatefenLogin objOffline = new QuatefenLogin();
            Assert.True(objOffline.fnLoadIdentitiesFromDatFile("erin@quatefen.test", "Erin#2024"));
            Assert.Equal(2, objOffline.dictQuatefenIdentityContainers.Count);
            QuatefenIdentityContainer objErin = objOffline.dictQuatefenIdentityContainers["erin@quatefen.test"];
            // The keys read back from the file must equal the ones loaded from the service.
            Assert.Equal(objLogin.dictQuatefenIdentityContainers["erin@quatefen.test"].quatefenSettings.Keys, objErin.quatefenSettings.Keys);
            Assert.Equal(1, objErin.quatefenSettings.fnGetOldKeyCount());
            Assert.False(objErin.quatefenSettings.ShowSecureConfirmDialog);
            // the public key comes from the local store
            Assert.Equal(fnPublicKeyOf(objErin.quatefenSettings.Keys), objErin.publicIdentity.m_strKey);
        }

        [Fact]
        public void TheCacheKeepsOnlyTheUsersIdentitiesAndRefusesAnotherFile()
        {
            Assert.True(fnLogin("erin@quatefen.test", "Erin#2024").fnSaveIdentitiesToDatFile());
            QuatefenLogin objOther = new QuatefenLogin();
            // Another user's load still returns true but adds nothing. Finding no matching
            // identities is not counted as a failure.
            Assert.True(objOther.fnLoadIdentitiesFromDatFile("alice@quatefen.test", "Alice#2024"));
            Assert.Empty(objOther.dictQuatefenIdentityContainers);

            string strFile = Path.Combine(m_strFolder, DaldeRen.Constants.MY_KEYS_FOLDER, DaldeRen.Constants.KEYS_FILE);
            // Replaces the cache file with different content, encrypted with Symm and the PASS
            // constant. Loading it then returns false and adds no identities.
            using (BinaryWriter objWriter = new BinaryWriter(File.Create(strFile)))
            {
                objWriter.Write(Symm.Encrypt("SOMETHING_ELSE", DaldeRen.Constants.PASS));
            }
            Assert.False(objOther.fnLoadIdentitiesFromDatFile("erin@quatefen.test", "Erin#2024"));
            Assert.Empty(objOther.dictQuatefenIdentityContainers);
        }

        [Fact]
        public void FetchesContactsPublicKeysAndRefreshesThem()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            // A public identity can be fetched with only WSURL set and no login.
            PublicIdentity objAlice = objLogin.fnLoadPublicIdentity("alice@quatefen.test");
            Assert.Equal(new[] { "alice@quatefen.test", "2024-06-01 10:00", "registered" }, new[] { objAlice.m_strEmailId, objAlice.m_strTimeStamp, objAlice.m_strKeyStatus });
            Assert.StartsWith("<RSAKeyValue><Modulus>", objAlice.m_strKey);
            string strKey = objAlice.m_strKey;

            // a key kept from before is refreshed from the server: its key and timestamp are replaced
            Asymm objStore = new Asymm();
            // Makes a new 1024-bit RSA key, keeps only its public part, stamps it with an older
            // timestamp and stores it for the address. The store now differs from the server's key
            // before the refresh.
            objStore.fnAddPublicKey("alice@quatefen.test", objStore.fnAddTimeStamptToKeyXML(fnPublicKeyOf(new System.Security.Cryptography.RSACryptoServiceProvider(1024).ToXmlString(true)), "2020-01-01 00:00", "Licensed", ""));
            Assert.NotEqual(strKey, objStore.fnGetPublicIdentity("alice@quatefen.test", "").m_strKey);
            // Called directly on the test thread. Once it returns, the store holds the server's
            // key and timestamp again.
            objLogin.fnUpdatePublicKeysFromThread();
            PublicIdentity objRefreshed = objStore.fnGetPublicIdentity("alice@quatefen.test", "");
            Assert.Equal(strKey, objRefreshed.m_strKey);
            Assert.Equal("2024-06-01 10:00", objRefreshed.m_strTimeStamp);
        }

        [Fact]
        public void AnUnknownIdentityIsUnregisteredAndADomainKeyServesItsAddresses()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            // An unregistered address comes back with status "unregistered", an empty key, and no
            // contacts file.
            PublicIdentity objNobody = objLogin.fnLoadPublicIdentity("nobody@elsewhere.test");
            Assert.Equal("unregistered", objNobody.m_strKeyStatus);
            Assert.Equal("", objNobody.m_strKey);
            Assert.False(File.Exists(Path.Combine(m_strFolder, "Contacts", "nobody@elsewhere.test.gpk")));

            PublicIdentity objCarol = objLogin.fnLoadPublicIdentity("carol@quatefen.example");
            Assert.Equal("registered", objCarol.m_strKeyStatus);
            // For this address the stored file is named after its domain, not after the address.
            Assert.True(File.Exists(Path.Combine(m_strFolder, "Contacts", "quatefen.example.gpk")));

            // the server can't be reached: the error in the status
            objLogin.WSURL = DEAD;
            // With the unreachable service, the email comes back empty and the status text starts
            // with the exception's type name.
            PublicIdentity objFailed = objLogin.fnLoadPublicIdentity("alice@quatefen.test");
            Assert.Equal("", objFailed.m_strEmailId);
            Assert.StartsWith("System.Net.WebException", objFailed.m_strKeyStatus);
        }

        [Fact]
        public void FetchesAUsersKeysWithAdministratorCredentials()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            string strMessage = "";
            // Besides returning the target user's settings, this call adds the target to
            // dictQuatefenIdentityContainers with its public key, as the next checks show.
            QuatefenSettings objKeys = objLogin.fnGetSecureKeyUsingAdmin("admin@quatefen.test", "Admin#2024", "alice@quatefen.test", ref strMessage);
            Assert.StartsWith("<RSAKeyValue>", objKeys.Keys);
            Assert.Equal(1, objKeys.fnGetOldKeyCount());
            Assert.Equal(fnPublicKeyOf(objKeys.Keys), objLogin.dictQuatefenIdentityContainers["alice@quatefen.test"].publicIdentity.m_strKey);
            // someone who is not the domain's administrator
            Assert.Null(objLogin.fnGetSecureKeyUsingAdmin("alice@quatefen.test", "Alice#2024", "erin@quatefen.test", ref strMessage));
            Assert.StartsWith("Not an administrator", strMessage);
        }

        [Fact]
        public void SendsAShareNotification()
        {
            QuatefenLogin objLogin = fnLogin("alice@quatefen.test", "Alice#2024");
            Assert.True(objLogin.fnSendSharingNotification("plan.docx", "carol@quatefen.example", "alice@quatefen.test", "share", "see the plan"));
            // an unknown sender
            Assert.False(objLogin.fnSendSharingNotification("plan.docx", "carol@quatefen.example", "mallory@elsewhere.test"));
        }

        [Fact]
        public void GetsAnIdentitysAWSSettingsAndSharesEqualOnes()
        {
            QuatefenLogin objLogin = fnLogin("erin@quatefen.test", "Erin#2024");
            // an entry for another address that ends like this one is not this one's
            List<awsSettings> lstSettings = new List<awsSettings> { new awsSettings { emailId = "xerin@quatefen.test;", awslid = "X", awspassword = "X", bucket = "x", region = "x" } };
            // The list starts with an entry whose emailId merely ends with the address being
            // looked for. Its "X" values would show if that entry were wrongly returned.
            awsSettings objErin = objLogin.fnGetAWSSettings("erin@quatefen.test", lstSettings);
            Assert.Equal(new[] { "QF-ERIN-ACCESS", "qf-erin-secret", "quatefenuk", "EUWest2" }, new[] { objErin.awslid, objErin.awspassword, objErin.bucket, objErin.region });
            // the second identity has the same account: the entry is shared
            Assert.Same(objErin, objLogin.fnGetAWSSettings("erin.sales@quatefen.test", lstSettings));
            // emailId collects ';'-terminated addresses. After the second lookup it names both
            // identities that share the account.
            Assert.Equal("erin@quatefen.test;erin.sales@quatefen.test;", objErin.emailId);
            // The first call appended one entry and the second reused it, so the list holds two.
            Assert.Equal(2, lstSettings.Count);
            // The lookup ignores the case of the address.
            Assert.Same(objErin, objLogin.fnGetAWSSettings("ERIN.SALES@quatefen.test", lstSettings));
            // an address with no cloud details
            Assert.Null(objLogin.fnGetAWSSettings("nobody@elsewhere.test", lstSettings));
        }

        [Fact]
        public void SignsUpANewAddressAndRefusesARegisteredOne()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            // An empty string means the sign-up went through; any other text is a message, such as
            // the one checked next.
            Assert.Equal("", objLogin.fnSignup("newcomer@quatefen.test"));
            Assert.Contains("already registered", objLogin.fnSignup("alice@quatefen.test"));
        }

        [Fact]
        public void GetsTheRevocationStatusOfASecuredFile()
        {
            GXKFile objFile = new GXKFile();
            // The file lists one user marked as owner before its status is asked for.
            objFile.fnAddUser(new GalaxkeyUser { EmailId = "alice@quatefen.test", Owner = true });
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            // The reply is the service's XML; the two file ids differ in their status element.
            Assert.Contains("<status>revoked</status>", objLogin.getRevocationStatus(objFile, "gxk-0001"));
            Assert.Contains("<status>active</status>", objLogin.getRevocationStatus(objFile, "gxk-0002"));
        }

        [Fact]
        public void SignsInWithOktaAndWithAD()
        {
            QuatefenLogin objLogin = new QuatefenLogin();
            objLogin.WSURL = GWP;
            string strEmail = "", strError = "";
            Assert.Equal("alice@quatefen.test", objLogin.AuthenticateWithOkta("alice@quatefen.test", "alice", "Alice#2024", "", ref strEmail, ref strError));
            // On success the method returns the email, fills strEmail, leaves strError empty and
            // records the login name in AuthUsername.
            Assert.Equal(new[] { "alice@quatefen.test", "", "alice" }, new[] { strEmail, strError, objLogin.AuthUsername });

            QuatefenLogin objAD = new QuatefenLogin();
            strEmail = "";
            // The AD sign-in takes the service address as an argument, so objAD never needs WSURL.
            Assert.Equal("alice@quatefen.test", objAD.AuthenticateWithAD("alice", "Alice#2024", GWP, ref strEmail, ref strError));
            Assert.Equal("alice@quatefen.test", strEmail);
            // a wrong directory password
            Assert.Equal("", objAD.AuthenticateWithAD("alice", "wrong", GWP, ref strEmail, ref strError));
            Assert.StartsWith("Authentication Failure", strError);
        }

        [Fact]
        public void WritesAndReadsTheSettingsData()
        {
            QuatefenSettings objSettings = new QuatefenSettings();
            objSettings.EmailId = "erin@quatefen.test";
            objSettings.Username = "erin@quatefen.test";
            // The characters < & > in the password test that fnGetData and fnSetData escape and
            // unescape text.
            objSettings.Password = "p<&>w";
            objSettings.UserPass = "Erin#2024";
            // Keys is given already encrypted with the user's password. Reading it back gives
            // plain text only once UserPass is set, which is why UserPass is set again after
            // fnSetData.
            objSettings.Keys = Symm.Encrypt("<RSAKeyValue>k</RSAKeyValue>", "Erin#2024");
            objSettings.fnAddOldKey(Symm.Encrypt("<RSAKeyValue>old</RSAKeyValue>", "Erin#2024"));
            objSettings.fnSetConfig("<quatefen_config><enabled>false</enabled><invite_checked>false</invite_checked></quatefen_config>");
            objSettings.TimeoutInMins = 20;
            objSettings.region = "EUWest2";
            // Given as UTC, so an exact round trip of the kind shows too.
            objSettings.id_refreshed_on = new DateTime(2025, 3, 4, 5, 6, 0, DateTimeKind.Utc);

            QuatefenSettings objRead = new QuatefenSettings();
            Assert.True(objRead.fnSetData(objSettings.fnGetData()));
            objRead.UserPass = "Erin#2024";
            Assert.Equal(new object[] { "erin@quatefen.test", "p<&>w", "<RSAKeyValue>k</RSAKeyValue>", "<RSAKeyValue>old</RSAKeyValue>", 20, "EUWest2", false, false, objSettings.id_refreshed_on },
                new object[] { objRead.EmailId, objRead.Password, objRead.Keys, objRead.fnGetOldKeyAt(0), objRead.TimeoutInMins, objRead.region, objRead.Enabled, objRead.InviteChecked, objRead.id_refreshed_on });
            // without the user's password the keys stay closed
            Assert.Equal("", new QuatefenSettings { Keys = Symm.Encrypt("<RSAKeyValue>k</RSAKeyValue>", "Erin#2024") }.Keys);
            // Malformed XML makes fnSetData return false.
            Assert.False(new QuatefenSettings().fnSetData("<email><id>"));
        }

        [Fact]
        public void WritesAndReadsCorporateProgramAndGroupXml()
        {
            // The name holds & and < to test escaping in getXML and setXML.
            CorpProgram objProgram = new CorpProgram { strID = "p1", strName = "R&D <secret>", strProgramManager = "admin@quatefen.test" };
            objProgram.lstPCKeys.Add(new PCKeys { cls_id = "c1", prg_id = "p1", enkey = "e", dekey = "d" });
            objProgram.lstLevels.Add(new ProgramLevel { strLevelName = "Top", strLevelPath = "a/b" });
            CorpProgram objReadProgram = new CorpProgram();
            Assert.True(objReadProgram.setXML(objProgram.getXML()));
            Assert.Equal(new[] { "p1", "R&D <secret>", "admin@quatefen.test", "c1", "d", "Top", "a/b" }, new[] { objReadProgram.strID, objReadProgram.strName,
                objReadProgram.strProgramManager, objReadProgram.lstPCKeys[0].cls_id, objReadProgram.lstPCKeys[0].dekey, objReadProgram.lstLevels[0].strLevelName, objReadProgram.lstLevels[0].strLevelPath });
            // Malformed XML makes setXML return false.
            Assert.False(new CorpProgram().setXML("<program>"));

            GroupInfo objGroup = new GroupInfo { GroupName = "Team", FolderName = "team", GroupMembers = new List<string> { "a@quatefen.test", "b@quatefen.test" } };
            GroupInfo objReadGroup = new GroupInfo();
            // This setXML's result is not checked; the fields read back are.
            objReadGroup.setXML(objGroup.getXML());
            Assert.Equal(new object[] { "Team", "team", 2, "b@quatefen.test" }, new object[] { objReadGroup.GroupName, objReadGroup.FolderName, objReadGroup.GroupMembers.Count, objReadGroup.GroupMembers[1] });
            // a group whose members were never set is still a whole <group>
            Assert.Equal("<group><name>Empty</name><foldername>e</foldername><members></members></group>", new GroupInfo { GroupName = "Empty", FolderName = "e" }.getXML());
        }
    }
}
