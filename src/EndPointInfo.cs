/*
 * Per-endpoint figures: ping, frame advantage and a nested ConnectionInfo of link statistics.
 */
namespace BelviFen
{
    public struct EndPointInfo
    {
        public float ping;
        public int frameAdvantage;
        public ConnectionInfo connectionInfo;
    }
}
