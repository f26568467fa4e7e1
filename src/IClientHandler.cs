/*
 * Client game handler combining prediction, network and record hooks with connection state
 * notifications.
 */
namespace BelviFen
{
    public interface IClientHandler : IPredictableHandler, INetworkHandler, IRecordableHandler
    {
        void OnStateChanged(NetClientState state);
    }
}
