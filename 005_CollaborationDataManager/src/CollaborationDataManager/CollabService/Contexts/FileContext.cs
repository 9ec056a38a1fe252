/*
 * Records an audit entry for a folder download and reports whether it was written. The JSON
 * parameter string supplies the domain, identity, payload and identity type, which are turned into
 * an audit document. When the call is flagged as coming from the REST API, that document is
 * replaced by an API-download action that carries the caller IP. The entry is written only when
 * settings exist for the domain and identity type. The serialized ReturnObject has its success
 * flag set only after the audit write returns.
 */
using ConfigReader;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace CollabService
{
    public partial class FileContext
    {

        private string fnDownloadFolder(string strParameters, MongoClientSettings setting = null)
        {
            ReturnObject retObj = new ReturnObject(false, null, null);
            try
            {
                dynamic jObject = JsonConvert.DeserializeObject(strParameters);
                if (jObject != null)
                {
                    string strDomainId = jObject.DomainId;
                    string strIdentity = jObject.Identity;
                    string strJson = jObject.StrJson;
                    int iIdentityType = jObject.IdentityType;

                    bool bFromRestApi = false;
                    string strFromIp = "";
                    // FromRestApi and FromIP are optional; any exception while reading them keeps
                    // the defaults, meaning not an API call and an empty IP.
                    try
                    {
                        if (jObject.FromRestApi == "1")
                        {
                            bFromRestApi = true;
                        }

                        strFromIp = jObject.FromIP;
                    }
                    catch (Exception)
                    {

                    }

                    AuditDoc audit = new AuditDoc()
                    {
                        Action = "download_folder",
                        ActionOn = DateTime.UtcNow,
                        NewDataJson = strJson,
                        OldDataJson = "",
                        ActionBy = strIdentity,
                    };
                    if (bFromRestApi)
                    {
                        JObject oldJObj = new JObject();
                        oldJObj["from_ip"] = strFromIp;
                        // The whole audit is rebuilt, and the caller IP is stored as a JSON object
                        // in OldDataJson.
                        audit = new AuditDoc()
                        {
                            Action = "download_file_by_api",
                            ActionOn = DateTime.UtcNow,
                            NewDataJson = strJson,
                            OldDataJson = oldJObj.ToString(),
                            ActionBy = strIdentity,
                        };
                    }
                    if (SettingContext.fnIsSettingAvailable(strDomainId, iIdentityType))
                    {
                        string strDBName = string.Empty;
                        // Type 1 shares one database, while type 0 derives the name from the
                        // domain, e.g. "a.b.com" becomes "a_b_com". Any other type leaves the name
                        // empty.
                        if (iIdentityType == 1)
                            strDBName = "individual_users_db";
                        else if (iIdentityType == 0)
                            strDBName = strDomainId.Replace('.', '_');
                        // Settings passed in by the caller take precedence over those looked up by
                        // database name.
                        if (setting == null)
                        {
                            setting = CollabConstants.fnGetClientSettings(strDBName);
                        }
                        IMongoDatabase db = new MongoClient(setting).GetDatabase(strDBName);
                        AuditContext.fnAddAuditEntryV2(audit, db.DatabaseNamespace.DatabaseName, setting);
                        retObj = new ReturnObject(true, null, null);
                    }
                }
            }
            catch (Exception)
            {
            }
            return JsonConvert.SerializeObject(retObj);

        }
    }
}
