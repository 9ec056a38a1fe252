using System;
using System.IO;
using CollaborationDataManager.CollabService;
using KSecure;
using Newtonsoft.Json;

namespace BackEndHost
{
    /// <summary>
    /// The start of the back end: does the part of the missing web services that calls this code, and prints the reply.
    ///   BackEndHost audit &lt;command&gt; [file]   calls AuditLibrary.Audit.fnExecuteCommand
    ///   BackEndHost collab [--ex] &lt;object&gt; &lt;command&gt; [file]   calls CollaborationDataManager.CollabService.API.fnExecute
    ///   (or fnExecuteEx) with the request's JSON
    /// The request's parameters (e.g. &lt;parameters&gt;&lt;ACTION&gt;...&lt;/parameters&gt;) come from the file, or standard input,
    /// and are encrypted as the project's clients do.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string strReply = null;
            switch (args.Length > 1 ? args[0] : "")
            {
                case "audit":
                    strReply = new AuditLibrary.Audit().fnExecuteCommand(args[1], fnEncrypt(fnReadParameters(args, 2)));
                    break;
                case "collab":
                    bool bEx = args[1] == "--ex";
                    int nObject = bEx ? 2 : 1;
                    if (args.Length <= nObject + 1)
                    {
                        break;
                    }
                    string strParameters = fnReadParameters(args, nObject + 2);
                    // the dispatchers decrypt what the clients encrypt; only the audit Ex dispatcher takes plain JSON
                    if (!(bEx && args[nObject].ToLower() == "audit"))
                    {
                        strParameters = SymmIOS.Encrypt(strParameters, Constants.IOSEXCHANGE);
                    }
                    strReply = bEx ? JsonConvert.SerializeObject(API.fnExecuteEx(args[nObject], args[nObject + 1], strParameters))
                        : API.fnExecute(args[nObject], args[nObject + 1], strParameters);
                    break;
            }
            if (strReply == null)
            {
                Console.Error.WriteLine("usage: BackEndHost audit <command> [file] | collab [--ex] <object> <command> [file]");
                return 2;
            }
            Console.WriteLine(strReply);
            return 0;
        }

        private static string fnReadParameters(string[] args, int nIndex)
        {
            return args.Length > nIndex ? File.ReadAllText(args[nIndex]) : Console.In.ReadToEnd();
        }

        private static string fnEncrypt(string strParameters)
        {
            return "<parameters>" + SymmIOS.Encrypt(strParameters, Constants.IOSEXCHANGE) + "</parameters>";
        }
    }
}
