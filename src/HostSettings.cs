/*
 * Serializable host setup: bind address, port, client count, protocol id and key;
 * NetcodeIOHostSettings copies it field by field.
 */
using System;
using GGUtil;

namespace BelviFen
{
    [Serializable]
    public struct HostSettings
    {
        public string ipAddress;
        public int port;
        public int numOfClients;
        public uint protocolId;
        public byte[] privateKey;
    }
}
