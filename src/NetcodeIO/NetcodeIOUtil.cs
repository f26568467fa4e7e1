/*
 * Builds a ClientConnection from a Netcode.IO RemoteClient's id and user data; the host connector
 * calls it for every queued event.
 */
using NetcodeIO.NET;

namespace BelviFen.NetcodeIO
{
    static class NetcodeIOUtil
    {
        public static ClientConnection CreateClientConnection(RemoteClient remoteClient)
        {
            return new ClientConnection(remoteClient.ClientID, remoteClient.UserData);
        }
    }
}
