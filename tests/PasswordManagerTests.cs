/*
 * Tests for the PM password store. Each test runs against its own appliance folder, which holds a
 * copy of the shipped config with chosen values rewritten. The constructor points the
 * appliancefolder setting at that folder and writes the GSS path and an encrypted PM key into the
 * copy, so every PM call reads them. Tests store and read passwords through PM, then check the
 * files under gss/pm directly by decrypting them with SymmIOS and the expected key. Other tests
 * rewrite or delete the config to see how the configuration readers and stores react.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using KSecure;
using PMManager;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 002 PasswordManager: each test points "appliancefolder" at its own copy of the shipped appliance/QuatefenConfig.xml.
    /// </summary>
    [Collection("ApplianceSettings")]
    public class PasswordManagerTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets the folder fnNewFolder
        /// returns for that instance. Field initialisers run before the constructor body, so the
        /// folder is known when m_strGSS is derived from it.
        /// </summary>
        private readonly string m_strAppliance = TestSupport.fnNewFolder("pm");
        private readonly string m_strGSS;

        public PasswordManagerTests()
        {
            m_strGSS = Path.Combine(m_strAppliance, "gss");
            // PM finds its config through this setting. The ApplianceSettings collection keeps the
            // other classes that change it from running at the same time as this one.
            TestSupport.fnSetSetting("appliancefolder", m_strAppliance);
            // The PM key is stored encrypted with Constants.PMAPPLIANCEKEY. The first test shows
            // its plain text appended to the caller's key to form the file key: user-key plus
            // pm-test-key gives user-keypm-test-key.
            fnWriteConfig("gss/gssfolderpath", m_strGSS, "pm/key", SymmIOS.Encrypt("pm-test-key", Constants.PMAPPLIANCEKEY));
        }

        /// <summary>
        /// Walks up from the test binary's base directory one parent at a time until it finds the
        /// shipped appliance config. If the walk passes the filesystem root (Parent is null)
        /// without a match, it throws, so a missing file fails the test instead of producing an
        /// empty config.
        /// </summary>
        private static string fnShippedConfig()
        {
            for (DirectoryInfo objDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); objDir != null; objDir = objDir.Parent)
            {
                string strPath = Path.Combine(objDir.FullName, "appliance", "QuatefenConfig.xml");
                if (File.Exists(strPath))
                    return strPath;
            }
            throw new FileNotFoundException("appliance/QuatefenConfig.xml");
        }

        // the shipped file with the given "section/key", value pairs changed
        private string fnWriteConfig(params string[] strPairs)
        {
            XmlDocument objXml = new XmlDocument();
            // Once the test's own copy exists, edits build on it, so the constructor's values
            // survive later calls. Only the first call starts from the shipped file.
            objXml.Load(File.Exists(fnConfigPath()) ? fnConfigPath() : fnShippedConfig());
            // Arguments come in pairs: entry i is a path below the root element and entry i + 1 is
            // its new text, so ("ad/adenabled", "true") sets that element. SelectSingleNode must
            // find the element, so each key has to exist in the file already.
            for (int i = 0; i < strPairs.Length; i += 2)
                objXml.SelectSingleNode("/quatefen_config/" + strPairs[i]).InnerText = strPairs[i + 1];
            // Always saved into the test's folder and never over the shipped file, so tests can
            // change settings freely.
            objXml.Save(fnConfigPath());
            return fnConfigPath();
        }

        private string fnConfigPath() => Path.Combine(m_strAppliance, "QuatefenConfig.xml");

        private static string fnUser(string strName) => strName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@pm.test";

        [Fact]
        public void PasswordIsStoredAndReadBackWithTheKey()
        {
            // The name contains spaces. The expected path below replaces each space with an
            // underscore, so the test checks PM's folder naming as well as the round trip.
            string strUser = "Ann Lee " + fnUser("ann"), strData, strError;
            Assert.True(PM.fnStore(strUser, "S3cret!", "user-key", "gp.txt", out strError));
            string strFile = Path.Combine(m_strGSS, "pm", strUser.Replace(" ", "_"), "gp.txt");
            // The file on disk decrypts with the caller's key followed by the plain PM key, which
            // shows the stored text is encrypted under their concatenation.
            Assert.Equal("S3cret!", fnDecrypt(File.ReadAllText(strFile), "user-key" + "pm-test-key"));

            Assert.True(PM.fnGetData(strUser, "user-key", "gp.txt", out strData, out strError));
            Assert.Equal("S3cret!", strData);
        }

        [Fact]
        public void AzurePasswordIsKeptUnderTheObjectId()
        {
            string strUser = fnUser("azure"), strData, strError;
            // In Azure mode the caller passes the object id where a user key would go.
            Assert.True(PM.fnStoreSecuredForAzure(strUser, "AzPass1", "gp.txt", "object-id-1", out strError));
            Assert.True(PM.fnGetSecuredDataForAzureMode(strUser, "object-id-1", "gp.txt", out strData, out strError));
            // the encrypted text is handed back; the object id opens it
            Assert.NotEqual("AzPass1", strData);
            Assert.Equal("AzPass1", fnDecrypt(strData, "object-id-1"));
        }

        [Fact]
        public void ADPasswordIsKeptUnderTheSid()
        {
            string strUser = fnUser("ad"), strData, strError;
            Assert.True(PM.fnStoreSecuredForAD(strUser, "AdPass1", "gp.txt", "S-1-5-21-1", out strError));
            Assert.True(PM.fnGetSecuredDataForADMode(strUser, "S-1-5-21-1", "gp.txt", out strData, out strError));
            // Same pattern as the Azure test with the SID as key: the returned data decrypts with
            // the SID to the stored password.
            Assert.Equal("AdPass1", fnDecrypt(strData, "S-1-5-21-1"));
        }

        [Fact]
        public void PasswordIsPresentUntilRemoved()
        {
            string strUser = fnUser("bob"), strData, strError;
            // Before any store the user has no entry, and removing an entry that doesn't exist
            // returns false.
            Assert.False(PM.fnIsPMPresentForUser(strUser));
            Assert.False(PM.fnRemovePMForUser(strUser));

            PM.fnStore(strUser, "p", "k", "gp.txt", out strError);
            Assert.True(PM.fnIsPMPresentForUser(strUser));
            Assert.True(PM.fnRemovePMForUser(strUser));
            // After removal the read fails with the same message a user who never stored anything
            // gets.
            Assert.False(PM.fnGetData(strUser, "k", "gp.txt", out strData, out strError));
            Assert.Equal("File not present!", strError);
        }

        [Fact]
        public void SecondaryPasswordsAreMadeKeptAndRegenerated()
        {
            string strOld = fnUser("old"), strNew = fnUser("new"), strData, strError;
            // a file written beforehand the way fnGetSecondaryPasswordData writes it
            string strOldXml = "<secondary><password><token>OLDTOKEN</token><date>2024-01-02 03:04:05</date></password></secondary>";
            // Seeds the old user's sp.txt, encrypted with sp-key, so the call must return this
            // existing token instead of generating one.
            Directory.CreateDirectory(Path.Combine(m_strGSS, "pm", strOld));
            File.WriteAllText(Path.Combine(m_strGSS, "pm", strOld, "sp.txt"), SymmIOS.Encrypt(strOldXml, "sp-key"));

            // Users are joined by ';' here and by '|' on the second read, and both reads must
            // agree. With false, existing passwords are kept; the call with true further down adds
            // one.
            Assert.True(PM.fnGetSecondaryPasswordData(strOld + ";" + strNew, "sp-key", out strData, false, out strError));
            // Each user gets an <email><address> element inside <data>, in the order given. The
            // new user gets a generated token of 8 capitals or digits and a 19-character date,
            // captured as group 1.
            Match objNew = Regex.Match(strData, "^<data><email><address>" + strOld + "</address>" + strOldXml + "</email><email><address>" + strNew
                + "</address>(<secondary><password><token>[A-Z0-9]{8}</token><date>[0-9: -]{19}</date></password></secondary>)</email></data>$");
            Assert.True(objNew.Success, strData);
            // The captured block equals the decrypted sp.txt written for the new user, so what is
            // handed back is exactly what was stored.
            Assert.Equal(objNew.Groups[1].Value, fnDecrypt(File.ReadAllText(Path.Combine(m_strGSS, "pm", strNew, "sp.txt")), "sp-key"));

            // read again: the same tokens
            string strAgain;
            PM.fnGetSecondaryPasswordData(strOld + "|" + strNew, "sp-key", out strAgain, false, out strError);
            // The second read returns identical text, which shows the generated token was saved
            // and not made again.
            Assert.Equal(strData, strAgain);

            // regenerate: a new password is added after the kept one
            PM.fnGetSecondaryPasswordData(strOld, "sp-key", out strData, true, out strError);
            // With regeneration on, OLDTOKEN stays first and a new 8-character token follows
            // inside the same secondary element.
            Assert.Matches("^<data><email><address>" + strOld + "</address><secondary><password><token>OLDTOKEN</token>.*</password><password><token>[A-Z0-9]{8}</token>.*</password></secondary></email></data>$", strData);
            // The returned inner XML equals the decrypted file, so the added password was saved as
            // well.
            Assert.Equal(strData, "<data><email><address>" + strOld + "</address>" + fnDecrypt(File.ReadAllText(Path.Combine(m_strGSS, "pm", strOld, "sp.txt")), "sp-key") + "</email></data>");
        }

        [Fact]
        public void ADSettingsAreReadWhenADIsEnabled()
        {
            string strURL, strEmail, strPrompt;
            // Four ad keys are rewritten in one call through the pair list.
            fnWriteConfig("ad/adenabled", "true", "ad/adurl", "LDAP://127.0.0.1:389/DC=pm,DC=test", "ad/ademail", "mail", "ad/adprompt", "true");
            Assert.True(PM.fnReadADConfiguration(out strURL, out strEmail, out strPrompt));
            // Joining the three outputs with '|' checks them in one assertion. With AD disabled,
            // the expected '||' means all three are empty even though the call still returns true.
            Assert.Equal("LDAP://127.0.0.1:389/DC=pm,DC=test|mail|true", strURL + "|" + strEmail + "|" + strPrompt);

            // disabled: read, but the settings are not handed out
            fnWriteConfig("ad/adenabled", "false");
            Assert.True(PM.fnReadADConfiguration(out strURL, out strEmail, out strPrompt));
            Assert.Equal("||", strURL + "|" + strEmail + "|" + strPrompt);
        }

        [Fact]
        public void OktaSettingsAreRead()
        {
            string strURL, strToken;
            // Both okta keys are set here and must come back unchanged.
            fnWriteConfig("okta/jsonurl", "http://127.0.0.1:18090/okta.json", "okta/strOKTAJSONAPITOken", "okta-token");
            Assert.True(PM.fnReadOktaConfiguration(out strURL, out strToken));
            Assert.Equal("http://127.0.0.1:18090/okta.json|okta-token", strURL + "|" + strToken);
        }

        [Fact]
        public void AzureSettingsForDevicesAreRead()
        {
            string strId, strDesktop, strIOS, strMac, strAndroid;
            fnWriteConfig("azuread/clientid", "client-1", "azuread/redirecturi_desktop", "d://r", "azuread/redirecturi_ios", "i://r",
                "azuread/redirecturi_mac", "m://r", "azuread/redirecturi_android", "a://r");
            Assert.True(PM.fnReadAzureConfigurationForDevices(out strId, out strDesktop, out strIOS, out strMac, out strAndroid));
            // The joined result fixes the order of the out parameters: client id, then the
            // desktop, iOS, Mac and Android redirect URIs.
            Assert.Equal("client-1|d://r|i://r|m://r|a://r", string.Join("|", strId, strDesktop, strIOS, strMac, strAndroid));
        }

        [Fact]
        public void ApplianceSettingsAreReadAndDecrypted()
        {
            string strFolder, strDomain, strUser, strPassword, strKey, strValue, strPM;
            bool bAuth;
            // The private key, private value and GSS password are stored encrypted with
            // Constants.IOSEXCHANGE, while the domain and user name are plain. The reader must
            // hand all of them back decrypted.
            fnWriteConfig("gss/privategss_key", SymmIOS.Encrypt("pkey", Constants.IOSEXCHANGE), "gss/privategss_value", SymmIOS.Encrypt("pvalue", Constants.IOSEXCHANGE),
                "gss/gssfolderauthentication", "true", "gss/gssdomain", "PM", "gss/gssusername", "svc", "gss/gsspassword", SymmIOS.Encrypt("gss-pass", Constants.IOSEXCHANGE));
            Assert.True(PM.fnReadConfigurationFromApplianceConfig(out strFolder, out bAuth, out strDomain, out strUser, out strPassword, out strKey, out strValue, out strPM));
            Assert.True(bAuth);
            // The GSS folder and PM key come from the constructor's writes, so the expected string
            // mixes constructor and test values, with m_strGSS first and pm-test-key last.
            Assert.Equal(m_strGSS + "|PM|svc|gss-pass|pkey|pvalue|pm-test-key", string.Join("|", strFolder, strDomain, strUser, strPassword, strKey, strValue, strPM));
        }

        [Fact]
        public void ShippedApplianceFileIsCompleteAndUsable()
        {
            string strFolder, strDomain, strUser, strPassword, strKey, strValue, strPM, strURL, strEmail, strPrompt;
            bool bAuth;
            // Replaces the constructor's edited copy with the untouched shipped file.
            File.Copy(fnShippedConfig(), fnConfigPath(), true);
            Assert.True(PM.fnReadConfigurationFromApplianceConfig(out strFolder, out bAuth, out strDomain, out strUser, out strPassword, out strKey, out strValue, out strPM));
            // Values taken from the shipped file as it stands: its GSS path and PM key, with
            // folder authentication off.
            Assert.Equal("/tmp/quatefen-gss|appliance-pm-key", strFolder + "|" + strPM);
            Assert.False(bAuth);
            Assert.True(PM.fnReadADConfiguration(out strURL, out strEmail, out strPrompt));
            Assert.True(PM.fnReadOktaConfiguration(out strURL, out strEmail));
            Assert.True(PM.fnReadAzureConfigurationForDevices(out strURL, out strEmail, out strPrompt, out strKey, out strValue));
            // every key the jobs read is there: the file is not rewritten
            Assert.Equal(File.ReadAllText(fnShippedConfig()), File.ReadAllText(fnConfigPath()));
        }

        [Fact]
        public void WrongKeyGivesNoPassword()
        {
            string strUser = fnUser("carol"), strData, strError;
            // The password is stored under key right; a read with wrong must not return it,
            // whatever else it returns.
            PM.fnStore(strUser, "RightPass", "right", "gp.txt", out strError);
            PM.fnGetData(strUser, "wrong", "gp.txt", out strData, out strError);
            Assert.NotEqual("RightPass", strData);

            // secondary passwords: nothing handed out, the file is left as it was
            PM.fnGetSecondaryPasswordData(strUser, "right", out strData, false, out strError);
            // The first secondary read, with the right key, creates sp.txt. Its content is
            // captured so it can be compared after the read with the wrong key.
            string strFile = File.ReadAllText(Path.Combine(m_strGSS, "pm", strUser, "sp.txt"));
            PM.fnGetSecondaryPasswordData(strUser, "wrong", out strData, false, out strError);
            Assert.DoesNotContain("<token>", strData);
            Assert.Equal(strFile, File.ReadAllText(Path.Combine(m_strGSS, "pm", strUser, "sp.txt")));
        }

        [Fact]
        public void UnknownUserHasNoPassword()
        {
            string strUser = fnUser("nobody"), strData, strError;
            // Each mode reports a missing file in its own way: two distinct error texts, and for
            // the AD read only an empty data string is checked.
            Assert.False(PM.fnGetData(strUser, "k", "gp.txt", out strData, out strError));
            Assert.Equal("File not present!", strError);
            Assert.False(PM.fnGetSecuredDataForAzureMode(strUser, "o", "gp.txt", out strData, out strError));
            Assert.Equal("gp File not present!", strError);
            Assert.False(PM.fnGetSecuredDataForADMode(strUser, "s", "gp.txt", out strData, out strError));
            Assert.Equal("", strData);
        }

        [Fact]
        public void NoApplianceFileStopsEveryJob()
        {
            string strData, strError, strA, strB, strC, strD, strE;
            // Without the config every reader and store returns false.
            File.Delete(fnConfigPath());
            Assert.False(PM.fnStore("x@pm.test", "p", "k", "gp.txt", out strError));
            Assert.Equal("Unable to get hybrid configudations", strError);
            Assert.False(PM.fnGetData("x@pm.test", "k", "gp.txt", out strData, out strError));
            Assert.False(PM.fnIsPMPresentForUser("x@pm.test"));
            Assert.False(PM.fnReadADConfiguration(out strA, out strB, out strC));
            Assert.False(PM.fnReadOktaConfiguration(out strA, out strB));
            Assert.False(PM.fnReadAzureConfigurationForDevices(out strA, out strB, out strC, out strD, out strE));
            // The secondary-password call is the exception: it returns true with an empty
            // <data></data> and reports the missing config only in its error text.
            Assert.True(PM.fnGetSecondaryPasswordData("x@pm.test", "k", out strData, false, out strError));
            Assert.Equal("<data></data>|Unable to get hybrid configurations", strData + "|" + strError);
            // No GSS folder appears, so no call wrote anything before finding the config missing.
            Assert.False(Directory.Exists(m_strGSS));
        }

        [Fact]
        public void MissingSettingIsAddedToTheApplianceFile()
        {
            string strURL, strToken;
            XmlDocument objXml = new XmlDocument();
            objXml.Load(fnConfigPath());
            // Removes the whole okta section from the test's copy before reading it.
            objXml.DocumentElement.RemoveChild(objXml.SelectSingleNode("/quatefen_config/okta"));
            objXml.Save(fnConfigPath());

            Assert.True(PM.fnReadOktaConfiguration(out strURL, out strToken));
            // The missing settings read as empty strings, and the call still succeeds.
            Assert.Equal("|", strURL + "|" + strToken);
            objXml.Load(fnConfigPath());
            // The reader wrote the section back with an empty token element, so the file is
            // completed rather than left short.
            Assert.Equal("", objXml.SelectSingleNode("/quatefen_config/okta/strOKTAJSONAPITOken").InnerText);
            // the syslog settings of the appliance are written beside it
            Assert.Contains("<remotePort value=\"514\" />", File.ReadAllText(Path.Combine(m_strAppliance, "Log4Net.config.xml")));
        }

        [Fact]
        public void UserFolderIsMadeEvenWhenTheWorkingFolderHasOneOfThatName()
        {
            string strUser = fnUser("cwd"), strData, strError;
            // Creates a folder named after the user relative to the process working directory.
            // This checks that PM still builds the user folder under the GSS root when a
            // same-named relative path exists.
            Directory.CreateDirectory(strUser);
            try
            {
                Assert.True(PM.fnStore(strUser, "p", "k", "gp.txt", out strError));
                Assert.True(PM.fnGetData(strUser, "k", "gp.txt", out strData, out strError));
                Assert.Equal("p", strData);
            }
            finally
            {
                // Runs in finally so the working directory is cleaned up even when an assertion
                // fails.
                Directory.Delete(strUser, true);
            }
        }

        /// <summary>
        /// Decrypts with SymmIOS and returns whatever Decrypt leaves in its out parameter;
        /// Decrypt's boolean result is not checked.
        /// </summary>
        private static string fnDecrypt(string strData, string strKey)
        {
            string strPlain;
            SymmIOS.Decrypt(strData, strKey, out strPlain);
            return strPlain;
        }
    }
}
