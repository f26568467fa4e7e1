/*
 * Writes and reads network data in a fixed bit layout on NetSerializationBuffer and
 * NetDeserializationBuffer. A message wrapper is written as its type id followed by its payload.
 * Checksums are written as a list of types followed by per-frame values. Commands are written as a
 * run of frames walking backward from a start frame. Each Deserialize method reads exactly the
 * order its Serialize counterpart writes, and wrappers it reads come from the pooled factory. A
 * reflection check, cached per type, tests whether a struct can be serialized directly.
 */
using UnityEngine;
using GGUtil;
using BelviFen.Serialization;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;

namespace BelviFen
{
    public static class NetSerializationUtil
    {
        internal const byte TRUE = 1;
        internal const byte FALSE = 0;

        public static int GetBitsForInt(int num)
        {
            // Bits needed to hold values 0..num. For example, num = 5 gives NextPowerOfTwo(6) = 8
            // and log2 8 = 3 bits; num = 7 also gives 3, and num = 0 gives 0.
            return Mathf.RoundToInt(Mathf.Log(Mathf.NextPowerOfTwo(num + 1), 2));
        }

        internal static void SerializeMessageWrapper(INetDataWrapper wrapper, ref NetSerializationBuffer buffer)
        {
            // The type id goes first because DeserializeMessageWrapper reads it to pick the
            // wrapper before reading the payload.
            buffer.Write(wrapper.dataType);
            wrapper.SerializeTo(ref buffer);
        }

        internal static INetDataWrapper DeserializeMessageWrapper(ref NetDeserializationBuffer buffer)
        {
            // Unknown or unregistered ids throw NetworkInvalidMessageException from the factory.
            // The returned wrapper is pooled, so the caller takes ownership of it.
            var wrapper = NetDataWrapperFactory.GetData(buffer.Read<NetDataType>());

            wrapper.DeserializeFrom(ref buffer);

            return wrapper;
        }

        //==================================================================
        // Debug serialization

        private static Dictionary<Type, bool> _typesVerified = new Dictionary<Type, bool>();

        internal static bool VerifyDirectSerializable<T>()
        {
            return VerifyDirectSerializable(typeof(T));
        }

        internal static bool VerifyDirectSerializable(Type type)
        {
            bool result;
            // Results are cached per type, so a type's failure is logged only on the first check.
            if (!_typesVerified.TryGetValue(type, out result))
            {
                result = true;
                VerifyDirectSerializableHelper(type, type, ref result);
                _typesVerified[type] = result;
            }
            return result;
        }

        private static void VerifyDirectSerializableHelper(Type originalType, Type type, ref bool result)
        {
            // Classes, interfaces and INetSerializable implementers fail immediately, with no
            // field scan.
            if (type.IsClass)
            {
                NetLog.LogError("Verifying " + originalType.Name + " FAILED - " + type.Name + " is a class!");
                result = false;
                return;
            }
            if (type.IsInterface)
            {
                NetLog.LogError("Verifying " + originalType.Name + " FAILED - " + type.Name + " is an interface!");
                result = false;
                return;
            }
            if (typeof(INetSerializable).IsAssignableFrom(type))
            {
                NetLog.LogError("Verifying " + originalType.Name + " FAILED - " + type.Name + " implements INetSerializable!");
                result = false;
                return;
            }

            // Scans instance fields of every visibility, including the compiler-generated backing
            // fields of auto-properties.
            var fields = type.GetFields(BindingFlags.Instance
                                      | BindingFlags.Public
                                      | BindingFlags.NonPublic);

            for (int i = 0; i < fields.Length; i++)
            {
                // Pointer fields, including IntPtr and UIntPtr, mark failure without returning, so
                // every such field is logged.
                if (IsPointer(fields[i].FieldType))
                {
                    NetLog.LogError("Verifying " + originalType.Name + " FAILED - " + type.Name + " has a pointer field " + fields[i].FieldType.Name + "!");
                    result = false;
                }
                else if (fields[i].FieldType.IsValueType && !fields[i].FieldType.IsPrimitive && !fields[i].FieldType.IsEnum)
                {
                    VerifyDirectSerializableHelper(originalType, fields[i].FieldType, ref result);
                }
            }
        }

