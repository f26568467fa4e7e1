/*
 * Keeps a stack-based pool of reusable objects per type, plus a shared hook that empties every
 * pool at once. Each closed pool type subscribes its Clear to that hook the first time the type is
 * used. Get never fails on an empty pool because it creates an item on demand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelviFen
{
    internal static class NetObjectPoolUtil
    {
        internal static bool ignoreLeak { get; set; }
        internal static int generation { get; private set; }

        public static void IncrementGeneration()
        {
            generation++;
        }

        /// <summary>
        /// Every NetObjectPool&lt;T&gt; adds its Clear here, so ClearAll empties all pools whose
        /// type has been used so far.
        /// </summary>
        internal static Action poolClears;

        public static void ClearAll()
        {
            poolClears?.Invoke();
        }
    }

    internal static class NetObjectPool<T> where T : class, INetObjectPoolable, new()
    {
        private static Stack<T> _pool = new Stack<T>();
        private const int CALL_STACK_DEPTH = 1;

        static NetObjectPool()
        {
            NetObjectPoolUtil.poolClears += Clear;
        }

        public static void Populate(int count)
        {
            // Only tops up the pool: with 3 items and count 5 it pushes 2, and with 5 or more it
            // does nothing.
            var diff = count - _pool.Count;
            for (int i = 0; i < diff; i++)
            {
                _pool.Push(CreateItem());
            }
        }

        private static T CreateItem()
        {
            return new T();
        }

        public static T Get()
        {
            // An empty pool creates one new item, so callers always receive an object.
            if (_pool.Count == 0)
            {
                Populate(1);
            }

            return _pool.Pop();
        }

        /// <summary>
        /// The item is notified before it is pushed. Because the pool is a stack, the most recently
        /// released item is the next one handed out.
        /// </summary>
        public static void Release(T item)
        {
            item.ReleasedToPool();
            _pool.Push(item);
        }

        public static void Clear()
        {
            _pool.Clear();
        }
    }
}
