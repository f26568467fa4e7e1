/*
 * Builds a log string of a size header, then up to maxBytes bytes as two-digit hex, with " ..."
 * appended when bytes were cut off.
 */
using System;
using System.Text;

namespace GGUtil
{
    public static class DebugUtil
    {
        /// <summary>
        /// Hex dump of the first min(size, maxBytes) bytes, for error logs.
        /// </summary>
        public static string GetMemoryString(byte[] bytes, int size, int maxBytes)
        {
            int count = Math.Min(size, maxBytes);
            var sb = new StringBuilder(count * 3 + 32);
            sb.Append("[").Append(size).Append(" bytes]");
            for (int i = 0; i < count; i++)
            {
                // A newline comes before each index divisible by 16, so 20 bytes print as a row of
                // 16 and a row of 4 under the header.
                sb.Append(i % 16 == 0 ? "\n" : " ").Append(bytes[i].ToString("X2"));
            }
            if (count < size) sb.Append(" ...");
            return sb.ToString();
        }
    }
}
