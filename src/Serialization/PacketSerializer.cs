using BelviFen;
using BelviFen.NetDebug;
using BelviFen.Serialization;
using System;
using System.Collections.Generic;
using static BelviFen.NetDebug.NetTracer;

namespace BelviFen.Serialization {

    /// <summary>
    /// Contains serialize/deserialize functions for all packet types.
    /// Has methods for peeking the packet type of a packet.
    /// </summary>
    internal class PacketSerializer {

        #region Read Functions

        /// <summary>
        /// Deserializes a packet, returning the type of the packet.
        /// Does not affect input/commands data.
        /// </summary>
        public PacketSubType DeserializeUnreliablePacket(byte[] packet, int packetSize, ref int bytePosition) {
            // The log mode is global state; it is reset to None before returning so later
            // unrelated reads are not logged as deserialization.
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            // The caller's offset is skipped first so the header is read from where the previous
            // packet section ended, not from the start of the array.
            buffer.IncrementBufferPosition(bytePosition);
            var header = buffer.Read<UnreliableHeader>();
            NetLog.serializationLogMode = SerializationLogMode.None;
            // The caller's position advances by bytes read, so the command or report body that
            // follows the header can be read by the matching Deserialize method from this point.
            bytePosition = buffer.bytesRead;
            return header.subType;
        }

        /// <summary>
        /// Deserializes a packet known to be a commands packet. This writes the remote frame number.
        /// </summary>
        /// <param name="remoteFrame">The remote frame number retreived from the packet.</param>
        /// <param name="packet"></param>
        /// <param name="packetSize"></param>
        /// <param name="bytePosition"></param>
        public void DeserializeCommandsFromClientPacket(CommandsSpan cmdsResult, out int remoteFrame, byte[] packet, int packetSize, ref int bytePosition) {
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Deserialize Header
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            // The client header carries only the frame number, unlike the host header, so this
            // must match SerializeCommandsToHostPacket field for field.
            var header = buffer.Read<FromClientCommandsHeader>();
            remoteFrame = header.localFrame;

            //Deserialize Commands data from packet
            NetSerializationUtil.DeserializeCommands(ref buffer, cmdsResult);

            NetLog.serializationLogMode = SerializationLogMode.None;
            // The header is read here again, so the position passed in must point at the
            // UnreliableHeader, not past it.
            bytePosition = buffer.bytesRead;
        }

        /// <summary>
        /// Deserializes a packet known to be a commands packet. This writes the remote frame number, and the peer checksum.
        /// </summary>
        /// <param name="remoteFrame">The remote frame number retreived from the packet.</param>
        /// <param name="checksum">The peer checksum retrieved frmo the packet.</param>
        /// <param name="packet"></param>
        /// <param name="packetSize"></param>
        /// <param name="bytePosition"></param>
        public void DeserializeCommandsFromHostPacket(CommandsSpan cmdsResult, out int remoteFrame, out FrameChecksum checksum, byte[] packet, int packetSize, ref int bytePosition) {
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Deserialize Header
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            // The host header adds the frame checksum after the frame number; reading it with the
            // client header type would misalign every following bit.
            var header = buffer.Read<FromHostCommandsHeader>();
            remoteFrame = header.localFrame;
            checksum = header.frameChecksum;

            //Deserialize Commands data from packet
            NetSerializationUtil.DeserializeCommands(ref buffer, cmdsResult);

            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesRead;
        }

        /// <summary>
        /// Deserializes a packet known to be a quality report packet.
        /// </summary>
        /// <param name="report">The report data retrieved from the packet.</param>
        public void DeserializeQualityReportPacket(out QualityReport report, byte[] packet, int packetSize, ref int bytePosition) {
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Deserialize report
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            // The report layout is owned by QualityReport itself, so field order changes belong
            // there and must stay in step with SerializeQualityReportPacket.
            report = buffer.ReadNetSerializable<QualityReport>();

            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesRead;
        }

        /// <summary>
        /// Deserializes a packet known to be a quality reply packet.
        /// </summary>
        /// <param name="reply">The reply data retrieved from the packet.</param>
        public void DeserializeQualityReplyPacket(out QualityReply reply, byte[] packet, int packetSize, ref int bytePosition) {
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Deserialize reply
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            // Must mirror the WriteNetSerializable call in SerializeQualityReplyPacket.
            reply = buffer.ReadNetSerializable<QualityReply>();

            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesRead;
        }

