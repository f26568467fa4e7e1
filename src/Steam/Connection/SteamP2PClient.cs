/*
 * Client side of a peer-to-peer link to a lobby host. Connect joins the lobby and sends a
 * connection request, and the state moves from Connecting to Connected when the host's response
 * arrives. The caller must call Update every frame: it drains incoming packets, sends a keep-alive
 * each second and disconnects when the handshake or connection timeout runs out. Each packet is
 * framed as a payload-type byte, then a qos int, then the body, and packets from anyone but Host
 * are dropped. Disconnect notifies the host, closes the session, raises OnDisconnected or
 * OnConnectionFailed, leaves the lobby and resets the state.
 */
using Steamworks;
using Steamworks.Data;
using System.Threading.Tasks;
using UnityEngine;

namespace BelviFen.Steam.Connection
{
    public class SteamP2PClient
    {
        public SteamId Host { get; private set; }

        public Lobby Lobby { get; private set; }

        public SteamConnectionState State { get; private set; } = SteamConnectionState.Disconnected;

        public event SteamClientConnectedHandler OnConnected;
        public event SteamClientDisconnectedHandler OnDisconnected;
        public event SteamClientConnectionFailedHandler OnConnectionFailed;
        public event SteamClientPayloadHandler OnPayloadReceived;

        /// <summary>
        /// Seconds since the last keep-alive was sent. It is reset to 0 when it reaches 1.
        /// </summary>
        private float _heartbeatTimer;
        /// <summary>
        /// Seconds without a sign of life from the host. It counts toward HANDSHAKE_TIMEOUT while
        /// Connecting and toward CONNECTION_TIMEOUT while Connected, and is reset by a keep-alive,
        /// a datagram or the connection response.
        /// </summary>
        private float _hostResponseTime;

        /// <summary>
        /// Session-request and member-leave handlers are subscribed only after the lobby join
        /// succeeds with no Disconnect meanwhile. A failed join goes through Disconnect, which
        /// unsubscribes them, so the two stay balanced.
        /// </summary>
        public async Task Connect(Lobby lobby, SteamId host)
        {
            // State is set before the await, so Update counts the time spent joining the lobby
            // toward the handshake timeout.
            State = SteamConnectionState.Connecting;
            Host = host;
            _heartbeatTimer = 0;
            _hostResponseTime = 0;
            // Lobby and Host are set before the await, so a Disconnect that runs during the join
            // can leave this lobby and notify this host.
            Lobby = lobby;

            Debug.Log(string.Format("Attempting to join Steam lobby {0}", lobby.Id));
            RoomEnter result = await Lobby.Join();

            if (result != RoomEnter.Success)
            {
                Debug.LogError(string.Format("Failed to join lobby, result: {0}", result));
                // State is still Connecting here, so this raises OnConnectionFailed and sends
                // disconnect notices to the host.
                Disconnect(DisconnectReason.CouldntConnect);
                return;
            }

            // Disconnect was called while the join was pending, so the lobby just joined is left.
            if (State != SteamConnectionState.Connecting)
            {
                Lobby.Leave();
                return;
            }

            // Sent with the default Reliable qos. The host's reply is handled later by Update
            // through HandleConnectionResponse.
            SendMessage(SteamConnectionPayloadType.ConnectionRequest, new SteamConnectionRequestPayload());

            SteamEventDispatchUtil.OnP2PSessionRequest += SteamEventDispatchUtil_OnP2PSessionRequest;
            SteamMatchmaking.OnLobbyMemberLeave += OnSteamLobbyMemberLeft;
        }

        public void Disconnect()
        {
            Disconnect(DisconnectReason.GameInitiated);
        }

        /// <summary>
        /// Wraps the caller's bytes as a Datagram. The method does not check State before sending.
        /// </summary>
        public void SendPayload(byte[] payload, int payloadLength, P2PSend qos = P2PSend.Reliable)
        {
            SendMessage(SteamConnectionPayloadType.Datagram, payload, payloadLength, qos);
        }

