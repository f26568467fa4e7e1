using GGUtil;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BelviFen
{
    /// <summary>
    /// Tracks ping and frame advantage against one remote peer to decide how long the local side
    /// should idle.
    /// </summary>
    internal class EndPointInfoManager {

        private int _id;

        private TimeSpan _ping;
        /// <summary>
        /// The whole ping in milliseconds. A ping of 1.2 s reads as 1200.
        /// </summary>
        public int rtt => (int)_ping.TotalMilliseconds;
        public float halfRTT => rtt / 2f;

        private int _remoteFrameAdvantage;
        private int _localFrameAdvantage;
        public int localFrameAdvantage => _localFrameAdvantage;

		private RingBuffer<FrameAdvantageData> _frameAdvantages;
		private NetworkSettings _settings;

        private const int MILLISECONDS_IN_SECOND = 1000;
        private const int NO_WAIT_FRAMES = 0;
        private const int NO_FRAME = -1;

        private struct FrameAdvantageData {
            public int localFrameAdvantage;
            public int remoteFrameAdvantage;
        }

        public int id => _id;

		public EndPointInfoManager(NetworkSettings settings) {
			_frameAdvantages = new RingBuffer<FrameAdvantageData>(settings.numOfFramesCheckForAdvantage);
            _settings = settings;
        }

		public void UpdateData() {
            var data = new FrameAdvantageData {
                localFrameAdvantage = _localFrameAdvantage,
                remoteFrameAdvantage = _remoteFrameAdvantage
            };

            _frameAdvantages.Add(data);
        }

		/// <summary>
		/// Returns how many frames, to wait, this player has.<br/>
        /// If local frame advantage then return 0.<br/>
        /// Ideally, both player's report perfect sync of both local & remote frame advantage.
		/// </summary>
		public int GetFrameWaitDuration() {
			float localAdvantage = 0f;
			float remoteAdvantage = 0f;
			int length = _frameAdvantages.count;
			if (length == 0) return NO_WAIT_FRAMES;
			// Get avg values
			for (int i = 0; i < length; ++i) {
				var adv = _frameAdvantages.GetOffset(i);
				localAdvantage += adv.localFrameAdvantage;
				remoteAdvantage += adv.remoteFrameAdvantage;
			}
			localAdvantage /= length;
			remoteAdvantage /= length;
			// Compare Avg of frames
			if (localAdvantage >= remoteAdvantage) return NO_WAIT_FRAMES;
			// Calc frames to wait
			// To achieve a more "perfect" sync, aiming for half of the difference survives in case of time difference
			// between the p1 and p2 times when calc'ing their local/remote numbers
			int framesToWait = (int)Mathf.Round(((remoteAdvantage - localAdvantage) / 2f));

			// Only wait if there are enough frames to wait
			if (framesToWait < _settings.idleFrameAdvantageThreshold) return NO_WAIT_FRAMES;
			// cap wait frames at maxFrameAdvantageIdleAmount
			return Mathf.Min( framesToWait, _settings.maxFrameAdvantageIdleAmount );
		}
        
        public void SetLocalFrameNumber(int localFrame) {
			// If we have no frame information, we don't have enough information to calculate local advantage
			if (_lastReceivedFrame == NO_FRAME || _ping.Ticks == 0) {
				_localFrameAdvantage = 0;
				return;
			}
			// Estimated frame = Frame that the remote has processed - how many frames have passed since they processed it.
			int estimatedFrame = _lastReceivedFrame + (int)(halfRTT * _settings.framesPerSecond / MILLISECONDS_IN_SECOND);
			// Think of it this way, where do we think they are at == where are we at
			_localFrameAdvantage = estimatedFrame - localFrame;
		}
        
		private int _lastReceivedFrame = NO_FRAME;
		public void SetLastRemoteFrame(int remoteFrame) {
			// Keeps the highest frame seen, so late or reordered packets cannot move the estimate
			// backwards.
			_lastReceivedFrame = Mathf.Max( remoteFrame, _lastReceivedFrame );
		}

        public void SetRemoteFrameAdvantage(int remoteFrameAdvantage) {
			_remoteFrameAdvantage = remoteFrameAdvantage;
        }
        
        public void SetRemotePing(int currentNetworkFrame, float currentAccumulatedTime, int pongNetworkFrame, float pongAccumulatedTime, float fixedDeltaTime) {
            // Network time is the whole frames times fixedDeltaTime plus the leftover accumulated
            // time, converted to ticks.
            var nowTicks = (long)((currentNetworkFrame * fixedDeltaTime + currentAccumulatedTime)*TimeSpan.TicksPerSecond);
            var lastReceivedPongTicks = (long)((pongNetworkFrame * fixedDeltaTime + pongAccumulatedTime)*TimeSpan.TicksPerSecond);
            SetRemotePing(nowTicks - lastReceivedPongTicks);
        }

        public void SetRemotePing(long ticks) {
            _ping = new TimeSpan(ticks);
        }

		/// <summary>
		/// Increments the counter for Ids.
		/// </summary>
		public void IncrementId() {
            _id++;
        }
    }
}
