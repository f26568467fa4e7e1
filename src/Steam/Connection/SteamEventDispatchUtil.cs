/*
 * Forwards Steam's single session-request callback to a multicast event, so that more than one
 * listener can subscribe without replacing another's handler.
 */
using Steamworks;

namespace BelviFen.Steam.Connection
{
    public static class SteamEventDispatchUtil
    {
        public static event SteamP2PSessionRequestHandler OnP2PSessionRequest;

        static SteamEventDispatchUtil()
        {
            SteamNetworking.OnP2PSessionRequest = HandleP2PSessionRequest;
        }

        private static void HandleP2PSessionRequest(SteamId src)
        {
            OnP2PSessionRequest?.Invoke(src);
        }
    }
}
