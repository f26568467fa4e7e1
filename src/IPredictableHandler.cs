/*
 * Adds hooks to predict ahead, store predictable state and roll it back.
 */
namespace BelviFen
{
    public interface IPredictableHandler : INetworkHandler
    {
        void PredictAhead();
        void StorePredictableState();
        void RollbackPredictedState();
    }
}
