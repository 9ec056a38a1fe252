using System;
using System.Reflection;
using KHelperFunctions;
using MySql.Data.MySqlClient;

namespace GWPSecureService
{
    /// <summary>
    /// Licensing configuration of an identity: the licence (Base64 of its JSON) stored in licensing_configuration
    /// for its keys, or else for its whole corporate (keys_id 0). "" when none is stored.
    /// </summary>
    public static class LicensingFunctions
    {
        public static string fnGetLicensingConfiguration(long lKeysId, long lCorporateId, MySqlConnection objConnection, string strSiteName)
        {
            string strConfiguration = "";
            try
            {
                using (MySqlCommand objCommand = new MySqlCommand("SELECT configuration FROM licensing_configuration WHERE corporate_id=@corporate_id " +
                    "AND keys_id IN (@keys_id, 0) ORDER BY keys_id DESC LIMIT 1", objConnection))
                {
                    objCommand.Parameters.AddWithValue("@corporate_id", lCorporateId);
                    objCommand.Parameters.AddWithValue("@keys_id", lKeysId);
                    object objValue = objCommand.ExecuteScalar();
                    strConfiguration = objValue == null || objValue == DBNull.Value ? "" : objValue.ToString();
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GWPSecureService", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strSiteName, "");
            }
            return strConfiguration;
        }
    }
}
