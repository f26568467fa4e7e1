/*
 * Hosts a game over Netcode.IO by wrapping its Server and giving each connected client a
 * ReliableNetcode endpoint plus its own ReliableMsgBuilder. The server's connect, disconnect and
 * message handlers only copy events into three lock-guarded queues; Update drains them in that
 * order, then feeds packets released by the debug layer, then ticks every endpoint. Outgoing data
 * is framed by the client's builder and handed to its endpoint, whose transmit callback sends the
 * datagram through the Netcode.IO client. StartHostAsync must run first, since the other members
 * use the server or the per-client map it feeds.
 */
using System;
using System.Collections.Generic;
using BelviFen.Connectors;
using BelviFen.Replay;
using NetcodeIO.NET;
using NetcodeIO.NET.Utils;

namespace BelviFen.NetcodeIO
{
    class NetcodeIOHostConnector : IHostConnection
    {
        /// <summary>
        /// Null until StartHostAsync and again after DisconnectAsync; IsConnected and the logLevel
        /// setter test exactly that.
        /// </summary>
        private Server _server;
        /// <summary>
        /// One entry per client whose connect event Update has processed; keys are rebuilt from the
        /// RemoteClient for every event, so lookups rely on connections built from the same client
        /// comparing equal.
        /// </summary>
        private Dictionary<ClientConnection, NetcodeClientData> _ccToData =
            new Dictionary<ClientConnection, NetcodeClientData>();

        /// <summary>
        /// Filled by the server event handlers and drained by Update, each under a lock on the
        /// queue object itself.
        /// </summary>
        private Queue<ClientConnectedData> _queueConnects = new Queue<ClientConnectedData>();
        private Queue<ClientDisconnectedData> _queuedDisconnects = new Queue<ClientDisconnectedData>();
        private Queue<ClientMessageData> _queueClientMessages = new Queue<ClientMessageData>();

        /// <summary>
        /// Multicast events: each registration adds a subscriber, so registering the same delegate
        /// twice makes it run twice.
        /// </summary>
        private event Action<ClientConnection> _onClientConnectedCallback;
        private event Action<ClientConnection> _onClientDisconnectedCallback;
        private event Action<ClientConnection, byte[], int, NetQosType> _onMsgFromClientCallback;
        private event Action<ClientConnection, uint, byte[], int> _onLargeMsgFromClientCallback;

        //Debug
        private ConnectionLogLevel _logLevel = ConnectionLogLevel.Error;
        /// <summary>
        /// Debug packet layer that can drop or hold back incoming client packets according to
        /// SetDebugSettings.
        /// </summary>
        private DebugPacket _debug = new DebugPacket();

        /// <summary>
        /// Host once StartHostAsync has run, None again after DisconnectAsync.
        /// </summary>
        public NetworkState networkState { get; private set; }

        public ConnectionLogLevel logLevel
        {
            get => _logLevel;
            // The value is always stored but reaches the server only when one exists;
            // StartHostAsync copies the stored value into a new server, so setting it before
            // hosting still takes effect.
            set
            {
                _logLevel = value;
                // The cast relies on ConnectionLogLevel and NetcodeLogLevel sharing numeric
                // values.
                if (IsConnected()) _server.LogLevel = (NetcodeLogLevel)_logLevel;
            }
        }

        public async System.Threading.Tasks.Task<bool> StartHostAsync(IHostSettings hostSettings)
        {
            // Only NetcodeIOHostSettings is accepted; another IHostSettings type throws
            // ArgumentException.
            var settings = hostSettings as NetcodeIOHostSettings;
            if (settings == null)
                throw new ArgumentException("Expecting NetcodeIOHostSettings but got " +
                                            hostSettings.GetType().Name);

            // A supplied key must be exactly PRIVATE_KEY_LENGTH bytes; a null key is replaced by a
            // fresh array of that length, written back into the settings object.
            if (settings.PrivateKey != null)
            {
                if (settings.PrivateKey.Length != NetcodeIOGlobal.PRIVATE_KEY_LENGTH)
                    throw new ArgumentException(
                        "Private Key length not the correct length: Expect: 32" +
                        $" Actual: {settings.PrivateKey.Length}");
            }
            else
            {
                settings.PrivateKey = new byte[NetcodeIOGlobal.PRIVATE_KEY_LENGTH];
            }

            _server = new Server(
                settings.NumClients,
                settings.IPAddress,
                settings.Port,
                settings.ProtocolID,
                settings.PrivateKey);

            _server.LogLevel = (NetcodeLogLevel)_logLevel;

            // Handlers are attached before Start, so events the server raises once running already
            // find them.
            _server.OnClientConnected += OnClientConnected;
            _server.OnClientDisconnected += OnClientDisconnected;
            _server.OnClientMessageReceived += OnClientMessage;
            _server.Start();

            networkState = NetworkState.Host;

            // Everything above runs synchronously; awaiting a completed task keeps the async
            // signature without yielding, and the result is true whenever no exception was thrown.
            await System.Threading.Tasks.Task.CompletedTask;

            return true;
        }

