// GALVOLIN: the secure container of the recorded LockChat messages. It is a GXK container (format in GXKFile.cs)
// secured for the recording key; the recording private key (RSA key XML) is kept encrypted with
// KSecure.SymmIOS under the user decryption key given to a playback review.
using System;
using System.Reflection;
using GXK;
using KHelperFunctions;
using KSecure;

namespace GALVOLIN
{
    public class GALVOLINFile
    {
        public byte[] InputData { get; set; }
        public byte[] OutputData { get; set; }
        public string Error { get; set; }

        /// <summary>Decrypts the container in InputData into OutputData; 0 when done</summary>
        public int fnRestoreFromBuffer(string strUserDecryptionKey, string strRecordingPrivateKey)
        {
            GXKFile objGXKFile = new GXKFile();
            objGXKFile.InputData = InputData;
            int nResult = objGXKFile.fnLoadGXKFromBuffer();
            try
            {
                if (nResult == (int)RETURNCODE.SUCCESS)
                {
                    string strPrivateKey;
                    if (!SymmIOS.Decrypt(strRecordingPrivateKey, strUserDecryptionKey, out strPrivateKey))
                    {
                        objGXKFile.Error = "Wrong user decryption key";
                        nResult = (int)RETURNCODE.FAILED;
                    }
                    else
                    {
                        nResult = objGXKFile.fnOpen(strPrivateKey);
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GALVOLIN", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                objGXKFile.Error = ex.Message;
                nResult = (int)RETURNCODE.FAILED;
            }
            OutputData = objGXKFile.OutputData;
            Error = objGXKFile.Error;
            return nResult;
        }
    }
}
