// Stand-in for DarkRift 2's messages (DarkRift.Message, DarkRiftWriter, DarkRiftReader) and its TCP link:
// replacement, length-framed tagged messages over one TCP connection (Reliable and Unreliable both on TCP).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DarkRift {
    public enum SendMode { Unreliable, Reliable }

    public enum IPVersion { IPv4, IPv6 }

    public enum ConnectionState { Disconnected, Connecting, Connected }

    public sealed class Message : IDisposable {
        internal readonly byte[] data;

        internal Message(ushort tag, byte[] data) {
            Tag = tag;
            this.data = data;
        }

        public ushort Tag { get; }
        public int DataLength => data.Length;

        public static Message Create(ushort tag, DarkRiftWriter writer) => new Message(tag, writer.ToArray());
        public static Message CreateEmpty(ushort tag) => new Message(tag, Array.Empty<byte>());

        public DarkRiftReader GetReader() => new DarkRiftReader(data);

        /// <summary>
        /// This does nothing here, so a message stays usable after disposal, unlike DarkRift, which
        /// returns a disposed message to its object pool for reuse.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DarkRiftWriter : IDisposable {
        readonly MemoryStream stream = new MemoryStream();

        DarkRiftWriter() { }

        public static DarkRiftWriter Create() => new DarkRiftWriter();

        // An array is written as its 4-byte length, then its bytes.
        public void Write(byte[] value) {
            Span<byte> len = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(len, value.Length);
            stream.Write(len);
            stream.Write(value, 0, value.Length);
        }

        internal byte[] ToArray() => stream.ToArray();

        /// <summary>
        /// This does nothing here, unlike DarkRift, which returns a disposed writer to its object
        /// pool.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DarkRiftReader : IDisposable {
        readonly byte[] data;
        int position;

        internal DarkRiftReader(byte[] data) { this.data = data; }

        public int Length => data.Length;

        public byte[] ReadBytes() {
            if (data.Length - position < 4) throw new EndOfStreamException("DarkRiftReader: no array length");
            int n = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position));
            if (n < 0 || n > data.Length - position - 4) throw new EndOfStreamException("DarkRiftReader: array past the end");
            byte[] result = data.AsSpan(position + 4, n).ToArray();
            position += 4 + n;
            return result;
        }

        /// <summary>
        /// This does nothing here, unlike DarkRift, which returns a disposed reader to its object
        /// pool.
        /// </summary>
        public void Dispose() { }
    }

    // One TCP connection. Frame: 4-byte length (tag + payload), 2-byte tag, payload (little-endian).
    // A background thread reads frames; Close runs once, whoever calls it first.
    internal sealed class Link {
        const int MaxFrame = 64 * 1024 * 1024;
        readonly Socket socket;
        readonly NetworkStream stream;
        readonly object sendLock = new object();
        int closed;
        Action<Message> onMessage;
        Action<bool, SocketError, Exception> onClosed;

        public Link(Socket socket) {
            this.socket = socket;
            socket.NoDelay = true;
            socket.SendTimeout = 10000;
            stream = new NetworkStream(socket, false);
            var ep = (IPEndPoint)socket.RemoteEndPoint;
            Remote = ep.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ep.Address.MapToIPv4(), ep.Port) : ep;
        }

        public IPEndPoint Remote { get; }
        public bool LocalClosed { get; private set; }

        public void Start(Action<Message> onMessage, Action<bool, SocketError, Exception> onClosed) {
            this.onMessage = onMessage;
            this.onClosed = onClosed;
            new Thread(Receive) { IsBackground = true, Name = "DarkRift receive " + Remote }.Start();
        }

        void Receive() {
            Exception error = null;
            try {
                byte[] head = new byte[4];
                while (ReadFull(head, 4, true)) {
                    int len = BinaryPrimitives.ReadInt32LittleEndian(head);
                    if (len < 2 || len > MaxFrame) throw new InvalidDataException("DarkRift: bad frame length " + len);
                    byte[] body = new byte[len];
                    ReadFull(body, len, false);
                    onMessage(new Message(BinaryPrimitives.ReadUInt16LittleEndian(body), body.AsSpan(2).ToArray()));
                }
            } catch (Exception e) {
                error = e;
            }
            Close(false, error);
        }

        // Reads exactly n bytes; false on a clean end of stream before the first byte when allowed.
        bool ReadFull(byte[] buf, int n, bool endAllowed) {
            for (int got = 0; got < n; ) {
                int r = stream.Read(buf, got, n - got);
                if (r == 0) {
                    if (got == 0 && endAllowed) return false;
                    throw new EndOfStreamException("DarkRift: connection closed inside a frame");
                }
                got += r;
            }
            return true;
        }

        public bool Send(Message m) {
            if (closed != 0) return false;
            byte[] frame = new byte[6 + m.data.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 2 + m.data.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), m.Tag);
            m.data.CopyTo(frame, 6);
            try {
                lock (sendLock) stream.Write(frame, 0, frame.Length);
                return true;
            } catch (Exception e) {
                Close(false, e);
                return false;
            }
        }

        public bool Close(bool local, Exception error = null) {
            if (Interlocked.Exchange(ref closed, 1) != 0) return false;
            LocalClosed = local;
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            socket.Close();
            onClosed?.Invoke(local, ErrorOf(error), local ? null : error);
            return true;
        }

        static SocketError ErrorOf(Exception e) {
            if (e == null) return SocketError.Success;
            var se = e as SocketException ?? e.InnerException as SocketException;
            return se != null ? se.SocketErrorCode : SocketError.SocketError;
        }

        // The server's first bytes on a new connection: the client's 2-byte id.
        public static void SendId(Socket s, ushort id) {
            byte[] b = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(b, id);
            s.Send(b);
        }

        public static ushort ReceiveId(Socket s) {
            byte[] b = new byte[2];
            for (int got = 0; got < 2; ) {
                int r = s.Receive(b, got, 2 - got, SocketFlags.None);
                if (r == 0) throw new SocketException((int)SocketError.ConnectionReset);
                got += r;
            }
            return BinaryPrimitives.ReadUInt16LittleEndian(b);
        }
    }
}
