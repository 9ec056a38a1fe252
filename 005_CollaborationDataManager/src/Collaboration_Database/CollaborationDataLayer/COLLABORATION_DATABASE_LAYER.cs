/*
 * Defines enums with fixed integer values for collaboration transaction kinds, workspace actions,
 * document server backends and entity types.
 */
using KHelperFunctions;
using MongoDB.Bson;
using MongoDB.Driver;
namespace CollaborationDataManager
{
    public enum TRANSACTION_TYPE { ADD = 1, UPDATE = 2, DELETE = 3, OPEN = 4, RENAME = 5, COMMENT = 6 };
    /// <summary>
    /// NOACTION is zero, so an unset field of this type reads as no action.
    /// </summary>
    public enum WORKSPACEACTION { NOACTION = 0, MEMBER_ADD = 1, MEMBER_UPDATE = 2, MEMBER_DELETE = 3, WORKSPACE_UPDATE = 4 };

    public enum DocumentServer
    {
        OnlyOffice = 1,
        MicrosoftCloud = 2,
        Devexpress = 3
    };
    public enum CollabobrationEntityType
    {

        corporate = 0,
        individual = 1,
        corporate_admin = 2
    };
}
