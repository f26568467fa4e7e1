/*
 * Frames reliable messages with a small header at the start of the data and rebuilds large
 * messages from chunks. Senders call BeginNormalMsg, or BeginLargeMsg followed by
 * PopulateLargeChunk for each chunk index; the receiving side feeds every reliable datagram to
 * ReceivedReliableDatagram, which acts as a two-state machine: idle, or reassembling one large
 * message. While reassembling, each datagram is stored as the next chunk in arrival order, so one
 * builder serves one peer and one message at a time.
 */
using Unity.Collections.LowLevel.Unsafe;

namespace BelviFen.NetcodeIO
{
    public class ReliableMsgBuilder
    {
        /// <summary>
        /// Size of the header struct including any alignment padding after its one-byte flag.
        /// </summary>
        public static readonly int HEADER_SIZE = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<DataReliableHeader>();
        
        /// <summary>
        /// Values of isLargeData; any value other than LARGE_DATA is read as a normal message.
        /// </summary>
        const byte NORMAL_DATA = 0;
        const byte LARGE_DATA = 1;

        /// <summary>
        /// Reassembly buffer for the message in progress, exposed as largeMsgBuffer; null when idle
        /// or after Clear.
        /// </summary>
        private byte[] _curReliableBuffer = null;
        /// <summary>
        /// Count of chunks stored so far, which is also the index of the next chunk expected.
        /// </summary>
        private int _nextReliableChunk = 0;
        private int _totalReliableChunks = 0;
        private bool _isReceivingLargeBuffer = false;
        private uint _curLargeMsgId = NetGlobal.INVALID_LARGE_MSG_ID;
        /// <summary>
        /// Declared total size from the first chunk's header; both ChunkFits and the resize cap use
        /// it.
        /// </summary>
        private int _largeMsgSize = 0;

        public byte[] largeMsgBuffer => _curReliableBuffer;

        /// <summary>
        /// Written at the start of the data by the Begin methods and read back from the first
        /// reliable datagram; for normal messages dataSize and largeDataId stay zero.
        /// </summary>
        private struct DataReliableHeader
        {
            public byte isLargeData;
            public int dataSize;
            public uint largeDataId;
        }

