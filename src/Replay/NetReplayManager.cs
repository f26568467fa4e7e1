/*
 * Plays back a recorded command stream through the INetManager interface. A CommandReplayRecord
 * built from bytes supplies the world, each frame's commands and the recorded checksums. Those
 * commands are passed to a NetworkDataHandler, and an ICommandReplayHandler runs the simulation.
 * Setup runs as InitializeReplay, then LoadHeaderAndWorld, then ReadyReplay, and the
 * Initialization state tracks it. Update steps one frame and compares the world checksum with the
 * recorded one; with prediction on, it rolls back before the step and re-predicts a few frames
 * ahead afterwards from recorded predicted commands. GetSnapshotAtCurrentFrame writes a new record
 * that starts at the current frame.
 */
using System;
using System.IO;
using BelviFen.NetcodeIO;
using BelviFen.Util;
using UnityEngine;


namespace BelviFen.Replay {

    public class NetReplayManager : INetManager {

        private CommandReplayRecord   _record;
        private byte[]           _gameHeaderBytes;
        private NetworkDataHandler    _dataHandler;
        private ICommandReplayHandler _handler;

        private float    _fixedDeltaTime;
        /// <summary>
        /// Starts at -1 before any world is loaded. Every frame property below reports this one
        /// counter, and LoadHeaderAndWorld replaces it with the record's world frame.
        /// </summary>
        private int      _frame = -1;
        private bool     _predictionOn;

        //spoofing
        private bool  _clientIdSet;
        private ulong _spoofedClientId;
        /// <summary>
        /// Number of frames past the current one that are re-predicted after each step. Zero or
        /// less leaves the prediction loop in Update empty.
        /// </summary>
        private int   _inputBufferFrames;

        private Initialization _initialization;
        private NetworkState _networkState;

        public ICommandReplayHandler handler { get { return _handler; } }
        public float fixedDeltaTime     { get { return _fixedDeltaTime; } }
        public float simTimeAccumulated { get { return fixedDeltaTime; } }
        public int frame                { get { return _frame; } }
        public int networkFrame         { get { return _frame; } }
        public int simulationFrame      { get { return _frame; } }
        public int commandFrame         { get { return _frame; } }

        public bool isSimulationPaused   { get { return false; } }
        public PauseType simulationPauseType { get { return PauseType.None; } }
        /// <summary>
        /// True once the counter reaches the record's final frame, at which point Update returns
        /// false without advancing.
        /// </summary>
        public bool isReplayDone         { get { return _frame >= _record.finalFrame; } }
        public bool predictionOn         { get { return _predictionOn; } }
        public ulong spoofedClientId     { get { return _spoofedClientId; } }
        public bool isReady              { get { return _initialization == Initialization.Ready; } }
        public byte[] gameHeaderBytes    { get { return _gameHeaderBytes; } }
        internal CommandReplayRecord record { get { return _record; } }

        /// <summary>
        /// Only defined with prediction on, where it returns the spoofed client id. With prediction
        /// off it throws.
        /// </summary>
        public ulong predictingClientId
        {
            get
            {
                if (!_predictionOn)
                {
                    throw new NotImplementedException();
                }

                return _spoofedClientId;
            }
        }


        /// <summary>
        /// fixedDeltaTime is computed in float, so 60 gives about 0.0167 seconds and 0 yields
        /// positive infinity rather than an exception. The pool leak flag set here is static, so it
        /// applies to every pool user in the process.
        /// </summary>
        public NetReplayManager( int framesPerSecond ) {

            NetObjectPoolUtil.ignoreLeak = true;

            _fixedDeltaTime = 1.0f / framesPerSecond;
            _dataHandler    = new NetworkDataHandler();
        }

        /// <summary>
        /// First setup step. It wraps the bytes in a CommandReplayRecord and keeps the handler that
        /// all later simulation, checksum and prediction calls go to.
        /// </summary>
        public void InitializeReplay( ICommandReplayHandler handler, byte[] bytes ) {
            
            _record     = new CommandReplayRecord( bytes );
            _handler     = handler;
            _initialization = Initialization.Initializing;
        }

        /// <summary>
        /// Second setup step. The frame counter jumps to the record's world frame, so the first
        /// Update simulates the frame after it: with a world frame of 100, the next Update runs
        /// frame 101.
        /// </summary>
        public void LoadHeaderAndWorld( out byte[] world, out byte[] gameHeader ) {

            _record.LoadHeaderAndWorld();

            _initialization     = Initialization.WorldLoaded;

            _frame             = _record.worldFrame;
            world             = _record.world;
            gameHeader         = _record.gameHeader;
        }

