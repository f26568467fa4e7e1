/*
 * Holds an ordered list of pooled command wrappers that can be appended, read by index, copied
 * into another list and cleared. Clearing hands each wrapper back to the wrapper factory, and
 * releasing the list to its object pool runs that same clear.
 */
using System.Collections.Generic;
using GGUtil;

namespace BelviFen {
	internal class CmdList : INetObjectPoolable {

		#region INetObjectPoolable

		public bool isInPool { get; set; }
        public GGUtil.GGDisposeSentinel sentinel { get; set; }

        #endregion

		private List<INetDataWrapper> _msgs = new List<INetDataWrapper>();
        public int count => _msgs.Count;

        public INetDataWrapper GetCmd(int index) {
            return _msgs[index];
        }

        public void AddCmd(INetDataWrapper cmdWrapper) {
			_msgs.Add(cmdWrapper);
        }

		public void AddCmd<T>(T cmd) where T : struct,INetworkCommand {
			var wrapper = NetDataWrapperFactory.GetData<T>(true);
			wrapper.data = cmd;
			_msgs.Add(wrapper);
		}

        /// <summary>
        /// Appends copies rather than shared wrappers, so each list later releases only its own.
        /// Entries already in other are kept.
        /// </summary>
        public void CopyTo(CmdList other) {
			for( int i = 0, len = _msgs.Count; i < len; ++i ) {
				other._msgs.Add( NetDataWrapperFactory.GetCopy(_msgs[i], true ) );
			}
		}

        public void Clear() {
			for( int i = 0, len = _msgs.Count; i < len; ++i ) {
				NetDataWrapperFactory.ReleaseData( _msgs[i] );
			}
			_msgs.Clear();
        }

		#region INetObjectPoolable

		public void ReleasedToPool() {
			Clear();
		}

		#endregion
	}
}
