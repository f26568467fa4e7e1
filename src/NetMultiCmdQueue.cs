/*
 * Keeps the host's per-frame command state for a lockstep session. HostPlayersConfirmTracker
 * records, for each connected client, the newest frame that client has confirmed, and reports the
 * lowest of these. HostPlayersCmdQueue pairs a ring of per-frame client snapshots with the host's
 * own SingleCmdQueue. BeginHostFrame adds the slot for a new frame, so client commands for a frame
 * can be stored only after it has run. A frame is Ready once the host and the clients captured for
 * it are Ready, and snapshots pushed out of the ring go back to NetObjectPool.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using BelviFen.Serialization;

namespace BelviFen
{
    class HostPlayersConfirmTracker
    {
        public struct ConfirmationTracker
        {
            public ClientConnection connection;
            public long confirmedFrame;
        }

        public List<ConfirmationTracker> trackers = new List<ConfirmationTracker>();

        public void OnClientConnected(ClientConnection connection)
        {
            var tracker = new ConfirmationTracker();
            tracker.connection = connection;
            // -1 marks a client that has confirmed nothing yet, and it makes
            // GetMinimumConfirmedFrame report -1 while any client is unconfirmed.
            tracker.confirmedFrame = -1;
            
            trackers.Add(tracker);
        }

        public void UpdateConfirmedFrame(ClientConnection connection, CommandsSpan cmds)
        {
            // The confirmed frame is the span's newest frame minus its entry count, so frame 7
            // with 5 entries gives 2. The stored value only ever increases, so an older span that
            // arrives late leaves it untouched.
            long frame = cmds.frame - cmds.cmdDatas.Count;

            for (int i = 0; i < trackers.Count; i++)
            {
                var tracker = trackers[i];
                if(tracker.connection.Equals(connection) == false) continue;
                if (tracker.confirmedFrame < frame)
                {
                    tracker.confirmedFrame = frame;
                    // ConfirmationTracker is a struct, so the changed copy must be written back
                    // into the list or the update is lost.
                    trackers[i] = tracker;
                }
            }
        }
        
        public long GetConfirmedFrameForClient(ClientConnection connection)
        {
            for (int i = 0; i < trackers.Count; i++)
            {
                var tracker = trackers[i];
                if(tracker.connection.Equals(connection) == false) continue;
                return trackers[i].confirmedFrame;
            }

            return -1;
        }

        public long GetMinimumConfirmedFrame()
        {
            // With no trackers, Int64.MaxValue is returned, which is larger than any frame number.
            long minimum = Int64.MaxValue;
            for (int i = 0; i < trackers.Count; i++)
            {
                minimum = Math.Min(minimum, trackers[i].confirmedFrame);
            }

            return minimum;
        }

        public void OnClientDisconnected(ClientConnection connection)
        {
            // We don't care about losing the confirmedFrame value as this IS the only reason for clients not
            //  having /confirmed/ frames
            for (int i = 0; i < trackers.Count; i++)
            {
                var tracker = trackers[i];
                if(tracker.connection.Equals(connection) == false) continue;

                trackers.RemoveAtSwapBack(i);
                // RemoveAtSwapBack moves the last entry into slot i, so i is stepped back to test
                // that moved entry too. This removes every tracker for the connection and does not
                // keep list order.
                i--;
            }
        }
    }
    
    // Queue that's synced with the other clients
    class HostPlayersCmdQueue : Serialization.ISerializableCmdQueue
    {
        private RingBuffer<ClientsCmdQueue> _clientCmds;

        private SingleCmdQueue _hostCmdQueue;

        public int count => _hostCmdQueue.count;

        public int lastFrame => _hostCmdQueue.lastFrame;

        public HostPlayersCmdQueue(int queueSize)
        {
            _clientCmds = new RingBuffer<ClientsCmdQueue>(queueSize);
            _hostCmdQueue = new SingleCmdQueue(queueSize);
        }

        public void BeginHostFrame(List<ClientConnection> clients)
        {
            int count = clients.Count;
            // A pooled snapshot gets one empty entry for each client connected at this moment, so
            // clients that join later are not part of this frame.
            ClientsCmdQueue newList = NetObjectPool<ClientsCmdQueue>.Get();
            for (int i = 0; i < count; i++)
            {
                newList.AddClient(clients[i]);
            }
            var removedQueue = _clientCmds.Add(newList);
            // When Add hands back the oldest snapshot pushed out of the ring, it is returned to
            // the pool for reuse.
            if (removedQueue != null) NetObjectPool<ClientsCmdQueue>.Release(removedQueue);
            
            _hostCmdQueue.BeginFrame();
        }

        public void QueueHostCommand<T>(T cmd) where T : struct, INetworkCommand
        {
            _hostCmdQueue.QueueCommand(cmd);
        }

        public void SetHostReady()
        {
            _hostCmdQueue.SetReady();
        }

        public bool HasFrame(int frame)
        {
            return _clientCmds.HasIndex(frame);
        }

        /// The minimum valid frame we have stored
        public int GetMinFrame()
        {
            // Example: lastIndex 10 with 4 stored frames gives 7, so frames 7 to 10 are available.
            return _clientCmds.lastIndex - _clientCmds.count + 1;
        }

        /// The maximum valid frame we have stored
        public int GetMaxFrame()
        {
            return _clientCmds.lastIndex;
        }

        //
        // Client Functions
        //

        public int GetClientIndex(ClientConnection client, int frame)
        {
            ClientsCmdQueue queue = _clientCmds.Get(frame);
            return queue.GetClientIndex(client);
        }

        public void SetClientCommands(int clientIndex, CmdList cmds, int frame)
        {
            ClientsCmdQueue queue = _clientCmds.Get(frame);
            queue.SetCommands(clientIndex, cmds);
        }

        public FrameStatus GetClientState(int clientIndex, int frame)
        {
            ClientsCmdQueue queue = _clientCmds.Get(frame);
            return queue.GetQueueState(clientIndex);
        }

        public FrameStatus GetHostState(int frame)
        {
            return _hostCmdQueue.GetState(frame);
        }

        // Get Frame State
        public FrameStatus GetState(int frame)
        {
            var hostCmds = _hostCmdQueue.Get(frame);

            var clientCmds = _clientCmds.Get(frame);

            // Only NotReady blocks the frame; any other host state counts as Ready once the
            // clients are Ready.
            if (hostCmds.state == FrameStatus.NotReady ||
                clientCmds.GetQueueState() == FrameStatus.NotReady) return FrameStatus.NotReady;

            return FrameStatus.Ready;
        }

        // Populate
        public void PopulateCommands(CmdList cmds, int frame)
        {
            // The host's commands are written first, then each client's in the order of that
            // frame's snapshot.
            _hostCmdQueue.PopulateCommands(cmds, frame);
            var clientCmds = _clientCmds.Get(frame);
            clientCmds.PopulateCommands(cmds);
        }

        public void ClientDisconnected(ClientConnection client)
        {
            // Iterate backwards through unready frames and remove client
            for (int i = _clientCmds.lastIndex; i >= 0; i--)
            {
                // Safety - If this first check fails(somehow) we are screwed
                if(_clientCmds.HasIndex(i) == false) break;
                ClientsCmdQueue curQueue = _clientCmds.Get(i);
                // Walking back from the newest frame, the client is removed only from frames that
                // are still waiting. The first frame that is missing, already Ready or lacks this
                // client ends the walk, so frames that were already complete keep the client's
                // input.
                if (curQueue.GetQueueState() != FrameStatus.NotReady) break;
                
                if (!curQueue.RemoveClient(client)) break; // This could be faster by passing through the index as we know the order is the same for every client
            }
        }
    }
}
