/*
 * Encrypts and decrypts text with AES in CBC mode and gives base64 output. The key is derived by
 * PasswordDeriveBytes from a pass phrase and salt, and the IV comes from a fixed string. The short
 * overloads fill the other settings from Constants, so text only round-trips when both sides use
 * the same settings. fnCreate is the one place the cipher is set up. Encrypt lets errors through,
 * while Decrypt turns any failure into false and "".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// Symmetric encryption of the clients' local data: AES with a key derived from a pass phrase and a salt
    /// (PBKDF1 with the given hash and iterations), a fixed init vector, base64 text out.
    /// </summary>
    public static class Symm
    {
        public static string Encrypt(string strPlainText, string strPassPhrase)
        {
            // Uses two iterations, a 256-bit key and Constants.OTHER as the IV. Because key and IV
            // are fixed, the same text and pass phrase always give the same cipher text.
            return Encrypt(strPlainText, strPassPhrase, Constants.SALT, Constants.ALGO, 2, Constants.OTHER, 256);
        }

        public static bool Decrypt(string strCipherText, string strPassPhrase, out string strPlainText)
        {
            strPlainText = "";
            return Decrypt(strCipherText, strPassPhrase, Constants.SALT, Constants.ALGO, 2, Constants.OTHER, 256, ref strPlainText);
        }

        public static string Encrypt(string strPlainText, string strPassPhrase, string strSaltValue, string strHashAlgorithm, int nPasswordIterations, string strInitVector, int nKeySize)
        {
            using (RijndaelManaged objAes = fnCreate(strPassPhrase, strSaltValue, strHashAlgorithm, nPasswordIterations, strInitVector, nKeySize))
            using (ICryptoTransform objEncryptor = objAes.CreateEncryptor())
            {
                byte[] bPlain = Encoding.UTF8.GetBytes(strPlainText ?? "");
                // TransformFinalBlock pads to the 16-byte block, so 5 plain bytes give 16 cipher
                // bytes and 24 base64 characters.
                return Convert.ToBase64String(objEncryptor.TransformFinalBlock(bPlain, 0, bPlain.Length));
            }
        }

        /// <summary>The plain text, "" when it can't be decrypted.</summary>
        public static string Decrypt(string strCipherText, string strPassPhrase, string strSaltValue, string strHashAlgorithm, int nPasswordIterations, string strInitVector, int nKeySize)
        {
            string strPlainText = "";
            Decrypt(strCipherText, strPassPhrase, strSaltValue, strHashAlgorithm, nPasswordIterations, strInitVector, nKeySize, ref strPlainText);
            return strPlainText;
        }

        public static bool Decrypt(string strCipherText, string strPassPhrase, string strSaltValue, string strHashAlgorithm, int nPasswordIterations, string strInitVector, int nKeySize, ref string strPlainText)
        {
            try
            {
                byte[] bCipher = Convert.FromBase64String(strCipherText);
                using (RijndaelManaged objAes = fnCreate(strPassPhrase, strSaltValue, strHashAlgorithm, nPasswordIterations, strInitVector, nKeySize))
                using (ICryptoTransform objDecryptor = objAes.CreateDecryptor())
                {
                    // Malformed base64 or a failed padding check lands in the catch and returns
                    // false.
                    strPlainText = Encoding.UTF8.GetString(objDecryptor.TransformFinalBlock(bCipher, 0, bCipher.Length));
                }
                return true;
            }
            catch (Exception)
            {
                strPlainText = "";
                return false;
            }
        }

        /// <summary>
        /// A password bound to this machine and this user, for data kept on this machine only.
        /// </summary>
        public static string fnGetDynamicPassword()
        {
            // The password is a hash of the machine name, the user name and Constants.PASS. A
            // renamed machine or another user gets a different password and cannot decrypt data
            // encrypted under the old one.
            return SimpleHash.ComputeHash(Environment.MachineName + "|" + Environment.UserName + "|" + Constants.PASS, "SHA256");
        }

        private static RijndaelManaged fnCreate(string strPassPhrase, string strSaltValue, string strHashAlgorithm, int nPasswordIterations, string strInitVector, int nKeySize)
        {
            PasswordDeriveBytes objPassword = new PasswordDeriveBytes(strPassPhrase, Encoding.ASCII.GetBytes(strSaltValue), strHashAlgorithm, nPasswordIterations);
            RijndaelManaged objAes = new RijndaelManaged();
            objAes.Mode = CipherMode.CBC;
            // nKeySize is in bits, so 256 asks for 32 derived bytes.
            objAes.Key = objPassword.GetBytes(nKeySize / 8);
            // The IV string must give 16 ASCII bytes, the AES block size, and Constants.OTHER has
            // 16 characters.
            objAes.IV = Encoding.ASCII.GetBytes(strInitVector);
            return objAes;
        }
    }
}
