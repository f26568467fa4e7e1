/*
 * Wrappers over Buffer.BlockCopy taking the destination first, with omitted offsets being 0.
 */
using System;

namespace GGUtil
{
    public static class MemUtil
    {
        public static void MemCpy(byte[] dst, byte[] src, int count)
        {
            Buffer.BlockCopy(src, 0, dst, 0, count);
        }

        public static void MemCpy(byte[] dst, byte[] src, int dstOffset, int count)
        {
            Buffer.BlockCopy(src, 0, dst, dstOffset, count);
        }

        /// <summary>
        /// dstOffset comes before srcOffset, the reverse of BlockCopy.
        /// </summary>
        public static void MemCpy(byte[] dst, byte[] src, int dstOffset, int srcOffset, int count)
        {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, count);
        }
    }
}
