using System;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// Hash of a text with a named algorithm (MD5, SHA1, SHA256, SHA384, SHA512), as base64 text.
    /// </summary>
    public static class SimpleHash
    {
        public static string ComputeHash(string strPlainText, string strHashAlgorithm)
        {
            using (HashAlgorithm objHash = HashAlgorithm.Create(strHashAlgorithm.ToUpperInvariant()))
            {
                return Convert.ToBase64String(objHash.ComputeHash(Encoding.UTF8.GetBytes(strPlainText ?? "")));
            }
        }
    }
}
