using System.IO;
using System;
using GGUtil.FileIO;
using BelviFen.Serialization;
using BelviFen;
using UnityEngine;
using Sirenix.Utilities;

namespace BelviFen.Replay {

    /// <summary>
    /// Handles serialization to disk (or memory) of command replays.
    /// Must write both the full (normally) and short replays.
    /// 
    /// Caller must manually initialize the world, then write all frames.
    /// </summary>
    internal class CommandReplayRecorder : IDisposable {

        #region Properties/Fields

        /// <summary>
        /// The newest MAX_REPLAYS files are kept, counting the ones about to be created.
        /// </summary>
        private const int MAX_REPLAYS = 6;
        private const string TIMESTAMP_FORMAT = "yyyy-MM-dd-HH-mm-ss";

        private Stream _fullStream;
        private Stream _shortStream;

        private CommandRecordType _type;
        private bool _includeShortRecord;
        private string _timestamp;

        public Stream recordFullStream => _fullStream; 
        private byte[] _buffer = new byte[1200];

        #endregion
        #region Constructor

        /// <summary>
        /// Create a recorder based off already existing streams.
        /// </summary>
        public CommandReplayRecorder(Stream fullStream) {
            _fullStream = fullStream;
        }

        /// <summary>
        /// Create a recorder based off already existing streams.
        /// </summary>
        public CommandReplayRecorder(Stream fullStream, Stream shortStream = null) {
            _fullStream = fullStream;
            _shortStream = shortStream;
        }

        /// <summary>
        /// Create a recorder based off streams generated from the provided settings.
        /// </summary>
        public CommandReplayRecorder(CommandRecordType type, bool includeShortRecord) {
            this._type = type;
            this._includeShortRecord = includeShortRecord;

            //Add timestamp, and initialize write only streams
            _timestamp = DateTime.Now.ToString(TIMESTAMP_FORMAT);
            InitializeStreams(FileAccessType.WriteOnly, true);
        }

