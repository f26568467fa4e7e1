/*
 * Per-type command handler; HandleCommand receives the command and whether execution is a
 * prediction.
 */
namespace BelviFen
{
    public interface INetworkCommandHandler<T> : INetworkDataHandler where T : struct, INetworkCommand
    {
        void HandleCommand(T cmd, bool predicting);
    }
}
