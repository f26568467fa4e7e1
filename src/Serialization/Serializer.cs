using System;
using GGUtil;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using System.Diagnostics;

namespace BelviFen.Serialization {
  /// <summary>
  /// Stack allocated class that handles allocation/encoding/deserialization of bytes
  /// </summary>
  public struct NetDeserializationBuffer : IBitDeserializer {
    public static bool VERBOSE_LOGGING = false;

    NetSerializationMode _mode;
    byte[] _buffer;
    int _bitPosition; // Bit position that we are reading from
    /// <summary>
    /// Byte offset that only Byte mode reads from; Bit mode locates data through _bitPosition
    /// alone.
    /// </summary>
    int _position;
    int _bufferSize;

    /// <summary>
    /// Bit position that the buffer is going to read from
    /// </summary>
    public int bitPosition => _bitPosition;
    /// <summary>
    /// Underlying buffer in which we have our bits
    /// </summary>
    public byte[] buffer => _buffer;

    /// <summary>
    /// Whether or not we are drained of all data
    /// </summary>
    public bool isDone => (bytesRead >= _bufferSize);
    /// <summary>
    /// Total number of bytes we've read
    /// </summary>
    public int bytesRead => NetUtil.GetBytesSpanning(_bitPosition);

    public NetDeserializationBuffer(byte[] buffer, int bufferSize, NetSerializationMode mode = NetSerializationMode.Bit) {
      _mode = mode;
      // When serializing in byte mode, there is a chance that our backing byte array is larger
      // than what we actually have read to the buffer. So we copy the array that we actually 
      // filled, since we cannot keep track in the NetDeserializationBuffer why there will exist
      // a mismatch between the read amount and the backing array
      if (mode == NetSerializationMode.Bit) {
        // The caller's array is read in place, so it must not be reused or changed while this
        // buffer is being read.
        _buffer = buffer;
      } else {
        _buffer = new byte[bufferSize];
        MemUtil.MemCpy(_buffer, buffer, bufferSize);
      }
      _bitPosition = 0;
      _position = 0;
      // Bounds isDone, CanRead and VerifyHasSpace, while CheckReadable bounds against the array
      // length instead.
      _bufferSize = bufferSize;
    }
    /// <summary>
    /// Treats the whole array as data; a null array throws when its Length is read.
    /// </summary>
    public NetDeserializationBuffer(byte[] buffer, NetSerializationMode mode = NetSerializationMode.Bit) : this(buffer, buffer.Length, mode) { }

    #region Reading/Writing Values
    /// <summary>
    /// Reads a <typeparamref name="T"/> at the current <see cref="bitPosition"/> from our buffer, 
    /// incrementing the by the size of the structure
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public unsafe T Read<T>() where T : struct {
      // Byte mode copies raw struct memory, so the writer must have used the same mode, byte order
      // and layout of T.
      if (_mode == NetSerializationMode.Byte) {
        var size = UnsafeUtility.SizeOf<T>();
        CheckReadable(_position, size);
        fixed (byte* src = _buffer) {
          UnsafeUtility.CopyPtrToStructure(src + _position, out T value);
          _position += size;
          // Both positions advance so bytesRead and isDone stay correct in Byte mode.
          _bitPosition += (size * 8);
          return value;
        }
      } else {
        var size = UnsafeUtility.SizeOf<T>();
        // Worked: bitPosition 19 gives byte 2, bit offset 3.
        int bitOffsetFromByte = _bitPosition % 8;
        int posInBuffer = _bitPosition / 8;
        var value = default(T);

        var dst = (byte*)UnsafeUtility.AddressOf(ref value);
        if (bitOffsetFromByte == 0) {
          CheckReadable(posInBuffer, size);
          fixed (byte* src = _buffer) {
            UnsafeUtility.MemCpy(dst, src + posInBuffer, size);
          }
        } else {
          // If we are not byte-aligned, we must perform some shifting
          // of the bits
          byte firstBits = _buffer[posInBuffer];
          // The bits after the offset move to the top of firstBits, e.g. offset 3 leaves five
          // useful bits.
          firstBits <<= bitOffsetFromByte;

          // Offset 3 gives masks 0xF8 and 0x07: the top five bits come from the current byte, the
          // low three from the next one.
          byte firstByteMask = (byte)(0xff << bitOffsetFromByte);
          byte secondByteMask = (byte)~(firstByteMask);

          for (int i = 0; i < size; i++) {
            // Unaligned reads touch size + 1 source bytes, the last only partly.
            byte temp = NetUtil.RotateBitsLeft(_buffer[posInBuffer + i + 1], bitOffsetFromByte);

            byte msb = (byte)(firstBits & firstByteMask);
            byte lsb = (byte)(temp & secondByteMask);
            byte destVal = (byte)(msb | lsb);

            dst[i] = destVal;

            firstBits = temp;
          }
        }

        // Increment buffer pos as byte so bit offset refreshes next time Read is called on this buffer
        IncrementBufferPosition(size);
        return value;
      }
    }

