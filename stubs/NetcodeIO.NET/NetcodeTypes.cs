// Working replacement for the NetcodeIO.NET library's shared types (NetcodeConstants, ClientState,
// NetcodeLogLevel, Utils.BufferPool) plus the internal wire helpers (IPv4 UDP) used by Client and Server.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace NetcodeIO.NET
{
    public static class NetcodeConstants
    {
        public const int PRIVATE_KEY_BYTES = 32;
    }

    // Values equal BelviFen.NetClientState (the client connector casts between the two).
    public enum ClientState
    {
        ConnectTokenExpired = -6,
        InvalidConnectToken = -5,
        ConnectionTimedOut = -4,
        ChallengeResponseTimedOut = -3,
        ConnectionRequestTimedOut = -2,
        ConnectionDenied = -1,
        Disconnected = 0,
        SendingConnectionRequest = 1,
        SendingChallengeResponse = 2,
        Connected = 3
    }

    // Same members as BelviFen.ConnectionLogLevel (the host connector casts between the two).
    public enum NetcodeLogLevel
    {
        None,
        Error,
        Info,
        Debug
    }

    // First byte of every datagram.
    internal enum PacketType : byte
    {
        ConnectionRequest = 1,   // + connect token
        ConnectionChallenge = 2, // + ulong challenge
        ChallengeResponse = 3,   // + ulong challenge
        KeepAlive = 4,           // + uint clientIndex + uint maxSlots (also the "accepted" answer)
        Payload = 5,             // + payload bytes
        Disconnect = 6,
        ConnectionDenied = 7
    }

    internal static class Wire
    {
        public const int MAX_DATAGRAM = 65507;
        public const int MAX_PAYLOAD = MAX_DATAGRAM - 1;
        public const int NUM_DISCONNECT_PACKETS = 10;
        public const double KEEPALIVE_SECONDS = 0.1;
        public const double HANDSHAKE_RESEND_SECONDS = 0.1;

        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static double Now => Clock.Elapsed.TotalSeconds;

        public static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static Socket OpenSocket(IPEndPoint bindTo)
        {
            var socket = new Socket(bindTo.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.ReceiveBufferSize = 4 * 1024 * 1024;
                socket.SendBufferSize = 4 * 1024 * 1024;
            }
            catch (SocketException)
            {
            }
            socket.Bind(bindTo);
            return socket;
        }

        // Sends type + body[0..bodySize) + extra[0..extraSize) as one datagram; false if the socket is gone.
        public static bool Send(Socket socket, EndPoint to, PacketType type, byte[] extra, int extraSize)
        {
            if (extraSize < 0 || extraSize > MAX_PAYLOAD || (extraSize > 0 && (extra == null || extra.Length < extraSize)))
            {
                throw new ArgumentException("Payload size must be 0.." + MAX_PAYLOAD + " and fit the buffer, got " + extraSize);
            }
            byte[] packet = Utils.BufferPool.GetBuffer(extraSize + 1);
            try
            {
                packet[0] = (byte)type;
                if (extraSize > 0)
                {
                    Buffer.BlockCopy(extra, 0, packet, 1, extraSize);
                }
                socket.SendTo(packet, 0, extraSize + 1, SocketFlags.None, to);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            finally
            {
                Utils.BufferPool.ReturnBuffer(packet);
            }
        }

        public static void SendUlong(Socket socket, EndPoint to, PacketType type, ulong value)
        {
            var body = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(body, value);
            Send(socket, to, type, body, 8);
        }

        // Waits up to timeoutMs for one datagram; returns its size, 0 on none, -1 once the socket is closed.
        public static int Receive(Socket socket, byte[] buffer, int timeoutMs, out IPEndPoint from)
        {
            from = null;
            try
            {
                if (!socket.Poll(timeoutMs * 1000, SelectMode.SelectRead))
                {
                    return 0;
                }
                EndPoint any = new IPEndPoint(IPAddress.Any, 0);
                int size = socket.ReceiveFrom(buffer, ref any);
                from = (IPEndPoint)any;
                return size;
            }
            catch (SocketException)
            {
                return 0; // e.g. a port-unreachable report for an earlier send
            }
            catch (ObjectDisposedException)
            {
                return -1;
            }
        }
    }
}

namespace NetcodeIO.NET.Utils
{
    // Thread-safe pool of byte arrays in power-of-two sizes; GetBuffer may return a longer array.
    public static class BufferPool
    {
        const int MAX_PER_BUCKET = 64;
        static readonly ConcurrentBag<byte[]>[] Buckets = CreateBuckets();

        static ConcurrentBag<byte[]>[] CreateBuckets()
        {
            var buckets = new ConcurrentBag<byte[]>[31];
            for (int i = 0; i < buckets.Length; i++)
            {
                buckets[i] = new ConcurrentBag<byte[]>();
            }
            return buckets;
        }

        static int BucketOf(int size)
        {
            int bucket = 0;
            while ((1 << bucket) < size)
            {
                bucket++;
            }
            return bucket;
        }

        public static byte[] GetBuffer(int size)
        {
            if (size < 0 || size > (1 << 30))
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            int bucket = BucketOf(size);
            if (Buckets[bucket].TryTake(out byte[] buffer))
            {
                return buffer;
            }
            return new byte[1 << bucket];
        }

        public static void ReturnBuffer(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0 || (buffer.Length & (buffer.Length - 1)) != 0)
            {
                return; // not one of ours
            }
            var bag = Buckets[BucketOf(buffer.Length)];
            if (bag.Count < MAX_PER_BUCKET)
            {
                bag.Add(buffer);
            }
        }
    }
}
