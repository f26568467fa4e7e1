/*
 * Stores one frame's commands from the connected clients. ClientCmds holds one client's command
 * list and a Ready or NotReady status. ClientsCmdQueue owns one ClientCmds per client in the
 * frame's snapshot and keeps a combined status that turns Ready once every entry is Ready. Both
 * types are pooled: releasing a ClientsCmdQueue also releases each ClientCmds it holds, and each
 * reset clears the fields so the object can serve another frame.
 */
using System.Collections.Generic;
using GGUtil;

namespace BelviFen
{

    class ClientCmds : INetObjectPoolable
    {
        private ClientConnection _client;

        private FrameCommandData _cmds;

        public ClientConnection client => _client;
        public FrameStatus state => _cmds.state;

        #region NetObjectPool
        public bool isInPool { get; set; }
        public GGDisposeSentinel sentinel { get; set; }
        #endregion

        public ClientCmds()
        {
            // Each instance owns its own CmdList, which is created once and cleared on release
            // rather than allocated again.
            _cmds.commands = new CmdList();
            _cmds.state = FrameStatus.NotReady;
            _client = ClientConnection.INVALID;
        }

        public void SetClient(ClientConnection client)
        {
            _client = client;
        }

        public FrameStatus GetQueueState()
        {
            return _cmds.state;
        }

        public void PopulateCommands(CmdList cmdsToPopulate)
        {
            _cmds.commands.CopyTo(cmdsToPopulate);
        }

        #region External functions

        public void SetCommands(CmdList cmds)
        {
            // The caller's list is copied into the owned list, not kept. The entry becomes Ready
            // even when the list is empty.
            cmds.CopyTo(_cmds.commands);
            _cmds.state = FrameStatus.Ready;
        }

        public void ReleasedToPool()
        {
            _cmds.commands.Clear();
            _cmds.state = FrameStatus.NotReady;
            // Resetting the status to NotReady and the client to INVALID lets a pooled instance
            // start a new frame without stale commands.
            _client = ClientConnection.INVALID;
        }

        #endregion
    }
    
    
    class ClientsCmdQueue : INetObjectPoolable
    {
        private List<ClientCmds> _clientCmds = new List<ClientCmds>();

        private FrameStatus _overallState;

        public const int NO_CLIENT_INDEX = -1;
        
        #region NetObjectPool
        
        public bool isInPool { get; set; }
        public GGDisposeSentinel sentinel { get; set; }

        #endregion # NetObjectPool

        #region Get Functions
        public FrameStatus GetQueueState()
        {
            // With no clients, the stored state is ignored and Ready is returned, so a frame
            // captured with nobody connected waits only on the host.
            if (_clientCmds.Count == 0) return FrameStatus.Ready; // If there are no clients, the host is ready to go

            return _overallState;
        }

        public int GetClientIndex(ClientConnection client)
        {
            for (int count = _clientCmds.Count, i = 0; i < count; i++)
            {
                // A linear search that returns NO_CLIENT_INDEX (-1) when the client is absent;
                // HostCmdQueue treats that as the client not belonging to this frame.
                if (_clientCmds[i].client == client) return i;
            }

            return NO_CLIENT_INDEX;
        }

        public FrameStatus GetQueueState(int index)
        {
            VerifyValidIndex(index);
            return _clientCmds[index].GetQueueState();
        }

        #endregion

        #region ExternalFuncs
        
        public void SetCommands(int index, CmdList cmds)
        {
            VerifyValidIndex(index);
            
            _clientCmds[index].SetCommands(cmds);
            
            // The combined state moves to Ready here and in RemoveClient; AddClient and
            // ReleasedToPool set it back to NotReady.
            if (AreAllClientsReady()) _overallState = FrameStatus.Ready; // We usually won't get 0 client counts as the host can always send up commands
        }

        public void PopulateCommands(CmdList cmdsToPopulate)
        {
            // Each client's commands go into the same target list, in snapshot order.
            for (int count = _clientCmds.Count, i = 0; i < count; i++)
            {
                _clientCmds[i].PopulateCommands(cmdsToPopulate);
            }
        }

        // To Pool
        public void ReleasedToPool()
        {
            _overallState = FrameStatus.NotReady;

            // Release our ClientCmds to the object pool
            for (int count = _clientCmds.Count, i = 0; i < count; i++)
            {
                // Child entries go back to their own pool before the list is cleared, so they are
                // not lost.
                NetObjectPool<ClientCmds>.Release(_clientCmds[i]);
            }
            _clientCmds.Clear();
        }

        public int AddClient(ClientConnection client)
        {
            ClientCmds cmd = NetObjectPool<ClientCmds>.Get();
            cmd.SetClient(client);
            _clientCmds.Add(cmd);
            // The new client has no commands yet, so the frame is not ready.
            _overallState = FrameStatus.NotReady;

            // The returned index is the client's position for this frame; for a freshly pooled
            // queue it matches the client's position in the list given to BeginHostFrame.
            return _clientCmds.Count - 1;
        }

        public bool RemoveClient(ClientConnection client)
        {
            int index = GetClientIndex(client);

            if (index != NO_CLIENT_INDEX)
            {
                NetObjectPool<ClientCmds>.Release(NetUtil.UnstableRemoveAt(_clientCmds, index));
                // Removing the last client that was still waiting completes the frame. Example:
                // with three clients, two Ready and the third disconnecting, two Ready entries
                // remain, so the state becomes Ready.
                if (AreAllClientsReady()) _overallState = FrameStatus.Ready; // We could have just set the average state to ready
                return true;
            }

            return false;
        }

        #endregion

        #region Internal functions
        
        bool AreAllClientsReady()
        {
            // An empty list counts as all Ready.
            for (int i = 0; i < _clientCmds.Count; i++)
            {
                if (_clientCmds[i].state != FrameStatus.Ready)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion # Internal Functions

        #region Safety Checks

        /// <summary>
        /// Conditional: unless ENABLE_GG_SAFETY_CHKS is defined, the calls are removed at compile
        /// time and a bad index reaches the list indexer directly.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLE_GG_SAFETY_CHKS")]
        void VerifyValidIndex(int index)
        {
            if (index < 0 || index >= _clientCmds.Count)
            {
                throw new System.IndexOutOfRangeException();
            }
        }
        
        #endregion # Safety Checks
    }
}