    /// <summary>
    /// Reads <paramref name="bytesLength"/> bytes at the current <see cref="bitPosition"/>
    /// from our buffer into <paramref name="bytes"/>
    /// </summary>
    public unsafe void ReadBytes(byte[] bytes, int bytesLength) {
      // Rejects a negative length or one larger than the destination; a null destination throws on
      // its Length.
      if (bytesLength < 0 || bytesLength > bytes.Length) {
        throw new ArgumentOutOfRangeException(nameof(bytesLength));
      }

      if (_mode == NetSerializationMode.Byte) {
        CheckReadable(_position, bytesLength);
        MemUtil.MemCpy(bytes, _buffer, 0, _position, bytesLength);
        _position += bytesLength;
        _bitPosition += bytesLength * 8;
        return;
      }

      // Same shifting as Read<T>, applied to bytesLength bytes instead of a struct.
      int bitOffsetFromByte = _bitPosition % 8;
      int posInBuffer = _bitPosition / 8;

      fixed (byte* dst = bytes) {
        if (bitOffsetFromByte == 0) {
          CheckReadable(posInBuffer, bytesLength);
          fixed (byte* src = _buffer) {
            UnsafeUtility.MemCpy(dst, src + posInBuffer, bytesLength);
          }
        } else {
          // If we are not byte-aligned, we must perform some shifting
          // of the bits
          byte firstBits = _buffer[posInBuffer];
          firstBits <<= bitOffsetFromByte;

          byte firstByteMask = (byte)(0xff << bitOffsetFromByte);
          byte secondByteMask = (byte)~(firstByteMask);

          for (int i = 0; i < bytesLength; i++) {
            byte temp = NetUtil.RotateBitsLeft(_buffer[posInBuffer + i + 1], bitOffsetFromByte);

            byte msb = (byte)(firstBits & firstByteMask);
            byte lsb = (byte)(temp & secondByteMask);
            byte destVal = (byte)(msb | lsb);

            dst[i] = destVal;

            firstBits = temp;
          }
        }
      }

      // Increment buffer pos as byte so bit offset refreshes next time Read is called on this buffer
      IncrementBufferPosition(bytesLength);
    }

    /// <summary>
    /// Uses a custom method to deserialize the value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T ReadNetSerializable<T>() where T : struct, INetSerializable {
      // This buffer is passed by reference, so positions advanced inside DeserializeFrom carry
      // back to the caller.
      var n = new T();
      n.DeserializeFrom(ref this);
      return n;
    }
    #endregion

    #region Bits
    public bool ReadBool() {
      // Byte mode spends a whole byte per bool and treats any nonzero byte as true.
      if (_mode == NetSerializationMode.Byte) {
        var bVal = Read<byte>();
        if (bVal == 0) return false;
        return true;
      } else {
        // Find our current byte position, and offset from that byte position
        int bufferPos = _bitPosition / 8;
        int offsetFromByte = _bitPosition % 8;

        // Get our bit that we are reading
        byte checkBit = (byte)(128 >> offsetFromByte);
        // Bits are numbered from the most significant end: offset 0 tests 0x80, offset 7 tests
        // 0x01.
        byte val = (byte)(_buffer[bufferPos] & checkBit);

        // Increment our buffer pos by 1 bit
        IncrementBufferPositionBits(1);

        // Return bit value fetched from our bit operations
        return val > 0;
      }
    }

