// Stand-in for Steam's lobby and packet types (Steamworks binding): a lobby handle holds only its
// id, and the lobby's state lives in SteamMatchmaking.

using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    /// <summary>
    /// A lobby handle. Only the id is stored here; the lobby's state lives in SteamMatchmaking, so
    /// any copy of the struct (or one rebuilt from the id by another process) sees the same lobby.
    /// The id encodes the owner's port and a per-process counter (see SteamMatchmaking).
    /// </summary>
    public struct Lobby
    {
        public SteamId Id { get; }

        public Lobby(SteamId id)
        {
            Id = id;
        }

        /// <summary>
        /// Members as this user knows them, owner included; empty when this user is not in the lobby.
        /// </summary>
        public IEnumerable<Friend> Members => SteamMatchmaking.GetMembers(Id);

        /// <summary>
        /// Asks the owner to be let in. Error when no answer comes within about 3 seconds.
        /// </summary>
        public Task<RoomEnter> Join()
        {
            return SteamMatchmaking.JoinAsync(Id);
        }

        public void Leave()
        {
            SteamMatchmaking.LeaveLobby(Id);
        }

        public void SetFriendsOnly()
        {
            SteamMatchmaking.SetFriendsOnly(Id);
        }

        public void SetGameServer(SteamId server)
        {
            SteamMatchmaking.SetGameServer(Id, server);
        }
    }

    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }
}
