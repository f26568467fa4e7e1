// Working replacement for the NetcodeIO.NET library's Server and RemoteClient. One UDP socket, one
// background thread that receives, runs the handshake (request with token -> challenge -> response
// -> keep-alive = accepted), sends keep-alives and times clients out. Events are raised on that
// thread (or on the caller's for Stop/Disconnect).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace NetcodeIO.NET
{
    public class RemoteClient
    {
        public ulong ClientID;
        public uint ClientIndex;
        public byte[] UserData;

        internal IPEndPoint EndPoint;
        internal byte[] TokenMac;
        internal double TimeoutSeconds;
        internal double LastReceived;
        internal long LastSentTicks;
        internal volatile bool Connected;
        private readonly Server _server;

        internal RemoteClient(Server server)
        {
            _server = server;
        }

        public void SendPayload(byte[] payload, int payloadSize)
        {
            if (!Connected)
            {
                return; // dropped once the client is gone, like any datagram
            }
            _server.SendTo(this, PacketType.Payload, payload, payloadSize);
        }
    }

    public class Server
    {
        private class PendingClient
        {
            public ConnectToken Token;
            public ulong Challenge;
            public double LastReceived;
        }

        public NetcodeLogLevel LogLevel = NetcodeLogLevel.None;

        public event Action<RemoteClient> OnClientConnected;
        public event Action<RemoteClient> OnClientDisconnected;
        public event Action<RemoteClient, byte[], int> OnClientMessageReceived;

        private readonly int _maxSlots;
        private readonly IPEndPoint _endPoint;
        private readonly ulong _protocolID;
        private readonly byte[] _privateKey;
        private readonly object _lock = new object();
        private readonly RemoteClient[] _slots;
        private readonly Dictionary<IPEndPoint, RemoteClient> _byEndPoint = new Dictionary<IPEndPoint, RemoteClient>();
        private readonly Dictionary<IPEndPoint, PendingClient> _pending = new Dictionary<IPEndPoint, PendingClient>();
        private Socket _socket;
        private Thread _thread;
        private volatile bool _running;

        public Server(int maxSlots, string address, int port, ulong protocolID, byte[] privateKey)
        {
            if (maxSlots < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSlots));
            }
            if (privateKey == null || privateKey.Length != NetcodeConstants.PRIVATE_KEY_BYTES)
            {
                throw new ArgumentException("Private key must be " + NetcodeConstants.PRIVATE_KEY_BYTES + " bytes");
            }
            _maxSlots = maxSlots;
            _endPoint = new IPEndPoint(IPAddress.Parse(address), port);
            _protocolID = protocolID;
            _privateKey = (byte[])privateKey.Clone();
            _slots = new RemoteClient[maxSlots];
        }

        public void Start()
        {
            if (_running)
            {
                throw new InvalidOperationException("Server already started");
            }
            _socket = Wire.OpenSocket(_endPoint);
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "NetcodeIO.NET Server" };
            _thread.Start();
            Log(NetcodeLogLevel.Info, "listening on " + _socket.LocalEndPoint);
        }

        public void Stop()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            if (_thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
            var dropped = new List<RemoteClient>();
            lock (_lock)
            {
                foreach (var client in _slots)
                {
                    if (client != null)
                    {
                        dropped.Add(client);
                        DropLocked(client, true);
                    }
                }
                _pending.Clear();
            }
            _socket.Close();
            foreach (var client in dropped)
            {
                OnClientDisconnected?.Invoke(client);
            }
            Log(NetcodeLogLevel.Info, "stopped");
        }

        public void Disconnect(RemoteClient client)
        {
            bool dropped = false;
            lock (_lock)
            {
                if (client != null && client.Connected && _slots[client.ClientIndex] == client)
                {
                    DropLocked(client, true);
                    dropped = true;
                }
            }
            if (dropped)
            {
                Log(NetcodeLogLevel.Info, "disconnected client " + client.ClientID);
                OnClientDisconnected?.Invoke(client);
            }
        }

        internal void SendTo(RemoteClient client, PacketType type, byte[] body, int bodySize)
        {
            // Packets go out unencrypted after one type byte, whereas netcode.io encrypts each one
            // with the per-client keys from the connect token.
            if (Wire.Send(_socket, client.EndPoint, type, body, bodySize))
            {
                Interlocked.Exchange(ref client.LastSentTicks, DateTime.UtcNow.Ticks);
            }
        }

        private void DropLocked(RemoteClient client, bool sendDisconnects)
        {
            client.Connected = false;
            _slots[client.ClientIndex] = null;
            _byEndPoint.Remove(client.EndPoint);
            if (sendDisconnects)
            {
                for (int i = 0; i < Wire.NUM_DISCONNECT_PACKETS; i++)
                {
                    Wire.Send(_socket, client.EndPoint, PacketType.Disconnect, null, 0);
                }
            }
        }

        private void Run()
        {
            var buffer = new byte[Wire.MAX_DATAGRAM + 1];
            var events = new List<Action>();
            while (_running)
            {
                int size = Wire.Receive(_socket, buffer, 5, out IPEndPoint from);
                if (size < 0)
                {
                    break;
                }
                lock (_lock)
                {
                    if (size > 0)
                    {
                        HandlePacketLocked(buffer, size, from, events);
                    }
                    TickLocked(events);
                }
                // Raised outside the lock: handlers may send (SendPayload) or call Disconnect.
                foreach (var raise in events)
                {
                    raise();
                }
                events.Clear();
            }
        }

        private void HandlePacketLocked(byte[] packet, int size, IPEndPoint from, List<Action> events)
        {
            var type = (PacketType)packet[0];
            _byEndPoint.TryGetValue(from, out RemoteClient client);
            if (client != null)
            {
                client.LastReceived = Wire.Now;
                switch (type)
                {
                    case PacketType.Payload:
                        byte[] payload = Utils.BufferPool.GetBuffer(size - 1);
                        Buffer.BlockCopy(packet, 1, payload, 0, size - 1);
                        events.Add(() =>
                        {
                            if (client.Connected)
                            {
                                OnClientMessageReceived?.Invoke(client, payload, size - 1);
                            }
                            Utils.BufferPool.ReturnBuffer(payload);
                        });
                        break;
                    case PacketType.Disconnect:
                        Log(NetcodeLogLevel.Info, "client " + client.ClientID + " disconnected");
                        DropLocked(client, false);
                        events.Add(() => OnClientDisconnected?.Invoke(client));
                        break;
                    case PacketType.ConnectionRequest:
                    case PacketType.ChallengeResponse:
                        SendKeepAlive(client); // our accept was lost; say it again
                        break;
                }
                return;
            }

            if (type == PacketType.ConnectionRequest)
            {
                HandleRequestLocked(packet, size, from);
            }
            else if (type == PacketType.ChallengeResponse && size == 9)
            {
                HandleChallengeResponseLocked(BinaryPrimitives.ReadUInt64LittleEndian(packet.AsSpan(1)), from, events);
            }
        }

        private void HandleRequestLocked(byte[] packet, int size, IPEndPoint from)
        {
            ConnectToken token = ConnectToken.Read(packet, 1, size - 1);
            if (token == null)
            {
                Log(NetcodeLogLevel.Debug, "ignored malformed connection request from " + from);
                return;
            }
            string problem = token.Validate(_protocolID, _privateKey, _endPoint);
            if (problem != null)
            {
                // Unauthenticated requests get no answer; the client times out.
                Log(NetcodeLogLevel.Debug, "refused connect token from " + from + ": " + problem);
                return;
            }
            foreach (var other in _slots)
            {
                if (other != null && (other.ClientID == token.ClientID ||
                    CryptographicOperations.FixedTimeEquals(other.TokenMac, token.Mac)))
                {
                    Log(NetcodeLogLevel.Info, "refused request from " + from + ": client id or token already in use");
                    return;
                }
            }
            if (FreeSlot() < 0)
            {
                Log(NetcodeLogLevel.Info, "server full, denied " + from);
                Wire.Send(_socket, from, PacketType.ConnectionDenied, null, 0);
                return;
            }
            if (!_pending.TryGetValue(from, out PendingClient pending) ||
                !CryptographicOperations.FixedTimeEquals(pending.Token.Mac, token.Mac))
            {
                // The challenge is a random ulong kept on the server per address in _pending,
                // rather than an encrypted challenge token that the server decrypts from the
                // client's response as in netcode.io.
                pending = new PendingClient { Token = token };
                pending.Challenge = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
                _pending[from] = pending;
            }
            pending.LastReceived = Wire.Now;
            Wire.SendUlong(_socket, from, PacketType.ConnectionChallenge, pending.Challenge);
        }

        private void HandleChallengeResponseLocked(ulong challenge, IPEndPoint from, List<Action> events)
        {
            if (!_pending.TryGetValue(from, out PendingClient pending) || pending.Challenge != challenge)
            {
                return;
            }
            _pending.Remove(from);
            int index = FreeSlot();
            if (index < 0)
            {
                Wire.Send(_socket, from, PacketType.ConnectionDenied, null, 0);
                return;
            }
            var client = new RemoteClient(this)
            {
                ClientID = pending.Token.ClientID,
                ClientIndex = (uint)index,
                UserData = pending.Token.UserData,
                EndPoint = from,
                TokenMac = pending.Token.Mac,
                TimeoutSeconds = pending.Token.TimeoutSeconds,
                LastReceived = Wire.Now,
                Connected = true
            };
            _slots[index] = client;
            _byEndPoint[from] = client;
            SendKeepAlive(client);
            Log(NetcodeLogLevel.Info, "client " + client.ClientID + " connected from " + from + " in slot " + index);
            events.Add(() => OnClientConnected?.Invoke(client));
        }

        private void TickLocked(List<Action> events)
        {
            double now = Wire.Now;
            long keepAliveTicks = DateTime.UtcNow.Ticks - TimeSpan.FromSeconds(Wire.KEEPALIVE_SECONDS).Ticks;
            foreach (var client in _slots)
            {
                if (client == null)
                {
                    continue;
                }
                if (client.TimeoutSeconds > 0 && now - client.LastReceived > client.TimeoutSeconds)
                {
                    Log(NetcodeLogLevel.Info, "client " + client.ClientID + " timed out");
                    DropLocked(client, false);
                    events.Add(() => OnClientDisconnected?.Invoke(client));
                }
                else if (Interlocked.Read(ref client.LastSentTicks) < keepAliveTicks)
                {
                    SendKeepAlive(client);
                }
            }
            List<IPEndPoint> stale = null;
            foreach (var entry in _pending)
            {
                double limit = entry.Value.Token.TimeoutSeconds > 0 ? entry.Value.Token.TimeoutSeconds : 10;
                if (now - entry.Value.LastReceived > limit)
                {
                    (stale = stale ?? new List<IPEndPoint>()).Add(entry.Key);
                }
            }
            if (stale != null)
            {
                foreach (var key in stale)
                {
                    _pending.Remove(key);
                }
            }
        }

        private void SendKeepAlive(RemoteClient client)
        {
            var body = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(body, client.ClientIndex);
            BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), (uint)_maxSlots);
            SendTo(client, PacketType.KeepAlive, body, 8);
        }

        private int FreeSlot()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] == null)
                {
                    return i;
                }
            }
            return -1;
        }

        private void Log(NetcodeLogLevel level, string message)
        {
            if (level != NetcodeLogLevel.None && level <= LogLevel)
            {
                Console.WriteLine("[NetcodeIO.NET Server] " + message);
            }
        }
    }
}