        /// <summary>
        /// Only affects what the role queries (IsHost, IsClient, IsSinglePlayer and their Connected
        /// variants) report. Nothing in this class's playback path reads it.
        /// </summary>
        public void SetNetworkState( NetworkState state, ulong spoofedClientId ) {
            _networkState       = state;
            _clientIdSet     = true;
            _spoofedClientId = spoofedClientId;
        }

        /// <summary>
        /// Takes effect in ReadyReplay only if called before it, since ReadyReplay checks the flag
        /// at that moment to decide whether to store the starting predictable state.
        /// </summary>
        public void SetPredictionOn( bool predictionOn, int inputBufferFrames ) {
            _inputBufferFrames = inputBufferFrames;
            _predictionOn = predictionOn;
        }

        /// <summary>
        /// Final setup step. It loads the commands that Update reads per frame and, with prediction
        /// on, stores the starting state that the first Update rolls back to. Afterwards isReady
        /// and IsReplayAndConnected report true.
        /// </summary>
        public void ReadyReplay() {
            
            _record.LoadCmds();

            if ( _predictionOn ) {
                _handler.StorePredictableState();
            }

            _initialization     = Initialization.Ready;
        }

        /// <summary>
        /// Steps one frame at a time until the counter reaches the target or Update reports the
        /// end. A target at or below the current frame does nothing, as there is no rewind. From
        /// frame 10 with target 13, it runs three Updates.
        /// </summary>
        public void AdvanceCompleteFrame( int frame ) {
            while ( _frame < frame ) {

                if(!Update()) {
                    break;
                }
            }
        }

        public void CompleteAll() {
            AdvanceCompleteFrame( _record.finalFrame );
        }

        /// <summary>
        /// Returns false without advancing once the final frame is reached. The rollback runs
        /// before that check, so with prediction on, a call at the end still discards predicted
        /// state and does not predict again.
        /// </summary>
        public bool Update() {

            if ( _predictionOn ) {
                _handler.RollbackPredictedState();
            }

            if ( _frame >= _record.finalFrame ) {
                return false;
            }

            _frame++;

            CmdList cmds = _record.GetCmds( _frame );
            UpdateSimulation( cmds );

            // A frame without a recorded checksum only warns. With one, the handler receives both
            // values through OnChecksumCompare whether or not they match, and a mismatch is logged
            // as an error while playback continues.
            if ( !_record.HasChecksum(_frame) ) {
                Debug.LogWarning( string.Format( "Frame: {0} doesn't have a checksum!", _frame ) );
            } else {

                uint checksum          = _handler.CalculateWorldChecksum().worldChecksum;
                uint recordedChecksum  = _record.GetChecksum( _frame );

                _handler.OnChecksumCompare( _frame, recordedChecksum, checksum );
                if ( checksum != recordedChecksum ) {
                    Debug.LogError( string.Format( "Frame: {0} Checksum Mismatch! Recording: {1} Playback: {2}", _frame, recordedChecksum, checksum ) );
                }
            }

            // Stores the real state first so the next Update or snapshot can roll back to it, then
            // runs the frames ahead. The window runs from the next frame to the current frame plus
            // inputBufferFrames, capped at the final frame: at frame 50 with 3 buffer frames and
            // final frame 52, frames 51 and 52 are predicted.
            if ( _predictionOn ) {
                
                _handler.StorePredictableState();


                int beginFrame = _frame + 1;
                int endFrame = Mathf.Min( _frame + _inputBufferFrames, _record.finalFrame );

                for ( int f = beginFrame; f <= endFrame; ++f ) {

                    CmdList recordedCmds = _record.GetCmds(f);
                    CmdList predicted = NetObjectPool<CmdList>.Get();

                    // Only commands whose debug data is an INetworkCommand flagged isPredicted are
                    // copied into the pooled list. All others are left out of prediction.
                    for ( int i = 0; i < recordedCmds.count; ++i ) {
                        INetDataWrapper wrap = recordedCmds.GetCmd( i );
                        INetworkCommand cmd = wrap.debugData as INetworkCommand;
                        if ( cmd != null && cmd.isPredicted ) {
                            predicted.AddCmd( NetDataWrapperFactory.GetCopy( wrap, true ) );
                        }
                    }
                    

                    UpdatePrediction( predicted );
                    // The list is emptied before it goes back to the pool, so it is returned
                    // without these copies in it.
                    predicted.Clear();
                    NetObjectPool<CmdList>.Release( predicted );
                }
            }

            return true;
        }

