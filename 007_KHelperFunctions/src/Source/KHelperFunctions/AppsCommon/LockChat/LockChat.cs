/*
 * Defines data objects for chat users, attachments and group join requests, plus an exception
 * type. Each class keeps its state in plain fields or auto-properties and uses serializer
 * attributes to decide what crosses the wire. Join requests and attachments are shaped for
 * Json.NET, while users are shaped for XmlSerializer under short element names. Some values are
 * stored in one form and exposed in another: a date carried as ticks, a date carried as
 * fixed-pattern text, and an identifier whose encrypted copy is recomputed whenever it is set.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;

using Newtonsoft.Json;

using KSecure;

namespace KHelperFunctions
{
	/// <summary>
	/// Carries no message or data of its own, so callers can tell it apart only by its type.
	/// </summary>
	public class LockChatPremiumDomainSplitException : Exception
	{
		public LockChatPremiumDomainSplitException() : base()
		{

		}
	}

	public class LockChatGroupJoinRequest
	{
		private string m_strRequestorEmail;
		private DateTime m_dtRequestedOn;

		[JsonProperty(PropertyName = "email")]
		public string RequestorEmail { get { return m_strRequestorEmail; } set { m_strRequestorEmail = value; } }

		/// <summary>
		/// Kept out of JSON; the date travels through RequestedOnTicks instead.
		/// </summary>
		[JsonIgnore]
		public DateTime RequestedOn { get { return m_dtRequestedOn; } set { m_dtRequestedOn = value; } }

		/// <summary>
		/// Serializes the date as a tick count and rebuilds it with new DateTime(ticks). The
		/// instant round-trips exactly, but the DateTimeKind comes back as Unspecified.
		/// </summary>
		[JsonProperty(PropertyName = "ticks")]
		public long RequestedOnTicks { get { return m_dtRequestedOn.Ticks; } set { m_dtRequestedOn = new DateTime(value); } }
	}

	public class LockChatAttachment
	{
		//GXK details
		public String GXKID { get; set; }
		public long GXKSize { get; set; }

        //Media details
        public String FileName { get; set; }

        public long FileSize { get; set; }

		[JsonIgnore]
		private String m_sMediaPath;

		[JsonIgnore]
		private float m_nDecryptProgress;

		// Thumbnail
		public String ThumbnailAsString { get; set; }

		// Lock chat media type and origin
		public LockChatMediaType Type { get; set; }
		public LockChatMediaOrigin Origin { get; set; }

		//processed media details
		[JsonIgnore]
		public String OriginalExtension { get; set; }
		/// <summary>
		/// Extension goes into JSON, while OriginalExtension just above stays local.
		/// </summary>
		public String Extension { get; set; }
		public Int32 MediaWidth { get; set; }
		public Int32 MediaHeight { get; set; }
		public String OwnerID { get; set; }

		/// <summary>
		/// The media path, upload flag and decrypt progress are client-side state and are never
		/// serialized.
		/// </summary>
		[JsonIgnore]
		public String MediaPath { get { return m_sMediaPath; } set { m_sMediaPath = value; } }
		[JsonIgnore]
		public Nullable<bool> HasUploaded { get; set; }

		[JsonIgnore]
		public float DecryptProgress { get; set; }

		/// <summary>
		/// Strings start empty so callers can use them without null checks. The exception is GXKID,
		/// which starts as null.
		/// </summary>
		public LockChatAttachment()
		{
			GXKID = null;
			GXKSize = 0;
			FileName = "";
			FileSize = 0;
			ThumbnailAsString = "";
			Type = LockChatMediaType.ATTACHMENT;
			Origin = LockChatMediaOrigin.IMPORTED;
			Extension = "";
			OriginalExtension = "";
			MediaWidth = 0;
			MediaHeight = 0;
			OwnerID = "";
		}
	}

	[Serializable()]
	[System.Xml.Serialization.XmlType("lc_user")]
	public class LockChatUser
	{
		private string m_strIdentifier;
		private string m_strIdentifierEncrypted;
		private string m_strFirstName;
		private string m_strLastName;
		private string m_strEmailAddress;
		private string m_strPhoneNumberCountryCode;
		private string m_strPhoneNumber;
		private LockChatUserInvitationStatus m_objInvitationStatus;
		private string m_strIdentityStatus;
		private DateTime m_dtLastLogin;
		private string m_strPhoneIdentity;

		[XmlIgnore()]
		public string Identifier
		{
			get { return m_strIdentifier; }
			// Setting the plain identifier also recomputes its encrypted form, which is the
			// SymmIOS.Encrypt output passed through KHelper.fnConvertToBase64ForUTF8. Only that
			// encrypted copy is written to XML, so after deserializing, IdentifierEncrypted is
			// filled and Identifier stays null.
			set
			{
				m_strIdentifier = value;
				m_strIdentifierEncrypted = KHelper.fnConvertToBase64ForUTF8(SymmIOS.Encrypt(value, "<IDENTIFIER_ENCRYPTION_KEY>"));
			}
		}

		[XmlElement(ElementName = "id")]
		public string IdentifierEncrypted { get { return m_strIdentifierEncrypted; } set { m_strIdentifierEncrypted = value; } }

		[XmlElement(ElementName = "fn")]
		public string FirstName { get { return m_strFirstName; } set { m_strFirstName = value; } }

		[XmlElement(ElementName = "ln")]
		public string LastName { get { return m_strLastName; } set { m_strLastName = value; } }

		[XmlElement(ElementName = "email")]
		public string EmailAddress { get { return m_strEmailAddress; } set { m_strEmailAddress = value; } }

		[XmlElement(ElementName = "cc")]
		public string PhoneNumberCountryCode { get { return m_strPhoneNumberCountryCode; } set { m_strPhoneNumberCountryCode = value; } }

		[XmlElement(ElementName = "phone")]
		public string PhoneNumber { get { return m_strPhoneNumber; } set { m_strPhoneNumber = value; } }

		[XmlElement(ElementName = "inv_status")]
		public LockChatUserInvitationStatus InvitationStatus { get { return m_objInvitationStatus; } set { m_objInvitationStatus = value; } }

		[XmlElement(ElementName = "id_status")]
		public string IdentityStatus { get { return m_strIdentityStatus; } set { m_strIdentityStatus = value; } }

		[XmlIgnore()]
		public DateTime LastLogin { get { return m_dtLastLogin; } set { m_dtLastLogin = value; } }

		/// <summary>
		/// Carries LastLogin as text in the pattern yyyy-MM-dd HH:mm:ss:ff, with a colon before the
		/// hundredths. For example, 14:05:09.478 is written as 14:05:09:47, so anything finer than
		/// a hundredth is lost. Text that does not match this exact pattern makes the setter throw
		/// FormatException.
		/// </summary>
		[XmlElement(ElementName = "last_login")]
		public string LastLoginXML
		{
			get { return m_dtLastLogin.ToString("yyyy-MM-dd HH:mm:ss:ff"); }
			set { m_dtLastLogin = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss:ff", null); }
		}

		[XmlIgnore()]
		public string PhoneIdentity { get { return m_strPhoneIdentity; } set { m_strPhoneIdentity = value; } }

		/// <summary>
		/// XmlSerializer needs this parameterless constructor. LastLogin starts at MinValue, which
		/// still formats and parses through LastLoginXML.
		/// </summary>
		public LockChatUser()
		{
			m_dtLastLogin = DateTime.MinValue;
		}
	}
}
