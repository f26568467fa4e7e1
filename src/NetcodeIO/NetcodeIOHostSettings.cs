/*
 * Netcode.IO form of host settings: the constructor copies a HostSettings struct field by field,
 * widening the protocol id from uint to ulong, and CreateHostConnection returns a new connector on
 * each call.
 */
using BelviFen.Connectors;

namespace BelviFen.NetcodeIO
{
    public class NetcodeIOHostSettings : IHostSettings
    {
        public string IPAddress;
        public int Port;
        public int NumClients;
        public ulong ProtocolID;
        public byte[] PrivateKey;

        public NetcodeIOHostSettings(HostSettings settings)
        {
            IPAddress = settings.ipAddress;
            Port = settings.port;
            NumClients = settings.numOfClients;
            ProtocolID = settings.protocolId;
            // The key array is shared, not copied, and StartHostAsync writes a new array back here
            // when it is null.
            PrivateKey = settings.privateKey;
        }

        public IHostConnection CreateHostConnection()
        {
            return new NetcodeIOHostConnector();
        }

        public override string ToString()
        {
            return $"(Netcode.IO) {IPAddress}:{Port}";
        }
    }
}
