/*
 * Small header structs that frame serialized packets. An unreliable header's subtype names the
 * payload kind. Command headers give a start or local frame and a command count. Checksum and
 * mismatch headers carry frame numbers and counts.
 */
using GGUtil;

namespace BelviFen.Serialization { 
	internal struct ChecksumFrameHeader { 
		public int checksumFrame; 
	} 

	internal struct ChecksumHeader { 
		public uint checksum; 
	} 

	internal struct ChecksumTypeHeader { 
		public int checksumType; 
	} 

	internal struct CommandsHeader { 
		public int startFrame; 
		/// <summary>
		/// numOfCmds is a byte, so one header can count at most 255 commands.
		/// </summary>
		public byte numOfCmds; 
	} 

	internal struct FrameCommandHeader { 
		public FrameCommandState state; 
		public byte numOfCmds; 
	} 

	internal enum FrameCommandState : byte { 
		None, 
		Normal, 
	} 

	internal struct FromClientCommandsHeader { 
		public int localFrame; 
	} 

	internal struct FromHostCommandsHeader { 
		public int localFrame; 
		public FrameChecksum frameChecksum; 
	} 

	internal struct MismatchHeader { 
		public int mismatchFrame; 
		public int numberOfChecksums; 
		public int numberOfTypes; 
	} 

	/// <summary>
	/// Byte-backed, so the subtype costs one byte in UnreliableHeader.
	/// </summary>
	internal enum PacketSubType : byte { 
		Commands, 
		QualityReport, 
		QualityReply, 
		ChecksumMismatch, 
		InputBufferResize, 
	} 

	internal struct UnreliableHeader { 
		public PacketSubType subType; 
	} 
} 