        public void Update(float dt)
        {
            if (State == SteamConnectionState.Disconnected)
            {
                return;
            }

            // Read any pending packets
            while (SteamNetworking.IsP2PPacketAvailable())
            {
                var packet = SteamNetworking.ReadP2PPacket();

                if (packet != null)
                {
                    HandlePacket(packet.Value);
                }
            };

            // Update keep alive
            if (State == SteamConnectionState.Connected)
            {
                _heartbeatTimer += dt;

                // The overshoot is discarded, not carried over. With dt 0.3 the timer goes 0.3,
                // 0.6, 0.9, 1.2, then a keep-alive is sent and the timer restarts at 0.
                if (_heartbeatTimer >= 1f)
                {
                    _heartbeatTimer = 0;
                    SendMessage(SteamConnectionPayloadType.KeepAlive, new SteamConnectionKeepAlivePayload(), P2PSend.Unreliable);
                }
            }

            // Handle timeouts
            if(State == SteamConnectionState.Connecting)
            {
                _hostResponseTime += dt;

                if(_hostResponseTime >= SteamDefines.HANDSHAKE_TIMEOUT)
                {
                    _hostResponseTime = 0;
                    Disconnect(DisconnectReason.Timeout);
                }
            }

            if (State == SteamConnectionState.Connected)
            {
                _hostResponseTime += dt;

                if (_hostResponseTime >= SteamDefines.CONNECTION_TIMEOUT)
                {
                    _hostResponseTime = 0;
                    Disconnect(DisconnectReason.Timeout);
                }
            }
        }

        private void Disconnect(DisconnectReason dcReason)
        {
            // If the client is already Disconnected, no notices are sent and no events are raised.
            // The lobby leave, the reset and the handler removal below still run.
            if(State != SteamConnectionState.Disconnected)
            {
                // Do not notify the sending of disconnect notification if disconnect is from host, because host already knows we disconnected
                if(dcReason != DisconnectReason.HostDisconnected && dcReason!= DisconnectReason.KickedByHost)
                {
                    SteamConnectionDisconnectPayload payload = new SteamConnectionDisconnectPayload { reason = dcReason };

                    // Notify host about our disconnect
                    for (int i = 0; i < SteamDefines.NUM_DISCONNECT_PACKETS; i++) // try to send disconnect reliably by redundancy
                    {
                        SendMessage(SteamConnectionPayloadType.Disconnect, payload, P2PSend.UnreliableNoDelay);
                    }
                }

                SteamNetworking.CloseP2PSessionWithUser(Host);
            }

            // Events are raised while State and Host still hold their old values, so handlers can
            // still read them.
            if (State == SteamConnectionState.Connected)
            {
                OnDisconnected?.Invoke(dcReason);
            }
            else if (State == SteamConnectionState.Connecting)
            {
                OnConnectionFailed?.Invoke(dcReason);
            }

            Lobby.Leave();
            State = SteamConnectionState.Disconnected;
            Host = default;
            _heartbeatTimer = 0;
            _hostResponseTime = 0;

            // Removing a handler that was never added does nothing, so this is harmless after a
            // failed join.
            SteamEventDispatchUtil.OnP2PSessionRequest -= SteamEventDispatchUtil_OnP2PSessionRequest;
            SteamMatchmaking.OnLobbyMemberLeave -= OnSteamLobbyMemberLeft;
        }

        private void HandlePacket(Steamworks.Data.P2Packet packet)
        {
            // After a disconnect Host is default, so no sender matches until Connect sets Host
            // again.
            if (packet.SteamId != Host)
            {
                Debug.LogWarning("Received a packet from Steam but was not from the host we're connected to. Possibly malicious packet received? Packet will be ignored.");
                return;
            }

            // The packet is read back in the order SendMessage writes it: one type byte, then the
            // qos as Int32. Payload types without a case below, such as ConnectionRequest, are
            // ignored.
            using (SteamMessageBuffer buffer = NetObjectPool<SteamMessageBuffer>.Get())
            {
                buffer.WriteBytes(packet.Data, packet.Data.Length);

                SteamConnectionPayloadType payloadType = (SteamConnectionPayloadType)buffer.ReadByte();
                P2PSend qos = (P2PSend)buffer.ReadInt32();

                switch (payloadType)
                {
                    case SteamConnectionPayloadType.ConnectionResponse:
                        HandleConnectionResponse(buffer);
                        break;

                    case SteamConnectionPayloadType.KeepAlive:
                        HandleKeepAlive(buffer);
                        break;

                    case SteamConnectionPayloadType.Disconnect:
                        HandleDisconnect(buffer);
                        break;

                    case SteamConnectionPayloadType.Datagram:
                        HandleDatagram(qos, buffer);
                        break;
                }
            }
        }

