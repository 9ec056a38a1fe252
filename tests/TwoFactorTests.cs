/*
 * Drives the two-factor functions end to end against a data folder, covering app pairing, SMS
 * pairing, login codes and refusals. App PINs are computed here from the shared secret with
 * OtpNet. SMS codes are read back from the message list an HTTP service on port 18090 returns.
 * Each test keeps the order the functions need: send or generate, then pair, then verify.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using KHelperFunctions;
using KSecure;
using OtpNet;
using Xunit;

namespace BackEnd.Tests
{
    public class TwoFactorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// temporary folder and no pairing carries over between tests.
        /// </summary>
        private readonly string m_strFolder = TestSupport.fnNewFolder("2fa");

        // the authenticator app on the user's phone
        private static string fnAppPin(string strSecret) => new Totp(Encoding.UTF8.GetBytes(strSecret)).ComputeTotp();

        // the code in the last text the SMS gateway stand-in got for this phone
        private static string fnLastSmsCode(string strPhone)
        {
            using (WebClient objClient = new WebClient())
            {
                // Takes the last line holding the phone number in quotes, so it must run after the
                // send whose code is wanted; Last throws if no line matches.
                string strLine = objClient.DownloadString("http://127.0.0.1:18090/messages").Split('\n').Last(l => l.Contains("\"" + strPhone + "\""));
                // If the text has no six digits between " is " and a period, the group is empty
                // and an empty code is returned.
                return Regex.Match(strLine, @" is (\d{6})\.").Groups[1].Value;
            }
        }

        /// <summary>
        /// Eight digits from the tick count, e.g. ticks ending 00001234 give +447700001234, make a
        /// number unlikely to match earlier messages.
        /// </summary>
        private static string fnNewPhone() => "+4477" + (DateTime.UtcNow.Ticks % 100000000).ToString("D8");

        [Fact]
        public void AppIsPairedItsPinAcceptedAndItIsRemoved()
        {
            string strLogin = "app@gdpr.test", strError, strTempPath;
            string strSecret = TwoFactorFunctions.GenerateKey();
            // The secret goes in encrypted with SymmIOS under Constants.IOSEXCHANGE, and the call
            // must leave a file at the out path.
            Assert.True(TwoFactorFunctions.fnGenerate2FAKey(m_strFolder, strLogin, SymmIOS.Encrypt(strSecret, Constants.IOSEXCHANGE), out strTempPath, out strError));
            Assert.True(File.Exists(strTempPath));
            Assert.True(TwoFactorFunctions.fnPairDevice(m_strFolder, strLogin, "dev-1", "Phone 1", strSecret, "Quatefen", out strError));
            Assert.True(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(m_strFolder, strLogin, "dev-1", out strError));
            // For an app pairing the second flag is False and no phone is given, unlike the SMS
            // test's True and phone number.
            Assert.Equal(new[] { "True", "False", "" }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(m_strFolder, strLogin));
            deviceinfo objDevice = Assert.Single(TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(m_strFolder, strLogin, out strError));
            Assert.Equal("dev-1|Phone 1|APP", objDevice.deviceId + "|" + objDevice.deviceName + "|" + objDevice.twofatype);

            // The PIN belongs to the current 30-second window of the same secret, so it is
            // computed right at the check.
            Assert.True(TwoFactorFunctions.fnValidDateOTP(m_strFolder, fnAppPin(strSecret), strLogin, out strError));

            Assert.True(TwoFactorFunctions.fnRemoveDevicefor2FA(m_strFolder, strLogin, "dev-1", out strError));
            Assert.Empty(TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(m_strFolder, strLogin, out strError));
        }

        [Fact]
        public void SmsCodesAreSentForPairingAndLoginAndVerified()
        {
            string strLogin = "sms@gdpr.test", strPhone = fnNewPhone(), strError, strSecret, strReply;
            Assert.True(TwoFactorFunctions.fnSendOTPfor2FAPairing(m_strFolder, strLogin, strPhone, out strError));
            Assert.True(TwoFactorFunctions.fnValidateOTPfor2FAPairing(m_strFolder, strLogin, fnLastSmsCode(strPhone), out strError, out strSecret));
            Assert.True(TwoFactorFunctions.fnPairDevice(m_strFolder, strLogin, strPhone, strPhone, strSecret, "Quatefen", out strError, "SMS"));
            Assert.True(TwoFactorFunctions.fnCheckIfTheMobileIsAlreadyPaired(m_strFolder, strLogin, strPhone));
            Assert.Equal(new[] { "True", "True", strPhone }, TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(m_strFolder, strLogin));

            Assert.True(TwoFactorFunctions.fnSendOTPforAuthenticationWhileLogin(m_strFolder, strLogin, out strError));
            Assert.True(TwoFactorFunctions.fnValidDateOTP(m_strFolder, fnLastSmsCode(strPhone), strLogin, out strError));
            // This variant takes a channel name and reports through its out string.
            Assert.True(TwoFactorFunctions.fnSendOTPforAuthenticationWhileLogin_2(m_strFolder, strLogin, "web", out strReply));
            Assert.Equal("OK", strReply);
        }

        [Fact]
        public void WrongCodesAndASecondDeviceAreRefused()
        {
            string strLogin = "wrong@gdpr.test", strPhone = fnNewPhone(), strError, strSecret;
            string strKey = TwoFactorFunctions.GenerateKey();
            // a login without two-factor needs no code
            Assert.True(TwoFactorFunctions.fnValidDateOTP(m_strFolder, "", strLogin, out strError));
            Assert.True(TwoFactorFunctions.fnPairDevice(m_strFolder, strLogin, "dev-1", "Phone 1", strKey, "Quatefen", out strError));
            // A second device for the same login is refused even with the same key.
            Assert.False(TwoFactorFunctions.fnPairDevice(m_strFolder, strLogin, "dev-2", "Phone 2", strKey, "Quatefen", out strError));
            Assert.StartsWith("Device Already Paired", strError);
            Assert.False(TwoFactorFunctions.fnCheckIfTheDeviceIsPaired(m_strFolder, strLogin, "dev-2", out strError));

            string strPin = fnAppPin(strKey);
            // Only the first digit is shifted by five, modulo ten, so the PIN always differs:
            // 482913 becomes 982913.
            string strWrongPin = (char)('0' + (strPin[0] - '0' + 5) % 10) + strPin.Substring(1);
            Assert.False(TwoFactorFunctions.fnValidDateOTP(m_strFolder, strWrongPin, strLogin, out strError));
            Assert.Equal("Invalid verification code", strError);
            Assert.False(TwoFactorFunctions.fnValidDateOTP(m_strFolder, "", strLogin, out strError));
            Assert.Equal("OTP Not Valid", strError);

            Assert.True(TwoFactorFunctions.fnSendOTPfor2FAPairing(m_strFolder, strLogin, strPhone, out strError));
            string strCode = fnLastSmsCode(strPhone);
            // The same first-digit shift gives a code unlike the one sent, so pairing validation
            // must fail.
            Assert.False(TwoFactorFunctions.fnValidateOTPfor2FAPairing(m_strFolder, strLogin, (char)('0' + (strCode[0] - '0' + 5) % 10) + strCode.Substring(1), out strError, out strSecret));
            Assert.Equal("Invalid verification code", strError);
        }
    }
}
