using System;
using System.IO;
using KSecure;

namespace BackEndHost
{
    /// <summary>
    /// The start of the back end: does the part of the missing web services that calls this code, and prints the reply.
    ///   BackEndHost audit &lt;command&gt; [file]   calls AuditLibrary.Audit.fnExecuteCommand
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
                // "collab": added with the collaboration issues
            }
            if (strReply == null)
            {
                Console.Error.WriteLine("usage: BackEndHost audit <command> [file]");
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
