// Stand-in for the maker's GWP, Secure and GMS SOAP services (sign-in, keys, configuration), which are not in the
// repository. GWPService.asmx, GWPSecureService.asmx and GMService.asmx (hosted by GWPHost.cs, scripts/start-gwp.sh) hand
// fnExecuteCommand here. It answers only the object/command pairs the project's code sends, from gwp-data.xml, with the
// project's KSecure (bin/BackEnd.dll), in the envelope KCommEventArgs reads: <gwp|gms><result/><message/><data/></...>,
// the data plain, IOS-encrypted (<gwp><response/></gwp>) or token-secured (<gwp><name/><token/><response/></gwp>).
// A new pair: one line in m_dictCommands and its function.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using KHelperFunctions;
using KSecure;

public static class GWPStandIn
{
    // pair -> reply mode (P plain, I IOS-encrypted, S token-secured) and the function that computes the data
    private static readonly Dictionary<string, KeyValuePair<char, Func<XmlDocument, XmlDocument, string>>> m_dictCommands =
        new Dictionary<string, KeyValuePair<char, Func<XmlDocument, XmlDocument, string>>>
    {
        { "CLIENT/GET_SERVICE_POINT", fnCommand('P', fnGetServicePoints) },
        { "CLIENT/DO_NOT_AUTHENTICATE_AND_GET_DETAILS", fnCommand('I', (p, d) => fnGetLogin(p, d, false)) },
        { "CLIENT/AUTHENTICATE_AND_GET_DETAILS_WITH_CLOUD_SETTINGS", fnCommand('S', (p, d) => fnGetLogin(p, d, true)) },
        { "CLIENT/AUTHENTICATE_USER_ACCOUNT_AND_GET_AWS_DETAILS", fnCommand('S', fnGetCloudDetails) },
        { "CLIENT/QUATEFEN_SHARE_NOTIFICATION_BACKEND", fnCommand('S', fnShareNotification) },
        { "CLIENT/REGISTER_ME", fnCommand('P', fnRegister) },
        { "KEYS/GET_ENCRYPTION_KEYS", fnCommand('P', fnGetEncryptionKeys) },
        { "KEYS/GET_ADMIN_USER_DECRYPTION_KEYS", fnCommand('P', fnGetAdminKeys) },
        { "GSS/REVOKE_GET_STATUS", fnCommand('P', fnGetRevocationStatus) },
        { "OKTA/AUTH", fnCommand('P', fnSSOAuth) },
        { "AD/AUTH", fnCommand('P', fnSSOAuth) },
        { "SECURE_COLLAB/SECURE_COLLAB_GET_CONFIG_FOR_IDENTITY_AND_ENTITY_DOMAIN", fnCommand('P', fnGetCollabConfig) },
        { "SECURE_COLLAB/SECURE_COLLAB_GROUP_ACTION", fnCommand('P', fnGroupAction) },
        { "REPORT/GET_DOMAINS_FOR_CORPORATE", fnCommand('P', fnGetCorporateDomains) },
    };

    public static string fnExecuteCommand(string strRoot, string strObjectName, string strCommand, string strXMLParameters)
    {
        KeyValuePair<char, Func<XmlDocument, XmlDocument, string>> objCommand;
        if (!m_dictCommands.TryGetValue((strObjectName + "/" + strCommand).ToUpperInvariant(), out objCommand))
        {
            return KHelper.fnGenerateReturnXML(strRoot, "false", "Command not recognised.", "");
        }
        try
        {
            XmlDocument objData = new XmlDocument();
            objData.Load(HttpRuntime.AppDomainAppPath + "gwp-data.xml");
            string strData = objCommand.Value(fnReadParameters(strXMLParameters), objData);
            if (objCommand.Key == 'I')
            {
                strData = "<gwp><response>" + SymmIOS.Encrypt(strData, Constants.IOSEXCHANGE_XOR, Constants.IOSEXCHANGE) + "</response></gwp>";
            }
            else if (objCommand.Key == 'S')
            {
                string strName = KHelper.fnRandomString(12), strExKey = KHelper.fnRandomString(32);
                strData = "<gwp><name>" + strName + "</name><token>" + SymmIOS.Encrypt(strExKey, Constants.ENCRYPTION_TYPE, strName)
                    + "</token><response>" + SymmIOS.Encrypt(strData, Constants.ENCRYPTION_TYPE, strExKey) + "</response></gwp>";
            }
            return KHelper.fnGenerateReturnXML(strRoot, "true", "", strData);
        }
        catch (Exception ex)
        {
            return KHelper.fnGenerateReturnXML(strRoot, "false", ex.Message, "");
        }
    }

