/*
 * Maps a stored document holding a domain id, file id, sequence number, total packet count, string
 * data, a comment, an identity and the same MemberRightDoc array that GroupDoc uses. Id is a
 * native ObjectId, and because there is no BsonIgnoreExtraElements, undeclared elements fail
 * deserialization.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace CollabService
{
    class PacketDoc
    {
        [BsonId]
        public ObjectId Id;

        [BsonElement("DomainId")]
        public string DomainId;

        [BsonElement("FileId")]
        public string FileId;

        [BsonElement("SequenceNumber")]
        public int SequenceNumber;

        [BsonElement("TotalPackets")]
        public int TotalPackets;

        [BsonElement("Data")]
        public string Data;

        [BsonElement("Comment")]
        public string Comment;

        [BsonElement("Identity")]
        public string Identity;

        [BsonElement("GXKInfo")]
        public string GXKInfo;

        [BsonElement("MemberRights")]
        public MemberRightDoc[] MemberRights;
    }
}
