/*
 * Presents the module numbers of an open file as a read-only ICollection<Int32> backed directly by
 * native data. Count reads the module count stored next to the list head, Contains asks
 * Module1.acp for a header with that number, and enumeration goes through ModuleKeyEnumerator, so
 * no keys are copied or cached. Add, Remove and Clear always throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using std;

namespace qualelia.nordaVo
{
    unsafe class ModuleKeyCollection : ICollection<Int32>
    {
        QualeliaFileReader m_reader;

        internal ModuleKeyCollection(QualeliaFileReader reader)
        {
            m_reader = reader;
        }

        public virtual void Add(Int32 item)
        {
            throw new System.NotSupportedException("Not supported because this would require modifying parent Module collection");
        }
        public virtual Boolean Remove(Int32 item)
        {
            throw new System.NotSupportedException("Not supported because this would require modifying parent Module collection");
        }
        public virtual void Clear()
        {
            throw new System.NotSupportedException("Not supported because this would require modifying parent Module collection");
        }

        public virtual Boolean IsReadOnly { get { return true; } }

        /// <summary>
        /// The module count follows the list head pointer at offset 136 of the native file.
        /// </summary>
        public virtual int Count { get { return *(int*)(((byte*)m_reader.m_file) + 136 + sizeof(void*)); } }

        unsafe public virtual Boolean Contains(Int32 key)
        {
            // A key counts as present when Module1.acp returns a non-null header for it.
            return Module1.acp(m_reader.m_file, key) != (CHeader*)0;
        }

        public virtual IEnumerator<Int32> GetEnumerator()
        {
            return new ModuleKeyEnumerator(m_reader);
        }

        public virtual System.Collections.IEnumerator EnumeratorNonGeneric()
        {
            return new ModuleKeyEnumerator(m_reader);
        }

        public virtual void CopyTo(Int32[] array, int arrayIndex)
        {
            // Copies keys in enumeration order from arrayIndex onward with no bounds check of its
            // own. If the array is too short, the array access throws IndexOutOfRangeException
            // after the earlier keys have been written.
            foreach (Int32 item in this)
                array[arrayIndex++] = item;
        }

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.EnumeratorNonGeneric();
        }

        #endregion
    }
}
