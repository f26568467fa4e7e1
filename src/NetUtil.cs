/*
 * Bit and byte arithmetic helpers used by the serialization code, plus a constant-time list
 * removal that does not keep element order.
 */
using System.Collections.Generic;
using UnityEngine;
using GGUtil;

namespace BelviFen
{
    public class NetUtil : MonoBehaviour
    {
        public const int BITS_PER_BYTE = 8;
        public const int BITS_PER_SHORT = 16;
        public const int BITS_PER_INT = 32;
        public const int BITS_PER_LONG = 64;

        public static byte RotateBitsLeft(byte b, int count)
        {
            // Rotates within 8 bits. For example, 0x81 rotated left by 3 gives 0x0C. A count of 8
            // reduces to 0 and leaves the byte unchanged.
            count = count % BITS_PER_BYTE;
            return (byte)((b << count) | (b >> (BITS_PER_BYTE - count)));
        }
        public static byte RotateBitsRight(byte b, int count)
        {
            count = count % BITS_PER_BYTE;
            return (byte)((b >> count) | (b << (BITS_PER_BYTE - count)));
        }

        public static int GetBitsForInt(int num)
        {
            // Same formula as NetSerializationUtil.GetBitsForInt: num = 5 needs 3 bits.
            return Mathf.RoundToInt(Mathf.Log(Mathf.NextPowerOfTwo(num + 1), 2));
        }

        public static int GetBytesSpanning(int bits)
        {
            // Rounds up to whole bytes: 9 bits need 2 bytes, 8 bits need 1, and 0 bits need 0.
            return (bits + BITS_PER_BYTE - 1) / BITS_PER_BYTE;
        }

        public static T UnstableRemoveAt<T>(IList<T> l, int index)
        {
            // The last element moves into the removed slot. Removing the last element assigns it
            // to itself and then drops it.
            var ret = l[index];
            l[index] = l[l.Count - 1];
            l.RemoveAt(l.Count - 1);
            return ret;
        }

    }
}
