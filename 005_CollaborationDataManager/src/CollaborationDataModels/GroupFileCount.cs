/*
 * Reads a document id and a numOfFiles count; with no BsonIgnoreExtraElements, any other element
 * fails deserialization.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;

namespace CollabService
{
    public class GroupFileCount
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id;
        [BsonElement("numOfFiles")]
        public int numOfFiles;
    }
}
