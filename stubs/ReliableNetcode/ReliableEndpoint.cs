// Working replacement for the ReliableNetcode library's ReliableEndpoint and QosType: a reliability
// layer over unreliable datagrams. One message per packet. Every packet carries its sequence number, an
// ack of the peer's packets (newest + 64-bit field, for RTT and loss) and a cumulative ack of reliable
// messages (next expected id + 32-bit field). Reliable messages are resent from Update() until acked
// and delivered once, in order. Time is wall clock (Stopwatch), not Update() calls. Single-threaded:
// call everything from one thread. Buffers passed to the callbacks are only valid during the call.
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;

namespace ReliableNetcode
{
    // Cast both ways with BelviFen.NetQosType: the values must stay 0/1/2.
    public enum QosType : byte
    {
        Reliable = 0,
        Unreliable = 1,
        UnreliableOrdered = 2
    }

    public class ReliableEndpoint
    {
        public Action<byte[], int> TransmitCallback;
        public Action<byte[], int, QosType> ReceiveCallback;

        const byte KIND_ACK_ONLY = 3;
        const int HEADER_BYTES = 1 + 4 + 4 + 8 + 4 + 4;
        const int RELIABLE_HEADER_BYTES = HEADER_BYTES + 4;
        /// <summary>
        /// Each message goes out whole in a single datagram, so 65000 bytes is a hard ceiling here.
        /// ReliableNetcode instead splits large messages into fragments and reassembles them.
        /// </summary>
        const int MAX_MESSAGE_BYTES = 65000;
        const int SENT_RING = 1024;
        const int RECEIVE_WINDOW = 1024;  // reliable ids buffered ahead of the next expected one
        const int SEND_WINDOW = 256;      // reliable ids in flight ahead of the oldest unacked one
        const int SEND_WINDOW_BYTES = 192 * 1024;

        private class Outgoing
        {
            public uint Id;
            public byte[] Data;
            public double LastSent = -1;
        }

        private struct SentPacket
        {
            public uint Seq;
            public double Time;
            public bool Acked;
        }

        private readonly Stopwatch _clock = Stopwatch.StartNew();

        // sending
        private uint _nextSeq = 1;
        private readonly SentPacket[] _sent = new SentPacket[SENT_RING];
        private uint _oldestUnjudged = 1;
        private uint _nextMessageId = 1;
        private readonly List<Outgoing> _outgoing = new List<Outgoing>();
        private int _inFlightBytes;

        // receiving
        private uint _latestReceived;   // newest packet seq seen (0 = none)
        private ulong _receivedBits;    // bit i: packet _latestReceived - 1 - i seen
        private bool _ackDue;
        private uint _nextExpected = 1; // every reliable id below it has been delivered
        private readonly Dictionary<uint, byte[]> _early = new Dictionary<uint, byte[]>();
        private uint _newestOrdered;
        private byte[] _deliver = new byte[1024];

        // stats
        private float _rtt;
        private bool _haveRtt;
        private float _packetLoss;
        private float _sentKbps;
        private float _receivedKbps;
        private long _sentBytes;
        private long _receivedBytes;
        private double _statsStart;

        public ReliableEndpoint()
        {
        }

        // The index only names the endpoint; nothing here reads it.
        public ReliableEndpoint(uint index)
        {
        }

        public float RTT => _rtt;                              // ms, smoothed
        public float PacketLoss => _packetLoss;                // percent of our packets never acked, smoothed
        public float SentBandwidthKBPS => _sentKbps;           // kilobits per second
        public float ReceivedBandwidthKBPS => _receivedKbps;   // kilobits per second

        private double Now => _clock.Elapsed.TotalMilliseconds;

        public void SendMessage(byte[] data, int length, QosType qos)
        {
            if (length < 0 || length > MAX_MESSAGE_BYTES || (length > 0 && (data == null || data.Length < length)))
            {
                throw new ArgumentException("Message size must be 0.." + MAX_MESSAGE_BYTES + " and fit the buffer, got " + length);
            }
            if (qos == QosType.Reliable)
            {
                var message = new Outgoing { Id = _nextMessageId++, Data = new byte[length] };
                Buffer.BlockCopy(data, 0, message.Data, 0, length);
                _outgoing.Add(message);
                SendNewReliable();
            }
            else if (qos == QosType.Unreliable || qos == QosType.UnreliableOrdered)
            {
                Transmit((byte)qos, 0, data, length);
            }
            else
            {
                throw new ArgumentException("Unknown QosType " + qos);
            }
        }

