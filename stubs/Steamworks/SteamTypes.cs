// Stand-in for Steam's ids, users and result codes (Steamworks binding): every Steam user is a UDP
// socket on 127.0.0.1, and its id names that socket's port (see SteamClient.cs).

namespace Steamworks
{
    /// <summary>
    /// A user's id. In the stand-in it is UserIdBase + the UDP port of that user's socket.
    /// </summary>
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value)
        {
            return new SteamId { Value = value };
        }

        public static implicit operator ulong(SteamId id)
        {
            return id.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>
    /// Another user as seen in a lobby.
    /// </summary>
    public struct Friend
    {
        public SteamId Id;

        public string Name => "User" + SteamClient.PortOf(Id);

        internal Friend(SteamId id)
        {
            Id = id;
        }
    }

    public enum P2PSend
    {
        Unreliable = 0,
        UnreliableNoDelay = 1,
        Reliable = 2,
    }

    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
        Full = 3,
        Error = 4,
    }

    public enum Result
    {
        OK = 1,
        Fail = 2,
    }
}
