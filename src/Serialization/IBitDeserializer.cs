/*
 * Read-side contract for bit-level deserialization. It reports progress in both bytes and bits,
 * and each integer read takes the caller's chosen bit width.
 */
using System.Runtime.CompilerServices;

namespace BelviFen.Serialization { 
	public interface IBitDeserializer { 
		int bytesRead { get; } 
		int bitPosition { get; } 

		T Read<T>() where T : struct; 
		void ReadBytes(byte[] bytes, int bytesLength); 
		T ReadNetSerializable<T>() where T : struct, INetSerializable; 
		bool ReadBool(); 
		int ReadInt(int bits); 
		uint ReadUInt(int bits); 
		long ReadLong(int bits); 
		ulong ReadULong(int bits); 
	} 
} 
