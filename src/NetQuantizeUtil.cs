/*
 * Maps a float in a min..max range to an unsigned integer of a given bit count and back, with the
 * QuantizeParams overloads forwarding to the explicit-range versions.
 */
using BelviFen.NetDebug;
using BelviFen.Serialization;

namespace BelviFen
{
	public struct QuantizeParams
	{
		public float min;
		public float max;
		public int bits;

		public QuantizeParams(float min, float max, int bits)
		{
			this.min = min;
			this.max = max;
			this.bits = bits;
		}
	}

	public static class NetQuantizeUtil
	{
		public static uint Quantize(float value, QuantizeParams quantizeParams)
		{
			return Quantize(value, quantizeParams.min, quantizeParams.max, quantizeParams.bits);
		}

		public static uint Quantize(float value, float min, float max, int bitLength)
		{
			// Scales the offset into 2^bitLength steps and the cast truncates, so min 0, max 10
			// and 4 bits turn 5 into 0.5 * 16 = 8.
			var quantized = ((value - min) / (max - min)) * (uint)(1 << bitLength);
			return (uint)quantized;
		}

		public static float Unquantize(uint value, QuantizeParams quantizeParams)
		{
			return Unquantize(value, quantizeParams.min, quantizeParams.max, quantizeParams.bits);
		}

		public static float Unquantize(uint value, float min, float max, int bitLength)
		{
			// Divides by the same 2^bitLength, so 8 with 4 bits over 0..10 gives 8 / 16 * 10 + 0 =
			// 5.
			var fraction = ((float)value / (uint)(1 << bitLength));
			return fraction * (max - min) + min;
		}
	}
}
