using System;
using System.Collections.Generic;

namespace BelviFen.Util {
  /// <summary>
  /// Collection ADT allows items to be added in any order, but will return items in priority order. Specifically,
  /// items are prioritized by a compare method that must return a valid number from <see cref="IComparable.CompareTo(object)"/>
  /// or <see cref="IComparer.Compare(object,object)"/>. This heap will return the items in non-decreasing order when repeatedly calling <see cref="Get"/>
  /// </summary>
  /// <remarks>
  /// This heap does not work as a min/max heap as a min/max heap also has unstable access to items and implementation
  /// might be slightly inefficient given the extra overhead. If you want to use a Max or Min heap, it would be best to include a 
  /// CS file with two classes and use the derived class to get your behaviour. See <see cref="MinHeap{T}"/> and <see cref="MaxHeap{T}"/>.
  /// 
  /// Implements a simple binary heap with an array list. All standard Heap operations are supported, including
  /// inserting elements and removing them in total order according to a the provided comparison function.
  /// 
  /// <see cref="System.Collections.Generic.PriorityQueue{TElement, TPriority}"/> would be a preferable datastructure,
  /// but I don't want to upgrade to .NET 6 and it is currently not available in .NET Standard 2.0
  /// </remarks>
  /// <typeparam name="T">Type of items held in heap</typeparam>
  public class Heap<T> {
    Comparison<T> _compareFunc;
    List<T> _items;

    /// <summary>
    /// Total number of items in heap
    /// </summary>
    public int Count {
      get { return _items.Count; }
    }

    /// <summary>
    /// Creates a new Heap with a custom comparison method
    /// </summary>
    /// <remarks>
    /// This can be used to create a min/max heap or be pretty much
    /// used in any way! Use <see cref="MinHeap{T}"/> or <see cref="MaxHeap{T}"/>
    /// if you want a easy to use Min/Max heap
    /// </remarks>
    /// <param name="capacity">Specifies how many items should be reserved in memory. Pass 0 to dynamically allocated more memory when needed (Default). Pass something else to reserve memory</param>
    public Heap(Comparison<T> compareMethod, int capacity = 0) {
      _compareFunc = compareMethod;

      // A negative capacity throws from the List constructor.
      if (capacity == 0) {
        _items = new List<T>();
      } else {
        _items = new List<T>(capacity);
      }
    }

    public Heap(Comparison<T> compareMethod) : this(compareMethod, 0) { }
    public Heap(IComparer<T> comparer) : this(comparer.Compare, 0) { }

    /// <summary>
    /// Inserts an item into the heap
    /// </summary>
    /// <param name="item"></param>
    public void Insert(T item) {
      _items.Add(item);

      var itemIdx = _items.Count - 1;
      var parentIdx = GetParentIndex(itemIdx);
      // Sift up while the new item outranks its parent; the index check stops at the root.
      while (itemIdx != 0 && Dominates(itemIdx, parentIdx)) {
        Swap(itemIdx, parentIdx);
        itemIdx = parentIdx;
        parentIdx = GetParentIndex(itemIdx);
      }
    }

    #region Navigating Heap
    int GetParentIndex(int index) {
      // (0 - 1) / 2 truncates to 0 in C#, so the root is its own parent; e.g. 5 and 6 both map to
      // 2.
      return (index - 1) / 2;
    }

    int GetLeftChildIndex(int index) {
      return (2 * index) + 1;
    }

    int GetRightChildIndex(int index) {
      return (2 * index) + 2;
    }

    bool HasLeftChild(int index) {
      return GetLeftChildIndex(index) < _items.Count;
    }

    bool HasRightChild(int index) {
      return GetRightChildIndex(index) < _items.Count;
    }

    #endregion

    #region Heaping Operations
    void Swap(int index1, int index2) {
      var tmp = _items[index1];
      _items[index1] = _items[index2];
      _items[index2] = tmp;
    }

    /// <summary>
    /// Determines the domination relationship of two items. This method must be kept somewhat in alignment 
    /// with the compare function passed into this Heap in it's constructor, as those items are what
    /// are eventually retrieved when <see cref="Get"/> is called
    /// </summary>
    /// <param name="index1"></param>
    /// <param name="index2"></param>
    /// <returns></returns>
    bool Dominates(int index1, int index2) {
      // A positive comparison puts index1 nearer the root, so the largest item per the comparison
      // is returned first. Equal items never swap, so ties come out in no fixed order.
      return _compareFunc(_items[index1], _items[index2]) > 0;
    }

