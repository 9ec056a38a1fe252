using System;
using KHelperFunctions;

namespace DaldeRen
{
    /// <summary>
    /// Log of the add-in's code: one line per message in the module file "CodeBehind" (KHelper's log folder).
    /// </summary>
    public static class CodeBehind
    {
        public const int ERROR = KEventLogger.ERROR;
        public const int INFO = KEventLogger.INFO;

        /// <summary>Logs the message at the level; with an exception, its type and (bStackTrace) its stack trace.</summary>
        public static void fnLogToFile(string strMessage, int nLevel, Exception ex = null, bool bStackTrace = true)
        {
            string strException = ex == null ? "" : " | " + ex.GetType().FullName + (bStackTrace ? Environment.NewLine + ex.StackTrace : "");
            KHelper.fnCaptureLogsToModuleFile("[" + KEventLogger.fnGetLevelName(nLevel) + "] " + strMessage + strException, "CodeBehind");
        }
    }
}
