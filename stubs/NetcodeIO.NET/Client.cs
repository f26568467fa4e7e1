// Working replacement for the NetcodeIO.NET library's Client. Connect() starts a background thread
// that runs the handshake over UDP with the token's (first) server address, then keeps the
// connection alive and times it out. Events are raised on that thread (and on the
// caller's thread for Connect() and Disconnect()).
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetcodeIO.NET
{
    public class Client
    {
        // One Connect() call: its thread, socket and server; a later Connect() gets a new one.
        private class Session
        {
            public volatile bool Running = true;
            public volatile Socket Socket;
            public volatile IPEndPoint Server;
        }

        public event Action<ClientState> OnStateChanged;
        public event Action<byte[], int> OnMessageReceived;

        private readonly object _lock = new object();
        private volatile ClientState _state = ClientState.Disconnected;
        private volatile Session _session;
        private long _lastSentTicks;

        public ClientState State => _state;

        public void Connect(byte[] connectToken)
        {
            Session session = null;
            ConnectToken token = connectToken == null ? null : ConnectToken.Read(connectToken, 0, connectToken.Length);
            lock (_lock)
            {
                if (_state > ClientState.Disconnected)
                {
                    throw new InvalidOperationException("Client is already connecting or connected");
                }
                if (token == null || connectToken.Length > Wire.MAX_PAYLOAD)
                {
                    _state = ClientState.InvalidConnectToken;
                }
                else
                {
                    session = new Session();
                    _session = session;
                    _state = ClientState.SendingConnectionRequest;
                }
            }
            OnStateChanged?.Invoke(_state);
            if (session != null)
            {
                new Thread(() => Run(session, token, connectToken)) { IsBackground = true, Name = "NetcodeIO.NET Client" }.Start();
            }
        }

        public void Send(byte[] payload, int payloadSize)
        {
            Session session = _session;
            Socket socket = session?.Socket;
            if (_state != ClientState.Connected || socket == null)
            {
                return; // dropped, like any datagram sent while not connected
            }
            // The payload goes out as plain bytes behind one type byte; netcode.io encrypts every
            // packet after the connection request with keys from the connect token, which this
            // stub does not do.
            if (Wire.Send(socket, session.Server, PacketType.Payload, payload, payloadSize))
            {
                Interlocked.Exchange(ref _lastSentTicks, DateTime.UtcNow.Ticks);
            }
        }

        // Does not wait for the thread (the caller may hold a lock our events need); it ends within ms.
        public void Disconnect()
        {
            lock (_lock)
            {
                Session session = _session;
                if (session == null || !session.Running)
                {
                    return;
                }
                Socket socket = session.Socket;
                if (_state == ClientState.Connected && socket != null)
                {
                    for (int i = 0; i < Wire.NUM_DISCONNECT_PACKETS; i++)
                    {
                        Wire.Send(socket, session.Server, PacketType.Disconnect, null, 0);
                    }
                }
                session.Running = false;
                _state = ClientState.Disconnected;
            }
            OnStateChanged?.Invoke(ClientState.Disconnected);
        }

        // From the session's thread: only while that session has not been stopped.
        private void SetState(Session session, ClientState state)
        {
            lock (_lock)
            {
                if (!session.Running || _state == state)
                {
                    return;
                }
                _state = state;
                if (state <= ClientState.Disconnected)
                {
                    session.Running = false;
                }
            }
            OnStateChanged?.Invoke(state);
        }

        private void Run(Session session, ConnectToken token, byte[] tokenBytes)
        {
            var buffer = new byte[Wire.MAX_DATAGRAM + 1];
            double timeout = token.TimeoutSeconds > 0 ? token.TimeoutSeconds : double.MaxValue;
            // Only the token's first address is tried; a netcode.io client moves on to the next
            // server in the token after a denial or timeout, while here either ends the attempt.
            IPEndPoint server = token.Addresses[0];
            session.Server = server;
            Socket socket = Wire.OpenSocket(new IPEndPoint(IPAddress.Any, 0));
            session.Socket = socket;
            ClientState end = RunWithServer(session, server, socket, token, tokenBytes, buffer, timeout);
            session.Socket = null;
            socket.Close();
            SetState(session, end);
        }

        // Returns the terminal state reached with this server.
        private ClientState RunWithServer(Session session, IPEndPoint server, Socket socket, ConnectToken token,
            byte[] tokenBytes, byte[] buffer, double timeout)
        {
            double phaseStart = Wire.Now;
            double lastReceived = Wire.Now;
            double lastHandshakeSend = double.MinValue;
            ulong challenge = 0;
            while (session.Running)
            {
                double now = Wire.Now;
                ClientState state = _state;
                if (state == ClientState.SendingConnectionRequest)
                {
                    if (token.IsExpired)
                    {
                        return ClientState.ConnectTokenExpired;
                    }
                    if (now - phaseStart > timeout)
                    {
                        return ClientState.ConnectionRequestTimedOut;
                    }
                    if (now - lastHandshakeSend >= Wire.HANDSHAKE_RESEND_SECONDS)
                    {
                        Wire.Send(socket, server, PacketType.ConnectionRequest, tokenBytes, tokenBytes.Length);
                        lastHandshakeSend = now;
                    }
                }
                else if (state == ClientState.SendingChallengeResponse)
                {
                    if (now - phaseStart > timeout)
                    {
                        return ClientState.ChallengeResponseTimedOut;
                    }
                    if (now - lastHandshakeSend >= Wire.HANDSHAKE_RESEND_SECONDS)
                    {
                        Wire.SendUlong(socket, server, PacketType.ChallengeResponse, challenge);
                        lastHandshakeSend = now;
                    }
                }
                else if (state == ClientState.Connected)
                {
                    if (now - lastReceived > timeout)
                    {
                        return ClientState.ConnectionTimedOut;
                    }
                    long due = DateTime.UtcNow.Ticks - TimeSpan.FromSeconds(Wire.KEEPALIVE_SECONDS).Ticks;
                    if (Interlocked.Read(ref _lastSentTicks) < due)
                    {
                        Wire.Send(socket, server, PacketType.KeepAlive, null, 0);
                        Interlocked.Exchange(ref _lastSentTicks, DateTime.UtcNow.Ticks);
                    }
                }

                int size = Wire.Receive(socket, buffer, 5, out IPEndPoint from);
                if (size < 0)
                {
                    return ClientState.Disconnected;
                }
                if (size == 0 || !from.Equals(server) || !session.Running)
                {
                    continue;
                }
                var type = (PacketType)buffer[0];
                state = _state;
                if (type == PacketType.ConnectionDenied && state != ClientState.Connected)
                {
                    return ClientState.ConnectionDenied;
                }
                if (type == PacketType.ConnectionChallenge && size == 9 && state == ClientState.SendingConnectionRequest)
                {
                    // The challenge is a bare ulong; in netcode.io the challenge packet carries an
                    // encrypted challenge token that the client echoes back unread.
                    challenge = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(1));
                    lastReceived = phaseStart = Wire.Now;
                    lastHandshakeSend = double.MinValue;
                    SetState(session, ClientState.SendingChallengeResponse);
                }
                else if (type == PacketType.KeepAlive && state == ClientState.SendingChallengeResponse)
                {
                    lastReceived = Wire.Now;
                    Interlocked.Exchange(ref _lastSentTicks, 0);
                    SetState(session, ClientState.Connected);
                }
                else if (state == ClientState.Connected)
                {
                    if (type == PacketType.Disconnect)
                    {
                        return ClientState.Disconnected;
                    }
                    if (type == PacketType.KeepAlive || type == PacketType.Payload)
                    {
                        lastReceived = Wire.Now;
                    }
                    if (type == PacketType.Payload)
                    {
                        byte[] payload = Utils.BufferPool.GetBuffer(size - 1);
                        Buffer.BlockCopy(buffer, 1, payload, 0, size - 1);
                        OnMessageReceived?.Invoke(payload, size - 1);
                        Utils.BufferPool.ReturnBuffer(payload);
                    }
                }
            }
            return ClientState.Disconnected;
        }
    }
}
