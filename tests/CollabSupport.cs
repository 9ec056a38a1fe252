/*
 * Runs a backend command in-process and returns its reply: the parameters are written to a new
 * request file, BackEndHost.Program.Main gets the collab arguments with that file's path, and the
 * text it prints is parsed as JSON. A nonzero exit code throws instead of returning.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs a collaboration request through the start, BackEndHost collab, and reads its JSON reply.
    /// </summary>
    internal static class CollabSupport
    {
        private static readonly object m_objLock = new object();

        public static JObject fnRun(string strObject, string strCommand, object objParameters, bool bEx = false)
        {
            string strFile = Path.Combine(TestSupport.fnNewFolder("collab-request"), "request.json");
            // A string is written unchanged, so a test can send raw request text; any other object
            // is serialised through JObject.FromObject.
            File.WriteAllText(strFile, objParameters is string ? (string)objParameters : JObject.FromObject(objParameters).ToString());
            // Console.SetOut is process-wide, so the lock keeps two concurrent runs from capturing
            // each other's output.
            lock (m_objLock)
            {
                TextWriter objOut = Console.Out;
                StringWriter objReply = new StringWriter();
                Console.SetOut(objReply);
                try
                {
                    string[] arrArgs = bEx ? new[] { "collab", "--ex", strObject, strCommand, strFile } : new[] { "collab", strObject, strCommand, strFile };
                    if (BackEndHost.Program.Main(arrArgs) != 0)
                    {
                        throw new InvalidOperationException("BackEndHost refused: " + string.Join(" ", arrArgs));
                    }
                }
                finally
                {
                    Console.SetOut(objOut);
                }
                return JObject.Parse(objReply.ToString());
            }
        }
    }
}
