/*
 * A copied packet waiting to be sent. It is ordered by sendAtTime, so a min-heap yields the
 * earliest packet first.
 */
using System;

namespace BelviFen
{
    internal struct QueuedPacket : IComparable<QueuedPacket>
    {
        public ClientConnection client;
        public float sendAtTime;
        public byte[] packet;
        public int packetSize;

        public int CompareTo(QueuedPacket other)
        {
            return sendAtTime.CompareTo(other.sendAtTime);
        }
    }
}
