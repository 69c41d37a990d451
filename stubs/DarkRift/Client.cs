// Stand-in for the DarkRift 2 client (DarkRift.Client, DarkRift.Client.Unity.UnityClient): replacement, a real
// TCP connection; connecting runs on a worker thread, and every callback and event is raised from Update.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace DarkRift.Client {
    public sealed class DarkRiftClient {
        public ushort ID { get; internal set; }
    }

    public class MessageReceivedEventArgs : EventArgs {
        readonly Message message;
        internal MessageReceivedEventArgs(Message message) { this.message = message; }
        public ushort Tag => message.Tag;
        public Message GetMessage() => message;
    }

    public class DisconnectedEventArgs : EventArgs {
        internal DisconnectedEventArgs(bool localDisconnect, SocketError error, Exception exception) {
            LocalDisconnect = localDisconnect;
            Error = error;
            Exception = exception;
        }
        public bool LocalDisconnect { get; }
        public SocketError Error { get; }
        public Exception Exception { get; }
    }
}

namespace DarkRift.Client.Unity {
    using DarkRift.Client;

    public class UnityClient : MonoBehaviour {
        public IPVersion IPVersion = IPVersion.IPv4;

        // Everything per connection, owned by this component (a clone's copied reference is replaced).
        sealed class State {
            public readonly UnityClient owner;
            public readonly DarkRiftClient client = new DarkRiftClient();
            public readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
            public ConnectionState connectionState;
            public Link link;
            public int attempt;
            public State(UnityClient owner) { this.owner = owner; }
        }
        State state;
        State S => state != null && ReferenceEquals(state.owner, this) ? state : (state = new State(this));

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public DarkRiftClient Client => S.client;
        public ushort ID => S.client.ID;
        public ConnectionState ConnectionState => S.connectionState;

        // Connects in the background; callback gets null on success or the exception, from Update.
        public void Connect(IPAddress ip, int port, IPVersion ipVersion, Action<Exception> callback) {
            Disconnect();
            State st = S;
            int mine = ++st.attempt;
            st.connectionState = ConnectionState.Connecting;
            new Thread(() => {
                Socket s = null;
                try {
                    IPAddress addr = ipVersion == IPVersion.IPv6 && ip.AddressFamily == AddressFamily.InterNetwork ? ip.MapToIPv6() : ip;
                    s = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    if (addr.AddressFamily == AddressFamily.InterNetworkV6) s.DualMode = true;
                    s.Connect(new IPEndPoint(addr, port));
                    s.ReceiveTimeout = 10000;
                    ushort id = Link.ReceiveId(s);
                    s.ReceiveTimeout = 0;
                    // As the library's, the state follows the connection at once, before the server's
                    // ClientConnected, which waits for the id sent back (a local game is told apart by it).
                    if (mine == st.attempt) { st.client.ID = id; st.connectionState = ConnectionState.Connected; }
                    Link.SendId(s, id);
                    Socket ok = s;
                    st.events.Enqueue(() => Connected(st, mine, ok, id, callback));
                } catch (Exception e) {
                    s?.Close();
                    st.events.Enqueue(() => {
                        if (mine != st.attempt) return;
                        st.connectionState = ConnectionState.Disconnected;
                        callback?.Invoke(e);
                    });
                }
            }) { IsBackground = true, Name = "DarkRift connect" }.Start();
        }

        void Connected(State st, int mine, Socket s, ushort id, Action<Exception> callback) {
            if (mine != st.attempt) { s.Close(); return; }
            Link l = new Link(s);
            st.link = l;
            st.client.ID = id;
            st.connectionState = ConnectionState.Connected;
            l.Start(
                m => st.events.Enqueue(() => {
                    if (!l.LocalClosed) MessageReceived?.Invoke(this, new MessageReceivedEventArgs(m));
                }),
                (local, error, ex) => st.events.Enqueue(() => {
                    if (st.link == l) {
                        st.link = null;
                        st.connectionState = ConnectionState.Disconnected;
                    }
                    Disconnected?.Invoke(this, new DisconnectedEventArgs(local, error, ex));
                }));
            callback?.Invoke(null);
        }

        /// <summary>
        /// The send mode is ignored here, and every message goes over the one TCP link, unlike
        /// DarkRift, which sends Unreliable messages over UDP. The result is false while there is
        /// no link or once the link has closed.
        /// </summary>
        public bool SendMessage(Message message, SendMode sendMode) => S.link != null && S.link.Send(message);

        // Disconnected (LocalDisconnect true) follows in the next Update.
        public bool Disconnect() {
            State st = S;
            bool was = st.connectionState != ConnectionState.Disconnected;
            st.attempt++;
            st.connectionState = ConnectionState.Disconnected;
            Link l = st.link;
            st.link = null;
            l?.Close(true);
            return was;
        }

        void Update() {
            ConcurrentQueue<Action> events = S.events;
            for (int n = events.Count; n > 0 && events.TryDequeue(out Action a); n--) {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        void OnDestroy() {
            if (state == null || !ReferenceEquals(state.owner, this)) return;
            state.attempt++;
            state.link?.Close(true);
            state.link = null;
        }
    }
}
