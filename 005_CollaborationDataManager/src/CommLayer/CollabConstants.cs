using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Linq;

using System.IO;
using System.IO.Compression;
using System.Web;
using System.Security.Cryptography;
using KHelperFunctions;
namespace CollabService
{
    public class CollabConstants
    {
        /// <summary>
        /// Gzips the whole input in one write and returns the compressed bytes; fnDecompress
        /// reverses it.
        /// </summary>
        public static byte[] fnCompress(byte[] raw)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen is true so that disposing the GZipStream writes the gzip footer
                // without closing the MemoryStream, which ToArray still reads below.
                using (GZipStream gzip = new GZipStream(memory,
                    CompressionMode.Compress, true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                // Must run after the inner using block ends, because the compressed data is only
                // complete once the GZipStream has been disposed.
                return memory.ToArray();
            }
        }
        public static byte[] fnDecompress(byte[] gzip)
        {
            // The input array is wrapped in a read-only MemoryStream and decompressed in 4096-byte
            // chunks until Read returns 0; a 10000-byte payload takes chunks of up to 4096 bytes,
            // then one final read of 0.
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip),
                CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        // Only the count actually read is copied, since the last chunk is usually
                        // shorter than the buffer.
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }





        /// <summary>
        /// Short string keys for the kinds of records this service handles.
        /// </summary>
        public const string GROUP = "group";
        public const string FILE = "file";
        public const string AUDIT = "audit";
        public const string SETTINGS = "settings";
        public const string PROFILE = "profile";

        /// <summary>
        /// Meta holds the Settings collection that fnGetRootFolderPathFor queries by DomainName.
        /// </summary>
        public const string META_DB_NAME = "Meta";
        public const string INDIVIDUAL_DB_NAME = "individual_users_db";
        public const string INDIVIDUAL_GROUP_NAME = "084c762f9bd04bc68ce56b2d344d2a99";
        /// <summary>
        /// USERNAME and PD1 form the per-database readWrite account that fnAddUserForDb creates and
        /// that CreateIndex and the non-replica path of fnGetClientSettings sign in with.
        /// </summary>
        public const string USERNAME = "gadmin";
        public const string PD1 = "<DB_USER_PASSWORD>";
        public const string AP1 = "<DB_ADMIN_PASSWORD>";
        public const string ADMIN = "admin";

        /// <summary>
        /// Collection names used inside each database; Groups is the one indexed by CreateIndex.
        /// </summary>
        public const string FILES_COLLECTION = "Files";
        public const string GROUP_COLLECTION = "Groups";
        public const string PACKET_STORE_COLLECTION = "PacketStore";
        public const string AUDIT_COLLECTION = "Audits";
        public const string SETTINGS_COLLECTION = "Settings";
        public const string PROFILE_COLLECTION = "Profile";

        /// <summary>
        /// The integer codes below are grouped by what they classify; each group's values are
        /// distinct within that group only, so a value such as 2 means different things in
        /// different groups.
        /// </summary>
        public const int FILE_TYPE_NORMAL = 1;
        public const int FILE_TYPE_COLLAB = 2;

        /// <summary>
        /// Corporate is 0 here, so it is the value an int field holds when left at its default.
        /// </summary>
        public const int IDEN_TYPE_INDIVIDUAL = 1;
        public const int IDEN_TYPE_CORPORATE = 0;
        public const int IDEN_TYPE_CORPORATE_ADMIN = 2;

        public const int FILE_STATUS_CHECKIN = 1;
        public const int FILE_STATUS_CHECKOUT = 2;
        public const int FILE_STATUS_PENDING = 3;
        public const int FILE_STATUS_DELETED = 4;
        public const int FILE_STATUS_INFECTED = 5;
        public const int FILE_STATUS_CHECKIN_IN_QUEUE = 6;
        public const int FILE_STATUS_EDITING = 7;

        public const int ACTION_ADD = 1;
        public const int ACTION_UPDATE = 2;
        public const int ACTION_DELETE = 3;
        public const int ACTION_OPEN = 4;
        public const int ACTION_EDIT_LOCALLY = 5;
        public const int ACTION_CHECK_OUT = 6;

