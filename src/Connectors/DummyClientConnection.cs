/*
 * Connects a client to an in-process DummyHostConnection found in a shared registry by HostID,
 * with no real network in between. Outgoing packets and large data are copied and handed to the
 * host together with the client they came from. Incoming deliveries and the Connected state change
 * are queued in the inbox and run only in Update. A change to a state at or below Disconnected
 * drops the host link and anything still queued. DebugDropNextPacket skips exactly one incoming
 * packet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelviFen
{
    public partial class DummyConnectionRequest
    {
        /// <summary>
        /// Returns a fresh connection on each call.
        /// </summary>
        public IClientConnection CreateClientConnection()
        {
            return new Connectors.DummyClientConnection();
        }
    }
}

namespace BelviFen.Connectors
{
    /// <summary>
    /// In-process client of a DummyHostConnection registered under the request's HostID. What the
    /// host sends is queued and handed to the callbacks, in order, in Update.
    /// </summary>
    internal class DummyClientConnection : IClientConnection
    {
        /// <summary>
        /// Null before connecting, after a failed join and after a disconnect; sends do nothing
        /// while it is null.
        /// </summary>
        private DummyHostConnection _host;
        private ClientConnection _client;
        /// <summary>
        /// Set by DebugDropNextPacket and cleared by the next packet received.
        /// </summary>
        private bool _dropNext;
        /// <summary>
        /// Deliveries wait here until Update runs them in order.
        /// </summary>
        private readonly Queue<Action> _inbox = new Queue<Action>();

        private event Action<NetClientState> _onStateChanged;
        private event Action<byte[], int, NetQosType> _onMsgReceived;
        private event Action<uint, byte[], int> _onLargeMsgReceived;

        public NetworkState networkState { get; private set; }

        /// <summary>
        /// Copies the first size bytes, so the queued delivery does not hold the caller's array.
        /// </summary>
        internal static byte[] Copy(byte[] data, int size)
        {
            var copy = new byte[size];
            Buffer.BlockCopy(data, 0, copy, 0, size);
            return copy;
        }

        /// <summary>
        /// No host under HostID, or no free slot, returns INVALID, which the manager ends as CouldntConnect.
        /// </summary>
        public Task<ClientConnection> ConnectToHostAsync(IConnectionRequest connection)
        {
            var request = (DummyConnectionRequest)connection;
            networkState = NetworkState.Connecting;

            // An unknown HostID leaves _host null, which leads to INVALID below.
            DummyHostConnection.hosts.TryGetValue(request.HostID, out _host);
            // Missing user data is sent as an empty array.
            _client = _host != null ? _host.Join(this, request.UserData ?? new byte[0]) : ClientConnection.INVALID;
            // The Connected state is queued rather than raised here, so listeners see it on the
            // next Update.
            if (_client.isValid) Post(() => SetState(NetClientState.Connected));
            else _host = null;

            // Always an already completed task.
            return Task.FromResult(_client);
        }

        internal void Post(Action deliver)
        {
            _inbox.Enqueue(deliver);
        }

        internal void SetState(NetClientState state)
        {
            if (state == NetClientState.Connected) networkState = NetworkState.Client;
            // Applies to Disconnected and every state ordered below it: the link is dropped and
            // queued deliveries are discarded.
            if (state <= NetClientState.Disconnected)
            {
                networkState = NetworkState.None;
                _host = null;
                _inbox.Clear();
            }
            _onStateChanged?.Invoke(state);
        }

        internal void ReceivePacket(byte[] packet, int packetSize, NetQosType qos)
        {
            // Skips exactly one packet, then delivers normally again.
            if (_dropNext) _dropNext = false;
            else _onMsgReceived?.Invoke(packet, packetSize, qos);
        }

        internal void ReceiveLargeData(uint id, byte[] data, int dataSize)
        {
            _onLargeMsgReceived?.Invoke(id, data, dataSize);
        }

        public Task DisconnectAsync()
        {
            // Tells the host first; the null check covers a failed join or a second disconnect.
            _host?.Leave(_client);
            SetState(NetClientState.Disconnected);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Also runs deliveries queued during this call, because the loop checks the count each
        /// time.
        /// </summary>
        public void Update(float deltaTime)
        {
            while (_inbox.Count > 0) _inbox.Dequeue()();
        }

        /// <summary>
        /// No transport header is counted for any quality-of-service type.
        /// </summary>
        public int GetHeaderSizeInBytes(NetQosType qos)
        {
            return 0;
        }

        public void SendPacket(byte[] packet, int packetSize, NetQosType qos)
        {
            // Takes the host and client at send time, so the delivery still goes to this client's
            // slot even if a later disconnect clears the fields.
            var host = _host;
            var client = _client;
            var copy = Copy(packet, packetSize);
            host?.Receive(client, () => host.ReceivePacket(client, copy, packetSize, qos));
        }

        /// <summary>
        /// Large data arrives whole, so no transfer is ever reported in progress.
        /// </summary>
        public bool IsReceivingLargeData()
        {
            return false;
        }

        public uint GetReceivingLargeDataId()
        {
            return 0;
        }

        public float GetLargeDataPercentage()
        {
            return 0f;
        }

        public void SendLargeData(uint id, byte[] data, int dataSize)
        {
            var host = _host;
            var client = _client;
            var copy = Copy(data, dataSize);
            host?.Receive(client, () => host.ReceiveLargeData(client, id, copy, dataSize));
        }

        public void RegisterOnStateChanged(Action<NetClientState> callback)
        {
            _onStateChanged += callback;
        }

        public void RegisterReceivedPacket(Action<byte[], int, NetQosType> callback)
        {
            _onMsgReceived += callback;
        }

        public void RegisterOnReceivedLargeData(Action<uint, byte[], int> callback)
        {
            _onLargeMsgReceived += callback;
        }

        public ConnectionInfo GetConnectionInfo()
        {
            // Returns default connection info.
            return new ConnectionInfo();
        }

        public void SetDebugSettings(PacketDebugSettings settings)
        {
        }

        public void ClearDebugSettings()
        {
        }

        /// <summary>
        /// Affects only the next packet passed to ReceivePacket.
        /// </summary>
        public void DebugDropNextPacket()
        {
            _dropNext = true;
        }
    }
}
