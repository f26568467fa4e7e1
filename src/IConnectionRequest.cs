/*
 * Factory that turns connection request data into a client transport.
 */
namespace BelviFen
{
    public interface IConnectionRequest
    {
        IClientConnection CreateClientConnection();
    }
}
