/*
 * Byte-backed enum of the reasons a network session can end, from connection failures and timeouts
 * to checksum or version mismatches and a full host.
 */
using System;

namespace BelviFen
{
    public enum DisconnectReason : byte
    {
        Unknown,
        CouldntConnect,
        GameInitiated,
        Timeout,
        KickedByHost,
        NetworkException,
        ChecksumMismatch,
        VersionMismatch,
        HostDisconnected,
        OtherException, //Unexpected Exception
        FailedToHost,
        MaxPlayersReached
    }
}
