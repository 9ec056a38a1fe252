/*
 * Turns MySQL result rows, XMPP message stanzas, chat message objects, a reviewer record and an
 * encrypted JSON file into LockChat model objects. Every public builder is static and reads its
 * inputs inside a try block; on any exception it logs through KHelper.fnCaptureExceptionToLogs and
 * returns null, so callers must null-check the result. Reader-based builders read only the row the
 * caller has already positioned the reader on. Task data and the playback file pass through
 * SymmIOS.Decrypt, task data only for types outside the static plain-text list. Stored message
 * stanzas go through the private fnAddNamespace before being wrapped in a packet.
 */
using KSecure;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Linq;
using System.Text;

namespace KHelperFunctions
{
    public sealed class LockChatObjectBuilder
    {
        //If there are "N" number of LockChatTaskType, 
        //then out of that "W" LockChatTaskType has "task_data" of type Text
        //And out of that "W" LockChatTaskType "X" LockChatTaskType has "task_data"
        //which is NOT encrypted and the rest are Encrypted
        //Created this list containing "Y" LockChatTaskType which are 
        //added as the INVERSE of "X"
        //      Y = W - X
        //Each time task_data is read, this is checked to see if it needs to be decrypted
        private static readonly List<LockChatTaskType> m_lstTasksWithDecryptedTaskData = new List<LockChatTaskType>()
        {
            LockChatTaskType.USER_OFFLINE,
            LockChatTaskType.USER_ONLINE,
            LockChatTaskType.RECORD_MESSAGE,
            LockChatTaskType.PACKET_ACKNOWLEDGED
        };

        //
        //------------------ LockChat Object Builder Methods -------------------
        //

