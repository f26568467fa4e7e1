/*
 * Connects to a Steam lobby host as a client over a SteamP2PClient and adapts it to the netcode
 * connection interfaces. ConnectToHostAsync creates the client and subscribes to its events. The
 * connected and disconnect callbacks set networkState and translate Steam reasons into
 * NetClientState values for the registered state callback. Outgoing reliable packets and large
 * data go through one shared ReliableMsgBuilder. On receipt, the same builder decides whether a
 * reliable datagram is a normal message or completes a large message for the large-data callback.
 */
using System;
using System.Threading.Tasks;
using BelviFen.Steam.Connection;
using BelviFen.NetcodeIO;
using UnityEngine;
using BelviFen.Util;


namespace BelviFen.Steam
{
    public class SteamClientConnection : IClientConnection, INetworkConnection
    {
        
        
        public Steamworks.Data.Lobby lobby { get; private set; }
        public Steamworks.SteamId hostSteamId { get; private set; }
        
        private SteamP2PClient _client;
        
        public NetworkState networkState { get; private set; }

        /// <summary>
        /// Each callback slot holds one listener: registering again replaces it. Because
        /// invocations use the null-conditional call, an unset slot drops the event.
        /// </summary>
        private Action<uint, byte[], int> _receivedLargeData;
        private Action<NetClientState> _stateChanged;
        private Action<byte[], int, NetQosType> _receivedData;
        
        /// <summary>
        /// Shared by SendPacket's reliable path, SendLargeData's chunking and the receive path, so
        /// its large-message state spans sending and receiving.
        /// </summary>
        private ReliableMsgBuilder _reliableMsgBuilder = new ReliableMsgBuilder();

        public void ClearDebugSettings() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws ArgumentException for null or any non-Steam request. Event handlers are attached
        /// before Connect is awaited, so events raised during the attempt reach them. Lobby and
        /// host are stored only after the await completes.
        /// </summary>
        public async Task<ClientConnection> ConnectToHostAsync( IConnectionRequest connection ) {

            if ( !( connection is SteamConnectionRequest connInfo ) ) {
                throw new ArgumentException( "Expected SteamConnectionRequest object, got " + ( connection == null ? "null" : connection.GetType().Name ) );
            }
            
            networkState = NetworkState.Connecting;
            
            _client = new SteamP2PClient();
            _client.OnConnected += OnSteamConnected;
            _client.OnDisconnected += OnSteamDisconnected;
            _client.OnConnectionFailed += OnSteamConnectionFailed;
            _client.OnPayloadReceived += OnSteamPayloadReceived;
            await _client.Connect( connInfo.Lobby, connInfo.Host );
            lobby = connInfo.Lobby;
            hostSteamId = connInfo.Host;

            return new ClientConnection( Steamworks.SteamClient.SteamId.Value, null );
        }

        public bool IsConnected() {
            return _client != null && _client.State == SteamConnectionState.Connected;
        }

        public void DebugDropNextPacket() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Clearing the client makes IsConnected false and turns Update into a no-op. The returned
        /// task is already complete.
        /// </summary>
        public async Task DisconnectAsync() {

            _client.Disconnect();
            _client = null;
            
            await Task.CompletedTask;
        }

        public ConnectionInfo GetConnectionInfo() {
            return default( ConnectionInfo );
        }

        /// <summary>
        /// Only Reliable traffic passes through the message builder in SendPacket, so only Reliable
        /// reports the builder's header size.
        /// </summary>
        public int GetHeaderSizeInBytes(NetQosType qos) {
            if (qos == NetQosType.Reliable) {
                return ReliableMsgBuilder.HEADER_SIZE;
            }

            return 0;
        }

        public float GetLargeDataPercentage() {
            return _reliableMsgBuilder.GetLargeDataPercentage();
        }

        public uint GetReceivingLargeDataId() {
            return _reliableMsgBuilder.GetReceivingLargeDataId();
        }

        public bool IsReceivingLargeData() {
            return _reliableMsgBuilder.IsReceivingLargeData();
        }

        public void RegisterOnReceivedLargeData( Action<uint, byte[], int> callback ) {
            _receivedLargeData = callback;
        }

        public void RegisterOnStateChanged( Action<NetClientState> callback ) {
            _stateChanged = callback;
        }

        public void RegisterReceivedPacket( Action<byte[], int, NetQosType> callback )  {
            _receivedData = callback;
        }

