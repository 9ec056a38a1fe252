/*
 * Holds one identity's permission flags, embedded as array entries in GroupDoc.MemberRights and
 * PacketDoc.MemberRights. Unknown stored elements are ignored, and any flag missing from a stored
 * entry reads back as false. Identity is the key that ties each set of flags to a member.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace CollabService
{
    [BsonIgnoreExtraElements]
    public class MemberRightDoc
    {
        [BsonElement("Identity")]
        public string Identity;

        [BsonElement("HasDelete")]
        public bool HasDelete;

        [BsonElement("HasWrite")]
        public bool HasWrite;

        [BsonElement("HasDownload")]
        public bool HasDownload;

        [BsonElement("HasAddFile")]
        public bool HasAddFile;

        [BsonElement("CanSeeOtherMembers")]
        public bool CanSeeOtherMembers;

        [BsonElement("Reviewer")]
        public bool Reviewer;

        [BsonElement("ManageMembers")]
        public bool ManageMembers;

        [BsonElement("MemberNotifications")]
        public bool MemberNotifications;
    }
}
