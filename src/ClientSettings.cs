/*
 * Serializable settings struct holding an address, port, user data bytes, protocol id and private
 * key.
 */
using System;

namespace BelviFen
{
    [Serializable]
    public struct ClientSettings
    {
        public string ipAddress;
        public int port;
        public byte[] userData;
        public uint protocolId;
        public byte[] privateKey;
    }
}
