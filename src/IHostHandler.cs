/*
 * Host game handler: prediction, network and record hooks plus client connect, disconnect and
 * readiness checks.
 */
namespace BelviFen
{
    public interface IHostHandler : IPredictableHandler, INetworkHandler, IRecordableHandler
    {
        void OnClientConnected(ClientConnection client);
        void OnClientDisconnected(ClientConnection client);
        bool IsClientFullyConnected(ClientConnection client);
    }
}
