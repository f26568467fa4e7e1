/*
 * Carries frame numbers, buffer sizing and a span of commands to start a client. The writer and
 * reader must keep the same order: three ints, a byte, an int, then the commands.
 */
using GGUtil;
using BelviFen.Serialization;

namespace BelviFen {

    internal struct StartClientMsg : INetworkMessage
    {
        public int worldFrame;
        public int commandFrame;
        public int bufferSize;
        public byte bufferResizeSize;
        public int bufferResizeFrame;
        
        public SerializationCommandData cmdsData;
        public CommandsSpan cmdsSpan;

        public void SerializeTo(ref NetSerializationBuffer buffer)
        {
            buffer.Write(worldFrame);
            buffer.Write(commandFrame);
            buffer.Write(bufferSize);
            buffer.Write(bufferResizeSize);
            buffer.Write(bufferResizeFrame);

            // The commands' start frame is sent as a one-byte offset from worldFrame. For example,
            // start 105 and world 100 give 5. The offset must fit in 0 to 255, because the byte
            // cast wraps.
            var offset = (byte)(cmdsData.startFrame - worldFrame);
            NetSerializationUtil.SerializeCommands(cmdsData, ref buffer, offset);
        }

        public void DeserializeFrom(ref NetDeserializationBuffer buffer)
        {
            worldFrame = buffer.Read<int>();
            commandFrame = buffer.Read<int>();
            bufferSize = buffer.Read<int>();
            bufferResizeSize = buffer.Read<byte>();
            bufferResizeFrame = buffer.Read<int>();

            // A new span is created for each read and filled by the deserializer.
            cmdsSpan = new CommandsSpan();
            NetSerializationUtil.DeserializeCommands(ref buffer, cmdsSpan);
        }
    }
}
