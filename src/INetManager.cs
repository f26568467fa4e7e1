namespace BelviFen
{
    public interface INetManager
    {
        /// <summary>
        /// fixedDeltaTime is the step length; simTimeAccumulated is time banked toward the next
        /// step.
        /// </summary>
        float fixedDeltaTime { get; }
        float simTimeAccumulated { get; }

        int frame { get; } //=> Time.frameCount (Physics Frame in Unity)
        int networkFrame { get; } //Frames from receiving messages
        int simulationFrame { get; } //Current Simulation Frame. In Sync with Host! *Touches the Simulation*
        int commandFrame { get; } //Frame used to execute Commands. In Sync with Host!

        bool isSimulationPaused { get; }
        PauseType simulationPauseType { get; }
        
        bool IsSinglePlayer();
        bool IsHost();
        bool IsClient();
        bool IsReplay();
        bool IsSinglePlayerAndConnected();
        bool IsHostAndConnected();
        bool IsClientAndConnected();
        bool IsReplayAndConnected();
        bool IsConnected();
        NetworkState GetNetworkState();
        SimulationState GetSimulationState();

        /// <summary>
        /// The struct constraints mean commands and messages are always passed and stored by value.
        /// </summary>
        void RegisterCommandHandler<T>(INetworkCommandHandler<T> handler) where T : struct, INetworkCommand;
        void RegisterMessageHandler<T>(INetworkMessageHandler<T> handler) where T : struct, INetworkMessage;


        /// <summary>
        /// cmd is a struct, so later changes to the caller's copy do not reach the queue.
        /// </summary>
        void QueueCommand<T>(T cmd) where T : struct, INetworkCommand;


        bool HasCommandHandler<T>() where T : struct, INetworkCommand;
        bool HasMessageHandler<T>() where T : struct, INetworkMessage;
        
        byte[] GetFullRecordBytes();
    }
}
