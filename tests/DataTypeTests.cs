using System.Collections.Generic;
using BelviFen.Serialization;
using Xunit;

namespace BelviFen.Tests
{
    /// <summary>
    /// Covers every kind of field the serializer handles. DeserializeFrom must read the fields in
    /// the same order and with the same bit widths that SerializeTo writes them.
    /// </summary>
    public struct TestMessage : INetworkMessage
    {
        public int count;
        public float speed;
        public bool flag;
        public ulong owner;
        public NetObjHandle<string> target;

        public void SerializeTo(ref NetSerializationBuffer buffer)
        {
            // Written in 12 bits, so the 1234 used below fits even if one of those bits holds a
            // sign.
            buffer.WriteInt(count, 12);
            buffer.Write(speed);
            buffer.WriteBool(flag);
            buffer.Write(owner);
            buffer.Write(target);
        }

        public void DeserializeFrom(ref NetDeserializationBuffer buffer)
        {
            // This width must match the 12 bits used in SerializeTo, or every later field is read
            // from the wrong position.
            count = buffer.ReadInt(12);
            speed = buffer.Read<float>();
            flag = buffer.ReadBool();
            owner = buffer.Read<ulong>();
            target = buffer.Read<NetObjHandle<string>>();
        }
    }

    /// <summary>
    /// Because of this attribute, Engine.Start gives the type no id.
    /// DoNotAutoRegisterTypeHasNoIdUntilRegistered registers it by hand.
    /// </summary>
    [DoNotAutoRegister]
    public struct ManualMessage : INetworkMessage
    {
        public void SerializeTo(ref NetSerializationBuffer buffer) { }
        public void DeserializeFrom(ref NetDeserializationBuffer buffer) { }
    }

    public class DataTypeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public DataTypeTests()
        {
            Engine.Start();
        }

        [Fact]
        public void MessageRoundTripsThroughPacketWithEveryField()
        {
            string target = "the target";
            // The object must be registered, so that its handle resolves back to this same
            // instance (checked by Assert.Same below).
            NetObjectDatabase<string>.RegisterObject(target);
            var sent = new TestMessage { count = 1234, speed = 2.5f, flag = true, owner = ulong.MaxValue - 3, target = NetObjectDatabase<string>.GetHandle(target) };
            var serializer = new PacketSerializer();
            var packet = new byte[256];

            // The same 3 is passed to both the serialize and deserialize calls.
            int size = serializer.SerializeMessagePacket(sent, packet, 3);
            serializer.DeserializeMessagePacket(packet, size, 3, out INetDataWrapper wrapper);

            var received = ((NetDataWrapper<TestMessage>)wrapper).data;
            Assert.Equal(NetDataType.GetType<TestMessage>().id, wrapper.dataType.id);
            Assert.Equal((1234, 2.5f, true, ulong.MaxValue - 3), (received.count, received.speed, received.flag, received.owner));
            Assert.Same(target, received.target.GetObject());
        }

        [Fact]
        public void DoNotAutoRegisterTypeHasNoIdUntilRegistered()
        {
            Assert.True(NetDataType.GetType<TestMessage>().isValid);
            Assert.Throws<KeyNotFoundException>(() => NetDataType.GetType<ManualMessage>());

            NetDataType.RegisterType<ManualMessage>();

            var type = NetDataType.GetType<ManualMessage>();
            Assert.True(type.isValid);
            Assert.Equal(typeof(ManualMessage), type.type);
        }

        [Fact]
        public void FastForwardedFramesHoldEmptyCommandLists()
        {
            var queue = new SingleCmdQueue(4);
            queue.FastForward(2);
            var cmds = new CmdList();
            queue.PopulateCommands(cmds, 1);
            // Fast-forwarded frames still have a command list; it is just empty.
            Assert.Equal(0, cmds.count);

            // A command held while the last frame is fast-forwarded is added on SetReady.
            queue.QueueCommand(new Example.AddCommand { amount = 3 });
            queue.SetReady();
            queue.PopulateCommands(cmds, 2);
            Assert.Equal(1, cmds.count);
        }

        [Fact]
        public void FrameWithAddedClientIsNotReadyUntilItsCommands()
        {
            var frame = new ClientsCmdQueue();
            frame.SetCommands(frame.AddClient(new ClientConnection(2, null)), new CmdList());
            Assert.Equal(FrameStatus.Ready, frame.GetQueueState());

            // Adding a client to a frame that was ready makes it not ready again until that
            // client's commands are set.
            frame.AddClient(new ClientConnection(3, null));
            Assert.Equal(FrameStatus.NotReady, frame.GetQueueState());
        }

        [Theory]
        [InlineData(NetSerializationMode.Bit)]
        [InlineData(NetSerializationMode.Byte)]
        public void BufferRoundTripsInEachMode(NetSerializationMode mode)
        {
            var write = new NetSerializationBuffer(64, mode);
            write.WriteBool(true);
            write.WriteInt(93, 7);
            // 300 needs 9 bits, since 256 ≤ 300 < 512.
            write.WriteUInt(300, 9);
            write.WriteBytes(new byte[] { 1, 2, 3 });
            write.Write(7.25);

            // The reader gets the writer's mode and only bytesWritten, not the 64-byte array
            // length.
            var read = new NetDeserializationBuffer(write.buffer, write.bytesWritten, mode);
            Assert.True(read.ReadBool());
            Assert.Equal(93, read.ReadInt(7));
            Assert.Equal(300u, read.ReadUInt(9));
            var bytes = new byte[3];
            read.ReadBytes(bytes, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            Assert.Equal(7.25, read.Read<double>());
        }

        [Fact]
        public void BitBufferIsDoneAfterItsBytes()
        {
            var write = new NetSerializationBuffer(64, NetSerializationMode.Bit);
            write.Write(5);
            write.Write(6);

            var read = new NetDeserializationBuffer(write.buffer, write.bytesWritten, NetSerializationMode.Bit);
            var values = new List<int>();
            while (!read.isDone) values.Add(read.Read<int>());
            Assert.Equal(new[] { 5, 6 }, values);
        }

        [Fact]
        public void ByteBufferEndsAtItsSizeNotItsArray()
        {
            var write = new NetSerializationBuffer(64, NetSerializationMode.Byte);
            write.Write(5);

            var read = new NetDeserializationBuffer(write.buffer, write.bytesWritten, NetSerializationMode.Byte);
            Assert.Equal(5, read.Read<int>());
            // The array still has room, but reading past bytesWritten throws.
            Assert.Throws<NetworkBufferFullException>(() => read.Read<int>());
        }

        [Fact]
        public void BitBufferWriteThatDoesNotFitThrows()
        {
            // A 2-byte buffer holds neither a 4-byte int nor 3 raw bytes.
            var write = new NetSerializationBuffer(2, NetSerializationMode.Bit);
            Assert.Throws<NetworkBufferFullException>(() => write.Write(5));
            Assert.Throws<NetworkBufferFullException>(() => write.WriteBytes(new byte[3]));
        }
    }
}
