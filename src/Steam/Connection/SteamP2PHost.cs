/*
 * Runs the host side of a Steam P2P connection layer: it accepts P2P sessions, admits lobby
 * members through a handshake, keeps per-client timeouts and heartbeats, and forwards game
 * datagrams to listeners. A client is tracked as pending once its session request is accepted and
 * becomes connected when a ConnectionRequest arrives from a lobby member. It is removed on
 * timeout, disconnect message, lobby leave or Stop. Every message starts with a payload-type byte
 * and an int32 send type, followed by the payload. Start subscribes to Steam events and must come
 * before Update, which polls packets, advances timers, sends keep-alives and closes the sessions
 * of removed clients.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace BelviFen.Steam.Connection
{
    public class SteamP2PHost
    {
        public bool IsRunning => _isRunning;
        /// <summary>
        /// Counts pending clients as well as connected ones.
        /// </summary>
        public bool hasRemoteClients => _remoteClients.Count > 0;

        public event SteamHostClientConnectedHandler OnClientConnected;
        public event SteamHostClientDisconnectedHandler OnClientDisconnected;
        public event SteamHostClientPayloadHandler OnClientPayloadReceived;

        /// <summary>
        /// A value type: any code that changes a copy must store it back into _remoteClients at the
        /// same index.
        /// </summary>
        private struct RemoteClient
        {
            public Steamworks.SteamId Client;
            /// <summary>
            /// Seconds since anything was last received from this client, compared against the
            /// handshake or the connection timeout depending on IsConnected.
            /// </summary>
            public float ResponseTimer;
            public bool IsConnected;
        }

        private List<RemoteClient> _remoteClients = new List<RemoteClient>();
        /// <summary>
        /// Clients removed since the last Update; their sessions are closed at the end of Update,
        /// and session requests from them are ignored until then.
        /// </summary>
        private List<SteamId> _disconnectedClients = new List<SteamId>();
        private Lobby _lobby;

        private bool _isRunning;
        private float _heartbeatTimer;

        /// <summary>
        /// Also resets the heartbeat timer and sets the lobby whose members are allowed to complete
        /// the handshake.
        /// </summary>
        public void Start(Lobby lobby)
        {
            _isRunning = true;
            _heartbeatTimer = 0.0f;
            _lobby = lobby;

            SteamEventDispatchUtil.OnP2PSessionRequest += SteamEventDispatchUtil_OnP2PSessionRequest;
            Steamworks.SteamMatchmaking.OnLobbyMemberLeave += OnSteamLobbyMemberDisconnected;
            Steamworks.SteamMatchmaking.OnLobbyMemberJoined += OnSteamLobbyMemberJoined;
        }

        /// <summary>
        /// Connected clients get the disconnect event and disconnect packets; pending ones are
        /// simply dropped.
        /// </summary>
        public void Stop()
        {
            for (int i = _remoteClients.Count - 1; i >= 0; --i)
            {
                this.DisconnectClient(_remoteClients[i].Client, DisconnectReason.HostDisconnected);
            }

            _remoteClients.Clear();

            SteamEventDispatchUtil.OnP2PSessionRequest -= SteamEventDispatchUtil_OnP2PSessionRequest;
            Steamworks.SteamMatchmaking.OnLobbyMemberLeave -= OnSteamLobbyMemberDisconnected;
            Steamworks.SteamMatchmaking.OnLobbyMemberJoined -= OnSteamLobbyMemberJoined;

            _isRunning = false;
        }

        public void SendPayload(SteamId client, byte[] payload, int payloadLength, Steamworks.P2PSend qos = Steamworks.P2PSend.Reliable)
        {
            SendMessage(client, SteamConnectionPayloadType.Datagram, payload, payloadLength, qos);
        }

        public void Update(float dt)
        {
            if (!_isRunning)
            {
                return;
            }

            // Every available packet is drained before the timers advance, so a packet that
            // arrived in time resets its sender's timer first.
            while (Steamworks.SteamNetworking.IsP2PPacketAvailable())
            {
                var packet = Steamworks.SteamNetworking.ReadP2PPacket();

                if (packet == null)
                {
                    continue;
                }

                this.ProcessPacket(packet.Value.SteamId, packet.Value.Data, packet.Value.Data.Length);
            }

            // iterate backwards to allow disconnects
            for (int i = _remoteClients.Count - 1; i >= 0; --i)
            {
                var remoteClient = _remoteClients[i];

                if (remoteClient.IsConnected && remoteClient.ResponseTimer >= SteamDefines.CONNECTION_TIMEOUT)
                {
                    this.DisconnectClient(remoteClient.Client, DisconnectReason.Timeout);
                }
                else if (!remoteClient.IsConnected && remoteClient.ResponseTimer >= SteamDefines.HANDSHAKE_TIMEOUT)
                {
                    this.DisconnectClient(remoteClient.Client, DisconnectReason.Timeout);
                }
                else
                {
                    // The timer only grows while neither timeout has been hit; a client that timed
                    // out is removed from the list instead.
                    remoteClient.ResponseTimer += dt;
                    _remoteClients[i] = remoteClient;
                }
            }

            _heartbeatTimer += dt;
            // Keep-alives go out about once per second and any leftover time is discarded: with dt
            // of 0.3, the timer fires at 1.2 and restarts from 0.
            if (_heartbeatTimer >= 1.0f)
            {
                _heartbeatTimer = 0.0f;

                for (int i = 0; i < _remoteClients.Count; ++i)
                {
                    if (_remoteClients[i].IsConnected)
                    {
                        this.SendMessage(_remoteClients[i].Client, SteamConnectionPayloadType.KeepAlive, new SteamConnectionKeepAlivePayload(), Steamworks.P2PSend.Unreliable);
                    }
                }
            }

            // Sessions close only here, after this Update's disconnect packets have already been
            // handed to Steam.
            for (var i = 0; i < _disconnectedClients.Count; ++i)
            {
                Steamworks.SteamNetworking.CloseP2PSessionWithUser(_disconnectedClients[i]);
                Debug.Log($"Closing Steam P2P session with {_disconnectedClients[i]}");
            }

            _disconnectedClients.Clear();
        }

        private void ProcessPacket(Steamworks.SteamId sender, byte[] payload, int payloadSize)
        {
            // The packet is copied into a pooled buffer so its header and body can be read with
            // bounds checks; the buffer goes back to the pool when the block ends.
            using (var msg = NetObjectPool<SteamMessageBuffer>.Get())
            {
                msg.WriteBytes(payload, payloadSize);

                SteamConnectionPayloadType payloadType;
                Steamworks.P2PSend sendType;
                try
                {
                    payloadType = (SteamConnectionPayloadType)msg.ReadByte();
                    // sendType is whatever the sender wrote in its header, and it is passed on to
                    // listeners as given.
                    sendType = (Steamworks.P2PSend)msg.ReadInt32();
                }
                catch (System.IO.EndOfStreamException)
                {
                    Debug.LogWarning($"Dropping malformed P2P packet from {sender}");
                    return;
                }

                // Handshakes are handled before the client lookup, so a sender not yet tracked can
                // still connect; any other message from an unknown sender is dropped.
                if (payloadType == SteamConnectionPayloadType.ConnectionRequest)
                {
                    this.CheckHandshake(sender, msg);
                    return;
                }

                int index = this.FindClient(sender);
                if (index == -1)
                {
                    return;
                }

                var client = _remoteClients[index];
                this.HandlePayload(ref client, payloadType, sendType, msg);

                // HandlePayload may have removed the client through DisconnectClient, which shifts
                // later entries down; writing back only when the same client still sits at index
                // avoids overwriting another entry.
                if (this.FindClient(client.Client) == index)
                {
                    _remoteClients[index] = client;
                }
            }
        }

        /// <summary>
        /// Any message resets the sender's timeout, including keep-alives and messages whose body
        /// fails to parse; types other than Disconnect and Datagram do nothing more.
        /// </summary>
        private void HandlePayload(ref RemoteClient sender, SteamConnectionPayloadType payloadType, Steamworks.P2PSend sendType, SteamMessageBuffer msg)
        {
            sender.ResponseTimer = 0.0f;

            if (payloadType == SteamConnectionPayloadType.Disconnect)
            {
                SteamConnectionDisconnectPayload disconnectPayload = new SteamConnectionDisconnectPayload();
                try
                {
                    disconnectPayload.Deserialize(msg);
                }
                catch (System.IO.EndOfStreamException)
                {
                    Debug.LogWarning($"Dropping malformed P2P packet from {sender.Client}");
                    return;
                }

                // The client's own reason is used, so OnClientDisconnected reports it and it is
                // echoed back in the disconnect packets.
                this.DisconnectClient(sender.Client, disconnectPayload.reason);
                return;
            }

            // A datagram body is a length-prefixed block that is copied out so the handler gets
            // only the game payload. Datagrams from clients still pending the handshake are dropped.
            if (payloadType == SteamConnectionPayloadType.Datagram && sender.IsConnected)
            {
                using (var headerless = NetObjectPool<SteamMessageBuffer>.Get())
                {
                    try
                    {
                        msg.ReadBufferInto(headerless);
                    }
                    catch (System.IO.EndOfStreamException)
                    {
                        Debug.LogWarning($"Dropping malformed P2P packet from {sender.Client}");
                        return;
                    }

                    // headerless.Buffer is pooled and may be longer than BufferSize; it returns to
                    // the pool when this block ends, so handlers must copy any bytes they want to
                    // keep.
                    this.OnClientPayloadReceived?.Invoke(sender.Client, sendType, headerless.Buffer, headerless.BufferSize);
                }
            }
        }

        /// <summary>
        /// Admits only current lobby members, and the request body itself is never read.
        /// </summary>
        private void CheckHandshake(SteamId sender, SteamMessageBuffer msg)
        {
            int index = this.FindClient(sender);

            bool invokeOnConnection = false;

            bool isLobbyMember = false;

            foreach (var member in _lobby.Members)
            {
                if (member.Id == sender)
                {
                    isLobbyMember = true;
                    break;
                }
            }

            if (!isLobbyMember)
            {
                Debug.LogError($"Got connection request from {sender} but they are not in the lobby");

                SteamConnectionDisconnectPayload payload = new SteamConnectionDisconnectPayload();
                payload.reason = DisconnectReason.CouldntConnect;

                // The refusal is sent once, and the session is closed right away rather than
                // through _disconnectedClients.
                this.SendMessage(sender, SteamConnectionPayloadType.Disconnect, payload, Steamworks.P2PSend.UnreliableNoDelay);

                Steamworks.SteamNetworking.CloseP2PSessionWithUser(sender);
                return;
            }
            
            // new client
            if (index == -1)
            {
                RemoteClient client = new RemoteClient();
                client.Client = sender;
                client.IsConnected = true;
                client.ResponseTimer = 0.0f;

                _remoteClients.Add(client);

                invokeOnConnection = true;
            }
            else
            {
                RemoteClient client = _remoteClients[index];
                if (!client.IsConnected)
                {
                    client.ResponseTimer = 0.0f;
                    client.IsConnected = true;
                    _remoteClients[index] = client;
                    invokeOnConnection = true;
                }
                else
                {
                    // A repeated request from a connected client gets no second response and no
                    // second OnClientConnected.
                    Debug.LogWarning($"Client {client.Client} is already connected, ignoring connection request");
                }
            }

            if (invokeOnConnection)
            {
                SteamConnectionResponsePayload payload = new SteamConnectionResponsePayload();

                // The response is sent before listeners hear about the client.
                this.SendMessage(sender, SteamConnectionPayloadType.ConnectionResponse, payload, Steamworks.P2PSend.Reliable);
                Debug.Log($"Sending Steam connection handshake response to {sender}");

                this.OnClientConnected?.Invoke(sender);
            }
        }

        private void SendMessage(SteamId client, SteamConnectionPayloadType payloadType, ISteamConnectionPayload payload, Steamworks.P2PSend qos = Steamworks.P2PSend.Reliable)
        {
            using (var msg = NetObjectPool<SteamMessageBuffer>.Get())
            {
                msg.Write((byte)payloadType);
                msg.Write((int)qos);
                payload.Serialize(msg);

                // Channel 0 is used for every message, and a failed send is only logged.
                bool result = Steamworks.SteamNetworking.SendP2PPacket(client, msg.Buffer, msg.BufferSize, 0, qos);
                if (!result)
                {
                    UnityEngine.Debug.LogError("Failed to send P2P packet!");
                }
            }
        }

        private void SendMessage(SteamId client, SteamConnectionPayloadType payloadType, byte[] payload, int payloadSize, Steamworks.P2PSend qos = Steamworks.P2PSend.Reliable)
        {
            using (var msg = NetObjectPool<SteamMessageBuffer>.Get())
            {
                msg.Write((byte)payloadType);
                msg.Write((int)qos);
                // Written with an int32 length prefix, the same layout HandlePayload reads back
                // with ReadBufferInto.
                msg.Write(payload, payloadSize);

                bool result = Steamworks.SteamNetworking.SendP2PPacket(client, msg.Buffer, msg.BufferSize, 0, qos);
                if (!result)
                {
                    UnityEngine.Debug.LogError("Failed to send P2P packet!");
                }
            }
        }

        private int FindClient(SteamId client)
        {
            for (int i = 0; i < _remoteClients.Count; ++i)
            {
                if (_remoteClients[i].Client == client)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Pending clients are removed silently. Connected ones first raise OnClientDisconnected
        /// and get NUM_DISCONNECT_PACKETS unreliable disconnect messages, because any single one
        /// may be lost. Either way, the session is closed at the end of Update.
        /// </summary>
        public void DisconnectClient(SteamId client, DisconnectReason reason)
        {
            int index = this.FindClient(client);
            if (index == -1)
            {
                Debug.LogWarning($"Wanted to disconnect client {client}, but it is not in the remote client list");
                return;
            }

            if (_remoteClients[index].IsConnected)
            {
                this.OnClientDisconnected?.Invoke(client, reason);

                SteamConnectionDisconnectPayload payload = new SteamConnectionDisconnectPayload();
                payload.reason = reason;

                for (int i = 0; i < SteamDefines.NUM_DISCONNECT_PACKETS; ++i)
                {
                    this.SendMessage(client, SteamConnectionPayloadType.Disconnect, payload, Steamworks.P2PSend.UnreliableNoDelay);
                }
            }

            _remoteClients.RemoveAt(index);

            _disconnectedClients.Add(client);
        }

        private void OnSteamLobbyMemberDisconnected(Lobby lobby, Friend member)
        {
            Debug.Log("Steam lobby member left: " + member.Name);

            // Checked first so that members who never made a session request don't trigger the
            // warning in DisconnectClient.
            if (this.FindClient(member.Id) != -1)
            {
                this.DisconnectClient(member.Id, DisconnectReason.Unknown);
            }
        }

        /// <summary>
        /// Only logs; joining the lobby alone does not make the member a tracked client.
        /// </summary>
        private void OnSteamLobbyMemberJoined(Lobby lobby, Friend member)
        {
            Debug.Log("Steam lobby member joined: " + member.Name);
        }

        /// <summary>
        /// Accepting lets the sender's packets be read, and a new sender is tracked as pending with
        /// HANDSHAKE_TIMEOUT to send its ConnectionRequest; senders already tracked are left as
        /// they are.
        /// </summary>
        private void SteamEventDispatchUtil_OnP2PSessionRequest(SteamId src)
        {
            if (_disconnectedClients.Contains(src))
            {
                Debug.Log($"Ignoring P2P session request from disconnecting client {src}");
                return;
            }

            Steamworks.SteamNetworking.AcceptP2PSessionWithUser(src);
            Debug.Log($"Accepted P2P session request from user {src}");

            int index = this.FindClient(src);
            if (index == -1)
            {
                RemoteClient client = new RemoteClient
                {
                    Client = src,
                    IsConnected = false,
                    ResponseTimer = 0.0f
                };

                _remoteClients.Add(client);
            }
        }
    }
}
