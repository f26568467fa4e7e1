// Stand-in for Steam and its Steamworks binding: each process is one Steam user, reachable through
// a UDP socket on 127.0.0.1, and its SteamId is derived from that socket's port.

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    public static class SteamClient
    {
        // SteamId = UserIdBase + port, so another process can find the user from the id alone.
        internal const ulong UserIdBase = 0x0110000000000000UL;

        // First byte of every datagram; P2P packets and lobby control share the one socket.
        internal const byte KindP2P = 1;
        internal const byte KindLobby = 2;

        // Kind byte + sender id.
        internal const int HeaderSize = 9;

        private static readonly object _sync = new object();
        private static Socket _socket;
        private static volatile bool _running;

        public static SteamId SteamId { get; private set; }

        /// <summary>
        /// Opens this user's socket on any free port of 127.0.0.1. Throws if the socket cannot be
        /// opened. A second call does nothing.
        /// </summary>
        public static void Init(uint appId)
        {
            lock (_sync)
            {
                if (_running)
                {
                    return;
                }

                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));

                _socket = socket;
                SteamId = UserIdBase + (ulong)((IPEndPoint)socket.LocalEndPoint).Port;
                _running = true;
                new Thread(ReceiveLoop) { IsBackground = true, Name = "Steam stand-in receive" }.Start();
            }
        }

        internal static bool IsRunning => _running;

        /// <summary>The port a stand-in user id names, or 0 when it names none.</summary>
        internal static int PortOf(ulong userId)
        {
            if (userId <= UserIdBase || userId > UserIdBase + 65535)
            {
                return 0;
            }

            return (int)(userId - UserIdBase);
        }

        /// <summary>
        /// A buffer of HeaderSize + bodySize bytes with the kind and this user's id written in.
        /// </summary>
        internal static byte[] NewDatagram(byte kind, int bodySize)
        {
            byte[] datagram = new byte[HeaderSize + bodySize];
            datagram[0] = kind;
            BitConverter.GetBytes(SteamId.Value).CopyTo(datagram, 1);
            return datagram;
        }

        internal static bool Send(int port, byte[] datagram, int length)
        {
            if (!_running || port <= 0)
            {
                return false;
            }

            try
            {
                return _socket.SendTo(datagram, 0, length, SocketFlags.None, new IPEndPoint(IPAddress.Loopback, port)) == length;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void ReceiveLoop()
        {
            byte[] buffer = new byte[65536];

            while (true)
            {
                int size;
                try
                {
                    size = _socket.Receive(buffer);
                }
                catch (SocketException)
                {
                    // On some systems "port unreachable" left by an earlier send.
                    continue;
                }

                if (size < HeaderSize)
                {
                    continue;
                }

                SteamId sender = BitConverter.ToUInt64(buffer, 1);
                byte[] body = new byte[size - HeaderSize];
                Buffer.BlockCopy(buffer, HeaderSize, body, 0, body.Length);

                if (buffer[0] == KindP2P)
                {
                    SteamNetworking.OnDatagram(sender, body);
                }
                else if (buffer[0] == KindLobby)
                {
                    SteamMatchmaking.OnControl(sender, body);
                }
            }
        }
    }
}
