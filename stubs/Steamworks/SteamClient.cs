// Stand-in for Steam / the Steamworks library, written for this project's callers (src/Steam/**).
// It is not the real thing: each process is one "Steam user", reachable through a UDP socket on
// 127.0.0.1, and its SteamId is derived from that socket's port.

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>Stand-in only: the port to bind; any free port when unset.</summary>
        public const string PortEnvironmentVariable = "STEAM_STANDIN_PORT";

        // SteamId = UserIdBase + port, so another process can find the user from the id alone.
        internal const ulong UserIdBase = 0x0110000000000000UL;

        // First byte of every datagram; P2P packets and lobby control share the one socket.
        internal const byte KindP2P = 1;
        internal const byte KindLobby = 2;

        // Kind byte + sender id.
        internal const int HeaderSize = 9;

        private static readonly object _sync = new object();
        private static Socket _socket;
        private static Thread _receiveThread;
        private static volatile bool _running;

        public static SteamId SteamId { get; private set; }

        /// <summary>
        /// Opens this user's socket on 127.0.0.1 (port from STEAM_STANDIN_PORT, or any free one).
        /// Throws if the socket cannot be opened. A second call does nothing.
        /// </summary>
        public static void Init(uint appId)
        {
            lock (_sync)
            {
                if (_running)
                {
                    return;
                }

                int port = 0;
                string portText = Environment.GetEnvironmentVariable(PortEnvironmentVariable);
                if (!string.IsNullOrEmpty(portText) && (!int.TryParse(portText, out port) || port <= 0 || port > 65535))
                {
                    throw new Exception(PortEnvironmentVariable + " is not a port number: " + portText);
                }

                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                }
                catch (SocketException e)
                {
                    socket.Dispose();
                    throw new Exception("Steam stand-in could not open 127.0.0.1:" + port + ": " + e.Message, e);
                }

                // Lets the receive thread notice Shutdown.
                socket.ReceiveTimeout = 200;

                _socket = socket;
                SteamId = UserIdBase + (ulong)((IPEndPoint)socket.LocalEndPoint).Port;
                _running = true;
                _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "Steam stand-in receive" };
                _receiveThread.Start();
            }
        }

        /// <summary>
        /// Stand-in only: leaves every lobby (telling the others), closes the socket and forgets
        /// sessions and queued packets. Event handlers stay assigned.
        /// </summary>
        public static void Shutdown()
        {
            if (!_running)
            {
                return;
            }

            SteamMatchmaking.LeaveAll();

            lock (_sync)
            {
                _running = false;
            }

            _receiveThread.Join();
            _socket.Dispose();
            _socket = null;
            _receiveThread = null;
            SteamId = default;
            SteamNetworking.Reset();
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
            Socket socket = _socket;
            if (!_running || socket == null || port <= 0)
            {
                return false;
            }

            try
            {
                return socket.SendTo(datagram, 0, length, SocketFlags.None, new IPEndPoint(IPAddress.Loopback, port)) == length;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        private static void ReceiveLoop()
        {
            byte[] buffer = new byte[65536];

            while (_running)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int size;
                try
                {
                    size = _socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    // Timeouts, and on some systems "port unreachable" left by an earlier send.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                if (size < HeaderSize)
                {
                    continue;
                }

                // The sender id must match the port the datagram came from.
                SteamId sender = BitConverter.ToUInt64(buffer, 1);
                if (PortOf(sender) != ((IPEndPoint)from).Port)
                {
                    continue;
                }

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
