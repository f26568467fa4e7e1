/*
 * Runs a host entirely inside the process, with no sockets. StartHostAsync puts the instance in
 * the static hosts table under its HostID. Client-side DummyClientConnection objects then reach it
 * through Join, Leave and Receive. Everything arriving at the host is queued in _inbox, and the
 * registered callbacks fire only when Update drains that queue, so Update must be called
 * regularly. Traffic to clients goes the other way through each client's Post, carrying the value
 * from DummyClientConnection.Copy rather than the caller's buffer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelviFen
{
    public partial class DummyHostSettings
    {
        /// <summary>
        /// Each call gives a new, unstarted host; StartHostAsync must succeed before anyone calls
        /// Join, because Join reads _settings.NumClients.
        /// </summary>
        public IHostConnection CreateHostConnection()
        {
            return new Connectors.DummyHostConnection();
        }
    }
}

namespace BelviFen.Connectors
{
    /// <summary>
    /// In-process host: clients in the same process join it by HostID. Everything sent to the host
    /// is queued and handed to the callbacks, in order, in its Update.
    /// </summary>
    internal class DummyHostConnection : IHostConnection
    {
        /// <summary>
        /// Shared by every host in the process and keyed by HostID: a second host with the same ID
        /// is refused, and DisconnectAsync frees the key.
        /// </summary>
        internal static readonly Dictionary<string, DummyHostConnection> hosts = new Dictionary<string, DummyHostConnection>();

        private DummyHostSettings _settings;
        /// <summary>
        /// Also serves as the membership test in Receive, so a message queued before its sender
        /// left is dropped when Update reaches it.
        /// </summary>
        private readonly Dictionary<ClientConnection, DummyClientConnection> _clients = new Dictionary<ClientConnection, DummyClientConnection>();
        /// <summary>
        /// One mark drops one message; marking the same client twice before a delivery still drops
        /// only one.
        /// </summary>
        private readonly HashSet<ClientConnection> _dropNextFrom = new HashSet<ClientConnection>();
        /// <summary>
        /// Connect, disconnect and message callbacks share this FIFO, so handlers see them in the
        /// order they happened.
        /// </summary>
        private readonly Queue<Action> _inbox = new Queue<Action>();
        /// <summary>
        /// Ids only grow, so one is never reused within a host: the first client gets HOST_ID + 1,
        /// the second HOST_ID + 2, even if the first has left.
        /// </summary>
        private ulong _nextClientId = ClientConnection.HOST_ID + 1;

        private event Action<ClientConnection> _onClientConnected;
        private event Action<ClientConnection> _onClientDisconnected;
        private event Action<ClientConnection, byte[], int, NetQosType> _onMsgFromClient;
        private event Action<ClientConnection, uint, byte[], int> _onLargeMsgFromClient;

        public NetworkState networkState { get; private set; }
        public ConnectionLogLevel logLevel { get; set; }

        /// <summary>
        /// The cast throws for any other settings type; a taken HostID returns false without
        /// registering or changing networkState.
        /// </summary>
        public Task<bool> StartHostAsync(IHostSettings hostSettings)
        {
            _settings = (DummyHostSettings)hostSettings;
            if (hosts.ContainsKey(_settings.HostID)) return Task.FromResult(false);

            hosts.Add(_settings.HostID, this);
            networkState = NetworkState.Host;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Takes a client into a free slot; INVALID when the host is full.
        /// </summary>
        internal ClientConnection Join(DummyClientConnection connection, byte[] userData)
        {
            // Counts current clients, so a slot freed by Leave or KickClient can be taken again;
            // NumClients of 0 rejects every join.
            if (_clients.Count >= _settings.NumClients) return ClientConnection.INVALID;

            var client = new ClientConnection(_nextClientId++, userData);
            _clients.Add(client, connection);
            // The caller gets its id now, but the host's handlers hear of it only at the next
            // Update.
            _inbox.Enqueue(() => _onClientConnected?.Invoke(client));
            return client;
        }

        internal void Leave(ClientConnection client)
        {
            // Acts only if the client is still present, so repeated Leave calls raise one
            // disconnect callback.
            if (_clients.Remove(client)) _inbox.Enqueue(() => _onClientDisconnected?.Invoke(client));
        }

        internal void Receive(ClientConnection client, Action deliver)
        {
            _inbox.Enqueue(() => {
                // The check runs at delivery, not at queue time; because || short-circuits, a
                // message from a client that already left does not use up a drop mark.
                if (!_clients.ContainsKey(client) || _dropNextFrom.Remove(client)) return;
                deliver();
            });
        }

        public Task DisconnectAsync()
        {
            // C# gives each foreach iteration its own variable, so each lambda posts HostLeft to
            // its own client.
            foreach (var client in _clients.Values) client.Post(() => client.SetState(NetClientState.HostLeft));
            _clients.Clear();
            // Pending callbacks are discarded and no disconnect callbacks are raised for the
            // clients dropped here.
            _inbox.Clear();
            hosts.Remove(_settings.HostID);
            networkState = NetworkState.None;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each pass re-checks Count, so callbacks queued by a handler (for example through
        /// KickClient) run in this same Update; deltaTime is unused.
        /// </summary>
        public void Update(float deltaTime)
        {
            while (_inbox.Count > 0) _inbox.Dequeue()();
        }

        public int GetHeaderSizeInBytes(NetQosType qos)
        {
            // Nothing is framed, so no header bytes are added.
            return 0;
        }

        public void SendPacket(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            // An unknown or departed client throws KeyNotFoundException.
            var target = _clients[client];
            var copy = DummyClientConnection.Copy(packet, packetSize);
            target.Post(() => target.ReceivePacket(copy, packetSize, qos));
        }

        /// <summary>
        /// Large data arrives in one posted call, so no transfer is ever in progress; these three
        /// queries return fixed values.
        /// </summary>
        public bool IsReceivingLargeData(ClientConnection client)
        {
            return false;
        }

        public uint GetReceivingLargeDataId(ClientConnection client)
        {
            return 0;
        }

        public float GetLargeDataPercentage(ClientConnection client)
        {
            return 0f;
        }

        public void SendLargeData(ClientConnection client, uint id, byte[] data, int dataSize)
        {
            var target = _clients[client];
            var copy = DummyClientConnection.Copy(data, dataSize);
            target.Post(() => target.ReceiveLargeData(id, copy, dataSize));
        }

        public void KickClient(ClientConnection client, DisconnectReason reason)
        {
            // The reason is ignored; the client gets HostKicked through its queue, and Leave
            // queues the host's disconnect callback.
            if (!_clients.TryGetValue(client, out var target)) throw new NetworkInvalidClientException();

            target.Post(() => target.SetState(NetClientState.HostKicked));
            Leave(client);
        }

        public void RegisterOnClientConnected(Action<ClientConnection> callback)
        {
            _onClientConnected += callback;
        }

        public void RegisterOnClientDisconnected(Action<ClientConnection> callback)
        {
            _onClientDisconnected += callback;
        }

        public void RegisterReceivedPacket(Action<ClientConnection, byte[], int, NetQosType> callback)
        {
            _onMsgFromClient += callback;
        }

        public void RegisterOnReceivedLargeData(Action<ClientConnection, uint, byte[], int> callback)
        {
            _onLargeMsgFromClient += callback;
        }

        /// <summary>
        /// Raises the handler at once; queuing and drop checks belong to Receive, not here.
        /// </summary>
        internal void ReceivePacket(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            _onMsgFromClient?.Invoke(client, packet, packetSize, qos);
        }

        internal void ReceiveLargeData(ClientConnection client, uint id, byte[] data, int dataSize)
        {
            _onLargeMsgFromClient?.Invoke(client, id, data, dataSize);
        }

        public ConnectionInfo GetConnectionInfo(ClientConnection client)
        {
            // Always an empty ConnectionInfo.
            return new ConnectionInfo();
        }

        /// <summary>
        /// Debug settings are ignored; only DebugDropNextPacket has an effect.
        /// </summary>
        public void SetDebugSettings(PacketDebugSettings settings)
        {
        }

        public void ClearDebugSettings()
        {
        }

        public void DebugDropNextPacket(ClientConnection client)
        {
            _dropNextFrom.Add(client);
        }
    }
}