        internal static bool IsPointer(Type type)
        {
            return type.IsPointer || type == typeof(IntPtr) || type == typeof(UIntPtr);
        }

        //==============================================
        // utility methods for internal use

        internal static void SerializeChecksums(List<FullChecksumData> allChecksumData, ref NetSerializationBuffer buffer)
        {
            // The type list is taken from the first entry, so the list must not be empty. Every
            // entry's dictionary must enumerate its types in that same order, because the reader
            // pairs each frame's j-th checksum with the j-th type. The reader takes its counts
            // from a MismatchHeader, not from this stream.
            foreach (var checksumKey in allChecksumData[0].checksums)
            {
                var typeHeader = new ChecksumTypeHeader() { checksumType = checksumKey.Key };
                buffer.Write(typeHeader);
            }

            foreach (var fullChecksumData in allChecksumData)
            {
                // Each frame writes its frame header and then one checksum per type.
                var frameHeader = new ChecksumFrameHeader() { checksumFrame = fullChecksumData.frame };
                buffer.Write(frameHeader);

                foreach (var checksumData in fullChecksumData.checksums)
                {
                    var checksumHeader = new ChecksumHeader() { checksum = checksumData.Value };
                    buffer.Write(checksumHeader);
                }
            }
        }

        internal static void SerializeCommands(
            SerializationCommandData cmdsData,
            ref NetSerializationBuffer buffer,
            int numOfFrames)
        {
            var cmdQueue = cmdsData.cmdQueue;
            var startFrame = cmdsData.startFrame;

            // startFrame is written as read back by DeserializeCommands with Read<int>. The frame
            // count goes out as a single byte, so it must fit in 0..255.
            buffer.Write(startFrame);
            buffer.Write((byte)numOfFrames);

            // Stops the backward walk at frame 0. For example, startFrame 2 and numOfFrames 5 give
            // maxFrames 3, covering frames 2, 1 and 0.
            var maxFrames = Mathf.Min(startFrame + 1, numOfFrames);
            var actualFramesCount = 0;
            var startBitPosition = buffer.bitPosition;

            try
            { 
                for (int i = 0; i < maxFrames; i++)
                {
                    var frame = startFrame - i;
                    var state = cmdQueue.GetState(frame);
                    // The walk ends at the first frame that is not Ready, so only a contiguous run
                    // of Ready frames back from startFrame is sent.
                    if (state != FrameStatus.Ready)
                    {
                        break;
                    }

                    var cmdList = NetObjectPool<CmdList>.Get();

                    cmdQueue.PopulateCommands(cmdList, frame);

                    var numOfCmdsInFrame = cmdList.count;
                    var frameHeader = new FrameCommandHeader()
                    {
                        state = FrameCommandState.Normal,
                        numOfCmds = (byte)numOfCmdsInFrame,
                    };
                    buffer.Write(frameHeader);

                    for (int j = 0; j < numOfCmdsInFrame; j++)
                    {
                        var cmd = cmdList.GetCmd(j);
                        // Each command is written as its type id followed by its payload, the same
                        // per-wrapper layout SerializeMessageWrapper uses.
                        buffer.Write(cmd.dataType);
                        cmd.SerializeTo(ref buffer);
                    }

                    // The list is cleared before going back to the pool, so the next Get does not
                    // see this frame's commands.
                    cmdList.Clear();
                    NetObjectPool<CmdList>.Release(cmdList);
                    actualFramesCount++;
                }

                // A None header marks an early end. In the example above, 3 frames out of 5 are
                // followed by a None header; when all requested frames are written, no terminator
                // is added and the reader stops by count.
                if (actualFramesCount < numOfFrames)
                {
                    var frameHeader = new FrameCommandHeader()
                    {
                        state = FrameCommandState.None,
                    };
                    buffer.Write(frameHeader);
                }
            }
            catch(NetworkBufferFullException)
            {
                // Rebuilds a description of every frame in the range, with the command type names
                // of Ready frames, and logs it as one error. The exception is then rethrown,
                // leaving the partly written buffer as it is.
                var log = string.Format("BUFFER FULL EXCEPTION - Starting position: {0}\n", startBitPosition);

                for (int i = 0; i < maxFrames; i++)
                {
                    var frame = startFrame - i;
                    var state = cmdQueue.GetState(frame);
                    log += string.Format("  Frame: {0}\n", frame);

                    if (state == FrameStatus.Ready)
                    {
                        var cmdList = NetObjectPool<CmdList>.Get();

                        cmdQueue.PopulateCommands(cmdList, frame);

                        for (int j = 0; j < cmdList.count; j++)
                        {
                            var cmd = cmdList.GetCmd(j);
                            log += "    CMD: " + GGUtil.TypeUtil.GetFriendlyTypeName(cmd.dataType.type) + "\n";
                        }

                        cmdList.Clear();
                        NetObjectPool<CmdList>.Release(cmdList);
                    }
                }

                NetLog.LogError(log);
                throw;
            }
        }

