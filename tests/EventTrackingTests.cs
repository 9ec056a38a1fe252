/*
 * Tests EventTracking against a MySQL database from the configured connection string. Each test
 * seeds linked keysdata, user_master and r_retail_users_keys rows and records an event. It then
 * lets the event fill in the entry's details and reloads the row to check them. fnUpdateMautic
 * then writes lead rows whose list membership the tests query. Addresses carry a random run suffix
 * so repeated runs don't collide.
 */
using System;
using System.IO;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Tests in this collection don't run in parallel with each other, which matters because the
    /// constructor changes a shared setting.
    /// </summary>
    [Collection("ApplianceSettings")]
    public class EventTrackingTests : IDisposable
    {
        private readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly string m_strIndividual = TestSupport.fnNewFolder("et-individual");
        private readonly MySqlConnection m_objConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));

        /// <summary>
        /// Points the individualfolder setting at a fresh folder and opens the single connection
        /// that every helper and EventTracking call shares; Dispose closes it.
        /// </summary>
        public EventTrackingTests()
        {
            TestSupport.fnSetSetting("individualfolder", m_strIndividual);
            m_objConnection.Open();
        }

        public void Dispose() => m_objConnection.Close();

        private object fnScalar(string strSql, params object[] arrValues)
        {
            using (MySqlCommand objCommand = new MySqlCommand(strSql, m_objConnection))
            {
                for (int n = 0; n < arrValues.Length; n++)
                {
                    objCommand.Parameters.AddWithValue("@p" + n, arrValues[n]);
                }
                return objCommand.ExecuteScalar();
            }
        }

        // an identity as the manager keeps it: keys, user, and its inviter
        private long fnNewIdentity(string strEmail, int nKeyType, long lInvitedBy, string strName)
        {
            // The insert and SELECT LAST_INSERT_ID() run as one command on the same connection, so
            // the id returned belongs to this row. The decryptionkey is dk- plus the run suffix,
            // which is also the backup file name in the accepted test.
            long lKeysId = Convert.ToInt64(fnScalar("INSERT INTO keysdata (email, key_type, status, invites_sent, invited_by_keys_id, created, decryptionkey) " +
                "VALUES (@p0, @p1, 'active', 3, @p2, '2024-05-01 10:00:00', @p3);SELECT LAST_INSERT_ID()", strEmail, nKeyType, lInvitedBy, "dk-" + m_strRun));
            long lUserId = Convert.ToInt64(fnScalar("INSERT INTO user_master (loginid, name, phone1, ip) VALUES (@p0, @p1, '+441234', '10.9.8.7');SELECT LAST_INSERT_ID()", strEmail, strName));
            fnScalar("INSERT INTO r_retail_users_keys (keys_id, user_master_id) VALUES (@p0, @p1)", lKeysId, lUserId);
            return lKeysId;
        }

        /// <summary>
        /// The event is stored at a fixed time, fills in and saves its details, and is reloaded by
        /// id so the asserts see the stored row.
        /// </summary>
        private EventTracking fnTrack(string strEvent, string strEmail)
        {
            EventTracking objEvent = new EventTracking(strEvent, new DateTime(2024, 5, 2, 9, 0, 0), strEmail, "10.0.0.9");
            objEvent.fnInsertEventTrackingRecordToDB();
            Assert.True(objEvent.fnGetAllDetailsForEntryAndUpdateToDatabase(m_objConnection));
            return new EventTracking(objEvent.event_tracking_id, m_objConnection);
        }

        [Fact]
        public void NewIdentityIsTrackedAndSyncedToMautic()
        {
            string strEmail = "new-" + m_strRun + "@corp-" + m_strRun + ".test";
            long lInviter = fnNewIdentity("boss-" + m_strRun + "@corp.test", 0, 0, "Big Boss");
            long lKeysId = fnNewIdentity(strEmail, 1, lInviter, "Nia New");
            fnScalar("INSERT INTO temporary_hold (keys_id, temporary_reference) VALUES (@p0, @p1)", lKeysId, "ref" + m_strRun);

            EventTracking objRead = fnTrack(EventTracking.NEW_IDENTITY, strEmail);
            Assert.Equal(lKeysId, objRead.keys_id);
            // The inviter's e-mail and name come from its rows, and the account type is the
            // invitee's key type 1. The domain is the text after the at sign, and the invite_url
            // ends with the temporary_hold reference.
            Assert.Equal("boss-" + m_strRun + "@corp.test|Big Boss|1|corp-" + m_strRun + ".test|active",
                objRead.invited_by_email + "|" + objRead.invited_by_name + "|" + objRead.account_type + "|" + objRead.domain + "|" + objRead.status);
            Assert.Equal("https://manager.example/IdentityAcceptance/Accept/ref" + m_strRun, objRead.invite_url);

            Assert.True(objRead.fnUpdateMautic(m_objConnection));
            object objLeadId = fnScalar("SELECT id FROM leads WHERE email=@p0 AND quatefen_invited_by='Big Boss' AND quatefen_acceptance_date IS NULL", strEmail);
            Assert.NotNull(objLeadId);
            // an individual identity of a business domain: a potential customer
            Assert.Equal("new-user-potential", fnScalar("SELECT alias FROM lead_lists_leads JOIN lead_lists ON id=leadlist_id WHERE lead_id=@p0", objLeadId));
        }

        [Fact]
        public void AcceptedIdentityIsDetailedAndMovedToTheLiveList()
        {
            string strEmail = "acc-" + m_strRun + "@gmail.test";
            long lKeysId = fnNewIdentity(strEmail, 1, 0, "Ada Accepted Lovelace");
            Assert.True(fnTrack(EventTracking.NEW_IDENTITY, strEmail).fnUpdateMautic(m_objConnection));
            object objLeadId = fnScalar("SELECT id FROM leads WHERE email=@p0", strEmail);
            // This address's domain puts the lead in new-user, unlike the first test's domain,
            // which gave new-user-potential.
            Assert.Equal("new-user", fnScalar("SELECT alias FROM lead_lists_leads JOIN lead_lists ON id=leadlist_id WHERE lead_id=@p0", objLeadId));

            // the keys are backed up by Quatefen
            File.WriteAllText(Path.Combine(m_strIndividual, "dk-" + m_strRun + ".user"), "backup");
            EventTracking objRead = fnTrack(EventTracking.ACCEPTED_IDENTITY, strEmail);
            // keybackup is filled only because a file named after the decryption key, with the
            // .user extension, exists in the individual folder.
            Assert.Equal("Ada Accepted Lovelace|+441234|10.9.8.7|Quatefen Managed", objRead.name + "|" + objRead.phone + "|" + objRead.ip_for_geo_details + "|" + objRead.keybackup);

            Assert.True(objRead.fnUpdateMautic(m_objConnection));
            // The name is split at its first space: the first word becomes firstname, the rest
            // lastname, and the acceptance date becomes the event's time.
            Assert.Equal("Ada|Accepted Lovelace|2024-05-02 09:00:00", fnScalar("SELECT CONCAT(firstname, '|', lastname, '|', quatefen_acceptance_date) FROM leads WHERE id=@p0", objLeadId));
            Assert.Equal("live-user-individual", fnScalar("SELECT alias FROM lead_lists_leads JOIN lead_lists ON id=leadlist_id WHERE lead_id=@p0", objLeadId));
        }

        [Fact]
        public void EventsOutsideTheListAreRefused()
        {
            // TRIAL_LICENSE_ASSIGNED is stored and gets an id, but the detail step returns false
            // for it.
            EventTracking objEvent = new EventTracking(EventTracking.TRIAL_LICENSE_ASSIGNED, DateTime.UtcNow, "trial-" + m_strRun + "@gdpr.test", "");
            objEvent.fnInsertEventTrackingRecordToDB(m_objConnection);
            Assert.True(objEvent.event_tracking_id > 0);
            Assert.False(objEvent.fnGetAllDetailsForEntryAndUpdateToDatabase(m_objConnection));
        }
    }
}
