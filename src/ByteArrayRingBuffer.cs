/*
 * Keeps the most recent byte payloads in a fixed number of reusable slots, each pairing a byte
 * array with the count of bytes in use. AddCopy writes into the slot the underlying RingBuffer
 * will fill next, so arrays are reused as the ring wraps and only reallocated when a payload is
 * too large.
 */
using GGUtil;
using UnityEngine;

namespace BelviFen
{
    public class ByteArrayRingBuffer
    {
        private struct ArrayEntry
        {
            public byte[] array;
            public int size;
        }

        private RingBuffer<ArrayEntry> _buffer;
        public int lastIndex => _buffer.lastIndex;

        public ByteArrayRingBuffer(int capacity, int startingArrayCapacity)
        {
            // Slot arrays are kept at powers of two, so a starting capacity of 100 allocates
            // 128-byte arrays.
            startingArrayCapacity = Mathf.NextPowerOfTwo(startingArrayCapacity);
            _buffer = new RingBuffer<ArrayEntry>(capacity);

            var buffer = _buffer.buffer;
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = new ArrayEntry()
                {
                    array = new byte[startingArrayCapacity],
                };
            }
        }

        public void FastForward(int amount)
        {
            _buffer.FastForward(amount);
        }

        public void AddCopy(byte[] bytes, int bytesSize)
        {
            // This is the slot Add will write next, because lastIndex + 1 equals the ring's next
            // index. For example, after 5 adds into capacity 4 it is slot 1.
            var thisIdx = (_buffer.lastIndex + 1) % _buffer.capacity;
            var entry = _buffer.buffer[thisIdx];

            if (entry.array.Length < bytesSize)
            {
                // A 300-byte payload replaces a smaller array with a 512-byte one, which stays in
                // the slot for later reuse.
                entry.array = new byte[Mathf.NextPowerOfTwo(bytesSize)];
            }

            MemUtil.MemCpy(entry.array, bytes, bytesSize);
            // The array can be longer than the payload, so size records how many leading bytes are
            // meaningful.
            entry.size = bytesSize;

            // ArrayEntry is a struct, so the new array and size reach the ring only when Add
            // stores this modified copy.
            _buffer.Add(entry);
        }

        public void Get(int index, out byte[] bytes, out int bytesSize)
        {
            var entry = _buffer.Get(index);
            // The returned array belongs to the slot and is overwritten by a later AddCopy once
            // the ring wraps.
            bytes = entry.array;
            bytesSize = entry.size;
        }
    }
}
