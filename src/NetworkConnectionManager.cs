/*
 * Puts one interface in front of either a host connection or a client connection. StartHost or
 * ConnectToAsync creates the connection and registers this class's handlers on it. Those handlers
 * then forward packets and events to callbacks installed through the Set methods. Update must be
 * called each tick: it advances the silence timers, kicks or disconnects on timeout, then updates
 * the connection. Any received packet resets the matching timer. The clients list and the timer
 * list are parallel and indexed together. DisconnectAsync clears all connection state, so a new
 * StartHost or ConnectToAsync is needed before use again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelviFen;
using UnityEngine;

namespace BelviFen
{
    internal class NetworkConnectionManager 
    {
        //
        // Connection-related.
        //

        private IHostConnection _host;
        /// <summary>
        /// Set only by ConnectToAsync, and read by the Client* methods, which need it to be
        /// non-null.
        /// </summary>
        private IClientConnection _client;

        /// <summary>
        /// Holds whichever connection was created last. Update, header size and the debug settings
        /// go through it.
        /// </summary>
        private INetworkConnection _connection;
        public INetworkConnection connection => _connection;

        /// <summary>
        /// Created by StartHost and set to null by DisconnectAsync. It is never created on a
        /// client, so HostSendPacketToAll needs a hosting session.
        /// </summary>
        public List<ClientConnection> clients { get; private set; }

        /// <summary>
        /// Set from the host's answer in ConnectToAsync and reset to INVALID on disconnect.
        /// </summary>
        public ClientConnection myClient { get; private set; }

        /// <summary>
        /// Seconds of silence allowed before a peer is timed out, compared against the deltaTime
        /// sums built in Update.
        /// </summary>
        private readonly float _durationUntilTimeout;

        //
        // Callbacks.
        //

        private Action<ClientConnection> _onClientConnected;
        private Action<ClientConnection> _onClientDisconnected;
        private Action<NetClientState> _onClientStateChanged;
        private Action<DisconnectReason> _onDisconnected;
        /// <summary>
        /// A client's DisconnectAsync stores its reason here. A later Disconnected state in
        /// OnClientStateChanged then reports that reason instead of HostDisconnected.
        /// </summary>
        private DisconnectReason _disconnectReason;

        private Action<byte[], int, NetQosType> _onHostPacketReceived;
        private Action<uint, byte[], int> _onHostLargeDataReceived;
        private Action<ClientConnection, byte[], int, NetQosType> _onClientPacketReceived;
        private Action<ClientConnection, uint, byte[], int> _onClientLargeDataReceived;

        /// <summary>
        /// time since any client sent a packet to the server
        /// </summary>
        private List<float> _timesSinceLastClientPacket;

        /// <summary>
        /// time since the host or server sent a packet
        /// </summary>
        private float _timeSinceLastPacket;
        
        //
        // Properties
        //

        public ConnectionLogLevel logLevel 
        {
            // Only the host connection receives the level; on a client, or before StartHost, the
            // assignment does nothing.
            set {
                if(_host != null) {
                    _host.logLevel = value;
                }
            }
        }

        //
        // Methods
        //

        public NetworkConnectionManager(NetworkSettings settings)
        {
            // Only the timeout is read from settings, and it is read once here.
            _durationUntilTimeout = settings.durationUntilTimeout;
        }

#region Connection Methods

        internal async Task<bool> StartHost(IHostSettings hostSettings)
        {
            // Fresh lists for each hosting session. Both must stay the same length because a
            // client at index i owns the timer at index i.
            clients = new List<ClientConnection>();
            _timesSinceLastClientPacket = new List<float>();

            // The host settings object builds the concrete connection. All four handlers are
            // registered before StartHostAsync is awaited.
            _host = hostSettings.CreateHostConnection();
            _connection = _host;

            _host.RegisterOnClientConnected(OnClientConnected);
            _host.RegisterOnClientDisconnected(OnClientDisconnected);
            _host.RegisterReceivedPacket(HostOnClientPacketReceived);
            _host.RegisterOnReceivedLargeData(HostOnClientLargeDataReceived);

            // Returns whatever the host connection reports for starting.
            return await _host.StartHostAsync(hostSettings);
        }

        internal async Task ConnectToAsync(IConnectionRequest connectionRequest)
        {
            _client = connectionRequest.CreateClientConnection();
            _connection = _client;

            _client.RegisterOnStateChanged(OnClientStateChanged);
            _client.RegisterReceivedPacket(ClientOnHostPacketReceived);
            _client.RegisterOnReceivedLargeData(ClientOnHostLargeDataReceived);

            // The returned value is this peer's identity on the host. An invalid one, with id 0,
            // marks a failed connect.
            var connectionRequestResult = await _client.ConnectToHostAsync(connectionRequest);

            //
            // Check ConnectToHost result.
            //
            if (!connectionRequestResult.isValid)
            {
                // DisconnectAsync clears _client and _connection and leaves myClient as INVALID.
                await DisconnectAsync(DisconnectReason.CouldntConnect);
                return;
            }
            myClient = connectionRequestResult;
        }

        /// <summary>
        /// Returns false only when a client has timed out and disconnected. After that _connection
        /// is null, so nothing more on the connection may be called.
        /// </summary>
        public bool Update(float deltaTime) {
            if (IsHost())
            {
                // The count is read before the loop, and TimeoutClient does not touch either list.
                var count = _timesSinceLastClientPacket.Count;
                for (int i = 0; i < count; ++i)
                {
                    // Respond to timeout elapsed for client
                    var time = _timesSinceLastClientPacket[i];
                    time += deltaTime;
                    // Example: with a 10 s timeout, a stored 9.9 plus a 0.2 delta gives 10.1. The
                    // client is kicked, and 9.9 is left stored rather than 10.1.
                    if (time >= _durationUntilTimeout)
                    {
                        // The entry stays in both lists until the host connection reports the
                        // disconnect through OnClientDisconnected.
                        TimeoutClient(clients[i]);
                    }
                    else
                    {
                        _timesSinceLastClientPacket[i] = time;
                    }
                }
            }
            else
            {
                // Respond to timeout elapsed for host
                var state = GetState();
                // While Connecting the timer does not advance. Reaching Connected resets it to
                // zero in OnClientStateChanged.
                if (state != NetworkState.Connecting)
                {
                    _timeSinceLastPacket += deltaTime;

                    if (_timeSinceLastPacket >= _durationUntilTimeout)
                    {
                        // Disconnect waits for teardown to finish, after which _connection is
                        // null. That is why the method returns before _connection.Update.
                        Disconnect(DisconnectReason.Timeout);

                        // Client is disconnected after Disconnect, no more connection update
                        return false;
                    }
                }
            }

            _connection.Update(deltaTime);
            return true;
        }

        public void Disconnect(DisconnectReason reason)
        {
            // Blocks the calling thread until the async disconnect finishes. DisconnectAsync does
            // not resume on the caller's context, so this does not deadlock on the main thread.
            DisconnectAsync(reason).Wait();
        }

        /// <summary>
        /// Both branches await the connection's disconnect without resuming on the caller's
        /// context, then clear all state. Only the host branch raises _onDisconnected here. A
        /// client's callback comes through OnClientStateChanged, using the reason stored below.
        /// </summary>
        public async Task DisconnectAsync(DisconnectReason reason) 
        {
            if (IsHost())
            {
                Debug.Log("[NetworkConnectionManager] DisconnectAsync: Disconnecting as the host.\n" +
                          $"\treason = {reason}\n");
                await _connection.DisconnectAsync().ConfigureAwait(false);

                // If client timed out or connection denied, REnet won't give us callback
                // that client has disconnected but we should still disconnect
                if (_onDisconnected != null)
                {
                    // The reason is stored only when a callback is set.
                    _disconnectReason = reason;
                    _onDisconnected(reason);
                }
            }
            else
            {
                // The reason is stored before awaiting, so a state change raised during the
                // disconnect reads it.
                _disconnectReason = reason;
                Debug.Log("[NetworkConnectionManager] DisconnectAsync: Disconnecting as a client.\n" +
                          $"\treason = {reason}\n");
                await _connection.DisconnectAsync().ConfigureAwait(false);
            }

            // With every connection field cleared, GetState returns None and IsConnected becomes
            // false.
            myClient = ClientConnection.INVALID;

            clients = null;
            _client = null;
            _host = null;
            _connection = null;
        }

        public void DisconnectClient(ClientConnection client, DisconnectReason reason)
        {
            // Host-only. clients is not changed here; entries are removed only in
            // OnClientDisconnected.
            _host.KickClient(client, reason);
        }

        public void KickClient(ClientConnection client)
        {
            _host.KickClient(client, DisconnectReason.KickedByHost);
        }

        private void TimeoutClient(ClientConnection client)
        {
            _host.KickClient(client, DisconnectReason.Timeout);
        }

#endregion

#region Connection Received Methods

        /// <summary>
        /// Each setter replaces any earlier callback. A null callback makes the matching handler
        /// skip forwarding but still reset its timer.
        /// </summary>
        public void SetHostOnClientPacketReceived(Action<ClientConnection, byte[], int, NetQosType> callback)
        {
            _onClientPacketReceived = callback;
        }

        public void SetHostOnClientLargeDataReceived(Action<ClientConnection, uint, byte[], int> callback)
        {
            _onClientLargeDataReceived = callback;
        }

        public void SetClientOnHostPacketReceived(Action<byte[], int, NetQosType> callback)
        {
            _onHostPacketReceived = callback;
        }

        public void SetClientOnHostLargeDataReceived(Action<uint, byte[], int> callback)
        {
            _onHostLargeDataReceived = callback;
        }

        /// <summary>
        /// Forwards the packet first, then zeroes the sender's silence timer. The timer is found by
        /// the sender's position in clients, which matches its position in the timer list.
        /// </summary>
        private void HostOnClientPacketReceived(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            if (_onClientPacketReceived != null)
            {
                _onClientPacketReceived(client, packet, packetSize, qos);
            }
            
            // The lookup compares ids only, because ClientConnection equality ignores userData.
            var index = clients.IndexOf(client);
            _timesSinceLastClientPacket[index] = 0f;
        }

        private void HostOnClientLargeDataReceived(ClientConnection client, uint id, byte[] packet, int packetSize)
        {
            if (_onClientLargeDataReceived != null)
            {
                _onClientLargeDataReceived(client, id, packet, packetSize);
            }

            var index = clients.IndexOf(client);
            _timesSinceLastClientPacket[index] = 0f;
        }

        /// <summary>
        /// Any packet from the host, of any QoS, counts as activity for the client timeout.
        /// </summary>
        private void ClientOnHostPacketReceived(byte[] packet, int packetSize, NetQosType qos)
        {
            if (_onHostPacketReceived != null)
            {
                _onHostPacketReceived(packet, packetSize, qos);
            }

            _timeSinceLastPacket = 0f;
        }

        private void ClientOnHostLargeDataReceived(uint id, byte[] packet, int packetSize)
        {
            if (_onHostLargeDataReceived != null)
            {
                _onHostLargeDataReceived(id, packet, packetSize);
            }

            _timeSinceLastPacket = 0f;
        }
        #endregion

#region Sending Methods

        internal void HostSendPacketToClient(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            _host.SendPacket(client, packet, packetSize, qos);
        }

        /// <summary>
        /// Sends the same buffer and size to each connected client in list order.
        /// </summary>
        internal void HostSendPacketToAll(byte[] packet, int packetSize, NetQosType qos)
        {
            for (int i = 0, count = clients.Count; i < count; ++i)
            {
                HostSendPacketToClient(clients[i], packet, packetSize, qos);
            }
        }

        internal void ClientSendPacket(byte[] packet, int packetSize, NetQosType qos)
        {
            _client.SendPacket(packet, packetSize, qos);
        }

        internal void HostSendLargeDataToClient(ClientConnection client, uint largeDataId, byte[] data, int dataSize)
        {
            _host.SendLargeData(client, largeDataId, data, dataSize);
        }

        internal void ClientSendLargeData(uint largeDataId, byte[] data, int dataSize)
        {
            _client.SendLargeData(largeDataId, data, dataSize);
        }

#endregion

#region Connection Events

        /// <summary>
        /// Adds to both lists together, so the new client starts with a timer of zero.
        /// </summary>
        private void OnClientConnected(ClientConnection client)
        {
            clients.Add(client);
            _timesSinceLastClientPacket.Add(0f);

            if (_onClientConnected != null)
            {
                _onClientConnected(client);
            }
        }

        /// <summary>
        /// Removes the same index from both lists with the same helper, so the client and timer at
        /// each position stay paired after any reordering.
        /// </summary>
        private void OnClientDisconnected(ClientConnection client)
        {
            var index = clients.IndexOf(client);

            NetUtil.UnstableRemoveAt(clients, index);
            NetUtil.UnstableRemoveAt(_timesSinceLastClientPacket, index);

            if (_onClientDisconnected != null)
            {
                _onClientDisconnected(client);
            }
        }

        private void OnClientStateChanged(NetClientState clientState)
        {
            if (_onClientStateChanged != null)
            {
                _onClientStateChanged(clientState);
            }

            //
            // Special clientState handling.
            //

            // Reset client connection timeout after connection.
            if (clientState == NetClientState.Connected)
            {
                _timeSinceLastPacket = 0.0f;
            }

            // States at or below zero are handled as disconnects. The switch maps each one to a
            // reason, and any unlisted state reports the last stored reason.
            if (_onDisconnected != null && clientState <= 0)
            {
                switch(clientState)
                {
                case NetClientState.ConnectionTimedOut:
                case NetClientState.ChallengeResponseTimedOut:
                case NetClientState.ConnectionRequestTimedOut:
                    _disconnectReason = DisconnectReason.Timeout;
                    break;

                case NetClientState.ConnectTokenExpired:
                case NetClientState.ConnectionDenied:
                    _disconnectReason = DisconnectReason.CouldntConnect;
                    break;

                case NetClientState.HostLeft:
                    _disconnectReason = DisconnectReason.HostDisconnected;
                    break;

                case NetClientState.HostKicked:
                    _disconnectReason = DisconnectReason.KickedByHost;
                    break;

                case NetClientState.Disconnected:
                    // A plain Disconnected keeps a reason set by DisconnectAsync and falls back to
                    // HostDisconnected only while the stored reason is still Unknown.
                    if (_disconnectReason == DisconnectReason.Unknown)
                    {
                        _disconnectReason = DisconnectReason.HostDisconnected;
                    }
                    break;
                }

                _onDisconnected(_disconnectReason);
            }
        }

#endregion
#region Event Setters

        public void SetOnClientConnected(Action<ClientConnection> callback)
        {
            _onClientConnected = callback;
        }

        public void SetOnClientDisconnected(Action<ClientConnection> callback)
        {
            _onClientDisconnected = callback;
        }

        public void SetOnClientStateChanged(Action<NetClientState> callback)
        {
            _onClientStateChanged = callback;
        }

        public void SetOnDisconnected(Action<DisconnectReason> callback)
        {
            _onDisconnected = callback;
        }

#endregion

#region State Access

        /// <summary>
        /// The host is checked before the client. With neither present, for example after
        /// DisconnectAsync, the state is None.
        /// </summary>
        public NetworkState GetState()
        {
            if (_host != null)
            {
                return _host.networkState;
            }

            if (_client != null)
            {
                return _client.networkState;
            }

            return NetworkState.None;
        }
        public bool IsConnected()
        {
            // True while hosting, while connected as a client, and also during the Connecting
            // handshake.
            return IsHost() || IsClient();
        }
        public bool IsHost()
        {
            return GetState() == NetworkState.Host;
        }
        /// <summary>
        /// Connecting counts as a client, so client-side checks pass before the host has answered.
        /// </summary>
        public bool IsClient()
        {
            var state = GetState();
            return (state == NetworkState.Client || state == NetworkState.Connecting);
        }
#endregion

#region Connection Info Methods

        /// <summary>
        /// Needs an active connection, since it reads _connection directly.
        /// </summary>
        public int GetPacketHeaderSize(NetQosType qos)
        {
            return _connection.GetHeaderSizeInBytes(qos);
        }

        /// <summary>
        /// The client queries read _client and so need a prior ConnectToAsync. The Host queries
        /// below need StartHost.
        /// </summary>
        public bool ClientIsReceivingLargeData()
        {
            return _client.IsReceivingLargeData();
        }

        public uint ClientGetReceivingLargeDataId()
        {
            return _client.GetReceivingLargeDataId();
        }

        public float ClientGetLargeDataPercentage()
        {
            return _client.GetLargeDataPercentage();
        }

        public ConnectionInfo ClientGetConnectionInfo()
        {
            return _client.GetConnectionInfo();
        }

        public bool HostIsReceivingLargeData(ClientConnection client)
        {
            return _host.IsReceivingLargeData(client);
        }

        public uint HostGetReceivingLargeDataId(ClientConnection client)
        {
            return _host.GetReceivingLargeDataId(client);
        }

        public float HostGetLargeDataPercentage(ClientConnection client)
        {
            return _host.GetLargeDataPercentage(client);
        }

        public ConnectionInfo HostGetConnectionInfo(ClientConnection client)
        {
            return _host.GetConnectionInfo(client);
        }
#endregion

#region Debug Methods

        /// <summary>
        /// The debug methods, and every call to them, are compiled out unless DEVELOPMENT_BUILD or
        /// UNITY_EDITOR is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void SetDebugSettings(PacketDebugSettings settings)
        {
            _connection.SetDebugSettings(settings);
        }

        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void ClearDebugSettings()
        {
            _connection.ClearDebugSettings();
        }

        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
		public void DebugClientDropNextPacket() {
            _client.DebugDropNextPacket();
        }

        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void DebugHostDropNextPacket(ClientConnection client)
        {
            _host.DebugDropNextPacket(client);
        }

		#endregion

		#region Safety Checks
		/// <summary>
		/// Calls to this check and to VerifyOffline are removed unless ENABLE_GG_SAFETY_CHKS is
		/// defined. When present, the check throws with the current state if no host or client
		/// session is active.
		/// </summary>
		[System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
        public void VerifyOnline() {
            if( !IsConnected() ) {
                throw new NetworkInvalidStateException( GetState() );
            }
        }

		[System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
		public void VerifyOffline() {
            if( IsConnected() ) {
                throw new NetworkInvalidStateException( GetState() );
            }
        }
        #endregion
    }
}
