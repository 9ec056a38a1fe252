using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace CollabService
{
    /// <summary>
    /// \class AuditDoc
    /// <para> \ingroup Audit </para>
    /// 
    /// \brief
    /// Properties in the collection Audit
    /// 
    /// </summary>


    public class  AuditDoc
    {
        #region Schema Definition: Collection Audit

        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id;
        /// <summary>
        /// \var member     id
        /// 
        /// \brief  
        /// 	Id of a Collaboration Audit \n
        /// 	**Data Type** String
        /// 	**Mapping in Mongo:** id
        /// </summary>


        [BsonElement("ActionOn")]
        public DateTime ActionOn;
        /// <summary>
        /// \var member     ActionOn
        /// 
        /// \brief  
        /// 	Time of the action performed.\n 
        /// 	
        ///     **DataType:** DateTime
        /// 	**Mapping in MongoDb**: ActionOn
        /// </summary>
        [BsonElement("Action")]
        public string Action;
        [BsonElement("OldDataJson")]
        public string OldDataJson;

        [BsonElement("NewDataJson")]
        public string NewDataJson;
        [BsonElement("ActionBy")]
        public string ActionBy;
        #endregion
        /// <summary>
        /// \fn 			ToString()
        /// \brief			Overrides ToString() for custom string return
        /// 
        /// \details		Overrides the default ToString() method and send  a custom string return that represents the class object.\n
        /// 				
        /// \return			String representation of the class object.
        /// </summary>

        public override string ToString()
        {
            return "AuditData object:" + Environment.NewLine + Id.ToString() + Environment.NewLine + ActionOn.ToString()+ Environment.NewLine
                + Action + Environment.NewLine + ActionBy + Environment.NewLine + OldDataJson + Environment.NewLine + NewDataJson;
        }
      
    }

    class AuditCountDoc
    {
        [BsonElement("TotalRowsInTable")]

        public Int64 TotalRowsInTable;

        [BsonElement("TotalDisplayRecords")]
        public Int64 TotalDisplayRecords;

        [BsonElement("AuditList")]
        public List<AuditDoc> AuditResult;
    }
}
