/*
 * A growable byte buffer for building and parsing Steam P2P messages, with a write end at
 * BufferSize and a separate read position over the same array. Numbers are stored little-endian,
 * strings as an int32 count followed by two bytes per UTF-16 code unit, and byte blocks either raw
 * or behind an int32 length prefix. Every read is checked against the written size and throws
 * EndOfStreamException rather than return bytes past it. Instances come from NetObjectPool:
 * Dispose hands one back, and ReleasedToPool resets both positions while keeping the grown array
 * for reuse.
 */
using System;

namespace BelviFen.Steam.Connection
{
    public class SteamMessageBuffer : IDisposable, INetObjectPoolable
    {
        /// <summary>
        /// Only the first BufferSize bytes are valid; after growth the array is usually longer, and
        /// it keeps old bytes after Clear.
        /// </summary>
        public byte[] Buffer { get; private set; }
        public int BufferSize { get; private set; }

        public bool isInPool { get; set; }
        public GGUtil.GGDisposeSentinel sentinel { get; set; }

        /// <summary>
        /// Next byte to read; reads run from 0 up to BufferSize, independent of writes, which
        /// append at BufferSize.
        /// </summary>
        private int _readPos;

        public SteamMessageBuffer()
        {
            // Starting at 4 bytes means the length is never 0, which lets the doubling in
            // EnsureCapacity terminate.
            Buffer = new byte[4];
            BufferSize = 0;
            _readPos = 0;
        }

        public void Dispose()
        {
            NetObjectPool<SteamMessageBuffer>.Release(this);
        }

        /// <summary>
        /// Resets positions only; the old bytes stay in place until later writes overwrite them.
        /// </summary>
        public void Clear()
        {
            _readPos = 0;
            BufferSize = 0;
        }

        public void Write(byte val)
        {
            EnsureCapacity(BufferSize + 1);
            Buffer[BufferSize++] = val;
        }

        public void Write(ushort val)
        {
            EnsureCapacity(BufferSize + 2);
            Buffer[BufferSize++] = (byte)(val & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 8) & 0xff);
        }

