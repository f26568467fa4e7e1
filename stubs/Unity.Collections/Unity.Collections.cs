// Stand-in for Unity's Unity.Collections package (ListExtensions, LowLevel.Unsafe.UnsafeUtility).
// Sizes are the managed struct sizes (sizeof(T)); copies are raw, unaligned memory copies.
using System;
using System.Collections.Generic;
using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections
{
    public static class ListExtensions
    {
        // Moves the last element into index and drops the last slot (order is not kept).
        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct
        {
            return SysUnsafe.SizeOf<T>();
        }

        public static void MemCpy(void* destination, void* source, long size)
        {
            Buffer.MemoryCopy(source, destination, size, size);
        }

        // Only valid while output does not move (a local, or a pinned field).
        public static void* AddressOf<T>(ref T output) where T : struct
        {
            return SysUnsafe.AsPointer(ref output);
        }

        public static void CopyPtrToStructure<T>(void* ptr, out T output) where T : struct
        {
            output = SysUnsafe.ReadUnaligned<T>(ptr);
        }

        public static void CopyStructureToPtr<T>(ref T input, void* ptr) where T : struct
        {
            SysUnsafe.WriteUnaligned(ptr, input);
        }

        public static T ReadArrayElement<T>(void* source, int index) where T : struct
        {
            return SysUnsafe.ReadUnaligned<T>((byte*)source + (long)index * SysUnsafe.SizeOf<T>());
        }

        public static void WriteArrayElement<T>(void* destination, int index, T value) where T : struct
        {
            SysUnsafe.WriteUnaligned((byte*)destination + (long)index * SysUnsafe.SizeOf<T>(), value);
        }
    }
}
