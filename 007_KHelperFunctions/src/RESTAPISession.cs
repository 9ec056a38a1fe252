/*
 * Issues, checks, extends and ends API sessions for an identity. A session is a random session key
 * plus a short numeric or database id, and the caller gets both as "id|key". In appliance mode the
 * private key is encrypted with the session key and written to sessiontoken_<id>.api in a
 * per-identity folder under the temporary work folder, next to an encrypted metadata file of
 * timeout#expiry#ipranges. In cloud mode the same data goes into an api_session row. Generation
 * clears older .api files (or the identity's rows), and each successful validation pushes the
 * expiry out by one timeout period. Every entry point confines paths to its base folder with
 * fnIsWithinFolder and checks the caller's address with ValidateHostIPAddress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KHelperFunctions
{
    using System.IO;
    using System.Net;

    using ConfigReader;
    using KSecure;

    using MySql.Data.MySqlClient;

    using Newtonsoft.Json.Linq;

    using Console = System.Console;
    using File = System.IO.File;
    using Path = System.IO.Path;
    /// <summary>
    /// The class is static-only and has no fields. Shared state is kept on disk or in the
    /// api_session table, so it survives between calls, and any two methods working on the same
    /// identity meet through the same folder or row.
    /// </summary>
    public class RESTAPISession
    {
        /// <summary>
        /// Builds a session around a private key that the caller supplies, instead of decrypting
        /// one from an API-key file. On success it returns "id|key" and leaves strErrorCode empty.
        /// When the IP check fails or an exception is caught it returns an empty string, with
        /// strErrorCode naming the reason where one was set. Timeout and IP ranges come from the
        /// appliance-wide settings file, so every identity shares the same limits.
        /// </summary>
        public static string GenerateSessionTokenForDesktop(string strEmail, string strIPAddress, string strPrivateKey, out string strErrorCode)
        {
            string strSessionKey = string.Empty;
            string strAPISessionId = string.Empty;
            string strSessionExpiry = string.Empty;
            string strIPRanges = string.Empty;
            bool bStatus = false;
            string strReturnValue = string.Empty;
            strErrorCode = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering into GenerateSessionTokenForDesktop", false, "");
                // Get session expiry time, IP ranges
                bStatus = fnGetSessionExpiryAndIPRanges(strEmail, out strSessionExpiry, out strIPRanges);
                // The status from the settings read is not used as a gate, because both branches
                // of the IP check below overwrite bStatus. A missing or unreadable settings file
                // therefore only means a 30-minute timeout and no IP ranges.
                if (string.IsNullOrEmpty(strSessionExpiry))
                {
                    strSessionExpiry = "30";
                }

                //check IP ranges
                if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                {
                    // The range check runs only when both the configured ranges and the caller's
                    // address are non-empty. ValidateHostIPAddress rethrows parse errors, so a
                    // malformed address lands in the catch below and the method returns an empty
                    // string.
                    if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                    {
                        strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                        KHelper.fnCaptureInfoToLogs("In GenerateSessionTokenForDesktop: Consumer's IP address is not in permitted IP ranges, Identity: " + strEmail, false, "");
                        bStatus = false;
                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("In GenerateSessionTokenForDesktop: consumer's IP adress is within permited IP ranges", false, "");
                        bStatus = true;
                    }
                }
                else
                {
                    // This branch also covers ranges that are set while the caller passed no
                    // address, so an empty strIPAddress skips the range restriction.
                    KHelper.fnCaptureInfoToLogs("In GenerateSessionToken: IP ranges are not set for the group", false, "");
                    bStatus = true;
                }

                if (bStatus)
                {
                    // The random string is the symmetric key for both session files and is handed
                    // back to the caller as the second half of the result. Later calls need it to
                    // decrypt anything for this session.
                    strSessionKey = KHelper.fnRandomString(20, true);
                    int iSessionExpiryTime;
                    // TryParse leaves 0 when parsing fails, so "abc" becomes 0 and is replaced by
                    // 30 below. "-5" also becomes 30, and "45" stays 45. The untouched string
                    // strSessionExpiry, not this number, is what goes into the metadata.
                    int.TryParse(strSessionExpiry, out iSessionExpiryTime);
                    if (iSessionExpiryTime <= 0)
                    {
                        iSessionExpiryTime = 30;
                    }

                    string strEncryptedPvtKey = "";

                    if (!string.IsNullOrEmpty(strPrivateKey))
                    {
                        // The private key is stored only in this encrypted form. Decrypting it
                        // needs the session key returned to the caller.
                        strEncryptedPvtKey = Symm.Encrypt(strPrivateKey, strSessionKey);
                        // The session root is <temporaryworkfolder>/api_session and is created on
                        // first use. Each identity gets a subfolder below it.
                        string strAPISessionFolder = Path.Combine(ConfigReader.fnReadWebConfigData("temporaryworkfolder", ""), "api_session");
                        if (!Directory.Exists(strAPISessionFolder))
                        {
                            Directory.CreateDirectory(strAPISessionFolder);
                        }

                        string strAPISessionBaseFolder = strAPISessionFolder;
                        strAPISessionFolder = Path.Combine(strAPISessionFolder, strEmail);
                        // The identity becomes a folder name, so a value such as "../other" would
                        // resolve outside api_session. The containment check rejects that before
                        // anything is created or deleted.
                        if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder))
                        {
                            strErrorCode = KReturnCodes.API_ERROR_FAILED_TO_GENERATE_SESSION_TOKEN;
                            bStatus = false;
                            // The exception is caught by the outer handler of this method. It is
                            // logged there, bStatus is already false, and the method returns an
                            // empty string with the error code set just above.
                            throw new ArgumentException("Invalid identity: " + strEmail);
                        }
                        if (!Directory.Exists(strAPISessionFolder))
                        {
                            Directory.CreateDirectory(strAPISessionFolder);
                        }
                        // clear directory
                        string[] files = Directory.GetFiles(strAPISessionFolder, "*.api");
                        Random rnd;
                        int iRandomNumber;
                        string strSessionTokenMetadataFilePath;
                        string strSessionTokenMetadataFileContent;
                        DateTime dt;

                        // Clearing every .api file in the identity folder ends any earlier session
                        // for that identity, so only one session per identity is live at a time.
                        // license.api is kept because the validators later read it from this same
                        // folder.
                        foreach (string file in files)
                        {

                            FileInfo finfo = new FileInfo(file);
                            if (finfo.Name == "license.api")
                            {
                                continue;
                            }
                            try
                            {
                                // A delete that fails is swallowed, so a locked old token file
                                // stays behind. This does not stop the new session from being
                                // written.
                                File.Delete(file);
                            }
                            catch (Exception exdel)
                            {
                                // Delete throwing an Exception. Might be the file is opened in another application, Let's ignore this.
                            }
                        }

                        // Write encrypted private key to session token file
                        rnd = new Random();
                        // The id is drawn from 0 to 99999 with a new Random instance. Ids can
                        // repeat over time, but the folder was just cleared, so a repeat here only
                        // overwrites files of the same identity.
                        iRandomNumber = rnd.Next(0, 100000);
                        // "D5" pads to five digits, so 42 becomes "00042" and 99999 stays "99999".
                        // The validators rebuild the file names from this exact string.
                        strAPISessionId = iRandomNumber.ToString("D5");
                        // The file name pairs with the metadata file by id. Validators find both
                        // by combining the caller's id with these fixed prefixes.
                        File.WriteAllText(Path.Combine(strAPISessionFolder, "sessiontoken_" + strAPISessionId + ".api"), strEncryptedPvtKey);

                        // Write Session Token Metadata file.
                        strSessionTokenMetadataFilePath = Path.Combine(strAPISessionFolder, "sessiontoken_metadata_" + strAPISessionId + ".api");
                        dt = DateTime.UtcNow;
                        dt = dt.AddMinutes(iSessionExpiryTime);
                        // The expiry is stored with the default DateTime.ToString, which drops
                        // fractional seconds and follows the current culture. The validators parse
                        // it back with DateTime.Parse under the same culture.
                        strSessionTokenMetadataFileContent = dt.ToString();
                        // The plaintext layout is timeout#expiry#ipranges. For example, timeout
                        // "30" issued at 10:00 UTC gives "30#<10:30 UTC as text>#<ranges>". The
                        // validators split on '#' and require exactly three parts.
                        strSessionTokenMetadataFileContent = strSessionExpiry + "#" + strSessionTokenMetadataFileContent + "#" + strIPRanges;
                        // The metadata is encrypted with the same session key as the private key.
                        // Only a caller holding that key can read or extend it.
                        strSessionTokenMetadataFileContent = Symm.Encrypt(strSessionTokenMetadataFileContent, strSessionKey);
                        File.WriteAllText(strSessionTokenMetadataFilePath, strSessionTokenMetadataFileContent);
                    }
                    else
                    {
                        // Without a private key no session files are written, but the session id
                        // stays empty while the random key is already set.
                        strErrorCode = KReturnCodes.API_ERROR_PRIVATE_KEY_IS_EMPTY;
                    }
                }
                else
                {
                    // Reached only when the IP check set bStatus to false, so the IP-range code
                    // assigned earlier is replaced by this generic code.
                    strErrorCode = KReturnCodes.API_ERROR_FAILED_TO_GENERATE_SESSION_TOKEN;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the ArgumentException thrown for a bad identity, ends
                // here. The result then depends on bStatus at the moment of the throw.
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            // Return the result.
            if (bStatus)
            {
                // Example result: id "00042" with key K gives "00042|K". The caller must send both
                // parts back to the validators.
                strReturnValue = strAPISessionId + "|" + strSessionKey;
            }

            return strReturnValue;
        }

        /// <summary>
        /// Creates an appliance session by decrypting the identity's stored private key with the
        /// supplied API token. Shared timeout and IP ranges come from the appliance settings file,
        /// and the IP check runs before the token is examined. It returns "id|key" on success and
        /// an empty string otherwise, with strErrorCode from whichever step failed.
        /// </summary>
        public static string GenerateSessionToken(string strAPIToken, string strEmail, string strIPAddress, out string strErrorCode)
        {
            string strSessionKey = string.Empty;
            string strAPISessionId = string.Empty;
            string strSessionExpiry = string.Empty;
            string strIPRanges = string.Empty;
            bool bStatus = false;
            string strReturnValue = string.Empty;
            strErrorCode = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering into GenerateSessionToken", false, "");
                // Get session expiry time, IP ranges
                bStatus = fnGetSessionExpiryAndIPRanges(strEmail, out strSessionExpiry, out strIPRanges);
                // The fallback matters only for the string handed to
                // fnGenerateSessionTokenOnAppliance, which stores it in the metadata and parses it
                // again itself.
                if (string.IsNullOrEmpty(strSessionExpiry))
                {
                    strSessionExpiry = "30";
                }

                //check IP ranges
                if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                {
                    // The check is skipped when either the ranges or the caller's address is
                    // empty, the same rule the desktop variant applies.
                    if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                    {
                        strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                        KHelper.fnCaptureInfoToLogs("In GenerateSessionToken: Consumer's IP address is not in permitted IP ranges, Identity: " + strEmail, false, "");
                        bStatus = false;
                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("In GenerateSessionToken: consumer's IP adress is within permited IP ranges", false, "");
                        bStatus = true;
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In GenerateSessionToken: IP ranges are not set for the group", false, "");
                    bStatus = true;
                }

                // Only after the IP check passes is the API token tried. The appliance helper then
                // sets the session key, id and error code through its out parameters, and its
                // return value decides whether "id|key" is built.
                if (bStatus)
                {
                    // Validate API token and email address
                    bStatus= fnGenerateSessionTokenOnAppliance(strEmail, strAPIToken, strSessionExpiry, strIPRanges, out strSessionKey, out strAPISessionId, out strErrorCode);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the appliance helper is logged here, and bStatus keeps
                // whatever value it had before the throw.
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            // Return the result.
            if (bStatus)
            {
                // Example: id "07311" with key K gives "07311|K".
                strReturnValue =  strAPISessionId + "|" + strSessionKey;
            }

            return strReturnValue;
        }

        /// <summary>
        /// Reads the appliance-wide session settings from SESSION_TOKEN_INFO in the configured
        /// appliance folder. The file is decrypted with SymmIOS and a fixed constant, and its
        /// plaintext must be exactly two '#'-separated parts: timeout and IP ranges. It returns
        /// true only when both were extracted. On any other path both outs are empty strings, and
        /// exceptions are logged rather than thrown.
        /// </summary>
        public static bool fnGetSessionExpiryAndIPRanges(string strEmail, out string strSessionExpiry, out string strIPRanges)
        {
            strSessionExpiry = "";
            strIPRanges = "";
            bool bStatus = false;
            string strDecryptedSessionTokenDetails = "";
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering into fnGetSessionExpiryAndIPRanges of Appliance", false, "");
                
                // Get the appliance base folder
                string strApplianceFolder = ConfigReader.fnReadWebConfigData("appliancefolder", "");
                // An empty or missing appliance folder is treated as "no settings", not as an
                // error, and both outs stay empty.
                if (!string.IsNullOrEmpty(strApplianceFolder) && Directory.Exists(strApplianceFolder))
                {
                    // Get session expiry file
                    string strSessionTokenDetailsFile = Path.Combine(strApplianceFolder, "SESSION_TOKEN_INFO");
                    if (File.Exists(strSessionTokenDetailsFile))
                    {
                        string strEncryptedSessionTokenDetails = "";
                        // The file is opened read-only with FileShare.Read, so other readers can
                        // open it at the same time.
                        using (FileStream f = new FileStream(strSessionTokenDetailsFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                        {
                            using (StreamReader r = new StreamReader(f))
                            {
                                strEncryptedSessionTokenDetails = r.ReadToEnd();
                            }
                        }

                        if (!string.IsNullOrEmpty(strEncryptedSessionTokenDetails))
                        {
                            // A failed decryption leaves the outs empty and the result false,
                            // without a log entry.
                            if (SymmIOS.Decrypt(strEncryptedSessionTokenDetails, KSecure.Constants.IOSEXCHANGE, out strDecryptedSessionTokenDetails))
                            {
                                string[] arrDecryptedSessionTokenDetails = strDecryptedSessionTokenDetails.Split('#');
                                // format strDecryptedSessionTokenDetails: SessionExpiry#IPRanges
                                if (arrDecryptedSessionTokenDetails.Length == 2)
                                {
                                    strSessionExpiry = arrDecryptedSessionTokenDetails[0];
                                    strIPRanges = arrDecryptedSessionTokenDetails[1];
                                    bStatus = true;
                                }
                            }
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("In fnGetSessionExpiryAndIPRanges: Encrypted session token details are empty", false, "");
                        }
                    }
                    else
                    {
                        // This branch is taken when the settings file does not exist, not when it
                        // is empty.
                        KHelper.fnCaptureInfoToLogs("In fnGetSessionExpiryAndIPRanges: strSessionTokenDetails file is empty : " + strSessionTokenDetailsFile, false, "");
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In fnGetSessionExpiryAndIPRanges: ApplianceFolder empty or doesn't exist", false, "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bStatus;
        }

        /// <summary>
        /// The cloud form of session creation. It finds the identity's stored .api key file in the
        /// quatefen_store database and decrypts it with the API token to get the private key. It
        /// then re-encrypts that key with a fresh random session key and replaces the identity's
        /// api_session rows in quatefendb with one new row. The row's auto-increment id becomes the
        /// session id, and the method returns true only when that id is positive.
        /// </summary>
        private static bool fnGenerateSessionTokenOnCloud(string strEmail, string strAPIToken, string strSessionExpiryTime, string strIPRanges, out string strRandomKey, out string strAPISessionId, out string strErrorCode)
        {
            bool bStatus = false;
            string strEncryptedAPIToken = string.Empty;
            string strKeyFilesId = string.Empty;
            strRandomKey = string.Empty;
            strAPISessionId = string.Empty;
            strErrorCode = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering into fnGenerateSessionTokenOnCloud", false, "");
                // Two connection strings are used: key files are read from this store, and
                // sessions and licensing are written through the quatefendb connection opened
                // later.
                string strCon = ConfigReader.fnReadConnectionString("quatefen_store");

                // An empty token or identity is rejected before any database work, with only a log
                // entry and no error code.
                if (!string.IsNullOrEmpty(strAPIToken) && !string.IsNullOrEmpty(strEmail))
                {
                    using (MySqlConnection conn = new MySqlConnection(strCon))
                    {
                        conn.Open();
                        using (MySqlCommand command = new MySqlCommand("select * from keyfiles where email=@email", conn))
                        {
                            command.Parameters.AddWithValue("@email", strEmail);

                            // Only the first row whose relative_path ends in ".api" is used. Its
                            // data column holds the encrypted key as UTF-8 bytes, and its
                            // keyfiles_id links the session rows.
                            MySqlDataReader reader = command.ExecuteReader();
                            while (reader.Read())
                            {
                                if (reader["relative_path"].ToString().EndsWith(".api"))
                                {
                                    byte[] bytesApiToken = (byte[])reader["data"];
                                    // The blob is turned back into text because Symm.Decrypt takes
                                    // a string ciphertext.
                                    strEncryptedAPIToken = Encoding.UTF8.GetString(bytesApiToken);
                                    strKeyFilesId = reader["keyfiles_id"].ToString();
                                    break;
                                }
                            }

                            reader.Close();
                        }
                    }
                    strCon = ConfigReader.fnReadConnectionString("quatefendb");
                    using (MySqlConnection conn = new MySqlConnection(strCon))
                    {
                        // When no .api key file was found, both values are empty, nothing happens
                        // here and the method returns false with no error code.
                        if (!string.IsNullOrEmpty(strEncryptedAPIToken) && !string.IsNullOrEmpty(strKeyFilesId))
                        {
                            conn.Open();
                            string strPvtKey = "";
                            // Decrypt pvt key using API token
                            if (Symm.Decrypt(strEncryptedAPIToken, strAPIToken, out strPvtKey) && !string.IsNullOrEmpty(strPvtKey))
                            {

                                // This random string is the session key. It encrypts the private
                                // key and the licence details and is returned as strRandomKey.
                                strRandomKey = KHelper.fnRandomString(20, true);
                                int iSessionExpiryTime;
                                // A timeout that does not parse, or parses to 0 or less, becomes
                                // 30 minutes. The original string is still stored in the timeout
                                // column.
                                int.TryParse(strSessionExpiryTime, out iSessionExpiryTime);
                                if (iSessionExpiryTime <= 0)
                                {
                                    iSessionExpiryTime = 30;
                                }
                                string strEncryptedpvtKey = Symm.Encrypt(strPvtKey, strRandomKey);
                                using (MySqlCommand comm = new MySqlCommand("delete from api_session where keyfiles_id=@keyfilesid", conn))
                                {
                                    comm.Parameters.AddWithValue("@keyfilesid", strKeyFilesId);

                                    // Zero deleted rows is normal for a first session, so it is
                                    // logged and processing continues.
                                    if (comm.ExecuteNonQuery() <= 0)
                                    {
                                        // no session token Id found
                                        KHelper.fnCaptureInfoToLogs("In fnGenerateSessionTokenOnCloud: unable to delete previous sesion records", false, "");
                                    }
                                }


                                // The licence lookup reuses the open quatefendb connection. An
                                // empty result is stored as an empty lic_details value.
                                string strLicenseInfo = getLicensingDetails(strEmail, conn);

                                if (!string.IsNullOrEmpty(strLicenseInfo))
                                {
                                    // Licence details are encrypted with the session key, so the
                                    // same key later decrypts both the private key and the licence
                                    // data.
                                    strLicenseInfo = Symm.Encrypt(strLicenseInfo, strRandomKey);
                                }
                                else
                                {
                                    KHelper.fnCaptureInfoToLogs("In fnGenerateSessionTokenOnCloud: strLicenseInfo is empty", false, "");
                                }

                                // The INSERT and "SELECT last_insert_id()" run as one command on
                                // one connection, so ExecuteScalar returns the id generated by
                                // this insert.
                                using (MySqlCommand com = new MySqlCommand("INSERT INTO api_session (keyfiles_id, data,lic_details,timeout,ipranges,expiry,created,modified) VALUES (@keyfilesid, @encryptedpvtkey,@lic_details,@timeout,@ipranges,@expiry,@created,@modified);" + "SELECT last_insert_id();", conn))
                                {
                                    com.Parameters.AddWithValue("@keyfilesid", strKeyFilesId);
                                    com.Parameters.AddWithValue("@encryptedpvtkey", strEncryptedpvtKey);
                                    com.Parameters.AddWithValue("@lic_details", strLicenseInfo);
                                    com.Parameters.AddWithValue("@timeout", strSessionExpiryTime);
                                    com.Parameters.AddWithValue("@ipranges", strIPRanges);
                                    // The expiry is stored in UTC as now plus the parsed timeout.
                                    // For example, 10:00 UTC with timeout 30 gives 10:30 UTC, and
                                    // the cloud validators compare it against DateTime.UtcNow.
                                    com.Parameters.AddWithValue("@expiry", DateTime.UtcNow.AddMinutes(iSessionExpiryTime));
                                    com.Parameters.AddWithValue("@created", DateTime.UtcNow);
                                    com.Parameters.AddWithValue("@modified", DateTime.UtcNow);
                                    // A positive id marks success and becomes the session id
                                    // string handed back to the caller.
                                    int insert_id = Convert.ToInt32(com.ExecuteScalar());
                                    if (insert_id > 0)
                                    {
                                        strAPISessionId = insert_id.ToString();
                                        bStatus = true;
                                    }
                                }
                            }
                            else
                            {
                                // A decryption failure or an empty result both mean the token does
                                // not open this identity's key file.
                                strErrorCode = "Invalid API token";
                                KHelper.fnCaptureInfoToLogs("In fnGenerateSessionTokenOnCloud: Invalid API token, couldn't generate session token", false, "");
                            }
                        }
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In fnGenerateSessionTokenOnCloud: API token or identity is empty", false, "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }

            return bStatus;
        }

        /// <summary>
        /// The appliance form of session creation. It reads
        /// &lt;individualfolder&gt;/&lt;identity&gt;_apikey.api and decrypts it with the API token
        /// to get the private key. It then clears the identity's earlier session files and writes a
        /// new encrypted session-key file and metadata file. On success it returns true and sets
        /// the session key and five-digit id. Failures set "Invalid identity" or "Invalid API
        /// token" as the error code, and exceptions are logged.
        /// </summary>
        private static bool fnGenerateSessionTokenOnAppliance(string strEmail, string strAPIToken, string strSessionExpiryTime, string strIPRanges, out string strRandomKey, out string strAPISessionId, out string strErrorCode)
        {
            bool bStatus = false;
            strRandomKey = string.Empty;
            strAPISessionId = string.Empty;
            strErrorCode = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering in to fnGenerateSessionTokenOnAppliance", false, "");

                // A separator is appended so the key file path is a simple concatenation of
                // folder, identity and "_apikey.api".
                string strIndividualFolder = ConfigReader.fnReadWebConfigData("individualfolder", "") + Path.DirectorySeparatorChar;
                string strPvtRsaPath01 = strIndividualFolder + strEmail + "_apikey.api";
                // The containment check keeps an identity containing "..\" or "../" from reaching
                // a file outside the individual folder. A missing file leads to the "Invalid
                // identity" branch.
                if (!string.IsNullOrEmpty(strPvtRsaPath01) && fnIsWithinFolder(strIndividualFolder, strPvtRsaPath01) && File.Exists(strPvtRsaPath01))
                {
                    string strEncryptedPvtKey = "";
                    using (FileStream f = new FileStream(strPvtRsaPath01, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader r = new StreamReader(f))
                        {
                            strEncryptedPvtKey = r.ReadToEnd();
                        }
                    }
                    // Decrypt pvt key using apikey, 
                    string strPvtKey = "";
                    // Decryption must succeed and yield a non-empty key; otherwise the API token
                    // is treated as invalid.
                    if (Symm.Decrypt(strEncryptedPvtKey, strAPIToken, out strPvtKey) && !string.IsNullOrEmpty(strPvtKey))
                    {

                        strRandomKey = KHelper.fnRandomString(20, true);
                        int iSessionExpiryTime;
                        int.TryParse(strSessionExpiryTime, out iSessionExpiryTime);
                        if (iSessionExpiryTime <= 0)
                        {
                            iSessionExpiryTime = 30;
                        }
                        string strEncryptedpvtKey = Symm.Encrypt(strPvtKey, strRandomKey);
                        // The same per-identity folder layout as the desktop variant is used, so
                        // both flows and the validators share files.
                        string strAPISessionFolder = Path.Combine(ConfigReader.fnReadWebConfigData("temporaryworkfolder", ""), "api_session");
                        if (!Directory.Exists(strAPISessionFolder))
                        {
                            Directory.CreateDirectory(strAPISessionFolder);
                        }

                        string strAPISessionBaseFolder = strAPISessionFolder;
                        strAPISessionFolder = Path.Combine(strAPISessionFolder, strEmail);
                        // The error code is set before throwing. The outer catch logs the
                        // exception, and the caller still sees "Invalid identity" with a false
                        // result.
                        if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder))
                        {
                            strErrorCode = "Invalid identity";
                            throw new ArgumentException("Invalid identity: " + strEmail);
                        }
                        if (!Directory.Exists(strAPISessionFolder))
                        {
                            Directory.CreateDirectory(strAPISessionFolder);
                        }
                        // clear directory
                        string[] files = Directory.GetFiles(strAPISessionFolder, "*.api");
                        // All .api files except license.api are removed, ending any earlier
                        // session of this identity before the new id is issued.
                        foreach (string file in files)
                        {

                            FileInfo finfo = new FileInfo(file);
                            if (finfo.Name == "license.api")
                            {
                                continue;
                            }
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception exdel)
                            {
                                // Delete throwing an Exception. Might be the file is opened in another application, Let's ignore this.
                            }
                        }

                        // Write encrypted private key to session token file
                        Random rnd = new Random();
                        int iRandomNumber = rnd.Next(0, 100000);
                        // Zero-padded to five digits, so 7 becomes "00007". Validators must
                        // receive this exact string to find the files.
                        strAPISessionId = iRandomNumber.ToString("D5");


                        File.WriteAllText(Path.Combine(strAPISessionFolder, "sessiontoken_" + strAPISessionId + ".api"), strEncryptedpvtKey);

                        // Write Session Token Metadata file.
                        string strSessionTokenMetadataFilePath = Path.Combine(strAPISessionFolder, "sessiontoken_metadata_" + strAPISessionId + ".api");
                        DateTime dt = DateTime.UtcNow;
                        dt = dt.AddMinutes(iSessionExpiryTime);
                        string strSessionTokenMetadataFileContent = dt.ToString();
                        // The metadata is written as timeout#expiry#ipranges. For example, a
                        // timeout of "30" at 09:00 UTC stores "30#<09:30 as text>#<ranges>",
                        // encrypted with the session key.
                        strSessionTokenMetadataFileContent = strSessionExpiryTime + "#" + strSessionTokenMetadataFileContent + "#" + strIPRanges;
                        strSessionTokenMetadataFileContent = Symm.Encrypt(strSessionTokenMetadataFileContent, strRandomKey);
                        File.WriteAllText(strSessionTokenMetadataFilePath, strSessionTokenMetadataFileContent);
                        // Success is reported only after both files are written. An exception from
                        // either write leaves bStatus false.
                        bStatus = true;

                    }
                    else
                    {
                        strErrorCode = "Invalid API token";
                        KHelper.fnCaptureInfoToLogs("In fnGenerateSessionTokenOnAppliance: Unable to decrypt key", false, "");
                    }
                }
                else
                {
                    // This branch covers a missing key file and a path rejected by the containment
                    // check alike.
                    strErrorCode = "Invalid identity";
                    KHelper.fnCaptureInfoToLogs("In fnGenerateSessionTokenOnAppliance: Invalid Email, couldn't generate session token", false, "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }

            return bStatus;
        }
        /// <summary>
        /// Writes the timeout and IP ranges into separate files, SessionExpiry and IPRanges, in a
        /// folder named after the session key inside the identity folder. Each value is encrypted
        /// with SymmIOS and a fixed constant, and any existing file is removed first. It returns
        /// true after both writes, and exceptions are logged with a false result.
        /// </summary>
        private static bool saveSessionExpiryAndIPRangesToFile(string strEmail, string strSessionKey, string strSessionExpiry, string strIPRanges)
        {
            bool bStatus = false;
            try
            {
                string strAPISessionBaseFolder = Path.Combine(ConfigReader.fnReadWebConfigData("temporaryWorkFolder", ""), "api_session");
                string strAPISessionFolder = Path.Combine(strAPISessionBaseFolder, strEmail);
                string strSessionKeyFolder = Path.Combine(strAPISessionFolder, strSessionKey);
                // Both the identity and the session key become path segments, so each level is
                // checked for containment before any folder is created.
                if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder) || !fnIsWithinFolder(strAPISessionFolder, strSessionKeyFolder))
                {
                    throw new ArgumentException("Invalid identity or session key");
                }

                if (!Directory.Exists(strAPISessionFolder))
                {
                    Directory.CreateDirectory(strAPISessionFolder);
                }

                // From here on, the session-key folder is the target for both files.
                strAPISessionFolder = strSessionKeyFolder;
                if (!Directory.Exists(strAPISessionFolder))
                {
                    Directory.CreateDirectory(strAPISessionFolder);
                }

                string strSessionExpiryFilePath = Path.Combine(strAPISessionFolder, "SessionExpiry");

                if (File.Exists(strSessionExpiryFilePath))
                {
                    try
                    {
                        // A file that cannot be deleted is left in place. File.WriteAllText below
                        // then tries to overwrite it and throws into the outer catch if it still
                        // cannot.
                        File.Delete(strSessionExpiryFilePath);
                    }
                    catch(Exception exd)
                    {
                        // Ignore the Exception
                    }
                }

                // Encrypt session expiry value and write to a file
                strSessionExpiry = SymmIOS.Encrypt(strSessionExpiry, KSecure.Constants.IOSEXCHANGE);
                // The file holds the encrypted timeout string, not a computed expiry time.
                File.WriteAllText(strSessionExpiryFilePath, strSessionExpiry);

                // Save IP ranges to the session folder
                string strSessionIPRangesFilePath = Path.Combine(strAPISessionFolder, "IPRanges");

                if (File.Exists(strSessionIPRangesFilePath))
                {
                    try
                    {
                        File.Delete(strSessionIPRangesFilePath);
                    }
                    catch (Exception exd)
                    {
                        // Ignore the Exception
                    }
                }

                // Encrypt IP ranges and write to a file
                strIPRanges = SymmIOS.Encrypt(strIPRanges, KSecure.Constants.IOSEXCHANGE);
                // A null or empty ranges string is still encrypted and written, so the file always
                // exists after success.
                File.WriteAllText(strSessionIPRangesFilePath, strIPRanges);
                bStatus = true;
            }
            catch(Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bStatus;
        }

        /// <summary>
        /// The public logout entry point, always handled by the appliance implementation. Any
        /// exception is rethrown unchanged, so callers see the original error rather than a false
        /// result.
        /// </summary>
        public static bool LogoutSession(string strSessionTokenId, string strSessionToken, string strEmail)
        {
            bool bStatus = false;
            try
            {
                
                bStatus = LogOutSessionOnAppliance(strSessionTokenId, strSessionToken, strEmail);
                
            }
            catch (Exception ex)
            {
                throw;
            }

            return bStatus;
        }

        /// <summary>
        /// The cloud logout. It loads the api_session row for the id and proves the caller holds
        /// the session key by decrypting the stored private key with it. Only then does it delete
        /// the row. It returns true when the delete affected at least one row, and exceptions are
        /// logged rather than thrown.
        /// </summary>
        private static bool LogOutSessionOnCloud(string strSessionTokenId, string strSessionToken)
        {
            bool bStatus = false;
            string strEncryptedSessionData = string.Empty;
            bool bIsSessionTokenValid = false;
            string strPvtKey = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering into LogOutSessionOnCloud", false, "");
                string strCon = ConfigReader.fnReadConnectionString("quatefendb");
                if (!string.IsNullOrEmpty(strSessionToken) && !string.IsNullOrEmpty(strSessionTokenId))
                {
                    using (MySqlConnection conn = new MySqlConnection(strCon))
                    {
                        conn.Open();

                        // Get the encrypted encrypted private key
                        using (MySqlCommand command = new MySqlCommand("select * from api_session where api_session_id=@sessiontokenid", conn))
                        {
                            command.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);

                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                // With no row for the id, bIsSessionTokenValid stays false and the
                                // invalid-token branch logs it.
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        strEncryptedSessionData = reader.GetString("data");
                                        // An empty data column cannot prove the token, so that row
                                        // is skipped and the next one, if any, is tried.
                                        if (!string.IsNullOrEmpty(strEncryptedSessionData))
                                        {

                                            // Decrypt encrypted pvt key using session token
                                            if (Symm.Decrypt(strEncryptedSessionData, strSessionToken, out strPvtKey) && !string.IsNullOrEmpty(strPvtKey))
                                            {
                                                // valid session token
                                                bIsSessionTokenValid = true;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            KHelper.fnCaptureInfoToLogs("In LogOutSessionOnCloud: Encrypted private key is empty, strSessionTokenId: " + strSessionTokenId, false, "");
                                        }
                                    }
                                }
                            }
                        }
                        // The row is deleted only after the key proves valid, so an id alone
                        // cannot end someone else's session.
                        if (bIsSessionTokenValid)
                        {
                            // Remove the session token entry from the api_session
                            using (MySqlCommand command = new MySqlCommand("delete from api_session where api_session_id=@api_session_id", conn))
                            {
                                command.Parameters.AddWithValue("@api_session_id", strSessionTokenId);

                                // A zero count means the row vanished between the select and the
                                // delete. It is logged and false is returned.
                                if (command.ExecuteNonQuery() > 0)
                                {
                                    bStatus = true;
                                }
                                else
                                {
                                    KHelper.fnCaptureInfoToLogs("In LogOutSessionOnCloud:  unable to logout from this session, strSessionTokenId: " + strSessionTokenId, false, "");
                                }
                            }
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("In LogOutSessionOnCloud: Invalid Sesssion token, strSessionTokenId: " + strSessionTokenId, false, "");
                        }

                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In LogOutSessionOnCloud: either session token or session toke Id is empty", false, "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bStatus;
        }

        /// <summary>
        /// The appliance logout. It deletes every .api file in the identity's session folder except
        /// license.api, which removes both the session-key and metadata files. It returns true if
        /// at least one deletion succeeded. A folder holding only license.api, or a missing folder,
        /// gives false.
        /// </summary>
        private static bool LogOutSessionOnAppliance(string strSessionTokenId, string strSessionToken, string strEmail)
        {
            bool bStatus = false;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering in to LogOutSessionOnAppliance", false, "");
                string strAPISessionBaseFolder = Path.Combine(ConfigReader.fnReadWebConfigData("temporaryworkfolder", ""), "api_session");
                string strAPISessionFolder = Path.Combine(strAPISessionBaseFolder, strEmail);
                // The identity is a path segment, so this check runs before any listing or
                // deletion. The throw is caught and logged below.
                if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder))
                {
                    throw new ArgumentException("Invalid identity: " + strEmail);
                }
                if (Directory.Exists(strAPISessionFolder))
                {
                    string[] files = Directory.GetFiles(strAPISessionFolder, "*.api");
                    foreach (string file in files)
                    {
                        FileInfo finfo = new FileInfo(file);
                        if (finfo.Name == "license.api")
                        {
                            continue;
                        }
                        try
                        {
                            File.Delete(file);
                            // bStatus turns true on the first successful delete and stays true
                            // even if later deletes fail.
                            bStatus = true;
                        }
                        catch
                        {

                        }
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In LogOutSessionOnAppliance: strAPISessionFlder doesn'exist: " + strAPISessionFolder, false, "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "", "");
            }
            return bStatus;
        }


        /// <summary>
        /// The public entry point that returns the decrypted private key of a session, always
        /// through the appliance implementation. Its outputs and exceptions are exactly those of
        /// fnGetPvtKeyFromSessionTokenOnAppliance.
        /// </summary>
        public static bool fnGetPvtKeyFromSessionToken(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails, out string strErrorCode,out string strPvtKey)
        {
            return fnGetPvtKeyFromSessionTokenOnAppliance(strSessionTokenId, strSessionToken, strEmail, strIPAddress, out strLicDetails, out strErrorCode, out strPvtKey);
        }

        /// <summary>
        /// The public entry point for checking a session without returning its key. It defers
        /// entirely to the appliance implementation, which also extends the session on success.
        /// </summary>
        public static bool ValidateSessionToken(string strSessionTokenId, string strSessionToken, string strEmail,string strIPAddress,out string strLicDetails,out string strErrorCode)
        {
            return ValidateSessionTokenOnAppliance(strSessionTokenId, strSessionToken, strEmail, strIPAddress, out strLicDetails, out strErrorCode);
        }

        public static bool GetPvtKeysFromSessionToken(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails, out string strErrorCode, out List<string> lstPrivateKeys)
        {
            // The list created here is replaced when the callee assigns its own out list, so
            // callers always receive the callee's instance.
            lstPrivateKeys = new List<string>();
            return fnGetPvtKeysFromSessionTokenOnAppliance(strSessionTokenId, strSessionToken, strEmail, strIPAddress, out strLicDetails, out strErrorCode, out lstPrivateKeys);
            
        }

        /// <summary>
        /// The cloud form of key retrieval that returns the private key in a list. It loads the
        /// api_session row, proves the token by decrypting the stored key with it, rejects expired
        /// sessions, and pushes the expiry out by one timeout. It then applies the IP ranges stored
        /// in the row. The key is added to the list as soon as it decrypts, so callers must go by
        /// the return value. Exceptions propagate to the caller.
        /// </summary>
        public static bool fnGetPvtKeysFromSessionTokenOnCloud(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails, out string strErrorCode, out List<string> lstPrivateKeys)
        {
            lstPrivateKeys = new List<string>();
            bool bStatus = false;
            string strSessionExpiryTime = "30";
            int iSessionExpiryTime = 30;
            string strIPRanges = "";
            strLicDetails = string.Empty;
            strErrorCode = string.Empty;
            var strDecryptedLicDetails = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(strSessionTokenId))
                {
                    string strCon = ConfigReader.fnReadConnectionString("quatefendb");
                    using (MySqlConnection conn = new MySqlConnection(strCon))
                    {
                        conn.Open();
                        bool bIsSessionTokenValid = false;
                        // This local default is replaced by the row's expiry whenever a row is
                        // read. It only matters when no row exists, and then the token is invalid
                        // anyway.
                        DateTime dtExpiry = DateTime.Now;
                        // Get the encrypted encrypted private key
                        using (MySqlCommand command = new MySqlCommand("select * from api_session where api_session_id=@sessiontokenid", conn))
                        {
                            command.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);

                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                // Values from each row read so far are kept, and the loop stops at
                                // the first row whose data decrypts with the supplied token.
                                while (reader.Read())
                                {
                                    if (reader.GetString("lic_details") != null)
                                    {
                                        strLicDetails = reader.GetString("lic_details");
                                    }
                                    strIPRanges = reader.GetString("ipranges");
                                    strSessionExpiryTime = reader.GetString("timeout");

                                    if (!string.IsNullOrEmpty(strSessionExpiryTime))
                                    {

                                        // A timeout that fails to parse leaves 0 and is replaced
                                        // by 30. For example, "0" becomes 30 and "15" stays 15.
                                        int.TryParse(strSessionExpiryTime, out iSessionExpiryTime);
                                        if (iSessionExpiryTime <= 0)
                                        {
                                            // invalid session expiry time in the DB
                                            iSessionExpiryTime = 30;
                                        }
                                    }

                                    // The stored expiry was written from DateTime.UtcNow, so it is
                                    // compared with UtcNow below.
                                    dtExpiry = reader.GetDateTime("expiry");

                              
                                    string strEncryptedSessionData = reader.GetString("data");

                                    Symm.Decrypt(strLicDetails, strSessionToken, out strDecryptedLicDetails);
                                    string strPvtKey = "";

                                    // Decrypt encrypted pvt key using session token
                                    if (Symm.Decrypt(strEncryptedSessionData, strSessionToken, out strPvtKey) && !string.IsNullOrEmpty(strPvtKey))
                                    {
                                        // valid session token
                                        bIsSessionTokenValid = true;
                                        // The key is added here, before the expiry and IP checks,
                                        // so a false return can still leave one key in the list.
                                        lstPrivateKeys.Add(strPvtKey);
                                        break;
                                    }

                                }
                            }
                        }
                        if (bIsSessionTokenValid)
                        {
                            KHelper.fnCaptureInfoToLogs("In GetPvtKeysFromSessionTokenOnCloud: session token Id: " + strSessionTokenId + " and identity: " + strEmail + " DateTime.UtcNow:  " + DateTime.UtcNow.ToString() + " dtExpiry: " + dtExpiry.ToString(), false, "");
                            // A session is expired only strictly after its expiry. A check made at
                            // exactly the expiry instant is still accepted.
                            if (DateTime.UtcNow > dtExpiry)
                            {
                                // Session token has been expired
                                bStatus = false;
                                strErrorCode = KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED;
                                KHelper.fnCaptureInfoToLogs("In GetPvtKeysFromSessionTokenOnCloud: Session token is expired, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                            }
                            else
                            {
                                using (MySqlCommand comm = new MySqlCommand("update api_session set expiry=@expiry where api_session_id=@sessiontokenid", conn))
                                {
                                    comm.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);
                                    // The new expiry counts from the old expiry, not from now.
                                    // With timeout 30, an expiry of 10:30 checked at 10:10 becomes
                                    // 11:00, and a second check at 10:15 makes it 11:30.
                                    comm.Parameters.AddWithValue("@expiry", dtExpiry.AddMinutes(iSessionExpiryTime));

                                    // Success requires exactly one updated row. A different count
                                    // leaves bStatus false without a specific error code.
                                    if (comm.ExecuteNonQuery() == 1)
                                    {
                                        // The IP check runs after the expiry update, so the
                                        // extension has already been written whatever the address
                                        // turns out to be.
                                        if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                                        {
                                            if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                                            {
                                                strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                                                KHelper.fnCaptureInfoToLogs("In GetPvtKeysFromSessionTokenOnCloud: Consumer's IP address is not in permitted IP ranges, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                            }
                                            else
                                            {
                                                KHelper.fnCaptureInfoToLogs("In GetPvtKeysFromSessionTokenOnCloud: consumer's IP adress is within permited IP ranges", false, "");
                                                bStatus = true;
                                            }
                                        }
                                        else
                                        {
                                            bStatus = true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This is reached when no row exists for the id or none decrypts with
                            // the token.
                            strErrorCode = KReturnCodes.API_ERROR_INVALID_SESSION_TOKEN;
                            KHelper.fnCaptureInfoToLogs("In GetPvtKeysFromSessionTokenOnCloud: Invalid session token, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown unchanged, so database or parse errors reach the caller
                // instead of becoming a false result.
                throw;
            }
            return bStatus;
        }

        /// <summary>
        /// The single-key cloud counterpart of fnGetPvtKeysFromSessionTokenOnCloud, with the same
        /// steps: load the row, decrypt the key, reject an expired session, extend the expiry from
        /// its old value and apply the IP ranges. strPvtKey is filled by the decrypt call itself,
        /// so it can hold the key even when a later check fails and false is returned.
        /// </summary>
        public static bool fnGetPvtKeyFromSessionTokenOnCloud(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails, out string strErrorCode, out string strPvtKey)
        {
            strPvtKey = "";
            bool bStatus = false;
            string strSessionExpiryTime = "30";
            int iSessionExpiryTime = 30;
            string strIPRanges = "";
            strLicDetails = string.Empty;
            strErrorCode = string.Empty;
            var strDecryptedLicDetails = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering fnGetPvtKeyFromSessionTokenOnCloud with email: " + strEmail + " Consumer's IP Address: " + strIPAddress + " strSessionTokenId=" + strSessionTokenId, false,"");

                if (!string.IsNullOrEmpty(strSessionTokenId))
                {
                    string strCon = ConfigReader.fnReadConnectionString("quatefendb");
                    using (MySqlConnection conn = new MySqlConnection(strCon))
                    {
                        conn.Open();
                        bool bIsSessionTokenValid = false;
                        DateTime dtExpiry = DateTime.Now;
                        // Get the encrypted encrypted private key
                        using (MySqlCommand command = new MySqlCommand("select * from api_session where api_session_id=@sessiontokenid", conn))
                        {
                            command.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);

                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    if (reader.GetString("lic_details") != null)
                                    {
                                        strLicDetails = reader.GetString("lic_details");
                                    }
                                    strIPRanges = reader.GetString("ipranges");
                                    strSessionExpiryTime = reader.GetString("timeout");

                                    if (!string.IsNullOrEmpty(strSessionExpiryTime))
                                    {

                                        int.TryParse(strSessionExpiryTime, out iSessionExpiryTime);
                                        if (iSessionExpiryTime <= 0)
                                        {
                                            // invalid session expiry time in the DB
                                            iSessionExpiryTime = 30;
                                        }
                                    }

                                    dtExpiry = reader.GetDateTime("expiry");

                                    string strEncryptedSessionData = reader.GetString("data");
                                    Symm.Decrypt(strLicDetails, strSessionToken, out strDecryptedLicDetails);

                                    // Decrypt encrypted pvt key using session token
                                    if (Symm.Decrypt(strEncryptedSessionData, strSessionToken, out strPvtKey) && !string.IsNullOrEmpty(strPvtKey))
                                    {
                                        // valid session token
                                        bIsSessionTokenValid = true;
                                        // The loop stops at the first row whose stored key
                                        // decrypts to a non-empty value with the supplied token.
                                        break;
                                    }
                                }
                            }
                        }
                        if (bIsSessionTokenValid)
                        {
                            KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnCloud: session token Id: " + strSessionTokenId + " and identity: " + strEmail + " DateTime.UtcNow:  " + DateTime.UtcNow.ToString() + " dtExpiry: " + dtExpiry.ToString(), false, "");
                            // Expiry is checked only for a token already proven by decryption, so
                            // a wrong token never reports "expired".
                            if (DateTime.UtcNow > dtExpiry)
                            {
                                // Session token has been expired
                                bStatus = false;
                                strErrorCode = KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED;
                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnCloud: Session token is expired, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                            }
                            else
                            {
                                using (MySqlCommand comm = new MySqlCommand("update api_session set expiry=@expiry where api_session_id=@sessiontokenid", conn))
                                {
                                    comm.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);
                                    // For example, a timeout of 20 and a stored expiry of 14:05
                                    // give 14:25, regardless of the current time.
                                    comm.Parameters.AddWithValue("@expiry", dtExpiry.AddMinutes(iSessionExpiryTime));

                                    if (comm.ExecuteNonQuery() == 1)
                                    {
                                        if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                                        {
                                            if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                                            {
                                                strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnCloud: Consumer's IP address is not in permitted IP ranges, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                            }
                                            else
                                            {
                                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnCloud: consumer's IP adress is within permited IP ranges", false, "");
                                                bStatus = true;
                                            }
                                        }
                                        else
                                        {
                                            bStatus = true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            strErrorCode = KReturnCodes.API_ERROR_INVALID_SESSION_TOKEN;
                            KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnCloud: Invalid session token, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Database and IP-parse failures are rethrown unchanged to the caller.
                throw;
            }
            return bStatus;
        }


        /// <summary>
        /// The cloud check that a session id and key are valid, unexpired and allowed from the
        /// caller's address, without returning the key. On success it extends the stored expiry by
        /// one timeout. strLicDetails receives the encrypted lic_details column as stored.
        /// Exceptions propagate to the caller.
        /// </summary>
        public static bool ValidateSessionTokenOnCloud(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress,out string strLicDetails,out string strErrorCode)
        {
            bool bStatus = false;
            string strSessionExpiryTime = "30";
            int iSessionExpiryTime = 30;
            string strIPRanges = "";
            strLicDetails = string.Empty;
            strErrorCode = string.Empty;
            var strDecryptedLicDetails = string.Empty;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering ValidateSessionTokenOnCloud with email: " + strEmail + " Consumer's IP Address: " + strIPAddress + " strSessionTokenId=" + strSessionTokenId, false, "");

                if (!string.IsNullOrEmpty(strSessionTokenId))
                {
                    string strCon = ConfigReader.fnReadConnectionString("quatefendb");
                    using (MySqlConnection conn = new MySqlConnection(strCon))
                    {
                        conn.Open();
                        bool bIsSessionTokenValid = false;
                        DateTime dtExpiry = DateTime.Now;
                        // Get the encrypted encrypted private key
                        using (MySqlCommand command = new MySqlCommand("select * from api_session where api_session_id=@sessiontokenid", conn))
                        {
                            command.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);

                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    if (reader.GetString("lic_details") != null)
                                    {
                                        strLicDetails = reader.GetString("lic_details");
                                    }
                                    strIPRanges = reader.GetString("ipranges");
                                    strSessionExpiryTime = reader.GetString("timeout");

                                    if (!string.IsNullOrEmpty(strSessionExpiryTime))
                                    {

                                        int.TryParse(strSessionExpiryTime, out iSessionExpiryTime);
                                        if (iSessionExpiryTime <= 0)
                                        {
                                            // invalid session expiry time in the DB
                                            iSessionExpiryTime = 30;
                                        }
                                    }

                                    dtExpiry = reader.GetDateTime("expiry");

                                    string strEncryptedSessionData = reader.GetString("data");

                                    Symm.Decrypt(strLicDetails, strSessionToken, out strDecryptedLicDetails);

                                    // Decrypt encrypted pvt key using session token
                                    string strPvtKey;
                                    // Decryption is used only as proof of the token here. The
                                    // decrypted key stays local and is not returned.
                                    if (Symm.Decrypt(strEncryptedSessionData, strSessionToken, out strPvtKey) && !string.IsNullOrEmpty(strPvtKey))
                                    {
                                        // valid session token
                                        bIsSessionTokenValid = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (bIsSessionTokenValid)
                        {
                            KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnCloud: session token Id: " + strSessionTokenId + " and identity: " + strEmail + " DateTime.UtcNow:  " + DateTime.UtcNow.ToString() + " dtExpiry: " + dtExpiry.ToString(), false, "");
                            if (DateTime.UtcNow > dtExpiry)
                            {
                                // Session token has been expired
                                bStatus = false;
                                strErrorCode = KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED;
                                KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnCloud: Session token is expired, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                            }
                            else
                            {
                                using (MySqlCommand comm = new MySqlCommand("update api_session set expiry=@expiry where api_session_id=@sessiontokenid", conn))
                                {
                                    comm.Parameters.AddWithValue("@sessiontokenid", strSessionTokenId);
                                    comm.Parameters.AddWithValue("@expiry", dtExpiry.AddMinutes(iSessionExpiryTime));

                                    // One updated row is required. A missing row at this point
                                    // leaves the result false with an empty error code.
                                    if (comm.ExecuteNonQuery() == 1)
                                    {
                                        if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                                        {
                                            if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                                            {
                                                strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                                                KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnCloud: Consumer's IP address is not in permitted IP ranges, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                            }
                                            else
                                            {
                                                KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnCloud: consumer's IP adress is within permited IP ranges", false, "");
                                                bStatus = true;
                                            }
                                        }
                                        else
                                        {
                                            bStatus = true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            strErrorCode = KReturnCodes.API_ERROR_INVALID_SESSION_TOKEN;
                            KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnCloud: Invalid session token, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return bStatus;
        }

        /// <summary>
        /// The appliance key retrieval. It locates sessiontoken_&lt;id&gt;.api and
        /// sessiontoken_metadata_&lt;id&gt;.api in the identity folder and decrypts both with the
        /// session key. It checks the stored expiry, rewrites the metadata with the expiry
        /// extended, applies the IP ranges and, on success, returns license.api encrypted with the
        /// session key. Exceptions, including a missing session file, propagate to the caller.
        /// </summary>
        public static bool fnGetPvtKeyFromSessionTokenOnAppliance(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails,out string strErrorCode,out string strPvtKey)
        {
            bool bStatus = false;
            strPvtKey = "";
            strLicDetails = string.Empty;
            strErrorCode = string.Empty;
            try
            {
                // All three of id, token and identity are required. An empty one is only logged
                // and the result is false with no error code.
                if (!string.IsNullOrEmpty(strSessionTokenId) && !string.IsNullOrEmpty(strSessionToken) && !string.IsNullOrEmpty(strEmail))
                {
                    string strTempFolder = ConfigReader.fnReadWebConfigData("temporaryworkfolder", "");

                    // Without a configured temporary work folder there is no session store, so the
                    // method logs and returns false.
                    if (!string.IsNullOrEmpty(strTempFolder))
                    {
                        string strAPISessionBaseFolder = Path.Combine(strTempFolder, "api_session");
                        string strAPISessionFolder = Path.Combine(strAPISessionBaseFolder, strEmail);

                        string strSessionTokenFile = Path.Combine(strAPISessionFolder, "sessiontoken_" + strSessionTokenId + ".api");
                        string strSessionTokenMetadataFilePath = Path.Combine(strAPISessionFolder, "sessiontoken_metadata_" + strSessionTokenId + ".api");
                        // Both the identity and the id become path parts, so each resulting path
                        // must resolve inside its parent. An id such as "../../x" is rejected
                        // before any file is opened.
                        if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder) || !fnIsWithinFolder(strAPISessionFolder, strSessionTokenFile) || !fnIsWithinFolder(strAPISessionFolder, strSessionTokenMetadataFilePath))
                        {
                            throw new ArgumentException("Invalid session token id or identity");
                        }
                        string strEncryptedSessionToken = "";

                        // Read encrypted private key from the session
                        using (FileStream f = new FileStream(strSessionTokenFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                        {
                            // FileMode.Open throws when the session file does not exist, for
                            // example after logout or after a newer session cleared the folder.
                            // That exception reaches the caller through the rethrow below.
                            using (StreamReader r = new StreamReader(f))
                            {
                                strEncryptedSessionToken = r.ReadToEnd();
                            }
                        }

                        if (!string.IsNullOrEmpty(strEncryptedSessionToken))
                        {
                            // Decrypt encrypted pvt key using session token
                            string strPvtRsa;
                            // A wrong session key fails here or yields an empty string. Either way
                            // the later status check logs an invalid session and returns false.
                            if (Symm.Decrypt(strEncryptedSessionToken, strSessionToken, out strPvtRsa) && !string.IsNullOrEmpty(strPvtRsa))
                            {
                                // The key is exposed through the out parameter before the expiry
                                // and IP checks, so only a true return means it may be used.
                                strPvtKey = strPvtRsa;

                                // Read session token metadata file
                                string strSessionTokenMetadata = "";
                                using (FileStream f = new FileStream(strSessionTokenMetadataFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                                {
                                    using (StreamReader r = new StreamReader(f))
                                    {
                                        strSessionTokenMetadata = r.ReadToEnd();
                                    }
                                }
                                string strDecryptedMetadata;
                                // The metadata is encrypted with the same session key as the
                                // private key. A decryption failure here sets the invalid-token
                                // code.
                                if (Symm.Decrypt(strSessionTokenMetadata, strSessionToken, out strDecryptedMetadata) && !string.IsNullOrEmpty(strDecryptedMetadata))
                                {
                                    // Parts are timeout minutes, expiry time and IP ranges, in the
                                    // order they were written at generation.
                                    string[] arrMetadataInfo = strDecryptedMetadata.Split('#');
                                    // format arrMetadataInfo: SessionExpiry#SessionExpiryTime#IPRanges

                                    if (arrMetadataInfo.Length == 3)
                                    {
                                        // Despite the names, index 0 holds the timeout in minutes
                                        // and index 1 holds the expiry timestamp.
                                        string strSessionExpiry = arrMetadataInfo[0];
                                        string strSessionExpiryTime = arrMetadataInfo[1];
                                        string strIPRanges = arrMetadataInfo[2];

                                        if (!string.IsNullOrEmpty(strSessionExpiry) && !string.IsNullOrEmpty(strSessionExpiryTime))
                                        {
                                            int iSessionExpiryTime;
                                            // An unparsable or non-positive timeout falls back to
                                            // 30 minutes.
                                            int.TryParse(strSessionExpiry, out iSessionExpiryTime);
                                            if (iSessionExpiryTime <= 0)
                                            {
                                                iSessionExpiryTime = 30;
                                            }
                                            // DateTime.Parse reads the culture-formatted text
                                            // written at generation and throws when the format
                                            // does not match. That exception is rethrown to the
                                            // caller.
                                            DateTime dt = DateTime.Parse(strSessionExpiryTime);
                                            // The stored value came from UtcNow, and the
                                            // comparison uses raw values, so both sides are on the
                                            // UTC clock.
                                            if (DateTime.UtcNow < dt)
                                            {
                                                // valid session token
                                                dt = dt.AddMinutes(iSessionExpiryTime);
                                                string strNewExpiryTime = dt.ToString();
                                                // The expiry slides from the old expiry, not from
                                                // now. With timeout 30, an expiry of 12:00 checked
                                                // at 11:50 becomes 12:30. The timeout and ranges are
                                                // written back unchanged.
                                                strDecryptedMetadata = strSessionExpiry + "#" + strNewExpiryTime + "#" + strIPRanges;
                                                strSessionTokenMetadata = Symm.Encrypt(strDecryptedMetadata, strSessionToken);
                                                if (!string.IsNullOrEmpty(strSessionTokenMetadata))
                                                {
                                                    // The metadata is rewritten before the IP check, so
                                                    // the extension is saved even when the address test
                                                    // then fails.
                                                    File.WriteAllText(strSessionTokenMetadataFilePath, strSessionTokenMetadata);
                                                    // An empty range list or an empty caller address
                                                    // skips the address test and the session passes.
                                                    if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                                                    {
                                                        if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                                                        {
                                                            strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                                                        }
                                                        else
                                                        {
                                                            bStatus = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bStatus = true;
                                                    }
                                                }
                                                else
                                                {
                                                    KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: Either session toke is empty or unable to encrypt strSessionToken, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                                }
                                            }
                                            else
                                            {
                                                strErrorCode = KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED;
                                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: Session token is expired, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                            }
                                        }
                                        else
                                        {
                                            KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: timeout is empty, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                        }

                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: metadata count is not 3, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                    }

                                }
                                else
                                {
                                    strErrorCode = KReturnCodes.API_ERROR_INVALID_SESSION_TOKEN;
                                    KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: Invalid session token, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                }
                            }
                            else
                            {
                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: failed to decrypt, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                            }

                            // If true, read the group and user license details
                            if (bStatus)
                            {
                                // license.api sits in the identity folder and survives session
                                // clearing, so it is shared by all sessions of the identity.
                                string strLicenceFilePath = Path.Combine(strAPISessionFolder, "license.api");
                                if (File.Exists(strLicenceFilePath))
                                {

                                    using (FileStream f = new FileStream(strLicenceFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                                    {
                                        using (StreamReader r = new StreamReader(f))
                                        {
                                            strLicDetails = r.ReadToEnd();
                                        }
                                    }

                                    // The licence text is returned encrypted with the caller's
                                    // session key. A missing license.api leaves strLicDetails
                                    // empty while the result stays true.
                                    strLicDetails = Symm.Encrypt(strLicDetails, strSessionToken);
                                }
                            }
                            else
                            {
                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: Invalid Session token.", false, "");
                            }

                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: file is empty." + strSessionTokenFile, false, "");
                        }

                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: strTemporaryWorkFolder is empty." + strTempFolder, false, "");
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In fnGetPvtKeyFromSessionTokenOnAppliance: Some of the parameters are empty, hence can't validate session token", false, "");
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a missing file and a failed date parse, are rethrown
                // unchanged.
                throw;
            }
            return bStatus;
        }

        /// <summary>
        /// The appliance session check, with the same file-based steps as
        /// fnGetPvtKeyFromSessionTokenOnAppliance. It confines paths, decrypts the key and metadata
        /// with the session key, rejects an expired session, extends the expiry from its old value,
        /// applies the IP ranges and returns license.api encrypted with the session key. The
        /// decrypted private key serves only as proof of the token and is not returned.
        /// </summary>
        public static bool ValidateSessionTokenOnAppliance(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails, out string strErrorCode)
        {
            bool bStatus = false;
            strLicDetails = string.Empty;
            strErrorCode = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(strSessionTokenId) && !string.IsNullOrEmpty(strSessionToken) && !string.IsNullOrEmpty(strEmail))
                {
                    string strTempFolder = ConfigReader.fnReadWebConfigData("temporaryworkfolder", "");

                    if (!string.IsNullOrEmpty(strTempFolder))
                    {
                        string strAPISessionBaseFolder = Path.Combine(strTempFolder, "api_session");
                        string strAPISessionFolder = Path.Combine(strAPISessionBaseFolder, strEmail);

                        string strSessionTokenFile = Path.Combine(strAPISessionFolder, "sessiontoken_" + strSessionTokenId + ".api");
                        string strSessionTokenMetadataFilePath = Path.Combine(strAPISessionFolder, "sessiontoken_metadata_" + strSessionTokenId + ".api");
                        if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder) || !fnIsWithinFolder(strAPISessionFolder, strSessionTokenFile) || !fnIsWithinFolder(strAPISessionFolder, strSessionTokenMetadataFilePath))
                        {
                            throw new ArgumentException("Invalid session token id or identity");
                        }
                        string strEncryptedSessionToken = "";

                        // Read encrypted private key from the session
                        using (FileStream f = new FileStream(strSessionTokenFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                        {
                            using (StreamReader r = new StreamReader(f))
                            {
                                strEncryptedSessionToken = r.ReadToEnd();
                            }
                        }

                        if (!string.IsNullOrEmpty(strEncryptedSessionToken))
                        {
                            // Decrypt encrypted pvt key using session token
                            string strPvtRsa;
                            // A successful non-empty decryption proves the caller holds the
                            // session key. strPvtRsa is not used afterwards.
                            if (Symm.Decrypt(strEncryptedSessionToken, strSessionToken, out strPvtRsa) && !string.IsNullOrEmpty(strPvtRsa))
                            {
                                // Read session token metadata file
                                string strSessionTokenMetadata = "";
                                using (FileStream f = new FileStream(strSessionTokenMetadataFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                                {
                                    using (StreamReader r = new StreamReader(f))
                                    {
                                        strSessionTokenMetadata = r.ReadToEnd();
                                    }
                                }
                                string strDecryptedMetadata;
                                if (Symm.Decrypt(strSessionTokenMetadata, strSessionToken, out strDecryptedMetadata) && !string.IsNullOrEmpty(strDecryptedMetadata))
                                {
                                    string[] arrMetadataInfo = strDecryptedMetadata.Split('#');
                                    // format arrMetadataInfo: SessionExpiry#SessionExpiryTime#IPRanges

                                    if (arrMetadataInfo.Length == 3)
                                    {
                                        string strSessionExpiry = arrMetadataInfo[0];
                                        string strSessionExpiryTime = arrMetadataInfo[1];
                                        string strIPRanges = arrMetadataInfo[2];

                                        if (!string.IsNullOrEmpty(strSessionExpiry) && !string.IsNullOrEmpty(strSessionExpiryTime))
                                        {
                                            int iSessionExpiryTime;
                                            int.TryParse(strSessionExpiry, out iSessionExpiryTime);
                                            if (iSessionExpiryTime <= 0)
                                            {
                                                iSessionExpiryTime = 30;
                                            }
                                            // The expiry text must parse under the current
                                            // culture. A mismatch throws and is rethrown.
                                            DateTime dt = DateTime.Parse(strSessionExpiryTime);
                                            if (DateTime.UtcNow < dt)
                                            {
                                                // valid session token
                                                dt = dt.AddMinutes(iSessionExpiryTime);
                                                string strNewExpiryTime = dt.ToString();
                                                strDecryptedMetadata = strSessionExpiry + "#" + strNewExpiryTime + "#" + strIPRanges;
                                                strSessionTokenMetadata = Symm.Encrypt(strDecryptedMetadata, strSessionToken);
                                                if (!string.IsNullOrEmpty(strSessionTokenMetadata))
                                                {
                                                    // The write happens before the IP check, so a
                                                    // session used from an address outside the ranges is
                                                    // still extended.
                                                    File.WriteAllText(strSessionTokenMetadataFilePath, strSessionTokenMetadata);
                                                    if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                                                    {
                                                        if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                                                        {
                                                            strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                                                        }
                                                        else
                                                        {
                                                            bStatus = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bStatus = true;
                                                    }
                                                }
                                                else
                                                {
                                                    KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: Either session toke is empty or unable to encrypt strSessionToken, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                                }
                                            }
                                            else
                                            {
                                                strErrorCode = KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED;
                                                KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: Session token is expired, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                            }
                                        }
                                        else
                                        {
                                            KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: timeout is empty, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                        }

                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: metadata count is not 3, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                    }

                                }
                                else
                                {
                                    strErrorCode = KReturnCodes.API_ERROR_INVALID_SESSION_TOKEN;
                                    KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: Invalid session token, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                }
                            }
                            else
                            {
                                KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: failed to decrypt, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                            }

                            // If true, read the group and user license details
                            if (bStatus)
                            {
                                string strLicenceFilePath = Path.Combine(strAPISessionFolder, "license.api");
                                // A missing licence file is not an error here. The session stays
                                // valid and strLicDetails stays empty.
                                if (File.Exists(strLicenceFilePath))
                                {

                                    using (FileStream f = new FileStream(strLicenceFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                                    {
                                        using (StreamReader r = new StreamReader(f))
                                        {
                                            strLicDetails = r.ReadToEnd();
                                        }
                                    }

                                    strLicDetails = Symm.Encrypt(strLicDetails, strSessionToken);
                                }
                            }
                            else
                            {
                                KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: Invalid Session token.", false, "");
                            }

                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: file is empty." + strSessionTokenFile, false, "");
                        }

                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: strTemporaryWorkFolder is empty." + strTempFolder, false, "");
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In ValidateSessionTokenOnAppliance: Some of the parameters are empty, hence can't validate session token", false, "");
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return bStatus;
        }

        /// <summary>
        /// The appliance key retrieval that returns the private key in a list, following the same
        /// file and expiry steps as the single-key version. The key is added only after the expiry,
        /// rewrite and IP checks all pass, so a false return always leaves the list empty.
        /// Exceptions propagate.
        /// </summary>
        public static bool fnGetPvtKeysFromSessionTokenOnAppliance(string strSessionTokenId, string strSessionToken, string strEmail, string strIPAddress, out string strLicDetails, out string strErrorCode, out List<string> lstPrivateKeys)
        {
            lstPrivateKeys = new List<string>();
            bool bStatus = false;
            strLicDetails = string.Empty;
            strErrorCode = string.Empty;

            try
            {
                KHelper.fnCaptureInfoToLogs("Entering fnGetPvtKeysFromSessionTokenOnAppliance with email: " + strEmail + " Consumer's IP Address: " + strIPAddress, false, "");
                if (!string.IsNullOrEmpty(strSessionTokenId) && !string.IsNullOrEmpty(strSessionToken) && !string.IsNullOrEmpty(strEmail))
                {
                    string strTempFolder = ConfigReader.fnReadWebConfigData("temporaryworkfolder", "");

                    if (!string.IsNullOrEmpty(strTempFolder))
                    {
                        string strAPISessionBaseFolder = Path.Combine(strTempFolder, "api_session");
                        string strAPISessionFolder = Path.Combine(strAPISessionBaseFolder, strEmail);

                        string strSessionTokenFile = Path.Combine(strAPISessionFolder, "sessiontoken_" + strSessionTokenId + ".api");
                        string strSessionTokenMetadataFilePath = Path.Combine(strAPISessionFolder, "sessiontoken_metadata_" + strSessionTokenId + ".api");
                        if (!fnIsWithinFolder(strAPISessionBaseFolder, strAPISessionFolder) || !fnIsWithinFolder(strAPISessionFolder, strSessionTokenFile) || !fnIsWithinFolder(strAPISessionFolder, strSessionTokenMetadataFilePath))
                        {
                            throw new ArgumentException("Invalid session token id or identity");
                        }
                        string strEncryptedSessionToken = "";

                        // Read encrypted private key from the session
                        using (FileStream f = new FileStream(strSessionTokenFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                        {
                            using (StreamReader r = new StreamReader(f))
                            {
                                strEncryptedSessionToken = r.ReadToEnd();
                            }
                        }

                        if (!string.IsNullOrEmpty(strEncryptedSessionToken))
                        {
                            // Decrypt encrypted pvt key using session token
                            string strPvtRsa;
                            // When the key does not decrypt, nothing else runs. bStatus stays
                            // false and the log below records an invalid session, with no error
                            // code set.
                            if (Symm.Decrypt(strEncryptedSessionToken, strSessionToken, out strPvtRsa) && !string.IsNullOrEmpty(strPvtRsa))
                            {
                                // Read session token metadata file
                                string strSessionTokenMetadata = "";
                                using (FileStream f = new FileStream(strSessionTokenMetadataFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                                {
                                    using (StreamReader r = new StreamReader(f))
                                    {
                                        strSessionTokenMetadata = r.ReadToEnd();
                                    }
                                }
                                string strDecryptedMetadata;
                                if (Symm.Decrypt(strSessionTokenMetadata, strSessionToken, out strDecryptedMetadata) && !string.IsNullOrEmpty(strDecryptedMetadata))
                                {
                                    string[] arrMetadataInfo = strDecryptedMetadata.Split('#');
                                    // format arrMetadataInfo: SessionExpiry#SessionExpiryTime#IPRanges

                                    if (arrMetadataInfo.Length == 3)
                                    {
                                        string strSessionExpiry = arrMetadataInfo[0];
                                        string strSessionExpiryTime = arrMetadataInfo[1];
                                        string strIPRanges = arrMetadataInfo[2];

                                        // Metadata with an empty timeout or expiry part leaves the
                                        // result false without a log entry or error code.
                                        if (!string.IsNullOrEmpty(strSessionExpiry) && !string.IsNullOrEmpty(strSessionExpiryTime))
                                        {
                                            int iSessionExpiryTime;
                                            int.TryParse(strSessionExpiry, out iSessionExpiryTime);
                                            if (iSessionExpiryTime <= 0)
                                            {
                                                iSessionExpiryTime = 30;
                                            }
                                            DateTime dt = DateTime.Parse(strSessionExpiryTime);
                                            if (DateTime.UtcNow < dt)
                                            {
                                                // valid session token
                                                dt = dt.AddMinutes(iSessionExpiryTime);
                                                string strNewExpiryTime = dt.ToString();
                                                strDecryptedMetadata = strSessionExpiry + "#" + strNewExpiryTime + "#" + strIPRanges;
                                                strSessionTokenMetadata = Symm.Encrypt(strDecryptedMetadata, strSessionToken);
                                                if (!string.IsNullOrEmpty(strSessionTokenMetadata))
                                                {
                                                    File.WriteAllText(strSessionTokenMetadataFilePath, strSessionTokenMetadata);
                                                    if (!string.IsNullOrEmpty(strIPRanges) && !string.IsNullOrEmpty(strIPAddress))
                                                    {
                                                        if (!ValidateHostIPAddress(strIPAddress, strIPRanges))
                                                        {
                                                            strErrorCode = KReturnCodes.API_ERROR_INVALID_IPRANGE;
                                                            KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: Consumer's IP address is not in permitted IP ranges, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                                        }
                                                        else
                                                        {
                                                            KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: consumer's IP adress is within permited IP ranges", false, "");
                                                            bStatus = true;
                                                            // The key is added only on this success path, so the
                                                            // list holds at most one entry.
                                                            lstPrivateKeys.Add(strPvtRsa);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // IP ranges are not set
                                                        KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: IP ranges are not set for the group", false, "");
                                                        bStatus = true;
                                                        // With no ranges or no caller address, the key is
                                                        // returned without any address test.
                                                        lstPrivateKeys.Add(strPvtRsa);
                                                    }
                                                }
                                                else
                                                {
                                                    KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: Either session toke is empty or unable to encrypt strSessionToken, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                                }
                                            }
                                            else
                                            {
                                                strErrorCode = KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED;
                                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: Session token is expired, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    strErrorCode = KReturnCodes.API_ERROR_INVALID_SESSION_TOKEN;
                                    KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: Invalid session token, session token Id: " + strSessionTokenId + " and identity: " + strEmail, false, "");
                                }
                            }

                            // If true, read the group and user license details
                            if (bStatus)
                            {
                                // The licence file is read from the identity folder and
                                // re-encrypted with the session key before it is returned.
                                string strLicenceFilePath = Path.Combine(strAPISessionFolder, "license.api");
                                if (File.Exists(strLicenceFilePath))
                                {

                                    using (FileStream f = new FileStream(strLicenceFilePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                                    {
                                        using (StreamReader r = new StreamReader(f))
                                        {
                                            strLicDetails = r.ReadToEnd();
                                        }
                                    }

                                    strLicDetails = Symm.Encrypt(strLicDetails, strSessionToken);
                                }
                            }
                            else
                            {
                                KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: Invalid Session token.", false, "");
                            }

                        }
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("In fnGetPvtKeysFromSessionTokenOnAppliance: Some of the parameters are empty, hence can't validate session token", false, "");
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return bStatus;
        }

        private static bool fnIsWithinFolder(string strFolder, string strPath)
        {
            // Trimming and re-adding a separator turns "/tmp/s" and "/tmp/s/" into the same
            // "/tmp/s/". This stops a sibling such as "/tmp/s2" from passing the prefix test.
            string strFullFolder = Path.GetFullPath(strFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(strPath);
            // The length test rejects the folder path itself. The comparison ignores case, so
            // "/TMP/S/x" counts as inside "/tmp/s/".
            return strFullPath.Length > strFullFolder.Length && strFullPath.StartsWith(strFullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ValidateHostIPAddress(string strIPAddress, string strIPRanges)
        {
            bool bStatus = false;
            try
            {
                KHelper.fnCaptureInfoToLogs("Entering ValidateHostIPAddress with Consumer's IP Address: " + strIPAddress + " and IP ranges: " + strIPRanges, false, "");
                // The caller's address is parsed once up front, so an invalid value throws before
                // any range is examined.
                var ipAddress = IPAddress.Parse(strIPAddress);
                var listIPRanges = new List<IPAPI>();
                // RemoveEmptyEntries drops empty pieces, so "a-b||c-d" yields two ranges and a
                // trailing '|' is harmless.
                string[] arrIPRanges = strIPRanges.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string strIPRange in arrIPRanges)
                {
                    string[] arrRange = strIPRange.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    if (arrRange != null && arrRange.Length > 0)
                    {
                        string from = arrRange[0];
                        if (arrRange.Length > 1)
                        {
                            string to = arrRange[1];
                            from = from.Trim();
                            to = to.Trim();
                            listIPRanges.Add(new IPAPI(from, to));
                        }
                    }
                }

                if (listIPRanges.Count > 0)
                {
                    foreach (IPAPI ipRange in listIPRanges)
                    {
                        // Each end is parsed when its range is tested, so a bad end value throws
                        // only if no earlier range matched.
                        IPAPIAddressRange r = new IPAPIAddressRange(IPAddress.Parse(ipRange.ipFrom), IPAddress.Parse(ipRange.ipTo));
                        if (r.IsInRange(ipAddress))
                        {
                            bStatus = true;
                            KHelper.fnCaptureInfoToLogs("In ValidateHostIPAddress: Consumer's IP address is valid", false, "");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures are rethrown, and the calling generator or validator decides how
                // to handle them.
                throw;
            }
            return bStatus;
        }

        /// <summary>
        /// Looks up the identity's keys_id and corporate_id in keysdata and asks the licensing
        /// service for the configuration that matches them, on the caller's open connection. Only
        /// the first matching row is used. With no row, both ids stay -1 and an empty string is
        /// returned.
        /// </summary>
        private static string getLicensingDetails(string strEmail, MySqlConnection conn)
        {
            string strLicInfo = string.Empty;

            long lKeysId = -1;
            long lCorporateId = -1;
            using (MySqlCommand command = new MySqlCommand("select * from keysdata where email=@email", conn))
            {
                command.Parameters.AddWithValue("@email", strEmail);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    // The loop reads at most one row. A non-numeric keys_id or corporate_id makes
                    // long.Parse throw to the caller.
                    while (reader.Read())
                    {
                        lKeysId = long.Parse(reader["keys_id"].ToString());
                        lCorporateId = long.Parse(reader["corporate_id"].ToString());
                        break;
                    }
                }
            }

            // -1 marks "no row found". Both ids must be present before the licensing service is
            // called.
            if (lKeysId != -1 && lCorporateId != -1)
            {
                strLicInfo = GWPSecureService.LicensingFunctions.fnGetLicensingConfiguration(lKeysId, lCorporateId, conn, "");
            }

            return strLicInfo;
        }

        /// <summary>
        /// Decides whether the licence JSON permits a requester. The input is Base64 UTF-8 text
        /// decoded and parsed into JSON, and feature codes L9 and L35 are searched across all
        /// products, each requiring bEnabledForTheGroup to read "True". "sessiontoken" needs L35,
        /// "SecureSign" needs both, and any other requester is allowed. A decode or parse failure
        /// is logged and leaves the result true.
        /// </summary>
        public static bool validateLicensesForAPI(string strLicenseInfo, string strRequester)
        {
            bool result = true;
            try
            {
                // The licence string is expected as Base64 of UTF-8 JSON. Decoding and parsing
                // both happen inside the try, so a failure goes to the logging catch.
                JObject objJsonResult = JObject.Parse(KHelper.fnConvertFromBase64ForUTF8(strLicenseInfo));
                var featureNameL35 = "L35";
                bool hasL9Group = false;
                bool hasL35Group = false;
                var featureNameL9 = "L9";

                var l9FeatureOfFirstProduct = objJsonResult["products"]?[0]["features"].FirstOrDefault(f => f["code"].ToString() == featureNameL9);

                // A feature counts only when some product lists it with code "L9" and a
                // bEnabledForTheGroup value whose text is exactly "True". A JSON true serialises
                // as "True" through ToString, while a lowercase string "true" does not match. A
                // missing products or features array counts as absent.
                bool l9Feature = objJsonResult["products"]?.Any(product =>
             product["features"]?.Any(feature => feature["code"].ToString() == featureNameL9 && feature["bEnabledForTheGroup"].ToString().Equals("True")) == true
         ) == true;

                if (l9Feature)
                    hasL9Group = true;
                else
                    hasL9Group = false;

                // Uses the same rule as L9, for code "L35", across every product.
                bool l35Feature = objJsonResult["products"]?.Any(product =>
            product["features"]?.Any(feature => feature["code"].ToString() == featureNameL35 && feature["bEnabledForTheGroup"].ToString().Equals("True")) == true
         ) == true;

                if (l35Feature)
                    hasL35Group = true;
                else
                    hasL35Group = false;

                // A session-token request is refused only when L35 is not enabled. L9 is not
                // needed here.
                if (strRequester == "sessiontoken" && hasL35Group == false)
                    result = false;

                // SecureSign needs both features. For example, L35 enabled with L9 missing gives
                // false.
                if(strRequester == "SecureSign")
                {
                    if(hasL35Group == false || hasL9Group == false)
                        result = false;
                }

            }
            catch (Exception x)
            {
                // Exceptions are logged, and result keeps its initial true, so unparsable licence
                // data does not deny the request.
                KHelper.fnCaptureExceptionToLogs("GXKAPI", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), x, "", "");
            }
            return result;
        }
    }
}
