/*
 * Exercises the collab "settings" and "profile" commands for identity types 0, 1 and 2 through
 * CollabSupport.fnRun, checking Status, Message and Data. Domains are built from a per-run id, so
 * types 0 and 2 work on fresh settings documents each run. Type 1 requests resolve to one shared
 * individual_users_db document whatever the domain, so its root folder is reused when present. A
 * profile needs its domain's settings to exist, so the profile tests create settings first.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 005 storage settings (obj "settings", Meta.Settings) and profiles (obj "profile") through BackEndHost collab, against the
    /// Mongo stand-in, for identity types 0 (domain user), 1 (individual: database individual_users_db) and 2 (corporate admin).
    /// Domains carry a run id.
    /// </summary>
    public class CollabSettingsTests
    {
        /// <summary>
        /// Eight hex characters of a fresh GUID that make each run's domains unique.
        /// </summary>
        private static readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 8);

        private static JObject fnSettings(string strCommand, string strDomain, int nType, string strRoot = null)
        {
            // strRoot is left null for reads, so RootFolder is sent as null.
            return CollabSupport.fnRun("settings", strCommand, new { DomainId = strDomain, IdentityType = nType, Settings = new { StorageSetting = new { RootFolder = strRoot } } });
        }

        private static JObject fnProfile(string strCommand, string strDomain, int nType, string strIdentity, bool bValue = false)
        {
            // The flag is sent under the key "value". The test reads it back as showallworkspaces.
            return CollabSupport.fnRun("profile", strCommand, new { DomainId = strDomain, IdentityType = nType, Identity = strIdentity, value = bValue });
        }

        [Fact]
        public void SettingsAreCreatedUpdatedAndReadForEachIdentityType()
        {
            string strDomain = "s" + m_strRun + ".test", strRoot = TestSupport.fnNewFolder("collab-settings"), strRoot2 = TestSupport.fnNewFolder("collab-settings");
            JObject objCreate = fnSettings("create_update_settings", strDomain, 0, strRoot);
            Assert.True((bool)objCreate["Status"], objCreate.ToString());
            // DomainName is the domain with the dot replaced by an underscore: "s<run>.test"
            // becomes "s<run>_test".
            Assert.Equal("s" + m_strRun + "_test", (string)objCreate["Data"]["DomainName"]);
            // the corporate admin (2) updates the same domain's settings
            Assert.Equal(strRoot2, (string)fnSettings("create_update_settings", strDomain, 2, strRoot2)["Data"]["StorageSetting"]["RootFolder"]);
            JObject objGet = fnSettings("get_settings", strDomain, 0);
            // The same Id shows the type 2 update changed the type 0 document rather than creating
            // a second one.
            Assert.Equal((string)objCreate["Data"]["Id"], (string)objGet["Data"]["Id"]);
            Assert.Equal(strRoot2, (string)objGet["Data"]["StorageSetting"]["RootFolder"]);
            Assert.Equal(strRoot2, (string)fnSettings("get_settings", strDomain, 2)["Data"]["StorageSetting"]["RootFolder"]);
            // A corporate admin can also create settings for a domain that had none.
            JObject objAdmin = fnSettings("create_update_settings", "t" + m_strRun + ".test", 2, strRoot);
            Assert.Equal("t" + m_strRun + "_test", (string)objAdmin["Data"]["DomainName"]);

            // individual users share one document: keep its root folder when it is there (other classes may use it)
            JObject objIndividual = fnSettings("get_settings", "individual.test", 1);
            // A new folder is used only when no individual document exists yet.
            string strIndividualRoot = (bool)objIndividual["Status"] ? (string)objIndividual["Data"]["StorageSetting"]["RootFolder"] : strRoot;
            JObject objUpdate = fnSettings("create_update_settings", "anything.test", 1, strIndividualRoot);
            Assert.True((bool)objUpdate["Status"], objUpdate.ToString());
            Assert.Equal("individual_users_db", (string)objUpdate["Data"]["DomainName"]);
            // Any domain sent with type 1 reads that same shared document.
            Assert.Equal(strIndividualRoot, (string)fnSettings("get_settings", "other.test", 1)["Data"]["StorageSetting"]["RootFolder"]);
        }

        [Fact]
        public void ProfilesAreSetAndReadForEachIdentityType()
        {
            string strDomain = "p" + m_strRun + ".test";
            Assert.True((bool)fnSettings("create_update_settings", strDomain, 0, TestSupport.fnNewFolder("collab-profile"))["Status"]);
            // Type 1 settings are created only when missing, since they are shared with other
            // tests.
            if (!(bool)fnSettings("get_settings", strDomain, 1)["Status"])
            {
                fnSettings("create_update_settings", strDomain, 1, TestSupport.fnNewFolder("collab-profile"));
            }
            for (int nType = 0; nType <= 2; nType++)
            {
                string strIdentity = "user" + nType + "-" + m_strRun + "@" + strDomain;
                JObject objSet = fnProfile("set_profile_settings", strDomain, nType, strIdentity, true);
                Assert.True((bool)objSet["Status"], objSet.ToString());
                // Data holds JSON as a string, so it is parsed a second time.
                Assert.True((bool)JObject.Parse((string)fnProfile("get_profile_settings", strDomain, nType, strIdentity)["Data"])["showallworkspaces"]);
                // The upper-cased identity updates the same profile. Reading with the original
                // case returns false and the stored lower-case identity.
                Assert.True((bool)fnProfile("set_profile_settings", strDomain, nType, strIdentity.ToUpper(), false)["Status"]);
                JObject objGet = JObject.Parse((string)fnProfile("get_profile_settings", strDomain, nType, strIdentity)["Data"]);
                Assert.Equal(strIdentity, (string)objGet["identity"]);
                Assert.False((bool)objGet["showallworkspaces"]);
            }
        }

        [Fact]
        public void EmptyDomainUnknownDomainOrMissingProfileIsRefused()
        {
            string strNone = "none" + m_strRun + ".test";
            // An empty domain is refused even when a root folder is given.
            JObject objEmpty = fnSettings("create_update_settings", "", 0, "/tmp");
            Assert.Equal("Failed_to_create_or_update_settings", (string)objEmpty["Message"]);
            Assert.False((bool)fnSettings("get_settings", "", 0)["Status"]);
            JObject objNone = fnSettings("get_settings", strNone, 0);
            Assert.False((bool)objNone["Status"]);
            // The domain is appended to the message, so the exact text depends on it.
            Assert.Equal("Settings_not_available, Domain_ OR Userid_" + strNone, (string)objNone["Message"]);
            // Identity type 5 lies outside 0 to 2 and gets a different message.
            Assert.Equal("Please use a valid identity.", (string)fnSettings("get_settings", strNone, 5)["Message"]);
            // A profile read for a domain without settings fails with this exact text.
            Assert.Equal("Failed_to_add_file_to_WS_folder Domain_ OR Userid_" + strNone, (string)fnProfile("get_profile_settings", strNone, 0, "a@" + strNone)["Message"]);

            string strDomain = "q" + m_strRun + ".test";
            fnSettings("create_update_settings", strDomain, 0, TestSupport.fnNewFolder("collab-profile"));
            // The settings exist, but no profile was ever set for this identity.
            Assert.False((bool)fnProfile("get_profile_settings", strDomain, 0, "nobody@" + strDomain)["Status"]);
            // Unknown settings commands give Message "Invalid command".
            Assert.Equal("Invalid command", (string)CollabSupport.fnRun("settings", "drop_settings", new { DomainId = strDomain })["Message"]);
        }
    }
}
