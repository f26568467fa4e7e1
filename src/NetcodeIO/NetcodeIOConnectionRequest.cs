/*
 * Holds the settings a Netcode.IO connect needs, copied from ClientSettings together with a client
 * ID, and creates the connector that reads them; a client ID of 0 makes the connector generate a
 * random one.
 */
namespace BelviFen.NetcodeIO
{
    public class NetcodeIOConnectionRequest : IConnectionRequest
    {
        public string IPAddress;
        public int Port;
        public byte[] UserData;

        public ulong ProtocolID;
        public byte[] PrivateKey;
        public ulong clientId;

        public NetcodeIOConnectionRequest(ClientSettings settings, ulong clientId)
        {
            IPAddress = settings.ipAddress;
            Port = settings.port;
            UserData = settings.userData;
            this.ProtocolID = settings.protocolId;
            this.PrivateKey = settings.privateKey;
            this.clientId = clientId;
        }

        public IClientConnection CreateClientConnection()
        {
            return new NetcodeIOClientConnector();
        }

        public override string ToString()
        {
            return string.Format("(Netcode.IO) {0}:{1}", IPAddress, Port);
        }
    }
}
