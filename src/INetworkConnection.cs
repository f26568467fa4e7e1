/*
 * Members shared by host and client transports: current state, a per-tick Update with elapsed
 * time, async disconnect, header size per QoS, and packet debug settings.
 */
using System.Threading.Tasks;

namespace BelviFen
{
    public interface INetworkConnection
    {
        NetworkState networkState { get; }
        
        void Update(float deltaTime);

        Task DisconnectAsync();
        int GetHeaderSizeInBytes(NetQosType qos);
        void SetDebugSettings(PacketDebugSettings settings);
        void ClearDebugSettings();
    }
}
