/*
 * Shifts times by an offset given in minutes as text, either on a DateTime or on a date string
 * that is reparsed and reformatted. The offset is subtracted, so "-330" adds 330 minutes: 10:00
 * becomes 15:30.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using KHelperFunctions;
using Newtonsoft.Json.Linq; 

namespace CollaborationDataManager
{
    public class UtilityHelper
    {
        /// <summary>
        /// An offset that does not parse becomes 0, so the time comes back unchanged; an empty
        /// offset skips the shift.
        /// </summary>
        public static DateTime fnProessTimeZone(DateTime dateTime, string strTimeZoneOffset)
        {
            try
            {
                if (!string.IsNullOrEmpty(strTimeZoneOffset))
                {
                    int nTempOffset = 0;
                    Int32.TryParse(strTimeZoneOffset, out nTempOffset);
                    dateTime = dateTime.AddMinutes(nTempOffset * -1);
                }
            }
            catch (Exception)
            {
            }
            return dateTime;

        }

        /// <summary>
        /// Returns the input untouched when it is empty, does not parse, or has no offset.
        /// Otherwise it returns a 12-hour text such as "05-Mar-2021 03:30:00 PM" in the current
        /// culture.
        /// </summary>
        public static string fnProcessTimeZone(string strDateTime, string strTimeZoneOffset)
        {
            if(!string.IsNullOrEmpty(strDateTime))
            {
                try
                {
                    DateTime tempDateTime;
                    if (DateTime.TryParse(strDateTime, out tempDateTime))
                    {
                        if (!string.IsNullOrEmpty(strTimeZoneOffset))
                        {
                            int nTempOffset = 0;
                            Int32.TryParse(strTimeZoneOffset, out nTempOffset);
                            tempDateTime = tempDateTime.AddMinutes(nTempOffset * -1);
                            strDateTime = tempDateTime.ToString("dd-MMM-yyyy hh:mm:ss tt");
                        }
                    }
                }
                catch (Exception)
                {


                }
            }
            return strDateTime;

        }

    }
}