        /// <summary>
        /// Deserializes a packet known to be a message datatype.
        /// Can be used to retreive state or any message. 
        /// </summary>
        /// <param name="msg">The message retrieved from the packet.</param>
        public void DeserializeMessagePacket(byte[] packet, int packetSize, int startBytePosition, out INetDataWrapper msg) {
            // Unlike the other readers, this one takes a fixed start and returns no end position,
            // so the message must be the last thing read from the packet.
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(startBytePosition);

            //Deserialize message
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            NetDataType type = buffer.Read<NetDataType>();
            // The type tag picks which wrapper to create; an unknown tag fails here before any
            // body bytes are read.
            msg = NetDataWrapperFactory.GetData(type, true);
            msg.DeserializeFrom(ref buffer);

            // The read position is dropped, so nothing after the message can be read with this
            // call.
            NetLog.serializationLogMode = SerializationLogMode.None;
        }

        /// <summary>
        /// Deserializes a packet known to be a checksum mismatch packet.
        /// Used for debugging desyncs.
        /// </summary>
        /// <param name="checksums">The checksums retrieved from the packet.</param>
        /// <param name="mismatchFrame">The frame number where the checksum mismatch occurred.</param>
        public void DeserializeChecksumMismatchPacket(out List<FullChecksumData> checksums, out int mismatchFrame, byte[] packet, int packetSize, ref int bytePosition) {
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Deserialize header
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            // The header gives the checksum count and the number of types per checksum, which
            // DeserializeChecksums needs to know how much to read.
            MismatchHeader mismatchHeader = buffer.Read<MismatchHeader>();
            mismatchFrame = mismatchHeader.mismatchFrame;

            //Deserialize checksums
            NetSerializationUtil.DeserializeChecksums(ref buffer, out checksums, mismatchHeader);

            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesRead;
        }

