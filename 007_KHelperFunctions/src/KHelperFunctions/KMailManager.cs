/*
 * Builds and sends the application's notification emails. It covers accounts, identities,
 * invitations, passwords, licensing, document signing, access requests and personal-data requests,
 * and it also builds JSON payloads that a separate mailer sends. Each sender composes an HTML body
 * either inline or from a numbered template, fills $NAME$-style placeholders with plain string
 * Replace, and usually wraps the result in the shared outer template 105 through
 * fnPutInNotification105Template. The finished body then goes to KMailer.fnSendEmail or
 * KMailer.fnSendEmail_For_DDS. Templates come from three sources: per-corporate database rows
 * through fnGetTemplateForCloudOnly, edition-level templates through fnGetTemplateForHybrid, and
 * encrypted serialized files through fnGetTemplateString. Most senders swallow every exception and
 * report failure only through a false result.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using KSecure;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Net;
using ConfigReader;
using System.Collections.Specialized;
using System.Reflection;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds no fields and every member is static, so calls share no in-memory state and need no
    /// setup or call order.
    /// </summary>
    public class KMailManager
    {
        /// <summary>
        /// Sends template 106 to a newly created domain identity, with an acceptance link. The link
        /// base comes from fnGetManagerURLForEmailId for lCorporateId, so a hybrid corporate gets
        /// its own stored manager URL. strTemporaryReference becomes the id query value. Returns
        /// true only when the template loads and KMailer reports success; any exception gives
        /// false.
        /// </summary>
        public static bool sendMail_WelcomeEmailToDomainEmailIdentity(string toEmail, string strTemporaryReference,
            string strAdminEmail, string strSenderName, string strPreamble, string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText, bool bReminderMail, string strOriginalInviteSentDate,
            string strHybridPointURL, long lCorporateId)
        {
            // The incoming hybrid URL is logged first because the template lookup below overwrites
            // strHybridPointURL with the value stored for the admin's corporate.
            KHelper.fnCaptureInfoToLogs("Sending welcome email to domain identity with hybrid URL: " + strHybridPointURL,
                false, "");
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            string partURL = fnGetManagerURLForEmailId(toEmail, lCorporateId);
            // Guarantees a trailing slash so the relative acceptance path joins cleanly; without
            // it the path would run straight into the last segment of the base.
            if (!partURL.EndsWith("/"))
            {
                partURL = partURL + "/";
            }

            // The reference is appended without URL encoding, so it must already be URL-safe.
            string strLink = partURL + "IdentityAcceptance/Accept/?id=" + strTemporaryReference;
            // Reseller branding replaces every occurrence of 'manager' in the URL. For example,
            // with replacement text 'portal', a host label 'manager' becomes 'portal'.
            if (strResellerURLSubdomainReplacementText != "")
            {
                ourSiteURL = ourSiteURL.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            bool bSent = false;
            try
            {
                string strHTML = "";
                string strTemplate = "";
                string strSubject = "Quatefen Identity Creation";
                bool bExecute = false;
                // strAdminEmail selects the corporate whose template row and hybrid URL are used.
                // The out subject replaces the literal default above, and the out hybrid URL
                // replaces the caller's argument.
                if (fnGetTemplateForCloudOnly("106", out strTemplate, out strSubject, out strHybridPointURL,
                    strAdminEmail))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strHTML = strTemplate;
                    strHTML = strHTML.Replace("$RECEIVER_EMAIL$", toEmail);
                    strHTML = strHTML.Replace("$WEBURL$", strLink);

                    strHTML = strHTML.Replace("$SENDER_EMAIL$", strAdminEmail);
                    // The body is wrapped in outer template 105 only when no hybrid URL is stored
                    // for the corporate; otherwise it is sent exactly as filled.
                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strHTML = fnPutInNotification105Template(strHTML);
                    }

                    // strAdminEmail is passed in two argument positions, next to strSenderName,
                    // and the looked-up hybrid URL is passed on.
                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strHTML, "", "",
                        strAdminEmail, "", "", false, strHybridPointURL, "", false, false, 
                        strAdminEmail, strSenderName, false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Thin pass-through: the caller's strTextMessage is the body, with no template lookup and
        /// no outer wrapper. strAdditionalData goes in the argument position that other senders use
        /// for the hybrid URL.
        /// </summary>
        public static bool sendMail_WelcomeEmailToInvitation2(string toEmail, string strPersonSendingInviteEmail,
            string strSenderName, string strTextMessage, string strAdditionalData, string strSubject = "Quatefen Invitation")
        {
            

            return KMailer.fnSendEmail(toEmail, strSubject, strTextMessage, "", "", strPersonSendingInviteEmail, "", "",
                false, strAdditionalData, "", 
                false, false, 
                strPersonSendingInviteEmail, strSenderName, true, true, true, "",
                false);
        }

        /// <summary>
        /// Fills template 1005 with name, login id and manager URL. A null or empty strManagerURL
        /// falls back to the configured manager URL, and either way a trailing slash is enforced.
        /// strFrom selects the corporate template, and its hybrid URL replaces the caller's
        /// strHybridPointURL before that value is used.
        /// </summary>
        public static bool sendMail_NewQuatefenAccountCreation(string name, string strFrom, string strSenderName,
            string toEmail, string loginid, string strHybridPointURL, string strManagerURL)
        {
            if (string.IsNullOrEmpty(strManagerURL))
            {
                strManagerURL = fnGetManagerURL("");
            }

            // A null strManagerURL cannot reach this line because the check above replaces it, so
            // only an explicit non-empty value can lack the slash.
            if (!strManagerURL.EndsWith("/"))
            {
                strManagerURL = strManagerURL + "/";
            }

            string _strSupportURL = fnGetSupportURL();

            bool bSent = false;
            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                // The lookup returns false only when it throws, such as on a database error or a
                // null template object; in that case nothing is sent and false is returned.
                if (fnGetTemplateForCloudOnly("1005", out strTemplate, out strSubject, out strHybridPointURL,
                    strFrom))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strMessage = strTemplate.Replace("$NAME$", name);
                    strMessage = strMessage.Replace("$LOGINID$", loginid);
                    strMessage = strMessage.Replace("$MANAGER_URL$", strManagerURL);

                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strMessage = fnPutInNotification105Template(strMessage);
                    }

                    // strFrom is passed in two positions with strSenderName, and the hybrid URL
                    // found for strFrom's corporate is passed through.
                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                        strFrom, "", "", false, strHybridPointURL, "", false, false,
                        strFrom, strSenderName, false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Sends template 1006 with a verification link built from the configured manager URL,
        /// 'Services/Verification/' and the caller's encrypted token. The fixed notifications
        /// sender also selects the corporate for the template lookup. The body is always wrapped in
        /// template 105, and the send carries no hybrid URL.
        /// </summary>
        public static bool sendMail_NewQuatefenAccountWithoutIdentityCreation(string name, string toEmail,
            string loginid, string strEncryptedData, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;
            string strFrom = "notifications@quatefen.com";
            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                if (fnGetTemplateForCloudOnly("1006", out strTemplate, out strSubject, out strHybridPointURL,
                    strFrom))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strMessage = strTemplate.Replace("$NAME$", name);
                    strMessage = strMessage.Replace("$LOGINID$", loginid);
                    // With base B (ending in '/') and token T, $MANAGER_URL$ becomes B +
                    // 'Services/Verification/' + T. The token is inserted as given, so it must
                    // already be URL-safe.
                    strMessage = strMessage.Replace("$MANAGER_URL$", ourSiteURL + "Services/Verification/" + strEncryptedData);

                    // Wrapping here is unconditional, unlike the 1005 sender, which skips it for
                    // hybrid corporates.
                    strMessage = fnPutInNotification105Template(strMessage);
                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                        "", "", false, "", "", false, false, 
                        strFrom , "Quatefen Security", true, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Same flow as the previous method (template 1006, fixed sender, unconditional wrapping),
        /// but the link path is 'Services/Confirmation/' instead of 'Services/Verification/'.
        /// </summary>
        public static bool sendMail_NewQuatefenAccountWithIdentityCreation(string name, string toEmail, string loginid,
            string strEncryptedData, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;
            string strFrom = "notifications@quatefen.com";
            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                if (fnGetTemplateForCloudOnly("1006", out strTemplate, out strSubject, out strHybridPointURL,
                    strFrom))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strMessage = strTemplate.Replace("$NAME$", name);
                    strMessage = strMessage.Replace("$LOGINID$", loginid);
                    strMessage = strMessage.Replace("$MANAGER_URL$",
                        ourSiteURL + "Services/Confirmation/" + strEncryptedData);

                    strMessage = fnPutInNotification105Template(strMessage);
                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                        "", "", false, "", "", false, false, 
                        strFrom, "Quatefen Security", true, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Sends a subscription confirmation. When template 302 is available, it fills
        /// placeholders, rewrites the support address and image paths, and uses '&lt;license&gt;
        /// Subscription' as the subject. Otherwise it builds an inline HTML body with a confirm
        /// button. sCtrlAndAction chooses between an activation link (when empty) and a login link
        /// to the given controller path. bExecute is true only on the template path and is passed
        /// on to KMailer.fnSendEmail.
        /// </summary>
        public static bool sendMail_NewSubscriptionWithIdentityCreation(string name, string toEmail, string loginid,
            string strEncryptedData, string strHybridPointURL, string sLicenseName, string sCtrlAndAction = "",
            string sOtherInfo = "")
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            
            string strTemplate = "";
            string strSubject = "";

            bool bSent = false;
            bool bExecute = false;
            try
            {
                string strMessage = "--";
                string strSender;
                // The return value is not checked; a non-empty strTemplate alone selects the
                // template path. With an empty sender, the lookup uses the default corporate id
                // -1. The out subject lands in strMessage and the out hybrid URL in strSender.
                fnGetTemplateForCloudOnly("302", out strTemplate, out strMessage, out strSender, "");

                if (!string.IsNullOrEmpty(strTemplate))
                {
                    string strMsg = "";
                    string strDetails = "";
                    string strBtnText = "ACTIVATE MY ACCOUNT";
                    // Empty sCtrlAndAction produces the activation wording. Otherwise the text
                    // asks the user to log in, and sOtherInfo equal to 'Inactive'
                    // (case-insensitive) adds that the account is now active.
                    if (string.IsNullOrEmpty(sCtrlAndAction))
                    {
                        strDetails = "You have successfully subscribed to " + sLicenseName + " Licence.";
                        strMsg = "To activate your account please configure your password and complete the sign-up process.";
                        strBtnText = "ACTIVATE MY ACCOUNT";
                    }
                    else
                    {
                        strBtnText = "LOGON TO MY ACCOUNT";
                        strMsg = "Login to Quatefen Manager to continue using Quatefen.";
                        if (string.Compare(sOtherInfo, "Inactive", true) == 0)
                        {
                            strDetails = "You have successfully subscribed to " + sLicenseName + " Licence. Your account is now active.";
                        }
                        else
                        {
                            strDetails = "You have successfully subscribed to " + sLicenseName + " Licence.";
                        }
                    }

                    // $YEAR$ uses the server's local clock at send time.
                    strTemplate = strTemplate.Replace("$YEAR$", DateTime.Now.Year.ToString());
                    strTemplate = strTemplate.Replace("$USER_PROMPT_TEXT$", strMsg);

                    // With base B and token T, the default gives B + 'Services/Confirmation/' + T.
                    // A caller path 'X/Y/' gives B + 'X/Y/' + T, so a supplied path must end with
                    // '/' for the token to form its own segment.
                    sCtrlAndAction = string.IsNullOrEmpty(sCtrlAndAction) ? "Services/Confirmation/" : sCtrlAndAction; 
                    strTemplate = strTemplate.Replace("$REGISTERURL$", ourSiteURL + sCtrlAndAction + strEncryptedData);
                    strTemplate = strTemplate.Replace("$BTN_TEXT$", strBtnText);
                    // Every plain occurrence of the support address in the template becomes a
                    // white mailto link, including occurrences already inside other markup.
                    strTemplate = strTemplate.Replace("support@quatefen.com",
                        "<a style=\"color:white; text-decoration:none\" href=\"mailto:support@quatefen.com\">support@quatefen.com</a>");
                    // Every 'images/' substring becomes an absolute image base, since an email
                    // body has no page address to resolve relative paths against.
                    strTemplate = strTemplate.Replace("images/",
                        "https://manager.quatefen.com/content/emlimgs/set1/");
                    strTemplate = strTemplate.Replace("$DETAILS$", strDetails);
                    // The template's own subject from the lookup is not used here; for example,
                    // license name 'Pro' gives 'Pro Subscription'.
                    strSubject = sLicenseName + " Subscription";
                    bExecute = true;
                }
                else
                {
                    // The fallback body always links to 'Services/Confirmation/', whatever
                    // sCtrlAndAction holds, and shows the login id.
                    strTemplate =
                    "Welcome to Quatefen! - Incredibly easy to use email and document security solution.<br/>";
                    strTemplate += "<br/>";
                    strTemplate = strTemplate + "Now you can purchase license- '" + sLicenseName +
                                                  "' using following login id.<br/>";
                    strTemplate += "<br/>";
                    strTemplate = strTemplate + "Login ID          : <b>" + loginid + "</b>   <br/>";
                    strTemplate += "<br/>";
                    strTemplate +=
                        "                                                    <div align=\"left\">";
                    strTemplate +=
                        "                                                        <table width=\"0\" border=\"0\" cellspacing=\"5\" cellpadding=\"5\"><tr>";
                    strTemplate +=
                        "                                                                &nbsp;</td><td style=\"text-align: center; -webkit-border-radius: 10px; -moz-border-radius: 10px;";
                    strTemplate +=
                        "                                                                    -ms-border-radius: 10px; border-radius: 10px; background-color:#ffffff; border: 1px solid #000000; color:black;";
                    strTemplate +=
                        "                                                                    padding: 8px; text-decoration: none; text-wrap: suppress; white-space: nowrap;";
                    strTemplate +=
                        "                                                                    font-family: Helvetica, Arial, sans-serif; font-size: 12px;\" valign=\"Center\">";
                    strTemplate +=
                        "                                                                    <a style=\"color: #000000; padding: 8px; text-decoration: none;font-weight: bold";
                    strTemplate = strTemplate + "                                                                        text-wrap: suppress; white-space: nowrap;\" href=\"" + ourSiteURL +
                                                  "Services/Confirmation/" + strEncryptedData + "\">";
                    strTemplate += "CONFIRM EMAIL AND COMPLETE PURCHASE</a>";
                    strTemplate +=
                        "                                                                </td>";
                    strTemplate +=
                        "                                                        </tr></table>";
                    strTemplate +=
                        "                                                    </div>";
                    strTemplate += "<br/>";
                    strTemplate += "<br/>";
                    strTemplate +=
                        "If you have any queries or any issues please email us at <a href=\"mailto:support@quatefen.com\">support@quatefen.com</a>. We will be happy to answer any of your queries.<br/>";
                    strSubject = "Quatefen Subscription";
                }

                // Both paths send from the fixed notifications sender. The caller's
                // strHybridPointURL is passed unchanged, because the lookup above wrote its hybrid
                // URL into strSender.
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strTemplate,
                    "", "", "", "", "", false, strHybridPointURL, "", bExecute, false, 
                    "notifications@quatefen.com", "Quatefen Security", true, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Builds an inline body with the temporary password and a link to the configured manager
        /// URL root. The text omits the login id. Wrapping depends on the caller's
        /// strHybridPointURL, which is also passed to the send.
        /// </summary>
        public static bool sendMail_ProfilePasswordReset(string toEmail, string strTemporaryPassword,
            string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/>";
                strMessage += "<br/>";
                strMessage +=
                    "Your Quatefen account password has been reset. For security reasons, we are not displaying your login id in this email. Please login to the Quatefen Manager Portal with your loginid and use the temporary password<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Temporary Password: <b>" + strTemporaryPassword + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "<br/>";
                strMessage += "You will have to change your password as soon as you login.<br/>";
                strMessage += "<br/>";
                strMessage += "Please open the following link in your browser<br/>";
                strMessage += "<br/>";
                // The link points at the manager URL root, where the user logs in with the
                // temporary password.
                strMessage = strMessage + "<a href=\"" + ourSiteURL + "\">Login to Change Password</a><br/>";
                strMessage += "<br/>";
                strMessage += "to login to your Manager Portal.";
                // An empty hybrid URL gets the standard outer template; a hybrid caller's body
                // goes out bare.
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                string strSubject = "Information: Profile password reset";
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, strHybridPointURL, "", false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Inline welcome that shows the login id, the temporary password, and the manager URL as
        /// both link and text. It is always wrapped in template 105 and sent from the fixed
        /// notifications sender with no hybrid URL.
        /// </summary>
        public static bool sendMail_ResellerAccountCreated(string toEmail, string loginid, string strTemporaryPassword)
        {
            string ourSiteURL = fnGetManagerURL("");
            bool bSent = false;

            try
            {
                string strMessage = "Welcome to Quatefen!<br/>";
                strMessage += "<br/>";
                strMessage += "You have been added as a Quatefen Reseller with<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Login ID: <b>" + loginid + "</b><br/>";
                strMessage = strMessage + "Temporary Password: <b>" + strTemporaryPassword + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "<br/>";
                strMessage += "You will have to change your password as soon as you login.<br/>";
                strMessage += "<br/>";
                strMessage += "Please open the following link in your browser<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "<a href=\"" + ourSiteURL + "\">" + ourSiteURL + "</a><br/>";
                strMessage += "<br/>";
                strMessage += "to login to your Manager Portal.";
                strMessage = fnPutInNotification105Template(strMessage);
                string strSubject = "Welcome to Quatefen";
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Identical to the reseller welcome except for the role word in the body.
        /// </summary>
        public static bool sendMail_DistributorAccountCreated(string toEmail, string loginid, string strTemporaryPassword)
        {
            string ourSiteURL = fnGetManagerURL("");
            bool bSent = false;

            try
            {
                string strMessage = "Welcome to Quatefen!<br/>";
                strMessage += "<br/>";
                strMessage += "You have been added as a Quatefen Distributor with<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Login ID: <b>" + loginid + "</b><br/>";
                strMessage = strMessage + "Temporary Password: <b>" + strTemporaryPassword + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "<br/>";
                strMessage += "You will have to change your password as soon as you login.<br/>";
                strMessage += "<br/>";
                strMessage += "Please open the following link in your browser<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "<a href=\"" + ourSiteURL + "\">" + ourSiteURL + "</a><br/>";
                strMessage += "<br/>";
                strMessage += "to login to your Manager Portal.";
                strMessage = fnPutInNotification105Template(strMessage);
                string strSubject = "Welcome to Quatefen";
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Loads default template 1001 (corporate id -1) over the caller's connection and fills
        /// company name, login id, temporary password, and a link to 'Account/al/' plus
        /// strEncryptedData. If no template object is returned, subject and body stay empty and the
        /// send still happens. No outer template 105 wrapping is applied.
        /// </summary>
        public static bool sendMail_CorporateAdminAccountCreated(string toEmail, string company_name, string loginid,
            string strTemporaryPassword, string strEncryptedData, string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText, MySqlConnection connection)
        {
            string ourSiteURL = fnGetManagerURL("");
            // Same 'manager' substitution as the other reseller-branded senders; any later
            // 'manager' text in the URL is changed as well.
            if (strResellerURLSubdomainReplacementText != "")
            {
                ourSiteURL = ourSiteURL.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            bool bSent = false;

            try
            {
                string strMessage = "";
                string strSubject = "";
                // Corporate id -1 asks for the default template rather than any corporate-specific
                // one.
                EmailTemplate et = EmailTemplate.fnGetEmailTemplate(-1, 1001, connection);
                if (et != null)
                {
                    string strOriginalMessage = et.template;
                    strSubject = et.subject;
                    strMessage = strOriginalMessage.Replace("$COMPANY_NAME$", company_name);
                    strMessage = strMessage.Replace("$LOGIN_ID$", loginid);
                    strMessage = strMessage.Replace("$TEMPORARY_PASSWORD$", strTemporaryPassword);
                    // With base B and data D, the link is B + 'Account/al/' + D; B keeps the
                    // trailing slash from fnGetManagerURL even after the reseller substitution.
                    strMessage = strMessage.Replace("$MANAGER_URL$",
                        ourSiteURL + "Account/al/" + strEncryptedData);
                }

                // Reached even when et was null, in which case the subject and body are empty
                // strings.
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells a corporate admin that a user accepted an identity and that a license must be
        /// assigned. The link points at DomainEmailIdentities under the possibly rebranded manager
        /// URL. The reseller logo file name and replacement text are passed to KMailer.
        /// </summary>
        public static bool sendMail_CorporateAdminIdentityActivationRequired(string toEmail, string strUserName,
            string email, string strPersonSendingInviteEmail, string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            if (strResellerURLSubdomainReplacementText != "")
            {
                ourSiteURL = ourSiteURL.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/>";
                strMessage += "<br/>";
                strMessage += "The user with following details<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Name: <b>" + strUserName + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "has accepted the Quatefen Identity for email <br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Email: <b>" + email + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "for Quatefen Activation.<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "This user was invited by <b>" + strPersonSendingInviteEmail + "</b><br/>";
                strMessage += "<br/>";
                strMessage +=
                    "Please login to the Manager Portal and <b>assign a license</b> to the Identity for the email account, so that the user can start using the Quatefen Security.<br/>";
                strMessage += "<br/>";
                strMessage += "The URL to the identities portal is <br/>";
                strMessage += "<br/>";
                // The relative 'DomainEmailIdentities' path relies on the trailing slash that
                // fnGetManagerURL guarantees; the reseller substitution does not remove it.
                strMessage = strMessage + "<a href=\"" + ourSiteURL + "DomainEmailIdentities\">Click here to view your list of corporate identities</a><br/>";
                strMessage += "<br/>";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                string strSubject = "Information: Action Required";
                // The reseller logo file name and replacement text go in the fourth and fifth
                // argument positions, and the hybrid URL in the tenth.
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                    strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells the identity owner that the address belongs to a corporate account and must wait
        /// for admin activation. strInviteeEmail is shown as the person who sent the invitation,
        /// and strUserName does not appear in the body.
        /// </summary>
        public static bool sendMail_InformUserOfNewIdentityAwaitingActivationFromAdmin(string toEmail,
            string strUserName, string email, string strInviteeEmail, string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            if (strResellerURLSubdomainReplacementText != "")
            {
                ourSiteURL = ourSiteURL.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "The identity for email account <b>" + email +
                             "</b> has been added to your Quatefen account. ";
                strMessage = strMessage + "You were sent this invitation from <b>" + strInviteeEmail + "</b><br/><br/>";
                strMessage = strMessage + "The email <b>" + email + "</b> belongs to a corporate account. ";
                strMessage +=
                    "You will have to wait until your corporate Quatefen administrator activates your account. Your corporate Quatefen administrator has been informed accordinlgy.<br/>";
                strMessage += "<br/>";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                string strSubject = "Information: New identity added to your account awaiting activation from administrator";
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                    strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Informational copy for the corporate admin: names the user and identity, and shows the
        /// possibly rebranded manager URL as both link and text.
        /// </summary>
        public static bool sendMail_InformCorporateAdminThatUserHasAcceptedTheInvitation(string toEmail,
            string strUserName, string email, string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            if (strResellerURLSubdomainReplacementText != "")
            {
                ourSiteURL = ourSiteURL.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/>";
                strMessage += "<br/>";
                strMessage += "The user with following details<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Name: <b>" + strUserName + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "has accepted the Quatefen Identity for email <br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Email: <b>" + email + "</b><br/>";
                strMessage += "<br/>";
                strMessage += "This is just for your information. No action is required.<br/>";
                strMessage += "<br/>";
                strMessage += "The URL to the portal is <br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "<a href=\"" + ourSiteURL + "\">" + ourSiteURL + "</a><br/>";
                strMessage += "<br/>";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                string strSubject = "Information: Acceptance by " + email;
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                    strResellerURLSubdomainReplacementText, strHybridPointURL, "", "", false, "", "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Confirms that an admin activated the identity registeredEmail. The message goes to
        /// toEmail, which may be a different address.
        /// </summary>
        public static bool sendMail_EmailIdentityActivatedByAdmin(string toEmail, string registeredEmail,
            string strResellerEmailLogoFileName, string strResellerURLSubdomainReplacementText, string strHybridPointURL)
        {
            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/>";
                strMessage += "<br/>";
                strMessage += "Your Quatefen Identity with<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Email: <b>" + registeredEmail + "</b><br/>";
                strMessage += "<br/>";
                strMessage +=
                    "has been successfully <b>activated</b> by your company's Quatefen Administrator. You will now be able to receive secured emails on this email account.<br/>";
                string strSubject = "Information: Identity activated by Quatefen administrator";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                    strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Security notice that the company administrator accessed the identity strEmailOfKeyRead
        /// to read content. The wording of the body does not change with the caller.
        /// </summary>
        public static bool sendMail_IdentityAccessedEmail(string toEmail, string strEmailOfKeyRead,
            string strResellerEmailLogoFileName, string strResellerURLSubdomainReplacementText, string strHybridPointURL)
        {
            bool bSent = false;
            try
            {
                string strMessage = "Hello,<br/>";
                strMessage += "<br/>";
                strMessage += "Your Quatefen Identity with<br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "Email: <b>" + strEmailOfKeyRead + "</b><br/>";
                strMessage += "<br/>";
                strMessage +=
                    "has been accessed by the administrator of your company to read your email/document. <br/><br/>"
                    + "<b>This is just a security information</b>.";
                strMessage += "<br/>";
                string strSubject = "Information: Identity Accessed";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                    strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Resolves the manager URL for the corporate that owns strEmail: keysdata gives
        /// corporate_id, and then onsite_configuration gives manager_url. A missing row, or any
        /// exception (which is logged), leaves the built-in default, which ends with '/'. The
        /// method opens and disposes its own connection.
        /// </summary>
        private static string fnGetLocalManagerURL(string strEmail)
        {
            string MyConString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
            MySqlDataReader myReader = null;
            string strManagerURL = "https://manager.quatefen.com/";
            long lCorporateId = -1;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(MyConString))
                {
                    connection.Open();

                    using (MySqlCommand myCommand = new MySqlCommand("select corporate_id from keysdata where email=@email;", connection))
                    {
                        myCommand.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;

                        using (myReader = myCommand.ExecuteReader())
                        {
                            // Only the first matching row counts; further rows for the same email
                            // are ignored.
                            if (myReader.Read())
                            {
                                // Conversion goes through text, so a NULL corporate_id becomes an
                                // empty string, which throws and lands in the logged catch with
                                // the default URL.
                                lCorporateId = Convert.ToInt64(myReader["corporate_id"].ToString());
                            }
                        }
                    }

                    // -1 marks 'no keysdata row', so the second query is skipped for unknown
                    // emails.
                    if (lCorporateId != -1)
                    {
                        using (MySqlCommand myCommand =
                               new MySqlCommand(
                                   "select manager_url from onsite_configuration where user_master_id=@corpid",
                                   connection))
                        {
                            myCommand.Parameters.Add("@corpid", MySqlDbType.VarChar).Value = lCorporateId.ToString();
                            using (myReader = myCommand.ExecuteReader())
                            {
                                if (myReader.Read())
                                {
                                    // A stored value replaces the default as-is, with or without a
                                    // trailing slash; callers add one.
                                    strManagerURL = myReader["manager_url"].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureInfoToLogs("Failed in fnGetLocalManagerURL: " + ex.Message, false, "");
            }

            return strManagerURL;
        }

        /// <summary>
        /// Sends template 1023 with a temporary password and a link to 'Account/admin' on the
        /// manager URL of the recipient's own corporate. toEmail also selects the template
        /// corporate and the hybrid URL. A cloud recipient gets the 105 wrapper and the fixed
        /// notifications sender; a hybrid recipient gets the raw template with toEmail in the
        /// sender position.
        /// </summary>
        public static bool sendMail_PasswordResetByCorporateAdministrator(string toEmail, string strTemporaryPassword,
            string strResellerEmailLogoFileName, string strResellerURLSubdomainReplacementText,
            string strHybridPointURL)
        {
            // Uses the recipient's corporate, so a corporate with an onsite_configuration row gets
            // its stored portal address.
            string adminManagerURL = fnGetLocalManagerURL(toEmail);
            if (!adminManagerURL.EndsWith("/"))
            {
                adminManagerURL = adminManagerURL + "/";
            }

            // For example, a stored URL 'X' becomes 'X/Account/admin', and 'X/' becomes the same
            // after the slash check.
            adminManagerURL = adminManagerURL + "Account/admin";
            bool bSent = false;

            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                // toEmail selects the template corporate and, through the out parameter, replaces
                // the caller's strHybridPointURL.
                if (fnGetTemplateForCloudOnly("1023", out strTemplate, out strSubject, out strHybridPointURL,
                    toEmail))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strMessage = strTemplate.Replace("$TEMPPASS$", strTemporaryPassword);
                    strMessage = strMessage.Replace("$WEB_URL$", adminManagerURL);
                    // The two branches differ only in wrapping and in the address given in the
                    // sender position; both pass the looked-up hybrid URL.
                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strMessage = fnPutInNotification105Template(strMessage);
                        bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                            strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", true, 
                            false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
                    }
                    else
                    {
                        bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                            strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "",
                            true, false, toEmail,
                            "Quatefen Security", false, true, true, "", false);
                    }
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Reports an acknowledgement or rejection event to toEmail, using template 1022 looked up
        /// for notification_from_email_identity. It fills event text, a reformatted date, a subject
        /// extracted from details, the reference id, the recipient identity, and a link to
        /// Notifications/?id=refid. The identity is also passed twice in the trailing sender-side
        /// arguments.
        /// </summary>
        public static bool sendMail_Notify(string toEmail, string notification_datetime,
            string notification_from_email_identity, string refid, string details, string userhostaddress,
            string notification_event, string strResellerEmailLogoFileName,
            string strResellerURLSubdomainReplacementText, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            bool bSent = false;

            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                if (fnGetTemplateForCloudOnly("1022", out strTemplate, out strSubject, out strHybridPointURL,
                    notification_from_email_identity))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    string lstrMessage = "";
                    // Only ACKNOWLEDGED and REJECTED (in any case) get explanatory text. Any other
                    // event leaves $MESSAGE$ empty while $EVENT$ still shows the raw value. A null
                    // event throws and makes the whole method return false.
                    if (notification_event.Equals("ACKNOWLEDGED", StringComparison.OrdinalIgnoreCase))
                    {
                        lstrMessage =
                            "This is a notification to let you know that your email/document with the following details has been received by the intended recipient and has been acknowledged.";
                    }
                    else if (notification_event.Equals("REJECTED", StringComparison.OrdinalIgnoreCase))
                    {
                        lstrMessage =
                            "This is a notification to let you know that your email/document with the following details has been received by the intended recipient but the recipient has opted to REJECT the notification request.";
                    }

                    strMessage = strTemplate.Replace("$MESSAGE$", lstrMessage);
                    strMessage = strMessage.Replace("$EVENT$", notification_event);
                    try
                    {
                        string ldatetime = "";
                        DateTime dt;
                        // Parseable input is reformatted with the current culture as two-digit
                        // day, abbreviated month name, four-digit year and 24-hour time.
                        // Unparseable input is kept verbatim.
                        if (DateTime.TryParse(notification_datetime, out dt))
                        {
                            ldatetime = dt.ToString("dd MMM yyyy HH:mm:ss");
                        }

                        if (!string.IsNullOrEmpty(ldatetime))
                        {
                            notification_datetime = ldatetime;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    strMessage = strMessage.Replace("$DATETIME$", notification_datetime);

                    string lDetails = "";
                    try
                    {
                        // Extracts the text between a leading 'Name:' or 'Name =' label and the
                        // first 'Machine Name' marker, or failing that the application label. For
                        // example, 'Name: Report; Machine Name: PC1' yields ' Report; '. Details
                        // with neither prefix, or null details, leave the subject empty.
                        string Label1 = "Name:";
                        string Label2 = "Name =";
                        string Label3 = "Machine Name";
                        string Label4 = "Application : Quatefen Web Access";
                        if (details.StartsWith(Label1))
                        {
                            // Because details starts with the label, a found marker always has i >
                            // 0; -1 means the marker is absent.
                            int i = details.IndexOf(Label3);
                            if (i > 0)
                            {
                                lDetails = details.Substring(Label1.Length, (i - Label1.Length));
                            }
                            else
                            {
                                i = details.IndexOf(Label4);
                                if (i > 0)
                                {
                                    lDetails = details.Substring(Label1.Length, (i - Label1.Length));
                                }
                                else
                                {
                                    // With no end marker, everything after the label is kept.
                                    lDetails = details.Substring(Label1.Length);
                                }
                            }
                        }
                        else if (details.StartsWith(Label2))
                        {
                            int i = details.IndexOf(Label3);
                            if (i > 0)
                            {
                                lDetails = details.Substring(Label2.Length, (i - Label2.Length));
                            }
                            else
                            {
                                i = details.IndexOf(Label4);
                                if (i > 0)
                                {
                                    lDetails = details.Substring(Label2.Length, (i - Label2.Length));
                                }
                                else
                                {
                                    lDetails = details.Substring(Label2.Length);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Trims spaces first, then trailing semicolons, so ' Report; ' ends as
                    // 'Report'. Reversing the order would leave 'Report;'.
                    lDetails = lDetails.Trim();
                    lDetails = lDetails.TrimEnd(';');

                    string sDetailsForEmail = "";
                    // With a subject, the reference block has two lines; without one, only the
                    // reference id line appears.
                    if (!string.IsNullOrEmpty(lDetails))
                    {
                        sDetailsForEmail = "Subject: " + lDetails;
                        sDetailsForEmail = sDetailsForEmail + "<br>Reference ID: " + refid;
                    }
                    else
                    {
                        sDetailsForEmail = sDetailsForEmail + "Reference ID: " + refid;
                    }

                    strMessage = strMessage.Replace("$REFERENCE$", sDetailsForEmail);
                    strMessage = strMessage.Replace("$RECIPIENT$", notification_from_email_identity);
                    // The link uses the configured manager URL, with no reseller substitution.
                    strMessage = strMessage.Replace("$WEB_URL$", ourSiteURL + "Notifications/?id=" + refid);

                    // The template subject acts as a prefix. For example, prefix P, refid R and
                    // event REJECTED give 'PR. Event: REJECTED', so the template's subject must
                    // end with its own separator.
                    strSubject = strSubject + refid + ". Event: " + notification_event;
                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strMessage = fnPutInNotification105Template(strMessage);
                    }

                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, strResellerEmailLogoFileName,
                        strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", 
                        true, false, notification_from_email_identity, notification_from_email_identity, 
                        false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Returns the 'manager_url' config value for siteName with a trailing slash enforced. It
        /// returns the built-in default, which already ends in '/', when the value is empty or the
        /// read throws. Most callers pass an empty site name.
        /// </summary>
        public static string fnGetManagerURL(string siteName = "")
        {
            string ourSiteURL = "https://manager.quatefen.com/";
            try
            {
                string strTemp = ConfigReader.ConfigReader.fnReadWebConfigData("manager_url", siteName);
                if (!string.IsNullOrEmpty(strTemp))
                {
                    ourSiteURL = strTemp;
                    if (!ourSiteURL.EndsWith("/"))
                    {
                        ourSiteURL = ourSiteURL + "/";
                    }
                }
            }
            catch (Exception)
            {
            }

            return ourSiteURL;
        }

        /// <summary>
        /// Returns the 'support_url' config value. The literal default survives only when the read
        /// throws, so an empty config value yields an empty string.
        /// </summary>
        private static string fnGetSupportURL()
        {
            string _strSupportURL = "http://support.quatefen.com";
            try
            {
                _strSupportURL = ConfigReader.ConfigReader.fnReadWebConfigData("support_url", "");
            }
            catch (Exception)
            {
            }

            return _strSupportURL;
        }

        /// <summary>
        /// isTrial selects the one-year complimentary wording and subject. Both variants are
        /// wrapped in template 105 and sent from the fixed notifications sender with no hybrid URL.
        /// </summary>
        public static bool sendMail_IdentityUpgradedToPremium(string toEmail, string strIdentityEmail, bool isTrial = false)
        {
            bool bSent = false;

            try
            {
                string strMessage = "";
                string strSubject = "";
                if (!isTrial)
                {
                    strMessage = "Hello,<br/>";
                    strMessage += "<br/>";
                    strMessage = strMessage + "Congratulations! Your email identity with email address <b>" +
                                                  strIdentityEmail +
                                                  "</b> has been upgraded to Premium. You will now be able to use the complete potential of Quatefen with all its tools and services.";
                    strSubject = "Premium Service Upgrade";
                }
                else
                {
                    strMessage = "Hello,<br/>";
                    strMessage += "<br/>";
                    strMessage = strMessage + "Congratulations! Your email identity with email address <b>" +
                                                  strIdentityEmail +
                                                  "</b> has been upgraded to Premium. You will now be able to use the complete potential of Quatefen with all its tools and services.<br/>";
                    strMessage += "<br/>";
                    strMessage += "<br/>";
                    strMessage += "This is a complimentary upgrade which is only valid for <b>1 year</b><br/>";
                    strMessage += "<br/>";
                    strSubject = "Complimentary 1 year Premium Service Upgrade";
                }

                strMessage += "<br/>";
                strMessage = fnPutInNotification105Template(strMessage);

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Confirms removal of emailToBeDeleted. The requester shown in the body is toEmail itself,
        /// and the message is always wrapped in template 105.
        /// </summary>
        public static bool sendMail_InformDeletionToRequester(string toEmail, string emailToBeDeleted,
            string deletionDetails)
        {
            bool bSent = false;

            try
            {
                string strMessage = "";
                string strSubject = "Email Identity Deletion Notice";
                strMessage +=
                    "This is to inform you that as per your request the email identity with the following details has been removed from the Quatefen System.<br/><br/><br/>";
                strMessage = strMessage + "Email: <b>" + emailToBeDeleted + "</b></br>";
                strMessage = strMessage + "Requester's Email: <b>" + toEmail + "</b></br></br>";
                // deletionDetails is inserted as raw HTML between two horizontal rules, so any
                // markup in it is rendered.
                strMessage = strMessage + "Deletion Details: <hr/>" + deletionDetails + "<hr/>";
                strMessage = fnPutInNotification105Template(strMessage);

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        
        /// <summary>
        /// Sends the caller's strMessage, prefixed by a greeting, to the admin with the reseller
        /// branding arguments. It is wrapped only when no hybrid URL is given.
        /// </summary>
        public static bool sendMail_InformCorporateAdminAboutADConnectorProblems(string toEmail, string strEmail,
            string strResellerEmailLogoFileName, string strResellerURLSubdomainReplacementText,
            string strMessage, string strHybridPointURL)
        {
            bool bSent = false;
            try
            {
                string strTemplate = "Hello,<br/>";
                strTemplate += "<br/>";
                strTemplate += strMessage;
                strTemplate += "<br/>";
                string strSubject = "Quatefen AD Connector: Information";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strTemplate = fnPutInNotification105Template(strTemplate);
                }

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strTemplate, strResellerEmailLogoFileName,
                    strResellerURLSubdomainReplacementText, "", "", "", false, strHybridPointURL, "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Places strBody into the $EMAIL_MESSAGE$ slot of edition template 105 from
        /// fnGetTemplateForHybrid. If the template cannot be loaded, or anything throws, the body
        /// comes back unchanged, so callers always get a sendable string.
        /// </summary>
        private static string fnPutInNotification105Template(string strBody)
        {
            string strMessage = strBody;
            try
            {
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                // This is an edition template, independent of any corporate, so every caller gets
                // the same outer frame.
                if (fnGetTemplateForHybrid("105", out strTemplate, out strSubject))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    // A template without $EMAIL_MESSAGE$ would return its own markup and drop the
                    // body entirely.
                    strMessage = strTemplate.Replace("$EMAIL_MESSAGE$", strBody);
                }
            }
            catch (Exception)
            {
            }

            return strMessage;
        }

        /// <summary>
        /// Sends two mails. First, template 1002 goes to the user, looked up by toEmail's
        /// corporate, with strAdminEmail in the sender position. Second, template 1003 goes to
        /// strAdminEmail with the user's address and a DomainEmailIdentities link. The result is
        /// the second send's outcome when template 1003 loads, and otherwise the first's.
        /// </summary>
        public static bool sendMail_PasswordRecoveryEmailHybridUserAdminWillReset(string toEmail, string strManagerURL, string strAdminEmail, string strHybridPointURL)
        {
            bool bSent = false;
            try
            {
                // strManagerURL is required; null throws here and the method returns false without
                // sending anything.
                if (!strManagerURL.EndsWith("/"))
                {
                    strManagerURL = strManagerURL + "/";
                }

                string strTemplate = "";
                string strSubject = "";
                string strMessage;
                bool bExecute = false;
                // Template 1002 goes straight into strMessage and is sent without any placeholder
                // filling.
                if (fnGetTemplateForCloudOnly("1002", out strMessage, out strSubject, out strHybridPointURL,
                    toEmail))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strMessage = fnPutInNotification105Template(strMessage);
                    }

                    bSent =
                        KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                            "", "", "", false, strHybridPointURL, "", 
                             false,  false,
                            strAdminEmail, "Quatefen Security", false, true, true, "", false);
                }

                bExecute = false;
                // With an empty sender, the lookup uses corporate -1 and skips the hybrid query,
                // so strHybridPointURL comes back empty and the admin's copy is always wrapped in
                // template 105.
                if (fnGetTemplateForCloudOnly("1003", out strMessage, out strSubject, out strHybridPointURL, ""))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strTemplate = strMessage.Replace("$EMAIL$", toEmail);
                    strTemplate = strTemplate.Replace("$MANAGER_URL$", strManagerURL + "DomainEmailIdentities");
                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strTemplate = fnPutInNotification105Template(strTemplate);
                    }

                    // The admin address is both recipient and sender, and its result overwrites
                    // the first send's bSent.
                    bSent = KMailer.fnSendEmail(strAdminEmail, strSubject, strTemplate, "", "", "", "", "", 
                        false, strHybridPointURL, "", false, false,
                        strAdminEmail, "Quatefen Security", false, true, true, "", false);
                } 
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Sends template 1004 with a recovery link. The link is strManagerURL plus 'Services/S/'
        /// plus strRecoveryCode; for example, base B and code C give 'B/Services/S/C'. A null
        /// strManagerURL throws and gives false.
        /// </summary>
        public static bool sendMail_PasswordRecoveryEmail(string toEmail, string strRecoveryCode, string strManagerURL,
            string strHybridPointURL)
        {
            bool bSent = false;
            try
            {
                if (!strManagerURL.EndsWith("/"))
                {
                    strManagerURL = strManagerURL + "/";
                }

                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                string sender;
                // An empty sender means the default (-1) template and no hybrid lookup. The out
                // value goes into a local, so the caller's strHybridPointURL still decides
                // wrapping.
                if (fnGetTemplateForCloudOnly("1004", out strTemplate, out strSubject, out sender,
                    ""))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    // The recovery code is appended as given, so it must already be URL-safe.
                    strMessage = strTemplate.Replace("$MANAGER_URL$",
                        strManagerURL + "Services/S/" + strRecoveryCode);
                    if (string.IsNullOrEmpty(strHybridPointURL))
                    {
                        strMessage = fnPutInNotification105Template(strMessage);
                    }

                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "", "", "", false,
                        strHybridPointURL, "", false, false, "notifications@quatefen.com", "Quatefen Security", 
                        false, true, true, "", false);
                } 
            }
            catch (Exception)
            {
                
            }

            return bSent;
        }

        /// <summary>
        /// First tells the reseller that the support team will reset the password after
        /// verification. Only if that send succeeds does a second notice go to the fixed support
        /// address, asking for phone confirmation. Returns the result of the last attempted send.
        /// </summary>
        public static bool sendMail_PasswordRecoveryForReseller(string toEmail)
        {
            string ourSiteURL = fnGetManagerURL("");
            string supportURL = fnGetSupportURL();
            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/><br/>You have requested a password reset for your Quatefen Account. We have recorded this request and the Quatefen Support Team will perform the password reset after verification for you within next 24 hours.";
                strMessage += "<br/><br/>";
                strMessage +=
                    "If you have any queries or any issues please email us at <a href=\"mailto:support@quatefen.com\">support@quatefen.com</a>. We will be happy to answer any of your queries.<br/>";
                string strSubject = "Quatefen Password Recovery";
                strMessage = fnPutInNotification105Template(strMessage);
                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
                // If the first send fails, support is never notified and false is returned.
                if (bSent)
                {
                    strMessage = "The reseller with email1 address as <b>" + toEmail +
                                 "</b> has requested a password reset. Please call the reseller and confirm this request before resetting the password";
                    strMessage += "<br/><br/>";
                    strMessage = fnPutInNotification105Template(strMessage);
                    bSent = KMailer.fnSendEmail("support@quatefen.com", "Request for password reset", strMessage,
                        "", "", "", "", "", false, "", "", false, false, 
                        "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells the inviter that the invitation to emailAddressOfRecepient could not be delivered
        /// and that the auto-created identity was deleted. The caller's hybrid URL decides
        /// wrapping.
        /// </summary>
        public static bool sendMail_InformInviteeEmailInvalid(string toEmail, string emailAddressOfRecepient, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/><br/>";
                strMessage = strMessage + "You had sent a Quatefen invitation to <b>" + emailAddressOfRecepient + "</b>. Unfortunately, our mail server failed to deliver the invitation email to this account. The reason for this failure could be that the email account is invalid or the email account does not exists.";
                strMessage += "<br/><br/>";
                strMessage += "Alternatively the invitation email could have been marked as SPAM by your recepient's email server. In this case you will have to inform your recepient to ensure that the email coming from <b>donotreply@quatefen.com</b> needs to be added in his whitelist. You can then resend the invite. For further details, please ask our specialists at <b>support@quatefen.com</b>";
                strMessage += "<br/><br/>";
                strMessage += "We have deleted the identity for this user which is automatically created when you send him an invite.";
                strMessage += "<br/><br/>";
                strMessage +=
                    "This implies that there is a possibility that the secured email or secured document that you have sent with this invite, may not be openable by the recepient. Please make note of this.";
                string strSubject = "Failure to send your invitation";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                    "", "", "", false, strHybridPointURL, "", false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells the inviter that an invitation unaccepted for the stated 180 days was removed.
        /// dateTime is shown as dd-MM-yyyy.
        /// </summary>
        public static bool sendMail_SendEmailToUserToInformCancellationOfHisInvite(string toEmail,
            string strEmailAddressOfThePersonInvited, DateTime dateTime, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;
            try
            {
                string strMessage = "Hello,<br/><br/>";
                strMessage = strMessage + "You had sent a Quatefen Invitation to <b>" +
                                              strEmailAddressOfThePersonInvited + "</b> on <b>" +
                                              dateTime.ToString("dd-MM-yyyy") + "</b>";
                strMessage += "<br/><br/>";
                strMessage +=
                    "Since the user has not accepted your invitation for the past 180 days, we are deleting the Invitation for security reasons. If you still need to send a secured email or document to this email address, you will have to resend a fresh invite and get the user to accept the invitation.";
                strMessage += "<br/><br/>";
                string strSubject = "Quatefen Invitation Notice";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                    "", "", "", false, strHybridPointURL, "", false, false,
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Same notice for an invitation that bounced, sent from the fixed no-reply sender address.
        /// A non-empty bounce reason is appended below the standard text.
        /// </summary>
        public static bool sendMail_SendEmailToUserToInformCancellationOfHisInviteDueToMailBoucneBack(string toEmail,
            string strEmailAddressOfThePersonInvited, DateTime dateTime, string strHybridPointURL, string strBoucnedReason = "")
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/><br/>";
                strMessage = strMessage + "You had sent a Quatefen Invitation to <b>" +
                                              strEmailAddressOfThePersonInvited + "</b> on <b>" +
                                              dateTime.ToString("dd-MM-yyyy") + "</b>";
                strMessage += "<br/><br/>";
                strMessage +=
                    "Quatefen has tried to send an invitation to this email address and the mail has been returned as un-delivered. Hence we are deleting the Invitation for security reasons. If you still need to send a secured email or document to this email address, you will have to resend a fresh invite to the right email address.";
                strMessage += "<br/><br/>";

                if (!string.IsNullOrEmpty(strBoucnedReason))
                {
                    // Each '\n' becomes '<br/>'; a '\r' before it stays in the text.
                    strMessage += strBoucnedReason.Replace("\n", "<br/>");
                }
                strMessage += "<br/><br/>";
                string strSubject = "Quatefen Invitation Cancellation Notice";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strMessage = fnPutInNotification105Template(strMessage);
                }

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                    "", "", "", false, strHybridPointURL, "", false, false,
                    "donotreply@quatefen.com", "Quatefen Security", true, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells toEmail that its identity now has a separate account with strNewLoginID. It is
        /// always wrapped in template 105 and sent with no hybrid URL.
        /// </summary>
        public static bool sendMail_InfomUserThatNewAccountCreated(string toEmail, string strNewLoginID)
        {
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            bool bSent = false;

            try
            {
                string strMessage = "Hello,<br/><br/>";
                strMessage = strMessage + "This is to inform you that, your identity with email address <b>" +
                                              toEmail +
                                              "</b> has been converted into an independent account. This has been affected as the corporate that holds the domain for this email identity has setup the Quatefen Hybrid Server in their enviornment. <br/><br/>";
                strMessage = strMessage + "The new Login id for your account is <b>" + strNewLoginID +
                                              "</b>. The password for this account is same as that of your other account and it has not been changed.<br/><br/>";
                strMessage += "For more details please contact your corporate Quatefen Administrator";
                strMessage += "<br/><br/>";
                strMessage +=
                    "Please note your other Quatefen Account that you currently use still remains same and only your new account is created with the new login id.";
                strMessage += "<br/><br/>";
                string strSubject = "Creation of new Quatefen Account";
                strMessage = fnPutInNotification105Template(strMessage);

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                    "", "", "", false, "", "", 
                    false, false, "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells toEmail that its identity moved under strCorproateAccountName and that the
        /// credentials are unchanged. It is always wrapped in template 105.
        /// </summary>
        public static bool sendMail_InfomUserForDomainMigration(string toEmail, string strCorproateAccountName)
        {
            bool bSent = false;
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();

            try
            {
                string strMessage = "Hello,<br/><br/>";
                strMessage = strMessage + "This is to inform you that, your identity with email address <b>" +
                                              toEmail + "</b> has been <b>moved</b> into a corporate account.<br/><br/>";
                strMessage = strMessage + "This identity is now under the corporate <b>" +
                                              strCorproateAccountName + "</b><br/><br/>";
                strMessage += "Please note there is <b>no</b> change in your login credentais.";
                strMessage += "<br/><br/>";
                string strSubject = "Transfer of Quatefen Identity to Corporate Account";
                strMessage = fnPutInNotification105Template(strMessage);

                bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                    "", "", "", false, "", "", false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Builds a two-column HTML table of customer, license and subscription data and mails it
        /// to the distributor. bResellerLicenseAssignment selects the 'partner assigned a license'
        /// intro and subject; otherwise bRaiseInvoice selects invoice or account-created wording.
        /// With bRaiseInvoice, the purchase order row is added and the same body goes to two fixed
        /// internal addresses under an invoice subject.
        /// </summary>
        public static bool sendMail_CorporateAdminAccountCreatedInformDistributor(string emailOfDistributor,
            string nameOfReseller, string company_name, string name, string email1, string address1,
            string address2, string city, string postcode, string state, string country, string phone1,
            string loginid, string strProductName,
            string license_type_name, string days,
            string start_date, string end_date, string users, bool bRaiseInvoice, string subscription_no,
            string po_number, MySqlConnection connection, bool bResellerLicenseAssignment = false)
        {
            bool bSent = false;
            try
            {
                string strMessage = "";
                // Four flag combinations give three intros: invoice-only, account-created-only,
                // and the partner text, which is identical for both invoice values when
                // bResellerLicenseAssignment is set.
                if (bRaiseInvoice)
                {
                    if (!bResellerLicenseAssignment)
                    {
                        strMessage +=
                            "Hello,<br/><br/>This is to confirm that you will be raised an invoice for the following license that was issued<br/><br/>";
                    }
                    else
                    {
                        strMessage = strMessage + "This is to inform you that, your partner <b>" +
                                     nameOfReseller +
                                     "</b> has assigned a new license with the following details:<br/><br/>";
                    }
                }
                else
                {
                    if (!bResellerLicenseAssignment)
                    {
                        strMessage += "Hello,<br/><br/>This following corporate account has been created<br/><br/>";
                    }
                    else
                    {
                        strMessage = strMessage + "This is to inform you that, your partner <b>" +
                                     nameOfReseller +
                                     "</b> has assigned a new license with the following details:<br/><br/>";
                    }
                }

                strMessage += "<table border=0 cellpadding=2 cellspacing=2>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Partner Name</strong></td><td style='width:50%'>" +
                             nameOfReseller + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer company name</strong></td><td style='width:50%'>" +
                             company_name + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer contact name</strong></td><td style='width:50%'>" +
                             name + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer email</strong></td><td style='width:50%'>" +
                             email1 + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer address line 1</strong></td><td style='width:50%'>" +
                             address1 + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer address line 2</strong></td><td style='width:50%'>" +
                             address2 + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer city</strong></td><td style='width:50%'>" +
                             city + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer postcode</strong></td><td style='width:50%'>" +
                             postcode + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer state</strong></td><td style='width:50%'>" +
                             state + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer country</strong></td><td style='width:50%'>" +
                             country + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Customer Phone</strong></td><td style='width:50%'>" +
                             phone1 + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Quatefen Login ID</strong></td><td style='width:50%'>" +
                             loginid + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Product Name</strong></td><td style='width:50%'>" +
                             strProductName + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>License Type</strong></td><td style='width:50%'>" +
                             license_type_name + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Days</strong></td><td style='width:50%'>" +
                             days + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Start Date</strong></td><td style='width:50%'>" +
                             start_date + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>End Date</strong></td><td style='width:50%'>" +
                             end_date + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>License Count</strong></td><td style='width:50%'>" +
                             users + "</td></tr>";
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Subscription Reference No.</strong></td><td style='width:50%'>" +
                             subscription_no + "</td></tr>";
                // The purchase order row appears only for invoiced transactions; po_number is
                // ignored otherwise.
                if (bRaiseInvoice)
                {
                    strMessage = strMessage + "<tr><td style='width:50%'><strong>Purchase Order No.</strong></td><td style='width:50%'>" +
                                 po_number + "</td></tr>";
                }

                // The transaction date is the server's local time at composition, not a value from
                // the caller.
                strMessage = strMessage + "<tr><td style='width:50%'><strong>Transaction Date</strong></td><td style='width:50%'>" +
                             DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</td></tr>";
                strMessage += "</table>";
                string strSubject = "Information: Creation of new Corporate Account by " + nameOfReseller;
                if (bResellerLicenseAssignment)
                {
                    strSubject = "Information: New license assignment by " + nameOfReseller;
                }

                strMessage = fnPutInNotification105Template(strMessage);

                bSent = KMailer.fnSendEmail(emailOfDistributor, strSubject, strMessage, "", "",
                    "", "", "", false, "", "", false, false,
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
                // The internal mails reuse the wrapped body. Each send overwrites bSent, so with
                // invoicing the return value is that of the last internal mail.
                if (bRaiseInvoice)
                {
                    strSubject = "Invoice needs to be raised for new subscription account creation by " + nameOfReseller;
                    if (bResellerLicenseAssignment)
                    {
                        strSubject = "Invoice needs to be raised for additional subscription license allocation by " +
                                     nameOfReseller;
                    }

                    bSent = KMailer.fnSendEmail("accounts@quatefen.com", strSubject, strMessage, "", "",
                        "", "", "", false, "", "", 
                        false, false, 
                        "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
                    bSent = KMailer.fnSendEmail("sales@quatefen.com", strSubject, strMessage, "", "", "", "", "", 
                        false, "", "", false, false,
                        "notifications@quatefen.com",
                        "Quatefen Security", false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// The caller supplies the subject and body. A greeting is prepended, and the result is
        /// wrapped in template 105 and sent from the fixed notifications sender.
        /// </summary>
        public static bool sendMail_license_expiry_notice(string strEmail, string strSubject, string strMessage)
        {
            bool bSent = false;
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            try
            {
                string strMsg = "Hello,<br/><br/>";
                strMsg += strMessage;
                strMsg = fnPutInNotification105Template(strMsg);
                bSent = KMailer.fnSendEmail(strEmail, strSubject, strMsg, "", "",
                    "", "", "", false, "", "", false, false,
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Generic sender taking the caller's HTML, subject, from address and display name. The
        /// body is wrapped unless a hybrid URL is given, and the hybrid URL is passed through.
        /// </summary>
        public static bool fnSendGSSNotification(string strTo, string strFrom, string strSenderName,
            string strHtmlMessage, string strSubject, string strHybridPointURL)
        {
            bool bSent = false;
            string ourSiteURL = fnGetManagerURL("");
            string _strSupportURL = fnGetSupportURL();
            try
            {
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strHtmlMessage = fnPutInNotification105Template(strHtmlMessage);
                }

                bSent = KMailer.fnSendEmail(strTo, strSubject, strHtmlMessage, "", "",
                    strFrom, "", "", false, strHybridPointURL, "", 
                    false, false, 
                    strFrom, strSenderName, true, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Fire-and-forget: the send result and any exception are discarded, so callers cannot tell
        /// whether the invitation went out.
        /// </summary>
        public static void sendMail_InformAboutBetaProgram(string strEmailAddress)
        {
            try
            {
                string strSubject = "Invitation to Quatefen Beta Program";
                string strMessage = "<p>Hello,</p>";
                strMessage += "<p>We are happy to invite you to the <strong>Quatefen Beta Program</strong>.</p>";
                strMessage = strMessage + "<p>The invitation is being sent for  <strong>" + strEmailAddress + "</strong>.</p>";
                strMessage +=
                    "<p>You are now ready to start testing the <strong>Quatefen Beta Products</strong>. If you start using the Beta Products you will be bound by our <strong>Quatefen Beta Testing Agreement</strong> (http://www.quatefen.com/quatefen-beta-testing-agreement/). If you do not accept this agreement, please let us know via email to support@quatefen.com.</p>";
                strMessage +=
                    "<p>To start using the beta products, please login to the portal at <strong>https://manager.quatefen.com</strong> and go to <strong>Downloads</strong>. Under Downloads, you will see a new tab called <strong>Additional Downloads</strong>. You will be able to see the list of all the software which are in the Beta stage and are released for beta testing.</p>";
                strMessage +=
                    "<p>Please let us know if you need any more help and we will be happy to help you.</p>";
                strMessage += "<p>&nbsp;</p>";
                strMessage = fnPutInNotification105Template(strMessage);
                KMailer.fnSendEmail(strEmailAddress, strSubject, strMessage, "", "", "",
                    "", "", false, "", "", false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mails strEmail as the body of an alert to a fixed exceptions mailbox, with the ninth
        /// argument set to true. The sender address comes from 'notification_sender_email' for
        /// siteName. All errors are swallowed, so calling it from a catch block cannot raise a
        /// further exception.
        /// </summary>
        public static void fnSendExceptionEmail(string strEmail, string siteName = "")
        {
            try
            {
                string emailFrom = "notifications@quatefen.com";
                try
                {
                    // A successful read replaces the default even if it returns an empty value;
                    // the default survives only when the read throws.
                    emailFrom = ConfigReader.ConfigReader.fnReadWebConfigData("notification_sender_email", siteName);
                }
                catch (Exception)
                {
                }

                KMailer.fnSendEmail("exceptions@quatefen.com", "Exception Alert!", strEmail, "",
                    "", "", "", "", true, "", "", 
                    false , false, 
                    emailFrom, "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a greeting plus the caller's message to the admin, with the reseller logo and
        /// replacement text passed through. It is wrapped only when no hybrid URL is given.
        /// </summary>
        public static bool sendMail_InformCorporateAdminThatWeHaveAssignedLicenses(string strAdministratorEmailAddress,
            string strResellerEmailLogoFileName, string strResellerURLSubdomainReplacementText,
            string strMessage, string strHybridPointURL)
        {
            string ourSiteURL = fnGetManagerURL("");
            if (strResellerURLSubdomainReplacementText != "")
            {
                ourSiteURL = ourSiteURL.Replace("manager", strResellerURLSubdomainReplacementText);
            }

            bool bSent = false;
            try
            {
                string strTemplate = "Hello,<br/>";
                strTemplate += "<br/>";
                strTemplate += strMessage;
                strTemplate += "<br/>";
                string strSubject = "License assignment";
                if (string.IsNullOrEmpty(strHybridPointURL))
                {
                    strTemplate = fnPutInNotification105Template(strTemplate);
                }

                bSent = KMailer.fnSendEmail(strAdministratorEmailAddress, strSubject, strTemplate,
                    strResellerEmailLogoFileName, strResellerURLSubdomainReplacementText, strHybridPointURL, "", 
                    "", false, "", "", false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Sends strVerificationCode in large red centred text, wrapped in template 105 and sent
        /// from the fixed notifications sender.
        /// </summary>
        public static bool sendMail_VerificationCode(string strEmail, string strVerificationCode)
        {
            bool bSent = false;
            try
            {
                string strMessage =
                    "<span style=\"text-align:center;\">Thank you, your email is now verified, please use the following code to complete the verification process:</span><br/>";
                strMessage += "<br/>";
                strMessage = strMessage + "<span style=\"color:#CF3535;font-size:36pt;text-align:center;\">" +
                                              strVerificationCode + "</span><br/>";
                string strSubject = "Email Account Verification";
                strMessage = fnPutInNotification105Template(strMessage);

                bSent = KMailer.fnSendEmail(strEmail, strSubject, strMessage, "", "",
                    "", "", "", false, "", "", 
                    false, false, 
                    "notifications@quatefen.com",
                    "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Has two paths. A hybrid corporate (nCorporateID not -1 and bIsHybrid true) gets the body
        /// unwrapped, with strEmailTo also in the sender position and strHybridPointURL passed on.
        /// Any other case wraps the body in corporate template 105 from the database when a
        /// connection is supplied, then sends from the configured notification sender. Failures are
        /// swallowed.
        /// </summary>
        public static void fnSendGenericEmail(string strEmailBody, string strEmailTo, string strSubject,
            MySqlConnection connection = null,
            long nCorporateID = -1, bool bIsHybrid = false,
            string strHybridPointURL = "")
        {
            try
            {
                string emailFrom = "notifications@quatefen.com";
                try
                {
                    // Read with an empty site name, so only the default site's setting applies.
                    emailFrom = ConfigReader.ConfigReader.fnReadWebConfigData("notification_sender_email", "");
                }
                catch (Exception)
                {
                }

                // Both conditions must hold; a known corporate with bIsHybrid false takes the
                // database-template path.
                if (nCorporateID != -1 && (bIsHybrid != false))
                {
                    KMailer.fnSendEmail(strEmailTo, strSubject, strEmailBody, "", "",
                        "", "", "", false, strHybridPointURL, "", 
                        false , false, 
                        strEmailTo, "Quatefen Security", false, true, true, "", false);
                }
                else
                {
                    if (connection != null)
                    {
                        // nCorporateID -1 asks for the default template. A null result, or a null
                        // connection, leaves the body unwrapped.
                        EmailTemplate et = EmailTemplate.fnGetEmailTemplate(nCorporateID, 105, connection);
                        if (et != null)
                        {
                            strEmailBody = et.template.Replace("$EMAIL_MESSAGE$", strEmailBody);
                        }
                    }

                    KMailer.fnSendEmail(strEmailTo, strSubject, strEmailBody, "", "",
                        "", "", "", true, "", "", false, false, 
                        emailFrom, "Quatefen Security", false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Like the non-hybrid path of fnSendGenericEmail, but template 105 is loaded by site name
        /// instead of from the database, and the send result is returned.
        /// </summary>
        public static bool fnSendGenericEmailForHybrid(string strEmailBody, string strEmailTo, string strSubject,
            string strSiteName)
        {
            bool bSent = false;
            try
            {
                string emailFrom = "notifications@quatefen.com";
                try
                {
                    emailFrom = ConfigReader.ConfigReader.fnReadWebConfigData("notification_sender_email", "");
                }
                catch (Exception)
                {
                }

                // The site-name overload returns the serialized EmailTemplates type rather than a
                // database row.
                EmailTemplates et = EmailTemplate.fnGetEmailTemplate(strSiteName, 105);
                if (et != null)
                {
                    strEmailBody = et.template.Replace("$EMAIL_MESSAGE$", strEmailBody);
                }

                bSent = KMailer.fnSendEmail(strEmailTo, strSubject, strEmailBody, "", "",
                    "", "", "", true, "", "", false, false, 
                    emailFrom, "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Loads template nTemplateID from an encrypted file under '&lt;appliance root&gt;\Mail
        /// Templates\&lt;id&gt;'. It reads the text, decrypts it with ConfigReader.DecryptText,
        /// Base64-decodes it, and deserializes an EmailTemplates object through
        /// EmailTemplatesBinder. Logo placeholders are then replaced by image tags served from
        /// managerUrl. Returns the template HTML, or an empty string on any failure, which is
        /// logged.
        /// </summary>
        public static string fnGetTemplateString(int nTemplateID, string owner = "", string strSiteName = "",
            string managerUrl = "")
        {
            string strTemplate = "";
            try
            {
                // An 'appliancefolder' setting takes priority, and the site name is derived from
                // it. For example, 'C:\apps\site1\appliance' splits into four parts and the
                // second-to-last, 'site1', becomes strSiteName.
                string strRootFolder = ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", strSiteName);
                if (!string.IsNullOrEmpty(strRootFolder))
                {
                    string[] strArr = strRootFolder.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    // Two or fewer segments leave the caller's strSiteName as it was.
                    if (strArr.Count() > 2)
                    {
                        strSiteName = strArr[strArr.Count() - 2];
                    }
                }
                else
                {
                    // Without that setting, the root is applianceRootfolder (or a fixed C:
                    // default), then the site name, then 'appliance'. For example, root R and site
                    // S give R\S\appliance.
                    string sAppFolder = ConfigReader.ConfigReader.fnReadWebConfigData("applianceRootfolder", "");

                    if (string.IsNullOrEmpty(sAppFolder))
                    {
                        sAppFolder = "C:\\appliancefolder\\";
                    }
                    if (!sAppFolder.EndsWith("\\"))
                    {
                        sAppFolder += "\\";
                    }
                    strRootFolder = Path.Combine(sAppFolder, strSiteName, "appliance");
                }

                if (!string.IsNullOrEmpty(strRootFolder))
                {
                    string strMailFolder = Path.Combine(strRootFolder, "Mail Templates");
                    // The folder is created if missing, so a fresh install still reaches the file
                    // read, which then throws and yields an empty result.
                    if (!Directory.Exists(strMailFolder))
                    {
                        Directory.CreateDirectory(strMailFolder);
                    }

                    // Order matters: file text, then decrypt, then Base64 decode, then bytes for
                    // the formatter. The file must therefore hold the encrypted Base64 form of a
                    // serialized EmailTemplates object.
                    Stream serializationStream = new MemoryStream(
                        Convert.FromBase64String(
                            ConfigReader.ConfigReader.DecryptText(
                                File.ReadAllText(Path.Combine(strMailFolder, nTemplateID.ToString())),
                                "<TEMPLATE_ENCRYPTION_KEY>")));
                    BinaryFormatter deserializer = new BinaryFormatter();
                    // The binder limits which types the stream may name. An unexpected type throws
                    // SerializationException, which the catch below logs before the method returns
                    // an empty string.
                    deserializer.Binder = new EmailTemplatesBinder();
                    EmailTemplates emailTemplates = (EmailTemplates)deserializer.Deserialize(serializationStream);
                    if (emailTemplates != null)
                    {
                        if (string.IsNullOrEmpty(managerUrl))
                        {
                            managerUrl = fnGetManagerURL("");
                        }
                        // With managerUrl defaulting to the configured manager URL, each logo
                        // placeholder becomes an img tag whose source asks
                        // GetFile/GetLogosForTemplate for that logo by file name.
                        emailTemplates.template = emailTemplates.template.Replace("$CORPORATE_PORTAL_LOGO$",
                            "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=CORPORATE_PORTAL_LOGO\" />");
                        emailTemplates.template = emailTemplates.template.Replace("$LOGIN_LOGO$", "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=LOGIN_LOGO\" />");
                        emailTemplates.template = emailTemplates.template.Replace("$ESIGN_LOGO$", "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=SECURE_SIGN_LOGO\" />");
                        emailTemplates.template = emailTemplates.template.Replace("$ADDIN_LOGO$", "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=ADDIN_LOGO\" />");
                        strTemplate = emailTemplates.template;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KMailer", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, ex.Message);
            }

            return strTemplate;
        }

        /// <summary>
        /// Type resolution is checked in order. First, the exact EmailTemplates type name from any
        /// assembly. Second, any type that EmailTemplates' own assembly can load, when the assembly
        /// name matches exactly. Third, for mscorlib names only, primitives, enums, string,
        /// DateTime and decimal. Everything else throws, which stops the deserialization.
        /// </summary>
        internal sealed class EmailTemplatesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type templatesType = typeof(EmailTemplates);
                if (typeName == templatesType.FullName)
                {
                    return templatesType;
                }

                // The assembly name must match the full display name, including version, for this
                // branch to apply.
                if (assemblyName == templatesType.Assembly.FullName)
                {
                    Type ownType = templatesType.Assembly.GetType(typeName, false);
                    if (ownType != null)
                    {
                        return ownType;
                    }
                }

                // Only a narrow set of core types is accepted; any other mscorlib type falls
                // through to the exception below.
                if (assemblyName != null && assemblyName.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase))
                {
                    Type coreType = Type.GetType(typeName, false);
                    if (coreType != null && (coreType.IsPrimitive || coreType.IsEnum || coreType == typeof(string) ||
                                             coreType == typeof(DateTime) || coreType == typeof(decimal)))
                    {
                        return coreType;
                    }
                }

                // The message names the rejected type, so the caller's log shows what the file
                // contained.
                throw new SerializationException("Unexpected type in mail template: " + typeName);
            }
        }

        /// <summary>
        /// Sends a 'Sign Document' button to signatory. The link carries an XML parameter block
        /// (owner, reference, type 2, signatory, extension and two call-origin flags), encrypted
        /// with SymmIOS under Constants.IOSEXCHANGE and URL-encoded into p. Malformed owner or
        /// signatory addresses make MailAddress throw, and the method returns false.
        /// </summary>
        public static bool sendMail_FileSharedforSigningNotification(string owner, string docRefNo, string signatoryName,
            string signatory, string docExt, string fileName, string documentMessage)
        {
            bool bSent = false;
            try
            {
                string managerURL = fnGetManagerURL("");
                MailAddress mailFrom2 = new MailAddress(owner);
                MailAddress mailTo2 = new MailAddress(signatory);
                // If owner and signatory use different mail hosts (compared without regard to
                // case), the built-in default manager URL, which has no trailing slash, replaces
                // the configured one.
                if (!(mailFrom2.Host.Equals(mailTo2.Host, StringComparison.InvariantCultureIgnoreCase)))
                    managerURL = "https://manager.quatefen.com";

                string strMessage = "A document has been shared to you for signing. The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Sender:</strong> <br/>" + owner + "<br/><br>";
                strMessage = strMessage + "<strong>Message:</strong> <br/>" + documentMessage.Replace("\r\n", "<br/>");
                strMessage += "<br/><br/>";

                // Type '2' and both flags travel inside the encrypted block, so the receiving
                // ShowCanvas action must read the same parameter names.
                KParameterXmlGenerator lParam = new KParameterXmlGenerator();
                lParam.fnAddParameter("owner", owner);
                lParam.fnAddParameter("refno", docRefNo);
                lParam.fnAddParameter("type", "2");
                lParam.fnAddParameter("signatory", signatory);
                lParam.fnAddParameter("ext", docExt);
                lParam.fnAddParameter("isCallFromDefiner", "false");
                lParam.fnAddParameter("isCallFromMailLink", "true");
                string jsonData = lParam.fnGetXml("data");

                // The encrypted text is URL-encoded so that Base64 characters such as '+' and '/'
                // survive in the query string.
                string redirectURL = managerURL + "/SecureSign/ShowCanvas?p=" +
                                     WebUtility.UrlEncode(SymmIOS.Encrypt(jsonData, Constants.IOSEXCHANGE));

                #region signdoc

                KHelper.fnCaptureInfoToLogs("href: " + redirectURL);

                strMessage = strMessage +
                              " <table align=\"center\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"25%\"><tbody><tr>";
                strMessage = strMessage +
                              "<td style=\"text-align: center; -webkit-border-radius: 10px; -moz-border-radius: 10px;";
                strMessage = strMessage +
                              "                                                                    -ms-border-radius: 10px; border-radius: 10px; background-color: #cf3533; color: #ffffff;";
                strMessage = strMessage +
                              "                                                                    padding: 8px; text-decoration: none; text-wrap: suppress; white-space: nowrap;";
                strMessage = strMessage +
                              "                                                                    font-family: Helvetica, Arial, sans-serif; font-size: 12px;\" valign=\"top\">";
                strMessage = strMessage +
                              "                                                                    <a style=\"background-color: #cf3533; color: #ffffff; padding: 8px; text-decoration: none;";
                strMessage = strMessage +
                              "                                                                        text-wrap: suppress; white-space: nowrap;\" href=\"" +
                              redirectURL + "\">";
                strMessage = strMessage +
                              "                                                                        Sign Document</a>";
                strMessage = strMessage + "                                                                </td>";
                strMessage = strMessage + " </tr></tbody></table>";

                #endregion


                string fileSharedSubject = "Document Shared for Signing";

                bSent = KMailer.fnSendEmail(signatory, fileSharedSubject, strMessage, "", "",
                    "", "", "", false, "", "", 
                    false, false, 
                    "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Returns raw template templateId for the corporate that owns email. keysdata gives
        /// corporate_id; mail_templates is then read for that corporate, falling back to the row
        /// with user_master_id -1. Logo placeholders become image tags that also carry corpId.
        /// Returns an empty string when no row exists or the first query throws.
        /// </summary>
        public static string GetDDStemplateForCloud(int templateId, string email, string managerUrl = "")
        {
            string template = string.Empty;
            MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
            long corporateID = -1;
            try
            {
                string hybridDomain = string.Empty;

                if (!string.IsNullOrEmpty(email))
                {
                    string[] strArr = email.Split(new[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                    if (strArr.Count() > 0)
                    {
                        hybridDomain = strArr[strArr.Count() - 1];
                    }
                }

                connection.Open();

                // SELECT * is used, but only corporate_id is read, and the first row wins. An
                // unknown email keeps -1, so both template queries then ask for the default row.
                using (MySqlCommand myCommand = new MySqlCommand("SELECT * FROM keysdata WHERE email=@email", connection))
                {
                    myCommand.Parameters.AddWithValue("@email", email);
                    using (MySqlDataReader myReader = myCommand.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            corporateID = Convert.ToInt64(myReader["corporate_id"].ToString());
                        }

                        myReader.Close();
                    }
                }



                // The template id and corporate id are both bound as parameters; at most one row
                // is read.
                using (MySqlCommand myCommand = new MySqlCommand("SELECT template FROM mail_templates WHERE template_id=@template_id AND user_master_id=@user_master_id", connection))
                {
                    myCommand.Parameters.AddWithValue("@template_id", templateId);
                    myCommand.Parameters.AddWithValue("@user_master_id", corporateID);
                    using (MySqlDataReader myReader = myCommand.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            template = myReader["template"].ToString();
                        }

                        myReader.Close();
                    }
                }

                // retail fix
                if (string.IsNullOrEmpty(template))
                {
                    using (MySqlCommand myCommand = new MySqlCommand("SELECT template FROM mail_templates WHERE template_id=@template_id AND user_master_id=@user_master_id", connection))
                    {
                        myCommand.Parameters.AddWithValue("@template_id", templateId);
                        myCommand.Parameters.AddWithValue("@user_master_id", -1);
                        using (MySqlDataReader myReader = myCommand.ExecuteReader())
                        {
                            if (myReader.Read())
                            {
                                template = myReader["template"].ToString();
                            }

                            myReader.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On error, the connection is closed in both catch and finally. Any template
                // already read by an earlier query is kept.
                if (connection != null)
                {
                    connection.Close();
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            // Placeholders are replaced only in a found template. For example, corporate 7 gives
            // '...fileName=LOGIN_LOGO&corpId=7', and an unknown email gives corpId=-1.
            if (!string.IsNullOrEmpty(template))
            {
                if (string.IsNullOrEmpty(managerUrl))
                {
                    managerUrl = fnGetManagerURL("");
                }
                template = template.Replace("$CORPORATE_PORTAL_LOGO$",
                       "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=CORPORATE_PORTAL_LOGO&corpId="+corporateID.ToString()+"\" />");

                template = template.Replace("$LOGIN_LOGO$", "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=LOGIN_LOGO&corpId=" + corporateID.ToString() + "\" />");
                template = template.Replace("$ESIGN_LOGO$", "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=SECURE_SIGN_LOGO&corpId=" + corporateID.ToString() + "\" />");
                template = template.Replace("$ADDIN_LOGO$", "<img src=\"" + managerUrl + "/GetFile/GetLogosForTemplate?fileName=ADDIN_LOGO&corpId=" + corporateID.ToString() + "\" />");
            }

            return template;
        }

        /// <summary>
        /// Builds the signing invitation from template 601 and sends it through
        /// fnSendEmail_For_DDS. A probe POST to ElectronicSignatures/DeepLinkingForESNew on
        /// strManagerURL chooses the link. A 'true' reply selects DeepLinkingForES, 'false' keeps
        /// SecureSign/SignDocument, and a failed request or a non-boolean reply selects
        /// ElectronicSignatures/SignDocument. strAcceptUrl, when given, wraps the chosen link.
        /// Failures are logged and give false.
        /// </summary>
        public static bool sendMail_FileSharedforSigningNotificationNew(string owner, string docRefNo,
            string signatoryName, string signatory, string docExt, string fileName, string documentMessage,
            string signmethod, string strManagerURL = "", string strSiteName = "", string strAcceptUrl = "")
        {
            bool bSent = false;
            try
            {
                // These are constructed only for validation: a malformed owner or signatory
                // address throws FormatException here, and the method returns false.
                MailAddress mailFrom2 = new MailAddress(owner);
                MailAddress mailTo2 = new MailAddress(signatory);
                if (string.IsNullOrEmpty(strManagerURL))
                {
                    strManagerURL = "https://manager.quatefen.com";
                }

                string strMessage = "A document has been shared to you for signing. The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Sender:</strong> <br/>" + owner + "<br/><br>";
                strMessage = strMessage + "<strong>Message:</strong> <br/>" + documentMessage.Replace("\r\n", "<br/>");
                strMessage += "<br/><br/>";

                KParameterXmlGenerator lParamDDS = new KParameterXmlGenerator();
                lParamDDS.fnAddParameter("owner", owner);
                lParamDDS.fnAddParameter("refno", docRefNo);
                lParamDDS.fnAddParameter("signatory", signatory);
                string jsonDataDDS = lParamDDS.fnGetXml("data");

                // Each link is kept in two forms: a relative one for the '?NRR?' accept wrapper
                // and an absolute one for direct use or the '&r=' wrapper.
                string redirectURLDDS = "/SecureSign/SignDocument?p=" +
                                        WebUtility.UrlEncode(SymmIOS.Encrypt(jsonDataDDS, Constants.IOSEXCHANGE));
                string redirectURLDDSComplete = strManagerURL + "/SecureSign/SignDocument?p=" +
                                                WebUtility.UrlEncode(SymmIOS.Encrypt(jsonDataDDS, Constants.IOSEXCHANGE));
                string redirectURLDDS_ES = strManagerURL + "/ElectronicSignatures/DeepLinkingForESNew";
                #region ES new

                // The WebClient is created per call for a single probe request.
                WebClient wClient = new WebClient();
                if (wClient != null)
                {
                    wClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    try
                    {
                        NameValueCollection myNameValueCollectionDDS = new NameValueCollection();
                        // The POST carries an empty form; only the reply body matters, and it must
                        // read 'True' or 'False' (in any case) for Convert.ToBoolean to succeed.
                        byte[] responseArrayDDS =
                            wClient.UploadValues(redirectURLDDS_ES, "POST", myNameValueCollectionDDS);
                        if (Convert.ToBoolean(System.Text.Encoding.UTF8.GetString(responseArrayDDS)))
                        {
                            redirectURLDDSComplete = strManagerURL + "/ElectronicSignatures/DeepLinkingForES?p=" +
                                                     WebUtility.UrlEncode(SymmIOS.Encrypt(jsonDataDDS,
                                                         Constants.IOSEXCHANGE));
                            redirectURLDDS = "/ElectronicSignatures/DeepLinkingForES?p=" +
                                             WebUtility.UrlEncode(
                                                 SymmIOS.Encrypt(jsonDataDDS, Constants.IOSEXCHANGE));
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception, from the network or from parsing the reply, lands here
                        // and selects the ElectronicSignatures/SignDocument form of both links.
                        redirectURLDDSComplete = strManagerURL + "/ElectronicSignatures/SignDocument?p=" +
                                                 WebUtility.UrlEncode(SymmIOS.Encrypt(jsonDataDDS,
                                                     Constants.IOSEXCHANGE));
                        redirectURLDDS = "/ElectronicSignatures/SignDocument?p=" +
                                         WebUtility.UrlEncode(SymmIOS.Encrypt(jsonDataDDS, Constants.IOSEXCHANGE));
                    }
                }

                #endregion

                // An accept URL ending in the marker '?NRR?' has the marker replaced by '?p=' plus
                // an encrypted block holding the relative link (r) and the signatory (lid). For
                // example, 'X?NRR?' becomes 'X?p=<encrypted>'.
                if (!string.IsNullOrEmpty(strAcceptUrl))
                {
                    if (strAcceptUrl.EndsWith("?NRR?"))
                    {
                        KHelper.fnCaptureInfoToLogs("href before: " + redirectURLDDS);
                        KParameterXmlGenerator lParam = new KParameterXmlGenerator();
                        lParam.fnAddParameter("r", redirectURLDDS, false);
                        lParam.fnAddParameter("lid", signatory);
                        string jsonData = lParam.fnGetXml("data", true);
                        string tempRedirect = SymmIOS.Encrypt(jsonData, Constants.IOSEXCHANGE);
                        redirectURLDDSComplete = strAcceptUrl.Replace("?NRR?",
                            "?p=" + HttpUtility.UrlEncode(tempRedirect));
                    }
                    else
                    {
                        // Any other accept URL gets '&r=' plus the URL-encoded output of
                        // KHelper.fnConvertToBase64ForUTF8 applied to the absolute link, so it
                        // must already contain a query string.
                        redirectURLDDSComplete = strAcceptUrl + "&r=" +
                                        WebUtility.UrlEncode(KHelper.fnConvertToBase64ForUTF8(redirectURLDDSComplete));
                    }

                }

                KHelper.fnCaptureInfoToLogs("href: " + redirectURLDDSComplete);

                string fileSharedSubject = "Document Shared for Signing";
                KHelper.fnCaptureInfoToLogs("before fnSendEmail");
                // Template 601 is read from the encrypted file store for strSiteName, and its logo
                // images use strManagerURL.
                string template = fnGetTemplateString(601, owner, strSiteName, strManagerURL);
                // A missing template is logged twice and leaves bSent false; only a loaded
                // template is filled and sent.
                if (!string.IsNullOrEmpty(template))
                {
                    template = template.Replace("$SUBJECT$", fileSharedSubject);
                    template = template.Replace("$DETAILS$", strMessage);
                    template = template.Replace("$USER_PROMPT_TEXT$", "Click below to sign document");
                    template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());
                    template = template.Replace("$WEBURL01$", redirectURLDDSComplete);

                    // The DDS sender receives strSiteName and empty sender-side strings, unlike
                    // the fixed notifications sender used by the plain KMailer calls.
                    bSent = KMailer.fnSendEmail_For_DDS(signatory, fileSharedSubject, template, "", "",
                         "", "", "", false, "", "", 
                        true, false, "", "", false, true, true, strSiteName);
                }
                else
                {
                    KHelper.fnCaptureExceptionToLogs("KMailer", "Application",
                        System.Reflection.MethodBase.GetCurrentMethod().ToString(), null,
                        "Unable to get the email template for file shared for signing in DDS");
                    KHelper.fnCaptureInfoToLogs(
                        "Unable to get the email template for file shared for signing in DDS");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KMailer", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, ex.Message);
                KHelper.fnCaptureInfoToLogs("exception: " + ex.StackTrace);
                KHelper.fnCaptureInfoToLogs("exception message: " + ex.Message);
                KHelper.fnCaptureInfoToLogs("exception Source: " + ex.Source);
                KHelper.fnCaptureInfoToLogs("exception info: " + ex.InnerException);
            }

            return bSent;
        }

        /// <summary>
        /// Tells the owner that the signatory signed or rejected consent; consentRejected switches
        /// both the action line and the subject. Template 603 comes from the file store for
        /// strSiteName.
        /// </summary>
        public static bool sendMail_DocuSignNotification(string owner, string docRefNo, string signatory,
            string fileName, string signatureMethod, bool consentRejected = false, string strSiteName = "")
        {
            bool bSent = false;
            try
            {
                string strMessage =
                    "There is an update for you about the document you shared for signing. The details are:-<br/><br>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Signatory:</strong> <br/>" + signatory + "<br/><br>";
                strMessage = strMessage + "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/><br>";
                if (consentRejected)
                {
                    strMessage += "<strong>Action:</strong> <br/>Consent Rejected<br/><br>";
                }
                else
                {
                    strMessage += "<strong>Action:</strong> <br/>Document Signed<br/><br>";
                }

                // The timestamp is UTC, and the body labels it as such.
                strMessage = strMessage + "<strong>Date(In UTC):</strong> <br/>" +
                             DateTime.UtcNow.ToString("dd MMM yyyy HH:mm") + "<br/><br>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document Signed";
                if (consentRejected)
                {
                    fileSharedSubject = "Document Consent Rejected";
                }

                string template = fnGetTemplateString(603, owner, strSiteName);
                template = template.Replace("$SUBJECT$", fileSharedSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "");
                template = template.Replace("$buttontext$", "");
                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());

                bSent = KMailer.fnSendEmail_For_DDS(owner, fileSharedSubject, template, "", "",
                        "", "", "", false, "", "", 
                        true, false, "", "", false, true, true, strSiteName);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Builds a pause notice from template 604 and sends one copy to each comma-separated
        /// signatory. Leading and trailing commas are trimmed first, so ',a,b,' yields a and b. An
        /// inner empty entry, as in 'a,,b', still yields an empty recipient. bSent holds only the
        /// last recipient's result.
        /// </summary>
        public static bool sendMail_DocuPauseNotification(string owner, string signatureMethod, string signatories,
            string fileName)
        {
            bool bSent = false;
            try
            {
                string strMessage = "The document has been paused. The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Owner:</strong> <br/>" + owner + "<br/><br>";
                strMessage += "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document Paused";

                string template = fnGetTemplateString(604, owner);
                template = template.Replace("$SUBJECT$", fileSharedSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "");
                template = template.Replace("$buttontext$", "");

                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());
                // Each pass sends the same filled template; no per-recipient text is added.
                foreach (string toEmail in signatories.Trim(new[] {','}).Split(new[] {','}))
                {
                    bSent = KMailer.fnSendEmail_For_DDS(toEmail, fileSharedSubject, template, "", "",
                         "", "", "", false, "", "", 
                        true, true, "", "", false, true, true, "");
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Lists the signatories in the body and sends one copy to each of them, not to owner. The
        /// same comma trimming and last-result rule as the pause notice apply.
        /// </summary>
        public static bool sendMail_DocOwnerNotification(string owner, string signatureMethod, string signatories,
            string fileName)
        {
            bool bSent = false;
            try
            {
                string strMessage = "You have shared a document for signing to following signatories: " + signatories +
                                    "<br/><br/>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Owner:</strong> <br/>" + owner + "<br/><br>";
                strMessage += "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document shared for signing";

                string template = fnGetTemplateString(604, owner);
                template = template.Replace("$SUBJECT$", fileSharedSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "");
                template = template.Replace("$buttontext$", "");
                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());
                foreach (string toEmail in signatories.Trim(new[] {','}).Split(new[] {','}))
                {
                    bSent = KMailer.fnSendEmail_For_DDS(toEmail, fileSharedSubject, template, "", "",
                         "", "", "", false, "", "", 
                        true, true, "", "", false, true, true, "");
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Same flow as the pause notice, with termination wording and subject, template 604, and
        /// one send per signatory.
        /// </summary>
        public static bool sendMail_DocuTerminateNotification(string owner, string signatureMethod, string signatories,
            string fileName)
        {
            bool bSent = false;
            try
            {
                string strMessage = "The document has been terminated. The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Owner:</strong> <br/>" + owner + "<br/><br>";
                strMessage += "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document Terminated";

                string template = fnGetTemplateString(604, owner);
                template = template.Replace("$SUBJECT$", fileSharedSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "");
                template = template.Replace("$buttontext$", "");

                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());
                foreach (string toEmail in signatories.Trim(new[] {','}).Split(new[] {','}))
                {
                    bSent = KMailer.fnSendEmail_For_DDS(toEmail, fileSharedSubject, template, "", "",
                         "", "", "", false, "", "", 
                        true, true, "", "", false, true, true, "");
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Same flow as the pause notice, with recall wording and subject, template 604, and one
        /// send per signatory.
        /// </summary>
        public static bool sendMail_DocuRecallNotification(string owner, string signatureMethod, string signatories,
            string fileName)
        {
            bool bSent = false;
            try
            {
                string strMessage = "The document has been recalled. The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Owner:</strong> <br/>" + owner + "<br/><br>";
                strMessage += "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document Recalled";

                string template = fnGetTemplateString(604, owner);
                template = template.Replace("$SUBJECT$", fileSharedSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "");
                template = template.Replace("$buttontext$", "");

                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());
                foreach (string toEmail in signatories.Trim(new[] {','}).Split(new[] {','}))
                {
                    bSent = KMailer.fnSendEmail_For_DDS(toEmail, fileSharedSubject, template, "", "",
                         "", "", "", false, "", "", 
                        true, true, "", "", false, true, true, "");
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells the owner that the signatory declined, including the given reason. Uses template
        /// 604 for strSiteName and makes a single send to owner.
        /// </summary>
        public static bool sendMail_DeclineFileSharedforSigningNotification(string owner, string docRefNo,
            string signatory, string fileName, string reason, string signatureMethod, string strSiteName = "")
        {
            bool bSent = false;
            try
            {
                string strMessage =
                    "The document you shared for signing has been declined. The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Signatory:</strong> <br/>" + signatory + "<br/><br>";
                strMessage = strMessage + "<strong>Reason for decline:</strong> <br/>" + reason + "<br/><br>";
                strMessage = strMessage + "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/>";
                strMessage += "<br/>";

                string fileSharedSubject = "Declined";

                string template = fnGetTemplateString(604, owner, strSiteName);
                template = template.Replace("$SUBJECT$", fileSharedSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "");
                template = template.Replace("$buttontext$", "");
                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());

                bSent = KMailer.fnSendEmail_For_DDS(owner, fileSharedSubject, template, "", "",
                         "", "", "", false, "", "", 
                        true, false, "", "", false, true, true, strSiteName);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Sends the signed, declined or consent-rejected copy from template 602, with two buttons:
        /// one to the extract utility page and one to the Windows download page. A completed
        /// document goes to owner; anything else goes to the signatories string as given.
        /// documentPath is passed to fnSendEmail_For_DDS.
        /// </summary>
        public static bool sendMail_DocSignedNotificationToSignatories(string owner, string docRefNo,
            string signatories, string fileName, string documentPath, string signatureMethod,
            bool statusCompleted = false, bool hasDeclined = false, bool consentRejected = false,
            string strSiteName = "")
        {
            bool bSent = false;
            try
            {
                string colorButton = "#a8bf6f;";
                // The configured colour replaces the literal default, and an empty value restores
                // it. The value is spliced straight into CSS and VML, so it must end with ';' like
                // the default; otherwise the next style declaration merges into it.
                colorButton = ConfigReader.ConfigReader.fnReadWebConfigData("ddsbuttoncolor", strSiteName);
                if (string.IsNullOrEmpty(colorButton))
                {
                    colorButton = "#a8bf6f;";
                }

                // The template is loaded before the message is chosen; an empty template leads to
                // an empty body after the replacements.
                string template = fnGetTemplateString(602, owner, strSiteName);
                string strMessage = string.Empty;
                // The body text checks statusCompleted first, then hasDeclined, then
                // consentRejected; the plain signed wording is the fallback.
                if (statusCompleted)
                {
                    strMessage = "The secured document has been signed by all signatories. Details as under:<br/><br>";
                    strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                    strMessage = strMessage + "<strong>Signature Method:</strong> <br/>" + signatureMethod + "<br/>";
                    strMessage += "<br/>";
                }
                else if (hasDeclined)
                {
                    strMessage =
                        "You have successfully declined the document. <br/>Secured copy of the declined document is enclosed herewith.";
                    strMessage += "<br/><br/>";
                }
                else if (consentRejected)
                {
                    strMessage =
                        "Document Consent Has Been Rejected. <br/>Secured copy of the consent rejected  document is enclosed herewith.";
                    strMessage += "<br/><br/>";
                }
                else
                {
                    strMessage =
                        "You have successfully signed the document. <br/>Secured copy of the signed document is enclosed herewith.";
                    strMessage += "<br/><br/>";
                }

                // $SignURL1$ and $SignURL2$ inside this markup are placeholders filled below.
                // Clients that honour '[if mso]' conditional comments render a VML rounded button,
                // and others use the styled anchor.
                string button = "<!--[if mso]><table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border-spacing: 0; border-collapse: collapse; mso-table-lspace:0pt; mso-table-rspace:0pt; \"><tr><td style=\"padding-top: 25px; padding-right: 10px; padding-bottom: 10px; padding-left: 10px\" align=\"center\"><v:roundrect xmlns:v=\"urn: schemas-microsoft-com:vml\" xmlns:w=\"urn: schemas-microsoft-com:office: word\" href=\"$SignURL1$\" style=\"height: 46.5pt; width: 150.75pt; v-text-anchor:middle; \" arcsize=\"7 % \" stroke=\"false\" fillcolor='" +
                                 colorButton +
                                 ";'><w:anchorlock/><v:textbox inset=\"0,0,0,0\"><center style=  \"color:#ffffff; font-family:'Trebuchet MS', Tahoma, sans-serif; font-size:16px\"><![endif]-->"
                                 + "<a href=\"$SignURL1$\" style=\"width:200px; margin-top:20px; -webkit-text-size-adjust: none; text-decoration: none; display: inline-block; color: #ffffff; background-color: " + colorButton + " border-radius: 4px; -webkit-border-radius: 4px; -moz-border-radius: 4px; width: auto; width: auto; border-top: 1px solid " +
                                 colorButton + " border-right: 1px solid " + colorButton + " border-bottom: 1px solid " +
                                 colorButton + "  border-left: 1px solid " + colorButton +
                                 "  padding-top: 15px; padding-bottom: 15px; font-family: 'Montserrat', 'Trebuchet MS', 'Lucida Grande', 'Lucida Sans Unicode', 'Lucida Sans', Tahoma, sans-serif; text-align: center; mso-border-alt: none; word-break: keep-all;\" target=\"_blank\">"
                                 + "<span style=\"padding-left:15px;padding-right:15px;font-size:16px;display:inline-block;\">"
                                 + "<span style=\"font-size: 16px; line-height: 32px;\">Quatefen Online Portal</span></span></a><!--[if mso]></center></v:textbox></v:roundrect></td></tr></table><![endif]-->"
                                 + "&nbsp;"
                                 + "<!--[if mso]><table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border-spacing: 0; border-collapse: collapse; mso-table-lspace:0pt; mso-table-rspace:0pt; \"><tr><td style=\"padding-top: 25px; padding-right: 10px; padding-bottom: 10px; padding-left: 10px\" align=\"center\"><v:roundrect xmlns:v=\"urn: schemas-microsoft-com:vml\" xmlns:w=\"urn: schemas-microsoft-com:office: word\" href=\"$SignURL2$\" style=\"height: 46.5pt; width: 150.75pt; v-text-anchor:middle; \" arcsize=\"7 % \" stroke=\"false\" fillcolor=\"#a8bf6f\"><w:anchorlock/><v:textbox inset=\"0,0,0,0\"><center style=\"color:#ffffff; font-family:'Trebuchet MS', Tahoma, sans-serif; font-size:16px\"><![endif]-->"
                                 + "<a href=\"$SignURL2$\" style=\"width:200px; margin-top:20px; -webkit-text-size-adjust: none; text-decoration: none; display: inline-block; color: #ffffff; background-color: " +
                                 colorButton + "  border-radius: 4px; -webkit-border-radius: 4px; -moz-border-radius: 4px; width: auto; width: auto; border-top: 1px solid " +
                                 colorButton + "  border-right: 1px solid " + colorButton + "  border-bottom: 1px solid " +
                                 colorButton + "  border-left: 1px solid " + colorButton +
                                 "  padding-top: 15px; padding-bottom: 15px; font-family: 'Montserrat', 'Trebuchet MS', 'Lucida Grande', 'Lucida Sans Unicode', 'Lucida Sans', Tahoma, sans-serif; text-align: center; mso-border-alt: none; word-break: keep-all;\" target=\"_blank\">"
                                 + "<span style=\"padding-left:15px;padding-right:15px;font-size:16px;display:inline-block;\">"
                                 +
                                 "<span style=\"font-size: 16px; line-height: 32px;\">Quatefen for Windows</span></span></a><!--[if mso]></center></v:textbox></v:roundrect></td></tr></table><![endif]-->";
                string fileSharedSubject = "Your copy of signed document";
                if (!hasDeclined && !consentRejected)
                {
                    fileSharedSubject = "Your copy of signed document";
                }
                else if (consentRejected)
                {
                    fileSharedSubject = "Your copy of consent rejected document";
                }
                else if (hasDeclined)
                {
                    fileSharedSubject = "Your copy of declined document";
                }

                // statusCompleted overrides the subject. Otherwise consentRejected is checked
                // before hasDeclined.
                string strSubject = statusCompleted ? "Document signed by all signatories" : fileSharedSubject;

                template = template.Replace("$SUBJECT$", strSubject);
                template = template.Replace("$DETAILS$", strMessage);
                template = template.Replace("$USER_PROMPT_TEXT$", "You can open it using");
                // $buttontext$ must be replaced before the $SignURL$ placeholders, because those
                // placeholders exist only inside the inserted button markup.
                template = template.Replace("$buttontext$", button);
                template = template.Replace("$SignURL1$", "https://manager.quatefen.com/Utility/Extract");
                template = template.Replace("$SignURL2$", "https://manager.quatefen.com/Downloads/QuatefenForWindows");
                template = template.Replace("$YEAR$", DateTime.Now.Year.ToString());
                template = template.Replace("$WEBURL01$", "https://manager.quatefen.com/Utility/Extract");
                template = template.Replace("$WEBURL02$", "https://manager.quatefen.com/Downloads/QuatefenForWindows");

                // signatories is passed unsplit, unlike the pause and recall senders, which send
                // one copy per entry.
                bSent = KMailer.fnSendEmail_For_DDS(statusCompleted ? owner : signatories, strSubject, template, "",
                    "", "", "", "", true, "", documentPath, true, false, "",
                        "", false, true, false, strSiteName);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Warns signatories, passed as one recipient string, that the owner's document expires on
        /// expiryDate. The plain HTML body is used with no template.
        /// </summary>
        public static bool sendMail_DocExpiryNotificationToSignatories(string owner, string docRefNo, string signatories,
            string fileName, string expiryDate)
        {
            bool bSent = false;
            try
            {
                string managerURL = fnGetManagerURL("");
                string strMessage = "The document shared for signing by <strong>" + owner + "</strong> will expire on <strong>" +
                                     expiryDate + ". The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Owner: </strong><br/>" + owner + "<br/><br>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Expiry date:</strong> <br/>" + expiryDate + "<br/><br>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document will expire on " + expiryDate;

                bSent = KMailer.fnSendEmail(signatories, fileSharedSubject, strMessage,
                    "", "", "", "", "", false, "", "", 
                    true, false, "notifications@quatefen.com", "Quatefen Security", false, true, false, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Same expiry warning sent to owner, with the signatories listed in the body.
        /// </summary>
        public static bool sendMail_DocExpiryNotificationToOwner(string owner, string docRefNo, string signatories,
            string fileName, string expiryDate)
        {
            bool bSent = false;
            try
            {
                string managerURL = fnGetManagerURL("");
                string strMessage = "The document you shared for signing will expire on <strong>" + expiryDate +
                                     ". The details are:-<br/><br/>";
                strMessage = strMessage + "<strong>Owner: </strong><br/>" + owner + "<br/><br>";
                strMessage = strMessage + "<strong>Document:</strong> <br/>" + fileName + "<br/><br>";
                strMessage = strMessage + "<strong>Signatories:</strong> <br/>" + signatories + "<br/><br>";
                strMessage = strMessage + "<strong>Expiry date:</strong> <br/>" + expiryDate + "<br/><br>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document will expire on " + expiryDate;

                bSent = KMailer.fnSendEmail(owner, fileSharedSubject, strMessage,
                    "", "", "", "", "", false, "", "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Short notice to the signatories, passed as one recipient string, that the owner changed
        /// the signing expiry date.
        /// </summary>
        public static bool sendMail_DocumentExpiryDateUpdatedNotification(string owner, string docRefNo,
            string signatories, string updatedExpiryDate)
        {
            bool bSent = false;
            try
            {
                string managerURL = fnGetManagerURL("");
                string strMessage = "<strong>" + owner +
                                     "</strong> has been updated the document expiry date for signing. The details are:-<br/>";
                strMessage += "<br/>";

                string fileSharedSubject = "Document Expiry Date Updated";

                bSent = KMailer.fnSendEmail(signatories, fileSharedSubject, strMessage,
                    "", "", "", "", "", false, "", "", 
                    false, false, "notifications@quatefen.com", "Quatefen Security", false, true, true, "", false);
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Asks strEmail to grant or deny requester's access to item gxkid, using template 1020
        /// from the edition store. Two XML parameter blocks that differ only in status ('Granted'
        /// or 'Denied') are encrypted with SymmIOS and URL-encoded into the Grant and Deny links.
        /// sender fills three sender-side argument positions.
        /// </summary>
        public static bool sendMail_RMSRequestSent(string strEmail, string requester, string sender, string gxkid,
            string requestid, string subject, string receipients, string reason)
        {
            bool bSent = false;
            string ourSiteURL = fnGetManagerURL("");
            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                if (fnGetTemplateForHybrid("1020", out strTemplate, out strSubject))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    KParameterXmlGenerator lParam = new KParameterXmlGenerator();
                    lParam.fnAddParameter("gxkid", gxkid);
                    lParam.fnAddParameter("requestid", requestid);
                    lParam.fnAddParameter("sender", sender);
                    lParam.fnAddParameter("requester", requester);
                    lParam.fnAddParameter("subject", subject);
                    lParam.fnAddParameter("emails", receipients);
                    lParam.fnAddParameter("status", "Granted");
                    string jsonData = lParam.fnGetXml("data");

                    // The base from fnGetManagerURL already ends with '/', so the result contains
                    // '//' before RMSRequest.
                    string redirectURLGrant = ourSiteURL + "/RMSRequest/Grant?p=" +
                                         WebUtility.UrlEncode(SymmIOS.Encrypt(jsonData, Constants.IOSEXCHANGE));

                    KParameterXmlGenerator lParam2 = new KParameterXmlGenerator();
                    lParam2.fnAddParameter("gxkid", gxkid);
                    lParam2.fnAddParameter("requestid", requestid);
                    lParam2.fnAddParameter("sender", sender);
                    lParam2.fnAddParameter("requester", requester);
                    lParam2.fnAddParameter("subject", subject);
                    lParam2.fnAddParameter("emails", receipients);
                    lParam2.fnAddParameter("status", "Denied");
                    string jsonData2 = lParam2.fnGetXml("data");

                    // The Deny link is built the same way, so the receiving action can tell the
                    // two apart only by the encrypted status value.
                    string redirectURLDeny = ourSiteURL + "/RMSRequest/Deny?p=" +
                                         WebUtility.UrlEncode(SymmIOS.Encrypt(jsonData2, Constants.IOSEXCHANGE));



                    strMessage = strTemplate.Replace("$REQUESTER_EMAIL$", requester);
                    strMessage = strMessage.Replace("$SUBJECT$", subject);
                    strMessage = strMessage.Replace("$RECIPIENTS$", receipients);
                    strMessage = strMessage.Replace("$REASON$", reason);
                    strMessage = strMessage.Replace("$WEBURL_GRANT$", redirectURLGrant);
                    strMessage = strMessage.Replace("$WEBURL_DENY$", redirectURLDeny);
                    // Always wrapped in template 105, whatever the corporate.
                    strMessage = fnPutInNotification105Template(strMessage);

                    bSent = KMailer.fnSendEmail(strEmail, strSubject, strMessage, "", "",
                        sender, "", "", false, "", "", false, false, 
                        sender, sender, false, true, true, "", false);
                } 
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Tells requester the outcome using template 1021. The status word is appended to the
        /// template subject after a space; for example, subject S and status Denied give 'S
        /// Denied'.
        /// </summary>
        public static bool sendMail_RMSStatusChanged(string requester, string sender, string gxkid, string requestid,
            string status, string reasonfordeny, string emailsubject, string emailreciepients)
        {
            bool bSent = false;

            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                if (fnGetTemplateForHybrid("1021", out strTemplate, out strSubject))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    string tempmsg = strTemplate.Replace("$SENDER$", sender);
                    tempmsg = tempmsg.Replace("$STATUS$", status);
                    tempmsg = tempmsg.Replace("$EMAIL_SUBJECT$", emailsubject);
                    tempmsg = tempmsg.Replace("$RECIPIENTS$", emailreciepients);
                    tempmsg = tempmsg.Replace("$REASON$", reasonfordeny);

                    // The subject is extended before wrapping, so the wrapper never sees it.
                    strSubject = strSubject + " " + status;
                    strMessage = fnPutInNotification105Template(tempmsg);
                    bSent = KMailer.fnSendEmail(requester, strSubject, strMessage, "", "",
                        sender, "", "", false, "", "", 
                        false, false, 
                        sender, sender, false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Lists the non-empty file fields as centred spans and sends only when strEmail and
        /// subject are non-empty. It uses no template wrapping and passes empty sender arguments.
        /// </summary>
        public static bool sendMail_GDPRFile(string strEmail, string subject, string file_Name, string file_Status, string who_did_this)
        {
            bool bSent = false;
            string strMessage = string.Empty;
            try
            {

                if (!string.IsNullOrEmpty(file_Name))
                {
                    strMessage = "<span style=\"text-align:center;\">File Name: " + file_Name + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(file_Status))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">File Status: " + file_Status + "</span><br/>";
                }               
                strMessage += "<br/>";
                strMessage = strMessage.Trim();
                // Because '<br/>' is always appended, strMessage is never empty at this check, so
                // the email and subject tests decide.
                if (!string.IsNullOrEmpty(strEmail) && !string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(strMessage))
                {
                    bSent = KMailer.fnSendEmail(strEmail, subject, strMessage, "", "",
                                    "", "", "", false, "", "",
                                    false, false, "",
                                    "", false, true, true, "", false);
                }
            }
            catch (Exception)
            {

            }
            return bSent;
        }

        /// <summary>
        /// Same pattern with up to six request fields; a non-empty reason adds a 'Reason for
        /// Rejection' line.
        /// </summary>
        public static bool sendMail_GDPRRequest(string strEmail, string subject, string Request_sub, string requestStatus,string type,string requesttext,string requester, string reason="")
        {
            bool bSent = false;
            string strMessage = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(Request_sub))
                {
                    strMessage = "<span style=\"text-align:center;\">Request Subject: " + Request_sub + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(requestStatus))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Request Status: " + requestStatus + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(type))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Request Type: " + type + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(requesttext))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Request: " + requesttext + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(requester))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Requester: " + requester + "</span><br/>";
                }
                if(!string.IsNullOrEmpty(reason))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Reason for Rejection: " + reason + "</span><br/>";
                }
                strMessage += "<br/>";
                strMessage = strMessage.Trim();
                if (!string.IsNullOrEmpty(strEmail) && !string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(strMessage))
                {
                    bSent = KMailer.fnSendEmail(strEmail, subject, strMessage, "", "",
                                    "", "", "", false, "", "",
                                    false, false, "",
                                    "", false, true, true, "", false);
                }
            }
            catch (Exception)
            {

            }
            return bSent;
        }
        /// <summary>
        /// Same pattern with the reference number and status of a note.
        /// </summary>
        public static bool sendMail_GDPRNote(string strEmail, string subject,string note_RefNo, string noteStatus)
        {
            bool bSent = false;
            string strMessage = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(note_RefNo))
                {
                    strMessage = "<span style=\"text-align:center;\">Request Reference No: " + note_RefNo + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(noteStatus))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Request Status: " + noteStatus + "</span><br/>";
                }
                strMessage += "<br/>";
                strMessage = strMessage.Trim();
                if (!string.IsNullOrEmpty(strEmail) && !string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(strMessage))
                {
                    bSent = KMailer.fnSendEmail(strEmail, subject, strMessage, "", "",
                                    "", "", "", false, "", "",
                                    false, false, "",
                                    "", false, true, true, "", false);
                }
            }
            catch (Exception)
            {

            }
            return bSent;
        }
        /// <summary>
        /// Same pattern with user name, email and status.
        /// </summary>
        public static bool sendMail_GDPRUser(string strEmail, string subject,  string userName, string userEmail, string userStatus)
        {
            bool bSent = false;
            string strMessage = string.Empty;
            try
            {

                if (!string.IsNullOrEmpty(userName))
                {
                    strMessage = "<span style=\"text-align:center;\">User Name: " + userName + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(userEmail))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Email: " + userEmail + "</span><br/>";
                }
                if (!string.IsNullOrEmpty(userStatus))
                {
                    strMessage = strMessage + "<span style=\"text-align:center;\">Status: " + userStatus + "</span><br/>";
                }
                strMessage += "<br/>";
                strMessage = strMessage.Trim();
                if (!string.IsNullOrEmpty(strEmail) && !string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(strMessage))
                {
                    bSent = KMailer.fnSendEmail(strEmail, subject, strMessage, "", "",
                                    "", "", "", false, "", "",
                                    false, false, "",
                                    "", false, true, true, "", false);
                }
            }
            catch (Exception)
            {

            }
            return bSent;
        }
        /// <summary>
        /// Sends template nTemplateCode filled from a JSON object. 'subject' and 'recipient' are
        /// required; every other property name is a literal placeholder replaced by its value. For
        /// example, {"subject":"S","recipient":"R","$CODE$":"42"} turns each $CODE$ into 42. A
        /// missing template or missing keys trigger an alert through fnSendExceptionEmail, while
        /// invalid JSON throws and is logged.
        /// </summary>
        public static bool fnSendGenericEmailUsingTemplate(int nTemplateCode, string strEmailJSONPayload)
        {
            bool bSent = false;
            MySqlConnection connection = null;
            MySqlCommand myCommand = null;
            MySqlDataReader myReader = null;
            try
            {
                string template = "";
                connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                connection.Open();

                // Filters only on template id, so the first row with that id is used whatever its
                // owner.
                using (myCommand =
                       new MySqlCommand("SELECT template FROM mail_templates WHERE template_id=@template_id",
                           connection))
                {
                    myCommand.Parameters.AddWithValue("@template_id", nTemplateCode);
                    using (myReader = myCommand.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            template = myReader["template"].ToString();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(template))
                {
                    string subject = "";
                    string recipient = "";
                    JObject o = JObject.Parse (strEmailJSONPayload);
                    if (o != null)
                    {
                        // Key names are case-sensitive, so 'Subject' would not satisfy this check.
                        if ((o["subject"] != null) && (o["recipient"] != null))
                        {
                            subject = (string)o["subject"];
                            recipient = (string)o["recipient"];
                            // Every remaining property is treated as a placeholder, including ones
                            // absent from the template, which makes them no-ops.
                            foreach (JProperty prop in o.Properties())
                            {
                                if ((prop.Name != "subject") && (prop.Name != "recipient"))
                                {
                                    string placeholder = prop.Name;
                                    string placeholderValue = prop.Value.ToString();
                                    // Replacement follows the JSON property order, so a value that
                                    // contains another property's placeholder name can be replaced
                                    // again by a later property.
                                    template = template.Replace(placeholder, placeholderValue);
                                }
                            }

                            // These are the same support-link and absolute-image rewrites as in
                            // the subscription sender.
                            template = template.Replace("support@quatefen.com",
                                "<a style=\"color:white; text-decoration:none\" href=\"mailto:support@quatefen.com\">support@quatefen.com</a>");
                            template = template.Replace("images/",
                                "https://manager.quatefen.com/content/emlimgs/set1/");

                            bSent = KMailer.fnSendEmail(recipient, subject, template, "", "",
                                        "", "", "", false, "", "",
                                        true, false, "notifications@quatefen.com",
                                        "Quatefen Security", false, true, true, "", false);
                        }
                        else
                        {
                            // An alert goes out, but bSent stays false.
                            fnSendExceptionEmail("JSON Payload error - no subject or recipient");
                        }
                    }
                    else
                    {
                        fnSendExceptionEmail("JSON Payload missing");
                    }
                }
                else
                {
                    fnSendExceptionEmail("Trying to use template id:" + nTemplateCode.ToString() + " but its not defined!");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureInfoToLogs(ex.Message);
            }
            finally
            {
                connection.Close();
            }
            return bSent;
        }

        /// <summary>
        /// Does not send anything. It returns a JSON request for a separate mailer: recipient,
        /// subject, owner as from address and name, empty attachments, and the filled template 703
        /// under $EMAIL_MESSAGE$. On failure, strError holds the exception message; when template
        /// 703 is missing, both outs stay empty and false is returned.
        /// </summary>
        public static bool getMail_GrantAuthorisation(string strGxkId, string strOwner, string strRequestor, string strRecipients,
            string strSubject, string strBaseGwaUrl, bool bIsGeofenced, out string strJsonForGxkMailer, out string strError)
        {
            bool bSuccess = false;
            strError = "";
            strJsonForGxkMailer = "";
            try
            {
                string strTemplate, strSub;
                if (fnGetTemplateForHybrid("703", out strTemplate, out strSub))
                {
                    JObject oSource = new JObject
                    {
                        { "recipient", strRequestor },
                        { "subject", strSub },
                        { "from_email", strOwner },
                        { "from_name", strOwner },
                        { "body_type", "Html body" },
                        { "use_header_and_footer_if_configured", true },
                        { "cc", "" },
                        { "bcc", "" },
                        { "template_id", "0" }
                    };
                    JArray arrayAttachments = new JArray();
                    oSource.Add("attachments", arrayAttachments);

                    JArray arrayTemplates = new JArray();

                    if (!strBaseGwaUrl.EndsWith("/"))
                    {
                        strBaseGwaUrl = strBaseGwaUrl + "/";
                    }

                    // The owner is appended to the recipient list after trailing semicolons are
                    // dropped, so 'a;b;' with owner o gives 'a;b;o'. KZip.fnCreateGWAString then
                    // encodes that list for the id parameter.
                    strRecipients = strRecipients.TrimEnd(';') + ";" + strOwner;
                    string strGrantWebAddr = strBaseGwaUrl + "?id=" +
                                        HttpUtility.UrlEncode(KZip.fnCreateGWAString(strRecipients, System.Text.Encoding.UTF8)) +
                                        "&gxkid=" + strGxkId;
                    // A geofenced item adds gf=1 to the link.
                    if (bIsGeofenced)
                    {
                        strGrantWebAddr = strGrantWebAddr + "&gf=1";
                    }

                    // Values are HTML-encoded before insertion, the link included, so '&' in it
                    // becomes '&amp;' inside the markup.
                    strTemplate = strTemplate.Replace("$SUBJECT$", System.Net.WebUtility.HtmlEncode(strSubject));
                    strTemplate = strTemplate.Replace("$OWNER$", System.Net.WebUtility.HtmlEncode(strOwner));
                    strTemplate = strTemplate.Replace("$WEBURL$", System.Net.WebUtility.HtmlEncode(strGrantWebAddr));

                    // The filled body travels as a template parameter, leaving the receiving
                    // mailer to apply its own frame.
                    JObject oTemplateParams = new JObject
                    {
                        { "$EMAIL_MESSAGE$", strTemplate as string }
                    };
                    arrayTemplates.Add(oTemplateParams);

                    oSource.Add("template_parameters", arrayTemplates);

                    // The JSON text is passed through KHelper.fnConvertToBase64ForUTF8 before it
                    // is returned in strJsonForGxkMailer.
                    string strJson = oSource.ToString();
                    strJson = KHelper.fnConvertToBase64ForUTF8(strJson);
                    strJsonForGxkMailer = strJson;
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// Same payload shape as the grant request, but with template 702, no link, and only
        /// subject and owner filled.
        /// </summary>
        public static bool getMail_DenyAuthorisation(string strOwner, string strRequestor, 
            string strSubject, out string strJsonForGxkMailer, out string strError)
        {
            bool bSuccess = false;
            strError = "";
            strJsonForGxkMailer = "";
            try
            {
                string strTemplate, strSub;
                if (fnGetTemplateForHybrid("702", out strTemplate, out strSub))
                {
                    JObject oSource = new JObject
                    {
                        { "recipient", strRequestor },
                        { "subject", strSub },
                        { "from_email", strOwner },
                        { "from_name", strOwner },
                        { "body_type", "Html body" },
                        { "use_header_and_footer_if_configured", true },
                        { "cc", "" },
                        { "bcc", "" },
                        { "template_id", "0" }
                    };
                    JArray arrayAttachments = new JArray();
                    oSource.Add("attachments", arrayAttachments);

                    JArray arrayTemplates = new JArray();


                    strTemplate = strTemplate.Replace("$SUBJECT$", System.Net.WebUtility.HtmlEncode(strSubject));
                    strTemplate = strTemplate.Replace("$OWNER$", System.Net.WebUtility.HtmlEncode(strOwner));
                    JObject oTemplateParams = new JObject
                    {
                        { "$EMAIL_MESSAGE$", strTemplate as string }
                    };
                    arrayTemplates.Add(oTemplateParams);

                    oSource.Add("template_parameters", arrayTemplates);

                    string strJson = oSource.ToString();
                    strJson = KHelper.fnConvertToBase64ForUTF8(strJson);
                    strJsonForGxkMailer = strJson;
                    bSuccess = true;

                }
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// Uses template 802, looked up by strFrom's corporate. The returned hybrid URL, held in
        /// the local sender, is passed to the send, while the body is always wrapped in template
        /// 105.
        /// </summary>
        public static bool sendMail_RetailAccountCreation(string name, string strFrom, string strSenderName,
            string toEmail, string strLoginID, string strManagerURL)
        {
            bool bSent = false;
            try
            {
                string strMessage = "";
                string strTemplate = "";
                string strSubject = "";
                bool bExecute = false;
                string sender;
                if (fnGetTemplateForCloudOnly("802", out strTemplate, out strSubject, out sender,
                    strFrom))
                {
                    bExecute = true;
                }

                if (bExecute)
                {
                    strMessage = strTemplate.Replace("$NAME$", name);
                    strMessage = strMessage.Replace("$LOGINID$", strLoginID);
                    strMessage = strMessage.Replace("$MANAGER_URL$", strManagerURL);

                    strMessage = fnPutInNotification105Template(strMessage);
                    // strFrom fills two sender-side positions together with strSenderName.
                    bSent = KMailer.fnSendEmail(toEmail, strSubject, strMessage, "", "",
                        strFrom, "", "", false, sender, "", 
                       false, false, 
                       strFrom, strSenderName, false, true, true, "", false);
                }
            }
            catch (Exception)
            {
            }

            return bSent;
        }

        /// <summary>
        /// Central template lookup for the cloud senders. A given strSender is mapped to a
        /// corporate id; the template (subject and HTML) for that id, or for -1 without a sender,
        /// comes from EmailTemplate.fnGetEmailTemplate; and for a known corporate, hybrid_point_url
        /// is returned too. Returns true unless something throws, and the hybrid URL may be empty
        /// on success. Opens and closes its own connection.
        /// </summary>
        public static bool fnGetTemplateForCloudOnly(string strTemplateID, out string strTemplate, out string strSubject,
            out string strHybridToolsURL, string strSender = "")
        {
            bool bSuccess = false;
            strTemplate = "";
            strSubject = "";
            strHybridToolsURL = "";
            MySqlConnection connection = null;
            try
            {
                connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                connection.Open();
                long lcorporateID = -1;
                // An empty sender skips the corporate lookup entirely, so the default template is
                // used and no hybrid URL is read.
                if (!string.IsNullOrEmpty(strSender))
                {
                    lcorporateID = fnGetCorporateUserIDFromEmail(strSender, connection);
                }

                // The template id string must parse as an integer; a non-numeric id throws and
                // yields false.
                EmailTemplate et = EmailTemplate.fnGetEmailTemplate(lcorporateID, Convert.ToInt32(strTemplateID),
                    connection);
                strTemplate = et.template;
                strSubject = et.subject;

                // No onsite_configuration row leaves strHybridToolsURL empty, which most callers
                // take as the cue to wrap in template 105.
                if (lcorporateID != -1)
                {
                    using (MySqlCommand myCommand =
                           new MySqlCommand(
                               "SELECT hybrid_point_url FROM onsite_configuration WHERE user_master_id=@user_master_id",
                               connection))
                    {
                        myCommand.Parameters.AddWithValue("@user_master_id", lcorporateID);
                        using (MySqlDataReader myReader = myCommand.ExecuteReader())
                        {
                            if (myReader.Read())
                            {
                                strHybridToolsURL = myReader["hybrid_point_url"].ToString();
                                myReader.Close();
                            }
                        }
                    }
                }

                bSuccess = true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KMailer", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,
                    "Unable to get template for: " + strTemplate + " for email:" + strSender);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Maps an email to its corporate id. An address carrying the '_admin_no_email' marker
        /// encodes the id before its first underscore. Otherwise a join of domains, r_domain_keys
        /// and keysdata gives user_master_id. No row, or a logged query error, yields -1. Uses the
        /// caller's connection and does not close it.
        /// </summary>
        internal static long fnGetCorporateUserIDFromEmail(string strEmail, MySqlConnection connection)
        {
            long corporateID = -1;
            // For example, '123_admin_no_email' at the fixed domain gives 123 without touching the
            // database. A non-numeric prefix throws to the caller, since this branch has no catch.
            if (strEmail.Contains("_admin_no_email@quatefen.com"))
            {
                int end = strEmail.IndexOf("_");
                corporateID = System.Convert.ToInt64(strEmail.Substring(0, end));
            }
            else
            {
                MySqlDataReader myReader = null;
                try
                {
                    // Only the first row is read, so an email linked to several domains returns
                    // the corporate of whichever row comes first.
                    using (MySqlCommand myCommand =
                           new MySqlCommand(
                               "SELECT domains.user_master_id FROM domains, r_domain_keys, keysdata WHERE r_domain_keys.keys_id=keysdata.keys_id AND domains.domain_id=r_domain_keys.domain_id AND keysdata.email=@email",
                               connection))
                    {
                        myCommand.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
                        myReader = myCommand.ExecuteReader();
                        // A NULL user_master_id becomes empty text, which throws in
                        // Convert.ToInt64 and is logged, leaving -1.
                        if (myReader.Read())
                        {
                            corporateID = Convert.ToInt64(myReader["user_master_id"].ToString());
                        }

                        // always call Close when done reading.
                        if (myReader != null)
                        {
                            myReader.Close();
                            myReader = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    KHelper.fnCaptureExceptionToLogs("KMailer", "Application",
                        System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "");
                }
                finally
                {
                    // always call Close when done reading.
                    if (myReader != null)
                    {
                        myReader.Close();
                        myReader = null;
                    }
                }
            }

            return corporateID;
        }

        /// <summary>
        /// Returns the manager URL for corporate lCorpId. This is the configured 'manager_url',
        /// replaced by onsite_configuration.manager_url when user_master.ishybrid is true for that
        /// id. No trailing slash is enforced, and errors fall back silently to the configured
        /// value.
        /// </summary>
        internal static string fnGetManagerURLForEmailId(string strEmail, long lCorpId)
        {
            string managerURL = "https://manager.quatefen.com";
            string MyConString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
            // The literal default is overwritten at once by the config value, even when that value
            // is empty.
            managerURL = ConfigReader.ConfigReader.fnReadWebConfigData("manager_url", "");
            MySqlDataReader myReader = null;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(MyConString))
                {
                    connection.Open();
                    bool bIsHybrid = false;
                    using (MySqlCommand myCommand =
                           new MySqlCommand("SELECT * from user_master WHERE user_master_id = @user_master_id",
                               connection))
                    {
                        myCommand.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = lCorpId;
                        myReader = myCommand.ExecuteReader();
                        if (myReader.Read())
                        {
                            // The text of ishybrid must read True or False; any other text makes
                            // Convert.ToBoolean throw, and the configured URL is returned.
                            bIsHybrid = Convert.ToBoolean(myReader["ishybrid"].ToString());
                        }

                        // always call Close when done reading.
                        if (myReader != null)
                        {
                            myReader.Close();
                            myReader = null;
                        }
                    }

                    // A non-hybrid or unknown corporate keeps the configured URL without a second
                    // query.
                    if (bIsHybrid)
                    {
                        using (MySqlCommand myCommand =
                               new MySqlCommand(
                                   "SELECT * from onsite_configuration WHERE user_master_id = @user_master_id",
                                   connection))
                        {
                            myCommand.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = lCorpId;
                            myReader = myCommand.ExecuteReader();
                            if (myReader.Read())
                            {
                                managerURL = myReader["manager_url"].ToString();
                            }

                            // always call Close when done reading.
                            if (myReader != null)
                            {
                                myReader.Close();
                                myReader = null;
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            {
            }
            finally
            {
                // always call Close when done reading.
                if (myReader != null)
                {
                    myReader.Close();
                    myReader = null;
                }
            }

            return managerURL;
        }

        /// <summary>
        /// Loads template strTemplateID for the installation's edition. The edition is taken as the
        /// folder name just before the last 'appliance' segment of the 'appliancefolder' setting;
        /// for example, 'D:\x\site1\appliance\' gives 'site1'. Returns true only when a template
        /// object comes back; exceptions are logged.
        /// </summary>
        public static bool fnGetTemplateForHybrid(string strTemplateID, out string strTemplate, out string strSubject)
        {
            bool bSuccess = false;
            strTemplate = "";
            strSubject = "";
            try
            {
                string edition = "";
                string strApplianceFolder =
                    ConfigReader.ConfigReader.fnReadWebConfigData("appliancefolder", "");

                try
                {
                    // A missing setting makes Split throw on null; the inner catch keeps the
                    // edition empty.
                    string[] folders = strApplianceFolder.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    if (folders.Length > 0)
                    {
                        for (int i = (folders.Length - 1); i >= 0; i--)
                        {
                            if (folders[i].Equals("appliance", StringComparison.OrdinalIgnoreCase))
                            {
                                // If 'appliance' is the first segment, index -1 throws and the
                                // inner catch leaves the edition empty; if no segment matches, it
                                // also stays empty.
                                edition = folders[i - 1];
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }


                // An empty edition is still passed on, so the result then depends on how
                // fnGetEmailTemplate treats an empty site name.
                EmailTemplates emailTemplates =
                    EmailTemplate.fnGetEmailTemplate(edition, Convert.ToInt32(strTemplateID));

                if (emailTemplates != null)
                {
                    strTemplate = emailTemplates.template;
                    strSubject = emailTemplates.subject;
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KMailer", "Application",
                    System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex,
                    "Unable to get template for: " + strTemplate);
            }

            return bSuccess;
        }
    }
}