        /// <summary>
        /// While idle, a datagram whose header says large starts reassembly and anything else is
        /// SendAsNormal; while reassembling, each datagram is taken as the next chunk without its
        /// header being checked.
        /// </summary>
        public ReliableReceiveResult ReceivedReliableDatagram(byte[] datagram, int datagramSize)
        {
            if (!IsReceivingLargeData())
            {
                //Check if it is a large message (pretty big)
                if (IsDatagramLargeMsg(datagram, datagramSize, 0, 
                    out int msgSize, out uint msgId))
                {
                    if (msgSize < 0)
                    {
                        UnityEngine.Debug.LogError("Received a large datagram with a negative message size! Datagram bytes: " + 
                                                   GGUtil.DebugUtil.GetMemoryString(datagram, datagramSize, 256));
                        return ReliableReceiveResult.ClientProtocolError;
                    }

                    // The first chunk must fit inside the declared size, so a 1500-byte datagram
                    // claiming a 1000-byte message is rejected; both rejections here leave the
                    // builder idle.
                    if (!ChunkFits(msgSize, datagram, datagramSize, 0))
                    {
                        UnityEngine.Debug.LogError("Received a large datagram whose first chunk exceeds the message size!");
                        return ReliableReceiveResult.ClientProtocolError;
                    }

                    _isReceivingLargeBuffer = true;
                    // With a chunk size of 1000, a declared size of 2500 needs 2500 / 1000 + 1 = 3
                    // chunks.
                    _totalReliableChunks = GetNumOfChunksNeeded(msgSize);
                    _curLargeMsgId = msgId;
                    _nextReliableChunk = 0;
                    
                    // The buffer holds only what has arrived and grows with later chunks up to the
                    // size in the header, so the header alone allocates no more than its own chunk.
                    _largeMsgSize = msgSize;
                    _curReliableBuffer = new byte[datagramSize];

                    PopulateDataBuffer(_curReliableBuffer, datagram, datagramSize, _nextReliableChunk);
                    _nextReliableChunk++;

                    // A message smaller than one chunk completes on its first datagram.
                    if (_nextReliableChunk == _totalReliableChunks)
                    {
                        _isReceivingLargeBuffer = false;
                        return ReliableReceiveResult.SendLargeData;
                    }
                    
                    return ReliableReceiveResult.ReceivingLargeData;
                }

                return ReliableReceiveResult.SendAsNormal;
            }

            // A chunk reaching past the declared size ends reassembly and discards the partial
            // message.
            if (_curReliableBuffer == null ||
                !ChunkFits(_largeMsgSize, datagram, datagramSize, _nextReliableChunk))
            {
                UnityEngine.Debug.LogError("Received a large data chunk that exceeds the message size!");
                _isReceivingLargeBuffer = false;
                Clear();
                return ReliableReceiveResult.ClientProtocolError;
            }

            // ChunkFits has already bounded this end by _largeMsgSize, so the int arithmetic
            // cannot overflow.
            int chunkEnd = _nextReliableChunk * NetcodeIOGlobal.MAX_DATA_STREAM_SIZE + datagramSize;
            if (chunkEnd > _curReliableBuffer.Length)
            {
                // Growth at least doubles the buffer but never passes the declared size: for 2500
                // bytes in chunks of 1000 it goes 1000, then 2000 after the second chunk, then
                // 2500 after the third; the long product keeps the doubling from overflowing.
                System.Array.Resize(ref _curReliableBuffer, (int)System.Math.Min(_largeMsgSize, System.Math.Max(chunkEnd, 2L * _curReliableBuffer.Length)));
            }

            PopulateDataBuffer(_curReliableBuffer, datagram, datagramSize, _nextReliableChunk);
            _nextReliableChunk++;
                    
            if (_nextReliableChunk == _totalReliableChunks)
            {
                _isReceivingLargeBuffer = false;
                return ReliableReceiveResult.SendLargeData;
            }

            return ReliableReceiveResult.ReceivingLargeData;
        }

        /// <summary>
        /// Drops only the buffer reference and the id; the receiving flag and chunk counters are
        /// reset by the next first chunk.
        /// </summary>
        public void Clear()
        {
            _curReliableBuffer = null;
            _curLargeMsgId = NetGlobal.INVALID_LARGE_MSG_ID;
        }

        public bool IsReceivingLargeData() => _isReceivingLargeBuffer;

        public uint GetReceivingLargeDataId() => _curLargeMsgId;

        public float GetLargeDataPercentage()
        {
            // After 2 of 4 chunks this gives (2 - 1) / 4 = 0.25; it is 0 when idle and never
            // reaches 1, because the final chunk clears the receiving flag.
            return IsReceivingLargeData() ? (_nextReliableChunk - 1) / (float)_totalReliableChunks : 0;
        }

        /// <summary>
        /// Strictly more than NetGlobal.PACKET_SIZE bytes counts as large.
        /// </summary>
        public bool IsLargeMessage(int dataSize)
        {
            return dataSize > NetGlobal.PACKET_SIZE;
        }

        /// <summary>
        /// Exact multiples get an extra empty chunk, e.g. 2000 bytes in chunks of 1000 gives 3;
        /// sender and receiver both count this way, so they agree.
        /// </summary>
        static int GetNumOfChunksNeeded(int dataSize)
        {
            return dataSize / NetcodeIOGlobal.MAX_DATA_STREAM_SIZE + 1;
        }

        /// <summary>
        /// True when the datagram exists, its size lies within its array, and chunk chunkIndex ends
        /// inside bufferSize; e.g. index 2 of 500 bytes fits 2500 (2000 + 500), 600 bytes would
        /// not.
        /// </summary>
        private static bool ChunkFits(int bufferSize, byte[] datagram, int datagramSize, int chunkIndex)
        {
            const int chunkSize = NetcodeIOGlobal.MAX_DATA_STREAM_SIZE;
            long offset = (long)chunkIndex * chunkSize;
            return datagram != null && datagramSize >= 0 && datagramSize <= datagram.Length &&
                   chunkIndex >= 0 && offset + datagramSize <= bufferSize;
        }

