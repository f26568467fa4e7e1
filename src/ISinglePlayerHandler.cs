/*
 * Adds no members; it joins two handler interfaces into one type.
 */
namespace BelviFen
{
    public interface ISinglePlayerHandler : INetworkHandler, IRecordableHandler
    {
    }
}
