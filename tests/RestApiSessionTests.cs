/*
 * Tests for RESTAPISession token handling against private appliance, temporary and individual
 * folders. The constructor writes an encrypted SESSION_TOKEN_INFO holding the session timeout and
 * permitted IP ranges, then points the three folder settings at the test folders. Token creation
 * then reads its limits there and keeps session files under
 * temporaryworkfolder/api_session/<email>. Tokens come back as two parts joined by '|'. The first
 * names the session, and the second is the key that session data such as the token's metadata and
 * the licence is encrypted with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KHelperFunctions;
using KSecure;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("ApplianceSettings")]
    public class RestApiSessionTests
    {
        private const string m_strRanges = "127.0.0.1-127.0.0.20|10.1.0.0-10.1.255.255";
        private readonly string m_strTemp = TestSupport.fnNewFolder("api-temp");
        private readonly string m_strIndividual = TestSupport.fnNewFolder("api-individual");

        public RestApiSessionTests()
        {
            string strAppliance = TestSupport.fnNewFolder("api-appliance");
            // the group's session timeout (minutes) and permitted IP ranges, as the appliance keeps them
            File.WriteAllText(Path.Combine(strAppliance, "SESSION_TOKEN_INFO"), SymmIOS.Encrypt("30#" + m_strRanges, Constants.IOSEXCHANGE));
            TestSupport.fnSetSetting("appliancefolder", strAppliance);
            TestSupport.fnSetSetting("temporaryworkfolder", m_strTemp);
            TestSupport.fnSetSetting("individualfolder", m_strIndividual);
        }

        [Fact]
        public void DesktopTokenIsMadeValidatedAndLoggedOut()
        {
            string strEmail = "desk@gdpr.test", strError, strLic, strPvt;
            // The expected lengths below show a 5-character session id and a 20-character key.
            string[] arrToken = RESTAPISession.GenerateSessionTokenForDesktop(strEmail, "127.0.0.5", "<RSAKeyValue>desk</RSAKeyValue>", out strError).Split('|');
            Assert.Equal(5, arrToken[0].Length);
            Assert.Equal(20, arrToken[1].Length);
            Assert.True(RESTAPISession.ValidateSessionToken(arrToken[0], arrToken[1], strEmail, "127.0.0.5", out strLic, out strError));
            // The private key given at creation comes back unchanged, so it is kept with the
            // session.
            Assert.True(RESTAPISession.fnGetPvtKeyFromSessionToken(arrToken[0], arrToken[1], strEmail, "127.0.0.5", out strLic, out strError, out strPvt));
            Assert.Equal("<RSAKeyValue>desk</RSAKeyValue>", strPvt);

            Assert.True(RESTAPISession.LogoutSession(arrToken[0], arrToken[1], strEmail));
            // After logout, validation throws FileNotFoundException instead of returning false, so
            // the session's file is gone.
            Assert.Throws<FileNotFoundException>(() => RESTAPISession.ValidateSessionToken(arrToken[0], arrToken[1], strEmail, "127.0.0.5", out strLic, out strError));
        }

        [Fact]
        public void ApiTokenOpensASessionThatGivesTheKeyAndTheLicence()
        {
            string strEmail = "api@gdpr.test", strError, strLic, strLicence;
            // The private key, stored encrypted with the API token. The session later returns it,
            // and a different token is refused.
            File.WriteAllText(Path.Combine(m_strIndividual, strEmail + "_apikey.api"), Symm.Encrypt("<RSAKeyValue>api</RSAKeyValue>", "api-token-1"));
            // the group's licence kept beside the sessions: API sessions (L35) not enabled
            strLicence = KHelper.fnConvertToBase64ForUTF8("{\"products\":[{\"features\":[{\"code\":\"L35\",\"bEnabledForTheGroup\":false},{\"code\":\"L9\",\"bEnabledForTheGroup\":true}]}]}");
            // The licence file sits in the same api_session/<email> folder the session files use.
            Directory.CreateDirectory(Path.Combine(m_strTemp, "api_session", strEmail));
            File.WriteAllText(Path.Combine(m_strTemp, "api_session", strEmail, "license.api"), strLicence);

            string[] arrToken = RESTAPISession.GenerateSessionToken("api-token-1", strEmail, "10.1.2.3", out strError).Split('|');
            List<string> lstKeys;
            Assert.True(RESTAPISession.GetPvtKeysFromSessionToken(arrToken[0], arrToken[1], strEmail, "10.1.2.3", out strLic, out strError, out lstKeys));
            Assert.Equal(new[] { "<RSAKeyValue>api</RSAKeyValue>" }, lstKeys);
            string strPlainLic;
            // The licence comes back encrypted with the session key and decrypts to the base64
            // text written above.
            Assert.True(Symm.Decrypt(strLic, arrToken[1], out strPlainLic));
            Assert.Equal(strLicence, strPlainLic);
            // With this licence both the sessiontoken and the SecureSign checks fail.
            Assert.False(RESTAPISession.validateLicensesForAPI(strPlainLic, "sessiontoken"));
            Assert.False(RESTAPISession.validateLicensesForAPI(strPlainLic, "SecureSign"));

            // Failures return an empty string and set distinct errors for a wrong token and an
            // unknown e-mail.
            Assert.Equal("", RESTAPISession.GenerateSessionToken("wrong-token", strEmail, "10.1.2.3", out strError));
            Assert.Equal("Invalid API token", strError);
            Assert.Equal("", RESTAPISession.GenerateSessionToken("api-token-1", "nobody@gdpr.test", "10.1.2.3", out strError));
            Assert.Equal("Invalid identity", strError);
        }

        [Fact]
        public void TokenIsRefusedOutsideTheRangeWithAWrongKeyAndOnceExpired()
        {
            string strEmail = "refused@gdpr.test", strError, strLic;
            // A request from an address outside both ranges gets no token at all.
            Assert.Equal("", RESTAPISession.GenerateSessionTokenForDesktop(strEmail, "192.168.1.1", "<RSAKeyValue/>", out strError));
            Assert.Equal(KReturnCodes.API_ERROR_FAILED_TO_GENERATE_SESSION_TOKEN, strError);

            string[] arrToken = RESTAPISession.GenerateSessionTokenForDesktop(strEmail, "10.1.0.1", "<RSAKeyValue/>", out strError).Split('|');
            // A valid token used from outside the ranges fails with the IP-range error.
            Assert.False(RESTAPISession.ValidateSessionToken(arrToken[0], arrToken[1], strEmail, "192.168.1.1", out strLic, out strError));
            Assert.Equal(KReturnCodes.API_ERROR_INVALID_IPRANGE, strError);
            // A wrong key of the right length (20 characters) is still refused.
            Assert.False(RESTAPISession.ValidateSessionToken(arrToken[0], "wrongsessionkey00000", strEmail, "10.1.0.1", out strLic, out strError));

            // half an hour later: the expiry in the token's metadata has passed
            File.WriteAllText(Path.Combine(m_strTemp, "api_session", strEmail, "sessiontoken_metadata_" + arrToken[0] + ".api"),
                Symm.Encrypt("30#" + DateTime.UtcNow.AddMinutes(-1) + "#" + m_strRanges, arrToken[1]));
            // The rewritten metadata uses the layout timeout#expiry#ranges, encrypted with the
            // session key. An expiry one minute in the past makes validation report expiry.
            Assert.False(RESTAPISession.ValidateSessionToken(arrToken[0], arrToken[1], strEmail, "10.1.0.1", out strLic, out strError));
            Assert.Equal(KReturnCodes.API_ERROR_SESSION_TOKEN_EXPIRED, strError);
        }
    }
}