        /// <summary>
        /// Overwrites HEADER_SIZE bytes at headerPosition with a header flagged normal, so data
        /// must have room for them there.
        /// </summary>
        public unsafe void BeginNormalMsg(byte[] data, int dataSize, int headerPosition)
        {
            fixed (byte* rawDataPtr = data)
            {
                var header = new DataReliableHeader();
                header.isLargeData = NORMAL_DATA;
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.WriteArrayElement(rawDataPtr + headerPosition, 0, header);
            }
        }
        /// <summary>
        /// The recorded dataSize is the whole buffer the receiver rebuilds, header included when,
        /// as in SendLargeData, the header sits at position 0 of data.
        /// </summary>
        unsafe public void BeginLargeMsg(byte[] data, int dataSize, int headerPosition, uint id, out int numOfChunks)
        {
            fixed (byte* rawDataPtr = data)
            {
                var header = new DataReliableHeader();
                header.isLargeData = LARGE_DATA;
                header.dataSize = dataSize;
                header.largeDataId = id;
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.WriteArrayElement(rawDataPtr + headerPosition, 0, header);
                numOfChunks = GetNumOfChunksNeeded(dataSize);
            }
        }

        /// <summary>
        /// Copies slice chunkIndex of origData into chunk and returns its length, min(remaining
        /// bytes, chunk size): for 2500 bytes in chunks of 1000, index 2 copies 500; chunk must
        /// hold a full chunk size.
        /// </summary>
        public unsafe int PopulateLargeChunk(byte[] origData, int origDataSize, byte[] chunk, int chunkIndex)
        {
            int chunkSize = NetcodeIOGlobal.MAX_DATA_STREAM_SIZE;
            fixed (byte* rawDataPtr = origData)
            fixed (byte* chunkDataPtr = chunk)
            {
                var writeBytes = UnityEngine.Mathf.Min(origDataSize - chunkIndex * chunkSize, chunkSize);
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(chunkDataPtr, rawDataPtr + chunkIndex * chunkSize, writeBytes);
                return writeBytes;
            }
        }

        /// <summary>
        /// Null datagrams, or ones too short to hold a header, are reported as not large with zero
        /// size and the invalid id, so they pass as normal messages.
        /// </summary>
        private unsafe bool IsDatagramLargeMsg(byte[] datagram, int datagramSize, int headerPosition, out int msgSize, out uint msgId)
        {
            if (datagram == null || headerPosition < 0 ||
                datagramSize < headerPosition + HEADER_SIZE || datagram.Length < headerPosition + HEADER_SIZE)
            {
                msgSize = 0;
                msgId = NetGlobal.INVALID_LARGE_MSG_ID;
                return false;
            }

            fixed (byte* rawDataPtr = datagram)
            {
                DataReliableHeader header = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.ReadArrayElement<DataReliableHeader>(rawDataPtr + headerPosition, 0);
                msgSize = header.dataSize;
                msgId = header.largeDataId;
                return header.isLargeData == LARGE_DATA;
            }
        }

        /// <summary>
        /// Copies to offset chunkIndex * chunk size without bounds checks; callers first pass
        /// ChunkFits and size the buffer to cover the chunk.
        /// </summary>
        static unsafe private  void PopulateDataBuffer(byte[] buffer, byte[] datagram, int datagramSize, int chunkIndex)
        {
            fixed (byte* rawDataPtr = buffer)
            fixed (byte* datagramPtr = datagram)
            {
                int chunkSize = NetcodeIOGlobal.MAX_DATA_STREAM_SIZE;
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(rawDataPtr + chunkIndex * chunkSize, datagramPtr, datagramSize);
            }
        }
    }
}
