/*
 * Holds the Steam lobby and host id for a connection attempt, creates the Steam client connection,
 * and prints the host id.
 */
using BelviFen.NetcodeIO;
using Steamworks.Data;

namespace BelviFen.Steam
{
    public class SteamConnectionRequest : IConnectionRequest
    {
        public Lobby Lobby;
        public Steamworks.SteamId Host;

        public IClientConnection CreateClientConnection() {
            return new SteamClientConnection();
        }

        public override string ToString() {
            return string.Format("(Steam User) {0}", Host);
        }
    }
}
