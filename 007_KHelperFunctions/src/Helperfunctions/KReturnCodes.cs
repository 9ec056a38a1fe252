/*
 * Holds the return codes used by the SOAP calls and the connector as public static fields, so
 * callers read them through the class name and never need an instance. Most values are XML
 * fragments of the form <return_code>N</return_code> that can be sent or compared as text. The
 * connector codes also exist as plain ints, and the API error codes are bare digit strings. None
 * of the fields is const or readonly, so they are read at run time and shared across the process.
 */
namespace KHelperFunctions
{
    public class KReturnCodes
    {
        /// <summary>
        /// An instance carries no state, because every value is reached through the type itself.
        /// </summary>
        public KReturnCodes()
        {

        }

        /************************ QUATEFEN WS API ERROR CODE(Connector) *****************************/
        public static string ERROR_TOKEN_NOT_VALID = "<return_code>-1</return_code>";

        //return code success or error in SOAP GWP calls.
        public static string GWP_ERROR_MESSAGE = "<return_code>0</return_code>";
        /// <summary>
        /// This has the same text as GWP_ERROR_MESSAGE above, so comparing a reply against either
        /// field gives the same result, since both are code 0.
        /// </summary>
        public static string GWP_SUCCESS = "<return_code>0</return_code>";


        //return codes in SOAP GWP calls.
        public static string GWP_ERROR_EXCEPTION = "<return_code>-1</return_code>";
        /// <summary>
        /// In this series -1 is shared with ERROR_TOKEN_NOT_VALID above, so a -1 reply matches both
        /// fields; the token case here is -2, and the numbering skips -5 before going on at -6.
        /// </summary>
        public static string GWP_ERROR_TOKEN_NOT_VALID = "<return_code>-2</return_code>";
        public static string GWP_ERROR_DOMAIN_DOES_NOT_EXISTS_OR_INVALID = "<return_code>-3</return_code>";
        public static string GWP_ERROR_DOMAIN_ALREADY_EXISTS = "<return_code>-4</return_code>";
        public static string GWP_ERROR_NO_EMAIL_DATE_PAIRS_PASSED = "<return_code>-6</return_code>";
        public static string GWP_ERROR_COMPANY_NAME_ALREADY_EXISTS = "<return_code>-7</return_code>";
        public static string GWP_ERROR_LOGIN_ID_ALREADY_EXISTS = "<return_code>-8</return_code>";
        public static string GWP_ERROR_NO_EMAILS_PROVIDED = "<return_code>-9</return_code>";
        public static string GWP_ERROR_EMAIL_ALREADY_EXISTS = "<return_code>-10</return_code>";

        //connector strings 
        public static string strGWP_CONNECTOR_SUCCESS = "<return_code>0</return_code>";

        /// <summary>
        /// Each strGWP_CONNECTOR_* string wraps the number of the int field of the same name below,
        /// e.g. GWP_CONNECTOR_AUTHENTICATION_FAILURE = -7 pairs with
        /// "&lt;return_code&gt;-7&lt;/return_code&gt;", so a change to one must be made to its pair
        /// as well.
        /// </summary>
        public static string strGWP_CONNECTOR_GENERAL_ERROR = "<return_code>-1</return_code>";

        public static string strGWP_CONNECTOR_EMAIL_STATUS_NOT_READY = "<return_code>-2</return_code>";

        public static string strGWP_CONNECTOR_NO_VALID_LICENSE_AVAILABLE = "<return_code>-3</return_code>";

        public static string strGWP_CONNECTOR_DOMAIN_NOT_REGISTERED = "<return_code>-4</return_code>";

        public static string strGWP_CONNECTOR_EMAIL_ADDRESS_NOT_VALID = "<return_code>-5</return_code>";

        public static string strGWP_CONNECTOR_UNABLE_TO_ADD_EMAIL_ACCOUNT_TO_DOMAIN = "<return_code>-6</return_code>";

        public static string strGWP_CONNECTOR_AUTHENTICATION_FAILURE = "<return_code>-7</return_code>";

        public static string strGWP_CONNECTOR_USER_NEEDS_ADMINISTRATOR_RIGHTS = "<return_code>-8</return_code>";

        public static string strGWP_CONNECTOR_INVALID_ACTION = "<return_code>-9</return_code>";

        public static string strGWP_CONNECTOR_NO_EMAILS_CONFIGURED_FOR_THIS_ACCOUNT = "<return_code>-10</return_code>";

        public static string strGWP_CONNECTOR_ADMIN_NEEDS_TO_CANCEL_INVITE_FROM_PORTAL = "<return_code>-11</return_code>";

        public static string strGWP_CONNECTOR_EMAIL_ADDRESS_NOT_PRESENT = "<return_code>-12</return_code>";

        /// <summary>
        /// These are the integer forms of the connector codes, running from 0 for success down to
        /// -12 with no gaps.
        /// </summary>
        public static int GWP_CONNECTOR_SUCCESS = 0;

        public static int GWP_CONNECTOR_GENERAL_ERROR = -1;

        public static int GWP_CONNECTOR_EMAIL_STATUS_NOT_READY = -2;

        public static int GWP_CONNECTOR_NO_VALID_LICENSE_AVAILABLE = -3;

        public static int GWP_CONNECTOR_DOMAIN_NOT_REGISTERED = -4;

        public static int GWP_CONNECTOR_EMAIL_ADDRESS_NOT_VALID = -5;

        public static int GWP_CONNECTOR_UNABLE_TO_ADD_EMAIL_ACCOUNT_TO_DOMAIN = -6;

        public static int GWP_CONNECTOR_AUTHENTICATION_FAILURE = -7;

        public static int GWP_CONNECTOR_USER_NEEDS_ADMINISTRATOR_RIGHTS = -8;

        public static int GWP_CONNECTOR_INVALID_ACTION = -9;

        public static int GWP_CONNECTOR_NO_EMAILS_CONFIGURED_FOR_THIS_ACCOUNT = -10;

        public static int GWP_CONNECTOR_ADMIN_NEEDS_TO_CANCEL_INVITE_FROM_PORTAL = -11;

        public static int GWP_CONNECTOR_EMAIL_ADDRESS_NOT_PRESENT = -12;

        /* API ERROR STRING */
        public static string API_ERROR_INVALID_SESSION_TOKEN = "100";

        /// <summary>
        /// These API codes are plain digit strings with no &lt;return_code&gt; wrapper around them.
        /// </summary>
        public static string API_ERROR_SESSION_TOKEN_EXPIRED = "200";

        public static string API_ERROR_INVALID_IPRANGE = "300";

        public static string API_ERROR_PRIVATE_KEY_IS_EMPTY = "400";

        /// <summary>
        /// It is written as "000", so a string comparison treats it as different from "0".
        /// </summary>
        public static string API_ERROR_FAILED_TO_GENERATE_SESSION_TOKEN = "000";

        /// <summary>
        /// It has the same value as API_ERROR_PRIVATE_KEY_IS_EMPTY, so a "400" result cannot be
        /// mapped back to one of the two by its value alone.
        /// </summary>
        public static string API_LICENSE = "400";

        public static string API_ERROR_INVALID_IDENTITY = "500";

        //return code in SOAP GWP calls if customer attempts to purchase an existing user restriction and subscribe to free users.
        public static string GWP_ERROR_NO_FREE_USER_RESTRICTION = "<return_code>-13</return_code>";

    }
}
