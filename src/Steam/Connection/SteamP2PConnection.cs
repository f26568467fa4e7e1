/*
 * Defines the bodies that follow the type byte and the qos int in a connection packet. Request,
 * response and keep-alive carry no body: the payload type alone carries their meaning, so
 * Serialize writes nothing and Deserialize reads nothing. The disconnect body is its reason as one
 * byte, so a DisconnectReason value above 255 keeps only its low 8 bits.
 */
namespace BelviFen.Steam.Connection
{
    public struct SteamConnectionRequestPayload : ISteamConnectionPayload
    {
        public void Serialize(SteamMessageBuffer messageBuffer)
        {

        }

        public void Deserialize(SteamMessageBuffer messageBuffer)
        {

        }
    }

    public struct SteamConnectionResponsePayload : ISteamConnectionPayload
    {
        public void Serialize(SteamMessageBuffer messageBuffer)
        {

        }

        public void Deserialize(SteamMessageBuffer messageBuffer)
        {

        }
    }

    public struct SteamConnectionKeepAlivePayload : ISteamConnectionPayload
    {
        public void Serialize(SteamMessageBuffer messageBuffer)
        {

        }

        public void Deserialize(SteamMessageBuffer messageBuffer)
        {

        }
    }

    public struct SteamConnectionDisconnectPayload : ISteamConnectionPayload
    {
        public DisconnectReason reason;

        public void Serialize(SteamMessageBuffer messageBuffer)
        {
            messageBuffer.Write((byte)reason);
        }

        public void Deserialize(SteamMessageBuffer messageBuffer)
        {
            // Reads exactly one byte, which matches Serialize.
            reason = (DisconnectReason)messageBuffer.ReadByte();
        }
    }
}