        private void HandleConnectionResponse(SteamMessageBuffer msg)
        {
            SteamConnectionResponsePayload connResponse = new SteamConnectionResponsePayload();
            connResponse.Deserialize(msg);

            // Acts only while Connecting, so a duplicate response does not raise OnConnected
            // again.
            if (State == SteamConnectionState.Connecting)
            {
                State = SteamConnectionState.Connected;
                _heartbeatTimer = 0;
                _hostResponseTime = 0;
                OnConnected?.Invoke();
            }
        }

        private void HandleKeepAlive(SteamMessageBuffer msg)
        {
            SteamConnectionKeepAlivePayload keepAlive = new SteamConnectionKeepAlivePayload();
            keepAlive.Deserialize(msg);

            // Keep-alives that arrive during the handshake are ignored, so they do not extend the
            // handshake timeout.
            if (State == SteamConnectionState.Connected)
            {
                _hostResponseTime = 0;
            }
        }

        private void HandleDisconnect(SteamMessageBuffer msg)
        {
            SteamConnectionDisconnectPayload disconnect = new SteamConnectionDisconnectPayload();
            disconnect.Deserialize(msg);

            // HostDisconnected and KickedByHost suppress the reply notices. Any other reason from
            // the host, such as Timeout, is echoed back to the host NUM_DISCONNECT_PACKETS times.
            Disconnect(disconnect.reason);
        }

        private void HandleDatagram(P2PSend qos, SteamMessageBuffer msg)
        {
            if (State == SteamConnectionState.Connected)
            {
                _hostResponseTime = 0; // receiving real datagram should also refresh timeout so we do not rely 100% on keep alive

                using (SteamMessageBuffer dgram = NetObjectPool<SteamMessageBuffer>.Get())
                {
                    // The rest of the message is copied into a separate buffer that is disposed as
                    // soon as the handlers return. Handlers should copy out any bytes they want to
                    // keep.
                    msg.ReadBufferInto(dgram);

                    OnPayloadReceived?.Invoke(qos, dgram.Buffer, dgram.BufferSize);
                }
            }
        }

        private void SendMessage<T>(SteamConnectionPayloadType payloadType, T payload, P2PSend qos = P2PSend.Reliable) where T : ISteamConnectionPayload
        {
            using (SteamMessageBuffer msg = NetObjectPool<SteamMessageBuffer>.Get())
            {
                msg.Write((byte)payloadType);
                // The sender's qos is written into the packet, so the receiver knows how it was
                // sent.
                msg.Write((int)qos);
                payload.Serialize(msg);

                SteamNetworking.SendP2PPacket(Host, msg.Buffer, msg.BufferSize, 0, qos);
            }
        }

        private void SendMessage(SteamConnectionPayloadType payloadType, byte[] payload, int payloadSize, P2PSend qos = P2PSend.Reliable)
        {
            using (SteamMessageBuffer msg = NetObjectPool<SteamMessageBuffer>.Get())
            {
                msg.Write((byte)payloadType);
                msg.Write((int)qos);
                // Only the first payloadSize bytes of payload are written.
                msg.Write(payload, payloadSize);
                SteamNetworking.SendP2PPacket(Host, msg.Buffer, msg.BufferSize, 0, qos);
            }
        }

        private void OnSteamLobbyMemberLeft(Lobby lobby, Friend member)
        {
            // The lobby argument is not checked, so a departure of the host from any lobby that
            // raises this event counts. The HostDisconnected reason means no notices are sent.
            if (member.Id == Host)
            {
                Debug.LogWarning("Detected host left lobby. Host most likely left game or shut down, disconnecting from host...");
                Disconnect(DisconnectReason.HostDisconnected);
            }
        }

        private void SteamEventDispatchUtil_OnP2PSessionRequest(SteamId src)
        {
            if (src != Host)
            {
                Debug.LogError("Got session request from a Steam client, but is not the host we were trying to connect to. Ignoring possibly malicious connection request?");
                return;
            }

            SteamNetworking.AcceptP2PSessionWithUser(src);
        }
    }
}
