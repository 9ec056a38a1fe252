/*
 * Builds a secured GXK container in memory and checks KValidation against it. The intact bytes
 * pass as a file, as a byte array and as Base64 text, while a flipped bit, a short file, a missing
 * file and non-Base64 text all fail.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GXK;
using KHelperFunctions;
using Xunit;

namespace BackEnd.Tests
{
    public class GXKTests
    {
        /// <summary>
        /// Each of the two users gets the public half of a fresh 1024-bit RSA key, and only the
        /// owner address is flagged Owner. One BUFFER document wraps InputData, and fnSecureBuffer
        /// must return SUCCESS before OutputData is read.
        /// </summary>
        private static byte[] fnMakeGXK()
        {
            GXKFile objGXKFile = new GXKFile();
            objGXKFile.InputData = Encoding.UTF8.GetBytes("secret attributes");
            foreach (string strEmail in new[] { "owner@example.test", "member@example.test" })
            {
                using (RSACryptoServiceProvider objRSA = new RSACryptoServiceProvider(1024))
                {
                    objGXKFile.fnAddUser(new GalaxkeyUser { EmailId = strEmail, AsymmKey = objRSA.ToXmlString(false), Owner = strEmail.StartsWith("owner") });
                }
            }
            objGXKFile.fnAddDocument(new SecuredDocument { Name = "doc", Type = GXKFILETYPE.BUFFER });
            Assert.Equal((int)RETURNCODE.SUCCESS, objGXKFile.fnSecureBuffer());
            return objGXKFile.OutputData;
        }

        [Fact]
        public void SecuredContainerIsValidAsFileBufferAndBase64()
        {
            byte[] bGXK = fnMakeGXK();
            string strPath = Path.Combine(TestSupport.fnNewFolder("gxk"), "a.gxk");
            File.WriteAllBytes(strPath, bGXK);
            Assert.True(KValidation.ValidateGXKFile(strPath));
            Assert.True(KValidation.ValidateGXK(bGXK));
            Assert.True(KValidation.ValidateGXK(System.Convert.ToBase64String(bGXK)));
        }

        [Fact]
        public void DamagedTruncatedOrMissingContainerIsInvalid()
        {
            byte[] bGXK = fnMakeGXK();
            // XOR with 1 flips the lowest bit of the middle byte, so the container keeps its
            // length but loses its integrity.
            bGXK[bGXK.Length / 2] ^= 1;
            Assert.False(KValidation.ValidateGXK(bGXK));
            string strFolder = TestSupport.fnNewFolder("gxkbad");
            string strPath = Path.Combine(strFolder, "short.gxk");
            File.WriteAllBytes(strPath, new byte[10]);
            Assert.False(KValidation.ValidateGXKFile(strPath));
            Assert.False(KValidation.ValidateGXKFile(Path.Combine(strFolder, "none.gxk")));
            Assert.False(KValidation.ValidateGXK("not base64!"));
        }
    }
}
