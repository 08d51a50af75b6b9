using System;
using System.Collections;
using System.Collections.Generic;

namespace OBDEREN.Common.Utils
{
    /// <summary>
    /// Limited List.
    /// The use of IndexE2I is mostly a WORKAROUND for the fuckup that happens
    /// when testing for terminal ranges when reaching the end.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class LimitedList<T> : IList<T>
    {
        /// <summary>
        /// Grows like a normal list until it holds maxCapacity items, then stays in ring mode. In
        /// ring mode Add overwrites the oldest slot and indices are rotated so that index 0 is the
        /// oldest item. Only Clear leaves ring mode.
        /// </summary>
        private List<T> _list;
        private readonly int _maxCapacity;
        private readonly int _initCapacity;
        /// <summary>
        /// In ring mode this is the slot the next Add overwrites, which is also the slot holding
        /// the oldest item.
        /// </summary>
        private int _nextFree;
        private bool _limitReached;

        /// <summary>
        /// capacity only sizes the backing list at the start; 0 keeps the default size.
        /// </summary>
        public LimitedList(int maxCapacity, int capacity)
        {
            _maxCapacity = maxCapacity;
            _initCapacity = capacity;
            Init();
        }

        public LimitedList(int maxCapacity)
        {
            _maxCapacity = maxCapacity;
            _initCapacity = 0;
            Init();
        }

        private void Init()
        {
            _list = _initCapacity != 0 ? new List<T>(_initCapacity) : new List<T>();
            _limitReached = false;
            _nextFree = 0;
        }

        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Maximum capacity of the list, just for information purpose.
        /// </summary>
        public int MaxCapacity
        {
            get { return _maxCapacity; }
        }

        /// <summary>
        /// Add an item. If the limit is reached, the new item overwrites old items
        /// in sequential order.
        /// </summary>
        /// <param name="item"></param>
        public void Add(T item)
        {
            // Example with max 3: a, b and c fill slots 0 to 2. d then lands in slot 0 and
            // _nextFree becomes 1, so the list reads b, c, d.
            if (_limitReached || _list.Count >= _maxCapacity)
            {
                _limitReached = true;
                _list[_nextFree] = item;
                _nextFree = (_nextFree + 1) % _maxCapacity;
            }
            else
            {
                _list.Add(item);
            }
        }

        public T this[int index]
        {
            get { return _list[IndexE2I(index)]; }
            set { _list[IndexE2I(index)] = value; }
        }

        public int IndexOf(T item)
        {
            int index = _list.IndexOf(item);
            return index < 0 ? index : IndexI2E(index);
        }

        /// <summary>
        /// IndexInternal2External... to be used in routines that get their
        /// index values from the internal list.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private int IndexI2E(int index)
        {
            if (!_limitReached) return index;
            // Compensate.
            int rawMod = index - _nextFree;
            if (rawMod < 0)
                return _maxCapacity + rawMod;
            return rawMod;
        }

        /// <summary>
        /// IndexExternal2Internal... to be used in routines that get their
        /// index values from an External routine.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private int IndexE2I(int index)
        {
            // With _nextFree 1 and max 3, external 0 maps to slot 1 and external 2 maps to slot 0.
            if (!_limitReached) return index;
            // Compensate.
            return (index + _nextFree) % _maxCapacity;
        }

        public void Insert(int index, T item)
        {
            // Insert, RemoveAt and Remove work only before the limit is reached; shifting items
            // would break the slot rotation.
            if (!_limitReached && _list.Count < _maxCapacity)
            {
                _list.Insert(index, item);
            }
            else
            {
                throw new InvalidOperationException(
                    "Insert of new element to collection that reached its maximum is not " +
                    "supported as we are now in the ring buffer mode.");
            }
        }

        public void RemoveAt(int index)
        {
            if (!_limitReached)
            {
                _list.RemoveAt(index);
            }
            else
            {
                throw new InvalidOperationException(
                    "Remove of element from collection that reached its maximum is not " +
                    "supported as we are now in the ring buffer mode.");
            }
        }

        public bool Remove(T item)
        {
            if (!_limitReached)
            {
                return _list.Remove(item);
            }
            throw new InvalidOperationException(
                "Remove of element from collection that reached its maximum is not " +
                "supported as we are now in the ring buffer mode.");
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Goes through the indexer, so items come oldest first.
            for (int i = 0; i < _list.Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copy to target Array, arranging the items in the sequence as it was added.
        /// </summary>
        /// <param name="pArray"></param>
        /// <param name="pIndex"></param>
        public void CopyTo(T[] pArray, int pIndex)
        {
            // Target positions wrap within pArray. With a length of 4, pIndex 3 and two items, the
            // items go to 3 and 0.
            int len = pArray.Length;
            for (int i = 0; i < Count; i++)
            {
                pArray[(i + pIndex) % len] = this[i];
            }
        }

        public void Clear()
        {
            // Back to normal list mode with an empty list.
            Init();
        }

        /// <summary>
        /// Order does not matter for membership, so the internal list is searched directly.
        /// </summary>
        public bool Contains(T item)
        {
            return _list.Contains(item);
        }
    }
}
