/*
 * Gives objects of one reference type small ushort ids so they can be referred to by handle and
 * resolved back to the object. Id 0 is reserved and resolves to null. The id counter and the
 * object list stay in step, so an object's list index equals its id. Clear returns both tables to
 * this starting state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelviFen
{
    public struct NetObjHandle<T> where T : class
    {
        public readonly ushort id;

        /// <summary>
        /// The NULL handle resolves through GetObject to the null placeholder at index 0.
        /// </summary>
        public static NetObjHandle<T> NULL => new NetObjHandle<T>(NetObjectDatabase<T>.NULL_HANDLE_ID);

        internal NetObjHandle(ushort id)
        {
            this.id = id;
        }

        public T GetObject() => NetObjectDatabase<T>.GetObject(this);
    }

    public static class NetObjectDatabase<T> where T : class
    {
        public const ushort NULL_HANDLE_ID = 0;

        private static ushort _id = 1; // 0 is reserved handle
        /// <summary>
        /// The null at index 0 makes the first registered object land at index 1, matching its id.
        /// </summary>
        private static List<T> _objects = new List<T> { null };
        private static Dictionary<T, ushort> _objToId = new Dictionary<T, ushort>();

        public static void RegisterObject(T obj)
        {
            // The first object registered gets id 1 and is appended at _objects[1]; the next gets
            // id 2.
            _objToId[obj] = _id++;
            _objects.Add(obj);
        }

        public static NetObjHandle<T> GetHandle(T obj)
        {
            if (!_objToId.TryGetValue(obj, out var id))
            {
                // Only objects passed to RegisterObject have handles; any other object throws
                // here.
                throw new ArgumentException("Object " + obj + " has not been registered in the database!");
            }

            return new NetObjHandle<T>(id);
        }

        public static T GetObject(NetObjHandle<T> handle)
        {
            // Resolves by list index, so a handle's id must lie within the currently registered
            // range.
            return _objects[handle.id];
        }

        public static void Clear()
        {
            // After Clear, ids start again at 1, so handles issued earlier resolve to whatever is
            // registered next under the same id.
            _id = 1;
            _objects.Clear();
            _objects.Add(null);
            _objToId.Clear();
        }
    }
}
