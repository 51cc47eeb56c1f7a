/*
 * Walks the native module list of an open file and yields KeyValuePair items. The list head
 * pointer sits at byte offset 136 of the native file. The enumerator keeps a separately allocated,
 * pointer-sized iterator: MoveNext creates it on first use at the head's first link and moves it
 * with Module1.aea after that, and enumeration ends when the iterator comes back to the head.
 * Current, through CurrentCommon, works from that iterator, and Dispose frees the iterator memory.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using std;

namespace qualelia.nordaVo
{
    unsafe partial class ModuleEnumerator : IEnumerator<KeyValuePair<Int32, QualeliaModuleReader>>
    {
        /// <summary>
        /// Native pointer-sized iterator into the module list of the file; null until the first MoveNext
        /// or Reset.
        /// </summary>
        dx* pIt;

        /// <summary>
        /// Supplies the native file pointer, which is read again on every step rather than cached
        /// here.
        /// </summary>
        QualeliaFileReader m_reader;

        internal ModuleEnumerator(QualeliaFileReader reader)
        {
            pIt = null;
            m_reader = reader;
        }

        void disposeManaged()
        {
            // Frees the iterator with the same size it was allocated with; before the first
            // MoveNext or Reset there is nothing to free.
            if (pIt != null)
                Module1.delete((void*)pIt, (uint)sizeof(void*));
        }


        public virtual Boolean MoveNext()
        {
            if (pIt == null)
            {
                // The first call allocates the iterator and sets it to the node the head's first
                // link points to, so it lands on the first module without a separate step.
                pIt = (dx*)Module1.@new((uint)sizeof(void*));
                if (pIt != null)
                {
                    fn** p = *(fn***)(((byte*)m_reader.m_file) + 136);
                    *(fn**)pIt = *p;

                }
                else
                    pIt = null;
            }
            else
            {
                // Later calls move the existing iterator forward with Module1.aea.
                Module1.aea((ge*)pIt);
            }

            // Enumeration ends when the iterator equals the head pointer. If the head's first link
            // points back to the head, the very first call already returns false.
            return !(*(fn***)pIt == *(fn***)(((byte*)m_reader.m_file) + 136));
        }

        #region IEnumerator<KeyValuePair<Int32, QualeliaModuleReader>> Members

        public virtual KeyValuePair<Int32, QualeliaModuleReader> Current
        {
            get
            {
                // Both Current properties go through CurrentCommon, so the generic and non-generic
                // views give the same entry.
                return CurrentCommon();
            }
        }

        #endregion

        #region IEnumerator Members

        Object System.Collections.IEnumerator.Current
        {
            get
            {
                return CurrentCommon();
            }
        }

        /// <summary>
        /// Frees any existing iterator and starts a new one on the list head, before the first
        /// module, so the next MoveNext moves to the first module.
        /// </summary>
        public virtual void Reset()
        {
            if (pIt != null)
            {
                Module1.delete((void*)pIt, (uint)sizeof(void*));
            }

            pIt = (dx*)Module1.@new((uint)sizeof(void*));
            if (pIt != null)
            {
                // Unlike MoveNext, Reset stores the head pointer itself rather than its first
                // link.
                fn** p = *(fn***)(((byte*)m_reader.m_file) + 136);
                *(fn**)pIt = (fn*)p;
            }
        }

        #endregion

        #region IDisposable Members

        protected virtual void Dispose(System.Boolean disposing)
        {
            if (disposing)
            {
                this.disposeManaged();
            }
        }


        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
