/*
 * Records the sizes of uploaded and downloaded messages per packet subtype. Each subtype keeps its
 * own ring buffer holding its last 30 sizes. The public Add methods carry Conditional attributes,
 * so calls to them are compiled away unless UNITY_EDITOR or DEVELOPMENT_BUILD is defined. The
 * getters pick the upload or download table and pass it to a shared helper.
 */
using System.Collections.Generic;
using UnityEngine;

using BelviFen.Serialization;
using GGUtil;

namespace BelviFen
{
    internal class MessageStats
    {
        private const int FRAMES_KEPT = 30;

        /// <summary>
        /// Keyed by the subtype cast to int; a buffer is created the first time its subtype is
        /// recorded.
        /// </summary>
        private Dictionary<int, RingBuffer<int>> _uploadMsgSize = new Dictionary<int, RingBuffer<int>>();
        private Dictionary<int, RingBuffer<int>> _downloadMsgSize = new Dictionary<int, RingBuffer<int>>();

        [System.Diagnostics.Conditional(NetGlobal.DEFINE_UNITY_EDITOR)]
        [System.Diagnostics.Conditional(NetGlobal.DEFINE_DEV_BUILD)]
        public void AddUploadMessageSize(PacketSubType msgType, int size)
        {
            AddMessageSize(_uploadMsgSize, msgType, size);
        }

        [System.Diagnostics.Conditional(NetGlobal.DEFINE_UNITY_EDITOR)]
        [System.Diagnostics.Conditional(NetGlobal.DEFINE_DEV_BUILD)]
        public void AddDownloadMessageSize(PacketSubType msgType, int size)
        {
            AddMessageSize(_downloadMsgSize, msgType, size);
        }

        /// <summary>
        /// Creates the subtype's buffer on first use. Once 30 sizes are stored, each new size
        /// overwrites the oldest one.
        /// </summary>
        private void AddMessageSize(Dictionary<int, RingBuffer<int>> msgs, PacketSubType msgType, int size)
        {
            var typeKey = (int)msgType;
            if (!msgs.TryGetValue(typeKey, out var buffer))
            {
                buffer = new RingBuffer<int>(FRAMES_KEPT);
                msgs[typeKey] = buffer;
            }

            buffer.Add(size);
        }

        private float GetAverageUploadMessageSize(PacketSubType msgType)
        {
            return GetAverageMessageSize(_uploadMsgSize, msgType);
        }
        private float GetAverageDownloadMessageSize(PacketSubType msgType)
        {
            return GetAverageMessageSize(_downloadMsgSize, msgType);
        }
        private float GetAverageMessageSize(Dictionary<int, RingBuffer<int>> msgs, PacketSubType msgType)
        {
            return 0;
        }
        
        public int GetMaxUploadMessageSize(PacketSubType msgType)
        {
            return GetMaxMessageSize(_uploadMsgSize, msgType);
        }
        public int GetMaxDownloadMessageSize(PacketSubType msgType)
        {
            return GetMaxMessageSize(_downloadMsgSize, msgType);
        }
        private int GetMaxMessageSize(Dictionary<int, RingBuffer<int>> msgs, PacketSubType msgType)
        {
            return 0;
        }
    }
}
