/*
 * Holds shared enums and resolves a group document's physical folder path.
 */
using System;
using CollabService;

namespace CollaborationDataManager.CollabService
{
    public class Common
    {
        public enum IdentityType { organization = 0, user = 1 }
        public enum E_FileStatus { CheckedIn = 1 }

        /// <summary>
        /// Uses foldername when it is non-empty and falls back to Name otherwise. For example, Name
        /// "Docs" with an empty foldername gives "Docs".
        /// </summary>
        public static string fnGetPhysicalFolderPath(GroupDoc objDocument)
        {
            string strPath = objDocument.Name;
            try
            {
                if (!String.IsNullOrEmpty(objDocument.foldername))
                {
                    strPath = objDocument.foldername;
                }
            }
            catch (Exception)
            {

            }
            return strPath;
        }
    }
}
