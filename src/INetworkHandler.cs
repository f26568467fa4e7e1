/*
 * Game-side hooks for one network frame: begin frame, command and simulation updates, steps around
 * commands, a world checksum and a disconnect notice.
 */
using System.Net.Sockets;
using BelviFen.Serialization;

namespace BelviFen
{
    public interface INetworkHandler
    {
        void BeginFrame();
        void UpdateCommands();
        void UpdateSimulation();
        void BeforeCommands();
        void AfterCommands();
        FullChecksumData CalculateWorldChecksum();
        void Disconnected(DisconnectReason reason);
    }
}
