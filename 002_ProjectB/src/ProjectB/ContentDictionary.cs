using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace ProjectB
{
    /// <summary>
    /// Loaded content by handle. Each entry keeps the ContentManager that loaded it, so one entry
    /// can be unloaded on its own. Loads run on worker threads, so every call takes the lock.
    /// </summary>
    public class ContentDictionary<T>
    {
        private struct Entry
        {
            public T Data;
            public ContentManager Owner;
        }

        private Dictionary<Handle<T>, Entry> m_entries;
        private List<Handle<T>> m_order;

        public ContentDictionary()
        {
            m_entries = new Dictionary<Handle<T>, Entry>(Handle<T>.Comparer);
            m_order = new List<Handle<T>>();
        }

        public int Count
        {
            get { lock (m_entries) { return m_entries.Count; } }
        }

        public bool Contains(Handle<T> handle)
        {
            lock (m_entries)
            {
                return m_entries.ContainsKey(handle);
            }
        }

        public bool Exists(Handle<T> handle)
        {
            return Contains(handle);
        }

        /// <summary>
        /// The data of the handle, or the default of T when it is not loaded.
        /// </summary>
        public T Get(Handle<T> handle)
        {
            lock (m_entries)
            {
                Entry entry;
                return m_entries.TryGetValue(handle, out entry) ? entry.Data : default(T);
            }
        }

        public void Add(Handle<T> handle, string name, T data, ContentManager owner)
        {
            lock (m_entries)
            {
                if (!m_entries.ContainsKey(handle))
                {
                    m_order.Add(handle);
                }
                m_entries[handle] = new Entry { Data = data, Owner = owner };
            }
        }

        /// <summary>
        /// Unloads the entry through its own ContentManager and forgets it.
        /// </summary>
        public void Unload(Handle<T> handle)
        {
            Entry entry;
            lock (m_entries)
            {
                if (!m_entries.TryGetValue(handle, out entry))
                {
                    return;
                }
                m_entries.Remove(handle);
                m_order.RemoveAll(h => h.ID == handle.ID);
            }
            entry.Owner.Unload();
        }

        public void Unload()
        {
            List<Entry> entries;
            lock (m_entries)
            {
                entries = new List<Entry>(m_entries.Values);
                m_entries.Clear();
                m_order.Clear();
            }
            foreach (Entry entry in entries)
            {
                entry.Owner.Unload();
            }
        }

        /// <summary>
        /// The handles in the order they were added.
        /// </summary>
        public List<Handle<T>> GetList()
        {
            lock (m_entries)
            {
                return new List<Handle<T>>(m_order);
            }
        }
    }
}
