/*
 * Tests KCommunicationsLayer against a local HTTP server at a fixed address. The tests cover
 * synchronous calls on the GWP, Secure and GMS services, asynchronous calls on GWP and Secure, and
 * two failure cases. Each test builds its own layer through fnNewLayer, sends an object name, a
 * command and parameter XML, and checks the KCommEventArgs it gets back: m_bResult, m_strMessage,
 * and the XML or text in m_strResultData. All tests but the last need a server answering at
 * STANDIN.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Xml;
using CommunicationLayer_GWPAuth;
using KHelperFunctions;
using KSecure;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// 003's KCommunicationsLayer against the GWP/Secure/GMS stand-in (stubs/gwp, scripts/start-gwp.sh, 127.0.0.1:18080).
    /// </summary>
    public class CommunicationLayerTests
    {
        /// <summary>
        /// Base address that every service path is appended to;
        /// ExecutesOnGWPSynchronouslyWithAPlainReply expects a returned service point to equal the
        /// GWP address built from it.
        /// </summary>
        private const string STANDIN = "http://127.0.0.1:18080/";

        /// <summary>
        /// Only the GWP and Secure URLs are set here; the GMS test sets its URL itself through
        /// reflection.
        /// </summary>
        private static KCommunicationsLayer fnNewLayer()
        {
            KCommunicationsLayer objLayer = new KCommunicationsLayer();
            objLayer.GWPWebServiceURL = STANDIN + "GWPService.asmx";
            objLayer.GWPSecureWebServiceURL = STANDIN + "GWPSecureService.asmx";
            return objLayer;
        }

        /// <summary>
        /// Builds the login XML under a parameters root: the user id, the password encrypted with
        /// SymmIOS under Constants.IOSEXCHANGE, and an empty ip. The IOS-encrypted reply test
        /// reuses the same plain password as its Symm key, so the two literals must change
        /// together.
        /// </summary>
        private static string fnLoginParameters()
        {
            KParameterXmlGenerator objGen = new KParameterXmlGenerator();
            objGen.fnAddParameter("userid", "alice@quatefen.test", true);
            objGen.fnAddParameter("password", SymmIOS.Encrypt("Alice#2024", Constants.IOSEXCHANGE), true);
            objGen.fnAddParameter("ip", "", true);
            return objGen.fnGetXml("parameters");
        }

        /// <summary>
        /// Starts an asynchronous call and blocks until the completion callback fires, then returns
        /// the event arguments that callback received. The ManualResetEvent carries the reply from
        /// the callback's thread to the test. The callback is assigned before fnStart, so it is in
        /// place when the call begins. If 60 seconds pass without a callback, the assert fails the
        /// test instead of letting it hang.
        /// </summary>
        private static KCommEventArgs fnRunAsync(Action<KCommunicationsLayer> fnStart)
        {
            KCommunicationsLayer objLayer = fnNewLayer();
            KCommEventArgs objReply = null;
            ManualResetEvent objDone = new ManualResetEvent(false);
            objLayer.CommunicationCompletionCallbackFunctionName = (sender, e) => { objReply = (KCommEventArgs)e; objDone.Set(); };
            fnStart(objLayer);
            Assert.True(objDone.WaitOne(60000), "no completion callback");
            return objReply;
        }

        [Fact]
        public void ExecutesOnGWPSynchronouslyWithAPlainReply()
        {
            // Two comma-separated login ids give one sp node each, in the same order: the
            // registered address gets its GWP URL and the unknown one NOT_REGISTERED.
            KCommEventArgs objReply = fnNewLayer().fnExecuteCommand_Sync_GWP("CLIENT", "GET_SERVICE_POINT",
                "<parameters><loginid>alice@quatefen.test,nobody@elsewhere.test</loginid></parameters>");
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            XmlDocument objData = new XmlDocument();
            objData.LoadXml(objReply.m_strResultData);
            XmlNodeList objPoints = objData.SelectNodes("//service_point/sp");
            Assert.Equal(2, objPoints.Count);
            Assert.Equal(STANDIN + "GWPService.asmx", objPoints[0].InnerText);
            Assert.Equal("NOT_REGISTERED", objPoints[1].InnerText);
        }

        [Fact]
        public void ExecutesOnGWPSynchronouslyWithAnIOSEncryptedReply()
        {
            // Only the last two arguments differ from the token-secured test, (false, 1) here
            // against (true, 0). Here the decryption key comes back encrypted under the user's
            // plain password, and this reply must carry no clouddetails.
            KCommEventArgs objReply = fnNewLayer().fnExecuteCommand_Sync_GWP("CLIENT", "DO_NOT_AUTHENTICATE_AND_GET_DETAILS", fnLoginParameters(), false, 1);
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            XmlDocument objData = new XmlDocument();
            objData.LoadXml(objReply.m_strResultData);
            Assert.Equal("alice@quatefen.test", objData.SelectSingleNode("/login/id").InnerText);
            string strKey;
            Assert.True(Symm.Decrypt(objData.SelectSingleNode("//email[id='alice@quatefen.test']/key/decryptionkey").InnerText, "Alice#2024", out strKey));
            Assert.StartsWith("<RSAKeyValue>", strKey);
            Assert.Null(objData.SelectSingleNode("//clouddetails"));
        }

        [Fact]
        public void ExecutesOnGWPSynchronouslyWithATokenSecuredReply()
        {
            // The cloud access id is read back with SymmIOS under Constants.IOSEXCHANGE, the same
            // key fnLoginParameters uses for the password.
            KCommEventArgs objReply = fnNewLayer().fnExecuteCommand_Sync_GWP("CLIENT", "AUTHENTICATE_AND_GET_DETAILS_WITH_CLOUD_SETTINGS", fnLoginParameters(), true, 0);
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            XmlDocument objData = new XmlDocument();
            objData.LoadXml(objReply.m_strResultData);
            string strAccess;
            Assert.True(SymmIOS.Decrypt(objData.SelectSingleNode("//email[id='alice@quatefen.test']/clouddetails/awslid").InnerText, Constants.IOSEXCHANGE, out strAccess));
            Assert.Equal("QF-ALICE-ACCESS", strAccess);
        }

        [Fact]
        public void ExecutesOnSecureSynchronously()
        {
            // Pairs are separated by semicolons, and each pair is an address, a comma and a date,
            // here the literal null.
            KCommEventArgs objReply = fnNewLayer().fnExecuteCommand_Sync_Secure("KEYS", "GET_ENCRYPTION_KEYS",
                "<gwp><strEmailAddressDatePair>alice@quatefen.test,null;carol@quatefen.example,null</strEmailAddressDatePair></gwp>");
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            XmlDocument objData = new XmlDocument();
            objData.LoadXml(objReply.m_strResultData);
            Assert.Equal("new", objData.SelectSingleNode("//key[email='alice@quatefen.test']/status").InnerText);
            // the public key only, and the domain's key for an address of a domain with one
            Assert.Null(objData.SelectSingleNode("//key[email='alice@quatefen.test']/keydata/RSAKeyValue/D"));
            Assert.Equal("domain", objData.SelectSingleNode("//key[email='carol@quatefen.example']/type").InnerText);
        }

        [Fact]
        public void ExecutesOnGMSSynchronously()
        {
            KCommunicationsLayer objLayer = fnNewLayer();
            // the GMS address has no setter: the stand-in's is put in its field
            typeof(KCommunicationsLayer).GetField("m_strGMSWebServiceURL", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(objLayer, STANDIN + "GMService.asmx");
            // The GMS reply is checked as plain comma-separated text, not XML.
            KCommEventArgs objReply = objLayer.fnExecuteCommand_Sync_GMS("REPORT", "GET_DOMAINS_FOR_CORPORATE",
                "<gwp><parameters><corporatelogin><![CDATA[corp@quatefen.test]]></corporatelogin></parameters></gwp>");
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            Assert.Equal("quatefen.test,quatefen.example", objReply.m_strResultData);
        }

        [Fact]
        public void ExecutesOnGWPAsynchronously()
        {
            // the GWP page answers only the GWP proxy's SOAP action
            KCommEventArgs objReply = fnRunAsync(objLayer => objLayer.fnExecuteCommand_Async_GWP("REPORT", "GET_DOMAINS_FOR_CORPORATE",
                "<gwp><parameters><userlogin>bob@quatefen.example</userlogin></parameters></gwp>"));
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            Assert.Equal("quatefen.test,quatefen.example", objReply.m_strResultData);
        }

        [Fact]
        public void ExecutesOnSecureAsynchronously()
        {
            // The g and e values are each encrypted with SymmIOS before they go into the XML; the
            // reply is checked only for a revoked status element.
            KCommEventArgs objReply = fnRunAsync(objLayer => objLayer.fnExecuteCommand_Async_Secure("GSS", "REVOKE_GET_STATUS",
                "<parameters><g>" + SymmIOS.Encrypt("GXK-0001", Constants.IOSEXCHANGE) + "</g><e>" + SymmIOS.Encrypt("alice@quatefen.test", Constants.IOSEXCHANGE) + "</e></parameters>"));
            Assert.True(objReply.m_bResult, objReply.m_strMessage);
            Assert.Contains("<status>revoked</status>", objReply.m_strResultData);
        }

        [Fact]
        public void AnUnknownCommandGivesResultFalse()
        {
            // An unknown command does not throw: the layer reports m_bResult false with a fixed
            // message and an empty, not null, result.
            KCommEventArgs objReply = fnNewLayer().fnExecuteCommand_Sync_GWP("CLIENT", "NO_SUCH_COMMAND", "<parameters/>");
            Assert.False(objReply.m_bResult);
            Assert.Equal("Command not recognised.", objReply.m_strMessage);
            Assert.Equal("", objReply.m_strResultData);
        }

        [Fact]
        public void AServerThatIsNotThereGivesResultFalse()
        {
            KCommunicationsLayer objLayer = fnNewLayer();
            // Nothing answers on port 18099, so the call fails; the message begins with the
            // exception's type name, as Exception.ToString output does.
            objLayer.GWPWebServiceURL = "http://127.0.0.1:18099/GWPService.asmx";
            KCommEventArgs objReply = objLayer.fnExecuteCommand_Sync_GWP("CLIENT", "GET_SERVICE_POINT", "<parameters><loginid>alice@quatefen.test</loginid></parameters>");
            Assert.False(objReply.m_bResult);
            Assert.StartsWith("System.Net.WebException", objReply.m_strMessage);
        }
    }
}
