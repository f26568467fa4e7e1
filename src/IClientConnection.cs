/*
 * Contract for a client-side transport. ConnectToHostAsync turns a request into a
 * ClientConnection; after that, small packets go out through SendPacket with a quality-of-service
 * type, while big payloads go through SendLargeData and their arrival progress can be polled.
 * Incoming packets, state changes and finished large payloads reach the caller only through the
 * registered callbacks.
 */
using System;
using System.Threading.Tasks;

namespace BelviFen
{
    public interface IClientConnection : INetworkConnection
    {
        /// <summary>
        /// Connect to the server asynchronously
        /// </summary>
        Task<ClientConnection> ConnectToHostAsync(IConnectionRequest connection);

        void SendPacket(byte[] packet, int packetSize, NetQosType qos);
        
        bool IsReceivingLargeData();
        
        uint GetReceivingLargeDataId();
        
        float GetLargeDataPercentage();
        
        void SendLargeData(uint id, byte[] data, int dataSize);

        void RegisterOnStateChanged(Action<NetClientState> callback);
        void RegisterReceivedPacket(Action<byte[], int, NetQosType> callback);
        void RegisterOnReceivedLargeData(Action<uint, byte[], int> callback);

        ConnectionInfo GetConnectionInfo();
        void DebugDropNextPacket();
    }
}
