/*
 * Reads a replay byte stream in order: game header bytes, a world snapshot with its frame and
 * checksum, then a series of frame records, each holding commands, ending at an End record.
 * LoadHeaderAndWorld must run before LoadCmds, because both read from the same buffer and each
 * continues where the previous read stopped. Frames are stored in order in a list, and the first
 * list entry is the frame right after the world frame.
 */
using GGUtil;
using BelviFen.Serialization;
using System.Collections.Generic;

namespace BelviFen.Replay {
    /// <summary>
    /// Data structure storing information about a replay. Has all methods to generate 
    /// data for a new game and uses all data structure to rewind a game.
    /// </summary>
    internal class CommandReplayRecord {

        #region Properties/Fields
        private CommandReplayWorld _world;
        private List<CommandReplayFrame> _frames = new List<CommandReplayFrame>();

        private byte[] _gameHeaderBytes;
        /// <summary>
        /// Read position is shared by both load methods.
        /// </summary>
        private NetDeserializationBuffer _buffer;
        private int _bufferLength;

        internal int worldFrame => _world.worldFrame;
        internal uint worldChecksum => _world.worldChecksum;
        
        /// <summary>
        /// Highest saved frame number in the record.
        /// </summary>
        internal int finalFrame => _world.worldFrame + _frames.Count;
        internal int numOfFrames => _frames.Count;
        internal byte[] world => _world.worldData;
        internal byte[] gameHeader => _gameHeaderBytes;
        #endregion

        #region Constructor
        /// <summary>
        /// The input is copied, so later changes to the caller's array do not affect a load in
        /// progress.
        /// </summary>
        public CommandReplayRecord(byte[] bytes) {
            byte[] copyBytes = new byte[bytes.Length];
            MemUtil.MemCpy(copyBytes, bytes, bytes.Length);
            _buffer = new NetDeserializationBuffer(copyBytes, NetSerializationMode.Byte);
            _bufferLength = copyBytes.Length;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Loads the header and world data. Use to quickly start a replay without
        /// having to preload the entire replay.
        /// </summary>
        public void LoadHeaderAndWorld() {
            int gameHeaderSize = _buffer.Read<int>();
            // Size is checked before allocating, so a corrupt or negative length throws
            // InvalidDataException instead of creating an oversized array or reading past the end.
            EnsureAvailable(gameHeaderSize);
            _gameHeaderBytes = new byte[gameHeaderSize];
            _buffer.ReadBytes(_gameHeaderBytes, _gameHeaderBytes.Length);

            var worldHeader = _buffer.Read<CommandReplayWorldHeader>();
            EnsureAvailable(worldHeader.worldSize);
            _world.worldData = new byte[worldHeader.worldSize];
            _buffer.ReadBytes(_world.worldData, worldHeader.worldSize);
            _world.worldChecksum = worldHeader.worldChecksum;
            _world.worldFrame = worldHeader.worldFrame;
        }

        /// <summary>
        /// Loads all frames and frame data from a byte buffer. Use to preload entire replay. This
        /// also loads in cmds.
        /// </summary>
        public void LoadCmds() {
            // The loop also stops if the data runs out before an End record; the last frame then
            // keeps hasChecksum false.
            while (!_buffer.isDone) {
                CommandReplayDataHeader dataHeader = _buffer.Read<CommandReplayDataHeader>();

                if (dataHeader.type == CommandReplayDataType.Frame) {
                    CommandReplayFrameHeader frameHeader = _buffer.Read<CommandReplayFrameHeader>();

                    CommandReplayFrame frame = new CommandReplayFrame();
                    frame.cmds = new CmdList();
                    // A negative count is rejected before the loop.
                    if (frameHeader.cmdCount < 0)
                        throw new System.IO.InvalidDataException("Invalid command count in replay data.");
                    for (int i = 0; i < frameHeader.cmdCount; i++) {
                        if (_buffer.isDone)
                            throw new System.IO.InvalidDataException("Replay data ended before all commands were read.");
                        var type = _buffer.Read<NetDataType>();
                        // The type tag read just before picks which wrapper is created to
                        // deserialize the command that follows it.
                        INetDataWrapper msg = NetDataWrapperFactory.GetData(type, false);
                        msg.DeserializeFrom(ref _buffer);

                        frame.cmds.AddCmd(msg);
                    }

                    // A frame header carries the checksum of the frame before it, so it is stored
                    // on the last saved frame; with frames 11 and 12 loaded, frame 13's header
                    // supplies 12's checksum. The entry is copied out and written back so the
                    // change reaches the list even if it is a value type.
                    if (_frames.Count > 0) {
                        CommandReplayFrame prevFrame = _frames[(_frames.Count - 1)];
                        prevFrame.hasChecksum = true;
                        prevFrame.checksum = frameHeader.lastFrameChecksum;
                        _frames[(_frames.Count - 1)] = prevFrame;
                    }

                    _frames.Add(frame);
                }
                else if (dataHeader.type == CommandReplayDataType.End) {
                    CommandReplayEndHeader endHeader = _buffer.Read<CommandReplayEndHeader>();

                    // The End record supplies the checksum for the final frame.
                    if (_frames.Count > 0) {
                        CommandReplayFrame prevFrame = _frames[(_frames.Count - 1)];
                        prevFrame.hasChecksum = true;
                        prevFrame.checksum = endHeader.lastFrameChecksum;
                        _frames[(_frames.Count - 1)] = prevFrame;
                    }
                    break;
                }
                else {
                    // Any other record type is treated as corrupt data.
                    throw new System.ComponentModel.InvalidEnumArgumentException();
                }
            }
        }

        internal CmdList GetCmds(int frame) {
            return _frames[GetFrameIndex(frame)].cmds;
        }

        internal bool HasChecksum(int frame) {
            return _frames[GetFrameIndex(frame)].hasChecksum;
        }

        internal uint GetChecksum(int frame) {
            return _frames[GetFrameIndex(frame)].checksum;
        }

        /// <summary>
        /// Maps a game frame to a list index: with worldFrame 10, frame 11 gives 0, and with three
        /// frames finalFrame is 13, giving index 2; frames outside this range make the list indexer
        /// throw.
        /// </summary>
        private int GetFrameIndex(int frame) {
            return frame - worldFrame - 1;
        }

        private void EnsureAvailable(int size) {
            if (size < 0 || size > _bufferLength - _buffer.bytesRead)
                throw new System.IO.InvalidDataException("Invalid section size in replay data.");
        }
        #endregion
    }
}
