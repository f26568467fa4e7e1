/*
 * Two message payloads that copy their fields to and from the serialization buffers. Each struct
 * reads its fields back in the same order and with the same types that it writes them, since the
 * buffers hold no field tags and any mismatch shifts every later value.
 */
namespace BelviFen.Serialization {
  internal struct QualityReport : INetSerializable {
    public int id;
    public int networkFrame;
    public float accumulatedTime;
    public sbyte frameAdvantage;

    public void SerializeTo(ref NetSerializationBuffer buffer) {
      buffer.Write(id);
      buffer.Write(networkFrame);
      buffer.Write(accumulatedTime);
      buffer.Write(frameAdvantage);
    }

    public void DeserializeFrom(ref NetDeserializationBuffer buffer) {
      id = buffer.Read<int>();
      networkFrame = buffer.Read<int>();
      accumulatedTime = buffer.Read<float>();
      // frameAdvantage takes one signed byte, so it only carries values from -128 to 127.
      frameAdvantage = buffer.Read<sbyte>();
    }
  }

  internal struct QualityReply : INetSerializable {
    public int id;
    public int networkFrame;
    public float accumulatedTime;

    public void SerializeTo(ref NetSerializationBuffer buffer) {
      buffer.Write(id);
      buffer.Write(networkFrame);
      buffer.Write(accumulatedTime);
    }

    public void DeserializeFrom(ref NetDeserializationBuffer buffer) {
      id = buffer.Read<int>();
      networkFrame = buffer.Read<int>();
      accumulatedTime = buffer.Read<float>();
    }
  }
}
