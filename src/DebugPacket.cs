using System;
using System.Collections.Generic;
using BelviFen;
using BelviFen.Util;
using GGUtil;
using UnityEngine;

namespace BelviFen
{
    /// <summary>
    /// Simulates drops, latency and batching for testing. A true return from either receive method
    /// means the caller must not deliver the packet itself.
    /// </summary>
    internal class DebugPacket
    {
        private MinHeap<QueuedPacket> _latentQueue = new MinHeap<QueuedPacket>();
        private List<QueuedPacket> _bufferQueue = new List<QueuedPacket>();
        private Queue<QueuedPacket> _readyToSend = new Queue<QueuedPacket>();
        private Dictionary<ClientConnection, int> _clientQueuedDrops = new Dictionary<ClientConnection, int>();

        private float _totalTime;
        private int _queuedDrops;

        private const float DROP_NOISE_MULTIPLIER = 1f;
		private const float LATENCY_NOISE_MULTIPLIER = 1f;
        
        public bool inDebugMode { get; private set; }
        public PacketDebugSettings settings { get; private set; }

        /// <summary>
        /// The host is sending packets to the client, this method returns true if the packet has been consumed
        /// i.e. will not be sent to the client normally because we have decided to not send it
        /// or we need to queue it up to be sent later
        /// </summary>
        public bool ClientOnHostPacketReceived(byte[] packet, int packetSize, bool ignorePacketDrop)
        {
            // ignorePacketDrop skips only the drop roll; latency and buffering still apply.
            if (ignorePacketDrop || !ShouldDropPacket())
            {
                // Latency takes precedence over buffering. Delayed packets join the buffer later
                // in Update if buffering is on.
                if (settings.additionalSimulatedLatency > 0f)
                {
                    var queuedPacket = new QueuedPacket
                    {
                        packet = PacketPool.Get(),
                        packetSize = packetSize,
                        sendAtTime = _totalTime + GetLatencyInSeconds(),
                    };
                    // The incoming array may be reused once this call returns, so the bytes are
                    // copied into a pooled packet.
                    MemUtil.MemCpy(queuedPacket.packet, packet, packetSize);
                    _latentQueue.Insert(queuedPacket);

                    // Packet consumed, do not send this packet to client since we are queuing it
                    return true;
                }

                if (settings.minBufferCount > 0)
                {
                    var queuedPacket = new QueuedPacket
                    {
                        packet = PacketPool.Get(),
                        packetSize = packetSize,
                    };
                    MemUtil.MemCpy(queuedPacket.packet, packet, packetSize);
                    _bufferQueue.Add(queuedPacket);

                    // Packet consumed, do not send this packet to client since we are queuing it
                    return true;
                }

                return false;
            }

            // Return being dropped
            return true;
        }

        /// <summary>
        /// The client is sending packets to the host, this method returns true if the packet has been consumed
        /// i.e. will not be sent to the host normally because we have decided to not send it
        /// or we need to queue it up to be sent later
        /// </summary>
        public bool HostOnClientPacketReceived(ClientConnection client, byte[] packet, int packetSize, bool ignorePacketDrop)
        {
            if (ignorePacketDrop || !ShouldDropPacket(client))
            {
                if (settings.additionalSimulatedLatency > 0f)
                {
                    var queuedPacket = new QueuedPacket
                    {
                        packet = PacketPool.Get(),
                        packetSize = packetSize,
                        sendAtTime = _totalTime + GetLatencyInSeconds(),
                        client = client,
                    };
                    MemUtil.MemCpy(queuedPacket.packet, packet, packetSize);
                    _latentQueue.Insert(queuedPacket);

                    // Packet consumed, do not send this packet to host since we are queuing it
                    return true;
                }

                if (settings.minBufferCount > 0)
                {
                    var queuedPacket = new QueuedPacket
                    {
                        packet = PacketPool.Get(),
                        packetSize = packetSize,
                        client = client,
                    };
                    MemUtil.MemCpy(queuedPacket.packet, packet, packetSize);
                    _bufferQueue.Add(queuedPacket);

                    // Packet consumed, do not send this packet to host since we are queuing it
                    return true;
                }

                return false;
            }

            // Return being dropped
            return true;
        }

        public void Update(float deltaTime)
        {
            _totalTime += deltaTime;

            // The min-heap yields packets in sendAtTime order, so the loop stops at the first
            // packet that is not due yet.
            while (_latentQueue.Count > 0 && _latentQueue.Peek().sendAtTime <= _totalTime)
			{
                // If we are buffering the packet
                if (settings.minBufferCount > 0)
                {
    				_bufferQueue.Add(_latentQueue.Get());
                }
                else
                {
                    _readyToSend.Enqueue(_latentQueue.Get());
                }
			}

			// Packets are released only in batches of at least minBufferCount. With a count of 0
			// this runs every update and stays empty.
			if (_bufferQueue.Count >= settings.minBufferCount)
			{
                for (int i = 0; i < _bufferQueue.Count; ++i)
                {
                    _readyToSend.Enqueue(_bufferQueue[i]);
                }
                _bufferQueue.Clear();
			}
        }

