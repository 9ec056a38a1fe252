using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// The symmetric encryption of the IOS exchange: AES-256-CBC, the key is the SHA-256 of the key string, the IV
    /// (the first 16 bytes of an HMAC of the text) is put before the cipher text, and the whole is given as base64 text.
    /// The same text and key give the same output: clients rebuild keys by encrypting a known value.
    /// </summary>
    public static class SymmIOS
    {
        public static string Encrypt(string strData, string strKey)
        {
            using (Aes objAes = Aes.Create())
            {
                objAes.Key = fnGetKey(strKey);
                byte[] bData = Encoding.UTF8.GetBytes(strData ?? "");
                using (HMACSHA256 objHmac = new HMACSHA256(objAes.Key))
                {
                    byte[] bIV = new byte[objAes.BlockSize / 8];
                    Array.Copy(objHmac.ComputeHash(bData), bIV, bIV.Length);
                    objAes.IV = bIV;
                }
                using (MemoryStream objStream = new MemoryStream())
                {
                    objStream.Write(objAes.IV, 0, objAes.IV.Length);
                    using (CryptoStream objCrypto = new CryptoStream(objStream, objAes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        objCrypto.Write(bData, 0, bData.Length);
                    }
                    return Convert.ToBase64String(objStream.ToArray());
                }
            }
        }

        public static bool Decrypt(string strData, string strKey, out string strPlain)
        {
            strPlain = "";
            try
            {
                byte[] bData = Convert.FromBase64String(strData);
                using (Aes objAes = Aes.Create())
                {
                    byte[] bIV = new byte[objAes.BlockSize / 8];
                    if (bData.Length <= bIV.Length)
                    {
                        return false;
                    }
                    Array.Copy(bData, bIV, bIV.Length);
                    objAes.Key = fnGetKey(strKey);
                    objAes.IV = bIV;
                    using (ICryptoTransform objDecryptor = objAes.CreateDecryptor())
                    {
                        byte[] bPlain = objDecryptor.TransformFinalBlock(bData, bIV.Length, bData.Length - bIV.Length);
                        strPlain = Encoding.UTF8.GetString(bPlain);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                strPlain = "";
                return false;
            }
        }

        /// <summary>
        /// A reply of the given type: Constants.IOSEXCHANGE_XOR is the data XOR-ed with the key, other types are AES as above.
        /// </summary>
        public static string Encrypt(string strData, uint nType, string strKey)
        {
            if (nType == Constants.IOSEXCHANGE_XOR)
            {
                return Convert.ToBase64String(fnXor(Encoding.UTF8.GetBytes(strData ?? ""), strKey));
            }
            return Encrypt(strData, strKey);
        }

        public static bool Decrypt(string strData, uint nType, string strKey, ref string strPlain)
        {
            if (nType != Constants.IOSEXCHANGE_XOR)
            {
                return Decrypt(strData, strKey, out strPlain);
            }
            try
            {
                strPlain = Encoding.UTF8.GetString(fnXor(Convert.FromBase64String(strData), strKey));
                return true;
            }
            catch (Exception)
            {
                strPlain = "";
                return false;
            }
        }

        private static byte[] fnXor(byte[] bData, string strKey)
        {
            byte[] bKey = Encoding.UTF8.GetBytes(strKey);
            for (int i = 0; i < bData.Length; i++)
            {
                bData[i] ^= bKey[i % bKey.Length];
            }
            return bData;
        }

        private static byte[] fnGetKey(string strKey)
        {
            using (SHA256 objHash = SHA256.Create())
            {
                return objHash.ComputeHash(Encoding.UTF8.GetBytes(strKey ?? ""));
            }
        }
    }
}
