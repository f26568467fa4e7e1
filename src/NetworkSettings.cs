using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace BelviFen
{
	[System.Serializable]
	public struct NetworkSettings
	{
		/// <summary>
		/// How many frames per second will be used for sending packets and progressing the simulation.
		/// </summary>
		public int framesPerSecond;

		/// <summary>
		/// If the command frame has not advanced since the last received network frame, then the command frame will be
		/// advanced when it reaches this many frames away from network frame.
		/// Think of the process of being too far ahead in the network buffer, we should catch up.
		/// </summary>
		public int dropFrameAfterCount;

		/// <summary>
		/// The smallest the input buffer will be allowed to get through automatic resizing.
		/// </summary>
		public int minInputBuffer;

		/// <summary>
		/// The biggest the input buffer will be allowed to get through automatic resizing.
		/// Also, the total size of the circular buffer used to store commands and simulation frame data.
		/// </summary>
		public int maxInputBuffer;

		/// <summary>
		/// The initial input buffer size.  This will defaultly be used at startup, and will be used as a base
		/// when resizing for simulation when the connection changes after startup.
		/// </summary>
		public int startInputBuffer;

		/// <summary>
		/// If set to true, will attempt to automatically resize the input buffer to help reduce simulation hitching.
		/// </summary>
		public bool inputBufferResize;

		/// <summary>
		/// The upper threshold at which we will want to increase the input buffer. Higher latencies increase the risk of
		/// jitter and inconsistency, so increasing the buffer can help
		/// </summary>
		public float inputBufferResizeUpLatencyThreshold;

		/// <summary>
		/// The lower threshold at which we will want to decrease the input buffer. Lower latencies increase the risk of
		/// individual packet drops, so decreasing the buffer can help
		/// </summary>
		public float inputBufferResizeDownLatencyThreshold;

		/// <summary>
		/// The largest single decrement size - we will want to decrease the buffer at a muted rate to avoid over-emptying
		/// it
		/// </summary>
		public int inputBufferResizeDownMax;

		/// <summary>
		/// The target number of frames we want in the input buffer when not resizing. Larger numbers of frames will act as
		/// more of a cushion, at
		/// the expense of input latency.
		/// </summary>
		public int inputBufferResizeTargetFrames;

		/// <summary>
		/// Checking the status of the buffer too frequently can result in starvation, this setting will limit the check to
		/// no more than once per x seconds.
		/// </summary>
		public float inputBufferResizeInterval;

		/// <summary>
		/// Smooths the simulated latency to avoid too much noise. This simulates a low-pass filter. We do not want to
		/// over-respond to individual frame changes.
		/// This value emulates how much of an influence the new frame should have versus the previous latency value:
		/// 0.0 = 100% previous
		/// 0.0001 = 99.99% previous
		/// 0.02 = 98% previous, 2% new, etc
		/// </summary>
		public float inputBufferResizeLatencySmoothingFactor;

		/// <summary>
		/// How many frames in advance you want to send your commands. The higher this number, the more lenient we are to
		/// jitter. However the higher this number, the higher the perceived input latency as well.
		/// </summary>
		public int inputBufferSendEvery;

		/// <summary>
		/// Once a frame has advanced, how many times do you want to send packets over the network per second? By keeping
		/// this number below the FramesPerSecond
		/// you are enabling the batching of commands over a single packet, which reduces network overhead.
		/// </summary>
		public int sendPacketEvery;

		/// <summary>
		/// How long in seconds before timing out and assuming a connection is closed.
		/// </summary>
		public float durationUntilTimeout;

		/// <summary>
		/// Normally frames are advanced to coincide with network frames, but there are times we want to advance slowly
		/// such as:
		/// If a client is taking a long time to load and it's falling behind the server in simulation we may want to allow
		/// the rest of the clients to continue at a very slow pace to wait for the client to finish loading..
		/// </summary>
		public int targetFPSWhileLoading;

		/// <summary>
		/// If we want to do client prediction, enablePrediction.  Does not change on the command queue, only the
		/// simulation/player side of things.
		/// </summary>
		public bool enablePrediction;

		/// <summary>
		/// If you really NEED all clients to be on the same frame, this will move all clients back to frame 0 when a client
		/// loses connection, and simulate until
		/// the client is ready.
		///
		/// Warning: If you have 3 clients, and one is loading, and another crashes, you will have to wait for both clients
		/// to load back into the game.
		/// Warning: This does not interact with prediction at all, make sure that basically all your logic is deterministic
		/// before turning on this setting.
		///
		/// Default: false
		/// </summary>
		public bool pauseOnClientLoading;

		/// <summary>
		/// By default if you set the number to 60, outgoing/incoming quality packets will be sent every 60 frames.  You can
		/// toggle this based off of your own needs.
		/// </summary>
		public int sendQualityReportEvery;

		/// <summary>
		/// Every sendQualityReportEvery frames, it will be done over a number of frames.
		/// This spreads out the amount of data you need to put through network packets, by making multiple smaller packets
		/// that will be batched.
		/// If you set this number to be equivilant to sendQualityReportEvery, that means all the quality logging will occur
		/// over 1 frame.
		/// If you set this number to be Half of sendQualityReportEvery, that means all the quality logging will occur over
		/// spread over 30 frames.
		/// Setting it to 1, means you'll be sending quality packets every frame, over the course of 'sendQualityReportEvery'
		/// frames.
		///
		/// Example: If sendQualityReportEvery is 60 and this number is set to be 1 then you'll be sending 60 quality packets
		/// over the course of 60 frames.  This will send a single packet every frame.
		/// Example: If sendQualityReportEvery is 60 and this number is set to be 60 then you'll be sending 60 packets over
		/// the course of 1 frame.  This will send lots of packets on a particular frame.
		/// </summary>
		public int numOfFramesCheckForAdvantage;

		/// <summary>
		/// If Idle, this is the lower threshold for how much frame advantage is acceptable.
		/// </summary>
		public int idleFrameAdvantageThreshold;

		/// <summary>
		/// If Idle, this is the maximum amount of frame advantage that should be used to correct frame advantage.
		/// </summary>
		public int maxFrameAdvantageIdleAmount;

		/// <summary>
		/// Debounce Wait frames prevents us from spamming instructions to delay our frames, when it overshoots.
		/// </summary>
		public int nextWaitDebounceFrames;


		#region Recording

		/// <summary>
		/// The recording options below are shown as a separate group in the Unity inspector.
		/// </summary>
		[Space]
		public CommandRecordType cmdRecordType;

		/// <summary>
		/// toggles both command recording and replay.
		/// </summary>
		public bool includeShortRecord;

		public int shortRecordFrameLength;

		internal bool cmdRecordingEnabled
		{
			// Any record type other than None turns recording on.
			get { return cmdRecordType != CommandRecordType.None; }
		}
		#endregion

		/// <summary>
		/// Input buffer 4 with a maximum of 12 means the command stores hold 13 frames, since the
		/// manager sizes them as maxInputBuffer + 1.
		/// </summary>
		public static NetworkSettings defaultSettings
		{
			get
			{
				return new NetworkSettings
				{
					framesPerSecond = 60,
					dropFrameAfterCount = 4,
					minInputBuffer = 4,
					maxInputBuffer = 12,
					startInputBuffer = 4,
					inputBufferResize = false,
					inputBufferResizeDownLatencyThreshold = 50f,
					inputBufferResizeUpLatencyThreshold = 10f,
					inputBufferResizeLatencySmoothingFactor = .01f,
					inputBufferResizeInterval = 10f,
					inputBufferSendEvery = 1,
					sendPacketEvery = 1,
					durationUntilTimeout = 10f,
					targetFPSWhileLoading = 15,
					enablePrediction = false,
					sendQualityReportEvery = 60,
					numOfFramesCheckForAdvantage = 40,
					idleFrameAdvantageThreshold = 3,
					maxFrameAdvantageIdleAmount = 9,
					nextWaitDebounceFrames = 240, // 4 Seconds, with 60FPS Target

					cmdRecordType = CommandRecordType.None,
					includeShortRecord = false,
					shortRecordFrameLength = 0
				};
			}
		}
	}

	[System.Serializable]
	public struct PacketDebugSettings
	{
		/// <summary>
		/// Additional latency on spoofed packets. Assumes server to client - so doubles over entire call.
		/// If simulated latency is .05s (50ms) then calls are handled with a 100ms latency.
		/// </summary>
		public float additionalSimulatedLatency;
		/// <summary>
		/// You can set a percentage change that each packet will fail to reach the destination.
		/// </summary>
		public float packetDropPercentage;
		public PacketDebugNoiseType noiseType;
		/// <summary>
		/// How much the latency can randomly fluctuate positive or negative per-frame when experiencing simulated latency.
		/// </summary>
		public float latencyNoise;
		/// <summary>
		/// How much the drop percentage can randomly fluctuate when experiencing simulated packet drops.
		/// </summary>
		public float packetDropNoise;
		public int maxNumOfConcurrentDrops;
		public int minBufferCount;

		/// <summary>
		/// Reports whether any field is set by scanning the raw bytes of the struct. Every field at
		/// zero or false reads as no debug settings.
		/// </summary>
		public unsafe bool HasDebugSettings()
		{
			fixed (PacketDebugSettings* ptr = &this)
			{
				int size = UnsafeUtility.SizeOf<PacketDebugSettings>();
				byte* ptrArray = (byte*)ptr;

				for (int x = 0; x < size; x++)
				{
					if (ptrArray[x] != 0)
					{
						return true;
					}
				}
			}

			return false; // If we get all the way to here, then every byte is 0, hence no debug settings were passed in.
		}
	}
}
