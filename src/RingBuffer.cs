/*
 * A fixed-capacity circular buffer addressed by an ever-growing logical index. Each logical index
 * maps to slot index % capacity, so newer items overwrite the oldest ones. Indices from _nextIndex
 * - capacity up to _nextIndex - 1 are live. FastForward and Clear move only the counter and leave
 * slot contents in place.
 */
using System;
using GGUtil;
using UnityEngine;

namespace BelviFen
{
    public class RingBuffer<T>
    {
        private T[] _buffer;
        private int _nextIndex;

        /// <summary>
        /// Number of live items. It grows with each Add until it reaches capacity.
        /// </summary>
        public int count => Mathf.Min(_nextIndex, _buffer.Length);
        public int capacity => _buffer.Length;
        public T[] buffer => _buffer;
        /// <summary>
        /// This is -1 when the buffer is empty.
        /// </summary>
        public int lastIndex => _nextIndex - 1;

        public RingBuffer(int capacity)
        {
            _buffer = new T[capacity];
        }

        public T Add(T item)
        {
            // Returns the item previously in the slot: the default value until the ring wraps,
            // then the evicted oldest item.
            var actualIdx = _nextIndex % capacity;
            var oldItem = _buffer[actualIdx];
            _buffer[actualIdx] = item;
            _nextIndex++;

            return oldItem;
        }

        /// <summary>
        /// Advances the counter without writing anything. Skipped slots keep their old contents and
        /// read as live.
        /// </summary>
        public void FastForward(int amount)
        {
            _nextIndex += amount;
        }

        public T Get(int index)
        {
            // Any index maps to a slot, live or not. For example, with capacity 4, Get(5) reads
            // slot 1.
            var actualIdx = index % capacity;
            return _buffer[actualIdx];
        }

        public T GetOffset(int offset)
        {
            return Get(lastIndex - offset);
        }

        public T Set(T item, int index)
        {
            var actualIdx = index % capacity;
            var oldItem = _buffer[actualIdx];
            _buffer[actualIdx] = item;
            return oldItem;
        }

        public T SetOffset(T item, int offset)
        {
            return Set(item, lastIndex - offset);
        }

        public bool HasIndex(int index)
        {
            // After 6 adds into capacity 4, only indices 2 to 5 are live.
            return index >= Mathf.Max(0, _nextIndex - capacity) && index < _nextIndex;
        }

        public void Clear()
        {
            // Only resets the counter, so old items stay in their slots and are returned by later
            // Adds as they are overwritten.
            _nextIndex = 0;
        }

        public void SetAll(T value)
        {
            // Writes every slot but leaves the counter unchanged.
            for (int i = 0, length = _buffer.Length; i < length; i++)
            {
                _buffer[i] = value;
            }
        }

        [System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
        private void VerifyIndex(int index)
        {
            if (!HasIndex(index))
            {
                throw new IndexOutOfRangeException();
            }
        }

        // MUST BE NON NEGATIVE
        [System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
        private void VerifyOffset(int offset)
        {
            if (offset < 0)
            {
                throw new ArgumentException("Offset must be a non-negative number!");
            }
            if (offset >= count)
            {
                throw new ArgumentException("Offset reaching back further than length of ring buffer!");
            }
        }
    }
}