        /// <summary>
        /// Only sends while networkState is Client, which OnSteamConnected sets and any disconnect
        /// or failure clears. The builder reports the chunk count, and each chunk is written into
        /// the packet buffer and sent reliably.
        /// </summary>
        public void SendLargeData( uint id, byte[] data, int dataSize) {

            if ( networkState == NetworkState.Client )
            {
                // Split data into chunks and send them one by one
                _reliableMsgBuilder.BeginLargeMsg(data,dataSize,0, id, out int chunksCount);
                
                // One chunk-sized buffer is reused for every chunk, so each send must finish with
                // the packet before the next chunk overwrites it.
                byte[] packet = new byte[NetcodeIOGlobal.MAX_DATA_STREAM_SIZE];
                
                for (int i = 0; i < chunksCount; i++)
                {
                    int packetSize = _reliableMsgBuilder.PopulateLargeChunk(data,dataSize,packet,i);
        
                    _client.SendPayload( packet, packetSize, Steamworks.P2PSend.Reliable );
                }
            }
            else
            {
                Debug.LogWarning("Client not connected, dropping packet!");
            }
        }

        /// <summary>
        /// Reliable packets are first handed to the builder and then sent reliably.
        /// UnreliableOrdered goes out as plain Unreliable, so the receiver reports it as
        /// Unreliable. Any other QOS value is not sent.
        /// </summary>
        public void SendPacket(byte[] packet, int packetSize,NetQosType qos) {

            switch( qos ) {
                case NetQosType.Reliable:
                    _reliableMsgBuilder.BeginNormalMsg(packet,packetSize,0);
                    _client.SendPayload( packet, packetSize, Steamworks.P2PSend.Reliable );
                    break;
                case NetQosType.Unreliable:
                    _client.SendPayload( packet, packetSize, Steamworks.P2PSend.Unreliable );
                    break;
                case NetQosType.UnreliableOrdered:
                    Debug.LogWarning( "Trying to send UnreliableOrdered packet over Steam layer but Steam has no direct mapping to this QOS type, ordering may not be guaranteed!!" );
                    _client.SendPayload( packet, packetSize, Steamworks.P2PSend.Unreliable );
                    break;
            }
        }

        public void SetDebugSettings(PacketDebugSettings settings) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards the frame time to the Steam client while one exists.
        /// </summary>
        public void Update( float deltaTime ) {
            if ( _client != null ) {
                _client.Update( deltaTime );
            }
        }
        
        /// <summary>
        /// Unreliable payloads go straight to the packet callback, and every other send type goes
        /// through the builder. Normal messages are forwarded as Reliable. A completed large
        /// message is delivered with its id and the whole buffer length, and the builder is cleared
        /// only after that callback returns. Any other result forwards nothing.
        /// </summary>
        private void OnSteamPayloadReceived( Steamworks.P2PSend qos, byte[] payload, int length ) {
            
            if ( qos == Steamworks.P2PSend.Unreliable ) {
                _receivedData?.Invoke( payload, length, NetQosType.Unreliable );
            }
            else {
                
                ReliableReceiveResult receiveResult = _reliableMsgBuilder.ReceivedReliableDatagram( payload, length );
                if( receiveResult == ReliableReceiveResult.SendAsNormal ) {
                    _receivedData?.Invoke( payload, length, NetQosType.Reliable );
                }
                else if (receiveResult == ReliableReceiveResult.SendLargeData) {
                    _receivedLargeData?.Invoke( _reliableMsgBuilder.GetReceivingLargeDataId(), _reliableMsgBuilder.largeMsgBuffer, _reliableMsgBuilder.largeMsgBuffer.Length);
                    _reliableMsgBuilder.Clear();
                }
            }
        }
    
        /// <summary>
        /// Maps a failed attempt as follows: KickedByHost becomes HostKicked, CouldntConnect
        /// becomes ConnectionDenied, and every other reason becomes a request timeout.
        /// </summary>
        private void OnSteamConnectionFailed( DisconnectReason reason ) {

            networkState = NetworkState.None;

            if (reason == DisconnectReason.KickedByHost) {
                _stateChanged?.Invoke( NetClientState.HostKicked );
            } else if( reason == DisconnectReason.CouldntConnect ) {
                _stateChanged?.Invoke( NetClientState.ConnectionDenied );
            } else {
                _stateChanged?.Invoke( NetClientState.ConnectionRequestTimedOut );
            }
        }
        
        /// <summary>
        /// Both disconnect paths reset networkState, which stops SendLargeData. Reasons not matched
        /// below report a plain Disconnected.
        /// </summary>
        private void OnSteamDisconnected( DisconnectReason reason ) {
            
            networkState = NetworkState.None;
            
            if ( reason == DisconnectReason.Timeout ) {
                _stateChanged?.Invoke( NetClientState.ConnectionTimedOut );
            }
            else if ( reason == DisconnectReason.KickedByHost ) {
                _stateChanged?.Invoke( NetClientState.HostKicked );
            }
            else if ( reason == DisconnectReason.HostDisconnected ) {
                _stateChanged?.Invoke( NetClientState.HostLeft );
            }
            else {
                _stateChanged?.Invoke( NetClientState.Disconnected );
            }
        }
        
        private void OnSteamConnected() {
            networkState = NetworkState.Client;
            _stateChanged?.Invoke( NetClientState.Connected );
        }

    }
}