        public async System.Threading.Tasks.Task DisconnectAsync()
        {
            // Forgets every client without raising the disconnect callback for any of them.
            _server.Stop();
            _server = null;
            _ccToData.Clear();

            // Holding all three locks blocks the server handlers from enqueuing while the queues
            // are cleared; events still queued from this session are discarded.
            lock (_queuedDisconnects)
            {
                lock (_queueConnects)
                {
                    lock (_queueClientMessages)
                    {
                        _queueConnects.Clear();
                        _queuedDisconnects.Clear();
                        _queueClientMessages.Clear();
                    }
                }
            }

            networkState = NetworkState.None;
            await System.Threading.Tasks.Task.CompletedTask;
        }

        public int GetHeaderSizeInBytes(NetQosType qos)
        {
            // Only reliable packets carry the builder header; unreliable ones reach the receive
            // callback without passing through a builder, so they need no header bytes.
            if (qos == NetQosType.Reliable)
                return ReliableMsgBuilder.HEADER_SIZE;
            return 0;
        }

        public void SendPacket(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            // An unknown client makes the dictionary indexer throw KeyNotFoundException, as in the
            // other per-client getters.
            var cd = _ccToData[client];
            // The reliable header is written over the first HEADER_SIZE bytes of packet itself, so
            // callers must leave GetHeaderSizeInBytes(qos) bytes free at its start.
            if (qos == NetQosType.Reliable)
                cd.reliableMsgBuilder.BeginNormalMsg(packet, packetSize, 0);

            // The cast relies on NetQosType and ReliableNetcode.QosType sharing numeric values;
            // OnReceivedDatagram casts back the same way.
            cd.reliable.SendMessage(packet, packetSize, (ReliableNetcode.QosType) qos);
        }

        public bool IsReceivingLargeData(ClientConnection client)
        {
            return _ccToData[client].reliableMsgBuilder.IsReceivingLargeData();
        }

        public uint GetReceivingLargeDataId(ClientConnection client)
        {
            return _ccToData[client].reliableMsgBuilder.GetReceivingLargeDataId();
        }

        public float GetLargeDataPercentage(ClientConnection client)
        {
            return _ccToData[client].reliableMsgBuilder.GetLargeDataPercentage();
        }

        public void SendLargeData(ClientConnection client, uint id, byte[] data, int dataSize)
        {
            var cd = _ccToData[client];
            // The large header is written into the first bytes of data, so data must reserve
            // HEADER_SIZE bytes; numOfChunks is dataSize / MAX_DATA_STREAM_SIZE + 1.
            cd.reliableMsgBuilder.BeginLargeMsg(data, dataSize, 0, id, out int numOfChunks);

            // One scratch buffer of a single chunk's size is refilled for every chunk.
            var buffer = new byte[NetcodeIOGlobal.MAX_DATA_STREAM_SIZE];
            // With a chunk size of 1000 and dataSize 2500, sends of 1000, 1000 and 500 bytes go
            // out; dataSize 2000 also gives three, the last one empty, which matches the
            // receiver's own chunk count.
            for (var i = 0; i < numOfChunks; i++)
            {
                var chunkSize = cd.reliableMsgBuilder.PopulateLargeChunk(data, dataSize, buffer, i);
                cd.reliable.SendMessage(buffer, chunkSize, ReliableNetcode.QosType.Reliable);
            }
        }

        public void KickClient(ClientConnection client, DisconnectReason reason)
        {
            // Unknown clients raise NetworkInvalidClientException; a known client is disconnected
            // through the server, and its map entry is not removed here.
            if (_ccToData.TryGetValue(client, out var ccData))
            {
                _server.Disconnect(ccData.remoteClient);
            }
            else
            {
                throw new NetworkInvalidClientException();
            }
        }

        public void RegisterOnClientConnected(Action<ClientConnection> callback)
        {
            _onClientConnectedCallback += callback;
        }

        public void RegisterOnClientDisconnected(Action<ClientConnection> callback)
        {
            _onClientDisconnectedCallback += callback;
        }

        public void RegisterReceivedPacket(Action<ClientConnection, byte[], int, NetQosType> callback)
        {
            _onMsgFromClientCallback += callback;
        }

        public void RegisterOnReceivedLargeData(Action<ClientConnection, uint, byte[], int> callback)
        {
            _onLargeMsgFromClientCallback += callback;
        }

