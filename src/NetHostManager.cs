/*
 * Runs the host side of a frame-locked networked simulation. Update turns real time into fixed
 * network frames, and on each frame it may run one simulation step and then send the host's
 * command queue, input-buffer resize notices and quality reports to the clients. Client packets
 * arrive through callbacks wired in Initialize. They feed the host command queue and the confirm
 * tracker, and HostSetReadyCommands passes each frame that becomes ready to the simulation
 * manager. HostAsync must run before anything else, because it creates the collaborators, and
 * OnDisconnected sets them back to null.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using BelviFen.NetDebug;
using BelviFen.Replay;
using BelviFen.Serialization;
using GGUtil;

using UnityEngine;
using UnityEngine.Profiling;

#pragma warning disable CS0162 // Unreachable code detected

namespace BelviFen 
{
    /// <summary>
    /// The debugger shows the DebugGetDisplay string, which is "OFFLINE" unless the connection
    /// reports the Host state.
    /// </summary>
    [DebuggerDisplay("{DebugGetDisplay()}")]
    public class NetHostManager : INetManager
    {
        private const int LOG_MAX_CLIENTS = 3; // Logs stats up to 3 clients for debugging

        // NETWORK STATE

        private NetworkSettings            _settings;
        private NetworkDataHandler         _dataHandler;
        private NetworkConnectionManager   _connection; // Manages connections to clients
        private NetworkSimulationManager   _simulation; // Manages frame by frame processing of the game
        private HostCmdQueue               _hostQueue; // Keeps track of received commands, keep later per client
        private PacketSerializer           _serializer; // Handles serialization of packets
        private NetworkPredictionCmds      _prediction; // Handles prediction of commands
        private HostPlayersConfirmTracker  _confirmTracker;
        /// <summary>
        /// Holds the last world checksum sent to clients and the simulation frame it belongs to.
        /// The constructor sets simulatedFrame to -1, so frame 0 still gets a checksum, and a new
        /// one is computed only when the simulation frame changes.
        /// </summary>
        private FrameChecksum              _lastHostChecksum;
        /// <summary>
        /// Counts the network frames the host skips simulating. It is set from the largest wait any
        /// client's info manager requests and goes down by one per network frame.
        /// </summary>
        private int                        _waitFramesRemaining;
        /// <summary>
        /// Network frame before which no new wait may begin. Each time a wait starts it becomes the
        /// current network frame plus nextWaitDebounceFrames, so waits cannot follow each other
        /// directly.
        /// </summary>
        private int                        _canWaitAt;

        public INetworkConnection connection { get { return _connection.connection; } }

        //Time
        public  float      fixedDeltaTime   { get { return _fixedDeltaTime; } }
        public int frame { get => _simulation.frame; }
        public  int        networkFrame     { get { return _networkFrame; } }
        public  int        simulationFrame  { get { return _simulation.simulationFrame; } }
        public  int        commandFrame     { get { return _simulation.commandFrame; } }
        
        public  ulong      predictingClientId { get { return ClientConnection.HOST_ID; } }
        public  bool       isSimulationPaused { get { return _simulation.isPaused; } }
        public  PauseType  simulationPauseType { get { return _simulation.GetPauseType(); } }
        /// <summary>
        /// Real time not yet used up by fixed steps. simTimeAccumulated copies this value only
        /// while the simulation is unpaused, so it holds the last unpaused value during a pause.
        /// </summary>
        public float timeAccumulated { get; private set; } 
        public float simTimeAccumulated { get; private set; } 
        
        public bool isWaiting { get { return _waitFramesRemaining > 0; } }

        public int    inputBufferSize { get { return _simulation.inputBufferSize; } }
        /// <summary>
        /// Smoothed difference between the measured lead and the target frames, computed in
        /// CollectInputBufferStatistics. A positive value means confirmed client input is further
        /// ahead of the simulation than the target.
        /// </summary>
        public float  inputBufferExcessFrames { get { return _bufferResizeAvgExcessFrames; } }
        public int    inputBufferRawExcessFrames { get { return _bufferResizeRawExcessFrames; } }
        /// <summary>
        /// Seconds left before the next automatic resize may be considered, never below zero.
        /// ResizeInputBufferIfAppropriate acts only when this is exactly zero.
        /// </summary>
        public float  inputBufferNextResize { get { return Mathf.Max(_settings.inputBufferResizeInterval - _bufferResizeTime, 0); } }

        // Network frame of this host
        private int          _networkFrame           = -1;
        /// <summary>
        /// Clients that have been sent a start message. Each entry holds the command frame from
        /// which the host expects that client's commands, plus the client's own latency info
        /// manager.
        /// </summary>
        private List<SimulatingClient> _simulatingClients = new List<SimulatingClient>();
        /// <summary>
        /// Host queue ready frame at the time of the latest command send. It is the start frame
        /// written into the packet and the upper end of the range of commands counted as still
        /// needed.
        /// </summary>
        private int          _lastSentFrame          = -1;
        
        // Track commands recieved from local and remotes
        internal  NetCommands                 commands     { get { return _simulation.commands; } }
        internal  CommandReplayRecorder       recorder     { get { return _cmdRecorder; } }

        // Buffers
        private byte[]                 _packetBuffer      = new byte[NetGlobal.PACKET_SIZE];
        /// <summary>
        /// Reused for every incoming command packet and emptied after each one. Its pooled commands
        /// are released before the list is cleared.
        /// </summary>
        private CommandsSpan           _deserializedCmds  = new CommandsSpan();
        private List<ClientConnection> _frameClients      = new List<ClientConnection>(); // Clients that are in this frame currently, used to build each frame of commands
        private NetTracer.LocalTracer  _tracer            = new NetTracer.LocalTracer("NetHostManager");
        private readonly float         _fixedDeltaTime;

        //Replay
        private CommandReplayRecorder _cmdRecorder;
        private StreamContainer _netLatencyTracer;
        private List<string> _latencyWriteList = new List<string>();

        //Checksum
        private List<FullChecksumData> _allChecksumData;
        /// <summary>
        /// Number of checksum entries to keep. AddChecksumData removes the oldest entry only after
        /// the list grows past this count, so up to 21 entries are held.
        /// </summary>
        private int _numberOfChecksumData = 20;
        private Queue<FullChecksumData> _checksumDataPool; // Pool for object reuse
        /// <summary>
        /// The pool starts with 20 + 3 = 23 entries. At most 21 are in the list at once, which
        /// leaves spares for the entry being filled.
        /// </summary>
        private int _checksumPoolBuffer = 3; // extra that are around

        //Connection
        private List<ClientConnection> _clientsDisconnecting; // List of clients that are disconnecting

        // Buffer Resize
        private float       _bufferResizeAvgExcessFrames;
        private int         _bufferResizeRawExcessFrames = 0; // hold the previous data used for next time
        private float       _bufferResizeTime; // Current time we are at for the resize
        private byte        _bufferResizeSize = 0; // Size of the input buffer that we need to use
        /// <summary>
        /// A value of -1 means no resize is scheduled. SimulateFrame applies the new size when the
        /// simulation frame equals this value, and Update resends the notice until the simulation
        /// reaches it.
        /// </summary>
        private int         _bufferResizeFrame = -1; // Frame where the client switches over to the new buffer size
        /// <summary>
        /// Any value of 0 or more replaces the measured lead in CollectInputBufferStatistics with
        /// inputBufferSize minus this value.
        /// </summary>
        private float       _bufferResizeForced = -1; // For testing purposes
        private RingBuffer<int> _bufferResizeMinRing; // For holding the worst 15 min excess
        
        private IHostHandler           _handler;


        /// <summary>
        /// Builds a relative path under Logs~ and Traces using the platform's directory separator.
        /// The file name carries a local timestamp down to milliseconds.
        /// </summary>
        private string GetLatencyTracePath()
        {
            return $"Logs~{Path.DirectorySeparatorChar}Traces{Path.DirectorySeparatorChar}latency-trace-{DateTime.Now.ToString("yyyyMMddHHmmssfff")}.txt";
        }

        /// <summary>
        /// Has only a setter. It does nothing before HostAsync creates the connection manager or
        /// after OnDisconnected clears it.
        /// </summary>
        public ConnectionLogLevel connectionLogLevel { set { if (_connection != null) _connection.logLevel = value; } }

        /// <summary>
        /// Reads the connection manager's list directly, so it is only valid while connected.
        /// </summary>
        public List<ClientConnection> clients => _connection.clients;


        /// <summary>
        /// Checks the settings against the host configuration and derives the fixed step; for
        /// example, 60 frames per second gives 1/60 ≈ 0.0167 seconds. Only the data handler and the
        /// resize ring exist until HostAsync runs Initialize, which is why handlers can be
        /// registered before hosting.
        /// </summary>
        public NetHostManager(NetworkSettings settings)
        {
            NetManagerUtil.CheckNetworkSettings(settings, NetManagerUtil.Configuration.MPHost);
            
            _settings = settings;
            _fixedDeltaTime = 1f / settings.framesPerSecond;
            _lastHostChecksum.simulatedFrame = -1;
            _dataHandler = new NetworkDataHandler();

            _bufferResizeMinRing = new RingBuffer<int>(15);
        }

        /// <summary>
        /// Calls Initialize before starting the transport, so every callback target exists before a
        /// client can connect. If the start fails it returns false, leaving the collaborators built
        /// but the simulation not started. With prediction on, confirmed frame -1 and a stored
        /// state form the rollback baseline before the first step. With recording on, the starting
        /// state is written as frame -1 with its world checksum.
        /// </summary>
        public async Task<bool> HostAsync(IHostSettings hostSettings, IHostHandler handler)
        {
            Initialize(handler);
            // Initialize uses its handler parameter directly, but the callbacks it wires read this
            // field, so it must be set before the host starts receiving clients.
            _handler = handler;
            
            if (!await _connection.StartHost(hostSettings)) {
                UnityEngine.Debug.LogError("[NetHostManager] HostAsync: Failed to start host.");
                
                return false;
            }

        
            if (_settings.enablePrediction) {
                _prediction.UpdateConfirmedFrame(-1);
                _handler.StorePredictableState();
            }

            _simulation.StartSimulation();

            if (_settings.cmdRecordingEnabled) {
                var headerData = _handler.GetStateForRecord();
                _cmdRecorder.WriteState(headerData, -1, _handler.CalculateWorldChecksum().worldChecksum);
            }

            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Wired as the simulation's rollback callback only when prediction is enabled. It returns
        /// the handler to its last stored predictable state.
        /// </summary>
        private void HandleRollback()
        {
            try {
                
            } catch (Exception ex) {
                throw new Exception($"Confirmed prediction frame {_prediction.lastConfirmedFrame} is not equal to confirmed simulation frame {_simulation.simulationFrame}", ex);
            }
            _handler.RollbackPredictedState();
        }

        /// <summary>
        /// Creates the per-session collaborators and wires their callbacks. The simulation manager
        /// calls back into OnUpdateCommands, OnUpdateSimulation and OnPredictAhead, and the
        /// connection manager reports client joins, leaves, packets and the host disconnect. The
        /// prediction objects are built only when prediction is enabled, and the recorder only when
        /// recording is.
        /// </summary>
        private void Initialize(IHostHandler handler)
        {
            _hostQueue  = new HostCmdQueue(_settings);
            _simulation = new NetworkSimulationManager(_settings);
            _simulation.SetSimulationUpdate(OnUpdateSimulation);
            _simulation.SetCommandsUpdate(OnUpdateCommands);

            _allChecksumData = new List<FullChecksumData>();
            _checksumDataPool = new Queue<FullChecksumData>();
            // Fills the pool with 20 + 3 = 23 entries, each with its own dictionary.
            // PopulateChecksumData clears and reuses these dictionaries instead of allocating new
            // ones.
            for(int i = 0; i < _numberOfChecksumData + _checksumPoolBuffer; i++) {
                _checksumDataPool.Enqueue(new FullChecksumData { checksums = new Dictionary<int, uint>() });
            }

            _clientsDisconnecting = new List<ClientConnection>();
            

            if (_settings.enablePrediction) {
                _prediction = new NetworkPredictionCmds(handler, _settings);
                _simulation.SetRollback(HandleRollback);
            }
            
            _confirmTracker = new HostPlayersConfirmTracker();

            _simulation.SetPredictAhead(OnPredictAhead);

            _connection = new NetworkConnectionManager(_settings);
            _connection.SetOnClientConnected(OnClientConnected); // If this could start without the connection being considered started, bad things could happen...
            _connection.SetOnClientDisconnected(OnClientDisconnected);
            _connection.SetOnDisconnected(OnDisconnected);
            _connection.SetHostOnClientPacketReceived(OnClientPacketReceived);
            _connection.SetHostOnClientLargeDataReceived(OnClientLargeDataReceived); // This is probably not needed on the host but is useful for debugging

            _serializer = new PacketSerializer();

            if (_settings.cmdRecordingEnabled) {
                _cmdRecorder = new CommandReplayRecorder(_settings.cmdRecordType, _settings.includeShortRecord);
            }
        }
        
        /// <summary>
        /// Uses deltaTime up in fixed steps. Each step advances the network frame, may roll back,
        /// wait or simulate, updates client latency data, and sends any packets that are due.
        /// Prediction is re-applied once after the loop. A full network buffer is only logged; any
        /// other exception disconnects every client and is then rethrown.
        /// </summary>
        public void Update(float deltaTime)
        {
            try {
                // When the connection update returns false, the tick ends without adding any time.
                if (!_connection.Update(deltaTime)) {
                    return;
                }

                // A disconnect raised inside the connection update runs OnDisconnected, which sets
                // _connection to null, so the tick must stop here.
                if (_connection == null) {
                    return;
                }
                
            
                timeAccumulated += deltaTime;
                if (!_simulation.isPaused)
                    simTimeAccumulated = timeAccumulated;
                _bufferResizeTime += deltaTime;

                // Controls the speed of the buffersize
                ResizeInputBufferIfAppropriate();

                // Caps catch-up at dropFrameAfterCount simulated steps per Update. Extra steps
                // still advance the network frame and send packets but skip the simulation; for
                // example, a cap of 2 with 4 pending steps simulates 2 and drops 2.
                int simulatedFrames = 0;
                bool rollbackRan = false;

                    
                // With a fixed step of 1/60 s and 0.05 s accumulated, this runs three times and
                // leaves about 0 s behind.
                while (timeAccumulated >= _fixedDeltaTime) {

                    // Pumps the connection again between the steps of a catch-up, so packets that
                    // arrive mid-batch are handled before the next step. The first step relies on
                    // the update at the top of the method.
                    if (simulatedFrames > 0) {
                        _connection.Update(0f);
                    }

                    // The extra pump can also set the connection to null through a disconnect.
                    if (_connection == null) {
                        return;
                    }

                    _networkFrame++;
                    
                    timeAccumulated -= _fixedDeltaTime;
                    
                    _simulation.UpdatePausedState();
                    if (!_simulation.isPaused)
                        simTimeAccumulated = timeAccumulated;

                    // The rollback to the confirmed state runs at most once per Update, on the
                    // first step where the simulation is running and unpaused. The block after the
                    // loop re-applies prediction only when this rollback ran.
                    if (!rollbackRan && _settings.enablePrediction && _simulation.state == SimulationState.Running && !isSimulationPaused) {
                        _simulation.RollbackPrediction();
                        rollbackRan = true;
                    }

                    // A waiting step uses up the time slice without simulating and does not count
                    // toward the drop cap.
                    if (_waitFramesRemaining > 0) {
                        _waitFramesRemaining--;
                    }
                    else if (simulatedFrames < _settings.dropFrameAfterCount) {
                        SimulateFrame();
                        ++simulatedFrames;
                    }
            
                    // Every step, whether waiting or not, each simulating client's info manager
                    // gets the host's current command frame and refreshes its data.
                    int clientCount = _simulatingClients.Count;
                    for (int i = 0; i < clientCount; ++i) {
                        var infoManager = _simulatingClients[i].infoManager;
                        infoManager.SetLocalFrameNumber(_simulation.commandFrame);
                        infoManager.UpdateData();
                    }

                    // A new wait is computed only when none is running and the debounce frame has
                    // been reached, and the largest request wins. For example, requests of 0, 2
                    // and 1 give a 2-frame wait; with a debounce of 30 at network frame 100, the
                    // next wait can start at frame 130.
                    if (_waitFramesRemaining == 0 && _networkFrame >= _canWaitAt) {
                        for (int i = 0; i < clientCount; ++i) {
                            _waitFramesRemaining = Mathf.Max(_waitFramesRemaining, _simulatingClients[i].infoManager.GetFrameWaitDuration());
                        }

                        if (_waitFramesRemaining != 0) {
                            _canWaitAt = _networkFrame + _settings.nextWaitDebounceFrames;
                        }
                    }


                    // Commands go out every sendPacketEvery network frames; a value of 2 sends on
                    // even frames only. _lastSentFrame is updated even when no clients are
                    // connected.
                    if (_networkFrame % _settings.sendPacketEvery == 0) {
                        _lastSentFrame = _hostQueue.readyFrame;

                       
                        if (_connection.clients.Count > 0) {
                            
                            SerializationCommandData packetCmdData = default;
                            packetCmdData.cmdQueue = _hostQueue.cmdQueue;
                            packetCmdData.startFrame = _lastSentFrame;

                            // Only calculate the checksum if we have needed all clients to respond
                            // Checksum should match actual current simulation frame
                            int checksumFrame = _simulation.simulationFrame;
                            // A checksum is taken only for a non-negative simulation frame that
                            // has not been checksummed yet, so sends repeated during a pause reuse
                            // the last one. The raw data is copied into a pooled entry and kept
                            // for answering mismatch reports.
                            if (checksumFrame >= 0 && checksumFrame != _lastHostChecksum.simulatedFrame) {
                                _lastHostChecksum.simulatedFrame = checksumFrame;
                                FullChecksumData rawData = _handler.CalculateWorldChecksum();
                                var checksumData = PopulateChecksumData(rawData);
                                AddChecksumData(checksumData);
                                _lastHostChecksum.checksum = checksumData.worldChecksum;
                            }

                            // headerSize starts as the transport header length and is passed by
                            // reference into the serializer. Its value afterward is passed to the
                            // send as the packet length.
                            int headerSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);

                            // When no client has confirmed a frame yet (a negative minimum), a
                            // full input buffer of commands is sent. Otherwise the count is the
                            // gap from the slowest client's confirmed frame up to the last sent
                            // frame: last sent 120 with minimum 115 gives 5, and a minimum past
                            // 120 gives 0. The count is then capped by the queue length.
                            long minConfirmed = _confirmTracker.GetMinimumConfirmedFrame();

                            int commandCount;
                            if (minConfirmed < 0) {
                                commandCount = _simulation.inputBufferSize;
                            } else {
                                commandCount = (int)Math.Max(_lastSentFrame - minConfirmed, 0);
                            }
                            commandCount = Math.Min(commandCount, _hostQueue.cmdQueue.count);

                            _serializer.SerializeCommandsToClientPacket(_simulation.commandFrame, commandCount, _lastHostChecksum, packetCmdData, _packetBuffer, ref headerSize);
                            
                            _connection.HostSendPacketToAll(_packetBuffer, headerSize, NetQosType.Unreliable);
                        }
                    }
           
                    // Only send the buffer resize packet if we have received command from all clients local frame on or past the resize frame
                    if (_networkFrame % _settings.inputBufferSendEvery == 0 && _bufferResizeFrame != -1 && _bufferResizeFrame > _simulation.simulationFrame) {
                        // The resize notice is unreliable, so it is repeated every
                        // inputBufferSendEvery frames until the simulation reaches the switch
                        // frame.
                        int headerSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
                        _serializer.SerializeInputBufferResizePacket(_packetBuffer, ref headerSize, _bufferResizeSize, _bufferResizeFrame);
                        _connection.HostSendPacketToAll(_packetBuffer, headerSize, NetQosType.Unreliable);
                    }

                    // Each client's info manager gets a new id before its report is sent, and
                    // OnClientPacketReceived accepts a QualityReply only if it carries that id.
                    // The frame advantage is clamped to -128..127, so an advantage of 300 is sent
                    // as 127.
                    if (_networkFrame % _settings.sendQualityReportEvery == 0) {
                        for (int i = 0; i < clientCount; ++i) {

                            var simulatingClient = _simulatingClients[i];
                            simulatingClient.infoManager.IncrementId();
                            int headerSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
                            _serializer.SerializeQualityReportPacket(simulatingClient.infoManager.id, (SByte)Mathf.Clamp(simulatingClient.infoManager.localFrameAdvantage, SByte.MinValue, SByte.MaxValue), networkFrame, timeAccumulated, _packetBuffer, ref headerSize);
                            _connection.HostSendPacketToClient(simulatingClient.client, _packetBuffer, headerSize, NetQosType.Unreliable);
                        }
                    }

                    // Always collect after sends
                    CollectInputBufferStatistics();
                }

                // After the loop, if a rollback ran and the simulation is still running, the
                // current state becomes the new baseline. The simulation frame is recorded as
                // confirmed, and prediction runs forward to the current network frame.
                if (_settings.enablePrediction && _simulation.state == SimulationState.Running && rollbackRan) {
                    _handler.StorePredictableState();
                    _prediction.UpdateConfirmedFrame(_simulation.simulationFrame);
                    _simulation.UpdatePrediction(_networkFrame);
                }
            }
            catch (NetworkBufferFullException nbfex) {
                // A full network buffer is logged and swallowed. The rest of this tick's steps are
                // skipped, and any time left stays accumulated.
                UnityEngine.Debug.LogError("[NetHostManager] Update: NetworkBufferFullException thrown while serializing a packet.\n\texception: " + nbfex.Message + "\n\tstack trace: " + nbfex.StackTrace + "\n");
            }
            catch (System.Exception ex) {
                // If the disconnect itself throws, both exceptions are logged and the first one is
                // rethrown through ExceptionDispatchInfo, which keeps its original stack trace.
                try {
                    // Disconnect all clients that we can before notifying the error up-stack
                    _connection.Disconnect(DisconnectReason.NetworkException);
                }
                catch (System.Exception ex2) {
                    UnityEngine.Debug.LogException(ex);
                    NetLog.LogError($"Exception while disconnecting due to another exception!\n{ex2}");
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }
                throw;
            }
        }

        private void OnClientConnected(ClientConnection client)
        {
            _handler.OnClientConnected(client);
            _confirmTracker.OnClientConnected(client);
        }
        
        /// <summary>
        /// Compresses the world bytes with GZip, leaving headerSize bytes free at the front for the
        /// transport header. It then registers the client as simulating and sends reliably a
        /// StartClientMsg holding the current frames, buffer size, pending resize and queued
        /// commands. The compressed world is sent last as large data.
        /// </summary>
        public void StartClient(ClientConnection client, byte[] world, int worldSize)
        {
            // Serialize state for the client and send over. Client cannot do anything until it receives starting state
            int headerSize = _connection.GetPacketHeaderSize(NetQosType.Reliable);
            

            // Zip world response
            byte[] zippedBytes;
            using (var memoryStream = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the disposal of the GZip stream.
                // That disposal writes the end of the compressed data before the length is read.
                using (var gzStream = new GZipStream(memoryStream, System.IO.Compression.CompressionLevel.Fastest, true))
                    gzStream.Write(world, 0, worldSize);
                memoryStream.Seek(0, SeekOrigin.Begin);             
                // For example, an 8-byte header and 1000 compressed bytes give a 1008-byte array
                // with the payload starting at offset 8.
                zippedBytes = new byte[headerSize + memoryStream.Length];
                memoryStream.Read(zippedBytes, headerSize, Convert.ToInt32(memoryStream.Length));
            }

            SimulatingClient simulatingClient = new SimulatingClient();
            simulatingClient.client = client;
            // The client's commands are expected from the next command frame on. OnUpdateCommands
            // includes a client only once its startFrame is at or below the command frame.
            simulatingClient.startFrame = _simulation.commandFrame + 1;
            simulatingClient.infoManager = new EndPointInfoManager(_settings);
            _simulatingClients.Add(simulatingClient);
            
            var msg = new StartClientMsg
            {
                worldFrame  = _simulation.simulationFrame,
                commandFrame = _simulation.commandFrame,
                bufferSize  = _simulation.inputBufferSize,
                bufferResizeSize = _bufferResizeSize,
                bufferResizeFrame = _bufferResizeFrame,
                cmdsData = new SerializationCommandData { cmdQueue = _hostQueue.cmdQueue, startFrame = _hostQueue.readyFrame }
            };
            SendMsg(client, msg);
            
            _connection.HostSendLargeDataToClient(client, NetGlobal.WORLD_LARGE_ID, zippedBytes, zippedBytes.Length);
        }

        public void SetPausedForClientJoin(bool paused)
        {
            _simulation.SetPauseForClientJoin(paused);
        }

        /// <summary>
        /// The client leaves the host queue before HostSetReadyCommands runs, so frames that were
        /// waiting only on that client can become ready and reach the simulation. The disconnecting
        /// list drops the client so the list does not keep stale entries.
        /// </summary>
        private void OnClientDisconnected(ClientConnection client)
        {
            _hostQueue.ClientDisconnected(client);
            
            HostSetReadyCommands();
            
            int clientCount = _simulatingClients.Count;
            for (int i = 0; i < clientCount; ++i) {
                if (_simulatingClients[i].client == client) {
                    NetUtil.UnstableRemoveAt(_simulatingClients, i);
                    break;
                }
            }

            _clientsDisconnecting.Remove(client);
           

            _handler.OnClientDisconnected(client);
            _confirmTracker.OnClientDisconnected(client);
        }
        
        /// <summary>
        /// Ignores every packet from a client that has reported a checksum mismatch. Unreliable
        /// packets are dispatched by subtype, and reliable ones are treated as messages for the
        /// data handler. Exceptions are logged and swallowed, so one bad packet does not stop the
        /// connection from processing others.
        /// </summary>
        private void OnClientPacketReceived(ClientConnection client, byte[] packet, int packetSize, NetQosType qos)
        {
            // Disregard if the client has already failed a checksum
            if(_clientsDisconnecting.Contains(client)) {
                return;
            }
            
            try {
                if (qos == NetQosType.Unreliable) {                    
                    int n = _simulatingClients.Count;

                    SimulatingClient simulatingClient = default;
                    // The INVALID sentinel marks a sender without a start message. Its commands
                    // are still queued, but no latency data is kept for it.
                    simulatingClient.client = ClientConnection.INVALID;
                    for (int i = 0; i < n; ++i) {
                        if (_simulatingClients[i].client == client) {
                            simulatingClient = _simulatingClients[i];
                            break;
                        }
                    }


                    int headerSize = _connection.GetPacketHeaderSize(qos);
                    var subType = _serializer.DeserializeUnreliablePacket(packet, packetSize, ref headerSize);

                    if (subType == PacketSubType.Commands) {

                        _serializer.DeserializeCommandsFromClientPacket(_deserializedCmds, out int localFrameNumber, packet, packetSize, ref headerSize);
                        
                        if (simulatingClient.client != ClientConnection.INVALID) {
                            simulatingClient.infoManager.SetLastRemoteFrame(localFrameNumber);
                        }
                        
                        // The commands are queued, then the client's confirmed frame is updated,
                        // and then ready frames are pushed to the simulation. After that the
                        // pooled commands are released and the reused span is cleared.
                        _hostQueue.QueueClientCommands(client, _deserializedCmds);
                        _confirmTracker.UpdateConfirmedFrame(client, _deserializedCmds);
                        HostSetReadyCommands();

                        _deserializedCmds.ReleaseCmds();
                        _deserializedCmds.cmdDatas.Clear();
                    }
                    else if (subType == PacketSubType.QualityReport) {
                        _serializer.DeserializeQualityReportPacket(out var report, packet, packetSize, ref headerSize);
                        
                        if (simulatingClient.client != ClientConnection.INVALID) {
                            simulatingClient.infoManager.SetRemoteFrameAdvantage(report.frameAdvantage);
                            int sendHeaderSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
                            // The reply echoes the report's id, network frame and accumulated time
                            // back to the sender.
                            _serializer.SerializeQualityReplyPacket(report.id, report.networkFrame, report.accumulatedTime, _packetBuffer, ref sendHeaderSize);
                            _connection.HostSendPacketToClient(client, _packetBuffer, sendHeaderSize, NetQosType.Unreliable);
                        }
                    }
                    else if (subType == PacketSubType.QualityReply) {
                        _serializer.DeserializeQualityReplyPacket(out var reply, packet, packetSize, ref headerSize);

                        // A reply whose id differs from the latest quality report id is dropped,
                        // so only replies to the newest report feed the ping calculation.
                        if (simulatingClient.client != ClientConnection.INVALID && reply.id == simulatingClient.infoManager.id) {
                            simulatingClient.infoManager.SetRemotePing(networkFrame, timeAccumulated, reply.networkFrame, reply.accumulatedTime, fixedDeltaTime);
                        }
                    }
                    else if(subType == PacketSubType.ChecksumMismatch) {
                        // Ensure that the client is ignored from here on
                        _clientsDisconnecting.Add(client);

                        // Parse packet
                        _serializer.DeserializeChecksumMismatchPacket(out List<FullChecksumData> clientChecksumData, out int checksumMismatchFrame, packet, packetSize, ref headerSize);

                        // Build debug string
                        StringBuilder debugStr = new StringBuilder();
                        // The dump lists every stored host checksum per component, followed by
                        // every checksum the client sent, and goes to the checksum mismatch trace.
                        debugStr.Append($"Mismatch on frame: {checksumMismatchFrame}");
                        debugStr.AppendLine();
                        // Append checksums of the host
                        foreach(FullChecksumData chksumData in _allChecksumData) {
                            foreach(KeyValuePair<int, uint> chksum in chksumData.checksums) {
                                debugStr.Append($"Host frame: {chksumData.frame} Component: {chksum.Key} Checksum: {chksum.Value}");
                                debugStr.AppendLine();
                            }
                        }
                        debugStr.AppendLine();
                        //Appned checksums of client
                        foreach(FullChecksumData chksumData in clientChecksumData) {
                            foreach(KeyValuePair<int, uint> chksum in chksumData.checksums) {
                                debugStr.Append($"Client frame: {chksumData.frame} Component: {chksum.Key} Checksum: {chksum.Value}");
                                debugStr.AppendLine();
                            }
                        }
                        Tracer.WriteChecksumMismatch(debugStr.ToString());


                        // Respond
                        int sendHeaderSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
                        // Answers with all of the host's stored checksum entries and the frame the
                        // client reported.
                        _serializer.SerializeChecksumMismatchToHostPacket(_packetBuffer, _allChecksumData, ref sendHeaderSize, checksumMismatchFrame);
                        _connection.HostSendPacketToClient(client, _packetBuffer, sendHeaderSize, NetQosType.Unreliable);
                    }
                    else {
                        // An unknown subtype throws; the catch below logs it and drops the packet.
                        throw new InvalidOperationException($"Unknown packet subtype: {(int)subType}");
                    }
                }
                else {
                    INetDataWrapper data;
                    _serializer.DeserializeMessagePacket(packet, packetSize, _connection.GetPacketHeaderSize(qos), out data);
                    _dataHandler.HandleMessage(data);
                    // The pooled message wrapper goes back to its factory after the handler has
                    // processed it.
                    NetDataWrapperFactory.ReleaseData(data);
                }
            }
            catch (BelviFen.NetworkBufferFullException nbfex) {
                UnityEngine.Debug.LogError("[NetHostManager] OnClientPacketReceived: NetworkBufferFullException thrown while deserializing from a packet.\n\texception: " + nbfex.Message + "\n\tstack trace: " + nbfex.StackTrace + "\n");
            }
            catch (System.Exception ex) {
                UnityEngine.Debug.LogError("[NetHostManager] OnClientPacketReceived: Exception thrown while deserializing from a packet.\n\texception: " + ex.Message + "\n\tstack trace: " + ex.StackTrace + "\n");
            }
        }

        private void OnClientLargeDataReceived(ClientConnection client, uint largeDataId, byte[] packet, int packetSize)
        {
            // This is never expected to occur on the host
            UnityEngine.Debug.LogError($"Received large data from client! This is never expected to occur. Client id: {client.id} dataId: {largeDataId} packet size: {packetSize} bytes:\n{DebugUtil.GetMemoryString(packet, packetSize, 256)}");
        }

        /// <summary>
        /// Drains the host queue. For each ready frame, its commands are copied into a pooled list,
        /// handed to the simulation, and the list is released. It runs after every event that can
        /// complete a frame: client commands, the host's own SetReady, and a client leaving.
        /// </summary>
        private void HostSetReadyCommands()
        {
            while (_hostQueue.HasReadyFrame()) {
                int frame = _hostQueue.NextReadyFrame();
                _hostQueue.GetState(frame);

                var cmds = NetObjectPool<CmdList>.Get();
                _hostQueue.PopulateCommands(cmds, frame);
                _simulation.FrameReceived(cmds, frame);
                NetObjectPool<CmdList>.Release(cmds);
            }
        }

        /// <summary>
        /// When recording, the frame's commands are written with the world checksum taken before
        /// the step. The handler then begins the frame, the confirmed commands are dispatched, and
        /// the simulation updates; an exception there is logged and the frame still ends normally.
        /// A short-record reset happens whenever the frame is a multiple of shortRecordFrameLength;
        /// for example, a length of 300 resets at frames 0, 300 and 600.
        /// </summary>
        private void OnUpdateSimulation(CmdList cmds)
        {
            if (_settings.cmdRecordingEnabled) {
                _cmdRecorder.WriteNextFrame(cmds, _handler.CalculateWorldChecksum().worldChecksum);
            }

            _handler.BeginFrame();
            _dataHandler.HandleCommands(cmds, false);
            try {
                _handler.UpdateSimulation();
            }
            catch (Exception ex) {
                UnityEngine.Debug.LogException(ex);
            }
            
            if (_settings.cmdRecordingEnabled && _settings.includeShortRecord && this.frame % _settings.shortRecordFrameLength == 0) {
                var checksum = _handler.CalculateWorldChecksum().worldChecksum;
                var headerData = _handler.GetStateForRecord();
                _cmdRecorder.ResetShortRecord(headerData, this.frame, checksum);
            }
        }
        
        /// <summary>
        /// Collects the simulating clients whose start frame has been reached, so the host queue
        /// expects commands only from them for this frame. The handler's UpdateCommands runs
        /// between BeginFrame and SetReady, and its exceptions are logged instead of aborting the
        /// frame. The newly ready frames are then pushed to the simulation.
        /// </summary>
        private void OnUpdateCommands()
        {
            int commandFrame = _simulation.commandFrame;
            int clientCount = _simulatingClients.Count;
            for (int i = 0; i < clientCount; ++i) {
                var client = _simulatingClients[i];
                if (client.startFrame <= commandFrame) {
                    _frameClients.Add(client.client);
                }
            }
            _hostQueue.BeginFrame(_frameClients); // Host queue uses this to process updating clients
            _frameClients.Clear();
            
            try {
                _handler.UpdateCommands();
            }
            catch (Exception ex) {
                UnityEngine.Debug.LogException(ex);
            }
            
            _hostQueue.SetReady();
            HostSetReadyCommands();

            if (_settings.enablePrediction) {
                _simulation.AddFramePredicted(_prediction.predictingCmds); // Pass commands from this frame so we re-run prediction from this frame. Note that they will be overriden by real commands if necessary
                _prediction.ClearCmds();
            }
        }

        /// <summary>
        /// Runs the handler with predicted commands, flagged as predicted when dispatched, ahead of
        /// confirmation. An exception here is logged and swallowed.
        /// </summary>
        private void OnPredictAhead(CmdList cmds)
        {
            // This will preemptively call the local command responders using locally predicted commands so effects can be started frames in advance
            _handler.BeginFrame();
            _dataHandler.HandleCommands(cmds, true);
            try {
                _handler.PredictAhead();
            } catch (Exception ex) {
                UnityEngine.Debug.LogException(ex);
            }   
        }
         
        /// <summary>
        /// Closes the recording with a final checksum and notifies the handler. It then advances
        /// the pool generation and sets the session collaborators to null before clearing all
        /// pools. The data handler and recorder are kept, so registered handlers and the record
        /// bytes survive the disconnect, and HostAsync can rebuild the rest.
        /// </summary>
        private void OnDisconnected(DisconnectReason reason)
        {
            if (_settings.cmdRecordingEnabled) {
                _cmdRecorder.EndRecord(_handler.CalculateWorldChecksum().worldChecksum);
            }

            _handler.Disconnected(reason);
            NetObjectPoolUtil.IncrementGeneration();

            // Clear state
            _hostQueue     = null;
            _simulation    = null;
            _connection    = null;
            _serializer    = null;
            _handler       = null;
            _prediction    = null;
            _lastHostChecksum = default;
            _lastSentFrame = -1;

            

            NetObjectPoolUtil.ClearAll();
        }

        /// <summary>
        /// The message is written after the reliable header, and the returned size is the full
        /// packet length passed to the send.
        /// </summary>
        public void SendMsg<T>(ClientConnection client, T msg) where T : struct, INetworkMessage
        {
            int packetSize = _serializer.SerializeMessagePacket(msg, _packetBuffer, _connection.GetPacketHeaderSize(NetQosType.Reliable));
            _connection.HostSendPacketToClient(client, _packetBuffer, packetSize, NetQosType.Reliable);
        }

        public void SendMsgToAll<T>(T ev) where T : struct, INetworkMessage
        {
            int packetSize = _serializer.SerializeMessagePacket(ev, _packetBuffer, _connection.GetPacketHeaderSize(NetQosType.Reliable));
            _connection.HostSendPacketToAll(_packetBuffer, packetSize, NetQosType.Reliable);
        }

        /// <summary>
        /// These checks are compiled out unless ENABLE_GG_SAFETY_CHKS is defined, so callers cannot
        /// rely on them in every build.
        /// </summary>
        [Conditional("ENABLE_GG_SAFETY_CHKS")]
        private void VerifyOnline()
        {
            if (!IsConnected()) {
                throw new NetworkInvalidStateException(GetNetworkState());
            }
        }

        [Conditional("ENABLE_GG_SAFETY_CHKS")]
        private void VerifyOffline()
        {
            if (IsConnected()) {
                throw new NetworkInvalidStateException(GetNetworkState());
            }
        }

        // Boolean checks, not really necessary
        public bool IsSinglePlayer() { return false; }
        public bool IsHost() { return true; }
        public bool IsClient() { return false; }
        public bool IsReplay() { return false; }

        public bool IsSinglePlayerAndConnected() { return false; }
        /// <summary>
        /// True only while the connection manager reports the Host state; after OnDisconnected the
        /// state falls back to None.
        /// </summary>
        public bool IsHostAndConnected() { return GetNetworkState() == NetworkState.Host; }
        public bool IsClientAndConnected() { return false; }
        public bool IsReplayAndConnected() { return false; }

        public bool IsConnected() { 
            return IsHostAndConnected();
        }

        public NetworkState GetNetworkState()
        {
            if (_connection == null) {
                return NetworkState.None;
            }
            return _connection.GetState();
        }
        
        public SimulationState GetSimulationState()
        {
            return _simulation.state;
        }

        public void Disconnect(DisconnectReason reason = DisconnectReason.GameInitiated)
        {
            _connection.Disconnect(reason);
        }

        /// <summary>
        /// Releases only the recorder and latency trace stream. Disconnecting is separate and goes
        /// through Disconnect.
        /// </summary>
        public void Dispose()
        {
            if (_cmdRecorder != null) {
                _cmdRecorder.Dispose();
                _cmdRecorder = null;
            }

            if (_netLatencyTracer != null) {
                _netLatencyTracer.Close();
            }
        }

        public void DisconnectClient(ClientConnection client, DisconnectReason reason)
        {
            _connection.DisconnectClient(client, reason);
        }

        public void KickClient(ClientConnection client)
        {
            _connection.KickClient(client);
        }

        /// <summary>
        /// Connection details are always filled in. Ping and frame advantage come only from a
        /// started client's info manager and keep their default values otherwise.
        /// </summary>
        public EndPointInfo GetConnectionInfo(ClientConnection client)
        {
            EndPointInfo info = default;
            info.connectionInfo = _connection.HostGetConnectionInfo(client);

            var n = _simulatingClients.Count;
            for (int i = 0; i < n; ++i) {
                if (_simulatingClients[i].client == client) {
                    info.ping = _simulatingClients[i].infoManager.rtt;
                    info.frameAdvantage = _simulatingClients[i].infoManager.localFrameAdvantage;
                    break;
                }
            }
            return info;
        }

        public void RegisterCommandHandler<T>(INetworkCommandHandler<T> handler) where T : struct, INetworkCommand
        {
            _dataHandler.RegisterCommandHandler(handler);
        }

        public void RegisterMessageHandler<T>(INetworkMessageHandler<T> handler) where T : struct, INetworkMessage
        {
            _dataHandler.RegisterMessageHandler(handler);
        }

        /// <summary>
        /// Every command goes into the host queue. A command marked as predicted is also copied to
        /// the prediction queue when prediction is enabled, and OnUpdateCommands hands that copy to
        /// the simulation.
        /// </summary>
        public void QueueCommand<T>(T cmd) where T : struct, INetworkCommand
        {
            _hostQueue.QueueCommand(cmd);
            if (cmd.isPredicted && _settings.enablePrediction) {
                _prediction.QueueCmd(cmd); // Pass commands from this frame so we re-run prediction from this frame. Note that they will be overriden by real commands if necessary
            }
        }
        
        public bool HasCommandHandler<T>() where T : struct, INetworkCommand
        {
            return _dataHandler.HasCommandHandler<T>();
        }

        public bool HasMessageHandler<T>() where T : struct, INetworkMessage
        {
            return _dataHandler.HasMessageHandler<T>();
        }

        public byte[] GetFullRecordBytes()
        {
            return _cmdRecorder.GetFullRecordBytes();
        }

        /// <summary>
        /// These debug methods exist only in development builds and the editor; in other builds,
        /// calls to them are removed.
        /// </summary>
        [Conditional("DEVELOPMENT_BUILD"), Conditional("UNITY_EDITOR")]
        public void SetDebugSettings(PacketDebugSettings debugSettings)
        {
            _connection.SetDebugSettings(debugSettings);
        }

        [Conditional("DEVELOPMENT_BUILD"), Conditional("UNITY_EDITOR")]
        public void ClearDebugSettings()
        {
            _connection.ClearDebugSettings();
        }

        [Conditional("DEVELOPMENT_BUILD"), Conditional("UNITY_EDITOR")]
        public void DebugDropNextPacket(ClientConnection client)
        {
            _connection.DebugHostDropNextPacket(client);
        }

        [Conditional("DEVELOPMENT_BUILD"), Conditional("UNITY_EDITOR")]
        public void DebugDropNextPacketAll()
        {
            var clients = _connection.clients;
            for (int i = 0; i < clients.Count; ++i) {
                _connection.DebugHostDropNextPacket(clients[i]);
            }
        }

        [Conditional("DEVELOPMENT_BUILD"), Conditional("UNITY_EDITOR")]
        public void DebugForceResizeFrames(int framesInBuffer)
        {
            // A value of 0 or more sets the measured lead to inputBufferSize minus this value on
            // every frame; the default of -1 disables the override.
            _bufferResizeForced = framesInBuffer;
        }
        
#pragma warning disable IDE1006 // Naming Styles
        private string DebugGetDisplay()
        {
            if (!IsConnected())
                return $"OFFLINE";

            string pauseStr = "";
            if (this.isSimulationPaused)
                pauseStr = "PAUSED ";
                
            return $"{pauseStr}NetFrame: {_networkFrame} SimFrame: {_simulation.simulationFrame} CmdFrame: {_simulation.commandFrame} Waiting: {_waitFramesRemaining}";
        }

#pragma warning restore IDE1006 // Naming Styles

        /// <summary>
        /// Keeps a sliding window of recent checksums. Once 21 entries are held, the oldest is
        /// returned to the pool before the new one is added, so the count stays at 21.
        /// </summary>
        private void AddChecksumData(FullChecksumData data) {
            if(_allChecksumData.Count > _numberOfChecksumData) {
                var removedData = _allChecksumData[0];
                _allChecksumData.RemoveAt(0);
                ReleaseChecksumDataToPool(removedData);
            }
            _allChecksumData.Add(data);
        }

        private FullChecksumData GrabChecksumDataFromPool() {
            return _checksumDataPool.Dequeue();
        }

        private void ReleaseChecksumDataToPool(FullChecksumData checksumData) {
            _checksumDataPool.Enqueue(checksumData);
        }

        /// <summary>
        /// Copies a handler checksum result into a pooled entry stamped with the current simulation
        /// frame. A null component map leaves the entry's dictionary empty.
        /// </summary>
        private FullChecksumData PopulateChecksumData(FullChecksumData tempData) {
            FullChecksumData checksumData = GrabChecksumDataFromPool();

            checksumData.frame = _simulation.simulationFrame;
            checksumData.worldChecksum = tempData.worldChecksum;
            checksumData.checksums.Clear();
            if(tempData.checksums != null) {
                foreach(KeyValuePair<int, uint> checksums in tempData.checksums) {
                    checksumData.checksums.Add(checksums.Key, checksums.Value);
                }  
            }

            return checksumData;
        }
        
        /// <summary>
        /// When unpaused and the simulation frame equals the scheduled switch frame, the new size
        /// is applied before the step runs. The check requires a frame greater than 0, so a pending
        /// value of -1 never matches.
        /// </summary>
        private void SimulateFrame()
        {
            if (!_simulation.isPaused) {
                if (_bufferResizeFrame > 0 && _simulation.simulationFrame == _bufferResizeFrame) {
                    _simulation.ResizeInputBuffer(_bufferResizeSize);
                }
            }
            _simulation.Update();
        }

        /// <summary>
        /// Converts the smoothed excess to seconds and acts once the resize interval has passed and
        /// the excess is past either threshold. The change is the negated, rounded average, limited
        /// to inputBufferResizeDownMax when shrinking. For example, at 60 fps an average of 6.4
        /// frames is about 0.107 s; with a 0.1 s threshold the delta is -6, limited to -2 by a
        /// maximum of 2, so a buffer of 8 becomes 6 before clamping.
        /// </summary>
        private void ResizeInputBufferIfAppropriate()
        {
            float avgExcessSeconds = _bufferResizeAvgExcessFrames / _settings.framesPerSecond;
            if (_settings.inputBufferResize && inputBufferNextResize == 0) {
                
                if (avgExcessSeconds >= _settings.inputBufferResizeDownLatencyThreshold || avgExcessSeconds <= -_settings.inputBufferResizeUpLatencyThreshold) {
                    int sizeDelta = -Mathf.RoundToInt(_bufferResizeAvgExcessFrames);
                    sizeDelta = Mathf.Max(sizeDelta, -_settings.inputBufferResizeDownMax);
                    // With no clients the delta equals the current size, so the clamp yields
                    // minInputBuffer.
                    if (clients.Count <= 0) { // If there's no clients, just set it to the smallest value allowed
                        sizeDelta = -inputBufferSize;
                    }
                    byte newBufferSize = (byte)Mathf.Clamp(inputBufferSize + sizeDelta, _settings.minInputBuffer, _settings.maxInputBuffer);

                    if (newBufferSize != inputBufferSize && newBufferSize != _bufferResizeSize) { // Don't resize the buffer if it's the same size or a resize is already in progress
                        // Resetting the timer makes the next evaluation wait a full interval.
                        _bufferResizeTime = 0;
                        // Switches two buffer lengths ahead, which gives clients time to receive
                        // the notice; for example, frame 500 with a buffer of 8 switches at frame
                        // 516.
                        _bufferResizeFrame = _simulation.simulationFrame + _simulation.inputBufferSize*2;
                        _bufferResizeSize = newBufferSize;
                        
                        int headerSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
                        _serializer.SerializeInputBufferResizePacket(_packetBuffer, ref headerSize, _bufferResizeSize, _bufferResizeFrame);
                        _connection.HostSendPacketToAll(_packetBuffer, headerSize, NetQosType.Unreliable);
                    }
                }
                
            }
        }

        /// <summary>
        /// Measures how far the slowest confirmed client input leads the simulation. A debug
        /// override comes first. A pause not caused by a client join counts as a deficit of the
        /// paused frames, clamped between target and max. Otherwise the minimum confirmed frame
        /// among fully connected trackers is used, or 0 when there is none, or the buffer size when
        /// there are no trackers. The excess over target feeds an exponential average: factor 0.1,
        /// target 2, lead 5 and previous 1 give 0.1×3 + 0.9×1 = 1.2.
        /// </summary>
        private void CollectInputBufferStatistics()
        {
            int framesAhead;
            if (_bufferResizeForced >= 0f) {
                framesAhead = Mathf.RoundToInt(inputBufferSize - _bufferResizeForced);
            }
            else if (_simulation.isPaused && !_simulation.pausedForClientJoin) {
                framesAhead = -Mathf.Clamp(_simulation.framesPaused, _settings.inputBufferResizeTargetFrames, _settings.maxInputBuffer);
            }
            else if (_confirmTracker.trackers.Count > 0) {
                int minConfirmedFrame = -1;
                for (int i = 0; i < _confirmTracker.trackers.Count; ++i) {
                    var tracker = _confirmTracker.trackers[i];
                    if (_handler.IsClientFullyConnected(tracker.connection) && tracker.confirmedFrame >= 0) {
                        if (minConfirmedFrame < 0) {
                            minConfirmedFrame = (int)tracker.confirmedFrame;
                        }
                        else {
                            minConfirmedFrame = Math.Min(minConfirmedFrame, (int)tracker.confirmedFrame);
                        }
                    }
                }

                if (minConfirmedFrame < 0) {
                    framesAhead = 0;
                }
                else {
                    framesAhead = minConfirmedFrame - simulationFrame;
                }
            }
            else {
                framesAhead = inputBufferSize;
            }

            _bufferResizeRawExcessFrames = framesAhead;
            _bufferResizeAvgExcessFrames = _settings.inputBufferResizeLatencySmoothingFactor*(framesAhead-_settings.inputBufferResizeTargetFrames) + (1.0f-_settings.inputBufferResizeLatencySmoothingFactor)*_bufferResizeAvgExcessFrames;
        }
        

        /// <summary>
        /// Appends the host's last ready frame and the state of the next frame. Then, for up to
        /// three clients, it appends each client's confirmed frame, last ready frame and next-frame
        /// state.
        /// </summary>
        private void AddHostClientFrameDataToLatencyWriteList(int nextSimulatingFrame)
        {
            // Not bothering with GC concerns here. Nothing else happening on host thread
            _latencyWriteList.Add(_hostQueue.GetLastReadyFrameForHost().ToString());
            _latencyWriteList.Add(_hostQueue.HasFrame(nextSimulatingFrame) ? _hostQueue.GetHostState(nextSimulatingFrame).ToString() : "-");

            for(int i = 0; i < LOG_MAX_CLIENTS; i++) {
                if(i < _connection.clients.Count) {
                    var client = _connection.clients[i];
                    var clientConnectedFrame = _hostQueue.GetLastReadyFrameForClient(client);
                    var outPacketAck = _confirmTracker.GetConfirmedFrameForClient(client);
                    _latencyWriteList.Add(outPacketAck.ToString());
                    _latencyWriteList.Add(clientConnectedFrame.ToString());
                    _latencyWriteList.Add( _hostQueue.HasFrame(nextSimulatingFrame) ? _hostQueue.GetClientState(client, nextSimulatingFrame).ToString() : "-");
                }
                else {
                    _latencyWriteList.Add("-");
                    _latencyWriteList.Add("-");
                }
            }
        }

        /// <summary>
        /// Static, so the returned list is shared across instances and is cleared by the next call.
        /// </summary>
        private static List<ClientConnection> _commandsNotReadyCache = new List<ClientConnection>();

        /// <summary>
        /// Reports blockers only when the simulation is paused and the next frame exists but is not
        /// ready. In that case it lists the fully connected clients whose commands for that frame
        /// are not ready and sets hostNotReady from the host's own state; in every other case the
        /// list is empty and hostNotReady is false.
        /// </summary>
        public List<ClientConnection> GetClientsPausing(out bool hostNotReady)
        {
            _commandsNotReadyCache.Clear();
            
            int nonSimulatedFrameIfLocked = simulationFrame + 1;
            
            if(!isSimulationPaused || !_hostQueue.HasFrame(nonSimulatedFrameIfLocked) || _hostQueue.GetState(nonSimulatedFrameIfLocked) == FrameStatus.Ready) {
                hostNotReady = false;
            }
            else {
                for(int i = 0; i < clients.Count; i++) {
                    if(_handler.IsClientFullyConnected(clients[i]) && _hostQueue.GetClientState(clients[i], nonSimulatedFrameIfLocked) != FrameStatus.Ready) {
                        _commandsNotReadyCache.Add(clients[i]);
                    }
                }
                
                hostNotReady = _hostQueue.GetHostState(nonSimulatedFrameIfLocked) != FrameStatus.Ready;
            }
            
            return _commandsNotReadyCache;
        }

        public void PauseCmdRecording()
        {
            recorder.PauseRecording();
        }

        public void ResumeCmdRecording()
        {
            recorder.ResumeRecording();
        }

        /// <summary>
        /// Entry in the simulating client list, pairing a client with the command frame its
        /// commands start from and its latency info manager.
        /// </summary>
        private struct SimulatingClient
        {
            public ClientConnection client;
            public int startFrame;
            public EndPointInfoManager infoManager;
        }
    }
}
