/*
 * Wraps the command queues that drive frame advancement. ClientCmdQueue is a thin layer over a
 * SingleCmdQueue sized from the input buffer. HostCmdQueue sits over HostPlayersCmdQueue and keeps
 * two counters. _largestReadyFrame ends the unbroken run of Ready frames and is recalculated
 * whenever host readiness, received client commands or a disconnect could change it.
 * _prevGivenFrame is the last frame handed out, and callers alternate HasReadyFrame and
 * NextReadyFrame to take frames in order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BelviFen.NetDebug;
using BelviFen.Serialization;
using UnityEngine;

namespace BelviFen
{
    
    [DebuggerDisplay("Frames: [{DebugGetFrames()}]")]
    class ClientCmdQueue
    {
        private SingleCmdQueue _cmdQueue;
        public SingleCmdQueue cmdQueue => _cmdQueue;

        public int readyFrame => _cmdQueue.lastFrame;
        public int curFrame => _cmdQueue.lastFrame;
        
        public int count => _cmdQueue.count;


        public ClientCmdQueue(NetworkSettings settings)
        {
            // One slot more than maxInputBuffer, so a maximum buffer of 4 gives 5 slots.
            _cmdQueue = new SingleCmdQueue(settings.maxInputBuffer + 1);
        }

        public void FastForward(int toFrame)
        {
            _cmdQueue.FastForward(toFrame);
        }

        public void BeginFrame()
        {
            _cmdQueue.BeginFrame();
        }

        public void QueueCommand<T>(T cmd) where T : struct, INetworkCommand
        {
            _cmdQueue.QueueCommand(cmd);
        }

        public void SetReady()
        {
            _cmdQueue.SetReady();
        }

        /// <summary>
        /// Lists frames newest first as frame and status, for example "12: R, 11: NR". Any status
        /// other than Ready or NotReady prints FF.
        /// </summary>
        private string DebugGetFrames()
        {
            string output = "";
            for (int i = 0, count = _cmdQueue.count; i < count; i++)
            {
                if (i != 0) output += ", ";
                output += (_cmdQueue.lastFrame - i) + ": ";
                var state = _cmdQueue.GetState(_cmdQueue.lastFrame - i);
                if (state == FrameStatus.Ready)
                {
                    output += "R";
                }
                else if(state == FrameStatus.NotReady)
                {
                    output += "NR";
                }
                else
                {
                    output += "FF";
                }
            }

            return output;
        }
    }
    
    [DebuggerDisplay("Ready Frame: {readyFrame} Frames: [{DebugGetFrames()}]")]
    class HostCmdQueue
    {
        private HostPlayersCmdQueue _cmdQueue;
        public HostPlayersCmdQueue cmdQueue => _cmdQueue;

        public int readyFrame => _largestReadyFrame;
        public int curFrame => _cmdQueue.lastFrame;
        
        private int _largestReadyFrame = -1;
        private int _prevGivenFrame = -1;

        public HostCmdQueue(NetworkSettings settings)
        {
            // The ring holds twice maxInputBuffer frames, so 4 gives room for 8 frames of client
            // snapshots.
            _cmdQueue = new HostPlayersCmdQueue(settings.maxInputBuffer * 2);
        }

        public void BeginFrame(List<ClientConnection> clients)
        {
            _cmdQueue.BeginHostFrame(clients);
        }

        public void QueueCommand<T>(T cmd) where T : struct, INetworkCommand
        {
            // Create command so everything knows
            _cmdQueue.QueueHostCommand(cmd);
        }

        public void SetReady()
        {
            _cmdQueue.SetHostReady();
            // Host readiness can complete the next frame, so the ready counter is advanced at
            // once.
            UpdateReadyFrame();
        }

        public FrameStatus GetState(int frame)
        {
            return _cmdQueue.GetState(frame);
        }

        public FrameStatus GetClientState(ClientConnection client, int frame)
        {
            int index = _cmdQueue.GetClientIndex(client, frame);
            // NO_CLIENT_INDEX means the client was not in the list captured when the host began this frame.
            if (index == ClientsCmdQueue.NO_CLIENT_INDEX)
            {
                // If the client connection didn't exist when the host began this frame, then they don't exist
                // for this command queue
                return FrameStatus.NotReady;
            }

            return _cmdQueue.GetClientState(index, frame);
        }

        public FrameStatus GetHostState(int frame)
        {
            return _cmdQueue.GetHostState(frame);
        }

        public bool HasFrame(int frame)
        {
            return _cmdQueue.HasFrame(frame);
        }

        public void PopulateCommands(CmdList cmds, int frame)
        {
            _cmdQueue.PopulateCommands(cmds, frame);
        }

        public void QueueClientCommands(ClientConnection client, CommandsSpan cmdsSpan)
        {
            // We get a range of sequential received from index; To the length of the span
            //   E.G: We have received up to index 5 & the range is 2 - 7; Indexes will be: 2,3,4,5,6

            for (int i = 0, count = cmdsSpan.cmdDatas.Count; i < count; i++)
            {
                // Entry i of the span belongs to frame span.frame - i, newest first, so frame 7
                // with 5 entries covers frames 7, 6, 5, 4 and 3.
                int frame = cmdsSpan.frame - i;
                
                FrameCommandData clientCmds = cmdsSpan.cmdDatas[i];

                // Get index into queue for that frame for this client
                // If either of these two check fail, the data must have been received too late
                if (_cmdQueue.HasFrame(frame))
                {
                    int clientIndex = _cmdQueue.GetClientIndex(client, frame);
                    // Frames already Ready for this client are not overwritten, so a repeat of
                    // stored data is ignored and the first copy received stands.
                    if (clientIndex != ClientsCmdQueue.NO_CLIENT_INDEX && _cmdQueue.GetClientState(clientIndex, frame) != FrameStatus.Ready)
                    {
                        // Set commands
                        _cmdQueue.SetClientCommands(clientIndex, clientCmds.commands, frame);
                    }
                }
            }

            // Run once after the whole span, since any of the stored frames may have extended the
            // Ready run.
            UpdateReadyFrame();
        }

        public int GetLastReadyFrameForClient(ClientConnection client)
        {
            // Scans from the newest stored frame back to the oldest and returns the first one this
            // client has filled in. It returns -1 if no frame is Ready for the client or the
            // client is in no stored snapshot.
            for (int i = _cmdQueue.GetMaxFrame(); i >= _cmdQueue.GetMinFrame(); i--)
            {
                int clientIndex = _cmdQueue.GetClientIndex(client, i);
                if (clientIndex != ClientsCmdQueue.NO_CLIENT_INDEX && _cmdQueue.GetClientState(clientIndex, i) == FrameStatus.Ready)
                {
                    return i;
                }
            }

            return -1;
        }
        
        public int GetLastReadyFrameForHost()
        {
            for (int i = _cmdQueue.GetMaxFrame(); i >= _cmdQueue.GetMinFrame(); i--)
            {
                // The same newest-to-oldest scan over the host's own status, returning -1 when no
                // stored frame is Ready.
                if (_cmdQueue.GetHostState(i) == FrameStatus.Ready)
                {
                    return i;
                }
            }

            return -1;
        }

        public bool HasReadyFrame()
        {
            // True while frames up to _largestReadyFrame remain to be handed out. With prev 2 and
            // largest 5, frames 3, 4 and 5 are waiting.
            return _prevGivenFrame < _largestReadyFrame;
        }

        public int NextReadyFrame()
        {
            // No check is made here, so this call should follow a true HasReadyFrame. It returns
            // the frame after the last one given, starting at 0.
            return ++_prevGivenFrame;
        }

        public void ClientDisconnected(ClientConnection client)
        {
            _cmdQueue.ClientDisconnected(client);
            // Removing a client can turn waiting frames Ready, so the counter is recalculated
            // afterwards.
            UpdateReadyFrame();
        }

        private void UpdateReadyFrame()
        {
            while (true)
            {
                int next = _largestReadyFrame + 1;
                // Advances one frame at a time and stops at the first frame that is not stored or
                // is still NotReady. Example: largest 4, frame 5 Ready and frame 6 NotReady leaves
                // it at 5, even if frame 7 is Ready.
                if (!_cmdQueue.HasFrame(next) || _cmdQueue.GetState(next) == FrameStatus.NotReady) break;
                _largestReadyFrame = next;
            }
        }

        /// <summary>
        /// Same format as ClientCmdQueue's display, but each frame shows the combined host and
        /// client status.
        /// </summary>
        private string DebugGetFrames()
        {
            string output = "";
            for (var i = 0; i < _cmdQueue.count; i++)
            {
                if (i != 0) output += ", ";
                output += (_cmdQueue.lastFrame - i) + ": ";
                var state = _cmdQueue.GetState(_cmdQueue.lastFrame - i);
                if (state == FrameStatus.Ready)
                {
                    output += "R";
                }
                else if(state == FrameStatus.NotReady)
                {
                    output += "NR";
                }
                else
                {
                    output += "FF";
                }
            }

            return output;
        }
    }
}
