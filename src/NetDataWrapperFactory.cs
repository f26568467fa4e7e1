/*
 * Creates, copies and releases wrappers around struct network payloads, selected either by the
 * payload type at compile time or by a NetDataType id at run time. RegisterType stores a generic
 * factory at the id's index in a list. The untyped methods look that factory up and reach the
 * typed pool and copy code through an interface. A type must be registered before any untyped call
 * uses its id. Wrappers pass serialization through to their payload struct.
 */
using GGUtil;
using System.Collections.Generic;

namespace BelviFen
{
    // these should only exist for the purposes of serializing & sending data
    // typically with the INetDataWrapper interface handling all the magic

    // this will help us reduce boxing, object allocations, and provide a straightforward way to pool
    // and register message types
    internal static class NetDataWrapperFactory
    {
        /// <summary>
        /// Lets untyped callers act on a wrapper whose payload type is known only through its id.
        /// </summary>
        private interface IGenericFactory
        {
            INetDataWrapper GetWrapper(bool fromPool);
            INetDataWrapper GetCopy(INetDataWrapper wrapper, bool fromPool);
            void ReleaseWrapper(INetDataWrapper wrapper);
        }

        private class GenericFactory<T> : IGenericFactory where T : struct, INetworkData
        {
            public INetDataWrapper GetWrapper(bool fromPool)
            {
                return GetData<T>(fromPool);
            }

            public INetDataWrapper GetCopy(INetDataWrapper wrapper, bool fromPool)
            {
                // The cast requires the wrapper's id to have been registered with this same T.
                // Because T is a struct, assigning data copies its fields into the new wrapper.
                var typedWrapper = (NetDataWrapper<T>)wrapper;
                var newWrapper = GetData<T>(fromPool);
                newWrapper.data = typedWrapper.data;
                return newWrapper;
            }

            public void ReleaseWrapper(INetDataWrapper wrapper)
            {
                ReleaseData((NetDataWrapper<T>)wrapper);
            }
        }

        private static List<IGenericFactory> _factories = new List<IGenericFactory>();

        public static void RegisterType<T>(NetDataType type) where T : struct, INetworkData
        {
            // Pads the list with nulls up to the id. With 2 entries and id 4, three nulls are
            // added and then slot 4 is set. Registering an id again replaces its factory.
            var toAdd = type.id - _factories.Count + 1;
            for (int i = 0; i < toAdd; i++)
            {
                _factories.Add(null);
            }

            _factories[type.id] = new GenericFactory<T>();
        }

        public static NetDataWrapper<T> GetData<T>(bool fromPool = true) where T : struct, INetworkData
        {
            // Pooled wrappers come from the per-type NetObjectPool and should go back through
            // ReleaseData; unpooled ones are created fresh.
            if (fromPool)
            {
                return NetObjectPool<NetDataWrapper<T>>.Get();
            }
            else
            {
                return new NetDataWrapper<T>();
            }
        }

        public static INetDataWrapper GetData(NetDataType type, bool fromPool = true)
        {
            var id = type.id;
            // Negative, out-of-range or unregistered ids, such as ones read from incoming data,
            // are reported as an invalid message.
            if (id < 0 || id >= _factories.Count || _factories[id] == null)
            {
                throw new NetworkInvalidMessageException("Unknown network data type id: " + id);
            }

            return _factories[id].GetWrapper(fromPool);
        }

        public static INetDataWrapper GetCopy(INetDataWrapper wrapper, bool fromPool = true)
        {
            var type = wrapper.dataType;
            // Indexes by the wrapper's own type id without the checks GetData makes, so that id
            // must already be registered.
            return _factories[type.id].GetCopy(wrapper, fromPool);
        }

        public static void ReleaseData(INetDataWrapper wrapper)
        {
            _factories[wrapper.dataType.id].ReleaseWrapper(wrapper);
        }

        public static void ReleaseData<T>(NetDataWrapper<T> wrapper) where T : struct, INetworkData
        {
            NetObjectPool<NetDataWrapper<T>>.Release(wrapper);
        }
    }

    internal class NetDataWrapper<T> : INetDataWrapper, INetObjectPoolable where T : struct, INetworkData
    {
        public NetDataType dataType { get; }
        /// <summary>
        /// A mutable field rather than a property, so SerializeTo and DeserializeFrom operate on
        /// the stored struct itself and DeserializeFrom's changes remain in the wrapper.
        /// </summary>
        public T data;

        /// <summary>
        /// Boxes a copy of the current payload.
        /// </summary>
        public object debugData => data;

        public bool isInPool { get; set; }
        public GGDisposeSentinel sentinel { get; set; }

        public NetDataWrapper()
        {
            dataType = NetDataType.GetType<T>();
        }

        public void SerializeTo(ref Serialization.NetSerializationBuffer buffer)
        {
            data.SerializeTo(ref buffer);
        }

        public void DeserializeFrom(ref Serialization.NetDeserializationBuffer buffer)
        {
            data.DeserializeFrom(ref buffer);
        }

        /// <summary>
        /// NetObjectPool calls this on release; data is left as it is.
        /// </summary>
        public void ReleasedToPool()
        {
        }

    }
}