    public byte ReadByte(int bits) {
      // In Byte mode the bits argument is ignored and a full byte is read, so writer and reader
      // must agree on the mode.
      if (_mode == NetSerializationMode.Byte) {
        return Read<byte>();
      } else {
        return (byte)ReadUInt(bits);
      }
    }

    public int ReadInt(int bits) {
      if (_mode == NetSerializationMode.Byte) {
        return Read<int>();
      } else {
        // No sign extension happens, so a negative int round-trips only when bits is 32.
        return (int)ReadUInt(bits);
      }
    }

    public uint ReadUInt(int bits) {
      if (_mode == NetSerializationMode.Byte) {
        return Read<uint>();
      } else {
        // Bits are consumed most significant first. Worked: 10 bits at bitPosition 3 take the low
        // five bits of byte 0 as result bits 9-5, then the top five bits of byte 1 as bits 4-0.
        int bufferPos = _bitPosition / 8;
        int bitOffsetFromByte = _bitPosition % 8;
        int bitsRemaining = bits;
        uint result = 0;
        while (bitsRemaining > 0) {
          int bitsReadable = 8 - bitOffsetFromByte;
          // Positive overflow means more bytes follow, so this byte's bits move up; negative means
          // the value ends inside this byte and the right shift drops the trailing bits that
          // belong to the next field.
          int bitsWouldOverflow = bitsRemaining - bitsReadable;

          // Masks off the bits before the offset, e.g. offset 3 keeps 0x1F.
          uint temp = (uint)(_buffer[bufferPos] & (0xff >> bitOffsetFromByte));

          // Wind back by whatever bits we missed from overflowing
          if (bitsWouldOverflow > 0) temp <<= bitsWouldOverflow;
          else temp >>= -bitsWouldOverflow;

          result |= temp;

          // Decrement bits we have left
          bitsRemaining -= bitsReadable;

          // Following bytes are read from their first bit
          bitOffsetFromByte = 0;

          // We filled that byte, now we move to the next one
          bufferPos++;
        }

        // Move our bit position forward by the total number of bits
        IncrementBufferPositionBits(bits);
        return result;
      }
    }

    public long ReadLong(int bits) {
      if (_mode == NetSerializationMode.Byte) {
        return Read<long>();
      } else {
        // Same rule as ReadInt: a negative value round-trips only when bits is 64.
        return (long)ReadULong(bits);
      }
    }

    public ulong ReadULong(int bits) {
      if (_mode == NetSerializationMode.Byte) {
        return Read<ulong>();
      } else {
        // Same bit order and shifting as ReadUInt, with a 64-bit accumulator.
        int bufferPos = _bitPosition / 8;
        int bitOffsetFromByte = _bitPosition % 8;
        int bitsRemaining = bits;
        ulong result = 0;
        while (bitsRemaining > 0) {
          int bitsReadable = 8 - bitOffsetFromByte;
          int bitsWouldOverflow = bitsRemaining - bitsReadable;

          ulong temp = (ulong)(_buffer[bufferPos] & (0xff >> bitOffsetFromByte));

          // Wind back by whatever bits we missed from overflowing
          if (bitsWouldOverflow > 0) temp <<= bitsWouldOverflow;
          else temp >>= -bitsWouldOverflow;

          result |= temp;

          // Decrement bits we have left
          bitsRemaining -= bitsReadable;

          // Following bytes are read from their first bit
          bitOffsetFromByte = 0;

          // We filled that byte, now we move to the next one
          bufferPos++;
        }

        // Move our bit position forward by the total number of bits
        IncrementBufferPositionBits(bits);
        return result;
      }
    }
    #endregion