        /// <summary>
        /// Deserializes a packet known to be an input buffer resize packet.
        /// </summary>
        /// <param name="frame">World frame where the rewindable input buffer will be changed.</param>
        /// <param name="size">New size of the rewindable input buffer.</param>
        public void DeserializeInputBufferResizePacket(out byte size, out int frame, byte[] packet, int packetSize, ref int bytePosition) {
            NetDeserializationBuffer buffer = new NetDeserializationBuffer(packet, packetSize, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Deserialize header
            NetLog.serializationLogMode = SerializationLogMode.Deserialization;
            // Size is read before frame, the same order SerializeInputBufferResizePacket writes
            // them; swapping either side breaks the packet.
            size = buffer.Read<byte>();
            frame = buffer.Read<int>();

            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesRead;
        }

        #endregion

        #region Write Functions

        /// <summary>
        /// Serializes a commands packet coming from the Host. Writes in the local frame number
        /// and the local checksum. Also writes in command data.
        /// </summary>
        public void SerializeCommandsToClientPacket(int localFrame, int numOfFrames, FrameChecksum frameChecksum, SerializationCommandData cmdsData, byte[] packet, ref int bytePosition) {
            // Each writer rewrites the UnreliableHeader itself, so bytePosition must point at the
            // start of a fresh section, not after a header.
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Write packet type, then header
            buffer.Write(new UnreliableHeader() { subType = PacketSubType.Commands });
            // The host header writes the checksum after the frame number, matching
            // DeserializeCommandsFromHostPacket.
            buffer.Write(new FromHostCommandsHeader() { localFrame = localFrame, frameChecksum = frameChecksum});

            //Write all command data
            NetSerializationUtil.SerializeCommands(cmdsData, ref buffer, numOfFrames);

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            // bytesWritten counts from the array start, including the skipped offset, so the
            // caller gets the new absolute end position.
            bytePosition = buffer.bytesWritten;
        }

        /// <summary>
        /// Serializes a commands packet coming from a Client. Writes in the local frame number. 
        /// Also writes in command data.
        /// </summary>
        public void SerializeCommandsToHostPacket(int localFrame, int numOfFrames, SerializationCommandData cmdsData, byte[] packet, ref int bytePosition) {
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Write packet type, then header
            buffer.Write(new UnreliableHeader() { subType = PacketSubType.Commands });
            // Clients send no checksum, so only the frame number goes in this header.
            buffer.Write(new FromClientCommandsHeader() { localFrame = localFrame});

            //Write all command data
            NetSerializationUtil.SerializeCommands(cmdsData, ref buffer, numOfFrames);

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesWritten;
        }

        /// <summary>
        /// Serializes a quality report packet. Writes in the local frame number and time accumulator.
        /// </summary>
        /// <param name="id">The ID of the peer.</param>
        /// <param name="frameAdvantage">How many frames that peer is ahead of this peer.</param>
        /// <param name="networkFrame">The local frame number.</param>
        /// <param name="accumulatedTime">The local time accumulator.</param>
        public void SerializeQualityReportPacket(int id, sbyte frameAdvantage, int networkFrame, float accumulatedTime, byte[] packet, ref int bytePosition) {
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Write packet type, then report
            buffer.Write(new UnreliableHeader() { subType = PacketSubType.QualityReport });
            // QualityReport decides its own field layout; the initializer order here has no effect
            // on the wire.
            buffer.WriteNetSerializable(new QualityReport() {
                networkFrame = networkFrame,
                accumulatedTime = accumulatedTime,
                frameAdvantage = frameAdvantage,
                id = id
            });

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesWritten;
        }

        /// <summary>
        /// Serializes a quality reply packet. Writes in the frame number from the quality report packet and time accumulator.
        /// </summary>
        /// <param name="id">The ID of the peer who sent the quality report.</param>
        /// <param name="pongNetworkFrame">The frame number of the quality report packet.</param>
        /// <param name="pongAccumulatedTime">The time accumulator of the quality report packet.</param>
        public void SerializeQualityReplyPacket(int id, int pongNetworkFrame, float pongAccumulatedTime, byte[] packet, ref int bytePosition) {
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Write packet type, then report
            buffer.Write(new UnreliableHeader() { subType = PacketSubType.QualityReply });
            buffer.WriteNetSerializable(new QualityReply() {
                id = id,
                networkFrame = pongNetworkFrame,
                accumulatedTime = pongAccumulatedTime
            });

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesWritten;
        }

        /// <summary>
        /// Serializes a message packet. Writes the message data type and the message itself.
        /// Use to send state or any message.
        /// </summary>
        /// <param name="msg">The message to send.</param>
        public int SerializeMessagePacket<T>(T msg, byte[] packet, int startBytePosition) where T : struct, INetworkMessage {
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(startBytePosition);

            //Write msg data type, then message
            buffer.Write(NetDataType.GetType<T>());
            msg.SerializeTo(ref buffer);

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            // The returned end position includes startBytePosition.
            return buffer.bytesWritten;
        }

        /// <summary>
        /// Serializes a checksum mismatch packet. Writes the mismatch frame number and all checksum data.
        /// </summary>
        public void SerializeChecksumMismatchToHostPacket(byte[] packet, List<FullChecksumData> checksums, ref int bytePosition, int mismatchFrame) {
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Write packet type, then header
            buffer.Write(new UnreliableHeader() { subType = PacketSubType.ChecksumMismatch });
            MismatchHeader mismatchHeader = new MismatchHeader() { 
                mismatchFrame = mismatchFrame,
                numberOfChecksums = checksums.Count,
                numberOfTypes = checksums[0].checksums.Count
            };
            buffer.Write(mismatchHeader);

            //Write checksum data
            NetSerializationUtil.SerializeChecksums(checksums, ref buffer);

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesWritten;
        }

        /// <summary>
        /// Serializes an input buffer resize packet. Writes the frame number at which the rewindable input buffer will resize, and the 
        /// new resize.
        /// </summary>
        public void SerializeInputBufferResizePacket(byte[] packet, ref int bytePosition, byte size, int frame) {
            // The log mode is set after the buffer is created, unlike the other writers, so only
            // the writes themselves are logged.
            NetSerializationBuffer buffer = new NetSerializationBuffer(packet, NetSerializationMode.Bit);
            buffer.IncrementBufferPosition(bytePosition);

            //Write packet type then header
            NetLog.serializationLogMode = SerializationLogMode.Serialization;
            buffer.Write(new UnreliableHeader() { subType = PacketSubType.InputBufferResize });
            // Size goes before frame; DeserializeInputBufferResizePacket reads them in this order.
            buffer.Write(size);
            buffer.Write(frame);

            //Store information
            NetLog.serializationLogMode = SerializationLogMode.None;
            bytePosition = buffer.bytesWritten;
        }

        #endregion

    }

}
