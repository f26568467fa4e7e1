using BelviFen.NetDebug;
using BelviFen.Serialization;

namespace BelviFen
{
	public static class NetSerializationBufferExtensions
	{
		public static void EncodeVariableLengthUnsigned(this ref NetSerializationBuffer buffer, uint value, int shortBitLength, int longBitLength)
		{
			// A 1-bit flag chooses the width. With short 4, values 0 to 15 cost 5 bits, and larger
			// values cost 1 + long bits.
			if (value < 1 << shortBitLength)
			{
				buffer.WriteBool(false);
				buffer.WriteUInt(value, shortBitLength);
			}
			else
			{
				buffer.WriteBool(true);
				buffer.WriteUInt(value, longBitLength);
			}
		}

		public static uint DecodeVariableLengthUnsigned(this ref NetDeserializationBuffer buffer, int shortBitLength, int longBitLength)
		{
			return buffer.ReadBool() ? buffer.ReadUInt(longBitLength) : buffer.ReadUInt(shortBitLength);
		}

		/// <summary>
		/// Encodes an enum with the least bits needed to send the enum. Up to longBitLength.
		/// If the length of the short bit length for an enum is too long (trying to encode an enum with 20-40 values use 5-6 shortBitsLength)
		/// </summary>
		/// <param name="value">Max value possible is (1 << longBitLength) - (1 << shortBitLength) </param>
		/// <param name="shortBitLength">Should be comfortably fit 50-75% of your enums</param>
		/// <param name="longBitLength">Should be the smallest number that will accommodate all possible values of your enum</param>
		public static void EncodeVariableLengthEnum(this ref NetSerializationBuffer buffer, uint value, int shortBitLength, int longBitLength)
		{
			// The all-ones short code is kept as an escape. With short 3, values 0 to 6 use 3
			// bits; 7 and up write 7, then value minus 7 in the remaining bits.
			var shortMax = (1u << shortBitLength) - 1;
			if (value < shortMax)
			{
				buffer.WriteUInt(value, shortBitLength);
			}
			else
			{
				buffer.WriteUInt(shortMax, shortBitLength);
				buffer.WriteUInt(value - shortMax, longBitLength - shortBitLength);
			}
		}

		public static uint DecodeVariableLengthEnum(this ref NetDeserializationBuffer buffer, int shortBitLength, int longBitLength)
		{
			var shortMax = (1u << shortBitLength) - 1;
			var value = buffer.ReadUInt(shortBitLength);
			if (value < shortMax)
			{
				return value;
			}

			var remainder = buffer.ReadUInt(longBitLength - shortBitLength);
			// Adds the escape value back on, to match the encoder's subtraction.
			return shortMax + remainder;
		}
	}
}