    #region Queries
    /// <summary>
    /// Checks if we can read the specified type <typeparamref name="T"/> from our
    /// buffer, if we do exceed our buffer
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public bool CanRead<T>() where T : struct {
      // Measured against _bufferSize, e.g. an int at bitPosition 33 in an 8-byte buffer needs 65
      // of 64 bits and fails.
      return ((UnsafeUtility.SizeOf<T>() * 8) + _bitPosition) <= (_bufferSize * 8);
    }
    #endregion

    #region Buffer Ops
    /// <summary>
    /// Increments our buffer position by the specified amount of bits
    /// </summary>
    /// <param name="bits"></param>
    public void IncrementBufferPositionBits(int bits) {
      _bitPosition += bits;
    }

    /// <summary>
    /// Increments our buffer bit position by the specified amount
    /// </summary>
    /// <param name="bytes"></param>
    public void IncrementBufferPosition(int bytes) {
      // Moves only the bit position; Byte-mode reads place data by _position, which this leaves
      // unchanged.
      _bitPosition += bytes * 8;
    }

    public void SetBitPosition(int newBitPosition) {
      // Like IncrementBufferPosition, this leaves _position unchanged.
      _bitPosition = newBitPosition;
    }

    /// <summary>
    /// Resets our bit and byte position, indicating that it is safe to read again from start of buffer
    /// </summary>
    public void Clear() {
      _bitPosition = 0;
      _position = 0;
    }
    #endregion

    void CheckReadable(int bytePosition, int byteCount) {
      // Written as a subtraction so a large byteCount cannot overflow bytePosition + byteCount.
      if (bytePosition < 0 || byteCount < 0 || bytePosition > _buffer.Length - byteCount) {
        throw new NetworkBufferFullException($"Cannot read {byteCount} bytes at position {bytePosition} from buffer of {_buffer.Length} bytes");
      }
    }

    /// <summary>
    /// The call sites are compiled out unless ENABLE_GG_SAFETY_CHKS is defined.
    /// </summary>
    [Conditional("ENABLE_GG_SAFETY_CHKS")]
    void VerifyHasSpace(Type type, int bitsNeeded) {
      if ((bitsNeeded + _bitPosition) > (_bufferSize * 8)) {
        throw new NetworkBufferFullException($"Cannot read {type.Name} from buffer. Bits Needed: {bitsNeeded} Bits Remaining: {_bufferSize * 8 - _bitPosition}");
      }
    }

    [Conditional("ENABLE_GG_SAFETY_CHKS")]
    void VerifyCanMovePosition(int bitsToMove) {
      if ((bitsToMove + _bitPosition) > (_bufferSize * 8)) {
        throw new NetworkBufferFullException($"Cannot move buffer position. Bits Trying: {bitsToMove} Bits Remaining: {_bufferSize * 8 - _bitPosition}");
      }
    }
    
    /// <summary>
    /// Calls compile away unless ENABLE_BELVIFEN_SERIALIZATION_LOGGING is defined, and the bodies
    /// are empty either way.
    /// </summary>
    [Conditional("ENABLE_BELVIFEN_SERIALIZATION_LOGGING")]
    public void LogBeginSection(string label) { }

