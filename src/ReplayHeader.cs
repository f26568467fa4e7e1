/*
 * Holds serialized world-state and game-header bytes. Empty gives zero-length arrays rather than
 * nulls.
 */
namespace BelviFen
{
    public struct ReplayHeader
    {
        public byte[] worldStateBytes;
        public byte[] gameHeaderBytes;

		public static ReplayHeader Empty() {
			return new ReplayHeader {
				worldStateBytes = new byte[0],
				gameHeaderBytes = new byte[0],
			};
		}
	}
}
