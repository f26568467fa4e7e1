/*
 * Poolable wrapper around network data that reports its data type, exposes a debug object, and
 * serializes through the shared buffers.
 */
using BelviFen.Serialization;

namespace BelviFen
{
    interface INetDataWrapper : INetObjectPoolable
    {
        NetDataType dataType { get; }
        object debugData { get; }

        void SerializeTo(ref NetSerializationBuffer buffer);
        void DeserializeFrom(ref NetDeserializationBuffer buffer);
    }
}
