/*
 * Tests for RMS requests kept in .rms files and in MySQL, for DRM classification lookups, and for
 * DBKeyManager's key-file operations. File tests use a private folder. Database tests write rows
 * tagged with a random run id so they don't meet rows from other runs, and each database call gets
 * its connection from TestSupport.fnOpenDb.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// RMS (authorised data distribution) requests in .rms files and in MySQL, DRM classifications of a corporate, the key-file store.
    /// </summary>
    // reads connection strings: kept apart from the classes that rewrite the tests' .config (fnSetSetting)
    [Collection("ApplianceSettings")]
    public class RmsDrmTests
    {
        private readonly string m_strFolder = TestSupport.fnNewFolder("rms");
        /// <summary>
        /// Ten hex characters from a new GUID, used in logins, e-mails and GXK ids so each run's
        /// rows are distinct in the shared database.
        /// </summary>
        private readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Base64 of the UTF-8 bytes. The classification test needs it twice, because items are
        /// stored as base64 inside base64.
        /// </summary>
        private static string fnBase64(string strText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(strText));

        [Fact]
        public void FileRequestIsAddedReusedAndDenied()
        {
            string strFile = Path.Combine(m_strFolder, "gxk-1.rms"), strId, strId2, strError, strXml;
            Assert.True(RMSFunctions.fnAddRMSRequest("owner@rms.test", strFile, "req@rms.test", "GXK-1", "audit", "x@rms.test;y@rms.test", "Budget", "", out strId, out strError));
            // the same requester, file and recipients: the open request is reused
            Assert.True(RMSFunctions.fnAddRMSRequest("owner@rms.test", strFile, "req@rms.test", "GXK-1", "audit again", "y@rms.test;x@rms.test", "Budget", "", out strId2, out strError));
            Assert.Equal(strId, strId2);
            Assert.True(RMSFunctions.fnCheckRMSStatus(strFile, "GXK-1", strId, "", out strError, out strXml));
            Assert.Contains("<status>Requested</status>", strXml);
            Assert.Contains("<reasonforrequest>audit again</reasonforrequest>", strXml);

            Assert.True(RMSFunctions.fnChangeRMSStatus(strFile, "GXK-1", "Denied", strId, "not now", out strError));
            // Looks up by requester instead of id, with the GXK id and the e-mail in different
            // case; both must still match.
            Assert.True(RMSFunctions.fnCheckRMSStatus(strFile, "gxk-1", "", "REQ@rms.test", out strError, out strXml));
            Assert.Contains("<status>Denied</status><reasonfordeny>not now</reasonfordeny>", strXml);
            // a denied request is not reused
            Assert.True(RMSFunctions.fnAddRMSRequest("owner@rms.test", strFile, "req@rms.test", "GXK-1", "please", "x@rms.test;y@rms.test", "Budget", "2024-05-01 10:00:00", out strId2, out strError));
            Assert.NotEqual(strId, strId2);

            Assert.True(RMSFunctions.fnAllRequestforSender(m_strFolder, out strError, out strXml));
            // Counts <request> tags: splitting on the tag yields one piece more than the number of
            // occurrences, so 3 pieces means 2 requests.
            Assert.Equal(2, strXml.Split(new[] { "<request>" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("<senton>2024/05/01 10:00:00</senton>", strXml);

            Assert.False(RMSFunctions.fnCheckRMSStatus(strFile, "GXK-1", "no-such-id", "", out strError, out strXml));
            Assert.Equal("There is no request present with the id:no-such-id", strError);
            // A folder holding no requests gives false.
            Assert.False(RMSFunctions.fnAllRequestforSender(Path.Combine(m_strFolder, "none"), out strError, out strXml));
        }

        [Fact]
        public void CloudRequestIsAddedCheckedAndGranted()
        {
            string strGxk = "GXK-" + m_strRun, strSender = "owner." + m_strRun + "@rms.test", strId, strId2, strError, strXml;
            // The cloud overload takes the database connection first and the out id before the
            // subject, unlike the file version.
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(TestSupport.fnOpenDb(), strSender, "req@rms.test", strGxk, "audit", "x@rms.test", out strId, "Budget", "", out strError));
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(TestSupport.fnOpenDb(), strSender, "req@rms.test", strGxk, "audit 2", "x@rms.test", out strId2, "Budget", "", out strError));
            // Same reuse rule as the file store: a second open request from the same sender and
            // requester for the same GXK id and recipient returns the first id.
            Assert.Equal(strId, strId2);

            Assert.True(RMSFunctions.fnChangeRMSStatus_cloud(TestSupport.fnOpenDb(), strGxk, "Granted", strId, "", out strError));
            Assert.True(RMSFunctions.fnCheckRMSStatus_Cloud(TestSupport.fnOpenDb(), strGxk, strId, "", out strError, out strXml));
            Assert.Contains("<status>Granted</status>", strXml);
            Assert.True(RMSFunctions.fnCheckRMSStatus_Cloud(TestSupport.fnOpenDb(), strGxk, "", "req@rms.test", out strError, out strXml));
            Assert.Contains("<requestid>" + strId + "</requestid>", strXml);
            Assert.True(RMSFunctions.fnAllRequestforSender_Cloud(TestSupport.fnOpenDb(), strSender, out strError, out strXml));
            Assert.Single(strXml.Split(new[] { "<request>" }, StringSplitOptions.RemoveEmptyEntries));

            Assert.False(RMSFunctions.fnCheckRMSStatus_Cloud(TestSupport.fnOpenDb(), strGxk, "no-such-id", "", out strError, out strXml));
            Assert.Contains("no-such-id", strError);
            // An unknown id fails with that id in the error and leaves the XML empty.
            Assert.Equal("", strXml);
        }

        [Fact]
        public void ClassificationsAreReadForIdentitiesAndCorporates()
        {
            // Two classification items. The second sets only index, id and name, so the assertions
            // below check the defaults read for missing fields.
            string strItems = "[{\"index\":1,\"id\":7,\"name\":\"Secret\",\"description\":\"top\",\"isDefault\":true,\"internal\":1,\"fe\":1,\"allow_down\":0,"
                + "\"a_p\":1,\"Revocable\":1,\"countries\":[\"GB\",\"FR\"],\"Iprange\":\"10.0.0.0/8\"},{\"index\":2,\"id\":8,\"name\":\"Public\"}]";
            // Creates a corporate, links the user's e-mail to it through keysdata, and stores the
            // classification for that corporate, so the lookup must follow e-mail to corporate to
            // configuration.
            long nCorporate = TestSupport.fnInsert("INSERT INTO user_master (loginid) VALUES (@p0)", "corp-" + m_strRun);
            TestSupport.fnInsert("INSERT INTO keysdata (email, corporate_id) VALUES (@p0, @p1)", "user." + m_strRun + "@drm.test", nCorporate);
            // The items are base64-encoded and placed under L8 then L8F5 of a JSON object, which
            // is itself base64-encoded before it is stored.
            string strClassification = fnBase64("{\"L8\":{\"L8F5\":\"" + fnBase64(strItems) + "\"}}");
            TestSupport.fnInsert("INSERT INTO corporate_configurations (user_master_id, classification) VALUES (@p0, @p1)", nCorporate, strClassification);

            string strWatermark;
            var lstData = DRMHandler.GetClassificationDataForIdentity("user." + m_strRun + "@drm.test", out strWatermark);
            Assert.Equal(new[] { "Secret", "Public" }, lstData.Select(c => c.name));
            Assert.Equal(7, lstData[0].id);
            Assert.True(lstData[0].isDefault);
            Assert.Equal(1, lstData[0].isInternal);
            // Country codes come back lower-cased: GB becomes gb.
            Assert.Equal(new[] { "gb", "fr" }, lstData[0].countries);
            // Fields missing from the second item default to the string 0 for TimeValidity and the
            // number 0 for a_p.
            Assert.Equal("0", lstData[1].TimeValidity);
            Assert.Equal(0, lstData[1].a_p);

            // a corporate login (not an e-mail address) is looked up in user_master
            Assert.Equal(2, DRMHandler.GetClassificationDataForIdentity("corp-" + m_strRun, out strWatermark).Count);
            Assert.Equal("Secret", DRMHandler.GetClassificationDataForCorporateIdentity("corp-" + m_strRun)[0].name);

            // Unknown identities give empty lists rather than an exception.
            Assert.Empty(DRMHandler.GetClassificationDataForIdentity("nobody." + m_strRun + "@drm.test", out strWatermark));
            Assert.Empty(DRMHandler.GetClassificationDataForCorporateIdentity("none-" + m_strRun));
        }

        [Fact]
        public void KeyFilesAreWrittenFoundMovedAndDeleted()
        {
            DBKeyManager objKeys = new DBKeyManager();
            // Names follow <e-mail>_DECRYPT_<yyyy_MM_dd_HH_mm_ss>.txt. The June timestamp is later
            // than the January one, so LatestFile must return strNew.
            string strOld = Path.Combine(m_strFolder, "kim@keys.test_DECRYPT_2024_01_02_03_04_05.txt");
            string strNew = Path.Combine(m_strFolder, "kim@keys.test_DECRYPT_2024_06_01_00_00_00.txt");
            Assert.True(objKeys.WriteAllText(strOld, "old key"));
            Assert.True(objKeys.FileCopy(strOld, strNew));
            // Same prefix but no timestamp; LatestFile must pass over it.
            Assert.True(objKeys.WriteAllText(Path.Combine(m_strFolder, "kim@keys.test_DECRYPT_latest.txt"), "not a key name"));
            Assert.Equal(strNew, objKeys.LatestFile("kim@keys.test", m_strFolder));

            string strMoved = Path.Combine(m_strFolder, "moved.txt");
            Assert.True(objKeys.FileMove(strOld, strMoved));
            Assert.False(objKeys.FileExists(strOld));
            Assert.Equal("old key", objKeys.ReadAllText(strMoved));
            Assert.True(objKeys.FileDelete(strMoved));
            // Reading a deleted file returns an empty string and leaves an error in m_strError
            // instead of throwing.
            Assert.Equal("", objKeys.ReadAllText(strMoved));
            Assert.NotEqual("", objKeys.m_strError);

            string strEmail = "keys." + m_strRun + "@keys.test";
            TestSupport.fnInsert("INSERT INTO keyfiles (email) VALUES (@p0)", strEmail);
            // DeleteEmail must remove the keyfiles row, which a direct COUNT query then confirms.
            Assert.True(objKeys.DeleteEmail(strEmail));
            using (MySqlConnection objConnection = TestSupport.fnOpenDb())
            using (MySqlCommand objCommand = new MySqlCommand("SELECT COUNT(*) FROM keyfiles WHERE email=@e", objConnection))
            {
                objCommand.Parameters.AddWithValue("@e", strEmail);
                Assert.Equal(0L, Convert.ToInt64(objCommand.ExecuteScalar()));
            }
        }
    }
}