        /// <summary>
        /// Reads numberOfTypes type ids, then numberOfChecksums frames, each holding one checksum
        /// per type in that order. A repeated type id makes Dictionary.Add throw.
        /// </summary>
        internal static void DeserializeChecksums(ref NetDeserializationBuffer buffer, out List<FullChecksumData> checksums, MismatchHeader mismatchHeader)
        {
            checksums = new List<FullChecksumData>();

            // deserialize the checksum types
            var types = new int[mismatchHeader.numberOfTypes];
            for (int i = 0; i < mismatchHeader.numberOfTypes; i++)
            {
                var typeHeader = buffer.Read<ChecksumTypeHeader>();
                types[i] = typeHeader.checksumType;
            }

            // then the frames & their checksums
            for (int i = 0; i < mismatchHeader.numberOfChecksums; i++)
            {
                var frameHeader = buffer.Read<ChecksumFrameHeader>();

                var fullChecksumData = new FullChecksumData
                {
                    frame = frameHeader.checksumFrame,
                    checksums = new Dictionary<int, uint>(),
                };

                for (int j = 0; j < mismatchHeader.numberOfTypes; j++)
                {
                    var checksumHeader = buffer.Read<ChecksumHeader>();
                    fullChecksumData.checksums.Add(types[j], checksumHeader.checksum);
                }

                checksums.Add(fullChecksumData);
            }
        }

        internal static void DeserializeCommands(ref NetDeserializationBuffer buffer, CommandsSpan cmdsResult)
        {
            // Reads in the same order SerializeCommands writes: an int start frame, then a byte
            // frame count.
            var startFrame = buffer.Read<int>();
            var numFrames = buffer.Read<byte>();

            // Entries are added in descending frame order, so cmdDatas[i] holds frame startFrame -
            // i.
            cmdsResult.frame = startFrame;
            for (int i = 0; i < numFrames; i++)
            {
                // short circuit
                if (!buffer.CanRead<FrameCommandHeader>())
                {
                    break;
                }

                var frameCmdHeader = buffer.Read<FrameCommandHeader>();
                // A None header ends the run early, matching the terminator SerializeCommands
                // writes when it has fewer Ready frames than requested.
                if (frameCmdHeader.state == FrameCommandState.None)
                {
                    break;
                }

                var frameCmdData = new FrameCommandData()
                {
                    state = FrameStatus.Ready,
                };

                // Both the list and the wrappers in it are pooled, and ownership passes to
                // cmdsResult.
                var cmdList = NetObjectPool<CmdList>.Get();

                var numCmds = frameCmdHeader.numOfCmds;
                for (int j = 0; j < numCmds; j++)
                {
                    var wrapper = NetDataWrapperFactory.GetData(buffer.Read<NetDataType>());
                    wrapper.DeserializeFrom(ref buffer);

                    cmdList.AddCmd(wrapper);
                }
                frameCmdData.commands = cmdList;
                cmdsResult.cmdDatas.Add(frameCmdData);
            }
        }
    }
}
