// Stand-in for Unity Transport (Unity.Netcode.Transports.UTP.UnityTransport): holds the connection
// data and timeouts that the stand-in NetworkManager uses for its loopback TCP connection.
// ConnectTimeoutMS bounds a client's connection attempt; the heartbeat and disconnect timeouts are
// kept but not needed, as a closed TCP socket shows a lost peer at once.
namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        internal string Address = "127.0.0.1";
        internal ushort Port = 7777;
        internal string ListenAddress;

        public int ConnectTimeoutMS { get; set; } = 1000;

        public int DisconnectTimeoutMS { get; set; } = 30000;

        public int HeartbeatTimeoutMS { get; set; } = 500;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Address = ipv4Address;
            Port = port;
            ListenAddress = listenAddress;
        }
    }
}
