// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkManager, NetworkConfig,
// NetworkTransport, NetworkClient, NetworkDelivery and CustomMessagingManager. Named messages are
// carried for real over TCP on the address and port UnityTransport.SetConnectionData gives (the host
// listens on loopback; "0.0.0.0" means 127.0.0.1; a client reaches loopback addresses only, and
// DUNYAKLASIK_LAN_HOST points other addresses at one of them). The
// host is client 0 and numbers its clients 1, 2, ...; a host sending to itself runs its own handler
// at once. Frames are length-prefixed: kind, then a client id (welcome) or a name and the payload
// bytes (message). Network threads only queue what they receive; NetworkManager.Update hands it to
// the game on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableFragmentedSequenced = 4
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public class NetworkClient
    {
        // The host's connection to this client; null for the host itself.
        internal NetPeer Peer;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        // Registering a name again replaces its handler.
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        /// <summary>
        /// The delivery argument is ignored. Every message goes over the peer's one TCP stream,
        /// which is reliable and ordered, like the only delivery value defined here.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            manager.SendNamed(messageName, clientId, messageStream.ToArray());
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            manager.SendNamedToAll(messageName, messageStream.ToArray());
        }

        // A name with no handler is ignored.
        internal void Receive(string name, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                handler(senderClientId, new FastBufferReader(payload));
            }
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        internal const ulong ServerClientId = 0;

        public NetworkConfig NetworkConfig;

        private readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        private NetLink link;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public bool IsListening => link != null;

        public ulong LocalClientId { get; private set; }

        /// <summary>
        /// On a client this gives an empty dictionary, because only a host fills clients in Begin
        /// and Dispatch. Netcode throws NotServerException when a client reads ConnectedClients.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;

        // The current run (one StartHost or StartClient until its end), for the session stand-in.
        internal object CurrentRun => link;

        // Completes with true once a client is accepted by the host, false when the run ends first.
        internal Task<bool> ClientConnection => link != null ? link.Accepted.Task : Task.FromResult(false);

        public bool StartHost()
        {
            UnityTransport transport = TransportToStart("host");
            if (transport == null)
            {
                return false;
            }
            string listen = transport.ListenAddress;
            TcpListener listener;
            try
            {
                IPAddress ip = listen == "0.0.0.0" ? IPAddress.Loopback : IPAddress.Parse(listen);
                listener = new TcpListener(ip, transport.Port);
                listener.Start();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Netcode] Server failed to bind to " + listen + ":" + transport.Port + ": " + ex.Message);
                return false;
            }

            var run = new NetLink(true) { Listener = listener };
            Begin(run, ServerClientId);
            NetLink.StartThread(run.AcceptLoop);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            UnityTransport transport = TransportToStart("client");
            if (transport == null)
            {
                return false;
            }
            if (!IPAddress.TryParse(transport.Address, out IPAddress address))
            {
                Debug.LogError("[Netcode] Invalid network endpoint: " + transport.Address + ":" + transport.Port);
                return false;
            }

            var run = new NetLink(false);
            Begin(run, 0);
            int port = transport.Port;
            int timeout = transport.ConnectTimeoutMS;
            NetLink.StartThread(() => run.ConnectLoop(address, port, timeout));
            return true;
        }

        public void Shutdown()
        {
            Stop();
        }

        /// <summary>
        /// On a client, or for an id that is not connected, this does nothing. Netcode throws
        /// NotServerException when a client calls DisconnectClient.
        /// </summary>
        public void DisconnectClient(ulong clientId)
        {
            NetLink run = link;
            if (run != null && run.IsServer && clients.TryGetValue(clientId, out NetworkClient client))
            {
                client.Peer?.Close();
            }
        }

        internal UnityTransport Transport => NetworkConfig?.NetworkTransport as UnityTransport;

        // The transport a start uses, or null (the reason logged) while a run is going or none is set.
        private UnityTransport TransportToStart(string role)
        {
            if (link != null)
            {
                Debug.LogWarning("[Netcode] Cannot start " + role + " while an instance is already running.");
                return null;
            }
            UnityTransport transport = Transport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No UnityTransport is set for the NetworkManager.");
            }
            return transport;
        }

        private void Begin(NetLink run, ulong localId)
        {
            link = run;
            LocalClientId = localId;
            clients.Clear();
            if (run.IsServer)
            {
                clients[localId] = new NetworkClient();
            }
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Stop()
        {
            NetLink run = link;
            if (run == null)
            {
                return;
            }
            link = null;
            clients.Clear();
            run.Close();
            run.Accepted.TrySetResult(false);
        }

        private void Update()
        {
            NetLink run = link;
            while (run != null && run == link && run.Events.TryDequeue(out NetEvent e))
            {
                Dispatch(run, e);
            }
        }

        private void OnDestroy()
        {
            Stop();
        }

        private void Dispatch(NetLink run, NetEvent e)
        {
            switch (e.Kind)
            {
                case NetEventKind.Connected:
                    if (run.IsServer)
                    {
                        clients[e.Peer.ClientId] = new NetworkClient { Peer = e.Peer };
                        OnClientConnectedCallback?.Invoke(e.Peer.ClientId);
                    }
                    else
                    {
                        LocalClientId = e.AssignedId;
                        OnClientConnectedCallback?.Invoke(e.AssignedId);
                        run.Accepted.TrySetResult(true);
                    }
                    break;
                case NetEventKind.Message:
                    CustomMessagingManager.Receive(e.Name, e.Peer.ClientId, e.Payload);
                    break;
                case NetEventKind.Disconnected:
                    if (run.IsServer)
                    {
                        if (clients.Remove(e.Peer.ClientId))
                        {
                            OnClientDisconnectCallback?.Invoke(e.Peer.ClientId);
                        }
                    }
                    else
                    {
                        // A client whose server is gone (or never answered) shuts down and hears
                        // about it with its own id.
                        ulong own = LocalClientId;
                        Stop();
                        OnClientDisconnectCallback?.Invoke(own);
                    }
                    break;
            }
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            NetLink run = link;
            if (run == null)
            {
                return;
            }
            if (run.IsServer)
            {
                if (clientId == LocalClientId)
                {
                    CustomMessagingManager.Receive(name, LocalClientId, payload);
                }
                else if (clients.TryGetValue(clientId, out NetworkClient client))
                {
                    client.Peer.SendMessage(name, payload);
                }
            }
            else if (clientId == ServerClientId)
            {
                run.Server?.SendMessage(name, payload);
            }
        }

        internal void SendNamedToAll(string name, byte[] payload)
        {
            NetLink run = link;
            if (run == null || !run.IsServer)
            {
                return;
            }
            CustomMessagingManager.Receive(name, LocalClientId, payload);
            if (run != link)
            {
                return;
            }
            foreach (NetworkClient client in clients.Values.ToList())
            {
                client.Peer?.SendMessage(name, payload);
            }
        }
    }

    internal enum NetEventKind
    {
        Connected,
        Message,
        Disconnected
    }

    internal sealed class NetEvent
    {
        public NetEventKind Kind;
        public NetPeer Peer;
        public ulong AssignedId;
        public string Name;
        public byte[] Payload;
    }

    // One TCP connection. Writes come from the main thread; one thread reads.
    internal sealed class NetPeer
    {
        internal const byte WelcomeFrame = 1;
        internal const byte MessageFrame = 2;
        private const int MaxFrame = 16 * 1024 * 1024;

        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly object writeLock = new object();

        public NetPeer(TcpClient tcp, ulong clientId)
        {
            this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            ClientId = clientId;
        }

        public ulong ClientId { get; }

        public void SendWelcome()
        {
            Write(WelcomeFrame, BitConverter.GetBytes(ClientId));
        }

        public void SendMessage(string name, byte[] payload)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] body = new byte[2 + nameBytes.Length + payload.Length];
            body[0] = (byte)nameBytes.Length;
            body[1] = (byte)(nameBytes.Length >> 8);
            Buffer.BlockCopy(nameBytes, 0, body, 2, nameBytes.Length);
            Buffer.BlockCopy(payload, 0, body, 2 + nameBytes.Length, payload.Length);
            try
            {
                Write(MessageFrame, body);
            }
            catch (Exception)
            {
                // A broken connection is reported by the reading thread.
            }
        }

        private void Write(byte kind, byte[] body)
        {
            byte[] frame = new byte[5 + body.Length];
            int length = body.Length + 1;
            frame[0] = (byte)length;
            frame[1] = (byte)(length >> 8);
            frame[2] = (byte)(length >> 16);
            frame[3] = (byte)(length >> 24);
            frame[4] = kind;
            Buffer.BlockCopy(body, 0, frame, 5, body.Length);
            lock (writeLock)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        // Returns the frame (kind byte first), or throws when the connection ends.
        public byte[] ReadFrame()
        {
            byte[] head = ReadExactly(4);
            int length = head[0] | (head[1] << 8) | (head[2] << 16) | (head[3] << 24);
            if (length < 1 || length > MaxFrame)
            {
                throw new IOException("Malformed frame");
            }
            return ReadExactly(length);
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(data, done, count - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += read;
            }
            return data;
        }

        public void SetReadTimeout(int milliseconds)
        {
            tcp.ReceiveTimeout = milliseconds;
        }

        public void Close()
        {
            try { tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
            try { tcp.Close(); } catch { }
        }
    }

    // One run of a NetworkManager (host or client): its sockets, threads and queue of received events.
    internal sealed class NetLink
    {
        private const int RetryDelayMS = 100;

        public readonly bool IsServer;
        public readonly ConcurrentQueue<NetEvent> Events = new ConcurrentQueue<NetEvent>();
        public readonly TaskCompletionSource<bool> Accepted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public TcpListener Listener;
        public volatile NetPeer Server;

        private readonly object sync = new object();
        private readonly List<NetPeer> open = new List<NetPeer>();
        private bool closed;
        private long lastClientId;

        public NetLink(bool isServer)
        {
            IsServer = isServer;
        }

        public static void StartThread(ThreadStart body)
        {
            new Thread(body) { IsBackground = true, Name = "Netcode stand-in" }.Start();
        }

        private bool Adopt(NetPeer peer)
        {
            lock (sync)
            {
                if (closed)
                {
                    return false;
                }
                open.Add(peer);
                return true;
            }
        }

        public void Close()
        {
            NetPeer[] peers;
            lock (sync)
            {
                closed = true;
                peers = open.ToArray();
                open.Clear();
            }
            try { Listener?.Stop(); } catch { }
            foreach (NetPeer peer in peers)
            {
                peer.Close();
            }
        }

        public void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                NetPeer peer;
                try
                {
                    peer = new NetPeer(tcp, (ulong)Interlocked.Increment(ref lastClientId));
                    if (!Adopt(peer))
                    {
                        peer.Close();
                        return;
                    }
                    peer.SendWelcome();
                }
                catch (Exception)
                {
                    try { tcp.Close(); } catch { }
                    continue;
                }
                Events.Enqueue(new NetEvent { Kind = NetEventKind.Connected, Peer = peer });
                StartThread(() => ReadLoop(peer));
            }
        }

        // Tries until the host answers or the connect timeout runs out (the host may not be
        // listening yet); a client that never gets in is told it is disconnected.
        public void ConnectLoop(IPAddress address, int port, int timeoutMS)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(1, timeoutMS));
            // The setting DUNYAKLASIK_LAN_HOST points addresses off this machine (such as a fixed LAN
            // address the game names) at a loopback address. Only this machine is reachable: any other
            // address fails as a host that never answers.
            if (!IPAddress.IsLoopback(address) && IPAddress.TryParse(Environment.GetEnvironmentVariable("DUNYAKLASIK_LAN_HOST") ?? "", out IPAddress here)) address = here;
            while (IPAddress.IsLoopback(address))
            {
                int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                {
                    break;
                }
                var tcp = new TcpClient(address.AddressFamily);
                try
                {
                    if (!tcp.ConnectAsync(address, port).Wait(left))
                    {
                        tcp.Close();
                        break;
                    }
                    var peer = new NetPeer(tcp, NetworkManager.ServerClientId);
                    if (!Adopt(peer))
                    {
                        peer.Close();
                        return;
                    }
                    peer.SetReadTimeout(Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds));
                    byte[] welcome = peer.ReadFrame();
                    if (welcome[0] != NetPeer.WelcomeFrame || welcome.Length != 9)
                    {
                        throw new IOException("Unexpected handshake");
                    }
                    peer.SetReadTimeout(0);
                    Server = peer;
                    Events.Enqueue(new NetEvent { Kind = NetEventKind.Connected, Peer = peer, AssignedId = BitConverter.ToUInt64(welcome, 1) });
                    ReadLoop(peer);
                    return;
                }
                catch (Exception)
                {
                    try { tcp.Close(); } catch { }
                    lock (sync)
                    {
                        if (closed)
                        {
                            return;
                        }
                    }
                    Thread.Sleep(RetryDelayMS);
                }
            }
            Events.Enqueue(new NetEvent { Kind = NetEventKind.Disconnected });
        }

        private void ReadLoop(NetPeer peer)
        {
            try
            {
                while (true)
                {
                    byte[] frame = peer.ReadFrame();
                    if (frame[0] != NetPeer.MessageFrame || frame.Length < 3)
                    {
                        continue;
                    }
                    int nameLength = frame[1] | (frame[2] << 8);
                    if (3 + nameLength > frame.Length)
                    {
                        throw new IOException("Malformed message frame");
                    }
                    string name = Encoding.UTF8.GetString(frame, 3, nameLength);
                    byte[] payload = new byte[frame.Length - 3 - nameLength];
                    Buffer.BlockCopy(frame, 3 + nameLength, payload, 0, payload.Length);
                    Events.Enqueue(new NetEvent { Kind = NetEventKind.Message, Peer = peer, Name = name, Payload = payload });
                }
            }
            catch (Exception)
            {
                peer.Close();
                Events.Enqueue(new NetEvent { Kind = NetEventKind.Disconnected, Peer = peer });
            }
        }
    }
}
