/*
 * Wraps file reads, writes, existence checks, deletes, moves and copies, plus one database delete,
 * so that each call is logged before and after the operation and any exception becomes a plain
 * return value instead of being thrown. Every public method except GetLastModified first clears
 * m_strError. On failure each method stores the exception message there, writes it to the module
 * log, and returns a sentinel: an empty string, null, false or DateTime.MinValue. Callers check
 * the return value, then read m_strError on the same instance before the next call overwrites it.
 * LatestFile picks the newest timestamped decrypt file for a login id from a folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

using ConfigReader;

namespace KHelperFunctions
{
    /// <summary>
    /// Function for managing the keys stored in db
    /// </summary>
    public class DBKeyManager
    {

        /// <summary>
        /// Read once in the constructor; only DeleteEmail uses it.
        /// </summary>
        private String m_strConnectionString = "";

        /// <summary>
        /// Message of the exception caught by the most recent call on this instance, or empty after
        /// a successful call (GetLastModified does not reset it), so read it right after the call
        /// whose failure you are checking.
        /// </summary>
        public String m_strError = "";

        /// <summary>
        /// Key folder from configuration, lowercased and always ending in a directory separator, so
        /// a file name can be appended directly; LatestFile takes its folder as a parameter instead
        /// of reading this field.
        /// </summary>
        public String m_strKeyBasePath = "";

        #region constructor

        public DBKeyManager()
        {
            m_strError = "";

            m_strKeyBasePath = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder", "");
            m_strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefen_store");
            // The value is lowercased, then given a trailing separator if it lacks one: a
            // configured C:\Keys becomes c:\keys\ on Windows, and an empty value becomes just the
            // separator.
            m_strKeyBasePath = m_strKeyBasePath.ToLower();
            if (!m_strKeyBasePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                m_strKeyBasePath = m_strKeyBasePath + Path.DirectorySeparatorChar;
            }
        }
        #endregion

        #region Public methods

        public String ReadAllText(String strFilename)
        {
            String strText = "";

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyManager:readalltext = " + strFilename, false, "");
                // An empty file and a failure both yield an empty string, so only m_strError tells
                // the two apart.
                strText = System.IO.File.ReadAllText(strFilename);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllText of file " + strFilename + ", Exception : " + ex.Message, "DBKeyManager");


                m_strError = ex.Message;
                strText = "";
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyManager:readalltext = " + strFilename, false, "");

            return (strText);
        }

        public Byte[] ReadAllBytes(String strFilename)
        {
            Byte[]   arrBytes = null;

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyManager:ReadAllBytes = " + strFilename, false, "");
                // An empty file gives a zero-length array, while a failure gives null, so a null
                // check is the failure test.
                arrBytes = System.IO.File.ReadAllBytes(strFilename);
            }
            catch (Exception ex)
            {
               KHelper.fnCaptureLogsToModuleFile("Failed to ReadAllBytes of file " + strFilename + ", Exception : " + ex.Message, "DBKeyManager");
               
               m_strError = ex.Message;
                arrBytes = null;
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyManager:ReadAllBytes = " + strFilename, false, "");

            return (arrBytes);
        }

        public Boolean  WriteAllText(String strFilename, String strText)
        {
            Boolean bRetValue = true;

            m_strError = "";

            KHelper.fnCaptureInfoToLogs("Start DBKeyManager: WriteAllText = " + strFilename, false, "");

            try
            {
                // File.WriteAllText creates the file or entirely replaces an existing one; a
                // missing directory or denied access throws and is reported as false.
                System.IO.File.WriteAllText(strFilename, strText);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                KHelper.fnCaptureLogsToModuleFile("WriteAllText, Exception : " + ex.Message + ", File : " + strFilename, "DBKeyManager");

                bRetValue = false;
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyManager:WriteAllText = " + strFilename, false, "");

            return (bRetValue);
        }

        public Boolean  WriteAllBytes(String strFilename, Byte[]  arrBytes)
        {
            Boolean bRetValue = true;

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:WriteAllBytes = " + strFilename, false, "");

                // An existing file is overwritten; a null array makes File.WriteAllBytes throw,
                // which is reported as false like any I/O failure.
                File.WriteAllBytes(strFilename, arrBytes);
            }
            catch (Exception ex)
            {
               KHelper.fnCaptureLogsToModuleFile("Failed to WriteAllBytes : " + strFilename + " , Exception : " + ex.Message, "DBKeyManager");
              
              m_strError = ex.Message;
                bRetValue = false;
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyMAnager:WriteAllBytes = " + strFilename, false, "");

            return (bRetValue);
        }

        public Boolean   FileExists(String strFilename)
        {
            Boolean bRetValue = false;

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:FileExists = " + strFilename, false, "");

                // File.Exists returns false instead of throwing for an invalid path, missing
                // permission or null, so false does not prove the file is absent, and the catch
                // below is reached rarely.
                bRetValue = File.Exists(strFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                bRetValue =  false;
               KHelper.fnCaptureLogsToModuleFile("FileExists : " + strFilename + ", Exception :" + ex.Message, "DBKeyManager");
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyMAnager:FileExists = " + strFilename, false, "");


            return (bRetValue);
        }

        public Boolean   FileDelete(String strFilename)
        {

            Boolean bRetValue = true;

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:FileDelete = " + strFilename, false, "");

                // File.Delete does not throw when the file itself is missing from an existing
                // folder, so deleting an absent file still returns true.
                File.Delete(strFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
              KHelper.fnCaptureLogsToModuleFile("FileDelete : " + strFilename + ", Exception : " + ex.Message, "DBKeyManager");
              
              bRetValue = false;
            }

            KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:FileDelete = " + strFilename, false, "");

            return (bRetValue);
        }

        public Boolean   FileMove(String strSrcFilename, String strDestFilename)
        {
            Boolean bRetValue = true;

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:FileMove = " + strSrcFilename + ", strDestFilename = " + strDestFilename, false, "");
                // File.Move fails when the destination already exists or the source is missing;
                // either case returns false and leaves the source where it was.
                File.Move(strSrcFilename, strDestFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
              KHelper.fnCaptureLogsToModuleFile("FileMove : " + strSrcFilename + ", Exception : " + ex.Message, "DBKeyManager");
              
              bRetValue = false;
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyMAnager:FileMove = " + strSrcFilename + ", strDestFilename = " + strDestFilename, false, "");

            return (bRetValue);
        }

        public Boolean   FileCopy(String strSrcFilename, String strDestFilename)
        {
            Boolean bRetValue = true;

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:FileCopy = " + strSrcFilename + ", strDestFilename = " + strDestFilename, false, "");
                // This File.Copy overload does not overwrite, so an existing destination makes the
                // copy fail and return false.
                System.IO.File.Copy(strSrcFilename, strDestFilename);
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
              KHelper.fnCaptureLogsToModuleFile("FileCopy : " + strSrcFilename + ", Exception : " + ex.Message, "DBKeyManager");
            
            bRetValue = false;
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyMAnager:FileMCopy = " + strSrcFilename + ", strDestFilename = " + strDestFilename, false, "");

            return (bRetValue);
        }

        public Boolean   DeleteEmail(String strEmail)
        {
            Boolean bRetValue = true;
            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:DeleteEmail = " + strEmail, false, "");

                // The using blocks dispose the connection and command even when the query throws.
                using (MySql.Data.MySqlClient.MySqlConnection objConnection = new MySql.Data.MySqlClient.MySqlConnection(m_strConnectionString))
                {
                    objConnection.Open();

                    using (MySql.Data.MySqlClient.MySqlCommand objCommand = new MySql.Data.MySqlClient.MySqlCommand())
                    {
                        // Every keyfiles row with this email is removed; the email is bound as a
                        // parameter rather than joined into the SQL text, and the affected row
                        // count is ignored, so true comes back even when no row matched.
                        String strQuery = "delete from keyfiles where email=@email";

                        objCommand.Parameters.AddWithValue("@email", strEmail);

                        objCommand.Connection = objConnection;
                        objCommand.CommandText = strQuery;

                        objCommand.ExecuteNonQuery();

                    }
                }
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
              KHelper.fnCaptureLogsToModuleFile("DeleteEmail : " + strEmail + ", Exception : " + ex.Message, "DBKeyManager");
              bRetValue = false;
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyMAnager:DeleteEmail = " + strEmail, false, "");

            return (bRetValue);
        }

        /// <summary>
        /// Does not clear m_strError first; it only writes it on failure.
        /// </summary>
        public DateTime GetLastModified(String strFileName)
        {
            // Stays DateTime.MinValue when the file is missing or the lookup throws, so comparing
            // against MinValue detects both cases.
            DateTime dtModifiedTime = DateTime.MinValue;

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:GetLastModified = " + strFileName, false, "");

                if (System.IO.File.Exists(strFileName))
                {
                    FileInfo fileInfo = new FileInfo(strFileName);

                    // The time is returned in UTC, not local time.
                    dtModifiedTime = fileInfo.LastWriteTimeUtc;
                }
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
              KHelper.fnCaptureLogsToModuleFile("GetLastModified : " + strFileName + ", Exception : " + ex.Message, "DBKeyManager");
            }

            KHelper.fnCaptureInfoToLogs("End DBKeyMAnager:GetLastModified = " + strFileName, false, "");

            return (dtModifiedTime);
        }

        public String LatestFile(String strLoginId, String strKeyBasePath, Int32 nType = 0)
        {
            String strLatestFile = "";

            m_strError = "";

            try
            {
                KHelper.fnCaptureInfoToLogs("Start DBKeyMAnager:LatestFile = " + strLoginId +    ", strKeyBasePath = " + strKeyBasePath + ", nType = " + nType.ToString(), false, "");
                DirectoryInfo dir = new DirectoryInfo(strKeyBasePath);
                // The login id is escaped so it matches literally (for login id a.b, a file named
                // axb_DECRYPT_... is not picked up), and null counts as empty; the whole name must
                // be the login id, _DECRYPT_, six underscore-separated digit groups and the txt
                // extension, compared without regard to case.
                Regex matchingExpression = new Regex("^" + Regex.Escape(strLoginId ?? "") + "_DECRYPT_[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}.txt$", RegexOptions.IgnoreCase);

                // GetFiles throws for a missing folder, which lands in the catch and gives an
                // empty result.
                List<FileInfo> listMatchingFiles = dir.GetFiles("*.txt").Where(path => matchingExpression.IsMatch(path.Name)).ToList();


                // Any parsed timestamp is later than this starting value, so the first matching
                // file always becomes the candidate.
                DateTime dtLatestDate = DateTime.MinValue;

                foreach (FileInfo fileInfo in listMatchingFiles)
                {
                    String strFilename = fileInfo.Name;

                    // Takes the first run of six underscore-separated digit groups in the name,
                    // which is the timestamp part required above.
                    Regex re = new Regex(@"[0-9]{4}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}_[0-9]{2}");

                    Match match = re.Match(strFilename);
                    if (null == match) continue;
                    if (null == match.Value) continue;
                    String strdatetimepart = match.Value.ToString();
                    if (String.IsNullOrEmpty(strdatetimepart)) continue;

                    // Parsed as year, month, day, hour, minute, second; an out-of-range part such
                    // as month 13 throws, and the catch then discards any file already chosen and
                    // returns an empty string.
                    DateTime dtTime = DateTime.ParseExact(strdatetimepart, "yyyy_MM_dd_HH_mm_ss", null);

                    // The strict comparison keeps the first file seen when two files carry the
                    // same timestamp.
                    if (dtTime > dtLatestDate)
                    {
                        strLatestFile = fileInfo.FullName;
                        dtLatestDate = dtTime;
                    }
                }
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                strLatestFile = "";
              KHelper.fnCaptureLogsToModuleFile("LatestFile : " + strLoginId + ", Exception :" + ex.Message, "DBKeyManager");
            }

            KHelper.fnCaptureInfoToLogs("LatestFile : Before return finel strLatestFile = " + strLatestFile, false, "");

            // Full path of the newest matching file, or an empty string when nothing matched or an
            // error occurred.
            return (strLatestFile);
        }

        #endregion
    }
}
