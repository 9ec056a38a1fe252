/*
 * Declares the enums and constants that the collaboration data manager's files refer to, along
 * with a small search-result record. Most enums carry only the members that code uses.
 * FileConstants.ActionType takes its values from CollabConstants.
 */
using System;

namespace CollabService
{
    // Enums and constants of the collaboration data manager, under the names its files use,
    // with the values of CollabConstants and of the sibling code that uses literals.

    public enum eCurrentStatus { Normal = 1, Deleted = 4, SoftDeleted = 4 }

    public enum eIdentityType { Organization = 0, Individual = 1, Group = 2 }

    /// <summary>
    /// Equal numbers mean different things across these identity enums. For example, 0 is
    /// Organization, CloudIdentity and USERGROUP, so a cast between them maps by number only.
    /// </summary>
    public enum IdentityType { CloudIdentity = 0, IndividualIdentity = 1, CorporateIdentity = 2 }

    public enum IDENTITY_TYPE { USERGROUP = 0, USER = 1 }

    public enum AccountType { CorporateAccount = 0, PublicAccount = 1 }

    public enum GroupStatus { Active = 1, Deleted = 2, Updating = 3 }

    public enum Doc_Status { MARK_DELETED = 2 }

    public enum ACCEPTANCE_STATUSES { ACCEPTANCE_STATUS_PENDING = 0, ACCEPTANCE_STATUS_ACCEPTED = 1, ACCEPTANCE_STATUS_DECLINED = 2 }

    public enum GroupTreeStructure { Collaboration }

    public enum AuditTrail { undelete_group }

    public enum enumUserTypes { REDUSER = 0, DOMAINUSER = 1, AGENT = 2 }

    public enum enumGroupStatus { DISABLED = 2 }

    public enum enumFileTypes { FOLDER = 2 }

    public enum enumGroupFilesReviewStatus { APPROVED = 1 }

    public enum enumFileStatus { DELETED = 4 }

    public enum FileStatus { Update = 2 }

    public enum FileType { Normal = 1 }

    public class EnumCollaboration
    {
        public enum Account_type { DomainUser = 0, IndividualUser = 1, SupperAdmin = 2 }
    }

    public class CollabProcessMember
    {
        /// <summary>
        /// These numbers differ from IDENTITY_TYPE, where USER is 1.
        /// </summary>
        public const int IDENTITYTYPE_USER = 0;
        public const int IDENTITYTYPE_INDIVIDUAL = 1;
        public const int IDENTITYTYPE_ALL = 2;
    }

    public class FileConstants
    {
        public class ActionType
        {
            /// <summary>
            /// Copied from CollabConstants at compile time, so those members must be const.
            /// </summary>
            public const int Create = CollabConstants.ACTION_ADD;
            public const int Update = CollabConstants.ACTION_UPDATE;
            public const int CreateVersion = CollabConstants.ACTION_EDIT_LOCALLY;
        }
    }

    public class KToken
    {
        public enum Application_Access_Type { Domain = 0, User = 1 }
    }

    public class Files
    {
        public enum File_Status { Deleted = 4 }
    }

    public class SearchResult
    {
        public bool bIsFolder { get; set; }
        public string strPath { get; set; }
        public DateTime dtModified { get; set; }
        public long lSize { get; set; }
    }
}
