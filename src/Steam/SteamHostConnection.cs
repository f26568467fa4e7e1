/*
 * Adapts a SteamP2PHost to IHostConnection. StartHostAsync creates a friends-only lobby, starts
 * the host on it and hooks the host's events, and Update must be called to pump the host. Each
 * Steam user that connects gets a ClientConnection and a ReliableMsgBuilder, stored in two
 * dictionaries that map in both directions. Reliable sends and large-data chunks go through the
 * builder. Incoming Unreliable payloads go straight to the packet callback, and all others go
 * through the builder, which either forwards them raw or reports a finished large message. The
 * debug and connection-info members return nothing useful.
 */
using BelviFen.NetcodeIO;
using BelviFen.Steam.Connection;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace BelviFen.Steam
{
    public class SteamHostConnection : BelviFen.IHostConnection
    {
        public ConnectionLogLevel logLevel { get; set; }

        public NetworkState networkState { get; private set; } = NetworkState.None;


        /// <summary>
        /// Pairs a Steam id with the builder that tracks that client's reliable and large-message
        /// state.
        /// </summary>
        private struct SteamClientData
        {
            public SteamId Client;
            public ReliableMsgBuilder MsgBuilder;
        }

        private SteamP2PHost _host;
        private Lobby? _activeLobby;

        private Action<ClientConnection> _clientConnected;
        private Action<ClientConnection> _clientDisconnected;
        private Action<ClientConnection, uint, byte[], int> _receivedLargeData;
        private Action<ClientConnection, byte[], int, NetQosType> _receivedData;

        /// <summary>
        /// Both maps change together: entries are added in OnSteamClientConnected and removed in
        /// OnSteamClientDisconnected.
        /// </summary>
        private Dictionary<ClientConnection, SteamClientData> _connectionSteamMap = new Dictionary<ClientConnection, SteamClientData>();
        private Dictionary<SteamId, ClientConnection> _steamConnectionMap = new Dictionary<SteamId, ClientConnection>();

        public Lobby? activeLobby => _activeLobby;

        public void ClearDebugSettings()
        {
        }

        public void DebugDropNextPacket(ClientConnection client)
        {
        }

        public async Task DisconnectAsync()
        {
            bool clientConnected = _host.hasRemoteClients;

            // The lobby is left before the host is stopped. Update then skips pumping because
            // _host is null.
            _activeLobby?.Leave();

            _host.Stop();
            _host = null;

            networkState = NetworkState.None;

            // Awaiting an already completed task does not yield, so this method finishes
            // synchronously.
            await Task.CompletedTask;
        }

        public ConnectionInfo GetConnectionInfo(ClientConnection client)
        {
            return default(ConnectionInfo);
        }

        public int GetHeaderSizeInBytes(NetQosType qos)
        {
            switch (qos)
            {
                // Only Reliable packets carry the builder's header. Unreliable types are sent raw
                // and add 0 bytes.
                case NetQosType.Reliable:
                    return ReliableMsgBuilder.HEADER_SIZE;
            }

            return 0;
        }

        public float GetLargeDataPercentage(ClientConnection client)
        {
            // This and the next two members index the map directly, so an unknown client throws
            // KeyNotFoundException.
            return _connectionSteamMap[client].MsgBuilder.GetLargeDataPercentage();
        }

        public uint GetReceivingLargeDataId(ClientConnection client)
        {
            return _connectionSteamMap[client].MsgBuilder.GetReceivingLargeDataId();
        }

        public bool IsReceivingLargeData(ClientConnection client)
        {
            return _connectionSteamMap[client].MsgBuilder.IsReceivingLargeData();
        }

        public void KickClient(ClientConnection client, DisconnectReason reason)
        {
            if(!_connectionSteamMap.TryGetValue(client, out SteamClientData data))
            {
                Debug.LogError("Tried to kick client but connection could not be found, maybe client disconnected?");
                return;
            }

            // The map entries are not removed here. They are removed only when the host raises
            // OnClientDisconnected.
            _host.DisconnectClient(data.Client, reason);
        }

        public void RegisterOnClientConnected(Action<ClientConnection> callback)
        {
            // Each Register method replaces the stored callback, so only the last one registered
            // is called.
            _clientConnected = callback;
        }

        public void RegisterOnClientDisconnected(Action<ClientConnection> callback)
        {
            _clientDisconnected = callback;
        }

        public void RegisterOnReceivedLargeData(Action<ClientConnection, uint, byte[], int> callback)
        {
            _receivedLargeData = callback;
        }

        public void RegisterReceivedPacket(Action<ClientConnection, byte[], int, NetQosType> callback)
        {
            _receivedData = callback;
        }

        public void SendLargeData(ClientConnection client, uint id, byte[] data, int dataSize)
        {
            SteamClientData steamData = _connectionSteamMap[client];

            // The builder sets chunkCount. A single scratch buffer of MAX_DATA_STREAM_SIZE is
            // allocated per call and reused for each chunk, and every chunk is sent Reliable.
            steamData.MsgBuilder.BeginLargeMsg(data, dataSize, 0, id, out int chunkCount);

            byte[] largeChunkBuffer = new byte[NetcodeIOGlobal.MAX_DATA_STREAM_SIZE];

            for (int i = 0; i < chunkCount; i++)
            {
                int chunkSize = steamData.MsgBuilder.PopulateLargeChunk(data, dataSize, largeChunkBuffer, i);

                _host.SendPayload(steamData.Client, largeChunkBuffer, chunkSize, P2PSend.Reliable);
            }
        }

        public void SendPacket(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            SteamClientData steamData = _connectionSteamMap[client];
            SteamId clientId = steamData.Client;

            switch (qos)
            {
                case NetQosType.Reliable:
                    // The builder is told about the message, and then the packet is sent as given.
                    steamData.MsgBuilder.BeginNormalMsg(packet, packetSize, 0);

                    _host.SendPayload(clientId, packet, packetSize, P2PSend.Reliable);
                    return;

                case NetQosType.Unreliable:
                    _host.SendPayload(clientId, packet, packetSize, P2PSend.Unreliable);
                    break;

                case NetQosType.UnreliableOrdered:
                    // The warning is logged on every send of this qos. A qos without a case here
                    // sends nothing.
                    Debug.LogWarning("Trying to send UnreliableOrdered packet over Steam layer but Steam has no direct mapping to this QOS type, ordering may not be guaranteed!!");
                    _host.SendPayload(clientId, packet, packetSize, P2PSend.Unreliable);
                    break;
            }
        }

        public void SetDebugSettings(PacketDebugSettings settings)
        {
        }

        public async Task<bool> StartHostAsync(IHostSettings hostSettings)
        {
            // A null argument is not SteamHostSettings, so the GetType call in the message then
            // throws NullReferenceException.
            if (!(hostSettings is SteamHostSettings))
            {
                throw new ArgumentException("Expecting SteamHostSettings but got " + hostSettings.GetType().Name);
            }

            _activeLobby = await StartLobby();

            // When the lobby cannot be created, no host is made and false is returned.
            if (_activeLobby == null)
            {
                return false;
            }

            _host = new SteamP2PHost();

            // The handlers are attached before Start, so any events Start raises reach them.
            _host.OnClientConnected += OnSteamClientConnected;
            _host.OnClientDisconnected += OnSteamClientDisconnected;
            _host.OnClientPayloadReceived += OnSteamClientPayloadReceived;

            _host.Start(_activeLobby.Value);

            _connectionSteamMap.Clear();

            networkState = NetworkState.Host;

            await Task.CompletedTask;

            return true;
        }

        public void Update(float deltaTime)
        {
            if(_host != null)
            {
                _host.Update(deltaTime);
            }
        }

        private async Task<Lobby?> StartLobby()
        {
            // Requests a lobby for up to 100 members. The whole call can return null, which is
            // reported as a failure.
            var lobbyCreateResult = await SteamMatchmaking.CreateLobbyAsync(100);

            if (lobbyCreateResult != null && lobbyCreateResult.Value.result == Result.OK)
            {
                lobbyCreateResult?.lobby?.SetFriendsOnly();
                // Records this user's own Steam id as the lobby's game server.
                lobbyCreateResult?.lobby?.SetGameServer(SteamClient.SteamId);
                Debug.Log(string.Format("Created lobby successfully. ID: {0}", lobbyCreateResult?.lobby?.Id));

            }
            else
            {
                Debug.LogError(string.Format("Failed to create Steam lobby! Result: {0}", lobbyCreateResult?.result));
            }

            return lobbyCreateResult?.lobby;
        }

        private void OnSteamClientPayloadReceived(SteamId sender, P2PSend qos, byte[] payload, int length)
        {
            // Payloads from senders without a ClientConnection are dropped without logging.
            if(!_steamConnectionMap.TryGetValue(sender, out ClientConnection client))
            {
                return;
            }

            if(!_connectionSteamMap.TryGetValue(client, out SteamClientData data))
            {
                Debug.LogError(string.Format("Got payload from steam client {0} but there is no SteamClientData in the connection map", sender));
                return;
            }

            switch (qos)
            {
                case P2PSend.Unreliable:
                    _receivedData?.Invoke(client, payload, length, NetQosType.Unreliable); // Steam's Unreliable is unreliable and unordered, and the host manager takes commands, quality reports and checksums only as Unreliable
                    break;

                default:
                    ReliableReceiveResult reliableResult = data.MsgBuilder.ReceivedReliableDatagram(payload, length);

                    switch (reliableResult)
                    {
                        // Builder results other than the two handled cases forward nothing. For
                        // example, a chunk that does not yet complete a large message produces no
                        // callback.
                        case ReliableReceiveResult.SendAsNormal: // We still want to forward this RAW because most of NetcodeIO code path go through reliable msgs
                            _receivedData?.Invoke(client, payload, length, NetQosType.Reliable);
                            break;

                        case ReliableReceiveResult.SendLargeData:
                            // The full length of the large buffer is passed as the size. The
                            // builder is cleared right after, so the next large message starts
                            // from an empty state.
                            _receivedLargeData?.Invoke(client, data.MsgBuilder.GetReceivingLargeDataId(), data.MsgBuilder.largeMsgBuffer, data.MsgBuilder.largeMsgBuffer.Length);
                            data.MsgBuilder.Clear();
                            break;
                    }
                    break;
            }
        }

        private void OnSteamClientDisconnected(SteamId client, DisconnectReason reason)
        {
            // The indexer throws KeyNotFoundException for an unknown id. The callback runs before
            // the entries are removed, so it can still query this client.
            ClientConnection clientConnection = _steamConnectionMap[client];

            _clientDisconnected?.Invoke(clientConnection);

            _connectionSteamMap.Remove(clientConnection);
            _steamConnectionMap.Remove(client);
        }

        private void OnSteamClientConnected(SteamId client)
        {
            // The connection's id is the 64-bit Steam id, given with an empty byte array.
            ClientConnection clientConnection = new ClientConnection(client.Value, new byte[0]);

            SteamClientData data = new SteamClientData()
            {
                Client = client,
                MsgBuilder = new ReliableMsgBuilder()
            };

            // Dictionary.Add throws ArgumentException if the same Steam user connects again
            // without disconnecting first.
            _connectionSteamMap.Add(clientConnection, data);
            _steamConnectionMap.Add(client, clientConnection);

            // Raised after both maps are filled, so the handler can send to the new client at
            // once.
            _clientConnected?.Invoke(clientConnection);
        }
    }
}
