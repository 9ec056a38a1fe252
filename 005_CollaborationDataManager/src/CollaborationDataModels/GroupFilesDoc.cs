/*
 * Pairs one GroupDoc with a list of FileDoc entries, stored under "GroupInfo" and "FilesInGroup".
 */
using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;

namespace CollabService
{
    class GroupFilesDoc
    {
        [BsonElement("GroupInfo")]
        public GroupDoc GroupInfo;

        [BsonElement("FilesInGroup")]
        public List<FileDoc> FilesInGroup;
    }
}
