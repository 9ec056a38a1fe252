using System;
using CollabService;

namespace CollaborationDataManager.CollabService
{
    public class Common
    {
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
