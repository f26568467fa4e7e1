/*
 * Pairs a simulated frame number with the checksum computed for it.
 */
namespace BelviFen
{
    struct FrameChecksum
    {
        public int simulatedFrame;
        public uint checksum;
    }
}
