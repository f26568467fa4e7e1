/*
 * Keeps one source's commands per frame in a ring buffer of FrameCommandData whose command lists
 * come from a pool and go back to it when the ring overwrites an entry. A frame opens with
 * BeginFrame as NotReady, gathers commands through QueueCommand, and closes with SetReady.
 * Commands queued when no frame is open, or when the newest frame is already Ready or
 * FastForwarded, wait in a side list and are added to the next frame marked Ready. FastForward
 * fills skipped frames with empty entries so they read as not NotReady.
 */
using System.Collections.Generic;
using BelviFen.Serialization;


namespace BelviFen
{
	internal class SingleCmdQueue : ISerializableCmdQueue
	{
		private List<INetDataWrapper> _outOfFrameMsgs = new List<INetDataWrapper>();
		private RingBuffer<FrameCommandData> _cmdQueue;

		public int lastFrame { get { return _cmdQueue.lastIndex; } }
		public int count { get { return _cmdQueue.count; } }

		public SingleCmdQueue(int ringBufferSize)
		{
			_cmdQueue = new RingBuffer<FrameCommandData>(ringBufferSize);
		}

		public void FastForward(int toFrame)
		{
			var cmd = new FrameCommandData();
			cmd.state = FrameStatus.FastForwarded;
			// Fills every frame from lastIndex up to toFrame with empty command lists marked
			// FastForwarded, so the state checks treat them as not NotReady. As in BeginFrame, the
			// lists of entries pushed out of the ring go back to the pool.
			for (var x = _cmdQueue.lastIndex; x < toFrame; x++)
			{
				// The same struct value is reused each pass, but each frame gets its own pooled
				// list; the loop adds toFrame - lastIndex entries.
				cmd.commands = NetObjectPool<CmdList>.Get();
				var dropped = _cmdQueue.Add(cmd);
				if (dropped.commands != null)
				{
					NetObjectPool<CmdList>.Release(dropped.commands);
				}
			}
		}

		public FrameCommandData Get(int frame)
		{
			return _cmdQueue.Get(frame);
		}

		public bool HasFrame(int frame)
		{
			return _cmdQueue.HasIndex(frame);
		}

		public void BeginFrame()
		{
			var cmd = new FrameCommandData();
			cmd.commands = NetObjectPool<CmdList>.Get();
			cmd.state = FrameStatus.NotReady;
			var dropped = _cmdQueue.Add(cmd);
			if (dropped.commands != null)
			{
				NetObjectPool<CmdList>.Release(dropped.commands);
				dropped.commands = null;
			}
		}

		public void QueueCommand<T>(T cmdMsg) where T : struct, INetworkCommand
		{
			var wrapper = NetDataWrapperFactory.GetData<T>(true);
			wrapper.data = cmdMsg;
			// lastIndex -1 means no frame has begun, so the command waits with those that arrived
			// after the newest frame was closed.
			if (_cmdQueue.lastIndex == -1 || IsQueueReady())
			{
				_outOfFrameMsgs.Add(wrapper);
				return;
			}
			var cmd = _cmdQueue.Get(_cmdQueue.lastIndex);
			cmd.commands.AddCmd(wrapper);
			// The changed entry is written back to the newest slot with Set.
			_cmdQueue.Set(cmd, _cmdQueue.lastIndex);
		}

		public void SetReady()
		{
			// Marks the newest frame Ready and moves the waiting commands into it after those
			// queued while it was open.
			var cmd = _cmdQueue.Get(_cmdQueue.lastIndex);
			cmd.state = FrameStatus.Ready;
			var count = _outOfFrameMsgs.Count;
			for (var x = 0; x < count; x++)
			{
				cmd.commands.AddCmd(_outOfFrameMsgs[x]);
			}
			_outOfFrameMsgs.Clear();
			_cmdQueue.Set(cmd, _cmdQueue.lastIndex);
		}

		public bool IsQueueReady()
		{
			return _cmdQueue.Get(_cmdQueue.lastIndex).state != FrameStatus.NotReady;
		}

		public FrameStatus GetState(int frame)
		{
			return _cmdQueue.Get(frame).state;
		}

		public void PopulateCommands(CmdList msgs, int frame)
		{
			// Copies the frame's commands into the caller's list, so the pooled list stays owned
			// by the ring.
			_cmdQueue.Get(frame).commands.CopyTo(msgs);
		}
	}
}
