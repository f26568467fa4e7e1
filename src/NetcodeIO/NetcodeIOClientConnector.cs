/*
 * Drives a Netcode.IO client connection with a ReliableNetcode endpoint layered on top, aimed at
 * the single host named in the connect token. ConnectToHostAsync builds the token, starts the
 * client and wires the endpoint, so outgoing datagrams go to the client and incoming ones come
 * back through OnReceivedDatagram. The client callbacks only queue state changes and copied host
 * messages under locks. Update, which the owner must keep calling, drains those queues, feeds the
 * messages to the endpoint and then ticks it. Reliable traffic passes through ReliableMsgBuilder,
 * which adds headers and splits or reassembles large data, before the listeners added through the
 * Register methods are invoked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BelviFen.Util;
using UnityEngine.Assertions;

namespace BelviFen.NetcodeIO
{
  internal class NetcodeIOClientConnector : IClientConnection
  {
    /// <summary>
    /// Connecting from ConnectToHostAsync until Update sees the client report Connected, which
    /// makes it Client, or any ended or failed state, which sets it back to None.
    /// </summary>
    public NetworkState networkState { get; private set; }

    private struct ClientStateData
    {
      public global::NetcodeIO.NET.ClientState state;
    }

    private struct HostMessageData
    {
      public byte[] payload;
      public int payloadSize;
    }

    /// <summary>
    /// The client callbacks fill these queues and Update drains them; both sides lock each queue on
    /// itself, so an enqueue and a drain never interleave.
    /// </summary>
    private Queue<ClientStateData> _queuedClientStates = new Queue<ClientStateData>();
    private Queue<HostMessageData> _queueHostMessages = new Queue<HostMessageData>();

    /// <summary>
    /// Null before connecting and after Update handles a disconnect or failed connect; IsConnected
    /// tests only this field.
    /// </summary>
    private global::NetcodeIO.NET.Client _client;
    private ulong _id;

    /// <summary>
    /// Created in ConnectToHostAsync; SendPacket, GetConnectionInfo and Update all use it, so they
    /// need a connect to have been started first.
    /// </summary>
    private ReliableNetcode.ReliableEndpoint _reliable;
    private ReliableMsgBuilder _reliableMsgBuilder = new ReliableMsgBuilder();

    /// <summary>
    /// Passed to the token generator twice, as both the token expiry and the timeout.
    /// </summary>
    private const int CONNECTION_TIMEOUT = 10;
    private const int SEQUENCE_START = 0;
    
    private DebugPacket _debug = new DebugPacket();

    private event Action<NetClientState> _onStateChanged;
    private event Action<byte[], int, NetQosType> _onMsgReceived;
    private event Action<uint, byte[], int> _onLargeMsgReceived;

    /// <summary>
    /// Returns as soon as the connect has been started: the result carries the chosen ID while
    /// networkState is still Connecting, and the outcome arrives later as a state change dispatched
    /// from Update. Throws ArgumentException for a request of another type or a key of the wrong
    /// length; IPAddress.Parse also throws on an address string it cannot parse.
    /// </summary>
    public async Task<ClientConnection> ConnectToHostAsync(IConnectionRequest connection)
    {
      NetcodeIOConnectionRequest connInfo = connection as NetcodeIOConnectionRequest;

      if (connInfo == null)
      {
        throw new ArgumentException(
            $"Expected NetcodeIOConnectionRequest object, got {connection?.GetType().Name ?? "null"}");
      }

      if (connInfo.PrivateKey != null)
      {
        if (connInfo.PrivateKey.Length != global::NetcodeIO.NET.NetcodeConstants.PRIVATE_KEY_BYTES)
        {
          throw new ArgumentException(
            $"Private Key length not the correct length: Expect: {(global::NetcodeIO.NET.NetcodeConstants.PRIVATE_KEY_BYTES)} Actual: {connInfo.PrivateKey.Length}");
        }
      }
      else
      {
        // With no key supplied, a new array of the required length is allocated so token
        // generation gets a key of the expected size.
        connInfo.PrivateKey = new byte[global::NetcodeIO.NET.NetcodeConstants.PRIVATE_KEY_BYTES];
      }

      if (connInfo.UserData == null)
      {
        // Empty user data rather than null goes into the token and into the returned
        // ClientConnection.
        connInfo.UserData = new byte[0];
      }

      networkState = NetworkState.Connecting;

      if (connInfo.clientId == 0)
      {
        // generate a unique client ID
        // Local guard against the reserved host ID 1
        do
        {
          // Two random 32-bit halves make the 64-bit ID, with highHalf as the high word.
          UInt32 lowHalf = (UInt32)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
          UInt32 highHalf = (UInt32)UnityEngine.Random.Range(int.MinValue, int.MaxValue);

          // For example, highHalf 0x00000002 and lowHalf 0x00000005 give 0x0000000200000005;
          // casting a negative int to UInt32 keeps its bits, so negative draws land in the upper
          // half of the 32-bit range.
          this._id = highHalf;
          this._id = this._id << 32;
          this._id |= lowHalf;
        }
        while (this._id == ClientConnection.HOST_ID || this._id == ClientConnection.INVALID_ID);
      }
      else
      {
        // A caller-supplied ID is used as is, without the reserved-ID checks above.
        this._id = connInfo.clientId;
      }

      byte[] connectToken = new global::NetcodeIO.NET.TokenFactory(connInfo.ProtocolID, connInfo.PrivateKey).GenerateConnectToken(new IPEndPoint[]
                  {
                      new IPEndPoint(IPAddress.Parse(connInfo.IPAddress), connInfo.Port)
                  }, CONNECTION_TIMEOUT, CONNECTION_TIMEOUT, SEQUENCE_START, this._id, connInfo.UserData);

      this._client = new global::NetcodeIO.NET.Client();
      this._client.OnStateChanged += OnStateChanged;
      this._client.OnMessageReceived += OnServerMessage;
      this._client.Connect(connectToken);


      // Creating the endpoint after Connect works because the client callbacks only enqueue;
      // nothing reaches _reliable until Update drains the queues.
      this._reliable = new ReliableNetcode.ReliableEndpoint();
      this._reliable.TransmitCallback = OnTransmitDatagram;
      this._reliable.ReceiveCallback = OnReceivedDatagram;

      // Nothing is actually awaited, so the method completes synchronously.
      await Task.CompletedTask;
      return new ClientConnection(this._id, connInfo.UserData);
    }

    public async Task DisconnectAsync()
    {
      UnityEngine.Debug.Log($"[NetcodeIOClientConnector] DisconnectAsync: Disconnecting client.");
      this._client?.Disconnect();
      // Runs Update with zero elapsed time so that state changes already queued reach listeners
      // now rather than on the next frame.
      this.Update(0);

      await Task.CompletedTask;
    }

    /// <summary>
    /// Reliable sends carry a ReliableMsgBuilder header of HEADER_SIZE bytes; every other QoS level
    /// adds nothing.
    /// </summary>
    public int GetHeaderSizeInBytes(NetQosType qos)
    {
      switch (qos)
      {
        case NetQosType.Reliable:
          return ReliableMsgBuilder.HEADER_SIZE;

        default:
          return 0;
      }
    }

    public void SendPacket(byte[] packet, int packetSize, NetQosType qos)
    {
      if (this._client.State == global::NetcodeIO.NET.ClientState.Connected)
      {
        if (qos == NetQosType.Reliable)
        {
          // Reliable packets go through the builder at offset 0 before the endpoint sends them;
          // the other QoS levels skip this step.
          this._reliableMsgBuilder.BeginNormalMsg(packet, packetSize, 0);
        }

        // The cast requires NetQosType and ReliableNetcode.QosType to share numeric values;
        // OnReceivedDatagram casts back the same way.
        this._reliable.SendMessage(packet, packetSize, (ReliableNetcode.QosType)qos);
      }
      else
      {
        // Packets sent while connecting or after a disconnect are dropped, not buffered.
        UnityEngine.Debug.LogWarning("Client not connected, dropping packet!");
      }
    }

    public void SendLargeData(uint id, byte[] data, int dataSize)
    {
      if (this._client.State == global::NetcodeIO.NET.ClientState.Connected)
      {
        // Large data is split into chunks that all go through one reused chunk-sized buffer, each
        // sent reliable-ordered.
        this._reliableMsgBuilder.BeginLargeMsg(data, dataSize, 0, id, out int numChunks);
        byte[] msg = new byte[NetcodeIOGlobal.MAX_DATA_STREAM_SIZE];

        for (int i = 0; i < numChunks; ++i)
        {
          // Each call fills msg with chunk i and returns the number of bytes to send from it.
          int msgSize = this._reliableMsgBuilder.PopulateLargeChunk(data, dataSize, msg, i);
          this._reliable.SendMessage(msg, msgSize, ReliableNetcode.QosType.Reliable);
        }
      }
      else
      {
        UnityEngine.Debug.LogWarning("Client not connected, dropping packet!");
      }
    }

    /// <summary>
    /// Progress of the incoming large transfer, read straight from the builder.
    /// </summary>
    public bool IsReceivingLargeData()
    {
      return this._reliableMsgBuilder.IsReceivingLargeData();
    }

    public uint GetReceivingLargeDataId()
    {
      return this._reliableMsgBuilder.GetReceivingLargeDataId();
    }

    public float GetLargeDataPercentage()
    {
      return this._reliableMsgBuilder.GetLargeDataPercentage();
    }

    public void RegisterOnStateChanged(Action<NetClientState> callback)
    {
      this._onStateChanged += callback;
    }

    public void RegisterReceivedPacket(Action<byte[], int, NetQosType> callback)
    {
      this._onMsgReceived += callback;
    }

    public void RegisterOnReceivedLargeData(Action<uint, byte[], int> callback)
    {
      this._onLargeMsgReceived += callback;
    }

    public ConnectionInfo GetConnectionInfo()
    {
      ConnectionInfo info = new ConnectionInfo();
      info.ping = this._reliable.RTT;
      info.packetLossPercentage = this._reliable.PacketLoss;
      info.receivedKilobitsPerSec = this._reliable.ReceivedBandwidthKBPS;
      info.sentKilobitsPerSec = this._reliable.SentBandwidthKBPS;

      return info;
    }

    public void SetDebugSettings(PacketDebugSettings settings)
    {
      this._debug.SetDebugSettings(settings);
    }

    public void ClearDebugSettings()
    {
      this._debug.ClearDebugSettings();
    }

    public void DebugDropNextPacket()
    {
      this._debug.DebugClientDropNextPacket();
    }

    /// <summary>
    /// Copies payloadSize bytes into a pooled buffer sized to the incoming array, so the queued
    /// message owns its own bytes; Update returns that buffer to the pool once the message is
    /// processed.
    /// </summary>
    private void OnServerMessage(byte[] payload, int payloadSize)
    {
      HostMessageData message = new HostMessageData();
      message.payload = global::NetcodeIO.NET.Utils.BufferPool.GetBuffer(payload.Length);
      message.payloadSize = payloadSize;

      GGUtil.MemUtil.MemCpy(message.payload, payload, payloadSize);

      lock (this._queueHostMessages)
      {
        this._queueHostMessages.Enqueue(message);
      }
    }

    /// <summary>
    /// Only records the new state; the mapping to networkState and the listener call both happen in
    /// Update.
    /// </summary>
    private void OnStateChanged(global::NetcodeIO.NET.ClientState state)
    {
      var data = new ClientStateData();
      data.state = state;

      lock (this._queuedClientStates)
      {
        this._queuedClientStates.Enqueue(data);
      }
    }

    /// <summary>
    /// The only place where queued client events are applied, and the only path by which received
    /// data reaches listeners, because _reliable.ReceivePacket is called nowhere else.
    /// </summary>
    public void Update(float deltaTime)
    {
      // State changes are applied first so that a disconnect clears _client before any queued
      // messages are handled.
      lock (this._queuedClientStates)
      {
        while (this._queuedClientStates.Count > 0)
        {
          var data = this._queuedClientStates.Dequeue();

          switch (data.state)
          {
            case global::NetcodeIO.NET.ClientState.Connected:
              this.networkState = NetworkState.Client;
              break;

            case global::NetcodeIO.NET.ClientState.Disconnected:
            case global::NetcodeIO.NET.ClientState.ConnectionDenied:
            case global::NetcodeIO.NET.ClientState.ConnectionTimedOut:
            case global::NetcodeIO.NET.ClientState.ChallengeResponseTimedOut:
              this.networkState = NetworkState.None;
              this._client = null; // Technically need to create a new client object to reconnect.
              break;
          }

          // Every dequeued state is forwarded, including ones not mapped above; the cast relies on
          // NetClientState matching the library's ClientState values.
          this._onStateChanged?.Invoke((NetClientState)data.state);
        }
      }

      // While connecting or after a disconnect, host messages stay queued, and neither the debug
      // queue nor the endpoint is ticked.
      if (this._client == null || this._client.State != global::NetcodeIO.NET.ClientState.Connected)
      {
        return;
      }

      lock (this._queueHostMessages)
      {
        while (this._queueHostMessages.Count > 0)
        {
          HostMessageData message = this._queueHostMessages.Dequeue();
          // The debug settings may drop the packet or hold it back until Update lets it out.
          if (!this._debug.ClientOnHostPacketReceived(message.payload, message.payloadSize, false))
          {
            this._reliable.ReceivePacket(message.payload, message.payloadSize);
          }
          // The pooled copy made in OnServerMessage goes back to the pool whether the endpoint
          // received the packet or the debug layer intercepted it.
          global::NetcodeIO.NET.Utils.BufferPool.ReturnBuffer(message.payload);
        }
      }

      // Packets the debug layer releases after their delay are fed in after this frame's live
      // messages, then returned to PacketPool.
      this._debug.Update(deltaTime);
      while (this._debug.HasNext())
      {
        QueuedPacket held = this._debug.GetNext();
        this._reliable.ReceivePacket(held.packet, held.packetSize);
        PacketPool.Release(held.packet);
      }

      // Ticked last, after all of this frame's input has been fed in; the endpoint sends through
      // TransmitCallback, which is OnTransmitDatagram.
      this._reliable.Update();
    }
    
    /// <summary>
    /// True from ConnectToHostAsync until a terminal state is processed, so it is also true while
    /// the client is still connecting.
    /// </summary>
    public bool IsConnected()
    {
        return (this._client != null);
    }

    /// <summary>
    /// TransmitCallback target that hands the endpoint's wire datagrams to the Netcode.IO client.
    /// </summary>
    private void OnTransmitDatagram(byte[] datagram, int datagramSize)
    {
      this._client.Send(datagram, datagramSize);
    }

    private void OnReceivedDatagram(byte[] datagram, int datagramSize, ReliableNetcode.QosType qos)
    {
      // Unreliable and UnreliableOrdered messages skip the builder, while reliable traffic carries its
      // header and may be a large-data chunk.
      if (qos == ReliableNetcode.QosType.Unreliable || qos == ReliableNetcode.QosType.UnreliableOrdered)
      {
        this._onMsgReceived?.Invoke(datagram, datagramSize, (NetQosType)qos);
      }
      else
      {
        ReliableReceiveResult receiveRes = this._reliableMsgBuilder.ReceivedReliableDatagram(datagram, datagramSize);
        if (receiveRes == ReliableReceiveResult.SendAsNormal)
        {
          this._onMsgReceived?.Invoke(datagram, datagramSize, NetQosType.Reliable);
        }
        else if (receiveRes == ReliableReceiveResult.SendLargeData)
        {
          // A completed transfer hands over the builder's whole largeMsgBuffer with its full
          // Length, and Clear resets the builder for the next transfer right after the listeners
          // return.
          this._onLargeMsgReceived?.Invoke(this._reliableMsgBuilder.GetReceivingLargeDataId(), this._reliableMsgBuilder.largeMsgBuffer, this._reliableMsgBuilder.largeMsgBuffer.Length);
          this._reliableMsgBuilder.Clear();
        }
        else if (receiveRes == ReliableReceiveResult.ClientProtocolError)
        {
          // A malformed reliable stream ends the connection from the client side.
          _client.Disconnect();
        }
      }
    }
  }
}