        private void InitializeStreams(FileAccessType accessType, bool deleteExtras) {
            if (_type == CommandRecordType.None)
                throw new System.InvalidOperationException("Can't create recorder of type 'None'!");

            if (_type == CommandRecordType.File) {
                if (deleteExtras) {
                    //Delete extra replays, max is 5 if we want to record another one
                    DeleteExtraReplays(MAX_REPLAYS - 1 - (_includeShortRecord ? 1 : 0));
                }

                //Create files, the replays are currently stored in a hardcoded path
                _fullStream = GGFileIO.OpenStream(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH + NetGlobal.REPLAY_FULL_PREFIX + "-" + _timestamp + ".replay"), accessType);
                if (_includeShortRecord) {
                    _shortStream = GGFileIO.OpenStream(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH + NetGlobal.REPLAY_SHORT_PREFIX + "-" + _timestamp + ".replay"), accessType);
                }
            }
            else if (_type == CommandRecordType.Memory) {
                _fullStream = new MemoryStream();
                if (_includeShortRecord)
                    _shortStream = new MemoryStream();
            }
            else {
                throw new System.ComponentModel.InvalidEnumArgumentException();
            }
        }

        private static void DeleteExtraReplays(int maxSaves) {
            //Get file paths, sort by the timestamp that ends every name (full and short alike), latest first,
            //so deleting from index maxSaves onward drops the oldest files.
            FileIOHandle[] files = GetFileHandles();
            files.Sort((x, y) => GetTimestamp(y).CompareTo(GetTimestamp(x)));

            //Delete all files after maxSaves
            for (int i = maxSaves; i < files.Length; i++) {
                FileIOHandle handle = files[i];   
                Debug.Log("Deleting replay: " + handle.path);
                // A failed delete is logged and skipped so one locked file does not stop
                // recording.
                try {
                    GGFileIO.DeleteFile(handle);
                }
                catch (IOException e) {
                    Debug.LogException(e);
                }
            }
        }

        private static string GetTimestamp(FileIOHandle handle) {
            string name = Path.GetFileNameWithoutExtension(handle.path);
            return name.Substring(Math.Max(0, name.Length - TIMESTAMP_FORMAT.Length));
        }

        public static FileIOHandle[] GetFileHandles() {
            return GGFileIO.GetFileHandles(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH));
        }


        #endregion

        #region Core Functions

        public void Dispose() {
            if (_fullStream != null) { 
                _fullStream.Flush();
                _fullStream.Close();
                _fullStream.Dispose();
                _fullStream = null;
            }
            if (_shortStream != null) { 
                _shortStream.Flush();
                _shortStream.Close();
                _shortStream.Dispose();
                _shortStream = null;
            }
        }

        /// <summary>
        /// Pauses recording to record streams, but does not create new streams.
        /// Use when saving a replay.
        /// </summary>
        public void PauseRecording() {
            // File streams are closed but the file names are kept, so ResumeRecording can reopen
            // the same files; memory streams stay open, as their data lives only in them.
            if (_type == CommandRecordType.File) Dispose();
        }

        /// <summary>
        /// Resumes recording to record streams, but does not create new streams.
        /// Use when finished saving a replay.
        /// </summary>
        public void ResumeRecording() {
            // Files are reopened for read and write without deleting others, then each stream
            // moves to its end to append.
            if (_type == CommandRecordType.File) InitializeStreams(FileAccessType.ReadWrite, false);
            _fullStream.Seek(_fullStream.Length, SeekOrigin.Begin);
            if (_shortStream != null) _shortStream.Seek(_shortStream.Length, SeekOrigin.Begin);
        }

        /// <summary>
        /// Write given state. Expects the world to be already finalized and serialized.
        /// </summary>
        internal void WriteState(ReplayHeader state, int worldFrame, uint worldChecksum) {
            WriteStateToRecords(state, worldFrame, worldChecksum, false);
        }

        /// <summary>
        /// Clears current short record and writes given state to short record only.
        /// </summary>
        internal void ResetShortRecord(ReplayHeader state, int worldFrame, uint worldChecksum) {
            if(_shortStream != null) {
                _shortStream.Flush();
                // The short record is cut to empty, then only it gets the new state; the full
                // record keeps its history.
                _shortStream.SetLength(0);
                WriteStateToRecords(state, worldFrame, worldChecksum, true);
            }
        }

        /// <summary>
        /// Write state to full, or optionally only to short record. Used in ResetShortRecord, or WriteState.
        /// </summary>
        private void WriteStateToRecords(ReplayHeader state, int worldFrame, uint worldChecksum, bool writeToShortOnly) {
            var replayBuffer = new NetSerializationBuffer(_buffer, NetSerializationMode.Byte);

            //Write game header first, then world header
            replayBuffer.Write(state.gameHeaderBytes.Length);
            replayBuffer.WriteBytes(state.gameHeaderBytes);

            CommandReplayWorldHeader worldHeader = default(CommandReplayWorldHeader);
            worldHeader.worldSize = state.worldStateBytes.Length;

            // Frames below -1 are clamped to -1 when stored.
            worldHeader.worldFrame = Mathf.Max(worldFrame, -1);
            worldHeader.worldChecksum = worldChecksum;

            replayBuffer.Write(worldHeader);

            //Write data to streams, need to then write world data 
            if (!writeToShortOnly) {
                _fullStream.Write(replayBuffer.buffer, 0, replayBuffer.bytesWritten);
                // World bytes are written straight from the state after the header, not through
                // _buffer, so they have no effect on its size.
                _fullStream.Write(state.worldStateBytes, 0, worldHeader.worldSize);
                _fullStream.Flush();
            }
            if (_shortStream != null) {
                _shortStream.Write(replayBuffer.buffer, 0, replayBuffer.bytesWritten);
                _shortStream.Write(state.worldStateBytes, 0, worldHeader.worldSize);
                _shortStream.Flush();
            }

            // The buffer may have grown while writing, so the grown array is kept for the next
            // write.
            _buffer = replayBuffer.buffer;
        }

        /// <summary>
        /// Write next frame of input commands.
        /// </summary>
        internal void WriteNextFrame(CmdList cmds, uint lastFrameChecksum) {
            var replayBuffer = new NetSerializationBuffer(_buffer, NetSerializationMode.Byte);

            //Begin new frame with serialized commands
            var dataHeader = new CommandReplayDataHeader() { type = CommandReplayDataType.Frame };
            replayBuffer.Write(dataHeader);

            CommandReplayFrameHeader frameHeader = new CommandReplayFrameHeader();
            frameHeader.lastFrameChecksum = lastFrameChecksum;
            // The count must match the loop below, since LoadCmds reads exactly this many
            // commands.
            frameHeader.cmdCount = cmds.count;
            replayBuffer.Write(frameHeader);

            for (int i = 0; i < cmds.count; i++) {
                INetDataWrapper cmd = cmds.GetCmd(i);
                // Each command is preceded by its type tag so LoadCmds can create the right
                // wrapper.
                replayBuffer.Write(cmd.dataType);
                cmd.SerializeTo(ref replayBuffer);
            }

            //Write serialized data, must be flushed in case replayMem is already open
            _fullStream.Write(replayBuffer.buffer, 0, replayBuffer.bytesWritten);
            _fullStream.Flush();
            if (_shortStream != null) {
                _shortStream.Write(replayBuffer.buffer, 0, replayBuffer.bytesWritten);
                _shortStream.Flush();
            }

            _buffer = replayBuffer.buffer;
        }

        /// <summary>
        /// Ends the current record, writing a final frame checksum. After this, no more cmds can be written.
        /// </summary>
        internal void EndRecord(uint lastFrameChecksum) {
            var replayBuffer = new NetSerializationBuffer(_buffer, NetSerializationMode.Byte);
            // LoadCmds stops at this marker, so anything written after it is not read back.
            var dataHeader = new CommandReplayDataHeader() { type = CommandReplayDataType.End };
            replayBuffer.Write(dataHeader);

            CommandReplayEndHeader endHeader = new CommandReplayEndHeader();
            endHeader.lastFrameChecksum = lastFrameChecksum;
            replayBuffer.Write(endHeader);

            //Write serialized data, must be flushed in case replayMem is already open
            _fullStream.Write(replayBuffer.buffer, 0, replayBuffer.bytesWritten);
            _fullStream.Flush();

            if (_shortStream != null) {
                _shortStream.Write(replayBuffer.buffer, 0, replayBuffer.bytesWritten);
                _shortStream.Flush();
            }

            _buffer = replayBuffer.buffer;
        }

        #endregion

        #region Memory Access
        internal byte[] GetFullRecordBytes() {
            // Only memory records can hand back their bytes; file records throw.
            if (_fullStream is MemoryStream memStream) {
                return memStream.ToArray();
            }
            else {
                throw new InvalidOperationException($"Cannot get bytes of record of type ${_type} ");
            }
        }
        #endregion

    }
}
