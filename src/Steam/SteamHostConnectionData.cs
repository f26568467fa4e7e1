/*
 * Encodes a lobby as its 64-bit id in 8 bytes of BitConverter's machine byte order, and reads the
 * first 8 bytes back into a Lobby.
 */
using Steamworks;
using Steamworks.Data;
using System;
using UnityEngine;

namespace BelviFen.Steam
{
    public struct SteamHostConnectionData
    {
        public Lobby lobby;

        public byte[] Serialize()
        {
            return BitConverter.GetBytes(lobby.Id.Value);
        }

        public void Deserialize(byte[] bytes)
        {
            lobby = new Lobby(BitConverter.ToUInt64(bytes, 0));
        }
    }
}
