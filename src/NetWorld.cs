/*
 * Plain result structs for a world download and a catch-up, plus per-frame checksum data; each
 * static failed field is never assigned, so its succeeded flag is false.
 */
using System.Collections.Generic;

namespace BelviFen
{
	public struct NetWorldDownloadResult
	{
		public bool succeeded;
		public byte[] world;

		public static NetWorldDownloadResult failed;
	}

	public struct NetCatchupResult
	{
		public bool succeeded;

		public static NetCatchupResult failed;
	}

	public struct FullChecksumData
	{
		public int frame;
		public uint worldChecksum;
		public Dictionary<int, uint> checksums;

		public override string ToString()
		{
			return string.Format("Frame: {0} World Checksum: {1}", frame, worldChecksum);
		}
	}
}