    /// <summary>
    /// Returns true when the heap rule holds at index, meaning neither child outranks it; the out
    /// flags say which ones do.
    /// </summary>
    bool DominatesChildren(int index, out bool leftChildDominates, out bool rightChildDominates) {
      leftChildDominates = false;
      rightChildDominates = false;
      if (HasLeftChild(index) && Dominates(GetLeftChildIndex(index), index)) {
        leftChildDominates = true;
      }
      if (HasRightChild(index) && Dominates(GetRightChildIndex(index), index)) {
        rightChildDominates = true;
      }

      if (leftChildDominates || rightChildDominates) {
        return false;
      }

      return true;
    }

    #endregion

    #region Public API
    /// <summary>
    /// Peeks the heap. Call to only glimpse at the current value
    /// to be returned without modifying the heap. See also <see cref="Get"/>
    /// </summary>
    /// <returns></returns>
    public T Peek() {
      // Throws on an empty heap through the list indexer.
      return _items[0];
    }

    /// <summary>
    /// Grabs an item from the heap, which will remove the item from the heap.
    /// </summary>
    /// <remarks>
    /// This method is very named weirdly, but allows items to be enumerated in priority order. This SHOULD BE
    /// called repeatedly until Count is zero... items are not guaranteed to be in priority order because 
    /// only internal representations are maintained until this method is retrieved to joggle them into place
    /// </remarks>
    /// <returns>Item removed from heap</returns>
    public T Get() {
      // Also throws on an empty heap.
      var item = _items[0];
      // The last item fills the root and is sifted down; with one item it replaces itself and is
      // then removed.
      _items[0] = _items[_items.Count - 1];
      _items.RemoveAt(_items.Count - 1);

      if (_items.Count > 0) {
        var currentIndex = 0;
        while (!DominatesChildren(currentIndex, out var leftDominates, out var rightDominates)) {
          int swapIndex;
          // When both children outrank the parent, the stronger one moves up so it also outranks
          // its sibling.
          if (leftDominates && rightDominates) {
            var leftChildIndex = GetLeftChildIndex(currentIndex);
            var rightChildIndex = GetRightChildIndex(currentIndex);
            if (Dominates(leftChildIndex, rightChildIndex)) {
              swapIndex = leftChildIndex;
            } else {
              swapIndex = rightChildIndex;
            }
          } else if (leftDominates) {
            swapIndex = GetLeftChildIndex(currentIndex);
          } else {
            swapIndex = GetRightChildIndex(currentIndex);
          }

          Swap(currentIndex, swapIndex);
          currentIndex = swapIndex;
        }
      }

      return item;
    }

    /// <summary>
    /// Clears the Heap. The internal array of items will still be allocated in memory at it's previously allocated size
    /// </summary>
    public void Clear() {
      _items.Clear();
    }
    #endregion
  }

  /// <summary>
  /// Simple util to create a Max Heap from the <see cref="Heap{T}"/>
  /// structure. Implements a <see cref="Comparison{T}"/> that
  /// uses <see cref="IComparable{T}.CompareTo(T)"/> under the hood,
  /// which returns the highest values in a heap first.
  /// </summary>
  /// <remarks>
  /// Call <see cref="Heap{T}.Get"/> repeatedly until <see cref="Heap{T}.Count"/> is
  /// zero to enumerate the heap in priority order
  /// </remarks>
  /// <typeparam name="T"></typeparam>
  public class MaxHeap<T> : Heap<T> where T : IComparable<T> {
    /// <summary>
    /// Positive when a is greater, so the highest value comes out first.
    /// </summary>
    public MaxHeap(int capacity) : base(CompareTo, capacity) { }
    public MaxHeap() : this(0) { }

    /// <summary>
    /// Compares <see cref="{T}"/> to <see cref="T.CompareTo(T)"/>
    /// in normal order, which returns the highest value in the heap first
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    static int CompareTo(T a, T b) {
      return a.CompareTo(b);
    }
  }

  /// <summary>
  /// Simple util to create a Min Heap from the <see cref="Heap{T}"/>
  /// structure. Implements a <see cref="Comparison{T}"/> that
  /// uses <see cref="IComparable{T}.CompareTo(T)"/> under the hood,
  /// negating the final value... which returns the lowest values in a heap first.
  /// </summary>
  /// <remarks>
  /// Call <see cref="Heap{T}.Get"/> repeatedly until <see cref="Heap{T}.Count"/> is
  /// zero to enumerate the heap in priority order
  /// </remarks>
  /// <typeparam name="T"></typeparam>
  public class MinHeap<T> : Heap<T> where T : IComparable<T> {
    public MinHeap(int capacity) : base(CompareTo, capacity) { }
    public MinHeap() : this(0) { }

    /// <summary>
    /// Compares <see cref="{T}"/> to <see cref="T.CompareTo(T)"/>
    /// negated, which returns the lowest value in the heap first
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    static int CompareTo(T a, T b) {
      // Negation leaves int.MinValue unchanged, so a CompareTo returning it would not be reversed.
      return -(a.CompareTo(b));
    }
  }
}
