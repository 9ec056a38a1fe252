/*
 * Appends timestamped, severity-tagged lines to one text file and rolls the file over once it
 * reaches the size limit. A static helper sends the same kind of line to KHelper's "Events" module
 * log instead. Every instance shares one lock, so within the process rollover and append never
 * interleave. Any I/O failure is dropped silently.
 */
using System;
using System.IO;

namespace KHelperFunctions
{
    /// <summary>
    /// Event log of the clients and the services: a text file that is rolled over when it reaches FileSizeInKb,
    /// keeping NoOfBackups old files (name.1, name.2, ...).
    /// </summary>
    public class KEventLogger
    {
        /// <summary>
        /// Severities are matched by equality, not as flags, so a combined value such as 3 is
        /// printed as INFO.
        /// </summary>
        public const int ERROR = 1;
        public const int WARNING = 2;
        public const int INFO = 4;
        public const int INFORMATION = INFO;

        private readonly string m_strPath;
        /// <summary>
        /// Static, so loggers for different paths still take turns.
        /// </summary>
        private static readonly object m_objLock = new object();

        public int FileSizeInKb { get; set; } = 1024;
        public int NoOfBackups { get; set; } = 10;

        public KEventLogger(string strPath)
        {
            m_strPath = strPath;
        }

        public void fnLogMsg(string strMessage, int nSeverity)
        {
            try
            {
                lock (m_objLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_strPath)));
                    // With the default 1024 KB, rollover starts once the file holds 1,048,576
                    // bytes.
                    if (File.Exists(m_strPath) && new FileInfo(m_strPath).Length >= FileSizeInKb * 1024L)
                    {
                        // Works from the oldest backup down so no backup is overwritten before it
                        // is copied: with 10 backups, .9 goes to .10 first and .1 to .2 last, and
                        // the old .10 is dropped.
                        for (int i = NoOfBackups - 1; i >= 1; i--)
                        {
                            if (File.Exists(m_strPath + "." + i))
                            {
                                File.Copy(m_strPath + "." + i, m_strPath + "." + (i + 1), true);
                            }
                        }
                        // The current file becomes .1 and is deleted, so the append below starts a
                        // new file.
                        File.Copy(m_strPath, m_strPath + ".1", true);
                        File.Delete(m_strPath);
                    }
                    // Time stamps are in UTC.
                    File.AppendAllText(m_strPath, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " [" + fnGetLevelName(nSeverity) + "] " + strMessage + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void LogEventStatic(string strMessage, int nSeverity)
        {
            KHelper.fnCaptureLogsToModuleFile("[" + fnGetLevelName(nSeverity) + "] " + strMessage, "Events");
        }

        internal static string fnGetLevelName(int nSeverity)
        {
            return nSeverity == ERROR ? "ERROR" : nSeverity == WARNING ? "WARNING" : "INFO";
        }
    }
}
