/*
 * Write-side counterpart of IBitDeserializer. Integer writes take an explicit bit width, so values
 * can be packed into fewer bits than their full type. Byte arrays can be written whole or with a
 * given length.
 */
using System.Runtime.CompilerServices;

namespace BelviFen.Serialization { 
	public interface IBitSerializer { 
		int bitPosition { get; } 
		int bytesWritten { get; } 

		void Write<T>(T value) where T : struct; 
		void WriteNetSerializable<T>(T value) where T : struct, INetSerializable; 
		void WriteBytes(byte[] bytes); 
		void WriteBytes(byte[] bytes, int bytesLength); 

		void WriteBool(bool value); 
		void WriteInt(int value, int bits); 
		void WriteUInt(uint value, int bits); 
		void WriteLong(long value, int bits); 
		void WriteULong(ulong value, int bits); 
	} 

} 