    [Conditional("ENABLE_BELVIFEN_SERIALIZATION_LOGGING")]
    public void LogEndSection() { }
  }

  /// <summary>
  /// Stack allocated class that handles allocation/encoding/deserialization of bytes
  /// </summary>
  public struct NetSerializationBuffer : IBitSerializer {
    public static bool VERBOSE_LOGGING = false;

    NetSerializationMode _mode;
    byte[] _buffer;
    /// <summary>
    /// Byte mode places data at _position, Bit mode at _bitPosition.
    /// </summary>
    int _position;
    int _bitPosition;

    public NetSerializationMode mode => _mode;
    public int bitPosition => _bitPosition;
    public byte[] buffer => _buffer;

    /// <summary>
    /// Total number of bytes we've written
    /// </summary>
    public int bytesWritten => NetUtil.GetBytesSpanning(_bitPosition);

    /// <summary>
    /// Writes go into the caller's array, but Byte mode may swap in a larger one, so the result
    /// must be read back through buffer.
    /// </summary>
    public NetSerializationBuffer(byte[] buffer, NetSerializationMode mode = NetSerializationMode.Bit) {
      _mode = mode;
      _buffer = buffer;
      _bitPosition = 0;
      _position = 0;
    }

    /// <summary>
    /// In Bit mode this size never grows, so it must cover the largest message.
    /// </summary>
    public NetSerializationBuffer(int startingCapacity, NetSerializationMode mode = NetSerializationMode.Bit) {
      _mode = mode;
      _buffer = new byte[startingCapacity];
      _bitPosition = 0;
      _position = 0;
    }

    #region Reading/Writing Values
    /// <summary>
    /// Writes a bit-packed byte representation of a <typeparamref name="T"/>
    /// to our underlying buffer
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public unsafe void Write<T>(T value) where T : struct {
      // Only Byte mode grows the array, and it copies the old contents first. Worked: 100 bytes
      // written plus an 8-byte value needs 108, rounded up to 128.
      if (_mode == NetSerializationMode.Byte) {
        var size = UnsafeUtility.SizeOf<T>();
        if (_position + size > _buffer.Length) {
          var oldLength = _buffer.Length;
          var newBuffer = new byte[Mathf.NextPowerOfTwo(_position + size)];
          MemUtil.MemCpy(newBuffer, _buffer, _buffer.Length);
          _buffer = newBuffer;
          UnityEngine.Debug.LogWarning($"Growing serialization buffer from {oldLength} to {newBuffer.Length}!");
        }

        fixed (byte* dst = _buffer) {
          var typedDst = dst + _position;
          // Raw struct memory is copied, so multi-byte values keep the host's byte order.
          UnsafeUtility.CopyStructureToPtr(ref value, typedDst);
          _position += size;
          _bitPosition += (size * 8);
        }
      } else {
        var size = UnsafeUtility.SizeOf<T>();
        // Bit mode never grows; a write that does not fit throws NetworkBufferFullException.
        VerifyHasSpace(typeof(T), size * 8);
        int bitOffsetFromByte = _bitPosition % 8;
        int posInBuffer = _bitPosition / 8;

        var src = (byte*)UnsafeUtility.AddressOf(ref value);
        if (bitOffsetFromByte == 0) {
          fixed (byte* dst = _buffer) {
            UnsafeUtility.MemCpy(dst + posInBuffer, src, size);
          }
        } else {
          // If we are not byte-aligned, we must perform some shifting of the bits

          // Then we iterate over the argument value
          byte firstByteMask = (byte)(0xff >> bitOffsetFromByte);
          byte secondByteMask = (byte)~firstByteMask;

          // temp starts as the existing byte so the bits written before the offset survive.
          byte temp = _buffer[posInBuffer];
          for (int i = 0; i < size; i++) {
            byte lsb = NetUtil.RotateBitsRight(src[i], bitOffsetFromByte);

            byte msb = (byte)(temp & secondByteMask);
            byte lsbAndMask = (byte)(lsb & firstByteMask);

            byte newVal = (byte)(msb | lsbAndMask);
            _buffer[posInBuffer + i] = newVal;

            // The rotated byte's leftover bits carry into the next output byte.
            temp = lsb;
          }

          // Unaligned writes touch size + 1 bytes, and this last one holds the carried bits.
          _buffer[posInBuffer + size] = temp;
        }

        // Increment buffer pos as byte so bit offset refreshes next time Write is called on this buffer
        IncrementBufferPosition(size);
      }
    }

    /// <summary>
    /// Writes a custom encoded value for a structure to our buffer
    /// </summary>
    /// <remarks>
    /// <see cref="PrimTypes"/> holds information about which Write's can be typed, and should be 
    /// uses to infer if this method should be called
    /// </remarks>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    public void WriteNetSerializable<T>(T value) where T : struct, INetSerializable {
      // This buffer is passed by reference so positions advanced by SerializeTo carry back.
      value.SerializeTo(ref this);
    }
    #endregion

    #region More Complex Types
    public void WriteBytes(byte[] bytes) {
      // A null array throws on its Length.
      WriteBytes(bytes, bytes.Length);
    }

    public unsafe void WriteBytes(byte[] bytes, int bytesLength) {
      if (_mode == NetSerializationMode.Byte) {
        // Same power-of-two growth as Write<T>.
        if (_position + bytesLength > _buffer.Length) {
          var newBuffer = new byte[Mathf.NextPowerOfTwo(_position + bytesLength)];
          MemUtil.MemCpy(newBuffer, _buffer, _buffer.Length);
          _buffer = newBuffer;
        }

        MemUtil.MemCpy(_buffer, bytes, _position, bytesLength);
        _position += bytesLength;
        _bitPosition += (bytesLength * 8);
        return;
      }

      // Same fixed-size rule and shifting as the Bit-mode branch of Write<T>.
      VerifyHasSpace(typeof(byte[]), bytesLength * 8);
      int bitOffsetFromByte = _bitPosition % 8;
      int posInBuffer = _bitPosition / 8;

      fixed (byte* src = bytes) {
        if (bitOffsetFromByte == 0) {
          fixed (byte* dst = _buffer) {
            UnsafeUtility.MemCpy(dst + posInBuffer, src, bytesLength);
          }
        } else {
          // If we are not byte-aligned, we must perform some shifting of the bits

          // Then we iterate over the argument value
          byte firstByteMask = (byte)(0xff >> bitOffsetFromByte);
          byte secondByteMask = (byte)~firstByteMask;

          byte temp = _buffer[posInBuffer];
          for (int i = 0; i < bytesLength; i++) {
            byte lsb = NetUtil.RotateBitsRight(src[i], bitOffsetFromByte);

            byte msb = (byte)(temp & secondByteMask);
            byte lsbAndMask = (byte)(lsb & firstByteMask);

            byte newVal = (byte)(msb | lsbAndMask);
            _buffer[posInBuffer + i] = newVal;

            temp = lsb;
          }

          _buffer[posInBuffer + bytesLength] = temp;
        }

        // Increment buffer pos as byte so bit offset refreshes next time Write is called on this buffer
        IncrementBufferPosition(bytesLength);
      }
    }
    #endregion

    #region Bits
    public void WriteBool(bool value) {
      if (_mode == NetSerializationMode.Byte) {
        // ReadBool reads this back as one byte, with any nonzero byte meaning true.
        Write(value);
      } else {
        // Find our current byte position, and offset from that byte position
        int bufferPos = _bitPosition / 8;
        int offsetFromByte = _bitPosition % 8;

        // Get our bit that we are going to write
        byte checkBit = (byte)(128 >> offsetFromByte);

        // Only the target bit changes; offset 0 addresses 0x80.
        if (value) _buffer[bufferPos] = (byte)(_buffer[bufferPos] | checkBit);
        else _buffer[bufferPos] = (byte)(_buffer[bufferPos] & ~checkBit);

        // Increment our buffer pos by 1 bit
        IncrementBufferPositionBits(1);
      }
    }

    public void WriteByte(byte value, int bits) {
      // In Byte mode bits is ignored and the full value is written.
      if (_mode == NetSerializationMode.Byte) {
        Write(value);
      } else {
        WriteUInt(value, bits);
      }
    }

    public void WriteInt(int value, int bits) {
      if (_mode == NetSerializationMode.Byte) {
        Write(value);
      } else {
        // The cast keeps two's-complement bits, so a negative value survives ReadInt only with
        // bits = 32.
        WriteUInt((uint)value, bits);
      }
    }

    public void WriteUInt(uint value, int bits) {
      if (_mode == NetSerializationMode.Byte) {
        Write(value);
      } else {
        // value must fit in bits, because higher bits are not masked and would be ORed over bits
        // already written in the first byte.
        int bufferPos = _bitPosition / 8;
        int bitOffsetFromByte = _bitPosition % 8;
        int bitsRemaining = bits;

        while (bitsRemaining > 0) {
          int bitsWriteable = 8 - bitOffsetFromByte;
          int overflow = bitsRemaining - bitsWriteable;

          // Keeps the bits before the offset, e.g. offset 3 gives 0xE0; later bytes keep nothing.
          byte bitMask = (byte)~(0xff >> bitOffsetFromByte);
          byte curByte;
          if (overflow > 0) curByte = (byte)(value >> overflow);
          else curByte = (byte)(value << -overflow);

          // Bits after the field in its last byte are zeroed, so fields must be written in order
          // rather than patched after later writes.
          _buffer[bufferPos] = (byte)((_buffer[bufferPos] & bitMask) | curByte);
          bitsRemaining -= bitsWriteable;

          bitOffsetFromByte = 0;
          bufferPos += 1;
        }

        // Move our bit position forward by the total number of bits
        IncrementBufferPositionBits(bits);
      }
    }

    public void WriteLong(long value, int bits) {
      if (_mode == NetSerializationMode.Byte) {
        Write(value);
      } else {
        // A negative value needs bits = 64 to survive ReadLong.
        WriteULong((ulong)value, bits);
      }
    }

    public void WriteULong(ulong value, int bits) {
      if (_mode == NetSerializationMode.Byte) {
        Write(value);
      } else {
        // Same layout and preconditions as WriteUInt, with a 64-bit source.
        int bufferPos = _bitPosition / 8;
        int bitOffsetFromByte = _bitPosition % 8;
        int bitsRemaining = bits;

        while (bitsRemaining > 0) {
          int bitsWriteable = 8 - bitOffsetFromByte;
          int overflow = bitsRemaining - bitsWriteable;

          byte bitMask = (byte)~(0xff >> bitOffsetFromByte);
          byte curByte;
          if (overflow > 0) curByte = (byte)(value >> overflow);
          else curByte = (byte)(value << -overflow);

          _buffer[bufferPos] = (byte)((_buffer[bufferPos] & bitMask) | curByte);
          bitsRemaining -= bitsWriteable;

          bitOffsetFromByte = 0;
          bufferPos += 1;
        }

        // Move our bit position forward by the total number of bits
        IncrementBufferPositionBits(bits);
      }

    }

    #endregion

    #region Buffer Ops
    /// <summary>
    /// Increments our buffer position by the specified amount of bits
    /// </summary>
    /// <param name="bits"></param>
    public void IncrementBufferPositionBits(int bits) {
      _bitPosition += bits;
    }

    /// <summary>
    /// Increments our buffer bit/byte position by the specified amount.
    /// Used in nested serializers
    /// </summary>
    /// <param name="bytes"></param>
    public void IncrementBufferPosition(int bytes) {
      // Unlike the bit-only overload, this moves both positions.
      _bitPosition += bytes * 8;
      _position += bytes;
    }

    /// <summary>
    /// Resets our bit and byte position, indicating that it is safe to write again from start of buffer
    /// </summary>
    public void Clear() {
      _bitPosition = 0;
      _position = 0;
    }
    #endregion

    void VerifyHasSpace(Type type, int bitsNeeded) {
      // This check has no Conditional attribute, so it always runs for Bit-mode Write and
      // WriteBytes.
      if ((bitsNeeded + _bitPosition) > (_buffer.Length * 8)) {
        throw new NetworkBufferFullException($"Cannot fit {type.Name} into buffer. Bits Needed: {bitsNeeded} Bits Remaining: {_buffer.Length * 8 - _bitPosition}");
      }
    }

    [Conditional("ENABLE_GG_SAFETY_CHKS")]
    void VerifyCanMovePosition(int bitsToMove) {
      if ((bitsToMove + _bitPosition) > (_buffer.Length * 8)) {
        throw new NetworkBufferFullException($"Cannot move buffer position. Bits Trying: {bitsToMove} Bits Remaining: {_buffer.Length * 8 - _bitPosition}");
      }
    }
    
    [Conditional("ENABLE_BELVIFEN_SERIALIZATION_LOGGING")]
    public void LogBeginSection(string label) { }

    [Conditional("ENABLE_BELVIFEN_SERIALIZATION_LOGGING")]
    public void LogEndSection() { }
  }
}