        /// <summary>
        /// Exceptions thrown by the handler's simulation step are logged and swallowed so playback
        /// keeps going. BeginFrame and command handling sit outside the try, so their exceptions
        /// still propagate.
        /// </summary>
        void UpdateSimulation( CmdList cmds ) {

            _handler.BeginFrame();
            _dataHandler.HandleCommands( cmds, false );
            try {
                _handler.UpdateSimulation();
            } catch ( Exception e ) {
                NetLog.LogError( "Exception updating simulation!" );
                Debug.LogException( e );
            }
        }

        /// <summary>
        /// Same sequence as UpdateSimulation, but it passes true to HandleCommands and calls
        /// PredictAhead instead of the simulation step.
        /// </summary>
        void UpdatePrediction( CmdList cmds ) {

            _handler.BeginFrame();
            _dataHandler.HandleCommands( cmds, true );
            try {
                _handler.PredictAhead();
            } catch ( Exception e ) {
                NetLog.LogError( "Exception updating simulation!" );
                Debug.LogException( e );
            }
        }


        /// <summary>
        /// Rolls back predicted state first, so the header and checksum describe the real simulated
        /// frame.
        /// </summary>
        public byte[] GetSnapshotAtCurrentFrame() {

            if (_predictionOn) {
                _handler.RollbackPredictedState();
            }

            byte[] data;

            using (MemoryStream ms = new MemoryStream()){
                using (CommandReplayRecorder recorder = new CommandReplayRecorder(ms)) {

                    ReplayHeader repHeader = _handler.GetSnapshotState();

                    uint checksum          = _handler.CalculateWorldChecksum().worldChecksum;


                    recorder.WriteState(repHeader, _frame, checksum);

                    // Each remaining frame is written with the checksum of the frame before it,
                    // and then the checksum moves on. From frame 10 with final frame 12: frame 11
                    // gets the computed checksum of 10, frame 12 gets the recorded checksum of 11,
                    // and EndRecord gets that of 12. At the final frame the loop is skipped and
                    // EndRecord gets the computed checksum.
                    for( int f = _frame + 1; f <= _record.finalFrame; ++f ) {
                        recorder.WriteNextFrame(_record.GetCmds(f), checksum);
                        checksum = _record.GetChecksum(f);
                    }

                    recorder.EndRecord(checksum);

                    // ToArray returns only the bytes written, not the rest of the internal buffer.
                    data = ms.ToArray();
                }
            }


            // With prediction on, the current state is stored again and PredictAhead is called
            // directly, without the recorded commands that UpdatePrediction feeds in.
            if ( _predictionOn ) {
                _handler.StorePredictableState();
                _handler.PredictAhead();
            }

            return data;
        }

        public SimulationState GetSimulationState() {
            return SimulationState.Running;
        }

        
        /// <summary>
        /// Registers with the same NetworkDataHandler that Update and UpdatePrediction pass each
        /// frame's commands to.
        /// </summary>
        public void RegisterCommandHandler<T>( INetworkCommandHandler<T> handler ) where T : struct, INetworkCommand {
            _dataHandler.RegisterCommandHandler(handler);
        }

        public void RegisterMessageHandler<T>( INetworkMessageHandler<T> handler ) where T : struct, INetworkMessage {
           
        }

        void INetManager.QueueCommand<T>( T cmd ) {

        }

        public bool HasCommandHandler<T>() where T : struct, INetworkCommand {
            return _dataHandler.HasCommandHandler<T>();
        }

        public bool HasMessageHandler<T>() where T : struct, INetworkMessage {
            return false;
        }

        /// <summary>
        /// Role answers come from SetNetworkState. IsReplay and IsConnected are fixed to true, and
        /// IsReplayAndConnected follows the Ready setup state.
        /// </summary>
        public bool IsSinglePlayer() {
            return IsSinglePlayerAndConnected();
        }

        public bool IsHost() {
            return IsHostAndConnected();
        }

        public bool IsClient() {
            return IsClientAndConnected();
        }

        public bool IsReplay() { return true; }

        public bool IsSinglePlayerAndConnected() {
            return _networkState == NetworkState.SinglePlayer;
        }

        public bool IsHostAndConnected() {
            return _networkState == NetworkState.Host;
        }

        public bool IsClientAndConnected() {
            return _networkState == NetworkState.Client;
        }

        public bool IsReplayAndConnected() {
            return _initialization == Initialization.Ready;
        }

        public bool IsConnected() {
            return true;
        }

        public NetworkState GetNetworkState() {
            return _networkState;
        }
        
        byte[] INetManager.GetFullRecordBytes() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Setup progress. It starts at NotInitialized and moves forward as InitializeReplay,
        /// LoadHeaderAndWorld and ReadyReplay run.
        /// </summary>
        private enum Initialization {
            NotInitialized,
            Initializing,
            WorldLoaded,
            Ready
        }
    }
}
