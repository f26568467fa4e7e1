/*
 * Declares an empty interface with no members.
 */
namespace BelviFen
{
    public interface INetworkDataHandler
    {
    }
}
