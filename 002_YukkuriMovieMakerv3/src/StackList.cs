/*
 * A last-in, first-out store that keeps at most Capacity items and drops the oldest ones when a
 * push goes past the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace YukkuriMovieMaker_v3
{
    public class StackList<T>
    {
        public int Capacity
        {
            get
            {
                return capacity;
            }
            set
            {
                capacity = value;
            }
        }
        public int Count
        {
            get
            {
                return list.Count();
            }
        }
        List<T> list = new List<T>();
        int capacity = 100;

        public void Push(T item)
        {
            list.Add(item);
            if (list.Count > capacity)
            {
                // Removes from the front, where the oldest items sit, so with capacity 100 the
                // 101st push drops index 0. Lowering Capacity trims nothing until the next push.
                list.RemoveRange(0, list.Count - capacity);
            }
        }

        public T Pop()
        {
            // On an empty list the index is -1, so the indexer throws.
            var item = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return item;
        }

        public void Clear()
        {
            list.Clear();
        }

    }
}
