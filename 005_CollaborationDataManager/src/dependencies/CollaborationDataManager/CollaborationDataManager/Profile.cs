/*
 * Maps a stored profile document and ignores any stored fields the class lacks.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace CollaborationDataManager.CollabService
{
    [BsonIgnoreExtraElements]
    public class Profile
    {

        /// <summary>
        /// Id is a string in code but is stored as an ObjectId, so it must be a valid ObjectId
        /// string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id;

        public string Identity { get; set; }
        [BsonElement("CreatedOn")]
        public DateTime CreatedOn;

        [BsonElement("ModifiedOn")]
        public DateTime ModifiedOn;
        public bool ShowAllWorkspaces { get; set; }

    }
}
