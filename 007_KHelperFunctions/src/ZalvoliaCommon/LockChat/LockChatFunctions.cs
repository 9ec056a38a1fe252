/*
 * Builds and serves review copies of recorded chat messages. The playback method reads the
 * recorded rows between the requested parties and dates, and decrypts each one. It then writes
 * each decrypted message to review_recorded_messages and collects one summary row per contact for
 * review_contact. Every row in both tables gets the same valid_till, taken from the latest
 * authoriser acceptance plus the request's Duration. The review readers, the delete helpers, the
 * status text formatter, the recording policy check and the authentication-failure lookup all work
 * on those tables or on sibling ones. Almost every method catches its own exceptions and returns a
 * default value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using ConfigReader;
using KHelperFunctions;
using KSecure;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static KHelperFunctions.LockChatConstants;

namespace KHelperFunctions
{
    public sealed partial class LockChatFunctions
    {
        /// <summary>
        /// Returns true unless an exception escapes the setup or the read loop. A message that
        /// fails to build, decrypt or insert is only logged and skipped, and an empty result only
        /// logs a warning, so true does not mean that anything was copied.
        /// </summary>
        public static bool
            fnGetRecordedMessagesForPlayback(LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest,
                string strFreeUserPhoneDomain, MySqlConnection connection, string strLogFile, string strSiteName,
                string strApplianceFolder)
        {
            // Stays true unless the catch block runs, so per-message failures never change the
            // result.
            var bStatus = true;
            try
            {
                fnLog(
                    LockChatLogMessage.InfoWithMessage(
                        "Starting to get decrypted messages for request with ID: " + lockChatPlaybackReviewRequest.RequestID,
                        strSiteName), strLogFile);
                fnLog(
                    LockChatLogMessage.InfoWithMessage("From: " + lockChatPlaybackReviewRequest.From + ", To: " +
                                                       lockChatPlaybackReviewRequest.To + ", Start Date: " +
                                                       lockChatPlaybackReviewRequest.StartDate.Date.ToString(
                                                           DB_DATE_FORMAT) + ", End Date: " +
                                                       lockChatPlaybackReviewRequest.EndDate.Date.ToString(
                                                           DB_DATE_FORMAT), strSiteName), strLogFile);
                // Keyed case-insensitively, so contact IDs that differ only in letter case share
                // one summary row.
                var dicReviewContacts = new Dictionary<string, LockChatReviewContact>(StringComparer.OrdinalIgnoreCase);
                // This is the base query when both parties are given: messages from From to To.
                // The reverse direction is OR-ed in further down.
                var strSQL =
                    "SELECT recorded_message_id, message_id, msg_from, msg_to, message, recorded_messages.created, is_group_message " +
                    "FROM recorded_messages " +
                    "WHERE ((msg_from = @msg_from AND msg_to = @msg_to)";

                // With no To, the WHERE clause is rebuilt to match every one-to-one message that
                // From sent or received, e.g. ((msg_from = @msg_from) OR (msg_to = @msg_from)).
                if (string.IsNullOrEmpty(lockChatPlaybackReviewRequest.To))
                {
                    strSQL =
                        "SELECT recorded_message_id, message_id, msg_from, msg_to, message, recorded_messages.created, is_group_message " +
                        "FROM recorded_messages " +
                        "WHERE ((msg_from = @msg_from)";
                    strSQL += " OR (msg_to = @msg_from)";
                }

                // Adds the reverse direction, so a To-filtered review shows both sides of the
                // conversation between the two parties.
                if (!string.IsNullOrEmpty(lockChatPlaybackReviewRequest.To))
                    strSQL += " OR (msg_from = @msg_to AND msg_to = @msg_from)";

                // Closes the OR group and applies the date range to whole calendar days on both
                // ends. The UNION then adds group messages, and it also drops duplicate rows
                // between the two halves.
                strSQL +=
                    ") " +
                    "AND is_group_message = 0 " +
                    "AND DATE(recorded_messages.created) >= @start_date " +
                    "AND DATE(recorded_messages.created) <= @end_date " +
                    "UNION " +
                    "SELECT DISTINCT recorded_messages.recorded_message_id, recorded_messages.message_id, msg_from, msg_to, message, recorded_messages.created, is_group_message " +
                    "FROM recorded_messages " +
                    "INNER JOIN recorded_messages_group_members ON recorded_messages_group_members.recorded_message_id = recorded_messages.recorded_message_id " +
                    "AND is_group_message = 1";

                // Picks group messages where From, or To when given, appears in the member list.
                // DISTINCT stops a message with several matching members from coming back once per
                // member.
                if (!string.IsNullOrEmpty(lockChatPlaybackReviewRequest.To))
                    strSQL += " AND member_email IN (@msg_from , @msg_to)";
                else
                    strSQL += " AND member_email IN (@msg_from)";

                // The group half's date filter sits in the join condition. ORDER BY created sorts
                // the combined UNION result oldest first, and the contact summary below relies on
                // that order.
                strSQL +=
                    " AND DATE(recorded_messages.created) >= @start_date " +
                    "AND DATE(recorded_messages.created) <= @end_date " +
                    "ORDER BY created;";

                fnLog(LockChatLogMessage.InfoWithMessage("SQL: " + strSQL, strSiteName), strLogFile);

                // Expiry for every row this review writes: the latest AuthoriserAcceptTime plus
                // Duration minutes. With acceptances at 10:00 and 10:20 and Duration 30, rows are
                // valid until 10:50. An empty authoriser list makes Max throw, which goes to the
                // catch and returns false before any query runs.
                var ltDateValidTill = lockChatPlaybackReviewRequest
                    .LockChatAuthorisers
                    .Max(authoriser => authoriser.AuthoriserAcceptTime)
                    .AddMinutes(lockChatPlaybackReviewRequest.Duration);

                // The MySQL connector allows only one open reader per connection. Message inserts
                // inside the read loop therefore go through icAppliance, while the SELECT and the
                // later contact inserts use the caller's connection.
                using (var icAppliance = fnConnectToDatabase(strApplianceFolder))
                using (var command = new MySqlCommand(strSQL, connection))
                {
                    // @msg_to is bound only when To is set, which matches the query text: only the
                    // To branches refer to that parameter.
                    command.Parameters.AddWithValue("@msg_from", lockChatPlaybackReviewRequest.From);
                    command.Parameters.AddWithValue("@start_date",
                        lockChatPlaybackReviewRequest.StartDate.Date.ToString(DB_DATE_FORMAT));
                    command.Parameters.AddWithValue("@end_date",
                        lockChatPlaybackReviewRequest.EndDate.Date.ToString(DB_DATE_FORMAT));
                    if (!string.IsNullOrEmpty(lockChatPlaybackReviewRequest.To))
                        command.Parameters.AddWithValue("@msg_to", lockChatPlaybackReviewRequest.To);

                    // Rows come back one at a time. Each one is built, decrypted, stored and
                    // folded into the contact summary before the next row is read.
                    using (var dbDataReader = command.ExecuteReader())
                    {
                        while (dbDataReader.Read())
                        {
                            // A null result means the row could not be turned into a message
                            // object. The row is logged and skipped.
                            var lcpmFromRecordedMessages =
                                LockChatObjectBuilder.LockChatPlaybackMessageForChatListFromDbReader(dbDataReader);
                            if (lcpmFromRecordedMessages != null)
                            {
                                fnLog(
                                    LockChatLogMessage.InfoWithMessage(
                                        "Considering message with ID: " + lcpmFromRecordedMessages.MessageID, strSiteName),
                                    strLogFile);

                                // Decryption changes the object in place: Message becomes the
                                // plaintext and Attachment may be filled. The insert below stores
                                // those decrypted values.
                                if (fnDecryptRecordedMessage(lockChatPlaybackReviewRequest, lcpmFromRecordedMessages,
                                        strLogFile, strSiteName))
                                {
                                    fnLog(
                                        LockChatLogMessage.InfoWithMessage(
                                            "Message successfully decrypted: " + lcpmFromRecordedMessages.MessageID,
                                            strSiteName), strLogFile);

                                    // Tags the message with this review and session. The delete
                                    // helpers later remove rows by these two keys.
                                    lcpmFromRecordedMessages.ReviewID = lockChatPlaybackReviewRequest.RequestID;
                                    lcpmFromRecordedMessages.SessionID = lockChatPlaybackReviewRequest.SessionID;
                                    // A message counts toward the contact summary only after its
                                    // insert succeeds, so the contact list never mentions a
                                    // message the review table lacks.
                                    if (fnInsertDecryptedMessageInPlaybackReviewTable(lcpmFromRecordedMessages, ltDateValidTill,
                                            icAppliance))
                                    {
                                        fnLog(
                                            LockChatLogMessage.InfoWithMessage(
                                                "Message successfully added to table: " + lcpmFromRecordedMessages.MessageID,
                                                strSiteName), strLogFile);

                                        // The contact is the party other than From. With From as
                                        // the reviewed user, a message to X and a reply from X
                                        // both give X. For a group message, msg_to is compared the
                                        // same way.
                                        var strChatListContactID = lcpmFromRecordedMessages.MessageTo;
                                        if (lcpmFromRecordedMessages.MessageTo.Equals(lockChatPlaybackReviewRequest.From,
                                                StringComparison.OrdinalIgnoreCase))
                                        {
                                            strChatListContactID = lcpmFromRecordedMessages.MessageFrom;
                                        }

                                        // The first message seen for a contact creates its summary
                                        // row. Later messages only update the last-message fields.
                                        if (!dicReviewContacts.ContainsKey(strChatListContactID))
                                        {
                                            var lcrc = new LockChatReviewContact();
                                            lcrc.IsGroup = lcpmFromRecordedMessages.IsGroup;
                                            lcrc.LastMessage = fnGetLastMessagePreview(lcpmFromRecordedMessages);
                                            lcrc.LastMessageDate = lcpmFromRecordedMessages.Created;
                                            lcrc.LastMessageSender = lcpmFromRecordedMessages.MessageFrom;
                                            lcrc.ReviewID = lockChatPlaybackReviewRequest.RequestID;
                                            lcrc.ContactID = strChatListContactID;

                                            // Groups get a name looked up from the appliance
                                            // folder. IDs ending in the free-user phone domain get
                                            // "+" plus the ID with that domain text removed,
                                            // formatted as a phone number. Any other contact keeps
                                            // whatever ContactName the new object starts with.
                                            if (lcrc.IsGroup)
                                            {
                                                lcrc.ContactName = fnGetGroupName(strChatListContactID, strApplianceFolder);
                                            }
                                            else if (strChatListContactID.EndsWith(strFreeUserPhoneDomain,
                                                         StringComparison.OrdinalIgnoreCase))
                                            {
                                                lcrc.ContactName = fnGetFormattedPhoneNumberForDisplay("+" +
                                                    strChatListContactID.Replace(strFreeUserPhoneDomain, ""));
                                            }

                                            // Stores the new summary row under the contact ID, so
                                            // later messages for the same contact take the update
                                            // branch.
                                            dicReviewContacts[strChatListContactID] = lcrc;
                                        }
                                        else
                                        {
                                            // The summary row already exists for this contact.
                                            // Only its last-message fields can change here.
                                            var existingContactForReview = dicReviewContacts[strChatListContactID];
                                            // Rows arrive in ascending created order, so this
                                            // normally replaces the summary with each newer
                                            // message. Using >= means a row with the same
                                            // timestamp replaces the previous one too.
                                            if (lcpmFromRecordedMessages.Created >= existingContactForReview.LastMessageDate)
                                            {
                                                existingContactForReview.LastMessage =
                                                    fnGetLastMessagePreview(lcpmFromRecordedMessages);
                                                existingContactForReview.LastMessageDate = lcpmFromRecordedMessages.Created;
                                                existingContactForReview.LastMessageSender =
                                                    lcpmFromRecordedMessages.MessageFrom;
                                            }
                                        }

                                        fnLog(
                                            LockChatLogMessage.InfoWithMessage(
                                                "Finished processing: " + lcpmFromRecordedMessages.MessageID, strSiteName),
                                            strLogFile);
                                    }
                                    else
                                    {
                                        fnLog(
                                            LockChatLogMessage.WarningWithMessage(
                                                "Failed to insert decrypt recorded message with ID: " +
                                                lcpmFromRecordedMessages.MessageID, strSiteName),
                                            strLogFile);
                                    }
                                }
                                else
                                {
                                    fnLog(
                                        LockChatLogMessage.WarningWithMessage(
                                            "Failed to decrypt recorded message with ID: " + lcpmFromRecordedMessages.MessageID,
                                            strSiteName),
                                        strLogFile);
                                }
                            }
                            else
                            {
                                fnLog(
                                    LockChatLogMessage.WarningWithMessage(
                                        "Failed to construct object of LockChatPlaybackMessageForChatList", strSiteName),
                                    strLogFile);
                            }
                        }
                    }
                }

                // Contacts are written in one batch after the reader is closed. That frees the
                // caller's connection again for the contact inserts.
                if (dicReviewContacts.Any())
                {
                    fnLog(
                        LockChatLogMessage.InfoWithMessage(
                            $"We have '{dicReviewContacts.Count}' contacts: {lockChatPlaybackReviewRequest.RequestID}",
                            strSiteName), strLogFile);
                    // The insert's bool result is ignored here, so a failed contact insert does
                    // not change this method's return value.
                    fnInsertContactsInPlaybackReviewTable(lockChatPlaybackReviewRequest, dicReviewContacts.Values,
                        ltDateValidTill, connection);
                }
                else
                {
                    fnLog(
                        LockChatLogMessage.WarningWithMessage(
                            "Got no contacts: " + lockChatPlaybackReviewRequest.RequestID, strSiteName), strLogFile);
                }
            }
            catch (Exception ex)
            {
                // Setting false here is the only way this method reports failure. Partial inserts
                // made before the exception stay in place.
                bStatus = false;
                fnLog(
                    LockChatLogMessage.ExceptionWithClassAndFunction(ex, "LockChatFunctions.Audits",
                        "fnGetRecordedMessagesForPlayback", strSiteName), strLogFile);
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bStatus);
        }

        /// <summary>
        /// Decrypts the message in place in three steps. It takes the XMPP body from the stored
        /// XML, runs SymmIOS.Decrypt with the IOSEXCHANGE constant to get JSON, then base64-decodes
        /// that JSON's "data" field. Those bytes are restored with the request's UserDecryptionKey
        /// and RecordingPrivateKey. Returns true only when the restore returns 0 and the result
        /// parses.
        /// </summary>
        private static bool fnDecryptRecordedMessage(
            LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest,
            LockChatPlaybackMessageForChatList lockChatPlaybackReviewRecordedMessage, String strLogFile, string strSiteName)
        {
            // Becomes true only after the plaintext has been written back. Any exception or a
            // non-zero restore code leaves false, and Message keeps its stored XML.
            var bCryptStatus = false;

            try
            {
                var xml = new XmlDocument();
                xml.LoadXml(lockChatPlaybackReviewRecordedMessage.Message);

                var nsmgr = new XmlNamespaceManager(xml.NameTable);
                // The body element is in the jabber:client namespace, so the XPath needs a prefix
                // mapped to it to find message/body.
                nsmgr.AddNamespace("message", "jabber:client");
                var xmlNode = fnGetParameterSingleValueUsingNamespaceManager<string>(xml, "message/body", nsmgr,
                    "//message:body", "", false, true, true);

                SymmIOS.Decrypt(xmlNode, KSecure.Constants.IOSEXCHANGE, out var strDecryptedMessage);
                // The first decryption gives JSON whose "data" field holds the base64 payload. A
                // missing "data" field throws here and goes to the catch.
                var strData = JObject.Parse(strDecryptedMessage)["data"].ToString();
                var bEncryptedMessage = Convert.FromBase64String(strData);
                var galvolinFileQuatefenMessageDecrypt = new GALVOLIN.GALVOLINFile();
                galvolinFileQuatefenMessageDecrypt.InputData = bEncryptedMessage;
                // A return value of 0 means success. Any other value leaves the message unchanged
                // and logs the object's Error text.
                if (galvolinFileQuatefenMessageDecrypt
                        .fnRestoreFromBuffer(lockChatPlaybackReviewRequest.UserDecryptionKey,
                            lockChatPlaybackReviewRequest.RecordingPrivateKey) == 0)
                {
                    // The restored bytes are decoded as UTF-32 before JSON parsing. Any other
                    // encoding would produce unreadable text here.
                    var jObjectDecryptedMessage =
                        JObject.Parse(Encoding.UTF32.GetString(galvolinFileQuatefenMessageDecrypt.OutputData));
                    var strDecryptedMessageToCompare = "";
                    // Group messages keep their text under "groupMessage" and one-to-one messages
                    // under "message". The wrong key for the flag gives a null, ToString throws,
                    // and the catch returns false.
                    if (lockChatPlaybackReviewRecordedMessage.IsGroup)
                    {
                        strDecryptedMessageToCompare = jObjectDecryptedMessage["groupMessage"].ToString();
                    }
                    else
                    {
                        strDecryptedMessageToCompare = jObjectDecryptedMessage["message"].ToString();
                    }

                    // Only a non-empty JSON array is kept, stored as its JSON text. The preview
                    // builder and the message insert read that text back.
                    if (jObjectDecryptedMessage["attachments"] is JArray attachments && attachments.Any())
                    {
                        lockChatPlaybackReviewRecordedMessage.Attachment = attachments.ToString();
                    }

                    // Overwriting Message here is the step the caller relies on: from now on the
                    // object holds plaintext, not the recorded XML.
                    lockChatPlaybackReviewRecordedMessage.Message = strDecryptedMessageToCompare;

                    bCryptStatus = true;
                }
                else
                {
                    fnLog(
                        LockChatLogMessage.WarningWithMessage(
                            $"Recorded message decryption error: {galvolinFileQuatefenMessageDecrypt.Error} for recorded message ID {lockChatPlaybackReviewRecordedMessage.RecordedMessageID}:",
                            strSiteName), strLogFile);
                }
            }
            catch (Exception ex)
            {
                fnLog(
                    LockChatLogMessage.ExceptionWithClassAndFunction(ex, "LockChatFunctions.Audits",
                        "fnDecryptRecordedMessage", strSiteName), strLogFile);
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bCryptStatus);
        }

        /// <summary>
        /// Writes one review_contact row per summary, all sharing this request's review_id,
        /// session_id and valid_till. Returns false if any insert throws. Rows inserted before the
        /// failure stay, and the rest are not attempted.
        /// </summary>
        private static bool fnInsertContactsInPlaybackReviewTable(
            LockChatPlaybackReviewRequestBackend lockChatPlaybackReviewRequest,
            IEnumerable<LockChatReviewContact> lstLockChatReviewContacts, DateTime dtValidTill, MySqlConnection connection)
        {
            var bStatus = true;
            try
            {
                // The statement is built once and reused. Only the per-contact columns change from
                // row to row.
                const string strSQL =
                    "INSERT INTO review_contact " +
                    "(" +
                    "review_id, " +
                    "session_id, " +
                    "contact_name, " +
                    "contact_id, " +
                    "last_message_date, " +
                    "last_message, " +
                    "last_message_sender, " +
                    "is_group, " +
                    "valid_till" +
                    ") " +
                    "VALUES " +
                    "(" +
                    "@review_id, " +
                    "@session_id, " +
                    "@contact_name, " +
                    "@contact_id, " +
                    "@last_message_date, " +
                    "@last_message, " +
                    "@last_message_sender, " +
                    "@is_group, " +
                    "@valid_till" +
                    ");";

                using (var command = new MySqlCommand(strSQL, connection))
                {
                    command.Parameters.AddWithValue("@review_id", lockChatPlaybackReviewRequest.RequestID);
                    command.Parameters.AddWithValue("@session_id", lockChatPlaybackReviewRequest.SessionID);
                    // These empty strings only create the parameters before Prepare. Each loop
                    // pass overwrites them with the contact's real values.
                    command.Parameters.AddWithValue("@contact_name", "");
                    command.Parameters.AddWithValue("@contact_id", "");
                    command.Parameters.AddWithValue("@last_message_date", "");
                    command.Parameters.AddWithValue("@last_message", "");
                    command.Parameters.AddWithValue("@last_message_sender", "");
                    command.Parameters.AddWithValue("@is_group", "");
                    command.Parameters.AddWithValue("@valid_till", dtValidTill.ToString(DB_DATE_FORMAT));

                    // Prepares the statement once, so each contact only swaps parameter values and
                    // runs it again.
                    command.Prepare();
                    foreach (var lockChatReviewContact in lstLockChatReviewContacts)
                    {
                        command.Parameters["@contact_name"].Value = lockChatReviewContact.ContactName;
                        command.Parameters["@contact_id"].Value = lockChatReviewContact.ContactID;
                        command.Parameters["@last_message_date"].Value =
                            lockChatReviewContact.LastMessageDate.ToString(DB_DATE_FORMAT);
                        command.Parameters["@last_message"].Value = lockChatReviewContact.LastMessage;
                        command.Parameters["@last_message_sender"].Value = lockChatReviewContact.LastMessageSender;
                        // is_group is stored as 1 or 0.
                        command.Parameters["@is_group"].Value = lockChatReviewContact.IsGroup ? 1 : 0;

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                bStatus = false;
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bStatus);
        }

        /// <summary>
        /// Inserts one decrypted message into review_recorded_messages with the given expiry.
        /// Returns true only when ExecuteNonQuery finishes without an exception. Failures are sent
        /// to the exception log and are not rethrown.
        /// </summary>
        private static bool fnInsertDecryptedMessageInPlaybackReviewTable(
            LockChatPlaybackMessageForChatList lockChatPlaybackMessageForChatList, DateTime dtValidTill,
            MySqlConnection connection)
        {
            var bStatus = false;
            try
            {
                const string strSQL =
                    "INSERT INTO review_recorded_messages " +
                    "(" +
                    "recorded_message_id, " +
                    "msg_from, " +
                    "msg_to, " +
                    "message, " +
                    "attachment, " +
                    "created, " +
                    "review_id, " +
                    "session_id, " +
                    "is_group, " +
                    "valid_till" +
                    ") " +
                    "VALUES " +
                    "(" +
                    "@recorded_message_id, " +
                    "@msg_from, " +
                    "@msg_to, " +
                    "@message, " +
                    "@attachment, " +
                    "@created, " +
                    "@review_id, " +
                    "@session_id, " +
                    "@is_group, " +
                    "@valid_till" +
                    ");";

                using (var command = new MySqlCommand(strSQL, connection))
                {
                    command.Parameters.AddWithValue("@recorded_message_id",
                        lockChatPlaybackMessageForChatList.RecordedMessageID);
                    command.Parameters.AddWithValue("@msg_from", lockChatPlaybackMessageForChatList.MessageFrom);
                    command.Parameters.AddWithValue("@msg_to", lockChatPlaybackMessageForChatList.MessageTo);
                    command.Parameters.AddWithValue("@created",
                        lockChatPlaybackMessageForChatList.Created.ToString(DB_DATE_FORMAT));
                    command.Parameters.AddWithValue("@review_id", lockChatPlaybackMessageForChatList.ReviewID);
                    command.Parameters.AddWithValue("@session_id", lockChatPlaybackMessageForChatList.SessionID);
                    command.Parameters.AddWithValue("@message", lockChatPlaybackMessageForChatList.Message);
                    // Attachment holds the JSON array text set during decryption, or whatever the
                    // builder left there when the message had no attachments.
                    command.Parameters.AddWithValue("@attachment", lockChatPlaybackMessageForChatList.Attachment);
                    command.Parameters.AddWithValue("@is_group", lockChatPlaybackMessageForChatList.IsGroup ? 1 : 0);
                    command.Parameters.AddWithValue("@valid_till", dtValidTill.ToString(DB_DATE_FORMAT));

                    command.ExecuteNonQuery();
                    bStatus = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bStatus);
        }

        /// <summary>
        /// Reads a review's contact summaries, newest last message first. The row for the reviewed
        /// user (strFrom) is left out. On an exception it returns the contacts gathered so far,
        /// which may be none.
        /// </summary>
        public static List<LockChatReviewContact> fnGetReviewContactsForReviewID(string strReviewID, string strFrom,
            string strTimezoneOffset, MySqlConnection connection)
        {
            var lstLockChatReviewContacts = new List<LockChatReviewContact>();

            try
            {
                const string strSQL = "SELECT * FROM review_contact WHERE review_id=@review_id ORDER BY last_message_date DESC;";

                using (var command = new MySqlCommand(strSQL, connection))
                {
                    command.Parameters.AddWithValue("@review_id", strReviewID);

                    using (var dbDataReader = command.ExecuteReader())
                    {
                        while (dbDataReader.Read())
                        {
                            var lcrc = LockChatObjectBuilder.LockChatReviewContactFromDbReader(dbDataReader);
                            if (lcrc != null)
                            {
                                // Compared with invariant-culture case-insensitivity, so a
                                // self-contact row that differs only in case is still filtered
                                // out. A null strFrom throws here, and the catch returns the list
                                // built so far.
                                if (!strFrom.Equals(lcrc.ContactID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Shifts the stored last-message time by the caller's timezone
                                    // offset before the contact goes into the list.
                                    lcrc.SetLastMessageTimestamp(strTimezoneOffset);
                                    lstLockChatReviewContacts.Add(lcrc);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (lstLockChatReviewContacts);
        }

        /// <summary>
        /// Returns one review's messages for a single contact. A one-to-one contact matches
        /// messages in either direction. A group contact matches messages whose msg_to is the
        /// group. Every result gets ContactID set to strFrom.
        /// </summary>
        public static List<LockChatPlaybackMessage> fnGetReviewRecordedMessages(string strReviewID, string strContactID,
            string strFrom, bool bIsGroup, MySqlConnection connection)
        {
            var lstLockChatPlaybackMessages = new List<LockChatPlaybackMessage>();

            try
            {
                // The one-to-one branch returns from inside the try. The group query runs only
                // when bIsGroup is true.
                if (!bIsGroup)
                {
                    // Grouping by recorded_message_id gives one row per message even when it has
                    // several action rows. MAX picks the highest action_type and the highest
                    // action_data separately, so the two values may come from different action
                    // rows. Messages with no actions get NULLs from the left join.
                    const string strSQL =
                        "SELECT DISTINCT " +
                        "rm.recorded_message_id, " +
                        "rm.msg_from, " +
                        "rm.msg_to, " +
                        "rm.message, " +
                        "rm.attachment, " +
                        "MAX(rma.action_type) AS action_type, " +
                        "MAX(rma.action_data) AS action_data, " +
                        "MAX(rm.created) AS created, " +
                        "is_group " +
                        "FROM review_recorded_messages rm " +
                        "LEFT JOIN recorded_messages_actions rma ON rm.recorded_message_id=rma.recorded_message_id " +
                        "WHERE rm.review_id=@review_id AND (rm.msg_to=@msg_to OR rm.msg_from=@msg_to) AND rm.is_group=0 " +
                        "GROUP BY rm.recorded_message_id;";

                    using (var command = new MySqlCommand(strSQL, connection))
                    {
                        // Names given without '@' still bind to @review_id and @msg_to in the
                        // MySQL connector.
                        command.Parameters.AddWithValue("review_id", strReviewID);
                        command.Parameters.AddWithValue("msg_to", strContactID);

                        using (var dbDataReader = command.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                var lcrm = LockChatObjectBuilder.LockChatPlaybackMessageFromDbReader(dbDataReader);
                                if (lcrm != null)
                                {
                                    // Sets ContactID to the reviewed user (strFrom), not to the
                                    // contact passed in.
                                    lcrm.ContactID = strFrom;
                                    lstLockChatPlaybackMessages.Add(lcrm);
                                }
                            }
                        }
                    }

                    return (lstLockChatPlaybackMessages);
                }

                // Groups by message and group member, so a group message can give several rows,
                // one per member row. Each SUM of a comparison counts the action rows of that type
                // in its group. recipients is the row count halved and truncated: 7 rows give 3.
                const string strGroupSQL =
                    "SELECT DISTINCT " +
                    "review_recorded_messages.recorded_message_id, " +
                    "msg_from, " +
                    "msg_to, " +
                    "message, " +
                    "attachment, " +
                    "SUM(action_type=@notified_action_type) AS notified, " +
                    "SUM(action_type=@delivered_action_type) AS delivered_to, " +
                    "SUM(action_type=@read_action_type) AS read_by, " +
                    "SUM(action_type=@opened_action_type) AS opened_by, " +
                    "TRUNCATE(COUNT(recorded_messages_group_members_id) / 2, 0) AS recipients, " +
                    "MAX(action_data) AS action_data, " +
                    "MAX(review_recorded_messages.created) AS created, " +
                    "is_group " +
                    "FROM review_recorded_messages LEFT JOIN recorded_messages_actions " +
                    "ON review_recorded_messages.recorded_message_id = recorded_messages_actions.recorded_message_id " +
                    "INNER JOIN recorded_messages_group_members ON review_recorded_messages.recorded_message_id=recorded_messages_group_members.recorded_message_id " +
                    "WHERE is_group=1 AND review_id=@review_id AND msg_to=@msg_to " +
                    "GROUP BY review_recorded_messages.recorded_message_id, recorded_messages_group_members_id;";

                using (var command = new MySqlCommand(strGroupSQL, connection))
                {
                    // The action type codes for notified, delivered, read and opened are bound as
                    // numbers and compared in the SUM expressions above.
                    command.Parameters.AddWithValue("notified_action_type",
                        2);
                    command.Parameters.AddWithValue("delivered_action_type", 3);
                    command.Parameters.AddWithValue("read_action_type", 4);
                    command.Parameters.AddWithValue("opened_action_type", 5);
                    command.Parameters.AddWithValue("review_id", strReviewID);
                    command.Parameters.AddWithValue("msg_to", strContactID);

                    using (var dbDataReader = command.ExecuteReader())
                    {
                        while (dbDataReader.Read())
                        {
                            var lcrm = LockChatObjectBuilder.LockChatPlaybackMessageFromDbReader(dbDataReader);
                            if (lcrm != null)
                            {
                                lcrm.ContactID = strFrom;
                                lstLockChatPlaybackMessages.Add(lcrm);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (lstLockChatPlaybackMessages);
        }

        /// <summary>
        /// Produces text such as "Delivered 13:30", "Read Yesterday at 09:05" or a short date plus
        /// " at " and a time. The wording depends on the current culture. On an exception it
        /// returns an empty string.
        /// </summary>
        public static string fnGetMessageStatusString(LockChatTaskType lockChatTaskType, DateTime dtTimestamp, string strTimezoneOffset)
        {
            var strMessageStatus = "";
            try
            {
                // A non-numeric offset leaves intOffsetInMinutes at 0, so the timestamp is used
                // unshifted.
                int.TryParse(strTimezoneOffset, out var intOffsetInMinutes);
                // Takes the enum name up to its first underscore, in lower case. A name like
                // X_STATUS gives "x". DELIVERY_STATUS would give "delivery", so it is replaced
                // with "delivered".
                var strLockChatTaskName = lockChatTaskType.ToString().Split('_')[0].ToLower();
                if (lockChatTaskType == LockChatTaskType.DELIVERY_STATUS)
                    strLockChatTaskName = "delivered";

                strLockChatTaskName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(strLockChatTaskName);

                var strTimestamp = "";
                // Subtracts the offset: "60" moves 14:30 back to 13:30 and "-330" moves it forward
                // by five and a half hours.
                var dtAdjustedTimestamp = dtTimestamp.AddMinutes(-1 * intOffsetInMinutes);
                // Today and yesterday are judged against the server's local clock (DateTime.Now),
                // not against the adjusted timezone.
                if (dtAdjustedTimestamp.Date.Equals(DateTime.Now.Date))
                {
                    strTimestamp = dtAdjustedTimestamp.ToShortTimeString();
                }
                else if (dtAdjustedTimestamp.Date.Equals(DateTime.Now.Date.AddDays(-1)))
                {
                    strTimestamp = $"Yesterday at " + dtAdjustedTimestamp.ToShortTimeString();
                }
                else
                {
                    strTimestamp = dtAdjustedTimestamp.ToShortDateString() + " at " +
                                            dtAdjustedTimestamp.ToShortTimeString();
                }

                // Joins the title-cased action word and the time text with one space.
                strMessageStatus = String.Join(" ", strLockChatTaskName, strTimestamp);

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (strMessageStatus);
        }

        /// <summary>
        /// Removes every contact summary row for one review. Returns true once the DELETE runs,
        /// even if it matched no rows.
        /// </summary>
        public static bool fnDeleteReviewContactsForReview(string strReviewID, MySqlConnection connectionLC)
        {
            var bDelete = false;
            try
            {
                const string strSQL = "DELETE FROM review_contact WHERE review_id=@review_id;";

                using (var command = new MySqlCommand(strSQL, connectionLC))
                {
                    command.Parameters.AddWithValue("@review_id", strReviewID);
                    command.ExecuteNonQuery();
                    bDelete = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bDelete);
        }

        /// <summary>
        /// Removes every decrypted message row for one review. Like the other deletes, it returns
        /// true even when nothing matched.
        /// </summary>
        public static bool fnDeleteReviewMessagesForReview(string strReviewID, MySqlConnection connectionLC)
        {
            var bDelete = false;
            try
            {
                const string strSQL = "DELETE FROM review_recorded_messages WHERE review_id=@review_id;";

                using (var command = new MySqlCommand(strSQL, connectionLC))
                {
                    command.Parameters.AddWithValue("@review_id", strReviewID);
                    command.ExecuteNonQuery();
                    bDelete = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bDelete);
        }

        /// <summary>
        /// Removes contact summary rows by session instead of by review, so it covers every review
        /// written with that session ID.
        /// </summary>
        public static bool fnDeleteReviewContactsForSession(String strSessionID, MySqlConnection connection)
        {
            var bDelete = false;
            try
            {
                const string strSQL = "DELETE FROM review_contact WHERE session_id=@session_id;";

                using (var command = new MySqlCommand(strSQL, connection))
                {
                    command.Parameters.AddWithValue("@session_id", strSessionID);
                    command.ExecuteNonQuery();
                    bDelete = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bDelete);
        }

        /// <summary>
        /// Removes decrypted message rows by session, the counterpart of the review-based delete
        /// above.
        /// </summary>
        public static bool fnDeleteReviewMessagesForSession(String strSessionID, MySqlConnection connection)
        {
            var bDelete = false;
            try
            {
                const string strSQL = "DELETE FROM review_recorded_messages WHERE session_id=@session_id;";

                using (var command = new MySqlCommand(strSQL, connection))
                {
                    command.Parameters.AddWithValue("@session_id", strSessionID);
                    command.ExecuteNonQuery();
                    bDelete = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bDelete);
        }

        /// <summary>
        /// Despite the name, takes a session ID. It purges the media folder under the temporary
        /// work folder, at session/&lt;id&gt;/uploads followed by the LockChat base and media
        /// paths. The result is whatever fnPurgeDirectory reports, or false if building the path or
        /// purging throws.
        /// </summary>
        public static bool fnDeleteMediaFilesForReview(String strSessionID)
        {
            var bDelete = false;
            try
            {
                var mediaPath = Path.Combine(ConfigReader.ConfigReader.fnReadWebConfigData("temporaryworkfolder", ""), "session", strSessionID, "uploads", LOCKCHAT_BASE_PATH, LOCKCHAT_MEDIA_PATH);
                bDelete = fnPurgeDirectory(mediaPath, 2, SearchOption.AllDirectories, false, true);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return (bDelete);
        }

        /// <summary>
        /// Decides whether a packet is recorded on this chat server. With neither user enabled, it
        /// never records. When exactly one party's domain matches this server, that local party's
        /// setting decides. When both or neither match, it records, since at least one user is
        /// enabled. An exception leaves the result true with an empty reason.
        /// </summary>
        public static bool fnShouldRecordPacketOnThisSetup(LockChatCorporateUser lcuSender, LockChatCorporateUser lcuRecipient,
            string strApplicanceFolder, out string strReasonToNotRecord)
        {
            var bShouldRecord = true;
            strReasonToNotRecord = "";
            try
            {
                if (lcuSender.RecordingEnabled || lcuRecipient.RecordingEnabled)
                {
                    // The current channel is this site's chat server host without its port. It is
                    // compared below to each user's Jid domain, ignoring case.
                    var strCurrentChannelUsed = fnGetChatDetailsForGivenSite(strApplicanceFolder)
                        .fnGetChatServerWithoutPort();

                    var bIsMessageSourcedFromCurrentChannel =
                        lcuSender.Jid.Domain.Equals(strCurrentChannelUsed, StringComparison.OrdinalIgnoreCase);
                    var bIsMessageDestinedForCurrentChannel =
                        lcuRecipient.Jid.Domain.Equals(strCurrentChannelUsed, StringComparison.OrdinalIgnoreCase);

                    // Example: the sender is local and recording is on only for the recipient. The
                    // packet is then skipped here, because the sender's setup has recording off.
                    if (bIsMessageSourcedFromCurrentChannel && !bIsMessageDestinedForCurrentChannel)
                    {
                        if (!lcuSender.RecordingEnabled)
                        {
                            bShouldRecord = false;
                            strReasonToNotRecord = "Recording is not enabled for this setup";
                        }
                    }
                    else if (bIsMessageDestinedForCurrentChannel && !bIsMessageSourcedFromCurrentChannel)
                    {
                        if (!lcuRecipient.RecordingEnabled)
                        {
                            bShouldRecord = false;
                            strReasonToNotRecord = "Recording is not enabled for this setup";
                        }
                    }
                }
                else
                {
                    bShouldRecord = false;
                    strReasonToNotRecord = "Recording is not enabled";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return bShouldRecord;
        }

        /// <summary>
        /// Builds the short text shown as a contact's last message. Plain text is returned as is. A
        /// message with an attachment is labelled from the first attachment and the text, if any,
        /// is appended: a photo with the caption "hi" gives "Photo - hi".
        /// </summary>
        private static string fnGetLastMessagePreview(LockChatPlaybackMessageForChatList lockChatPlaybackMessageForChatList)
        {
            var strMessage = "";
            try
            {
                if (string.IsNullOrEmpty(lockChatPlaybackMessageForChatList.Attachment))
                {
                    strMessage = lockChatPlaybackMessageForChatList.Message;
                }
                else
                {
                    // Only the first attachment is used. Invalid JSON or an empty array throws,
                    // and the catch falls back to the plain message text.
                    var lcAttachment =
                        JsonConvert
                            .DeserializeObject<List<LockChatAttachment>>(lockChatPlaybackMessageForChatList.Attachment)
                            .First();

                    // The voice check comes before the type checks, so a voice message is labelled
                    // "Voice message" whatever its media type. A type not listed here gives an
                    // empty label.
                    if (lcAttachment.Origin == LockChatMediaOrigin.VOICEMESSAGE)
                    {
                        strMessage = "Voice message";
                    }
                    else if (lcAttachment.Type == LockChatMediaType.IMAGE)
                    {
                        strMessage = "Photo";
                    }
                    else if (lcAttachment.Type == LockChatMediaType.VIDEO)
                    {
                        strMessage = "Video";
                    }
                    else if (lcAttachment.Type == LockChatMediaType.ATTACHMENT)
                    {
                        strMessage = "File";
                    }

                    if (!string.IsNullOrEmpty(lockChatPlaybackMessageForChatList.Message))
                    {
                        strMessage += " - " + lockChatPlaybackMessageForChatList.Message;
                    }
                }
            }
            catch (Exception)
            {
                // On any failure the preview is the message text alone, which may be empty or
                // null.
                strMessage = lockChatPlaybackMessageForChatList.Message;
            }

            return (strMessage);
        }


        /// <summary>
        /// Looks up the stored failure count and next retry time for a login. The result starts as
        /// a count of 0 and DateTime.MinValue, and it keeps those values when there is no row,
        /// either field fails to parse, or the query throws.
        /// </summary>
        public static LockChatAuthenticationFailure fnCanAuthenticate(String strLoginID, MySqlConnection connection)
        {
            var objLockChatAuthenticationFailure = new LockChatAuthenticationFailure(0, DateTime.MinValue);

            try
            {
                const String strSQL = "SELECT * FROM authenticate_failures WHERE loginid=@loginid;";
                var dictParams = new Dictionary<string, object>
                {
                    {"@loginid", strLoginID}
                };
                using (var cmd = fnGetCommand(strSQL, connection, dictParams))
                {
                    using (var dbDataReader = cmd.ExecuteReader())
                    {
                        // Only the first row is read. Both fields must parse before either is
                        // copied, so a row with a valid count but an unparsable retry time still
                        // yields the default 0 and MinValue.
                        if (dbDataReader.Read() &&
                            Int16.TryParse(dbDataReader["failure_count"].ToString(), out var intSetPasswordFailures) &&
                            DateTime.TryParse(dbDataReader["next_retry_time"].ToString(), out var dtNextRetryTime))
                        {
                            objLockChatAuthenticationFailure.AuthenticationFailureCount = intSetPasswordFailures;
                            objLockChatAuthenticationFailure.NextAuthentication = dtNextRetryTime;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application",
                    MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }

            return objLockChatAuthenticationFailure;
        }
    }
}
