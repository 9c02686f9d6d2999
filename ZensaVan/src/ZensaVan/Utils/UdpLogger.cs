/*
 * Holds a UDP socket and a fixed endpoint, both made once in the static constructor, behind the
 * WriteLine calls the other classes use for logging.
 */
namespace ZensaVan.Utils
{
    using System.Net;
    using System.Net.Sockets;

    public static class UdpLogger
    {
        static Socket _socket;
        static EndPoint _endpoint;

        static UdpLogger()
        {
            _endpoint = new IPEndPoint(IPAddress.Parse("192.168.12.163"), 55852);
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        /// <summary>
        /// A string argument binds to the params overload, so this does not call itself; a null
        /// argument throws.
        /// </summary>
        public static void WriteLine(object format)
        {
            WriteLine(format.ToString());
        }

        public static void WriteLine(string format, params object[] parms)
        {
        }

    }
}
