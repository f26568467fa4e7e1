/*
 * Settings for hosting in-process, holding a host id and a client count.
 */
namespace BelviFen
{
    public partial class DummyHostSettings : IHostSettings
    {
        public string HostID;
        public int NumClients;

        public override string ToString() {
            return "(in-process connection) " + HostID;
        }
    }
}