    private static KeyValuePair<char, Func<XmlDocument, XmlDocument, string>> fnCommand(char cMode, Func<XmlDocument, XmlDocument, string> fnData)
    {
        return new KeyValuePair<char, Func<XmlDocument, XmlDocument, string>>(cMode, fnData);
    }

    // the parameters: plain XML, or <parameters>IOS-encrypted XML</parameters>
    private static XmlDocument fnReadParameters(string strXML)
    {
        XmlDocument objParams = new XmlDocument();
        objParams.LoadXml(strXML);
        if (objParams.DocumentElement.SelectSingleNode("*") == null && objParams.DocumentElement.InnerText.Length > 0)
        {
            objParams.LoadXml(fnDecrypt(objParams.DocumentElement.InnerText, Constants.IOSEXCHANGE));
        }
        return objParams;
    }

    private static string fnParam(XmlDocument objParams, string strName)
    {
        XmlNode objNode = objParams.SelectSingleNode("//" + strName);
        return objNode == null ? "" : objNode.InnerText.Trim();
    }

    private static string fnDecrypt(string strCipher, string strKey)
    {
        string strPlain;
        if (!SymmIOS.Decrypt(strCipher, strKey, out strPlain))
        {
            throw new Exception("Invalid parameters.");
        }
        return strPlain;
    }

    private static string fnXml(string strName, string strValue)
    {
        return "<" + strName + ">" + System.Security.SecurityElement.Escape(strValue) + "</" + strName + ">";
    }

    private static string fnDomain(string strEmail)
    {
        return strEmail.Substring(strEmail.LastIndexOf('@') + 1);
    }

    // the first node of the path whose attribute equals the value (any case)
    private static XmlElement fnFind(XmlNode objRoot, string strPath, string strAttribute, string strValue)
    {
        foreach (XmlElement objNode in objRoot.SelectNodes(strPath))
        {
            if (string.Equals(objNode.GetAttribute(strAttribute), strValue, StringComparison.OrdinalIgnoreCase))
            {
                return objNode;
            }
        }
        return null;
    }

    private static XmlElement fnCheckUser(XmlDocument objData, string strUserId, string strPassword)
    {
        XmlElement objUser = fnFind(objData, "/gwpdata/user", "id", strUserId);
        if (objUser == null || objUser.GetAttribute("password") != strPassword)
        {
            throw new Exception("Authentication Failure: wrong login id or password.");
        }
        return objUser;
    }

    private static XmlElement fnCorporateOf(XmlDocument objData, string strDomain)
    {
        foreach (XmlElement objCorporate in objData.SelectNodes("/gwpdata/corporate"))
        {
            if (Array.IndexOf(objCorporate.GetAttribute("domains").ToLowerInvariant().Split(','), strDomain.ToLowerInvariant()) >= 0)
            {
                return objCorporate;
            }
        }
        return null;
    }

    private static string fnGetServicePoints(XmlDocument objParams, XmlDocument objData)
    {
        StringBuilder sbReply = new StringBuilder("<service_points>");
        foreach (string strLogin in fnParam(objParams, "loginid").Split(','))
        {
            XmlElement objUser = fnFind(objData, "/gwpdata/user", "id", strLogin.Trim());
            sbReply.Append("<service_point>" + fnXml("loginid", strLogin.Trim()) + fnXml("sp", objUser == null ? "NOT_REGISTERED" : objUser.GetAttribute("sp")) + "</service_point>");
        }
        return sbReply.Append("</service_points>").ToString();
    }

    // clouddetails as kept, awslid and awsp IOS-encrypted
    private static string fnCloudDetails(XmlNode objEmail)
    {
        XmlNode objCloud = objEmail.SelectSingleNode("clouddetails");
        if (objCloud == null)
        {
            return "";
        }
        objCloud = objCloud.CloneNode(true);
        foreach (XmlNode objSecret in objCloud.SelectNodes("awslid|awsp"))
        {
            objSecret.InnerText = SymmIOS.Encrypt(objSecret.InnerText, Constants.IOSEXCHANGE);
        }
        return objCloud.OuterXml;
    }