        public const int GROUP_STATUS_OK = 1;
        public const int GROUP_STATUS_DELETED = 2;
        public const int GROUP_STATUS_UPDATING = 3;


        public const string COLLABORATION = "Collaboration";
        public const string HISTORY = "History";
        public const string MY_FOLDER = "MyFolder";
        public const string INDIVIDUAL_FILES = "IndividualFiles";

        /// <summary>
        /// Upper-case text labels, separate from the numeric ACTION_ codes above.
        /// </summary>
        public const string VIEW_ACTION = "VIEW ACTION";
        public const string DOWNLOAD_ACTION = "DOWNLOAD ACTION";
        public const string EMAIL_ACTION = "EMAIL ACTION";
        public const string OPENED_ACTION = "OPENED ACTION";
        public const string UPDATE_ACTION = "UPDATE ACTION";
        public const string DELETED_ACTION = "DELETED ACTION";
        public const string ADDED_ACTION = "ADDED ACTION";

        /// <summary>
        /// Returns StorageSettings.RootFolder for the Settings document whose DomainName equals
        /// strDbName, or null when that match is not exactly one document.
        /// </summary>
        public static string fnGetRootFolderPathFor(string strDbName)
        {
            MongoClientSettings settings = fnGetAdminSettings();
            IMongoCollection<BsonDocument> oSettingsCol = new MongoClient(settings).GetDatabase(META_DB_NAME).GetCollection<BsonDocument>(SETTINGS_COLLECTION);

            var filterBuilder = Builders<BsonDocument>.Filter;
            FilterDefinition<BsonDocument> fltrOu1 = filterBuilder.Eq("DomainName", strDbName);


            // Only the first batch is fetched with a single MoveNext, so the count check below
            // looks at that batch rather than the whole result.
            var settingsCur = oSettingsCol.Find(fltrOu1).ToCursor();
            settingsCur.MoveNext();

            var settingsDoc = settingsCur.Current;
            // Exactly one match is required; zero or several matching documents both give null.
            if (settingsDoc.Count() == 1)
            {
                BsonDocument doc = settingsDoc.First();
                // AsString throws if RootFolder is not a BSON string, and that exception is not
                // caught here.
                return doc["StorageSettings"]["RootFolder"].AsString;
            }
            return null;
        }


        /// <summary>
        /// Creates a compound ascending index on Owner and MemberRights.Identity in the Groups
        /// collection, signing in to strDBName as USERNAME with PD1 rather than with the config
        /// credentials.
        /// </summary>
        private static bool CreateIndex(string strDBName)
        {
            try
            {

                string strUserName = ConfigReader.ConfigReader.fnReadWebConfigData("db_username", "");
                string strUserPassword = ConfigReader.ConfigReader.fnReadWebConfigData("db_password", "");
                string strDBServer = ConfigReader.ConfigReader.fnReadWebConfigData("db_server", "");
                string strDBPort = ConfigReader.ConfigReader.fnReadWebConfigData("db_port", "");
                // An empty or non-numeric db_port makes Convert.ToInt32 throw, which the catch
                // below absorbs, so no index is created.
                Int32 iDBPort = Convert.ToInt32(strDBPort);

                MongoClientSettings settings = new MongoClientSettings();
                MongoCredential credential = MongoCredential.CreateCredential(strDBName, USERNAME, PD1);
                settings.Credential = credential;
                settings.Server = new MongoServerAddress(strDBServer, iDBPort);
                IMongoDatabase dbGaliba = new MongoClient(settings).GetDatabase(strDBName);
                IMongoCollection<GroupDoc> docGrpInfo = dbGaliba.GetCollection<GroupDoc>(GROUP_COLLECTION);
                var indexManager = docGrpInfo.Indexes;
                BsonDocument bsondoc = new BsonDocument();
                bsondoc.Add("Owner", 1);
                bsondoc.Add("MemberRights.Identity", 1);
                // .Result blocks until the async index creation finishes; if an identical index
                // already exists the call returns without adding one.
                var res = indexManager.CreateOneAsync(bsondoc).Result;
            }
            catch (Exception) { }
            // Every path ends here, so the result is false even when the index was created;
            // fnGetClientSettings does not use it.
            return false;
        }

