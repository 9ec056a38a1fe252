/*
 * Maps a settings document in MongoDB: a domain name and a nested storage section.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace CollabService
{
    public class SettingDoc
    {
        /// <summary>
        /// Stored as a MongoDB ObjectId but handled as a string in code.
        /// </summary>
        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string Id;

        [BsonElement("DomainName")]
        public string DomainName;

        /// <summary>
        /// Initialized so a new instance has a storage section before RootFolder is set.
        /// </summary>
        [BsonElement("StorageSettings")]
        public StorageSettingDoc StorageSetting = new StorageSettingDoc();

        public class StorageSettingDoc
        {
            [BsonElement("RootFolder")]
            public string RootFolder;
        }
    }
}