        /// <summary>
        /// Returns a populated LockChatPacket object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatPacket LockChatPacketFromDbReader(MySqlDataReader reader)
        {
            // Stays null unless every column read, conversion and the initializer succeed, so a
            // failure never returns a partly filled packet.
            LockChatPacket lockChatPacket = null;
            try
            {
                long lPacketId = LockChatFunctions.fnGetValueFromReader<long>(reader, "offline_lc_id");
                string strJidTo = LockChatFunctions.fnGetValueFromReader<string>(reader, "jid_to");
                string strJidFrom = LockChatFunctions.fnGetValueFromReader<string>(reader, "jid_from");
                // DateTime.TryParse leaves DateTime.MinValue when the text is null, empty or
                // unparseable, so a bad date column does not fail the row; the same holds for
                // every date read this way in this class.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "creation_date"), out DateTime dtCreationDate);
                int iMessageSize = LockChatFunctions.fnGetValueFromReader<int>(reader, "message_size");
                // A null stanza becomes an empty string; fnAddNamespace then fails to parse it,
                // logs, and hands the empty string back, so the packet is still built.
                string strStanza = LockChatFunctions.fnGetValueFromReader<string>(reader, "stanza")??"";
                string strSessionId = LockChatFunctions.fnGetValueFromReader<string>(reader, "session_id");
                string strMessageId = LockChatFunctions.fnGetValueFromReader<string>(reader, "message_id");
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "modified_on"), out DateTime dtModifiedOn);
                long lGhostID = LockChatFunctions.fnGetValueFromReader<long>(reader, "ghost_id");
                // Only the integer 1 counts as sent; 0 or any other value gives false.
                bool blAlertSent = (LockChatFunctions.fnGetValueFromReader<int>(reader, "alert_sent") == 1);
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "movement_date"), out DateTime dtMovementDate);

                // Adds xmlns="jabber:client" only when the root element is named message and has
                // no xmlns yet, so stanzas that already carry a namespace keep it.
                strStanza = fnAddNamespace(strStanza, "message", "jabber:client");

                // JidTo keeps the raw column text while JidFrom goes through the explicit
                // LockChatJid conversion; an exception from that conversion lands in the catch and
                // the method returns null.
                lockChatPacket = new LockChatPacket
                {
                    PacketId = lPacketId,
                    JidTo = strJidTo,
                    JidFrom = (LockChatJid)strJidFrom,
                    CreationDate = dtCreationDate,
                    MessageSize = iMessageSize,
                    Stanza = strStanza,
                    SessionId = strSessionId,
                    MessageId = strMessageId,
                    ModificationDate = dtModifiedOn,
                    GhostID = lGhostID,
                    AlertSent = blAlertSent,
                    MovementDate = dtMovementDate
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatPacket;
        }

        /// <summary>
        /// Returns a populated LockChatPacket object if the stanza is valid
        /// Returns a null if exception is encountered OR if stanza is invalid
        /// </summary>
        public static LockChatPacket LockChatPacketFromStanza(string strStanza)
        {
            LockChatPacket lockChatPacket = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed or empty XML makes LoadXml throw, which is logged and yields null.
                doc.LoadXml(strStanza);
                XmlElement xmlMessageTag = doc.DocumentElement;

                // GetAttribute returns an empty string, not null, for a missing attribute, so an
                // absent id or from becomes an empty string.
                string strMessageId = xmlMessageTag.GetAttribute("id");
                string strJidFrom = xmlMessageTag.GetAttribute("from");
                // Keeps only the part before '@': "user@domain/res" gives "user". Because
                // GetAttribute never returns null, a missing to attribute gives an empty string
                // through Split rather than through the fallback.
                string strJidTo = xmlMessageTag.GetAttribute("to")?.Split('@')[0] ?? "";

                // MessageSize is the character count of the whole stanza text, not a byte count;
                // database-only fields such as PacketId and the dates are left unset here.
                lockChatPacket = new LockChatPacket
                {
                    JidFrom = (LockChatJid)strJidFrom,
                    JidTo = strJidTo,
                    MessageId = strMessageId,
                    MessageSize = strStanza.Length,
                    Stanza = strStanza
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatPacket;
        }

        /// <summary>
        /// Returns a populated LockChatPacket object if the lockChatMessage object allows to be converted to stanza
        /// Returns a null if exception is encountered OR if stanza is invalid
        /// </summary>
        public static LockChatPacket LockChatPacketFromLockChatMessage(LockChatMessage lockChatMessage)
        {
            LockChatPacket lockChatPacket = null;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // The root is created in the jabber:client namespace, so the serialized stanza
                // carries the same xmlns that fnAddNamespace adds to stored stanzas.
                XmlElement xmlMessageTag = xmlDoc.CreateElement("message", "jabber:client");
                xmlMessageTag.SetAttribute("type", "chat");
                // A null lockChatMessage throws here and the method returns null after logging.
                xmlMessageTag.SetAttribute("id", lockChatMessage.Id);
                xmlMessageTag.SetAttribute("to", (string)lockChatMessage.To);
                xmlMessageTag.SetAttribute("from", (string)lockChatMessage.From);

                // Creating the body in the parent's namespace URI keeps the serializer from
                // writing xmlns="" on it.
                XmlElement xmlBodyTag = xmlDoc.CreateElement("body", xmlMessageTag.NamespaceURI);
                // InnerText escapes markup characters, so a body containing < or & still yields
                // well-formed XML.
                xmlBodyTag.InnerText = lockChatMessage.Body;
                xmlMessageTag.AppendChild(xmlBodyTag);

                xmlDoc.AppendChild(xmlMessageTag);

                // OuterXml gives just the message element with no XML declaration, since none was
                // added to the document.
                string strStanza = xmlDoc.OuterXml;

                // The recipient is reduced to its local part, the same shape
                // LockChatPacketFromStanza gets by splitting at '@', while the sender is stored in
                // its bare form.
                string strJidFrom = lockChatMessage.From.Bare;
                string strJidTo = lockChatMessage.To.Local;

                lockChatPacket = new LockChatPacket
                {
                    JidFrom = (LockChatJid)strJidFrom,
                    JidTo = strJidTo,
                    MessageId = lockChatMessage.Id,
                    MessageSize = strStanza.Length,
                    Stanza = strStanza
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatPacket;
        }

        /// <summary>
        /// Returns a populated LockChatOtpTransaction object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatOtpTransaction LockChatOtpTransactionFromDbReader(MySqlDataReader reader)
        {
            LockChatOtpTransaction lockChatOtpTransaction = null;
            try
            {
                long lOtpTxnId = LockChatFunctions.fnGetValueFromReader<long>(reader, "otp_txn_id");
                string strIdentity = LockChatFunctions.fnGetValueFromReader<string>(reader, "identity");
                string strOtp = LockChatFunctions.fnGetValueFromReader<string>(reader, "identity_otp");
                // Each of the three timestamps falls back to DateTime.MinValue when its text does
                // not parse.
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "txn_date"), out DateTime dtTxnDate);
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "last_retry"), out DateTime dtLastRetry);
                int iRetryCount = LockChatFunctions.fnGetValueFromReader<int>(reader, "retry_count");
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "last_verification_attempt"), out DateTime dtLastVerificationAttempt);
                int iVerificationCount = LockChatFunctions.fnGetValueFromReader<int>(reader, "verification_count");
                string strTemporaryToken = LockChatFunctions.fnGetValueFromReader<string>(reader, "temporary_token");
                string strDeviceId = LockChatFunctions.fnGetValueFromReader<string>(reader, "device_id");
                string strPublicIP = LockChatFunctions.fnGetValueFromReader<string>(reader, "public_ip");
                // is_deleted is read as a bool, whereas alert_sent and is_group_message elsewhere
                // in this class are read as integers and compared to 1.
                bool blDeleted = (LockChatFunctions.fnGetValueFromReader<bool>(reader, "is_deleted"));

                lockChatOtpTransaction = new LockChatOtpTransaction
                {
                    TransactionID = lOtpTxnId,
                    Identity = strIdentity,
                    Otp = strOtp,
                    Timestamp = dtTxnDate,
                    LastRetryAt = dtLastRetry,
                    RetryCount = iRetryCount,
                    LastVerificationAttemptAt = dtLastVerificationAttempt,
                    VerificationCount = iVerificationCount,
                    TemporaryToken = strTemporaryToken,
                    DeviceID = strDeviceId,
                    PublicIP = strPublicIP,
                    IsDeleted = blDeleted
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatOtpTransaction;
        }

        /// <summary>
        /// Returns a populated LockChatTask object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatTask LockChatTaskFromDbReader(MySqlDataReader reader)
        {
            // Unlike the other builders this starts with a new object and fills it step by step,
            // so it is set back to null in the catch to keep the null-on-failure rule.
            LockChatTask lockChatTask = new LockChatTask();
            try
            {
                lockChatTask.TaskID = LockChatFunctions.fnGetValueFromReader<long>(reader, "lc_task_id");

                LockChatTaskType lockChatTaskType = LockChatTaskType.INVALID;
                // Uses the raw indexer: a NULL task_type is DBNull, whose ToString is an empty
                // string, and Enum.TryParse then fails; a valid value may be either the member
                // name or its number as text.
                Enum.TryParse(reader["task_type"].ToString(), out lockChatTaskType);
                lockChatTask.TaskType = lockChatTaskType;

                // ToString turns a NULL owner, device or public_ip into an empty string rather
                // than null.
                lockChatTask.TaskOwner = reader["owner"].ToString();
                lockChatTask.Device = reader["device"].ToString();
                lockChatTask.PublicIP = reader["public_ip"].ToString();

                //Decrypting the task data if it is needed
                if (DBNull.Value != reader["task_data"])
                {
                    //By default, all LockChatTaskType has encrypted task, exceptions are at m_lstTasksWithDecryptedTaskData
                    //So here it is checked for matches and decision to decrypt is taken.

                    string encrypted_task_data = reader["task_data"].ToString();
                    // Any task type not listed in m_lstTasksWithDecryptedTaskData is decrypted, so
                    // a new type that stores plain-text data must be added to that list or its
                    // data will be sent through the decryptor.
                    if (!m_lstTasksWithDecryptedTaskData.Contains(lockChatTaskType))
                    {
                        string taskDataToDecrypt = encrypted_task_data;
                        // The decrypted text comes back through the out parameter and is what gets
                        // stored as TaskData.
                        SymmIOS.Decrypt(encrypted_task_data, Constants.IOSEXCHANGE,out taskDataToDecrypt);
                        lockChatTask.TaskData = taskDataToDecrypt;
                    }
                    else
                    {
                        lockChatTask.TaskData = encrypted_task_data;
                    }
                }

                //Should be optional because for new tasks, the task is inserted without the created_on date
                DateTime TaskCreationDateTime = DateTime.MinValue;
                // A NULL created_on becomes an empty string, TryParse fails, and TaskCreatedOn
                // ends up as DateTime.MinValue.
                DateTime.TryParse(reader["created_on"].ToString(), out TaskCreationDateTime);
                lockChatTask.TaskCreatedOn = TaskCreationDateTime;

                //must use if condition because if status is NULL, then it throws an
                //exception System.InvalidCastException: 'Specified cast is not valid.'
                if(DBNull.Value != reader["status"])
                {
                    LockChatTaskStatus lockChatTaskStatus = LockChatTaskStatus.INVALID;
                    // A status text that does not parse does not throw, so the task is still
                    // returned.
                    Enum.TryParse(reader["status"].ToString(), out lockChatTaskStatus);
                    lockChatTask.TaskStatus = lockChatTaskStatus;
                }

                // When a column is NULL these checks skip the assignment, leaving
                // StatusModifiedOn, FailedCount, AdditionalData and EmailSent at whatever a new
                // LockChatTask holds.
                if(DBNull.Value != reader["status_modified_on"])
                {
                    DateTime dtStatusModifiedOn = DateTime.MinValue;
                    DateTime.TryParse(reader["status_modified_on"].ToString(), out dtStatusModifiedOn);
                    lockChatTask.StatusModifiedOn = dtStatusModifiedOn;
                }

                if(DBNull.Value != reader["failed_count"])
                {
                    lockChatTask.FailedCount = LockChatFunctions.fnGetValueFromReader<short>(reader, "failed_count");
                }

                if (DBNull.Value != reader["additional_data"])
                {
                    lockChatTask.AdditionalData = LockChatFunctions.fnGetValueFromReader<string>(reader, "additional_data")??"";
                }

                if (DBNull.Value != reader["email_sent"])
                {
                    // Only the exact text "1" sets EmailSent; the column is compared as a string,
                    // not as a number.
                    lockChatTask.EmailSent = LockChatFunctions.fnGetValueFromReader<string>(reader, "email_sent").Equals("1");
                }

            }
            catch (Exception exc)
            {
                lockChatTask = null;
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatTask;
        }

        /// <summary>
        /// Returns a populated LockChatAuthoriserInvitation object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatAuthoriserInvitation LockChatAuthoriserInvitationFromDbReader(MySqlDataReader reader)
        {
            // A failure on any of the seven columns returns null, while the three dates alone fall
            // back to DateTime.MinValue instead of failing.
            LockChatAuthoriserInvitation lockChatAuthInvite = null;
            try
            {
                long iLockChatAuthoriserInvitationID = LockChatFunctions.fnGetValueFromReader<long>(reader, "lockchat_authoriser_invitation_id");
                long iKeysID = LockChatFunctions.fnGetValueFromReader<long>(reader, "keys_id");
                string strRequestID = LockChatFunctions.fnGetValueFromReader<string>(reader, "request_id");
                string strEmail = LockChatFunctions.fnGetValueFromReader<string>(reader, "email");
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out DateTime dtCreated);
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "modified"), out DateTime dtModified);
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "expiration"), out DateTime dtExpiration);

                lockChatAuthInvite = new LockChatAuthoriserInvitation
                {
                    LockChatAuthoriserInvitationID = iLockChatAuthoriserInvitationID,
                    KeysID = iKeysID,
                    RequestID = strRequestID,
                    Email = strEmail,
                    Created = dtCreated,
                    Modified = dtModified,
                    Expiration = dtExpiration
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatAuthInvite;
        }

        /// <summary>
        /// Returns a populated LockChatTokenTransaction object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatTokenTransaction LockChatTokenTransactionFromDbReader(MySqlDataReader reader)
        {
            // Any failure reading these five columns returns null instead of a partly filled
            // transaction.
            LockChatTokenTransaction lockChatTokenTrans = null;
            try
            {
                long lUserMasterId = LockChatFunctions.fnGetValueFromReader<long>(reader, "user_master_id");
                int iUserType = LockChatFunctions.fnGetValueFromReader<int>(reader, "user_type");
                long lRoleAccessUserMasterId = LockChatFunctions.fnGetValueFromReader<long>(reader, "role_access_user_master_id");
                int iRoleAccessUserType = LockChatFunctions.fnGetValueFromReader<int>(reader, "role_access_user_type");
                string strAdditionalData = LockChatFunctions.fnGetValueFromReader<string>(reader, "additional_data");

                lockChatTokenTrans = new LockChatTokenTransaction
                {
                    UserMasterID = lUserMasterId,
                    UserType = iUserType,
                    RoleAccessUserMasterID = lRoleAccessUserMasterId,
                    RoleAccessUserType = iRoleAccessUserType,
                    AdditionalData = strAdditionalData
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatTokenTrans;
        }

        /// <summary>
        /// Returns a populated LockChatReviewer object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatReviewer LockChatReviewerFromDbReader(MySqlDataReader reader)
        {
            LockChatReviewer lockChatReviewer = null;
            try
            {
                string strEmail = LockChatFunctions.fnGetValueFromReader<string>(reader, "email");
                string strJid = LockChatFunctions.fnGetValueFromReader<string>(reader, "jid");
                string strPublicKey = LockChatFunctions.fnGetValueFromReader<string>(reader, "encryptionkey");
                // Casting an int to an enum does not check that the value is a defined member, so
                // an unknown lc_crg_status or lc_crg_type still produces a reviewer holding that
                // raw value.
                LockChatReviewerStatus eLockChatReviewerStatus = (LockChatReviewerStatus)LockChatFunctions.fnGetValueFromReader<int>(reader, "lc_crg_status");
                LockChatReviewerType eLockChatReviewerType = (LockChatReviewerType)LockChatFunctions.fnGetValueFromReader<int>(reader, "lc_crg_type");


                lockChatReviewer = new LockChatReviewer
                {
                    Email = strEmail,
                    Jid = strJid,
                    LockChatReviewerStatus = eLockChatReviewerStatus,
                    LockChatReviewerType = eLockChatReviewerType,
                    PublicKey = strPublicKey
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatReviewer;
        }

        /// <summary>
        /// Returns a populated LockChatPlaybackReviewRequestBackend object if file exists and is of expected format
        /// Returns a null if exception is encountered or file is not found OR the json deserialization fails due to file being corrupted etc
        /// </summary>
        public static LockChatPlaybackReviewRequestBackend LockChatPlaybackReviewRequestBackendFromFilePath(string strFilePath)
        {
            LockChatPlaybackReviewRequestBackend lockChatPlaybackRequest = null;
            try
            {
                // The whole file is read into memory, decrypted with Constants.IOSEXCHANGE as task
                // data is, and only then parsed as JSON; a missing file, a read error or malformed
                // JSON is logged and yields null.
                SymmIOS.Decrypt(File.ReadAllText(strFilePath), Constants.IOSEXCHANGE, out string strDecryptedPlaybackFile);
                lockChatPlaybackRequest = JsonConvert.DeserializeObject<LockChatPlaybackReviewRequestBackend>(strDecryptedPlaybackFile);
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatPlaybackRequest;
        }

        /// <summary>
        /// Returns a populated LockChatPlaybackMessageForChatList object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatPlaybackMessageForChatList LockChatPlaybackMessageForChatListFromDbReader(MySqlDataReader reader)
        {
            LockChatPlaybackMessageForChatList lockChatPlaybackMsg = null;
            try
            {
                long lRecordedMessageID = LockChatFunctions.fnGetValueFromReader<long>(reader, "recorded_message_id");
                string strMessageID = LockChatFunctions.fnGetValueFromReader<string>(reader, "message_id");
                string strMessageTo = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_to");
                string strMessageFrom = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_from");
                // message is a binary column decoded as UTF-8; a NULL value makes the byte[] cast
                // throw, so the whole row yields null.
                string strMessage = Encoding.UTF8.GetString((byte[])reader["message"]);
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out DateTime dtCreated);
                // Only the integer 1 marks a group message.
                bool blIsGroup = (LockChatFunctions.fnGetValueFromReader<int>(reader, "is_group_message") == 1);

                lockChatPlaybackMsg = new LockChatPlaybackMessageForChatList
                {
                    RecordedMessageID = lRecordedMessageID,
                    MessageID = strMessageID,
                    MessageTo = strMessageTo,
                    MessageFrom = strMessageFrom,
                    Created = dtCreated,
                    Message = strMessage,
                    IsGroup = blIsGroup
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatPlaybackMsg;
        }

        /// <summary>
        /// Returns a populated LockChatReviewContact object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatReviewContact LockChatReviewContactFromDbReader(MySqlDataReader reader)
        {
            LockChatReviewContact lockChatReviewContact = null;
            try
            {
                string strReviewID = LockChatFunctions.fnGetValueFromReader<string>(reader, "review_id");
                string strContactName = LockChatFunctions.fnGetValueFromReader<string>(reader, "contact_name");
                string strContactID = LockChatFunctions.fnGetValueFromReader<string>(reader, "contact_id");
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "last_message_date"), out DateTime dtLastMessageDate);
                // last_message is decoded the same way with no NULL check, so a NULL last_message
                // fails the whole row.
                string strLastMessage = Encoding.UTF8.GetString((byte[])reader["last_message"]);
                string strLastMessageSender = LockChatFunctions.fnGetValueFromReader<string>(reader, "last_message_sender");
                // is_group is read as a bool here, while the playback builders read their group
                // flag as an integer.
                bool blIsGroup = LockChatFunctions.fnGetValueFromReader<bool>(reader, "is_group");

                // A one-to-one contact with no stored name shows its contact ID instead, e.g. an
                // empty contact_name with contact_id "u42" yields ContactName "u42"; groups keep
                // an empty name.
                if (!blIsGroup && string.IsNullOrEmpty(strContactName))
                {
                    strContactName = strContactID;
                }

                lockChatReviewContact = new LockChatReviewContact
                {
                    ReviewID = strReviewID,
                    ContactName = strContactName,
                    ContactID = strContactID,
                    LastMessage = strLastMessage,
                    LastMessageDate = dtLastMessageDate,
                    LastMessageSender = strLastMessageSender,
                    IsGroup = blIsGroup
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatReviewContact;
        }

        /// <summary>
        /// Returns a populated LockChatPlaybackMessage object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatPlaybackMessage LockChatPlaybackMessageFromDbReader(MySqlDataReader reader)
        {
            LockChatPlaybackMessage lockChatPlaybackMsg = null;
            try
            {
                string strFrom = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_from");
                string strTo = LockChatFunctions.fnGetValueFromReader<string>(reader, "msg_to");
                // message has no NULL check and fails the row when NULL, while attachment is
                // optional and defaults to an empty string.
                string strMessage = Encoding.UTF8.GetString((byte[])reader["message"]);
                string strAttachment = string.Empty;
                if(false == DBNull.Value.Equals(reader["attachment"]))
                {
                    strAttachment = Encoding.UTF8.GetString((byte[])reader["attachment"]);
                }
                // Only the integer 1 marks a group; this choice decides whether action_type or the
                // group counters set the status.
                bool blIsGroup = (LockChatFunctions.fnGetValueFromReader<int>(reader, "is_group") == 1);
                LockChatTaskType lockChatTaskType = LockChatTaskType.INVALID;
                // For one-to-one messages action_type picks the status directly: 5 opened, 4 read,
                // 3 delivered, 2 notified; any other value leaves INVALID, which becomes
                // SENT_STATUS below.
                if(false == blIsGroup)
                {
                    int iActionType = LockChatFunctions.fnGetValueFromReader<int>(reader, "action_type");
                    if(5 == iActionType)
                    {
                        lockChatTaskType = LockChatTaskType.OPENED_STATUS;
                    }
                    else if(4 == iActionType)
                    {
                        lockChatTaskType = LockChatTaskType.READ_STATUS;
                    }
                    else if(3 == iActionType)
                    {
                        lockChatTaskType = LockChatTaskType.DELIVERY_STATUS;
                    }
                    else if(2 == iActionType)
                    {
                        lockChatTaskType = LockChatTaskType.NOTIFIED_STATUS;
                    }
                }
                else
                {
                    // Group messages take their status from per-recipient counters instead of
                    // action_type.
                    int iNotified = LockChatFunctions.fnGetValueFromReader<int>(reader, "notified");
                    int iDeliveredTo = LockChatFunctions.fnGetValueFromReader<int>(reader, "delivered_to");
                    int iReadBy = LockChatFunctions.fnGetValueFromReader<int>(reader, "read_by");
                    int iOpenedBy = LockChatFunctions.fnGetValueFromReader<int>(reader, "opened_by");
                    int iRecipeints = LockChatFunctions.fnGetValueFromReader<int>(reader, "recipients");
                    // The counters are only compared when someone has read or opened the message,
                    // or when it is both notified and delivered; e.g. notified 2, delivered_to 0,
                    // read_by 0, opened_by 0 fails this test, so the message stays SENT even with
                    // recipients 2.
                    if((iNotified != 0 && iDeliveredTo != 0) || (iReadBy != 0 || iOpenedBy != 0))
                    {
                        // A recipient count of zero skips the comparison and leaves the message as
                        // sent.
                        if(iRecipeints != 0)
                        {
                            // Checks run from strongest to weakest and each needs every recipient
                            // at that level: with recipients 3, opened_by 1 and read_by 3, the
                            // first test fails and the second gives READ_STATUS. If no counter
                            // equals recipients, the status stays INVALID and becomes SENT.
                            if(iRecipeints == iOpenedBy)
                            {
                                lockChatTaskType = LockChatTaskType.OPENED_STATUS;
                            }
                            else if(iRecipeints == iReadBy)
                            {
                                lockChatTaskType = LockChatTaskType.READ_STATUS;
                            }
                            else if(iRecipeints == iDeliveredTo)
                            {
                                lockChatTaskType = LockChatTaskType.DELIVERY_STATUS;
                            }
                            else if(iRecipeints == iNotified)
                            {
                                lockChatTaskType = LockChatTaskType.NOTIFIED_STATUS;
                            }
                        }
                    }
                }
                // Starts at MinValue and is filled only by the branch below.
                DateTime dtStatusUpdatedAt = DateTime.MinValue;
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out DateTime dtCreated);
                // SENT status reuses the creation time as its status time; any other status takes
                // its time from the action_data column, falling back to DateTime.MinValue if that
                // text does not parse.
                if(LockChatTaskType.INVALID == lockChatTaskType)
                {
                    lockChatTaskType = LockChatTaskType.SENT_STATUS;
                    dtStatusUpdatedAt = dtCreated;
                }
                else
                {
                    DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "action_data"), out dtStatusUpdatedAt);
                }
                
                // Timestamp is always the creation date, while StatusTimestamp depends on the
                // status branch above.
                lockChatPlaybackMsg = new LockChatPlaybackMessage
                {
                    From = strFrom,
                    To = strTo,
                    Message = strMessage,
                    MessageStatus = lockChatTaskType,
                    Timestamp = dtCreated,
                    StatusTimestamp = dtStatusUpdatedAt,
                    Attachment = strAttachment
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatPlaybackMsg;
        }

        /// <summary>
        /// Returns a populated LockChatCorporateUser object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatCorporateUser LockChatCorporateUserFromReviewer(LockChatReviewer lockChatReviewer)
        {
            LockChatCorporateUser lockChatCorporateUser = null;
            try
            {
                // A null reviewer, or a Jid whose LockChatJid conversion throws, is logged and
                // yields null; the reviewer's status and type are not carried over.
                lockChatCorporateUser = new LockChatCorporateUser
                {
                    Email = lockChatReviewer.Email,
                    Jid = (LockChatJid)lockChatReviewer.Jid,
                    PublicKey = lockChatReviewer.PublicKey
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatCorporateUser;
        }

        /// <summary>
        /// Returns a populated LockChatGroupJoinRequest object if an object mathcing the db reader is found.
        /// Returns a null if exception is encountered or if object is not found
        /// </summary>
        public static LockChatGroupJoinRequest LockChatGroupJoinRequestFromDbReader(MySqlDataReader reader)
        {
            LockChatGroupJoinRequest lockChatGroupJoinRequest = null;
            try
            {
                // Only the requester email and the creation time are taken from the row.
                string requestorEmail = LockChatFunctions.fnGetValueFromReader<string>(reader, "email");
                DateTime.TryParse(LockChatFunctions.fnGetValueFromReader<string>(reader, "created"), out DateTime joinRequestedOn);

                lockChatGroupJoinRequest = new LockChatGroupJoinRequest
                {
                    RequestorEmail = requestorEmail,
                    RequestedOn = joinRequestedOn
                };
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return lockChatGroupJoinRequest;
        }

        //
        //------------------ Private Methods -------------------
        //
        private static string fnAddNamespace(string strStanza, string strName, string strNamespace)
        {
            // Starts as the input, so any parse or serialization failure returns the stanza
            // unchanged.
            string strUpdatedStanza = strStanza;
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strStanza);
                XmlElement xmlElement = xmlDoc.DocumentElement;
                // Only the root element is touched, and only when its name equals strName exactly
                // and its xmlns attribute is missing or blank; GetAttribute returns an empty
                // string when the attribute is absent.
                if (xmlElement.Name == strName && string.IsNullOrWhiteSpace(xmlElement.GetAttribute("xmlns")))
                {
                    xmlElement.SetAttribute("xmlns", strNamespace);
                }
                // The result is always the re-serialized document, even when no attribute was
                // added, so insignificant whitespace dropped by LoadXml is absent from the output.
                strUpdatedStanza = xmlDoc.OuterXml;
            }
            catch (Exception exc)
            {
                KHelper.fnCaptureExceptionToLogs("Quatefen LockChat", "Application", MethodInfo.GetCurrentMethod().ToString(), exc);
            }
            return strUpdatedStanza;
        }

        /// <summary>
        /// Every member is static, so an instance carries no state and none is needed to use the
        /// builders.
        /// </summary>
        public LockChatObjectBuilder()
        {
        }
    }
}
