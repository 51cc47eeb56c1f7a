/*
 * Exposes the key/value entries of a native CHeader as a string dictionary. Reads go through
 * CHeader.Find, a linear search by exact key, and copy the native UTF-16 strings into new managed
 * strings. Writes first pass CheckWritable, then Set marshals key and value to temporary native
 * strings. CHeader.Set copies them, so the temporaries can be released at once.
 * InfoFieldEnumerator walks the entries by index in file order, and InfoFieldKeyOrValueCollection
 * copies all keys or all values into a managed list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using msclr.interop;

namespace qualelia.nordaVo
{
    unsafe partial class InfoFieldDictionary
    {
        public virtual String this[String key]
        {
            get
            {
                String value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException("No info field " + key);
                return value;
            }
            // The setter replaces an existing value in place or appends a new entry at the end,
            // keeping file order.
            set
            {
                CheckWritable();
                Set(key, value);
            }
        }

        public virtual void Add(String key, String value)
        {
            CheckWritable();
            // A duplicate key is refused here, while the indexer setter would overwrite it.
            if (ContainsKey(key))
                throw new ArgumentException("An info field with this key exists already: " + key);
            Set(key, value);
        }

        public virtual Boolean ContainsKey(String key)
        {
            return CHeader.Find(m_header, key) >= 0;
        }

        public virtual Boolean Remove(String key)
        {
            CheckWritable();
            // RemoveAt frees both strings of the entry and shifts the later entries down by one,
            // so the remaining fields keep their order.
            int index = CHeader.Find(m_header, key);
            if (index < 0)
                return false;
            CHeader.RemoveAt(m_header, index);
            return true;
        }

        public virtual Boolean Remove(KeyValuePair<String, String> keyval)
        {
            CheckWritable();
            // The pair is removed only when the stored value matches too: ("unit","V") removes
            // nothing when the field holds "mV".
            return Contains(keyval) && Remove(keyval.Key);
        }

        public virtual Boolean TryGetValue(String key, out String value)
        {
            int index = CHeader.Find(m_header, key);
            // A missing key gives null, and the return value comes from the index rather than the
            // string, so a stored empty value still counts as found.
            value = index < 0 ? null : new String(m_header->m_entries[index].m_value);
            return index >= 0;
        }

        public virtual Boolean Contains(KeyValuePair<String, String> keyval)
        {
            String value;
            return TryGetValue(keyval.Key, out value) && value == keyval.Value;
        }

        public virtual void CopyTo(KeyValuePair<String, String>[] array, int arrayIndex)
        {
            foreach (KeyValuePair<String, String> keyval in this)
                array[arrayIndex++] = keyval;
        }

        void CheckWritable()
        {
            if (IsReadOnly)
                throw new NotSupportedException("The info fields are read-only; open the file for update to change them");
        }

        /// <summary>
        /// Hands key and value to the native header, which keeps its own copies.
        /// </summary>
        void Set(String key, String value)
        {
            // A null key is rejected before any native memory is touched; a null value is stored
            // as an empty string.
            if (key == null)
                throw new ArgumentNullException("key");
            // The context releases both native temporaries when the using block ends, which is
            // safe because CHeader.Set has already made its own copies by then.
            using (marshal_context context = new marshal_context())
            {
                char* nativeKey;
                char* nativeValue;
                context._clean_up_list.AddLast(new WideStringContextNode(&nativeKey, key));
                context._clean_up_list.AddLast(new WideStringContextNode(&nativeValue, value ?? ""));
                CHeader.Set(m_header, nativeKey, nativeValue);
            }
        }
    }

    /// <summary>
    /// Walks the entries of a native header in file order.
    /// </summary>
    unsafe class InfoFieldEnumerator : IEnumerator<KeyValuePair<String, String>>
    {
        CHeader* m_header;
        /// <summary>
        /// The index starts at -1, so the first MoveNext moves it to entry 0.
        /// </summary>
        int m_index = -1;

        internal InfoFieldEnumerator(CHeader* header)
        {
            m_header = header;
        }

        public virtual KeyValuePair<String, String> Current
        {
            get
            {
                // Current reads the native entry afresh on each call and is valid only after
                // MoveNext has returned true.
                CHeaderEntry* entry = m_header->m_entries + m_index;
                return new KeyValuePair<String, String>(new String(entry->m_key), new String(entry->m_value));
            }
        }

        Object System.Collections.IEnumerator.Current { get { return Current; } }

        public virtual Boolean MoveNext()
        {
            // The bound is the header's count at the time of each call, so entries removed during
            // a walk shorten it.
            return ++m_index < m_header->m_count;
        }

        public virtual void Reset()
        {
            m_index = -1;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Read-only snapshot of the keys (keys true) or the values of a native header.
    /// </summary>
    unsafe class InfoFieldKeyOrValueCollection : ReadOnlyCollection<String>
    {
        internal InfoFieldKeyOrValueCollection(CHeader* header, bool keys)
            : base(Read(header, keys))
        {
        }

        /// <summary>
        /// Every string is copied now, so later changes to the header do not reach this collection.
        /// </summary>
        static List<String> Read(CHeader* header, bool keys)
        {
            List<String> items = new List<String>();
            for (int i = 0; i < header->m_count; ++i)
                items.Add(new String(keys ? header->m_entries[i].m_key : header->m_entries[i].m_value));
            return items;
        }
    }
}
