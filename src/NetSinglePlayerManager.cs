/*
 * Runs the game locally with no peers while presenting the INetManager interface. Update turns
 * real time into fixed steps with an accumulator. Each step that is not dropped opens a frame in a
 * one-slot command queue and lets the handler queue commands. It then copies them into _cmds,
 * optionally records them with a world checksum, dispatches them through NetworkDataHandler and
 * advances the simulation. StartSinglePlayer must run before Update or QueueCommand, since it sets
 * the handler and creates the queue; Stop, or any exception in Update, tears that state down.
 */
using System.Diagnostics;
using BelviFen.NetDebug;
using BelviFen.Replay;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

namespace BelviFen
{
    [DebuggerDisplay("{DebugGetDisplay()}")]
    public class NetSinglePlayerManager : INetManager, System.IDisposable
    {
        private NetworkSettings _settings;

        private NetworkDataHandler _dataHandler;

        private SingleCmdQueue _cmdQueue;

        private int _networkFrame = -1;
        private int _simulationFrame = -1;
        private CmdList _cmds = new();
        
        private NetworkState _state;

        private ISinglePlayerHandler _handler;

        /// <summary>
        /// Seconds per simulated step, so 60 frames per second gives about 0.0167.
        /// </summary>
        private readonly float _fixedDeltaTime;
        public float fixedDeltaTime => _fixedDeltaTime;

        public float timeAccumulated { get; private set; }
        public float simTimeAccumulated => timeAccumulated; // same as accumulator for SP
        
        /// <summary>
        /// frame, simulationFrame and commandFrame all report the same counter. networkFrame also
        /// counts dropped steps, so it can run ahead of them.
        /// </summary>
        public int frame => _simulationFrame;
        public int networkFrame => _networkFrame;
        public int simulationFrame => _simulationFrame;
        public int commandFrame => _simulationFrame;

        public bool isSimulationPaused => false;

        public PauseType simulationPauseType => PauseType.None;

        public ulong predictingClientId
        {
            // A single-player session has no predicting client, so reading this always throws.
            get => throw new System.NotSupportedException();
        }

        private CommandReplayRecorder _cmdRecorder;
        internal CommandReplayRecorder recorder => _cmdRecorder;

        private NetTracer.LocalTracer _tracer = new NetTracer.LocalTracer("NetSinglePlayerManager");

        private CustomSampler _verifySampler;
        private CustomSampler _commandSampler;
        private CustomSampler _updateSampler;
        private CustomSampler _commandRecordSampler;

        public NetSinglePlayerManager(NetworkSettings settings)
        {
            // The SP configuration skips the checks that tie the minimum input buffer to
            // multiplayer settings.
            NetManagerUtil.CheckNetworkSettings(settings, NetManagerUtil.Configuration.SP);
            _settings = settings;
            
            _fixedDeltaTime = 1f / settings.framesPerSecond;

            _dataHandler = new NetworkDataHandler();

            _verifySampler = CustomSampler.Create("NetSinglePlayerManager.VerifyIsRunning");
            _commandSampler = CustomSampler.Create("NetSinglePlayerManager.DoCommands");
            _updateSampler = CustomSampler.Create("NetSinglePlayerManager.UpdateSimulation");
            _commandRecordSampler = CustomSampler.Create("NetSinglePlayerManager.RecordCommands");
        }
        
        public void StartSinglePlayer(ISinglePlayerHandler handler)
        {
            _state = NetworkState.SinglePlayer;
            _handler = handler;
            
            // One slot is enough because each frame's commands are copied out in the same step
            // they are queued.
            _cmdQueue = new SingleCmdQueue(1);
            
            if (_settings.cmdRecordingEnabled)
            {
                _cmdRecorder = new CommandReplayRecorder(_settings.cmdRecordType, _settings.includeShortRecord);
                var state = handler.GetStateForRecord();
                // The starting state is written as frame -1 with its checksum, ahead of simulation
                // frame 0.
                _cmdRecorder.WriteState(state, -1, handler.CalculateWorldChecksum().worldChecksum);
            }
        }

        public void Stop()
        {
            // Write CRC at the end of the record to verify the replay matches the original
            if(_cmdRecorder != null) _cmdRecorder.EndRecord(_handler.CalculateWorldChecksum().worldChecksum);
            
            // This comes after the checksum above because StopInternal sets _handler to null.
            StopInternal(DisconnectReason.GameInitiated);
        }
        
        private void StopInternal(DisconnectReason reason)
        {
            _state = NetworkState.None;
            _handler.Disconnected(reason);
            // The handler hears about the disconnect before pooled objects are invalidated and
            // cleared, and before _handler is set to null.
            NetObjectPoolUtil.IncrementGeneration();
            _handler = null;
            _cmdQueue = null;
            timeAccumulated = 0;
            // Clear all pools because all network objects are now for sure invalid
            NetObjectPoolUtil.ClearAll();
        }
        /// <summary>
        /// Releases only the recorder; it does not stop the session or write the end checksum.
        /// </summary>
        public void Dispose()
        {
            if (_cmdRecorder != null)
            {
                _cmdRecorder.Dispose();
                _cmdRecorder = null;
            }
        }

