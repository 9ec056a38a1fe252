/*
 * Defines the classes the MongoDB driver maps file records to and from. Each file document holds
 * its metadata, member rights, a list of transaction entries and a list of check-out entries.
 * Every field is bound to a fixed BSON element name, so a C# field can be renamed without losing
 * stored data, but changing an element string stops existing records from filling that field.
 */
using System;
using System.Collections.Generic;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Collections.Concurrent;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver.Core.Events;
using System.Web;
using ConfigReader;

namespace CollabService
{
    public partial class FileContext
    {
        
    }
    /// <summary>
    /// Stored documents may carry elements not declared here, and without this attribute the driver
    /// throws when deserializing them.
    /// </summary>
    [BsonIgnoreExtraElements]

    public class FileDoc
    {
        /// <summary>
        /// The id is a string in code but stored as a BSON ObjectId, so any value assigned must be
        /// a valid 24-hex-digit ObjectId string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id;
        [BsonElement("FullPath")]

        public string FullPath;

        [BsonElement("Hash")]

        public string Hash;

        [BsonElement("CreatedOn")]

        public DateTime CreatedOn;

        [BsonElement("ModifiedOn")]

        public DateTime ModifiedOn;

        [BsonElement("CurrentVersion")]

        public int CurrentVersion;

        [BsonElement("CurrentStatus")]

        public int CurrentStatus;

        [BsonElement("Transactions")]

        public List<TransactionDoc> Transactions;

        [BsonElement("CheckOuts")]

        public List<ChecOutDoc> CheckOuts;
        [BsonElement("GroupId")]
        public string GroupId;
        [BsonElement("FileType")]
        public int FileType;
        [BsonElement("Size")]
        public Int64 Size;
        [BsonElement("Owner")]
        public string Owner;
        [BsonElement("MemberRights")]
        public MemberRightDoc[] MemberRights;
        [BsonElement("FileKey")]
        public string FileKey;
        [BsonElement("content_modified_date")]
        public DateTime content_modified_date;
        [BsonElement("review_status")]
        public int review_status;
        [BsonElement("Type")]
        public int Type;
        [BsonElement("Tag")]
        public string Tag;
        [BsonElement("IAScore")]
        public string IAScore;
        [BsonElement("Classification")]
        public string Classification;
        [BsonElement("Children")]
        public Int64 Children;
        /// <summary>
        /// The driver builds the object with this constructor and then assigns only the elements
        /// present. A stored record with no Type element therefore reads back with Type -1, not 0.
        /// </summary>
        public FileDoc()
        {
            Type = -1;
            Tag = "";
            IAScore = "";
            Children = 0;
        }
    }

    public class TransactionDoc
    {

        [BsonElement("Action")]

        public int Action;

        [BsonElement("Version")]

        public int Version;

        [BsonElement("Time")]

        public DateTime Time;
        [BsonElement("Comment")]
        public string Comment;
        [BsonElement("ActionBy")]

        public string ActionBy;
        [BsonElement("FileCopyPath")]

        public string FileCopyPath;
        [BsonElement("Size")]
        public Int64 Size;
    }

    /// <summary>
    /// Holds the same Action, Version, Time and ActionBy elements as TransactionDoc, without a
    /// comment, copy path or size.
    /// </summary>
    public class ChecOutDoc
    {
        [BsonElement("Action")]

        public int Action;

        [BsonElement("Version")]

        public int Version;

        [BsonElement("Time")]

        public DateTime Time;

        [BsonElement("ActionBy")]

        public string ActionBy;
    }
}
