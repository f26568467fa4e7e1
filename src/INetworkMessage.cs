/*
 * Marker interface separating messages from commands; it adds nothing to INetworkData.
 */
namespace BelviFen
{
    public interface INetworkMessage : INetworkData
    {
    }
}