        public bool HasNext()
        {
            return _readyToSend.Count > 0;
        }

        public QueuedPacket GetNext()
        {
            return _readyToSend.Dequeue();
        }

        /// <summary>
        /// Shared queued-drop counter for the single host link.
        /// </summary>
        private bool ShouldDropPacket()
        {
            // If we are queuedDrop, we'll drop that based on queuedDrop and return early
            // We don't want even a chance that we would drop based on chance immediately *AFTER* queued packets
            if (_queuedDrops > 0)
            {
                --_queuedDrops;
                return true;
            }

            int queuedDrops;
            bool shouldDrop = ShouldChanceDropPacket(out queuedDrops);
            _queuedDrops += queuedDrops;
            return shouldDrop;
        }

        /// <summary>
        /// Queued drops are tracked per client, so a burst to one client does not eat another
        /// client's packets.
        /// </summary>
        private bool ShouldDropPacket(ClientConnection client)
        {
            // If we are queuedDrop, we'll drop that based on queuedDrop and return early
            // We don't want even a chance that we would drop based on chance immediately *AFTER* queued packets
            int queuedDrops;
            if (_clientQueuedDrops.TryGetValue(client, out queuedDrops) && queuedDrops > 0)
            {
                --queuedDrops;
                _clientQueuedDrops[client] = queuedDrops;
                return true;
            }

            int additionalDrops;
            bool shouldDrop = ShouldChanceDropPacket(out additionalDrops);
            
            int currentQueuedDrops;
            _clientQueuedDrops.TryGetValue(client, out currentQueuedDrops);
            _clientQueuedDrops[client] = currentQueuedDrops + additionalDrops;
            return shouldDrop;
        }

        /// <summary>
        /// based on noise and random chance, determine if packet would be dropped.<br/>
        /// This is always based on the settings
        /// </summary>
        private bool ShouldChanceDropPacket(out int queuedDrops) {
            queuedDrops = 0;
            // A zero or negative percentage disables both random and burst drops.
            if (settings.packetDropPercentage <= 0f)
            {
                return false;
            }

            float noise;
            if (settings.noiseType == PacketDebugNoiseType.Random)
            {
                noise = UnityEngine.Random.Range(-1f, 1f);
            }
            else
            {
                // Perlin noise from 0 to 1 is mapped to -1 to 1. Example: with percentage 0.1 and
                // dropNoise 0.05, the drop rate varies between 0.05 and 0.15.
                noise = Mathf.PerlinNoise(0, _totalTime * DROP_NOISE_MULTIPLIER) * 2f - 1f;
            }
            float dropPercentage = settings.packetDropPercentage + noise * settings.packetDropNoise;

            // Choose how many packets to Drop concurrently. 
            // Go through RNG once and we'll drop packets until we exhaust the count
            bool shouldDrop = UnityEngine.Random.value < dropPercentage;
            if (shouldDrop && settings.maxNumOfConcurrentDrops > 1)
            {
                // The int Range excludes its max, so a burst queues 0 to max-1 extra drops.
                queuedDrops = UnityEngine.Random.Range(0, settings.maxNumOfConcurrentDrops);
            }

            return shouldDrop;
        }

        /// <summary>
        /// The settings are in milliseconds. Example: 100 with noise 20 gives 0.08 to 0.12 s, and
        /// the result is clamped to at least 0.
        /// </summary>
        private float GetLatencyInSeconds()
        {
            if (settings.latencyNoise <= 0f)
            {
                return settings.additionalSimulatedLatency / 1000f;
            }

            float noise;
            if (settings.noiseType == PacketDebugNoiseType.Random)
            {
                noise = UnityEngine.Random.Range(-1f, 1f);
            }
            else
            {
                noise = Mathf.PerlinNoise(_totalTime * LATENCY_NOISE_MULTIPLIER, 0) * 2f - 1f;
            }

            return Mathf.Max((settings.additionalSimulatedLatency + noise * settings.latencyNoise) / 1000f, 0f);
        }


        #region Debug Client Methods

        /// <summary>
        /// Calls to this method are stripped unless DEVELOPMENT_BUILD or UNITY_EDITOR is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void SetDebugSettings(PacketDebugSettings settings)
        {
            inDebugMode = true;
            this.settings = settings;
        }

        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void ClearDebugSettings()
        {
            inDebugMode = false;
            // Default settings turn off latency, buffering and drops. Packets that are already
            // queued still flow out through Update.
            settings = new PacketDebugSettings();
            _queuedDrops = 0;
            _clientQueuedDrops.Clear();
        }

        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void DebugClientDropNextPacket()
        {
            inDebugMode = true;
            ++_queuedDrops;
        }
        
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public void DebugHostDropNextPacket(ClientConnection client)
        {
            inDebugMode = true;
            int queuedDrops;
            _clientQueuedDrops.TryGetValue(client, out queuedDrops);
            ++queuedDrops;
            _clientQueuedDrops[client] = queuedDrops;
        }

        #endregion
    }
}
