/*
 * Base for commands and messages: serialize into and deserialize from network buffers.
 */
using BelviFen.Serialization;

namespace BelviFen
{
    public interface INetworkData
    {
        void SerializeTo(ref NetSerializationBuffer buffer);
        void DeserializeFrom(ref NetDeserializationBuffer buffer);
    }
}
