// Stands in for xsp4's start-up: Debian's xsp4 (mono-xsp4 4.2) can't start under Mono 6.8, its XSP.Server needs the TLS
// classes Mono.Security no longer has (mono/mono#18500). This hosts the ASP.NET application of a folder (Mono's System.Web,
// which runs the .asmx pages as xsp4 would) over HTTP: GWPHost.exe <address> <port> <folder>; the build of it goes to <folder>/bin.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

public class GWPHost : MarshalByRefObject
{
    public static void Main(string[] args)
    {
        while (true)
        {
            try
            {
                GWPHost objHost = (GWPHost)ApplicationHost.CreateApplicationHost(typeof(GWPHost), "/", Path.GetFullPath(args[2]));
                objHost.fnListen("http://" + args[0] + ":" + args[1] + "/");
            }
            catch (AppDomainUnloadedException)
            {
                // ASP.NET unloads the application when its files change: start it again
            }
        }
    }

    public override object InitializeLifetimeService()
    {
        return null;
    }

    // runs in the application's domain: each request goes through HttpRuntime
    public void fnListen(string strPrefix)
    {
        HttpListener objListener = new HttpListener();
        objListener.Prefixes.Add(strPrefix);
        objListener.Start();
        AppDomain.CurrentDomain.DomainUnload += (o, e) => objListener.Close();
        while (true)
        {
            HttpListenerContext objContext = objListener.GetContext();
            ThreadPool.QueueUserWorkItem(o => HttpRuntime.ProcessRequest(new ListenerWorkerRequest(objContext)));
        }
    }

    private class ListenerWorkerRequest : SimpleWorkerRequest
    {
        private readonly HttpListenerContext m_objContext;
        private readonly byte[] m_bBody;

        public ListenerWorkerRequest(HttpListenerContext objContext)
            : base(objContext.Request.Url.AbsolutePath.TrimStart('/'), objContext.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            m_objContext = objContext;
            MemoryStream objBody = new MemoryStream();
            objContext.Request.InputStream.CopyTo(objBody);
            m_bBody = objBody.ToArray();
        }

        public override string GetHttpVerbName() { return m_objContext.Request.HttpMethod; }
        public override string GetKnownRequestHeader(int nIndex) { return m_objContext.Request.Headers[GetKnownRequestHeaderName(nIndex)]; }
        public override string GetUnknownRequestHeader(string strName) { return m_objContext.Request.Headers[strName]; }
        public override byte[] GetPreloadedEntityBody() { return m_bBody; }
        public override int GetPreloadedEntityBodyLength() { return m_bBody.Length; }
        public override int GetTotalEntityBodyLength() { return m_bBody.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override void SendStatus(int nStatus, string strDescription) { m_objContext.Response.StatusCode = nStatus; }
        public override void SendKnownResponseHeader(int nIndex, string strValue) { SendUnknownResponseHeader(GetKnownResponseHeaderName(nIndex), strValue); }

        public override void SendUnknownResponseHeader(string strName, string strValue)
        {
            if (strName == "Content-Type") m_objContext.Response.ContentType = strValue;
            else if (strName != "Content-Length" && strName != "Transfer-Encoding") m_objContext.Response.AddHeader(strName, strValue);
        }

        public override void SendResponseFromMemory(byte[] bData, int nLength) { m_objContext.Response.OutputStream.Write(bData, 0, nLength); }
        public override void FlushResponse(bool bFinalFlush) { if (bFinalFlush) m_objContext.Response.Close(); }
        public override void EndOfRequest() { }
    }
}
