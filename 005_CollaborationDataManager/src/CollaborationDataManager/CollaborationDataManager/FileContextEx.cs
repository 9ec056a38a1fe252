/*
 * Adds a second command dispatcher to FileContext that reads its parameters only after decrypting
 * them with KSecure.SymmIOS and the IOSEXCHANGE constant; when decryption fails it answers "Failed
 * to read input". The command name is matched case-insensitively, and only "get_list" for FileType
 * 2 reaches a handler.
 */
using MongoDB.Driver;
using Newtonsoft.Json;

namespace CollabService
{
    public partial class FileContext
    {
        internal ReturnObject fnExecuteCommandEx(string strCommand, string strParameters, MongoClientSettings settings = null)
        {
            string strParam = string.Empty;
            if (!KSecure.SymmIOS.Decrypt(strParameters, KSecure.Constants.IOSEXCHANGE, out strParam))
            {
                return new ReturnObject(false, "Failed to read input", null);
            }
            switch (strCommand.ToLower())
            {
                case "get_list":
                    // The decrypted JSON is parsed once just to read FileType; the handler then
                    // gets the decrypted text, not the encrypted original.
                    if (2 == (int)(JsonConvert.DeserializeObject(strParam) as dynamic).FileType)
                        return fnGetCollabFileListEx(strParam);
                    return new ReturnObject(false, "Invalid command", null);
                default:
                    return new ReturnObject(false, "Invalid command", null);
            }
        }
    }
}
