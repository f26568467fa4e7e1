/*
 * Vocabulary for the client side of a Steam P2P connection: callbacks for failure, connect,
 * disconnect and incoming payloads, plus connection states and timing constants. Also lists the
 * payload kinds exchanged, which are serialized to and from a SteamMessageBuffer.
 */
using Steamworks;

namespace BelviFen.Steam.Connection { 
	public delegate void SteamClientConnectionFailedHandler(DisconnectReason reason); 

	public delegate void SteamClientConnectedHandler(); 

	public delegate void SteamClientDisconnectedHandler(DisconnectReason reason); 

	/// <summary>
	/// The length is passed separately from the payload array, so handlers should read by that
	/// length rather than by the array size.
	/// </summary>
	public delegate void SteamClientPayloadHandler(P2PSend qos, byte[] payload, int length); 

	public enum SteamConnectionState { 
		Disconnected, 
		Connecting, 
		Connected, 
	} 

	public static class SteamDefines { 

		public const float CONNECTION_TIMEOUT = 30f; 
		public const float HANDSHAKE_TIMEOUT = 60f; 
		public const int NUM_DISCONNECT_PACKETS = 10; 

	} 

	public enum SteamConnectionPayloadType { 
		ConnectionRequest, 
		ConnectionResponse, 
		KeepAlive, 
		Disconnect, 
		Datagram, 
	} 

	public interface ISteamConnectionPayload { 
		void Serialize(SteamMessageBuffer messageBuffer); 
		void Deserialize(SteamMessageBuffer messageBuffer); 
	} 

} 
