using System.Text;
using OtpNet;

// Stands in for the NuGet package GoogleAuthenticator (not served): the two calls the code makes, handed on to Otp.NET.
// TOTP as the package makes it: HMAC-SHA1, 30 s steps, 6 digits, the secret's UTF-8 bytes (or Base32), 5 minutes either side.
namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32 = false)
        {
            long lStep;
            return fnTotp(accountSecretKey, secretIsBase32).VerifyTotp(twoFactorCodeFromClient, out lStep, new VerificationWindow(10, 10));
        }

        public string GetCurrentPIN(string accountSecretKey, bool secretIsBase32 = false)
        {
            return fnTotp(accountSecretKey, secretIsBase32).ComputeTotp();
        }

        private static Totp fnTotp(string strSecret, bool bBase32)
        {
            return new Totp(bBase32 ? Base32Encoding.ToBytes(strSecret) : Encoding.UTF8.GetBytes(strSecret));
        }
    }
}
