/*
 * Shared enumerations for identities, devices, groups, review requests, tasks, audits and
 * settings. Enums marked with StringEnumConverter are written to and read from JSON by member
 * name, so renaming one of their members changes the JSON while reordering does not. The unmarked
 * ones are written as numbers by Json.NET's default, so their explicit values or declaration order
 * decide the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KHelperFunctions
{
	/// <summary>
	/// Starts at 1, so the default value 0 matches neither member.
	/// </summary>
	public enum CUSTOM_FIELD_TYPE
	{
		STRING = 1,
		INTEGER = 2
	}

	/// <summary>
	/// Values are explicit and listed out of numeric order. INDIVIDUAL is 0, so an unset field
	/// reads as INDIVIDUAL, and NONE is -1.
	/// </summary>
	public enum DRM_TYPE
	{
		NONE = -1,
		PROGRAM_CLASSIFICATION = 3,
		CLASSIFICATION = 1,
		GROUP = 2,
		INDIVIDUAL = 0
	}

	/// <summary>
	/// Members take implicit values 0, 1 and 2 in declaration order, so inserting a member shifts
	/// the numbers of those below it.
	/// </summary>
	public enum LockChatAcknowledgementType
	{
		DELIVERY,
		NOTIFIED,
		RECEIVED
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum LockChatAuditAction
	{
        Login,
        Logout,
        Signup,
        AuthenticationFailure,
        CreateGroup,
        AddMembers,
        RemoveMembers,
        AppointAdmin,
        DismissAdmin,
        ExitGroup,
        DeleteGroup,
        ChangeGroupName,
        ChangeGroupAvatar,
        ChangeGroupDescription,
        GroupMessageDisappearTimeChanged,
        GroupInvitationURLEnabled,
        GroupInvitationURLRegenerated,
        GroupInvitationURLDisabled,
        GroupJoinRequest,
        GroupJoinRevocation,
        RejectGroupJoinRequest,
        AcceptGroupJoinRequest,
        DomainEmailIdentityUserCreated,
        DomainUserActivated,
        DomainUserDeactivated,
        AddAuthoriser,
        AcceptAuthoriserInvitation,
        DenyAuthoriserInvitation,
        ResendAuthoriserInvitation,
        AcceptAsAuthoriserFromAdmin,
        ReviewRequestCreated,
        ReviewRequestAccepted,
        ReviewRequestDenied,
        ReviewRequestStarted,
        ReviewRequestEnded,
        DeleteAuthoriser,
        SendOTP,
        VerifyOTP,
        CopyMessage,
        ForwardMessage,
        DeleteForMe,
        DeleteForEveryone,
        ClearMessages,
        UploadedMedia,
        ChangeName,
        RemovedAccount,
        PinChanged,
        PinFailure,
        KillPinChanged,
        KillPinActivated,
        MessageDisappearTimeChanged,
        RecoveryEmailAdded,
        RecoveryEmailChanged,
        RecoveryEmailRemoved,
        PurgeAccount,
        ChangePassword,
        GetMyAvatar,
        AuthenticationDeviceSet,
		AuthenticationDeviceVerificationSuccessful,
		AuthenticationDeviceVerificationFailed,
		DatabaseKeyFileCreated,
		DatabaseKeyFileExists,
		DatabaseKeyFilesRequested
	}

	public enum LockChatAuthMode
	{
		NORMAL = 0,
		YOTI = 1
	}

	/// <summary>
	/// An unset value is 0, which is REQUESTED, so INVALID must be assigned explicitly.
	/// </summary>
	public enum LockChatAuthoriserForReviewStatus
	{
		INVALID = -1,
		REQUESTED = 0,
		ACCEPTED = 1,
		REJECTED = 2
	}

	public enum LockChatDevice
	{
		INVALID = -1,
		IOS = 0,
		ANDROID = 1,
		WINDOWS = 2,
		MAC = 3
	}

	/// <summary>
	/// INVALID takes 0 and the rest follow in order, so CHAT is 1 and CORPORATE is 7.
	/// </summary>
	public enum LockChatExecuteObject
	{
		INVALID = 0,
		CHAT,
		GROUP,
		HANDSHAKE,
		INVITATION,
		MISCELLANEOUS,
		REST,
		CORPORATE
	}

	public enum LockChatIdentityType
	{
		INVALID = 0,
		JID,
		EMAIL,
		PHONE
	}

	public enum LockChatMediaOrigin
	{
		IMPORTED,
		VOICEMESSAGE,
		CAMERAPHOTO,
		CAMERAVIDEO
	}

	public enum LockChatMediaType
	{
		IMAGE,
		VIDEO,
		ATTACHMENT
	}

	public enum LockChatNotificationStatus
	{
		SENT_AS_SILENT,
		SENT_AS_ALERT,
		FAILED
	}

	public enum LockChatQREmailType
	{
		SIGNUP = 0,
		LOGIN = 1
	}

	/// <summary>
	/// IN_PROGRESS is 0 here but 2 in the enum below, so casting one enum to the other by number
	/// would change the meaning.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum LockChatRequestForReviewProcessingStatus
	{
		INVALID = -1,
		IN_PROGRESS = 0,
		DECRYPTING = 1,
		COMPLETED = 2,
		ERROR = 3
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum LockChatRequestForReviewStatus
	{
		INVALID = -1,
		NOT_STARTED = 0,
		REQUESTED = 1,
		IN_PROGRESS = 2,
		COMPLETED = 3
	}

	public enum LockChatReviewerStatus
	{
		INVALID = -1,
		INVITED = 0,
		ACCEPTED = 1,
		REJECTED = 2,
		AWAITING_ACCEPTANCE_FROM_ADMIN = 3
	}

	/// <summary>
	/// No member is 0, so the default value matches no name.
	/// </summary>
	public enum LockChatReviewerType
	{
		INVALID = -1,
		PRIMARY = 1,
		SECONDARY = 2
	}

	public enum LockChatSessionTimeout
	{
		NOT_DEFINED = 0,
		THIS_SESSION = 1,
		DAY = 2,
		WEEK = 3,
		MONTH = 4
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum LockChatSettingKey
	{
		MESSAGE_DISAPPEAR_TICKS,
		RECOVERY_EMAIL
	}

	/// <summary>
	/// INVALID is 0, then NEW_TASK is 1 through COMPLETED at 4.
	/// </summary>
	public enum LockChatTaskStatus
	{
		INVALID = 0,
		NEW_TASK,
		FAILED,
		FAILED_AFTER_RETRIES,
		COMPLETED
	}

	/// <summary>
	/// INVALID is 0 and CREATE_GROUP is 1. JSON carries the names, so the implicit numbers matter
	/// only where the enum is cast to an integer.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum LockChatTaskType
	{
		INVALID = 0,
		CREATE_GROUP,
		ADD_MEMBERS,
		REMOVE_MEMBERS,
		APPOINT_ADMIN,
		DISMISS_ADMIN,
		EXIT_GROUP,
		DELETE_GROUP,
		CHANGE_GROUP_NAME,
		CHANGE_GROUP_AVATAR,
		CHANGE_GROUP_DESCRIPTION,
		LICENSE_CHANGE,
		GROUP_CONFIG_CHANGE,
		IDENTITY_STATUS_CHANGED,
		HYBRID_NOTIFICATION,
		HYBRID_NOTIFICATION_WITH_STRATEGY,
		PACKET_ACKNOWLEDGED,
		OLD_USER_PACKET,
		USER_OFFLINE,
		USER_ONLINE,
		PACKET_ACKNOWLEDGED_REST,
		PACKET_ACKNOWLEDGED_REST_DELETE,
		SEND_MESSAGE_REST,
		AUDIT_AUTHORISER_INVITATION,
		AUDIT_AUTHORISER_REMOVAL,
		AUDIT_REVIEW_REQUEST,
		AUDIT_REVIEW_REQUEST_ACCEPTED,
		RECORD_MESSAGE,
		MESSAGE,
		SENT_STATUS,
		NOTIFIED_STATUS,
		DELIVERY_STATUS,
		READ_STATUS,
		OPENED_STATUS,
		FAILED_TO_DECRYPT,
		ADD_AUDIT_FOR_FILE_UPLOAD,
		USER_LOGGED_IN,
		CHANGE_MESSAGE_DISAPPEAR_TIME,
		CHANGE_GROUP_MESSAGE_DISAPPEAR_TIME,
		ANDROID_DEVICE_CONNECTIVITY,
		FAILED_TO_DECRYPT_RESPONSE,
		GENERATE_GROUP_INVITATION_URL,
		REGENERATE_GROUP_INVITATION_URL,
		DISABLE_GROUP_INVITATION_URL,
		GROUP_JOIN_REQUEST,
		GROUP_JOIN_REVOCATION,
		REJECT_GROUP_JOIN_REQUEST,
		ACCEPT_GROUP_JOIN_REQUEST,
		PROFILE_PASSWORD_CHANGED,
		PROCESS_HANDSHAKE,
		REACTION
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum LockChatUrlType
	{
		INVALID = -1,
		GROUP_INVITATION = 0
	}

	/// <summary>
	/// Numbers rise with the names from NOT_PRESENT at 0 to OWNER at 3, and an unset value reads as
	/// NOT_PRESENT.
	/// </summary>
	public enum LockChatUserGroupRole
	{
		NOT_PRESENT = 0,
		MEMBER = 1,
		ADMINISTRATOR = 2,
		OWNER = 3
	}

	/// <summary>
	/// INVITED is 0, so a new or unset status reads as INVITED.
	/// </summary>
	public enum LockChatUserInvitationStatus
	{
		INVITED,
		ACCEPTED
	}
}