    private static string fnGetLogin(XmlDocument objParams, XmlDocument objData, bool bCloudSettings)
    {
        string strPassword = fnDecrypt(fnParam(objParams, "password"), Constants.IOSEXCHANGE);
        XmlElement objUser = fnCheckUser(objData, fnParam(objParams, "userid"), strPassword);
        if (!bCloudSettings && objUser.GetAttribute("authenticate") == "true")
        {
            throw new Exception("This account must be authenticated.");
        }
        StringBuilder sbReply = new StringBuilder("<login>" + fnXml("id", objUser.GetAttribute("id")) + "<emaillist>");
        foreach (XmlElement objEmail in objUser.SelectNodes("email"))
        {
            sbReply.Append("<email>" + fnXml("id", objEmail.GetAttribute("id")) + "<key>"
                + fnXml("decryptionkey", Symm.Encrypt(objEmail.SelectSingleNode("RSAKeyValue").OuterXml, strPassword)));
            foreach (XmlAttribute objAttribute in objEmail.Attributes)
            {
                sbReply.Append(objAttribute.Name == "id" ? "" : fnXml(objAttribute.Name, objAttribute.Value));
            }
            XmlNode objConfig = objEmail.SelectSingleNode("quatefen_config");
            sbReply.Append("</key>" + (objConfig == null ? "" : objConfig.OuterXml) + (bCloudSettings ? fnCloudDetails(objEmail) : "") + "</email>");
        }
        return sbReply.Append("</emaillist></login>").ToString();
    }

    private static string fnGetCloudDetails(XmlDocument objParams, XmlDocument objData)
    {
        XmlElement objUser = fnCheckUser(objData, fnParam(objParams, "userid"), fnDecrypt(fnParam(objParams, "password"), Constants.IOSEXCHANGE));
        string strEmail = fnDecrypt(fnParam(objParams, "email"), Constants.IOSEXCHANGE);
        XmlElement objEmail = fnFind(objUser, "email", "id", strEmail);
        if (objEmail == null || objEmail.SelectSingleNode("clouddetails") == null)
        {
            throw new Exception("No cloud details for " + strEmail + ".");
        }
        return fnCloudDetails(objEmail);
    }

    private static string fnShareNotification(XmlDocument objParams, XmlDocument objData)
    {
        string strFrom = fnDecrypt(fnParam(objParams, "from"), Constants.IOSEXCHANGE);
        string strTo = fnDecrypt(fnParam(objParams, "to"), Constants.IOSEXCHANGE);
        if (fnFind(objData, "/gwpdata/user/email", "id", strFrom) == null || strTo.Length == 0)
        {
            throw new Exception("Unknown sender or no recipient.");
        }
        return "<notification>" + fnXml("from", strFrom) + fnXml("to", strTo)
            + fnXml("filenames", fnDecrypt(fnParam(objParams, "filenames"), Constants.IOSEXCHANGE)) + "</notification>";
    }

    private static string fnRegister(XmlDocument objParams, XmlDocument objData)
    {
        string strEmail = fnParam(objParams, "identity_email");
        if (strEmail.IndexOf('@') < 1 || fnFind(objData, "/gwpdata/user/email", "id", strEmail) != null)
        {
            throw new Exception(strEmail + " is already registered or is not an e-mail address.");
        }
        return fnXml("registration", strEmail);
    }

    private static string fnPublicKey(XmlNode objEmail)
    {
        using (RSACryptoServiceProvider objRSA = new RSACryptoServiceProvider())
        {
            objRSA.FromXmlString(objEmail.SelectSingleNode("RSAKeyValue").OuterXml);
            return objRSA.ToXmlString(false);
        }
    }

