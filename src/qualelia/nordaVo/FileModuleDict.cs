/*
 * Shows the modules of an open native file as a read-only dictionary keyed by module number. Every
 * lookup walks the file's native module list through Module1.acp, so nothing is cached. Every
 * access builds a new QualeliaModuleReader, and two reads of the same key give two distinct
 * objects. The enumerators read the module number from the list node their iterator currently
 * stands on. Every method that would change the modules throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using std;

namespace qualelia.nordaVo
{
    unsafe partial class ModuleEnumerator
    {
        KeyValuePair<Int32, QualeliaModuleReader> CurrentCommon()
        {
            // pIt points at an iterator whose first field is the node pointer, so one dereference
            // gives the current fn node and its m_moduleNr.
            int module = (*(fn**)pIt)->m_moduleNr;
            // A new module reader is created on each Current call rather than being stored.
            return new KeyValuePair<Int32, QualeliaModuleReader>(module, new QualeliaModuleReader(m_reader, module));
        }
    }

    unsafe partial class ModuleValueEnumerator
    {
        QualeliaModuleReader CurrentCommon()
        {
            return new QualeliaModuleReader(m_reader, (*(fn**)pIt)->m_moduleNr);
        }
    }

    unsafe partial class ModuleKeyEnumerator
    {
        /// <summary>
        /// Keys need no reader object, only the number held in the current node.
        /// </summary>
        public virtual Int32 Current { get { return (*(fn**)pIt)->m_moduleNr; } }

        Object System.Collections.IEnumerator.Current { get { return Current; } }
    }

    /// <summary>
    /// Read-only dictionary of the modules of the native file, keyed by module number; it reads
    /// the file live on each call.
    /// </summary>
    unsafe class FileModuleDict : IDictionary<Int32, QualeliaModuleReader>
    {
        QualeliaFileReader m_reader;

        internal FileModuleDict(QualeliaFileReader reader)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Count is recomputed from a new key collection on every call, so it follows the native
        /// list as it stands.
        /// </summary>
        public virtual int Count { get { return Keys.Count; } }

        public virtual Boolean IsReadOnly { get { return true; } }

        public virtual ICollection<Int32> Keys { get { return new ModuleKeyCollection(m_reader); } }

        public virtual ICollection<QualeliaModuleReader> Values { get { return new ModuleValueCollection(m_reader); } }

        public virtual QualeliaModuleReader this[Int32 key]
        {
            get
            {
                QualeliaModuleReader module;
                // The indexer throws KeyNotFoundException for a missing module, while TryGetValue
                // returns false for one.
                if (!TryGetValue(key, out module))
                    throw new KeyNotFoundException("No module " + key + " in the file");
                return module;
            }
            set { throw new NotSupportedException("The modules of a file can't be changed"); }
        }

        public virtual Boolean ContainsKey(Int32 key)
        {
            // acp walks from the sentinel head's successor back round to the head, comparing
            // module numbers, and returns null when no node matches.
            return Module1.acp(m_reader.m_file, key) != (CHeader*)0;
        }

        public virtual Boolean TryGetValue(Int32 key, out QualeliaModuleReader value)
        {
            // Only a found module gets a reader; a missing one gives null, and that null drives
            // the return value.
            value = ContainsKey(key) ? new QualeliaModuleReader(m_reader, key) : null;
            return value != null;
        }

        public virtual Boolean Contains(KeyValuePair<Int32, QualeliaModuleReader> item)
        {
            // Only the key is compared; the reader inside item plays no part.
            return ContainsKey(item.Key);
        }

        public virtual void CopyTo(KeyValuePair<Int32, QualeliaModuleReader>[] array, int arrayIndex)
        {
            // CopyTo walks this dictionary's own enumerator and writes from arrayIndex on; an
            // array too short throws IndexOutOfRangeException partway through.
            foreach (KeyValuePair<Int32, QualeliaModuleReader> item in this)
                array[arrayIndex++] = item;
        }

        public virtual void Add(Int32 key, QualeliaModuleReader value)
        {
            // Each mutating member throws the same NotSupportedException, matching IsReadOnly
            // being true.
            throw new NotSupportedException("The modules of a file can't be changed");
        }
        public virtual void Add(KeyValuePair<Int32, QualeliaModuleReader> item)
        {
            throw new NotSupportedException("The modules of a file can't be changed");
        }
        public virtual Boolean Remove(Int32 key)
        {
            throw new NotSupportedException("The modules of a file can't be changed");
        }
        public virtual Boolean Remove(KeyValuePair<Int32, QualeliaModuleReader> item)
        {
            throw new NotSupportedException("The modules of a file can't be changed");
        }
        public virtual void Clear()
        {
            throw new NotSupportedException("The modules of a file can't be changed");
        }

        public virtual IEnumerator<KeyValuePair<Int32, QualeliaModuleReader>> GetEnumerator()
        {
            return new ModuleEnumerator(m_reader);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