        public void ReceivePacket(byte[] buffer, int length)
        {
            if (buffer == null || length < HEADER_BYTES || length > buffer.Length)
            {
                return;
            }
            _receivedBytes += length;
            var span = new ReadOnlySpan<byte>(buffer, 0, length);
            byte kind = span[0];
            if (kind > KIND_ACK_ONLY || (kind == (byte)QosType.Reliable && length < RELIABLE_HEADER_BYTES))
            {
                return;
            }
            uint seq = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(1));
            ProcessPacketAcks(BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(5)), BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(9)));
            ProcessMessageAcks(BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(17)), BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(21)));
            if (kind == KIND_ACK_ONLY || seq == 0 || !RecordReceived(seq))
            {
                return; // ack-only packets are not acked themselves; duplicates are dropped
            }
            _ackDue = true;

            if (kind == (byte)QosType.Reliable)
            {
                uint id = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(HEADER_BYTES));
                int size = length - RELIABLE_HEADER_BYTES;
                if (id < _nextExpected || id - _nextExpected >= RECEIVE_WINDOW || _early.ContainsKey(id))
                {
                    return; // already delivered, already buffered, or too far ahead (it will be resent)
                }
                if (id != _nextExpected)
                {
                    _early[id] = span.Slice(RELIABLE_HEADER_BYTES).ToArray();
                    return;
                }
                _nextExpected++;
                Deliver(span.Slice(RELIABLE_HEADER_BYTES), QosType.Reliable);
                while (_early.TryGetValue(_nextExpected, out byte[] next))
                {
                    _early.Remove(_nextExpected);
                    _nextExpected++;
                    ReceiveCallback?.Invoke(next, next.Length, QosType.Reliable);
                }
            }
            else if (kind == (byte)QosType.UnreliableOrdered)
            {
                if (seq > _newestOrdered)
                {
                    _newestOrdered = seq;
                    Deliver(span.Slice(HEADER_BYTES), QosType.UnreliableOrdered);
                }
            }
            else
            {
                Deliver(span.Slice(HEADER_BYTES), QosType.Unreliable);
            }
        }

        public void Update()
        {
            double now = Now;
            double resendAfter = _haveRtt ? Math.Min(Math.Max(_rtt * 2.0 + 10.0, 30.0), 1000.0) : 100.0;
            foreach (var message in _outgoing)
            {
                if (message.LastSent >= 0 && now - message.LastSent > resendAfter)
                {
                    TransmitReliable(message);
                }
            }
            SendNewReliable();
            if (_ackDue)
            {
                Transmit(KIND_ACK_ONLY, 0, null, 0);
            }
            JudgeSentPackets(now);

            if (now - _statsStart >= 500.0)
            {
                double seconds = (now - _statsStart) / 1000.0;
                _sentKbps = (float)(_sentBytes * 8 / 1000.0 / seconds);
                _receivedKbps = (float)(_receivedBytes * 8 / 1000.0 / seconds);
                _sentBytes = 0;
                _receivedBytes = 0;
                _statsStart = now;
            }
        }

        // First transmissions of queued reliable messages, as far as the send window allows.
        private void SendNewReliable()
        {
            if (_outgoing.Count == 0)
            {
                return;
            }
            uint oldest = _outgoing[0].Id;
            foreach (var message in _outgoing)
            {
                if (message.LastSent >= 0)
                {
                    continue;
                }
                if (message.Id - oldest >= SEND_WINDOW || (_inFlightBytes > 0 && _inFlightBytes + message.Data.Length > SEND_WINDOW_BYTES))
                {
                    break;
                }
                _inFlightBytes += message.Data.Length;
                TransmitReliable(message);
            }
        }

        private void TransmitReliable(Outgoing message)
        {
            message.LastSent = Now;
            Transmit((byte)QosType.Reliable, message.Id, message.Data, message.Data.Length);
        }

        private void Transmit(byte kind, uint messageId, byte[] data, int length)
        {
            int headerBytes = kind == (byte)QosType.Reliable ? RELIABLE_HEADER_BYTES : HEADER_BYTES;
            byte[] packet = ArrayPool<byte>.Shared.Rent(headerBytes + length);
            try
            {
                var span = packet.AsSpan();
                uint seq = 0;
                if (kind != KIND_ACK_ONLY)
                {
                    seq = _nextSeq++;
                    ref SentPacket entry = ref _sent[seq % SENT_RING];
                    if (entry.Seq != 0 && entry.Seq >= _oldestUnjudged)
                    {
                        Judge(entry.Acked); // pushed out of the ring before it was judged
                        _oldestUnjudged = entry.Seq + 1;
                    }
                    entry = new SentPacket { Seq = seq, Time = Now };
                }
                span[0] = kind;
                BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(1), seq);
                BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(5), _latestReceived);
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(9), _receivedBits);
                uint earlyBits = 0;
                for (int i = 0; i < 32 && _early.Count > 0; i++)
                {
                    if (_early.ContainsKey(_nextExpected + 1 + (uint)i))
                    {
                        earlyBits |= 1u << i;
                    }
                }
                BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(17), _nextExpected);
                BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(21), earlyBits);
                if (kind == (byte)QosType.Reliable)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(HEADER_BYTES), messageId);
                }
                if (length > 0)
                {
                    Buffer.BlockCopy(data, 0, packet, headerBytes, length);
                }
                _ackDue = false;
                _sentBytes += headerBytes + length;
                TransmitCallback?.Invoke(packet, headerBytes + length);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(packet);
            }
        }

        // Returns false if this packet was certainly seen before.
        private bool RecordReceived(uint seq)
        {
            if (seq > _latestReceived)
            {
                uint shift = seq - _latestReceived;
                if (_latestReceived == 0)
                {
                    _receivedBits = 0;
                }
                else if (shift > 64)
                {
                    _receivedBits = 0;
                }
                else
                {
                    _receivedBits = (shift == 64 ? 0 : _receivedBits << (int)shift) | (1UL << (int)(shift - 1));
                }
                _latestReceived = seq;
                return true;
            }
            if (seq == _latestReceived)
            {
                return false;
            }
            uint back = _latestReceived - seq;
            if (back > 64)
            {
                return true; // too old to tell (and to ack); reliable ids and ordering still filter it
            }
            ulong bit = 1UL << (int)(back - 1);
            if ((_receivedBits & bit) != 0)
            {
                return false;
            }
            _receivedBits |= bit;
            return true;
        }

        private void ProcessPacketAcks(uint ack, ulong bits)
        {
            if (ack == 0 || ack >= _nextSeq)
            {
                return;
            }
            AckPacket(ack);
            for (int i = 0; i < 64 && bits != 0; i++)
            {
                if ((bits & (1UL << i)) != 0 && ack > (uint)i + 1)
                {
                    AckPacket(ack - 1 - (uint)i);
                }
            }
        }

        private void AckPacket(uint seq)
        {
            ref SentPacket entry = ref _sent[seq % SENT_RING];
            if (entry.Seq != seq || entry.Acked)
            {
                return;
            }
            entry.Acked = true;
            float sample = (float)(Now - entry.Time);
            _rtt = _haveRtt ? _rtt + (sample - _rtt) * 0.1f : sample;
            _haveRtt = true;
        }

        private void ProcessMessageAcks(uint nextExpected, uint bits)
        {
            for (int i = _outgoing.Count - 1; i >= 0; i--)
            {
                var message = _outgoing[i];
                uint ahead = message.Id - nextExpected - 1;
                if (message.Id < nextExpected || (message.Id > nextExpected && ahead < 32 && (bits & (1u << (int)ahead)) != 0))
                {
                    if (message.LastSent >= 0)
                    {
                        _inFlightBytes -= message.Data.Length;
                    }
                    _outgoing.RemoveAt(i);
                }
            }
        }

        // A sent packet counts as lost when unacked after max(1 s, 4 RTT); judged oldest first.
        private void JudgeSentPackets(double now)
        {
            double lostAfter = Math.Max(1000.0, _rtt * 4.0);
            while (_oldestUnjudged < _nextSeq)
            {
                SentPacket entry = _sent[_oldestUnjudged % SENT_RING];
                if (entry.Seq == _oldestUnjudged && !entry.Acked && now - entry.Time < lostAfter)
                {
                    break;
                }
                Judge(entry.Seq == _oldestUnjudged && entry.Acked);
                _oldestUnjudged++;
            }
        }

        private void Judge(bool acked)
        {
            _packetLoss += ((acked ? 0f : 100f) - _packetLoss) * 0.05f;
        }

        private void Deliver(ReadOnlySpan<byte> payload, QosType qos)
        {
            if (_deliver.Length < payload.Length)
            {
                _deliver = new byte[Math.Max(payload.Length, _deliver.Length * 2)];
            }
            byte[] buffer = _deliver;
            payload.CopyTo(buffer);
            ReceiveCallback?.Invoke(buffer, payload.Length, qos);
        }
    }
}
