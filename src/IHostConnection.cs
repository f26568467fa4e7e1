/*
 * Contract for a host-side transport serving many clients, each identified by a ClientConnection.
 * StartHostAsync builds the transport from settings; the Netcode.IO implementation reports true
 * once its server is started. Sends, large-data queries, kicks and statistics all name the target
 * client, while connects, disconnects, packets and finished large payloads reach the game only
 * through registered callbacks, which that implementation raises from Update.
 */
using System;
using System.Threading.Tasks;

namespace BelviFen
{
    public interface IHostConnection : INetworkConnection
    {
        ConnectionLogLevel logLevel { get; set; }
        Task<bool> StartHostAsync(IHostSettings hostSettings);
        void SendPacket(ClientConnection client, byte[] packet, int packetSize, NetQosType qos);
        bool IsReceivingLargeData(ClientConnection client);
        uint GetReceivingLargeDataId(ClientConnection client);
        float GetLargeDataPercentage(ClientConnection client);
        void SendLargeData(ClientConnection client, uint id, byte[] data, int dataSize);
        void KickClient(ClientConnection client, DisconnectReason reason);
        void RegisterOnClientConnected(Action<ClientConnection> callback);
        void RegisterOnClientDisconnected(Action<ClientConnection> callback);
        void RegisterReceivedPacket(Action<ClientConnection, byte[], int, NetQosType> callback);
        void RegisterOnReceivedLargeData(Action<ClientConnection, uint, byte[], int> callback);
        
        ConnectionInfo GetConnectionInfo(ClientConnection client);
        void DebugDropNextPacket(ClientConnection client);
    }
}
