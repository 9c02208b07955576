/*
 * Implements a fixed-capacity ring buffer that can be used from both ends. m_data holds the items,
 * m_start is the slot of the front element, and m_count is how many elements follow it, wrapping
 * past the last slot back to 0. The array never grows: pushing onto a full deque overwrites the
 * element at the opposite end. Pops and peeks on an empty deque return default(T) instead of
 * throwing. The nested struct enumerator walks from front to back by adding its position to
 * m_start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectB
{
    public class Deque<T> : IEnumerable<T>
    {
        /// <summary>
        /// The position starts at -1, so the first MoveNext moves to element 0 and a fresh
        /// enumerator has no current item.
        /// </summary>
        public struct Enumerator : IEnumerator<T>
        {
            private int m_index;
            private Deque<T> m_deque;

            public Enumerator(Deque<T> deque)
            {
                m_index = -1;
                m_deque = deque;
            }

            public T Current
            {
                get
                {
                    // One subtraction is enough to wrap, because m_start is below capacity and
                    // m_index is below Count, which is at most capacity. For example, with
                    // capacity 8, start 6 and index 3, the sum is 9, which maps to slot 1.
                    int dataIndex = m_deque.m_start + m_index;
                    if (dataIndex >= m_deque.m_capacity)
                    {
                        dataIndex -= m_deque.m_capacity;
                    }
                    return m_deque.m_data[dataIndex];
                }
            }

            Object System.Collections.IEnumerator.Current
            {
                get { return this.Current; }
            }

            public void Dispose()
            {
                // Nothing to do here.
            }

            public bool MoveNext()
            {
                m_index++;
                // Returns false once the position reaches Count, and at once when the deque is
                // empty.
                if (m_index >= m_deque.Count || m_deque.Count <= 0)
                {
                    return false;
                }
                return true;
            }

            public void Reset()
            {
                m_index = -1;
            }

            void System.Collections.IEnumerator.Reset()
            {
                m_index = -1;
            }
        }

        private int m_capacity;
        /// <summary>
        /// Slot of the front element. It is kept in the range 0 to capacity - 1 by the wrap checks
        /// in the push and pop methods.
        /// </summary>
        private int m_start;
        private int m_count;
        private T[] m_data;

        public int Count { get { return m_count; } }

        public int Capacity { get { return m_capacity; } }

        public bool Full()
        {
            return m_count == m_capacity;
        }

        public Deque(int capacity)
        {
            m_start = 0;
            m_capacity = capacity;
            m_data = new T[capacity];
            m_count = 0;
        }

        public void Clear()
        {
            // The first loop clears from the front slot to the end of the array. The second loop
            // clears only the part that wrapped to the start of the array. With capacity 8, start
            // 6 and count 5, end = 5 - 2 = 3, so slots 0 to 2 are cleared. When nothing wrapped,
            // end is 0 or less and the loop is skipped. m_start is left where it was.
            int end = m_capacity;
            for (int i = m_start; i < end; i++)
            {
                m_data[i] = default(T);
            }
            end = m_count - (m_capacity - m_start);
            for (int i = 0; i < end; i++)
            {
                m_data[i] = default(T);
            }
            m_count = 0;
        }

        public T PopBack()
        {
            if (m_count > 0)
            {
                // The back element is at start + count - 1, wrapped once. Its slot is reset to
                // default so the array no longer refers to the removed item.
                int endIndex = m_start + m_count - 1;
                if (endIndex >= m_capacity) endIndex -= m_capacity;
                m_count--;
                T val = m_data[endIndex];
                m_data[endIndex] = default(T);
                return val;
            }
            return default(T);
        }

        public void PushBack(T item)
        {
            // When the deque is full, the back position wraps onto the front slot, so the write
            // overwrites the oldest element. m_start then moves one slot forward. For example,
            // with capacity 4, start 1 and a full deque, endIndex 5 becomes 1, the item goes into
            // slot 1, and the start becomes 2.
            int endIndex = m_start + m_count;
            if (endIndex >= m_capacity) endIndex = endIndex - m_capacity;
            m_data[endIndex] = item;
            if (m_count < m_capacity)
            {
                m_count++;
            }
            else
            {
                endIndex++;
                if (endIndex >= m_capacity) endIndex = endIndex - m_capacity;
                m_start = endIndex;
            }
        }

        public T PopFront()
        {
            if (m_count > 0)
            {
                int retIndex = m_start;
                m_count--;
                // The front moves forward one slot and wraps to 0 after the last slot. The old
                // slot is cleared after its value has been read.
                int newStart = m_start + 1;
                if (newStart >= m_capacity) newStart = newStart - m_capacity;
                m_start = newStart;
                T rval = m_data[retIndex];
                m_data[retIndex] = default(T);
                return rval;
            }
            return default(T);
        }

        public void PushFront(T item)
        {
            // On an empty deque the item goes into the current start slot without moving it.
            // Otherwise it goes one slot before the front, wrapping to capacity - 1. When the
            // deque is full, that slot holds the back element, which is overwritten while Count
            // stays the same.
            int index = m_start;
            if (m_count > 0)
            {
                index--;
                if (index < 0) index = m_capacity - 1;
            }
            m_data[index] = item;
            m_start = index;
            if (m_count < m_capacity)
            {
                m_count++;
            }
        }

        public T PeekBack()
        {
            if (m_count > 0)
            {
                int index = m_start + m_count - 1;
                if (index >= m_capacity) index = index - m_capacity;
                return m_data[index];
            }
            return default(T);
        }

        public T PeekFront()
        {
            if (m_count > 0)
            {
                return m_data[m_start];
            }
            return default(T);
        }

        public T PeekFromFront(int offset)
        {
            // Offsets count from the front. An offset at or beyond Count returns default(T).
            if (m_count > 0 && offset < m_count)
            {
                int index = m_start + offset;
                if (index >= m_capacity) index = index - m_capacity;
                return m_data[index];
            }
            return default(T);
        }

        public T this[int index]
        {
            // Maps a position relative to the front onto the ring with a modulo. With capacity 8
            // and start 6, index 3 reaches slot 1. The index is not compared against Count.
            get { return m_data[(m_start + index) % m_capacity]; }
            set { m_data[(m_start + index) % m_capacity] = value; }
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            // The struct enumerator is boxed when it is returned through the interface.
            return (IEnumerator<T>)(new Enumerator(this));
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (System.Collections.IEnumerator)(new Enumerator(this));
        }
    }
}
