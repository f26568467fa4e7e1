/*
 * Request for an in-process connection, holding a host id and user data.
 */
namespace BelviFen
{
    public partial class DummyConnectionRequest : IConnectionRequest
    {
        public string HostID;
        public byte[] UserData;

        public override string ToString() {
            return "in-process connection";
        }
    }
}
