// GXK: the secure container of the product: a buffer encrypted for a list of users.
// Container format (all integers little-endian Int32, strings as BinaryWriter writes them: 7-bit length + UTF-8):
//   "GXK1"                                    magic
//   users count, then per user:               e-mail, owner (1 byte), length + the 32-byte content key
//                                             encrypted with the user's RSA public key (AsymmKey, RSA key XML; OAEP)
//   documents count, then per document:       name, type (GXKFILETYPE)
//   length + IV, length + cipher              the buffer, AES-256-CBC (PKCS7) with the content key
//   32 bytes                                  SHA-256 of everything above
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using KHelperFunctions;

namespace GXK
{
    /// <summary>
    /// Every public method returns one of these as an int; callers compare the result against
    /// SUCCESS (0).
    /// </summary>
    public enum RETURNCODE { SUCCESS = 0, FAILED = 1 }

    public enum GXKFILETYPE { BUFFER = 0, PLAINTEXT = 1 }

    public class GalaxkeyUser
    {
        public string EmailId { get; set; }
        public string AsymmKey { get; set; }
        public bool Owner { get; set; }
        /// <summary>
        /// The 32-byte content key wrapped with RSA-OAEP for this user; fnSecureBuffer or
        /// fnLoadGXKFromBuffer set it, and fnWrite and fnOpen read it. AsymmKey is not stored in
        /// the container, so after a load it stays null.
        /// </summary>
        internal byte[] m_bKey;
    }

    public class SecuredDocument
    {
        public string Name { get; set; }
        public GXKFILETYPE Type { get; set; }
    }

    public class GXKFile
    {
        private const string MAGIC = "GXK1";
        /// <summary>
        /// Documents are recorded only as name and type; the container holds one cipher for the
        /// whole buffer, whatever this list says.
        /// </summary>
        private List<SecuredDocument> m_lstDocuments = new List<SecuredDocument>();
        /// <summary>
        /// IV and cipher are shared state: fnSecureBuffer fills them for fnWrite, and
        /// fnLoadGXKFromBuffer fills them for fnOpen, so fnOpen needs a successful load first.
        /// </summary>
        private byte[] m_bIV;
        private byte[] m_bCipher;

        public byte[] InputData { get; set; }
        public byte[] OutputData { get; set; }
        public string Error { get; set; }
        public List<GalaxkeyUser> Users { get; } = new List<GalaxkeyUser>();

        /// <summary>e-mail of the owner (the first user marked owner), "" when none</summary>
        public string Owner
        {
            get
            {
                // Find returns the first user marked owner, so later owners are ignored.
                GalaxkeyUser objOwner = Users.Find(u => u.Owner);
                return objOwner == null ? "" : objOwner.EmailId;
            }
        }

        public void fnAddUser(GalaxkeyUser objUser)
        {
            Users.Add(objUser);
        }

