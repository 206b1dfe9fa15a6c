using System.Collections;
using System.Collections.Generic;

namespace SolmeRo.NORVEVO
{
    /// <summary>
    /// Pop returns the item the comparer ranks highest (for NComparer: the highest Priority);
    /// equal items come out in the order they were pushed. Pop on an empty queue returns the
    /// default value (null for classes). Push, Pop and Count lock the queue.
    /// </summary>
    class PriorityQueue<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly IComparer _comparer;

        public PriorityQueue(IComparer comparer)
        {
            _comparer = comparer;
        }

        public int Count
        {
            get { lock (_items) { return _items.Count; } }
        }

        public void Push(T item)
        {
            lock (_items)
            {
                int i = _items.Count;
                while (i > 0 && _comparer.Compare(_items[i - 1], item) < 0)
                    i--;
                _items.Insert(i, item);
            }
        }

        public T Pop()
        {
            lock (_items)
            {
                if (_items.Count == 0)
                    return default(T);
                T top = _items[0];
                _items.RemoveAt(0);
                return top;
            }
        }
    }
}
