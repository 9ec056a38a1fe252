/*
 * Builds formatted log lines and holds records for user licence keys, identity status and identity
 * key file names. LockChatLogMessage captures the creating thread's ID and the local time in its
 * constructor. One of four static factories then fills it and sets the entry type, and ToString
 * renders it as one line ending in a newline. The licence, identity and key-file classes are
 * property bags whose constructors set strings to empty and IDs to -1. LockChatUserLicenseDetails
 * also maps a status word to a numeric status.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

using KSecure;

namespace KHelperFunctions
{
	public sealed class LockChatLogMessage
	{
		/// <summary>
		/// The thread ID and timestamp are readonly and fixed at construction. A log line therefore
		/// shows where and when the message object was created, not when it was written out.
		/// </summary>
		private readonly int m_nThreadID;
		private readonly DateTime m_dtTimestamp;
		private string m_strMessage;
		private EventLogEntryType m_objEventLogEntryType;
		private Exception m_objException;
		private string m_strSiteName;
		private string m_strClassName;
		private string m_strFunctionName;
		private string m_strAdditionalData;

		public string Message { get { return m_strMessage; } set { m_strMessage = value; } }
		public EventLogEntryType EventLogEntryType { get { return m_objEventLogEntryType; } set { m_objEventLogEntryType = value; } }
		public Exception Exception { get { return m_objException; } set { m_objException = value; } }
		public string SiteName { get { return m_strSiteName; } set { m_strSiteName = value; } }
		public string ClassName { get { return m_strClassName; } set { m_strClassName = value; } }
		public string FunctionName { get { return m_strFunctionName; } set { m_strFunctionName = value; } }
		public string AdditionalData { get { return m_strAdditionalData; } set { m_strAdditionalData = value; } }

		public LockChatLogMessage()
		{
			m_nThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			m_dtTimestamp = DateTime.Now;
			m_strMessage = "";
			m_objEventLogEntryType = EventLogEntryType.Information;
			m_objException = null;
			m_strClassName = "";
			m_strFunctionName = "";
			m_strAdditionalData = "";
		}

		/// <summary>
		/// The factories differ only in the entry type and the fields they fill. Both exception
		/// factories set Error, and only the second one also keeps a message.
		/// </summary>
		public static LockChatLogMessage InfoWithMessage(string strMessage, string strSiteName = "")
		{
			return new LockChatLogMessage()
			{
				Message = strMessage,
				EventLogEntryType = EventLogEntryType.Information,
				SiteName = strSiteName
			};
		}

		public static LockChatLogMessage WarningWithMessage(string strMessage, string strSiteName = "")
		{
			return new LockChatLogMessage()
			{
				Message = strMessage,
				EventLogEntryType = EventLogEntryType.Warning,
				SiteName = strSiteName
			};
		}

		public static LockChatLogMessage ExceptionWithClassAndFunction(Exception ex, string strClassName, string strFunctionName, string strSiteName = "")
		{
			return new LockChatLogMessage()
			{
				EventLogEntryType = EventLogEntryType.Error,
				ClassName = strClassName,
				FunctionName = strFunctionName,
				Exception = ex,
				SiteName = strSiteName
			};
		}

		public static LockChatLogMessage ExceptionWithClassAndFunctionAndMessage(Exception ex, string strClassName, string strFunctionName, string strMessage, string strSiteName = "")
		{
			return new LockChatLogMessage()
			{
				EventLogEntryType = EventLogEntryType.Error,
				ClassName = strClassName,
				FunctionName = strFunctionName,
				Exception = ex,
				Message = strMessage,
				SiteName = strSiteName
			};
		}

		/// <summary>
		/// Renders thread, time, type, message, exceptions, additional data, site, class and
		/// function in that order, skipping empty parts. Any exception raised while formatting is
		/// swallowed, so a partial line is still returned with its newline.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sbText = new StringBuilder();
			try
			{
				// Right-aligns the thread ID in three characters, so 7 becomes "  7 ".
				sbText.Append(string.Format("{0,3} ", m_nThreadID));
				// Milliseconds are padded to three digits, so 5 ms prints as :005 after the
				// seconds.
				sbText.Append(string.Format("{0:yyyy-MM-dd HH:mm:ss}:{1} ", m_dtTimestamp, m_dtTimestamp.Millisecond.ToString().PadLeft(3, '0')));

				string strType = "Info";
				if (m_objEventLogEntryType == EventLogEntryType.Error) strType = "Error";
				else if (m_objEventLogEntryType == EventLogEntryType.Warning) strType = "Warn";
				// Type names are padded to the length of Error so the columns line up; Info and
				// Warn each get one trailing space before the separator.
				sbText.Append(strType.PadRight("Error".Length) + " ");

				if (!string.IsNullOrEmpty(m_strMessage))
				{
					sbText.Append(m_strMessage);
					sbText.Append(' ');
				}

				string strExceptionDetails = "";
				if (m_objException != null)
				{
					strExceptionDetails += string.Format(" {0}", m_objException);

					try
					{
						//To capture inner exception details if any
						Exception ex = m_objException;
						// Walks the InnerException chain and appends each inner exception's text
						// after the outer one.
						while (ex.InnerException != null)
						{
							strExceptionDetails += string.Format(" {0}", ex.InnerException);
							ex = ex.InnerException;
						}
					}
					catch (Exception) { }
				}

				if (!string.IsNullOrEmpty(strExceptionDetails)) sbText.Append(strExceptionDetails);

				if (!string.IsNullOrEmpty(m_strAdditionalData))
				{
					sbText.Append("Additional Data: " + m_strAdditionalData);
					sbText.Append(' ');
				}

				// The site name is wrapped in brackets and quotes. Class and function share one
				// bracket: the class opens it and the function closes it, so with both set the
				// tail reads [Class:Function]. With no class, only :Function] remains.
				if (!string.IsNullOrEmpty(m_strSiteName)) sbText.Append(" ['" + m_strSiteName + "']");
				if (!string.IsNullOrEmpty(m_strClassName)) sbText.Append(" [" + m_strClassName);
				if (!string.IsNullOrEmpty(m_strFunctionName)) sbText.Append(":" + m_strFunctionName + "]");
			}
			catch (Exception) { }

			//To allways show from new line
			sbText.Append(Environment.NewLine);

			return sbText.ToString();
		}
	}

	public sealed class LockChatUserLicenseDetails
	{
		private long m_nKeysID;
		private string m_strEmail;
		private string m_strJid;
		private int m_nStatus;
		private int m_nKeyType;
		private string m_strPublicKey;
		private string m_strLicenseDetails;

		public long KeysID
		{
			get { return m_nKeysID; }
			set { m_nKeysID = value; }
		}

		public string Email
		{
			get { return m_strEmail; }
			set { m_strEmail = value; }
		}

		public string Jid
		{
			get { return m_strJid; }
			set { m_strJid = value; }
		}

		public int Status
		{
			get { return m_nStatus; }
			set { m_nStatus = value; }
		}

		public int KeyType
		{
			get { return m_nKeyType; }
			set { m_nKeyType = value; }
		}

		public string PublicKey
		{
			get { return m_strPublicKey; }
			set { m_strPublicKey = value; }
		}

		public string LicenseDetails
		{
			get { return m_strLicenseDetails; }
			set { m_strLicenseDetails = value; }
		}

		public LockChatUserLicenseDetails()
		{
			m_nKeysID = -1;
			m_strEmail = "";
			m_nStatus = -12;
			m_nKeyType = 1;
			m_strJid = "";
			m_strPublicKey = "";
			m_strLicenseDetails = "";
		}

		/// <summary>
		/// Maps Active to 0 and Inactive to -3, ignoring case. Any other word leaves the status
		/// unchanged, which is -12 on a new instance. A null argument throws NullReferenceException
		/// because Equals is called on it.
		/// </summary>
		public void SetStatus(string strStatus)
		{
			if (strStatus.Equals("Active", StringComparison.OrdinalIgnoreCase))
				m_nStatus = 0;
			else if (strStatus.Equals("Inactive", StringComparison.OrdinalIgnoreCase))
				m_nStatus = -3;
		}
	}

	public sealed class LockChatIdentityStatus
	{
		private long m_nCorporateID;
		private long m_nKeysID;
		private string m_strEmail;
		private string m_strJid;
		private string m_strPublicKey;
		private string m_strUserGroups;
		private string m_strOldStatus;

		public long CorporateID
		{
			get { return m_nCorporateID; }
			set { m_nCorporateID = value; }
		}

		public long KeysID
		{
			get { return m_nKeysID; }
			set { m_nKeysID = value; }
		}

		public string Email
		{
			get { return m_strEmail; }
			set { m_strEmail = value; }
		}

		public string Jid
		{
			get { return m_strJid; }
			set { m_strJid = value; }
		}

		public string PublicKey
		{
			get { return m_strPublicKey; }
			set { m_strPublicKey = value; }
		}

		public string UserGroups
		{
			get { return m_strUserGroups; }
			set { m_strUserGroups = value; }
		}

		public string OldStatus
		{
			get { return m_strOldStatus; }
			set { m_strOldStatus = value; }
		}

		public LockChatIdentityStatus()
		{
			m_nCorporateID = -1;
			m_nKeysID = -1;
			m_strEmail = "";
			m_strJid = "";
			m_strPublicKey = "";
			m_strUserGroups = "";
			m_strOldStatus = "";
		}
	}

	/// <summary>
	/// Plain holder of key file names and related addresses as strings; every value starts empty.
	/// </summary>
	public sealed class LockChatIdentityKeyFiles
	{
		private string m_strAdminDecryptionKeyFileName;
		private string m_strUserEmailDecryptionKeyFileName;
		private string m_strUserRevokedEmailDecryptionKeyFileNames;
		private string m_strAdminEmailAddress;
		private string m_strQuatefenPublicKey;

		public string AdminDecryptionKeyFileName { get { return m_strAdminDecryptionKeyFileName; } set { m_strAdminDecryptionKeyFileName = value; } }
		public string UserEmailDecryptionKeyFileName { get { return m_strUserEmailDecryptionKeyFileName; } set { m_strUserEmailDecryptionKeyFileName = value; } }
		public string UserRevokedEmailDecryptionKeyFileNames { get { return m_strUserRevokedEmailDecryptionKeyFileNames; } set { m_strUserRevokedEmailDecryptionKeyFileNames = value; } }
		public string AdminEmailAddress { get { return m_strAdminEmailAddress; } set { m_strAdminEmailAddress = value; } }
		public string QuatefenPublicKey { get { return m_strQuatefenPublicKey; } set { m_strQuatefenPublicKey = value; } }

		public LockChatIdentityKeyFiles()
		{
			m_strAdminDecryptionKeyFileName = "";
			m_strUserEmailDecryptionKeyFileName = "";
			m_strUserRevokedEmailDecryptionKeyFileNames = "";
			m_strAdminEmailAddress = "";
			m_strQuatefenPublicKey = "";
		}
	}
}
