// Stand-in for the one Sirenix.Utilities (Odin) extension the library calls: at LangVersion 9.0
// array.Sort(comparison) in Replay/CommandReplayRecorder.cs can only bind to an extension like this.
using System;

namespace Sirenix.Utilities
{
    public static class ListSortExtensions
    {
        // Sorts the array in place by the comparison.
        public static void Sort<T>(this T[] array, Comparison<T> comparison)
        {
            Array.Sort(array, comparison);
        }
    }
}