        public ConnectionInfo GetConnectionInfo(ClientConnection client)
        {
            var ccdata = _ccToData[client];
            // ping is the endpoint's round-trip time; the other three come straight from its loss
            // and bandwidth figures.
            return new ConnectionInfo
            {
                ping = ccdata.reliable.RTT,
                packetLossPercentage = ccdata.reliable.PacketLoss,
                receivedKilobitsPerSec = ccdata.reliable.ReceivedBandwidthKBPS,
                sentKilobitsPerSec = ccdata.reliable.SentBandwidthKBPS
            };
        }

        public void SetDebugSettings(PacketDebugSettings settings)
        {
            _debug.SetDebugSettings(settings);
        }

        public void ClearDebugSettings()
        {
            _debug.ClearDebugSettings();
        }
        
        public void DebugDropNextPacket(ClientConnection client)
        {
            _debug.DebugHostDropNextPacket(client);
        }

        /// <summary>
        /// True between StartHostAsync and DisconnectAsync.
        /// </summary>
        public bool IsConnected()
        {
            return _server != null;
        }

        private struct ClientConnectedData
        {
            public RemoteClient client;
        }

        /// <summary>
        /// Copies the payload into a pooled buffer so the queued message keeps its bytes after this
        /// handler returns; Update feeds it to the endpoint and returns the buffer to BufferPool.
        /// </summary>
        private void OnClientMessage(RemoteClient client, byte[] payload, int payloadSize)
        {
            var clientData = new ClientMessageData();
            clientData.client = client;
            clientData.payload = BufferPool.GetBuffer(payload.Length);
            clientData.payloadSize = payloadSize;

            Array.Copy(payload, clientData.payload, payloadSize);
            lock (_queueClientMessages)
            {
                _queueClientMessages.Enqueue(clientData);
            }
        }

        /// <summary>
        /// Only queues the client; its map entry, endpoint, builder and the connect callback come
        /// later in Update.
        /// </summary>
        private void OnClientConnected(RemoteClient client)
        {
            var clientData = new ClientConnectedData();
            clientData.client = client;

            lock (_queueConnects)
            {
                _queueConnects.Enqueue(clientData);
            }
        }

        private struct ClientDisconnectedData
        {
            public RemoteClient client;
        }

        /// <summary>
        /// Only queues the client; Update raises the disconnect callback and removes the map entry.
        /// </summary>
        private void OnClientDisconnected(RemoteClient client)
        {
            var clientData = new ClientDisconnectedData();
            clientData.client = client;

            lock (_queuedDisconnects)
            {
                _queuedDisconnects.Enqueue(clientData);
            }
        }

        /// <summary>
        /// payload comes from BufferPool and can be longer than payloadSize; only the first
        /// payloadSize bytes are meaningful.
        /// </summary>
        private struct ClientMessageData
        {
            public RemoteClient client;
            public byte[] payload;
            public int payloadSize;
        }

        /// <summary>
        /// Stored by value in _ccToData; all three members are references, so a copy read from the
        /// map still drives the same endpoint and builder.
        /// </summary>
        private struct NetcodeClientData
        {
            public RemoteClient remoteClient;
            public ReliableNetcode.ReliableEndpoint reliable;
            public ReliableMsgBuilder reliableMsgBuilder;
        }

