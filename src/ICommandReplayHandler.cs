/*
 * Replay handler: alongside prediction and network hooks it exposes the replay manager, current
 * frame and a snapshot header, and compares recorded against world checksums per frame, with a
 * tracing switch.
 */
using System.Net.Sockets;
using BelviFen.Connectors;
using BelviFen.Replay;
using BelviFen.Serialization;

namespace BelviFen
{
    public interface ICommandReplayHandler : IPredictableHandler, INetworkHandler
    {
        NetReplayManager replayManager { get; }
        int currentFrame { get; }

        ReplayHeader GetSnapshotState();
        void OnChecksumCompare(int frame, uint recordingChecksum, uint worldChecksum);
        void SetChecksumTracingOn(bool value);
        bool ChecksumTracingIsOn();
    }
}
