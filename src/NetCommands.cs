using System.Collections.Generic;
using GGUtil;
using System.Diagnostics;

namespace BelviFen
{
	/// <summary>
	/// Per-frame command history kept in a ring buffer indexed by frame number. Frames that fall
	/// out of the buffer release their CmdList back to the pool.
	/// </summary>
	[DebuggerDisplay( "Frames: [{DebugGetFrames()}]" )]
    internal class NetCommands
    {
        private RingBuffer<FrameCommandData> _commands;
		public int curFrame => _commands.lastIndex;
		public int frameCount => _commands.count;

		public NetCommands(int framesCapacity)
		{
			_commands = new RingBuffer<FrameCommandData>(framesCapacity);
		}

        /// <summary>
        /// Copies cmds into a new pooled list, so the caller keeps ownership of cmds.
        /// </summary>
        public void CommandsReceived(CmdList cmds, int frame)
        {
            FrameCommandData cmdData = default(FrameCommandData);
            cmdData.state = FrameStatus.Ready;
            cmdData.commands = NetObjectPool<CmdList>.Get();
            cmds.CopyTo(cmdData.commands);

			SetFrameCommandDatas(cmdData, frame);
		}

		/// <summary>
		/// Fills every frame after the latest up to toFrame as FastForwarded with no commands. If
		/// toFrame is not past the latest frame, nothing is added.
		/// </summary>
		public void FastForwardCommands(int toFrame)
        {
            int addCount = toFrame - _commands.lastIndex;
            FrameCommandData cmdData = default(FrameCommandData);
            cmdData.state = FrameStatus.FastForwarded;
            for (int i = 0; i < addCount; ++i) {
				// Add hands back the entry it evicted; its pooled list must be released here or it
				// leaks.
				var returned = _commands.Add(cmdData);
				if (returned.commands != null) {
					NetObjectPool<CmdList>.Release(returned.commands);
					returned.commands = null;
				}
			}
        }

		/// <summary>
		/// Sets frameCommand data and adds NotReady Frames if needed. If a NotReady frame is missed then 
		/// it stays that way because they are replaced from closest to furthest
		/// </summary>
		private void SetFrameCommandDatas(FrameCommandData command, int setToFrame) {
			// Add all NotReady frames if buffer hasn't been filled
			for (int i = _commands.lastIndex; i < setToFrame; ++i) {
				// Gap frames are placeholders until their commands arrive.
				FrameCommandData cmdData = default(FrameCommandData);
				cmdData.state = FrameStatus.NotReady;
				var returned = _commands.Add(cmdData);

				if (returned.commands != null) {
					NetObjectPool<CmdList>.Release(returned.commands);
					returned.commands = null;
				}
			}
			// Replaces NotReady or adds new command.
			var overwrittenReturn = _commands.Set(command, setToFrame);
			if(overwrittenReturn.commands != null) {
				NetObjectPool<CmdList>.Release(overwrittenReturn.commands);
				overwrittenReturn.commands = null;
			}
		}

		/// <summary>
		/// Scans from newest to oldest across the held frames. Returns -1 when no Ready frame is in
		/// the buffer.
		/// </summary>
		public int GetLastReadyFrame()
        {
            int startFrame = _commands.lastIndex;
            for (int i = 0; i < _commands.count; ++i)
            {
                if (GetFrameStatus(startFrame - i) == FrameStatus.Ready)
				{
					return startFrame - i;
				}
            }

			return -1;
        }

		public FrameStatus GetFrameStatus(int frame) {
			// If requested frame is past the latest, then it's not ready!
			// This is because we haven't commited that frame sequence yet!
			if(frame > _commands.lastIndex) {
				return FrameStatus.NotReady;
			}
			return _commands.Get(frame).state;
		}

		/// <summary>
		/// Will return false if the target frame has already been lost.
		/// </summary>
		public bool TryGetFrameStatus(int frame, out FrameStatus status) {
			// If frame <= _commands.lastIndex and that spot in the ring buffer isn't held anymore, we have dropped those frames.
			if(frame <= _commands.lastIndex && !_commands.HasIndex(frame)) {
				status = FrameStatus.NotReady;
				return false;
			}
			status = GetFrameStatus(frame);
			return true;
		}

		/// <summary>
		/// Returns null for NotReady and FastForwarded frames, because those never get a list.
		/// </summary>
		public CmdList GetCommands(int frame) {
			return _commands.Get(frame).commands;
		}

		private string DebugGetFrames() {
			string str = "";
			for(int i = 0, len = _commands.count; i < len; ++i) {
				if(i != 0) {
					str += ", ";
				}
				str += (_commands.lastIndex - i) + ": ";
				if( _commands.GetOffset(i).state == FrameStatus.Ready ) {
					str += "R";
				} else {
					str += "NR";
				}
			}
			return str;
		}
	}
}
