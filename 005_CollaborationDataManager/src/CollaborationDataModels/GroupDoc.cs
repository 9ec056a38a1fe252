/*
 * Maps one stored group document to a C# object through the MongoDB BSON attributes, so the driver
 * can read and write it. Each public field is stored under the element name in its attribute, and
 * MemberRights embeds one MemberRightDoc per identity. BsonIgnoreExtraElements lets documents
 * carry fields this class does not declare; those fields are dropped when a document is read
 * rather than causing an error.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace CollabService
{
    [BsonIgnoreExtraElements]
    public class GroupDoc
    {
        /// <summary>
        /// The Id is a string in C# but is stored as a BSON ObjectId, so any non-null value must be
        /// a valid 24-hex-digit ObjectId string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string Id;

        [BsonElement("Name")]
        public string Name;

        [BsonElement("CreatedOn")]
        public DateTime CreatedOn;

        [BsonElement("ModifiedOn")]
        public DateTime ModifiedOn;

        [BsonElement("LastActivity")]
        public DateTime LastActivity;

        [BsonElement("Comment")]
        public string Comment;

        [BsonElement("Owner")]
        public string Owner;

        [BsonElement("Status")]
        public int Status;

        [BsonElement("KeyGXK")]
        public string KeyGXK;

        [BsonElement("EncryptionKey")]
        public string EncryptionKey;

        [BsonElement("Description")]
        public string Description;

        /// <summary>
        /// Holds one entry per member identity; its flags are described on MemberRightDoc.
        /// </summary>
        [BsonElement("MemberRights")]
        public MemberRightDoc[] MemberRights;

        [BsonElement("content_modified_date")]
        public DateTime content_modified_date;

        [BsonElement("workspace_empty_on")]
        public DateTime workspace_empty_on;

        [BsonElement("foldername")]
        public string foldername;

        [BsonElement("valid_till")]
        public DateTime valid_till;

        [BsonElement("notification_attributes")]
        public int notification_attributes;

        [BsonElement("update_mail_flag")]
        public int update_mail_flag;

        [BsonElement("yoti_verification")]
        public int yoti_verification;

        /// <summary>
        /// Has no BsonElement attribute, but as a public field it is still mapped by default under
        /// its own name, "file_count".
        /// </summary>
        public int file_count;
        
        [BsonElement("top_level_folders")]
        public string top_level_folders;

        [BsonElement("email_attributes")]
        public string email_attributes;

        [BsonElement("workspace_created_from_api")]
        public int workspace_created_from_api;

        [BsonElement("allow_file_tagging")]
        public bool allow_file_tagging;

        [BsonElement("tags")]
        public string tags;

        [BsonElement("classification")]
        public string classification;

        /// <summary>
        /// The driver builds objects through this constructor before filling in the stored fields,
        /// so a document with no "tags" element is read back with tags as "" instead of null.
        /// </summary>
        public GroupDoc()
        {
            allow_file_tagging = false;
            tags = "";
        }
    }
}
