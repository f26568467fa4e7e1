/*
 * Client connection states: negative values are failure or ending reasons, zero is Disconnected,
 * and 1 to 3 step through the handshake up to Connected.
 */
namespace BelviFen
{
    public enum NetClientState
    {
        MaxClientsReached = -9,
        HostLeft = -8,
        HostKicked = -7,
        ConnectTokenExpired = -6,
        InvalidConnectToken = -5,
        ConnectionTimedOut = -4,
        ChallengeResponseTimedOut = -3,
        ConnectionRequestTimedOut = -2,
        ConnectionDenied = -1,
        Disconnected,
        SendingConnectionRequest,
        SendingChallengeResponse,
        Connected
    }
}
