/*
 * Wraps a result as a success flag, a message and an optional data object; SettingContext
 * serializes it to JSON for callers.
 */
using MongoDB.Bson.Serialization;
using System;

namespace CollabService
{
    public class ReturnObject
    {
        public bool Status;
        public string Message;
        public Object Data;

        public ReturnObject(bool strStatus, string strMsg = "", Object objData = null)
        {
            Status = strStatus;
            Message = strMsg;
            Data = objData;
        }
    }
}