    // "email,timestamp;...": nokey, or the public key (own or domain) as new, changed or unchanged against the timestamp
    private static string fnGetEncryptionKeys(XmlDocument objParams, XmlDocument objData)
    {
        StringBuilder sbReply = new StringBuilder("<keys>");
        foreach (string strPair in fnParam(objParams, "strEmailAddressDatePair").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] arrPair = (strPair + ",null").Split(',');
            XmlElement objEmail = fnFind(objData, "/gwpdata/user/email[@type='user']", "id", arrPair[0])
                ?? fnFind(objData, "/gwpdata/user/email[@type='domain']", "id", fnDomain(arrPair[0]));
            if (objEmail == null)
            {
                sbReply.Append("<key>" + fnXml("status", "nokey") + fnXml("email", arrPair[0]) + "</key>");
                continue;
            }
            string strModified = objEmail.GetAttribute("modified");
            string strStatus = arrPair[1] == "null" || arrPair[1] == "" ? "new" : (arrPair[1] == strModified ? "unchanged" : "changed");
            sbReply.Append("<key>" + fnXml("status", strStatus) + fnXml("email", arrPair[0]) + fnXml("mode", objEmail.GetAttribute("mode"))
                + "<keydata>" + fnPublicKey(objEmail) + "</keydata>" + fnXml("modifieddate", strModified) + fnXml("type", objEmail.GetAttribute("type"))
                + "<gwa>" + fnXml("url", ((XmlElement)objEmail.ParentNode).GetAttribute("sp")) + "</gwa></key>");
        }
        return sbReply.Append("</keys>").ToString();
    }

    // the current key and the old keys of an identity of the administrator's corporate, encrypted with the administrator's password
    private static string fnGetAdminKeys(XmlDocument objParams, XmlDocument objData)
    {
        string strPassword = fnDecrypt(fnParam(objParams, "admin_login_password"), Constants.IOSEXCHANGE);
        XmlElement objAdmin = fnCheckUser(objData, fnParam(objParams, "admin_login_id"), strPassword);
        string strEmail = fnParam(objParams, "strEmailAddress").ToLowerInvariant();
        XmlElement objCorporate = fnCorporateOf(objData, fnDomain(strEmail));
        if (objCorporate == null || !string.Equals(objCorporate.GetAttribute("admin"), objAdmin.GetAttribute("id"), StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Not an administrator of " + strEmail + ".");
        }
        StringBuilder sbKeys = new StringBuilder();
        foreach (XmlElement objEmail in objData.SelectNodes("/gwpdata/user/email"))
        {
            string strId = objEmail.GetAttribute("id").ToLowerInvariant();
            if (strId == strEmail || strId.StartsWith(strEmail + ".revoked."))
            {
                sbKeys.Append(fnXml("keydata", Symm.Encrypt(objEmail.SelectSingleNode("RSAKeyValue").OuterXml, strPassword)));
            }
        }
        if (sbKeys.Length == 0)
        {
            throw new Exception("No key for " + strEmail + ".");
        }
        return "<keys>" + sbKeys + "</keys>";
    }

    private static string fnGetRevocationStatus(XmlDocument objParams, XmlDocument objData)
    {
        string strGXKId = fnDecrypt(fnParam(objParams, "g"), Constants.IOSEXCHANGE);
        string strOwner = fnDecrypt(fnParam(objParams, "e"), Constants.IOSEXCHANGE);
        XmlElement objRevoked = fnFind(objData, "/gwpdata/revoked", "gxkid", strGXKId);
        bool bRevoked = objRevoked != null && string.Equals(objRevoked.GetAttribute("owner"), strOwner, StringComparison.OrdinalIgnoreCase);
        return "<revocation>" + fnXml("g", strGXKId) + fnXml("status", bRevoked ? "revoked" : "active") + "</revocation>";
    }

    // Okta / AD sign-in: the directory login and password (ADPASSKEY) give the account's first identity and its user name
    private static string fnSSOAuth(XmlDocument objParams, XmlDocument objData)
    {
        XmlElement objUser = fnFind(objData, "/gwpdata/user", "sso", fnDecrypt(fnParam(objParams, "l"), Constants.ADPASSKEY));
        objUser = fnCheckUser(objData, objUser == null ? "" : objUser.GetAttribute("id"), fnDecrypt(fnParam(objParams, "p"), Constants.ADPASSKEY));
        string strEmail = ((XmlElement)objUser.SelectSingleNode("email")).GetAttribute("id");
        string strEmailCipher = SymmIOS.Encrypt(strEmail, Constants.IOSEXCHANGE);
        return "<auth>" + fnXml("email", strEmailCipher) + fnXml("firstname", SymmIOS.Encrypt(objUser.GetAttribute("firstname"), Constants.IOSEXCHANGE))
            + fnXml("lastname", SymmIOS.Encrypt(objUser.GetAttribute("lastname"), Constants.IOSEXCHANGE))
            + fnXml("gp", SymmIOS.Encrypt(objUser.GetAttribute("id"), strEmailCipher + SimpleHash.ComputeHash(strEmailCipher, "SHA512"))) + "</auth>";
    }

    // the identity's own configuration, else its domain's
    private static XmlElement fnCollabOf(XmlDocument objData, string strIdentity, string strDomain)
    {
        return fnFind(objData, "/gwpdata/collab[@identity]", "identity", strIdentity) ?? fnFind(objData, "/gwpdata/collab[not(@identity)]", "domain", strDomain);
    }

    private static string fnBase64(string strText)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(strText));
    }

    private static string fnBool(XmlElement objCollab, string strName)
    {
        return XmlConvert.ToBoolean(objCollab.GetAttribute(strName)) ? "true" : "false";
    }

    // base64 of the encrypted <sc_configurations>: lm (features, extended data) and lmcsc (versions, years, white list, formats),
    // each encrypted base64 of JSON
    private static string fnGetCollabConfig(XmlDocument objParams, XmlDocument objData)
    {
        string strDomain = fnParam(objParams, "domain");
        XmlElement objCollab = fnCollabOf(objData, fnParam(objParams, "identity"), strDomain);
        if (objCollab == null)
        {
            throw new Exception("No collaboration configuration for " + strDomain + ".");
        }
        string strExtended = "{\"L11\":{\"L11F6\":" + fnBool(objCollab, "create") + ",\"L11F7\":" + fnBool(objCollab, "delete") + "}}";
        string strLM = "{\"products\":[{\"features\":[{\"code\":\"L11\",\"bEnabledForTheGroup\":" + fnBool(objCollab, "group")
            + ",\"bEnabledForCorporate\":" + fnBool(objCollab, "corporate") + "}]}],\"feature_extended_conf_data\":\"" + fnBase64(strExtended) + "\"}";
        string strLMCSC = "{\"L11\":{\"L11F1\":\"" + fnBase64(objCollab.GetAttribute("versions")) + "\",\"L11F2\":\"" + fnBase64(objCollab.GetAttribute("retain"))
            + "\",\"L11F3\":\"" + fnBase64(objCollab.GetAttribute("whitelist")) + "\",\"L11F4\":\"" + fnBase64(objCollab.GetAttribute("formats")) + "\"}}";
        string strConfigurations = "<sc_configurations>" + fnXml("lm", SymmIOS.Encrypt(fnBase64(strLM), Constants.IOSEXCHANGE))
            + fnXml("lmcsc", SymmIOS.Encrypt(fnBase64(strLMCSC), Constants.IOSEXCHANGE)) + "</sc_configurations>";
        return fnBase64(SymmIOS.Encrypt(strConfigurations, Constants.IOSEXCHANGE));
    }

    // a group shared by its owner: the owner's collaboration must be on, the identities added must be in its white list
    private static string fnGroupAction(XmlDocument objParams, XmlDocument objData)
    {
        string strOwner = fnParam(objParams, "owner_identity");
        XmlElement objCollab = fnCollabOf(objData, strOwner, fnDomain(strOwner));
        if (objCollab == null || fnBool(objCollab, "corporate") != "true")
        {
            throw new Exception("Collaboration is not allowed for " + strOwner + ".");
        }
        string strWhiteList = "," + objCollab.GetAttribute("whitelist").ToLowerInvariant() + ",";
        string strAdd = fnParam(objParams, "shared_with_identities_to_add");
        foreach (string strIdentity in strAdd.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (strWhiteList != ",*," && strWhiteList.IndexOf("," + strIdentity.Substring(strIdentity.LastIndexOf('@')).ToLowerInvariant() + ",") < 0)
            {
                throw new Exception(strIdentity + " is not in the white list.");
            }
        }
        return "<group>" + fnXml("group_name", fnParam(objParams, "group_name")) + fnXml("owner_identity", strOwner) + fnXml("added", strAdd)
            + fnXml("removed", fnParam(objParams, "shared_with_identities_to_remove")) + "</group>";
    }

    // "domain,domain" of a corporate login, or of the corporate of a user's domain
    private static string fnGetCorporateDomains(XmlDocument objParams, XmlDocument objData)
    {
        string strLogin = fnParam(objParams, "corporatelogin");
        XmlElement objCorporate = strLogin.Length > 0 ? fnFind(objData, "/gwpdata/corporate", "login", strLogin) : fnCorporateOf(objData, fnDomain(fnParam(objParams, "userlogin")));
        if (objCorporate == null)
        {
            throw new Exception("No corporate for " + strLogin + fnParam(objParams, "userlogin") + ".");
        }
        return objCorporate.GetAttribute("domains");
    }
}
