// Stand-in for Steam's lobbies (Steamworks binding): a lobby lives in its owner's process; other
// users join and leave it by control datagrams to the owner's socket, and the owner tells the
// members of joins and leaves.

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        // Lobby id = LobbyIdBase | owner port << 24 | per-process counter (24 bits).
        private const ulong LobbyIdBase = 0x0186000000000000UL;
        private const ulong LobbyIdBaseMask = 0xFFFFFF0000000000UL;
        private const int JoinTimeoutMilliseconds = 3000;

        // Lobby control messages: op byte, lobby id, then per op:
        //   JoinRequest  (member -> owner)
        //   JoinReply    (owner -> member): RoomEnter byte, member count, member ids
        //   MemberJoined (owner -> other members): member id
        //   MemberLeft   (leaver -> owner, owner -> other members, owner -> all when it leaves): member id
        private const byte OpJoinRequest = 1;
        private const byte OpJoinReply = 2;
        private const byte OpMemberJoined = 3;
        private const byte OpMemberLeft = 4;

        /// <summary>Raised on the thread calling SteamNetworking.IsP2PPacketAvailable / ReadP2PPacket.</summary>
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;

        /// <summary>Raised on the thread calling SteamNetworking.IsP2PPacketAvailable / ReadP2PPacket.</summary>
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;

        private class LobbyState
        {
            public ulong Owner;
            public int MaxMembers;
            public List<ulong> Members = new List<ulong>();
            public bool FriendsOnly;
            public SteamId GameServer;
        }

        private static readonly object _sync = new object();

        // The lobbies this user owns or has joined, by id.
        private static readonly Dictionary<ulong, LobbyState> _lobbies = new Dictionary<ulong, LobbyState>();
        private static readonly Dictionary<ulong, TaskCompletionSource<RoomEnter>> _pendingJoins = new Dictionary<ulong, TaskCompletionSource<RoomEnter>>();
        private static uint _lobbyCounter;

        /// <summary>
        /// Makes a lobby owned by this user, with this user as its only member. Fails when not
        /// initialized.
        /// </summary>
        public static Task<(Result result, Lobby? lobby)?> CreateLobbyAsync(int maxMembers)
        {
            int port = SteamClient.PortOf(SteamClient.SteamId);
            if (!SteamClient.IsRunning)
            {
                return Task.FromResult<(Result result, Lobby? lobby)?>((Result.Fail, null));
            }

            ulong id;
            lock (_sync)
            {
                _lobbyCounter = (_lobbyCounter + 1) & 0xFFFFFF;
                id = LobbyIdBase | ((ulong)port << 24) | _lobbyCounter;

                LobbyState state = new LobbyState { Owner = SteamClient.SteamId, MaxMembers = maxMembers };
                state.Members.Add(SteamClient.SteamId);
                _lobbies[id] = state;
            }

            return Task.FromResult<(Result result, Lobby? lobby)?>((Result.OK, new Lobby(id)));
        }

        internal static IEnumerable<Friend> GetMembers(ulong lobbyId)
        {
            lock (_sync)
            {
                if (!_lobbies.TryGetValue(lobbyId, out LobbyState state))
                {
                    return Array.Empty<Friend>();
                }

                return state.Members.ConvertAll(m => new Friend(m)).ToArray();
            }
        }

        internal static void SetFriendsOnly(ulong lobbyId)
        {
            lock (_sync)
            {
                if (_lobbies.TryGetValue(lobbyId, out LobbyState state))
                {
                    // The flag is only stored: HandleJoinRequest never reads it, so any user who
                    // has the lobby id can join. Steam, by contrast, limits a friends-only lobby
                    // to friends and invited users.
                    state.FriendsOnly = true;
                }
            }
        }

        internal static void SetGameServer(ulong lobbyId, SteamId server)
        {
            lock (_sync)
            {
                if (_lobbies.TryGetValue(lobbyId, out LobbyState state))
                {
                    // Only this process's copy of the lobby keeps the server, and nothing is sent
                    // to the other members. Steam, by contrast, tells every member through a
                    // lobby-game-created callback.
                    state.GameServer = server;
                }
            }
        }

        internal static async Task<RoomEnter> JoinAsync(ulong lobbyId)
        {
            int ownerPort = OwnerPortOf(lobbyId);
            if (!SteamClient.IsRunning || ownerPort == 0)
            {
                return RoomEnter.Error;
            }

            TaskCompletionSource<RoomEnter> reply = new TaskCompletionSource<RoomEnter>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                _pendingJoins[lobbyId] = reply;
            }

            SendControl(ownerPort, OpJoinRequest, lobbyId, null);

            Task finished = await Task.WhenAny(reply.Task, Task.Delay(JoinTimeoutMilliseconds));

            lock (_sync)
            {
                _pendingJoins.Remove(lobbyId);
            }

            return finished == reply.Task ? reply.Task.Result : RoomEnter.Error;
        }

        /// <summary>
        /// Leaves the lobby and tells the others (a member tells the owner, who tells the rest; an
        /// owner tells every member). Nothing happens when this user is not in the lobby.
        /// </summary>
        internal static void LeaveLobby(ulong lobbyId)
        {
            List<ulong> notify = new List<ulong>();
            lock (_sync)
            {
                if (!_lobbies.TryGetValue(lobbyId, out LobbyState state))
                {
                    return;
                }

                _lobbies.Remove(lobbyId);

                if (state.Owner == SteamClient.SteamId)
                {
                    // When the owner leaves, every member is told, but ownership passes to no one.
                    // Steam, by contrast, makes one of the remaining members the new owner.
                    notify.AddRange(state.Members);
                }
                else
                {
                    notify.Add(state.Owner);
                }
            }

            byte[] self = BitConverter.GetBytes(SteamClient.SteamId.Value);
            foreach (ulong user in notify)
            {
                if (user != SteamClient.SteamId)
                {
                    SendControl(SteamClient.PortOf(user), OpMemberLeft, lobbyId, self);
                }
            }
        }

        /// <summary>Called by the receive thread with the body after the common header.</summary>
        internal static void OnControl(SteamId sender, byte[] body)
        {
            byte op = body[0];
            ulong lobbyId = BitConverter.ToUInt64(body, 1);

            switch (op)
            {
                case OpJoinRequest:
                    HandleJoinRequest(sender, lobbyId);
                    break;

                case OpJoinReply:
                    HandleJoinReply(sender, lobbyId, body);
                    break;

                case OpMemberJoined:
                case OpMemberLeft:
                    HandleMemberChange(lobbyId, BitConverter.ToUInt64(body, 9), op == OpMemberJoined);
                    break;
            }
        }

        private static void HandleJoinRequest(SteamId sender, ulong lobbyId)
        {
            RoomEnter result;
            List<ulong> members = null;
            List<ulong> others = new List<ulong>();
            bool added = false;

            lock (_sync)
            {
                if (!_lobbies.TryGetValue(lobbyId, out LobbyState state))
                {
                    result = RoomEnter.DoesntExist;
                }
                else if (state.Members.Count >= state.MaxMembers)
                {
                    result = RoomEnter.Full;
                }
                else
                {
                    others.AddRange(state.Members);
                    state.Members.Add(sender);
                    added = true;
                    result = RoomEnter.Success;
                    members = new List<ulong>(state.Members);
                }
            }

            int count = members == null ? 0 : members.Count;
            byte[] reply = new byte[5 + 8 * count];
            reply[0] = (byte)result;
            BitConverter.GetBytes(count).CopyTo(reply, 1);
            for (int i = 0; i < count; i++)
            {
                BitConverter.GetBytes(members[i]).CopyTo(reply, 5 + 8 * i);
            }

            SendControl(SteamClient.PortOf(sender), OpJoinReply, lobbyId, reply);

            if (added)
            {
                byte[] joined = BitConverter.GetBytes(sender.Value);
                foreach (ulong member in others)
                {
                    if (member != SteamClient.SteamId)
                    {
                        SendControl(SteamClient.PortOf(member), OpMemberJoined, lobbyId, joined);
                    }
                }

                Lobby lobby = new Lobby(lobbyId);
                Friend friend = new Friend(sender);
                SteamNetworking.Post(() => OnLobbyMemberJoined?.Invoke(lobby, friend));
            }
        }

        private static void HandleJoinReply(SteamId sender, ulong lobbyId, byte[] body)
        {
            RoomEnter result = (RoomEnter)body[9];
            int count = BitConverter.ToInt32(body, 10);

            TaskCompletionSource<RoomEnter> pending;
            lock (_sync)
            {
                if (!_pendingJoins.TryGetValue(lobbyId, out pending))
                {
                    return;
                }

                _pendingJoins.Remove(lobbyId);

                if (result == RoomEnter.Success)
                {
                    LobbyState state = new LobbyState { Owner = sender };
                    for (int i = 0; i < count; i++)
                    {
                        state.Members.Add(BitConverter.ToUInt64(body, 14 + 8 * i));
                    }

                    _lobbies[lobbyId] = state;
                }
            }

            pending.TrySetResult(result);
        }

        /// <summary>
        /// A member's own leave (sent to the owner), or the owner's news of a member joining or
        /// leaving. The owner passes a member's leave on to the remaining members.
        /// </summary>
        private static void HandleMemberChange(ulong lobbyId, ulong member, bool joined)
        {
            List<ulong> relayTo = new List<ulong>();

            lock (_sync)
            {
                if (!_lobbies.TryGetValue(lobbyId, out LobbyState state))
                {
                    return;
                }

                if (joined)
                {
                    state.Members.Add(member);
                }
                else
                {
                    if (!state.Members.Remove(member))
                    {
                        return;
                    }

                    // When the departed member is the owner, each remaining member removes it here
                    // but keeps its id in Owner. Later leaves are then relayed by no one, and join
                    // requests still go to the old owner's port, which is derived from the lobby
                    // id. Steam would have handed ownership to a remaining member instead.
                    if (state.Owner == SteamClient.SteamId)
                    {
                        relayTo.AddRange(state.Members);
                    }
                }
            }

            byte[] left = BitConverter.GetBytes(member);
            foreach (ulong user in relayTo)
            {
                if (user != SteamClient.SteamId)
                {
                    SendControl(SteamClient.PortOf(user), OpMemberLeft, lobbyId, left);
                }
            }

            Lobby lobby = new Lobby(lobbyId);
            Friend friend = new Friend(member);
            if (joined)
            {
                SteamNetworking.Post(() => OnLobbyMemberJoined?.Invoke(lobby, friend));
            }
            else
            {
                SteamNetworking.Post(() => OnLobbyMemberLeave?.Invoke(lobby, friend));
            }
        }

        private static int OwnerPortOf(ulong lobbyId)
        {
            if ((lobbyId & LobbyIdBaseMask) != LobbyIdBase)
            {
                return 0;
            }

            return (int)((lobbyId >> 24) & 0xFFFF);
        }

        private static void SendControl(int port, byte op, ulong lobbyId, byte[] rest)
        {
            int restLength = rest == null ? 0 : rest.Length;
            byte[] datagram = SteamClient.NewDatagram(SteamClient.KindLobby, 9 + restLength);
            datagram[SteamClient.HeaderSize] = op;
            BitConverter.GetBytes(lobbyId).CopyTo(datagram, SteamClient.HeaderSize + 1);
            if (rest != null)
            {
                Buffer.BlockCopy(rest, 0, datagram, SteamClient.HeaderSize + 9, restLength);
            }

            SteamClient.Send(port, datagram, datagram.Length);
        }
    }
}
