/*
 * Keeps key-value pairs in a list in insertion order and raises one CollectionChanged event per
 * single-item change, carrying the item and its list index. Every lookup goes through indexOf, a
 * linear scan, so each access costs time in proportion to the count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 変更を通知する辞書
    /// 追加した順に列挙し、追加・削除・置換のたびに1要素ずつCollectionChangedを発生させる
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged
    {
        private readonly List<KeyValuePair<TKey, TValue>> items = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        private int indexOf(TKey key)
        {
            // Compares keys with the default equality comparer and returns -1 when none matches.
            return items.FindIndex(x => EqualityComparer<TKey>.Default.Equals(x.Key, key));
        }

        /// <summary>
        /// 無いキーに代入すると追加になる
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                int i = indexOf(key);
                if (i < 0)
                    throw new KeyNotFoundException();
                return items[i].Value;
            }
            set
            {
                // Setting a missing key raises Add through the Add method; an existing key keeps
                // its position and raises Replace with the new and old pairs.
                int i = indexOf(key);
                if (i < 0)
                {
                    Add(key, value);
                    return;
                }
                var old = items[i];
                items[i] = new KeyValuePair<TKey, TValue>(key, value);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, items[i], old, i));
            }
        }

        public void Add(TKey key, TValue value)
        {
            // Duplicate keys throw instead of replacing, so the indexer is the way to overwrite a
            // value.
            if (ContainsKey(key))
                throw new ArgumentException("同じキーを持つ要素が既に追加されています。");
            var item = new KeyValuePair<TKey, TValue>(key, value);
            items.Add(item);
            // The new pair is always last, so its index is Count - 1.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, items.Count - 1));
        }

        public bool ContainsKey(TKey key)
        {
            return indexOf(key) >= 0;
        }

        public bool Remove(TKey key)
        {
            int i = indexOf(key);
            // A missing key returns false without raising any event.
            if (i < 0)
                return false;
            var item = items[i];
            items.RemoveAt(i);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, i));
            return true;
        }

        /// <summary>
        /// 受け取る側が要素ごとの後始末をできるように、Resetではなく末尾から1要素ずつ削除を通知する
        /// </summary>
        public void Clear()
        {
            // Removing from the end keeps each reported index valid for the list at that moment;
            // an empty dictionary raises nothing.
            while (items.Count > 0)
            {
                int i = items.Count - 1;
                var item = items[i];
                items.RemoveAt(i);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, i));
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Enumerates the backing list directly, so changing the dictionary while enumerating
            // throws.
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, e);
        }
    }
}
