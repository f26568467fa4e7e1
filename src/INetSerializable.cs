/*
 * Types that write to and read from the network serialization buffers by reference.
 */
using BelviFen.Serialization;

namespace BelviFen
{
    public interface INetSerializable
    {
        void SerializeTo(ref NetSerializationBuffer buffer);
        void DeserializeFrom(ref NetDeserializationBuffer buffer);
    }
}
