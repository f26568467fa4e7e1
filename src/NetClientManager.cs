/*
 * Runs the client side of a networked lockstep simulation. Callers go through ConnectToAsync,
 * DownloadWorldAsync and CatchupAsync in that order, then call Update once per rendered frame.
 * Update steps the simulation at a fixed rate, sends command and quality packets to the host, and
 * compares local world checksums with the host's. Host packets arrive through callbacks registered
 * on the connection manager in Initialize. Those callbacks feed commands into the simulation
 * manager and queue host checksums that Update checks first. OnDisconnected drops the
 * per-connection objects, so the next ConnectToAsync rebuilds them through Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BelviFen.NetDebug;
using BelviFen.Replay;
using BelviFen.Serialization;
using GGUtil;
using UnityEngine;

namespace BelviFen {

  [System.Diagnostics.DebuggerDisplay("{DebugGetDisplay()}")]
  public class NetClientManager : INetManager, INetworkMessageHandler<StartClientMsg>, INetworkDataHandler, IDisposable {

    private const int LOG_MAX_CLIENTS = 4;

    private NetworkSettings _settings;
    private NetTracer.LocalTracer _tracer = new NetTracer.LocalTracer("NetClientManager");

    /// <summary>
    /// Counts every fixed step that Update runs, including steps spent waiting or dropped. It
    /// drives the send cadence and the wait debounce, not the simulation frame.
    /// </summary>
    private int _networkFrame;
    private NetworkConnectionManager _connection;
    private NetworkSimulationManager _simulation;
    private ClientCmdQueue _clientQueue;
    private NetworkDataHandler _dataHandler;
    private PacketSerializer _serializer;
    private NetworkPredictionCmds _prediction;
    /// <summary>
    /// Local world checksums, stored and read by simulation frame. Its capacity is twice
    /// maxInputBuffer; for example, 10 gives 20 slots.
    /// </summary>
    private RingBuffer<uint> _checksums;
    /// <summary>
    /// Host checksums in ascending frame order, because OnHostPacketReceived only enqueues frames
    /// larger than any already queued. CheckChecksum consumes one only once the local buffer has
    /// reached its frame.
    /// </summary>
    private Queue<FrameChecksum> _checksumsFromHost;

    private EndPointInfoManager _infoManager;
    /// <summary>
    /// While above zero, each fixed step is counted but not simulated. _canWaitAt is the earliest
    /// network frame at which a new wait may begin.
    /// </summary>
    private int _waitFramesRemaining;
    private int _canWaitAt;

    private IClientHandler _handler;
    private Action<NetClientState> _onClientStateChanged;

    private readonly float _fixedDeltaTime;

    /// <summary>
    /// Set by OnHostLargeDataReceived once the world has been decompressed. DownloadWorldAsync
    /// polls it, and CatchupAsync clears it after loading.
    /// </summary>
    private byte[] _downloadedWorld = null;
    /// <summary>
    /// Highest host checksum frame queued so far. Repeated or reordered unreliable packets
    /// therefore cannot queue an older or duplicate checksum.
    /// </summary>
    private int _largestChecksumFrame = -1;
    private int _lastSentFrame = -1;

    private CommandReplayRecorder _cmdRecorder;

    /// <summary>
    /// Reused for every command packet, and released and cleared after each one so entries from one
    /// packet never reach the next.
    /// </summary>
    private CommandsSpan _deserializedCmds = new CommandsSpan();
    /// <summary>
    /// Shared send buffer. Every send serializes into it and hands it to the connection at once, so
    /// only one outgoing packet is built at a time.
    /// </summary>
    private byte[] _packetBuffer = new byte[NetGlobal.PACKET_SIZE];

    /// <summary>
    /// Recent per-frame checksum breakdowns. They are sent to the host when a local check fails and
    /// printed next to the host's on a mismatch report.
    /// </summary>
    private List<FullChecksumData> _allChecksumData;
    private Queue<FullChecksumData> _checksumDataPool;
    /// <summary>
    /// The pool is filled with _numberOfChecksumData + _checksumPoolBuffer entries (23 by default).
    /// AddChecksumData keeps at most 21 in use, which leaves two spare.
    /// </summary>
    private int _numberOfChecksumData = 20;
    private int _checksumPoolBuffer = 3;
    /// <summary>
    /// Set once a checksum-mismatch disconnect starts, so later host packets are ignored.
    /// Initialize resets it.
    /// </summary>
    private bool _processingDisconnect;
    /// <summary>
    /// Scheduled input buffer resize. SimulateFrame applies _bufferResizeSize when the simulation
    /// frame equals this value, and only positive frames take effect.
    /// </summary>
    private int _bufferResizeFrame = -1;
    private byte _bufferResizeSize;

    internal NetCommands commands { get { return _simulation.commands; } }
    internal CommandReplayRecorder recorder { get { return _cmdRecorder; } }

    public INetworkConnection connection { get { return _connection.connection; } }
    public float fixedDeltaTime { get { return _fixedDeltaTime; } }
    public int frame { get { return _simulation.frame; } }
    public int networkFrame { get { return _networkFrame; } }
    public int simulationFrame { get { return _simulation.simulationFrame; } }
    public int commandFrame { get { return _simulation.commandFrame; } }
    public bool isSimulationPaused { get { return _simulation.isPaused; } }
    public PauseType simulationPauseType { get { return _simulation.GetPauseType(); } }
    public ClientConnection myClient { get { return _connection.myClient; } }
    public ulong predictingClientId { get { return myClient.id; } }
    /// <summary>
    /// Real time not yet consumed by fixed steps, carried between Update calls. simTimeAccumulated
    /// follows it only while the simulation is unpaused, so it freezes during a pause.
    /// </summary>
    public float timeAccumulated { get; private set; }
    public float simTimeAccumulated { get; private set; }
    public bool isWaiting { get { return _waitFramesRemaining > 0; } }
    public int inputBufferSize { get { return _simulation.inputBufferSize; } }
    public ClientInitialization initialization { get; private set; }
    public byte[] downloadedWorld { get { return _downloadedWorld; } }

    /// <summary>
    /// Write-only, and ignored until Initialize has created the connection manager.
    /// </summary>
    public ConnectionLogLevel connectionLogLevel {
      set {
        if (_connection != null) {
          _connection.logLevel = value;
        }
      }
    }

    private GGUtil.StreamContainer _netLatencyTracer;
    private List<string> _latencyWriteList = new List<string>();

    /// <summary>
    /// Checks the settings for the multiplayer client setup and derives the fixed step; for
    /// example, 60 frames per second gives about 0.0167 seconds. It registers itself for
    /// StartClientMsg, but the connection and simulation objects are only created by
    /// ConnectToAsync.
    /// </summary>
    public NetClientManager(NetworkSettings settings) {
      NetManagerUtil.CheckNetworkSettings(settings, NetManagerUtil.Configuration.MPClient);

      _settings = settings;

      _fixedDeltaTime = 1f / settings.framesPerSecond;

      _dataHandler = new NetworkDataHandler();
      _dataHandler.RegisterMessageHandler<StartClientMsg>(this);

    }

    /// <summary>
    /// Builds a relative path under Logs~/Traces, with a timestamp down to the millisecond so that
    /// traces do not overwrite each other.
    /// </summary>
    private string GetLatencyTracePath() {
      return $"Logs~{Path.DirectorySeparatorChar}Traces{Path.DirectorySeparatorChar}latency-trace-{DateTime.Now.ToString("yyyyMMddHHmmssfff")}.txt";
    }

    /// <summary>
    /// Rebuilds all per-connection components before connecting, then yields until the state leaves
    /// Connecting. Success means the state reached Client. initialization is set to Connected
    /// whether or not it succeeded.
    /// </summary>
    public async Task<NetConnectToResult> ConnectToAsync(IConnectionRequest connectionRequest, IClientHandler handler) {
      initialization = ClientInitialization.Connecting;
      Initialize(handler);
      _handler = handler;

      await _connection.ConnectToAsync(connectionRequest);

      // Update still pumps _connection.Update before it returns early on Connecting, so the state
      // can move on while this loop waits.
      while (GetNetworkState() == NetworkState.Connecting) {
        await Task.Yield();
      }

      var result = new NetConnectToResult {
        succeeded = GetNetworkState() == NetworkState.Client
      };
      initialization = ClientInitialization.Connected;
      return result;
    }

    /// <summary>
    /// Polls for the world that OnHostLargeDataReceived stores. It fails as soon as the connection
    /// is no longer in the Client state.
    /// </summary>
    public async Task<NetWorldDownloadResult> DownloadWorldAsync() {
      initialization = ClientInitialization.Downloading;

      while (_downloadedWorld == null) {
        if (GetNetworkState() != NetworkState.Client) {
          return NetWorldDownloadResult.failed;
        }

        await Task.Yield();
      }

      await Task.Yield();
      initialization = ClientInitialization.Downloaded;
      return new NetWorldDownloadResult {
        succeeded = true,
        world = _downloadedWorld
      };
    }

    /// <summary>
    /// Loads the world into the simulation and stores its checksum at the world's frame. It then
    /// simulates catch-up frames in slices of 1/targetFPSWhileLoading seconds (30 gives about 33
    /// ms), yielding between slices. Once caught up, it starts the simulation and stores the state
    /// used for prediction.
    /// </summary>
    public async Task<NetCatchupResult> CatchupAsync() {
      initialization = ClientInitialization.CatchingUp;
      if (GetNetworkState() == NetworkState.None) {
        return NetCatchupResult.failed;
      }

      _simulation.WorldLoaded();

      var checksum = _handler.CalculateWorldChecksum().worldChecksum;
      if (_settings.cmdRecordingEnabled) {
        var state = _handler.GetStateForRecord();
        _cmdRecorder.WriteState(state, _simulation.simulationFrame, checksum);
      }

      _downloadedWorld = null;
      // The loaded world's checksum is kept at its own frame, so the host's checksum for that
      // frame can be compared in CheckChecksum.
      if (_simulation.simulationFrame >= 0) {
        _checksums.Set(checksum, _simulation.simulationFrame);
      }

      while (_simulation.state == SimulationState.CatchingUp) {
        if (GetNetworkState() == NetworkState.None) {
          return NetCatchupResult.failed;
        }

        // The slice deadline is taken from real time, so a slow machine runs fewer frames per
        // slice but still yields regularly.
        var targetTime = Time.realtimeSinceStartup + (1f / _settings.targetFPSWhileLoading);
        var frames = 0;

        while (Time.realtimeSinceStartup < targetTime && !_simulation.HasCaughtUp()) {
          var isSimulating = _simulation.CatchUpFrame();
          // As in SimulateFrame, negative frames get no checksum; one stored for them would sit
          // at the index of frame 0 onward and fail the host's check.
          if (isSimulating && _simulation.simulationFrame >= 0) {
            frames++;

            var worldChecksum = _handler.CalculateWorldChecksum();
            var fullChecksum = PopulateChecksumData(worldChecksum);
            checksum = fullChecksum.worldChecksum;
            _checksums.Add(checksum);
            AddChecksumData(fullChecksum);
          }
        }

        if (_simulation.HasCaughtUp()) {
          _simulation.StartSimulation();

          if (_settings.enablePrediction) {
            _handler.StorePredictableState();
            // The confirmed frame is held at -1 or above, even when the world was loaded before
            // frame 0.
            _prediction.UpdateConfirmedFrame(Mathf.Max(_simulation.simulationFrame, -1));
          }
        }

        await Task.Yield();
      }

      initialization = ClientInitialization.Ready;
      return new NetCatchupResult {
        succeeded = true
      };
    }

    /// <summary>
    /// Creates fresh components for one connection and wires the simulation and connection
    /// callbacks back into this class. The rollback closure captures the handler parameter, not the
    /// _handler field.
    /// </summary>
    private void Initialize(IClientHandler handler) {
      _processingDisconnect = false;
      _clientQueue = new ClientCmdQueue(_settings);

      _simulation = new NetworkSimulationManager(_settings);
      _simulation.SetSimulationUpdate(OnUpdateSimulation);
      _simulation.SetCommandsUpdate(OnUpdateCommands);
      if (_settings.enablePrediction) {
        _prediction = new NetworkPredictionCmds(handler, _settings);
        _simulation.SetRollback(() => handler.RollbackPredictedState());
      }
      _simulation.SetPredictAhead(OnPredictAhead);

      _connection = new NetworkConnectionManager(_settings);
      _onClientStateChanged = handler.OnStateChanged;
      _connection.SetOnClientStateChanged(OnClientStateChanged);
      _connection.SetOnDisconnected(OnDisconnected);
      _connection.SetClientOnHostPacketReceived(OnHostPacketReceived);
      _connection.SetClientOnHostLargeDataReceived(OnHostLargeDataReceived);

      _serializer = new PacketSerializer();
      _checksums = new RingBuffer<uint>(_settings.maxInputBuffer * 2);
      _allChecksumData = new List<FullChecksumData>();
      _checksumDataPool = new Queue<FullChecksumData>();
      _checksumsFromHost = new Queue<FrameChecksum>();

      // Preallocates the checksum breakdowns, each with its own dictionary, so that checksumming
      // frames does not allocate.
      for (var i = 0; i < _numberOfChecksumData + _checksumPoolBuffer; i++) {
        _checksumDataPool.Enqueue(new FullChecksumData() {
          checksums = new Dictionary<int, uint>()
        });
      }

      _infoManager = new EndPointInfoManager(_settings);

      if (_settings.cmdRecordingEnabled) {
        _cmdRecorder = new CommandReplayRecorder(_settings.cmdRecordType, _settings.includeShortRecord);
      }
    }

    /// <summary>
    /// Pumps the connection, checks host checksums, then runs fixed steps for the accumulated time.
    /// Each step may simulate a frame, send commands and send a quality report. When prediction is
    /// on, state is rolled back once and rolled forward once per call.
    /// </summary>
    public void Update(float deltaTime) {
      try {
        // A false result means nothing should happen this call. The pump can also deliver a
        // disconnect, which nulls _connection, so the null check is repeated below.
        if (_connection == null || !_connection.Update(deltaTime)) {
          return;
        }

        if (_connection == null || GetNetworkState() == NetworkState.Connecting) {
          return;
        }

        // When a local checksum differs from the host's, the recent breakdowns are sent to the
        // host and this call runs no steps and accumulates no time.
        if (!CheckChecksum()) {
          var unreliableHeaderSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
          _serializer.SerializeChecksumMismatchToHostPacket(_packetBuffer, _allChecksumData, ref unreliableHeaderSize, _simulation.simulationFrame);
          _connection.ClientSendPacket(_packetBuffer, unreliableHeaderSize, NetQosType.Unreliable);
          return;
        }

        timeAccumulated += deltaTime;
        if (!_simulation.isPaused) {
          simTimeAccumulated = timeAccumulated;
        }

        int simulatedFrames = 0;
        bool shouldCheckPrediction = false;

        // For example, 0.05 seconds of accumulated time with a 1/60 step runs about three steps,
        // and the remainder carries over to the next call.
        while (timeAccumulated >= _fixedDeltaTime) {

          if (simulatedFrames > 0) {
            // From the second step on, the connection is pumped with zero time so packets received
            // between steps are taken in.
            _connection.Update(0);
          }

          // As above, a disconnect handled by the pump nulls _connection.
          if (_connection == null) {
            return;
          }

          _networkFrame++;
          timeAccumulated -= _fixedDeltaTime;

          _simulation.UpdatePausedState();
          if (!_simulation.isPaused) {
            simTimeAccumulated = timeAccumulated;
          }

          // Rollback happens at most once per Update, however many fixed steps run. The matching
          // store and re-predict happen after the loop.
          if (!shouldCheckPrediction) {
            if (_settings.enablePrediction && _simulation.state == SimulationState.Running && !isSimulationPaused) {
              // Only check prediction once per frame
              _simulation.RollbackPrediction();
              shouldCheckPrediction = true;
            }
          }

          // A wait spends the step without simulating, which lets the remote side gain on this
          // client.
          if (_waitFramesRemaining > 0) {
            _waitFramesRemaining--;
          }
          else if (simulatedFrames < _settings.dropFrameAfterCount && _simulation.state != SimulationState.NotRunning) {
            // Only simulate a certain number of frames! There's no need to try to catch up if we can't keep up.
            SimulateFrame();
            simulatedFrames++;
          }

          _infoManager.SetLocalFrameNumber(_simulation.commandFrame);
          _infoManager.UpdateData();

          // A new wait is only requested after the debounce window set below. For example,
          // if a wait starts at network frame 100 with nextWaitDebounceFrames 30, the next one can
          // start at frame 130 at the earliest.
          if (_waitFramesRemaining == 0) {
            if (_networkFrame >= _canWaitAt) {
              _waitFramesRemaining = _infoManager.GetFrameWaitDuration();
              if (_waitFramesRemaining != 0) {
                _canWaitAt = _networkFrame + _settings.nextWaitDebounceFrames;
              }
            }
          }

          // For example, sendPacketEvery 2 sends on every even network frame. The packet starts at
          // the client queue's ready frame, which is also recorded as the last sent frame.
          if (_networkFrame % _settings.sendPacketEvery == 0 && _simulation.state != SimulationState.NotRunning) {
            _lastSentFrame = _clientQueue.readyFrame;

            var cmdData = new SerializationCommandData {
              cmdQueue = _clientQueue.cmdQueue,
              startFrame = _lastSentFrame
            };

            var unreliableHeaderSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
            var lastReadyFrame = _simulation.GetLastReadyFrame();
            // When no frame is known to be ready, the frames within one input buffer behind the
            // command frame are treated as outstanding.
            if (lastReadyFrame < 0) {
              lastReadyFrame = _simulation.commandFrame - inputBufferSize;
            }

            // For example, command frame 50 with last ready frame 45 gives 5, capped at the number
            // of queued commands and never negative.
            var framesCompleted = Math.Max(_simulation.commandFrame - lastReadyFrame, 0);
            framesCompleted = Math.Min(framesCompleted, _clientQueue.cmdQueue.count);

            _serializer.SerializeCommandsToHostPacket(_simulation.commandFrame, framesCompleted, cmdData, _packetBuffer, ref unreliableHeaderSize);
            _connection.ClientSendPacket(_packetBuffer, unreliableHeaderSize, NetQosType.Unreliable);
          }

          // Each report takes a new id, so a reply can be matched to the latest report only.
          if (_networkFrame % _settings.sendQualityReportEvery == 0 && _simulation.state != SimulationState.NotRunning) {
            _infoManager.IncrementId();
            var unreliableHeaderSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);

            // Frame advantage is clamped to sbyte, so it goes on the wire within -128..127.
            _serializer.SerializeQualityReportPacket(_infoManager.id, (sbyte)Mathf.Clamp(_infoManager.localFrameAdvantage, sbyte.MinValue, sbyte.MaxValue), networkFrame, timeAccumulated, _packetBuffer, ref unreliableHeaderSize);
            _connection.ClientSendPacket(_packetBuffer, unreliableHeaderSize, NetQosType.Unreliable);
          }
        }

        // Runs only if a rollback happened in the loop. Storing the state, moving the confirmed
        // frame and then re-predicting must follow the roll-forward.
        if (_settings.enablePrediction && _simulation.state == SimulationState.Running && shouldCheckPrediction) {
          // the prediction state is only valid after the roll-forward! update predicted state usually after this else it wont be valid
          _handler.StorePredictableState();
          _prediction.UpdateConfirmedFrame(_simulation.simulationFrame);
          _simulation.UpdatePrediction(_networkFrame);
        }
      }
      catch (NetworkBufferFullException e) {
        Debug.LogError("[NetClientManager] Update: NetworkBufferFullException thrown while serializing to a packet.\n\texception: " + e.Message + "\n\tstack trace: " + e.StackTrace + "\n");
      }
      catch (Exception e) {
        // If disconnecting itself throws, both exceptions are logged and the original exception is
        // rethrown, as it is after disconnecting.
        try {
          _connection.Disconnect(DisconnectReason.NetworkException);
        }
        catch (Exception e2) {
          Debug.LogException(e);
          NetLog.LogError($"Exception while disconnecting due to another exception!\n{e2}");
          System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }

        throw;
      }
    }

    /// <summary>
    /// Compares each queued host checksum whose frame the local buffer has reached, in frame order.
    /// It stops at the first mismatch and leaves later entries queued. Outside Running and
    /// CatchingUp it always passes.
    /// </summary>
    private bool CheckChecksum() {
      if (_simulation.state == SimulationState.Running || _simulation.state == SimulationState.CatchingUp) {
        while (_checksumsFromHost.Count > 0 && _checksumsFromHost.Peek().simulatedFrame <= _checksums.lastIndex) {
          var frameChecksum = _checksumsFromHost.Dequeue();
          var localChecksum = _checksums.Get(frameChecksum.simulatedFrame);
          if (frameChecksum.checksum != localChecksum) {
            Debug.LogError($"Checksum mismatch on frame {frameChecksum.simulatedFrame}! Host: {frameChecksum.checksum} Ours: {localChecksum}");
            return false;
          }
        }
      }

      return true;
    }

    public void SetPausedForClientJoin(bool paused) {
      _simulation.SetPauseForClientJoin(paused);
    }

    /// <summary>
    /// Called by the simulation for each confirmed frame. The recorder gets the commands with the
    /// checksum taken before they are applied. Commands are dispatched as not predicted, and a
    /// throwing handler is only logged so stepping continues. With shortRecordFrameLength 300, the
    /// short record restarts at frames 0, 300, 600 and so on.
    /// </summary>
    private void OnUpdateSimulation(CmdList cmds) {
      if (_settings.cmdRecordingEnabled) {
        _cmdRecorder.WriteNextFrame(cmds, _handler.CalculateWorldChecksum().worldChecksum);
      }
      _handler.BeginFrame();
      _dataHandler.HandleCommands(cmds, false);
      try {
        _handler.UpdateSimulation();
      }
      catch (Exception e) {
        NetLog.LogError("Exception updating simulation!");
        Debug.LogException(e);
      }
      if (_settings.cmdRecordingEnabled && _settings.includeShortRecord && frame % _settings.shortRecordFrameLength == 0) {
        var worldChecksum = _handler.CalculateWorldChecksum().worldChecksum;
        var state = _handler.GetStateForRecord();
        _cmdRecorder.ResetShortRecord(state, frame, worldChecksum);
      }
    }

    /// <summary>
    /// The handler's UpdateCommands runs between BeginFrame and SetReady on the client queue, so
    /// commands it queues through QueueCommand belong to that command frame. Predicted copies are
    /// then handed to the simulation and cleared.
    /// </summary>
    private void OnUpdateCommands() {
      _clientQueue.BeginFrame();

      try {
        _handler.UpdateCommands();
      }
      catch (Exception e) {
        NetLog.LogError("Exception updating commands!");
        Debug.LogException(e);
      }

      _clientQueue.SetReady();

      if (_settings.enablePrediction) {
        _simulation.AddFramePredicted(_prediction.predictingCmds);
        _prediction.ClearCmds();
      }
    }

    private static List<ClientConnection> _commandsNotReadyCache = new List<ClientConnection>();

    /// <summary>
    /// Same as OnUpdateSimulation but for frames run ahead of confirmation: commands are dispatched
    /// with the predicted flag, and nothing is recorded or checksummed.
    /// </summary>
    private void OnPredictAhead(CmdList cmds) {
      _handler.BeginFrame();
      _dataHandler.HandleCommands(cmds, true);
      try {
        _handler.PredictAhead();
      }
      catch (Exception e) {
        NetLog.LogError("Exception predicting Ahead!");
        Debug.LogException(e);
      }
    }

    /// <summary>
    /// Exceptions from the handler's callback are logged so they do not escape into the connection
    /// manager.
    /// </summary>
    private void OnClientStateChanged(NetClientState state) {
      if (_onClientStateChanged != null) {
        try {
          _onClientStateChanged(state);
        }
        catch (Exception e) {
          NetLog.LogError("Exception during on client state changed!");
          Debug.LogException(e);
        }
      }
    }

    /// <summary>
    /// Ends the recording with the final checksum, tells the handler, and advances the object pool
    /// generation before clearing the pools. Afterwards GetNetworkState reports None.
    /// </summary>
    private void OnDisconnected(DisconnectReason reason) {
      if (_settings.cmdRecordingEnabled) {
        _cmdRecorder.EndRecord(_handler.CalculateWorldChecksum().worldChecksum);
      }

      _handler.Disconnected(reason);
      NetObjectPoolUtil.IncrementGeneration();

      _clientQueue = null;
      _simulation = null;
      _connection = null;
      _serializer = null;
      _onClientStateChanged = null;
      _handler = null;
      _prediction = null;
      _checksums = null;
      _largestChecksumFrame = -1;
      _checksumsFromHost = null;
      _lastSentFrame = -1;

      NetObjectPoolUtil.ClearAll();
    }

    /// <summary>
    /// Unreliable packets carry a subtype for commands, quality traffic, mismatch reports or buffer
    /// resizes. All other QoS types carry messages for the data handler.
    /// </summary>
    private void OnHostPacketReceived(byte[] packet, int packetSize, NetQosType qos) {
      if (_processingDisconnect) {
        return;
      }

      try {
        if (qos == NetQosType.Unreliable) {
          int sizeOffset = _connection.GetPacketHeaderSize(qos);

          PacketSubType type = _serializer.DeserializeUnreliablePacket(packet, packetSize, ref sizeOffset);
          if (type == PacketSubType.Commands) {
            // Command packets are ignored until StartClientMsg has started loading the world.
            if (_simulation.state == SimulationState.NotRunning) {
              return;
            }

            int frame;
            FrameChecksum checksum;
            _serializer.DeserializeCommandsFromHostPacket(_deserializedCmds, out frame, out checksum, packet, packetSize, ref sizeOffset);

            _infoManager.SetLastRemoteFrame(frame);
            // Only nonnegative checksums newer than any already queued are kept, which keeps the
            // queue in ascending frame order.
            if (checksum.simulatedFrame >= 0 && checksum.simulatedFrame > _largestChecksumFrame) {
              _largestChecksumFrame = checksum.simulatedFrame;
              _checksumsFromHost.Enqueue(checksum);
            }

            // Entry i belongs to frame (packet frame - i); a packet at frame 40 with three entries
            // covers 40, 39 and 38. The loop stops at frames already simulated and skips frames
            // that are already ready, so duplicates from repeated packets are harmless.
            int cmdsCount = _deserializedCmds.cmdDatas.Count;
            for (int i = 0; i < cmdsCount; i++) {
              int cmdFrame = _deserializedCmds.frame - i;

              if (cmdFrame <= _simulation.simulationFrame) {
                break;
              }

              FrameCommandData cmds = _deserializedCmds.cmdDatas[i];
              if (_simulation.GetFrameStatus(cmdFrame) != FrameStatus.Ready) {
                _simulation.FrameReceived(cmds.commands, cmdFrame);
              }
            }

            _deserializedCmds.ReleaseCmds();
            _deserializedCmds.cmdDatas.Clear();
          }
          else if (type == PacketSubType.QualityReport) {
            QualityReport report;
            _serializer.DeserializeQualityReportPacket(out report, packet, packetSize, ref sizeOffset);

            _infoManager.SetRemoteFrameAdvantage(report.frameAdvantage);
            var unreliableHeaderSize = _connection.GetPacketHeaderSize(NetQosType.Unreliable);
            _serializer.SerializeQualityReplyPacket(report.id, report.networkFrame, report.accumulatedTime, _packetBuffer, ref unreliableHeaderSize);
            _connection.ClientSendPacket(_packetBuffer, unreliableHeaderSize, NetQosType.Unreliable);
          }
          else if (type == PacketSubType.QualityReply) {
            QualityReply reply;
            _serializer.DeserializeQualityReplyPacket(out reply, packet, packetSize, ref sizeOffset);

            // Replies to older reports are ignored, because only the latest id is matched.
            if (_infoManager.id == reply.id) {
              _infoManager.SetRemotePing(networkFrame, timeAccumulated, reply.networkFrame, reply.accumulatedTime, fixedDeltaTime);
            }
          }
          else if (type == PacketSubType.ChecksumMismatch) {
            _serializer.DeserializeChecksumMismatchPacket(out var hostChecksums, out var hostFrame, packet, packetSize, ref sizeOffset);
            var mismatchStringBuilder = new StringBuilder();
            mismatchStringBuilder.Append($"Mismatch on frame: {hostFrame}");
            mismatchStringBuilder.AppendLine();
            foreach (var checksumData in hostChecksums) {
              foreach (var checksum in checksumData.checksums) {
                mismatchStringBuilder.Append($"Host frame: {checksumData.frame} Component: {checksum.Key} Checksum: {checksum.Value}");
                mismatchStringBuilder.AppendLine();
              }
            }
            mismatchStringBuilder.AppendLine();
            foreach (var checksumData in _allChecksumData) {
              foreach (var checksum in checksumData.checksums) {
                mismatchStringBuilder.Append($"Client frame: {checksumData.frame} Component: {checksum.Key} Checksum: {checksum.Value}");
                mismatchStringBuilder.AppendLine();
              }
            }
            Tracer.WriteChecksumMismatch(mismatchStringBuilder.ToString());
            _connection.Disconnect(DisconnectReason.ChecksumMismatch);
            _processingDisconnect = true;

            Debug.LogError("Checksum mismatch occurred, disconnecting from game.");
          }
          else if (type == PacketSubType.InputBufferResize) {
            _serializer.DeserializeInputBufferResizePacket(out var bufferChangeSize, out var bufferChangeFrame, packet, packetSize, ref sizeOffset);
            if (_bufferResizeSize != bufferChangeSize || _bufferResizeFrame != bufferChangeFrame) {
              _bufferResizeSize = bufferChangeSize;
              _bufferResizeFrame = bufferChangeFrame;
            }
          }
          else {
            // The exception is caught below and logged, like any other decoding failure.
            throw new InvalidOperationException($"Unknown packet subtype: {(int)type}");
          }
        }
        else {
          // Messages are dispatched at once and not stored, which is why the wrapper is released
          // straight after. StartClientMsg reaches this class this way.
          _serializer.DeserializeMessagePacket(
            packet,
            packetSize,
            _connection.GetPacketHeaderSize(qos),
            out var wrapper);

          _dataHandler.HandleMessage(wrapper);

          // We weren't storing the message this wrapper was wrapping... so we release it.
          NetDataWrapperFactory.ReleaseData(wrapper);
        }
      }
      catch (NetworkBufferFullException e) {
        Debug.LogError("[NetClientManager] OnHostPacketReceived: NetworkBufferFullException thrown while serializing and/or deserializing to/from a packet.\n\texception: " + e.Message + "\n\tstack trace: " + e.StackTrace + "\n");
      }
      catch (Exception e) {
        Debug.LogError("[NetClientManager] OnHostPacketReceived: Exception thrown while serializing and/or deserializing to/from a packet.\n\texception: " + e.Message + "\n\tstack trace: " + e.StackTrace + "\n");
      }
    }

    /// <summary>
    /// The world payload after the reliable header is gzip-compressed and is unpacked into
    /// _downloadedWorld. The gzip stream leaves the source stream open, and the outer using then
    /// closes it.
    /// </summary>
    private void OnHostLargeDataReceived(uint largeDataId, byte[] data, int dataSize) {
      if (largeDataId == NetGlobal.WORLD_LARGE_ID) {
        var headerSize = _connection.GetPacketHeaderSize(NetQosType.Reliable);
        using (var stream = new MemoryStream(data, headerSize, dataSize - headerSize)) {
          using (var resourceStream = new MemoryStream()) {
            using (var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, true)) {
              gzip.CopyTo(resourceStream);
            }
            _downloadedWorld = resourceStream.ToArray();
          }
        }
      }
      else {
        Debug.LogError($"Received unexpected large data ID {largeDataId} which is an unknown type!");
      }
    }

    public void Disconnect(DisconnectReason reason = DisconnectReason.GameInitiated) {
      _connection.Disconnect(reason);
    }

    /// <summary>
    /// Releases only the recorder and the latency tracer; the connection is not closed here.
    /// </summary>
    public void Dispose() {
      if (_cmdRecorder != null) {
        _cmdRecorder.Dispose();
        _cmdRecorder = null;
      }

      if (_netLatencyTracer != null) {
        _netLatencyTracer.Close();
      }
    }

    #region States

    public bool IsSinglePlayer() {
      return false;
    }

    public bool IsHost() {
      return false;
    }

    public bool IsClient() {
      return true;
    }

    public bool IsReplay() {
      return false;
    }

    public bool IsSinglePlayerAndConnected() {
      return false;
    }

    public bool IsHostAndConnected() {
      return false;
    }

    /// <summary>
    /// Connecting counts as connected here, unlike in IsConnected.
    /// </summary>
    public bool IsClientAndConnected() {
      var networkState = GetNetworkState();
      return networkState == NetworkState.Client ||
             networkState == NetworkState.Connecting;
    }

    public bool IsReplayAndConnected() {
      return false;
    }

    public bool IsConnected() {
      return GetNetworkState() == NetworkState.Client;
    }

    public NetworkState GetNetworkState() {
      if (_connection == null) {
        return NetworkState.None;
      }

      return _connection.GetState();
    }

    public SimulationState GetSimulationState() {
      return _simulation.state;
    }

    public float GetWorldLoadingPercentage() {
      return _connection.ClientGetLargeDataPercentage();
    }

    public float GetCatchupPercentage() {
      return _simulation.GetCatchUpPercentage();
    }

    #endregion

    #region Public Methods

    public void RegisterCommandHandler<T>(INetworkCommandHandler<T> handler) where T : struct, INetworkCommand {
      _dataHandler.RegisterCommandHandler(handler);
    }

    public void RegisterMessageHandler<T>(INetworkMessageHandler<T> handler) where T : struct, INetworkMessage {
      _dataHandler.RegisterMessageHandler(handler);
    }

    /// <summary>
    /// Every command goes to the client queue. Predicted ones are also given to the prediction
    /// queue when prediction is on.
    /// </summary>
    public void QueueCommand<T>(T cmd) where T : struct, INetworkCommand {
      _clientQueue.QueueCommand(cmd);

      if (cmd.isPredicted && _settings.enablePrediction) {
        _prediction.QueueCmd(cmd);
      }
    }

    public bool HasCommandHandler<T>() where T : struct, INetworkCommand {
      return _dataHandler.HasCommandHandler<T>();
    }

    public bool HasMessageHandler<T>() where T : struct, INetworkMessage {
      return _dataHandler.HasMessageHandler<T>();
    }

    /// <summary>
    /// Messages are always sent reliably, sized from the reliable header.
    /// </summary>
    public void SendMsg<T>(T msg) where T : struct, INetworkMessage {
      var length = _serializer.SerializeMessagePacket(msg, _packetBuffer, _connection.GetPacketHeaderSize(NetQosType.Reliable));
      _connection.ClientSendPacket(_packetBuffer, length, NetQosType.Reliable);
    }

    public EndPointInfo GetConnectionInfo() {
      return new EndPointInfo {
        connectionInfo = _connection.ClientGetConnectionInfo(),
        ping = _infoManager.rtt,
        frameAdvantage = _infoManager.localFrameAdvantage,
      };
    }

    public byte[] GetFullRecordBytes() {
      return _cmdRecorder.GetFullRecordBytes();
    }

    #endregion

    #region Message Handlers

    /// <summary>
    /// Sets up loading from the host's start data. It applies the buffer size and resize schedule
    /// and fast-forwards the command queue and checksum buffer. It then hands over the commands the
    /// host already has, frame by frame as in OnHostPacketReceived. If lastIndex is 9 and
    /// worldFrame is 100, the checksum buffer advances by 91.
    /// </summary>
    void INetworkMessageHandler<StartClientMsg>.HandleMessage(StartClientMsg msg) {
      _simulation.ResizeInputBuffer(msg.bufferSize);
      _bufferResizeSize = msg.bufferResizeSize;
      _bufferResizeFrame = msg.bufferResizeFrame;

      if (msg.commandFrame >= 0) {
        _clientQueue.FastForward(msg.commandFrame);
      }

      if (msg.worldFrame >= 0) {
        var targetPosition = msg.worldFrame - _checksums.lastIndex;
        _checksums.FastForward(targetPosition);
      }

      _simulation.LoadingWorld(msg.worldFrame, msg.commandFrame);

      var cmdDatas = msg.cmdsSpan.cmdDatas;
      int cmdCount = cmdDatas.Count;
      for (int i = 0; i < cmdCount; i++) {
        int cmdFrame = msg.cmdsSpan.frame - i;
        _simulation.FrameReceived(cmdDatas[i].commands, cmdFrame);
      }

      _lastSentFrame = msg.commandFrame;
    }

    #endregion

    #region Debug

    /// <summary>
    /// These debug calls are compiled out unless DEVELOPMENT_BUILD or UNITY_EDITOR is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
    public void SetDebugSettings(PacketDebugSettings debugSettings) {
      _connection.SetDebugSettings(debugSettings);
    }

    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
    public void ClearDebugSettings() {
      _connection.ClearDebugSettings();
    }

    [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
    public void DebugClientDropNextPacket() {
      _connection.DebugClientDropNextPacket();
    }

    /// <summary>
    /// Compiled out unless ENABLE_GG_SAFETY_CHKS is defined.
    /// </summary>
    [System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
    private void VerifyConnected() {
      if (!IsConnected()) {
        throw new NetworkInvalidStateException(GetNetworkState());
      }
    }

    [System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
    private void VerifyOffline() {
      if (IsConnected()) {
        throw new NetworkInvalidStateException(GetNetworkState());
      }
    }

    private string DebugGetDisplay() {
      if (!IsConnected()) {
        return "OFFLINE";
      }
      string pauseStr = "";
      if (isSimulationPaused) {
        pauseStr = "PAUSED ";
      }
      return $"{pauseStr}NetFrame: {_networkFrame} SimFrame: {_simulation.simulationFrame} CmdFrame: {_simulation.commandFrame} Waiting: {_waitFramesRemaining}";
    }


    /// <summary>
    /// The count is checked before adding, so with 20 the list peaks at 21 entries. The oldest
    /// entry is returned to the pool each time.
    /// </summary>
    private void AddChecksumData(FullChecksumData data) {
      // Keep the last N checksum data reports if checksumming fails
      if (_allChecksumData.Count > _numberOfChecksumData) {
        ReleaseChecksumDataToPool(_allChecksumData[0]);
        _allChecksumData.RemoveAt(0);
      }
      _allChecksumData.Add(data);
    }

    /// <summary>
    /// Queue.Dequeue throws on an empty pool, so the pool size must stay above the list's peak.
    /// </summary>
    private FullChecksumData GrabChecksumDataFromPool() => _checksumDataPool.Dequeue();

    private void ReleaseChecksumDataToPool(FullChecksumData checksumData) => _checksumDataPool.Enqueue(checksumData);

    /// <summary>
    /// Copies the handler's checksums into a pooled object and stamps it with the current
    /// simulation frame, so the handler's dictionary is not kept.
    /// </summary>
    private FullChecksumData PopulateChecksumData(FullChecksumData oldData) {
      var checksumData = GrabChecksumDataFromPool();
      checksumData.frame = _simulation.simulationFrame;
      checksumData.worldChecksum = oldData.worldChecksum;
      checksumData.checksums.Clear();
      if (oldData.checksums != null) {
        foreach (var kvp in oldData.checksums) {
          checksumData.checksums.Add(kvp.Key, kvp.Value);
        }
      }
      return checksumData;
    }

    /// <summary>
    /// Applies a scheduled buffer resize before stepping. Afterwards it stores a checksum only for
    /// a frame beyond the last stored index, so a step that did not advance the frame adds nothing
    /// and negative frames get no checksum.
    /// </summary>
    private void SimulateFrame() {
      if (!_simulation.isPaused && _bufferResizeFrame > 0 && _simulation.simulationFrame == _bufferResizeFrame) {
        _simulation.ResizeInputBuffer(_bufferResizeSize);
      }

      _simulation.Update();

      if (_simulation.simulationFrame >= 0) {
        if (_simulation.state == SimulationState.Running || _simulation.state == SimulationState.CatchingUp) {
          if (_simulation.simulationFrame > _checksums.lastIndex) {
            var worldChecksum = _handler.CalculateWorldChecksum();
            var fullChecksum = PopulateChecksumData(worldChecksum);
            _checksums.Add(fullChecksum.worldChecksum);
            AddChecksumData(fullChecksum);
          }
        }
      }
    }

    #endregion

    #region Testing and Debugging

    /// <summary>
    /// Pausing and resuming go through the recorder, which exists only when command recording is
    /// enabled.
    /// </summary>
    public void PauseCmdRecording() {
      recorder.PauseRecording();
    }

    public void ResumeCmdRecording() {
      recorder.ResumeRecording();
    }

    #endregion
  }
}