        /// <summary>
        /// Runs once per tick: connects, then disconnects, then queued messages, then debug-held
        /// packets, then endpoint updates. Connects come first so a client's first messages in the
        /// same tick find its entry, and disconnects come before messages so packets from a client
        /// that has left fail the lookup and are dropped.
        /// </summary>
        public void Update(float deltaTime)
        {
            // Connect new clients
            lock (_queueConnects)
            {
                while (_queueConnects.Count > 0)
                {
                    var data = _queueConnects.Dequeue();

                    // data and clientData are declared inside the loop, so each pair of closures
                    // below captures its own client, endpoint and builder.
                    var clientConnection = NetcodeIOUtil.CreateClientConnection(data.client);
                    var clientData = new NetcodeClientData();
                    clientData.remoteClient = data.client;
                    // A separate endpoint, keyed by the server's client index, and a separate
                    // builder per client keep reliability and large-message reassembly state apart
                    // between clients.
                    clientData.reliable = new ReliableNetcode.ReliableEndpoint(data.client.ClientIndex);
                    clientData.reliableMsgBuilder = new ReliableMsgBuilder();
                    // Endpoint output goes straight to this client through Netcode.IO.
                    clientData.reliable.TransmitCallback = (datagram, datagramSize) =>
                    {
                        OnTransmitDatagram(data.client, datagram, datagramSize);
                    };
                    // Endpoint deliveries are routed by QoS, and through this client's builder, in
                    // OnReceivedDatagram.
                    clientData.reliable.ReceiveCallback = (datagram, datagramSize, qos) =>
                    {
                        OnReceivedDatagram(clientConnection, clientData.reliableMsgBuilder, datagram, datagramSize, qos);
                    };
                    // The entry exists before the connect callback runs, so the callback can
                    // already send to or query the new client.
                    _ccToData[clientConnection] = clientData;
                    _onClientConnectedCallback?.Invoke(clientConnection);
                }
            }

            // Disconnect Clients
            lock (_queuedDisconnects)
            {
                while (_queuedDisconnects.Count > 0)
                {
                    var disconnected = _queuedDisconnects.Dequeue();
                    ClientConnection clientConnection = NetcodeIOUtil.CreateClientConnection(disconnected.client);

                    // Disconnects for clients never added, or already removed, are ignored; the
                    // callback runs before removal so handlers can still query the client.
                    if (_ccToData.ContainsKey(clientConnection))
                   {
                        _onClientDisconnectedCallback?.Invoke(clientConnection);
                        _ccToData.Remove(clientConnection);
                   }
                }
            }
            
            //Commands
            lock (_queueClientMessages)
            {
                while (_queueClientMessages.Count > 0)
                {
                    var msg = _queueClientMessages.Dequeue();
                    var clientConnection = NetcodeIOUtil.CreateClientConnection(msg.client);
                    // The debug settings may drop the packet or hold it back until Update lets it out.
                    if (_ccToData.TryGetValue(clientConnection, out var cd) && !_debug.HostOnClientPacketReceived(clientConnection, msg.payload, msg.payloadSize, false))
                    {
                        // Reached only for a known client whose packet the debug layer did not
                        // take.
                        cd.reliable.ReceivePacket(msg.payload, msg.payloadSize);
                    }
                    // The pooled buffer goes back whether or not the packet was used, so anything
                    // the debug layer holds must live in a buffer of its own.
                    BufferPool.ReturnBuffer(msg.payload);
                }
            }

            // Advances the debug layer by deltaTime; any held packets it then releases are fed to
            // their clients' endpoints below.
            _debug.Update(deltaTime);
            while (_debug.HasNext())
            {
                QueuedPacket held = _debug.GetNext();
                // Held packets for clients that left in the meantime are discarded, and every held
                // buffer goes back to PacketPool either way.
                if (_ccToData.TryGetValue(held.client, out var cd))
                {
                    cd.reliable.ReceivePacket(held.packet, held.packetSize);
                }
                BelviFen.Util.PacketPool.Release(held.packet);
            }

            // Endpoints are updated last, once all of this tick's incoming data has been fed in.
            foreach (var ccdata in _ccToData.Values)
            {
                ccdata.reliable.Update();
            }
        }

        private void OnTransmitDatagram(RemoteClient client, byte[] datagram, int datagramSize)
        {
            client.SendPayload(datagram, datagramSize);
        }

        /// <summary>
        /// Unreliable and unreliable-ordered datagrams skip the builder and reach the packet
        /// callback unchanged; reliable ones go through the client's builder, which passes them on
        /// as normal, completes a large message, or swallows them as a chunk in progress or a
        /// protocol error.
        /// </summary>
        private void OnReceivedDatagram(ClientConnection client, ReliableMsgBuilder reliableMsgBuilder, byte[] datagram, int datagramSize, ReliableNetcode.QosType qos)
        {
            if (qos == ReliableNetcode.QosType.Unreliable ||
                qos == ReliableNetcode.QosType.UnreliableOrdered)
            {
                _onMsgFromClientCallback?.Invoke(client, datagram, datagramSize, (NetQosType)qos);
                return;
            }

            var receiveResult = reliableMsgBuilder.ReceivedReliableDatagram(datagram, datagramSize);
            switch (receiveResult)
            {
                case ReliableReceiveResult.SendAsNormal:
                {
                    // The datagram is passed whole, builder header included.
                    _onMsgFromClientCallback?.Invoke(client, datagram, datagramSize, NetQosType.Reliable);
                    break;
                }
                case ReliableReceiveResult.SendLargeData:
                {
                    // The id is read before Clear resets it; once all chunks are in, the buffer's
                    // length equals the declared message size, and Clear only drops the reference,
                    // so the array handed out is not reused for the next message.
                    _onLargeMsgFromClientCallback?.Invoke(client, reliableMsgBuilder.GetReceivingLargeDataId(),
                        reliableMsgBuilder.largeMsgBuffer, reliableMsgBuilder.largeMsgBuffer.Length);
                    reliableMsgBuilder.Clear();
                    break;
                }
            }
        }
        
        [System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
        void VerifyValidClient(ClientConnection client)
        {
            if (!_ccToData.ContainsKey(client)) throw new NetworkInvalidClientException();
        }
    }
}
