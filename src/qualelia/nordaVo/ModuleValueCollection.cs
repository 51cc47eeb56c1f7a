/*
 * Presents the module readers of an open file as a read-only ICollection backed by native data.
 * Count reads the native module count, Contains looks a module up by number through Module1.acp,
 * and enumeration creates a new ModuleValueEnumerator. Add, Remove and Clear always throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using std;

namespace qualelia.nordaVo
{
    unsafe class ModuleValueCollection : ICollection<QualeliaModuleReader>
    {
        QualeliaFileReader m_reader;

        internal ModuleValueCollection(QualeliaFileReader reader)
        {
            m_reader = reader;
        }

        public virtual void Add(QualeliaModuleReader item)
        {
            throw new System.NotSupportedException("Not supported because this would require modifying parent Module collection");
        }
        public virtual Boolean Remove(QualeliaModuleReader item)
        {
            throw new System.NotSupportedException("Not supported because this would require modifying parent Module collection");
        }
        public virtual void Clear()
        {
            throw new System.NotSupportedException("Not supported because this would require modifying parent Module collection");
        }

        public virtual Boolean IsReadOnly { get { return true; } }

        /// <summary>
        /// Same native count as the key collection, read right after the list head pointer at 136.
        /// </summary>
        public virtual Int32 Count { get { return *(int*)(((byte*)m_reader.m_file) + 136 + sizeof(void*)); } }

        unsafe public virtual Boolean Contains(QualeliaModuleReader other)
        {
            // Matching is by module number only: any reader, even one from another file, counts as
            // contained if this file has a header for its ModuleNumber. A null argument throws
            // NullReferenceException.
            return Module1.acp(m_reader.m_file, other.ModuleNumber) != (CHeader*)0;
        }

        public virtual IEnumerator<QualeliaModuleReader> GetEnumerator()
        {
            return new ModuleValueEnumerator(m_reader);
        }

        public virtual System.Collections.IEnumerator EnumeratorNonGeneric()
        {
            return new ModuleValueEnumerator(m_reader);
        }

        public virtual void CopyTo(QualeliaModuleReader[] array, int arrayIndex)
        {
            // Writes readers in enumeration order starting at arrayIndex. If the array is too
            // short, IndexOutOfRangeException is thrown part way through, after the earlier
            // readers have been written.
            foreach (QualeliaModuleReader item in this)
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
