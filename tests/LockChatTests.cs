/*
 * Tests the chat back end's helpers, most of them against a live MySQL database opened through
 * TestSupport: device tokens, login lockout, abuse reports, the offline queue, recorded-message
 * playback review, task chains and corporate settings. Others work only in memory on group and
 * message formats, audit text, configuration checks and request parsing, or on files written to a
 * temporary appliance folder. Rows are tagged with a per-run suffix so repeated runs against one
 * database do not clash. The last class changes shared settings, so it runs in its own collection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using GXK;
using KHelperFunctions;
using KSecure;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class LockChatTests
    {
        /// <summary>
        /// Ten hex digits of a new GUID, fixed once per test run.
        /// </summary>
        private static readonly string m_strRun = Guid.NewGuid().ToString("N").Substring(0, 10);

        private static object fnScalar(MySqlConnection connection, string strSQL, params object[] arrValues)
        {
            using (MySqlCommand command = new MySqlCommand(strSQL, connection))
            {
                for (int i = 0; i < arrValues.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, arrValues[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// For example fnId("devkey") gives "devkey-" followed by the run suffix.
        /// </summary>
        private static string fnId(string strName)
        {
            return strName + "-" + m_strRun;
        }

        [Fact]
        public void DeviceTokensAreRegisteredUpdatedAndRemoved()
        {
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                string strKey = fnId("devkey"), strA = fnId("a") + "@lc.test", strB = fnId("b") + "@lc.test";
                // One key registered for two addresses is expected to give one row per address.
                Assert.True(LockChatFunctions.fnRegisterDeviceKeyForNotification(strKey, new List<string> { strA, strB }, LockChatDevice.IOS, connection));
                Assert.True(LockChatFunctions.fnRemovePushNotificationToken(strA, strKey, connection));
                // Removal marks the row with is_deleted = 1 rather than deleting it.
                // Convert.ToInt64 keeps the check independent of the column's integer type.
                Assert.Equal(1L, Convert.ToInt64(fnScalar(connection, "SELECT is_deleted FROM push_notification_device_keys WHERE device_key=@p0 AND email_id=@p1", strKey, strA)));
                // registering again takes the row back rather than adding one
                Assert.True(LockChatFunctions.fnRegisterDeviceKeyForNotification(strKey, strA, LockChatDevice.IOS, connection));
                // 2:0 reads as two rows for the key with a deleted sum of zero.
                Assert.Equal("2:0", fnScalar(connection, "SELECT CONCAT(COUNT(*), ':', SUM(is_deleted)) FROM push_notification_device_keys WHERE device_key=@p0", strKey));
                // no e-mail: one row with an empty e-mail
                Assert.True(LockChatFunctions.fnRegisterDeviceKeyForNotification(fnId("devkey2"), new List<string>(), LockChatDevice.ANDROID, connection));
                Assert.Equal("", fnScalar(connection, "SELECT email_id FROM push_notification_device_keys WHERE device_key=@p0", fnId("devkey2")));
            }
        }

        [Fact]
        public void LoginLockoutIsRecordedCheckedAndCleared()
        {
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                string strLogin = fnId("login") + "@lc.test";
                // With no failures recorded, the user may log in under a limit of three.
                Assert.True(LockChatFunctions.fnCanAuthenticate(strLogin, connection).CanAuthenticate(3));
                for (int i = 0; i < 3; i++)
                {
                    // Three failures in a row, each with a period of 10. Compare the -1 used
                    // below, after which logging in is allowed again.
                    Assert.True(LockChatFunctions.fnInsertOrUpdateAuthenticationFailureAttempt(strLogin, 10, connection));
                }
                LockChatAuthenticationFailure failure = LockChatFunctions.fnCanAuthenticate(strLogin, connection);
                Assert.Equal(3, failure.AuthenticationFailureCount);
                // CanAuthenticate(n) is false once the count reaches n: three failures block a
                // limit of 3 but not a limit of 4.
                Assert.False(failure.CanAuthenticate(3));
                Assert.True(failure.CanAuthenticate(4));
                Assert.True(LockChatFunctions.fnDeleteAuthenticateFailuresForUser(strLogin, connection));
                Assert.Equal(0, LockChatFunctions.fnCanAuthenticate(strLogin, connection).AuthenticationFailureCount);
                // once the locking period is over the user may try again
                Assert.True(LockChatFunctions.fnInsertOrUpdateAuthenticationFailureAttempt(strLogin, -1, connection));
                // One failure against a limit of one would block, so this passes only because the
                // period given was already over.
                Assert.True(LockChatFunctions.fnCanAuthenticate(strLogin, connection).CanAuthenticate(1));
            }
        }

        [Fact]
        public void AbuseReportIsStored()
        {
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                string strBy = fnId("reporter");
                // A fixed timestamp is used so the stored reported_on can be compared as text.
                Assert.True(LockChatFunctions.fnAddReport(strBy, new DateTime(2026, 1, 2, 3, 4, 5), "group@conf.lc.test", "bad@lc.test", "127.0.0.1", "phone", "bWVzc2FnZXM=", connection));
                // CONCAT joins three columns with '|' so one scalar query checks them all, and the
                // message text is stored as given.
                Assert.Equal("bad@lc.test|bWVzc2FnZXM=|2026-01-02 03:04:05", fnScalar(connection, "SELECT CONCAT(reported_id, '|', messages, '|', reported_on) FROM reports WHERE reported_by=@p0", strBy));
            }
        }

        [Fact]
        public void OfflineQueueStoresAndReadsBackPackets()
        {
            string strId = fnId("msg");
            LockChatPacket packet = LockChatObjectBuilder.LockChatPacketFromStanza($"<message id=\"{strId}\" from=\"alice@chat.lc.test/phone\" to=\"bob@chat.lc.test\"><body>hi</body></message>");
            // JidTo holds only the part before the @ of the to address.
            Assert.Equal("bob", packet.JidTo);
            // Checked before any insert, and with no connection passed in.
            Assert.False(LockChatFunctions.fnMessageExistsInOffline(strId));
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                Assert.True(LockChatFunctions.fnInsertIntoOfflineLC(packet, connection, ""));
                Assert.True(LockChatFunctions.fnInsertIntoOfflineLC(packet, connection, ""));  // a duplicate counts as done
                Assert.True(LockChatFunctions.fnMessageExistsInOffline(strId));
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM offline_lc WHERE message_id=@id", connection))
                {
                    command.Parameters.AddWithValue("@id", strId);
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        LockChatPacket packetRead = LockChatObjectBuilder.LockChatPacketFromDbReader(reader);
                        Assert.Equal("alice@chat.lc.test", packetRead.JidFrom.Bare);
                        // The stanza read back carries the jabber:client namespace although the
                        // input had none.
                        Assert.Equal("jabber:client", new XmlDocument { InnerXml = packetRead.Stanza }.DocumentElement.NamespaceURI);
                        // Exactly one row is expected although the packet was inserted twice.
                        Assert.False(reader.Read());
                    }
                }
            }
        }

        /// <summary>
        /// Builds a recorded message in the stored form the playback code reads. The text goes into
        /// a JSON object under message or groupMessage, is encoded as UTF-32, secured for the
        /// recording public key as a buffer, base64-wrapped in a data field, encrypted with the
        /// exchange key and put in a stanza body. Returns the new auto-increment id.
        /// </summary>
        private static long fnRecord(MySqlConnection connection, string strFrom, string strTo, bool bGroup, string strText, string strRecordingPublicKey, DateTime dtCreated)
        {
            JObject jMessage = new JObject { { bGroup ? "groupMessage" : "message", strText } };
            GXKFile objGXKFile = new GXKFile { InputData = Encoding.UTF32.GetBytes(jMessage.ToString()) };
            objGXKFile.fnAddUser(new GalaxkeyUser { EmailId = "recording@lc.test", AsymmKey = strRecordingPublicKey, Owner = true });
            objGXKFile.fnAddDocument(new SecuredDocument { Name = "message", Type = GXKFILETYPE.BUFFER });
            // fnSecureBuffer reports success as 0.
            Assert.Equal(0, objGXKFile.fnSecureBuffer());
            string strBody = SymmIOS.Encrypt(new JObject { { "data", Convert.ToBase64String(objGXKFile.OutputData) } }.ToString(), Constants.IOSEXCHANGE);
            string strStanza = $"<message xmlns=\"jabber:client\" to=\"{strTo}\" from=\"{strFrom}\"><body>{strBody}</body></message>";
            return Convert.ToInt64(fnScalar(connection, "INSERT INTO recorded_messages (message_id, msg_from, msg_to, message, created, is_group_message) VALUES (@p0, @p1, @p2, @p3, @p4, @p5); SELECT LAST_INSERT_ID();",
                Guid.NewGuid().ToString(), strFrom, strTo, Encoding.UTF8.GetBytes(strStanza), dtCreated, bGroup ? 1 : 0));
        }

        [Fact]
        public void PlaybackReviewIsBuiltFromRecordedMessagesBrowsedAndPurged()
        {
            string strAlice = fnId("alice") + "@lc.test", strBob = fnId("bob") + "@lc.test", strPhone = "447700900123@phone.lc.test";
            string strGroup = fnId("room") + "@conference.lc.test", strUserKey = "user-decryption-key";
            DateTime dtDay = new DateTime(2026, 3, 4, 10, 0, 0);
            LockChatPlaybackReviewRequestBackend request;
            // The public half of this pair secures each recorded message, and the private half
            // travels in the request encrypted with the user key.
            using (RSACryptoServiceProvider objRSA = new RSACryptoServiceProvider(1024))
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                string strPublic = objRSA.ToXmlString(false);
                long nFirst = fnRecord(connection, strAlice, strBob, false, "hello bob", strPublic, dtDay);
                fnRecord(connection, strBob, strAlice, false, "hello alice", strPublic, dtDay.AddMinutes(1));
                fnRecord(connection, strAlice, strPhone, false, "hi phone", strPublic, dtDay.AddMinutes(2));
                long nGroup = fnRecord(connection, strBob, strGroup, true, "hello group", strPublic, dtDay.AddMinutes(3));
                // Three days later, outside the one-day window set in the request, so it must not
                // show up in the review.
                fnRecord(connection, strAlice, strBob, false, "too late", strPublic, dtDay.AddDays(3));
                fnScalar(connection, "INSERT INTO recorded_messages_group_members (recorded_message_id, member_email) VALUES (@p0, @p1), (@p0, @p2)", nGroup, strAlice, strBob);
                // Only the first message gets action rows. The checks below expect it back as
                // READ_STATUS and the second, with none, as SENT_STATUS.
                fnScalar(connection, "INSERT INTO recorded_messages_actions (recorded_message_id, action_type, action_data) VALUES (@p0, 3, '2026-03-04 10:05:00'), (@p0, 4, '2026-03-04 10:06:00')", nFirst);

                request = new LockChatPlaybackReviewRequestBackend
                {
                    RequestID = fnId("review"), SessionID = fnId("session"), From = strAlice, To = "",
                    StartDate = dtDay.Date, EndDate = dtDay.Date.AddDays(1), Duration = 60,
                    UserDecryptionKey = strUserKey, RecordingPrivateKey = SymmIOS.Encrypt(objRSA.ToXmlString(true), strUserKey),
                    LockChatAuthorisers = new List<LockChatAuthoriserForReview> { new LockChatAuthoriserForReview { AuthoriserAcceptTime = DateTime.UtcNow } }
                };
                // The suffix marks phone addresses, and the contact for that address comes back
                // with a formatted phone number as its name.
                Assert.True(LockChatFunctions.fnGetRecordedMessagesForPlayback(request, "@phone.lc.test", connection, "", "", ""));

                List<LockChatReviewContact> lstContacts = LockChatFunctions.fnGetReviewContactsForReviewID(request.RequestID, strAlice, "0", connection);
                // Contacts come back newest first by their latest message in the window: group at
                // +3 minutes, phone at +2 and the other user at +1, since the +3 days message is
                // excluded.
                Assert.Equal(new[] { strGroup, strPhone, strBob }, lstContacts.Select(c => c.ContactID));
                // A group's name is its room part without the conference domain.
                Assert.Equal(fnId("room"), lstContacts[0].ContactName);
                Assert.Equal("+44 7700 900123", lstContacts[1].ContactName);
                // The latest in-window message with that user is the +1 minute reply, not the
                // later excluded one.
                Assert.Equal("hello alice", lstContacts[2].LastMessage);

                // Both directions between the two users, in time order.
                List<LockChatPlaybackMessage> lstMessages = LockChatFunctions.fnGetReviewRecordedMessages(request.RequestID, strBob, strAlice, false, connection);
                Assert.Equal(new[] { "hello bob", "hello alice" }, lstMessages.Select(m => m.Message));
                Assert.Equal(LockChatTaskType.READ_STATUS, lstMessages[0].MessageStatus);
                Assert.Equal(LockChatTaskType.SENT_STATUS, lstMessages[1].MessageStatus);
                // A group's messages are fetched by the group address with the flag set to true.
                Assert.Equal(new[] { "hello group" }, LockChatFunctions.fnGetReviewRecordedMessages(request.RequestID, strGroup, strAlice, true, connection).Select(m => m.Message));

                Assert.True(LockChatFunctions.fnDeleteReviewContactsForReview(request.RequestID, connection));
                // Contacts are purged by review id and messages by session id, so both calls are
                // needed to clear a review.
                Assert.True(LockChatFunctions.fnDeleteReviewMessagesForSession(request.SessionID, connection));
                Assert.Empty(LockChatFunctions.fnGetReviewContactsForReviewID(request.RequestID, strAlice, "0", connection));
                Assert.Empty(LockChatFunctions.fnGetReviewRecordedMessages(request.RequestID, strBob, strAlice, false, connection));

                // a wrong user decryption key opens nothing
                request.RequestID = fnId("review2");
                request.UserDecryptionKey = "wrong key";
                // The call still reports success, and only the review it builds is empty.
                Assert.True(LockChatFunctions.fnGetRecordedMessagesForPlayback(request, "@phone.lc.test", connection, "", "", ""));
                Assert.Empty(LockChatFunctions.fnGetReviewContactsForReviewID(request.RequestID, strAlice, "0", connection));
            }
        }

        [Fact]
        public void MessageStatusReadsAsTextWithItsDay()
        {
            DateTime dtNow = DateTime.Now;
            // A status from today is just the word and the short time, while yesterday adds
            // "Yesterday at". Both sides use the current culture's short time format.
            Assert.Equal("Delivered " + dtNow.ToShortTimeString(), LockChatFunctions.fnGetMessageStatusString(LockChatTaskType.DELIVERY_STATUS, dtNow, "0"));
            Assert.Equal("Read Yesterday at " + dtNow.AddDays(-1).ToShortTimeString(), LockChatFunctions.fnGetMessageStatusString(LockChatTaskType.READ_STATUS, dtNow.AddDays(-1), "0"));
        }

        [Fact]
        public void GroupXmlRoundTripsThroughStoreAndChatServerFormats()
        {
            LockChatGroup group = new LockChatGroup { GroupID = "room1", GroupName = "Team", GroupDescription = "d", Owner = "o@lc.test", GroupPublicKey = "<RSAKeyValue>k</RSAKeyValue>" };
            group.Members.AddRange(new[] { "a@lc.test", "b@lc.test" });
            group.Administrators.Add("a@lc.test");
            group.JoinRequests.Add(new LockChatGroupJoinRequest { RequestorEmail = "c@lc.test" });
            LockChatGroup groupRead = new LockChatGroup();
            // SetXML accepts GetXML's output and restores every field checked below, members in
            // order.
            Assert.True(groupRead.SetXML(group.GetXML()));
            Assert.Equal(new[] { "room1", "Team", "<RSAKeyValue>k</RSAKeyValue>", "a@lc.test,b@lc.test", "a@lc.test", "c@lc.test" },
                new[] { groupRead.GroupID, groupRead.GroupName, groupRead.GroupPublicKey, string.Join(",", groupRead.Members), string.Join(",", groupRead.Administrators), groupRead.JoinRequests[0].RequestorEmail });

            // GetXMLForAPI gives the chat server's chatRoom layout, with the owner under owners
            // and each member as its own element.
            XmlDocument xmlRoom = new XmlDocument { InnerXml = group.GetXMLForAPI() };
            Assert.Equal("Team", xmlRoom.SelectSingleNode("chatRoom/naturalName").InnerText);
            Assert.Equal("o@lc.test", xmlRoom.SelectSingleNode("chatRoom/owners/owner").InnerText);
            Assert.Equal(2, xmlRoom.SelectNodes("chatRoom/members/member").Count);

            LockChatGroup groupFromServer = new LockChatGroup();
            Assert.True(groupFromServer.SetXMLFromAPI("<chatRoom><roomName>room1</roomName><naturalName>Team</naturalName><description>d</description><creationDate>2026-01-02T03:04:05.000Z</creationDate><modificationDate>2026-01-03T03:04:05.000Z</modificationDate><admins><admin>a@lc.test</admin></admins><members><member>a@lc.test</member><member>b@lc.test</member></members></chatRoom>"));
            // The trailing Z in creationDate gives a UTC DateTime.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), groupFromServer.CreatedOn);
            Assert.Equal(new[] { "a@lc.test", "b@lc.test" }, groupFromServer.Members);
            // Malformed XML yields false instead of an exception.
            Assert.False(new LockChatGroup().SetXML("<group>"));
        }

        [Fact]
        public void PreviousTaskIsTheLatestEarlierTaskOfTheSameGroup()
        {
            string strGroup = fnId("taskgroup");
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                // Three tasks of the same type and group, each with its data encrypted by the
                // exchange key and email_sent set to 1.
                long[] arrIds = new long[3];
                for (int i = 0; i < 3; i++)
                {
                    arrIds[i] = Convert.ToInt64(fnScalar(connection, "INSERT INTO lockchat_tasks (task_type, owner, device, public_ip, task_data, created_on, status, failed_count, additional_data, email_sent) VALUES (@p0, 'o@lc.test', 'phone', '127.0.0.1', @p1, NOW(), 0, 0, @p2, 1); SELECT LAST_INSERT_ID();",
                        (int)LockChatTaskType.ADD_MEMBERS, SymmIOS.Encrypt("data" + i, Constants.IOSEXCHANGE), strGroup));
                }
                LockChatTask task = new LockChatTask(LockChatTaskType.ADD_MEMBERS, "o@lc.test", "phone", "127.0.0.1", "", strGroup) { TaskID = arrIds[2] };
                // The previous task of the third is the second, the latest earlier one, not the
                // first, and its data comes back decrypted.
                LockChatTask taskPrevious = task.GetPreviousTaskIfAny(connection);
                Assert.Equal(arrIds[1], taskPrevious.TaskID);
                Assert.Equal("data1", taskPrevious.TaskData);
                Assert.True(taskPrevious.EmailSent);
                task.TaskID = arrIds[0];
                // The earliest task has nothing before it.
                Assert.Null(task.GetPreviousTaskIfAny(connection));
                // Type must match as well as group: a USER_ONLINE task with the same id finds
                // nothing.
                Assert.Null(new LockChatTask(LockChatTaskType.USER_ONLINE, "o@lc.test", "phone", "127.0.0.1", "", strGroup) { TaskID = arrIds[2] }.GetPreviousTaskIfAny(connection));
            }
        }

        [Fact]
        public void ControlMessageCarriesEncryptedCommandInBothPayloads()
        {
            LockChatMessage message = new LockChatMessage { From = (LockChatJid)"server@chat.lc.test/admin", To = (LockChatJid)"bob@chat.lc.test", ExecuteObject = LockChatExecuteObject.GROUP, ExecuteCommand = LockChatTaskType.ADD_MEMBERS, Body = "payload" };
            // Prepare turns Body into the encrypted JSON of object, command and data checked next,
            // with the enum values written as their names.
            message.Prepare();
            Assert.True(SymmIOS.Decrypt(message.Body, Constants.IOSEXCHANGE, out string strPlain));
            JObject jPlain = JObject.Parse(strPlain);
            Assert.Equal(new[] { "GROUP", "ADD_MEMBERS", "payload" }, new[] { (string)jPlain["object"], (string)jPlain["command"], (string)jPlain["data"] });
            // The send payload lists recipients under message/recipients/to.
            XmlDocument xmlSend = new XmlDocument { InnerXml = message.GetSendMessagePayload() };
            Assert.Equal("bob@chat.lc.test", xmlSend.SelectSingleNode("message/recipients/to").InnerText);
            // ToString gives the stanza itself, whose from keeps the resource.
            XmlElement xmlStanza = new XmlDocument { InnerXml = message.ToString() }.DocumentElement;
            Assert.Equal("server@chat.lc.test/admin", xmlStanza.GetAttribute("from"));
            LockChatPacket packet = LockChatObjectBuilder.LockChatPacketFromLockChatMessage(message);
            // The packet keeps only the node of the to address, drops the resource from the from
            // address, and reuses the message id.
            Assert.Equal(new[] { "bob", "server@chat.lc.test", message.Id }, new[] { packet.JidTo, packet.JidFrom.ToString(), packet.MessageId });
        }

        [Fact]
        public void AuditDetailsDescribeTheGroupAction()
        {
            LockChatGroup group = new LockChatGroup { GroupID = "room1", GroupName = "New" };
            group.Members.AddRange(new[] { "a@lc.test", "b@lc.test" });
            // Members are joined with ';', and a name change shows the old name given as third
            // argument.
            Assert.Equal("ID: room1, Group Name: New, Members: a@lc.test;b@lc.test", LockChatFunctions.fnGetAuditDetailsForGroupAction(group, LockChatAuditAction.AddMembers));
            Assert.Equal("ID: room1, Old Group Name: Old, New Group Name: New", LockChatFunctions.fnGetAuditDetailsForGroupAction(group, LockChatAuditAction.ChangeGroupName, "Old"));
            Assert.Equal("", LockChatFunctions.fnGetAuditDetailsForGroupAction(group, LockChatAuditAction.GroupJoinRequest));  // missing detail: logged, empty
        }

        [Fact]
        public void CorporateSettingsAreInsertedThenUpdated()
        {
            // A random nine-digit corporate id from 900000000 to 999999998, since Next(99999999)
            // returns at most 99999998.
            string strCorp = (900000000 + new Random().Next(99999999)).ToString();
            using (MySqlConnection connection = TestSupport.fnOpenDb())
            {
                Assert.Contains("true", LockChatCorporateHandler.fnSaveLockchatCorporateSettings(connection, strCorp, "lc_settings", "v1"));
                Assert.Contains("true", LockChatCorporateHandler.fnSaveLockchatCorporateSettings(connection, strCorp, "lc_settings", "v2"));
                // One row holding v2: the second save updated the first rather than adding a row.
                Assert.Equal("1:v2", fnScalar(connection, "SELECT CONCAT(COUNT(*), ':', MAX(settings_value)) FROM quatefen_settings WHERE user_master_id=@p0", strCorp));
                // An empty corporate id is refused.
                Assert.Contains("false", LockChatCorporateHandler.fnSaveLockchatCorporateSettings(connection, "", "lc_settings", "v3"));
            }
        }

        [Fact]
        public void EnterpriseConfigurationIsValidated()
        {
            Func<string, string> b64 = KHelper.fnConvertToBase64ForUTF8;
            // Most values are base64 of UTF-8 text, while L33F1 and L33F9 are passed plainly.
            JObject jValid = new JObject { { "L33F1", "true" }, { "L33F4", b64("1024") }, { "L33F5", b64(".pdf, .docx") }, { "L33F9", "2" }, { "L33F10", b64("lc.test") }, { "L33F13", b64("undefined") } };
            Assert.True(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(jValid, out string strError));
            Assert.Equal("", strError);
            // Each object holds one bad value: yes where true passes, -1 where 1024 passes, pdf
            // without the leading dot, 5 where 2 passes, and a list of nothing but separators.
            foreach (JObject jBad in new[] { new JObject { { "L33F2", "yes" } }, new JObject { { "L33F4", b64("-1") } }, new JObject { { "L33F5", b64("pdf") } }, new JObject { { "L33F9", "5" } }, new JObject { { "L33F10", b64(" ; ") } } })
            {
                Assert.False(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(jBad, out strError));
                Assert.NotEqual("", strError);
            }
            // A value that cannot be decoded gives the generic service error rather than a field
            // message.
            Assert.False(LockChatFunctions.fnValidateLockChatEnterpriseConfiguration(new JObject { { "L33F4", "not base64!" } }, out strError));
            Assert.StartsWith("The service has encountered an error", strError);
        }

        [Fact]
        public void RequestParametersAreReadAndExtended()
        {
            // The device id is added to the parsed request as parameters/requestor_device_id,
            // which is read back below.
            XmlDocument xmlRequest = LockChatFunctions.GetXMLDocumentWithRequestorDeviceID("<parameters><count> 7 </count><to><jid>a</jid><jid>b</jid></to><secret>" + SymmIOS.Encrypt("s3", "k") + "</secret></parameters>", "dev-1");
            // Surrounding spaces are trimmed before the value is converted to int.
            Assert.Equal(7, LockChatFunctions.fnGetParameterSingleValue<int>(xmlRequest, "parameters/count"));
            // A list value is the text of each child element under the node, in order.
            Assert.Equal(new[] { "a", "b" }, LockChatFunctions.fnGetParameterListValue<string>(xmlRequest, "parameters/to"));
            // With a key, the node's text is decrypted first.
            Assert.Equal("s3", LockChatFunctions.fnGetParameterSingleValue(xmlRequest, "parameters/secret", "k"));
            Assert.Equal("dev-1", LockChatFunctions.fnGetParameterSingleValue(xmlRequest, "parameters/requestor_device_id"));
            Assert.Equal("1", new XmlDocument { InnerXml = LockChatFunctions.fnAddFromChatNode(xmlRequest) }.SelectSingleNode("parameters/fromlockchat").InnerText);
            // Malformed XML gives null.
            Assert.Null(LockChatFunctions.GetXMLDocumentWithRequestorDeviceID("<parameters>", "dev-1"));
            // The whitelist lookup ignores surrounding spaces, and DELETE_GROUP is not on it.
            Assert.True(LockChatFunctions.fnCheckWhiteListForLockChatRequest(" register_my_device_token "));
            Assert.False(LockChatFunctions.fnCheckWhiteListForLockChatRequest("DELETE_GROUP"));
            // The address is lower-cased, the space escaped as \20 and the @ turned into an
            // underscore.
            Assert.Equal("john\\20smith_lc.test", LockChatFunctions.fnGenerateJidFromEmail("John Smith@lc.test"));
            // Script elements go with their content, and event-handler attributes are stripped
            // while other tags stay.
            Assert.Equal("a<b>c</b>", LockChatFunctions.fnSecureInputByRemovingScripts("a<script>alert(1)</script><b>c</b>"));
            Assert.Equal("<img src=\"a\">", LockChatFunctions.fnSecureInputByRemovingScripts("<img src=\"a\" onerror=\"x()\">"));
            string strXml = LockChatFunctions.fnSerializeListToXML(new List<string> { "a", "b" }, "jids");
            Assert.Equal(new[] { "a", "b" }, LockChatFunctions.fnDeserializeToList<string>(strXml, "jids"));
        }

        [Fact]
        public void ChatServerDetailsAndMediaFoldersComeFromTheApplianceConfig()
        {
            string strAppliance = TestSupport.fnNewFolder("lcappliance"), strGss = Path.Combine(strAppliance, "gss");
            // Server, user name and REST URL are stored as base64, the password is encrypted with
            // the exchange key, and the gss folder is a plain path.
            File.WriteAllText(Path.Combine(strAppliance, "QuatefenConfig.xml"), "<quatefen_config><lockchat><chat_server>" + KHelper.fnConvertToBase64ForUTF8("chat.lc.test:5222")
                + "</chat_server><chat_username>" + KHelper.fnConvertToBase64ForUTF8("admin") + "</chat_username><chat_password>" + SymmIOS.Encrypt("pw", Constants.IOSEXCHANGE)
                + "</chat_password><resturl>" + KHelper.fnConvertToBase64ForUTF8("http://127.0.0.1:9090") + "</resturl></lockchat><gss><gssfolderpath>" + strGss + "</gssfolderpath></gss></quatefen_config>");
            KChatDetails chatDetails = LockChatFunctions.fnGetChatDetailsForGivenSite(strAppliance);
            Assert.Equal(new[] { "admin", "pw", "http://127.0.0.1:9090" }, new[] { chatDetails.AdminUsername, chatDetails.AdminChatPassword, chatDetails.RestAPIURL });
            Assert.True(LockChatFunctions.fnValidateChatDetails(chatDetails));
            // A detail set with only a REST URL does not pass.
            Assert.False(LockChatFunctions.fnValidateChatDetails(new KChatDetails { RestAPIURL = "x" }));

            LockChatCorporateUser lcuHere = new LockChatCorporateUser { Jid = (LockChatJid)"a@chat.lc.test", RecordingEnabled = true };
            LockChatCorporateUser lcuThere = new LockChatCorporateUser { Jid = (LockChatJid)"b@other.lc.test", RecordingEnabled = false };
            // In these asserts the outcome follows the user on chat.lc.test, the host in the
            // configured chat server, whichever argument it is in. Recording on that user allows
            // it either way round.
            Assert.True(LockChatFunctions.fnShouldRecordPacketOnThisSetup(lcuHere, lcuThere, strAppliance, out string strReason));
            Assert.True(LockChatFunctions.fnShouldRecordPacketOnThisSetup(lcuThere, lcuHere, strAppliance, out strReason));
            lcuHere.RecordingEnabled = false;
            lcuThere.RecordingEnabled = true;
            // Only the other setup's user records, so the reason names this setup.
            Assert.False(LockChatFunctions.fnShouldRecordPacketOnThisSetup(lcuThere, lcuHere, strAppliance, out strReason));
            Assert.Equal("Recording is not enabled for this setup", strReason);
            lcuThere.RecordingEnabled = false;
            Assert.False(LockChatFunctions.fnShouldRecordPacketOnThisSetup(lcuHere, lcuThere, strAppliance, out strReason));
            Assert.Equal("Recording is not enabled", strReason);

            // Media folders sit under gss/lockchat/media/<identity> and are created on request.
            Assert.Equal(Path.Combine(strGss, "lockchat", "media", "bob"), LockChatFunctions.GetMediaPathForIdentity("bob", strAppliance));
            Assert.True(Directory.Exists(LockChatFunctions.GetMediaPathForIdentity("bob", strAppliance)));
            Assert.True(Directory.Exists(LockChatFunctions.GetTempPathForFileUpload(strAppliance)));
            // A folder with no config file yields an empty path.
            Assert.Equal("", LockChatFunctions.GetBasePathForTempMessages(TestSupport.fnNewFolder("lcnoconfig")));
        }
    }

    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, and these change shared
    /// appliance settings.
    /// </summary>
    [Collection("ApplianceSettings")]
    public class LockChatSettingsTests
    {
        [Fact]
        public void ReviewMediaAndMailQueueFoldersFollowTheSettings()
        {
            string strWork = TestSupport.fnNewFolder("lcwork");
            string strMedia = Path.Combine(strWork, "session", "s1", "uploads", "lockchat", "media");
            Directory.CreateDirectory(Path.Combine(strMedia, "bob"));
            File.WriteAllText(Path.Combine(strMedia, "bob", "a.jpg"), "x");
            TestSupport.fnSetSetting("temporaryworkfolder", strWork);
            // Deletes the media under session/s1/uploads/lockchat/media in the work folder. The
            // folder itself stays, as the next check reads it.
            Assert.True(LockChatFunctions.fnDeleteMediaFilesForReview("s1"));
            Assert.Empty(Directory.GetFileSystemEntries(strMedia));

            TestSupport.fnSetSetting("appliancefolder", Path.Combine(strWork, "site", "appliance"));
            // The mail queue folder is the parent of the appliance folder, ending in a separator.
            Assert.Equal(Path.Combine(strWork, "site") + Path.DirectorySeparatorChar, LockChatFunctions.fnGetMailQueueFolder());

            TestSupport.fnSetSetting("lc_api_token_filter", "a@lc.test; b@lc.test");
            // The filter is split on ';' and compared trimmed and without regard to case.
            Assert.True(LockChatFunctions.fnIsInFilterList(" b@LC.test"));
            Assert.False(LockChatFunctions.fnIsInFilterList("c@lc.test"));
        }
    }
}
