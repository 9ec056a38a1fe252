/*
 * Defines enums for identity kinds, group member roles and table naming conventions.
 */
namespace KHelperFunctions
{
    public enum IDENTITY_TYPE
    {
        INVALID,
        JID,
        EMAIL,
        PHONE,
    }

    public enum LOCKCHAT_GROUP_USER_ROLE
    {
        NOT_PRESENT,
        MEMBER,
        ADMINISTRATOR,
        OWNER,
    }

    public enum LockChatTableNamingConvention
    {
        /// <summary>
        /// Starting at 1 leaves the default value zero without a named member.
        /// </summary>
        LOWERCASE = 1,
        CAMEL_CASE
    }
}
