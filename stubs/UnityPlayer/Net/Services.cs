// Stand-in for Unity Gaming Services (Unity.Services.Core, .Authentication, .Multiplayer) and the
// Multiplayer SDK's WithRelayNetwork extension. Sign-in and relay are services that can't be had
// here, so this is a plain stand-in: initialising does nothing, anonymous sign-in gives a random
// player id, and a session is the game's own NetworkManager hosting on a free loopback port. Its
// 6-character code is kept with that port in a small registry file in the temp folder
// (dunyaklasik-sessions.txt, one "CODE PORT" a line), where a join on this machine finds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.FromResult(true);
        }
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }

        string PlayerId { get; }

        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new AnonymousSignIn();

        private sealed class AnonymousSignIn : IAuthenticationService
        {
            public bool IsSignedIn => PlayerId != null;

            public string PlayerId { get; private set; }

            /// <summary>
            /// Each call makes a new random id, even when already signed in, and nothing is kept
            /// between runs. The real service refuses a sign-in while the player is already signed
            /// in, and reuses its cached session so the player id stays the same.
            /// </summary>
            public Task SignInAnonymouslyAsync()
            {
                PlayerId = Guid.NewGuid().ToString("N").Substring(0, 28);
                return Task.FromResult(true);
            }
        }
    }
}

namespace Unity.Services.Multiplayer
{
    public class SessionOptions
    {
        public string Name { get; set; }

        public int MaxPlayers { get; set; }
    }

    public class SessionException : Exception
    {
        public SessionException(string message) : base(message)
        {
        }
    }

    public interface ISession
    {
        string Code { get; }

        Task LeaveAsync();
    }

    public interface IMultiplayerService
    {
        Task<ISession> CreateSessionAsync(SessionOptions sessionOptions);

        Task<ISession> JoinSessionByCodeAsync(string sessionCode);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LoopbackSessions();
    }

    internal sealed class LoopbackSessions : IMultiplayerService
    {
        private const string CodeAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private static readonly Random random = new Random();

        // A service call is a round trip: like the real one, it never completes within the call.
        public async Task<ISession> CreateSessionAsync(SessionOptions sessionOptions)
        {
            await Task.Yield();
            // The sessionOptions argument is never read. Name and MaxPlayers are neither stored
            // nor enforced, so any number of clients can join, whereas the real service refuses
            // joins to a full session.
            NetworkManager manager = GameNetworkManager(out UnityTransport transport);
            int port = FreeLoopbackPort();
            transport.SetConnectionData("127.0.0.1", (ushort)port, "127.0.0.1");
            if (!manager.StartHost())
            {
                throw new SessionException("Failed to transmit data: the host could not listen on 127.0.0.1:" + port);
            }
            string code;
            lock (random)
            {
                code = new string(Enumerable.Range(0, 6).Select(i => CodeAlphabet[random.Next(CodeAlphabet.Length)]).ToArray());
            }
            SessionRegistry.Add(code, port);
            return new LoopbackSession(code, manager, true);
        }

        public async Task<ISession> JoinSessionByCodeAsync(string sessionCode)
        {
            await Task.Yield();
            string code = (sessionCode ?? "").Trim().ToUpperInvariant();
            int port = SessionRegistry.Find(code);
            if (port <= 0)
            {
                throw new SessionException("SessionNotFound: no session with code " + code + " on this machine");
            }
            NetworkManager manager = GameNetworkManager(out UnityTransport transport);
            transport.SetConnectionData("127.0.0.1", (ushort)port);
            if (!manager.StartClient())
            {
                throw new SessionException("Failed to transmit data: the client could not start");
            }
            var session = new LoopbackSession(code, manager, false);
            if (!await manager.ClientConnection)
            {
                throw new SessionException("Timed out connecting to session " + code + " (Connection refused)");
            }
            return session;
        }

        private static NetworkManager GameNetworkManager(out UnityTransport transport)
        {
            NetworkManager manager = UnityEngine.Object.FindFirstObjectByType<NetworkManager>();
            if (manager == null)
            {
                throw new SessionException("No NetworkManager in the scene");
            }
            transport = manager.Transport;
            if (transport == null)
            {
                throw new SessionException("The NetworkManager has no UnityTransport");
            }
            return manager;
        }

        private static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    internal sealed class LoopbackSession : ISession
    {
        private readonly NetworkManager manager;
        private readonly object run;
        private readonly bool isHost;

        public LoopbackSession(string code, NetworkManager manager, bool isHost)
        {
            Code = code;
            this.manager = manager;
            this.isHost = isHost;
            run = manager.CurrentRun;
        }

        public string Code { get; }

        // Ends the run this session started (not a later one) and, on the host, unlists the code.
        public Task LeaveAsync()
        {
            if (manager.CurrentRun == run)
            {
                manager.Shutdown();
            }
            if (isHost)
            {
                SessionRegistry.Remove(Code);
            }
            return Task.FromResult(true);
        }
    }

    internal static class SessionRegistry
    {
        private static string FilePath => Path.Combine(Path.GetTempPath(), "dunyaklasik-sessions.txt");

        public static void Add(string code, int port)
        {
            Update(entries => entries[code] = port);
        }

        public static void Remove(string code)
        {
            Update(entries => entries.Remove(code));
        }

        public static int Find(string code)
        {
            int port = 0;
            Update(entries => entries.TryGetValue(code, out port));
            return port;
        }

        // Read, change and write the file under an exclusive open, so two game processes don't
        // overwrite each other's entries.
        private static void Update(Action<Dictionary<string, int>> change)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var file = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        var entries = new Dictionary<string, int>();
                        var reader = new StreamReader(file);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] parts = line.Split(' ');
                            if (parts.Length == 2 && int.TryParse(parts[1], out int port))
                            {
                                entries[parts[0]] = port;
                            }
                        }
                        change(entries);
                        file.SetLength(0);
                        file.Position = 0;
                        var writer = new StreamWriter(file);
                        foreach (KeyValuePair<string, int> entry in entries)
                        {
                            writer.WriteLine(entry.Key + " " + entry.Value);
                        }
                        writer.Flush();
                    }
                    return;
                }
                catch (IOException) when (attempt < 50)
                {
                    Thread.Sleep(20);
                }
            }
        }
    }
}

public static class SessionOptionsExtensions
{
    // The stand-in has no relay: every session is hosted on loopback, so the options pass through.
    public static T WithRelayNetwork<T>(this T options) where T : SessionOptions
    {
        return options;
    }
}
