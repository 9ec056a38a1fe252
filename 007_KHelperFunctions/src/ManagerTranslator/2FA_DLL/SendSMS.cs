/*
 * Both public entry points hand off to fnPostToGateway, which reads the gateway URL, posts the
 * form and logs the result. sendSMS_for2FA passes the login ID as the user with an empty platform
 * and drops the reply. sendSMS_for2FA_2 hands the reply back to its caller.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using System.Text;

namespace KHelperFunctions
{
    /// <summary>
    /// Client of the SMS gateway: posts the message (form fields to, message, user, platform) to the URL of the
    /// "sms_gateway_url" setting. Sent when the gateway answers 2xx; its reply text is handed back.
    /// </summary>
    public static class SendSMS
    {
        public static bool sendSMS_for2FA(string strPhone, string strMessage, string strLoginId)
        {
            string strReply;
            return fnPostToGateway(strPhone, strMessage, strLoginId, "", out strReply);
        }

        public static bool sendSMS_for2FA_2(string strPhone, string strMessage, string strPlatform, out string strReply, string strUserName)
        {
            return fnPostToGateway(strPhone, strMessage, strUserName, strPlatform, out strReply);
        }

        private static bool fnPostToGateway(string strPhone, string strMessage, string strUser, string strPlatform, out string strReply)
        {
            bool bSent = false;
            strReply = "";
            try
            {
                string strUrl = ConfigReader.ConfigReader.fnReadWebConfigData("sms_gateway_url", "");
                if (string.IsNullOrEmpty(strUrl))
                {
                    // A missing setting returns false with this message and writes nothing to the
                    // logs.
                    strReply = "The SMS gateway is not set";
                    return false;
                }
                using (WebClient objClient = new WebClient())
                {
                    NameValueCollection objFields = new NameValueCollection { { "to", strPhone }, { "message", strMessage }, { "user", strUser }, { "platform", strPlatform } };
                    // UploadValues sends a form-encoded POST and throws on a non-success status,
                    // so bSent is only set once a reply has been read.
                    strReply = Encoding.UTF8.GetString(objClient.UploadValues(strUrl, objFields));
                    bSent = true;
                }
                KHelper.fnCaptureInfoToLogs("SMS sent to " + strPhone + ": " + strReply, false, "");
            }
            catch (Exception ex)
            {
                // On failure the caller gets the exception message as the reply.
                strReply = ex.Message;
                KHelper.fnCaptureExceptionToLogs("SendSMS", "Application", MethodBase.GetCurrentMethod().ToString(), ex, strPhone, "");
            }
            return bSent;
        }
    }
}
