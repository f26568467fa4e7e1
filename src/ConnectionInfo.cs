/*
 * Four link statistics; NetcodeIOHostConnector fills them from each client's reliable endpoint.
 */
namespace BelviFen
{
    public struct ConnectionInfo
    {
        public float ping;
        public float packetLossPercentage;
        public float sentKilobitsPerSec;
        public float receivedKilobitsPerSec;
    }
}
