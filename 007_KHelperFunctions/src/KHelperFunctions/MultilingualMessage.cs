using System;

namespace KHelperFunctions
{
    //This class is used to record a message
    //and whether it is to be translated.
    public class MultilingualMessage
    {
        public MultilingualMessage(String strMsg, bool bTranslate = false)
        {
            this.strMsg = strMsg;
            this.bTranslate = bTranslate;
        }

        public String strMsg { get; set; }
        public bool bTranslate { get; set; }
    }
}
