// Stand-in for the DarkRift 2 server (DarkRift.Server, DarkRift.Server.Unity.UnityServer): replacement, a real
// TCP listener; events are queued by the socket threads and raised on the main thread from UnityServer.Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace DarkRift.Server {
    public interface IClient {
        ushort ID { get; }
        IEnumerable<IPEndPoint> RemoteEndPoints { get; }
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        bool SendMessage(Message message, SendMode sendMode);
        bool Disconnect();
    }

    public interface IClientManager {
        event EventHandler<ClientConnectedEventArgs> ClientConnected;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
        int Count { get; }
        IClient GetClient(ushort id);
    }

    public class ClientConnectedEventArgs : EventArgs {
        internal ClientConnectedEventArgs(IClient client) { Client = client; }
        public IClient Client { get; }
    }

    public class ClientDisconnectedEventArgs : EventArgs {
        internal ClientDisconnectedEventArgs(IClient client) { Client = client; }
        public IClient Client { get; }
    }

    public class MessageReceivedEventArgs : EventArgs {
        readonly Message message;
        internal MessageReceivedEventArgs(IClient client, Message message) {
            Client = client;
            this.message = message;
        }
        public IClient Client { get; }
        public ushort Tag => message.Tag;
        public Message GetMessage() => message;
    }

    public sealed class DarkRiftServer {
        readonly Socket listener;
        readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        readonly Manager manager;
        readonly object gate = new object();
        ushort nextId;
        volatile bool closed;

        internal readonly object owner;

        internal DarkRiftServer(object owner, IPAddress address, ushort port, IPVersion version) {
            this.owner = owner;
            if (version == IPVersion.IPv6 && address.Equals(IPAddress.Any)) address = IPAddress.IPv6Any;
            listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (address.AddressFamily == AddressFamily.InterNetworkV6) listener.DualMode = true;
            listener.Bind(new IPEndPoint(address, port));
            listener.Listen(64);
            Port = (ushort)((IPEndPoint)listener.LocalEndPoint).Port;
            manager = new Manager(this);
            Loaded = true;
            new Thread(Accept) { IsBackground = true, Name = "DarkRift accept" }.Start();
        }

        internal ushort Port { get; }
        public bool Loaded { get; set; }
        public IClientManager ClientManager => manager;

        void Accept() {
            while (true) {
                Socket s;
                try { s = listener.Accept(); } catch (Exception) {
                    if (closed) return;
                    Thread.Sleep(10);
                    continue;
                }
                ushort id;
                lock (gate) {
                    if (closed) { s.Close(); return; }
                    id = nextId++;
                }
                ThreadPool.QueueUserWorkItem(_ => Handshake(s, id));
            }
        }

        // The client is told its id and answers with it once its side is connected: as the library's, the server's
        // ClientConnected follows the client's connection (a local game is told apart by it).
        void Handshake(Socket s, ushort id) {
            try {
                Link.SendId(s, id);
                s.ReceiveTimeout = 10000;
                if (Link.ReceiveId(s) != id) throw new SocketException((int)SocketError.ProtocolNotSupported);
                s.ReceiveTimeout = 0;
                var c = new Client(this, id, new Link(s));
                events.Enqueue(() => manager.Add(c));
            } catch (Exception) {
                s.Close();
            }
        }

        internal void Enqueue(Action a) => events.Enqueue(a);

        internal void Dispatch() {
            // Only what is queued now: a flooding client cannot hold the frame.
            for (int n = events.Count; n > 0 && events.TryDequeue(out Action a); n--) {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Closes the listener and every client; their ClientDisconnected events are raised before this returns.
        internal void Close() {
            lock (gate) {
                if (closed) return;
                closed = true;
            }
            listener.Close();
            foreach (Client c in manager.All()) c.Disconnect();
            Dispatch();
        }

        sealed class Manager : IClientManager {
            readonly DarkRiftServer server;
            readonly Dictionary<ushort, Client> clients = new Dictionary<ushort, Client>();

            public Manager(DarkRiftServer server) { this.server = server; }

            public event EventHandler<ClientConnectedEventArgs> ClientConnected;
            public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
            public int Count => clients.Count;

            public IClient GetClient(ushort id) {
                if (clients.TryGetValue(id, out Client c)) return c;
                throw new KeyNotFoundException("No client with id " + id);
            }

            internal List<Client> All() => new List<Client>(clients.Values);

            internal void Add(Client c) {
                if (server.closed) { c.link.Close(true); return; }
                clients[c.ID] = c;
                c.Start();
                ClientConnected?.Invoke(server, new ClientConnectedEventArgs(c));
            }

            internal void Remove(Client c) {
                if (!clients.Remove(c.ID)) return;
                ClientDisconnected?.Invoke(server, new ClientDisconnectedEventArgs(c));
            }
        }

        sealed class Client : IClient {
            readonly DarkRiftServer server;
            internal readonly Link link;

            public Client(DarkRiftServer server, ushort id, Link link) {
                this.server = server;
                this.link = link;
                ID = id;
            }

            public ushort ID { get; }
            /// <summary>
            /// This holds only the TCP endpoint of the link, unlike a DarkRift client, which
            /// reports both a TCP and a UDP endpoint.
            /// </summary>
            public IEnumerable<IPEndPoint> RemoteEndPoints => new[] { link.Remote };
            public event EventHandler<MessageReceivedEventArgs> MessageReceived;

            internal void Start() {
                link.Start(
                    m => server.Enqueue(() => {
                        if (!link.LocalClosed) MessageReceived?.Invoke(server, new MessageReceivedEventArgs(this, m));
                    }),
                    (local, error, ex) => server.Enqueue(() => server.manager.Remove(this)));
            }

            /// <summary>
            /// The send mode is ignored here, so Unreliable messages are also sent in order over
            /// TCP, unlike DarkRift, which sends them over UDP.
            /// </summary>
            public bool SendMessage(Message message, SendMode sendMode) => link.Send(message);

            public bool Disconnect() => link.Close(true);
        }
    }
}

namespace DarkRift.Server.Unity {
    using DarkRift.Server;

    public class UnityServer : MonoBehaviour {
        public IPAddress Address = IPAddress.Any;
        public ushort Port = 4296;
        public IPVersion IPVersion = IPVersion.IPv4;

        DarkRiftServer server;

        // A clone's copied reference is not its own server.
        public DarkRiftServer Server => server != null && ReferenceEquals(server.owner, this) ? server : null;

        // Binds and starts listening; a Port of 0 becomes the port the system chose.
        public void Create() {
            if (Server != null) throw new InvalidOperationException("The server has already been created.");
            server = new DarkRiftServer(this, Address, Port, IPVersion);
            Port = server.Port;
        }

        // Raises ClientDisconnected for every client (Server is still set meanwhile), then drops the server.
        public void Close() {
            if (Server == null) return;
            server.Close();
            server = null;
        }

        void Update() => Server?.Dispatch();

        void OnDestroy() => Close();
    }
}
