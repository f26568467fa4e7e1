using System.Collections.Generic;
using System;

namespace BelviFen.Util {
  /// <summary>
  /// An extension of the <see cref="Heap{T}"/> that can be used to
  /// break ties. Elements that the comparison method considers equal
  /// are returned in the order they were inserted
  /// </summary>
  /// <remarks>
  /// An example case of why this is neccesary: If you're looking to build a unit
  /// priority queue that has HP and Attack. In this case
  /// if you're using a max heap and are comparing Attack where two items have
  /// the same Attack, the item inserted first will be prioritized.
  /// </remarks>
  /// <typeparam name="T"></typeparam>
  public class StableHeap<T> {
    Heap<HeapEntry<T>> _heap;
    /// <summary>
    /// Comparison used prior to timestamp to break ties between two elements.
    /// </summary>
    Comparison<T> _initialCompareFunc;
    /// <summary>
    /// Never reset and wraps after 2^32 inserts, after which newer entries rank as earlier.
    /// </summary>
    uint _insertionCounter;

    public int Count {
      get { return _heap.Count; }
    }

    public StableHeap(Comparison<T> compareMethod, int capacity) {
      _initialCompareFunc = compareMethod;
      // The inner heap ranks by StableCompareTo, so items the caller's comparison calls equal
      // still get a strict order.
      _heap = new Heap<HeapEntry<T>>(StableCompareTo, capacity);
    }

    public StableHeap(Comparison<T> compareMethod) : this(compareMethod, 0) { }
    public StableHeap(IComparer<T> comparer) : this(comparer.Compare, 0) { }

    struct HeapEntry<V> {
      public V item;
      public uint insertionCount;
    }

    public void Insert(T item) {
      // Record monotonically increasing logical timestamp based on number of inserts
      HeapEntry<T> entry;
      entry.item = item;
      entry.insertionCount = _insertionCounter++;

      // And insert into heap
      _heap.Insert(entry);
    }

    public T Get() {
      return _heap.Get().item;
    }

    public T Peek() {
      return _heap.Peek().item;
    }

    int StableCompareTo(HeapEntry<T> a, HeapEntry<T> b) {
      var comparison = _initialCompareFunc(a.item, b.item);
      if (comparison == 0) {
        // If our comparison says these two values are equal,
        // we break the tie w/ our timestamp
        // i.e. whichever was inserted first is prioritized
        if (a.insertionCount < b.insertionCount) {
          // A positive result makes the earlier entry rise toward the root.
          return 1;
        } else {
          return -1;
        }
      } else {
        return comparison;
      }
    }
  }

  public class StableMaxHeap<T> : StableHeap<T> where T : IComparable<T> {
    public StableMaxHeap(int capacity) : base(CompareTo, capacity) { }
    public StableMaxHeap() : this(0) { }

    static int CompareTo(T a, T b) {
      return a.CompareTo(b);
    }
  }

  public class StableMinHeap<T> : StableHeap<T> where T : IComparable<T> {
    public StableMinHeap(int capacity) : base(CompareTo, capacity) { }
    public StableMinHeap() : this(0) { }
    static int CompareTo(T a, T b) {
      // Only the item order flips; ties are still broken earliest-first by StableCompareTo.
      return -(a.CompareTo(b));
    }
  }
}