        /// <summary>
        /// Negative values work because the mask after the shift keeps the two's-complement bits:
        /// -2 is written as 0xFE, then 0xFF.
        /// </summary>
        public void Write(short val)
        {
            EnsureCapacity(BufferSize + 2);
            Buffer[BufferSize++] = (byte)(val & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 8) & 0xff);
        }

        public void Write(uint val)
        {
            EnsureCapacity(BufferSize + 4);
            Buffer[BufferSize++] = (byte)(val & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 8) & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 16) & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 24) & 0xff);
        }

        public void Write(int val)
        {
            EnsureCapacity(BufferSize + 4);
            Buffer[BufferSize++] = (byte)(val & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 8) & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 16) & 0xff);
            Buffer[BufferSize++] = (byte)((val >> 24) & 0xff);
        }

        public void Write(char val)
        {
            this.Write((ushort)val);
        }

        /// <summary>
        /// Writes an int32 count of UTF-16 code units, then two bytes per unit, so "ab" takes 4 + 4
        /// = 8 bytes.
        /// </summary>
        public void Write(string val)
        {
            this.Write(val.Length);
            for (int i = 0; i < val.Length; ++i)
            {
                this.Write(val[i]);
            }
        }

        /// <summary>
        /// This is the length-prefixed form that ReadBuffer and ReadBufferInto expect; WriteBytes
        /// writes the same bytes with no prefix.
        /// </summary>
        public void Write(byte[] buff, int length)
        {
            this.Write(length);
            this.WriteBytes(buff, length);
        }

        public void WriteBytes(byte[] buff, int length)
        {
            EnsureCapacity(BufferSize + length);
            for (int i = 0; i < length; ++i)
            {
                Buffer[BufferSize++] = buff[i];
            }
        }

        public byte ReadByte()
        {
            EnsureReadable(1);
            return Buffer[_readPos++];
        }

        public UInt16 ReadUInt16()
        {
            EnsureReadable(2);
            // C# evaluates operands left to right, so the first byte read becomes the low byte,
            // matching the write order.
            return (UInt16)(Buffer[_readPos++] | Buffer[_readPos++] << 8);
        }

        public Int16 ReadInt16()
        {
            EnsureReadable(2);
            // Casting back to Int16 restores the sign: the bytes 0xFE, 0xFF give 0xFFFE, which is
            // -2.
            return (Int16)(Buffer[_readPos++] | Buffer[_readPos++] << 8);
        }

        public UInt32 ReadUInt32()
        {
            EnsureReadable(4);
            return (UInt32)(Buffer[_readPos++] | Buffer[_readPos++] << 8 |
                Buffer[_readPos++] << 16 | Buffer[_readPos++] << 24);
        }

        public Int32 ReadInt32()
        {
            EnsureReadable(4);
            return Buffer[_readPos++] | Buffer[_readPos++] << 8 |
                Buffer[_readPos++] << 16 | Buffer[_readPos++] << 24;
        }

        public char ReadChar()
        {
            return (char)ReadUInt16();
        }

        /// <summary>
        /// Each char takes two bytes, so the count is capped at half the remaining bytes: with 7
        /// bytes left after the prefix, at most 3 chars are allowed. A negative or larger count
        /// throws, with the prefix already consumed.
        /// </summary>
        public string ReadString()
        {
            int length = ReadInt32();
            if (length < 0 || length > (BufferSize - _readPos) / 2)
            {
                throw new System.IO.EndOfStreamException("String length exceeds the remaining message data");
            }
            var chars = new char[length];

            for (int i = 0; i < length; i++)
            {
                chars[i] = this.ReadChar();
            }

            return new string(chars);
        }

        public byte[] ReadBuffer()
        {
            int length = this.ReadInt32();
            EnsureReadable(length);
            var buffer = new byte[length];

            for (int i = 0; i < length; ++i)
            {
                buffer[i] = Buffer[_readPos++];
            }

            return buffer;
        }

        /// <summary>
        /// Copies into the caller's array and returns the count; the readable check runs before the
        /// destination-size check, and either failure leaves the prefix consumed.
        /// </summary>
        public int ReadBuffer(byte[] dest)
        {
            int length = this.ReadInt32();
            EnsureReadable(length);
            if (length > dest.Length)
            {
                throw new System.IO.EndOfStreamException("Buffer length exceeds the destination size");
            }

            for (int i = 0; i < length; ++i)
            {
                dest[i] = Buffer[_readPos++];
            }

            return length;
        }

        public byte[] ReadBytes(int len)
        {
            EnsureReadable(len);
            var bytes = new byte[len];

            for (int i = 0; i < len; i++)
            {
                bytes[i] = Buffer[_readPos++];
            }

            return bytes;
        }

        public void ReadBytes(byte[] dest, int len)
        {
            EnsureReadable(len);
            for (int i = 0; i < len; i++)
            {
                dest[i] = Buffer[_readPos++];
            }
        }

        /// <summary>
        /// Moves one length-prefixed block into dst, appending after whatever dst already holds.
        /// </summary>
        public void ReadBufferInto(SteamMessageBuffer dst)
        {
            int length = this.ReadInt32();
            EnsureReadable(length);
            for (int i = 0; i < length; ++i)
            {
                dst.Write(Buffer[_readPos++]);
            }
        }

        /// <summary>
        /// Runs before any position change, so a failed fixed-size read leaves _readPos where it
        /// was.
        /// </summary>
        private void EnsureReadable(int count)
        {
            if (count < 0 || count > BufferSize - _readPos)
            {
                throw new System.IO.EndOfStreamException("Read exceeds the remaining message data");
            }
        }

        /// <summary>
        /// Doubles the current length until it fits: with a 4-byte array and 10 bytes needed, the
        /// size goes 4, 8, 16, and the existing bytes are copied across.
        /// </summary>
        private void EnsureCapacity(int newCapacity)
        {
            int size = Buffer.Length;
            if (size >= newCapacity)
            {
                return;
            }

            while (size < newCapacity)
            {
                size <<= 1;
            }

            byte[] newBuf = new byte[size];
            System.Buffer.BlockCopy(Buffer, 0, newBuf, 0, Buffer.Length);
            Buffer = newBuf;
        }

        public void ReleasedToPool() { this.Clear(); }
    }
}
