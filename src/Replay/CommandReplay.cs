/*
 * Plain data and header structs for command replays. A data header's type separates Frame entries
 * from the End entry. Frames carry a command list and an optional checksum, and world records
 * carry raw bytes tagged with a frame and a checksum.
 */
namespace BelviFen.Replay { 
	internal struct CommandReplayDataHeader { 
		public CommandReplayDataType type; 
	} 

	/// <summary>
	/// Byte-backed, so the entry type costs one byte in CommandReplayDataHeader.
	/// </summary>
	internal enum CommandReplayDataType : byte { 
		Frame, 
		End, 
	} 

	internal struct CommandReplayEndHeader { 
		public uint lastFrameChecksum; 
	} 

	internal struct CommandReplayFrame { 
		public bool hasChecksum; 
		public uint checksum; 
		public CmdList cmds; 
	} 

	internal struct CommandReplayFrameHeader { 
		public uint lastFrameChecksum; 
		public int cmdCount; 
	} 

	internal struct CommandReplayWorld { 
		public byte[] worldData; 
		public uint worldChecksum; 
		public int worldFrame; 
	} 

	internal struct CommandReplayWorldHeader { 
		public int worldSize; 
		public int worldFrame; 
		public uint worldChecksum; 
	} 
} 
