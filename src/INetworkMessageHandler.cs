/*
 * Per-type message handler; HandleMessage receives each message of type T.
 */
namespace BelviFen
{
    public interface INetworkMessageHandler<T> : INetworkDataHandler where T : struct, INetworkMessage
    {
        void HandleMessage(T msg);
    }
}
