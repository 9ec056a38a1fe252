/*
 * Numbers the kinds of collaboration transactions, starting at one with ADD.
 */
using System.Web;

namespace CollabService
{
    public enum TRANSACTION_TYPE
    {
        ADD = 1,
        UPDATE = 2,
        DELETE = 3,
        OPEN = 4,
        RENAME = 5,
        COMMENT = 6
    }
}
