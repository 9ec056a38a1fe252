// Stands in for the NuGet package Serilog.Sinks.SyslogMessages (not served here), with only the members that
// 001_Audit/src/AuditLibrary/SyslogLibrary.cs calls. A Serilog sink that sends each event as an RFC3164 or RFC5424
// syslog message over UDP, or over TCP / TLS with octet-counting framing (RFC 6587).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.Syslog
{
    public enum Facility { Kernel, User, Mail, Daemons, Auth, Syslog, LPR, News, UUCP, Cron, Auth2, FTP, NTP, LogAudit, LogAlert, Cron2, Local0, Local1, Local2, Local3, Local4, Local5, Local6, Local7 }

    public enum FramingType { OCTET_COUNTING }

    public enum SyslogFormat { RFC3164, RFC5424 }

    /// <summary>Formats an event as a syslog message (RFC5424, or RFC3164 for the UDP form).</summary>
    public class Rfc5424Formatter
    {
        private readonly Facility m_facility;
        private readonly SyslogFormat m_format;
        private readonly string m_strAppName;

        public Rfc5424Formatter(Facility facility) : this(facility, SyslogFormat.RFC5424, null) { }

        internal Rfc5424Formatter(Facility facility, SyslogFormat format, string strAppName)
        {
            m_facility = facility;
            m_format = format;
            m_strAppName = string.IsNullOrEmpty(strAppName) ? Process.GetCurrentProcess().ProcessName : strAppName;
        }

        internal string fnFormat(LogEvent objEvent)
        {
            int nSeverity = objEvent.Level == LogEventLevel.Fatal ? 2 : objEvent.Level == LogEventLevel.Error ? 3
                : objEvent.Level == LogEventLevel.Warning ? 4 : objEvent.Level == LogEventLevel.Information ? 6 : 7;
            string strPri = "<" + ((int)m_facility * 8 + nSeverity) + ">";
            string strHost = Environment.MachineName;
            int nPid = Process.GetCurrentProcess().Id;
            string strMessage = objEvent.RenderMessage(CultureInfo.InvariantCulture);
            // The package writes RFC3164 with a separate Rfc3164Formatter class; this stub folds
            // that format into this class and chooses it by the format argument.
            if (m_format == SyslogFormat.RFC3164)
            {
                DateTime dt = objEvent.Timestamp.LocalDateTime;
                string strTime = dt.ToString("MMM ", CultureInfo.InvariantCulture) + dt.Day.ToString().PadLeft(2) + dt.ToString(" HH:mm:ss", CultureInfo.InvariantCulture);
                return strPri + strTime + " " + strHost + " " + m_strAppName + "[" + nPid + "]: " + strMessage;
            }
            return strPri + "1 " + objEvent.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture) + " "
                + strHost + " " + m_strAppName + " " + nPid + " - - " + strMessage;
        }
    }

    /// <summary>Octet counting: "LENGTH SP MESSAGE".</summary>
    public class MessageFramer
    {
        /// <summary>
        /// The framing type is ignored here, so every message is octet-counted, while the package's
        /// framer picks its framing from this argument.
        /// </summary>
        public MessageFramer(FramingType framingType) { }

        internal byte[] fnFrame(byte[] bMessage)
        {
            byte[] bLength = Encoding.ASCII.GetBytes(bMessage.Length + " ");
            byte[] bFrame = new byte[bLength.Length + bMessage.Length];
            bLength.CopyTo(bFrame, 0);
            bMessage.CopyTo(bFrame, bLength.Length);
            return bFrame;
        }
    }

    public class SyslogTcpConfig
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public Rfc5424Formatter Formatter { get; set; }
        public MessageFramer Framer { get; set; }
        public bool UseTls { get; set; }
        public RemoteCertificateValidationCallback CertValidationCallback { get; set; }
    }

    internal class SyslogSink : ILogEventSink, IDisposable
    {
        private readonly SyslogTcpConfig m_objConfig;
        private readonly bool m_bUdp;
        private readonly object m_objLock = new object();
        private TcpClient m_objTcp;
        private Stream m_objStream;

        public SyslogSink(SyslogTcpConfig objConfig, bool bUdp)
        {
            m_objConfig = objConfig;
            m_bUdp = bUdp;
        }

        public void Emit(LogEvent objEvent)
        {
            byte[] bMessage = Encoding.UTF8.GetBytes(m_objConfig.Formatter.fnFormat(objEvent));
            lock (m_objLock)
            {
                if (m_bUdp)
                {
                    using (UdpClient objUdp = new UdpClient())
                        objUdp.Send(bMessage, bMessage.Length, m_objConfig.Host, m_objConfig.Port);
                    return;
                }
                try
                {
                    if (m_objStream == null)
                    {
                        m_objTcp = new TcpClient(m_objConfig.Host, m_objConfig.Port);
                        m_objStream = m_objTcp.GetStream();
                        if (m_objConfig.UseTls)
                        {
                            SslStream objSsl = new SslStream(m_objStream, false, m_objConfig.CertValidationCallback);
                            m_objStream = objSsl;
                            objSsl.AuthenticateAsClient(m_objConfig.Host);
                        }
                    }
                    byte[] bFrame = (m_objConfig.Framer ?? new MessageFramer(FramingType.OCTET_COUNTING)).fnFrame(bMessage);
                    m_objStream.Write(bFrame, 0, bFrame.Length);
                    m_objStream.Flush();
                }
                catch (Exception)
                {
                    Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            if (m_objStream != null) m_objStream.Dispose();
            if (m_objTcp != null) m_objTcp.Close();
            m_objStream = null;
            m_objTcp = null;
        }
    }

    public static class SyslogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration UdpSyslog(this LoggerSinkConfiguration objSinkConfig, string strHost, int nPort, string strAppName, SyslogFormat format, Facility facility)
        {
            return objSinkConfig.Sink(new SyslogSink(new SyslogTcpConfig { Host = strHost, Port = nPort, Formatter = new Rfc5424Formatter(facility, format, strAppName) }, true));
        }

        public static LoggerConfiguration TcpSyslog(this LoggerSinkConfiguration objSinkConfig, string strHost, int nPort, string strAppName, FramingType framingType, SyslogFormat format, Facility facility)
        {
            return objSinkConfig.TcpSyslog(new SyslogTcpConfig { Host = strHost, Port = nPort, Formatter = new Rfc5424Formatter(facility, format, strAppName), Framer = new MessageFramer(framingType) });
        }

        public static LoggerConfiguration TcpSyslog(this LoggerSinkConfiguration objSinkConfig, SyslogTcpConfig objConfig)
        {
            return objSinkConfig.Sink(new SyslogSink(objConfig, false));
        }
    }
}
