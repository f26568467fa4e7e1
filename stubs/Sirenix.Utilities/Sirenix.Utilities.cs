// Stand-in for the one Sirenix.Utilities (Odin) extension the library calls, so the library runs
// outside Unity; not Odin. Written from the call site Replay/CommandReplayRecorder.cs:97 (see
// GAPS.md A.7): at LangVersion 9.0 array.Sort(comparison) can only bind to an extension like this.
using System;
using System.Collections.Generic;

namespace Sirenix.Utilities
{
    public static class ListSortExtensions
    {
        // Sorts the list in place by the comparison.
        public static void Sort<T>(this IList<T> list, Comparison<T> comparison)
        {
            if (list is T[] array)
            {
                Array.Sort(array, comparison);
            }
            else if (list is List<T> concrete)
            {
                concrete.Sort(comparison);
            }
            else
            {
                T[] copy = new T[list.Count];
                list.CopyTo(copy, 0);
                Array.Sort(copy, comparison);
                for (int i = 0; i < copy.Length; i++)
                {
                    list[i] = copy[i];
                }
            }
        }
    }
}
