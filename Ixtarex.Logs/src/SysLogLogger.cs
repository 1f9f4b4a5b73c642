using System;
using System.Net.Sockets;
using System.Net;

namespace Ixtarex.Logs
{
    /// <summary>
    /// Log &amp; forward messages to <see href="http://en.wikipedia.org/wiki/Syslog">Syslog daemon</see>
    /// </summary>
    public class SysLogLogger : ILogger
    {
        /// <summary>
        /// A subclass is needed because UdpClient.Active is protected; IsActive exposes it to the
        /// outer class.
        /// </summary>
        private class UdpClientEx : UdpClient
        {
            public UdpClientEx()
            {
            }

            /// <summary>
            /// Binds the socket to the given local end point; port 0 lets the OS pick a free port.
            /// </summary>
            public UdpClientEx(IPEndPoint ipe)
                : base(ipe)
            {
            }

            /// <summary>
            /// This finalizer closes the socket only if it is still active when the object is
            /// collected.
            /// </summary>
            ~UdpClientEx() {
                if (Active) Close();
            }

            public bool IsActive {
                get
                {
                    return Active;
                }
            } 
        }

        /// <summary>
        /// The numbers are the syslog facility codes; the priority value depends on them, so they
        /// must not be renumbered.
        /// </summary>
        enum Facility {
            Kernel = 0,   /* kernel messages         (kern)     */
            User = 1,     /* random user-level msgs  (user)     */
            Mail = 2,     /* mail system             (mail)     */
            Daemon = 3,   /* system daemons          (daemon)   */
            Auth = 4,     /* security/auth messages  (auth)     */
            Syslog = 5,   /* internal syslogd msgs   (syslog)   */
            Lpr = 6,      /* line printer subsystem  (lpr)      */
            News = 7,     /* netnews subsystem       (news)     */
            UUCP = 8,     /* UUCP subsystem          (uupc)     */
            Cron = 9,     /* clock daemon            (cron)     */
            Local0 = 16,   /* reserved for local use            */
            Local1 = 17,   /* reserved for local use            */
            Local2 = 18,   /* reserved for local use            */
            Local3 = 19,   /* reserved for local use            */
            Local4 = 20,   /* reserved for local use            */
            Local5 = 21,   /* reserved for local use            */
            Local6 = 22,   /* reserved for local use            */
            Local7 = 23,   /* reserved for local use            */
        };

        /// <summary>
        /// Severity level
        /// </summary>
        enum Level
        {
            /// <summary>
            /// These are the syslog severity codes 0 to 7; a lower number means a more severe
            /// message.
            /// </summary>
            Emergency = 0,     /* a panic condition */
            Alert = 1,         /* a condition that should be corrected immediately */
            Critical = 2,      /* critical conditions */
            Error = 3,         /* error conditions */
            Warning = 4,       /* warning conditions */
            Notice = 5,        /* normal but significant condition */
            Information = 6,   /* informational */
            Debug = 7,         /* debug-level messages */
        };

        /// <summary>
        /// Address that will receive logs (syslog daemon address)
        /// </summary>
        string serverAddress = "127.0.0.1";

        /// <summary>
        /// Port that will receive logs (default UDP port for SyslogD is 514)
        /// </summary>
        int serverPort = 514;
        
        /// <summary>
        /// Local (source) IP end point
        /// </summary>
        private IPEndPoint ipLocalEndPoint;

        /// <summary>
        /// Udp Client connection to syslogd
        /// </summary>
        private UdpClientEx udpClient;

        /// <summary>
        /// Create a SysLog logger that output to UDP syslog daemon
        /// </summary>
        public SysLogLogger()
        {
            // Get local host IP
            IPHostEntry localHost = Dns.GetHostEntry(Dns.GetHostName());
            // The first resolved IPv4 address is used, else the first address; it may be another
            // interface that cannot reach the server. An empty list throws IndexOutOfRangeException.
            IPAddress ipAddress = Array.Find(localHost.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork) ?? localHost.AddressList[0];

            // Create Udp client
            ipLocalEndPoint = new IPEndPoint(ipAddress, 0);
            // Binding can fail in the constructor, for example if that address is not usable
            // locally.
            udpClient = new UdpClientEx(ipLocalEndPoint);
        }

        /// <summary>
        /// Are we connected to syslog server
        /// </summary>
        public bool IsActive
        {
            // Reports the socket's connected state, not whether a syslog daemon is listening; UDP
            // gives no such acknowledgement.
            get
            {
                return this.udpClient.IsActive;
            }
        }

        /// <summary>
        /// The finalizer also closes the socket, so after this call the object cannot send again
        /// unless it is connected anew.
        /// </summary>
        public void Close()
        {
            if (udpClient.IsActive)
            {
                udpClient.Close();
            }
        }

        /// <summary>
        /// This method is called automatically each time a log message is written.<br/>
        /// A new <see cref="LogEntry"/> is given as parameter.
        /// </summary>
        /// <param name="entry">The new <see cref="LogEntry"/>.</param>
        public void EntryAdded(LogEntry entry)
        {
            // Connect with Udp if isn't anymore
            if (!udpClient.IsActive)
                udpClient.Connect(serverAddress, serverPort);

            // I wasn't able to connect
            if (!udpClient.IsActive)
            {
                // This exception propagates out of Log's dispatch loop, so loggers registered
                // after this one do not receive the entry.
                throw new Exception("Can't connect to SysLog");
            }

            // Syslog Message to send to the syslog UDP forwarder.
            string syslogMessage;
            // Local0 has the code 16 in this enum, as in standard syslog.
            // Example: Error gives 16*8+3 = 131.
            Facility facility = Facility.Local0;
            // The format string has no hostname-free variant; the message is sent as built.
            Level level = ConvertLevel(entry.Level);

            // Priority equals facility*8 + severity
            int priority = ((int)facility * 8) + (int)level;

            // The syslog Message
            syslogMessage = String.Format("<{0}>{1} {2} {3}", priority, DateTime.Now.ToString("MMM dd HH:mm:ss"), ipLocalEndPoint.Address, entry.Message);
            // ASCII encoding replaces any character outside 0 to 127 with '?'.
            byte[] datagram = System.Text.Encoding.ASCII.GetBytes(syslogMessage);

            // There is no size check; a long message can exceed the largest datagram that can be
            // sent, and then Send throws.
            udpClient.Send(datagram, datagram.Length);
        }

        private Level ConvertLevel(LogLevel level)
        {
            // Only the five classic levels have a mapping; None, Server and LivePVP fall through
            // to Information.
            switch(level)
            {
                case LogLevel.Fatal:
                    // Fatal is sent as Critical (2), not as Emergency or Alert.
                    return Level.Critical;
                case LogLevel.Error:
                    return Level.Error;
                case LogLevel.Warning:
                    return Level.Warning;
                case LogLevel.Info:
                    return Level.Information;
                case LogLevel.Debug:
                    return Level.Debug;
                default:
                    return Level.Information;
            }
        }
    }
}