        /// <summary>
        /// Signs in as the configured admin user and runs createUser for USERNAME with readWrite on
        /// strDBName. It returns true on success or on any server-side command error, such as the
        /// user already existing, and false for an empty name or any other failure.
        /// </summary>
        private static bool fnAddUserForDb(string strDBName)
        {
            try
            {
                if (!string.IsNullOrEmpty(strDBName))
                {
                    string strUserName = ConfigReader.ConfigReader.fnReadWebConfigData("db_username", "");
                    string strUserPassword = ConfigReader.ConfigReader.fnReadWebConfigData("db_password", "");
                    string strDBServer = ConfigReader.ConfigReader.fnReadWebConfigData("db_server", "");
                    string strDBPort = ConfigReader.ConfigReader.fnReadWebConfigData("db_port", "");
                    // The port is parsed even when the replica-set branch ignores it, so a bad
                    // db_port makes this method return false in both setups.
                    Int32 iDBPort = Convert.ToInt32(strDBPort);
                    MongoClientSettings settings = new MongoClientSettings();
                    string strReplicaSet = ConfigReader.ConfigReader.fnReadWebConfigData("replica_set", "");
                    // A replica set is addressed by connection string; the password is URL-encoded
                    // so characters such as @ or : cannot break the URI.
                    if (!string.IsNullOrEmpty(strReplicaSet))
                    {
                        try
                        {
                            string strUserPassword_Encoded = HttpUtility.UrlEncode(strUserPassword);
                            string strConnection = "mongodb://" + strUserName + ":" + strUserPassword_Encoded + "@" + strDBServer + "/?replicaSet=" + strReplicaSet;

                            MongoClient client = new MongoClient(strConnection);
                            // If building the client throws, settings stays a fresh
                            // MongoClientSettings with no credential.
                            settings = client.Settings;
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        // The non-replica path authenticates the config user against the admin
                        // database.
                        MongoCredential credential = MongoCredential.CreateCredential(ADMIN, strUserName, strUserPassword);
                        settings.Credential = credential;
                        settings.Server = new MongoServerAddress(strDBServer, iDBPort);
                    }


                    BsonDocument sArg = new BsonDocument() {
                        {"createUser", USERNAME}    ,
                        {"pwd", PD1},
                        {"roles", new BsonArray() {
                                new BsonDocument() {
                                    {"role", "readWrite"},
                                    {"db", strDBName}
                                }
                            }
                       }
                    };

                    // The command runs against strDBName, which the created user's readWrite role
                    // is tied to.
                    IMongoDatabase db = new MongoClient(settings).GetDatabase(strDBName);
                    var res = db.RunCommand<BsonDocument>(sArg);



                    return true;
                }
                return false;
            }
            catch (MongoCommandException cQAe)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates serveradmin with userAdminAnyDatabase on the admin database, using a
        /// parameterless MongoClient, which the driver points at localhost on port 27017 with no
        /// credential.
        /// </summary>
        public static bool fnCreateAdminUser()
        {
            try
            {


                BsonDocument sArg = new BsonDocument() {
                        {"createUser", "serveradmin"}    ,
                        {"pwd", "<SERVER_ADMIN_PASSWORD>"},
                        {"roles", new BsonArray() {
                                new BsonDocument() {
                                    {"role", "userAdminAnyDatabase"},
                                    {"db", ADMIN}
                                }
                            }
                       }
                    };

                IMongoDatabase db = new MongoClient().GetDatabase(ADMIN);
                var res = db.RunCommand<BsonDocument>(sArg);



                return true;
            }
            catch (MongoCommandException cQAe)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Builds settings for the configured user authenticated against admin, following the same
        /// replica-set or server-and-port choice as the other builders; any exception yields null.
        /// </summary>
        public static MongoClientSettings fnGetAdminSettings()
        {
            string strAdmin = ADMIN;

            try
            {
                string strUserName = ConfigReader.ConfigReader.fnReadWebConfigData("db_username", "");
                string strUserPassword = ConfigReader.ConfigReader.fnReadWebConfigData("db_password", "");
                string strDBServer = ConfigReader.ConfigReader.fnReadWebConfigData("db_server", "");
                string strDBPort = ConfigReader.ConfigReader.fnReadWebConfigData("db_port", "");
                Int32 iDBPort = Convert.ToInt32(strDBPort);

                string strReplicaSet = ConfigReader.ConfigReader.fnReadWebConfigData("replica_set", "");

                MongoClientSettings adminSettings = new MongoClientSettings();
                if (!string.IsNullOrEmpty(strReplicaSet))
                {
                    try
                    {
                        string strUserPassword_Encoded = HttpUtility.UrlEncode(strUserPassword);
                        string strConnection = "mongodb://" + strUserName + ":" + strUserPassword_Encoded + "@" + strDBServer + "/?replicaSet=" + strReplicaSet;

                        MongoClient client = new MongoClient(strConnection);
                        // On failure inside this try, the empty MongoClientSettings created above
                        // is returned instead of null.
                        adminSettings = client.Settings;
                    }
                    catch (Exception) { }
                }
                else
                {
                    MongoCredential credential = MongoCredential.CreateCredential(strAdmin, strUserName, strUserPassword);
                    adminSettings.Credential = credential;
                    adminSettings.Server = new MongoServerAddress(strDBServer, iDBPort);
                }

                return adminSettings;


            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Concatenates a local timestamp in the pattern yyyyMMddhhmmssfff (17 digits) with the
        /// result of KHelper.fnRandomString(3, true), returning an empty string if either step
        /// throws.
        /// </summary>
        public static string CreateShortUniqueString()
        {
            string strUniqueString = "";

            try
            {
                string strTimeStamp = DateTime.Now.ToString("yyyyMMddhhmmssfff");
                string strRandomString = KHelper.fnRandomString(3, true);
                strUniqueString = strTimeStamp + strRandomString;
            }
            catch (Exception ex)
            {
                strUniqueString = "";
            }

            return strUniqueString;
        }


        /// <summary>
        /// Returns settings for strFinalDBName, or null when user creation reports false or an
        /// exception occurs.
        /// </summary>
        public static MongoClientSettings fnGetClientSettings(string strFinalDBName)
        {
            try
            {
                // create user for individual database if not exists
                if (fnAddUserForDb(strFinalDBName))
                {
                    string strUserName = ConfigReader.ConfigReader.fnReadWebConfigData("db_username", "");
                    string strUserPassword = ConfigReader.ConfigReader.fnReadWebConfigData("db_password", "");
                    string strDBServer = ConfigReader.ConfigReader.fnReadWebConfigData("db_server", "");
                    string strDBPort = ConfigReader.ConfigReader.fnReadWebConfigData("db_port", "");


                    Int32 iDBPort = Convert.ToInt32(strDBPort);

                    MongoClientSettings settings = new MongoClientSettings();

                    string strReplicaSet = ConfigReader.ConfigReader.fnReadWebConfigData("replica_set", "");

                    // With a replica set, the settings use the config user from the connection
                    // string; otherwise the per-database USERNAME account authenticates against
                    // strFinalDBName itself.
                    if (!string.IsNullOrEmpty(strReplicaSet))
                    {
                        try
                        {
                            string strUserPassword_Encoded = HttpUtility.UrlEncode(strUserPassword);
                            string strConnection = "mongodb://" + strUserName + ":" + strUserPassword_Encoded + "@" + strDBServer + "/?replicaSet=" + strReplicaSet;

                            MongoClient client = new MongoClient(strConnection);
                            settings = client.Settings;
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        MongoCredential credential = MongoCredential.CreateCredential(strFinalDBName, USERNAME, PD1);
                        settings.Credential = credential;
                        settings.Server = new MongoServerAddress(strDBServer, iDBPort);
                    }

                    // Called on every request for settings; its return value is ignored, and a
                    // failed index creation does not stop the settings being returned.
                    CreateIndex(strFinalDBName);

                    return settings;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
