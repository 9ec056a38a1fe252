/*
 * Records account lifecycle events as rows of an event_tracking table in MySQL, and copies the
 * gathered details into a leads table and its list memberships. A caller builds an event in one of
 * two ways: from a name, date, email and IP, or by loading an existing row by id. It inserts the
 * event to get the generated id, then calls fnGetAllDetailsForEntryAndUpdateToDatabase, which uses
 * the event name to pick lookups against keysdata, user_master and related tables. Each lookup
 * sets fields on the instance and at once rewrites the whole row through
 * fnUpdateEventTrackingRecordToDB. The instance fields are therefore the shared state, and updates
 * only reach a row once event_tracking_id holds a real id. fnUpdateMautic then pushes the same
 * fields into leads and moves the lead between lists chosen by alias.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MySql.Data.MySqlClient;

namespace KHelperFunctions {
    /// <summary>
    /// Mutable record that mirrors one event_tracking row. Property names match the column and
    /// parameter names used in every SQL statement below, so renaming a property means changing the
    /// matching SQL text and parameter as well.
    /// </summary>
    public class EventTracking {
        /// <summary>
        /// Event names stored in event_name. The dispatcher and fnUpdateMautic compare against
        /// these exact strings with ordinal ==, so a loaded row whose name differs in case or
        /// spacing selects no branch.
        /// </summary>
        public const string ACCEPTED_IDENTITY = "ACCEPTED IDENTITY";
        public const string NEW_IDENTITY = "NEW IDENTITY";
        public const string ACCOUNT_CONVERTED = "ACCOUNT CONVERTED";
        public const string STATUS_CHANGED = "STATUS CHANGED";
        public const string DETAILS_UPDATED = "DETAILS UPDATED";
        public const string INVITE_COUNT_UPDATED = "INVITE COUNT UPDATED";
        public const string DEVICE_ACCESS = "DEVICE ACCESS";
        /// <summary>
        /// This name has no branch in fnGetAllDetailsForEntryAndUpdateToDatabase, so an event
        /// carrying it falls into that method's invalid-name path.
        /// </summary>
        public const string TRIAL_LICENSE_ASSIGNED = "TRIAL LICENSE ASSIGNED";
        #region Properties
        /// <summary>
        /// Primary key of the row. It is zero until fnInsertEventTrackingRecordToDB reads
        /// LAST_INSERT_ID or the loading constructor fills it. Every UPDATE uses it in its WHERE
        /// clause, so an update made while it is zero matches no row.
        /// </summary>
        public long event_tracking_id { get; set; }
        public string event_name { get; set; }
        public DateTime event_date { get; set; }
        public string email { get; set; }
        /// <summary>
        /// Copied from keysdata.key_type by fnGetAccountType and fnGetKeyBackupType. Zero selects
        /// the corporate label in fnGetKeyBackupType and the corporate lead lists in
        /// fnUpdateMautic; any other value selects the individual ones.
        /// </summary>
        public int account_type { get; set; }
        public string domain { get; set; }
        /// <summary>
        /// No constructor sets this, so it stays at DateTime.MinValue unless fnGetInvitedByDetails
        /// or a loaded row fills it. The UPDATE and the lead statements write it, but the INSERT
        /// does not.
        /// </summary>
        public DateTime invited_date { get; set; }
        public string invited_by_name { get; set; }
        public string invited_by_email { get; set; }
        public string status { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
        public string invite_url { get; set; }
        /// <summary>
        /// Holds one of four labels chosen by fnGetKeyBackupType from key files on disk and from
        /// account_type.
        /// </summary>
        public string keybackup { get; set; }
        /// <summary>
        /// Filled from keysdata by fnGetInviteCount. Like invited_date, it is missing from the
        /// INSERT column list and only reaches the row through the UPDATE.
        /// </summary>
        public int invites_sent { get; set; }
        /// <summary>
        /// The per-platform strings ios through gwa pass unchanged through insert, update and load.
        /// Only the constructors and fnReadEventTrackingRecordFromDB assign them.
        /// </summary>
        public string ios { get; set; }
        public string android { get; set; }
        public string windowsmobile { get; set; }
        public string outlook { get; set; }
        public string mac { get; set; }
        public string gwa { get; set; }
        /// <summary>
        /// Links the event to keysdata. fnGetKeysID sets it from the email, and fnGetNameAndPhone
        /// and fnGetInviteURL query by it, so it must be resolved before those two run.
        /// </summary>
        public long keys_id { get; set; }
        /// <summary>
        /// Passes through insert, update and load. Only the constructors and
        /// fnReadEventTrackingRecordFromDB assign it.
        /// </summary>
        public string geodetails { get; set; }
        /// <summary>
        /// Starts as the ip argument of the event constructor. fnGetNameAndPhone replaces it with
        /// user_master.ip when that column is not NULL, and fnUpdateMautic sends it to leads as the
        /// IP address column.
        /// </summary>
        public string ip_for_geo_details { get; set; }
        #endregion

        /// <summary>
        /// Gives every string field an empty value and the numeric fields zero, so the
        /// parameterised INSERT and UPDATE never bind a null string. The two DateTime fields are
        /// left at DateTime.MinValue.
        /// </summary>
        public EventTracking() {
            this.event_tracking_id = 0;
            this.event_name = "";
            this.email = "";
            this.account_type = 0;
            this.domain = "";

            this.invited_by_name = "";
            this.invited_by_email = "";

            this.status = "";
            this.name = "";
            this.phone = "";
            this.invite_url = "";
            this.keybackup = "";
            this.invites_sent = 0;

            this.ios = "";
            this.android = "";
            this.windowsmobile = "";
            this.outlook = "";
            this.mac = "";
            this.gwa = "";

            this.keys_id = 0;
            this.geodetails = "";
            this.ip_for_geo_details = "";
        }

        /// <summary>
        /// Loads an existing row by id through fnReadEventTrackingRecordFromDB. Fields are not
        /// initialised first, so when no row matches, strings stay null and numbers zero. A
        /// database error propagates out of the constructor because the reader method rethrows.
        /// </summary>
        public EventTracking(long event_tracking_id1, MySqlConnection connection) {
            this.fnReadEventTrackingRecordFromDB(event_tracking_id1, connection);
        }

        /// <summary>
        /// Builds a new event ready for fnInsertEventTrackingRecordToDB. The arguments supply the
        /// event name, date and email, the IP goes to ip_for_geo_details, and every other field
        /// gets the same empty defaults as the parameterless constructor.
        /// </summary>
        public EventTracking(string event_name, DateTime event_date, string email, string ip) {
            this.event_tracking_id = 0;

            this.event_date = event_date;
            this.event_name = event_name;
            this.email = email;
            this.account_type = 0;
            this.domain = "";

            this.invited_by_name = "";
            this.invited_by_email = "";

            this.status = "";
            this.name = "";
            this.phone = "";
            this.invite_url = "";
            this.keybackup = "";
            this.invites_sent = 0;

            this.ios = "";
            this.android = "";
            this.windowsmobile = "";
            this.outlook = "";
            this.mac = "";
            this.gwa = "";

            this.keys_id = 0;
            this.geodetails = "";
            this.ip_for_geo_details = ip;
        }

        /// <summary>
        /// Inspects the passed instance, not this one. An event_tracking_id of zero or less is
        /// logged together with that instance's email. The reader is never assigned, so the finally
        /// block has nothing to close. Any exception, such as one from a null eventTracking, is
        /// logged rather than thrown.
        /// </summary>
        public bool fnProcessEventTrackingTableEntry(EventTracking eventTracking, MySqlConnection connection) {
            bool blnReply = false;
            MySqlDataReader dr = null;
            try {
                if (eventTracking.event_tracking_id <= 0) {
                    KHelper.fnCaptureInfoToLogs("Event tracking ID not present for the record with email: " + eventTracking.email, false, "");
                }
            } catch (Exception ex) {
                KHelper.fnCaptureExceptionToLogs("KSupportFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, ex.Message, "");
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
            return blnReply;
        }

        public static string fnExtractDomainFromEmail(string strEmail) {
            string strReply = "";
            try {
                string[] emailParts = strEmail.Split('@');
                if (emailParts.Length == 2) {
                    strReply = emailParts[1].Trim();
                }
            } catch (Exception) {
                throw;
            }
            return strReply.ToLower();
        }

        // <summary>
        // This will insert event to the event_tracking table. 
        // </summary>
        // <param name="connection">MySQL Connection object</param>
        public void fnInsertEventTrackingRecordToDB(MySqlConnection connection = null) {
            // The reader is declared outside the try so the finally block can close it if
            // ExecuteReader succeeded but Read or the conversion then failed.
            MySqlDataReader dr = null;
            // Records whether this call opened the connection itself. Only then does finally close
            // it, so a connection passed in by the caller stays open for the caller's later
            // commands.
            bool blnHandleConnection = false;
            try {
                if (connection == null) {
                    blnHandleConnection = true;
                    // With no connection passed, one is built from the connection string
                    // configured under the named key and opened here.
                    connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                    connection.Open();
                }
                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection,
                // so the id read back is the one this insert generated. invited_date and
                // invites_sent are not in the column list and take the table defaults.
                MySqlCommand cmd = new MySqlCommand("INSERT INTO `event_tracking` " +
                    "(`event_name`, `event_date`, `email`, `account_type`, `domain`, `invited_by_name`, `invited_by_email`, `status`, " +
                        "`name`, `phone`, `invite_url`, `keybackup`, `ios`, `android`, `windowsmobile`, `outlook`, `mac`, `gwa`, " +
                        "`keys_id`, `geodetails`, `ip_for_geo_details`) " +
                        "VALUES " +
                        "(@event_name, @event_date, @email, @account_type, @domain, @invited_by_name, @invited_by_email, @status, " +
                        "@name, @phone, @invite_url, @keybackup, @ios, @android, @windowsmobile, @outlook, @mac, @gwa, @keys_id, " +
                        "@geodetails, @ip_for_geo_details);SELECT LAST_INSERT_ID();", connection);

                // Parameters are bound by name, so their order does not have to match the column
                // list. account_type is added before email here without any effect.
                cmd.Parameters.Add("@event_name", MySqlDbType.String).Value = event_name;
                cmd.Parameters.Add("@event_date", MySqlDbType.DateTime).Value = event_date;
                cmd.Parameters.Add("@account_type", MySqlDbType.Int32).Value = account_type;
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                cmd.Parameters.Add("@domain", MySqlDbType.String).Value = domain;
                cmd.Parameters.Add("@invited_by_name", MySqlDbType.String).Value = invited_by_name;
                cmd.Parameters.Add("@invited_by_email", MySqlDbType.String).Value = invited_by_email;
                cmd.Parameters.Add("@status", MySqlDbType.String).Value = status;
                cmd.Parameters.Add("@name", MySqlDbType.String).Value = name;
                cmd.Parameters.Add("@phone", MySqlDbType.String).Value = phone;
                cmd.Parameters.Add("@invite_url", MySqlDbType.String).Value = invite_url;
                cmd.Parameters.Add("@keybackup", MySqlDbType.String).Value = keybackup;
                cmd.Parameters.Add("@ios", MySqlDbType.String).Value = ios;
                cmd.Parameters.Add("@android", MySqlDbType.String).Value = android;
                cmd.Parameters.Add("@windowsmobile", MySqlDbType.String).Value = windowsmobile;
                cmd.Parameters.Add("@outlook", MySqlDbType.String).Value = outlook;
                cmd.Parameters.Add("@mac", MySqlDbType.String).Value = mac;
                cmd.Parameters.Add("@gwa", MySqlDbType.String).Value = gwa;
                cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                cmd.Parameters.Add("@geodetails", MySqlDbType.String).Value = geodetails;
                cmd.Parameters.Add("@ip_for_geo_details", MySqlDbType.String).Value = ip_for_geo_details;

                // The INSERT produces no result set, so the reader's first set is the
                // LAST_INSERT_ID() row. Its single column becomes event_tracking_id, which every
                // later update depends on.
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    this.event_tracking_id = Convert.ToInt64(dr[0].ToString());
                }
                // The reader is closed as soon as it is done, because a MySQL connection allows
                // only one open reader and a caller's connection will be reused. Setting it to
                // null keeps finally from closing it twice.
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            } catch (Exception ex) {
                KHelper.fnCaptureExceptionToLogs("KSupportFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, ex.Message, "");
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // Closes the connection only when this call opened it.
                if (blnHandleConnection && connection != null) {
                    connection.Close();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Looks up a display name and phone for an email by joining keysdata to user_master
        /// through r_retail_users_keys. The name defaults to the email and falls back to it again
        /// when the joined name is empty, so callers always get a non-empty name for a non-empty
        /// email. The phone stays empty when no row matches. Only the first joined row is read, and
        /// database errors are rethrown to the caller.
        /// </summary>
        public static void fnGetUserMasterDetailsFromEmail(string strEmail, MySqlConnection connection, out string strName, out string strPhone1) {
            strName = strEmail;
            strPhone1 = "";
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("SELECT user_master.name,user_master.phone1 FROM r_retail_users_keys, user_master, keysdata " +
                    "WHERE r_retail_users_keys.keys_id=keysdata.keys_id AND r_retail_users_keys.user_master_id=user_master.user_master_id " +
                    "AND keysdata.email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = strEmail;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    strName = dr["name"].ToString();
                    strPhone1 = dr["phone1"].ToString();
                    if (String.IsNullOrEmpty(strName)) {
                        strName = strEmail;
                    }
                }
                // Closing inside the try releases the reader before control returns. The finally
                // block covers the path where Read or a column access threw.
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Runs the lookups the event name calls for and returns false for an unknown name or any
        /// exception. fnGetKeysID runs first for every event, so keys_id is set before
        /// fnGetNameAndPhone and fnGetInviteURL query by it. Each helper commits its own update, so
        /// an exception halfway through leaves the earlier fields already written. The exception is
        /// logged here, not rethrown.
        /// </summary>
        public bool fnGetAllDetailsForEntryAndUpdateToDatabase(MySqlConnection connection) {
            bool blnReply = true;
            try {
                fnGetKeysID(connection);
                // For a new identity the invite URL is resolved from temporary_hold. Name, phone
                // and key backup are not looked up on this path.
                if (event_name == EventTracking.NEW_IDENTITY) {
                    fnGetInvitedByDetails(connection);
                    fnGetAccountType(connection);
                    fnGetDomain(connection);
                    fnGetStatus(connection);
                    fnGetInviteURL(connection);
                    fnGetGeoIPDetails(connection);
                } else if (event_name == EventTracking.ACCEPTED_IDENTITY) {
                    fnGetInvitedByDetails(connection);
                    fnGetAccountType(connection);
                    fnGetDomain(connection);
                    fnGetStatus(connection);
                    fnGetGeoIPDetails(connection);
                    fnGetNameAndPhone(connection);
                    fnGetKeyBackupType(connection);
                } else if (event_name == EventTracking.ACCOUNT_CONVERTED) {
                    fnGetAccountType(connection);
                    fnGetStatus(connection);
                } else if (event_name == EventTracking.STATUS_CHANGED) {
                    fnGetGeoIPDetails(connection);
                } else if (event_name == EventTracking.DETAILS_UPDATED) {
                    fnGetGeoIPDetails(connection);
                    fnGetNameAndPhone(connection);
                } else if (event_name == EventTracking.INVITE_COUNT_UPDATED) {
                    fnGetInviteCount(connection);
                } else if (event_name == EventTracking.DEVICE_ACCESS) {
                    fnGetGeoIPDetails(connection);
                } else {
                    KHelper.fnCaptureInfoToLogs("Invalid event name for email:" + email, false, "");
                    blnReply = false;
                }
            } catch (Exception ex) {
                KHelper.fnCaptureExceptionToLogs("KSupportFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, ex.Message, "");
                blnReply = false;
            }
            return blnReply;
        }

        /// <summary>
        /// Copies keysdata.invites_sent for the email into the field and rewrites the row. With no
        /// matching row the field keeps its value, but the update still runs. A NULL column becomes
        /// an empty string, which Convert.ToInt32 rejects, and that FormatException is rethrown to
        /// the dispatcher.
        /// </summary>
        private void fnGetInviteCount(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("SELECT invites_sent FROM keysdata where email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    invites_sent = Convert.ToInt32(dr["invites_sent"].ToString());
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // The update runs only after the reader is closed, since it uses the same
                // connection.
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Resolves keys_id from keysdata by email and stores it in the row. The value is parsed as
        /// Int32 and then widened into the long field. When no row matches, the existing keys_id is
        /// kept and the row is still rewritten.
        /// </summary>
        private void fnGetKeysID(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("SELECT keys_id FROM keysdata WHERE email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    keys_id = Convert.ToInt32(dr["keys_id"].ToString());
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Reads the user_master row linked to keys_id through r_retail_users_keys and takes name,
        /// phone1 and, when it is not NULL, ip. A NULL name or phone becomes an empty string
        /// through ToString. If keys_id is zero or unmatched, no field changes, but the row is
        /// still rewritten.
        /// </summary>
        private void fnGetNameAndPhone(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("SELECT user_master.* FROM user_master,r_retail_users_keys " +
                    "WHERE r_retail_users_keys.user_master_id=user_master.user_master_id AND r_retail_users_keys.keys_id=@keys_id", connection);
                cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    name = dr["name"].ToString();
                    phone = dr["phone1"].ToString();
                    // This check keeps the address passed to the event constructor when
                    // user_master has no IP stored.
                    if(!DBNull.Value.Equals(dr["ip"]))
                        ip_for_geo_details = dr["ip"].ToString();
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Classifies how the user's key is backed up by looking for files named after
        /// keysdata.decryptionkey in the configured individual-keys folder. A missing keysdata row
        /// or a null folder setting throws, and the exception goes up to the dispatcher. The
        /// keysdata read also overwrites account_type with key_type, which decides the fallback
        /// label.
        /// </summary>
        private void fnGetKeyBackupType(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                string strDecryptionKey = "";
                MySqlCommand cmd = new MySqlCommand("SELECT keysdata.* FROM keysdata where email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    strDecryptionKey = dr["decryptionkey"].ToString();
                    account_type = Convert.ToInt32(dr["key_type"].ToString());
                } else {
                    // Without a keysdata row there is no key name to look for, so the method stops
                    // before touching the file system or the row.
                    throw new Exception("Cannot get the keyback details for email:" + email);
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // The folder setting is read twice, once for the null check and once to build the
                // path. Path.Combine joins the folder with the key name, and each file extension
                // is then appended to that path.
                if (ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder", "") != null) {
                    string decryptionKeyPath = Path.Combine(ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder", ""), strDecryptionKey);
                    DBKeyManager gdfsObj = new DBKeyManager();
                    // The files are checked in a fixed order. A file with the .user extension
                    // picks the first label; only if it is absent does the second extension give
                    // the user-managed label. So when both files exist, the .user file decides.
                    if (gdfsObj.FileExists(decryptionKeyPath + ".user")) {
                        keybackup = "Quatefen Managed";
                    } else if (gdfsObj.FileExists(decryptionKeyPath + ".quatefen")) {
                        keybackup = "User Managed";
                    } else {
                        // With neither file present, the label depends on account_type: zero gives
                        // the corporate-admin label and any other value the unmanaged one. For
                        // example, key_type 3 with no files gives Unmanaged.
                        if (account_type == 0) {
                            keybackup = "Corporate Admin Managed";
                        } else {
                            keybackup = "Unmanaged";
                        }
                    }
                    fnUpdateEventTrackingRecordToDB(connection);
                } else {
                    throw new Exception("Cannot get the individual keys folder for email:" + email);
                }
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Builds the invitation link by appending the temporary_reference stored in temporary_hold
        /// for keys_id to a fixed acceptance base address. With no row or an empty reference,
        /// invite_url is cleared to an empty string. Only the first row is read if several share
        /// the keys_id.
        /// </summary>
        private void fnGetInviteURL(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                string strTemporaryReference = "";
                MySqlCommand cmd = new MySqlCommand("SELECT temporary_reference from temporary_hold WHERE keys_id=@keys_id", connection);
                cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    strTemporaryReference = dr["temporary_reference"].ToString();
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                if (!String.IsNullOrEmpty(strTemporaryReference)) {
                    invite_url = "https://manager.example/IdentityAcceptance/Accept/" + strTemporaryReference;
                } else {
                    invite_url = "";
                }
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Copies keysdata.status for the email and rewrites the row. When no row matches, the
        /// previous status is kept; a NULL column becomes an empty string.
        /// </summary>
        private void fnGetStatus(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("SELECT status FROM keysdata WHERE email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    status = dr["status"].ToString();
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Derives the domain from the email with fnExtractDomainFromEmail, without any database
        /// read, then rewrites the row. An email without exactly one @ stores an empty domain.
        /// </summary>
        private void fnGetDomain(MySqlConnection connection) {
            try {
                domain = fnExtractDomainFromEmail(email);
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Copies keysdata.key_type into account_type and rewrites the row. A NULL key_type becomes
        /// an empty string, which Convert.ToInt32 rejects, and the exception is rethrown.
        /// </summary>
        private void fnGetAccountType(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("SELECT key_type FROM keysdata WHERE email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    account_type = Convert.ToInt32(dr["key_type"].ToString());
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Finds who invited this user in three queries on the same connection. keysdata gives
        /// invited_by_keys_id and created (stored as invited_date). That keys_id gives the
        /// inviter's email, and r_retail_users_keys joined to user_master gives the inviter's name.
        /// Each reader is closed before the next command because the connection allows one open
        /// reader at a time.
        /// </summary>
        private void fnGetInvitedByDetails(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                // Stays -1 when the user's keysdata row is missing. The next two queries then look
                // up keys_id -1, and the inviter fields keep whatever they held.
                Int64 intInvitedByKeysID = -1;
                MySqlCommand cmd = new MySqlCommand("SELECT invited_by_keys_id,created FROM keysdata WHERE email=@email", connection);
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    // A NULL invited_by_keys_id or created becomes an empty string.
                    // Convert.ToInt64 or Convert.ToDateTime then rejects it, and the exception
                    // reaches the dispatcher.
                    intInvitedByKeysID = Convert.ToInt64(dr["invited_by_keys_id"].ToString());
                    invited_date = Convert.ToDateTime(dr["created"].ToString());
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // Looks up the inviter's email by the inviter's keys_id.
                MySqlCommand cmd2 = new MySqlCommand("SELECT email from keysdata where keys_id=@keys_id", connection);
                cmd2.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = intInvitedByKeysID;
                dr = cmd2.ExecuteReader();
                if (dr.Read()) {
                    invited_by_email = dr["email"].ToString();
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // Gets the inviter's name through the same join used for the user's own name,
                // keyed by the inviter's keys_id.
                MySqlCommand cmd3 = new MySqlCommand("SELECT user_master.name from user_master, r_retail_users_keys" +
                    " WHERE r_retail_users_keys.user_master_id=user_master.user_master_id AND r_retail_users_keys.keys_id=@keys_id", connection);
                cmd3.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = intInvitedByKeysID;
                dr = cmd3.ExecuteReader();
                if (dr.Read()) {
                    invited_by_name = dr["name"].ToString();
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // Without a stored name, the inviter's email is used, so leads get a readable
                // value in the invited-by column. If both are empty, the name stays empty.
                if (String.IsNullOrEmpty(invited_by_name)) {
                    invited_by_name = invited_by_email;
                }
                fnUpdateEventTrackingRecordToDB(connection);
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        private void fnGetGeoIPDetails(MySqlConnection connection) {
            try {
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Fills this instance from the event_tracking row with the given id. When no row exists it
        /// logs and returns false. Each column is copied only when it is not NULL, so a NULL leaves
        /// the field as it was before the call. Any exception, including a missing column name, is
        /// rethrown to the caller.
        /// </summary>
        private bool fnReadEventTrackingRecordFromDB(long event_tracking_id, MySqlConnection connection) {
            bool blnReply = true;
            MySqlDataReader dr = null;
            try {
                // SELECT * is read by column name, so the table must have every column named
                // below, or the indexer throws.
                MySqlCommand cmd = new MySqlCommand("SELECT * FROM event_tracking WHERE event_tracking_id=@event_tracking_id", connection);
                cmd.Parameters.Add("@event_tracking_id", MySqlDbType.Int64).Value = event_tracking_id;
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    // Numeric and date columns are converted through their string form with
                    // Convert, so any value whose text does not parse stops the load with an
                    // exception.
                    if (!DBNull.Value.Equals(dr["event_tracking_id"])) {
                        this.event_tracking_id = Convert.ToInt64(dr["event_tracking_id"].ToString());
                    }
                    if (!DBNull.Value.Equals(dr["event_name"])) {
                        this.event_name = dr["event_name"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["event_date"])) {
                        this.event_date = Convert.ToDateTime(dr["event_date"].ToString());
                    }
                    if (!DBNull.Value.Equals(dr["email"])) {
                        this.email = dr["email"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["account_type"])) {
                        this.account_type = Convert.ToInt32(dr["account_type"].ToString());
                    }
                    if (!DBNull.Value.Equals(dr["domain"])) {
                        this.domain = dr["domain"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["invited_date"])) {
                        this.invited_date = Convert.ToDateTime(dr["invited_date"].ToString());
                    }
                    if (!DBNull.Value.Equals(dr["invited_by_name"])) {
                        this.invited_by_name = dr["invited_by_name"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["invited_by_email"])) {
                        this.invited_by_email = dr["invited_by_email"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["status"])) {
                        this.status = dr["status"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["name"])) {
                        this.name = dr["name"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["phone"])) {
                        this.phone = dr["phone"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["invite_url"])) {
                        this.invite_url = dr["invite_url"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["keybackup"])) {
                        this.keybackup = dr["keybackup"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["invites_sent"])) {
                        this.invites_sent = Convert.ToInt32(dr["invites_sent"].ToString());
                    }
                    if (!DBNull.Value.Equals(dr["ios"])) {
                        this.ios = dr["ios"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["android"])) {
                        this.android = dr["android"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["windowsmobile"])) {
                        this.windowsmobile = dr["windowsmobile"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["outlook"])) {
                        this.outlook = dr["outlook"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["mac"])) {
                        this.mac = dr["mac"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["gwa"])) {
                        this.gwa = dr["gwa"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["keys_id"])) {
                        this.keys_id = Convert.ToInt64(dr["keys_id"].ToString());
                    }
                    if (!DBNull.Value.Equals(dr["geodetails"])) {
                        this.geodetails = dr["geodetails"].ToString();
                    }
                    if (!DBNull.Value.Equals(dr["ip_for_geo_details"])) {
                        this.ip_for_geo_details = dr["ip_for_geo_details"].ToString();
                    }
                } else {
                    // When no row matches, the method returns false and the instance keeps
                    // whatever values it had.
                    KHelper.fnCaptureInfoToLogs("Test failed: Cannot read event for id:" + event_tracking_id.ToString(), false, "");
                    blnReply = false;
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            } catch (Exception) {
                throw;
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
            return blnReply;
        }

        /// <summary>
        /// Writes every field of this instance over the row whose id is event_tracking_id. It
        /// stores the whole current state, not just the field a helper changed. With an id of zero
        /// no row matches and nothing is written. Errors are logged and swallowed, so the fnGet
        /// helpers that call it never see a failed update.
        /// </summary>
        public void fnUpdateEventTrackingRecordToDB(MySqlConnection connection) {
            MySqlDataReader dr = null;
            try {
                MySqlCommand cmd = new MySqlCommand("UPDATE event_tracking SET " +
                    "event_name = @event_name" +
                    ",event_date = @event_date" +
                    ",email = @email" +
                    ",account_type = @account_type" +
                    ",domain = @domain" +
                    ",invited_date = @invited_date" +
                    ",invited_by_name = @invited_by_name" +
                    ",invited_by_email = @invited_by_email" +
                    ",status = @status" +
                    ",name = @name" +
                    ",phone = @phone" +
                    ",invite_url = @invite_url" +
                    ",keybackup = @keybackup" +
                    ",invites_sent = @invites_sent" +
                    ",ios = @ios" +
                    ",android = @android" +
                    ",windowsmobile = @windowsmobile" +
                    ",outlook = @outlook" +
                    ",mac = @mac" +
                    ",gwa = @gwa" +
                    ",keys_id = @keys_id" +
                    ",geodetails = @geodetails" +
                    ",ip_for_geo_details = @ip_for_geo_details" +
                    " WHERE event_tracking_id=@event_tracking_id", connection);
                cmd.Parameters.Add("@event_tracking_id", MySqlDbType.Int64).Value = event_tracking_id;
                cmd.Parameters.Add("@event_name", MySqlDbType.String).Value = event_name;
                cmd.Parameters.Add("@event_date", MySqlDbType.DateTime).Value = event_date;
                cmd.Parameters.Add("@email", MySqlDbType.String).Value = email;
                cmd.Parameters.Add("@account_type", MySqlDbType.Int32).Value = account_type;
                cmd.Parameters.Add("@domain", MySqlDbType.String).Value = domain;
                // invited_date is bound whether or not fnGetInvitedByDetails ran, so a fresh event
                // writes the field's default DateTime value.
                cmd.Parameters.Add("@invited_date", MySqlDbType.DateTime).Value = invited_date;
                cmd.Parameters.Add("@invited_by_name", MySqlDbType.String).Value = invited_by_name;
                cmd.Parameters.Add("@invited_by_email", MySqlDbType.String).Value = invited_by_email;
                cmd.Parameters.Add("@status", MySqlDbType.String).Value = status;
                cmd.Parameters.Add("@name", MySqlDbType.String).Value = name;
                cmd.Parameters.Add("@phone", MySqlDbType.String).Value = phone;
                cmd.Parameters.Add("@invite_url", MySqlDbType.String).Value = invite_url;
                cmd.Parameters.Add("@keybackup", MySqlDbType.String).Value = keybackup;
                cmd.Parameters.Add("@invites_sent", MySqlDbType.Int32).Value = invites_sent;
                cmd.Parameters.Add("@ios", MySqlDbType.String).Value = ios;
                cmd.Parameters.Add("@android", MySqlDbType.String).Value = android;
                cmd.Parameters.Add("@windowsmobile", MySqlDbType.String).Value = windowsmobile;
                cmd.Parameters.Add("@outlook", MySqlDbType.String).Value = outlook;
                cmd.Parameters.Add("@mac", MySqlDbType.String).Value = mac;
                cmd.Parameters.Add("@gwa", MySqlDbType.String).Value = gwa;
                cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                cmd.Parameters.Add("@geodetails", MySqlDbType.String).Value = geodetails;
                cmd.Parameters.Add("@ip_for_geo_details", MySqlDbType.String).Value = ip_for_geo_details;
                // Runs the statement without a reader, since nothing is read back.
                cmd.ExecuteNonQuery();
            } catch (Exception ex) {
                KHelper.fnCaptureExceptionToLogs("KSupportFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, ex.Message, "");
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Copies this event into the leads table. It loads every lead list alias, finds or creates
        /// the lead for the email, writes its fields, and for NEW_IDENTITY or ACCEPTED_IDENTITY
        /// places the lead in a list chosen by alias. It returns true only when no unhandled
        /// exception occurred. On failure it logs the exception and the last SQL text built.
        /// </summary>
        public bool fnUpdateMautic(MySqlConnection connection) {
             bool blnReply = false;
            // One reader and one command variable are reused for every statement. Each reader is
            // closed before the next command runs on the shared connection.
            MySqlDataReader dr = null;
            MySqlCommand cmd = null;
            string strSQL = "";
            try {
                
                // Alias and id pairs are loaded once so that fnGetListID can resolve list names
                // such as new-user without further queries.
                List<LeadListDetails> LeadListDetailsArray = new List<LeadListDetails>();
                 strSQL = "SELECT * FROM lead_lists";
                 cmd = new MySqlCommand(strSQL, connection);
                 dr = cmd.ExecuteReader();
                 while (dr.Read()) {
                     int id = Convert.ToInt32(dr["id"].ToString());
                     string alias = dr["alias"].ToString();
                     LeadListDetails leadlistDetails = new LeadListDetails {
                         id = id,
                         alias = alias
                     };
                     LeadListDetailsArray.Add(leadlistDetails);
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                // -1 means no lead was found. If the email matches several leads, only the first
                // row's id is used.
                int intLeadID=-1;
                KHelper.fnCaptureInfoToLogs("Checking if the email " + email + " is present", false, "");

                strSQL = "SELECT * from leads WHERE email=@email";
                cmd = new MySqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@email", email);
                dr = cmd.ExecuteReader();
                if (dr.Read()) {
                    intLeadID = Convert.ToInt32(dr["id"].ToString());
                }
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
                if (intLeadID==-1) {
                    KHelper.fnCaptureInfoToLogs("Email: "+email+" is not present",false,"");
                    string strFName="";
                    string strLName="";
                    // Splits the name at the first space: "Ana Maria Lopez" gives first name "Ana"
                    // and last name "Maria Lopez". The word count ignores empty entries, but
                    // IndexOf works on the raw string. So " Ana" counts as one word and is kept
                    // whole, while "Ana  Lopez" gives the last name " Lopez" with a leading space.
                    if (!String.IsNullOrEmpty(name)) {
                        if (name.Split(new Char[] {' '}, StringSplitOptions.RemoveEmptyEntries).Length > 1) {
                            strFName = name.Substring(0, name.IndexOf(' '));
                            strLName = name.Substring(name.IndexOf(' ') + 1);
                        } else {
                            strFName = name;
                        }
                    }

                    // INSERT IGNORE turns a duplicate-key error into a skipped row instead of an
                    // exception. The LAST_INSERT_ID() in the same batch supplies the new lead's id
                    // for the list steps below.
                    strSQL = "INSERT IGNORE INTO leads (is_published,date_identified, points,date_added,date_modified,firstname, lastname,email,phone,quatefen_invited_date,quatefen_invited_by,quatefen_acceptance_date,quatefen_domain,quatefen_ip_address,quatefen_invites_sent,quatefen_invite_url)";
                    strSQL += " VALUES (@is_published,@date_identified,@points,@date_added,@date_modified,@firstname,@lastname,@email,@phone,@quatefen_invited_date,@quatefen_invited_by,@quatefen_acceptance_date,@quatefen_domain,@quatefen_ip_address,@quatefen_invites_sent,@quatefen_invite_url);";
                    strSQL += "SELECT LAST_INSERT_ID()";

                    cmd = new MySqlCommand(strSQL, connection);
                    cmd.Parameters.AddWithValue("@is_published", 1);
                    cmd.Parameters.AddWithValue("@points", 0);
     
                    // date_identified and date_modified use the current UTC time, while date_added
                    // takes the event's own date.
                    cmd.Parameters.AddWithValue("@date_identified", DateTime.UtcNow);
                    cmd.Parameters.AddWithValue("@date_added", event_date);
                    cmd.Parameters.AddWithValue("@date_modified", DateTime.UtcNow);
                    cmd.Parameters.AddWithValue("@firstname", strFName);
                    cmd.Parameters.AddWithValue("@lastname", strLName);
                    cmd.Parameters.AddWithValue("@email", email);
                    cmd.Parameters.AddWithValue("@phone", phone);
                    cmd.Parameters.AddWithValue("@quatefen_invited_date", invited_date);
                    cmd.Parameters.AddWithValue("@quatefen_invited_by", invited_by_name);
                    cmd.Parameters.AddWithValue("@quatefen_ip_address", ip_for_geo_details);
                    cmd.Parameters.AddWithValue("@quatefen_invites_sent", invites_sent);
                    cmd.Parameters.AddWithValue("@quatefen_invite_url", invite_url);
                    // The acceptance date is null for a new identity and the event date for an
                    // accepted one.
                    if (event_name == EventTracking.NEW_IDENTITY) {
                        cmd.Parameters.AddWithValue("@quatefen_acceptance_date", null);
                    } else if (event_name == EventTracking.ACCEPTED_IDENTITY) {
                        cmd.Parameters.AddWithValue("@quatefen_acceptance_date", event_date);
                    }
                    cmd.Parameters.AddWithValue("@quatefen_domain", domain);
                    // As with the event insert, the reader's first result set is the
                    // LAST_INSERT_ID() row, so intLeadID becomes the new lead's id.
                    dr = cmd.ExecuteReader();
                    if (dr.Read()) {
                        intLeadID = Convert.ToInt32(dr[0].ToString());
                    }
                    if (dr != null) {
                        dr.Close();
                        dr = null;
                    }
                } else {
                    KHelper.fnCaptureInfoToLogs("Email: " + email + " is already present", false, "");
                    // An existing lead gets the same first-space name split as a new one, so both
                    // paths store names alike.
                    string fname = "", lname = "";
                    if (!String.IsNullOrEmpty(name)) {
                        if (name.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 1) {
                            fname = name.Substring(0, name.IndexOf(' '));
                            lname = name.Substring(name.IndexOf(' ') + 1);
                        } else {
                            fname = name;
                        }
                    }
                    // The fragments are joined without spaces, producing text such as
                    // `leads`SET`date_modified`. The backtick quoting keeps these tokens apart.
                    strSQL = "UPDATE `leads`";
                    strSQL += "SET";
                    strSQL += "`date_modified` = @date_modified,";
                    strSQL += "`firstname` = @fname,";
                    strSQL += "`lastname` = @lname,";
                    strSQL += "`phone` = @phone,";
                    strSQL += "`quatefen_invited_date` = @quatefen_invited_date,";
                    strSQL += "`quatefen_invited_by` = @quatefen_invited_by,";
                    strSQL += "`quatefen_acceptance_date` = @quatefen_acceptance_date,";
                    strSQL += "`quatefen_domain` = @quatefen_domain,";
                    strSQL += "`quatefen_ip_address` = @quatefen_ip_address,";
                    strSQL += "`quatefen_invites_sent` = @quatefen_invites_sent,";
                    strSQL += "`quatefen_invite_url` = @quatefen_invite_url";
                    // The update targets the lead by the id found earlier, so only that first
                    // matching lead changes. Its date_added, date_identified and points are left
                    // as they were.
                    strSQL += " WHERE `id` = @leadid;";

                    cmd = new MySqlCommand(strSQL, connection);

                    cmd.Parameters.AddWithValue("@date_modified", DateTime.UtcNow);
                    cmd.Parameters.AddWithValue("@fname", fname);
                    cmd.Parameters.AddWithValue("@lname", lname);
                    cmd.Parameters.AddWithValue("@phone", phone);
                    cmd.Parameters.AddWithValue("@quatefen_invited_date", invited_date);
                    cmd.Parameters.AddWithValue("@quatefen_invited_by", invited_by_name);
                    cmd.Parameters.AddWithValue("@quatefen_ip_address", ip_for_geo_details);
                    cmd.Parameters.AddWithValue("@quatefen_invites_sent", invites_sent);
                    cmd.Parameters.AddWithValue("@quatefen_invite_url", invite_url);
                    if (event_name == EventTracking.NEW_IDENTITY) {
                        cmd.Parameters.AddWithValue("@quatefen_acceptance_date", null);
                    } else if (event_name == EventTracking.ACCEPTED_IDENTITY) {
                        cmd.Parameters.AddWithValue("@quatefen_acceptance_date", event_date);
                    }
                    cmd.Parameters.AddWithValue("@quatefen_domain", domain);
                    cmd.Parameters.AddWithValue("@leadid", intLeadID);
                    cmd.ExecuteNonQuery();
                }

                // For an accepted identity, only the first lead_lists_leads row for the lead is
                // inspected. If it is the new-user list, that membership is moved to the live
                // corporate list (account_type 0) or the live individual list. With no membership,
                // one is inserted. Otherwise every membership row of the lead is rewritten to the
                // live list.
                if (event_name == EventTracking.ACCEPTED_IDENTITY) {
                    bool blnNewUserList = false;
                    bool blnAnyList = false;
                    // fnGetListID returns -1 when no alias matches, so a missing new-user list
                    // never equals a real list id below.
                    int intNewUserListID = fnGetListID(LeadListDetailsArray, "new-user");
                    strSQL = "SELECT * FROM lead_lists_leads WHERE lead_id=@lead_id";
                    cmd = new MySqlCommand(strSQL, connection);
                    cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                    dr = cmd.ExecuteReader();
                    if (dr.Read()) {
                        blnAnyList = true;
                        if (Convert.ToInt32(dr["leadlist_id"].ToString()) == intNewUserListID) {
                            blnNewUserList = true;
                        }
                   }
                   if (dr != null) {
                       dr.Close();
                       dr = null;
                   }
                   // This WHERE clause names the old list as well as the lead, so the lead's other
                   // memberships are untouched.
                   if (blnNewUserList) {
                       strSQL = "UPDATE lead_lists_leads SET leadlist_id=@leadlist_id, date_added=@date_added, manually_removed=0, manually_added=1 WHERE leadlist_id=@oldleadlist_id AND lead_id=@lead_id";
                       cmd = new MySqlCommand(strSQL, connection);
                       cmd.Parameters.AddWithValue("@oldleadlist_id", intNewUserListID);
                       if (account_type == 0) {
                            cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "live-user-corporate"));
                       } else {
                            cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "live-user-individual"));
                       }
                       cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                       cmd.Parameters.AddWithValue("@date_added", DateTime.UtcNow);
                       cmd.ExecuteNonQuery();
                   } else if (!blnAnyList) {
                       // Inserts the first membership, marked as manually added and not removed.
                       // INSERT IGNORE skips it without error if the key already exists.
                       strSQL = "INSERT IGNORE INTO lead_lists_leads (leadlist_id, manually_removed, manually_added, lead_id, date_added) VALUES(@leadlist_id, @manually_removed, @manually_added, @lead_id, @date_added)";
                       cmd = new MySqlCommand(strSQL, connection);
                       if (account_type == 0) {
                                cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "live-user-corporate"));
                       } else
                         cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "live-user-individual"));
                            cmd.Parameters.AddWithValue("@manually_removed", 0);
                            cmd.Parameters.AddWithValue("@manually_added", 1);
                            cmd.Parameters.AddWithValue("@date_added", DateTime.UtcNow);
                            cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                            cmd.ExecuteNonQuery();
                    } else {
                        // This update has no list filter, so it points every membership of the
                        // lead at one list. Any error from it is swallowed, and the method can
                        // still return true.
                        try {
                            strSQL = "UPDATE lead_lists_leads set leadlist_id=@leadlist_id, manually_removed=@manually_removed, manually_added=@manually_added,  date_added=@date_added WHERE lead_id=@lead_id";
                            cmd = new MySqlCommand(strSQL, connection);
                            if (account_type == 0) {
                                cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "live-user-corporate"));
                            } else {
                                cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "live-user-individual"));
                            }
                            cmd.Parameters.AddWithValue("@manually_removed", 0);
                            cmd.Parameters.AddWithValue("@manually_added", 1);
                            cmd.Parameters.AddWithValue("@date_added", DateTime.UtcNow);
                            cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                            cmd.ExecuteNonQuery();
                        } catch { }
                    }
                }
                // For a new identity, a lead already in new-user or new-user-potential is left
                // alone. Otherwise the target list is new-user-corporate for account_type 0,
                // new-user when fnIsPrivateEmail matches the email, and new-user-potential for the
                // rest. The membership is inserted when the lead has none and written over all
                // memberships when it has some.
                if (event_name == EventTracking.NEW_IDENTITY) {
                    bool blnNewUserList = false;
                    bool blnAnyList = false;
                    int intNewUserListID = fnGetListID(LeadListDetailsArray, "new-user");
                    int intNewUserPotentialListID = fnGetListID(LeadListDetailsArray, "new-user-potential");
                    strSQL = "SELECT * FROM lead_lists_leads WHERE lead_id=@lead_id";
                    cmd = new MySqlCommand(strSQL, connection);
                    cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                    dr = cmd.ExecuteReader();
                    if (dr.Read()) {
                        blnAnyList = true;
                        int intListID = Convert.ToInt32(dr["leadlist_id"].ToString());
                        // Only the first membership row is compared. A lead whose first row is
                        // another list counts as not yet in a new-user list, even if a later row
                        // is.
                        if ((intListID == intNewUserListID)||(intListID == intNewUserPotentialListID)) {
                            blnNewUserList = true;
                        }
                    }
                    if (dr != null) {
                        dr.Close();
                        dr = null;
                    }
                    if(!blnNewUserList) {
                        if (!blnAnyList) {
                            strSQL = "INSERT IGNORE INTO lead_lists_leads (leadlist_id, manually_removed, manually_added, lead_id, date_added) VALUES(@leadlist_id, @manually_removed, @manually_added, @lead_id, @date_added)";
                            cmd = new MySqlCommand(strSQL, connection);
                            // For example, account_type 2 with an address containing one of the
                            // listed fragments goes to new-user; the same account with no match
                            // goes to new-user-potential.
                            if (account_type == 0) {
                                    cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "new-user-corporate"));
                            } else if (fnIsPrivateEmail(email)) {
                                cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "new-user"));
                            } else {
                                cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "new-user-potential"));
                            }
                            cmd.Parameters.AddWithValue("@manually_removed", 0);
                            cmd.Parameters.AddWithValue("@manually_added", 1);
                            cmd.Parameters.AddWithValue("@date_added", DateTime.UtcNow);
                            cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                            cmd.ExecuteNonQuery();
                        } else {
                            // As in the accepted path, errors from this unfiltered update are
                            // swallowed.
                            try {
                                strSQL = "UPDATE lead_lists_leads set leadlist_id=@leadlist_id, manually_removed=@manually_removed, manually_added=@manually_added,  date_added=@date_added WHERE lead_id=@lead_id";
                                cmd = new MySqlCommand(strSQL, connection);
                                if (account_type == 0) {
                                    cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "new-user-corporate"));
                                } else if (fnIsPrivateEmail(email)) {
                                    cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "new-user"));
                                } else {
                                    cmd.Parameters.AddWithValue("@leadlist_id", fnGetListID(LeadListDetailsArray, "new-user-potential"));
                                }
                                cmd.Parameters.AddWithValue("@manually_removed", 0);
                                cmd.Parameters.AddWithValue("@manually_added", 1);
                                cmd.Parameters.AddWithValue("@date_added", DateTime.UtcNow);
                                cmd.Parameters.AddWithValue("@lead_id", intLeadID);
                                cmd.ExecuteNonQuery();
                            } catch { }
                        }
                    }
                }
                // Reached only when nothing threw outside the inner blocks that swallow errors.
                blnReply = true;
            } catch (Exception ex) {
                // strSQL still holds the text of the last statement built, so the log shows which
                // step failed.
                KHelper.fnCaptureExceptionToLogs("KSupportFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, ex.Message, "");
                KHelper.fnCaptureInfoToLogs("SQL: " + strSQL, false, "");
            } finally {
                if (dr != null) {
                    dr.Close();
                    dr = null;
                }
            }
            return blnReply;
        }

        /// <summary>
        /// Scans the loaded lists in order with a case-insensitive comparison and keeps going after
        /// a match. With duplicate aliases, the last one wins; -1 is returned when none matches.
        /// </summary>
        public int fnGetListID(List<LeadListDetails> list, string strAlias) {
            int intReply = -1;
            foreach (LeadListDetails leadList in list) {
                if (leadList.alias.Equals(strAlias, StringComparison.OrdinalIgnoreCase)) {
                    intReply = leadList.id;
                }
            }
            return intReply;
        }

        public bool fnIsPrivateEmail(string strEmail) {
            try {
                // The first fragment checked is revoked, so an address containing that word is
                // classified here like the other listed fragments.
                if (strEmail.Trim().ToLower().Contains("revoked")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("yahoo")) {
                    return true; 
                }
                if (strEmail.Trim().ToLower().Contains("hotmail")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("aol")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("gmail")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("midarex")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("telletec.co.za")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("mac.com")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("drarolix")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("ucl.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("blueyonder.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("google.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("qualador.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("eclat.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("norvera.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("btconnect.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("outlook.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("quararo.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("quararo.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("googlemail.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("virginmedia.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("nordalix.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("me.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("velnono.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("difc.")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("msn")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("comcast")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("sbcglobal")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("bellsouth")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("verizon")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("earthlink")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("cox")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("rediffmail")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("btinternet")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("charter")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("shaw")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("sky")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("bradford")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("methodist")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("nordeto")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("live")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("dalvifen")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("ntlworld")) {
                    return true;
                }
                if (strEmail.Trim().ToLower().Contains("cyraria")) {
                    return true;
                }
            } catch (Exception) { }
            // Reached when no fragment matched or when trimming a null address threw.
            return false;
        }
    }
}