        public void Update(float deltaTime)
        {
            try
            {
                // cap the amount of frames that can be simulated at once
                var stepsThisUpdate = 0;

                timeAccumulated += deltaTime;
                while (timeAccumulated >= _fixedDeltaTime)
                {
                    // Every step consumes time and advances networkFrame even when it is dropped,
                    // so a long stall leaves no backlog. Example: at 60 fps with
                    // dropFrameAfterCount 2, a deltaTime of 0.06 gives three steps with about 0.01
                    // left, networkFrame +3 and simulationFrame +2.
                    _networkFrame++;
                    stepsThisUpdate++;
                    
                    timeAccumulated -= _fixedDeltaTime;

                    // The counter goes up once for each step, so at most dropFrameAfterCount
                    // steps are simulated. Example: with 4, the fifth step (counter 5) is
                    // dropped.
                    if (stepsThisUpdate <= _settings.dropFrameAfterCount)
                    {
                        // We are simulating a frame

                        _simulationFrame++;

                        _cmdQueue.BeginFrame();

                        _handler.BeforeCommands();
                        _handler.UpdateCommands();

                        _cmdQueue.SetReady();
                        // The commands queued during UpdateCommands for this step are copied out
                        // of lastFrame into _cmds, which both the recorder and the data handler
                        // read.
                        _cmdQueue.PopulateCommands(_cmds, _cmdQueue.lastFrame);

                        // Record input
                        if (_settings.cmdRecordingEnabled)
                        {
                            // The checksum is taken before BeginFrame and the commands run, so
                            // each record pairs a frame's commands with the world state they will
                            // be applied to.
                            uint checksum = _handler.CalculateWorldChecksum().worldChecksum;
                           
                            _cmdRecorder.WriteNextFrame(_cmds, checksum);
                        }

                        _handler.BeginFrame();
        
                        _dataHandler.HandleCommands(_cmds, false);
            
                        _handler.AfterCommands();
                        _handler.UpdateSimulation();

                        // Cleared so the next step starts with an empty list.
                        _cmds.Clear();

                        // Reset short replay?
                        if (_settings.cmdRecordingEnabled && _settings.includeShortRecord && _simulationFrame % _settings.shortRecordFrameLength == 0)
                        {
                            // The simulation frame starts at 0, so a length of 300 resets the
                            // short record at frames 0, 300, 600 and so on, each time with a fresh
                            // state and checksum.
                            uint checksum = _handler.CalculateWorldChecksum().worldChecksum;
                            ReplayHeader header = _handler.GetStateForRecord();
                            _cmdRecorder.ResetShortRecord(header, _simulationFrame, checksum);    
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                try
                {
                    // Stopping here tells the handler NetworkException and clears the pools before
                    // the error propagates.
                    StopInternal(DisconnectReason.NetworkException);
                }
                catch (System.Exception innerException)
                {
                    Debug.LogException(e);
                    NetLog.LogError($"Exception while disconnecting due to another exception!\n{innerException}");
                    // If stopping fails too, the original error is only logged, and the exception
                    // from stopping is the one rethrown.
                    throw;
                }

                throw;
            }
        }

        public bool IsSinglePlayer()
        {
            return true;
        }

        public bool IsHost() => false;
        public bool IsClient() => false;
        public bool IsReplay() => false;

        public bool IsSinglePlayerAndConnected()
        {
            return _state == NetworkState.SinglePlayer;
        }

        public bool IsHostAndConnected() => false;
        public bool IsClientAndConnected() => false;
        public bool IsReplayAndConnected() => false;

        public bool IsConnected()
        {
            return _state == NetworkState.SinglePlayer;
        }

        public NetworkState GetNetworkState()
        {
            return _state;
        }

        public SimulationState GetSimulationState()
        {
            return IsConnected() ? SimulationState.Running : SimulationState.NotRunning;
        }

        public void RegisterCommandHandler<T>(INetworkCommandHandler<T> handler) where T : struct, INetworkCommand
        {
            _dataHandler.RegisterCommandHandler(handler);
        }

        public void RegisterMessageHandler<T>(INetworkMessageHandler<T> handler) where T : struct, INetworkMessage
        {
            _dataHandler.RegisterMessageHandler(handler);
        }

        public void QueueCommand<T>(T cmd) where T : struct, INetworkCommand
        {
            _cmdQueue.QueueCommand(cmd);
        }

        public bool HasCommandHandler<T>() where T : struct, INetworkCommand
        {
            return _dataHandler.HasCommandHandler<T>();
        }

        public bool HasMessageHandler<T>() where T : struct, INetworkMessage
        {
            return _dataHandler.HasMessageHandler<T>();
        }

        /// <summary>
        /// The recorder exists only when recording was enabled at StartSinglePlayer; this method
        /// and the pause and resume calls rely on it.
        /// </summary>
        public byte[] GetFullRecordBytes()
        {
            return _cmdRecorder.GetFullRecordBytes();
        }

        [Conditional("ENABLE_GG_SAFETY_CHKS")]
        private void VerifyIsRunning()
        {
            if (!IsConnected())
            {
                throw new NetworkInvalidStateException(GetNetworkState());
            }
        }
        
        [Conditional("ENABLE_GG_SAFETY_CHKS")]
        private void VerifyNotRunning()
        {
            if (IsConnected())
            {
                throw new NetworkInvalidStateException(GetNetworkState());
            }
        }
        
        private string DebugGetDisplay()
        {
            // Shows the network frame, which includes dropped steps.
            return !IsConnected() ? "NOT RUNNING" : $"Frame: {_networkFrame}";
        }

        public void PauseCmdRecording()
        {
            recorder.PauseRecording();
        }

        public void ResumeCmdRecording()
        {
            recorder.ResumeRecording();
        }
    }
}
