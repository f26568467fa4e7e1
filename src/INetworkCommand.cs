/*
 * Network data marked as a command, reporting whether it is predicted.
 */
namespace BelviFen
{
    public interface INetworkCommand : INetworkData
    {
        bool isPredicted { get; }
    }
}
