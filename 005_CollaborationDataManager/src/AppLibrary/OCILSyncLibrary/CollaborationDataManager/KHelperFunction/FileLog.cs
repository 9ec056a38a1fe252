/*
 * Reads per-site logging settings from configuration and, when file logging is enabled with a path
 * set, writes the message through a new KEventLogger with 2048 KB file size and 100 backups, then
 * returns the configured path.
 */
using System;
using ConfigReader;

namespace KHelperFunctions
{
	internal class FileLog
	{
		/// <summary>
		/// Severity codes passed as nSeverity; the default of 4 equals INFO.
		/// </summary>
		public static int ERROR = 1;
		public static int WARNING = 2;
		public static int INFO = 4;

		public static string fnLogToFile(string strMessage, int nSeverity = 4, bool bAuditable = false, bool bSyslogRequired = true, string siteName="")
		{
			string logFilePath = "";
			try
			{
				bool bSyslogEnabled = false;
				bool bEnableLogging = false;
				string strLogFilePath = "";
				// If a value is not a valid boolean, Convert.ToBoolean throws, the catch swallows
				// it and the later settings go unread.
				if(ConfigReader.ConfigReader.fnReadWebConfigData("enablelogging", siteName) != null)
				{
					bEnableLogging = Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("enablelogging", siteName));
				}
				
				
				if(ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", siteName) != null)
				{
					strLogFilePath = ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", siteName);
					logFilePath = strLogFilePath;
				}
				

				if(ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", siteName) != null)
				{
					bSyslogEnabled = Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("syslogenabled", siteName));
				}
				
				if(bEnableLogging && !string.IsNullOrEmpty(strLogFilePath))
				{
					KEventLogger objKEventLogger = new KEventLogger(strLogFilePath);
					objKEventLogger.FileSizeInKb = 2048;
					objKEventLogger.NoOfBackups = 100;

					objKEventLogger.fnLogMsg(strMessage, nSeverity);
				}

				if(bSyslogEnabled && bSyslogRequired == true)
				{
				}
			}
			catch(Exception){}
			// Returns the path even when logging is disabled; it is empty if the setting is
			// missing or an exception occurs before it is read.
			return logFilePath;
		}
	}
}
