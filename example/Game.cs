/*
 * Keeps a world of per-player running totals that only AddCommand changes, and plugs it into a net
 * manager as the handler for frames, commands, messages, hosting, joining and replays. Typed
 * amounts wait in a queue until UpdateCommands turns each into one command. HandleCommand applies
 * each command and logs it in handled. SaveWorld and LoadWorld share one byte format, used for
 * joiners, record headers and replays. StorePredictableState and RollbackPredictedState copy
 * totals back and forth around predicted frames. CalculateWorldChecksum folds the same sorted
 * totals into a checksum, and OnChecksumCompare counts any replay disagreement in mismatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelviFen;
using BelviFen.Replay;
using BelviFen.Replay.UI;
using BelviFen.Serialization;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// "Add amount to player's total".
    /// </summary>
    public struct AddCommand : INetworkCommand
    {
        /// <summary>
        /// The player whose total changes; UpdateCommands fills it from localPlayer, so each peer's
        /// commands carry its own id.
        /// </summary>
        public ulong player;
        public int amount;
        /// <summary>
        /// Sent with the command, so the receiving side sees the same isPredicted value as the
        /// sender.
        /// </summary>
        public bool predicted;

        public bool isPredicted => predicted;

        /// <summary>
        /// Writes player, amount and predicted in that order. DeserializeFrom must read the same
        /// types in the same order, or every later field is read from the wrong bytes.
        /// </summary>
        public void SerializeTo(ref NetSerializationBuffer buffer)
        {
            buffer.Write(player);
            buffer.Write(amount);
            buffer.WriteBool(predicted);
        }

        public void DeserializeFrom(ref NetDeserializationBuffer buffer)
        {
            player = buffer.Read<ulong>();
            amount = buffer.Read<int>();
            predicted = buffer.ReadBool();
        }
    }

    /// <summary>
    /// A number sent between peers with SendMsg.
    /// </summary>
    public struct ChatMessage : INetworkMessage
    {
        public int value;

        /// <summary>
        /// Writes only value; DeserializeFrom reads it back as an int.
        /// </summary>
        public void SerializeTo(ref NetSerializationBuffer buffer)
        {
            buffer.Write(value);
        }

        public void DeserializeFrom(ref NetDeserializationBuffer buffer)
        {
            value = buffer.Read<int>();
        }
    }

    /// <summary>
    /// The game's part: a world of per-player totals that typed commands add to. One instance per
    /// peer; it is every handler the library calls.
    /// </summary>
    public class Game : MonoBehaviour, ISinglePlayerHandler, ICommandReplayHandler, IHostHandler, IClientHandler,
        ILoadReplayFromFileHandler, INetworkCommandHandler<AddCommand>, INetworkMessageHandler<ChatMessage>
    {
        /// <summary>
        /// Put into every record header this class builds, as gameHeaderBytes.
        /// </summary>
        public static readonly byte[] GameHeader = Encoding.ASCII.GetBytes("example-game-v1");

        /// <summary>
        /// Sorted by player id, so SaveWorld and CalculateWorldChecksum walk entries in the same
        /// order on every peer. Equal totals therefore give equal bytes and equal checksums.
        /// </summary>
        public SortedDictionary<ulong, long> totals = new SortedDictionary<ulong, long>();
        /// <summary>
        /// Only ever appended: one entry per HandleCommand call, with the manager's frame, the
        /// command and whether it ran while predicting.
        /// </summary>
        public readonly List<(int frame, AddCommand cmd, bool predicting)> handled = new List<(int, AddCommand, bool)>();
        public readonly List<int> messages = new List<int>();
        public INetManager manager;
        /// <summary>
        /// The host's id until Join replaces it with the id the host assigned to this client.
        /// </summary>
        public ulong localPlayer = ClientConnection.HOST_ID;
        public bool predictCommands;
        /// <summary>
        /// Raised by OnChecksumCompare for each differing frame; Replay prints it at the end.
        /// </summary>
        public int mismatches;
        /// <summary>
        /// Stays -1 until the first UpdateSimulation copies the manager's frame, which Describe
        /// then shows.
        /// </summary>
        public int frame = -1;
        public DisconnectReason? disconnectReason;

        /// <summary>
        /// Amounts from Type, held until the next UpdateCommands.
        /// </summary>
        private readonly Queue<int> _typed = new Queue<int>();
        /// <summary>
        /// Null until the first StorePredictableState.
        /// </summary>
        private SortedDictionary<ulong, long> _storedTotals;

        /// <summary>
        /// Registers this instance for both AddCommand and ChatMessage and returns it, so
        /// construction and attaching fit in one expression.
        /// </summary>
        public Game Attach(INetManager netManager)
        {
            manager = netManager;
            manager.RegisterCommandHandler<AddCommand>(this);
            manager.RegisterMessageHandler<ChatMessage>(this);
            return this;
        }

        public void Type(int amount)
        {
            _typed.Enqueue(amount);
        }

        /// <summary>
        /// Writes an Int32 count, then a UInt64 key and an Int64 value per entry, in key order. For
        /// example, {1=5} gives 4 + 8 + 8 = 20 bytes. LoadWorld reads exactly this layout.
        /// </summary>
        public byte[] SaveWorld()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(totals.Count);
            foreach (var pair in totals)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
            return stream.ToArray();
        }

        public void LoadWorld(byte[] world)
        {
            var reader = new BinaryReader(new MemoryStream(world));
            // Starts from an empty world, so players missing from the bytes do not survive from
            // the previous state.
            totals = new SortedDictionary<ulong, long>();
            // Reads the count first, then that many key/value pairs; a count of zero or below
            // leaves the world empty.
            for (int count = reader.ReadInt32(); count > 0; count--) totals[reader.ReadUInt64()] = reader.ReadInt64();
        }

        public string Describe()
        {
            return $"frame {frame} totals [{string.Join(" ", totals.Select(t => $"{t.Key}={t.Value}"))}] checksum {CalculateWorldChecksum().worldChecksum}";
        }

        // INetworkHandler
        public void BeginFrame() { }
        public void BeforeCommands() { }
        public void AfterCommands() { }

        public void UpdateSimulation()
        {
            frame = manager.simulationFrame;
        }

        /// <summary>
        /// Drains the whole queue, so every amount typed since the last call goes out in this
        /// frame, in typing order.
        /// </summary>
        public void UpdateCommands()
        {
            while (_typed.Count > 0) manager.QueueCommand(new AddCommand { player = localPlayer, amount = _typed.Dequeue(), predicted = predictCommands });
        }

        public FullChecksumData CalculateWorldChecksum()
        {
            var checksums = new Dictionary<int, uint>();
            // Seed of the running fold; each entry is XORed in and then multiplied by 16777619,
            // wrapping in 32 bits.
            uint worldChecksum = 2166136261;
            foreach (var pair in totals)
            {
                // Mixes key and total in 64 bits, keeps the low 32 and multiplies with wraparound.
                // For example, key 1 and total 5 give 1*31 + 5 = 36, and 36 * 16777619 =
                // 603994284. A negative total wraps through the ulong cast.
                uint entry = (uint)(pair.Key * 31 + (ulong)pair.Value) * 16777619;
                // Per-entry values are keyed by the player id cast to int, next to the combined
                // world value.
                checksums[(int)pair.Key] = entry;
                // Order matters because of the XOR-then-multiply step; the sorted dictionary makes
                // that order the same on every peer.
                worldChecksum = (worldChecksum ^ entry) * 16777619;
            }
            return new FullChecksumData { worldChecksum = worldChecksum, checksums = checksums };
        }

        public void Disconnected(DisconnectReason reason)
        {
            // Kept so the reason is still readable after the session ends.
            disconnectReason = reason;
            Console.WriteLine($"disconnected: {reason}");
        }

        // IRecordableHandler
        public ReplayHeader GetStateForRecord()
        {
            // The world as SaveWorld bytes plus GameHeader; GetSnapshotState returns the same
            // pair.
            return new ReplayHeader { worldStateBytes = SaveWorld(), gameHeaderBytes = GameHeader };
        }

        // IPredictableHandler
        public void PredictAhead() { }

        public void StorePredictableState()
        {
            // Takes a copy rather than a reference, because HandleCommand changes totals in place.
            _storedTotals = new SortedDictionary<ulong, long>(totals);
        }

        public void RollbackPredictedState()
        {
            // Copies the stored state again, so it stays intact if a later rollback goes back to
            // the same point.
            totals = new SortedDictionary<ulong, long>(_storedTotals);
        }

        // IHostHandler: every joiner gets the current world.
        public void OnClientConnected(ClientConnection client)
        {
            // Each joiner gets the world as it is at its connect moment. The cast below holds only
            // while this game is attached to a NetHostManager.
            byte[] world = SaveWorld();
            ((NetHostManager)manager).StartClient(client, world, world.Length);
        }

        public void OnClientDisconnected(ClientConnection client)
        {
            Console.WriteLine($"client {client.id} left");
        }

        /// <summary>
        /// The game needs no handshake of its own, so every client counts as fully connected at
        /// once.
        /// </summary>
        public bool IsClientFullyConnected(ClientConnection client) => true;

        // IClientHandler
        public void OnStateChanged(NetClientState state)
        {
            Console.WriteLine($"client state: {state}");
        }

        // ICommandReplayHandler
        public NetReplayManager replayManager => manager as NetReplayManager;
        public int currentFrame => manager.simulationFrame;

        public ReplayHeader GetSnapshotState() => GetStateForRecord();

        public void OnChecksumCompare(int frame, uint recordingChecksum, uint worldChecksum)
        {
            // Equal checksums pass silently; only a difference is counted and logged.
            if (recordingChecksum == worldChecksum) return;
            mismatches++;
            Debug.LogError($"checksum mismatch at frame {frame}: recorded {recordingChecksum}, replayed {worldChecksum}");
        }

        public void SetChecksumTracingOn(bool value) { }
        public bool ChecksumTracingIsOn() => false;

        // ILoadReplayFromFileHandler
        public void StartLoadReplay(string replayPath)
        {
            // Replays with prediction off and discards the returned manager.
            LoadReplay(File.ReadAllBytes(replayPath), 0);
        }

        /// <summary>
        /// Builds a replay manager, registers the handlers on it and makes it the global manager.
        /// It then hands this game and the bytes to the manager, and loads the recorded world into
        /// totals before ReadyReplay.
        /// </summary>
        public NetReplayManager LoadReplay(byte[] bytes, int predictFrames)
        {
            var replay = new NetReplayManager(NetworkSettings.defaultSettings.framesPerSecond);
            Attach(replay);
            Net.SetManager(replay);
            replay.InitializeReplay(this, bytes);
            replay.LoadHeaderAndWorld(out byte[] world, out _);
            LoadWorld(world);
            // Prediction is switched on only for a positive frame count.
            if (predictFrames > 0) replay.SetPredictionOn(true, predictFrames);
            replay.ReadyReplay();
            return replay;
        }

        // Command and message handlers
        public void HandleCommand(AddCommand cmd, bool predicting)
        {
            // Logged before the total changes, whether or not the command runs while predicting.
            handled.Add((manager.simulationFrame, cmd, predicting));
            // A player with no entry reads as 0, so their first command creates it. For example, a
            // total of 3 plus an amount of -5 stores -2.
            totals.TryGetValue(cmd.player, out long total);
            totals[cmd.player] = total + cmd.amount;
        }

        public void HandleMessage(ChatMessage msg)
        {
            // Kept in arrival order.
            messages.Add(msg.value);
            Console.WriteLine($"message: {msg.value}");
        }
    }
}