        public void fnAddDocument(SecuredDocument objDocument)
        {
            m_lstDocuments.Add(objDocument);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException outside 0 to Users.Count - 1.
        /// </summary>
        public GalaxkeyUser fnGetUserAt(int nIndex)
        {
            return Users[nIndex];
        }

        /// <summary>Encrypts InputData for every user into a container in OutputData</summary>
        public int fnSecureBuffer()
        {
            try
            {
                // An empty but non-null InputData passes; with PKCS7 it encrypts to one 16-byte
                // padding block.
                if (InputData == null || Users.Count == 0)
                {
                    return fnFail("Nothing to secure or no users");
                }
                using (Aes objAes = Aes.Create())
                {
                    // KeySize is set before GenerateKey so the key is 32 bytes, as the format
                    // requires.
                    objAes.KeySize = 256;
                    objAes.GenerateKey();
                    objAes.GenerateIV();
                    // Every user gets the same content key, each wrapped under their own public
                    // key, so any one matching private key can open the buffer. A bad key XML
                    // throws and fails the whole call.
                    foreach (GalaxkeyUser objUser in Users)
                    {
                        using (RSACryptoServiceProvider objRSA = new RSACryptoServiceProvider())
                        {
                            objRSA.FromXmlString(objUser.AsymmKey);
                            objUser.m_bKey = objRSA.Encrypt(objAes.Key, true);
                        }
                    }
                    m_bIV = objAes.IV;
                    using (ICryptoTransform objEncryptor = objAes.CreateEncryptor())
                    {
                        // PKCS7 rounds up to the 16-byte block: a 100-byte input gives 112 bytes,
                        // and a 32-byte input gives 48.
                        m_bCipher = objEncryptor.TransformFinalBlock(InputData, 0, InputData.Length);
                    }
                }
                // fnWrite reads m_bKey of each user, m_bIV and m_bCipher, so it must run after all
                // of them are set.
                OutputData = fnWrite();
                return (int)RETURNCODE.SUCCESS;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GXK", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return fnFail(ex.Message);
            }
        }

        /// <summary>Loads the container in the file at strPath</summary>
        public int fnLoadGXK(string strPath)
        {
            try
            {
                // A read failure returns FAILED with the exception message and, unlike
                // fnSecureBuffer, writes no log.
                InputData = File.ReadAllBytes(strPath);
            }
            catch (Exception ex)
            {
                return fnFail(ex.Message);
            }
            return fnLoadGXKFromBuffer();
        }

        /// <summary>Loads the container in InputData: its users and documents</summary>
        public int fnLoadGXKFromBuffer()
        {
            try
            {
                // Clearing first keeps users and documents from an earlier load out of this one;
                // after a failed parse the lists can hold a partial result.
                Users.Clear();
                m_lstDocuments.Clear();
                // The last 32 bytes are the hash. Input shorter than 32 bytes makes nBody
                // negative, so ComputeHash throws and the catch reports "Not a GXK: ...". A null
                // InputData ends in the same catch.
                int nBody = InputData.Length - 32;
                using (SHA256 objSha = SHA256.Create())
                {
                    byte[] bHash = objSha.ComputeHash(InputData, 0, nBody);
                    // The hash is checked before any parsing, so a truncated or altered buffer
                    // gets the "damaged" message rather than a parse error.
                    for (int nIdx = 0; nIdx < 32; nIdx++)
                    {
                        if (bHash[nIdx] != InputData[nBody + nIdx])
                        {
                            return fnFail("Not a GXK or damaged");
                        }
                    }
                }
                // The reader covers only the body, so the hash is never parsed as data. Reading
                // with UTF-8 matches the writer's string encoding.
                using (BinaryReader objReader = new BinaryReader(new MemoryStream(InputData, 0, nBody), Encoding.UTF8))
                {
                    // ReadBytes returns fewer than 4 bytes at the end of the stream, so a short
                    // body also fails here.
                    if (Encoding.ASCII.GetString(objReader.ReadBytes(4)) != MAGIC)
                    {
                        return fnFail("Not a GXK");
                    }
                    // Counts come from the data: a negative or zero count skips the loop, and
                    // reading past the end throws EndOfStreamException, which the catch handles.
                    for (int nCount = objReader.ReadInt32(); nCount > 0; nCount--)
                    {
                        GalaxkeyUser objUser = new GalaxkeyUser();
                        objUser.EmailId = objReader.ReadString();
                        objUser.Owner = objReader.ReadBoolean();
                        // A negative length throws; a length larger than what remains silently
                        // returns a shorter array.
                        objUser.m_bKey = objReader.ReadBytes(objReader.ReadInt32());
                        Users.Add(objUser);
                    }
                    for (int nCount = objReader.ReadInt32(); nCount > 0; nCount--)
                    {
                        // The cast does not check the value, so an unknown type number is kept as
                        // is.
                        m_lstDocuments.Add(new SecuredDocument { Name = objReader.ReadString(), Type = (GXKFILETYPE)objReader.ReadInt32() });
                    }
                    m_bIV = objReader.ReadBytes(objReader.ReadInt32());
                    m_bCipher = objReader.ReadBytes(objReader.ReadInt32());
                }
                return (int)RETURNCODE.SUCCESS;
            }
            catch (Exception ex)
            {
                // Parse exceptions are reported through Error only and are not logged.
                return fnFail("Not a GXK: " + ex.Message);
            }
        }

        /// <summary>Decrypts the loaded buffer into OutputData with the private RSA key XML of one of its users</summary>
        internal int fnOpen(string strPrivateKey)
        {
            // The private key XML must carry private parameters; an invalid XML throws out of
            // fnOpen to its caller.
            using (RSACryptoServiceProvider objRSA = new RSACryptoServiceProvider())
            {
                objRSA.FromXmlString(strPrivateKey);
                // Each wrapped key is tried in turn; a key wrapped for another public key is
                // expected to fail OAEP decryption with CryptographicException and is skipped.
                foreach (GalaxkeyUser objUser in Users)
                {
                    byte[] bKey;
                    try
                    {
                        bKey = objRSA.Decrypt(objUser.m_bKey, true);
                    }
                    catch (CryptographicException)
                    {
                        continue;
                    }
                    // Default Aes settings (CBC, PKCS7) match the ones fnSecureBuffer encrypted
                    // with.
                    using (Aes objAes = Aes.Create())
                    using (ICryptoTransform objDecryptor = objAes.CreateDecryptor(bKey, m_bIV))
                    {
                        OutputData = objDecryptor.TransformFinalBlock(m_bCipher, 0, m_bCipher.Length);
                    }
                    // Stops at the first user whose wrapped key decrypts.
                    return (int)RETURNCODE.SUCCESS;
                }
            }
            // Also reached when the container has no users.
            return fnFail("The key is not one of the GXK's users");
        }

        private byte[] fnWrite()
        {
            using (MemoryStream objStream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed (which flushes
                // it), so the hash can be computed and appended.
                using (BinaryWriter objWriter = new BinaryWriter(objStream, Encoding.UTF8, true))
                {
                    // The magic is written as 4 raw bytes, not a length-prefixed string, which is
                    // why the loader reads it with ReadBytes(4).
                    objWriter.Write(Encoding.ASCII.GetBytes(MAGIC));
                    objWriter.Write(Users.Count);
                    foreach (GalaxkeyUser objUser in Users)
                    {
                        // A null e-mail or name is written as "", so a reload gives "" rather than
                        // null.
                        objWriter.Write(objUser.EmailId ?? "");
                        objWriter.Write(objUser.Owner);
                        // Each byte array is preceded by its Int32 length, which the loader uses
                        // to read it back with ReadBytes.
                        objWriter.Write(objUser.m_bKey.Length);
                        objWriter.Write(objUser.m_bKey);
                    }
                    objWriter.Write(m_lstDocuments.Count);
                    foreach (SecuredDocument objDocument in m_lstDocuments)
                    {
                        objWriter.Write(objDocument.Name ?? "");
                        objWriter.Write((int)objDocument.Type);
                    }
                    objWriter.Write(m_bIV.Length);
                    objWriter.Write(m_bIV);
                    objWriter.Write(m_bCipher.Length);
                    objWriter.Write(m_bCipher);
                }
                using (SHA256 objSha = SHA256.Create())
                {
                    // ToArray copies the whole stream whatever its position; the position is
                    // already at the end, so the hash is appended after the body.
                    byte[] bHash = objSha.ComputeHash(objStream.ToArray());
                    objStream.Write(bHash, 0, bHash.Length);
                }
                return objStream.ToArray();
            }
        }

        /// <summary>
        /// Sets Error and returns FAILED, so callers can end with return fnFail(...).
        /// </summary>
        private int fnFail(string strError)
        {
            Error = strError;
            return (int)RETURNCODE.FAILED;
        }
    }
}
