/*
 * Host-side Steam P2P callbacks, each keyed by the remote SteamId: session requests, client
 * connects, disconnects with a reason, and payloads with their send mode.
 */
using Steamworks;

namespace BelviFen.Steam.Connection { 
	public delegate void SteamP2PSessionRequestHandler(SteamId src); 

	public delegate void SteamHostClientConnectedHandler(SteamId client); 

	public delegate void SteamHostClientDisconnectedHandler(SteamId client, DisconnectReason reason); 

	public delegate void SteamHostClientPayloadHandler(SteamId sender, P2PSend qos, byte[] payload, int length); 
} 
