/*
 * Loads the classification definitions configured for a corporate account from the quatefendb
 * MySQL database and turns each one into a QuatefenClassificationData object. There are two public
 * entry points, and each resolves its caller to a corporate id. One starts from an email address
 * and looks it up in keysdata, or in user_master when the address fails the email check; the other
 * starts from a corporate login id and looks it up in user_master. The stored classification
 * column is converted twice with KHelper.fnConvertFromBase64ForUTF8: the outer text is a JSON
 * object whose L8.L8F5 property holds the inner text, a JSON array with one element per
 * classification. Each method opens its own connection, reads only the first matching row of each
 * query, and on an exception logs it and returns the list built so far.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;
using ConfigReader;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using MongoDB.Driver;
using MongoDB.Bson;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using AmazonMailer;
using Microsoft.Exchange.WebServices.Data;
namespace KHelperFunctions
{
    /// <summary>
    /// Static helpers with no shared state: every call reads fresh data from the database, so
    /// nothing is cached and the methods can be called in any order.
    /// </summary>
    public class DRMHandler
    {
        /// <summary>
        /// Resolves strEmail to a corporate id and parses that corporate's classifications. It
        /// returns an empty list when no id is found, when the classification cannot be read or
        /// converted, or when parsing fails before the first element is added.
        /// </summary>
        public static List<QuatefenClassificationData> GetClassificationDataForIdentity(string strEmail, out string strWatermarkSettings)
        {
            string strCorporateId = string.Empty;
            string strClassification = string.Empty;
            bool blDataRead = false;
            string strWatermarkValue = string.Empty;
            string strSQLQuery = string.Empty;
            bool blIsExternalUser = false;
            // An out parameter must be assigned on every path, including the exception path, so it
            // is set before the try block.
            strWatermarkSettings = string.Empty;
            List<QuatefenClassificationData> ListClassificatonData = new List<QuatefenClassificationData>();

            try
            {
                // A null or empty address skips the check, leaves blIsExternalUser false, and is
                // therefore looked up in keysdata.
                if (!String.IsNullOrEmpty(strEmail))
                {
                    // When DaldeRen.Utility.IsValidEmailAddress rejects the value, it is treated
                    // as a login id of an external account rather than as an email address.
                    if (!DaldeRen.Utility.IsValidEmailAddress(strEmail))
                    {
                        blIsExternalUser = true;
                    }
                }

                // One connection serves both the id lookup and the classification query. It is
                // disposed before the JSON is parsed, so parsing works only on the string already
                // read.
                using (MySqlConnection objConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    objConnection.Open();

                    // Internal users reach their corporate through keysdata.corporate_id. External
                    // users use their own user_master_id as the corporate id, and both values key
                    // the same corporate_configurations lookup below.
                    if (!(blIsExternalUser))
                    {
                        strSQLQuery = "select corporate_id from keysdata where email=@email";
                    }
                    else
                    {
                        strSQLQuery = "select user_master_id from user_master where loginid=@email";
                    }

                    using (MySqlCommand objCommand = new MySqlCommand(strSQLQuery, objConnection))
                    {
                        // The address is bound as a query parameter rather than concatenated into
                        // the SQL text.
                        objCommand.Parameters.AddWithValue("@email", strEmail);
                        using (MySqlDataReader dtrReader = objCommand.ExecuteReader())
                        {
                            // The loop body ends in break on every path, so only the first
                            // returned row is used even if several rows match. blDataRead becomes
                            // true only when that row has a non-empty id.
                            while (dtrReader.Read())
                            {
                                if (!(blIsExternalUser))
                                {
                                    strCorporateId = dtrReader["corporate_id"].ToString();
                                }
                                else
                                {
                                    strCorporateId = dtrReader["user_master_id"].ToString();
                                }

                                if (string.IsNullOrEmpty(strCorporateId))
                                    break;
                                blDataRead = true;
                                break;
                            }
                        }
                    }
                    // The classification query runs only when an id was found. Here blDataRead
                    // starts as true and is cleared when the first row's classification is empty;
                    // with no rows at all it stays true while strClassification stays empty.
                    if (blDataRead)
                    {
                        strSQLQuery = "select classification from corporate_configurations where user_master_id=@corporateid";
                        using (MySqlCommand objCommand = new MySqlCommand(strSQLQuery, objConnection))
                        {
                            objCommand.Parameters.AddWithValue("@corporateid", strCorporateId);
                            using (MySqlDataReader dtrReader = objCommand.ExecuteReader())
                            {
                                while (dtrReader.Read())
                                {
                                    strClassification = dtrReader["classification"].ToString();
                                    if (!string.IsNullOrEmpty(strClassification))
                                        break;
                                    blDataRead = false;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing id is written to the info log rather than the exception log,
                        // and the method falls through to return an empty list.
                        blDataRead = false;
                        KHelper.fnCaptureInfoToLogs("Error in GWPService KDRM: gwp_drm_isrequestallowed(): corporate ID of " + strEmail + " is null or empty, can't proceed. strCorporateId = " + strCorporateId, false, "");
                    }

                }
                // The conversion runs even when no data was read; its result is used only while
                // blDataRead is still true and the converted text is non-empty.
                string strDecodedGCWIndexValue = KHelper.fnConvertFromBase64ForUTF8(strClassification);
                if (blDataRead && !string.IsNullOrEmpty(strDecodedGCWIndexValue))
                {
                    // The converted text must be a JSON object at this point. JObject.Parse throws
                    // on an array or on malformed text, which lands in the catch and returns an
                    // empty list.
                    dynamic objJson = JObject.Parse(strDecodedGCWIndexValue);

                    // When L8 is present, the string in L8.L8F5 is converted in turn and replaces
                    // the outer text, giving the classification array. A missing or empty L8F5
                    // clears blDataRead, so nothing is parsed.
                    if (objJson != null && objJson.L8 != null)
                    {
                        string strInnerValue = objJson.L8.L8F5;
                        if (!string.IsNullOrEmpty(strInnerValue))
                            strDecodedGCWIndexValue = KHelper.fnConvertFromBase64ForUTF8(strInnerValue);
                        else
                            blDataRead = false;
                    }
                }

                if (blDataRead)
                {
                    // Each array element becomes at most one entry, in array order. The cast needs
                    // the text to parse as a JSON array; anything else throws and is caught below.
                    foreach (JToken objTempJtoken in (JArray)JsonConvert.DeserializeObject(strDecodedGCWIndexValue))
                    {
                        QuatefenClassificationData objQuatefenClassificationData = new QuatefenClassificationData();

                        int objClassificationIndex = 0;
                        // Elements without an "index" key are skipped entirely, because the Add at
                        // the end sits inside this block. An index that does not parse as an int,
                        // such as "2a", is stored as 0, but the element is still added.
                        if (objTempJtoken["index"] != null)
                        {
                            int.TryParse((objTempJtoken["index"]).ToString(), out objClassificationIndex);
                            objQuatefenClassificationData.index = objClassificationIndex;

                            if (objTempJtoken["id"] != null)
                            {
                                long tempId = 0;
                                // A non-numeric id is stored as 0, because TryParse writes 0 to
                                // its out value on failure.
                                long.TryParse((objTempJtoken["id"]).ToString(), out tempId);
                                objQuatefenClassificationData.id = tempId;

                            }

                            if (objTempJtoken["description"] != null)
                            {
                                objQuatefenClassificationData.description = (objTempJtoken["description"]).ToString();
                            }

                            if (objTempJtoken["name"] != null)
                            {
                                objQuatefenClassificationData.name = (objTempJtoken["name"]).ToString();
                            }

                            bool isDefault = false;
                            // Both "default" and "isDefault" are accepted, and when both are
                            // present the later isDefault wins. A JSON true prints as "True",
                            // which bool.TryParse accepts; any other text yields false.
                            if (objTempJtoken["default"] != null)
                            {
                                bool.TryParse((objTempJtoken["default"]).ToString(), out isDefault);
                                objQuatefenClassificationData.isDefault = isDefault;
                            }
                            if (objTempJtoken["isDefault"] != null)
                            {
                                bool.TryParse((objTempJtoken["isDefault"]).ToString(), out isDefault);
                                objQuatefenClassificationData.isDefault = isDefault;
                            }

                            // "internal" and "isInternal" fill the same int field, with isInternal
                            // applied last. The value has to be numeric text: a JSON true prints
                            // as "True", fails int.TryParse and stores 0.
                            if (objTempJtoken["internal"] != null)
                            {
                                int isInternal = 0;
                                int.TryParse((objTempJtoken["internal"]).ToString(), out isInternal);

                                objQuatefenClassificationData.isInternal = isInternal;


                            }

                            if (objTempJtoken["isInternal"] != null)
                            {
                                int isInternal = 0;
                                int.TryParse((objTempJtoken["isInternal"]).ToString(), out isInternal);

                                objQuatefenClassificationData.isInternal = isInternal;


                            }

                            // fe, allow_down and Revocable are set only when their key is present.
                            // Unlike the a_ flags below, a missing key leaves the field at the
                            // value the new QuatefenClassificationData object already holds.
                            if (objTempJtoken["fe"] != null)
                            {
                                int fe = 0;
                                int.TryParse((objTempJtoken["fe"]).ToString(), out fe);
                                objQuatefenClassificationData.fe = fe;
                            }

                            if (objTempJtoken["allow_down"] != null)
                            {
                                int allow_down = 0;
                                int.TryParse((objTempJtoken["allow_down"]).ToString(), out allow_down);
                                objQuatefenClassificationData.allow_down = allow_down;
                            }


                            // The a_e, a_p, a_s, a_c and a_w flags are set to 0 when their key is
                            // missing, and non-numeric values also become 0.
                            if (objTempJtoken["a_e"] != null)
                            {
                                int a_e = 0;
                                int.TryParse((objTempJtoken["a_e"]).ToString(), out a_e);
                                objQuatefenClassificationData.a_e = a_e;
                            }
                            else
                                objQuatefenClassificationData.a_e = 0;

                            if (objTempJtoken["a_p"] != null)
                            {
                                int a_p = 0;
                                int.TryParse((objTempJtoken["a_p"]).ToString(), out a_p);
                                objQuatefenClassificationData.a_p = a_p;
                            }
                            else
                                objQuatefenClassificationData.a_p = 0;


                            if (objTempJtoken["a_s"] != null)
                            {
                                int a_s = 0;
                                int.TryParse((objTempJtoken["a_s"]).ToString(), out a_s);
                                objQuatefenClassificationData.a_s = a_s;
                            }
                            else
                                objQuatefenClassificationData.a_s = 0;

                            if (objTempJtoken["a_c"] != null)
                            {
                                int a_c = 0;
                                int.TryParse((objTempJtoken["a_c"]).ToString(), out a_c);
                                objQuatefenClassificationData.a_c = a_c;
                            }
                            else
                                objQuatefenClassificationData.a_c = 0;

                            if (objTempJtoken["a_w"] != null)
                            {
                                int a_w = 0;
                                int.TryParse((objTempJtoken["a_w"]).ToString(), out a_w);
                                objQuatefenClassificationData.a_w = a_w;
                            }
                            else
                                objQuatefenClassificationData.a_w = 0;

                            if (objTempJtoken["Revocable"] != null)
                            {
                                int Revocable = 0;
                                int.TryParse((objTempJtoken["Revocable"]).ToString(), out Revocable);
                                objQuatefenClassificationData.Revocable = Revocable;
                            }

                            // The whole countries token is lower-cased as JSON text before it is
                            // deserialized, so ["IN","US"] becomes the list "in","us", and
                            // comparisons against it need lower-case codes. A value that is not an
                            // array of strings throws, which ends the loop through the catch with
                            // only the earlier entries kept.
                            if (objTempJtoken["countries"] != null)
                            {
                                objQuatefenClassificationData.countries = JsonConvert.DeserializeObject<List<string>>((objTempJtoken["countries"]).ToString().ToLower());
                            }
                            // Iprange is stored as the token's text exactly as written; no parsing
                            // happens here.
                            if (objTempJtoken["Iprange"] != null)
                            {
                                objQuatefenClassificationData.Iprange = (objTempJtoken["Iprange"]).ToString();
                            }
                            // TimeValidity and OfflineAccess are strings, and a missing key
                            // becomes the string "0" rather than null.
                            if (objTempJtoken["TimeValidity"] != null)
                            {
                                objQuatefenClassificationData.TimeValidity = (objTempJtoken["TimeValidity"]).ToString();
                            }
                            else
                                objQuatefenClassificationData.TimeValidity = "0";
                            if (objTempJtoken["OfflineAccess"] != null)
                            {
                                objQuatefenClassificationData.OfflineAccess = (objTempJtoken["OfflineAccess"]).ToString();
                            }
                            else
                                objQuatefenClassificationData.OfflineAccess = "0";

                            ListClassificatonData.Add(objQuatefenClassificationData);
                        }

                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions do not propagate: they are written to both the exception log and the
                // info log, and the caller still receives the list, which may be partly filled.
                KHelper.fnCaptureExceptionToLogs("GWPService", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
                KHelper.fnCaptureInfoToLogs("Error in GWPService KDRM: GetClassificationDataForIdentity() " + exc.Message, false, "");
            }

            return ListClassificatonData;
        }



        /// <summary>
        /// Resolves a corporate login id to its user_master_id and hands the classification parsing
        /// to GetClassificationDataForCorporateId. It runs no email check and always queries
        /// user_master. An unknown login id or an empty id yields an empty list with no info-log
        /// entry.
        /// </summary>
        public static List<QuatefenClassificationData> GetClassificationDataForCorporateIdentity(string strCorporateLoginId)
        {
            string strCorporateId = string.Empty;
            string strClassification = string.Empty;
            bool blDataRead = false;
            string strWatermarkValue = string.Empty;
            string strSQLQuery = string.Empty;
            List<QuatefenClassificationData> ListClassificatonData = new List<QuatefenClassificationData>();
            try
            {

                // This connection stays open while GetClassificationDataForCorporateId opens its
                // own, so each call briefly holds two connections.
                using (MySqlConnection objConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    objConnection.Open();

                    using (MySqlCommand objCommand = new MySqlCommand("select user_master_id from user_master where loginid=@loginid", objConnection))
                    {
                        objCommand.Parameters.AddWithValue("@loginid", strCorporateLoginId);
                        using (MySqlDataReader dtrReader = objCommand.ExecuteReader())
                        {
                            // Only the first row counts; an empty user_master_id stops the loop
                            // with blDataRead still false.
                            while (dtrReader.Read())
                            {
                                strCorporateId = dtrReader["user_master_id"].ToString();
                                if (string.IsNullOrEmpty(strCorporateId))
                                    break;
                                blDataRead = true;
                                break;
                            }
                        }
                    }
                    if (blDataRead)
                    {
                        // The helper catches its own exceptions and returns a list in every case,
                        // so the outer catch covers only the id lookup.
                        ListClassificatonData = GetClassificationDataForCorporateId(strCorporateId);
                    }
                }
            }
            catch (Exception exc)
            {
                // After a logged failure, ListClassificatonData is still the empty list created at
                // the start.
                KHelper.fnCaptureExceptionToLogs("GWPService", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
                KHelper.fnCaptureInfoToLogs("Error in GWPService KDRM: GetClassificationDataForCorporateIdentity() " + exc.Message, false, "");
            }

            return ListClassificatonData;
        }

        /// <summary>
        /// Reads corporate_configurations.classification for one corporate id and parses it with
        /// the same two-stage conversion and field mapping as GetClassificationDataForIdentity. A
        /// change to one parser needs the same change in the other, or the two entry points will
        /// return differently shaped entries.
        /// </summary>
        private static List<QuatefenClassificationData> GetClassificationDataForCorporateId(string strCorporateId)
        {
            string strClassification = string.Empty;
            bool blDataRead = false;
            string strWatermarkValue = string.Empty;
            string strSQLQuery = string.Empty;
            List<QuatefenClassificationData> ListClassificatonData = new List<QuatefenClassificationData>();
            try
            {
                using (MySqlConnection objConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    objConnection.Open();
                    // Unlike the identity path, blDataRead here becomes true only when the first
                    // row has a non-empty classification, so no rows and an empty value both lead
                    // to an empty list.
                    using (MySqlCommand objCommand = new MySqlCommand("select classification from corporate_configurations where user_master_id=@corporateid", objConnection))
                    {
                        objCommand.Parameters.AddWithValue("@corporateid", strCorporateId);
                        using (MySqlDataReader dtrReader = objCommand.ExecuteReader())
                        {
                            while (dtrReader.Read())
                            {
                                strClassification = dtrReader["classification"].ToString();
                                if (string.IsNullOrEmpty(strClassification))
                                    break;
                                blDataRead = true;
                                break;
                            }
                        }
                    }
                }

                // The connection is already closed here. The converted string reaches
                // JObject.Parse only when data was read and the conversion result is non-empty.
                string strDecodedGCWIndexValue = KHelper.fnConvertFromBase64ForUTF8(strClassification);
                if (blDataRead && !string.IsNullOrEmpty(strDecodedGCWIndexValue))
                {
                    dynamic objJson = JObject.Parse(strDecodedGCWIndexValue);

                    // As in the identity path, L8.L8F5 carries the inner text holding the array;
                    // an empty inner value clears blDataRead.
                    if (objJson != null && objJson.L8 != null)
                    {
                        string strInnerValue = objJson.L8.L8F5;
                        if (!string.IsNullOrEmpty(strInnerValue))
                            strDecodedGCWIndexValue = KHelper.fnConvertFromBase64ForUTF8(strInnerValue);
                        else
                            blDataRead = false;
                    }
                }

                if (blDataRead)
                {
                    // The top-level text must be a JSON array by now, or the cast throws into the
                    // catch.
                    foreach (JToken objTempJtoken in (JArray)JsonConvert.DeserializeObject(strDecodedGCWIndexValue))
                    {
                        QuatefenClassificationData objQuatefenClassificationData = new QuatefenClassificationData();

                        int objClassificationIndex = 0;
                        // Elements lacking "index" are dropped, since everything below, including
                        // the Add, runs only inside this block. For example,
                        // [{"index":1,"name":"A"},{"name":"B"}] yields one entry with index 1 and
                        // name A.
                        if (objTempJtoken["index"] != null)
                        {
                            int.TryParse((objTempJtoken["index"]).ToString(), out objClassificationIndex);
                            objQuatefenClassificationData.index = objClassificationIndex;

                            if (objTempJtoken["id"] != null)
                            {

                                long tempId = 0;
                                long.TryParse((objTempJtoken["id"]).ToString(), out tempId);
                                objQuatefenClassificationData.id = tempId;

                            }

                            if (objTempJtoken["description"] != null)
                            {
                                objQuatefenClassificationData.description = (objTempJtoken["description"]).ToString();
                            }

                            if (objTempJtoken["name"] != null)
                            {
                                objQuatefenClassificationData.name = (objTempJtoken["name"]).ToString();
                            }

                            bool isDefault = false;
                            // The later key overrides the earlier one:
                            // {"default":true,"isDefault":false} ends with isDefault false.
                            if (objTempJtoken["default"] != null)
                            {
                                bool.TryParse((objTempJtoken["default"]).ToString(), out isDefault);
                                objQuatefenClassificationData.isDefault = isDefault;
                            }
                            if (objTempJtoken["isDefault"] != null)
                            {
                                bool.TryParse((objTempJtoken["isDefault"]).ToString(), out isDefault);
                                objQuatefenClassificationData.isDefault = isDefault;
                            }

                            if (objTempJtoken["internal"] != null)
                            {
                                int isInternal = 0;
                                int.TryParse((objTempJtoken["internal"]).ToString(), out isInternal);

                                objQuatefenClassificationData.isInternal = isInternal;


                            }

                            // isInternal overrides internal when both exist; for example,
                            // {"internal":1,"isInternal":0} stores 0.
                            if (objTempJtoken["isInternal"] != null)
                            {
                                int isInternal = 0;
                                int.TryParse((objTempJtoken["isInternal"]).ToString(), out isInternal);

                                objQuatefenClassificationData.isInternal = isInternal;


                            }

                            if (objTempJtoken["fe"] != null)
                            {
                                int fe = 0;
                                int.TryParse((objTempJtoken["fe"]).ToString(), out fe);
                                objQuatefenClassificationData.fe = fe;
                            }

                            if (objTempJtoken["allow_down"] != null)
                            {
                                int allow_down = 0;
                                int.TryParse((objTempJtoken["allow_down"]).ToString(), out allow_down);
                                objQuatefenClassificationData.allow_down = allow_down;
                            }


                            // A missing a_ key is stored as 0, so these five fields are 0 unless
                            // the element supplies a numeric value.
                            if (objTempJtoken["a_e"] != null)
                            {
                                int a_e = 0;
                                int.TryParse((objTempJtoken["a_e"]).ToString(), out a_e);
                                objQuatefenClassificationData.a_e = a_e;
                            }
                            else
                                objQuatefenClassificationData.a_e = 0;

                            if (objTempJtoken["a_p"] != null)
                            {
                                int a_p = 0;
                                int.TryParse((objTempJtoken["a_p"]).ToString(), out a_p);
                                objQuatefenClassificationData.a_p = a_p;
                            }
                            else
                                objQuatefenClassificationData.a_p = 0;


                            if (objTempJtoken["a_s"] != null)
                            {
                                int a_s = 0;
                                int.TryParse((objTempJtoken["a_s"]).ToString(), out a_s);
                                objQuatefenClassificationData.a_s = a_s;
                            }
                            else
                                objQuatefenClassificationData.a_s = 0;

                            if (objTempJtoken["a_c"] != null)
                            {
                                int a_c = 0;
                                int.TryParse((objTempJtoken["a_c"]).ToString(), out a_c);
                                objQuatefenClassificationData.a_c = a_c;
                            }
                            else
                                objQuatefenClassificationData.a_c = 0;

                            if (objTempJtoken["a_w"] != null)
                            {
                                int a_w = 0;
                                int.TryParse((objTempJtoken["a_w"]).ToString(), out a_w);
                                objQuatefenClassificationData.a_w = a_w;
                            }
                            else
                                objQuatefenClassificationData.a_w = 0;

                            if (objTempJtoken["Revocable"] != null)
                            {
                                int Revocable = 0;
                                int.TryParse((objTempJtoken["Revocable"]).ToString(), out Revocable);
                                objQuatefenClassificationData.Revocable = Revocable;
                            }

                            // Lower-casing runs on the serialized JSON before deserializing, so
                            // every string in the list comes back lower-case.
                            if (objTempJtoken["countries"] != null)
                            {
                                objQuatefenClassificationData.countries = JsonConvert.DeserializeObject<List<string>>((objTempJtoken["countries"]).ToString().ToLower());
                            }
                            if (objTempJtoken["Iprange"] != null)
                            {
                                objQuatefenClassificationData.Iprange = (objTempJtoken["Iprange"]).ToString();
                            }
                            // A missing TimeValidity or OfflineAccess is stored as "0", the same
                            // default the identity path uses.
                            if (objTempJtoken["TimeValidity"] != null)
                            {
                                objQuatefenClassificationData.TimeValidity = (objTempJtoken["TimeValidity"]).ToString();
                            }
                            else
                                objQuatefenClassificationData.TimeValidity = "0";
                            if (objTempJtoken["OfflineAccess"] != null)
                            {
                                objQuatefenClassificationData.OfflineAccess = (objTempJtoken["OfflineAccess"]).ToString();
                            }
                            else
                                objQuatefenClassificationData.OfflineAccess = "0";

                            // Entries are appended in source-array order, with no sorting by index
                            // and no duplicate check, so two elements with the same index are both
                            // kept.
                            ListClassificatonData.Add(objQuatefenClassificationData);
                        }

                    }
                }
            }
            catch (Exception exc)
            {
                // On failure the exception is logged under the GWPService source, and the possibly
                // partial list is returned.
                KHelper.fnCaptureExceptionToLogs("GWPService", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
                KHelper.fnCaptureInfoToLogs("Error in GWPService KDRM: GetClassificationDataForCorporateId() " + exc.Message, false, "");
            }

            return ListClassificatonData;
        }
    }
}
